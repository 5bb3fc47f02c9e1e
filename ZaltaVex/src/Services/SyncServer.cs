/*
 * Runs a short-lived HTTPS server that lets a single phone read from and write to the local sync
 * repository over the local network. StartAsync picks local IPv4 addresses and a free port,
 * generates a self-signed certificate and a random token, builds PairingInfo from them, maps the
 * endpoints and starts Kestrel. Every /api/v1 request passes one middleware that compares the
 * token, counts wrong tokens and requires a successful hello before any other route runs. The idle
 * timer, the wrong-code limit and the done call all go through EndAsync, which raises Ended once
 * and then disposes. Disposal stops the host, tries to delete the key and clears staged files.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZaltaVex.Sync;

namespace ZaltaVex.Services;

/// <summary>
/// The embedded Wi-Fi sync server (protocol v1): HTTPS straight from Kestrel with a
/// self-signed, in-memory certificate. The phone pins its SHA-256 from the pairing
/// QR and sends the one-time code on every /api/v1 call. Bound to the local network
/// interfaces only — nothing is exposed to the internet.
/// </summary>
public sealed class SyncServer : IAsyncDisposable
{
    /// <summary>
    /// Once this many wrong tokens have been counted, the middleware answers 429 to every request,
    /// even one with the right token, and the server ends itself.
    /// </summary>
    const int MaxFailedAttempts = 10;
    /// <summary>
    /// The timer checks this once a minute, so an idle session can end up to about a minute after
    /// the limit has passed.
    /// </summary>
    static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(20);

    public PairingInfo Pairing { get; }
    public string PairingLink => ZaltaVex.Sync.PairingLink.Build(Pairing);

    /// <summary>
    /// Stays null until /api/v1/hello succeeds; it is read under gate because hello sets it on a
    /// request thread.
    /// </summary>
    public string ConnectedDevice
    {
        get { lock (gate) return device; }
    }

    /// <summary>
    /// Raised from Say, on whatever request thread made the call.
    /// </summary>
    public event Action<string> Activity;
    /// <summary>
    /// Raised at most once, from EndAsync, just before disposal starts.
    /// </summary>
    public event Action<string> Ended;

    readonly WebApplication app;
    readonly X509Certificate2 certificate;
    readonly SyncRepository repository = new();
    /// <summary>
    /// ASCII bytes of the hex token, which TokenMatches compares against the request header.
    /// </summary>
    readonly byte[] tokenBytes;
    /// <summary>
    /// Asked before each PUT; false turns the request into a 403 carrying NoWriteMessage.
    /// </summary>
    readonly Func<bool> canWrite;
    readonly TimeSpan pairingWindow;
    readonly object gate = new();
    readonly System.Threading.Timer idleTimer;
    /// <summary>
    /// The pairing window is measured from construction, not from when the QR was shown.
    /// </summary>
    readonly DateTime startedUtc = DateTime.UtcNow;
    /// <summary>
    /// Refreshed by Say and by the middleware for every request, including rejected ones and paths
    /// outside /api/v1.
    /// </summary>
    DateTime lastActivityUtc = DateTime.UtcNow;
    string device;
    /// <summary>
    /// Wrong-token count, changed only through Interlocked and never reset.
    /// </summary>
    int failures;
    /// <summary>
    /// Guards DisposeAsync, while ended guards EndAsync; both are set under gate.
    /// </summary>
    bool disposed;
    bool ended;

    SyncServer(WebApplication app, X509Certificate2 certificate, PairingInfo pairing,
        byte[] tokenBytes, Func<bool> canWrite, TimeSpan pairingWindow)
    {
        this.app = app;
        this.certificate = certificate;
        Pairing = pairing;
        this.tokenBytes = tokenBytes;
        this.canWrite = canWrite;
        this.pairingWindow = pairingWindow;
        // The first check runs one minute after construction and then every minute after that.
        idleTimer = new System.Threading.Timer(_ => CheckIdle(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>IPv4 addresses of the network adapters a phone could plausibly be reached on.</summary>
    public static List<IPAddress> LocalNetworkAddresses()
    {
        var addresses = new List<IPAddress>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Adapters that are down, loopback or tunnel are skipped before their addresses are
            // read.
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            // A case-insensitive match of any listed word in the name or description drops the
            // whole adapter.
            var name = nic.Name + " " + nic.Description;
            if (name.Contains("virtual", StringComparison.OrdinalIgnoreCase)
                || name.Contains("vmware", StringComparison.OrdinalIgnoreCase)
                || name.Contains("vpn", StringComparison.OrdinalIgnoreCase)
                || name.Contains("vethernet", StringComparison.OrdinalIgnoreCase)
                || name.Contains("hyper-v", StringComparison.OrdinalIgnoreCase)
                || name.Contains("tailscale", StringComparison.OrdinalIgnoreCase)
                || name.Contains("bluetooth", StringComparison.OrdinalIgnoreCase)
                || name.Contains("loopback", StringComparison.OrdinalIgnoreCase))
                continue;
            // Keeps only IPv4 addresses that IsLocalNetworkAddress accepts, with no duplicates
            // across adapters; the list can be empty, and StartAsync turns that into an error.
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                if (unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && ZaltaVex.Sync.PairingLink.IsLocalNetworkAddress(unicast.Address, false)
                    && !addresses.Contains(unicast.Address))
                    addresses.Add(unicast.Address);
        }
        return addresses;
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick an unused port; the port number is read, the listener is
    /// released, and the port is then reused on every chosen address.
    /// </summary>
    static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Valid from one hour ago to two days ahead. The subject alternative names list localhost and
    /// each listening IP, and the phone pins the SHA-256 of the result.
    /// </summary>
    static X509Certificate2 CreateCertificate(IEnumerable<IPAddress> addresses)
    {
        // RSA.Create gives a 1024-bit key under Mono; the CSP key is 2048 bits on both.
        using var key = new RSACryptoServiceProvider(2048);
        var request = new CertificateRequest("CN=ZaltaVex Sync", key,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as not a CA.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1") /* server auth */], false));
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        foreach (var ip in addresses) san.AddIpAddress(ip);
        request.CertificateExtensions.Add(san.Build());
        using var generated = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(2));
        // Re-importing from PFX gives a certificate whose private key is usable for the TLS
        // server.
        // An empty password rather than none, which Mono cannot import again.
        return new X509Certificate2(generated.Export(X509ContentType.Pfx, ""),
            "", X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Only an RSACng key handle is deleted; any other key type is left alone.
    /// </summary>
    static void DeletePrivateKey(X509Certificate2 certificate)
    {
        // Removing the ephemeral key is best effort and must not fail dispose.
        try
        {
            using var key = certificate.GetRSAPrivateKey();
            (key as RSACng)?.Key.Delete();
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidOperationException) { }
    }

    /// <summary>
    /// Order matters: the certificate needs the final address list, PairingInfo needs the
    /// certificate hash, and endpoints must be mapped before the app starts.
    /// </summary>
    public static async Task<SyncServer> StartAsync(string desktopName, Func<bool> canWrite,
        bool loopbackOnly = false, TimeSpan? pairingWindow = null)
    {
        var loopback = new List<IPAddress> { IPAddress.Loopback };
        var addresses = loopbackOnly ? loopback : LocalNetworkAddresses();
        if (addresses.Count == 0)
            throw new InvalidOperationException(
                "This computer is not connected to a Wi-Fi or Ethernet network. Connect to the "
                + "same network as your phone and try again.");

        var port = FreePort();
        var certificate = CreateCertificate(addresses);
        // 16 random bytes become a 32-character lowercase hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var pairing = new PairingInfo(
            addresses.Select(a => a.ToString()).ToList(),
            port,
            token,
            Convert.ToHexString(SHA256.HashData(certificate.RawData)).ToLowerInvariant(),
            new string(desktopName.Where(c => !char.IsControl(c)).Take(40).ToArray()));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            // Allows one full-size file plus 1024 bytes of headroom in a request body.
            k.Limits.MaxRequestBodySize = SyncProtocol.MaxFileBytes + 1024;
            k.Limits.MaxConcurrentConnections = 8;
            // One HTTPS endpoint per address, all on the same port and certificate.
            foreach (var ip in addresses)
                k.Listen(ip, port, o => o.UseHttps(certificate));
        });
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = SyncJson.Options.PropertyNamingPolicy;
            foreach (var converter in SyncJson.Options.Converters)
                o.SerializerOptions.Converters.Add(converter);
        });

        var app = builder.Build();
        var server = new SyncServer(app, certificate, pairing,
            System.Text.Encoding.ASCII.GetBytes(token), canWrite,
            pairingWindow ?? TimeSpan.FromMinutes(15));
        server.MapEndpoints();
        await app.StartAsync();
        // Called only after Kestrel has started, so a failed start never begins a session.
        SyncRepository.BeginSession();
        return server;
    }

    void Say(string message)
    {
        lastActivityUtc = DateTime.UtcNow;
        Activity?.Invoke(message);
    }

    /// <summary>
    /// Before pairing, the pairing window is checked first; while still inside it, and at any time
    /// after pairing, only the 20-minute idle limit applies.
    /// </summary>
    void CheckIdle()
    {
        if (disposed) return;
        bool paired;
        lock (gate) paired = device != null;
        if (!paired && DateTime.UtcNow - startedUtc > pairingWindow)
            _ = EndAsync("The pairing code expired. Start again to make a new one.");
        else if (DateTime.UtcNow - lastActivityUtc > IdleLimit)
            _ = EndAsync("Sync stopped because nothing happened for 20 minutes.");
    }

    async Task EndAsync(string reason)
    {
        // The guard, taken under the lock, raises Ended once and never after DisposeAsync has begun,
        // even when two callers arrive at the same moment.
        lock (gate) { if (disposed || ended) return; ended = true; }
        Ended?.Invoke(reason);
        await DisposeAsync();
    }

    static IResult Error(int status, string message)
        => Results.Json(new { error = message }, statusCode: status);

    /// <summary>
    /// A missing header gives an empty array, which fails the length check, so FixedTimeEquals only
    /// sees inputs of equal length.
    /// </summary>
    bool TokenMatches(HttpContext ctx)
    {
        var supplied = System.Text.Encoding.ASCII.GetBytes(
            ctx.Request.Headers[SyncProtocol.TokenHeader].ToString());
        return supplied.Length == tokenBytes.Length
               && CryptographicOperations.FixedTimeEquals(supplied, tokenBytes);
    }

    void MapEndpoints()
    {
        // Steps run in order: note activity, 404 for non-API paths without a token check, lockout,
        // token check, then the pairing check.
        app.Use(async (ctx, next) =>
        {
            lastActivityUtc = DateTime.UtcNow;
            if (!ctx.Request.Path.StartsWithSegments("/api/v1"))
            {
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            if (Volatile.Read(ref failures) >= MaxFailedAttempts)
            {
                await Error(429, "Too many wrong codes. Close Sync with phone and start it again.")
                    .ExecuteAsync(ctx);
                return;
            }
            if (!TokenMatches(ctx))
            {
                // The request that reaches the limit still gets its 401, while EndAsync shuts the
                // server down in the background.
                if (Interlocked.Increment(ref failures) >= MaxFailedAttempts)
                {
                    Say("Sync stopped: too many requests with a wrong code.");
                    _ = EndAsync("Sync stopped because something tried to connect with a wrong code too many times.");
                }
                await Error(401, "The pairing code was not accepted. Scan the code on the computer again.")
                    .ExecuteAsync(ctx);
                return;
            }
            // Hello is the only route a correct token can reach before a device is recorded.
            if (!ctx.Request.Path.StartsWithSegments("/api/v1/hello"))
            {
                bool paired;
                lock (gate) paired = device != null;
                if (!paired) { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; return; }
            }
            await next();
        });

        app.MapGet("/api/v1/hello", (HttpContext ctx) =>
        {
            // The device header is URL-decoded, stripped of control characters, cut to 40
            // characters and trimmed, and an empty result becomes "Phone".
            var name = Uri.UnescapeDataString(ctx.Request.Headers[SyncProtocol.DeviceHeader].ToString());
            name = new string(name.Where(c => !char.IsControl(c)).Take(40).ToArray()).Trim();
            if (name.Length == 0) name = "Phone";
            lock (gate)
            {
                // Expiry only blocks the first hello, so a paired phone can say hello again after
                // the window.
                if (device == null && DateTime.UtcNow - startedUtc > pairingWindow)
                    return Error(410, "This pairing code has expired. Start Sync with phone again on the computer.");
                // A repeat hello with exactly the same name succeeds and is not announced again.
                if (device != null && !device.Equals(name, StringComparison.Ordinal))
                    return Error(403, "Another phone is already connected to this pairing code.");
                var first = device == null;
                device = name;
                if (first) Say("Phone connected: " + name);
            }
            return Results.Json(new HelloResponse
            {
                Accepted = true,
                DesktopName = Pairing.DesktopName,
                AppVersion = Publisher.Version,
                Message = "Connected.",
            }, SyncJson.Options);
        });

        app.MapGet("/api/v1/manifest", () =>
        {
            var manifest = repository.BuildManifest(Pairing.DesktopName);
            // Builds the plural from the count: 1 gives "1 property" and 3 gives "3 properties".
            Say($"The phone is comparing: {manifest.Properties.Count} propert"
                + $"{(manifest.Properties.Count == 1 ? "y" : "ies")} on this computer.");
            return Results.Json(manifest, SyncJson.Options);
        });

        app.MapGet("/api/v1/property/{guid:guid}", (Guid guid) =>
        {
            var property = repository.GetProperty(guid);
            return property is null ? Error(404, "That property was not found.") : Results.Json(property, SyncJson.Options);
        });

        app.MapGet("/api/v1/inspection/{guid:guid}", (Guid guid) =>
        {
            var inspection = repository.GetInspection(guid);
            if (inspection is null) return Error(404, "That inspection was not found.");
            Say($"Sent to the phone: {inspection.Type} inspection of {inspection.DateUtc.ToLocalTime():d MMM yyyy} ({inspection.Photos.Count} photos).");
            return Results.Json(inspection, SyncJson.Options);
        });

        app.MapGet("/api/v1/file/{sha}", async (string sha, HttpContext ctx) =>
        {
            // The hash is checked with IsSha before it reaches the repository lookup.
            var path = SyncRepository.IsSha(sha) ? repository.FindFilePath(sha) : null;
            if (path is null) return Error(404, "That file was not found.");
            ctx.Response.ContentType = "application/octet-stream";
            await ctx.Response.SendFileAsync(path);
            // SendFileAsync has already written the body, so an empty result adds nothing.
            return Results.Empty;
        });

        app.MapPost("/api/v1/files/missing", async (HttpContext ctx) =>
        {
            var request = await ReadJson<MissingFilesRequest>(ctx);
            if (request is null) return Error(400, "The request could not be read.");
            // Only the first 5000 hashes are considered, and any others are ignored without an
            // error.
            return Results.Json(new MissingFilesResponse(
                repository.MissingFiles(request.Sha256.Take(5000))), SyncJson.Options);
        });

        app.MapPut("/api/v1/file/{sha}", async (string sha, HttpContext ctx) =>
        {
            // The licence check comes before hash validation, so an unlicensed upload gets 403
            // even when its hash is malformed.
            if (!canWrite()) return Error(403, NoWriteMessage);
            if (!SyncRepository.IsSha(sha)) return Error(400, "Invalid file fingerprint.");
            try
            {
                await repository.StageFileAsync(sha, ctx.Request.Body, ctx.RequestAborted);
                return Results.Ok();
            }
            catch (InvalidDataException ex) { return Error(400, ex.Message); }
        });

        app.MapPut("/api/v1/property", async (HttpContext ctx) =>
        {
            if (!canWrite()) return Error(403, NoWriteMessage);
            var property = await ReadJson<SyncProperty>(ctx);
            if (property is null) return Error(400, "The request could not be read.");
            return Apply(() =>
            {
                var r = repository.ApplyProperty(property);
                Say("Received property: " + property.Address);
                return r;
            });
        });

        app.MapPut("/api/v1/inspection", async (HttpContext ctx) =>
        {
            if (!canWrite()) return Error(403, NoWriteMessage);
            var inspection = await ReadJson<SyncInspection>(ctx);
            if (inspection is null) return Error(400, "The request could not be read.");
            // Only the exact value "copy" selects Copy; an absent or other value means Replace.
            var mode = ctx.Request.Query["mode"] == "copy"
                ? SyncApplyMode.Copy : SyncApplyMode.Replace;
            return Apply(() =>
            {
                var r = repository.ApplyInspection(inspection, mode);
                Say($"Received {inspection.Type} inspection of {inspection.DateUtc.ToLocalTime():d MMM yyyy} ({inspection.Photos.Count} photos){(mode == SyncApplyMode.Copy ? " as a copy" : "")}.");
                return r;
            });
        });

        app.MapPost("/api/v1/done", () =>
        {
            Say("The phone finished syncing.");
            // Task.Run lets this handler return its 200 without waiting on the shutdown it starts.
            _ = Task.Run(() => EndAsync("Sync finished."));
            return Results.Ok();
        });
    }

    /// <summary>
    /// Maps exceptions to status codes: InvalidDataException to 400, InvalidOperationException to
    /// 409, and anything else to a logged 500.
    /// </summary>
    IResult Apply(Func<ApplyResult> apply)
    {
        try { return Results.Json(apply(), SyncJson.Options); }
        catch (InvalidDataException ex) { return Error(400, ex.Message); }
        catch (InvalidOperationException ex) { return Error(409, ex.Message); }
        catch (Exception ex)
        {
            AppLog.Error("Phone sync", ex);
            return Error(500, "The computer could not save that change. Nothing was changed.");
        }
    }

    /// <summary>
    /// Returns null for a declared length over the limit, a body that grows past it, invalid JSON
    /// or a literal null body; other exceptions, such as an aborted request, propagate.
    /// </summary>
    static async Task<T> ReadJson<T>(HttpContext ctx) where T : class
    {
        if (ctx.Request.ContentLength > SyncProtocol.MaxJsonBytes) return null;
        try
        {
            using var buffer = new MemoryStream();
            var chunk = new byte[16384];
            int read;
            while ((read = await ctx.Request.Body.ReadAsync(chunk, ctx.RequestAborted)) > 0)
            {
                // The declared length can be absent, for example with chunked bodies, so the
                // running total is checked too.
                if (buffer.Length + read > SyncProtocol.MaxJsonBytes) return null;
                buffer.Write(chunk, 0, read);
            }
            return JsonSerializer.Deserialize<T>(buffer.ToArray(), SyncJson.Options);
        }
        catch (JsonException) { return null; }
    }

    public async ValueTask DisposeAsync()
    {
        // Checked and set under the lock before any await, so a repeated or concurrent call returns
        // at once.
        lock (gate) { if (disposed) return; disposed = true; }
        // The timer is disposed first so CheckIdle cannot start a new end while shutdown is
        // running.
        idleTimer.Dispose();
        try
        {
            // The host gets three seconds to stop, and its errors are swallowed so key deletion
            // and staging cleanup still run.
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await app.StopAsync(stop.Token);
            await app.DisposeAsync();
        }
        catch (Exception) { }
        DeletePrivateKey(certificate);
        certificate.Dispose();
        SyncRepository.CleanStaging();
    }

    /// <summary>
    /// Returned as the 403 text by every PUT route whenever canWrite returns false.
    /// </summary>
    const string NoWriteMessage = "The free trial of ZaltaVex has ended. Activate a licence on the computer to receive data from the phone.";
}
