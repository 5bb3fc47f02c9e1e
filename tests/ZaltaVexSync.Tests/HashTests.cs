/*
 * Checks SyncHash. Inspection and property content hashes stay the same when only whitespace, line
 * endings, timestamps, ordering or hex case differ, and they change when real content changes.
 * Summarise copies the counts and the hash into a manifest entry.
 */
using ZaltaVex.Sync;

namespace ZaltaVex.Sync.Tests;

public class HashTests
{
    /// <summary>
    /// The second room has no content, and one photo names a room that is not in Rooms. This gives
    /// the hash both an untouched room and a photo with no matching room.
    /// </summary>
    static SyncInspection Sample() => new()
    {
        Guid = Guid.NewGuid(), Type = "Routine", DateUtc = new DateTime(2026, 5, 4, 9, 0, 0, DateTimeKind.Utc),
        GeneralNotes = "Line one\nLine two",
        Rooms = [new SyncRoom { Name = "Kitchen", Condition = "Good", Notes = "Bench chipped" }, new SyncRoom { Name = "Laundry" }],
        Photos = [new SyncPhoto { Sha256 = "AB01", RoomName = "Kitchen", Item = "Bench" }, new SyncPhoto { Sha256 = "cd02", RoomName = "Bathroom" }],
    };

    [Fact]
    public void Inspection_hash_ignores_noise_untouched_rooms_and_order_but_not_content()
    {
        SyncInspection a = Sample();
        string hash = SyncHash.Inspection(a);

        // Surrounding whitespace, CRLF against LF, and UpdatedUtc leave the hash unchanged.
        Assert.Equal(hash, SyncHash.Inspection(a with { GeneralNotes = "  Line one\r\nLine two ", UpdatedUtc = DateTime.UtcNow }));
        // Dropping the empty room leaves the hash unchanged, so rooms with no fields set are left
        // out.
        Assert.Equal(hash, SyncHash.Inspection(a with { Rooms = [a.Rooms[0]] }));
        // Swapped order and a lowercase Sha256 give the same hash, so items are sorted and the
        // hash case is ignored.
        Assert.Equal(hash, SyncHash.Inspection(a with { Rooms = [a.Rooms[1], a.Rooms[0]], Photos = [a.Photos[1], a.Photos[0] with { Sha256 = "ab01" }] }));
        Assert.NotEqual(hash, SyncHash.Inspection(a with { Rooms = [a.Rooms[0] with { Condition = "Poor" }, a.Rooms[1]] }));
        // Yet a note added to that once-empty room does change the hash.
        Assert.NotEqual(hash, SyncHash.Inspection(a with { Rooms = [a.Rooms[0], a.Rooms[1] with { Notes = "Tap drips" }] }));
        // IsIssue counts as part of a photo's content.
        Assert.NotEqual(hash, SyncHash.Inspection(a with { Photos = [a.Photos[0] with { IsIssue = true }, a.Photos[1]] }));
    }

    [Fact]
    public void Property_hash_ignores_surrounding_whitespace_and_changes_with_content()
    {
        var p = new SyncProperty { Address = "5 Gum Lane", Notes = "Gate\r\nsticks" };
        Assert.Equal(SyncHash.Property(p), SyncHash.Property(p with { Address = " 5 Gum Lane ", Notes = "Gate\nsticks", UpdatedUtc = DateTime.UtcNow }));
        Assert.NotEqual(SyncHash.Property(p), SyncHash.Property(p with { TenantName = "Sam" }));
    }

    [Fact]
    public void Summarise_counts_every_room_and_photo()
    {
        SyncInspection a = Sample();
        ManifestInspection m = SyncHash.Summarise(a);
        // Both rooms, including the empty one, and both photos are counted, so the counts are 2
        // and 2.
        Assert.Equal((a.Guid, 2, 2, SyncHash.Inspection(a)), (m.Guid, m.RoomCount, m.PhotoCount, m.ContentHash));
    }
}
