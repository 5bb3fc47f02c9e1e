/*
 * End-to-end tests run the sync host as a separate process under mono, read the pairing link it
 * prints, and drive a real SyncClient against it. Host finds the newest built host executable,
 * gives it a fresh data root, and blocks until the LINK line. It then keeps collecting output on a
 * background task so tests can wait for later status lines. Each test creates and disposes its own
 * Host and client, so no server state carries between tests.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using ZaltaVex.Sync;

namespace ZaltaVex.Sync.Tests;

/// <summary>
/// The phone's end (SyncClient, .NET 10) against the desktop's SyncServer running under Mono in
/// tests/ZaltaVex.SyncHost, which seeds a property, an inspection with rooms and a photo.
/// </summary>
public sealed class SyncEndToEndTests
{
    /// <summary>
    /// Owns the child process; the lines list is written by the constructor, then by the background
    /// reader, and read by WaitForAsync, so every access after the reader starts goes through a
    /// lock.
    /// </summary>
    sealed class Host : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = [];
        public PairingInfo Pairing { get; }

        public Host(params string[] args)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "tests", "ZaltaVex.SyncHost"))) dir = dir.Parent!;
            // Searches every build output under bin and takes the most recently written
            // executable, so a stale configuration is not picked; First throws if nothing has been
            // built.
            var exe = Directory.GetFiles(Path.Combine(dir.FullName, "tests", "ZaltaVex.SyncHost", "bin"), "ZaltaVex.SyncHost.exe", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
            // Standard input is redirected because Dispose closes it before waiting for the
            // process to exit.
            var start = new ProcessStartInfo("mono", $"\"{exe}\" {string.Join(" ", args)}") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            // A new GUID-named folder per host means every test starts from the host's own seeded
            // data, not from files a previous run wrote.
            start.Environment["ZALTAVEX_DATA_ROOT"] = Path.Combine(Path.GetTempPath(), "ZaltaVexSyncHost_" + Guid.NewGuid().ToString("N"));
            process = Process.Start(start)!;
            string? line;
            while ((line = process.StandardOutput.ReadLine()) is not null && !line.StartsWith("LINK ")) lines.Add(line);
            // Substring(5) drops the "LINK " prefix; a null line means standard output closed
            // before any link appeared.
            Pairing = PairingLink.Parse(line?.Substring(5) ?? throw new InvalidOperationException("The host ended early: " + string.Join("\n", lines)));
            // Drains the rest of the output for the life of the process so WaitForAsync can see
            // status lines such as ENDED.
            _ = Task.Run(() => { for (string? l; (l = process.StandardOutput.ReadLine()) is not null;) lock (lines) lines.Add(l); });
        }

        public async Task<string> WaitForAsync(string prefix)
        {
            // Polls 100 times with a 100 ms delay, about ten seconds in all; any earlier matching
            // line counts, not only new ones.
            for (int i = 0; i < 100; i++)
            {
                lock (lines) if (lines.FirstOrDefault(l => l.StartsWith(prefix)) is { } found) return found;
                await Task.Delay(100);
            }
            throw new TimeoutException("The host never printed " + prefix);
        }

        /// <summary>
        /// Gives the host ten seconds to exit after input closes, then kills it;
        /// InvalidOperationException is swallowed so disposal never fails the test.
        /// </summary>
        public void Dispose() { try { process.StandardInput.Close(); if (!process.WaitForExit(10000)) process.Kill(); } catch (InvalidOperationException) { } }
    }

    /// <summary>
    /// Lowercase hex, the same form as photo.Sha256, so downloads can be compared directly.
    /// </summary>
    static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    [Fact]
    public async Task The_phone_pairs_compares_downloads_uploads_and_ends_the_session()
    {
        using var host = new Host();
        using var client = await SyncClient.ConnectAsync(host.Pairing, "Sam's phone");
        Assert.Equal(("Test desktop", "127.0.0.1"), (client.DesktopName, client.ConnectedHost));

        var desktop = await client.GetManifestAsync();
        var desktopProperty = Assert.Single(desktop.Properties);
        var desktopInspection = Assert.Single(desktopProperty.Inspections);
        var phoneProperty = new SyncProperty { Guid = Guid.NewGuid(), Address = "7 Ferry Lane", Suburb = "Manly", State = "NSW", Postcode = "2095", UpdatedUtc = DateTime.UtcNow };
        var phone = new SyncManifest { DeviceName = "Sam's phone", Properties = [new() { Guid = phoneProperty.Guid, Address = phoneProperty.Address, ContentHash = SyncHash.Property(phoneProperty) }] };
        var plan = SyncPlanner.Build(phone, desktop);
        // The desktop property and inspection exist only remotely, so they are taken from the
        // desktop; the phone-only property is kept locally; the order is asserted too.
        Assert.Equal([(desktopProperty.Guid, SyncChoice.UseRemote), (phoneProperty.Guid, SyncChoice.UseLocal), (desktopInspection.Guid, SyncChoice.UseRemote)], plan.Items.Select(i => (i.Guid, i.Choice)));

        var property = await client.GetPropertyAsync(desktopProperty.Guid);
        Assert.Equal((desktopProperty.ContentHash, "21 Harbour View Road"), (SyncHash.Property(property), property.Address));
        var inspection = await client.GetInspectionAsync(desktopInspection.Guid);
        Assert.Equal(desktopInspection.ContentHash, SyncHash.Inspection(inspection));
        Assert.Equal(("Kitchen", "Good", "Bench chipped"), inspection.Rooms.Where(r => r.Name == "Kitchen").Select(r => (r.Name, r.Condition, r.Notes)).Single());
        var photo = Assert.Single(inspection.Photos);
        using (var download = new MemoryStream())
        {
            await client.DownloadFileAsync(photo.Sha256, download);
            Assert.Equal(photo.Sha256, Sha(download.ToArray()));
        }

        var newPhoto = RandomNumberGenerator.GetBytes(3000);
        var newSha = Sha(newPhoto);
        // The known photo is not reported, and the uppercased new hash comes back in lowercase, so
        // the server treats hash case as irrelevant.
        Assert.Equal([newSha], await client.MissingFilesAsync([photo.Sha256, newSha.ToUpperInvariant()]));
        await client.UploadFileAsync(newSha, new MemoryStream(newPhoto));
        Assert.Empty(await client.MissingFilesAsync([newSha]));

        Assert.True((await client.PutPropertyAsync(phoneProperty)).Applied);
        var phoneInspection = new SyncInspection
        {
            Guid = Guid.NewGuid(), PropertyGuid = phoneProperty.Guid, Type = "Routine", DateUtc = new DateTime(2026, 11, 2, 1, 0, 0, DateTimeKind.Utc), UpdatedUtc = DateTime.UtcNow,
            Rooms = [new SyncRoom { Guid = Guid.NewGuid(), Name = "Deck", Condition = "Fair", Notes = "Loose board" }],
            Photos = [new SyncPhoto { Guid = Guid.NewGuid(), RoomName = "Deck", Item = "Board", Sha256 = newSha, OriginalFileName = "deck.jpg", IsIssue = true, Source = "Phone", CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow }],
        };
        var added = await client.PutInspectionAsync(phoneInspection, SyncApplyMode.Replace);
        // Replace on a GUID the desktop has never seen simply adds it, so no copy is made.
        Assert.Equal((true, phoneInspection.Guid, (Guid?)null), (added.Applied, added.Guid, added.CopyGuid));

        // Changes notes and drops the Laundry room so the content hash differs from the desktop's
        // version.
        var edited = inspection with { GeneralNotes = "Keys from agent; smoke alarm tested", Rooms = [.. inspection.Rooms.Where(r => r.Name != "Laundry")], UpdatedUtc = DateTime.UtcNow };
        // Copy mode stores the edit under a new GUID, while the Replace call that follows
        // overwrites the original in place; the manifest checks below expect both to match the
        // edit.
        var copy = await client.PutInspectionAsync(edited, SyncApplyMode.Copy);
        Assert.NotNull(copy.CopyGuid);
        Assert.NotEqual(edited.Guid, copy.CopyGuid);
        Assert.Null((await client.PutInspectionAsync(edited, SyncApplyMode.Replace)).CopyGuid);

        var after = await client.GetManifestAsync();
        Assert.Equal(SyncHash.Inspection(phoneInspection), after.Properties.Single(p => p.Guid == phoneProperty.Guid).Inspections.Single().ContentHash);
        var theirs = after.Properties.Single(p => p.Guid == desktopProperty.Guid).Inspections;
        Assert.Equal(SyncHash.Inspection(edited), theirs.Single(i => i.Guid == edited.Guid).ContentHash);
        Assert.Equal(SyncHash.Inspection(edited), theirs.Single(i => i.Guid == copy.CopyGuid).ContentHash);
        Assert.Equal(SyncHash.Inspection(phoneInspection), SyncHash.Inspection(await client.GetInspectionAsync(phoneInspection.Guid)));

        await client.EndAsync();
        Assert.Equal("ENDED Sync finished.", await host.WaitForAsync("ENDED"));
    }

    [Fact]
    public async Task A_damaged_upload_a_second_phone_and_wrong_codes_are_refused()
    {
        using var host = new Host();
        using var client = await SyncClient.ConnectAsync(host.Pairing, "Sam's phone");
        // The stated hash is of bytes 1, 2, 3 but the body is 1, 2, 4, so the server rejects it
        // with 400.
        var damaged = await Assert.ThrowsAsync<SyncException>(() => client.UploadFileAsync(Sha([1, 2, 3]), new MemoryStream([1, 2, 4])));
        Assert.Equal(HttpStatusCode.BadRequest, damaged.StatusCode);
        // A second device is refused while one is paired, and the next line shows the first
        // session survives that.
        await Assert.ThrowsAsync<SyncException>(() => SyncClient.ConnectAsync(host.Pairing, "Another phone"));
        await client.GetManifestAsync();

        var wrong = host.Pairing with { Token = new string('0', 32) };
        // After ten bad-token attempts the host stops syncing, and even the correct pairing is
        // then refused.
        for (int i = 0; i < 10; i++) await Assert.ThrowsAsync<SyncException>(() => SyncClient.ConnectAsync(wrong, "Sam's phone"));
        Assert.StartsWith("ENDED Sync stopped because something tried to connect with a wrong code", await host.WaitForAsync("ENDED"));
        await Assert.ThrowsAsync<SyncException>(() => SyncClient.ConnectAsync(host.Pairing, "Sam's phone"));
    }

    [Fact]
    public async Task After_the_trial_the_computer_still_sends_but_refuses_writes()
    {
        // The "expired" argument starts the host in its post-trial state: reads still succeed, but
        // writes return 403 with the trial message.
        using var host = new Host("expired");
        using var client = await SyncClient.ConnectAsync(host.Pairing, "Sam's phone");
        var property = Assert.Single((await client.GetManifestAsync()).Properties);
        var changed = await client.GetPropertyAsync(property.Guid) with { Notes = "changed" };
        var refused = await Assert.ThrowsAsync<SyncException>(() => client.PutPropertyAsync(changed));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("free trial of ZaltaVex has ended", refused.Message);
    }
}
