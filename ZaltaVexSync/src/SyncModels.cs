/*
 * Records for an inspection sync: SyncInspection bundles an inspection with its rooms and photos,
 * SyncPhoto carries one photo's metadata and content hash, and ManifestInspection summarises an
 * inspection by counts and a single hash instead of nested lists. FileHashes on the bundle gathers
 * every non-empty photo and signature hash, lower-cased and deduplicated.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVex.Sync
{
    // Row shapes exchanged during sync. Property-init syntax so they
    // deserialize cleanly. Kept schema-light: locally-only columns
    // (CloudUrl, LastSyncedUtc, Version, IsDeleted) are not carried on the wire.

    public sealed record SyncPhoto
    {
        public System.Guid Guid { get; init; }
        public string RoomName { get; init; } = "";
        public string Item { get; init; } = "";
        public string Condition { get; init; } = "";
        public string Notes { get; init; } = "";
        /// <summary>
        /// An empty value counts as no hash, and FileHashes drops it. Case is folded there, so
        /// "AB12" and "ab12" yield one entry.
        /// </summary>
        public string Sha256 { get; init; } = "";
        public string OriginalFileName { get; init; } = "";
        public long FileSize { get; init; }
        public string CapturedAt { get; init; } = "";
        public string Tags { get; init; } = "";
        public bool IsIssue { get; init; }
        public string Source { get; init; } = "";
        public System.DateTime CreatedUtc { get; init; }
        public System.DateTime UpdatedUtc { get; init; }
    }

    public sealed record SyncInspection
    {
        public System.Guid Guid { get; init; }
        public System.Guid PropertyGuid { get; init; }
        /// <summary>
        /// An inspection built without setting Type or Status gets "Entry" and "Draft".
        /// </summary>
        public string Type { get; init; } = "Entry";
        public System.DateTime DateUtc { get; init; }
        public string Status { get; init; } = "Draft";
        public string Inspector { get; init; } = "";
        public string TenantName { get; init; } = "";
        public string GeneralNotes { get; init; } = "";
        /// <summary>
        /// Either signature hash may stay empty when unsigned, and FileHashes then skips it. A
        /// signature sharing a photo's hash appears once.
        /// </summary>
        public string InspectorSignatureSha256 { get; init; } = "";
        public string TenantSignatureSha256 { get; init; } = "";
        public string SealCode { get; init; } = "";
        /// <summary>
        /// Null means no seal was registered. Likewise, CompletedUtc is null until completion.
        /// </summary>
        public System.DateTime? SealRegisteredUtc { get; init; }
        public System.DateTime? CompletedUtc { get; init; }
        public System.DateTime UpdatedUtc { get; init; }
        /// <summary>
        /// Both lists start empty, so FileHashes on a fresh instance yields nothing rather than
        /// failing.
        /// </summary>
        public List<SyncRoom> Rooms { get; init; } = new();
        public List<SyncPhoto> Photos { get; init; } = new();

        // Convenience — the distinct, lower-cased file hashes referenced by
        // this bundle: photo bytes plus any signatures that are set.
        public IEnumerable<string> FileHashes() =>
            Photos.Select(p => p.Sha256)
                .Append(InspectorSignatureSha256)
                .Append(TenantSignatureSha256)
                .Where(h => !string.IsNullOrEmpty(h))
                .Select(h => h.ToLowerInvariant())
                .Distinct();
    }

    /// <summary>
    /// Carries counts instead of the Rooms and Photos lists.
    /// </summary>
    public sealed record ManifestInspection
    {
        public System.Guid Guid { get; init; }
        public string Type { get; init; } = "";
        public System.DateTime DateUtc { get; init; }
        public string Status { get; init; } = "";
        public int RoomCount { get; init; }
        public int PhotoCount { get; init; }
        public string ContentHash { get; init; } = "";
        public System.DateTime UpdatedUtc { get; init; }
    }
}
