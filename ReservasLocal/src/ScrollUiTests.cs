/*
 * Runs an end-to-end check of the reservation grid's sorting, paging and horizontal scrolling, and
 * paints price-direction arrows in grid cells. ScrollUiTests seeds 137 synthetic reservations into
 * a new SQLite store and opens MainForm over it. It then uses reflection to reach the form's
 * private grid, label, search box, timer and methods. Each step asserts through Check, which
 * throws on the first failure, so a returned result means every check passed. SeatPriceIndicator
 * hooks a DataGridView's CellPainting, looks up a comparison by the row's "Reserva" value, and
 * draws an up or down arrow left of the "Seat Price" text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ReservasLocal
{
    public static class ScrollUiTests
    {
        /// <summary>
        /// Used as the ReportDate of the synthetic import batch.
        /// </summary>
        private static readonly DateTime ReferenceDate = new DateTime(2026, 9, 30);
        /// <summary>
        /// 137 rows give one full page of 100 and a second page of 37, which the paging checks
        /// below rely on.
        /// </summary>
        private const int RowCount = 137;

        /// <summary>
        /// Requires an STA thread, an existing catalog file and a directory with no scroll.sqlite
        /// yet. Returns passed, the list of check labels in the order they passed, and the row
        /// count.
        /// </summary>
        public static Dictionary<string, object> Run(string catalogPath, string outputDir)
        {
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                throw new InvalidOperationException("La prueba de desplazamiento requiere un hilo STA.");
            if (string.IsNullOrWhiteSpace(catalogPath) || !File.Exists(catalogPath))
                throw new FileNotFoundException("No se encontró el catálogo para la prueba de desplazamiento.", catalogPath);
            if (string.IsNullOrWhiteSpace(outputDir))
                throw new ArgumentException("Se requiere un directorio aislado para la prueba.", "outputDir");

            outputDir = Path.GetFullPath(outputDir);
            Directory.CreateDirectory(outputDir);
            var db = Path.Combine(outputDir, "scroll.sqlite");
            // Refuses to reuse a database so that the count checks see only the seeded rows.
            if (File.Exists(db))
                throw new IOException("La prueba de desplazamiento exige una base nueva; ya existe scroll.sqlite en el directorio indicado.");

            var checks = new List<string>();
            var rows = SeedReservations();
            using (var store = new Store(db))
            {
                var batch = new ImportBatch
                {
                    Rows = rows, FileName = "scroll-ui-synthetic.xlsx", FileHash = CoreCodec.Hash("scroll-ui-synthetic-seed-v1"),
                    Sheet = "Synthetic", ReportDate = ReferenceDate
                };
                var preview = store.Commit(batch);
                // Checks both the commit preview and a fresh read from the store, so a preview
                // that counts rows the store did not keep would fail here.
                Check(checks, preview.CanCommit && preview.NewCount == RowCount && store.GetReservations().Count == RowCount,
                    "Base nueva contiene 137 reservas sintéticas");
                Check(checks, store.GetReservations().All(r => string.IsNullOrEmpty(r.FirstName) && string.IsNullOrEmpty(r.LastName)),
                    "Las reservas sintéticas no contienen datos personales");

                var catalog = new Catalog(catalogPath);
                using (var form = new MainForm(store, catalog, db))
                {
                    // After this call the form is visible and has navigated to the "cumulative"
                    // view, which is expected to fill the grid.
                    ShowAndPump(form);
                    var grid = GetField<DataGridView>(form, "grid");
                    Check(checks, grid.Rows.Count == 100, "La grilla pagina la base global en bloques de 100 filas");
                    Check(checks, grid.Columns.Contains("Order Key") && grid.Columns.Contains("Secondary Key"), "Las columnas sintéticas de orden están disponibles");

                    // Build a meaningful custom layout: resize and move persisted columns,
                    // hide one, and then force a horizontal viewport whose first displayed
                    // column is partially clipped. This is the regression state.
                    var hidden = grid.Columns["Campo oculto"];
                    // The hidden column still gets a width and a display index; CheckLayout later
                    // confirms these survive sorting even while the column is not shown.
                    hidden.Visible = false;
                    hidden.Width = 183;
                    hidden.DisplayIndex = 2;
                    grid.Columns["Secondary Key"].Width = 207;
                    // Moves both sort keys to display positions 12 and 13, so reaching them needs
                    // horizontal scrolling past the other columns.
                    grid.Columns["Order Key"].DisplayIndex = 12;
                    grid.Columns["Secondary Key"].DisplayIndex = 13;
                    Check(checks, CheckLayout(grid), "La grilla adopta visibilidad, orden y anchos personalizados");
                    SetPartialOffset(grid);
                    // Records the exact pixel offset before the click; the check after the click
                    // requires the same value, not just the same first column.
                    int originalOffset = grid.HorizontalScrollingOffset;
                    ClickHeader(grid, "Order Key");
                    Application.DoEvents();
                    Check(checks, grid.HorizontalScrollingOffset == originalOffset, "El clic ascendente conserva el desplazamiento horizontal exacto con una columna recortada");
                    Check(checks, grid.Columns["Order Key"].HeaderCell.SortGlyphDirection == SortOrder.Ascending, "La cabecera muestra el indicador ascendente");
                    // Order Key is 137 - i, so ascending order puts SYNTH-136 first and SYNTH-037
                    // at row 99. This shows the sort ran over all 137 rows, not only the page that
                    // was showing.
                    Check(checks, CheckFirstPage(grid, 136, 37), "La ordenación ascendente abarca las 137 filas antes de paginar");
                    Check(checks, CheckLayout(grid), "El orden, la visibilidad y los anchos personalizados sobreviven a la ordenación ascendente");

                    SetPartialOffset(grid);
                    int descendingStart = grid.HorizontalScrollingOffset;
                    ClickHeader(grid, "Order Key");
                    Application.DoEvents();
                    Check(checks, grid.HorizontalScrollingOffset == descendingStart, "El clic descendente conserva el desplazamiento horizontal exacto");
                    Check(checks, grid.Columns["Order Key"].HeaderCell.SortGlyphDirection == SortOrder.Descending, "La cabecera muestra el indicador descendente");
                    // A second click on the same header flips to descending, so SYNTH-000 (key
                    // 137) leads.
                    Check(checks, CheckFirstPage(grid, 0, 99), "La ordenación descendente abarca las 137 filas antes de paginar");
                    Check(checks, CheckLayout(grid), "El diseño personalizado sobrevive a la ordenación descendente");

                    SetPartialOffset(grid);
                    int switchStart = grid.HorizontalScrollingOffset;
                    ClickHeader(grid, "Secondary Key");
                    Application.DoEvents();
                    Check(checks, grid.HorizontalScrollingOffset == switchStart, "Cambiar de columna conserva el desplazamiento horizontal exacto");
                    Check(checks, grid.Columns["Secondary Key"].HeaderCell.SortGlyphDirection == SortOrder.Ascending, "La nueva columna inicia con indicador ascendente");
                    // Secondary Key equals i, so ascending gives SYNTH-000 through SYNTH-099 on
                    // page one.
                    Check(checks, CheckFirstPage(grid, 0, 99), "La nueva clave ordena globalmente antes de mostrar la primera página");
                    Check(checks, CheckLayout(grid), "El diseño personalizado sobrevive al cambio de clave");

                    var next = FindButton(form, "Siguiente");
                    if (next == null) throw new InvalidOperationException("No se encontró el botón Siguiente durante la prueba de desplazamiento.");
                    next.PerformClick();
                    Application.DoEvents();
                    // With the Secondary Key order, page two holds the remaining 37 rows starting
                    // at SYNTH-100, and the label reports 2 pages because 137 rows at 100 per page
                    // need two.
                    Check(checks, grid.Rows.Count == 37 && FirstReservation(grid) == "SYNTH-100" && GetField<Label>(form, "pageLabel").Text == "Página 2 de 2",
                        "La paginación muestra el resto del orden global en la página 2");

                    SetPartialOffset(grid);
                    int pageOffsetStart = grid.HorizontalScrollingOffset;
                    // Sorting by a different column than the current one starts ascending again,
                    // as the next check expects.
                    ClickHeader(grid, "Order Key");
                    Application.DoEvents();
                    Check(checks, grid.HorizontalScrollingOffset == pageOffsetStart, "Ordenar desde la segunda página conserva el desplazamiento horizontal exacto");
                    // Sorting from page two must return to page one with the full ascending Order
                    // Key sequence.
                    Check(checks, grid.Columns["Order Key"].HeaderCell.SortGlyphDirection == SortOrder.Ascending && CheckFirstPage(grid, 136, 37),
                        "Ordenar desde la segunda página recalcula el orden global y vuelve a la primera página");

                    next = FindButton(form, "Siguiente");
                    next.PerformClick();
                    Application.DoEvents();
                    // Page two of the ascending Order Key order continues at SYNTH-036, right
                    // after SYNTH-037 on page one.
                    Check(checks, grid.Rows.Count == 37 && FirstReservation(grid) == "SYNTH-036" && GetField<Label>(form, "pageLabel").Text == "Página 2 de 2",
                        "La segunda página conserva la continuación del orden global");

                    var search = GetField<TextBox>(form, "search");
                    search.Text = "SYNTHETIC-NO-MATCH";
                    // Stops the form's search timer so the filter runs once, here, through
                    // ApplyFilters instead of on a later tick.
                    GetField<System.Windows.Forms.Timer>(form, "searchTimer").Stop();
                    Invoke(form, "ApplyFilters", Type.EmptyTypes);
                    Application.DoEvents();
                    Check(checks, grid.Rows.Count == 0, "Un filtro sin coincidencias deja la grilla vacía");
                    ClickHeader(grid, "Secondary Key");
                    Application.DoEvents();
                    // A header click on an empty grid must neither throw nor bring rows back.
                    Check(checks, grid.Rows.Count == 0, "Ordenar una grilla vacía conserva el estado sin lanzar errores");
                    form.Close();
                    Application.DoEvents();
                }
            }

            // Reached only when every Check call passed, since Check throws on the first false
            // condition.
            return new Dictionary<string, object> {
                { "passed", true }, { "checks", checks }, { "reservationCount", RowCount }
            };
        }

        /// <summary>
        /// Builds RowCount reservations with ids SYNTH-000 to SYNTH-136, empty first and last
        /// names, and pickup dates one day apart. Each also carries a raw record holding the grid's
        /// extra fields.
        /// </summary>
        private static List<Reservation> SeedReservations()
        {
            var result = new List<Reservation>();
            for (int i = 0; i < RowCount; i++)
            {
                var pickup = new DateTime(2026, 10, 1).AddDays(i);
                var id = "SYNTH-" + i.ToString("D3", CultureInfo.InvariantCulture);
                // Order Key falls from 137 to 1 while Secondary Key rises from 0 to 136, so the
                // two keys sort rows in opposite directions. Both are stored as strings, and the
                // expected page contents match their numeric order.
                var raw = new Dictionary<string, string>(StringComparer.Ordinal) {
                    { "Reservation#", id }, { "Brand Desc", "Synthetic Brand" }, { "Prod Code", "PF5PY" },
                    { "Days Reserved", "5" }, { "Currency CD", "USD" },
                    { "Seat Price", (100m + i).ToString(CultureInfo.InvariantCulture) },
                    { "Total Price", (500m + i).ToString(CultureInfo.InvariantCulture) },
                    { "Res Proj Co TS", pickup.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                    { "Res Proj CI TS", pickup.AddDays(5).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                    { "Vehicle Class", "ECAR" }, { "Contract ID", "SYNTH-CONTRACT" }, { "Contract Name", "Synthetic contract" },
                    { "Seller", "SYNTHETIC" }, { "Order Key", (RowCount - i).ToString(CultureInfo.InvariantCulture) },
                    { "Secondary Key", i.ToString(CultureInfo.InvariantCulture) }, { "Campo oculto", "Oculto-" + i.ToString("D3", CultureInfo.InvariantCulture) }
                };
                // Adds twelve filler fields, Campo 01 to Campo 12, to each raw record.
                for (int c = 1; c <= 12; c++)
                    raw["Campo " + c.ToString("D2", CultureInfo.InvariantCulture)] = "Dato-" + i.ToString("D3", CultureInfo.InvariantCulture);
                // SourceRow is i + 2; the first data row of the synthetic sheet is numbered 2.
                result.Add(new Reservation {
                    Id = id, Brand = "Synthetic Brand", ProductCode = "PF5PY", ProductDescription = "SYNTHETIC PACKAGE 5 DAYS",
                    VehicleClass = "ECAR", Seller = "SYNTHETIC", ContractId = "SYNTH-CONTRACT", ContractName = "Synthetic contract", Currency = "USD",
                    FirstName = "", LastName = "", Days = 5, SeatPrice = 100m + i, TotalPrice = 500m + i,
                    Pickup = pickup, ReturnDate = pickup.AddDays(5), SourceFile = "scroll-ui-synthetic.xlsx", SourceSheet = "Synthetic", SourceRow = i + 2, Raw = raw
                });
            }
            return result;
        }

        /// <summary>
        /// Requires exactly 100 non-new rows and compares each "Reserva" value with a sequence that
        /// starts at firstNumber. lastNumber only sets the direction: for (136, 37), row i must be
        /// SYNTH-(136 - i), ending at SYNTH-037.
        /// </summary>
        private static bool CheckFirstPage(DataGridView grid, int firstNumber, int lastNumber)
        {
            var values = grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells["Reserva"].Value)).ToArray();
            if (values.Length != 100) return false;
            for (int i = 0; i < values.Length; i++)
            {
                int expected = firstNumber + (lastNumber >= firstNumber ? i : -i);
                if (!string.Equals(values[i], "SYNTH-" + expected.ToString("D3", CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compares against the values set in Run: hidden, width 183 and display index 2 for "Campo
        /// oculto", display indexes 12 and 13 for the keys, and width 207 for Secondary Key.
        /// </summary>
        private static bool CheckLayout(DataGridView grid)
        {
            return !grid.Columns["Campo oculto"].Visible && grid.Columns["Campo oculto"].Width == 183 && grid.Columns["Campo oculto"].DisplayIndex == 2
                && grid.Columns["Order Key"].DisplayIndex == 12 && grid.Columns["Secondary Key"].DisplayIndex == 13 && grid.Columns["Secondary Key"].Width == 207;
        }

        private static string FirstReservation(DataGridView grid)
        {
            // Returns null when the grid has no rows, so the page-two checks fail rather than
            // throw.
            return grid.Rows.Count == 0 ? null : Convert.ToString(grid.Rows[0].Cells["Reserva"].Value);
        }

        /// <summary>
        /// Scrolls so that "Order Key" is the first displayed column with exactly 37 pixels hidden
        /// off its left edge, or throws with a diagnostic string.
        /// </summary>
        private static void SetPartialOffset(DataGridView grid)
        {
            var target = grid.Columns["Order Key"];
            // The offset at which Order Key starts is the summed width of the visible, non-frozen
            // columns before it in display order. The hidden column adds nothing, even though its
            // display index is 2.
            int targetStart = grid.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible && !c.Frozen && c.DisplayIndex < target.DisplayIndex)
                .Sum(c => c.Width);

            // This forces the bug-prone interior-column viewport. Requiring a
            // non-zero clipped remainder ensures the regression is exercised.
            grid.HorizontalScrollingOffset = targetStart + 37;
            Application.DoEvents();
            int first = grid.FirstDisplayedScrollingColumnIndex;
            var diagnostic = "targetStart=" + targetStart + ", requested=" + (targetStart + 37) +
                ", actual=" + grid.HorizontalScrollingOffset + ", firstIndex=" + first +
                ", viewport=" + grid.ClientSize.Width + ", targetDisplayIndex=" + target.DisplayIndex;
            if (first >= 0)
            {
                var firstColumn = grid.Columns[first];
                var firstDisplayed = grid.GetCellDisplayRectangle(firstColumn.Index, -1, false);
                int rowHeaders = grid.RowHeadersVisible ? grid.RowHeadersWidth : 0;
                int actualOffset = grid.HorizontalScrollingOffset;
                int clippedBy = firstColumn.Width - firstDisplayed.Width;
                diagnostic += ", first=" + firstColumn.Name + ", bounds=" + firstDisplayed.Left + ".." + firstDisplayed.Right +
                    ", clipped=" + clippedBy + ", width=" + firstColumn.Width;
                // The placement counts only if the grid kept the requested offset and Order Key is
                // first. Its visible part must also start right after the row headers and be
                // exactly 37 pixels narrower than its full width. For example, a 120-pixel column
                // would show 83 pixels.
                if (actualOffset == targetStart + 37 && firstColumn.Name == "Order Key" && firstDisplayed.Left == rowHeaders &&
                    firstDisplayed.Width > 0 && clippedBy == 37 && clippedBy < firstColumn.Width)
                    return;
            }
            throw new InvalidOperationException("No se pudo colocar una columna parcialmente recortada con un desplazamiento no múltiplo de su ancho (" + diagnostic + ").");
        }

        private static void ClickHeader(DataGridView grid, string columnName)
        {
            var column = grid.Columns[columnName];
            // Row index -1 addresses the column header, and the MouseEventArgs describe a single
            // left click.
            var args = new DataGridViewCellMouseEventArgs(column.Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0));
            // Calls the grid's protected OnColumnHeaderMouseClick, which raises
            // ColumnHeaderMouseClick so the form's handlers run as for a real click.
            InvokeGridEvent(grid, "OnColumnHeaderMouseClick", typeof(DataGridViewCellMouseEventArgs), args);
        }

        /// <summary>
        /// Looks up a non-public instance field on the object's runtime type only, not its base
        /// types. Throws if the field is absent, null or not a T.
        /// </summary>
        private static T GetField<T>(object instance, string name) where T : class
        {
            var field = instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(instance.GetType().FullName, name);
            var value = field.GetValue(instance) as T;
            if (value == null) throw new InvalidCastException("El campo privado " + name + " no es " + typeof(T).FullName + ".");
            return value;
        }

        /// <summary>
        /// Searches from the runtime type up through its base types for a non-public method
        /// declared with these parameter types. It invokes the method with no arguments, so Run
        /// passes Type.EmptyTypes.
        /// </summary>
        private static void Invoke(object instance, string name, Type[] parameterTypes)
        {
            MethodInfo method = null;
            for (Type current = instance.GetType(); current != null && method == null;
                current = current.BaseType)
                method = current.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameterTypes, null);
            if (method == null) throw new MissingMethodException(instance.GetType().FullName, name);
            method.Invoke(instance, new object[0]);
        }

        private static void InvokeGridEvent(DataGridView grid, string name, Type argsType, EventArgs args)
        {
            MethodInfo method = null;
            // Walks up from the runtime grid type, because the protected handler is declared on
            // DataGridView itself, not on a subclass.
            for (Type current = grid.GetType(); current != null && method == null; current = current.BaseType)
                method = current.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { argsType }, null);
            if (method == null) throw new MissingMethodException(typeof(DataGridView).FullName, name);
            method.Invoke(grid, new object[] { args });
        }

        /// <summary>
        /// Searches depth-first in Controls order and returns the first Button whose text matches
        /// ordinally, or null.
        /// </summary>
        private static Button FindButton(Control root, string text)
        {
            foreach (Control child in root.Controls)
            {
                var button = child as Button;
                if (button != null && string.Equals(button.Text, text, StringComparison.Ordinal)) return button;
                var nested = FindButton(child, text);
                if (nested != null) return nested;
            }
            return null;
        }

        private static void ShowAndPump(Form form)
        {
            form.Show();
            Application.DoEvents();
            form.BringToFront();
            Application.DoEvents();
            if (form is MainForm)
            {
                // Switches the form to its "cumulative" view through the private NavigateTo
                // method, and pumps messages so the grid is filled before Run reads it.
                typeof(MainForm).GetMethod("NavigateTo", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { "cumulative" });
                Application.DoEvents();
            }
            if (!form.Visible) throw new InvalidOperationException("MainForm no quedó visible durante la prueba de desplazamiento.");
        }

        /// <summary>
        /// Throws on the first failing condition with its label. Otherwise it appends the label, so
        /// the list records the checks in the order they passed.
        /// </summary>
        private static void Check(List<string> checks, bool condition, string label)
        {
            if (!condition) throw new InvalidOperationException("Falló la prueba de desplazamiento: " + label + ".");
            checks.Add(label);
        }
    }

    /// <summary>
    /// Lives as long as its grid: the constructor subscribes to the grid's events, and Dispose,
    /// also triggered by the grid's own disposal, removes them.
    /// </summary>
    public sealed class SeatPriceIndicator : IDisposable
    {
        private static readonly Color AboveColor = Color.FromArgb(0, 122, 51);
        private static readonly Color BelowColor = Color.FromArgb(184, 33, 43);
        private const int ArrowWidth = 7, CompactArrowWidth = 5, ArrowHeight = 10, ArrowGap = 2;
        private readonly DataGridView grid;
        /// <summary>
        /// Keys are reservation ids compared ordinally, so ids differing only in case are separate
        /// entries. SetComparisons replaces the whole dictionary rather than editing it.
        /// </summary>
        private Dictionary<string, ReservationFloorComparison> comparisons = new Dictionary<string, ReservationFloorComparison>(StringComparer.Ordinal);
        /// <summary>
        /// Once set, painting, lookups and invalidation stop.
        /// </summary>
        private bool disposed;

        public SeatPriceIndicator(DataGridView grid)
        {
            if (grid == null) throw new ArgumentNullException("grid");
            this.grid = grid;
            grid.CellPainting += PaintSeatPrice;
            grid.Disposed += GridDisposed;
        }

        /// <summary>
        /// Copies the input, skipping null or empty keys and null values, then swaps the copy in
        /// and repaints the grid. A null argument clears all arrows.
        /// </summary>
        public void SetComparisons(IDictionary<string, ReservationFloorComparison> values)
        {
            var copy = new Dictionary<string, ReservationFloorComparison>(StringComparer.Ordinal);
            if (values != null)
                foreach (var pair in values)
                    if (!string.IsNullOrEmpty(pair.Key) && pair.Value != null)
                        copy[pair.Key] = pair.Value;
            comparisons = copy;
            if (!disposed && !grid.IsDisposed) grid.Invalidate();
        }

        public ReservationFloorComparison GetComparison(string reservationId)
        {
            // Returns null after disposal or for an empty id, so callers need no separate checks.
            if (disposed || string.IsNullOrEmpty(reservationId)) return null;
            ReservationFloorComparison value;
            return comparisons.TryGetValue(reservationId, out value) ? value : null;
        }

        public string GetTooltip(string reservationId)
        {
            var value = GetComparison(reservationId);
            // Returns an empty string rather than null when there is no comparison or no tooltip
            // text.
            return value == null ? string.Empty : (value.Tooltip ?? string.Empty);
        }

        private void PaintSeatPrice(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Header cells and row header cells have a negative index and are left to default
            // painting.
            if (disposed || e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex >= grid.Columns.Count) return;
            if (!string.Equals(grid.Columns[e.ColumnIndex].Name, "Seat Price", StringComparison.Ordinal)) return;
            string id = ReservationId(e.RowIndex);
            if (id.Length == 0) return;
            ReservationFloorComparison comparison;
            // Draws nothing for a missing comparison or a zero or null direction; the cell then
            // paints normally.
            if (!comparisons.TryGetValue(id, out comparison) || comparison == null || comparison.Direction == null || comparison.Direction.Value == 0) return;

            string text = Convert.ToString(e.FormattedValue);
            if (string.IsNullOrEmpty(text)) return;
            var bounds = e.CellBounds;
            // The content box is the cell minus its padding and a further 2 pixels on each side.
            int contentLeft = bounds.Left + e.CellStyle.Padding.Left + 2;
            int contentRight = bounds.Right - e.CellStyle.Padding.Right - 2;
            if (contentRight <= contentLeft) return;
            var font = e.CellStyle.Font ?? grid.Font;
            var textSize = TextRenderer.MeasureText(text, font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int textWidth = textSize.Width;
            // Text wider than the content box gets no arrow.
            if (textWidth > contentRight - contentLeft) return;
            int textRight = contentRight;
            // The arrow position assumes the text ends at the right content edge.
            int textLeft = textRight - textWidth;
            int arrowWidth = ArrowWidth;
            int gap = ArrowGap;
            // With the default 7-pixel arrow and 2-pixel gap, 60-pixel text in an 80-pixel cell
            // gives contentLeft 2, textLeft 18 and arrowLeft 9.
            int arrowLeft = textLeft - gap - arrowWidth;
            // When the full arrow would cross the left edge, a 5-pixel arrow with a 1-pixel gap is
            // tried. For 68-pixel text that gives textLeft 10 and arrowLeft 4.
            if (arrowLeft < contentLeft)
            {
                arrowWidth = CompactArrowWidth;
                gap = 1;
                arrowLeft = textLeft - gap - arrowWidth;
            }
            if (arrowLeft < contentLeft) return;
            // Paints the whole cell normally first, then the arrow on top.
            e.Paint(e.ClipBounds, DataGridViewPaintParts.All);
            var cellArea = grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, true);
            // Clips to the part of the cell actually on screen, so a partly scrolled column does
            // not get an arrow drawn outside its visible area.
            var clipBounds = Rectangle.Intersect(e.ClipBounds, cellArea);
            clipBounds = Rectangle.Intersect(clipBounds, grid.ClientRectangle);
            DrawArrow(e.Graphics, arrowLeft, arrowWidth, e.CellBounds, clipBounds, comparison.Direction.Value > 0 ? AboveColor : BelowColor, comparison.Direction.Value > 0);
            // Marks the cell handled so the grid does not paint over the arrow.
            e.Handled = true;
        }

        private string ReservationId(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count) return string.Empty;
            // Finds the "Reserva" column by name on every call; a grid without it yields no id and
            // so no arrows.
            var column = grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => string.Equals(c.Name, "Reserva", StringComparison.Ordinal));
            if (column == null || column.Index < 0) return string.Empty;
            object value = grid.Rows[rowIndex].Cells[column.Index].Value;
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
        }

        private static void DrawArrow(Graphics graphics, int x, int width, Rectangle bounds, Rectangle clipBounds, Color color, bool up)
        {
            // The arrow height is capped at 10 and floored at 6. A 22-pixel cell gets 10; a
            // 10-pixel cell gets max(6, 4) = 6. The arrow is then centered vertically.
            int height = Math.Min(ArrowHeight, Math.Max(6, bounds.Height - 6));
            int top = bounds.Top + (bounds.Height - height) / 2;
            // An up arrow has its tip at the top center and a shaft between one third and two
            // thirds of the width. The down arrow mirrors it. For width 7 those x offsets are 3, 2
            // and 4.
            Point[] points = up
                ? new[] { new Point(x + width / 2, top), new Point(x + width - 1, top + height / 2 - 1), new Point(x + width * 2 / 3, top + height / 2 - 1), new Point(x + width * 2 / 3, top + height - 1), new Point(x + width / 3, top + height - 1), new Point(x + width / 3, top + height / 2 - 1), new Point(x, top + height / 2 - 1) }
                : new[] { new Point(x + width / 3, top), new Point(x + width * 2 / 3, top), new Point(x + width * 2 / 3, top + height / 2), new Point(x + width - 1, top + height / 2), new Point(x + width / 2, top + height - 1), new Point(x, top + height / 2), new Point(x + width / 3, top + height / 2) };
            // Saving and restoring the graphics state keeps the clip and smoothing changes from
            // affecting later painting on the same Graphics.
            var state = graphics.Save();
            try
            {
                var safeClip = Rectangle.Intersect(bounds, clipBounds);
                // Draws nothing when the clip is empty; the finally block still restores the
                // state.
                if (safeClip.IsEmpty) return;
                graphics.SetClip(safeClip, System.Drawing.Drawing2D.CombineMode.Intersect);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                using (var brush = new SolidBrush(color)) graphics.FillPolygon(brush, points);
            }
            finally { graphics.Restore(state); }
        }

        private void GridDisposed(object sender, EventArgs e) { Dispose(); }
        /// <summary>
        /// Safe to call more than once. The grid reference is kept, but the handlers are removed
        /// and the comparisons are cleared.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            grid.CellPainting -= PaintSeatPrice;
            grid.Disposed -= GridDisposed;
            comparisons.Clear();
        }
    }
}
