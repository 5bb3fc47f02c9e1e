/*
 * Exercises InspectionService and WorkspaceService against the shared test database. Evidence
 * photos are copied under the evidence root, fingerprinted with SHA-256, verified and deleted,
 * while rooms, inspection status and comparison notes are kept per inspection. Each test makes its
 * own property through NewProperty, so its rows never mix with those of other tests.
 */
using System.Security.Cryptography;
using ZaltaVex.Data;
using ZaltaVex.Models;
using ZaltaVex.Services;

namespace ZaltaVex.Tests;

public class InspectionTests
{
    /// <summary>
    /// The random six-character suffix keeps every address distinct, because all tests share one
    /// database for the whole run. The method returns the new property's id.
    /// </summary>
    static long NewProperty() => new PropertyService().Add(new Property { Address = "5 Evidence Lane " + Guid.NewGuid().ToString("N")[..6], Suburb = "Toowong", Postcode = "4066" });

    [Fact]
    public void A_photo_is_copied_fingerprinted_verified_and_removed_as_a_managed_copy_only()
    {
        var service = new InspectionService();
        var propertyId = NewProperty();
        var id = service.Add(propertyId, "Entry", new DateTime(2026, 3, 2, 9, 30, 0), "Sam", "Keys collected");
        var source = TestData.Photo(Color.Green, "bench.png");

        // AddEvidence is given the user's original path. The assertions below expect the stored
        // FilePath to be a separate managed copy under EvidenceRoot, then the property id, the
        // inspection id and the area.
        service.AddEvidence(id, "Kitchen", "Bench", "Good", source, "Chip near sink");

        var item = Assert.Single(service.GetEvidence(id));
        Assert.StartsWith(Path.Combine(Database.EvidenceRoot, propertyId.ToString(), id.ToString(), "Kitchen"), item.FilePath);
        // The stored hash must equal the uppercase hex that Convert.ToHexString gives for the
        // source bytes, so the copy is byte-identical when it is added.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source))), item.Sha256);
        Assert.Equal(("bench.png", new FileInfo(source).Length), (item.OriginalFileName, item.FileSize));
        Assert.True(service.VerifyEvidence(item));
        // Adding evidence for an area also makes that area appear among the inspection's rooms.
        Assert.Contains(new WorkspaceService().Rooms(id), r => r.Name == "Kitchen");

        // Appending a single byte changes the SHA-256, so VerifyEvidence has to rehash the file on
        // disk rather than trust the stored row.
        File.AppendAllText(item.FilePath, "x");
        Assert.False(service.VerifyEvidence(item));

        // Deleting removes both the row and the managed copy, but leaves the source file
        // untouched.
        service.DeleteEvidence(item.Id);
        Assert.Empty(service.GetEvidence(id));
        Assert.False(File.Exists(item.FilePath));
        Assert.True(File.Exists(source));
        // An area made only of whitespace is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => service.AddEvidence(id, " ", "", "", source, ""));
    }

    [Fact]
    public void Rooms_status_and_comparison_notes_are_kept_per_inspection()
    {
        var service = new InspectionService(); var workspace = new WorkspaceService();
        var propertyId = NewProperty();
        var entry = service.Add(propertyId, "Entry", new DateTime(2026, 1, 5), "Sam", "");
        var exit = service.Add(propertyId, "Exit", new DateTime(2026, 6, 5), "Sam", "");

        // EnsureRooms is called twice, yet the names still equal DefaultRooms exactly and in
        // order, so it adds no duplicates.
        workspace.EnsureRooms(entry); workspace.EnsureRooms(entry);
        Assert.Equal(WorkspaceService.DefaultRooms, workspace.Rooms(entry).Select(r => r.Name));
        // Saving an existing room name updates that room, while a new name is added after the
        // defaults, as the Last() check shows.
        workspace.SaveRoom(new Room { InspectionId = entry, Name = "Kitchen", Condition = "Fair", Cleanliness = "Clean", Notes = "Oven door loose" });
        workspace.SaveRoom(new Room { InspectionId = entry, Name = "Studio", Condition = "Good" });
        var kitchen = workspace.Rooms(entry).Single(r => r.Name == "Kitchen");
        Assert.Equal(("Fair", "Clean", "Oven door loose"), (kitchen.Condition, kitchen.Cleanliness, kitchen.Notes));
        Assert.Equal("Studio", workspace.Rooms(entry).Last().Name);

        service.SetStatus(entry, "Completed");
        Assert.Equal("Completed", service.GetForProperty(propertyId).Single(i => i.Id == entry).Status);
        // Setting Completed also stamps CompletedUtc; the check only asserts that the value is not
        // an empty string.
        Assert.NotEqual("", TestData.Scalar("SELECT CompletedUtc FROM Inspections WHERE Id=$i", ("$i", entry)));
        // GetForProperty lists the later inspection first.
        Assert.Equal([exit, entry], service.GetForProperty(propertyId).Select(i => i.Id));

        // Notes are keyed by property, room, item and the set of inspection ids in any order. The
        // second save overwrites the first because both lists hold the same two ids, and the
        // single-id note is kept apart.
        workspace.SaveComparison(propertyId, [exit, entry], "Kitchen", "Oven", "Door first noted loose");
        workspace.SaveComparison(propertyId, [entry, exit], "Kitchen", "Oven", "Door replaced");
        workspace.SaveComparison(propertyId, [entry], "Kitchen", "Oven", "Single date note");
        Assert.Equal("Door replaced", workspace.ComparisonNotes(propertyId, [entry, exit], "Kitchen", "Oven"));
        // Without a room and item, every note for the set comes back as "room > item", a newline,
        // then the note.
        Assert.Equal("Kitchen > Oven" + Environment.NewLine + "Door replaced", workspace.ComparisonNotes(propertyId, [exit, entry]));
        // A room with no note yields an empty string, not null.
        Assert.Equal("", workspace.ComparisonNotes(propertyId, [entry, exit], "Laundry"));
    }
}
