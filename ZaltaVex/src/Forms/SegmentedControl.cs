/*
 * Builds one fixed-width button per option in a row that doesn't wrap. The selected option's
 * button uses the primary variant and the rest use secondary. Clicking a button calls Select,
 * which updates Value, restyles every button and raises Changed.
 */
namespace ZaltaVex.Forms;

/// <summary>A row of mutually-exclusive options where one is always selected — used only
/// for real either/or choices.</summary>
public sealed class SegmentedControl : FlowLayoutPanel
{
    private readonly List<ModernButton> buttons = [];
    public string Value { get; private set; }
    public event Action<string>? Changed;

    public SegmentedControl(IEnumerable<string> options, string value)
    {
        Value = value;
        AutoSize = true;
        WrapContents = false;
        Margin = Padding.Empty;
        foreach (var option in options)
        {
            var button = new ModernButton
            {
                Text = option, Width = 104, Height = 38,
                Margin = new Padding(0, 0, 8, 0)
            };
            button.Click += (_, _) => Select(option);
            buttons.Add(button);
            Controls.Add(button);
        }
        // The initial selection doesn't raise Changed, so listeners attached afterwards must set
        // their own starting state.
        Select(value, raise: false);
    }

    public void Select(string option, bool raise = true)
    {
        Value = option;
        foreach (var button in buttons)
            button.Variant = button.Text == option ? ButtonVariant.Primary : ButtonVariant.Secondary;
        if (raise) Changed?.Invoke(option);
    }
}
