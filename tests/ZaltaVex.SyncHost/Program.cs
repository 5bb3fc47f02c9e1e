using System.Drawing.Imaging;
using ZaltaVex.Data;
using ZaltaVex.Models;
using ZaltaVex.Services;

// Seeds the data root named by ZALTAVEX_DATA_ROOT with a property, an inspection with rooms and a
// photo, then starts the desktop's SyncServer on loopback as the program does and prints
// "LINK <pairing link>". Server activity follows as "ACTIVITY ..." and the end as "ENDED ...".
// With the argument "expired" the trial has run out and no licence is active.
Database.Initialize();
if (args.Contains("expired")) Database.SetSetting("TrialStarted", DateTime.UtcNow.AddDays(-30).ToString("O"));
var property = new Property { Address = "21 Harbour View Road", Suburb = "Balmain", State = "NSW", Postcode = "2041", OwnerName = "J. Owner" };
property.Id = new PropertyService().Add(property);
var inspections = new InspectionService();
var inspection = inspections.Add(property.Id, "Entry", new DateTime(2026, 3, 9, 10, 0, 0), "Sam", "Keys from agent");
new WorkspaceService().EnsureRooms(inspection);
new WorkspaceService().SaveRoom(new Room { InspectionId = inspection, Name = "Kitchen", Condition = "Good", Cleanliness = "Clean", Notes = "Bench chipped" });
var photo = Path.Combine(Path.GetTempPath(), "zaltavex-host-" + Guid.NewGuid().ToString("N") + ".png");
using (var bitmap = new Bitmap(64, 48)) { using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.SteelBlue); bitmap.Save(photo, ImageFormat.Png); }
inspections.AddEvidence(inspection, "Kitchen", "Bench", "Good", photo, "Chip by the sink");

var ended = new TaskCompletionSource<bool>();
var server = await SyncServer.StartAsync("Test desktop", () => LicenseService.IsPro || LicenseService.TrialDaysRemaining > 0, loopbackOnly: true);
server.Activity += line => Console.WriteLine("ACTIVITY " + line);
server.Ended += reason => { Console.WriteLine("ENDED " + reason); ended.TrySetResult(true); };
Console.WriteLine("LINK " + server.PairingLink);
// The test closes standard input when it is done with this host.
await Task.WhenAny(ended.Task, Task.Run(() => Console.In.ReadToEnd()));
await server.DisposeAsync();
