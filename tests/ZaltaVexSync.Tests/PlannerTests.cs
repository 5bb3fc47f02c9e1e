/*
 * Checks SyncPlanner.Build on two manifests that are matched by Guid and compared by content hash.
 * Matching items are only counted, while one-sided and differing items are listed with default
 * choices. A local-only property and a remote-only property with similar addresses are suggested
 * as a link. The test also covers SameAddress and SyncItem's AllowedChoices and NewerSide.
 */
using ZaltaVex.Sync;

namespace ZaltaVex.Sync.Tests;

public class PlannerTests
{
    /// <summary>
    /// Two fixed UTC instants, one day apart.
    /// </summary>
    static readonly DateTime Early = new(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc), Late = Early.AddDays(1);

    /// <summary>
    /// Every inspection shares the same status, counts and dates, so only the Guid, type and hash
    /// vary.
    /// </summary>
    static ManifestInspection Inspection(Guid guid, string hash, string type = "Entry") =>
        new() { Guid = guid, Type = type, DateUtc = Early, Status = "Draft", RoomCount = 3, PhotoCount = 2, ContentHash = hash, UpdatedUtc = Early };

    [Fact]
    public void Build_counts_same_lists_one_side_and_different_items_in_order_and_suggests_links()
    {
        Guid shared = Guid.NewGuid(), changed = Guid.NewGuid(), localOnly = Guid.NewGuid(), remoteOnly = Guid.NewGuid();
        Guid sameInspection = Guid.NewGuid(), diffInspection = Guid.NewGuid(), phoneInspection = Guid.NewGuid();
        // Local holds a shared property with one matching and one differing inspection, a changed
        // property and a local-only property. Remote mirrors these and adds an inspection that
        // exists only on the remote side. The two one-sided properties' addresses differ only in
        // abbreviation and case.
        var local = new SyncManifest { Properties = {
            new ManifestProperty { Guid = shared, Address = "1 Alpha Road", ContentHash = "a", Inspections = { Inspection(sameInspection, "x"), Inspection(diffInspection, "y") } },
            new ManifestProperty { Guid = changed, Address = "2 Beta Road", ContentHash = "b", UpdatedUtc = Early },
            new ManifestProperty { Guid = localOnly, Address = "12 High St.", ContentHash = "c" } } };
        var remote = new SyncManifest { Properties = {
            new ManifestProperty { Guid = shared, Address = "1 Alpha Road", ContentHash = "a", Inspections = { Inspection(sameInspection, "x"), Inspection(diffInspection, "z"), Inspection(phoneInspection, "w", "Exit") } },
            new ManifestProperty { Guid = changed, Address = "2 Beta Road", ContentHash = "B", UpdatedUtc = Late },
            new ManifestProperty { Guid = remoteOnly, Address = "12 high street", ContentHash = "d" } } };

        SyncPlan plan = SyncPlanner.Build(local, remote);

        // SameCount is 2: the shared property and the matching inspection. The hashes "b" and "B"
        // count as different, so these manifest hashes are compared with case.
        Assert.Equal(2, plan.SameCount);
        // The expected order puts the one-sided properties first, then the differing property,
        // then the inspections. A differing item defaults to Skip even though the remote copy is
        // newer.
        Assert.Equal(
            new[] { (localOnly, SyncState.OnlyLocal, SyncChoice.UseLocal), (remoteOnly, SyncState.OnlyRemote, SyncChoice.UseRemote),
                    (changed, SyncState.Different, SyncChoice.Skip), (diffInspection, SyncState.Different, SyncChoice.Skip),
                    (phoneInspection, SyncState.OnlyRemote, SyncChoice.UseRemote) },
            plan.Items.Select(i => (i.Guid, i.State, i.Choice)));
        // The remote-only inspection carries its parent property's Guid. Its local summary is
        // empty, and the remote one reads status, then room count, then photo count.
        SyncItem phone = plan.Items.Single(i => i.Guid == phoneInspection);
        Assert.Equal(shared, phone.PropertyGuid);
        Assert.Equal("", phone.LocalSummary);
        Assert.Equal("Draft, 3 rooms, 2 photos", phone.RemoteSummary);
        // Exactly one link is suggested, pairing the one-sided properties and carrying the remote
        // address.
        Assert.Equal(new LinkSuggestion(localOnly, remoteOnly, "12 high street"), Assert.Single(plan.Links));
    }

    [Fact]
    public void SameAddress_ignores_case_and_punctuation_accepts_prefixes_and_refuses_short_values()
    {
        // Case, spaces and punctuation are ignored and a prefix is accepted, while a different
        // street number refuses the match. The last case shows that identical but short values are
        // refused.
        Assert.True(SyncPlanner.SameAddress("12 High St.", "12high st"));
        Assert.True(SyncPlanner.SameAddress("12 High St", "12 High Street"));
        Assert.False(SyncPlanner.SameAddress("12 High St", "14 High St"));
        Assert.False(SyncPlanner.SameAddress("1 A St", "1 A St"));
    }

    [Fact]
    public void AllowedChoices_offer_keep_both_only_for_inspections_on_both_sides()
    {
        // A one-sided item offers either Skip or taking the side it exists on.
        Assert.Equal([SyncChoice.Skip, SyncChoice.UseLocal], new SyncItem { State = SyncState.OnlyLocal }.AllowedChoices);
        Assert.Equal([SyncChoice.Skip, SyncChoice.UseRemote], new SyncItem { State = SyncState.OnlyRemote }.AllowedChoices);
        // KeepBoth is offered for differing inspections but not for differing properties.
        Assert.DoesNotContain(SyncChoice.KeepBoth, new SyncItem { State = SyncState.Different, Kind = SyncItemKind.Property }.AllowedChoices);
        Assert.Contains(SyncChoice.KeepBoth, new SyncItem { State = SyncState.Different, Kind = SyncItemKind.Inspection }.AllowedChoices);
    }

    [Fact]
    public void NewerSide_names_the_later_edit_and_nothing_when_unknown_or_equal()
    {
        // NewerSide names the side with the later time. It is null when the times are equal or one
        // of them is missing.
        Assert.Equal("local", new SyncItem { LocalUpdatedUtc = Late, RemoteUpdatedUtc = Early }.NewerSide);
        Assert.Equal("remote", new SyncItem { LocalUpdatedUtc = Early, RemoteUpdatedUtc = Late }.NewerSide);
        Assert.Null(new SyncItem { LocalUpdatedUtc = Early, RemoteUpdatedUtc = Early }.NewerSide);
        Assert.Null(new SyncItem { LocalUpdatedUtc = Early }.NewerSide);
    }
}
