/*
 * Shows a month of inspections as a seven-column grid that starts on Monday, with header buttons
 * to move between months. Every change of month goes through Render, which throws away the old
 * grid and rebuilds it from a fresh list of inspection rows. The `month` field is the state the
 * header buttons and Render share. Each day cell holds a DayNumber and one EventChip per
 * inspection on that date. Clicking a chip passes that row's property and inspection to the
 * callback given to the constructor.
 */
using ZaltaVex.Models;
using ZaltaVex.Services;
using System.Drawing.Drawing2D;

namespace ZaltaVex.Forms;

/// <summary>
/// A simple month-grid calendar of the agent's inspections. Seven columns
/// (Mon–Sun), one row per week of the displayed month, each day's inspections shown as
/// small chips; clicking a chip opens that inspection. Done with plain WinForms
/// labels/flow panels rather than a charting control.
/// </summary>
public sealed class CalendarPage : UserControl
{
    /// <summary>
    /// Always the 1st of the shown month: it is set with day 1, and AddMonths on the 1st stays on
    /// the 1st.
    /// </summary>
    private DateTime month;
    private readonly Panel calendar;
    private readonly Label title;
    private readonly Label subtitle;
    /// <summary>
    /// Supplied by the host and called when a chip is clicked, so this page never opens an
    /// inspection itself.
    /// </summary>
    private readonly Action<Property, Inspection> open;

    public CalendarPage(Action<Property, Inspection> open)
    {
        this.open = open;
        BackColor = Ui.Pale;
        Padding = new Padding(32, 26, 32, 24);

        month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        calendar = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        title = new Label { AutoSize = true, Font = Ui.H1, ForeColor = Ui.Text, Location = new Point(0, 0) };
        subtitle = new Label { AutoSize = true, Font = Ui.Body, ForeColor = Ui.Muted, Location = new Point(2, 42) };

        var header = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Ui.Pale };
        header.Controls.Add(title);
        header.Controls.Add(subtitle);

        var nav = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = Ui.Pale, Padding = new Padding(0, 6, 0, 0) };
        var prev = Ui.Button("", ButtonVariant.Secondary, Glyph.Back); prev.Width = 44;
        var today = Ui.Button("Today", ButtonVariant.Secondary, Glyph.Calendar);
        var next = Ui.Button("", ButtonVariant.Secondary, Glyph.Forward); next.Width = 44;
        prev.AccessibleName = "Previous month";
        next.AccessibleName = "Next month";
        foreach (var b in new[] { prev, today, next })
        {
            b.Height = 40;
            b.Margin = new Padding(8, 0, 0, 0);
            nav.Controls.Add(b);
        }
        // Each button changes `month` first and then calls Render, so the title, subtitle and grid
        // all follow the new value.
        prev.Click += (_, _) => { month = month.AddMonths(-1); Render(); };
        next.Click += (_, _) => { month = month.AddMonths(1); Render(); };
        today.Click += (_, _) => { month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); Render(); };
        header.Controls.Add(nav);

        // A small legend along the bottom.
        var legend = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, BackColor = Ui.Pale, Padding = new Padding(0, 10, 0, 0) };
        foreach (string type in new[] { "Entry", "Routine", "Exit", "Custom" })
            legend.Controls.Add(new PillLabel(type, Ui.TypeColours(type).Fore, Ui.TypeColours(type).Back) { Margin = new Padding(0, 0, 8, 0) });

        var holder = new RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(14) };
        holder.Controls.Add(calendar);

        // The Fill holder is added first so that, in WinForms docking, the header and legend take
        // the top and bottom edges before the holder fills what is left.
        Controls.Add(holder);
        Controls.Add(legend);
        Controls.Add(header);

        Render();
    }

    private void Render()
    {
        calendar.SuspendLayout();
        // The children are copied to an array because disposing a control takes it out of
        // `calendar.Controls`, which would otherwise change while the loop runs over it.
        foreach (Control c in calendar.Controls.Cast<Control>().ToArray())
            c.Dispose();

        title.Text = month.ToString("MMMM yyyy");
        // The whole list is loaded on each render, and both the month count and every day cell use
        // it.
        var rows = new WorkspaceService().Inspections("");
        var inMonth = rows.Count(r => r.Date.Year == month.Year && r.Date.Month == month.Month);
        // The count covers the whole month, not the visible leading or trailing days; 1 gives "1
        // inspection", and 3 gives "3 inspections".
        subtitle.Text = inMonth == 0
            ? "No inspections this month."
            : $"{inMonth} inspection{(inMonth == 1 ? "" : "s")} this month. Click an inspection to open it.";

        // The grid: 7 equal columns; a header row plus one row per displayed week.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 7,
            RowCount = 7,
            BackColor = Ui.Line,
            CellBorderStyle = TableLayoutPanelCellBorderStyle.None,
            Padding = new Padding(1, 1, 0, 0)
        };
        for (int c = 0; c < 7; c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 7));
        // Row 0 is a fixed 36-pixel weekday header, and six equal rows follow, which is enough for
        // any month to fit in 42 cells.
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        for (int r = 0; r < 6; r++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 6));

        string[] days = { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" };
        for (int c = 0; c < 7; c++)
        {
            grid.Controls.Add(new Label
            {
                Text = days[c],
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Ui.Muted,
                Font = new Font("Segoe UI Semibold", 8.5f),
                Margin = new Padding(0, 0, 1, 1)
            }, c, 0);
        }

        // The Monday on or before the 1st of the displayed month → the first grid cell.
        var first = month.AddDays(-(((int)month.DayOfWeek + 6) % 7));
        // i maps to column i % 7 and row i / 7 + 1 (below the header); for example, i = 9 lands in
        // column 2 of week row 2.
        for (int i = 0; i < 42; i++)
        {
            var day = first.AddDays(i);
            var cell = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = day.Month == month.Month ? Color.White : Color.FromArgb(250, 251, 253),
                Margin = new Padding(0, 0, 1, 1),
                Padding = new Padding(6, 4, 4, 2)
            };
            // Today gets the blue disc, and days from the next or previous month are drawn in the
            // subtle colour.
            cell.Controls.Add(new DayNumber(day.Day, day.Date == DateTime.Today, day.Month == month.Month));

            // Every cell scans all rows for its own date and sorts them by time, so a day's chips
            // stack top to bottom from earliest to latest.
            foreach (var row in rows.Where(r => r.Date.Date == day.Date).OrderBy(r => r.Date))
            {
                var chip = new EventChip(row) { Width = 150 };
                // Each iteration has its own `row`, so each chip opens the inspection it shows.
                chip.Click += (_, _) => open(row.Property, row.Inspection);
                cell.Controls.Add(chip);
            }
            // Chips start at a fixed width of 150 and are resized when the cell resizes, keeping
            // 14 pixels clear but never going below 60; a cell width of 120 gives 106.
            cell.Resize += (_, _) =>
            {
                foreach (var chip in cell.Controls.OfType<EventChip>())
                    chip.Width = Math.Max(60, cell.ClientSize.Width - 14); // responsive chips
            };
            grid.Controls.Add(cell, i % 7, i / 7 + 1);
        }

        calendar.Controls.Add(grid);
        // Layout was suspended while the grid was built, so it runs once here instead of once for
        // every control added.
        calendar.ResumeLayout();
    }

    /// <summary>The day number for a cell; highlights today with a blue disc.</summary>
    private sealed class DayNumber : Control
    {
        private readonly int day;
        private readonly bool today;
        private readonly bool current;

        public DayNumber(int day, bool today, bool current)
        {
            this.day = day;
            this.today = today;
            this.current = current;
            // The control paints itself fully, with double buffering, which avoids flicker when
            // the grid is rebuilt.
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            Size = new Size(28, 28);
            Margin = new Padding(0, 0, 0, 2);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing to the parent's colour makes the square blend in with white in-month cells
            // and the grey cells of nearby months.
            e.Graphics.Clear(Parent?.BackColor ?? Color.White);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (today)
            {
                using var b = new SolidBrush(Ui.Blue);
                // The 27-pixel disc fits inside the 28-pixel control, leaving one pixel for the
                // anti-aliased edge.
                e.Graphics.FillEllipse(b, 0, 0, 27, 27);
            }
            using var font = new Font(today ? "Segoe UI Semibold" : "Segoe UI", 9.5f);
            TextRenderer.DrawText(e.Graphics, day.ToString(), font,
                ClientRectangle, today ? Color.White : (current ? Ui.Text : Ui.Subtle), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>A small type-coloured chip for one inspection on a day.</summary>
    private sealed class EventChip : Control
    {
        private readonly InspectionRow row;
        private bool hover;

        public EventChip(InspectionRow row)
        {
            this.row = row;
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            Height = 26;
            Margin = new Padding(0, 0, 0, 3);
            Cursor = Cursors.Hand;
            AccessibleName = $"{row.Type} inspection at {row.Address}";
            // Each chip has its own tooltip, which is disposed together with the chip when Render
            // clears the grid.
            var tip = new ToolTip();
            tip.SetToolTip(this, $"{row.Type} inspection · {row.Address}, {row.Suburb} · {row.Date:h:mm tt} · {row.Status}");
            Disposed += (_, _) => tip.Dispose();
            MouseEnter += (_, _) => { hover = true; Invalidate(); };
            MouseLeave += (_, _) => { hover = false; Invalidate(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Parent?.BackColor ?? Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var (fg, tint) = Ui.TypeColours(row.Type);
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            // Hover lightens the type's foreground colour; otherwise the chip uses the type's pale
            // tint.
            using (var b = new SolidBrush(hover ? ControlPaint.Light(fg, 1.6f) : tint))
            using (var path = RoundedPanel.Shape(rect, 6))
                g.FillPath(b, path);
            using (var bar = new SolidBrush(fg))
                g.FillRectangle(bar, 0, 4, 3, Height - 8);
            using var font = new Font("Segoe UI Semibold", 8.5f);
            // The text starts at x = 8, clear of the bar. "h:mmt" uses the one-letter AM/PM
            // designator, such as "9:30A", to save space. EndEllipsis trims long addresses, and
            // NoPrefix keeps an "&" from being read as a mnemonic.
            TextRenderer.DrawText(g, $"{row.Date:h:mmt}  {row.Address}", font,
                new Rectangle(8, 0, Width - 10, Height), fg, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
