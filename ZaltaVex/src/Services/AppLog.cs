/*
 * Appends each error as one JSON line to a file per UTC day in the Logs folder under the data
 * root, under a lock; IO and access failures are swallowed.
 */
using System.Text.Json;
using ZaltaVex.Data;
namespace ZaltaVex.Services;
public static class AppLog
{
    static readonly object Gate = new();
    public static void Error(string operation, Exception error) { try { lock (Gate) { var directory = Path.Combine(Database.Root, "Logs"); Directory.CreateDirectory(directory); File.AppendAllText(Path.Combine(directory, $"{DateTime.UtcNow:yyyyMMdd}.jsonl"), JsonSerializer.Serialize(new { time = DateTime.UtcNow, operation, error = error.ToString() }) + Environment.NewLine); } } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
