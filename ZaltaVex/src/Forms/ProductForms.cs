/*
 * Two modal dialogs: a six-step setup wizard and a photo viewer for a list of evidence items. In
 * the wizard, the step index is the only navigation state. Render tears down and rebuilds the page
 * for the current step. Next validates the profile and PIN steps and, on the last step, writes
 * every collected value to settings at once. The input boxes are fields that live across pages, so
 * typed values survive Back and Next. The viewer keeps an index into the caller's list and moves
 * it with wrap-around from toolbar buttons or arrow keys, reloading and disposing the displayed
 * bitmap each time.
 */
using System.Net.Mail;
using ZaltaVex.Data;
using ZaltaVex.Models;
using ZaltaVex.Services;

namespace ZaltaVex.Forms;

/// <summary>
/// First-run wizard — six calm steps with a sidebar showing the current step. Nothing is
/// saved until the user finishes the last step.
/// </summary>
public sealed class OnboardingForm : Form
{
    /// <summary>
    /// Page area: Render empties it and adds one new stack of controls for each step.
    /// </summary>
    private readonly Panel body = new() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new(40, 34, 40, 10) };
    /// <summary>
    /// Footer message line, cleared on every render and at the start of every Next. UseMnemonic is
    /// off so an ampersand is shown literally.
    /// </summary>
    private readonly Label error = new() { Dock = DockStyle.Fill, ForeColor = Ui.Red, Font = new("Segoe UI Semibold", 9.5F), TextAlign = ContentAlignment.MiddleLeft, Padding = new(24, 0, 0, 0), BackColor = Ui.Pale, UseMnemonic = false };
    /// <summary>
    /// Input boxes are created once per form, not per page, so their text is kept when the user
    /// moves between steps.
    /// </summary>
    private readonly ModernTextBox name = new(); private readonly ModernTextBox business = new(); private readonly ModernTextBox email = new();
    private readonly ModernTextBox phone = new(); private readonly ModernTextBox pin = new() { UseSystemPasswordChar = true }; private readonly ModernTextBox confirm = new() { UseSystemPasswordChar = true };
    private readonly ModernComboBox state = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Footer buttons stay for the life of the form; only their text, width and visibility change
    /// per step.
    /// </summary>
    private readonly ModernButton next = Ui.Button("Next", ButtonVariant.Primary, Glyph.Forward), back = Ui.Button("Back", ButtonVariant.Secondary, Glyph.Back);
    /// <summary>
    /// Frames returned when the profile and PIN pages are built; Next sets their Error flags to
    /// highlight fields. They are assigned before Next can run on those steps.
    /// </summary>
    private InputFrame? nameFrame, emailFrame, pinFrame, confirmFrame;
    /// <summary>
    /// Index into Steps, from 0 to 5. Back is hidden at 0, and Next stops incrementing at 5, so it
    /// stays in that range.
    /// </summary>
    private int step;
    /// <summary>
    /// Sixteen random bytes as 32 hex characters, generated once per form. The key shown on the PIN
    /// page therefore matches the one hashed on finish, even after Back and Next.
    /// </summary>
    private readonly string recovery = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
    private readonly StepList stepList = new();

    /// <summary>
    /// Sidebar labels and the step count. The titles and subs arrays in Render, and the case
    /// numbers, must stay aligned with these six entries.
    /// </summary>
    private static readonly string[] Steps = { "Welcome", "Your profile", "Secure access", "Protect records", "Free trial", "Get started" };

    public OnboardingForm()
    {
        Ui.Theme(this); Text = "Welcome to ZaltaVex"; ClientSize = new(940, 640); StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; BackColor = Color.White;
        state.Items.AddRange(new object[] { "ACT", "NSW", "NT", "QLD", "SA", "TAS", "VIC", "WA" }); state.SelectedItem = "QLD";

        // Sidebar — the current step is highlighted; completed ones show a tick.
        var side = new GradientPanel { Dock = DockStyle.Left, Width = 280, Padding = new(30, 34, 20, 24) };
        side.Controls.Add(stepList);
        side.Controls.Add(new Label { Text = "Made by GaldaLin", Dock = DockStyle.Bottom, Height = 24, ForeColor = Color.FromArgb(165, 190, 230), Font = Ui.Small, BackColor = Color.Transparent });
        side.Controls.Add(new Label { Text = "Set up in about two minutes", Dock = DockStyle.Top, Height = 40, ForeColor = Color.FromArgb(203, 225, 255), BackColor = Color.Transparent });
        side.Controls.Add(new Label { Text = "ZaltaVex", Dock = DockStyle.Top, Height = 44, ForeColor = Color.White, Font = new("Segoe UI Semibold", 20F), BackColor = Color.Transparent });

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, BackColor = Ui.Pale };
        footer.Paint += (_, e) => { using var p = new Pen(Ui.Line); e.Graphics.DrawLine(p, 0, 0, footer.Width, 0); };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new(0, 16, 24, 0), BackColor = Ui.Pale };
        next.Width = 150; back.Width = 110; next.Height = back.Height = 40; next.Margin = new(10, 0, 0, 0);
        buttons.Controls.AddRange(new Control[] { next, back });
        footer.Controls.Add(error); footer.Controls.Add(buttons);
        // Back needs no lower-bound check because it is only visible when step is above 0.
        next.Click += (_, _) => Next(); back.Click += (_, _) => { step--; Render(); };

        // Docking runs in reverse order of adding. The sidebar takes the full left edge first,
        // then the footer spans the remaining bottom, and the body fills the rest.
        Controls.Add(body); Controls.Add(footer); Controls.Add(side);
        // Enter triggers Next on every page, so validation also runs from the keyboard.
        AcceptButton = next;
        Render();
    }

    /// <summary>
    /// Rebuilds the whole page for the current step; it is called after every change to step.
    /// </summary>
    private void Render()
    {
        // The reused inputs are detached first, so that disposing the old page on the next line
        // does not also dispose them along with their parent.
        foreach (var control in new Control[] { name, business, email, phone, state, pin, confirm }) control.Parent?.Controls.Remove(control);
        // Copied to an array because removing controls while enumerating the live collection would
        // change it mid-loop.
        foreach (var child in body.Controls.Cast<Control>().ToArray()) { body.Controls.Remove(child); child.Dispose(); }
        error.Text = "";
        // The setter repaints the sidebar, moving the highlight and ticks.
        stepList.Current = step;
        back.Visible = step > 0;
        // Step 5 is the last page, so the button there finishes the wizard instead of advancing.
        next.Text = step == 5 ? "Open Dashboard" : "Next";
        // Width is recalculated because the label text changed.
        next.Width = next.PreferredWidth + 10;

        // Indexed by step; six entries, one per page.
        var titles = new[] { "Welcome to ZaltaVex", "Tell us about you", "Secure your workspace", "Protect your records", "Your 14-day free trial", "You're ready to go" };
        var subs = new[]
        {
            "Professional property condition records for Australian landlords, property managers and tenants.",
            "Your name is used as the default inspector and appears on your reports.",
            "Choose a PIN to protect access to ZaltaVex on this computer.",
            "ZaltaVex keeps your evidence on this computer, organised and fingerprinted.",
            "Every feature is unlocked for 14 days — no payment details needed.",
            "Here's how most people get started.",
        };

        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.White };
        stack.Controls.Add(new Label { Text = $"STEP {step + 1} OF {Steps.Length}", Font = new("Segoe UI Semibold", 8.5F), ForeColor = Ui.Blue, AutoSize = true, Margin = new(0, 0, 0, 6) });
        stack.Controls.Add(new Label { Text = titles[step], Font = new("Segoe UI Semibold", 19F), ForeColor = Ui.Text, AutoSize = true, Margin = new(0, 0, 0, 6) });
        stack.Controls.Add(new Label { Text = subs[step], ForeColor = Ui.Muted, AutoSize = true, MaximumSize = new(560, 0), Margin = new(0, 0, 0, 22) });

        switch (step)
        {
            case 0:
                AddPoint(stack, Glyph.Properties, "Properties & inspections", "Record entry, routine and exit inspections room by room.");
                AddPoint(stack, Glyph.Photo, "Photo evidence", "Import photos; originals are copied and fingerprinted, never changed.");
                AddPoint(stack, Glyph.Compare, "Compare over time", "See the same room across any number of inspection dates.");
                AddPoint(stack, Glyph.Pdf, "Professional reports", "Create PDF reports to share with owners, agents or tenants.");
                stack.Controls.Add(new Label { Text = "ZaltaVex is made by GaldaLin · info@galdalin.example", ForeColor = Ui.Subtle, Font = Ui.Small, AutoSize = true, Margin = new(0, 10, 0, 0) });
                break;
            case 1:
                var profile = new FieldGrid(2) { Width = 560, Dock = DockStyle.None, MinimumSize = new(560, 0) };
                // Name and email frames are kept because these two fields are validated in Next.
                nameFrame = profile.Add("Your name", name, 1, true, null, 38);
                profile.Add("Business name", business, 1, false, null, 38);
                emailFrame = profile.Add("Email", email, 1, true, "Use the same email if you buy a licence.", 38);
                profile.Add("Phone", phone, 1, false, null, 38);
                profile.Add("State / Territory", state, 1, false, null, 38);
                stack.Controls.Add(profile);
                break;
            case 2:
                var pins = new FieldGrid(2) { Width = 560, Dock = DockStyle.None, MinimumSize = new(560, 0) };
                // Both PIN frames are kept so Next can flag a short PIN and a mismatch separately.
                pinFrame = pins.Add("Create PIN", pin, 1, true, "At least 4 characters.", 38);
                confirmFrame = pins.Add("Confirm PIN", confirm, 1, true, null, 38);
                stack.Controls.Add(pins);
                stack.Controls.Add(new Label { Text = "Recovery key — save this somewhere safe. It's the only way to reset a forgotten PIN.", Font = Ui.Label, AutoSize = true, MaximumSize = new(560, 0), Margin = new(0, 18, 0, 6) });
                var recoveryBox = new ModernTextBox { Text = recovery, ReadOnly = true, Font = new("Consolas", 11F, FontStyle.Bold) };
                var recoveryRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.White };
                recoveryRow.Controls.Add(new InputFrame(recoveryBox, 40) { Width = 400, Margin = new(0, 0, 10, 0) });
                var copy = Ui.Button("Copy", ButtonVariant.Secondary, "\uE8C8"); copy.Height = 40;
                // Copies the same key that will be hashed on finish. The Copied label lasts until
                // the page is rebuilt.
                copy.Click += (_, _) => { Clipboard.SetText(recovery); copy.Text = "Copied"; copy.Invalidate(); };
                recoveryRow.Controls.Add(copy);
                stack.Controls.Add(recoveryRow);
                break;
            case 3:
                AddPoint(stack, Glyph.Folder, "Stored on this computer", "Your database and original evidence are kept under your Windows user profile.");
                AddPoint(stack, Glyph.Check, "Fingerprinted evidence", "Photos are copied and hashed (SHA-256) so later changes can be detected. A fingerprint doesn't prove when a photo was taken.");
                AddPoint(stack, Glyph.Backup, "Back up regularly", "Create backups from Backup & Restore and keep a copy somewhere other than this computer.");
                break;
            case 4:
                AddPoint(stack, Glyph.Clock, "14 days, every feature", "Your trial starts when you finish setup.");
                AddPoint(stack, Glyph.Cart, "Buy when you're ready", "When the trial ends, click Buy Key to purchase on the GaldaLin website, then enter your key under Licence.");
                AddPoint(stack, Glyph.Lock, "Your data is always kept", "Nothing is deleted when the trial ends — you can still view every record.");
                break;
            case 5:
                AddPoint(stack, Glyph.Properties, "1.  Add your first property", "Enter the address and details.");
                AddPoint(stack, Glyph.Inspections, "2.  Create an inspection", "Choose Entry, Routine, Exit or Custom and a date.");
                AddPoint(stack, Glyph.Camera, "3.  Add photos room by room", "Record condition, cleanliness and observations.");
                AddPoint(stack, Glyph.Pdf, "4.  Compare and report", "Compare dates and create a PDF report.");
                break;
        }
        body.Controls.Add(stack);
    }

    /// <summary>
    /// Adds one row to the stack: a 36×36 icon tile beside a bold title and a muted description
    /// wrapped at 500 pixels.
    /// </summary>
    private static void AddPoint(FlowLayoutPanel stack, string glyph, string title, string text)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.White, Margin = new(0, 0, 0, 14) };
        row.Controls.Add(new Label { Text = glyph, Font = Ui.Icons(13F), ForeColor = Ui.Blue, BackColor = Ui.BlueSoft, Size = new(36, 36), TextAlign = ContentAlignment.MiddleCenter, Margin = new(0, 0, 14, 0) });
        var lines = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, BackColor = Color.White, WrapContents = false };
        lines.Controls.Add(new Label { Text = title, Font = Ui.H3, AutoSize = true, UseMnemonic = false });
        lines.Controls.Add(new Label { Text = text, ForeColor = Ui.Muted, AutoSize = true, MaximumSize = new(500, 0), UseMnemonic = false });
        row.Controls.Add(lines);
        stack.Controls.Add(row);
    }

    /// <summary>
    /// Handles the primary button and Enter. It validates the current page, advances one step, or
    /// on the last page saves everything and closes with OK.
    /// </summary>
    private void Next()
    {
        error.Text = "";
        if (step == 1)
        {
            // Whitespace-only names fail, for example "   ".
            nameFrame!.Error = string.IsNullOrWhiteSpace(name.Text);
            // The email is trimmed before parsing, and the same trimmed text is what gets saved.
            emailFrame!.Error = !MailAddress.TryCreate(email.Text.Trim(), out _);
            // Both frames are set before returning, so each invalid field is highlighted at once
            // and step does not change.
            if (nameFrame.Error || emailFrame.Error) { error.Text = "⚠  Enter your name and a valid email address."; return; }
        }
        if (step == 2)
        {
            // Only the length is checked. "123" fails and "abcd" passes.
            pinFrame!.Error = pin.Text.Length < 4;
            // A mismatch is flagged even when the PIN is also too short, so both fields can show
            // an error together.
            confirmFrame!.Error = pin.Text != confirm.Text;
            if (pinFrame.Error || confirmFrame.Error) { error.Text = "⚠  PINs must match and contain at least 4 characters."; return; }
        }
        // Steps 0–4 just advance; only a Next on step 5 reaches the saving code below.
        if (step < 5) { step++; Render(); return; }

        // Settings are written only here, so cancelling the dialog at any earlier step stores
        // nothing.
        Database.SetSetting("ProfileName", name.Text.Trim());
        Database.SetSetting("BusinessName", business.Text.Trim());
        Database.SetSetting("ProfileEmail", email.Text.Trim());
        Database.SetSetting("ProfilePhone", phone.Text.Trim());
        // With a drop-down list, Text is the selected item, which defaults to QLD.
        Database.SetSetting("DefaultState", state.Text);
        // Only a hash of the PIN is stored, never the typed text.
        Database.SetSetting("PinHash", PinService.Hash(pin.Text));
        // The recovery key is stored the same way, as a hash of the hex string the user saw.
        Database.SetSetting("RecoveryHash", PinService.Hash(recovery));
        // The property is read only for the effect of reading it; its value is discarded.
        _ = LicenseService.TrialStarted;
        // Setting DialogResult on a modal form closes it and returns OK to the caller.
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Sidebar step indicator. For each entry in Steps it paints a dot, a connector to the next dot
    /// and a label, styled by whether the step is before, at or after Current.
    /// </summary>
    private sealed class StepList : Control
    {
        /// <summary>
        /// The setter invalidates so that changing the step repaints without the caller doing it.
        /// </summary>
        public int Current { get => current; set { current = value; Invalidate(); } }
        private int current;
        public StepList() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true); BackColor = Color.Transparent; Dock = DockStyle.Fill; }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            for (var i = 0; i < Steps.Length; i++)
            {
                // Rows are 52 pixels apart from a 20-pixel top offset; step 2, for example, is
                // drawn at y = 124.
                var y = 20 + i * 52;
                var dot = new Rectangle(0, y, 28, 28);
                // With current = 2, steps 0 and 1 are completed, 2 is active, and 3–5 are
                // upcoming.
                var completed = i < current; var active = i == current;
                // The last step has no step below it, so it gets no connector. Each connector runs
                // from just under the dot (y+30) to just above the next row's dot (y+50).
                if (i < Steps.Length - 1)
                {
                    using var line = new Pen(completed ? Color.FromArgb(125, 211, 252) : Color.FromArgb(60, 90, 150), 2F);
                    g.DrawLine(line, 14, y + 30, 14, y + 50);
                }
                // Active is white, completed is light blue, upcoming is dark blue.
                using var fill = new SolidBrush(active ? Color.White : completed ? Color.FromArgb(125, 211, 252) : Color.FromArgb(40, 70, 130));
                g.FillEllipse(fill, dot);
                // Completed steps show a tick in place of their number; other steps show their
                // 1-based number.
                if (completed)
                    using (var tick = Ui.Icons(9F)) TextRenderer.DrawText(g, Glyph.Check, tick, dot, Ui.Navy, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                else
                    using (var number = new Font("Segoe UI Semibold", 9F)) TextRenderer.DrawText(g, (i + 1).ToString(), number, dot, active ? Ui.Blue : Color.FromArgb(165, 190, 230), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // The active step's label is semibold and white; the others are regular and
                // dimmed. The label sits right of the dot at x = 42.
                using var label = new Font(active ? "Segoe UI Semibold" : "Segoe UI", 10.5F);
                TextRenderer.DrawText(g, Steps[i], label, new Point(42, y + 4), active ? Color.White : Color.FromArgb(180, 200, 235));
            }
        }
    }
}

/// <summary>
/// Full-size photo viewer — fit or actual size, rotate display, annotate, export the original.
/// Rotation changes only the view.
/// </summary>
public sealed class PhotoViewer : Form
{
    /// <summary>
    /// Supplied by the caller and read by index only; the viewer never changes the list.
    /// </summary>
    private readonly IList<EvidenceItem> evidence;
    /// <summary>
    /// Position of the shown item. Every move wraps modulo the list count.
    /// </summary>
    private int index;
    private readonly PictureBox image = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(15, 23, 42) };
    private readonly Label info = new() { Dock = DockStyle.Bottom, Height = 104, Padding = new(20, 14, 20, 10), Font = Ui.Small, BackColor = Color.White, ForeColor = Ui.Text, UseMnemonic = false };
    /// <summary>
    /// Toolbar; buttons appear left to right in the order Add is called.
    /// </summary>
    private readonly FlowLayoutPanel bar;

    public PhotoViewer(IList<EvidenceItem> evidence, int index)
    {
        this.evidence = evidence; this.index = index;
        Ui.Theme(this); Text = "Evidence Photo Viewer"; ClientSize = new(1100, 780);
        bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, Padding = new(16, 11, 16, 8), BackColor = Color.White };
        // Adding Count before the modulo keeps the result non-negative: from 0 with 5 items, (0 −
        // 1 + 5) % 5 = 4.
        Add("Previous", () => { this.index = (this.index - 1 + evidence.Count) % evidence.Count; LoadPhoto(); }, Glyph.Back);
        // From the last item, (4 + 1) % 5 = 0 wraps back to the first.
        Add("Next", () => { this.index = (this.index + 1) % evidence.Count; LoadPhoto(); }, Glyph.Forward);
        // Toggles between scaling to fit and showing actual pixels centred.
        Add("Fit / actual size", () => image.SizeMode = image.SizeMode == PictureBoxSizeMode.Zoom ? PictureBoxSizeMode.CenterImage : PictureBoxSizeMode.Zoom, Glyph.Fit);
        // Rotates the in-memory bitmap only. LoadPhoto loads a fresh image, so the rotation is
        // lost when moving to another photo.
        Add("Rotate view", () => { image.Image?.RotateFlip(RotateFlipType.Rotate90FlipNone); image.Invalidate(); }, Glyph.Rotate);
        // Opens the annotation editor modally for the current item; this form waits until it
        // closes.
        Add("Annotate", () => { using var editor = new AnnotationForm(evidence[this.index]); editor.ShowDialog(this); }, Glyph.Edit);
        Add("Export original", () =>
        {
            using var save = new SaveFileDialog { FileName = evidence[this.index].OriginalFileName };
            // Copies the stored file byte for byte to the chosen path, overwriting any existing
            // file there; the stored copy is left unchanged.
            if (save.ShowDialog(this) == DialogResult.OK) File.Copy(evidence[this.index].FilePath, save.FileName, true);
        }, Glyph.Download, ButtonVariant.Primary);
        // KeyPreview lets the form see Escape before the focused button consumes it; arrow keys
        // come through ProcessCmdKey below.
        KeyPreview = true;
        // Right and Left mirror the Next and Previous buttons, and Escape closes. Arrow keys reach
        // this handler through ProcessCmdKey.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Right) { this.index = (this.index + 1) % evidence.Count; LoadPhoto(); }
            else if (e.KeyCode == Keys.Left) { this.index = (this.index - 1 + evidence.Count) % evidence.Count; LoadPhoto(); }
            else if (e.KeyCode == Keys.Escape) Close();
        };
        // Added before the bars, so the image docks last and fills only the space between the
        // toolbar and the info panel.
        Controls.Add(image); Controls.Add(info); Controls.Add(bar);
        LoadPhoto();
    }

    /// <summary>
    /// Shows the item at index and refreshes the caption. It runs on open and after every
    /// navigation.
    /// </summary>
    private void LoadPhoto()
    {
        // The previous bitmap is disposed before being replaced, so its resources are freed on
        // each navigation.
        image.Image?.Dispose(); image.Image = Ui.LoadPhoto(evidence[index].FilePath);
        var item = evidence[index];
        // Four caption lines: position and classification, import time in local time, notes, and
        // the stored hash. Capture time is stated as not verified.
        info.Text = $"Photo {index + 1} of {evidence.Count}   ·   {item.Area} › {item.Item}   ·   {item.Condition}   ·   {item.OriginalFileName}\nImported: {item.CreatedUtc.ToLocalTime():dd MMM yyyy HH:mm}   ·   Capture time: not verified\n{item.Notes}\nSHA-256: {item.Sha256}";
    }

    /// <summary>
    /// The bitmap shown was created by this form, so it is disposed here along with the form.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) image.Image?.Dispose(); base.Dispose(disposing); }

    /// <summary>
    /// Arrow keys are dialog keys: a focused toolbar button would move focus with them before
    /// KeyDown is raised, so they are handed to KeyDown here first.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) { if (keyData is Keys.Left or Keys.Right) { OnKeyDown(new KeyEventArgs(keyData)); return true; } return base.ProcessCmdKey(ref msg, keyData); }

    /// <summary>
    /// Creates one toolbar button that runs action on click. Secondary is the default style; only
    /// Export passes Primary.
    /// </summary>
    private void Add(string text, Action action, string glyph, ButtonVariant variant = ButtonVariant.Secondary)
    {
        var button = Ui.Button(text, variant, glyph); button.Height = 40; button.Margin = new(0, 0, 8, 0);
        button.Click += (_, _) => action();
        bar.Controls.Add(button);
    }
}
