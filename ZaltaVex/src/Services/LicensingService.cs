/*
 * Runs licence activation through ILicensingService. ApiLicensingService posts the email, key and
 * machine identity as JSON over HTTPS. It turns rate limiting, error statuses, timeouts, network
 * failures and malformed JSON into a failed ActivationResult with a user message instead of
 * throwing. MockLicensingService returns one fixed result for every call.
 */
using System.Net.Http.Json;
using Microsoft.Data.Sqlite;
using ZaltaVex.Data;

namespace ZaltaVex.Services;

public sealed record ActivationResult(bool Success, string Message, string? SignedToken = null);

public sealed record LicencePayload(
    string Email,
    string Name,
    string Edition,
    DateTime IssuedUtc,
    DateTime? ExpiresUtc,
    string? MachineId = null);

public sealed class ApiLicensingService : ILicensingService
{
    readonly HttpClient client; readonly Uri endpoint;
    /// <summary>
    /// Rejects any endpoint for which AppConfiguration.Https returns null.
    /// </summary>
    public ApiLicensingService(HttpClient client, Uri endpoint) { if (AppConfiguration.Https(endpoint.ToString()) == null) throw new ArgumentException("Licensing requires HTTPS."); this.client = client; this.endpoint = endpoint; }
    public async Task<ActivationResult> ActivateAsync(string email, string key, CancellationToken cancellationToken = default)
    {
        // TaskCanceledException covers both an HttpClient timeout and a cancelled token, so both
        // are reported as a timeout.
        try
        {
            using var response = await client.PostAsJsonAsync(new Uri(endpoint, "api/licence/activate"), new { email = email.Trim(), key = key.Trim(), product = "ZaltaVex Professional", machineId = MachineIdentity.Id, machineName = MachineIdentity.Name, clientVersion = Publisher.Version }, cancellationToken);
            // 429 is checked before the general status test so it gets its own wait-and-retry
            // message.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests) return new(false, "Too many activation attempts. Please wait a few minutes and try again.");
            if (!response.IsSuccessStatusCode) return new(false, $"The activation service returned an error ({(int)response.StatusCode}). Please try again later or contact support@vendor.example.");
            // A JSON null body deserializes to null, which falls back to the empty-response
            // failure.
            return await response.Content.ReadFromJsonAsync<ActivationResult>(cancellationToken) ?? new(false, "The activation response was empty.");
        }
        catch (TaskCanceledException) { return new(false, "Activation timed out. Please check your internet connection and try again."); }
        catch (HttpRequestException) { return new(false, "Could not reach the activation service. Please check your internet connection and try again."); }
        catch (System.Text.Json.JsonException) { return new(false, "The activation service sent an unexpected response. Please try again later."); }
    }
}

/// <summary>
/// Returns the result passed to the constructor whatever the inputs, with no network call.
/// </summary>
public sealed class MockLicensingService(ActivationResult response) : ILicensingService { public Task<ActivationResult> ActivateAsync(string email,string key,CancellationToken cancellationToken=default)=>Task.FromResult(response); }
