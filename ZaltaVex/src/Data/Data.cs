/*
 * Locates the app's data folder, opens SQLite connections with foreign keys, WAL journalling and a
 * busy timeout, and builds and upgrades the schema. Initialize creates the base tables, then
 * passes the same connection to Migrations.Apply. Apply reads the highest version recorded in
 * SchemaVersions and refuses data from a newer build. When real data exists it makes a safety copy
 * first, then runs every pending step inside one transaction. The SchemaVersion setting is written
 * only after Apply returns, and settings live as key/value rows in AppSettings, each read or write
 * opening and closing its own connection.
 */
using Microsoft.Data.Sqlite;
namespace ZaltaVex.Data;
public static class Database
{
 /// <summary>
 /// This is written to AppSettings after migrating.
 /// </summary>
 public const int SchemaVersion = Migrations.CurrentVersion;
 /// <summary>
 /// ZALTAVEX_DATA_ROOT overrides the location. Every path below is fixed when the class is first
 /// used, so the variable must be set before then.
 /// </summary>
 public static readonly string Root=Environment.GetEnvironmentVariable("ZALTAVEX_DATA_ROOT")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZaltaVex");
 /// <summary>
 /// Evidence, Reports and Backups are subfolders of Root, and the database file sits directly in
 /// Root; all of these paths are computed once, during static initialisation.
 /// </summary>
 public static readonly string EvidenceRoot=Path.Combine(Root,"Evidence");
 public static readonly string ReportsRoot=Path.Combine(Root,"Reports");
 public static readonly string BackupRoot=Path.Combine(Root,"Backups");
 public static readonly string DbPath=Path.Combine(Root,"zaltavex.db");
 /// <summary>
 /// Every call recreates the four folders (CreateDirectory does nothing for folders that exist), so
 /// callers need no setup step. Foreign Keys=True makes the ON DELETE CASCADE clauses take effect
 /// on this connection. WAL lets readers run alongside a writer, and busy_timeout makes a locked
 /// database wait up to 5000 ms before failing. The caller owns the returned connection and must
 /// dispose it.
 /// </summary>
 public static SqliteConnection Open(){Directory.CreateDirectory(Root);Directory.CreateDirectory(EvidenceRoot);Directory.CreateDirectory(ReportsRoot);Directory.CreateDirectory(BackupRoot);var c=new SqliteConnection("Data Source="+DbPath+";Foreign Keys=True");c.Open();using(var cmd=c.CreateCommand()){cmd.CommandText="PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";cmd.ExecuteNonQuery();}return c;}
 public static void Initialize()
 {
  // The base tables have to exist before Apply runs, because its steps alter Properties,
  // Inspections and Evidence.
  using var c=Open();using var cmd=c.CreateCommand();
  cmd.CommandText=@"
CREATE TABLE IF NOT EXISTS Properties(Id INTEGER PRIMARY KEY AUTOINCREMENT,Address TEXT NOT NULL,Suburb TEXT,State TEXT,Postcode TEXT,Nickname TEXT,OwnerName TEXT,AgentName TEXT,CreatedUtc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS Inspections(Id INTEGER PRIMARY KEY AUTOINCREMENT,PropertyId INTEGER NOT NULL,Type TEXT NOT NULL,InspectionDate TEXT NOT NULL,Status TEXT NOT NULL DEFAULT 'Draft',Inspector TEXT,GeneralNotes TEXT,CreatedUtc TEXT NOT NULL,FOREIGN KEY(PropertyId) REFERENCES Properties(Id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS Evidence(Id INTEGER PRIMARY KEY AUTOINCREMENT,InspectionId INTEGER NOT NULL,Area TEXT NOT NULL,Item TEXT,Condition TEXT,FilePath TEXT,Notes TEXT,Sha256 TEXT,OriginalFileName TEXT,CreatedUtc TEXT NOT NULL,FOREIGN KEY(InspectionId) REFERENCES Inspections(Id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS AppSettings(Key TEXT PRIMARY KEY,Value TEXT);
CREATE INDEX IF NOT EXISTS IX_Inspections_Property ON Inspections(PropertyId);CREATE INDEX IF NOT EXISTS IX_Evidence_Inspection ON Evidence(InspectionId);";
  cmd.ExecuteNonQuery();
  // On a brand-new file SchemaVersions is empty, so Apply runs every step from version 0, and the
  // safety copy is skipped because the tables hold no rows yet.
  Migrations.Apply(c);
  // Reached only if Apply did not throw, so a blocked migration leaves the stored value as it was.
  SetSetting("SchemaVersion",SchemaVersion.ToString());
 }
 /// <summary>
 /// Returns fallback only when no row has the key; a row whose Value is NULL yields DBNull, whose
 /// ToString is the empty string, not fallback.
 /// </summary>
 public static string GetSetting(string key,string fallback=""){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT Value FROM AppSettings WHERE Key=$k";cmd.Parameters.AddWithValue("$k",key);return cmd.ExecuteScalar()?.ToString()??fallback;}
 /// <summary>
 /// An upsert: it inserts the key or overwrites its value, so writing the same key twice still
 /// leaves one row.
 /// </summary>
 public static void SetSetting(string key,string value){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO AppSettings(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=$v";cmd.Parameters.AddWithValue("$k",key);cmd.Parameters.AddWithValue("$v",value);cmd.ExecuteNonQuery();}
}
/// <summary>
/// Thrown before any schema change when the data comes from a newer version or the safety copy
/// fails; the message is shown to the user, and the underlying cause is kept as the inner
/// exception.
/// </summary>
public sealed class MigrationBlockedException(string message,Exception? inner=null):InvalidOperationException(message,inner);
// Schema migrations from earlier versions up to CurrentVersion.
// Each CREATE uses IF NOT EXISTS (plus AddColumn's column guard)
// and branches on the version this database was actually created under, so
// the migration is safe against a database in any earlier state.
public static class Migrations
{
 /// <summary>
 /// Apply records a version only inside that version's own step, so raising this value needs a
 /// matching step that inserts the new row into SchemaVersions.
 /// </summary>
 public const int CurrentVersion = 5;
 // Each migration keeps its pre-migration copy; without a ceiling the
 // Backups folder grows forever.
 const int KeepPreMigrationBackups=5;
 /// <summary>
 /// ISO-8601 UTC text with milliseconds, evaluated by SQLite at the moment each statement runs.
 /// </summary>
 const string NowSql="strftime('%Y-%m-%dT%H:%M:%fZ','now')";
 /// <summary>
 /// Builds a random version-4 style UUID as lowercase 8-4-4-4-12 hex: the third group starts with 4
 /// and the fourth with one of 8, 9, a or b. SQLite re-evaluates the expression for every row it is
 /// applied to.
 /// </summary>
 const string UuidSql="lower(hex(randomblob(4))||'-'||hex(randomblob(2))||'-4'||substr(hex(randomblob(2)),2)||'-'||substr('89ab',abs(random())%4+1,1)||substr(hex(randomblob(2)),2)||'-'||hex(randomblob(6)))";
 /// <summary>
 /// Pairs each synced table with the Kind that gets recorded in SyncTombstones when one of its rows
 /// is deleted.
 /// </summary>
 static readonly (string Table,string Kind)[] SyncTables={("Properties","Property"),("Inspections","Inspection"),("Rooms","Room"),("Evidence","Evidence")};
 /// <summary>
 /// For each table, the columns v5 adds, given with their full SQL declarations.
 /// </summary>
 static readonly (string Table,(string Name,string Declaration)[] Columns)[] PhoneColumns={
  ("Properties",new[]{("TenantName","TEXT NOT NULL DEFAULT ''")}),
  ("Inspections",new[]{("TenantName","TEXT NOT NULL DEFAULT ''"),("InspectorSignature","TEXT NOT NULL DEFAULT ''"),("TenantSignature","TEXT NOT NULL DEFAULT ''"),("SealCode","TEXT NOT NULL DEFAULT ''"),("SealRegisteredUtc","TEXT NOT NULL DEFAULT ''")}),
  ("Evidence",new[]{("IsIssue","INTEGER NOT NULL DEFAULT 0"),("Source","TEXT NOT NULL DEFAULT 'Desktop'")}),
 };
 public static void Apply(SqliteConnection connection)
 {
  int version;
  using(var cmd=connection.CreateCommand())
  {
   cmd.CommandText="CREATE TABLE IF NOT EXISTS SchemaVersions(Version INTEGER PRIMARY KEY,AppliedUtc TEXT NOT NULL);";
   cmd.ExecuteNonQuery();
   // COALESCE turns the NULL from an empty table into 0, which every step below treats as a
   // database that needs all migrations.
   cmd.CommandText="SELECT COALESCE(MAX(Version),0) FROM SchemaVersions";
   version=Convert.ToInt32(cmd.ExecuteScalar());
  }
  // Checked before the backup and before the transaction opens, so newer data is left untouched.
  if(version>CurrentVersion)throw new MigrationBlockedException("This ZaltaVex data was created by a newer version of ZaltaVex. Please update ZaltaVex to the latest version. Nothing has been changed.");
  // When the versions are equal there is nothing to migrate, so no copy is made.
  if(version<CurrentVersion)BackupBeforeMigration(connection,version);
  // All steps share one transaction. If any statement throws, the uncommitted transaction is
  // rolled back on dispose, and no SchemaVersions row from this run survives.
  using var tx=connection.BeginTransaction();using var cmd2=connection.CreateCommand();cmd2.Transaction=tx;
  if(version<3)
  {
   AddColumn(connection,tx,"Properties","Details","TEXT NOT NULL DEFAULT '{}' ");
   // INSERT OR IGNORE, together with UNIQUE(InspectionId,Name), seeds one room per distinct
   // evidence Area in each inspection, and a rerun adds no duplicates.
   cmd2.CommandText="CREATE TABLE IF NOT EXISTS Rooms(Id INTEGER PRIMARY KEY AUTOINCREMENT,InspectionId INTEGER NOT NULL REFERENCES Inspections(Id) ON DELETE CASCADE,Name TEXT NOT NULL,Condition TEXT NOT NULL DEFAULT 'Not Inspected',Cleanliness TEXT NOT NULL DEFAULT 'Not Inspected',Notes TEXT NOT NULL DEFAULT '',UNIQUE(InspectionId,Name));\nCREATE TABLE IF NOT EXISTS ComparisonSessions(Id INTEGER PRIMARY KEY AUTOINCREMENT,PropertyId INTEGER NOT NULL REFERENCES Properties(Id) ON DELETE CASCADE,Title TEXT NOT NULL,InspectionIds TEXT NOT NULL,RoomName TEXT NOT NULL,Item TEXT NOT NULL,Notes TEXT NOT NULL,CreatedUtc TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS EvidenceAnnotations(Id INTEGER PRIMARY KEY AUTOINCREMENT,EvidenceId INTEGER NOT NULL REFERENCES Evidence(Id) ON DELETE CASCADE,AnnotationData TEXT NOT NULL,CreatedUtc TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS Reports(Id INTEGER PRIMARY KEY AUTOINCREMENT,PropertyId INTEGER NOT NULL REFERENCES Properties(Id) ON DELETE CASCADE,InspectionId INTEGER REFERENCES Inspections(Id) ON DELETE SET NULL,ReportType TEXT NOT NULL,FilePath TEXT NOT NULL,CreatedUtc TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS AuditEvents(Id INTEGER PRIMARY KEY AUTOINCREMENT,Action TEXT NOT NULL,EntityId TEXT NOT NULL,CreatedUtc TEXT NOT NULL);\nCREATE INDEX IF NOT EXISTS IX_Inspections_Date ON Inspections(InspectionDate);\nCREATE INDEX IF NOT EXISTS IX_Evidence_Hash ON Evidence(Sha256);\nCREATE INDEX IF NOT EXISTS IX_Rooms_Inspection ON Rooms(InspectionId);\nINSERT OR IGNORE INTO Rooms(InspectionId,Name) SELECT DISTINCT InspectionId,Area FROM Evidence;\nINSERT INTO SchemaVersions(Version,AppliedUtc) VALUES(3,strftime('%Y-%m-%dT%H:%M:%fZ','now'));";
   cmd2.ExecuteNonQuery();
  }
  if(version<4)
  {
   // AddColumn checks for the column first, so these calls also work on a database that already
   // has some of these columns.
   AddColumn(connection,tx,"Evidence","FileSize","INTEGER NOT NULL DEFAULT 0");
   AddColumn(connection,tx,"Evidence","CapturedAt","TEXT NOT NULL DEFAULT ''");
   AddColumn(connection,tx,"Evidence","Tags","TEXT NOT NULL DEFAULT ''");
   AddColumn(connection,tx,"Inspections","UpdatedUtc","TEXT NOT NULL DEFAULT ''");
   AddColumn(connection,tx,"Inspections","CompletedUtc","TEXT NOT NULL DEFAULT ''");
   cmd2.CommandText="INSERT INTO SchemaVersions(Version,AppliedUtc) VALUES(4,strftime('%Y-%m-%dT%H:%M:%fZ','now'))";
   cmd2.ExecuteNonQuery();
  }
  if(version<5)
  {
   // v5 — sync foundation: a unique, stable Guid per shared row, an
   // UpdatedUtc change stamp, and a tombstone table so a deletion can
   // be shared later. It only adds a table, columns, indexes and triggers.
   Run(cmd2,"CREATE TABLE IF NOT EXISTS SyncTombstones(Guid TEXT PRIMARY KEY,Kind TEXT NOT NULL,DeletedUtc TEXT NOT NULL)");
   foreach(var (table,kind) in SyncTables)
   {
    if(!TableExists(connection,tx,table))continue;
    AddColumn(connection,tx,table,"Guid","TEXT NOT NULL DEFAULT ''");
    AddColumn(connection,tx,table,"UpdatedUtc","TEXT NOT NULL DEFAULT ''");
    // Stable ids: every row the user already has gets one now.
    // Creation time is the best guess of when a row last changed
    // before this column existed, falling back to "now".
    var created=ColumnExists(connection,tx,table,"CreatedUtc")?"NULLIF(CreatedUtc,'')":"NULL";
    // Every existing row gets its own Guid, because the UUID expression is evaluated once per row.
    Run(cmd2,$"UPDATE {table} SET Guid={UuidSql} WHERE Guid=''");
    // Rows with a blank or absent CreatedUtc fall back to the migration time, as does every row of
    // a table without CreatedUtc, such as Rooms as created in the v3 step.
    Run(cmd2,$"UPDATE {table} SET UpdatedUtc=COALESCE({created},{NowSql}) WHERE UpdatedUtc=''");
    // The index is created only after every blank Guid has been filled, because existing rows all
    // defaulted to '' and would clash under a unique index.
    Run(cmd2,$"CREATE UNIQUE INDEX IF NOT EXISTS UX_{table}_Guid ON {table}(Guid)");
    // A new row without an id or stamp gets both once it has been inserted.
    Run(cmd2,$"CREATE TRIGGER IF NOT EXISTS TR_{table}_SyncInsert AFTER INSERT ON {table} WHEN NEW.Guid='' OR NEW.UpdatedUtc='' BEGIN UPDATE {table} SET Guid=CASE WHEN Guid='' THEN {UuidSql} ELSE Guid END,UpdatedUtc=CASE WHEN UpdatedUtc='' THEN {NowSql} ELSE UpdatedUtc END WHERE Id=NEW.Id; END");
    // A change advances the row's own clock...
    Run(cmd2,$"CREATE TRIGGER IF NOT EXISTS TR_{table}_SyncUpdate AFTER UPDATE ON {table} WHEN NEW.UpdatedUtc IS OLD.UpdatedUtc AND NEW.Guid IS OLD.Guid BEGIN UPDATE {table} SET UpdatedUtc={NowSql} WHERE Id=NEW.Id; END");
    // ...and a deletion leaves a record of the stable id behind.
    Run(cmd2,$"CREATE TRIGGER IF NOT EXISTS TR_{table}_SyncDelete AFTER DELETE ON {table} WHEN OLD.Guid<>'' BEGIN INSERT OR REPLACE INTO SyncTombstones(Guid,Kind,DeletedUtc) VALUES(OLD.Guid,'{kind}',{NowSql}); END");
   }
   // Columns the phone database also uses; AddColumn skips any that
   // already exist.
   foreach(var (table,columns) in PhoneColumns)
    if(TableExists(connection,tx,table))foreach(var (name,declaration) in columns)AddColumn(connection,tx,table,name,declaration);
   // Recorded in the same transaction, so version 5 counts as applied only if every v5 statement
   // succeeded.
   cmd2.CommandText="INSERT INTO SchemaVersions(Version,AppliedUtc) VALUES(5,strftime('%Y-%m-%dT%H:%M:%fZ','now'))";
   cmd2.ExecuteNonQuery();
  }
  tx.Commit();
 }
 /// <summary>
 /// Reuses the one command object, so each statement keeps the transaction already set on cmd2.
 /// </summary>
 static void Run(SqliteCommand cmd,string sql){cmd.CommandText=sql;cmd.ExecuteNonQuery();}
 // Makes a safety copy before migrating. A fresh/empty database has nothing
 // worth saving; if the copy fails, the migration is refused with a remedy.
 static void BackupBeforeMigration(SqliteConnection connection,int fromVersion)
 {
  // DataSource is the file path taken from the connection string.
  var source=connection.DataSource;
  // No copy is made for in-memory or missing files, or for databases whose Properties, Inspections
  // and Evidence tables are all empty or absent.
  if(string.IsNullOrEmpty(source)||source==":memory:"||!File.Exists(source)||!HasUserData(connection))return;
  // Used only to name the folder in the error message.
  var folder=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(source))!,"Backups");
  // Passes a label naming both versions (for example PreMigration_v3_to_v5 when upgrading from
  // version 3), the file pattern of earlier pre-migration copies, and the cap of five.
  try{SafetyCopy.Create(connection,$"PreMigration_v{fromVersion}_to_v{CurrentVersion}","PreMigration_*.db",KeepPreMigrationBackups);}
  catch(Exception e) when(e is IOException or UnauthorizedAccessException or SqliteException)
  {throw new MigrationBlockedException("ZaltaVex could not make a safety copy of your data before updating its database, so it has not changed anything. Free some disk space or check that the folder "+folder+" is writable, then start ZaltaVex again. ("+e.Message+")",e);}
 }
 /// <summary>
 /// Returns true as soon as any of the three tables exists and holds at least one row.
 /// </summary>
 static bool HasUserData(SqliteConnection connection)
 {
  using var cmd=connection.CreateCommand();
  foreach(var table in new[]{"Properties","Inspections","Evidence"})
  {
   cmd.CommandText="SELECT name FROM sqlite_master WHERE type='table' AND name='"+table+"'";
   // A missing table is skipped rather than queried, since selecting from it would throw.
   if(cmd.ExecuteScalar()is null)continue;
   cmd.CommandText="SELECT EXISTS(SELECT 1 FROM "+table+")";
   if(Convert.ToInt32(cmd.ExecuteScalar())==1)return true;
  }
  return false;
 }
 static bool TableExists(SqliteConnection c,SqliteTransaction tx,string table){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT 1 FROM sqlite_master WHERE type='table' AND name=$n";cmd.Parameters.AddWithValue("$n",table);return cmd.ExecuteScalar()!=null;}
 /// <summary>
 /// Column 1 of each table_info row is the column name, and the match is exact and case-sensitive.
 /// </summary>
 static bool ColumnExists(SqliteConnection c, SqliteTransaction tx,string table,string column){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="PRAGMA table_info("+table+")";using var r=cmd.ExecuteReader();while(r.Read())if(r.GetString(1)==column)return true;return false;}
 /// <summary>
 /// Does nothing if the column is already present, which lets each migration step run again without
 /// error.
 /// </summary>
 static void AddColumn(SqliteConnection c,SqliteTransaction tx,string table,string column,string declaration){if(ColumnExists(c,tx,table,column))return;using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=$"ALTER TABLE {table} ADD COLUMN {column} {declaration}";cmd.ExecuteNonQuery();}
}
