using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace ZaltaVex.Forms;

/// <summary>A single-line field without the dated sunken WinForms border — a hairline frame
/// drawn over the client edge instead.</summary>
public sealed class ModernTextBox : TextBox
{
    // Window messages and edit-control metrics, as raw values to avoid a Win32 dependency.
    private const int WM_NCPAINT = 0x85, EM_SETMARGINS = 0xD3, EC_LEFTMARGIN = 0x1, EC_RIGHTMARGIN = 0x2;

    [DllImport("user32.dll")] private static extern nint GetWindowDC(nint hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hWnd, nint hDC);
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, nint wp, nint lp);

    private const int EM_SETCUEBANNER = 0x1501;
    private string placeholderText = "";

    /// <summary>Grey hint shown while the field is empty (the edit control's cue banner).</summary>
    public string PlaceholderText
    {
        get => placeholderText;
        set { placeholderText = value; if (IsHandleCreated) SetCueBanner(); }
    }

    private void SetCueBanner()
    {
        var text = Marshal.StringToHGlobalUni(placeholderText);
        try { SendMessage(Handle, EM_SETCUEBANNER, 1, text); } finally { Marshal.FreeHGlobal(text); }
    }

    // When true the field paints no border of its own — it sits inside an InputFrame, whose
    // colour the hosting frame owns.
    public bool Framed { get; set; }

    public ModernTextBox()
    {
        BorderStyle = BorderStyle.FixedSingle;
        BackColor = Color.White;
        ForeColor = Ui.Text;
        Font = Ui.Body;
    }

    /// <summary>
    /// Multiline and Enter handling are kept in step, so a single-line box never takes Enter.
    /// </summary>
    protected override void OnMultilineChanged(EventArgs e)
    {
        base.OnMultilineChanged(e);
        // A multiline box takes Enter as a new line.
        AcceptsReturn = Multiline;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // 6px of horizontal inset on each side — TextBox has no Padding property.
        const int sixPixels = 6 * 65536 + 6;
        // This is sent again every time the handle is recreated, because a new native edit control
        // loses the margins.
        SendMessage(Handle, EM_SETMARGINS, EC_LEFTMARGIN | EC_RIGHTMARGIN, sixPixels);
        if (placeholderText.Length > 0) SetCueBanner();
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); RedrawBorder(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); RedrawBorder(); }

    /// <summary>The border lives in the non-client area, so a focus change must be asked for
    /// with WM_NCPAINT — waiting for resize or a scroll leaves it stuck on the old colour.</summary>
    private void RedrawBorder()
    {
        if (!Framed && IsHandleCreated)
        {
            Invalidate();
            SendMessage(Handle, WM_NCPAINT, 1, IntPtr.Zero);
        }
        // The hosting frame owns this colour — repaint it too.
        if (Parent is InputFrame frame) frame.Invalidate();
    }

    protected override void WndProc(ref Message m)
    {
        // The base class paints the standard frame first. This then draws over it, so the hairline
        // is what stays on screen.
        base.WndProc(ref m);
        if (m.Msg == WM_NCPAINT && BorderStyle == BorderStyle.FixedSingle && !Framed)
        {
            // The window DC covers the non-client area, where the border sits. It must be released
            // even if drawing throws.
            IntPtr hdc = GetWindowDC(Handle);
            try
            {
                using var g = Graphics.FromHdc(hdc);
                using var border = new Pen(Focused ? Ui.Blue : Ui.LineStrong);
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
            finally { ReleaseDC(Handle, hdc); }
        }
    }
}

/// <summary>A combobox drawn from scratch — the system dropdown is custom-painted so its
/// popup matches the rest of the form too.</summary>
public sealed class ModernComboBox : ComboBox
{
    private bool hover;

    public ModernComboBox()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat;
        BackColor = Color.White;
        ForeColor = Ui.Text;
        Font = Ui.Body;
        // Owner drawing is what makes the popup list use these colours.
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = 26;
    }

    private bool Framed => Parent is InputFrame;

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // An index of -1 comes when the list is empty or has no item, and nothing is drawn for it.
        if (e.Index < 0) return;
        // The edit portion of the box is never highlighted; only the hovered row in the popup is.
        bool highlighted = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
        using (var brush = new SolidBrush(highlighted ? Ui.BlueSoft : Color.White))
            e.Graphics.FillRectangle(brush, e.Bounds);
        TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font,
            new Rectangle(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 10, e.Bounds.Height),
            highlighted ? Ui.Blue : Ui.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Paint the field itself to the client edge, so no grey rim shows around it.
        g.Clear(Parent?.BackColor ?? Color.White);
        // Inside a frame the field is square, and the frame draws the rounded edge around it.
        using (var path = RoundedPanel.Shape(new Rectangle(0, 0, Width - 1, Height - 1), Framed ? 0 : 8))
        {
            using (var background = new SolidBrush(Enabled ? Color.White : Color.FromArgb(248, 250, 252)))
                g.FillPath(background, path);
            if (!Framed)
                using (var border = new Pen(Focused || DroppedDown ? Ui.Blue : hover ? Ui.Subtle : Ui.LineStrong,
                           Focused ? 1.6f : 1f))
                    g.DrawPath(border, path);
        }
        // With no selection, the typed text is shown instead.
        string text = SelectedIndex >= 0 ? GetItemText(SelectedItem) : Text;
        TextRenderer.DrawText(g, text, Font,
            new Rectangle(Framed ? 6 : 12, 0, Width - 44, Height),
            Enabled ? Ui.Text : Ui.Subtle,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        using (var chevron = Ui.Icons(8.5f))
            TextRenderer.DrawText(g, Glyph.ChevronDown, chevron, new Rectangle(Width - 30, 0, 22, Height),
                Ui.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void OnSelectedIndexChanged(EventArgs e) { base.OnSelectedIndexChanged(e); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnDropDownClosed(EventArgs e) { base.OnDropDownClosed(e); Invalidate(); }
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
        // Focus colour comes from the frame — repaint it too.
        Parent?.Invalidate();
    }
    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
        Parent?.Invalidate();
    }
}

/// <summary>A rounded frame drawn behind an input field.</summary>
public sealed class InputFrame : Panel
{
    private readonly Control input;
    private bool error;

    /// <summary>Error colouring for the frame's border.</summary>
    public bool Error { get => error; set { error = value; Invalidate(); } }

    /// <summary>The field this frame draws behind — e.g. to clear its error state.</summary>
    public Control Input => input;

    /// <param name="glyph">An optional leading icon glyph.</param>
    public InputFrame(Control input, int height = 38, string? glyph = null)
    {
        this.input = input;
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        Height = height;
        // Fields are laid out bottom-up against a control's bottom edge: a trailing gap becomes
        // a sliver of the parent's background showing under the last field.
        Margin = new Padding(0, 0, 0, 0);
        // A multiline text box fills the padded area. Single-line fields are instead centred by
        // PositionInput.
        bool multiline = input is TextBox tb && tb.Multiline;
        int leftInset = glyph is null ? 10 : 34;
        Padding = multiline ? new Padding(10, 8, 6, 6) : new Padding(leftInset, 0, 8, 0);

        // The frame draws the border, so the field's own is switched off.
        switch (input)
        {
            case ModernTextBox mt: mt.Framed = true; mt.BorderStyle = BorderStyle.None; break;
            case TextBox tb2: tb2.BorderStyle = BorderStyle.None; break;
            case NumericUpDown nud: nud.BorderStyle = BorderStyle.None; break;
        }
        input.BackColor = Color.White;
        // ComboBox padding is tighter because the combobox draws its own text inset.
        if (input is ComboBox) { Padding = new Padding(3, 0, 4, 0); input.Anchor = AnchorStyles.Left | AnchorStyles.Right; }
        else if (multiline) input.Dock = DockStyle.Fill;
        // A fill-anchored single-line control echoes the container's width back on every layout.
        else input.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(input);

        if (glyph is not null)
        {
            // The icon font is owned by this frame, since a label does not dispose its font.
            var icon = Ui.Icons(10.5f);
            Disposed += (_, _) => icon.Dispose();
            Controls.Add(new Label
            {
                Text = glyph, Font = icon, ForeColor = Ui.Subtle, BackColor = Color.White,
                Location = new Point(10, 3), Size = new Size(20, height - 6), TextAlign = ContentAlignment.MiddleCenter
            });
        }
        Layout += (_, _) => PositionInput();
        input.GotFocus += (_, _) => Invalidate();
        input.LostFocus += (_, _) => Invalidate();
        // Any edit clears the error colouring, so the red border goes away once the user starts
        // correcting the field.
        input.TextChanged += (_, _) => { if (error) Error = false; };
        // Clicking any part of the frame, not just the field, moves the caret there.
        MouseDown += (_, _) => input.Focus();
        Cursor = Cursors.IBeam;
    }

    /// <summary>Keeps a single-line field vertically centred inside the frame.</summary>
    private void PositionInput()
    {
        if (input.Dock == DockStyle.Fill) return; // multiline fields fill the padded interior
        // Height is never set here, only width and position. A field taller than the frame is
        // pinned to the top edge by the Math.Max.
        input.Width = Width - Padding.Left - Padding.Right;
        input.Location = new Point(Padding.Left, Math.Max(0, (Height - input.Height) / 2));
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Paint the parent's background in our own pass too — with mixed AllPaintingInWmPaint /
        // OptimizedDoubleBuffer styles the container may not erase a newly exposed scrolled
        // strip at all, leaving black flashes that only clear on a later repaint.
        e.Graphics.Clear(Parent?.BackColor ?? Color.White);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = RoundedPanel.Shape(new Rectangle(0, 0, Width - 1, Height - 1), 8);
        using (var background = new SolidBrush(Enabled ? Color.White : Color.FromArgb(248, 250, 252)))
            g.FillPath(background, path);
        // ContainsFocus also counts focus held by a child window, such as a NumericUpDown's inner
        // edit box.
        bool focused = input.ContainsFocus;
        // An error outranks focus, so a focused field with an error still shows red.
        using var border = new Pen(error ? Ui.Red : focused ? Ui.Blue : Ui.LineStrong, focused || error ? 1.6f : 1f);
        g.DrawPath(border, path);
    }
}
