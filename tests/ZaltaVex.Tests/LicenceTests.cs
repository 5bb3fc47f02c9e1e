/*
 * Drives LicenseService's trial clock and its activation. The trial start is controlled through
 * the TrialStarted setting; activation runs against a local licensing stub launched with python3
 * and against MockLicensingService. Both tests finish by writing a fresh start, so later tests see
 * a running trial.
 */
using System.Diagnostics;
using System.Globalization;
using ZaltaVex.Data;
using ZaltaVex.Services;

namespace ZaltaVex.Tests;

public class LicenceTests
{
    /// <summary>
    /// The start is stored as a round-trip ("O") invariant string, which lets a test place it any
    /// number of days in the past, fractions included.
    /// </summary>
    static void StartedDaysAgo(double days) => Database.SetSetting("TrialStarted", DateTime.UtcNow.AddDays(-days).ToString("O", CultureInfo.InvariantCulture));

    [Fact]
    public void The_trial_starts_on_first_read_lasts_14_days_and_cannot_be_restarted()
    {
        // Blanking both settings makes the next read of TrialStarted begin a new trial at the
        // current time.
        Database.SetSetting("TrialStarted", ""); Database.SetSetting("ProtectedTrialInitialized", "");
        Assert.InRange(LicenseService.TrialStarted, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        Assert.Equal((LicenceState.Trial, 14, false), (LicenseService.State, LicenseService.TrialDaysRemaining, LicenseService.IsPro));
        // At 12.5 days, 1.5 days are left and the count reads 2, so part days round up. At 14.1
        // days the count reads 0 and the state is TrialExpired.
        StartedDaysAgo(12.5);
        Assert.Equal((LicenceState.TrialEndingSoon, 2), (LicenseService.State, LicenseService.TrialDaysRemaining));
        StartedDaysAgo(14.1);
        Assert.Equal((LicenceState.TrialExpired, 0), (LicenseService.State, LicenseService.TrialDaysRemaining));
        // Blanking TrialStarted after the trial has begun does not restart it: the state stays
        // TrialExpired.
        Database.SetSetting("TrialStarted", "");
        Assert.Equal(LicenceState.TrialExpired, LicenseService.State);
        StartedDaysAgo(0);
    }

    [Fact]
    public async Task A_refused_activation_changes_nothing_and_passes_on_the_message()
    {
        StartedDaysAgo(20);
        // The stub prints its listening port on the first line of standard output, and the next
        // line reads it.
        var stub = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Repository(), "stubs", "licensing-server.py")}\" 0") { RedirectStandardOutput = true, UseShellExecute = false })!;
        try
        {
            var port = int.Parse(stub.StandardOutput.ReadLine()!);
            var api = new ApiLicensingService(new HttpClient(), new Uri($"http://127.0.0.1:{port}/"));
            var refused = await LicenseService.ActivateAsync("sam@example.com", "ZV-1234-5678", api);
            Assert.False(refused.Success);
            Assert.Contains("licence key was not recognised", refused.Message);
            // A refused activation leaves the state at TrialExpired and keeps LicenseToken empty.
            Assert.Equal((LicenceState.TrialExpired, ""), (LicenseService.State, Database.GetSetting("LicenseToken")));

            var blocked = await LicenseService.ActivateAsync("sam@example.com", "ZV-1", new MockLicensingService(new(false, "This key has been blocked.")));
            Assert.Equal("This key has been blocked.", blocked.Message);
            Assert.False(LicenseService.IsPro);
            // The constructor accepts the plain-HTTP loopback URI above but refuses a plain-HTTP
            // named host.
            Assert.Throws<ArgumentException>(() => new ApiLicensingService(new HttpClient(), new Uri("http://licences.example/")));

            // A successful reply that carries a token activates the licence and records the email.
            // Deactivate then falls back to the expired trial, because the trial began 20 days
            // ago.
            await LicenseService.ActivateAsync("sam@example.com", "ZV-2", new MockLicensingService(new(true, "Activated.", "signed")));
            Assert.Equal((LicenceState.Activated, "sam@example.com"), (LicenseService.State, LicenseService.LicensedEmail));
            LicenseService.Deactivate();
            Assert.Equal(LicenceState.TrialExpired, LicenseService.State);
        }
        finally { stub.Kill(); StartedDaysAgo(0); }
    }

    /// <summary>
    /// Walks up from the test binaries' folder until it finds one that contains "stubs". It assumes
    /// such a folder is an ancestor.
    /// </summary>
    static string Repository()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
