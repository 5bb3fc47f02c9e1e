/*
 * Paints five fixed flow steps as badges with labels and connecting lines, and turns clicks into
 * step names. Steps before the selected one show a green check, the selected one is blue, and
 * later ones are outlined. StepWidth is used by both painting and hit-testing, so both split the
 * strip into the same columns. SelectStep changes the highlight and repaints. A click raises
 * Selected but leaves the highlight unchanged.
 */
using System.Drawing.Drawing2D;

namespace ZaltaVex.Forms;

/// <summary>A progress strip showing where the inspector is in the flow.</summary>
public sealed class StepIndicator : Panel
{
    private static readonly string[] Names = ["Details", "Rooms", "Photos", "Review", "Complete"];
    private string selected;
    public event Action<string>? Selected;

    public StepIndicator(string selected)
    {
        this.selected = selected;
        Dock = DockStyle.Top;
        Height = 58;
        BackColor = Ui.Pale;
        DoubleBuffered = true;
        Cursor = Cursors.Hand;
        MouseClick += (_, e) =>
        {
            // The clamp maps clicks beyond the last column to the last step. For example, with
            // 150px steps a click at x=900 gives 6, which is clamped to 4 (Complete).
            int index = Math.Clamp(e.X / StepWidth, 0, Names.Length - 1);
            Selected?.Invoke(Names[index]);
        };
        AccessibleName = "Inspection steps";
    }

    /// <summary>
    /// Each step gets an even share of the width less 8px, held between 120 and 190. For example,
    /// at 808px wide each step is (808-8)/5 = 160.
    /// </summary>
    private int StepWidth => Math.Max(120, Math.Min(190, (Width - 8) / Names.Length));

    public void SelectStep(string step)
    {
        selected = step;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A step name that isn't in the list gives -1, so every badge then draws as upcoming.
        int current = Array.IndexOf(Names, selected);
        int width = StepWidth;
        for (int index = 0; index < Names.Length; index++)
        {
            var badge = new Rectangle(index * width + 6, 8, 28, 28);
            bool isCurrent = index == current, done = index < current;
            using (var brush = new SolidBrush(isCurrent ? Ui.Blue : done ? Ui.Green : Color.White))
                g.FillEllipse(brush, badge);
            using (var ring = new Pen(isCurrent ? Ui.Blue : done ? Ui.Green : Ui.LineStrong, 1.5f))
                g.DrawEllipse(ring, badge);
            if (done)
                using (var symbol = Ui.Icons(9))
                    TextRenderer.DrawText(g, Glyph.Check, symbol, badge, Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            else
                using (var number = new Font("Segoe UI Semibold", 9))
                    TextRenderer.DrawText(g, (index + 1).ToString(), number, badge,
                    isCurrent ? Color.White : Ui.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            var font = isCurrent ? new Font("Segoe UI Semibold", 9.5f) : new Font("Segoe UI", 9.5f);
            try
            {
                TextRenderer.DrawText(g, Names[index], font, new Point(badge.Right + 8, 13),
                    isCurrent ? Ui.Text : Ui.Muted);
                if (index < Names.Length - 1)
                {
                    // The connector runs from 8px past the label to 8px before the next badge. It
                    // is skipped when the label leaves no room.
                    int labelEnd = badge.Right + 8 + TextRenderer.MeasureText(g, Names[index], font).Width + 8;
                    int lineEnd = (index + 1) * width + 6 - 8;
                    if (lineEnd > labelEnd)
                        using (var line = new Pen(done ? Ui.Green : Ui.LineStrong, 2))
                            g.DrawLine(line, labelEnd, 22, lineEnd, 22);
                }
            }
            finally { font.Dispose(); }
        }
    }
}
