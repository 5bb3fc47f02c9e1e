/*
 * Names the five visual styles a dialog action button can take.
 */
namespace ZaltaVex.Forms;

public enum ButtonVariant
{
    Primary,
    Secondary,
    Ghost,
    Danger,
    Success
}
