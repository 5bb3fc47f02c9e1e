/*
 * Collects the inputs for a new inspection in a two-column field grid: an optional property, the
 * type, the date, the inspector and notes. Read-only properties expose these values after the
 * dialog closes. The type segments update a help line beneath them through the Changed event.
 * Create sets an OK result only when a property is chosen, or when no property list was given.
 * Cancel is wired as the dialog's cancel button.
 */
using ZaltaVex.Data;
using ZaltaVex.Models;

namespace ZaltaVex.Forms;

/// <summary>Dialog for starting a new inspection.</summary>
public sealed class NewInspectionForm : ModernDialog
{
    private readonly SegmentedControl type;
    private readonly DateTimePicker date;
    private readonly ModernTextBox inspector;
    private readonly ModernTextBox notes;
    private readonly ModernComboBox propertyPicker;
    private readonly Label typeHelp;

    /// <summary>
    /// With a property list the dialog asks which property the inspection is for; with a preset
    /// property it only names it.
    /// </summary>
    public NewInspectionForm(List<Property>? properties, Property? property)
        : base("New Inspection", property is null ? "Choose the property, type and date." : property.ToString(), Glyph.Inspections, new Size(720, 600))
    {
        type = new SegmentedControl(["Entry", "Routine", "Exit", "Custom"], "Entry");
        typeHelp = new Label { AutoSize = true, ForeColor = Ui.Muted, Margin = new Padding(1, 8, 0, 0), UseMnemonic = false };
        // The SegmentedControl constructor selects its initial value without raising Changed, so
        // this direct call sets the first help text.
        type.Changed += UpdateHelp; UpdateHelp(type.Value);
        date = new DateTimePicker { Value = DateTime.Now, Format = DateTimePickerFormat.Custom, CustomFormat = "dddd, d MMMM yyyy   h:mm tt", Font = Ui.Body, Width = 300 };
        // The field is pre-filled from the saved profile name, or left empty when there is none.
        inspector = new ModernTextBox { Text = Database.GetSetting("ProfileName", "") };
        notes = new ModernTextBox { Multiline = true, ScrollBars = ScrollBars.Vertical };
        propertyPicker = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        var grid = new FieldGrid(2);
        InputFrame? propertyFrame = null;
        // The picker is shown only when a list is passed. An empty list leaves nothing selected,
        // so Create then reports an error.
        if (properties is not null) { propertyPicker.Items.AddRange(properties.ToArray()); if (properties.Count > 0) propertyPicker.SelectedIndex = 0; propertyFrame = grid.Add("Property", propertyPicker, 2, true); }
        var typeBox = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White, Controls = { type, typeHelp } };
        grid.AddCustom("Inspection type", typeBox, 2);
        grid.AddCustom("Date and time", date, 1);
        grid.Add("Inspector", inspector, 1);
        grid.Add("Notes", notes, 2, height: 90);
        Body.Controls.Add(grid);
        var create = AddAction("Create Inspection", ButtonVariant.Primary, Glyph.Add);
        CancelButton = AddAction("Cancel", ButtonVariant.Secondary, null, DialogResult.Cancel);
        AcceptButton = create;
        create.Click += (_, _) =>
        {
            // The assignment sets the frame's error border from the same null check that blocks
            // closing, so a valid choice clears any earlier error.
            if (propertyFrame is not null && (propertyFrame.Error = SelectedProperty is null)) { ShowError("Choose the property for this inspection."); return; }
            DialogResult = DialogResult.OK;
        };
    }

    public string InspectionType => type.Value;
    public DateTime InspectionDate => date.Value;
    /// <summary>
    /// The value is trimmed, so whitespace-only input comes back empty.
    /// </summary>
    public string Inspector => inspector.Text.Trim();
    public string Notes => notes.Text.Trim();
    public Property? SelectedProperty => propertyPicker.SelectedItem as Property;

    private void UpdateHelp(string value) => typeHelp.Text = value switch
    {
        "Entry" => "At the start of a tenancy — the baseline condition of every room.",
        "Routine" => "A periodic check during the tenancy.",
        "Exit" => "At the end of a tenancy — compare against the entry inspection.",
        _ => "Any other visit, such as maintenance or a pre-sale inspection."
    };
}
