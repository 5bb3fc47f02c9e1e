/*
 * Stores inspections and their evidence in SQLite and keeps copies of evidence files on disk,
 * opening a new connection through Database.Open for each call. To import evidence, the source
 * file is copied into a folder under Database.EvidenceRoot named by property id, inspection id and
 * sanitized area, and the copy is hashed with SHA-256. The evidence row, its room and an audit
 * event are then written in one transaction, and the copied file is deleted if anything throws.
 * VerifyEvidence later hashes the stored file again and compares it with the recorded hash. Dates
 * are written as round-trip "O" strings and read back with DateTime.Parse.
 */
using Microsoft.Data.Sqlite;
using ZaltaVex.Data;
using ZaltaVex.Models;
using System.Security.Cryptography;

namespace ZaltaVex.Services;

public sealed class InspectionService
{
    /// <summary>
    /// Maps a SQL NULL to empty text so nullable columns can fill non-null string properties.
    /// </summary>
    internal static string Txt(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetString(i);

    /// <summary>
    /// Returns the property's inspections with the newest InspectionDate first, or an empty list if
    /// there are none; the sort compares the stored text that Add and UpdateInspection write in
    /// round-trip format.
    /// </summary>
    public List<Inspection> GetForProperty(long propertyId)
    {
        using var c = Database.Open();
        using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT Id,PropertyId,Type,InspectionDate,Status,Inspector,GeneralNotes,TenantName,InspectorSignature,TenantSignature,SealCode FROM Inspections WHERE PropertyId=$p ORDER BY InspectionDate DESC"; cmd.Parameters.AddWithValue("$p", propertyId);
        using var r = cmd.ExecuteReader(); var list = new List<Inspection>();
        while (r.Read()) list.Add(new Inspection { Id = r.GetInt64(0), PropertyId = r.GetInt64(1), Type = r.GetString(2), InspectionDate = DateTime.Parse(r.GetString(3)), Status = r.GetString(4), Inspector = r.IsDBNull(5) ? "" : r.GetString(5), GeneralNotes = r.IsDBNull(6) ? "" : r.GetString(6), TenantName = Txt(r,7), InspectorSignature = Txt(r,8), TenantSignature = Txt(r,9), SealCode = Txt(r,10) });
        return list;
    }

    /// <summary>
    /// A new inspection starts as 'Draft', and CreatedUtc and UpdatedUtc share one timestamp; the
    /// batched last_insert_rowid() runs on the same connection, so ExecuteScalar returns the new
    /// row's id.
    /// </summary>
    public long Add(long propertyId, string type, DateTime date, string inspector, string notes)
    {
        using var c = Database.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO Inspections(PropertyId,Type,InspectionDate,Status,Inspector,GeneralNotes,CreatedUtc,UpdatedUtc) VALUES($p,$t,$d,'Draft',$i,$n,$u,$u);SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$p", propertyId); cmd.Parameters.AddWithValue("$t", type); cmd.Parameters.AddWithValue("$d", date.ToString("O")); cmd.Parameters.AddWithValue("$i", inspector); cmd.Parameters.AddWithValue("$n", notes); cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("O"));
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }
    /// <summary>
    /// CompletedUtc is stamped only when the status is exactly 'Completed'; any other status keeps
    /// the earlier value, so leaving Completed does not clear it, and an unknown id changes
    /// nothing.
    /// </summary>
    public void SetStatus(long id, string status)
    {
        using var c = Database.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Inspections SET Status=$s,UpdatedUtc=$u,CompletedUtc=CASE WHEN $s='Completed' THEN $u ELSE CompletedUtc END WHERE Id=$i";
        cmd.Parameters.AddWithValue("$s", status); cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("O")); cmd.Parameters.AddWithValue("$i", id); cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Rows are grouped by Area and keep insertion order within each area; IsIssue counts NULL and
    /// zero as false.
    /// </summary>
    public List<EvidenceItem> GetEvidence(long inspectionId)
    {
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id,InspectionId,Area,Item,Condition,FilePath,Notes,Sha256,OriginalFileName,CreatedUtc,FileSize,CapturedAt,Tags,IsIssue,Source FROM Evidence WHERE InspectionId=$i ORDER BY Area,Id"; cmd.Parameters.AddWithValue("$i", inspectionId);
        using var r = cmd.ExecuteReader(); var list = new List<EvidenceItem>();
        while (r.Read()) list.Add(new EvidenceItem { Id = r.GetInt64(0), InspectionId = r.GetInt64(1), Area = r.GetString(2), Item = r.IsDBNull(3) ? "" : r.GetString(3), Condition = r.IsDBNull(4) ? "" : r.GetString(4), FilePath = r.IsDBNull(5) ? "" : r.GetString(5), Notes = r.IsDBNull(6) ? "" : r.GetString(6), Sha256 = r.IsDBNull(7) ? "" : r.GetString(7), OriginalFileName = r.IsDBNull(8) ? "" : r.GetString(8), CreatedUtc = DateTime.Parse(r.GetString(9)), FileSize = r.GetInt64(10), CapturedAt = r.GetString(11), Tags = r.GetString(12), IsIssue = !r.IsDBNull(13) && r.GetInt64(13) != 0, Source = Txt(r,14) });
        return list;
    }
    public void AddEvidence(long inspectionId, string area, string item, string condition, string source, string notes)
    {
        // The area is required because it names both the evidence folder and the Rooms entry.
        if (string.IsNullOrWhiteSpace(area)) throw new ArgumentException("A room is required.");
        using var c = Database.Open();
        using var parent = c.CreateCommand();
        parent.CommandText = "SELECT PropertyId FROM Inspections WHERE Id=$i";
        parent.Parameters.AddWithValue("$i", inspectionId);
        // ExecuteScalar gives null when no inspection has this id, so an unknown id throws before
        // any folder is created.
        var propertyId = parent.ExecuteScalar() ?? throw new ArgumentException("Inspection was not found.");
        // For example, property 12, inspection 345 and area "Kitchen" give
        // EvidenceRoot/12/345/Kitchen.
        var folder = Path.Combine(Database.EvidenceRoot, propertyId.ToString()!, inspectionId.ToString(), Sanitize(area));
        Directory.CreateDirectory(folder);
        // These defaults stay in place for evidence recorded without a file: empty path, hash and
        // name, and size 0.
        string dest = "", sha = "", original = ""; long size = 0; string capAt = "";
        try
        {
            // The GUID prefix keeps two imports with the same name apart, since File.Copy does not
            // overwrite. Hashing the copy rather than the source makes the hash match the bytes
            // actually stored.
            if (!string.IsNullOrWhiteSpace(source)) { original = Path.GetFileName(source); dest = Path.Combine(folder, $"{Guid.NewGuid():N}_{original}"); File.Copy(source, dest); using (var stream = File.OpenRead(dest)) { size = stream.Length; sha = Convert.ToHexString(SHA256.HashData(stream)); } capAt = ImageMetadataService.CaptureDate(dest); }
            // The evidence row, the room and the audit event are committed together; if an insert
            // throws, disposing the uncommitted transaction undoes the earlier ones.
            using var tx = c.BeginTransaction();
            using (var cmd = c.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO Evidence(InspectionId,Area,Item,Condition,FilePath,Notes,Sha256,OriginalFileName,CreatedUtc,FileSize,CapturedAt) VALUES($i,$a,$it,$c,$f,$n,$h,$o,$u,$s,$cap)";
                cmd.Parameters.AddWithValue("$i",inspectionId); cmd.Parameters.AddWithValue("$a",area); cmd.Parameters.AddWithValue("$it",item); cmd.Parameters.AddWithValue("$c",condition); cmd.Parameters.AddWithValue("$f",dest); cmd.Parameters.AddWithValue("$n",notes); cmd.Parameters.AddWithValue("$h",sha); cmd.Parameters.AddWithValue("$o",original); cmd.Parameters.AddWithValue("$u",DateTime.UtcNow.ToString("O")); cmd.Parameters.AddWithValue("$s",size); cmd.Parameters.AddWithValue("$cap",capAt); cmd.ExecuteNonQuery();
                // The next statement reuses $i and $n, with $n now meaning the area, so the old
                // parameters must go or the names would be added twice.
                cmd.Parameters.Clear();
                // OR IGNORE skips the insert instead of failing when it would break a constraint
                // on the Rooms table.
                cmd.CommandText = "INSERT OR IGNORE INTO Rooms(InspectionId,Name) VALUES($i,$n)"; cmd.Parameters.AddWithValue("$i",inspectionId); cmd.Parameters.AddWithValue("$n",area); cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                cmd.CommandText = "INSERT INTO AuditEvents(Action,EntityId,CreatedUtc) VALUES('Evidence imported',$i,$u)";
                cmd.Parameters.AddWithValue("$i",inspectionId.ToString()); cmd.Parameters.AddWithValue("$u",DateTime.UtcNow.ToString("O")); cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch
        {
            // dest is empty when no file was copied; File.Exists covers a copy that failed before
            // the file appeared.
            if (dest.Length > 0 && File.Exists(dest)) File.Delete(dest);
            throw;
        }
    }
    /// <summary>
    /// Returns false for a missing file or an empty recorded hash, as with evidence that has no
    /// file; both hashes are uppercase hex from ToHexString.
    /// </summary>
    public bool VerifyEvidence(EvidenceItem evidence)
    {
        if (!File.Exists(evidence.FilePath) || string.IsNullOrWhiteSpace(evidence.Sha256)) return false;
        using var stream = File.OpenRead(evidence.FilePath);
        return Convert.ToHexString(SHA256.HashData(stream)) == evidence.Sha256;
    }
    /// <summary>
    /// Changes only descriptive fields and leaves path, hash and size alone, so VerifyEvidence
    /// still applies afterwards.
    /// </summary>
    public void UpdateEvidence(EvidenceItem evidence)
    {
        using var c = Database.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Evidence SET Area=$a,Item=$it,Condition=$c,Notes=$n,Tags=$t WHERE Id=$id";
        cmd.Parameters.AddWithValue("$a", evidence.Area); cmd.Parameters.AddWithValue("$it", evidence.Item); cmd.Parameters.AddWithValue("$c", evidence.Condition);
        cmd.Parameters.AddWithValue("$n", evidence.Notes); cmd.Parameters.AddWithValue("$t", evidence.Tags); cmd.Parameters.AddWithValue("$id", evidence.Id); cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// The path is read before the row is deleted because the row is the only record of where the
    /// file lives; the $id parameter stays bound for the DELETE.
    /// </summary>
    public void DeleteEvidence(long id)
    {
        using var c = Database.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT FilePath FROM Evidence WHERE Id=$id"; cmd.Parameters.AddWithValue("$id",id);
        var path = cmd.ExecuteScalar()?.ToString();
        cmd.CommandText = "DELETE FROM Evidence WHERE Id=$id"; cmd.ExecuteNonQuery();
        // Delete only the owned file; prevent path traversal outside our evidence area.
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && Path.GetFullPath(path).StartsWith(Path.GetFullPath(Database.EvidenceRoot)+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) File.Delete(path);
        // Unlike AddEvidence, this audit entry carries the evidence id rather than the inspection
        // id.
        WorkspaceService.Audit("Evidence removed", id);
    }
    /// <summary>
    /// Sets Status directly and leaves CompletedUtc unchanged, unlike SetStatus.
    /// </summary>
    public void UpdateInspection(Inspection inspection)
    {
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Inspections SET Type=$t,InspectionDate=$d,Status=$s,Inspector=$i,GeneralNotes=$n,UpdatedUtc=$u WHERE Id=$id";
        cmd.Parameters.AddWithValue("$t", inspection.Type); cmd.Parameters.AddWithValue("$d", inspection.InspectionDate.ToString("O"));
        cmd.Parameters.AddWithValue("$s", inspection.Status); cmd.Parameters.AddWithValue("$i", inspection.Inspector);
        cmd.Parameters.AddWithValue("$n", inspection.GeneralNotes); cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("O")); cmd.Parameters.AddWithValue("$id", inspection.Id);
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Replaces characters the platform forbids in file names with '_', then trims whitespace and
    /// dots; ".. " trims to nothing and becomes "Room".
    /// </summary>
    internal static string Sanitize(string name) { var cleaned=string.Concat(name.Select(ch=>Path.GetInvalidFileNameChars().Contains(ch)?'_':ch)).Trim().Trim('.'); return string.IsNullOrWhiteSpace(cleaned)?"Room":cleaned; }
}
