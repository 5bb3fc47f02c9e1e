using ZaltaVex.Data;
using ZaltaVex.Services;

namespace ZaltaVex.Forms;

/// <summary>Asks for one line of text; null when the user cancels.</summary>
public sealed class InputDialog : ModernDialog
{
    private readonly ModernTextBox input = new();

    private InputDialog(string title, string label) : base(title, label, Glyph.Edit, new Size(560, 260))
    {
        // PINs are typed hidden, as in the sign-in window.
        input.UseSystemPasswordChar = label.Contains("PIN");
        var grid = new FieldGrid(1);
        grid.Add(label, input);
        Body.Controls.Add(grid);
        AcceptButton = AddAction("OK", ButtonVariant.Primary, Glyph.Check, DialogResult.OK);
        CancelButton = AddAction("Cancel", ButtonVariant.Secondary, null, DialogResult.Cancel);
        Shown += (_, _) => input.Focus();
    }

    public static string? Ask(IWin32Window? owner, string title, string label)
    {
        using var dialog = new InputDialog(title, label);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.input.Text : null;
    }
}

/// <summary>Changes the sign-in PIN after checking the current one.</summary>
public sealed class ChangePinForm : ModernDialog
{
    public ChangePinForm() : base("Change PIN", "Your PIN is salted and hashed on this computer.", Glyph.Lock, new Size(600, 450))
    {
        ModernTextBox current = new() { UseSystemPasswordChar = true }, pin = new() { UseSystemPasswordChar = true }, confirm = new() { UseSystemPasswordChar = true };
        var grid = new FieldGrid(1);
        var currentFrame = grid.Add("Current PIN", current, 1, true);
        var pinFrame = grid.Add("New PIN", pin, 1, true, "At least 4 characters.");
        var confirmFrame = grid.Add("Confirm new PIN", confirm, 1, true);
        Body.Controls.Add(grid);
        var save = AddAction("Save PIN", ButtonVariant.Primary, Glyph.Save);
        CancelButton = AddAction("Cancel", ButtonVariant.Secondary, null, DialogResult.Cancel);
        AcceptButton = save;
        save.Click += (_, _) =>
        {
            if (currentFrame.Error = !PinService.Login(current.Text)) { ShowError("The current PIN is incorrect."); return; }
            pinFrame.Error = pin.Text.Length < 4; confirmFrame.Error = pin.Text != confirm.Text;
            if (pinFrame.Error || confirmFrame.Error) { ShowError("PINs must match and contain at least 4 characters."); return; }
            Database.SetSetting("PinHash", PinService.Hash(pin.Text));
            DialogResult = DialogResult.OK;
        };
    }
}

/// <summary>
/// Asks for a licence. Once the trial has expired it offers to continue read-only (Cancel) or to
/// close ZaltaVex (Abort); a successful activation closes it with OK.
/// </summary>
public sealed class RegistrationForm : ModernDialog
{
    public RegistrationForm(bool expired) : base(expired ? "Your free trial has ended" : "Register ZaltaVex",
        expired ? "Your records are safe. Activate a licence to keep adding and editing them." : "Buy a licence key, then activate it on this computer.", Glyph.Licence, new Size(640, 560))
    {
        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.White };
        stack.Controls.Add(new Label { Text = "Don't have a key yet? Buy one on the publisher's website; it appears on screen as soon as payment is confirmed.", AutoSize = true, MaximumSize = new Size(560, 0), ForeColor = Ui.Muted, Margin = new Padding(0, 0, 0, 8), UseMnemonic = false });
        var buy = Ui.Button("Buy Key", ButtonVariant.Secondary, Glyph.Cart); buy.Click += (_, _) => PublisherLinks.Buy(); buy.Margin = new Padding(0, 0, 0, 16);
        stack.Controls.Add(buy);
        var panel = new ActivationPanel(true);
        panel.Activated += () => DialogResult = DialogResult.OK;
        stack.Controls.Add(panel);
        Body.Controls.Add(stack);
        if (expired)
        {
            CancelButton = AddAction("Continue read-only", ButtonVariant.Secondary, null, DialogResult.Cancel);
            AddAction("Exit ZaltaVex", ButtonVariant.Ghost, null, DialogResult.Abort);
        }
        else CancelButton = AddAction("Not now", ButtonVariant.Secondary, null, DialogResult.Cancel);
    }
}

/// <summary>Email and licence key, checked with the licensing service through <see cref="LicenseService.ActivateAsync"/>.</summary>
public sealed class ActivationPanel : FlowLayoutPanel
{
    public event Action? Activated;

    /// <param name="inDialog">Narrower fields for the registration dialog.</param>
    public ActivationPanel(bool inDialog)
    {
        AutoSize = true; FlowDirection = FlowDirection.TopDown; WrapContents = false; BackColor = Color.White;
        int width = inDialog ? 560 : 820;
        var email = new ModernTextBox { Text = Database.GetSetting("ProfileEmail", "") };
        var key = new ModernTextBox();
        var grid = new FieldGrid(2) { Dock = DockStyle.None, Width = width, MinimumSize = new Size(width, 0) };
        var emailFrame = grid.Add("Email used to buy", email, 1, true);
        var keyFrame = grid.Add("Licence key", key, 1, true);
        var message = new Label { AutoSize = true, MaximumSize = new Size(width, 0), Margin = new Padding(0, 4, 0, 8), UseMnemonic = false };
        var activate = Ui.Button("Activate", ButtonVariant.Primary, Glyph.Licence);
        activate.Click += async (_, _) =>
        {
            emailFrame.Error = email.Text.Trim().Length == 0; keyFrame.Error = key.Text.Trim().Length == 0;
            if (emailFrame.Error || keyFrame.Error) { message.ForeColor = Ui.Red; message.Text = "Enter your email and licence key."; return; }
            activate.Enabled = false; message.ForeColor = Ui.Muted; message.Text = "Contacting the activation service…";
            try
            {
                var result = await LicenseService.ActivateAsync(email.Text, key.Text);
                message.ForeColor = result.Success ? Ui.Green : Ui.Red; message.Text = result.Message;
                if (result.Success) Activated?.Invoke();
            }
            catch (Exception ex) when (ex is ArgumentException or UriFormatException)
            {
                AppLog.Error("Licence activation", ex);
                message.ForeColor = Ui.Red; message.Text = "The activation service address is not set up correctly. Please contact support.";
            }
            finally { if (!activate.IsDisposed) activate.Enabled = true; }
        };
        Controls.Add(grid); Controls.Add(message); Controls.Add(activate);
    }
}
