/*
 * Starts the app by initialising the database and showing a splash. It then runs onboarding when
 * no PIN hash is stored, or login otherwise, and a registration dialog if the trial has expired,
 * before opening the main window. Closing a gate dialog without the expected result ends the
 * program, and failures are logged and shown as a warning.
 */
using ZaltaVex.Data;
using ZaltaVex.Forms;
using ZaltaVex.Services;

namespace ZaltaVex;
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // CatchException sends UI-thread exceptions to the ThreadException handler below instead
        // of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => FriendlyError(e.Exception);
        // Errors raised off the UI thread are only logged, with no message shown.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => AppLog.Error("Unhandled error", e.ExceptionObject as Exception ?? new Exception("Unknown error"));
        try { Database.Initialize(); using (var splash = new SplashForm()) splash.ShowDialog(); if (string.IsNullOrEmpty(Database.GetSetting("PinHash", ""))) { using var onboarding = new OnboardingForm(); if (onboarding.ShowDialog() != DialogResult.OK) return; } else { using var login = new LoginForm(); if (login.ShowDialog() != DialogResult.OK) return; }
            if (LicenseService.State == LicenceState.TrialExpired) { using var registration = new RegistrationForm(true); if (registration.ShowDialog() == DialogResult.Abort) return; }
            Application.Run(new MainForm());
        } catch (MigrationBlockedException ex) { AppLog.Error("Database update refused", ex); MessageBox.Show(ex.Message, "ZaltaVex", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        catch (Exception error) { FriendlyError(error); }
    }
    static void FriendlyError(Exception e) { AppLog.Error("Application operation", e); MessageBox.Show("We couldn't complete that action. Your original source files have not been changed. Please try again or check the local logs in Settings.", "ZaltaVex", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
}
