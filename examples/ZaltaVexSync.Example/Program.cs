// The phone's part of one sync round with the desktop's "Sync with Phone": pair through the link
// that "Copy pairing link" gives, compare, then copy across whatever only one side has (records that
// differ are left for the technician, as the planner's defaults say). A folder stands in for the
// phone's own database: its records as JSON and its photos by fingerprint. A photo named on the
// command line is recorded first as a new routine inspection of the phone's first property.
//
//   dotnet run --project examples/ZaltaVexSync.Example -- "<pairing link>" [folder] [photo]
using System.Security.Cryptography;
using System.Text.Json;
using ZaltaVex.Sync;

if (args.Length == 0) { Console.Error.WriteLine("Give the pairing link the computer shows."); return 2; }
var store = Path.GetFullPath(args.Length > 1 ? args[1] : "phone-data");
var files = Path.Combine(store, "files");
Directory.CreateDirectory(files);
T Read<T>(string name) where T : new() => File.Exists(Path.Combine(store, name)) ? JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(store, name)), SyncJson.Options) ?? new() : new();
var properties = Read<List<SyncProperty>>("properties.json");
var inspections = Read<List<SyncInspection>>("inspections.json");

if (args.Length > 2 && properties.Count > 0)
{
    var bytes = File.ReadAllBytes(args[2]);
    var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    File.WriteAllBytes(Path.Combine(files, sha), bytes);
    var now = DateTime.UtcNow;
    inspections.Add(new SyncInspection
    {
        Guid = Guid.NewGuid(), PropertyGuid = properties[0].Guid, Type = "Routine", DateUtc = now, Inspector = "Example phone", UpdatedUtc = now,
        Rooms = [new SyncRoom { Guid = Guid.NewGuid(), Name = "Kitchen", Condition = "Good", Cleanliness = "Clean", UpdatedUtc = now }],
        Photos = [new SyncPhoto { Guid = Guid.NewGuid(), RoomName = "Kitchen", Item = Path.GetFileNameWithoutExtension(args[2]), Condition = "Good", Sha256 = sha, OriginalFileName = Path.GetFileName(args[2]), FileSize = bytes.Length, Source = "Phone", CreatedUtc = now, UpdatedUtc = now }],
    });
    Console.WriteLine($"Recorded a routine inspection of {properties[0].Address} with {Path.GetFileName(args[2])}.");
}

using var client = await SyncClient.ConnectAsync(PairingLink.Parse(args[0]), "Example phone");
Console.WriteLine($"Connected to {client.DesktopName} (ZaltaVex {client.DesktopAppVersion}) at {client.ConnectedHost}.");
var local = new SyncManifest
{
    DeviceName = "Example phone", Platform = "Example",
    Properties = properties.Select(p => new ManifestProperty
    {
        Guid = p.Guid, Address = p.Address, ContentHash = SyncHash.Property(p), UpdatedUtc = p.UpdatedUtc,
        Inspections = inspections.Where(i => i.PropertyGuid == p.Guid).Select(SyncHash.Summarise).ToList(),
    }).ToList(),
};
var plan = SyncPlanner.Build(local, await client.GetManifestAsync());
Console.WriteLine($"{plan.SameCount} record(s) already the same; {plan.Items.Count} to settle.");

foreach (var item in plan.Items)
{
    Console.WriteLine($"  {item.Kind} {item.Title}: {item.State}, {item.Choice}");
    if (item.Choice == SyncChoice.UseRemote && item.Kind == SyncItemKind.Property)
        properties.Add(await client.GetPropertyAsync(item.Guid));
    else if (item.Choice == SyncChoice.UseRemote)
    {
        var inspection = await client.GetInspectionAsync(item.Guid);
        foreach (var sha in inspection.FileHashes().Where(h => !File.Exists(Path.Combine(files, h))))
        {
            using var photo = File.Create(Path.Combine(files, sha));
            await client.DownloadFileAsync(sha, photo);
        }
        inspections.Add(inspection);
    }
    else if (item.Choice == SyncChoice.UseLocal && item.Kind == SyncItemKind.Property)
        await client.PutPropertyAsync(properties.Single(p => p.Guid == item.Guid));
    else if (item.Choice == SyncChoice.UseLocal)
    {
        var inspection = inspections.Single(i => i.Guid == item.Guid);
        foreach (var sha in await client.MissingFilesAsync(inspection.FileHashes()))
        {
            using var photo = File.OpenRead(Path.Combine(files, sha));
            await client.UploadFileAsync(sha, photo);
        }
        Console.WriteLine("    " + (await client.PutInspectionAsync(inspection, SyncApplyMode.Replace)).Message);
    }
}

File.WriteAllText(Path.Combine(store, "properties.json"), JsonSerializer.Serialize(properties, SyncJson.Options));
File.WriteAllText(Path.Combine(store, "inspections.json"), JsonSerializer.Serialize(inspections, SyncJson.Options));
await client.EndAsync();
Console.WriteLine($"Done. The phone's folder {store} holds {properties.Count} propert{(properties.Count == 1 ? "y" : "ies")} and {inspections.Count} inspection(s).");
return 0;
