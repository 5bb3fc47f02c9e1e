/*
 * Packs the SQLite database and evidence folder into a zip with a SHA-256 manifest, and restores
 * such a zip over the live installation. Create snapshots the database into a staging folder,
 * strips private settings, copies evidence, hashes every file and zips the result. Restore runs
 * Validate first, then checks and rewrites the extracted database, takes a safety backup through
 * Create, and swaps the files in, moving the old ones back if the swap fails.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZaltaVex.Data;
using ZaltaVex.Models;
namespace ZaltaVex.Services;
public static class BackupService
{
 /// <summary>
 /// Settings keys deleted from every backup and, on restore, carried over from the current
 /// installation instead of the archive.
 /// </summary>
 readonly static string[] PrivateSettings = ["PinHash","RecoveryHash","LicenseToken","LicenseEmail","LicenseStatus","LicenseActivatedUtc","ProtectedTrialInitialized","TrialStarted"];
 /// <summary>
 /// Sha256 maps each forward-slash path relative to the backup root to an uppercase hex digest;
 /// SourceRoot is the root the backup came from, which Restore uses to rebase stored paths.
 /// </summary>
 public sealed record Manifest(int SchemaVersion,DateTime CreatedUtc,string SourceRoot,Dictionary<string,string> Sha256);
 public static string Create(string target)
 {
  // Staging folder in the system temp path; the finally block removes it whether or not the backup
  // succeeds.
  var temp=Path.Combine(Path.GetTempPath(),"ZaltaVexBackup_"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
  try
  {
   // One consistent SQLite snapshot; then remove every private credential from
   // the portable copy, including trial state.
   using(var source=Database.Open()){using var dest=new SqliteConnection($"Data Source={Path.Combine(temp,"zaltavex.db")};Pooling=False");dest.Open();source.BackupDatabase(dest);using var c=dest.CreateCommand();c.CommandText="DELETE FROM AppSettings WHERE Key IN ("+string.Join(",",PrivateSettings.Select(k=>"'"+k+"'"))+")"; c.ExecuteNonQuery();}
   Copy(Database.EvidenceRoot,Path.Combine(temp,"Evidence"));
   // Hashing happens before manifest.json exists, so the manifest never lists itself; backslashes
   // become slashes to match zip entry names as Validate normalises them.
   var shas=Directory.GetFiles(temp,"*",SearchOption.AllDirectories).ToDictionary(p=>Path.GetRelativePath(temp,p).Replace('\\','/'),Hash);
   File.WriteAllText(Path.Combine(temp,"manifest.json"),JsonSerializer.Serialize(new Manifest(Database.SchemaVersion,DateTime.UtcNow,Database.Root,shas)));
   var output=Path.GetFullPath(target); Directory.CreateDirectory(Path.GetDirectoryName(output)!);
   // Zipping to a .partial file and then moving it means an existing target is replaced only by a
   // finished archive.
   var partial=output+".partial"; if(File.Exists(partial))File.Delete(partial);
   ZipFile.CreateFromDirectory(temp,partial,CompressionLevel.Optimal,false);File.Move(partial,output,true);WorkspaceService.Audit("Backup created");return output;
  }finally{SqliteConnection.ClearAllPools();Directory.Delete(temp,true);}
 }
 public static Manifest Validate(string archive)
 {
  using var zip=ZipFile.OpenRead(archive); var entry=zip.GetEntry("manifest.json")??throw new InvalidDataException("Backup manifest is missing. Use a current ZaltaVex backup."); using var mstream=entry.Open(); var m=JsonSerializer.Deserialize<Manifest>(mstream)??throw new InvalidDataException("Invalid manifest."); if(m.SchemaVersion>Database.SchemaVersion)throw new InvalidDataException("This backup needs a newer ZaltaVex version.");
  // Names are compared case-insensitively, so "Evidence/a.jpg" and "evidence/A.JPG" count as
  // duplicates; rooted paths, drive colons and .. segments are rejected.
  var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var e in zip.Entries){var n=e.FullName.Replace('\\','/');if(n.StartsWith('/')||n.Contains(':')||n.Split('/').Contains("..")||!names.Add(n))throw new InvalidDataException("Unsafe or duplicated backup path.");
   // Directory entries and the manifest are skipped; every other entry must be listed and its hash
   // must match exactly, both sides being uppercase hex.
   if(n!="manifest.json"&&!n.EndsWith('/')){if(!m.Sha256.TryGetValue(n,out var expected))throw new InvalidDataException("Unlisted file in backup.");using var f=e.Open();if(Convert.ToHexString(SHA256.HashData(f))!=expected)throw new InvalidDataException("Backup checksum does not match.");}}
  // The reverse check: every listed file must exist in the archive, and the database must be among
  // them.
  if(!m.Sha256.ContainsKey("zaltavex.db")||m.Sha256.Keys.Any(k=>!names.Contains(k)))throw new InvalidDataException("Backup is incomplete.");return m;
 }
 public static void Restore(string archive)
 {
  // Validate runs before the restore folder is created, so an archive failing the manifest checks
  // changes nothing on disk.
  var manifest=Validate(archive);
  var temp=Path.Combine(Database.Root,"Restore_"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);string? oldDb=null,oldEv=null;
  try
  {
   ZipFile.ExtractToDirectory(archive,temp);var restoredDb=Path.Combine(temp,"zaltavex.db");
   // Current private settings are read before any file moves, to be written into the restored
   // database below.
   var current=PrivateSettings.ToDictionary(k=>k,k=>Database.GetSetting(k));
   using(var candidate=new SqliteConnection($"Data Source={restoredDb};Pooling=False")){candidate.Open();using(var c=candidate.CreateCommand()){c.CommandText="PRAGMA integrity_check";if(c.ExecuteScalar()?.ToString()!="ok")throw new InvalidDataException("Backup database failed its integrity check.");
    c.CommandText="PRAGMA foreign_key_check";using(var r=c.ExecuteReader())if(r.Read())throw new InvalidDataException("Backup relationships are invalid.");
    // The result is discarded; the query only makes the restore fail when the Properties table is
    // missing.
    c.CommandText="SELECT COUNT(*) FROM Properties";c.ExecuteScalar();
    // Preserve this installation's licence/trial state across restore.
    foreach(var s in current){c.CommandText="INSERT INTO AppSettings(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=$v";c.Parameters.Clear();c.Parameters.AddWithValue("$k",s.Key);c.Parameters.AddWithValue("$v",s.Value);c.ExecuteNonQuery();}
    c.Parameters.Clear();
   // Evidence paths are rebased from the source root to this installation: with SourceRoot C:\A,
   // C:\A\Evidence\p1\x.jpg becomes EvidenceRoot\p1\x.jpg. Rows are buffered and updated after the
   // reader closes, and each file must exist in the extracted archive.
   c.CommandText="SELECT Id,FilePath FROM Evidence WHERE FilePath<>''";var updates=new List<(long,string)>();using(var r=c.ExecuteReader())while(r.Read())updates.Add((r.GetInt64(0),r.GetString(1)));foreach(var (id,path) in updates){var rel=Path.GetRelativePath(Path.Combine(manifest.SourceRoot,"Evidence"),path);if(rel.StartsWith("..")||Path.IsPathRooted(rel))throw new InvalidDataException("Evidence path is outside the managed backup.");var dest=Path.Combine(Database.EvidenceRoot,rel);if(!File.Exists(Path.Combine(temp,"Evidence",rel)))throw new InvalidDataException("Evidence file is missing from backup.");c.CommandText="UPDATE Evidence SET FilePath=$p WHERE Id=$i";c.Parameters.Clear();c.Parameters.AddWithValue("$p",dest);c.Parameters.AddWithValue("$i",id);c.ExecuteNonQuery();}
   // Cover photo paths inside the Details JSON are rebased the same way; rows with an empty path
   // are not rewritten, and null JSON becomes a default PropertyDetails.
   c.Parameters.Clear();c.CommandText="SELECT Id,Details FROM Properties";var props=new List<(long Id,PropertyDetails Details)>();using(var r=c.ExecuteReader())while(r.Read())props.Add((r.GetInt64(0),JsonSerializer.Deserialize<PropertyDetails>(r.GetString(1))??new()));foreach(var(id,d)in props){if(d.CoverPhotoPath.Length>0){var rel=Path.GetRelativePath(Path.Combine(manifest.SourceRoot,"Evidence"),d.CoverPhotoPath);if(rel.StartsWith("..")||Path.IsPathRooted(rel))throw new InvalidDataException("Invalid property image path.");d.CoverPhotoPath=Path.Combine(Database.EvidenceRoot,rel);c.CommandText="UPDATE Properties SET Details=$d WHERE Id=$i";c.Parameters.Clear();c.Parameters.AddWithValue("$d",JsonSerializer.Serialize(d));c.Parameters.AddWithValue("$i",id);c.ExecuteNonQuery();}}}}
   // Snapshot the live database before replacing it; the copy is valid for
   // disaster recovery but cannot purport to be private credential state.
   var safetyPath=Path.Combine(Database.BackupRoot,$"Safety_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.zip");
   // The safety archive goes through Create, so it also lacks the private settings.
   Create(safetyPath);
   using(var c=Database.Open()){using var cmd=c.CreateCommand();cmd.CommandText="PRAGMA wal_checkpoint(TRUNCATE)";cmd.ExecuteNonQuery();}
   // The WAL checkpoint has already folded pending changes into the main file, so moving only the
   // .db file carries every committed row; pools are cleared so no open handle blocks the move.
   // If the evidence folder cannot be moved aside, the live database goes back before the finally
   // block deletes the restore folder it was moved into.
   SqliteConnection.ClearAllPools();oldDb=Path.Combine(temp,"previous.db");File.Move(Database.DbPath,oldDb);oldEv=Path.Combine(temp,"PreviousEvidence");try{Directory.Move(Database.EvidenceRoot,oldEv);}catch{File.Move(oldDb,Database.DbPath);throw;}
   // From here the old database and evidence sit inside the restore folder; any failure below must
   // move them back before the finally block deletes it.
   try{
   File.Move(restoredDb,Database.DbPath);var evidence=Path.Combine(temp,"Evidence");if(Directory.Exists(evidence))Directory.Move(evidence,Database.EvidenceRoot);else Directory.CreateDirectory(Database.EvidenceRoot);
   // Returning inside the try lets the finally block delete the restore folder, including the
   // previous database and evidence.
   Database.Initialize();WorkspaceService.Audit("Restore performed");return;
   }
   catch
   {
     SqliteConnection.ClearAllPools();
     if(File.Exists(Database.DbPath))File.Delete(Database.DbPath);
     // If verification or evidence preparation fails after Initialize run,
     // remove restored WAL/SHM sidecars before returning old files. SQLite
     // sidecars travel with their database and otherwise become stale state.
     foreach(var sidecar in new[]{"-wal","-shm"})if(File.Exists(Database.DbPath+sidecar))File.Delete(Database.DbPath+sidecar);
     // Any evidence folder left by the failed swap is deleted before the previous one is moved
     // back.
     File.Move(oldDb,Database.DbPath);if(Directory.Exists(Database.EvidenceRoot))Directory.Delete(Database.EvidenceRoot,true);Directory.Move(oldEv,Database.EvidenceRoot);
     throw;
   }
  }finally{SqliteConnection.ClearAllPools();Directory.Delete(temp,true);}
 }
 /// <summary>
 /// Uppercase hex SHA-256 of a file, the format Validate compares against.
 /// </summary>
 internal static string Hash(string path){using var stream=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(stream));}
 /// <summary>
 /// Recursive copy that throws on any linked file or folder, stopping the backup; File.Copy without
 /// overwrite works because the destination is a fresh staging folder.
 /// </summary>
 static void Copy(string source,string dest){Directory.CreateDirectory(dest);foreach(var f in Directory.GetFiles(source)){if((File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked evidence files cannot be backed up.");File.Copy(f,Path.Combine(dest,Path.GetFileName(f)));}foreach(var d in Directory.GetDirectories(source)){if((File.GetAttributes(d)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked evidence folders cannot be backed up.");Copy(d,Path.Combine(dest,Path.GetFileName(d)));}}
}
