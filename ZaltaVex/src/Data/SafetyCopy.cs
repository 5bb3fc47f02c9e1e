using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace ZaltaVex.Data;

/// <summary>
/// Read-consistent copies of the database while it is held open. Uses SQLite's online backup API, which
/// copies a live, in-use database safely - run it only when no operation is mid-flight (the caller owns that).
/// </summary>
public static class SafetyCopy
{
    /// <summary>
    /// Copies the current database to a timestamped file in a "Backups" folder beside it, verifies it, and
    /// prunes the copies matching <paramref name="pruneGlob"/> down to the newest <paramref name="keep"/>.
    /// Returns the copy's path, or null when the connection isn't backed by a file.
    /// </summary>
    public static string? Create(SqliteConnection connection, string namePrefix, string pruneGlob, int keep)
    {
        var path = connection.DataSource;
        // A null or empty DataSource, an in-memory database and a path with no file on disk all
        // return null before any folder is created.
        if (string.IsNullOrEmpty(path) || path == ":memory:" || !File.Exists(path)) return null;

        var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "Backups");
        Directory.CreateDirectory(folder);
        // Local time to the second, e.g. 20240301_142507; prune order relies on file creation
        // time, not on this stamp.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

        // A GUID suffix keeps two copies taken within the same second apart.
        var backup = Path.Combine(folder, $"{namePrefix}_{stamp}_{Guid.NewGuid().ToString("N")[..6]}.db");
        // Pooling is off so the file handle is released on dispose, leaving the copy free to
        // reopen for verification and later deletion.
        using (var target = new SqliteConnection($"Data Source={backup};Pooling=False"))
        {
            target.Open();
            // Off the online backup API, not a byte copy, so the live database is copied consistently.
            connection.BackupDatabase(target);
        }

        // A copy is only worth keeping if the engine itself reads back clean.
        using (var verify = new SqliteConnection($"Data Source={backup};Pooling=False;Mode=ReadOnly"))
        {
            verify.Open();
            using var command = verify.CreateCommand();
            command.CommandText = "PRAGMA integrity_check";
            // integrity_check returns the single row "ok" when clean; anything else, including
            // null, rejects the copy but leaves the file in place.
            if (command.ExecuteScalar()?.ToString() != "ok")
                throw new IOException("The safety copy failed its integrity check.");
        }

        // Keep the newest copies only; copies are small, but a workstation left on for months adds up.
        foreach (var old in Directory.GetFiles(folder, pruneGlob)
                                     .OrderByDescending(File.GetCreationTimeUtc)
                                     .Skip(keep))
        {
            // A file still locked elsewhere is skipped and left for a later prune rather than
            // failing the backup that already succeeded.
            try { File.Delete(old); } catch (IOException) { }
        }
        return backup;
    }
}
