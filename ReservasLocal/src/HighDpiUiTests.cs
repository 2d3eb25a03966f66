/*
 * Runs an end-to-end readability check of the reservations window with its typography enlarged as
 * if the host ran at 168 DPI. Run seeds a new SQLite store with synthetic reservations and builds
 * MainForm. It multiplies every control font and grid style font by 168 divided by the process
 * DpiY. It then moves through the next-60, products, tools and imports views and the column
 * picker, saving PNG captures and comparing measured text against the space each control offers.
 * Each Check puts its label in the caller's passed list or in the static failures list, and Run
 * returns both with host metrics. Private fields and methods are reached by reflection through
 * Field and Call, which throw when a name is absent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ReservasLocal
{
    /// <summary>
    ///  Verifica legibilidad de la interfaz en el escenario explícito de QA.
    /// 
    ///  La fuente se simula multiplicando la fuente realmente asignada por 168 / Graphics.DpiY.
    ///  Eso representa la superficie virtual de un host con 168 DPI sin modificar la configuración del sistema
    ///  ni la capacidad física de la máquina. El DPI del host se lee de la pantalla del proceso de prueba;
    ///  el host y el objetivo quedan registrados en las métricas de la prueba.
    /// </summary>
    public static class HighDpiUiTests
    {
        /// <summary>
        /// Fixed day returned by the clock lambda given to MainForm and used as the base for every
        /// seeded pickup date, so date-filtered views show the same synthetic rows on every run.
        /// </summary>
        private static readonly DateTime ReferenceDay = new DateTime(2026, 10, 5);
        /// <summary>
        /// Every font built by Scaled is recorded here so the finally block in Run can dispose them
        /// after the forms and store are gone; controls keep using these fonts until then.
        /// </summary>
        private static readonly List<Font> generatedFonts = new List<Font>();
        /// <summary>
        /// Labels of failed checks, shared by all helpers through Check. Run clears it before
        /// measuring, so a run must not overlap another one.
        /// </summary>
        private static readonly List<string> failures = new List<string>();
        /// <summary>
        /// Set by Run to the same factor applied to the fonts. Combo and reservation cell checks
        /// expect 9 pt times this value: on a 96 DPI host it is 1.75, so they expect 15.75 pt
        /// within 0.2 pt.
        /// </summary>
        private static float simulatedFontScale;

        /// <summary>
        /// Setup problems (wrong apartment, missing catalog, existing database, failed seeding,
        /// missing reflected members) throw. Layout problems are only recorded, and the result's
        /// "passed" is true when no failure was recorded.
        /// </summary>
        public static Dictionary<string, object> Run(string catalogPath, string dataDir)
        {
            // Windows Forms controls must be created and pumped on a single-threaded apartment
            // thread, so the run stops before touching any UI.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                throw new InvalidOperationException("La prueba de DPI alto requiere un hilo STA.");
            if (string.IsNullOrWhiteSpace(catalogPath) || !File.Exists(catalogPath))
                throw new FileNotFoundException("No se encontró el catálogo sintético.", catalogPath);
            if (string.IsNullOrWhiteSpace(dataDir)) throw new ArgumentException("Se requiere un directorio aislado para la prueba.", "dataDir");

            // The path is made absolute and the directory created before the database name is
            // built. An existing database file is refused, so SeedReport's exact row count check
            // starts from an empty store.
            dataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(dataDir);
            string database = Path.Combine(dataDir, "high-dpi-synthetic.sqlite");
            if (File.Exists(database)) throw new IOException("La prueba exige una base sintética nueva; ya existe high-dpi-synthetic.sqlite.");
            var checks = new List<string>();
            // Clears labels left in the static list by an earlier run in the same process.
            failures.Clear();

            float hostDpi;
            // A Graphics for handle zero reads the DPI seen by this process, which depends on its
            // DPI awareness. At 96 DPI the factor becomes 1.75, at 144 about 1.167, and at 168
            // exactly 1, leaving fonts unchanged.
            using (var display = Graphics.FromHwnd(IntPtr.Zero)) hostDpi = display.DpiY;
            // Guards the division that follows against a zero or negative DPI.
            if (hostDpi <= 0) throw new InvalidOperationException("No se pudo leer el DPI del proceso de prueba.");
            float targetDpi = 168f;
            float factor = targetDpi / hostDpi;
            simulatedFontScale = factor;
            // PrimaryScreen can be null, for example without an attached display, so its bounds
            // are recorded as "unknown" instead of dereferenced.
            Screen primaryScreen = Screen.PrimaryScreen;
            var metrics = new Dictionary<string, object>
            {
                { "simulation", "Typography scaled by 168 / process Graphics.DpiY; physical DPI and Windows settings remain unchanged" },
                { "hostDpiY", hostDpi },
                { "targetDpiY", targetDpi },
                { "fontScale", factor },
                { "screenBounds", primaryScreen == null ? "unknown" : primaryScreen.Bounds.ToString() },
                { "workingArea", primaryScreen == null ? "unknown" : primaryScreen.WorkingArea.ToString() }
            };

            try
            {
                // Nested usings dispose the form before the store it reads from.
                using (var store = new Store(database))
                {
                    // Seeding happens before the form is built, so anything the form reads from
                    // the store while constructing already includes the twelve synthetic rows.
                    SeedReport(store);
                    var catalog = new Catalog(catalogPath);
                    using (var form = new MainForm(store, catalog, database, () => ReferenceDay))
                    {
                        // Fonts are enlarged before the first Show, so the initial layout already
                        // runs with the simulated size.
                        ScaleControlFonts(form, factor);
                        // When NavigationMenu exposes ExpandedWidth, the menu is treated as sizing
                        // itself and ScaleLegacyMenu does nothing; otherwise each ScaleLegacyMenu
                        // call multiplies the route button fonts by the factor.
                        bool hasNavigationWidth = HasProperty(typeof(NavigationMenu), "ExpandedWidth");
                        ShowAndPump(form);
                        // Only records the host DPI rounded to a whole number in the label; the
                        // window must be visible with a non-empty client area.
                        Check(checks, form.Visible && form.ClientSize.Width > 0 && form.ClientSize.Height > 0,
                            "la ventana principal abre con área cliente medible en el host a " + hostDpi.ToString("0", CultureInfo.InvariantCulture) + " DPI");

                        var navigation = Field<NavigationMenu>(form, "navigation");
                        var items = Field<FlowLayoutPanel>(navigation, "items");

                        // Each view follows the same order: navigate, force the menu expanded,
                        // recompute navigation metrics, optionally rescale the menu, pump layout,
                        // capture, then measure. Measuring before the pump would read sizes from
                        // the previous layout.
                        Call(form, "NavigateTo", "next60");
                        navigation.SetExpanded(true);
                        UpdateNavigationMetrics(form);
                        ScaleLegacyMenu(navigation, factor, hasNavigationWidth);
                        Pump(form);
                        Capture(form, Path.Combine(dataDir, "high-dpi-reservations.png"));
                        CheckHeaderTitle(checks, form);
                        CheckFilterCombos(checks, form);
                        CheckReservationRow(checks, Field<DataGridView>(form, "grid"));
                        // All nine routes are checked here; later views check only subsets.
                        CheckMenuText(checks, navigation, items,
                            "home", "reservations", "next60", "activity", "cumulative", "products", "floors", "imports", "tools");

                        Call(form, "NavigateTo", "products");
                        navigation.SetExpanded(true);
                        UpdateNavigationMetrics(form);
                        ScaleLegacyMenu(navigation, factor, hasNavigationWidth);
                        Pump(form);
                        var products = Field<DataGridView>(form, "products");
                        // First throws if no product row has the prefix "AW", so the catalog file
                        // must contain it. Selecting its cell makes the grid bring that row into
                        // view before the capture.
                        var awRow = products.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["Prefijo"].Value) == "AW");
                        products.CurrentCell = awRow.Cells["Prefijo"];
                        Pump(form);
                        Capture(form, Path.Combine(dataDir, "high-dpi-products.png"));
                        CheckMenuText(checks, navigation, items, "products", "next60", "activity", "cumulative");
                        CheckProductsContent(checks, form, factor);
                        var productButtons = new[] { "Guardar cambios", "Restaurar catálogo", "Administrar inclusiones" };
                        // The buttons are searched only inside the coverage editor. A name that is
                        // not found gives null, and CheckButtonContent then throws instead of
                        // recording a failure.
                        foreach (var name in productButtons)
                        {
                            CheckButtonContent(checks, FindButton(Field<ProductCoverageEditor>(form, "productCoverageEditor"), name), "Inclusiones: " + name);
                        }

                        // The tools view is captured without re-expanding the menu or checking
                        // menu labels; only its two buttons are measured, anywhere in the form.
                        Call(form, "NavigateTo", "tools");
                        Pump(form);
                        Capture(form, Path.Combine(dataDir, "high-dpi-tools.png"));
                        foreach (var name in new[] { "Guardar configuración", "Importar configuración" })
                        {
                            CheckButtonContent(checks, FindButton(form, name), "Herramientas: " + name);
                        }

                        Call(form, "NavigateTo", "imports");
                        navigation.SetExpanded(true);
                        UpdateNavigationMetrics(form);
                        ScaleLegacyMenu(navigation, factor, hasNavigationWidth);
                        Pump(form);
                        Capture(form, Path.Combine(dataDir, "high-dpi-imports.png"));
                        CheckMenuText(checks, navigation, items,
                            "imports", "products", "next60", "activity", "cumulative");
                        CheckImportHeader(checks, form, factor);
                        // The column picker runs last because it opens a second window owned by
                        // the main form.
                        TestColumnPicker(checks, form, factor, dataDir);

                        // DoEvents after Close lets close and handle destruction messages run
                        // before the using block disposes the form.
                        form.Close();
                        Application.DoEvents();
                    }
                }
            }
            finally
            {
                // This runs after both usings have disposed form and store, even on an exception,
                // so no live control still draws with a font being disposed.
                foreach (var font in generatedFonts) font.Dispose();
                generatedFonts.Clear();
            }

            metrics["passedChecks"] = checks.Count;
            metrics["failedChecks"] = failures.Count;
            // "count" is passed plus failed checks; exceptions escape and produce no result
            // dictionary.
            return new Dictionary<string, object>
            {
                { "passed", failures.Count == 0 },
                { "checks", checks },
                { "failures", failures.ToArray() },
                { "count", checks.Count + failures.Count },
                { "metrics", metrics }
            };
        }

        /// <summary>
        /// Builds one report with twelve synthetic next-60 reservations and an empty but present
        /// modified batch, commits it, and verifies the store holds exactly those rows with blank
        /// names.
        /// </summary>
        private static void SeedReport(Store store)
        {
            string hash = CoreCodec.Hash("sytefen-f07-high-dpi-synthetic-v1");
            var rows = new List<Reservation>();
            for (int i = 0; i < 12; i++)
            {
                // Ids run from F07-DPI-SYN-00 to F07-DPI-SYN-11 with two invariant digits.
                string id = "F07-DPI-SYN-" + i.ToString("D2", CultureInfo.InvariantCulture);
                decimal seat = 100M + i;
                DateTime pickup = ReferenceDay.AddDays(i + 1);
                // Status cycles by i mod 3. For example i = 4 gives seat 104, status Confirmed,
                // total 520 and pickup five days after the reference day. Only i = 0 gets a
                // reduced total: 100 × 0.8 = 80.
                string status = i % 3 == 0 ? "Cancelled" : (i % 3 == 1 ? "Confirmed" : "Sold");
                decimal total = i == 0 ? seat * 0.8M : seat * 5;
                // The raw map copies the source sheet columns with invariant number and yyyy-MM-dd
                // formatting. Its status and total entries are then overwritten, so raw and typed
                // values agree for every row, including i = 0.
                var raw = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    { "Reservation#", id }, { "Brand Desc", "Synthetic Brand" }, { "Prod Code", "PF5PY" },
                    { "Days Reserved", "5" }, { "Currency CD", "USD" }, { "Seat Price", seat.ToString(CultureInfo.InvariantCulture) },
                    { "Total Price", (seat * 5).ToString(CultureInfo.InvariantCulture) }, { "Res Proj Co TS", pickup.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                    { "Res Proj CI TS", pickup.AddDays(5).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }, { "Vehicle Class", "ECAR" },
                    { "Contract ID", "F07-SYNTHETIC" }, { "Contract Name", "Synthetic contract" }, { "Seller", "SYNTHETIC" }, { "Status Desc", "Confirmed" }
                };
                raw["Status Desc"] = status;
                raw["Total Price"] = total.ToString(CultureInfo.InvariantCulture);
                // Source rows are numbered i + 2, giving 2 through 13. First and last names are
                // empty, and the check after the commit relies on that.
                rows.Add(new Reservation
                {
                    Id = id, Brand = "Synthetic Brand", ProductCode = "PF5PY",
                    ProductDescription = "SYNTHETIC PACKAGE 5 DAYS", VehicleClass = "ECAR",
                    Seller = "SYNTHETIC", ContractId = "F07-SYNTHETIC", ContractName = "Synthetic contract",
                    Currency = "USD", FirstName = "", LastName = "", Days = 5, SeatPrice = seat,
                    TotalPrice = total, Pickup = pickup, ReturnDate = pickup.AddDays(5), SourceFile = "high-dpi-synthetic.xlsx",
                    SourceSheet = "Next 60 Days", SourceRow = i + 2, Raw = raw
                });
            }
            // Both batches share the file name and hash. ModifiedPresent is true while Modified
            // holds no rows.
            var report = new ReportBatch
            {
                FileName = "high-dpi-synthetic.xlsx", FileHash = hash,
                Next60 = new ImportBatch { FileName = "high-dpi-synthetic.xlsx", FileHash = hash, Sheet = "Next 60 Days", Rows = rows },
                ModifiedPresent = true,
                Modified = new ImportBatch { FileName = "high-dpi-synthetic.xlsx", FileHash = hash, Sheet = "Modified Yesterday", Rows = new List<Reservation>() }
            };
            // The reference date is set on the report before the commit, so the report is built
            // relative to the same day the form's clock returns.
            report.SetReferenceDate(ReferenceDay);
            var preview = store.CommitReport(report);
            // Seeding fails if the commit preview disallows it, if the stored count is not exactly
            // twelve, or if any stored row has a non-empty first or last name.
            if (!preview.CanCommit || store.GetReservations().Count != rows.Count || store.GetReservations().Any(x => !string.IsNullOrEmpty(x.FirstName) || !string.IsNullOrEmpty(x.LastName)))
                throw new InvalidOperationException("No se pudo preparar el reporte SQLite estrictamente sintético.");
        }

        /// <summary>
        /// Measures every combo in the form's filters dictionary, keyed for the label, then the
        /// batch selector and both date pickers.
        /// </summary>
        private static void CheckFilterCombos(List<string> checks, MainForm form)
        {
            var filters = Field<Dictionary<string, ComboBox>>(form, "filters");
            foreach (var item in filters)
            {
                CheckComboText(checks, item.Value, "filtro " + item.Key);
            }
            CheckComboText(checks, Field<ComboBox>(form, "reportSelector"), "selector de lote");
            CheckDatePicker(checks, Field<DateTimePicker>(form, "from"), "fecha inicial");
            CheckDatePicker(checks, Field<DateTimePicker>(form, "to"), "fecha final");
        }

        /// <summary>
        /// Requires at least one row and a column named "Reserva". Row height must cover the
        /// measured height of "Ag" plus vertical padding plus 2 px. With a 21 px text height and 4
        /// px padding, the row needs 27 px.
        /// </summary>
        private static void CheckReservationRow(List<string> checks, DataGridView grid)
        {
            DataGridViewCell cell = grid.Rows[0].Cells["Reserva"];
            DataGridViewCellStyle style = cell.InheritedStyle;
            int requiredHeight = TextRenderer.MeasureText("Ag", style.Font).Height + style.Padding.Vertical + 2;
            // InheritedStyle resolves the font actually used by the cell. The label lists the font
            // at every style level so a failure shows which level kept the unscaled size.
            Check(checks, Math.Abs(style.Font.SizeInPoints - (9f * simulatedFontScale)) < 0.2f,
                "las celdas de reservas usan la fuente simulada " + ScaleLabel(style.Font)
                + "; default=" + grid.DefaultCellStyle.Font + "; rows=" + grid.RowsDefaultCellStyle.Font
                + "; template=" + grid.RowTemplate.DefaultCellStyle.Font + "; column=" + cell.OwningColumn.DefaultCellStyle.Font + "; row=" + cell.OwningRow.DefaultCellStyle.Font);
            Check(checks, cell.OwningRow.Height >= requiredHeight,
                "la fila de reservas ofrece " + cell.OwningRow.Height + " px para texto y padding que requieren " + requiredHeight + " px");
            DataGridViewCellStyle headerStyle = grid.ColumnHeadersDefaultCellStyle;
            int requiredHeaderHeight = TextRenderer.MeasureText("Ag", headerStyle.Font).Height + headerStyle.Padding.Vertical + 2;
            Check(checks, grid.ColumnHeadersHeight >= requiredHeaderHeight,
                "los encabezados de reservas se adaptan a su fuente y padding");
        }

        /// <summary>
        /// Four checks: the combo sits inside its containers, uses the simulated font size, fits
        /// one line of its text inside the client height minus padding, and is at least its
        /// preferred height.
        /// </summary>
        private static void CheckComboText(List<string> checks, ComboBox combo, string name)
        {
            string text = combo.Text;
            // Falls back to the selected item when Text is empty. A single space is measured when
            // both are empty, so a line height is still compared.
            if (string.IsNullOrEmpty(text) && combo.SelectedItem != null) text = Convert.ToString(combo.SelectedItem);
            Size textSize = TextRenderer.MeasureText(string.IsNullOrEmpty(text) ? " " : text, combo.Font,
                new Size(10000, 10000), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // Parent is used without a null check, so the combo must already be placed in a
            // container.
            int comboInteriorHeight = combo.ClientRectangle.Height - combo.Padding.Vertical;
            var parent = combo.Parent;
            var fieldPanel = parent as FlowLayoutPanel;
            var rowPanel = fieldPanel == null ? null : fieldPanel.Parent as FlowLayoutPanel;
            // When the combo sits in a FlowLayoutPanel inside another FlowLayoutPanel, the field
            // panel must also fit in the row's display area. With no such nesting, only the direct
            // parent is compared.
            bool renderedInside = parent.DisplayRectangle.Contains(combo.Bounds)
                && (rowPanel == null || rowPanel.DisplayRectangle.Contains(fieldPanel.Bounds));
            Check(checks, combo.Visible && renderedInside,
                name + " queda dentro del área interior de sus contenedores: celda=" + combo.Bounds
                + ", padre=" + parent.DisplayRectangle + ", campo=" + (fieldPanel == null ? "none" : fieldPanel.Bounds.ToString())
                + ", fila=" + (rowPanel == null ? "none" : rowPanel.DisplayRectangle.ToString()));
            Check(checks, Math.Abs(combo.Font.SizeInPoints - (9f * simulatedFontScale)) < 0.2f,
                name + " usa realmente la fuente ampliada a " + ScaleLabel(combo.Font));
            Check(checks, textSize.Height <= comboInteriorHeight,
                name + " tiene " + textSize.Height + " px de texto para " + comboInteriorHeight
                + " px interiores; la fuente ya representa " + ScaleLabel(combo.Font)
                + " en la simulación");
            Check(checks, combo.GetPreferredSize(Size.Empty).Height <= combo.Height,
                name + " alcanza su altura preferida con padding y marco incluidos");
        }

        private static void CheckDatePicker(List<string> checks, DateTimePicker picker, string name)
        {
            // La anchura interior se calcula a partir del texto completo, su casilla y la flecha del desplegable.
            Size valueSize = TextRenderer.MeasureText("31/12/2026", picker.Font,
                new Size(10000, 10000), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // Required width is a full two-digit day, month and four-digit year string plus a
            // scrollbar width, a menu check width and 16 px. For example 80 + 17 + 13 + 16 = 126
            // px.
            int requiredInteriorWidth = valueSize.Width + SystemInformation.VerticalScrollBarWidth + SystemInformation.MenuCheckSize.Width + 16;
            var filterRow = picker.Parent as FlowLayoutPanel;
            Check(checks, picker.Visible && filterRow != null && filterRow.DisplayRectangle.Contains(picker.Bounds),
                name + " queda dentro del contenedor de filtros");
            Check(checks, picker.Width >= requiredInteriorWidth,
                name + " dispone de " + picker.Width + " px para fecha completa, casilla, flecha y padding (requiere " + requiredInteriorWidth + " px)");
        }

        /// <summary>
        /// A missing title label is recorded as a failure instead of throwing. The text is measured
        /// on one line against the label's client area minus padding.
        /// </summary>
        private static void CheckHeaderTitle(List<string> checks, MainForm form)
        {
            Label title = FindLabel(form, "RESERVAS AMIGOS");
            if (title == null) { Check(checks, false, "el encabezado principal conserva el título"); return; }
            Rectangle interior = title.ClientRectangle;
            interior.X += title.Padding.Left; interior.Y += title.Padding.Top;
            interior.Width -= title.Padding.Horizontal; interior.Height -= title.Padding.Vertical;
            // Math.Max keeps the measuring width at least 1 px when padding exceeds the client
            // width.
            Size needed = TextRenderer.MeasureText(title.Text, title.Font, new Size(Math.Max(1, interior.Width), 10000),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            Rectangle row = title.Parent.DisplayRectangle;
            Padding margin = title.Margin;
            // Usable row is the parent's display area shrunk by the label's margin, so a label
            // touching the container edge despite a margin fails.
            Rectangle usableRow = new Rectangle(row.Left + margin.Left, row.Top + margin.Top,
                row.Width - margin.Horizontal, row.Height - margin.Vertical);
            Check(checks, usableRow.Contains(title.Bounds), "el título principal queda dentro del padding de su fila de encabezado");
            Check(checks, needed.Width <= interior.Width && needed.Height <= interior.Height,
                "el texto SYTEFEN requiere " + needed.Width + "×" + needed.Height + " px dentro de " + interior.Width + "×" + interior.Height + " px interiores");
        }

        private static void CheckMenuText(List<string> checks, NavigationMenu navigation, FlowLayoutPanel items, params string[] routes)
        {
            // The dictionary indexer throws KeyNotFoundException for a route with no button, so
            // route names must match the menu's keys exactly.
            var buttons = Field<Dictionary<string, Button>>(navigation, "routeButtons");
            foreach (var route in routes)
            {
                var button = buttons[route];
                // Each button is scrolled into the items viewport and layout is pumped before
                // measuring, so the containment check judges the scrolled position.
                items.ScrollControlIntoView(button);
                Pump(items);
                string text = button.Text;
                int width = button.ClientRectangle.Width - button.Padding.Horizontal;
                int height = button.ClientRectangle.Height - button.Padding.Vertical;
                Size needed = TextRenderer.MeasureText(text, button.Font, new Size(10000, 10000),
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // Screen coordinates are compared because the button and the items panel report
                // client rectangles in different coordinate spaces.
                Rectangle menuScreen = items.RectangleToScreen(items.ClientRectangle);
                Rectangle buttonScreen = button.RectangleToScreen(button.ClientRectangle);
                Check(checks, navigation.IsExpanded && menuScreen.Contains(buttonScreen),
                    "opción de menú " + route + " muestra su etiqueta completa dentro del viewport expandido");
                Check(checks, needed.Width <= width && needed.Height <= height,
                    "texto " + route + " ocupa " + needed.Width + "×" + needed.Height + " px dentro del área de texto " + width + "×" + height + " px, incluidos padding y fuente " + ScaleLabel(button.Font));
            }
        }

        private static void CheckProductsContent(List<string> checks, MainForm form, float fontScale)
        {
            var products = Field<DataGridView>(form, "products");
            var tabs = Field<TabControl>(form, "catalogTabs");
            var header = products.ColumnHeadersDefaultCellStyle;
            // Layout is pumped and forced again so DisplayedRowCount and header height reflect the
            // selected product cell.
            Pump(products);
            products.PerformLayout();
            Check(checks, products.Visible && products.ClientSize.Width > 0 && products.ClientSize.Height > 0 && products.DisplayedRowCount(false) > 0,
                "Productos conserva una fila visible dentro de la vista seleccionada");
            // A header style without its own font falls back to the grid font. Unlike the
            // reservations header, no extra 2 px is required.
            Size headerPlain = TextRenderer.MeasureText("Descripción", header.Font ?? products.Font,
                new Size(10000, 10000), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int required = headerPlain.Height + header.Padding.Vertical;
            Check(checks, required <= products.ColumnHeadersHeight, "los encabezados de Productos requieren " + required
                + " px y disponen de " + products.ColumnHeadersHeight + " px de alto");
            Check(checks, tabs.ClientRectangle.Contains(tabs.SelectedTab.Bounds), "el panel de Productos mantiene la pestaña seleccionada dentro de su contenedor");
        }

        /// <summary>
        /// Missing label, header panel or table layout throws instead of recording, because the
        /// remaining measurements depend on them.
        /// </summary>
        private static void CheckImportHeader(List<string> checks, MainForm form, float fontScale)
        {
            var imports = Field<DataGridView>(form, "imports");
            Label description = FindLabel(form, "Cargas por lote y hoja");
            if (description == null) throw new InvalidOperationException("No se encontró el encabezado de Importaciones.");
            Pump(description.FindForm());
            // The parent and grandparent lay out again so an auto-sized, wrapping label has its
            // final height before it is measured.
            description.Parent.PerformLayout();
            description.Parent.Parent.PerformLayout();
            var header = description.Parent as FlowLayoutPanel;
            var layout = imports.Parent as TableLayoutPanel;
            if (header == null || layout == null) throw new InvalidOperationException("No se encontró el layout de encabezado/grilla de Importaciones.");
            Rectangle headerRow = header.DisplayRectangle;
            Padding margin = description.Margin;
            Rectangle usableRow = new Rectangle(headerRow.Left + margin.Left, headerRow.Top + margin.Top,
                headerRow.Width - margin.Horizontal, headerRow.Height - margin.Vertical);
            Rectangle interior = description.ClientRectangle;
            interior.X += description.Padding.Left; interior.Y += description.Padding.Top;
            interior.Width -= description.Padding.Horizontal; interior.Height -= description.Padding.Vertical;
            // WordBreak lets the text wrap at the interior width, so height is the measure that
            // can overflow here.
            Size needed = TextRenderer.MeasureText(description.Text, description.Font, new Size(Math.Max(1, interior.Width), 10000),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            Rectangle descriptionScreen = description.RectangleToScreen(description.ClientRectangle);
            Rectangle headerScreen = header.RectangleToScreen(header.ClientRectangle);
            Rectangle gridScreen = imports.RectangleToScreen(imports.ClientRectangle);
            Check(checks, description.AutoSize && usableRow.Contains(description.Bounds), "el título de Importaciones ocupa " + needed.Width + "×" + needed.Height + " px dentro del contenido y padding de su fila");
            Check(checks, needed.Height <= interior.Height, "el título de Importaciones necesita " + needed.Height + " px y dispone de " + interior.Height + " px para sus dos líneas");
            // In screen coordinates the description must stay inside the header panel and end at
            // or above the grid's top edge.
            Check(checks, headerScreen.Contains(descriptionScreen) && descriptionScreen.Bottom <= gridScreen.Top,
                "la segunda línea de Importaciones termina antes del borde superior de la grilla");
            Check(checks, imports.Rows.Count > 0 && imports.DisplayedRowCount(false) > 0, "la grilla de Importaciones conserva una fila sintética visible debajo del título");
        }

        /// <summary>
        /// Builds a ColumnPickerForm for the reservations grid, enlarges its fonts before Show and
        /// shows it non-modally owned by the main form, so measurement continues without blocking.
        /// </summary>
        private static void TestColumnPicker(List<string> checks, MainForm owner, float fontScale, string dataDir)
        {
            var sourceGrid = Field<DataGridView>(owner, "grid");
            using (var picker = new ColumnPickerForm(sourceGrid))
            {
                ScaleControlFonts(picker, fontScale);
                picker.Show(owner);
                Pump(picker);
                var label = FindLabel(picker, "Marcadas primero");
                var apply = FindButton(picker, "Aplicar");
                var cancel = FindButton(picker, "Cancelar");
                // If either action button is missing, one failure is recorded and the method
                // returns; the using block still disposes the picker.
                if (apply == null || cancel == null)
                {
                    Check(checks, false, "el selector de columnas conserva sus dos acciones");
                    return;
                }
                Capture(picker, Path.Combine(dataDir, "high-dpi-columns.png"));
                // The header label is optional: when absent, it is neither measured nor recorded
                // as a failure.
                if (label != null) CheckLabelContent(checks, label, "encabezado del selector de columnas");
                CheckButtonContent(checks, apply, "acción Aplicar del selector");
                CheckButtonContent(checks, cancel, "acción Cancelar del selector");
                var list = Field<CheckedListBox>(picker, "list");
                // The list must offer one item per column of the source grid.
                Check(checks, list.Items.Count == sourceGrid.Columns.Count && list.DisplayRectangle.Height > 0,
                    "la lista de columnas conserva todas las opciones dentro del viewport");
                picker.Close();
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Depth-first search in child order, each child checked before its descendants. It returns
        /// the first button whose text matches exactly (ordinal, case-sensitive), or null.
        /// </summary>
        private static Button FindButton(Control root, string text)
        {
            foreach (Control child in root.Controls)
            {
                var button = child as Button;
                if (button != null && string.Equals(button.Text, text, StringComparison.Ordinal)) return button;
                Button nested = FindButton(child, text);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// Same containment and interior rules as the header title, but text may wrap, so a long
        /// label passes if its wrapped height fits.
        /// </summary>
        private static void CheckLabelContent(List<string> checks, Label label, string name)
        {
            Rectangle interior = label.ClientRectangle;
            interior.X += label.Padding.Left; interior.Y += label.Padding.Top;
            interior.Width -= label.Padding.Horizontal; interior.Height -= label.Padding.Vertical;
            Size needed = TextRenderer.MeasureText(label.Text, label.Font, new Size(Math.Max(1, interior.Width), 10000),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            Rectangle row = label.Parent.DisplayRectangle;
            Padding margin = label.Margin;
            Rectangle usableRow = new Rectangle(row.Left + margin.Left, row.Top + margin.Top,
                row.Width - margin.Horizontal, row.Height - margin.Vertical);
            Check(checks, usableRow.Contains(label.Bounds), name + " queda dentro de la fila y su padding");
            Check(checks, needed.Width <= interior.Width && needed.Height <= interior.Height,
                name + " ocupa " + needed.Width + "×" + needed.Height + " px dentro de " + interior.Width + "×" + interior.Height + " px de texto");
        }

        /// <summary>
        /// Text is measured on one line without padding. The button must fit its parent's display
        /// area, contain the text inside its client area minus padding, and be at least its
        /// preferred height.
        /// </summary>
        private static void CheckButtonContent(List<string> checks, Button button, string name)
        {
            Size needed = TextRenderer.MeasureText(button.Text, button.Font, new Size(10000, 10000),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int width = button.ClientRectangle.Width - button.Padding.Horizontal;
            int height = button.ClientRectangle.Height - button.Padding.Vertical;
            Check(checks, button.Parent.DisplayRectangle.Contains(button.Bounds),
                name + " queda dentro de su contenedor");
            Check(checks, needed.Width <= width && needed.Height <= height,
                name + " requiere " + needed.Width + "×" + needed.Height + " px dentro de " + width + "×" + height + " px tras descontar padding");
            Check(checks, button.Height >= button.GetPreferredSize(Size.Empty).Height,
                name + " alcanza la altura preferida del botón");
        }

        /// <summary>
        /// Same depth-first order as FindButton, but matches the first label whose text starts with
        /// the prefix, ordinal and case-sensitive.
        /// </summary>
        private static Label FindLabel(Control root, string startsWith)
        {
            foreach (Control child in root.Controls)
            {
                var label = child as Label;
                if (label != null && label.Text.StartsWith(startsWith, StringComparison.Ordinal)) return label;
                Label nested = FindLabel(child, startsWith);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// Scales only the route buttons, and only when the responsive property is absent. The
        /// factor is applied to their current font, so each call multiplies again.
        /// </summary>
        private static void ScaleLegacyMenu(NavigationMenu navigation, float factor, bool responsiveMenu)
        {
            if (responsiveMenu) return;
            var buttons = Field<Dictionary<string, Button>>(navigation, "routeButtons");
            foreach (var button in buttons.Values) ScaleFont(button, factor);
        }

        private static void UpdateNavigationMetrics(MainForm form)
        {
            // Looks only for a non-public instance method with this name on the form's runtime
            // type. When none is found, the step is skipped without error.
            MethodInfo update = form.GetType().GetMethod("UpdateNavigationMetrics",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (update != null) update.Invoke(form, null);
        }

        private static bool HasProperty(Type type, string name)
        {
            // Public and non-public instance properties both count.
            return type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null;
        }

        private static void ScaleControlFonts(Control root, float factor)
        {
            // Recolección completa antes de modificar: las propiedades cuyo getter crea fuentes por defecto
            // se escalan exactamente una vez y se guardan antes de la sustitución recursiva.
            var controls = new List<Control>();
            CollectControls(root, controls);
            // assignedFonts is index-aligned with controls: entry i is the enlarged font for
            // control i.
            var assignedFonts = controls.Select(control => Scaled(control.Font, factor)).ToList();
            var gridStyles = new List<KeyValuePair<DataGridView, Font[]>>();
            // Grid style fonts are captured in the same pass, before any assignment. A style with
            // no font of its own stays null and keeps inheriting from the grid's enlarged font.
            foreach (var grid in controls.OfType<DataGridView>())
            {
                gridStyles.Add(new KeyValuePair<DataGridView, Font[]>(grid,
                    GridStyles(grid).Select(style => style.Font == null ? null : Scaled(style.Font, factor)).ToArray()));
            }
            // Because all sizes were read first, a child that inherited a 9 pt parent font gets 9
            // × 1.75 = 15.75 pt rather than 15.75 × 1.75.
            for (int i = 0; i < controls.Count; i++) controls[i].Font = assignedFonts[i];
            foreach (var item in gridStyles)
            {
                // Styles are read again and reassigned through their grid properties, so the grid
                // applies the changed font. Array positions must match SetGridStyle's indices.
                DataGridViewCellStyle[] styles = GridStyles(item.Key);
                for (int i = 0; i < styles.Length; i++)
                {
                    if (item.Value[i] != null)
                    {
                        styles[i].Font = item.Value[i];
                        SetGridStyle(item.Key, i, styles[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Index i writes back the property at position i of GridStyles, 0 through 5. Any other
        /// index throws.
        /// </summary>
        private static void SetGridStyle(DataGridView grid, int index, DataGridViewCellStyle style)
        {
            switch (index)
            {
                case 0: grid.DefaultCellStyle = style; break;
                case 1: grid.ColumnHeadersDefaultCellStyle = style; break;
                case 2: grid.RowHeadersDefaultCellStyle = style; break;
                case 3: grid.RowsDefaultCellStyle = style; break;
                case 4: grid.AlternatingRowsDefaultCellStyle = style; break;
                case 5: grid.RowTemplate.DefaultCellStyle = style; break;
                default: throw new ArgumentOutOfRangeException("index");
            }
        }

        private static DataGridViewCellStyle[] GridStyles(DataGridView grid)
        {
            return new[]
            {
                grid.DefaultCellStyle,
                grid.ColumnHeadersDefaultCellStyle,
                grid.RowHeadersDefaultCellStyle,
                grid.RowsDefaultCellStyle,
                grid.AlternatingRowsDefaultCellStyle,
                grid.RowTemplate.DefaultCellStyle
            };
        }

        /// <summary>
        /// Pre-order: root first, then each child subtree in collection order.
        /// </summary>
        private static void CollectControls(Control root, List<Control> controls)
        {
            controls.Add(root);
            foreach (Control child in root.Controls) CollectControls(child, controls);
        }

        private static void ScaleFont(Control control, float factor)
        {
            control.Font = Scaled(control.Font, factor);
        }

        /// <summary>
        /// Keeps family, style, unit, GDI charset and vertical flag; only the size, in the source
        /// font's unit, is multiplied. For example 9 pt × 1.75 gives 15.75 pt.
        /// </summary>
        private static Font Scaled(Font source, float factor)
        {
            var scaled = new Font(source.FontFamily, source.Size * factor, source.Style, source.Unit,
                source.GdiCharSet, source.GdiVerticalFont);
            generatedFonts.Add(scaled);
            return scaled;
        }

        /// <summary>
        /// Formats Font.Size with one decimal in invariant culture, for example 10.5 gives "10.5
        /// pt".
        /// </summary>
        private static string ScaleLabel(Font font)
        {
            return font.Size.ToString("0.0", CultureInfo.InvariantCulture) + " pt";
        }

        /// <summary>
        /// GetField on the runtime type finds public or non-public instance fields declared on that
        /// type. A missing field throws MissingFieldException; a null value, or one of the wrong
        /// type, throws InvalidCastException.
        /// </summary>
        private static T Field<T>(object instance, string name)
        {
            FieldInfo field = instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field == null) throw new MissingFieldException(instance.GetType().FullName, name);
            object value = field.GetValue(instance);
            if (value == null) throw new InvalidCastException("El campo " + name + " está vacío.");
            return (T)value;
        }

        /// <summary>
        /// Picks the first method with this name and this number of arguments in reflection order,
        /// without comparing parameter types. Messages are pumped once afterwards.
        /// </summary>
        private static void Call(object instance, string name, params object[] args)
        {
            MethodInfo method = instance.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
            if (method == null) throw new MissingMethodException(instance.GetType().FullName, name);
            method.Invoke(instance, args);
            Application.DoEvents();
        }

        private static void ShowAndPump(Form form)
        {
            // Pumps before and after BringToFront, so both the first layout and the raised window
            // are processed before measuring.
            form.Show(); Pump(form); form.BringToFront(); Pump(form);
        }

        /// <summary>
        /// A null or disposed control is ignored. Otherwise it lays out, drains messages, repaints
        /// synchronously with Refresh and drains again.
        /// </summary>
        private static void Pump(Control control)
        {
            if (control == null || control.IsDisposed) return;
            control.PerformLayout(); Application.DoEvents();
            control.Refresh(); Application.DoEvents();
        }

        private static void Capture(Form form, string path)
        {
            Pump(form);
            // The bitmap is at least 1×1 and covers the whole window, frame included, since it
            // uses Width and Height rather than the client size.
            using (var bitmap = new Bitmap(Math.Max(1, form.Width), Math.Max(1, form.Height)))
            {
                form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Passed labels go to the caller's list, failed ones to the shared static failures list
        /// read by Run.
        /// </summary>
        private static void Check(List<string> checks, bool condition, string label)
        {
            if (condition) checks.Add(label); else failures.Add(label);
        }
    }
}
