using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZaltaVex.Models;
using ZaltaVex.Properties;
using ZaltaVex.Services;
using static ZaltaVex.Forms.UiFactory;
using static ZaltaVex.Properties.Localization;

namespace ZaltaVex.Forms;

/// <summary>
/// The structured form for one evidence row - the description / condition / notes a bare photo
/// leaves unsaid. Intake, exit and contents photos all carry the same three things, so one
/// editor serves every gallery.
/// </summary>
public sealed class EvidenceEditor : ModernDialog
{
    /// <summary>
    /// Edits the given item in place; its fields change only when Save passes the room check.
    /// </summary>
    public EvidenceEditor(EvidenceItem item)
    {
        Text = L("frmEvidence.Title", "Photo details");
        ClientSize = new Size(540, 230);

        var name = new Label
        {
            Text = string.IsNullOrEmpty(item.FileName) ? item.Caption : item.FileName,
            ForeColor = CurrentPalette.TextMuted, Font = Ui.SmallFont(true), AutoEllipsis = true,
            Bounds = new Rectangle(Ui.Grid, 12, ContentWidth, 20)
        };

        var caption = new ModernTextBox { Text = item.Item };
        var condition = new ModernComboBox();
        condition.Items.AddRange(new object[] { "", "New", "Good", "Fair", "Poor" });
        // A stored condition outside the list leaves no selection, so the next line falls back to
        // the blank entry.
        condition.SelectedItem = string.IsNullOrEmpty(item.Condition) ? "" : item.Condition;
        if (condition.SelectedIndex < 0) condition.SelectedIndex = 0;
        var notes = new ModernTextBox { Text = item.Notes, Multiline = true, Height = 56 };

        // Room is required, so it gets its own full-width row above the others.
        var room = new ModernTextBox { Text = item.Area };

        var row1 = new Panel { Bounds = new Rectangle(Ui.Grid, 104, ContentWidth, 56) };
        var roomFrame = InputFrame(Field(L("frmEvidence.Room", "Where")), room);
        roomFrame.Bounds = new Rectangle(0, 0, ContentWidth, 54);
        row1.Controls.Add(roomFrame);

        var row2 = new Panel { Bounds = new Rectangle(Ui.Grid, 168, ContentWidth, 56) };
        row2.Controls.Add(InputFrame(Field(L("frmEvidence.Caption", "What it shows")), caption));
        row2.Controls.Add(InputFrame(Field(L("frmEvidence.Condition", "Condition")), condition));

        var row3 = new Panel { Bounds = new Rectangle(Ui.Grid, 232, ContentWidth, 72) };
        row3.Controls.Add(InputFrame(Field(L("frmEvidence.Notes", "Notes")), notes));

        var save = PrimaryButton(L("frmEvidence.Save", "Save"));
        save.Size = new Size(112, 38);
        // Anchored to the bottom-right corner from the client size, 58 pixels above the bottom
        // edge.
        save.Location = new Point(ClientSize.Width - Ui.Grid - save.Width, ClientSize.Height - 58);
        save.Click += (_, _) =>
        {
            // Whitespace-only rooms are rejected here, since Trim below would store them as empty.
            if (string.IsNullOrWhiteSpace(room.Text))
            {
                roomFrame!.Error = true;
                ShowError("Enter the room or area.");
                return;
            }

            item.Area = room.Text.Trim();
            item.Item = caption.Text.Trim();
            // Condition is taken untrimmed because it comes from the fixed list, where blank means
            // no rating.
            item.Condition = condition.Text;
            item.Notes = notes.Text.Trim();
            var workspace = new WorkspaceService();
            // Room names match exactly and case-sensitively, so "Kitchen" and "kitchen" become two
            // rooms.
            if (!workspace.Rooms(item.InspectionId).Any(r => r.Name == item.Area))
                workspace.SaveRoom(new Room { InspectionId = item.InspectionId, Name = item.Area });
            // Setting DialogResult closes the modal dialog; the room is saved before this, so it
            // exists even when the caller does not persist the item.
            DialogResult = DialogResult.OK;
        };

        Content.Controls.Add(name);
        Content.Controls.Add(row1);
        Content.Controls.Add(row2);
        Content.Controls.Add(row3);
        AcceptButton = save;
    }
}
