/*
 * Shows a one-line message docked at the bottom of the window and hides it again after five
 * seconds. The message is green for success, or amber when its wording suggests a problem.
 */
namespace ZaltaVex.Forms;

/// <summary>A quiet, self-dismissing status line at the foot of the window.</summary>
public sealed class ToastNotification : Label
{
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 5000 };

    public ToastNotification()
    {
        Dock = DockStyle.Bottom;
        Height = 40;
        BackColor = Color.FromArgb(236, 253, 245);
        ForeColor = Color.FromArgb(6, 95, 70);
        Font = new Font("Segoe UI Semibold", 9.5f);
        Padding = new Padding(22, 0, 0, 0);
        TextAlign = ContentAlignment.MiddleLeft;
        Visible = false;
        UseMnemonic = false;
        timer.Tick += (_, _) => { Visible = false; timer.Stop(); };
    }

    public void ShowMessage(string message)
    {
        // The tone is guessed from the text. Any of these phrases marks the message as a problem,
        // and only "Select" is matched case-sensitively.
        bool problem = message.Contains("could not", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Select", StringComparison.Ordinal)
            || message.Contains("first", StringComparison.OrdinalIgnoreCase)
            || message.Contains("trial", StringComparison.OrdinalIgnoreCase);
        BackColor = problem ? Ui.AmberSoft : Color.FromArgb(236, 253, 245);
        ForeColor = problem ? Color.FromArgb(146, 64, 14) : Color.FromArgb(6, 95, 70);
        Text = (problem ? "ⓘ   " : "✓   ") + message;
        Visible = true;
        // Restarting the timer gives each new message a full five seconds, even if an earlier
        // message was still showing.
        timer.Stop();
        timer.Start();
    }

    protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
}
