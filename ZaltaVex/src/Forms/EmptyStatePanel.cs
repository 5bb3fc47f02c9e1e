/*
 * Fills its host with a centred placeholder: a tinted icon tile, a heading, a wrapped detail line
 * and one primary button that runs the given callback. A single-column table stacks these in its
 * middle rows, while the percentage rows above and below split the spare height 40:60, so the
 * group sits a little above centre.
 */
namespace ZaltaVex.Forms;

public sealed class EmptyStatePanel : Panel
{
    public EmptyStatePanel(string title, string detail, string action, Action click, string glyph = Glyph.Properties)
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = Color.White
        };
        stack.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        // These three auto-sized rows hold the icon, the text block and the button, and take only
        // their content's height.
        for (int i = 0; i < 3; i++) stack.RowStyles.Add(new RowStyle());
        stack.RowStyles.Add(new RowStyle(SizeType.Percent, 60));

        var icon = new Label
        {
            Text = glyph, Font = Ui.Icons(30), ForeColor = Ui.Blue, BackColor = Ui.BlueSoft,
            Size = new Size(84, 84), TextAlign = ContentAlignment.MiddleCenter,
            Anchor = AnchorStyles.None, Margin = new Padding(0, 0, 0, 16)
        };
        stack.Controls.Add(new Panel { Height = 1 }, 0, 0);
        stack.Controls.Add(icon, 0, 1);
        var heading = new Label
        {
            Text = title + "\n", Font = Ui.H2, AutoSize = true, Anchor = AnchorStyles.None,
            TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false
        };
        stack.Controls.Add(new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, Anchor = AnchorStyles.None,
            Controls =
            {
                heading,
                new Label
                {
                    Text = detail, AutoSize = true, MaximumSize = new Size(460, 0),
                    ForeColor = Ui.Muted, Margin = new Padding(0, 0, 0, 16)
                }
            }
        }, 0, 2);
        var button = Ui.Button(action, ButtonVariant.Primary, Glyph.Add);
        button.Anchor = AnchorStyles.None;
        // The click only calls the supplied action, and the panel stays in place until its owner
        // replaces it.
        button.Click += (_, _) => click();
        stack.Controls.Add(button, 0, 3);
        Controls.Add(stack);
    }
}
