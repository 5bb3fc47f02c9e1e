/*
 * Shows a top-docked warning strip with buy and enter-key actions, visible only while the trial is
 * ending soon or has expired. The host must call Refresh after the licence state changes. The
 * enter-key button only raises EnterKeyRequested and leaves any dialog to the subscriber.
 */
using ZaltaVex.Services;
namespace ZaltaVex.Forms;
public sealed class TrialBanner : Panel
{
    private readonly Label message = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10, FontStyle.Bold), Padding = new Padding(20, 0, 0, 0) };
    private readonly FlowLayoutPanel actions = new() { Dock = DockStyle.Right, Width = 330, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 6, 14, 0) };
    public event Action? EnterKeyRequested;
    public TrialBanner()
    {
        Dock = DockStyle.Top;
        Height = 50;
        var buy = Ui.Button("Buy Key", ButtonVariant.Primary, Glyph.Cart); buy.Size = new Size(120, 36); buy.Click += (_, _) => PublisherLinks.Buy();
        var enter = Ui.Button("Enter licence key", ButtonVariant.Secondary, Glyph.Licence); enter.Size = new Size(176, 36); enter.Click += (_, _) => EnterKeyRequested?.Invoke();
        // The RightToLeft flow puts the first-added enter button at the right edge, with Buy Key
        // to its left.
        actions.Controls.Add(enter); actions.Controls.Add(buy);
        // The actions panel is added last so it docks right first, and the message fills the
        // remaining width.
        Controls.Add(message); Controls.Add(actions);
        Refresh(LicenseService.State);
    }
    public void Refresh(LicenceState state)
    {
        // Any other state hides the banner and skips the colour and text update.
        Visible = state is LicenceState.TrialEndingSoon or LicenceState.TrialExpired;
        if (!Visible) return;
        bool expired = state == LicenceState.TrialExpired;
        BackColor = expired ? Color.FromArgb(253, 236, 238) : Color.FromArgb(255, 244, 224);
        message.ForeColor = expired ? Color.FromArgb(143, 23, 38) : Color.FromArgb(107, 66, 0);
        int days = LicenseService.TrialDaysRemaining;
        message.Text = expired
            ? "⚠  Your free trial has ended. Please register your software to continue editing — your records are safe."
            : $"⏳  Your free trial ends in {days} day{(days == 1 ? "" : "s")}. Buy a licence key to keep using ZaltaVex.";
    }
}
