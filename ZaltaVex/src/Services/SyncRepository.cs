/*
 * Serves the desktop side of phone sync by turning SQLite rows into wire records, building a
 * per-property manifest of content hashes, staging uploaded files and applying received properties
 * and inspections. BuildManifest and the public getters read through private overloads that share
 * one connection, so a manifest is assembled from a single open database. Uploads land in the
 * shared static staging folder through StageFileAsync, and MissingFiles and ApplyInspection look
 * for files through Source, which prefers a staged copy over a stored one. A session is expected
 * to start with BeginSession, and a property must be applied before its inspections. Every file an
 * inspection names must be staged or stored before ApplyInspection is called.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using ZaltaVex.Data;
using ZaltaVex.Models;
using ZaltaVex.Sync;
using static ZaltaVex.Services.InspectionService;

namespace ZaltaVex.Services;

/// <summary>
/// The desktop's records as the phone sees them (protocol v1). Rows are matched across devices by
/// the Guid migration v5 gave them; evidence files are stored with upper-case SHA-256 hex while the
/// wire uses lower case. A photo sent by the phone waits in the staging folder until the inspection
/// that uses it is applied. InvalidDataException means a bad request (400) and
/// InvalidOperationException a conflict with what the computer holds (409).
/// </summary>
public sealed class SyncRepository
{
    /// <summary>
    /// Shared by every instance, since the field is static; staged files are named by their
    /// lower-case fingerprint.
    /// </summary>
    static readonly string StagingRoot = Path.Combine(Database.Root, "SyncStaging");

    /// <summary>
    /// An empty Details column is read as "{}", and a JSON null becomes a default object, so
    /// callers always get a PropertyDetails.
    /// </summary>
    static PropertyDetails Details(string json) => JsonSerializer.Deserialize<PropertyDetails>(json.Length > 0 ? json : "{}") ?? new();
    /// <summary>
    /// Empty or unreadable text gives DateTime.MinValue instead of throwing. A value with no offset
    /// parses as Unspecified, which ToUniversalTime treats as local time.
    /// </summary>
    static DateTime Utc(string value) => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d.ToUniversalTime() : DateTime.MinValue;
    /// <summary>
    /// Empty text means the moment was never set, so it maps to null rather than to MinValue.
    /// </summary>
    static DateTime? UtcOrNull(string value) => value.Length == 0 ? null : Utc(value);
    /// <summary>
    /// The round-trip "O" format keeps the UTC marker, so Utc reads the stamp back unchanged.
    /// </summary>
    static string Stamp(DateTime d) => d.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// Lower-cased so the value compares directly with wire fingerprints.
    /// </summary>
    static string FileSha(string path) => BackupService.Hash(path).ToLowerInvariant();

    /// <summary>A file fingerprint on the wire: 64 lower-case hex characters.</summary>
    public static bool IsSha(string? value) => value != null && Regex.IsMatch(value, "^[0-9a-f]{64}$");

    /// <summary>Starts a session with an empty staging folder.</summary>
    public static void BeginSession() { CleanStaging(); Directory.CreateDirectory(StagingRoot); }

    /// <summary>Photos staged but never used by an applied inspection are dropped.</summary>
    public static void CleanStaging() { try { if (Directory.Exists(StagingRoot)) Directory.Delete(StagingRoot, true); } catch (IOException ex) { AppLog.Error("Clean sync staging", ex); } }

    /// <summary>
    /// Adds one entry per property in Id order, each holding its content hash and the summaries of
    /// its inspections, also in Id order.
    /// </summary>
    public SyncManifest BuildManifest(string desktopName)
    {
        var manifest = new SyncManifest { DeviceName = desktopName, Platform = "Windows", AppVersion = Publisher.Version };
        using var c = Database.Open();
        // The Id is only there to order the rows; the entries are keyed by Guid.
        foreach (var (guid, _) in Guids(c, "SELECT Guid,Id FROM Properties ORDER BY Id"))
        {
            // The Guid was just read from this table on the same connection, so the lookup is
            // assumed to find it.
            var property = GetProperty(c, guid)!;
            var entry = new ManifestProperty { Guid = guid, Address = property.Address, ContentHash = SyncHash.Property(property), UpdatedUtc = property.UpdatedUtc };
            foreach (var (inspection, _) in Guids(c, "SELECT i.Guid,i.Id FROM Inspections i JOIN Properties p ON p.Id=i.PropertyId WHERE p.Guid=$g ORDER BY i.Id", guid))
                entry.Inspections.Add(SyncHash.Summarise(GetInspection(c, inspection)!));
            manifest.Properties.Add(entry);
        }
        return manifest;
    }

    /// <summary>
    /// Expects the query's first column to hold Guid text and its second the integer Id. Guid.Parse
    /// throws on a row whose Guid text is malformed.
    /// </summary>
    static List<(Guid Guid, long Id)> Guids(SqliteConnection c, string sql, Guid? parent = null)
    {
        using var q = c.CreateCommand(); q.CommandText = sql;
        if (parent is { } g) q.Parameters.AddWithValue("$g", g.ToString());
        using var r = q.ExecuteReader(); var list = new List<(Guid, long)>();
        while (r.Read()) list.Add((Guid.Parse(r.GetString(0)), r.GetInt64(1)));
        return list;
    }

    /// <summary>
    /// Opens its own connection; the static overload lets BuildManifest reuse one.
    /// </summary>
    public SyncProperty? GetProperty(Guid guid) { using var c = Database.Open(); return GetProperty(c, guid); }

    static SyncProperty? GetProperty(SqliteConnection c, Guid guid)
    {
        using var q = c.CreateCommand();
        q.CommandText = "SELECT Address,Suburb,State,Postcode,Nickname,OwnerName,AgentName,TenantName,Details,UpdatedUtc FROM Properties WHERE Guid=$g";
        q.Parameters.AddWithValue("$g", guid.ToString());
        using var r = q.ExecuteReader();
        if (!r.Read()) return null;
        // Notes has no column of its own and is kept inside the Details JSON.
        var details = Details(Txt(r, 8));
        return new SyncProperty { Guid = guid, Address = r.GetString(0), Suburb = Txt(r, 1), State = Txt(r, 2), Postcode = Txt(r, 3), Nickname = Txt(r, 4), OwnerName = Txt(r, 5), AgentName = Txt(r, 6), TenantName = Txt(r, 7), Notes = details.Notes, UpdatedUtc = Utc(Txt(r, 9)) };
    }

    public SyncInspection? GetInspection(Guid guid) { using var c = Database.Open(); return GetInspection(c, guid); }

    static SyncInspection? GetInspection(SqliteConnection c, Guid guid)
    {
        // The row Id is kept so rooms and photos can be loaded after the first reader is closed.
        SyncInspection inspection; long id;
        using (var q = c.CreateCommand())
        {
            q.CommandText = "SELECT i.Id,p.Guid,i.Type,i.InspectionDate,i.Status,i.Inspector,i.TenantName,i.GeneralNotes,i.InspectorSignature,i.TenantSignature,i.SealCode,i.SealRegisteredUtc,i.CompletedUtc,i.UpdatedUtc FROM Inspections i JOIN Properties p ON p.Id=i.PropertyId WHERE i.Guid=$g";
            q.Parameters.AddWithValue("$g", guid.ToString());
            using var r = q.ExecuteReader();
            if (!r.Read()) return null;
            id = r.GetInt64(0);
            inspection = new SyncInspection
            {
                Guid = guid, PropertyGuid = Guid.Parse(r.GetString(1)), Type = r.GetString(2), DateUtc = DateTime.Parse(r.GetString(3), CultureInfo.InvariantCulture).ToUniversalTime(),
                Status = r.GetString(4), Inspector = Txt(r, 5), TenantName = Txt(r, 6), GeneralNotes = Txt(r, 7),
                InspectorSignatureSha256 = SignatureSha(Txt(r, 8)), TenantSignatureSha256 = SignatureSha(Txt(r, 9)), SealCode = Txt(r, 10),
                SealRegisteredUtc = UtcOrNull(Txt(r, 11)), CompletedUtc = UtcOrNull(Txt(r, 12)), UpdatedUtc = Utc(Txt(r, 13)),
            };
        }
        // Rooms and photos are listed in insertion order, so both sides see a stable order.
        using (var q = c.CreateCommand())
        {
            q.CommandText = "SELECT Guid,Name,Condition,Cleanliness,Notes,UpdatedUtc FROM Rooms WHERE InspectionId=$i ORDER BY Id";
            q.Parameters.AddWithValue("$i", id);
            using var r = q.ExecuteReader();
            while (r.Read()) inspection.Rooms.Add(new SyncRoom { Guid = Guid.Parse(r.GetString(0)), Name = r.GetString(1), Condition = r.GetString(2), Cleanliness = r.GetString(3), Notes = r.GetString(4), UpdatedUtc = Utc(r.GetString(5)) });
        }
        using (var q = c.CreateCommand())
        {
            // Sha256 is stored in upper case and lower-cased below to match the wire.
            q.CommandText = "SELECT Guid,Area,Item,Condition,Notes,Sha256,OriginalFileName,FileSize,CapturedAt,Tags,IsIssue,Source,CreatedUtc,UpdatedUtc FROM Evidence WHERE InspectionId=$i ORDER BY Id";
            q.Parameters.AddWithValue("$i", id);
            using var r = q.ExecuteReader();
            while (r.Read()) inspection.Photos.Add(new SyncPhoto
            {
                Guid = Guid.Parse(r.GetString(0)), RoomName = r.GetString(1), Item = Txt(r, 2), Condition = Txt(r, 3), Notes = Txt(r, 4), Sha256 = Txt(r, 5).ToLowerInvariant(),
                OriginalFileName = Txt(r, 6), FileSize = r.GetInt64(7), CapturedAt = r.GetString(8), Tags = r.GetString(9), IsIssue = r.GetInt64(10) != 0, Source = Txt(r, 11),
                CreatedUtc = Utc(r.GetString(12)), UpdatedUtc = Utc(r.GetString(13)),
            });
        }
        return inspection;
    }

    /// <summary>Signatures are stored as paths relative to the evidence folder; the wire carries their fingerprint.</summary>
    static string SignatureSha(string relative)
    {
        // An empty path or a file that no longer exists both give "", so the phone sees no
        // signature.
        var path = relative.Length == 0 ? "" : Path.Combine(Database.EvidenceRoot, relative);
        return path.Length > 0 && File.Exists(path) ? FileSha(path) : "";
    }

    /// <summary>The stored file with this fingerprint: a photo or a signature.</summary>
    public string? FindFilePath(string sha) { using var c = Database.Open(); return StoredFile(c, sha); }

    /// <summary>
    /// Photos are tried first through their stored fingerprint, upper-cased to match the column,
    /// and the first path still on disk is returned. Signatures store no fingerprint, so each
    /// signature file is hashed in turn until one matches.
    /// </summary>
    static string? StoredFile(SqliteConnection c, string sha)
    {
        using var q = c.CreateCommand();
        q.CommandText = "SELECT FilePath FROM Evidence WHERE Sha256=$h AND FilePath<>''";
        q.Parameters.AddWithValue("$h", sha.ToUpperInvariant());
        var paths = new List<string>();
        using (var r = q.ExecuteReader()) while (r.Read()) paths.Add(r.GetString(0));
        if (paths.FirstOrDefault(File.Exists) is { } found) return found;
        // UNION removes a path that appears in both signature columns, so it is hashed once.
        q.CommandText = "SELECT InspectorSignature FROM Inspections WHERE InspectorSignature<>'' UNION SELECT TenantSignature FROM Inspections WHERE TenantSignature<>''";
        paths.Clear();
        using (var r = q.ExecuteReader()) while (r.Read()) paths.Add(Path.Combine(Database.EvidenceRoot, r.GetString(0)));
        return paths.FirstOrDefault(p => File.Exists(p) && FileSha(p) == sha);
    }

    /// <summary>A staged upload, else a stored file, with this fingerprint.</summary>
    static string? Source(SqliteConnection c, string sha)
    {
        // A staged upload takes precedence over a stored file with the same fingerprint.
        var staged = Path.Combine(StagingRoot, sha);
        return File.Exists(staged) ? staged : StoredFile(c, sha);
    }

    /// <summary>The fingerprints the computer has neither stored nor staged.</summary>
    public List<string> MissingFiles(IEnumerable<string> sha256)
    {
        using var c = Database.Open();
        // Fingerprints are lower-cased and deduplicated first, so "AB…" and "ab…" count once;
        // malformed values are dropped instead of being reported as missing.
        return sha256.Select(s => s.ToLowerInvariant()).Distinct().Where(s => IsSha(s) && Source(c, s) is null).ToList();
    }

    /// <summary>
    /// Writes an upload to the staging folder, refusing it when it is larger than
    /// <see cref="SyncProtocol.MaxFileBytes"/> or its content does not match its fingerprint.
    /// </summary>
    public async Task StageFileAsync(string sha, Stream body, CancellationToken cancellationToken)
    {
        // Created again in case staging was cleaned, or never started, before this upload.
        Directory.CreateDirectory(StagingRoot);
        // A unique partial name keeps two concurrent uploads of the same fingerprint from writing
        // into one file.
        var partial = Path.Combine(StagingRoot, sha + "." + Guid.NewGuid().ToString("N") + ".part");
        try
        {
            using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            using (var file = File.Create(partial))
            {
                var buffer = new byte[81920]; long total = 0; int read;
                while ((read = await body.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    // The limit is checked before the chunk is written, so the over-size chunk
                    // never reaches the partial file.
                    if ((total += read) > SyncProtocol.MaxFileBytes) throw new InvalidDataException("The file is larger than the computer accepts.");
                    hasher.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer, 0, read, cancellationToken);
                }
                // The received fingerprint must already be lower case, since it is compared with
                // the lower-case hex of what arrived.
                if (Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant() != sha)
                    throw new InvalidDataException("The file arrived damaged (its fingerprint did not match). Please try again.");
            }
            // The using block has closed the partial file by now, so it can be moved. Overwriting
            // replaces any earlier staged copy, and after a successful move the finally block
            // finds no partial left, while on failure or cancellation it deletes it.
            File.Move(partial, Path.Combine(StagingRoot, sha), true);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    /// <summary>Inserts the property, or replaces the one with the same Guid.</summary>
    public ApplyResult ApplyProperty(SyncProperty p)
    {
        // Refused with InvalidDataException before any database work.
        if (p.Guid == Guid.Empty || string.IsNullOrWhiteSpace(p.Address)) throw new InvalidDataException("A property needs an identifier and an address.");
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        using var q = c.CreateCommand(); q.Transaction = tx;
        // The existing Details JSON is read so that every field other than Notes is kept when the
        // property is replaced.
        q.CommandText = "SELECT Id,Details FROM Properties WHERE Guid=$g"; q.Parameters.AddWithValue("$g", p.Guid.ToString());
        long? id = null; var details = new PropertyDetails();
        using (var r = q.ExecuteReader()) if (r.Read()) { id = r.GetInt64(0); details = Details(Txt(r, 1)); }
        details.Notes = p.Notes;
        // An insert writes the same stamp to CreatedUtc and UpdatedUtc.
        q.CommandText = id is null
            ? "INSERT INTO Properties(Guid,Address,Suburb,State,Postcode,Nickname,OwnerName,AgentName,TenantName,Details,CreatedUtc,UpdatedUtc) VALUES($g,$a,$s,$st,$pc,$n,$o,$ag,$t,$d,$u,$u)"
            : "UPDATE Properties SET Address=$a,Suburb=$s,State=$st,Postcode=$pc,Nickname=$n,OwnerName=$o,AgentName=$ag,TenantName=$t,Details=$d,UpdatedUtc=$u WHERE Guid=$g";
        q.Parameters.AddWithValue("$a", p.Address.Trim()); q.Parameters.AddWithValue("$s", p.Suburb); q.Parameters.AddWithValue("$st", p.State); q.Parameters.AddWithValue("$pc", p.Postcode);
        q.Parameters.AddWithValue("$n", p.Nickname); q.Parameters.AddWithValue("$o", p.OwnerName); q.Parameters.AddWithValue("$ag", p.AgentName); q.Parameters.AddWithValue("$t", p.TenantName);
        // A phone record with no update time is stamped with the current time.
        q.Parameters.AddWithValue("$d", JsonSerializer.Serialize(details)); q.Parameters.AddWithValue("$u", Stamp(p.UpdatedUtc == default ? DateTime.UtcNow : p.UpdatedUtc));
        q.ExecuteNonQuery();
        tx.Commit();
        // A new property's row Id is not read back, so its audit entry is given 0.
        WorkspaceService.Audit(id is null ? "Property received from phone" : "Property updated from phone", id ?? 0);
        return new ApplyResult { Applied = true, Guid = p.Guid, Message = id is null ? "Property added." : "Property updated." };
    }

    /// <summary>
    /// Inserts the inspection, or makes the one with the same Guid equal to it (rooms and photos
    /// included). With <see cref="SyncApplyMode.Copy"/> an inspection that already exists is kept and
    /// the received one is stored beside it under new Guids. Every photo and signature must already
    /// be stored or staged.
    /// </summary>
    public ApplyResult ApplyInspection(SyncInspection i, SyncApplyMode mode)
    {
        if (i.Guid == Guid.Empty || string.IsNullOrWhiteSpace(i.Type)) throw new InvalidDataException("An inspection needs an identifier and a type.");
        // Concat<object> lets rooms and photos be null-checked in one pass; each fingerprint must
        // be in wire form, and each photo must name a room and a file.
        if (i.Rooms.Concat<object>(i.Photos).Any(x => x is null) || i.FileHashes().Any(h => !IsSha(h)) || i.Photos.Any(p => string.IsNullOrWhiteSpace(p.RoomName) || p.Sha256.Length == 0))
            throw new InvalidDataException("The inspection's rooms or photos could not be read.");
        using var c = Database.Open();
        // Every file is resolved before the transaction starts, so a missing one fails as a
        // conflict with nothing written.
        var sources = i.FileHashes().ToDictionary(h => h, h => Source(c, h) ?? throw new InvalidOperationException("A photo for this inspection has not arrived on the computer yet. Send the photos first."));
        using var tx = c.BeginTransaction();
        SqliteCommand Command(string sql) { var q = c.CreateCommand(); q.Transaction = tx; q.CommandText = sql; return q; }
        long propertyId;
        using (var q = Command("SELECT Id FROM Properties WHERE Guid=$g"))
        {
            q.Parameters.AddWithValue("$g", i.PropertyGuid.ToString());
            // A null scalar means the property is absent, and that is reported as a conflict.
            propertyId = q.ExecuteScalar() as long? ?? throw new InvalidOperationException("The property of this inspection is not on the computer. Send the property first.");
        }
        long? existing;
        using (var q = Command("SELECT Id FROM Inspections WHERE Guid=$g")) { q.Parameters.AddWithValue("$g", i.Guid.ToString()); existing = q.ExecuteScalar() as long?; }
        // Copy matters only when the inspection already exists; otherwise it is a plain insert
        // under the phone's Guid.
        bool copy = mode == SyncApplyMode.Copy && existing is not null;
        var guid = copy ? Guid.NewGuid() : i.Guid;
        // In a copy, every room and photo gets a fresh Guid so none collides with the rows of the
        // inspection being kept.
        Guid Id(Guid original) => copy ? Guid.NewGuid() : original;

        // Files listed in created are undone if anything fails; files listed in removed are
        // deleted only after the commit.
        var created = new List<string>(); var removed = new List<string>(); long id;
        try
        {
            // Both statements end with a SELECT, so ExecuteScalar returns the row Id whether the
            // row was inserted or updated.
            using (var q = Command(existing is null || copy
                ? "INSERT INTO Inspections(Guid,PropertyId,Type,InspectionDate,Status,Inspector,TenantName,GeneralNotes,SealCode,SealRegisteredUtc,CompletedUtc,CreatedUtc,UpdatedUtc) VALUES($g,$p,$t,$d,$s,$in,$tn,$n,$sc,$sr,$c,$u,$u);SELECT last_insert_rowid();"
                : "UPDATE Inspections SET PropertyId=$p,Type=$t,InspectionDate=$d,Status=$s,Inspector=$in,TenantName=$tn,GeneralNotes=$n,SealCode=$sc,SealRegisteredUtc=$sr,CompletedUtc=$c,UpdatedUtc=$u WHERE Guid=$g;SELECT Id FROM Inspections WHERE Guid=$g;"))
            {
                q.Parameters.AddWithValue("$g", guid.ToString()); q.Parameters.AddWithValue("$p", propertyId); q.Parameters.AddWithValue("$t", i.Type.Trim());
                // Stored in local round-trip form; GetInspection converts it back to UTC.
                q.Parameters.AddWithValue("$d", i.DateUtc.ToLocalTime().ToString("O", CultureInfo.InvariantCulture)); q.Parameters.AddWithValue("$s", i.Status); q.Parameters.AddWithValue("$in", i.Inspector);
                q.Parameters.AddWithValue("$tn", i.TenantName); q.Parameters.AddWithValue("$n", i.GeneralNotes); q.Parameters.AddWithValue("$sc", i.SealCode);
                q.Parameters.AddWithValue("$sr", i.SealRegisteredUtc is { } sr ? Stamp(sr) : ""); q.Parameters.AddWithValue("$c", i.CompletedUtc is { } done ? Stamp(done) : "");
                q.Parameters.AddWithValue("$u", Stamp(i.UpdatedUtc == default ? DateTime.UtcNow : i.UpdatedUtc));
                id = (long)q.ExecuteScalar()!;
            }
            // Managed copies go under the evidence root, then the property Id, then the inspection
            // Id.
            var folder = Path.Combine(Database.EvidenceRoot, propertyId.ToString(), id.ToString());

            // Rooms are matched by name; in a replace, rooms the phone does not have go.
            var names = i.Rooms.Select(r => r.Name.Trim()).ToList();
            // A newly inserted inspection has no rooms, so nothing counts as stale there.
            using (var q = Command("SELECT Name FROM Rooms WHERE InspectionId=$i"))
            {
                q.Parameters.AddWithValue("$i", id);
                var stale = new List<string>();
                // Stored names are compared exactly with the phone's trimmed names, so a
                // difference in case or spacing makes a room stale.
                using (var r = q.ExecuteReader()) while (r.Read()) if (!names.Contains(r.GetString(0))) stale.Add(r.GetString(0));
                q.CommandText = "DELETE FROM Rooms WHERE InspectionId=$i AND Name=$n";
                foreach (var name in stale) { q.Parameters.Clear(); q.Parameters.AddWithValue("$i", id); q.Parameters.AddWithValue("$n", name); q.ExecuteNonQuery(); }
            }
            foreach (var room in i.Rooms)
            {
                // The upsert keys on the inspection and the room name; two phone rooms that trim
                // to the same name leave the later one's values.
                using var q = Command("INSERT INTO Rooms(InspectionId,Name,Condition,Cleanliness,Notes,Guid,UpdatedUtc) VALUES($i,$n,$c,$cl,$no,$g,$u) ON CONFLICT(InspectionId,Name) DO UPDATE SET Condition=$c,Cleanliness=$cl,Notes=$no,Guid=$g,UpdatedUtc=$u");
                q.Parameters.AddWithValue("$i", id); q.Parameters.AddWithValue("$n", room.Name.Trim()); q.Parameters.AddWithValue("$c", room.Condition); q.Parameters.AddWithValue("$cl", room.Cleanliness);
                q.Parameters.AddWithValue("$no", room.Notes); q.Parameters.AddWithValue("$g", Id(room.Guid).ToString()); q.Parameters.AddWithValue("$u", Stamp(room.UpdatedUtc == default ? DateTime.UtcNow : room.UpdatedUtc));
                q.ExecuteNonQuery();
            }

            // Photos are matched by Guid: one with the same file is updated in place, any other is
            // stored as a new managed copy, and in a replace the photos the phone does not have go.
            var current = new Dictionary<string, (long Id, string Sha, string Path)>();
            // Keyed by Guid text, so each received photo can be matched to its existing row.
            using (var q = Command("SELECT Guid,Id,Sha256,FilePath FROM Evidence WHERE InspectionId=$i"))
            {
                q.Parameters.AddWithValue("$i", id);
                using var r = q.ExecuteReader();
                while (r.Read()) current[r.GetString(0)] = (r.GetInt64(1), Txt(r, 2), Txt(r, 3));
            }
            var keep = new HashSet<long>();
            foreach (var photo in i.Photos)
            {
                var photoGuid = Id(photo.Guid).ToString();
                var sha = photo.Sha256.ToLowerInvariant();
                // The same Guid with the same file only refreshes the description; the comparison
                // ignores case because the column holds upper case.
                if (current.TryGetValue(photoGuid, out var row) && row.Sha.Equals(sha, StringComparison.OrdinalIgnoreCase))
                {
                    keep.Add(row.Id);
                    using var u = Command("UPDATE Evidence SET Area=$a,Item=$it,Condition=$c,Notes=$n,Tags=$t,IsIssue=$is,CapturedAt=$cap,UpdatedUtc=$u WHERE Id=$id");
                    Describe(u, photo); u.Parameters.AddWithValue("$id", row.Id); u.ExecuteNonQuery();
                    continue;
                }
                var dir = Path.Combine(folder, Sanitize(photo.RoomName)); Directory.CreateDirectory(dir);
                // Any directory part of the phone's file name is dropped; with no name at all, the
                // first twelve hex characters plus ".jpg" are used.
                var original = Path.GetFileName(photo.OriginalFileName) is { Length: > 0 } n ? n : sha[..12] + ".jpg";
                // The random prefix keeps two photos with the same original name from overwriting
                // each other.
                var dest = Path.Combine(dir, $"{Guid.NewGuid():N}_{Sanitize(original)}");
                File.Copy(sources[sha], dest); created.Add(dest);
                // When no row matched, row is the default tuple with Id 0. A same-Guid row holding
                // a different file is deleted now and dropped from current, so the sweep below
                // does not delete it twice.
                if (row.Id != 0) { using var d = Command("DELETE FROM Evidence WHERE Id=$id"); d.Parameters.AddWithValue("$id", row.Id); d.ExecuteNonQuery(); removed.Add(row.Path); current.Remove(photoGuid); }
                using var q = Command("INSERT INTO Evidence(InspectionId,Guid,Area,Item,Condition,Notes,Tags,IsIssue,CapturedAt,UpdatedUtc,FilePath,Sha256,OriginalFileName,FileSize,Source,CreatedUtc) VALUES($i,$g,$a,$it,$c,$n,$t,$is,$cap,$u,$f,$h,$o,$s,$src,$cr)");
                Describe(q, photo);
                q.Parameters.AddWithValue("$i", id); q.Parameters.AddWithValue("$g", photoGuid); q.Parameters.AddWithValue("$f", dest); q.Parameters.AddWithValue("$h", sha.ToUpperInvariant());
                q.Parameters.AddWithValue("$o", original); q.Parameters.AddWithValue("$s", new FileInfo(dest).Length); q.Parameters.AddWithValue("$src", photo.Source.Length > 0 ? photo.Source : "Phone");
                q.Parameters.AddWithValue("$cr", Stamp(photo.CreatedUtc == default ? DateTime.UtcNow : photo.CreatedUtc));
                q.ExecuteNonQuery();
            }
            // What is left are the photos the phone no longer has; after an insert, current is
            // empty.
            foreach (var (_, row) in current.Where(x => !keep.Contains(x.Value.Id)))
            {
                using var d = Command("DELETE FROM Evidence WHERE Id=$id"); d.Parameters.AddWithValue("$id", row.Id); d.ExecuteNonQuery(); removed.Add(row.Path);
            }

            // Signatures are stored under the inspection's folder, named by their fingerprint.
            string Signature(string sha)
            {
                // An empty fingerprint stores an empty path, meaning no signature.
                if (sha.Length == 0) return "";
                // Named by fingerprint, so an unchanged signature reuses the existing file, and
                // that file is not added to created or removed on failure.
                var dest = Path.Combine(folder, "Signatures", sha.ToLowerInvariant() + ".png");
                if (!File.Exists(dest)) { Directory.CreateDirectory(Path.GetDirectoryName(dest)!); File.Copy(sources[sha.ToLowerInvariant()], dest); created.Add(dest); }
                return Path.GetRelativePath(Database.EvidenceRoot, dest);
            }
            // UpdatedUtc=UpdatedUtc leaves the timestamp written above as it is.
            using (var q = Command("UPDATE Inspections SET InspectorSignature=$is,TenantSignature=$ts,UpdatedUtc=UpdatedUtc WHERE Id=$id"))
            {
                q.Parameters.AddWithValue("$is", Signature(i.InspectorSignatureSha256)); q.Parameters.AddWithValue("$ts", Signature(i.TenantSignatureSha256)); q.Parameters.AddWithValue("$id", id);
                q.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch
        {
            // The transaction is disposed without a commit, which rolls it back, and only the
            // files this call copied are deleted.
            foreach (var path in created) if (File.Exists(path)) File.Delete(path);
            throw;
        }
        // Replaced managed copies go only once the change is committed.
        foreach (var path in removed.Where(p => p.Length > 0 && p.StartsWith(Database.EvidenceRoot, StringComparison.OrdinalIgnoreCase))) if (File.Exists(path)) File.Delete(path);
        // The audit runs after the commit and after the old files are deleted; a copy is reported
        // first, then a new inspection, then an update.
        WorkspaceService.Audit(copy ? "Inspection copy received from phone" : existing is null ? "Inspection received from phone" : "Inspection updated from phone", id);
        // Guid stays the phone's own; CopyGuid carries the new Guid so the phone can find the
        // copy.
        return new ApplyResult { Applied = true, Guid = i.Guid, CopyGuid = copy ? guid : null, Message = copy ? "Saved as a copy." : existing is null ? "Inspection added." : "Inspection updated." };
    }

    /// <summary>
    /// Binds the descriptive parameters shared by the Evidence UPDATE and INSERT; the caller adds
    /// the rest. The room name is trimmed the same way room rows are.
    /// </summary>
    static void Describe(SqliteCommand q, SyncPhoto photo)
    {
        q.Parameters.AddWithValue("$a", photo.RoomName.Trim()); q.Parameters.AddWithValue("$it", photo.Item); q.Parameters.AddWithValue("$c", photo.Condition); q.Parameters.AddWithValue("$n", photo.Notes);
        q.Parameters.AddWithValue("$t", photo.Tags); q.Parameters.AddWithValue("$is", photo.IsIssue ? 1 : 0); q.Parameters.AddWithValue("$cap", photo.CapturedAt);
        q.Parameters.AddWithValue("$u", Stamp(photo.UpdatedUtc == default ? DateTime.UtcNow : photo.UpdatedUtc));
    }
}
