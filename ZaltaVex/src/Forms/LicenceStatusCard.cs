/*
 * Draws a licence status card with a tinted circle and glyph, a heading and a detail line, all
 * chosen from the LicenceState given to the constructor, plus a trial progress bar for every state
 * except Activated. The state is fixed for the card's life, but trial days and the licensed email
 * are read from LicenseService on each paint, so a repaint picks up new values.
 */
using ZaltaVex.Services;
namespace ZaltaVex.Forms;
public sealed class LicenceStatusCard : RoundedPanel
{
    private const int TrialDays = 14;
    private readonly LicenceState state;
    public LicenceStatusCard(LicenceState state)
    {
        this.state = state; Height = 150; Margin = new Padding(0, 0, 0, 16);
        // The accessible name is built once here, so it does not follow later status changes
        // unless a new card is created.
        AccessibleName = "Licence status: " + LicenseService.StatusText;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int days = LicenseService.TrialDaysRemaining;
        (Color color, string glyph, string title, string line2) = state switch
        {
            LicenceState.Activated => (Ui.Green, "✓", "ZaltaVex Professional is activated", "Licensed to " + LicenseService.LicensedEmail + ". Thank you for your purchase."),
            LicenceState.TrialExpired => (Color.Firebrick, "!", "Your free trial has ended", "Please register your software to continue adding and editing records. Nothing has been deleted."),
            LicenceState.TrialEndingSoon => (Color.FromArgb(214, 124, 0), "⏳", $"Free trial — {days} day{(days == 1 ? "" : "s")} left", "Buy a licence key now to keep working without interruption."),
            _ => (Ui.Blue, "◇", $"Free trial — {days} days left", $"Every feature is unlocked during your {TrialDays}-day trial.")
        };
        // Alpha 28 gives a faint disc of the state colour behind the glyph, which is drawn centred
        // in the same 72-pixel square.
        using (var soft = new SolidBrush(Color.FromArgb(28, color))) g.FillEllipse(soft, 28, 32, 72, 72);
        using (Font f = new("Segoe UI Symbol", 26, FontStyle.Bold)) TextRenderer.DrawText(g, glyph, f, new Rectangle(28, 32, 72, 72), color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, title, Ui.H2, new Point(122, 30), Ui.Text, TextFormatFlags.Left | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, line2, Ui.Body, new Rectangle(123, 64, Width - 150, 44), Color.SlateGray, TextFormatFlags.Top | TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
        if (state != LicenceState.Activated)
        {
            // The track is capped at 460 pixels and leaves 160 pixels on narrow cards for the left
            // margin and the day label.
            Rectangle track = new(123, 112, Math.Min(460, Width - 160), 10);
            using (var t = new SolidBrush(Ui.Line)) using (var path = RoundedPanel.Shape(track, 5)) g.FillPath(t, path);
            int used = TrialDays - days;
            // Multiplying before dividing keeps integer precision: a 460-pixel track with 4 days
            // left gives used 10 and a width of 460*10/14 = 328. The clamp fills the bar once days
            // go negative, and the 10-pixel minimum keeps a stub visible at day 0.
            Rectangle bar = track; bar.Width = Math.Max(10, track.Width * Math.Clamp(used, 0, TrialDays) / TrialDays);
            using (var b = new SolidBrush(color)) using (var path = RoundedPanel.Shape(bar, 5)) g.FillPath(b, path);
            TextRenderer.DrawText(g, $"Day {Math.Min(used, TrialDays)} of {TrialDays}", Ui.Small, new Point(track.Right + 14, 107), Color.SlateGray);
        }
    }
}
