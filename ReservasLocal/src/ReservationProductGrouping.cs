/*
 * Groups a page of reservation rows by product and paints each group's header band in a
 * DataGridView, and checks how status, difference and member-number styling appear in a test grid.
 * Page sorts, orders by product, pages, then inserts blank header rows into a cloned table. It
 * stores their captions in a dictionary kept in that table's ExtendedProperties. Label reads that
 * dictionary back through a grid row's bound DataRowView, and Attach's paint handler draws the
 * caption over the blank row. The test class asks a DataGridView subclass for the style its
 * CellFormatting handlers produce and throws on the first failed check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ReservasLocal {
static class ReservationProductGrouping
{
    /// <summary>
    /// ExtendedProperties key under which Page stores the header-row caption map, so Label can find
    /// captions from any row of the same table.
    /// </summary>
    const string Key = "ReservationProductGroups";

    internal static string Product(DataRow row)
    {
        // Convert.ToString turns DBNull or null into an empty string, so a missing product becomes
        // "" after Trim and its header reads "Sin producto".
        return Convert.ToString(row["Prod"], CultureInfo.InvariantCulture).Trim();
    }

    internal static DataTable Page(DataTable table, string sortKey, bool descending,
                                   int page, int pageSize, bool grouped)
    {
        // Rows are first ordered by the chosen column; because OrderBy is a stable sort, the
        // product ordering below keeps that column order inside each product.
        IEnumerable<DataRow> ordered = ReservationTable.Sort(table, sortKey, descending);
        if (grouped)
        {
            ordered = ordered.OrderBy(Product, StringComparer.OrdinalIgnoreCase);
        }

        // Clone copies only the schema, so the output holds just this page's rows plus the
        // inserted header rows.
        var output = table.Clone();
        // Keys are DataRow references, so a caption is tied to that exact header row object, not
        // to its values.
        var labels = new Dictionary<DataRow, string>();
        output.ExtendedProperties[Key] = labels;
        // Counts cover the whole table, not just the page, so a header shows the product's full
        // total even when its group spans pages; keys use the same trimmed, case-insensitive
        // product as the grouping.
        var counts = grouped
            ? table.AsEnumerable().GroupBy(Product, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase)
            : null;
        string previous = null;
        bool first = true;

        // page is zero-based: page 2 with pageSize 50 skips 100 rows and takes rows 100–149;
        // header rows are added on top of these, so the output can exceed pageSize.
        foreach (var row in ordered.Skip(page * pageSize).Take(pageSize))
        {
            var product = Product(row);
            // first forces a header at the top of every page, so a group continued from the
            // previous page is labelled again; "ABC" and "abc" fall in one group.
            if (grouped && (first || !string.Equals(product, previous, StringComparison.OrdinalIgnoreCase)))
            {
                var header = output.NewRow();
                // The header row is added with all columns empty; only its entry in labels marks
                // it as a header.
                output.Rows.Add(header);
                // For example, product "Tour" with 1234 rows in the table gives "Prod: Tour ·
                // 1,234 reservas" under an en-US culture, since N0 follows the current culture.
                labels[header] = "Prod: " + (product.Length == 0 ? "Sin producto" : product)
                    + " · " + counts[product].ToString("N0") + " reservas";
            }
            output.ImportRow(row);
            previous = product;
            first = false;
        }
        return output;
    }

    internal static string Label(DataGridViewRow row)
    {
        // Rows not bound to a DataRowView, such as unbound rows, never have a caption.
        var view = row == null ? null : row.DataBoundItem as DataRowView;
        if (view == null)
        {
            return null;
        }
        // A table not produced by Page has no map under Key, so the cast yields null and the row
        // counts as a normal row.
        var labels = view.Row.Table.ExtendedProperties[Key] as Dictionary<DataRow, string>;
        string label;
        return labels != null && labels.TryGetValue(view.Row, out label) ? label : null;
    }

    internal static bool IsGroupRow(DataGridViewRow row)
    {
        // A row is a group header exactly when Page recorded a caption for its DataRow.
        return Label(row) != null;
    }

    internal static void Attach(DataGridView grid)
    {
        grid.RowPrePaint += (sender, args) =>
        {
            // Ordinary rows return early and are painted by the grid as usual.
            string label = Label(grid.Rows[args.RowIndex]);
            if (label == null)
            {
                return;
            }
            // The band starts at the row's left edge and spans the grid's client width rather than
            // the row's width, so it fills the visible line regardless of column sizes.
            var bounds = new Rectangle(args.RowBounds.Left, args.RowBounds.Top,
                grid.ClientSize.Width, args.RowBounds.Height);
            using (var fill = new SolidBrush(Color.FromArgb(215, 236, 239)))
            {
                args.Graphics.FillRectangle(fill, bounds);
            }
            // Shrinks the text area by 8 pixels on each side so the caption does not touch the
            // band's edges.
            bounds.Inflate(-8, 0);
            TextRenderer.DrawText(args.Graphics, label, grid.Font, bounds,
                Color.FromArgb(0, 83, 92), TextFormatFlags.NoPrefix
                | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            // Handled stops the grid's own painting of the row, so the empty cells are not drawn
            // over the band.
            args.Handled = true;
        };
    }
}
}
namespace ReservasLocal {
public static class ReservationStatusStyleTests
{
    static readonly Color Cancelled = Color.FromArgb(253, 233, 231);
    static readonly Color CancelledSelected = Color.FromArgb(247, 206, 202);
    static readonly Color Confirmed = Color.FromArgb(232, 244, 252);
    static readonly Color ConfirmedSelected = Color.FromArgb(206, 233, 247);

    /// <summary>
    /// Throws on the first failed condition, so Run only returns its result after every check
    /// passed; the list records the labels of passed checks in order.
    /// </summary>
    static void Check(List<string> checks, bool condition, string label)
    {
        if (!condition) throw new InvalidOperationException("Estilo por estado: " + label);
        checks.Add(label);
    }
    static bool Same(Color first, Color second)
    {
        // Compares ARGB values because Color equality also compares names, so Color.Red would not
        // equal an unnamed color with the same components.
        return first.ToArgb() == second.ToArgb();
    }

    public static Dictionary<string, object> Run()
    {
        var checks = new List<string>();
        using (var grid = new TestGrid())
        {
            grid.AllowUserToAddRows = false;
            grid.DefaultCellStyle = new DataGridViewCellStyle {
                BackColor = Color.White,
                SelectionBackColor = Color.FromArgb(40, 60, 80),
                ForeColor = Color.FromArgb(27, 46, 76),
                SelectionForeColor = Color.FromArgb(27, 46, 76)
            };
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Estado", HeaderText = "Estado", ValueType = typeof(string) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Reserva", HeaderText = "Reserva", ValueType = typeof(string) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Diff", HeaderText = "Diff", ValueType = typeof(decimal) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "%Diff", HeaderText = "%Diff", ValueType = typeof(decimal) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Modificación", HeaderText = "Modificación", ValueType = typeof(DateTime) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nota", HeaderText = "Nota", ValueType = typeof(string) });
            foreach (DataGridViewColumn added in grid.Columns)
            {
                DisplayFormats.ApplyReservationColumn(added);
            }
            grid.Columns["Estado"].Visible = false;
            DisplayFormats.AttachReservationGrid(grid);
            // Rows 0–3 cover cancelled, confirmed, sold and blank states; row 0 is reused below by
            // rewriting its Estado cell.
            grid.Rows.Add("Cancelled", "SYN-CANCELLED", -22.64m, 0.1m, new DateTime(2026, 10, 5), null);
            grid.Rows.Add("Confirmed", "SYN-CONFIRMED", -5m, 0.1m, new DateTime(2026, 10, 5), "synthetic");
            grid.Rows.Add("Sold", "SYN-SOLD", 1m, 0.1m, new DateTime(2026, 10, 5), "");
            grid.Rows.Add("", "SYN-EMPTY", 1m, 0.1m, new DateTime(2026, 10, 5), "");
            grid.CreateControl();

            var cancelled = grid.Rows[0];
            var confirmed = grid.Rows[1];
            Check(checks, RowHasColors(grid, cancelled, Cancelled, CancelledSelected),
                "cancelada aplica el fondo rojo suave a toda la fila y su selección");
            var difference = grid.FormattedStyle(cancelled.Cells["Diff"]);
            Check(checks, Same(difference.ForeColor, Color.Red)
                && Same(difference.SelectionForeColor, Color.Red)
                && Convert.ToString(cancelled.Cells["%Diff"].FormattedValue, CultureInfo.CurrentCulture) == "iva",
                "Diff negativa conserva texto rojo y %Diff conserva iva sobre el fondo de estado");
            Check(checks, RowHasColors(grid, confirmed, Confirmed, ConfirmedSelected),
                "Confirmed aplica el fondo celeste suave a toda la fila y su selección");
            // Spacing and case variants each reuse row 0; recognizedAll only stays true if every
            // variant yields the cancelled colors.
            string[] cancelledForms = { " CANCELED ", "Cancelada", "Cancelado" };
            bool recognizedAll = true;
            foreach (string form in cancelledForms)
            {
                cancelled.Cells["Estado"].Value = form;
                recognizedAll = recognizedAll && RowHasColors(grid, cancelled, Cancelled, CancelledSelected);
            }
            Check(checks, recognizedAll, "cancelled, canceled y sus formas en español se reconocen sin distinguir mayúsculas ni espacios");
            cancelled.Cells["Estado"].Value = "Confirmada";
            Check(checks, RowHasColors(grid, cancelled, Confirmed, ConfirmedSelected),
                "Confirmada usa el tono celeste confirmado");
            // Each style is captured right after setting the state, since later writes to the same
            // cell change what the handlers produce.
            cancelled.Cells["Estado"].Value = "Sold";
            var sold = grid.FormattedStyle(cancelled.Cells["Reserva"]);
            cancelled.Cells["Estado"].Value = " ";
            var empty = grid.FormattedStyle(cancelled.Cells["Reserva"]);
            cancelled.Cells["Estado"].Value = "Confirmado";
            var confirmado = grid.FormattedStyle(cancelled.Cells["Reserva"]);
            Check(checks, Same(sold.BackColor, grid.DefaultCellStyle.BackColor)
                && Same(sold.SelectionBackColor, grid.DefaultCellStyle.SelectionBackColor)
                && Same(empty.BackColor, grid.DefaultCellStyle.BackColor)
                && Same(confirmado.BackColor, grid.DefaultCellStyle.BackColor),
                "Sold, estado vacío y Confirmado conservan los fondos originales");
            Check(checks, RowHasColors(grid, grid.Rows[2], grid.DefaultCellStyle.BackColor, grid.DefaultCellStyle.SelectionBackColor)
                && RowHasColors(grid, grid.Rows[3], grid.DefaultCellStyle.BackColor, grid.DefaultCellStyle.SelectionBackColor),
                "filas Sold y sin estado permanecen neutrales");
            // The column is added after the rows exist and is hidden, to check that a hidden
            // column still controls underlining across the whole row.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Member Num", ValueType = typeof(string), Visible = false });
            cancelled.Cells["Estado"].Value = "Cancelled";
            cancelled.Cells["Member Num"].Value = "000123";
            Check(checks, cancelled.Cells.Cast<DataGridViewCell>().All(
                delegate(DataGridViewCell cell) { return grid.FormattedStyle(cell).Font.Underline; }),
                "Member Num oculto subraya todos los campos de su fila");
            var combined = grid.FormattedStyle(cancelled.Cells["Diff"]);
            var percent = grid.FormattedStyle(cancelled.Cells["%Diff"]);
            Check(checks, percent.Font.Bold && percent.Font.Underline && Same(combined.ForeColor, Color.Red)
                && Same(combined.BackColor, Cancelled),
                "subrayado convive con iva en negrita, diferencia roja y fondo cancelado");
            Check(checks, !grid.FormattedStyle(confirmed.Cells["Reserva"]).Font.Underline,
                "la fila sin Member Num conserva su fuente sin subrayado");
            // A value of only spaces must count as no member number.
            cancelled.Cells["Member Num"].Value = " ";
            Check(checks, !grid.FormattedStyle(cancelled.Cells["Reserva"]).Font.Underline,
                "quitar Member Num limpia el subrayado sin alterar datos");
            grid.Columns.Remove("Member Num");
            // The replacement column's name differs in case and has a trailing space; the check
            // also expects the leading zeros of the stored string to survive.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "member num ", ValueType = typeof(string) });
            cancelled.Cells["member num "].Value = "000456";
            Check(checks, grid.FormattedStyle(cancelled.Cells["Reserva"]).Font.Underline
                && Convert.ToString(cancelled.Cells["member num "].Value) == "000456",
                "nuevo esquema reconoce Member Num con mayúsculas/espacios y conserva ceros iniciales");
        }
        // passed is only reached after every check succeeded; count equals the number of checks
        // run.
        return new Dictionary<string, object> { { "passed", true }, { "checks", checks }, { "count", checks.Count } };
    }

    sealed class TestGrid : DataGridView
    {
        public DataGridViewCellStyle FormattedStyle(DataGridViewCell cell)
        {
            // The inherited style is cloned so handlers can change it without altering the style
            // the cell shares with its row, column or grid.
            var inherited = cell.InheritedStyle.Clone();
            var args = new DataGridViewCellFormattingEventArgs(cell.ColumnIndex, cell.RowIndex,
                cell.Value, cell.FormattedValueType, inherited);
            // Raises CellFormatting directly, so the returned style is what the attached handlers
            // produce without painting the grid.
            OnCellFormatting(args);
            return args.CellStyle;
        }
    }

    static bool RowHasColors(TestGrid grid, DataGridViewRow row, Color back, Color selected)
    {
        // True only when every cell, including hidden ones, has both the expected normal and
        // selected background.
        return row.Cells.Cast<DataGridViewCell>().All(delegate(DataGridViewCell cell) {
            var style = grid.FormattedStyle(cell);
            return Same(style.BackColor, back) && Same(style.SelectionBackColor, selected);
        });
    }
}
}
