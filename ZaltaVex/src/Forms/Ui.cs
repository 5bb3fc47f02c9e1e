/*
 * Gives the WinForms screens one shared look: a fixed colour palette, a set of fonts created once,
 * and small factory methods that return preconfigured buttons, labels, cards, headers and grids.
 * Theme applies the base font, colours, icon and DPI scaling to a form. Status and inspection-type
 * strings map to foreground/background colour pairs, which DrawPill uses to paint rounded labels.
 * LoadPhoto and Initials are helpers for evidence images and name badges.
 */
namespace ZaltaVex.Forms;
static class Ui
{
 // ── Palette: calm, professional — sightable blue, near-white surfaces ──
 public static readonly Color Navy      = Color.FromArgb(11, 27, 63);
 public static readonly Color NavyHover = Color.FromArgb(22, 42, 88);
 public static readonly Color NavyMuted = Color.FromArgb(148, 163, 196);
 public static readonly Color Blue      = Color.FromArgb(37, 99, 235);
 public static readonly Color BlueHover = Color.FromArgb(29, 78, 216);
 public static readonly Color BlueSoft  = Color.FromArgb(238, 243, 255);
 public static readonly Color Cyan      = Color.FromArgb(8, 145, 178);
 public static readonly Color Pale      = Color.FromArgb(245, 247, 251);
 public static readonly Color Line      = Color.FromArgb(226, 232, 240);
 public static readonly Color LineStrong = Color.FromArgb(203, 213, 225);
 public static readonly Color Text      = Color.FromArgb(15, 23, 42);
 public static readonly Color Muted     = Color.FromArgb(100, 116, 139);
 public static readonly Color Subtle    = Color.FromArgb(148, 163, 184);
 public static readonly Color Green     = Color.FromArgb(5, 150, 105);
 public static readonly Color GreenSoft = Color.FromArgb(236, 253, 245);
 public static readonly Color Amber     = Color.FromArgb(217, 119, 6);
 public static readonly Color AmberSoft = Color.FromArgb(255, 251, 235);
 public static readonly Color Red       = Color.FromArgb(220, 38, 38);
 public static readonly Color RedSoft   = Color.FromArgb(254, 242, 242);
 public static readonly Color Violet    = Color.FromArgb(124, 58, 237);
 public static readonly Color VioletSoft = Color.FromArgb(245, 243, 255);
 public static readonly Color CyanSoft  = Color.FromArgb(236, 254, 255);

 // ── Type: Segoe-first so the UI reads native on Windows ──
 public static readonly Font H1     = new("Segoe UI Semibold", 20f);
 public static readonly Font H2     = new("Segoe UI Semibold", 13f);
 public static readonly Font H3     = new("Segoe UI Semibold", 11f);
 public static readonly Font Body   = new("Segoe UI", 10f);
 public static readonly Font Small  = new("Segoe UI", 9f);
 public static readonly Font Label  = new("Segoe UI Semibold", 9.5f);
 public static readonly Font ButtonFont = new("Segoe UI Semibold", 9.75f);
 public static readonly Font Kpi    = new("Segoe UI Semibold", 24f);
 // Segoe Fluent Icons ships with Windows 11; fall back to MDL2 on Windows 10.
 static readonly string IconFontName = new System.Drawing.Text.InstalledFontCollection().Families.Any(f => f.Name == "Segoe Fluent Icons") ? "Segoe Fluent Icons" : "Segoe MDL2 Assets";

 /// <summary>
 /// Returns a new Font on every call, so the caller owns it and is responsible for disposing it.
 /// </summary>
 public static Font Icons(float size) => new(IconFontName, size);
 /// <summary>
 /// Maps true to Primary and false to Secondary.
 /// </summary>
 public static Button Button(string text, bool primary = false) => Button(text, primary ? ButtonVariant.Primary : ButtonVariant.Secondary);
 public static ModernButton Button(string text, ButtonVariant variant, string? glyph = null)
 {
  var b = new ModernButton { Text = text, Variant = variant, Glyph = glyph, Margin = new Padding(4) };
  // Size from text + icon up front so callers that don't pin a width still read right.
  b.Width = b.PreferredWidth;
  return b;
 }
 /// <summary>
 /// UseMnemonic=false shows an ampersand in the text literally instead of turning it into an
 /// access-key underline.
 /// </summary>
 public static Label Title(string text)=>new(){Text=text,AutoSize=true,Font=H1,ForeColor=Text,Margin=new Padding(0,0,0,16),UseMnemonic=false};
 public static Panel Card()=>new RoundedPanel{BackColor=Color.White,Padding=new Padding(20),Margin=new Padding(8)};
 /// <summary>
 /// A fixed 205×108 size with the blue accent pair.
 /// </summary>
 public static Panel Stat(string value,string caption,string glyph)=>new KpiCard(value,caption,glyph,Blue,BlueSoft){Size=new Size(205,108)};
 public static Label Section(string text)=>new(){Text=text,UseMnemonic=false,Font=H2,ForeColor=Text,AutoSize=true,Margin=new Padding(8,10,8,8)};
 // `Muted` is the colour field, so the builder takes a distinct name.
 public static Label MutedLabel(string text, int maxWidth = 600) => new() { Text = text, AutoSize = true, MaximumSize = new Size(maxWidth, 0), ForeColor = Muted, UseMnemonic = false };
 public static void Theme(Form form)
 {
  var icon=Path.Combine(AppContext.BaseDirectory,"Assets","zaltavex.ico");
  // If the icon file is missing, the form keeps its default icon.
  if(File.Exists(icon))form.Icon=new Icon(icon);
  form.Font=Body;
  form.ForeColor=Text;
  form.BackColor=Pale;
  // Dpi scaling resizes the form and its controls relative to the screen's DPI.
  form.AutoScaleMode=AutoScaleMode.Dpi;
  // Centres the form over its owner when it is shown with one.
  form.StartPosition=FormStartPosition.CenterParent;
 }
 public static Control Header(string title,string subtitle="")=>new CardHeader(title,subtitle){Dock=DockStyle.Top};

 // DataGridView preset that matches the rest of the app.
 public static DataGridView Grid()=>new ModernGrid();

 public static void Column(DataGridView g,string title,string property,float weight=100)
 {
  // DataPropertyName binds the column to that property of each bound item. FillWeight is the
  // column's relative share of the width when columns fill the grid. Clicking a header does not
  // sort.
  g.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=title,DataPropertyName=property,FillWeight=weight,SortMode=DataGridViewColumnSortMode.NotSortable});
 }

 // Load an evidence photo without holding the file open (Image.FromFile locks it for the form's lifetime).
 public static Image? LoadPhoto(string path)
 {
  // A missing file returns null instead of throwing.
  if(!File.Exists(path))return null;
  // Copying into a new Bitmap lets src be disposed at once, which releases the file; unreadable or
  // non-image files raise one of the caught exceptions and also return null.
  try{using var src=Image.FromFile(path);return new Bitmap(src);}
  catch(Exception e) when(e is ArgumentException or OutOfMemoryException or IOException){return null;}
 }

 // Colour pair (foreground, soft background) for a property/inspection status.
 public static (Color Fore, Color Back) StatusColours(string? status) => status switch
 {
  "Complete" or "Completed" or "Excellent" or "Clean" or "Good" or "Active" => (Green, GreenSoft),
  "Fair" or "In Progress" => (Blue, BlueSoft),
  "Archived" or "Poor" or "Damaged" or "Needs cleaning" => (Red, RedSoft),
  "Draft" or "Not Inspected" => (Muted, Color.FromArgb(241, 245, 249)),
  _ => (Muted, Color.FromArgb(241, 245, 249))
 };

 // Colour for an inspection type: Entry green, Exit amber, Routine blue.
 public static (Color Fore, Color Back) TypeColours(string type) => type switch
 {
  "Entry" => (Green, GreenSoft),
  "Exit" => (Amber, AmberSoft),
  "Routine" => (Blue, BlueSoft),
  _ => (Violet, VioletSoft)
 };

 // Draw a coloured status pill inside `area` and return its width.
 public static int DrawPill(Graphics g, string text, Font font, Rectangle area, Color fore, Color back, bool alignLeft = true)
 {
  var textSize = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPadding);
  // Adds 9 px of horizontal padding on each side of the text.
  int width = textSize.Width + 18;
  // The pill is the text height plus 4 px above and below, but never taller than the area.
  int height = Math.Min(area.Height, textSize.Height + 8);
  // Right alignment puts the pill's right edge on the area's right edge.
  int x = alignLeft ? area.X : area.Right - width;
  // Centres the pill vertically: in an area 30 px high, a 24 px pill starts 3 px down.
  var box = new Rectangle(x, area.Y + (area.Height - height) / 2, width, height);
  g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
  // A corner radius of half the height gives fully rounded ends.
  using (var path = RoundedPanel.Shape(box, height / 2)) { using var fill = new SolidBrush(back); g.FillPath(fill, path); }
  TextRenderer.DrawText(g, text, font, box, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
  // The width lets the caller place the next pill after this one.
  return width;
 }

 public static string Initials(string name)
 {
  // Splitting on spaces with empty entries removed means repeated or surrounding spaces do not
  // count as words.
  var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
  // No words gives RP and one word gives its first letter; two or more words give the first
  // letters of the first and last words, so "north east wing" gives NW.
  return parts.Length switch { 0 => "RP", 1 => parts[0][..1].ToUpperInvariant(), _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant() };
 }
}
