namespace ZaltaVex.Sync;

/// <summary>
/// A property as the phone sees it.
///
/// Only these fields travel; there is no field for lease terms or amounts
/// owing, so they cannot leave the computer.
/// </summary>
public sealed record SyncProperty
{
    /// <summary>
    /// The record has no lease or money fields, so none can be serialized.
    /// </summary>
    public Guid Guid { get; init; }
    public string Address { get; init; } = "";
    public string Suburb { get; init; } = "";
    public string State { get; init; } = "";
    public string Postcode { get; init; } = "";
    public string Nickname { get; init; } = "";
    public string OwnerName { get; init; } = "";
    public string AgentName { get; init; } = "";
    public string TenantName { get; init; } = "";
    public string Notes { get; init; } = "";
    public DateTime UpdatedUtc { get; init; }
}

public sealed record SyncRoom
{
    public Guid Guid { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// A room with no stated condition or cleanliness reads as not inspected.
    /// </summary>
    public string Condition { get; init; } = "Not Inspected";
    public string Cleanliness { get; init; } = "Not Inspected";
    public string Notes { get; init; } = "";
    public DateTime UpdatedUtc { get; init; }
}
