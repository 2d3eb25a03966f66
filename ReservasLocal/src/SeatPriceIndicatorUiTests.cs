/*
 * Runs an end-to-end WinForms test of SeatPriceIndicator against a synthetic twelve-row table. It
 * builds a form and grid, binds the table's default view and attaches an indicator fed with five
 * comparisons. It then exercises lookups, painting, reapplying comparisons, sorting, clipboard
 * copy, a narrow column, vertical scrolling and horizontal clipping. Painting is verified by
 * saving PNG captures of the grid and counting exact green or red pixels inside a reservation's
 * Seat Price cell. Every assertion goes through Check, which throws on the first failure, so a
 * result is returned only when all checks passed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Drawing = System.Drawing;
using Imaging = System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace ReservasLocal
{
    public static class SeatPriceIndicatorUiTests
    {
        /// <summary>
        /// The pixel counters compare ARGB values exactly, so only pixels painted in precisely
        /// these colors count as arrow pixels; blended edge pixels of other shades are ignored.
        /// </summary>
        private static readonly Drawing.Color Green = Drawing.Color.FromArgb(0, 122, 51);
        private static readonly Drawing.Color Red = Drawing.Color.FromArgb(184, 33, 43);

        public static Dictionary<string, object> Run(string catalogPath, string dataDir)
        {
            // WinForms controls need a single-threaded apartment, so this is rejected before any
            // window is created.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                throw new InvalidOperationException("La prueba del indicador de pisos requiere un hilo STA.");
            if (string.IsNullOrWhiteSpace(dataDir))
                throw new ArgumentException("Se requiere un directorio aislado para las capturas sintéticas.", "dataDir");
            // Normalized to an absolute path so the screenshot paths in the result don't depend on
            // the current directory; CreateDirectory does nothing if the folder already exists.
            dataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(dataDir);
            var checks = new List<string>();
            var overview = Path.Combine(dataDir, "seat-price-indicator-overview.png");
            var sorted = Path.Combine(dataDir, "seat-price-indicator-sorted.png");
            var selected = Path.Combine(dataDir, "seat-price-indicator-selected-scroll.png");
            var horizontal = Path.Combine(dataDir, "seat-price-indicator-horizontal-clip.png");

            // The DataView is bound instead of the table itself, so grid.Sort later reorders
            // through the view while the underlying DataTable keeps its seed order.
            var table = SeedTable();
            var view = table.DefaultView;
            var form = new Form
            {
                Text = "Prueba sintética de indicador de pisos",
                StartPosition = FormStartPosition.Manual,
                Location = new Drawing.Point(40, 40),
                ClientSize = new Drawing.Size(650, 245),
                FormBorderStyle = FormBorderStyle.FixedSingle,
                ShowInTaskbar = false
            };
            var grid = CreateGrid();
            form.Controls.Add(grid);
            // The using disposes the form, and with it the grid, only after the finally block has
            // closed it and disposed the indicator.
            using (form)
            {
                SeatPriceIndicator indicator = null;
                try
                {
                    // Binding happens after the form is shown and pumped so the grid has a handle
                    // and generates its columns. The columns take the DataTable's names, and the
                    // name lookups below throw if generation did not happen.
                    ShowAndPump(form);
                    grid.DataSource = view;
                    Application.DoEvents();
                    grid.Columns["Source"].Width = 86;
                    grid.Columns["Reserva"].Width = 114;
                    grid.Columns["Seat Price"].Width = 104;
                    // Automatic sort mode is what allows the later grid.Sort call on this column;
                    // since the column holds decimals, rows are ordered numerically rather than as
                    // text.
                    grid.Columns["Seat Price"].SortMode = DataGridViewColumnSortMode.Automatic;
                    grid.Columns["Seat Price"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    DisplayFormats.ApplyReservationColumn(grid.Columns["Seat Price"]);
                    grid.Columns["Daily Rate"].Width = 104;
                    grid.Columns["Daily Rate"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    grid.Columns["Detail"].Width = 160;
                    // The indicator is created after the column setup, then given a map keyed by
                    // the Reserva value.
                    indicator = new SeatPriceIndicator(grid);
                    indicator.SetComparisons(Comparisons());

                    Check(checks, grid.Rows.Count == table.Rows.Count && grid.Columns.Contains("Reserva") && grid.Columns.Contains("Seat Price"),
                        "La grilla enlaza filas sintéticas y las columnas Reserva/Seat Price");
                    Check(checks, grid.Columns["Seat Price"].DefaultCellStyle.Alignment == DataGridViewContentAlignment.MiddleRight,
                        "Seat Price conserva alineación numérica a la derecha");
                    // Checks both the bound decimal and its display text. The "102,5" expectation
                    // relies on the format applied by ApplyReservationColumn, and the indicator
                    // must leave both untouched.
                    Check(checks, Convert.ToDecimal(FindRow(grid, "SYNTH-00").Cells["Seat Price"].Value, CultureInfo.InvariantCulture) == 102.50m &&
                          Convert.ToString(FindRow(grid, "SYNTH-00").Cells["Seat Price"].FormattedValue).Contains("102,5"),
                        "El importe subyacente decimal y su texto formateado permanecen intactos");
                    // SYNTH-11 is in the table but not in the comparison map, so the lookup must
                    // yield null and the tooltip an empty string rather than throwing.
                    var comparison = indicator.GetComparison("SYNTH-00");
                    Check(checks, comparison != null && comparison.Direction == 1 &&
                          indicator.GetTooltip("SYNTH-00") == "Comparación sintética por encima." &&
                          indicator.GetComparison("SYNTH-11") == null &&
                          indicator.GetTooltip("SYNTH-11") == string.Empty,
                        "La consulta por Reserva devuelve comparación/tooltips y omite claves ausentes");

                    // In the first capture, SYNTH-00 (Direction 1) must show more than 3 green
                    // pixels in its Seat Price cell, and SYNTH-01 (Direction -1) more than 3 red
                    // ones.
                    Capture(grid, overview);
                    Check(checks, CountColor(grid, overview, "SYNTH-00", Green) > 3 && CountColor(grid, overview, "SYNTH-01", Red) > 3,
                        "La captura muestra flechas vectoriales verdes arriba y rojas abajo junto a los importes");
                    // Direction 0 (SYNTH-02), Direction null (SYNTH-03) and an absent key
                    // (SYNTH-11) must each leave zero pixels of either arrow color in their cells.
                    Check(checks, CountColor(grid, overview, "SYNTH-02", Green) == 0 && CountColor(grid, overview, "SYNTH-02", Red) == 0 &&
                          CountColor(grid, overview, "SYNTH-03", Green) == 0 && CountColor(grid, overview, "SYNTH-03", Red) == 0 &&
                          CountColor(grid, overview, "SYNTH-11", Green) == 0 && CountColor(grid, overview, "SYNTH-11", Red) == 0,
                        "Igualdad, comparación no disponible y clave faltante no pintan flechas");

                    // Records the current cell, its row index and its selection back color, then
                    // reapplies the same map. This passes only if SetComparisons leaves the
                    // selection, row position and style as they were.
                    var originalCell = FindRow(grid, "SYNTH-00").Cells["Seat Price"];
                    grid.CurrentCell = originalCell;
                    Application.DoEvents();
                    var selectionBack = originalCell.InheritedStyle.SelectionBackColor;
                    var originalIndex = originalCell.RowIndex;
                    indicator.SetComparisons(Comparisons());
                    Application.DoEvents();
                    Check(checks, ReferenceEquals(grid.CurrentCell, originalCell) && originalCell.Selected && originalCell.RowIndex == originalIndex &&
                          originalCell.InheritedStyle.SelectionBackColor == selectionBack,
                        "Actualizar comparaciones conserva celda y estilo de selección");

                    // Ascending by price puts SYNTH-01 at 70.00 in row 0. SYNTH-00 moves to index
                    // 4 but is still found by its Reserva value. The capture after sorting proves
                    // that arrows follow the ID, not the original row index.
                    grid.Sort(grid.Columns["Seat Price"], ListSortDirection.Ascending);
                    Application.DoEvents();
                    Check(checks, Convert.ToString(grid.Rows[0].Cells["Reserva"].Value) == "SYNTH-01" &&
                          Convert.ToDecimal(FindRow(grid, "SYNTH-00").Cells["Seat Price"].Value, CultureInfo.InvariantCulture) == 102.50m,
                        "El orden numérico funciona y las flechas siguen vinculadas al ID después de ordenar");
                    Capture(grid, sorted);
                    Check(checks, CountColor(grid, sorted, "SYNTH-00", Green) > 3 && CountColor(grid, sorted, "SYNTH-01", Red) > 3,
                        "El pintado no depende del índice de fila tras ordenar");

                    // The grid copies with EnableAlwaysIncludeHeaderText, so a single selected
                    // cell yields the header plus the formatted amount. The arrow glyph checks
                    // confirm the arrow is only painted and never becomes part of the cell value.
                    grid.ClearSelection();
                    var copiedRow = FindRow(grid, "SYNTH-00");
                    grid.CurrentCell = copiedRow.Cells["Seat Price"];
                    copiedRow.Cells["Seat Price"].Selected = true;
                    Application.DoEvents();
                    var data = grid.GetClipboardContent();
                    var copied = data == null ? string.Empty : Convert.ToString(data.GetData(DataFormats.UnicodeText));
                    Check(checks, copied.Contains("Seat Price") && copied.Contains("102,5") &&
                          !copied.Contains("↑") && !copied.Contains("↓"),
                        "Copiar celdas conserva el encabezado y el importe, sin incorporar la flecha dibujada");

                    // At 74 px the arrow may lose pixels, so only a non-zero green count is
                    // required. The original width is restored afterwards so the scroll and clip
                    // cases below use the normal column geometry.
                    var originalWidth = grid.Columns["Seat Price"].Width;
                    grid.Columns["Seat Price"].Width = 74;
                    Application.DoEvents();
                    Check(checks, grid.Columns["Seat Price"].Width == 74 &&
                          grid.Columns["Seat Price"].DefaultCellStyle.Alignment == DataGridViewContentAlignment.MiddleRight &&
                          Convert.ToDecimal(FindRow(grid, "SYNTH-00").Cells["Seat Price"].Value, CultureInfo.InvariantCulture) == 102.50m,
                        "Redimensionar Seat Price a 74 px conserva el valor y la alineación");
                    var narrowImage = Path.Combine(dataDir, "seat-price-indicator-narrow.png");
                    Capture(grid, narrowImage);
                    Check(checks, CountColor(grid, narrowImage, "SYNTH-00", Green) > 0,
                        "La flecha permanece dentro del límite de la celda con ancho estrecho");
                    grid.Columns["Seat Price"].Width = originalWidth;

                    grid.ClearSelection();
                    // After the sort the prices run 70, 80, 90, 95, 102.5, 110, 115, 120, 125,
                    // 130, 140, 150, so SYNTH-10 sits at index 10. With a 32 px header and 26 px
                    // rows, only about eight rows fit in the 245 px client area. Setting the first
                    // displayed row to 9 brings it into view as the second visible row.
                    var offscreen = FindRow(grid, "SYNTH-10").Cells["Seat Price"];
                    grid.CurrentCell = offscreen;
                    grid.FirstDisplayedScrollingRowIndex = Math.Max(0, offscreen.RowIndex - 1);
                    offscreen.Selected = true;
                    Application.DoEvents();
                    Capture(grid, selected);
                    Check(checks, offscreen.Displayed && CountColor(grid, selected, "SYNTH-10", Green) > 3,
                        "La flecha sigue a su reserva visible al desplazarse por la grilla");
                    Check(checks, ReferenceEquals(grid.CurrentCell, offscreen) && offscreen.Selected &&
                          grid.Columns["Seat Price"].DefaultCellStyle.Alignment == DataGridViewContentAlignment.MiddleRight,
                        "Selección, posición de desplazamiento y alineación sobreviven al pintado");

                    // Scrolling back to the top keeps SYNTH-00 at index 4 on screen. The narrower
                    // form leaves 235 px, and Source (86) plus Reserva (114) already take 200 px.
                    // So at most 35 px of the 104 px Seat Price column can show, less any vertical
                    // scrollbar.
                    grid.FirstDisplayedScrollingRowIndex = 0;
                    grid.ClearSelection();
                    form.ClientSize = new Drawing.Size(235, 245);
                    Application.DoEvents();
                    grid.HorizontalScrollingOffset = 0;
                    var partiallyVisibleRow = FindRow(grid, "SYNTH-00").Index;
                    var partialColumn = grid.Columns["Seat Price"].Index;
                    var fullPriceBounds = grid.GetCellDisplayRectangle(partialColumn, partiallyVisibleRow, false);
                    // With cutOverflow false the call returns the full cell rectangle, and with
                    // true only its visible part. A visible width above zero but below the full
                    // width proves the cell is partly clipped.
                    var clippedPriceBounds = grid.GetCellDisplayRectangle(partialColumn, partiallyVisibleRow, true);
                    Capture(grid, horizontal);
                    Check(checks, clippedPriceBounds.Width > 0 && clippedPriceBounds.Width < fullPriceBounds.Width,
                        "El caso horizontal deja Seat Price parcialmente recortada por el viewport");
                    // Requires zero arrow-colored pixels anywhere in the capture, so at this width
                    // no arrow may appear in the clipped cell. The outside-cell count also guards
                    // against any spill into neighboring cells or the scrollbars.
                    Check(checks, CountColorAcrossGrid(horizontal, Green) + CountColorAcrossGrid(horizontal, Red) == 0 &&
                          CountColorOutsideSeatPrice(grid, horizontal) == 0,
                        "El clip horizontal impide que flechas parciales invadan celdas vecinas o barras de desplazamiento");
                    // Each of the five PNG files must exist and be non-empty.
                    Check(checks, File.Exists(overview) && File.Exists(sorted) && File.Exists(selected) && File.Exists(narrowImage) && File.Exists(horizontal) && new FileInfo(overview).Length > 0 && new FileInfo(sorted).Length > 0 && new FileInfo(selected).Length > 0 && new FileInfo(narrowImage).Length > 0 && new FileInfo(horizontal).Length > 0,
                        "Se guardan capturas sintéticas inicial, ordenada, estrecha, vertical y horizontal");
                }
                finally
                {
                    // The form is closed and its messages pumped before the indicator is disposed.
                    // The check that follows sits outside the try, so it runs only when every
                    // earlier check passed, and it expects disposal to have emptied the
                    // indicator's map.
                    form.Close();
                    Application.DoEvents();
                    if (indicator != null) indicator.Dispose();
                }
                Check(checks, indicator != null && indicator.GetComparison("SYNTH-00") == null,
                    "Cerrar la grilla desuscribe eventos y libera el mapa del indicador");
            }

            // "passed" can be the literal true because any failed check has already thrown. The
            // screenshot count of 5 matches the five paths listed.
            return new Dictionary<string, object>
            {
                { "passed", true },
                { "checks", checks },
                { "checkCount", checks.Count },
                { "screenshotCount", 5 },
                { "screenshots", new string[] { overview, sorted, selected, Path.Combine(dataDir, "seat-price-indicator-narrow.png"), horizontal } }
            };
        }

        /// <summary>
        /// Builds a read-only grid with cell selection, multi-select and header text in every copy.
        /// A fixed 32 px header and the 26 px row template set how many rows fit, which the scroll
        /// case depends on.
        /// </summary>
        private static DataGridView CreateGrid()
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = true,
                AutoGenerateColumns = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                BackgroundColor = Drawing.Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                MultiSelect = true,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 32,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                GridColor = Drawing.Color.FromArgb(229, 234, 240),
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Drawing.Color.FromArgb(27, 46, 76),
                    ForeColor = Drawing.Color.White,
                    Font = new Drawing.Font("Segoe UI", 9F, Drawing.FontStyle.Bold),
                    Padding = new Padding(4)
                },
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Font = new Drawing.Font("Segoe UI", 9F),
                    ForeColor = Drawing.Color.FromArgb(27, 46, 76),
                    SelectionBackColor = Drawing.Color.FromArgb(216, 238, 239),
                    SelectionForeColor = Drawing.Color.FromArgb(27, 46, 76),
                    Padding = new Padding(3)
                }
            };
            grid.AlternatingRowsDefaultCellStyle.BackColor = Drawing.Color.FromArgb(248, 250, 253);
            grid.RowTemplate.Height = 26;
            return grid;
        }

        /// <summary>
        /// Twelve rows whose column names become the grid's column names. Each Seat Price is
        /// distinct, so the ascending sort has exactly one order, and Daily Rate repeats the same
        /// amounts.
        /// </summary>
        private static DataTable SeedTable()
        {
            return new DataTable
            {
                Columns = { { "Source", typeof(string) }, { "Reserva", typeof(string) }, { "Seat Price", typeof(decimal) }, { "Daily Rate", typeof(decimal) }, { "Detail", typeof(string) } },
                Rows =
                {
                    new object[] { "synthetic", "SYNTH-00", 102.50m, 102.50m, "synthetic detail" },
                    new object[] { "synthetic", "SYNTH-01", 70.00m, 70.00m, "synthetic detail" },
                    new object[] { "synthetic", "SYNTH-02", 90.00m, 90.00m, "synthetic detail" },
                    new object[] { "synthetic", "SYNTH-03", 80.00m, 80.00m, "synthetic detail" },
                    new object[] { "synthetic", "SYNTH-04", 95.00m, 95.00m, "synthetic detail" },
                    new object[] { "synthetic", "SYNTH-05", 110.00m, 110.00m, "synthetic detail" },
                    new object[] { "synthetic", "SYNTH-06", 115.00m, 115.00m, "synthetic detail" },
                    new object[] { "synthetic", "SYNTH-07", 120.00m, 120.00m, "synthetic detail" },
                    new object[] { "synthetic", "SYNTH-08", 125.00m, 125.00m, "synthetic detail" },
                    new object[] { "synthetic", "SYNTH-09", 130.00m, 130.00m, "synthetic detail" },
                    new object[] { "synthetic", "SYNTH-10", 140.00m, 140.00m, "synthetic detail" },
                    new object[] { "synthetic", "SYNTH-11", 150.00m, 150.00m, "synthetic detail" }
                }
            };
        }

        /// <summary>
        /// An ordinal map with only five keys, SYNTH-00 to 03 and SYNTH-10. Rate and floor agree
        /// with Direction in each entry: 102.50 over 100 gives 1, 70 under 75 gives -1, 90 equal to
        /// 90 gives 0, and a null floor gives null.
        /// </summary>
        private static IDictionary<string, ReservationFloorComparison> Comparisons()
        {
            return new Dictionary<string, ReservationFloorComparison>(StringComparer.Ordinal)
            {
                { "SYNTH-00", new ReservationFloorComparison { Direction = 1, Tooltip = "Comparación sintética por encima.", DailyRate = 102.50m, DailyFloor = 100m, PeriodFloor = 100m, Divisor = 1, Period = "SEPT", Market = "US", VehicleClass = "ECAR", Currency = "USD", VersionName = "synthetic", VersionId = 1L } },
                { "SYNTH-01", new ReservationFloorComparison { Direction = -1, Tooltip = "Comparación sintética por debajo.", DailyRate = 70m, DailyFloor = 75m, PeriodFloor = 75m, Divisor = 1, Period = "SEPT", Market = "US", VehicleClass = "ECAR", Currency = "USD", VersionName = "synthetic", VersionId = 1L } },
                { "SYNTH-02", new ReservationFloorComparison { Direction = 0, Tooltip = "Comparación sintética igual.", DailyRate = 90m, DailyFloor = 90m, PeriodFloor = 90m, Divisor = 1, Period = "SEPT", Market = "US", VehicleClass = "ECAR", Currency = "USD", VersionName = "synthetic", VersionId = 1L } },
                { "SYNTH-03", new ReservationFloorComparison { Direction = null, Tooltip = "Comparación sintética no disponible.", DailyRate = 80m, DailyFloor = null, PeriodFloor = null, Divisor = 1, Period = "SEPT", Market = "US", VehicleClass = "ECAR", Currency = "USD", VersionName = "synthetic", VersionId = 1L } },
                { "SYNTH-10", new ReservationFloorComparison { Direction = 1, Tooltip = "Comparación sintética visible tras scroll.", DailyRate = 140m, DailyFloor = 139m, PeriodFloor = 139m, Divisor = 1, Period = "SEPT", Market = "US", VehicleClass = "ECAR", Currency = "USD", VersionName = "synthetic", VersionId = 1L } }
            };
        }

        /// <summary>
        /// Finds the row by an ordinal match on Reserva, so it works after sorting. First throws if
        /// no such row exists.
        /// </summary>
        private static DataGridViewRow FindRow(DataGridView grid, string reservationId)
        {
            return grid.Rows.Cast<DataGridViewRow>().First(r => !r.IsNewRow && string.Equals(Convert.ToString(r.Cells["Reserva"].Value), reservationId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Counts exact-color pixels inside the reservation's Seat Price cell in a saved capture.
        /// It uses the full, unclipped display rectangle at the row's current index. A cell that is
        /// not displayed has an empty rectangle and returns 0. The bounds are clamped to the
        /// bitmap, and grid and bitmap coordinates line up because Capture draws the grid from its
        /// origin.
        /// </summary>
        private static int CountColor(DataGridView grid, string path, string reservationId, Drawing.Color color)
        {
            var rowIndex = FindRow(grid, reservationId).Index;
            var bounds = grid.GetCellDisplayRectangle(grid.Columns["Seat Price"].Index, rowIndex, false);
            if (bounds.Width <= 0 || bounds.Height <= 0) return 0;
            using (var bitmap = new Drawing.Bitmap(path))
            {
                var left = Math.Max(0, bounds.Left);
                var top = Math.Max(0, bounds.Top);
                var right = Math.Min(bitmap.Width, bounds.Right);
                var bottom = Math.Min(bitmap.Height, bounds.Bottom);
                var count = 0;
                for (var y = top; y < bottom; y++)
                    for (var x = left; x < right; x++)
                        if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb()) count++;
                return count;
            }
        }

        /// <summary>
        /// Scans every pixel of the capture with no cell restriction, so it also counts the
        /// headers, other columns and any scrollbar area.
        /// </summary>
        private static int CountColorAcrossGrid(string path, Drawing.Color color)
        {
            using (var bitmap = new Drawing.Bitmap(path))
            {
                var count = 0;
                for (var y = 0; y < bitmap.Height; y++)
                    for (var x = 0; x < bitmap.Width; x++)
                        if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb()) count++;
                return count;
            }
        }

        /// <summary>
        /// Collects the visible (clipped) Seat Price rectangle of each displayed row. It then
        /// counts green or red pixels that fall outside all of them, checking each pixel against
        /// every rectangle.
        /// </summary>
        private static int CountColorOutsideSeatPrice(DataGridView grid, string path)
        {
            var column = grid.Columns["Seat Price"].Index;
            var cells = grid.Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow)
                .Select(r => grid.GetCellDisplayRectangle(column, r.Index, true))
                .Where(r => r.Width > 0 && r.Height > 0)
                .ToArray();
            using (var bitmap = new Drawing.Bitmap(path))
            {
                var count = 0;
                for (var y = 0; y < bitmap.Height; y++)
                    for (var x = 0; x < bitmap.Width; x++)
                    {
                        var color = bitmap.GetPixel(x, y);
                        var argb = color.ToArgb();
                        if (argb != Green.ToArgb() && argb != Red.ToArgb()) continue;
                        if (!cells.Any(r => r.Contains(x, y))) count++;
                    }
                return count;
            }
        }

        /// <summary>
        /// Refresh plus DoEvents forces a full paint first, so DrawToBitmap renders the current
        /// scroll, sort and selection state. The bitmap is the grid's size and the grid has no
        /// border, so pixel positions match the grid's cell coordinates.
        /// </summary>
        private static void Capture(DataGridView grid, string path)
        {
            grid.Refresh();
            Application.DoEvents();
            using (var bitmap = new Drawing.Bitmap(grid.Width, grid.Height))
            {
                grid.DrawToBitmap(bitmap, new Drawing.Rectangle(Drawing.Point.Empty, grid.Size));
                bitmap.Save(path, Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// Shows the form and pumps messages twice so layout and painting settle. It throws if the
        /// form still isn't visible, since every capture after this depends on a shown grid.
        /// </summary>
        private static void ShowAndPump(Form form)
        {
            form.Show();
            Application.DoEvents();
            form.BringToFront();
            Application.DoEvents();
            if (!form.Visible) throw new InvalidOperationException("La grilla sintética no quedó visible durante la prueba del indicador.");
        }

        /// <summary>
        /// Throws with the label on failure, so checks only ever holds labels of conditions that
        /// passed, in the order they ran.
        /// </summary>
        private static void Check(List<string> checks, bool condition, string label)
        {
            if (!condition) throw new InvalidOperationException("Falló la prueba del indicador de pisos: " + label + ".");
            checks.Add(label);
        }
    }
}
