using System.Globalization;
using ZaltaVex.Data;

namespace ZaltaVex.Services;

/// <summary>
/// The 14-day trial and the activated licence. All state lives in the private settings that backups
/// never carry (TrialStarted, ProtectedTrialInitialized, LicenseToken, LicenseEmail, LicenseStatus,
/// LicenseActivatedUtc); only a successful answer of the licensing service activates.
/// </summary>
public static class LicenseService
{
    public const int TrialDays = 14;
    /// <summary>From this many days left the trial counts as ending soon.</summary>
    const int EndingSoonDays = 3;
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Raised after an activation or a deactivation.</summary>
    public static event Action? Changed;

    /// <summary>
    /// The first read starts the trial. Once a trial has been started, a missing or unreadable start
    /// date ends it rather than starting a new one.
    /// </summary>
    public static DateTime TrialStarted
    {
        get
        {
            if (DateTime.TryParse(Database.GetSetting("TrialStarted", ""), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var started)) return started.ToUniversalTime();
            if (Database.GetSetting("ProtectedTrialInitialized", "") == "1") return DateTime.MinValue;
            started = DateTime.UtcNow;
            Database.SetSetting("TrialStarted", started.ToString("O", CultureInfo.InvariantCulture));
            Database.SetSetting("ProtectedTrialInitialized", "1");
            return started;
        }
    }

    /// <summary>Whole days left, from 14 on the first day down to 0 once the trial is over.</summary>
    public static int TrialDaysRemaining => Math.Clamp(TrialDays - (DateTime.UtcNow - TrialStarted).Days, 0, TrialDays);

    public static bool IsPro => Database.GetSetting("LicenseStatus", "") == "Activated";

    public static LicenceState State => IsPro ? LicenceState.Activated : TrialDaysRemaining switch
    {
        0 => LicenceState.TrialExpired,
        <= EndingSoonDays => LicenceState.TrialEndingSoon,
        _ => LicenceState.Trial,
    };

    public static string StatusText => IsPro ? "ZaltaVex Professional — activated" : TrialDaysRemaining switch
    {
        0 => "Free trial ended",
        var days => $"Free trial — {days} day{(days == 1 ? "" : "s")} left",
    };

    public static string LicensedEmail => Database.GetSetting("LicenseEmail", "");

    /// <summary>The profile name, or the licence email when no name was given.</summary>
    public static string LicensedName => Database.GetSetting("ProfileName", "") is { Length: > 0 } name ? name : LicensedEmail;

    /// <summary>
    /// Asks the licensing service (by default the configured <see cref="AppConfiguration.LicensingApiUrl"/>)
    /// and stores the licence only when it answers with success; otherwise nothing changes and the
    /// service's message is passed on.
    /// </summary>
    public static async Task<ActivationResult> ActivateAsync(string email, string key, ILicensingService? service = null, CancellationToken cancellationToken = default)
    {
        service ??= new ApiLicensingService(Http, new Uri(AppConfiguration.Load().LicensingApiUrl));
        var result = await service.ActivateAsync(email, key, cancellationToken);
        if (!result.Success) return result;
        Database.SetSetting("LicenseToken", result.SignedToken ?? "");
        Database.SetSetting("LicenseEmail", email.Trim());
        Database.SetSetting("LicenseActivatedUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        Database.SetSetting("LicenseStatus", "Activated");
        Changed?.Invoke();
        return result;
    }

    /// <summary>Removes the licence from this computer; the trial state is left as it was.</summary>
    public static void Deactivate()
    {
        foreach (var key in new[] { "LicenseStatus", "LicenseToken", "LicenseEmail", "LicenseActivatedUtc" }) Database.SetSetting(key, "");
        Changed?.Invoke();
    }
}
