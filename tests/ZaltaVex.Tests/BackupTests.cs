/*
 * Checks that BackupService.Create writes a zip whose database copy keeps ProfileName but leaves
 * out PinHash and TrialStarted, and that Validate lists a SHA-256 for that database. It also
 * checks that Restore brings back a property deleted after the backup, along with its photo, which
 * must still verify, while keeping the PinHash that was set after the backup. A second test
 * damages a fresh archive in three ways and requires both Validate and Restore to throw
 * InvalidDataException.
 */
using System.IO.Compression;
using ZaltaVex.Data;
using ZaltaVex.Models;
using ZaltaVex.Services;

namespace ZaltaVex.Tests;

public class BackupTests
{
    /// <summary>
    /// Each call gets its own Out_ folder under TestData.Root, so archives made by different tests
    /// or runs never share a path.
    /// </summary>
    static string Archive() => Path.Combine(TestData.Root, "Out_" + Guid.NewGuid().ToString("N"), "backup.zip");

    [Fact]
    public void A_backup_restores_records_and_photos_without_carrying_private_settings()
    {
        var property = new Property { Address = "3 Backup Close", Suburb = "Kelvin Grove", Postcode = "4059" };
        property.Id = new PropertyService().Add(property);
        var inspection = new InspectionService().Add(property.Id, "Routine", DateTime.Now, "Sam", "");
        new InspectionService().AddEvidence(inspection, "Garage", "Door", "Good", TestData.Photo(Color.Blue), "");
        Database.SetSetting("PinHash", "pin-before");
        Database.SetSetting("ProfileName", "Backup Person");

        var archive = BackupService.Create(Archive());
        using (var zip = ZipFile.OpenRead(archive))
        {
            var copy = Path.Combine(TestData.Root, "inspect_" + Guid.NewGuid().ToString("N") + ".db");
            zip.GetEntry("zaltavex.db")!.ExtractToFile(copy);
            using var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={copy};Pooling=False"); c.Open();
            // group_concat joins whichever of the three keys exist in the archived copy, so the
            // exact match with "ProfileName" fails if PinHash or TrialStarted were also copied, or
            // if ProfileName was dropped.
            using var q = c.CreateCommand(); q.CommandText = "SELECT group_concat(Key) FROM AppSettings WHERE Key IN ('PinHash','TrialStarted','ProfileName')";
            Assert.Equal("ProfileName", q.ExecuteScalar());
        }
        Assert.Contains("zaltavex.db", BackupService.Validate(archive).Sha256.Keys);

        new PropertyService().Delete(property.Id);
        // The PIN hash changes after the backup was made, so the check at the end shows that
        // Restore keeps the live value and does not write back the archived "pin-before".
        Database.SetSetting("PinHash", "pin-after");
        BackupService.Restore(archive);

        Assert.Contains(new PropertyService().GetAll(), p => p.Id == property.Id);
        var photo = Assert.Single(new InspectionService().GetEvidence(inspection));
        Assert.True(new InspectionService().VerifyEvidence(photo));
        Assert.Equal("pin-after", Database.GetSetting("PinHash"));
        // Clears the PIN hash set by this test so it does not remain in the Database for other
        // tests.
        Database.SetSetting("PinHash", "");
    }

    [Theory]
    [InlineData("tamper")]
    [InlineData("unlisted")]
    [InlineData("drop")]
    public void A_damaged_backup_is_refused(string damage)
    {
        var archive = BackupService.Create(Archive());
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Update))
        {
            // "tamper" overwrites the byte at offset 100 so the database no longer matches its
            // recorded hash. "unlisted" adds an entry the manifest does not name. "drop" removes
            // an entry the manifest does name.
            if (damage == "tamper") { var e = zip.GetEntry("zaltavex.db")!; using var s = e.Open(); s.Seek(100, SeekOrigin.Begin); s.WriteByte(0x42); }
            if (damage == "unlisted") using (var w = new StreamWriter(zip.CreateEntry("Evidence/extra.txt").Open())) w.Write("not in the manifest");
            if (damage == "drop") zip.GetEntry("zaltavex.db")!.Delete();
        }
        Assert.Throws<InvalidDataException>(() => BackupService.Validate(archive));
        // Restore has to refuse on its own too, not only when a caller runs Validate first.
        Assert.Throws<InvalidDataException>(() => BackupService.Restore(archive));
    }
}
