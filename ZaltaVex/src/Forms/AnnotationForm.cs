/*
 * Shows an evidence photograph and lets the user drag boxes over it, which are drawn as red
 * ellipses. Each ellipse is kept as a rectangle in fractions of the displayed image, so it keeps
 * its place when the window is resized. Saving inserts a new JSON row holding the whole list, and
 * opening the form loads the newest row for the item; the photo file is not written here.
 */
using ZaltaVex.Data;
using ZaltaVex.Models;
using ZaltaVex.Services;
using System.Text.Json;


namespace ZaltaVex.Forms;
public sealed class AnnotationForm : Form
{
    private readonly PictureBox canvas = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
    private readonly List<RectangleF> circles = [];
    private readonly EvidenceItem evidence;
    private Point start;
    public AnnotationForm(EvidenceItem e)
    {
        evidence = e;
        Ui.Theme(this);
        Text = "Annotate — original stays unchanged";
        ClientSize = new Size(1000, 760);
        canvas.Image = Ui.LoadPhoto(e.FilePath);
        var save = Ui.Button("Save circle overlays", ButtonVariant.Primary, Glyph.Save);
        save.Dock = DockStyle.Bottom;
        save.Height = 44;
        save.Click += (_, _) =>
        {
            // Without a Pro licence and with no trial days left, the click returns before saving
            // and the dialog stays open.
            if (!LicenseService.IsPro && LicenseService.TrialDaysRemaining == 0) return;
            using var c = Database.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "INSERT INTO EvidenceAnnotations(EvidenceId,AnnotationData,CreatedUtc) VALUES($i,$d,$t)";
            cmd.Parameters.AddWithValue("$i", e.Id);
            cmd.Parameters.AddWithValue("$d", JsonSerializer.Serialize(circles.Select(r => new { r.X, r.Y, r.Width, r.Height, Type = "Circle" })));
            cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("O"));
            cmd.ExecuteNonQuery();
            DialogResult = DialogResult.OK;
        };
        canvas.MouseDown += (_, ev) => start = ev.Location;
        canvas.MouseUp += (_, ev) =>
        {
            var bounds = ImageBounds();
            if (bounds.Width <= 0) return;
            // Converts the drag to fractions of the drawn image, clamped to 0..1 so that drags
            // past the edges stop at them; with bounds X 100 and width 800, a press at X 500 gives
            // 0.5.
            var a = new PointF(Math.Clamp((start.X - bounds.X) / bounds.Width, 0, 1), Math.Clamp((start.Y - bounds.Y) / bounds.Height, 0, 1));
            var b = new PointF(Math.Clamp((ev.X - bounds.X) / bounds.Width, 0, 1), Math.Clamp((ev.Y - bounds.Y) / bounds.Height, 0, 1));
            circles.Add(new RectangleF(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y)));
            canvas.Invalidate();
        };
        canvas.Paint += (_, ev) =>
        {
            var bounds = ImageBounds();
            using var pen = new Pen(Color.Red, 3);
            foreach (var r in circles) ev.Graphics.DrawEllipse(pen, bounds.X + r.X * bounds.Width, bounds.Y + r.Y * bounds.Height, r.Width * bounds.Width, r.Height * bounds.Height);
        };
        Controls.Add(canvas);
        Controls.Add(save);
        Controls.Add(Ui.Header("Circle the area to highlight", "Drag over the photograph. Overlays are stored separately from the original."));
        using var conn = Database.Open();
        using var q = conn.CreateCommand();
        // Each save adds a row holding the full list, so only the newest row is read back.
        q.CommandText = "SELECT AnnotationData FROM EvidenceAnnotations WHERE EvidenceId=$i ORDER BY Id DESC LIMIT 1";
        q.Parameters.AddWithValue("$i", e.Id);
        var data = q.ExecuteScalar()?.ToString();
        if (data != null)
            using (var doc = JsonDocument.Parse(data))
                foreach (var r in doc.RootElement.EnumerateArray())
                    circles.Add(new RectangleF(r.GetProperty("X").GetSingle(), r.GetProperty("Y").GetSingle(), r.GetProperty("Width").GetSingle(), r.GetProperty("Height").GetSingle()));

    }
    private RectangleF ImageBounds()
    {
        if (canvas.Image == null) return RectangleF.Empty;
        // Reproduces Zoom letterboxing: a 2000x1000 image in a 1000x600 canvas gets scale 0.5,
        // size 1000x500 and offset (0, 50).
        float scale = Math.Min((float)canvas.Width / canvas.Image.Width, (float)canvas.Height / canvas.Image.Height);
        float w = canvas.Image.Width * scale, h = canvas.Image.Height * scale;
        return new((canvas.Width - w) / 2, (canvas.Height - h) / 2, w, h);
    }
    protected override void Dispose(bool disposing)
    {
        // The form disposes the photo it loaded into the canvas.
        if (disposing) canvas.Image?.Dispose();
        base.Dispose(disposing);
    }
}
