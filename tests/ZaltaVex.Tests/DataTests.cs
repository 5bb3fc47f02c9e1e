/*
 * Checks schema setup and Migrations.Apply. A freshly initialised database must be at schema
 * version 5 and stamp a Guid and UpdatedUtc on every new property. A hand-built database in an
 * older layout must first be copied to a pre-migration backup, then migrated to version 5 with its
 * evidence areas turned into Rooms rows. Once stamped with a higher version, that database must be
 * refused without its data changing.
 */
using Microsoft.Data.Sqlite;
using ZaltaVex.Data;
using ZaltaVex.Models;
using ZaltaVex.Services;

namespace ZaltaVex.Tests;

public class DataTests
{
    [Fact]
    public void Initialize_creates_a_current_database_that_stamps_new_rows_for_sync()
    {
        // The expected value is a long because SQLite integer columns come back as Int64.
        Assert.Equal(5L, TestData.Scalar("SELECT MAX(Version) FROM SchemaVersions"));
        Assert.Equal("5", Database.GetSetting("SchemaVersion"));
        var id = new PropertyService().Add(new Property { Address = "1 Start Street", Suburb = "Milton", Postcode = "4064" });
        // Thirty-six lowercase hex digits and hyphens is the layout Guid.ToString() produces.
        Assert.Matches("^[0-9a-f-]{36}$", (string)TestData.Scalar("SELECT Guid FROM Properties WHERE Id=$i", ("$i", id))!);
        Assert.NotEqual("", TestData.Scalar("SELECT UpdatedUtc FROM Properties WHERE Id=$i", ("$i", id)));
    }

    [Fact]
    public void An_old_database_is_copied_then_migrated_and_a_newer_one_is_refused()
    {
        var folder = Path.Combine(TestData.Root, "Old_" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        using (var c = new SqliteConnection($"Data Source={Path.Combine(folder, "old.db")};Pooling=False"))
        {
            c.Open(); using var q = c.CreateCommand();
            // This layout has no Guid or UpdatedUtc columns and no SchemaVersions or Rooms tables,
            // so it is migrated from version 0, as the backup name checked below shows.
            q.CommandText = @"CREATE TABLE Properties(Id INTEGER PRIMARY KEY AUTOINCREMENT,Address TEXT NOT NULL,Suburb TEXT,State TEXT,Postcode TEXT,Nickname TEXT,OwnerName TEXT,AgentName TEXT,CreatedUtc TEXT NOT NULL);
CREATE TABLE Inspections(Id INTEGER PRIMARY KEY AUTOINCREMENT,PropertyId INTEGER NOT NULL,Type TEXT NOT NULL,InspectionDate TEXT NOT NULL,Status TEXT NOT NULL DEFAULT 'Draft',Inspector TEXT,GeneralNotes TEXT,CreatedUtc TEXT NOT NULL);
CREATE TABLE Evidence(Id INTEGER PRIMARY KEY AUTOINCREMENT,InspectionId INTEGER NOT NULL,Area TEXT NOT NULL,Item TEXT,Condition TEXT,FilePath TEXT,Notes TEXT,Sha256 TEXT,OriginalFileName TEXT,CreatedUtc TEXT NOT NULL);
CREATE TABLE AppSettings(Key TEXT PRIMARY KEY,Value TEXT);
INSERT INTO Properties(Address,CreatedUtc) VALUES('2 Old Road','2020-01-01T00:00:00Z');
INSERT INTO Inspections(PropertyId,Type,InspectionDate,CreatedUtc) VALUES(1,'Entry','2020-01-02T00:00:00','2020-01-02T00:00:00Z');
INSERT INTO Evidence(InspectionId,Area,CreatedUtc) VALUES(1,'Kitchen','2020-01-02T00:00:00Z');";
            q.ExecuteNonQuery();
            Migrations.Apply(c);
            // The backfilled UpdatedUtc must begin with the row's own CreatedUtc date of
            // 2020-01-01, not the time the migration ran.
            q.CommandText = "SELECT Guid||'|'||UpdatedUtc FROM Properties"; Assert.Matches("^[0-9a-f-]{36}\\|2020-01-01", (string)q.ExecuteScalar()!);
            // The single Evidence row's Kitchen area must reappear as a room name.
            q.CommandText = "SELECT Name FROM Rooms"; Assert.Equal("Kitchen", q.ExecuteScalar());
            // Exactly one copy named for the v0 to v5 step must sit in a Backups folder beside
            // old.db.
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "Backups"), "PreMigration_v0_to_v5_*.db"));
            // Version 6 is newer than any version this code knows, so the next Apply must block.
            q.CommandText = "INSERT INTO SchemaVersions(Version,AppliedUtc) VALUES(6,'2030-01-01')"; q.ExecuteNonQuery();
            q.CommandText = "SELECT COUNT(*) FROM Properties"; var before = q.ExecuteScalar();
            Assert.Throws<MigrationBlockedException>(() => Migrations.Apply(c));
            // An unchanged property count shows the blocked call left the rows as they were.
            Assert.Equal(before, q.ExecuteScalar());
        }
    }
}
