/*
 * Runs the phone side of a sync session over HTTPS. ConnectAsync sends a hello request to every
 * address from the pairing info at once, pins the TLS certificate by its SHA-256 fingerprint, and
 * returns a client bound to the first host that answers. After that, each call builds its request
 * through Request, which resolves the path against the chosen base address and adds the pairing
 * token header. JSON replies pass through ReadAsync, which turns a failing status into a
 * SyncException via ErrorAsync. Photographs stream through DownloadFileAsync, which caps their
 * size and checks their hash.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaltaVex.Sync;

/// <summary>
/// The phone's end of a sync session.
/// Every request carries the pairing code; the TLS connection is trusted only
/// when it presents the certificate whose fingerprint came from the QR code.
/// </summary>
public sealed class SyncClient : IDisposable
{
    /// <summary>
    /// Shared by every request, so each one goes through the same pinned-certificate check; it is
    /// released in Dispose.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// The pairing token, which Request adds as a header to every request after the hello.
    /// </summary>
    private readonly string token;
    /// <summary>
    /// Ends in a slash, so relative paths such as api/v1/manifest resolve beneath it instead of
    /// replacing its last segment.
    /// </summary>
    private readonly Uri baseUri;

    /// <summary>The name the computer reported for itself.</summary>
    public string DesktopName { get; private set; } = "";

    /// <summary>The desktop build the computer reported.</summary>
    public string DesktopAppVersion { get; private set; } = "";

    /// <summary>The address from the pairing code that answered.</summary>
    public string ConnectedHost { get; private set; } = "";

    /// <summary>
    /// Only ConnectAsync calls this, and only after a hello has succeeded.
    /// </summary>
    private SyncClient(HttpClient http, string token, Uri baseUri)
    {
        this.http = http;
        this.token = token;
        this.baseUri = baseUri;
    }

    /// <summary>SHA-256 of a DER certificate, lower-case hex.</summary>
    public static string Fingerprint(byte[] certificateDer) =>
        Convert.ToHexString(SHA256.HashData(certificateDer)).ToLowerInvariant();

    /// <summary>
    /// The callback decides on the fingerprint alone, whatever chain or name errors are reported.
    /// The comparison is exact string equality, so the pinned value must be lower-case hex, as
    /// Fingerprint produces.
    /// </summary>
    private static HttpClient CreateHttp(string pinnedFingerprint)
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            // Do not reuse long-lived connections; networks change under a phone a lot.
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                    cert is not null && Fingerprint(cert.GetRawCertData()) == pinnedFingerprint,
            },
        };
        // The ten-minute limit applies to each whole request, photograph transfers included;
        // connection setup is capped separately at five seconds.
        return new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>
    /// Tries every address the pairing code offered until one answers.
    /// </summary>
    public static async Task<SyncClient> ConnectAsync(
        PairingInfo info, string deviceName, CancellationToken ct = default, TimeSpan? timeout = null)
    {
        // One client serves all attempts and, on success, moves into the returned SyncClient; it
        // is disposed here only when every address fails.
        HttpClient http = CreateHttp(info.Fingerprint);
        CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The deadline covers the whole race, not each address, and is ten seconds unless a
        // timeout is given; the link keeps the caller's token able to cancel.
        cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(10));

        // Race the addresses rather than waiting out each one in turn.
        var attempts = info.Hosts.Select(async (host) =>
        {
            // The device name is URL-escaped so that characters a header value cannot hold, such
            // as non-ASCII letters, survive the trip.
            using var request = new HttpRequestMessage(
                HttpMethod.Get, $"https://{host}:{info.Port}/api/v1/hello");
            request.Headers.Add(SyncProtocol.TokenHeader, info.Token);
            request.Headers.Add(SyncProtocol.DeviceHeader, Uri.EscapeDataString(deviceName));
            using HttpResponseMessage response = await http.SendAsync(request, cts.Token).ConfigureAwait(false);
            // A failing status or an empty body throws here, so this host counts as failed in the
            // loop below.
            HelloResponse hello = await ReadAsync<HelloResponse>(response, cts.Token).ConfigureAwait(false);
            return (host, hello);
        }).ToList();

        // This is a copy, so finished tasks can be removed while attempts keeps the full set for
        // the cleanup continuation.
        var remaining = new List<Task<(string host, HelloResponse hello)>>(attempts);

        // WhenAny yields whichever attempt finishes first, succeeded or faulted. For example, if
        // host A refuses at once and host B answers after 300 ms, A comes out first, its await
        // throws and is caught, and the next pass returns B.
        while (remaining.Count > 0)
        {
            Task<(string host, HelloResponse hello)> winner = await Task.WhenAny(remaining).ConfigureAwait(false);
            remaining.Remove(winner);

            try
            {
                (string host, HelloResponse hello) = await winner.ConfigureAwait(false);
                // The first address whose hello succeeds wins; attempts still running are left to
                // finish or be cancelled by the shared deadline, and its source is released after.
                _ = Task.WhenAll(attempts).ContinueWith(_ => cts.Dispose(), TaskScheduler.Default);
                return new SyncClient(http, info.Token, new Uri($"https://{host}:{info.Port}/"))
                {
                    DesktopName = hello.DesktopName,
                    DesktopAppVersion = hello.AppVersion,
                    ConnectedHost = host,
                };
            }
            catch (Exception)
            {
                // a wrong address; the others may still answer
            }
        }

        // Reached only when every attempt has faulted or been cancelled, so nothing is still
        // running and everything can be released at once.
        cts.Cancel();
        cts.Dispose();
        http.Dispose();
        throw new SyncException("No address from the pairing code worked.");
    }

    /// <summary>
    /// Every request after the hello is built here; the content is optional and is disposed along
    /// with the request by its callers.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string path, HttpContent? content = null) =>
        new(method, new Uri(baseUri, path))
        {
            Content = content,
            Headers = { { SyncProtocol.TokenHeader, token } },
        };

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw await ErrorAsync(response, ct).ConfigureAwait(false);
        }

        T? value = await response.Content.ReadFromJsonAsync<T>(SyncJson.Options, ct).ConfigureAwait(false);
        // A JSON body of null deserialises to null and is reported as an error that carries the
        // status.
        return value ?? throw new SyncException("The computer sent an empty reply.", response.StatusCode);
    }

    /// <summary>
    /// Prefers the server's error string from a body such as {"error":"..."}. A body that is not a
    /// JSON object, lacks the property, holds a non-string or holds an empty string falls back to
    /// the numeric status, such as 403.
    /// </summary>
    private static async Task<SyncException> ErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        string message;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            message = doc.RootElement.TryGetProperty("error", out JsonElement e) ? e.GetString() ?? "" : "";
        }
        catch
        {
            message = "";
        }

        if (message.Length == 0)
        {
            message = $"The computer replied with an error ({(int)response.StatusCode}).";
        }

        return new SyncException(message, response.StatusCode);
    }

    private async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using HttpRequestMessage request = Request(HttpMethod.Get, path);
        using HttpResponseMessage response = await http.SendAsync(request, ct).ConfigureAwait(false);
        return await ReadAsync<T>(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Serialising with body.GetType() writes the runtime record's properties even though the
    /// parameter is typed object.
    /// </summary>
    private async Task<T> SendJsonAsync<T>(HttpMethod method, string path, object body, CancellationToken ct)
    {
        using HttpRequestMessage request = Request(
            method, path, JsonContent.Create(body, body.GetType(), options: SyncJson.Options));
        using HttpResponseMessage response = await http.SendAsync(request, ct).ConfigureAwait(false);
        return await ReadAsync<T>(response, ct).ConfigureAwait(false);
    }

    public Task<SyncManifest> GetManifestAsync(CancellationToken ct = default) =>
        GetAsync<SyncManifest>("api/v1/manifest", ct);

    public Task<SyncProperty> GetPropertyAsync(Guid guid, CancellationToken ct = default) =>
        GetAsync<SyncProperty>($"api/v1/property/{guid}", ct);

    public Task<SyncInspection> GetInspectionAsync(Guid guid, CancellationToken ct = default) =>
        GetAsync<SyncInspection>($"api/v1/inspection/{guid}", ct);

    /// <summary>Which of these photographs the computer is missing.</summary>
    public async Task<List<string>> MissingFilesAsync(IEnumerable<string> sha256, CancellationToken ct = default)
    {
        // Hashes are lower-cased and de-duplicated, so "AB12" and "ab12" count once; an empty set
        // skips the request entirely.
        var wanted = sha256.Select(s => s.ToLowerInvariant()).Distinct().ToList();
        if (wanted.Count == 0)
        {
            return [];
        }
        MissingFilesResponse response = await SendJsonAsync<MissingFilesResponse>(
            HttpMethod.Post, "api/v1/files/missing", new MissingFilesRequest(wanted), ct).ConfigureAwait(false);
        return response.Missing;
    }

    /// <summary>
    /// Downloads one photograph into <paramref name="destination"/>, checking it
    /// against the fingerprint it was requested by.
    /// </summary>
    public async Task DownloadFileAsync(string sha256, Stream destination, CancellationToken ct = default)
    {
        // Lower-casing here matches the form of the hex computed below, so the final comparison is
        // case-consistent.
        string expected = sha256.ToLowerInvariant();
        using HttpRequestMessage request = Request(HttpMethod.Get, $"api/v1/file/{expected}");
        using HttpResponseMessage response = await http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // ResponseHeadersRead lets the status be checked before any body is read, and the body
        // then streams instead of being buffered.
        if (!response.IsSuccessStatusCode)
        {
            throw await ErrorAsync(response, ct).ConfigureAwait(false);
        }

        using IncrementalHash hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);

        var buffer = new byte[81920];
        // The total counts bytes across all chunks so the size cap applies to the whole file.
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            total += read;
            // The oversized chunk is not written, but earlier chunks stay in destination. The same
            // holds when the hash fails, so the caller must discard the partial data.
            if (total > SyncProtocol.MaxFileBytes)
            {
                throw new SyncException("A file from the computer is larger than allowed.");
            }
            hasher.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }

        // The hash covers exactly the bytes written, and it is checked only after the stream ends.
        if (Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant() != expected)
        {
            throw new SyncException("A file arrived damaged (its fingerprint did not match). Please try again.");
        }
    }

    /// <summary>Sends one photograph.</summary>
    public async Task UploadFileAsync(string sha256, Stream content, CancellationToken ct = default)
    {
        using HttpRequestMessage request = Request(
            HttpMethod.Put, $"api/v1/file/{sha256.ToLowerInvariant()}", new StreamContent(content));
        using HttpResponseMessage response = await http.SendAsync(request, ct).ConfigureAwait(false);
        // Only the status matters here; a successful reply's body is not read.
        if (!response.IsSuccessStatusCode)
        {
            throw await ErrorAsync(response, ct).ConfigureAwait(false);
        }
    }

    public Task<ApplyResult> PutPropertyAsync(SyncProperty property, CancellationToken ct = default) =>
        SendJsonAsync<ApplyResult>(HttpMethod.Put, "api/v1/property", property, ct);

    /// <summary>
    /// The enum member's name, lower-cased, goes into the query, so the server receives a name
    /// rather than a number.
    /// </summary>
    public Task<ApplyResult> PutInspectionAsync(SyncInspection inspection, SyncApplyMode mode, CancellationToken ct = default) =>
        SendJsonAsync<ApplyResult>(
            HttpMethod.Put, "api/v1/inspection?mode=" + mode.ToString().ToLowerInvariant(), inspection, ct);

    /// <summary>Closes the session. Failures are ignored.</summary>
    public async Task EndAsync(CancellationToken ct = default)
    {
        // Every failure, cancellation included, is swallowed, and the reply's status is never
        // checked.
        try
        {
            using HttpRequestMessage request = Request(HttpMethod.Post, "api/v1/done");
            (await http.SendAsync(request, ct).ConfigureAwait(false)).Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Disposing releases the HttpClient and its pinned handler but sends nothing to the computer,
    /// unlike EndAsync.
    /// </summary>
    public void Dispose()
    {
        http.Dispose();
    }
}
