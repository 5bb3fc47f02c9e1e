using System.Collections.Generic;

namespace ZaltaVex.Sync;

/// <summary>
/// Catalogue of everything the sender holds, with each property's and inspection's
/// content hash, so the receiver can work out what is missing or changed before any
/// record itself is transferred.
/// </summary>
public sealed record SyncManifest
{
    /// <summary>
    /// Starts at 1 when the sender leaves it unset, so a manifest without a version reads as
    /// version 1.
    /// </summary>
    public int ProtocolVersion { get; init; } = 1;
    public string DeviceName { get; init; } = "";
    public string Platform { get; init; } = "";
    public string AppVersion { get; init; } = "";
    /// <summary>
    /// Stamped when the record is constructed unless the sender supplies a value.
    /// </summary>
    public DateTime GeneratedUtc { get; init; } = DateTime.UtcNow;
    public List<ManifestProperty> Properties { get; init; } = new();
}

public sealed record ManifestProperty
{
    public Guid Guid { get; init; }
    public string Address { get; init; } = "";
    /// <summary>
    /// Digest from SyncHash.Property, compared to tell whether two copies differ regardless of
    /// UpdatedUtc.
    /// </summary>
    public string ContentHash { get; init; } = "";
    public DateTime UpdatedUtc { get; init; }
    public List<ManifestInspection> Inspections { get; init; } = new();
}

public sealed record HelloResponse
{
    public bool Accepted { get; init; }
    public string DesktopName { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public int ProtocolVersion { get; init; } = 1;
    public string Message { get; init; } = "";
}

public sealed record ApplyResult
{
    public bool Applied { get; init; }
    public Guid Guid { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Set only when a keep-both choice created a second record, holding that copy's new
    /// identifier.
    /// </summary>
    public Guid? CopyGuid { get; init; }
}

/// <summary>
/// Lists SHA-256 hex digests of file content; the response names those the receiver lacks.
/// </summary>
public sealed record MissingFilesRequest(List<string> Sha256);
public sealed record MissingFilesResponse(List<string> Missing);
