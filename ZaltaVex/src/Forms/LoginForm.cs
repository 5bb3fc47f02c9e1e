/*
 * Shows the sign-in window, which also handles first-run setup. When no PinHash setting is stored,
 * the form asks the user to create a PIN. Otherwise it checks the entered PIN and offers a reset
 * through a recovery key. Both paths end in Go, which sets DialogResult to OK on success, so a
 * caller using ShowDialog gets the result and the form closes. The left gradient panel holds only
 * branding, and the right side centres the PIN box, show toggle, error label and button.
 */
using ZaltaVex.Data;
using ZaltaVex.Services;
namespace ZaltaVex.Forms;
public sealed class LoginForm : Form
{
    private readonly ModernTextBox pin = new() { UseSystemPasswordChar = true, MaxLength = 128, Font = new Font("Segoe UI", 12) };
    /// <summary>
    /// UseMnemonic is off so an ampersand in an error message is shown as typed rather than turned
    /// into an access-key underline.
    /// </summary>
    private readonly Label error = new() { AutoSize = true, ForeColor = Ui.Red, Font = new Font("Segoe UI Semibold", 9.5f), Margin = new Padding(0, 8, 0, 0), UseMnemonic = false };
    public LoginForm()
    {
        Ui.Theme(this); Text = "ZaltaVex — Sign in"; ClientSize = new Size(880, 560); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        BackColor = Color.White;
        // The mode is fixed when the form is built: an empty stored hash means no PIN exists yet.
        bool first = string.IsNullOrEmpty(Database.GetSetting("PinHash", ""));
        var side = new GradientPanel { Dock = DockStyle.Left, Width = 380, Padding = new Padding(40, 44, 36, 30) };
        // Docked controls are laid out from the last one added backwards, so these labels are
        // added bottom-up: the icon ends up at the very top, followed by the name, the tagline and
        // the feature list.
        side.Controls.Add(new Label { Text = "Made by Lakeside Softworks\ninfo@lakeside-softworks.example", Dock = DockStyle.Bottom, Height = 44, ForeColor = Color.FromArgb(165, 190, 230), Font = Ui.Small, BackColor = Color.Transparent });
        side.Controls.Add(new Label { Text = "✓   Room-by-room inspections\n\n✓   Photo evidence you can trust\n\n✓   Compare any inspection dates\n\n✓   Professional PDF reports", Dock = DockStyle.Top, Height = 170, ForeColor = Color.White, Font = Ui.Body, BackColor = Color.Transparent, Padding = new Padding(0, 26, 0, 0) });
        side.Controls.Add(new Label { Text = "Property condition evidence, organised.", Dock = DockStyle.Top, Height = 64, ForeColor = Color.FromArgb(203, 225, 255), Font = new Font("Segoe UI", 13), BackColor = Color.Transparent });
        side.Controls.Add(new Label { Text = "ZaltaVex", Dock = DockStyle.Top, Height = 52, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 24), BackColor = Color.Transparent });
        side.Controls.Add(new Label { Text = Glyph.Home, Dock = DockStyle.Top, Height = 58, ForeColor = Color.White, Font = Ui.Icons(26), BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft });
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.White, Padding = new Padding(60, 0, 60, 0) };
        // The two 50% rows around an auto-sized middle row keep the content vertically centred.
        form.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); form.RowStyles.Add(new RowStyle()); form.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        var content = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill, BackColor = Color.White };
        content.Controls.Add(new Label { Text = first ? "Create your PIN" : "Welcome back", Font = new Font("Segoe UI Semibold", 20), ForeColor = Ui.Text, AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
        content.Controls.Add(new Label { Text = first ? "Choose a PIN of at least 4 characters to protect access on this computer." : "Enter your PIN to open your workspace.", ForeColor = Ui.Muted, AutoSize = true, MaximumSize = new Size(380, 0), Margin = new Padding(0, 0, 0, 24) });
        content.Controls.Add(new Label { Text = "PIN", Font = Ui.Label, ForeColor = Color.FromArgb(51, 65, 85), AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
        var frame = new InputFrame(pin, 44, Glyph.Lock) { Width = 380 }; content.Controls.Add(frame);
        var show = new CheckBox { Text = "Show PIN", AutoSize = true, ForeColor = Ui.Muted, Margin = new Padding(0, 10, 0, 0) }; show.CheckedChanged += (_, _) => pin.UseSystemPasswordChar = !show.Checked; content.Controls.Add(show);
        content.Controls.Add(error);
        var go = Ui.Button(first ? "Create PIN" : "Sign in", ButtonVariant.Primary, first ? Glyph.Check : Glyph.Forward); go.Size = new Size(380, 44); go.Margin = new Padding(0, 18, 0, 0); go.Click += (_, _) => Go(first, frame);
        content.Controls.Add(go);
        // Recovery is offered only once a PIN exists.
        if (!first)
        {
            var recover = PublisherLinks.Link("Forgot your PIN? Use your recovery key", Recover); recover.Margin = new Padding(0, 16, 0, 0); content.Controls.Add(recover);
        }
        form.Controls.Add(content, 0, 1);
        // The side panel is added after the form panel so it docks left first, and the fill panel
        // takes the remaining width. AcceptButton lets Enter submit.
        Controls.Add(form); Controls.Add(side); AcceptButton = go;
        // Focus waits for Shown so the caret lands in the PIN box once the window is visible.
        Shown += (_, _) => pin.Focus();
    }
    private void Recover()
    {
        // A null answer means the dialog was cancelled.
        string? key = InputDialog.Ask(this, "Recover access", "Recovery key");
        if (key == null) return;
        if (!PinService.Verify(key.Trim(), Database.GetSetting("RecoveryHash", "")))
        { MessageBox.Show(this, "That recovery key wasn't recognised.", "ZaltaVex", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        string? newPin = InputDialog.Ask(this, "Choose a new PIN", "New PIN (at least 4 characters)");
        // A cancelled or too-short entry leaves the old PIN in place without a message. On success
        // the user is not signed in and must still enter the new PIN.
        if (newPin?.Length >= 4)
        {
            Database.SetSetting("PinHash", PinService.Hash(newPin));
            MessageBox.Show(this, "PIN updated. Sign in with your new PIN.", "ZaltaVex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
    private void Go(bool first, InputFrame frame)
    {
        error.Text = ""; frame.Error = false;
        if (pin.Text.Length < 4) { frame.Error = true; error.Text = "Use at least 4 characters."; pin.Focus(); return; }
        // On first run the PIN is stored without a second confirming entry, and the form closes as
        // signed in.
        if (first) { Database.SetSetting("PinHash", PinService.Hash(pin.Text)); DialogResult = DialogResult.OK; return; }
        // On failure the text is selected so the next keystrokes replace it.
        if (PinService.Login(pin.Text)) DialogResult = DialogResult.OK;
        else { frame.Error = true; error.Text = "That PIN is incorrect. Please try again."; pin.SelectAll(); pin.Focus(); }
    }
}
