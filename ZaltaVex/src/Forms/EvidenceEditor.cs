/*
 * A dialog for editing one evidence item's area, caption, condition and notes in place. Each
 * control starts from the item's current values. Save refuses a blank area, then trims the text
 * fields and writes them back onto the same item object. It also adds the area as a room for the
 * inspection if no room has that name, and returns OK. Cancel closes without touching the item.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZaltaVex.Models;
using ZaltaVex.Services;
using static ZaltaVex.Properties.Localization;

namespace ZaltaVex.Forms;

/// <summary>
/// The structured form for one evidence row - the description / condition / notes a bare photo
/// leaves unsaid. Intake, exit and contents photos all carry the same three things, so one
/// editor serves every gallery.
/// </summary>
public sealed class EvidenceEditor : ModernDialog
{
    public EvidenceEditor(EvidenceItem item) : base(L("frmEvidence.Title", "Photo details"), "", Glyph.Edit, new Size(640, 470))
    {
        // The header falls back to the caption when the item has no original file name.
        var name = new Label
        {
            Text = string.IsNullOrEmpty(item.OriginalFileName) ? item.Item : item.OriginalFileName,
            ForeColor = Ui.Muted, Font = Ui.Small, AutoEllipsis = true, Dock = DockStyle.Top, Height = 22
        };

        var caption = new ModernTextBox { Text = item.Item };
        var condition = new ModernComboBox();
        // The leading empty entry stands for "no condition recorded".
        condition.Items.AddRange(new object[] { "", "New", "Good", "Fair", "Poor" });
        condition.SelectedItem = string.IsNullOrEmpty(item.Condition) ? "" : item.Condition;
        // If a stored condition matches none of the listed values and nothing ends up selected,
        // the blank entry is chosen.
        if (condition.SelectedIndex < 0) condition.SelectedIndex = 0;
        var notes = new ModernTextBox { Text = item.Notes, Multiline = true, Height = 56 };

        var room = new ModernTextBox { Text = item.Area };

        var fields = new FieldGrid(2);
        // The frame is kept so the save handler can mark this field as in error.
        var roomFrame = fields.Add(L("frmEvidence.Room", "Where"), room, 2, true);
        fields.Add(L("frmEvidence.Caption", "What it shows"), caption);
        fields.Add(L("frmEvidence.Condition", "Condition"), condition);
        fields.Add(L("frmEvidence.Notes", "Notes"), notes, 2, height: 56);

        var save = AddAction(L("frmEvidence.Save", "Save"), ButtonVariant.Primary, Glyph.Save);
        CancelButton = AddAction("Cancel", ButtonVariant.Secondary, null, DialogResult.Cancel);
        save.Click += (_, _) =>
        {
            // The area is the only required field; caption, condition and notes may be left blank.
            if (string.IsNullOrWhiteSpace(room.Text))
            {
                roomFrame!.Error = true;
                ShowError("Enter the room or area.");
                return;
            }

            item.Area = room.Text.Trim();
            item.Item = caption.Text.Trim();
            item.Condition = condition.Text;
            item.Notes = notes.Text.Trim();
            var workspace = new WorkspaceService();
            // The name match is exact and case-sensitive, so "Kitchen" and "kitchen" would end up
            // as two separate rooms.
            if (!workspace.Rooms(item.InspectionId).Any(r => r.Name == item.Area))
                workspace.SaveRoom(new Room { InspectionId = item.InspectionId, Name = item.Area });
            // Callers only see OK after every field has been written back.
            DialogResult = DialogResult.OK;
        };

        Body.Controls.Add(fields);
        Body.Controls.Add(name);
        AcceptButton = save;
    }
}
