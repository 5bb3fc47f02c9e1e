using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZaltaVex.Sync;

/// <summary>
/// Content hashes used to decide whether two records really differ, independent of any
/// <c>UpdatedUtc</c> timestamp.
///
/// Values are normalised before hashing (trimmed, line endings unified, dates in UTC) so
/// that whitespace or line-ending noise does not change the digest.
/// </summary>
public static class SyncHash
{
    /// <summary>
    /// Null becomes empty, and "\r\n" or a lone "\r" becomes "\n", so line-ending noise hashes
    /// alike.
    /// </summary>
    static string N(string? s) => (s ?? "").Trim().Replace("\r\n", "\n").Replace('\r', '\n');
    /// <summary>
    /// Only Local kinds are converted; Utc and Unspecified values are formatted as they stand and
    /// labelled Z.
    /// </summary>
    static string D(DateTime d) =>
        (d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d)
        .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// True for a blank value or the default <c>Not Inspected</c> value.
    /// </summary>
    static bool IsNotInspected(string? s)
        => string.IsNullOrWhiteSpace(s) || s.Trim().Equals("Not Inspected", StringComparison.OrdinalIgnoreCase);

    static string Hex(string canonical)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();

    /// <summary>
    /// The "P1" prefix tags the layout, so changing the fields or their order means a new prefix
    /// and a different hash for every property.
    /// </summary>
    public static string Property(SyncProperty p) => Hex(string.Join('\n',
        "P1", N(p.Address), N(p.Suburb), N(p.State), N(p.Postcode), N(p.Nickname),
        N(p.OwnerName), N(p.AgentName), N(p.TenantName), N(p.Notes)));

    /// <summary>
    /// Hash of the inspection content, excluding its <c>UpdatedUtc</c> timestamp.
    /// Rooms and photos are put in a fixed order before hashing, so the same content
    /// produces the same digest regardless of insertion order.
    ///
    /// Rooms the inspector never touched (condition and cleanliness not inspected, no
    /// notes and no photos) are left out of the hash.
    /// </summary>
    public static string Inspection(SyncInspection i)
    {
        var sb = new StringBuilder();
        sb.Append("I1\n").Append(N(i.Type)).Append('\n').Append(D(i.DateUtc)).Append('\n')
          .Append(N(i.Status)).Append('\n').Append(N(i.Inspector)).Append('\n')
          .Append(N(i.TenantName)).Append('\n').Append(N(i.GeneralNotes)).Append('\n')
          .Append(i.InspectorSignatureSha256.ToLowerInvariant()).Append('\n')
          .Append(i.TenantSignatureSha256.ToLowerInvariant()).Append('\n');

        // Room names the photos point at, compared lowercase, so a room holding only photos still
        // counts as touched.
        var photoRooms = i.Photos.Select(p => N(p.RoomName).ToLowerInvariant()).ToHashSet();
        foreach (var r in i.Rooms
            .Where(r => !(IsNotInspected(r.Condition) && IsNotInspected(r.Cleanliness)
                          && N(r.Notes).Length == 0 && !photoRooms.Contains(N(r.Name).ToLowerInvariant())))
            .OrderBy(r => r.Name.Trim().ToLowerInvariant(), StringComparer.Ordinal))
        {
            sb.Append("R|").Append(N(r.Name).ToLowerInvariant()).Append('|')
              .Append(N(r.Condition)).Append('|').Append(N(r.Cleanliness)).Append('|')
              .Append(N(r.Notes)).Append('\n');
        }
        // Ordered by photo hash, then room, then the rest of the line, so insertion order never
        // affects the digest, even for one file used twice in a room.
        foreach (var ph in i.Photos.OrderBy(p => p.Sha256.ToLowerInvariant(), StringComparer.Ordinal)
                 .ThenBy(p => p.RoomName.ToLowerInvariant(), StringComparer.Ordinal)
                 .ThenBy(p => $"{N(p.Item)}|{N(p.Condition)}|{N(p.Notes)}|{N(p.Tags)}|{(p.IsIssue ? '1' : '0')}", StringComparer.Ordinal))
        {
            sb.Append("F|").Append(ph.Sha256.ToLowerInvariant()).Append('|')
              .Append(N(ph.RoomName).ToLowerInvariant()).Append('|')
              .Append(N(ph.Item)).Append('|').Append(N(ph.Condition)).Append('|')
              .Append(N(ph.Notes)).Append('|').Append(N(ph.Tags)).Append('|')
              .Append(ph.IsIssue ? '1' : '0').Append('\n');
        }
        return Hex(sb.ToString());
    }

    /// <summary>
    /// Counts include untouched rooms, while ContentHash leaves them out.
    /// </summary>
    public static ManifestInspection Summarise(SyncInspection i) => new()
    {
        Guid = i.Guid,
        Type = i.Type,
        DateUtc = i.DateUtc,
        Status = i.Status,
        RoomCount = i.Rooms.Count,
        PhotoCount = i.Photos.Count,
        ContentHash = Inspection(i),
        UpdatedUtc = i.UpdatedUtc,
    };
}
