/*
 * Loads publisher links and a support address from a zaltavex.json next to the executable. Any
 * blank value is filled from a base site, and the result is cached for later calls. Https checks a
 * link before it is used.
 */
using System.Text.Json;
namespace ZaltaVex.Services;
public sealed class AppConfiguration
{
    /// <summary>
    /// Set by the first Load call, so later calls skip the file and changes to it take effect only
    /// after a restart.
    /// </summary>
    private static AppConfiguration? cached;
    public string WebsiteUrl { get; set; } = "";
    public string LicensingApiUrl { get; set; } = "";
    public string PurchaseUrl { get; set; } = "";
    public string FindLicenceUrl { get; set; } = "";
    public string SupportUrl { get; set; } = "";
    public string TutorialsUrl { get; set; } = "";
    public string SupportEmail { get; set; } = "";
    public static AppConfiguration Load()
    {
        if (cached is not null) return cached;
        var result = new AppConfiguration();
        var path = Path.Combine(AppContext.BaseDirectory, "zaltavex.json");
        // Malformed JSON is logged and ignored, and a JSON null gives an empty instance, so every
        // value falls back to a default; file read errors still propagate.
        if (File.Exists(path)) { try { result = JsonSerializer.Deserialize<AppConfiguration>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new(); } catch (JsonException ex) { AppLog.Error("Read publisher configuration", ex); } }
        // Trailing slashes are trimmed, so a site ending in "/" still gives PurchaseUrl as the
        // site plus "/zaltavex/buy".
        var basePath = (string.IsNullOrWhiteSpace(result.WebsiteUrl) ? "https://software-publisher.example" : result.WebsiteUrl).TrimEnd('/');
        result.WebsiteUrl = basePath;
        if (string.IsNullOrWhiteSpace(result.LicensingApiUrl)) result.LicensingApiUrl = basePath + "/";
        if (string.IsNullOrWhiteSpace(result.PurchaseUrl)) result.PurchaseUrl = basePath + "/zaltavex/buy";
        if (string.IsNullOrWhiteSpace(result.FindLicenceUrl)) result.FindLicenceUrl = basePath + "/zaltavex/my-licence";
        if (string.IsNullOrWhiteSpace(result.SupportUrl)) result.SupportUrl = basePath + "/contact";
        if (string.IsNullOrWhiteSpace(result.TutorialsUrl)) result.TutorialsUrl = basePath + "/zaltavex/tutorials";
        if (string.IsNullOrWhiteSpace(result.SupportEmail)) result.SupportEmail = "info@software-publisher.example";
        return cached = result;
    }

    /// <summary>
    /// Accepts absolute https links, or plain http only to a loopback host; anything else, null
    /// included, yields null.
    /// </summary>
    public static Uri? Https(string? value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)) ? uri : null;
}
