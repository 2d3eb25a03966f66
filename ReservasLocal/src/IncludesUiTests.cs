/*
 * Runs an end-to-end visual test of the "Incluye" grid column on a real MainForm, backed by a new
 * SQLite store seeded with 128 synthetic reservations. Run checks its inputs and the catalog's
 * coverage strings, commits the seeded rows, and saves an older grid layout as a preference. It
 * then opens the form and checks column placement, cell values, tooltips, click and Enter actions,
 * sorting across pages and a screenshot. Private members of MainForm and DataGridView are reached
 * through reflection by GetField and InvokeGridEvent. Every check goes through Check, which throws
 * on the first failure. A final block reopens store and form to confirm saved layout changes and
 * unchanged prices against a snapshot taken right after import.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Drawing.Drawing2D;
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Reflection.Emit;


namespace ReservasLocal {
    public static class IncludesUiTests {
        /// <summary>
        /// Grid column name that every lookup of the new column uses; cells, tooltips and sort
        /// values are all read through it.
        /// </summary>
        private const string ColumnName = "Incluye";
        /// <summary>
        /// Used only as the ReportDate of the synthetic import batch.
        /// </summary>
        private static readonly DateTime ReferenceDate = new DateTime(2026, 9, 30);

        /// <summary>
        /// Copy of the fields that sorting, opening details, closing and reopening must not change.
        /// Raw is copied with an ordinal comparer so later comparisons are exact.
        /// </summary>
        private sealed class ReservationSnapshot {
            public decimal? SeatPrice;
            public decimal? TotalPrice;
            public Dictionary<string, string> Raw;
        }

        /// <summary>
        /// Needs an STA thread because it creates and drives WinForms controls. outputDir must not
        /// already hold reservas.sqlite, so each run starts from an empty database. Any failed
        /// check throws, so a returned dictionary means every check passed.
        /// </summary>
        public static Dictionary<string, object> Run(string catalogPath, string outputDir) {
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) {
                throw new InvalidOperationException("La prueba visual de Incluye requiere un hilo STA.");
            }
            if (string.IsNullOrWhiteSpace(catalogPath) || !File.Exists(catalogPath)) {
                throw new FileNotFoundException("No se encontró el catálogo para la prueba visual.", catalogPath);
            }
            if (string.IsNullOrWhiteSpace(outputDir)) {
                throw new ArgumentException("Se requiere un directorio aislado para la prueba.", "outputDir");
            }
            // Made absolute once so the database and screenshot paths built from it do not depend
            // on the current directory.
            outputDir = Path.GetFullPath(outputDir);
            Directory.CreateDirectory(outputDir);
            string dbPath = Path.Combine(outputDir, "reservas.sqlite");
            if (File.Exists(dbPath)) {
                throw new IOException("La prueba de Incluye exige una base nueva; ya existe reservas.sqlite en el directorio indicado.");
            }

            var checks = new List<string>();
            var catalog = new Catalog(catalogPath);
            string[] order = new[] {
                "Producto", "Contract Name", "Reserva", "Days Reserved", "Moneda", "Seat Price",
                "Total Price", "Daily Rate", "Tipo", "Class", "Descripción simplificada", "Marca",
                "Retiro", "Nombre", "Apellido", "Devolución", "Adv Book Days", "MOP Desc", "Prod",
                "Prod Desc.", "Contract ID", "Vendedor", "Familia"
            };
            var legacyView = CreateLegacyView(order);
            // Expected Incluye text per product prefix, compared ordinally. "88" has no catalog
            // equivalence and must yield "No especificado".
            var documented = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                { "PF", "CDW, TPL, DP" }, { "PA", "TPL" }, { "AG", "DP, CDW-TP, TPL1, RSP" }, { "AW", "KM LIBRE, TAX" }, { "88", "No especificado" }
            };
            foreach (var pair in documented) {
                Check(checks, string.Equals(catalog.IncludedCoverages(pair.Key), pair.Value, StringComparison.Ordinal), "Catálogo de Incluye para " + pair.Key);
            }

            Dictionary<string, ReservationSnapshot> before;
            using (var store = new Store(dbPath)) {
                var rows = SeedReservations();
                // FileHash comes from a fixed seed string, so every run imports a batch with the
                // same hash into its new database.
                var batch = new ImportBatch {
                    Rows = rows, FileName = "includes-ui-synthetic.xlsx", FileHash = CoreCodec.Hash("includes-ui-synthetic-seed-v1"),
                    Sheet = "Synthetic", ReportDate = ReferenceDate
                };
                var result = store.Commit(batch);
                // All 128 rows must be accepted as new and read back; a partial import fails here.
                Check(checks, result.CanCommit && result.NewCount == rows.Count && store.GetReservations().Count == rows.Count,
                    "Carga sintética local sin datos personales");
                Check(checks, store.GetReservations().All(r => string.IsNullOrEmpty(r.FirstName) && string.IsNullOrEmpty(r.LastName)),
                    "Reservas de prueba sin nombres personales");
                // Baseline taken right after import and before any UI runs; every later
                // StoreMatchesSnapshot call compares against it.
                before = TakeSnapshot(store.GetReservations());
                // The older layout is stored under the "grid" preference before MainForm is built,
                // so the form opens with a saved view that has no Incluye entry.
                store.SetPreference("grid", new JavaScriptSerializer().Serialize(legacyView));

                using (var form = new MainForm(store, catalog, dbPath)) {
                    ShowAndPump(form);
                    var grid = GetField<DataGridView>(form, "grid");
                    var includes = grid.Columns[ColumnName];
                    var product = grid.Columns["Producto"];
                    Check(checks, includes.Visible, "Incluye visible con una vista guardada antigua");
                    // 240 cannot come from the older view, whose widths run from 131 to 153, so
                    // this proves the new column got its own default.
                    Check(checks, includes.Width == 240, "Ancho inicial de Incluye");
                    Check(checks, includes.DisplayIndex == product.DisplayIndex + 1, "Incluye colocada inmediatamente después de Producto");
                    // Only columns named in the older view are compared, ordered by DisplayIndex,
                    // so inserting Incluye after Producto must not shift the others' relative
                    // order.
                    string[] expectedOrder = order.Select(n => n == "Familia" ? "Mercado" : n).ToArray();
                    string[] actualOrder = grid.Columns.Cast<DataGridViewColumn>()
                        .Where(c => expectedOrder.Contains(c.Name)).OrderBy(c => c.DisplayIndex).Select(c => c.Name).ToArray();
                    Check(checks, expectedOrder.SequenceEqual(actualOrder), "Orden relativo de columnas de una vista antigua conservado");
                    // Each old column must keep its saved width and visibility. For example
                    // "Moneda" (index 4) must still be 135 wide and visible, and "Mercado" must
                    // stay hidden at 153.
                    bool legacyTrackedPropertiesKept = order.All(name => {
                        var col = grid.Columns[name == "Familia" ? "Mercado" : name];
                        return col.Width == legacyView[name].Width && col.Visible == legacyView[name].Visible;
                    });
                    Check(checks, legacyTrackedPropertiesKept, "Anchos y visibilidad antiguos conservados al actualizar");

                    string png = Path.Combine(outputDir, "includes-ui.png");
                    CheckSampleCells(checks, grid, catalog, documented);
                    // Scrolls so Producto is the first scrolling column, which puts Producto and
                    // Incluye together in the captured image.
                    grid.FirstDisplayedScrollingColumnIndex = product.Index;
                    Application.DoEvents();
                    Check(checks, product.Displayed && includes.Displayed, "Producto e Incluye quedan visibles horizontalmente en la captura");
                    // Forces repaints and message pumping so the grid is fully drawn before the
                    // screenshot is saved.
                    PumpPaint(form, grid);
                    form.SaveScreenshot(png);
                    // Only checks that a non-empty file was written; the image content is not
                    // inspected.
                    Check(checks, File.Exists(png) && new FileInfo(png).Length > 0, "Captura de grilla con PF, PA, AG, AW y 88 visibles");
                    // Cell actions run before the sort, while the smoke rows are still found by id
                    // on the current page.
                    CheckCellActions(checks, form, grid, catalog);
                    CheckGlobalSortAcrossPages(checks, form, grid, rows.Count);
                    Check(checks, StoreMatchesSnapshot(store, before), "Ordenar y abrir fichas conserva precios y campos originales");
                    // Incluye is looked up again by name and then given non-default visibility,
                    // width and position. The reopened form must show exactly these values
                    // (hidden, 317, index 0).
                    includes = grid.Columns[ColumnName];
                    includes.Visible = false;
                    includes.Width = 317;
                    includes.DisplayIndex = 0;
                    // The second block relies on these customizations having been saved by the
                    // time the form closes.
                    form.Close();
                    Application.DoEvents();
                }
                Check(checks, StoreMatchesSnapshot(store, before), "Cerrar la vista no altera reservas ni precios");
            }

            // A new Store on the same file and a new MainForm, so the checks below see only what
            // was persisted.
            using (var reopened = new Store(dbPath))
            using (var form = new MainForm(reopened, catalog, dbPath)) {
                ShowAndPump(form);
                var grid = GetField<DataGridView>(form, "grid");
                var includes = grid.Columns[ColumnName];
                Check(checks, !includes.Visible && includes.Width == 317 && includes.DisplayIndex == 0,
                    "Visibilidad, posición y ancho personalizados persisten al reconstruir el formulario y reabrir Store");
                Check(checks, StoreMatchesSnapshot(reopened, before), "Reabrir Store conserva precios y campos originales");
                form.Close();
                Application.DoEvents();
            }
            // "passed" is a constant true because any failure has already thrown. The screenshot
            // is reported by file name only.
            return new Dictionary<string, object> {
                { "passed", true }, { "checks", checks }, { "reservationCount", before.Count },
                { "screenshot", Path.GetFileName(Path.Combine(outputDir, "includes-ui.png")) }
            };
        }

        /// <summary>
        /// Builds the older view with a distinct width per column, 131 + index: "Producto" is 131
        /// and "Familia" (index 22) is 153. A mismatch therefore shows up as a changed width. Names
        /// in the hidden set start invisible.
        /// </summary>
        private static Dictionary<string, ViewColumn> CreateLegacyView(string[] order) {
            var columns = new Dictionary<string, ViewColumn>(StringComparer.Ordinal);
            var hidden = new HashSet<string>(new[] {
                "Adv Book Days", "MOP Desc", "Prod Desc.", "Contract ID", "Vendedor", "Familia", "Nombre", "Apellido", "Devolución", "Prod"
            }, StringComparer.Ordinal);
            for (int i = 0; i < order.Length; i++) {
                columns[order[i]] = new ViewColumn { Width = 131 + i, Visible = !hidden.Contains(order[i]), Index = i };
            }
            return columns;
        }

        /// <summary>
        /// Five smoke rows, SYNTH-000 to SYNTH-004, with one product per documented prefix. Then 95
        /// PA1PY rows (numbers 100–194) and 28 PF5PY rows (200–227) bring the total to 128. That is
        /// enough for the sort check to need a second page. Pickup dates repeat on a five-day cycle
        /// through i % 5.
        /// </summary>
        private static List<Reservation> SeedReservations() {
            var rows = new List<Reservation>();
            string[] smoke = new[] { "PF5PY", "PA1PY", "AG1PY", "AW1PY", "88UNKNOWN" };
            for (int i = 0; i < smoke.Length; i++) {
                rows.Add(MakeReservation(i, smoke[i], new DateTime(2026, 10, 1).AddDays(i)));
            }
            for (int i = 0; i < 95; i++) rows.Add(MakeReservation(100 + i, "PA1PY", new DateTime(2027, 1, 1).AddDays(i % 5)));
            for (int i = 0; i < 28; i++) rows.Add(MakeReservation(200 + i, "PF5PY", new DateTime(2027, 2, 1).AddDays(i % 5)));
            return rows;
        }

        private static Reservation MakeReservation(int number, string productCode, DateTime pickup) {
            decimal seat = 100m + number;
            decimal total = seat * 5m;
            string id = "SYNTH-" + number.ToString("D3", CultureInfo.InvariantCulture);
            return new Reservation {
                Id = id, Brand = "Alamo", ProductCode = productCode, ProductDescription = "SYNTHETIC PACKAGE", VehicleClass = "ECAR",
                Seller = "TEST", ContractId = "SYNTH", ContractName = "Synthetic test contract", Currency = "USD",
                FirstName = "", LastName = "", Days = 5, SeatPrice = seat, TotalPrice = total, Pickup = pickup,
                ReturnDate = pickup.AddDays(5), SourceFile = "includes-ui-synthetic.xlsx", SourceSheet = "Synthetic",
                SourceRow = number + 2,
                Raw = new Dictionary<string, string>(StringComparer.Ordinal) {
                    { "Reservation#", id }, { "Product Code", productCode }, { "Days Reserved", "5" },
                    { "Seat Price", seat.ToString(CultureInfo.InvariantCulture) }, { "Total Price", total.ToString(CultureInfo.InvariantCulture) },
                    { "Currency CD", "USD" }
                }
            };
        }

        private static void CheckSampleCells(List<string> checks, DataGridView grid, Catalog catalog, Dictionary<string, string> expected) {
            // Ids match the order of the smoke array in SeedReservations: PF is SYNTH-000, and so
            // on through 88 as SYNTH-004.
            var idByPrefix = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "PF", "SYNTH-000" }, { "PA", "SYNTH-001" }, { "AG", "SYNTH-002" }, { "AW", "SYNTH-003" }, { "88", "SYNTH-004" } };
            bool pass = true;
            foreach (var pair in idByPrefix) {
                var gridRow = FindRow(grid, pair.Value);
                // Results are joined with &&, so one missing row or one mismatched cell fails the
                // whole check.
                pass = pass && gridRow != null && string.Equals(Convert.ToString(gridRow.Cells[ColumnName].Value), expected[pair.Key], StringComparison.Ordinal);
            }
            Check(checks, pass, "La grilla muestra los valores documentados de PF, PA, AG, AW y el código 88 sin equivalencia");
        }

        /// <summary>
        /// Collapsing the detail panel before each action means a panel seen open afterwards can
        /// only have been opened by that action.
        /// </summary>
        private static void CheckCellActions(List<string> checks, MainForm form, DataGridView grid, Catalog catalog) {
            var row = FindRow(grid, "SYNTH-000");
            if (row == null) throw new InvalidOperationException("No se encontró la fila sintética PF5PY para probar la ficha.");
            var all = GetField<List<Reservation>>(form, "all");
            var reservation = all.First(r => r.Id == "SYNTH-000");
            var split = GetField<SplitContainer>(form, "split");
            var detail = GetField<RichTextBox>(form, "detail");
            split.Panel2Collapsed = true;

            // The Incluye tooltip must equal both the Producto tooltip and the catalog summary of
            // the same reservation.
            string productTip = GetCellTooltip(grid, row.Cells["Producto"]);
            string includesTip = GetCellTooltip(grid, row.Cells[ColumnName]);
            Check(checks, string.Equals(includesTip, productTip, StringComparison.Ordinal) &&
                string.Equals(includesTip, catalog.Summary(reservation), StringComparison.Ordinal),
                "Tooltip de Incluye coincide con el de Producto y abre la misma ficha de catálogo");

            var productCell = row.Cells["Producto"];
            grid.CurrentCell = productCell;
            // Calls the grid's protected OnCellClick through reflection as if Producto were
            // clicked. The resulting detail text becomes the reference for the Incluye actions.
            InvokeGridEvent(grid, "OnCellClick", typeof(DataGridViewCellEventArgs), new DataGridViewCellEventArgs(productCell.ColumnIndex, productCell.RowIndex));
            string productDetail = detail.Text;
            bool productOpened = !split.Panel2Collapsed && productDetail.Contains("PF5PY");
            split.Panel2Collapsed = true;

            var includesCell = row.Cells[ColumnName];
            grid.CurrentCell = includesCell;
            InvokeGridEvent(grid, "OnCellClick", typeof(DataGridViewCellEventArgs), new DataGridViewCellEventArgs(includesCell.ColumnIndex, includesCell.RowIndex));
            // Clicking Incluye must reopen the panel with exactly the text produced by clicking
            // Producto.
            bool clickOpened = !split.Panel2Collapsed && string.Equals(productDetail, detail.Text, StringComparison.Ordinal);
            Check(checks, productOpened && clickOpened, "Clic en Incluye abre la misma ficha que Producto");

            grid.CurrentCell = includesCell;
            // The event args are kept so Handled can be read after OnKeyDown returns.
            var keyArgs = new KeyEventArgs(Keys.Enter);
            InvokeGridEvent(grid, "OnKeyDown", typeof(KeyEventArgs), keyArgs);
            Check(checks, keyArgs.Handled && !split.Panel2Collapsed && string.Equals(productDetail, detail.Text, StringComparison.Ordinal),
                "Enter en Incluye abre la misma ficha que Producto");
            split.Panel2Collapsed = true;
        }

        private static void CheckGlobalSortAcrossPages(List<string> checks, MainForm form, DataGridView grid, int expectedCount) {
            var includes = grid.Columns[ColumnName];
            // A header click is a row index of -1 on the Incluye column. The check expects it to
            // sort ascending.
            InvokeGridEvent(grid, "OnColumnHeaderMouseClick", typeof(DataGridViewCellMouseEventArgs),
                new DataGridViewCellMouseEventArgs(includes.Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0)));
            Application.DoEvents();
            var values = new List<string>();
            values.AddRange(ReadIncludes(grid));
            Button next = FindButton(form, "Siguiente");
            // Without an enabled "Siguiente" button there is no second page, so the cross-page
            // order could not be tested.
            if (next == null || !next.Enabled) throw new InvalidOperationException("La segunda página sintética no está disponible para validar el orden global.");
            next.PerformClick();
            Application.DoEvents();
            values.AddRange(ReadIncludes(grid));
            // Both pages together must hold all 128 values. Each value must compare less than or
            // equal to the next in the current culture, including across the page boundary.
            bool globalAscending = values.Count == expectedCount;
            for (int i = 1; i < values.Count && globalAscending; i++) {
                globalAscending = string.Compare(values[i - 1], values[i], StringComparison.CurrentCulture) <= 0;
            }
            Check(checks, globalAscending, "Orden ascendente por Incluye se aplica sobre las 128 reservas antes de paginar");
        }

        private static List<string> ReadIncludes(DataGridView grid) {
            // The placeholder new row is skipped so it adds no empty value to the sequence.
            return grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells[ColumnName].Value)).ToList();
        }

        private static Dictionary<string, ReservationSnapshot> TakeSnapshot(IEnumerable<Reservation> rows) {
            // ToDictionary throws on a duplicate Id, and a null Raw is recorded as empty.
            return rows.ToDictionary(r => r.Id, r => new ReservationSnapshot {
                SeatPrice = r.SeatPrice, TotalPrice = r.TotalPrice,
                Raw = (r.Raw ?? new Dictionary<string, string>()).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            }, StringComparer.Ordinal);
        }

        private static bool StoreMatchesSnapshot(Store store, Dictionary<string, ReservationSnapshot> expected) {
            var current = store.GetReservations();
            // Fails on a different row count, an unknown id, any price change, or any added,
            // missing or changed Raw entry. A null Raw counts as empty, as in TakeSnapshot.
            if (current.Count != expected.Count) return false;
            foreach (var r in current) {
                ReservationSnapshot old;
                if (!expected.TryGetValue(r.Id, out old) || r.SeatPrice != old.SeatPrice || r.TotalPrice != old.TotalPrice) return false;
                var raw = r.Raw ?? new Dictionary<string, string>();
                if (raw.Count != old.Raw.Count || old.Raw.Any(p => !raw.ContainsKey(p.Key) || raw[p.Key] != p.Value)) return false;
            }
            return true;
        }

        private static DataGridViewRow FindRow(DataGridView grid, string reservationId) {
            // Matches the "Reserva" cell ordinally and returns null when no row on the current
            // page has that id.
            return grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => !r.IsNewRow && string.Equals(Convert.ToString(r.Cells["Reserva"].Value), reservationId, StringComparison.Ordinal));
        }

        private static string GetCellTooltip(DataGridView grid, DataGridViewCell cell) {
            Type type = typeof(DataGridViewCellToolTipTextNeededEventArgs);
            // The event args are built through their (int, int, string) constructor found with
            // non-public binding flags. They start with an empty tooltip; after the grid's handler
            // runs, ToolTipText holds what it set.
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                new[] { typeof(int), typeof(int), typeof(string) }, null);
            if (ctor == null) throw new MissingMethodException(type.FullName, ".ctor(int,int,string)");
            object args = ctor.Invoke(new object[] { cell.ColumnIndex, cell.RowIndex, string.Empty });
            InvokeGridEvent(grid, "OnCellToolTipTextNeeded", type, (EventArgs)args);
            return ((DataGridViewCellToolTipTextNeededEventArgs)args).ToolTipText;
        }

        private static void InvokeGridEvent(DataGridView grid, string name, Type argsType, EventArgs args) {
            MethodInfo method = null;
            // Searches from the runtime type up through its base types with DeclaredOnly, so the
            // most-derived declaration of a non-public method with this argument type is the one
            // invoked.
            for (Type current = grid.GetType(); current != null && method == null; current = current.BaseType) {
                method = current.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { argsType }, null);
            }
            if (method == null) throw new MissingMethodException(typeof(DataGridView).FullName, name);
            method.Invoke(grid, new object[] { args });
        }

        private static Button FindButton(Control root, string text) {
            // Depth-first over all nested controls, returning the first Button whose Text matches
            // exactly.
            foreach (Control c in root.Controls) {
                if (c is Button && string.Equals(((Button)c).Text, text, StringComparison.Ordinal)) return (Button)c;
                Button found = FindButton(c, text);
                if (found != null) return found;
            }
            return null;
        }

        private static T GetField<T>(object instance, string name) where T : class {
            // Only instance non-public fields visible on the runtime type are searched. A missing
            // field and a value that is null or of another type both throw.
            FieldInfo field = instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(instance.GetType().FullName, name);
            T value = field.GetValue(instance) as T;
            if (value == null) throw new InvalidCastException("El campo privado " + name + " no es " + typeof(T).FullName + ".");
            return value;
        }

        private static void ShowAndPump(Form form) {
            form.Show();
            Application.DoEvents();
            form.BringToFront();
            Application.DoEvents();
            if (form is MainForm) {
                // Calls MainForm's non-public NavigateTo with "cumulative" before any check reads
                // the grid.
                typeof(MainForm).GetMethod("NavigateTo", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { "cumulative" });
                Application.DoEvents();
            }
            if (!form.Visible) throw new InvalidOperationException("MainForm no quedó visible durante la prueba de Incluye.");
        }

        /// <summary>
        /// Two refresh-and-pump rounds, so paint messages queued by the first refresh are handled
        /// before capture.
        /// </summary>
        private static void PumpPaint(Form form, DataGridView grid) {
            form.Refresh();
            grid.Refresh();
            Application.DoEvents();
            form.Refresh();
            Application.DoEvents();
        }

        private static void Check(List<string> checks, bool condition, string label) {
            // The label names the failed check; passed labels collect in order and are returned by
            // Run.
            if (!condition) throw new InvalidOperationException("Falló la prueba de Incluye: " + label + ".");
            checks.Add(label);
        }
    }

}
