/*
 * Sets up a read-only, single-row, full-row-select grid with flat styling and takes over the
 * painting of every data cell. The constructor tracks the row under the mouse in hoverRow and
 * repaints only the rows that changed. PaintCell reads hoverRow to choose each cell's background.
 * Status-like and type columns are drawn as coloured pills, and other cells as plain text, with
 * the first column bolder.
 */
namespace ZaltaVex.Forms;

/// <summary>A DataGridView with hover highlight, status pills and no wasted colour.</summary>
public sealed class ModernGrid : DataGridView
{
    /// <summary>
    /// This is the row under the mouse, or -1 for none. Entering a header cell also sets it to -1,
    /// because a header's RowIndex is -1.
    /// </summary>
    private int hoverRow = -1;

    public ModernGrid()
    {
        Dock = DockStyle.Fill;
        AutoGenerateColumns = false;
        ReadOnly = true;
        AllowUserToAddRows = AllowUserToDeleteRows = AllowUserToResizeRows = false;
        MultiSelect = false;
        SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        RowHeadersVisible = false;
        BackgroundColor = Color.White;
        BorderStyle = BorderStyle.None;
        CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        GridColor = Color.FromArgb(238, 242, 247);
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        EnableHeadersVisualStyles = false;
        ColumnHeadersHeight = 40;
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(248, 250, 252), ForeColor = Ui.Muted,
            SelectionBackColor = Color.FromArgb(248, 250, 252), SelectionForeColor = Ui.Muted,
            Font = new Font("Segoe UI Semibold", 9), Padding = new Padding(12, 0, 0, 0)
        };
        DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.White, ForeColor = Ui.Text,
            SelectionBackColor = Ui.BlueSoft, SelectionForeColor = Ui.Text,
            Padding = new Padding(12, 0, 0, 0), Font = Ui.Body
        };
        AlternatingRowsDefaultCellStyle.BackColor = Color.White;
        RowTemplate.Height = 46;
        DoubleBuffered = true;

        CellMouseEnter += (_, e) =>
        {
            if (e.RowIndex == hoverRow) return;
            int old = hoverRow; hoverRow = e.RowIndex;
            // The old row is range-checked because rows may have been removed since it was
            // hovered. Invalidating only the two affected rows avoids repainting the whole grid.
            if (old >= 0 && old < Rows.Count) InvalidateRow(old);
            if (hoverRow >= 0) InvalidateRow(hoverRow);
        };
        MouseLeave += (_, _) => { int old = hoverRow; hoverRow = -1; if (old >= 0 && old < Rows.Count) InvalidateRow(old); };
        CellPainting += PaintCell;
    }

    private void PaintCell(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Header cells (row -1) and the row-header column (column -1) return with Handled left
        // false, so the grid paints them itself.
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Graphics is null) return;

        var bg = (e.State & DataGridViewElementStates.Selected) != 0
                        ? Ui.BlueSoft : e.RowIndex == hoverRow ? Color.FromArgb(248, 250, 252) : Color.White;
        string column = Columns[e.ColumnIndex].DataPropertyName;
        string header = Columns[e.ColumnIndex].HeaderText;
        // A column matches by its data property or, for Status and Type, by its header text, so
        // unbound columns with those headers get pills too.
        bool pill = column is "Status" or "Condition" or "Cleanliness" || header == "Status";
        bool typed = column == "Type" || header == "Type";

        using (var fill = new SolidBrush(bg)) e.Graphics.FillRectangle(fill, e.CellBounds);
        using (var line = new Pen(GridColor))
            e.Graphics.DrawLine(line, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);

        string text = e.FormattedValue?.ToString() ?? "";
        // The pill is inset 10px at the top and bottom, so the 46px row template leaves a
        // 26px-high pill.
        var bounds = new Rectangle(e.CellBounds.X + 12, e.CellBounds.Y + 10, e.CellBounds.Width - 16, e.CellBounds.Height - 20);

        if ((pill || typed) && text.Length > 0)
        {
            (Color bgc, Color fg) = pill ? Ui.StatusColours(text) : Ui.TypeColours(text);
            using (var font = new Font("Segoe UI Semibold", 8.5f)) Ui.DrawPill(e.Graphics, text, font, bounds, bgc, fg, true);
        }
        else
        {
            var font = e.ColumnIndex == 0 ? new Font("Segoe UI Semibold", 10) : Ui.Body;
            var colour = e.ColumnIndex == 0 ? Ui.Text : Color.FromArgb(51, 65, 85);
            TextRenderer.DrawText(e.Graphics, text, font, new Rectangle(e.CellBounds.X + 12, e.CellBounds.Y, e.CellBounds.Width - 16, e.CellBounds.Height),
                colour, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            // Only the first column's font is made here; Ui.Body is shared and stays.
            if (e.ColumnIndex == 0) font.Dispose();
        }
        // Marking the event handled stops the grid from painting its own content and selection
        // over this cell.
        e.Handled = true;
    }
}
