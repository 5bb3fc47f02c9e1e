// ---------------------------------------------------------------------------
// Design system - Segoe Fluent Icons (Segoe MDL2 Assets) codepoints.
// Every icon in the app is taken from this single reviewed set; nothing is emoji.
// The codepoints are public-use glyphs shipped with the Windows font itself.
// ---------------------------------------------------------------------------
namespace ZaltaVex.Forms;

/// <summary>
/// Each value is a single private-use character that renders only in a control whose font is Segoe
/// Fluent Icons or Segoe MDL2 Assets; in any other font it shows as a blank or box.
/// </summary>
internal static class Glyph
{
    /// <summary>
    /// Names describe where a glyph is used, not the glyph's name in the font; trailing comments
    /// give the font's own name where they differ.
    /// </summary>
    public const string Dashboard = "\uF0E2";
    public const string Properties = "\uEC06";     // Blocks - properties tile
    public const string Inspections = "\uE9D5";
    public const string Compare = "\uE8AB";        // Switch - compare tile
    public const string Reports = "\uE9F9";
    public const string Calendar = "\uE787";
    public const string Backup = "\uEBC4";         // CloudUpload
    public const string Settings = "\uE713";
    public const string Licence = "\uE8D7";
    public const string Help = "\uE9CE";
    public const string Add = "\uE710";
    public const string Search = "\uE721";
    public const string Photo = "\uEB9F";
    public const string Camera = "\uE722";
    public const string Print = "\uE749";
    public const string Pdf = "\uEA90";
    public const string Download = "\uE896";
    public const string Save = "\uE74E";
    public const string Edit = "\uE70F";
    public const string Delete = "\uE74D";
    public const string View = "\uE890";
    public const string Info = "\uE946";
    public const string Warning = "\uE7BA";
    public const string Completed = "\uE930";      // SkypeCircleCheck
    public const string Clock = "\uE823";
    public const string Person = "\uE77B";
    public const string Lock = "\uE72E";
    public const string Check = "\uE73E";
    public const string ChevronRight = "\uE76C";
    public const string Back = "\uE72B";
    public const string Folder = "\uED25";
    public const string OpenExternal = "\uE8A7";
    public const string Cart = "\uE7BF";
    public const string Filter = "\uE71C";
    public const string Mail = "\uE715";
    public const string Globe = "\uE774";
    /// <summary>
    /// Reused for address and suburb fields, not only map locations.
    /// </summary>
    public const string Location = "\uE707";       // Globe with pin - address / suburb
    public const string Archive = "\uE8B7";
    public const string Refresh = "\uE895";
    public const string Document = "\uE8A5";


    /// <summary>
    /// Drawn by the custom combo box in place of the system drop-down arrow.
    /// </summary>
    public const string ChevronDown = "\uE70D";    // Chevron - combo-box drop-down
    public const string Home = "\uE80F";           // Page - dashboard (completeness)
    public const string Room = "\uE8A1";          // Sheet - template (rooms complete)
    public const string Forward = "\uE72A";       // Transit - spot gone (forward compare)
    public const string Rotate = "\uE7AD";        // 360-degree rotate
    /// <summary>
    /// Resets the photo viewer's zoom to fit the window.
    /// </summary>
    public const string Fit = "\uE9A6";           // fit-to-screen (zoom reset)
}
