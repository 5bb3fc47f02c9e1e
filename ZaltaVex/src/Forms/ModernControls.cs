/*
 * Custom-painted WinForms controls and layout helpers for the dashboard list, action tiles,
 * sidebar and popup dialogs. Each painted control sets its own style flags and draws its whole
 * surface in OnPaint, using shared Ui colours, fonts and pill drawing, and RoundedPanel.Shape for
 * rounded rectangles. Hover and focus flags are changed by mouse and focus events, which call
 * Invalidate so the next paint shows the new state. ModernDialog builds a header, a scrolling body
 * and a footer that derived dialogs fill through Body, AddAction, ShowError and ShowInfo.
 * FieldGrid places labelled inputs left to right across a fixed number of columns, tracking the
 * current row and column so an item that does not fit starts a new row.
 */
using ZaltaVex.Models;

namespace ZaltaVex.Forms;

/// <summary>Dashboard row: inspection type colour, property, date, inspector and status.</summary>
public sealed class InspectionListItem : Control
{
    /// <summary>
    /// Read on every paint and when the accessible name is built; the item never replaces it.
    /// </summary>
    private readonly InspectionRow row;
    private bool hover;

    public InspectionListItem(InspectionRow row, Action open)
    {
        this.row = row;
        // UserPaint with AllPaintingInWmPaint means OnPaint draws everything, Selectable lets the
        // row take keyboard focus for Enter and Space, and ResizeRedraw repaints on width changes
        // so the right-aligned pills and chevron follow the edge.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Height = 64;
        Dock = DockStyle.Top;
        Cursor = Cursors.Hand;
        TabStop = true;
        // Built from the same fields that are painted, so a screen reader hears what a sighted
        // user sees.
        AccessibleName = $"{row.Type} inspection, {row.Address}, {row.Date:d MMMM yyyy}, {row.Status}";
        AccessibleRole = AccessibleRole.ListItem;
        Click += (_, _) => open();
        KeyDown += (_, e) => { if (e.KeyCode is Keys.Enter or Keys.Space) open(); };
        MouseEnter += (_, _) => { hover = true; Invalidate(); };
        MouseLeave += (_, _) => { hover = false; Invalidate(); };
        // Focus changes repaint because the highlighted background is drawn for focus as well as
        // hover.
        GotFocus += (_, _) => Invalidate();
        LostFocus += (_, _) => Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Color.White);
        // With the 64-pixel height the highlight spans y 2 to 61, leaving a gap above and below
        // the rounded shape.
        if (hover || Focused)
        {
            using var brush = new SolidBrush(Color.FromArgb(248, 250, 252));
            using var path = RoundedPanel.Shape(new Rectangle(0, 2, Width - 1, Height - 5), 8);
            g.FillPath(brush, path);
        }

        // The type foreground colour is reused for the date badge text and the type pill; the
        // background fills both.
        var (type, typeBg) = Ui.TypeColours(row.Type);
        // A 44-pixel badge with a 10-pixel margin fills the 64-pixel row exactly (10 + 44 + 10).
        var badge = new Rectangle(10, 10, 44, 44);
        using (var fill = new SolidBrush(typeBg)) using (var path = RoundedPanel.Shape(badge, 10)) g.FillPath(fill, path);
        using (var day = new Font("Segoe UI Semibold", 13))
            TextRenderer.DrawText(g, row.Date.Day.ToString(), day, new Rectangle(badge.X, badge.Y + 2, badge.Width, 24), type, TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom);
        using (var month = new Font("Segoe UI Semibold", 7.5f))
            TextRenderer.DrawText(g, row.Date.ToString("MMM").ToUpperInvariant(), month, new Rectangle(badge.X, badge.Y + 26, badge.Width, 14), type, TextFormatFlags.HorizontalCenter);

        // Pills end 36 pixels from the right edge, leaving room for the chevron drawn at Width -
        // 28.
        int x = Width - 36;
        using var pill = new Font("Segoe UI Semibold", 8.5f);
        // The status pill is drawn first so its returned width can shift the type pill's box left
        // by that width plus an 8-pixel gap.
        int statusWidth = Ui.DrawPill(g, row.Status, pill, new Rectangle(x - 200, 20, 200, 24), Ui.StatusColours(row.Status).Fore, Ui.StatusColours(row.Status).Back);
        int typeWidth = Ui.DrawPill(g, row.Type, pill, new Rectangle(x - statusWidth - 8 - 200, 20, 200, 24), type, typeBg);
        // The text column starts at 68 and stops before both pills plus 16 pixels; for Width 600,
        // status 80 and type 70 it is 564 - 80 - 70 - 16 - 68 = 330.
        int propWidth = x - statusWidth - typeWidth - 16 - 68;
        using (var property = new Font("Segoe UI Semibold", 10.5f))
            TextRenderer.DrawText(g, row.Address, property, new Rectangle(68, 12, propWidth, 22), Ui.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // The inspector and its separator are appended only when the inspector is not blank, so no
        // trailing dot appears.
        string row2 = $"{row.Suburb}  ·  {row.Date:ddd d MMM yyyy, h:mm tt}" +
                      (string.IsNullOrWhiteSpace(row.Inspector) ? "" : "  ·  " + row.Inspector);
        TextRenderer.DrawText(g, row2, Ui.Small, new Rectangle(68, 35, propWidth, 18), Ui.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        using (var arrow = Ui.Icons(9)) TextRenderer.DrawText(g, Glyph.ChevronRight, arrow, new Rectangle(Width - 28, 0, 20, Height), hover ? Ui.Blue : Ui.Subtle, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        using var line = new Pen(Color.FromArgb(241, 245, 249));
        // The divider starts at 68, under the text column rather than the badge.
        g.DrawLine(line, 68, Height - 1, Width - 10, Height - 1);
    }
}

/// <summary>Large action tile used for common workflows.</summary>
public sealed class ActionTile : RoundedPanel
{
    private readonly string glyph;
    private readonly string title;
    private readonly string description;
    /// <summary>
    /// accent fills the icon and border while hovered; soft fills the icon at rest.
    /// </summary>
    private readonly Color accent;
    private readonly Color soft;
    private bool hover;

    public ActionTile(string glyph, string title, string description, Color accent, Color soft, Action click)
    {
        this.glyph = glyph; this.title = title; this.description = description; this.accent = accent; this.soft = soft;
        // Fill docking lets the tile take its whole cell in a layout parent; the right and bottom
        // margin leave gaps between neighbouring tiles.
        Radius = 10; Cursor = Cursors.Hand; Margin = new Padding(0, 0, 10, 10); Dock = DockStyle.Fill;
        AccessibleName = title; AccessibleRole = AccessibleRole.PushButton; TabStop = true;
        // Without Selectable the tile cannot take focus, so the KeyDown handler below would never
        // fire.
        SetStyle(ControlStyles.Selectable, true);
        Click += (_, _) => click();
        KeyDown += (_, e) => { if (e.KeyCode is Keys.Enter or Keys.Space) click(); };
        // Hover swaps the border to the accent colour and leaving restores Ui.Line.
        MouseEnter += (_, _) => { hover = true; BorderColor = accent; Invalidate(); };
        MouseLeave += (_, _) => { hover = false; BorderColor = Ui.Line; Invalidate(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Base painting runs first so the icon and text are drawn on top of it.
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var icon = new Rectangle(14, 14, 36, 36);
        // Hover inverts the icon: accent fill with a white glyph instead of soft fill with an
        // accent glyph.
        using (var fill = new SolidBrush(hover ? accent : soft)) using (var path = RoundedPanel.Shape(icon, 9)) g.FillPath(fill, path);
        using (var font = Ui.Icons(13)) TextRenderer.DrawText(g, glyph, font, icon, hover ? Color.White : accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, title, Ui.H3, new Rectangle(14, 58, Width - 20, 22), Ui.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // The description wraps in the area below y 80 and is cut with an ellipsis when it
        // outgrows the tile height.
        TextRenderer.DrawText(g, description, Ui.Small, new Rectangle(14, 80, Width - 22, Height - 84), Ui.Muted, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

/// <summary>Compact branded sidebar header.</summary>
public sealed class SidebarBrand : Control
{
    public SidebarBrand()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Top; Height = 92;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Cleared with Ui.Navy, the same background the caption and profile strip use.
        g.Clear(Ui.Navy);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var mark = new Rectangle(22, 24, 42, 42);
        // The gradient runs at 45 degrees across the mark, inside the rounded path only.
        using (var gb = new System.Drawing.Drawing2D.LinearGradientBrush(mark, Ui.Blue, Ui.Cyan, 45)) using (var path = RoundedPanel.Shape(mark, 10)) g.FillPath(gb, path);
        using (var f = Ui.Icons(17)) TextRenderer.DrawText(g, Glyph.Home, f, mark, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        using var name = new Font("Segoe UI Semibold", 15);
        TextRenderer.DrawText(g, "ZaltaVex", name, new Point(74, 22), Color.White);
        TextRenderer.DrawText(g, "by Harbourline Software", Ui.Small, new Point(76, 50), Color.FromArgb(125, 211, 252));
        using var line = new Pen(Color.FromArgb(28, 45, 90));
        g.DrawLine(line, 20, Height - 1, Width - 20, Height - 1);
    }
}

/// <summary>Small dim sidebar group label.</summary>
public sealed class SidebarCaption : Label
{
    public SidebarCaption(string text)
    {
        // Uppercased once here, so the label shows the text uppercase whatever case is passed in.
        Text = text.ToUpperInvariant(); Dock = DockStyle.Top; Height = 34;
        Padding = new Padding(26, 12, 0, 0);
        Font = new Font("Segoe UI Semibold", 8);
        ForeColor = Ui.NavyMuted; BackColor = Ui.Navy;
        // UseMnemonic is off so an ampersand in the text is shown as typed instead of becoming an
        // access-key underline; the other labels in this code do the same.
        UseMnemonic = false;
    }
}

/// <summary>Clickable profile strip at the bottom of the sidebar.</summary>
public sealed class SidebarProfile : Control
{
    /// <summary>
    /// These fields are set only by Update; before its first call the name is empty and the state
    /// holds the enum default.
    /// </summary>
    private string name = "";
    private Services.LicenceState state;
    private string status = "";
    private bool hover;

    public SidebarProfile(Action click)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Bottom; Height = 84;
        Cursor = Cursors.Hand;
        Click += (_, _) => click();
        MouseEnter += (_, _) => { hover = true; Invalidate(); };
        MouseLeave += (_, _) => { hover = false; Invalidate(); };
    }

    /// <summary>
    /// Blank names fall back to a placeholder; statusText feeds only the accessible name and is
    /// never painted.
    /// </summary>
    public void Update(string profileName, Services.LicenceState licence, string statusText)
    {
        name = string.IsNullOrWhiteSpace(profileName) ? "Your workspace" : profileName;
        state = licence;
        // Any state other than Activated and TrialExpired, including TrialEndingSoon, shows the
        // days left, for example "Trial · 5d left" when five days remain.
        status = licence switch
        {
            Services.LicenceState.Activated => "Professional",
            Services.LicenceState.TrialExpired => "Trial ended",
            _ => $"Trial · {Services.LicenseService.TrialDaysRemaining}d left"
        };
        AccessibleName = name + ". " + statusText;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Ui.Navy);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The card is inset 12 pixels each side and 10 top and bottom, so with height 84 it is 64
        // pixels tall.
        var card = new Rectangle(12, 10, Width - 24, Height - 20);
        using (var fill = new SolidBrush(hover ? Ui.NavyHover : Color.FromArgb(17, 35, 77)))
        using (var path = RoundedPanel.Shape(card, 10)) g.FillPath(fill, path);

        // Vertically centred in the card: (64 - 38) / 2 = 13, so the avatar sits at y 23.
        var avatar = new Rectangle(card.X + 12, card.Y + (card.Height - 38) / 2, 38, 38);
        using (var gb = new System.Drawing.Drawing2D.LinearGradientBrush(avatar, Ui.Blue, Ui.Violet, 45)) g.FillEllipse(gb, avatar);
        using (var f = new Font("Segoe UI Semibold", 10.5f)) TextRenderer.DrawText(g, Ui.Initials(name), f, avatar, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        using (var f = new Font("Segoe UI Semibold", 10)) TextRenderer.DrawText(g, name, f, new Rectangle(avatar.Right + 10, card.Y + 12, card.Right - avatar.Right - 16, 20), Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // Unlike the status text, TrialEndingSoon gets its own pill colours, separating it from an
        // ordinary trial.
        var (pillFore, pillBack) = state switch
        {
            Services.LicenceState.Activated => (Color.FromArgb(110, 231, 183), Color.FromArgb(6, 78, 59)),
            Services.LicenceState.TrialExpired => (Color.FromArgb(252, 165, 165), Color.FromArgb(127, 29, 29)),
            Services.LicenceState.TrialEndingSoon => (Color.FromArgb(253, 224, 71), Color.FromArgb(113, 63, 18)),
            _ => (Color.FromArgb(147, 197, 253), Color.FromArgb(30, 58, 138))
        };
        using (var f = new Font("Segoe UI Semibold", 8)) Ui.DrawPill(g, status, f, new Rectangle(avatar.Right + 10, card.Y + 34, 160, 20), pillFore, pillBack, true);
    }
}

/// <summary>Form chrome for popups: title, description, body and a message strip with actions.</summary>
public class ModernDialog : Form
{
    /// <summary>
    /// Protected so derived dialogs can place content in Body and buttons in Actions.
    /// </summary>
    protected readonly Panel Body;
    protected readonly FlowLayoutPanel Actions;
    private readonly Label message;

    public ModernDialog(string title, string subtitle, string glyph, Size size)
    {
        // The minimum size is capped at 560 by 420 but never exceeds the requested size; a 480 by
        // 600 request gives a 480 by 420 minimum.
        Ui.Theme(this); Text = title; ClientSize = size; MinimumSize = new Size(Math.Min(size.Width, 560), Math.Min(size.Height, 420));
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; BackColor = Color.White;

        var header = new DialogHeader(title, subtitle, glyph) { Dock = DockStyle.Top };
        Body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, Padding = new Padding(28, 18, 28, 12) };
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 68, BackColor = Ui.Pale };
        // Draws a one-pixel top border separating the footer from the body.
        footer.Paint += (_, e) => { using var p = new Pen(Ui.Line); e.Graphics.DrawLine(p, 0, 0, footer.Width, 0); };
        // Right-to-left flow puts the first added action at the far right.
        Actions = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 14, 20, 0), BackColor = Ui.Pale };
        message = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(24, 0, 8, 0), Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = Ui.Red, UseMnemonic = false, BackColor = Ui.Pale };
        // Fill controls are added before their docked siblings because WinForms docks later-added
        // controls first, leaving the fill control the remaining space; the same order applies to
        // body, footer and header below.
        footer.Controls.Add(message); footer.Controls.Add(Actions);
        Controls.Add(Body); Controls.Add(footer); Controls.Add(header);
    }

    /// <summary>
    /// Each button is at least 120 pixels wide, or wider if its text needs it.
    /// </summary>
    protected ModernButton AddAction(string text, ButtonVariant variant, string? glyph = null, DialogResult result = DialogResult.None)
    {
        var b = Ui.Button(text, variant, glyph);
        b.Width = Math.Max(120, b.PreferredWidth); b.Height = 40; b.Margin = new Padding(10, 0, 0, 0);
        // DialogResult is set only when given, so clicking such a button in a modal dialog closes
        // it with that result.
        if (result != DialogResult.None) b.DialogResult = result;
        Actions.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// An empty string clears the strip; other text is shown in red after a warning sign.
    /// </summary>
    protected void ShowError(string text) { message.ForeColor = Ui.Red; message.Text = text.Length == 0 ? "" : "⚠  " + text; }
    /// <summary>
    /// Info and errors share one label, so whichever is called last replaces the other.
    /// </summary>
    protected void ShowInfo(string text) { message.ForeColor = Ui.Muted; message.Text = text; }
}

public sealed class DialogHeader : Panel
{
    public DialogHeader(string title, string subtitle, string glyph)
    {
        Height = 84; BackColor = Color.White; DoubleBuffered = true;
        Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var icon = new Rectangle(26, 20, 44, 44);
            using (var b = new SolidBrush(Ui.BlueSoft)) using (var p = RoundedPanel.Shape(icon, 10)) g.FillPath(b, p);
            using (var f = Ui.Icons(16)) TextRenderer.DrawText(g, glyph, f, icon, Ui.Blue, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            using var t = new Font("Segoe UI Semibold", 15);
            // Without a subtitle the title drops to y 27 to sit centred; with one it rises to 17,
            // leaving room for the subtitle at y 47.
            TextRenderer.DrawText(g, title, t, new Point(84, subtitle.Length > 0 ? 17 : 27), Ui.Text, TextFormatFlags.NoPrefix);
            if (subtitle.Length > 0) TextRenderer.DrawText(g, subtitle, Ui.Small, new Point(86, 47), Ui.Muted, TextFormatFlags.NoPrefix);
            using var line = new Pen(Ui.Line); g.DrawLine(line, 0, Height - 1, Width, Height - 1);
        };
    }
}

/// <summary>Responsive label/input grid; columns wrap themselves, so the UI adapts to window size.</summary>
public sealed class FieldGrid : TableLayoutPanel
{
    private readonly int columns;
    /// <summary>
    /// Starting at row -1 with column equal to columns makes the first Section or Add call NewRow,
    /// producing row 0.
    /// </summary>
    private int row = -1;
    private int column;

    public FieldGrid(int columns)
    {
        this.columns = columns;
        ColumnCount = columns; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Dock = DockStyle.Top; BackColor = Color.White;
        // Columns share the width equally; with 3 columns each gets about 33.3 percent.
        for (int i = 0; i < columns; i++) ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
        column = columns;
    }

    /// <summary>
    /// Every new row is AutoSize, so it grows to its tallest holder.
    /// </summary>
    private void NewRow() { row++; RowCount = row + 1; RowStyles.Add(new RowStyle(SizeType.AutoSize)); column = 0; }

    public void Section(string title, string? description = null)
    {
        NewRow();
        // Sections after the first get 18 pixels of space above them.
        var box = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0, row == 0 ? 0 : 18, 0, 6), BackColor = Color.White };
        box.Controls.Add(new Label { Text = title, Font = Ui.H3, ForeColor = Ui.Text, AutoSize = true, Margin = new Padding(0, 0, 0, 2), UseMnemonic = false });
        if (description != null) box.Controls.Add(new Label { Text = description, Font = Ui.Small, ForeColor = Ui.Muted, AutoSize = true, Margin = new Padding(0, 0, 0, 2), UseMnemonic = false });
        // The section spans all columns, and setting column to columns forces the next item onto a
        // new row.
        Controls.Add(box, 0, row); SetColumnSpan(box, columns); column = columns;
    }

    /// <summary>Adds a label over a rounded-input control; returns the frame.</summary>
    public InputFrame Add(string label, Control input, int span = 1, bool required = false, string? hint = null, int height = 38)
    {
        // An item wraps when it does not fit: with 2 columns, column 1 and span 2, 1 + 2 > 2
        // starts a new row.
        if (column + span > columns) NewRow();
        var frame = new InputFrame(input, height) { Dock = DockStyle.Top, Margin = new Padding(0) };
        input.AccessibleName = label;
        // The 16-pixel right margin is a gutter added only when the item does not end at the last
        // column.
        var holder = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Margin = new Padding(0, 6, column + span < columns ? 16 : 0, 6), BackColor = Color.White };
        holder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var lbl = new Label { Text = label + (required ? "  *" : ""), Font = Ui.Label, ForeColor = Color.FromArgb(51, 65, 85), AutoSize = true, Margin = new Padding(1, 0, 0, 6), UseMnemonic = false };
        holder.Controls.Add(lbl, 0, 0);
        // The frame is switched to Fill after insertion so it takes the whole fixed-height input
        // row.
        holder.Controls.Add(frame, 0, 1); frame.Dock = DockStyle.Fill;
        // The label row sizes to its text while the input row is fixed at the requested height.
        holder.RowStyles.Add(new RowStyle(SizeType.AutoSize)); holder.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        // A hint adds an optional third, auto-sized row under the input.
        if (hint != null) { holder.RowStyles.Add(new RowStyle(SizeType.AutoSize)); holder.Controls.Add(new Label { Text = hint, Font = Ui.Small, ForeColor = Ui.Subtle, AutoSize = true, Margin = new Padding(1, 5, 0, 0), UseMnemonic = false }, 0, 2); }
        Controls.Add(holder, column, row); if (span > 1) SetColumnSpan(holder, span);
        column += span;
        return frame;
    }

    /// <summary>
    /// Unlike Add, the control is placed as is, with no frame, no accessible name and no column
    /// gutter.
    /// </summary>
    public void AddCustom(string label, Control control, int span = 1)
    {
        if (column + span > columns) NewRow();
        var holder = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 6, 0, 6), BackColor = Color.White };
        holder.Controls.Add(new Label { Text = label, Font = Ui.Label, ForeColor = Color.FromArgb(51, 65, 85), AutoSize = true, Margin = new Padding(1, 0, 0, 6), UseMnemonic = false });
        holder.Controls.Add(control);
        Controls.Add(holder, column, row); if (span > 1) SetColumnSpan(holder, span);
        column += span;
    }

    /// <summary>
    /// Forces the next Add or AddCustom to begin a new row even when columns remain.
    /// </summary>
    public void EndRow() { column = columns; }
}
