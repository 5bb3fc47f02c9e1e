namespace ZaltaVex.Sync;

public sealed partial class SyncItem
{
    /// <summary>
    /// Keep-both is only offered for inspections present on both sides; properties can only take
    /// one copy.
    /// </summary>
    public IReadOnlyList<SyncChoice> AllowedChoices => State switch
    {
        SyncState.OnlyLocal => [SyncChoice.Skip, SyncChoice.UseLocal],
        SyncState.OnlyRemote => [SyncChoice.Skip, SyncChoice.UseRemote],
        _ => Kind == SyncItemKind.Inspection
            ? [SyncChoice.Skip, SyncChoice.UseLocal, SyncChoice.UseRemote, SyncChoice.KeepBoth]
            : [SyncChoice.Skip, SyncChoice.UseLocal, SyncChoice.UseRemote],
    };

    /// <summary>
    /// Which side was edited more recently: "local", "remote", or null when either
    /// timestamp is missing or both are equal.
    /// </summary>
    public string? NewerSide
    {
        get
        {
            // Without both timestamps there is nothing to compare, so neither side is called
            // newer.
            if (LocalUpdatedUtc is null || RemoteUpdatedUtc is null) return null;
            // Equal timestamps also yield null, leaving the choice to the user.
            return LocalUpdatedUtc.Value > RemoteUpdatedUtc.Value ? "local"
                 : RemoteUpdatedUtc.Value > LocalUpdatedUtc.Value ? "remote"
                 : null;
        }
    }
}
