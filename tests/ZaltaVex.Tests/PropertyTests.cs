/*
 * Takes a property through PropertyService add, update, search and delete. The test checks that
 * deleting a property also removes its inspections, its evidence rows and its evidence folder,
 * while other properties remain. A random tag keeps these rows apart from other tests' rows.
 */
using ZaltaVex.Data;
using ZaltaVex.Models;
using ZaltaVex.Services;

namespace ZaltaVex.Tests;

public class PropertyTests
{
    [Fact]
    public void Properties_are_added_updated_searched_and_deleted_with_their_inspections()
    {
        var service = new PropertyService();
        var tag = Guid.NewGuid().ToString("N")[..8];
        var id = service.Add(new Property { Address = $"10 {tag} Street", Suburb = "Paddington", State = "QLD", Postcode = "4064", Nickname = "Blue house" });
        var other = service.Add(new Property { Address = $"99 {tag} Avenue", Suburb = "Ascot", Postcode = "4007" });
        // Update rewrites every field by id, including fields that were left blank when the
        // property was added.
        service.Update(new Property { Id = id, Address = $"12 {tag} Street", Suburb = "Paddington", State = "NSW", Postcode = "2021", Nickname = "Blue house", OwnerName = "R. Owner" });

        var updated = service.GetAll().Single(p => p.Id == id);
        Assert.Equal(($"12 {tag} Street", "NSW", "2021", "R. Owner"), (updated.Address, updated.State, updated.Postcode, updated.OwnerName));
        // Search ignores case. Both tagged properties match, and the expected order lists the
        // updated property first.
        Assert.Equal([id, other], service.GetAll(tag.ToUpperInvariant()).Select(p => p.Id));
        // The Where filter on the tag is needed because other tests add properties in the same
        // suburb. The lowercase suburb and uppercase nickname searches each still find this
        // property.
        Assert.Equal([id], service.GetAll("paddington").Where(p => p.Address.Contains(tag)).Select(p => p.Id));
        Assert.Equal([id], service.GetAll("BLUE HOUSE").Where(p => p.Address.Contains(tag)).Select(p => p.Id));
        Assert.Empty(service.GetAll(tag + "zz"));

        var inspections = new InspectionService();
        var inspection = inspections.Add(id, "Entry", DateTime.Now, "Sam", "");
        inspections.AddEvidence(inspection, "Kitchen", "Bench", "Good", TestData.Photo(Color.Red), "");
        // Evidence lives under EvidenceRoot and the property id, so this folder has to disappear
        // on Delete.
        var folder = Path.Combine(Database.EvidenceRoot, id.ToString());
        Assert.True(Directory.Exists(folder));

        service.Delete(id);
        Assert.DoesNotContain(service.GetAll(), p => p.Id == id);
        Assert.Empty(inspections.GetForProperty(id));
        Assert.Equal(0L, TestData.Scalar("SELECT COUNT(*) FROM Evidence WHERE InspectionId=$i", ("$i", inspection)));
        Assert.False(Directory.Exists(folder));
        Assert.Contains(service.GetAll(), p => p.Id == other);
    }
}
