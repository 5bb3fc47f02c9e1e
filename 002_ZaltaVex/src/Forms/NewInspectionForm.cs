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

    public string InspectionType => type.Value;
    public DateTime InspectionDate => date.Value;
    /// <summary>
    /// Inspector and notes are trimmed, so a field of only spaces comes back empty.
    /// </summary>
    public string Inspector => inspector.Text.Trim();
    public string Notes => notes.Text.Trim();
    /// <summary>
    /// Null when nothing is picked, or when the selected item isn't a Property.
    /// </summary>
    public Property? SelectedProperty => propertyPicker.SelectedItem as Property;

    /// <summary>
    /// Any type other than the three named ones gets the general description.
    /// </summary>
    private void UpdateHelp(string value) => typeHelp.Text = value switch
    {
        "Entry" => "At the start of a tenancy — the baseline condition of every room.",
        "Routine" => "A periodic check during the tenancy.",
        "Exit" => "At the end of a tenancy — compare against the entry inspection.",
        _ => "Any other visit, such as maintenance or a pre-sale inspection."
    };
}
