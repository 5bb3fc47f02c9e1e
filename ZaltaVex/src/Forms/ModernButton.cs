using System.Drawing.Drawing2D;

namespace ZaltaVex.Forms;

/// <summary>A flat, rounded button in one of the <see cref="ButtonVariant"/> styles, with an optional icon glyph.</summary>
public sealed class ModernButton : Button
{
    private ButtonVariant variant = ButtonVariant.Secondary;
    private string? glyph;
    private bool hover, pressed;

    public ModernButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
        Font = Ui.ButtonFont; Height = 38; Cursor = Cursors.Hand; ForeColor = Ui.Text;
    }

    /// <summary>Ghost buttons take the link colour unless the caller sets ForeColor afterwards.</summary>
    public ButtonVariant Variant { get => variant; set { variant = value; if (value == ButtonVariant.Ghost) ForeColor = Ui.Blue; Invalidate(); } }
    public string? Glyph { get => glyph; set { glyph = value; Invalidate(); } }
    /// <summary>Text starts at the left edge instead of the centre, as in a list.</summary>
    public bool AlignLeft { get; set; }

    /// <summary>Text plus icon plus 18 px padding on each side.</summary>
    public int PreferredWidth => TextRenderer.MeasureText(Text, Font).Width + (string.IsNullOrEmpty(glyph) ? 0 : 24) + 36;

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Color.White);
        bool active = Enabled && (hover || pressed || Focused);
        (Color back, Color fore, Color border) = variant switch
        {
            ButtonVariant.Primary => (active ? Ui.BlueHover : Ui.Blue, Color.White, Color.Empty),
            ButtonVariant.Danger => (active ? Color.FromArgb(185, 28, 28) : Ui.Red, Color.White, Color.Empty),
            ButtonVariant.Success => (active ? Color.FromArgb(4, 120, 87) : Ui.Green, Color.White, Color.Empty),
            ButtonVariant.Ghost => (active ? Ui.BlueSoft : Parent?.BackColor ?? Color.White, ForeColor, Color.Empty),
            _ => (active ? Ui.Pale : Color.White, Ui.Text, active ? Ui.Subtle : Ui.LineStrong),
        };
        if (!Enabled) { fore = Ui.Subtle; if (variant is not (ButtonVariant.Ghost or ButtonVariant.Secondary)) back = Ui.LineStrong; }
        using (var path = RoundedPanel.Shape(new Rectangle(0, 0, Width - 1, Height - 1), 8))
        {
            using (var fill = new SolidBrush(back)) g.FillPath(fill, path);
            if (border != Color.Empty) using (var pen = new Pen(border)) g.DrawPath(pen, path);
        }
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        int iconWidth = string.IsNullOrEmpty(glyph) ? 0 : 24;
        int textWidth = Math.Min(TextRenderer.MeasureText(Text, Font).Width, Width - iconWidth - 16);
        int x = AlignLeft ? 12 : Math.Max(8, (Width - textWidth - iconWidth) / 2);
        if (iconWidth > 0) using (var icon = Ui.Icons(10.5f)) TextRenderer.DrawText(g, glyph, icon, new Rectangle(x, 0, 20, Height), fore, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x + iconWidth, 0, Width - x - iconWidth - 6, Height), fore, flags);
    }
}

/// <summary>One entry in the navy sidebar: an icon and a label, highlighted while its page is open.</summary>
public sealed class NavigationButton : Control
{
    private bool hover;

    public NavigationButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Dock = DockStyle.Top; Height = 44; Cursor = Cursors.Hand; TabStop = true;
        AccessibleRole = AccessibleRole.PushButton;
        MouseEnter += (_, _) => { hover = true; Invalidate(); };
        MouseLeave += (_, _) => { hover = false; Invalidate(); };
        KeyDown += (_, e) => { if (e.KeyCode is Keys.Enter or Keys.Space) OnClick(EventArgs.Empty); };
    }

    public string Label { get; set; } = "";
    public string Glyph { get; set; } = "";
    public bool Selected { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Ui.Navy);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var box = new Rectangle(12, 3, Width - 24, Height - 6);
        if (Selected || hover)
        {
            using var fill = new SolidBrush(Selected ? Ui.Blue : Ui.NavyHover);
            using var path = RoundedPanel.Shape(box, 8);
            g.FillPath(fill, path);
        }
        var colour = Selected ? Color.White : Color.FromArgb(203, 213, 235);
        using (var icon = Ui.Icons(11f)) TextRenderer.DrawText(g, Glyph, icon, new Rectangle(box.X + 10, box.Y, 24, box.Height), colour, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, Label, Selected ? Ui.Label : Ui.Body, new Rectangle(box.X + 44, box.Y, box.Width - 48, box.Height), colour, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
