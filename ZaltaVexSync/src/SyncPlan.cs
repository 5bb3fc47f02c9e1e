namespace ZaltaVex.Sync;

/// <summary>How a difference between the two copies is resolved for one item.</summary>
public enum SyncChoice { Skip, UseLocal, UseRemote, KeepBoth }

/// <summary>Whether a record exists only on one side or in both with different content.</summary>
public enum SyncState { OnlyLocal, OnlyRemote, Different }

/// <summary>The two passes: your properties, then every inspection for them.</summary>
public enum SyncItemKind { Property, Inspection }

/// <summary>
/// One thing the two sides disagree about, with enough detail to put a sentence in front of the
/// technician and let them decide. The Guids are cross-device identities taken from the manifest.
/// </summary>
public sealed partial class SyncItem
{
    /// <summary>
    /// The order of the enum values decides sort order: properties are listed before inspections.
    /// </summary>
    public SyncItemKind Kind { get; init; }

    /// <summary>For a property this is the property's Guid. For an inspection it is the inspection's Guid.</summary>
    public Guid Guid { get; init; }

    /// <summary>The property an inspection belongs to.</summary>
    public Guid PropertyGuid { get; init; }

    /// <summary>The address of a property, or a description of an inspection.</summary>
    public string Title { get; init; } = "";

    /// <summary>A sentence describing what matters.</summary>
    public string Detail { get; init; } = "";

    /// <summary>
    /// No Same value exists, because records that match are only counted, never listed.
    /// </summary>
    public SyncState State { get; init; }
    /// <summary>
    /// Null when the record does not exist on that side.
    /// </summary>
    public DateTime? LocalUpdatedUtc { get; init; }
    public DateTime? RemoteUpdatedUtc { get; init; }
    /// <summary>
    /// Empty when the inspection is not on that side. Always empty for property items.
    /// </summary>
    public string LocalSummary { get; init; } = "";
    public string RemoteSummary { get; init; } = "";

    /// <summary>What will happen if the technician does not choose. Differences default to Skip.</summary>
    public SyncChoice Choice { get; set; } = SyncChoice.Skip;
}

/// <summary>The result of comparing two manifests.</summary>
public sealed class SyncPlan
{
    /// <summary>
    /// Matching properties plus matching inspections.
    /// </summary>
    public int SameCount { get; init; }
    public List<SyncItem> Items { get; init; } = new();

    /// <summary>
    /// Properties that exist under a different identifier on each side but look like the same place
    /// (same address), so the technician can link them rather than end up with two copies.
    /// </summary>
    public List<LinkSuggestion> Links { get; init; } = new();
}

/// <summary>
/// The Address is taken from the computer's copy.
/// </summary>
public sealed record LinkSuggestion(Guid LocalPropertyGuid, Guid RemotePropertyGuid, string Address);

/// <summary>
/// How the chosen items are applied on the computer.
/// </summary>
public enum SyncApplyMode
{
    /// <summary>Replace what differs, add what is new.</summary>
    Replace,

    /// <summary>Copy what is new, keep what differs as a separate copy.</summary>
    Copy,
}
