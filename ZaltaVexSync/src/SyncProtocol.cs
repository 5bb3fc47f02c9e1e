namespace ZaltaVex.Sync;

/// <summary>Where the two programs agree to meet, and how they prove they are speaking to each other.</summary>
public static class SyncProtocol
{
    /// <summary>
    /// Both programs have to use the same number for them to work together.
    /// </summary>
    public const int Version = 1;

    /// <summary>Header carrying the token shown on the computer.</summary>
    public const string TokenHeader = "X-Sync-Token";

    /// <summary>Header telling the computer which phone is calling.</summary>
    public const string DeviceHeader = "X-Sync-Device";

    /// <summary>The largest single photo we will accept.</summary>
    public const long MaxFileBytes = 64L * 1024 * 1024;

    /// <summary>The largest JSON body either side will read.</summary>
    public const int MaxJsonBytes = 8 * 1024 * 1024;
}
