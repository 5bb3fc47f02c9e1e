/*
 * Builds a sync plan by matching properties across the two manifests by Guid and sorting each into
 * one-sided, different (by content hash) or same, then comparing the inspections under each
 * property the same way. Finally it pairs properties found on one side only whose addresses look
 * alike as link suggestions, and returns the items with all properties before all inspections.
 */
namespace ZaltaVex.Sync;

/// <summary>
/// Compares what the phone has with what the computer has and decides what is the same, what is new on
/// one side only, and what is different on the two sides. Different are never merged silently; the
/// technician chooses for each one.
/// </summary>
public static class SyncPlanner
{
    public static SyncPlan Build(SyncManifest local, SyncManifest remote)
    {
        var items = new List<SyncItem>();
        int same = 0;

        // ToDictionary throws if a manifest lists the same property Guid twice, so each side must
        // hold unique Guids.
        var localProps = local.Properties.ToDictionary(p => p.Guid);
        var remoteProps = remote.Properties.ToDictionary(p => p.Guid);

        foreach (var guid in localProps.Keys.Union(remoteProps.Keys))
        {
            localProps.TryGetValue(guid, out ManifestProperty? lp);
            remoteProps.TryGetValue(guid, out ManifestProperty? rp);
            // The Guid comes from the union of both key sets, so at least one of lp and rp is
            // always present.
            string address = (lp ?? rp)!.Address;

            // A record held by only one side defaults to being copied from that side, while a
            // content difference defaults to Skip until the technician chooses.
            if (lp is null || rp is null)
            {
                items.Add(new SyncItem
                {
                    Kind = SyncItemKind.Property, Guid = guid, Title = address,
                    State = lp is null ? SyncState.OnlyRemote : SyncState.OnlyLocal,
                    Detail = lp is null ? "Property on the computer" : "Property on the phone",
                    LocalUpdatedUtc = lp?.UpdatedUtc, RemoteUpdatedUtc = rp?.UpdatedUtc,
                    Choice = lp is null ? SyncChoice.UseRemote : SyncChoice.UseLocal,
                });
            }
            else if (lp.ContentHash != rp.ContentHash)
            {
                items.Add(new SyncItem
                {
                    Kind = SyncItemKind.Property, Guid = guid, Title = address, State = SyncState.Different,
                    Detail = "Property details differ (address, owner, tenant or notes)",
                    LocalUpdatedUtc = lp.UpdatedUtc, RemoteUpdatedUtc = rp.UpdatedUtc,
                    Choice = SyncChoice.Skip,
                });
            }
            else
            {
                // SameCount adds matching properties and matching inspections into one total.
                same++;
            }

            // A missing property becomes an empty list, so every inspection under a one-sided
            // property is listed as one-sided too. Inspections are compared whether or not the
            // property itself differs.
            var localInspections = (lp?.Inspections ?? new List<ManifestInspection>()).ToDictionary(i => i.Guid);
            var remoteInspections = (rp?.Inspections ?? new List<ManifestInspection>()).ToDictionary(i => i.Guid);

            foreach (var iGuid in localInspections.Keys.Union(remoteInspections.Keys))
            {
                localInspections.TryGetValue(iGuid, out ManifestInspection? li);
                remoteInspections.TryGetValue(iGuid, out ManifestInspection? ri);
                ManifestInspection any = li ?? ri!;
                // The date is converted to the local time zone of the machine building the plan,
                // so the same inspection can show a different day on each device.
                string title = $"{any.Type} inspection, {any.DateUtc.ToLocalTime():d MMM yyyy}";

                if (li is null || ri is null)
                {
                    items.Add(new SyncItem
                    {
                        Kind = SyncItemKind.Inspection, Guid = iGuid, PropertyGuid = guid, Title = title,
                        State = li is null ? SyncState.OnlyRemote : SyncState.OnlyLocal,
                        Detail = $"{address}  -  {any.RoomCount} rooms, {any.PhotoCount} photos, {any.Status}",
                        LocalUpdatedUtc = li?.UpdatedUtc, RemoteUpdatedUtc = ri?.UpdatedUtc,
                        LocalSummary = li is null ? "" : Summary(li), RemoteSummary = ri is null ? "" : Summary(ri),
                        Choice = li is null ? SyncChoice.UseRemote : SyncChoice.UseLocal,
                    });
                }
                else if (li.ContentHash != ri.ContentHash)
                {
                    items.Add(new SyncItem
                    {
                        Kind = SyncItemKind.Inspection, Guid = iGuid, PropertyGuid = guid, Title = title,
                        State = SyncState.Different,
                        Detail = $"{address}  -  the phone and the computer have different versions",
                        LocalUpdatedUtc = li.UpdatedUtc, RemoteUpdatedUtc = ri.UpdatedUtc,
                        LocalSummary = Summary(li), RemoteSummary = Summary(ri), Choice = SyncChoice.Skip,
                    });
                }
                else
                {
                    same++;
                }
            }
        }

        // Properties that exist under a different identifier on each side but look like the same place.
        var links = new List<LinkSuggestion>();
        // Each local-only property is paired with the first remote-only property whose address
        // matches, and that remote property stays available, so several local properties can be
        // suggested against it.
        var remoteOnly = remote.Properties.Where(p => !localProps.ContainsKey(p.Guid)).ToList();
        foreach (var lp in local.Properties.Where(p => !remoteProps.ContainsKey(p.Guid)))
        {
            var match = remoteOnly.FirstOrDefault(rp => SameAddress(lp.Address, rp.Address));
            if (match is not null) links.Add(new LinkSuggestion(lp.Guid, match.Guid, match.Address));
        }

        return new SyncPlan
        {
            SameCount = same,
            Links = links,
            Items = items.OrderBy(i => i.Kind).ThenBy(i => i.Title, StringComparer.OrdinalIgnoreCase).ToList(),
        };
    }

    private static string Summary(ManifestInspection i) =>
        $"{i.Status}, {i.RoomCount} rooms, {i.PhotoCount} photos";

    /// <summary>
    /// Spaces and punctuation are dropped and letters lowered, so "12 High St." becomes "12highst".
    /// </summary>
    private static string Normalise(string address) =>
        new string(address.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    public static bool SameAddress(string a, string b)
    {
        string x = Normalise(a), y = Normalise(b);
        // Normalised addresses under six characters never match, so "Flat 1" ("flat1", five
        // characters) is never linked.
        if (x.Length < 6 || y.Length < 6) return false;
        // Matching is by prefix as well as equality, so "12 High St" ("12highst") matches "12 High
        // Street" ("12highstreet").
        return x == y || x.StartsWith(y, StringComparison.Ordinal) || y.StartsWith(x, StringComparison.Ordinal);
    }
}
