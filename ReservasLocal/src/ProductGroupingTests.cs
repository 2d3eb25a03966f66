/*
 * Drives a ProductGroupingController over a real DataGridView hosted in an invisible form,
 * stopping at the first unmet expectation. Run seeds reservations from the catalog plus codes that
 * match no product. It then steps the selector through no grouping, brand and market, a refresh
 * with one extra reservation, a return to no grouping, and an invalid value. After each change
 * Application.DoEvents lets the grid handle pending messages before helpers inspect its rows,
 * columns and a rendered bitmap. Every helper reports through Expect, so the returned list holds
 * the labels of passed checks in order, repeats included.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ReservasLocal
{
    // Automated checks for the WinForms product grouping view. It uses the
    // catalog, a synthetic reservation list and real WinForms controls on an
    // STA thread, mutating only the temporary view.
    public static class ProductGroupingTests
    {
        /// <summary>
        /// The three selector values used here; the text of group headers starts with the grouping
        /// value followed by ": ".
        /// </summary>
        private const string NoGrouping = "Sin agrupar";
        private const string MarketGrouping = "Mercado";
        private const string BrandGrouping = "Marca";

        /// <summary>
        /// Returns the labels of every passed check, or throws InvalidOperationException from
        /// Expect at the first failure.
        /// </summary>
        public static List<string> Run(Catalog catalog)
        {
            if (catalog == null) { throw new ArgumentNullException("catalog"); }
            // WinForms controls and the paint capture below need a single-threaded apartment, so a
            // caller on an MTA thread is rejected before any control is created.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                throw new InvalidOperationException("Las pruebas de agrupamiento requieren un hilo STA.");
            }

            List<string> checks = new List<string>();
            // Read-only with no add or delete rows, so the grid shows only rows the controller
            // produces; automatic column generation is kept on.
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoGenerateColumns = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect
            };
            ProductGroupingController controller = new ProductGroupingController(grid, catalog);
            // Keep the host invisible: an off-screen, transparent window that
            // is not shown in the taskbar.
            Form host = new Form
            {
                Text = "Prueba de agrupamiento de productos",
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-32000, -32000),
                Size = new Size(900, 550),
                Opacity = 0
            };
            // The finally block disposes the host even when Expect throws partway through, which
            // also releases the grid inside it.
            try
            {
                host.Controls.Add(controller.View);
                host.Show();
                // Showing the form and pumping messages gives the view a handle and layout before
                // its initial state is read.
                Application.DoEvents();

                Expect(checks, controller.SelectedGrouping == NoGrouping,
                    "El selector inicia en Sin agrupar");
                Expect(checks, ContainsControl(controller.View, "productGroupingSelector"),
                    "El control View incluye el selector de agrupamiento");
                // Later counts add 2 to the catalog size, so the checks depend on this fixture
                // having exactly 30 products.
                Expect(checks, catalog.Products.Count == 30,
                    "El fixture tiene los 30 productos del catálogo");

                List<Reservation> reservations = SeedReservations(catalog);
                controller.Refresh(reservations);
                Application.DoEvents();
                // Expected per-prefix counts come from the same list handed to the controller, so
                // grid values are compared with an independent tally.
                Dictionary<string, int> expectedCounts = ReservationCounts(reservations);

                List<DataGridViewRow> listRows = ProductRows(grid, controller);
                // 32 rows expected: one per catalog product plus one for each of the two unknown
                // prefixes the seeded codes are expected to produce.
                Expect(checks, listRows.Count == catalog.Products.Count + 2,
                    "Sin agrupar muestra los 30 productos y dos prefijos desconocidos");
                Expect(checks, listRows.Select(r => Text(r, "Prefijo")).Distinct(StringComparer.OrdinalIgnoreCase).Count() == listRows.Count,
                    "Cada prefijo aparece una sola vez en la vista sin agrupar");
                Expect(checks, listRows.All(r => !controller.IsGroupRow(r)),
                    "Sin agrupar no añade filas separadoras");
                // Compares the displayed prefix order with a case-insensitive sort of the same
                // values.
                Expect(checks, listRows.Select(r => Text(r, "Prefijo")).SequenceEqual(
                        listRows.Select(r => Text(r, "Prefijo")).OrderBy(x => x, StringComparer.OrdinalIgnoreCase),
                        StringComparer.OrdinalIgnoreCase),
                    "Sin agrupar ordena los productos por prefijo");
                CheckReservationCounts(checks, listRows, expectedCounts);
                CheckColumns(checks, grid, false);

                controller.SelectedGrouping = BrandGrouping;
                Application.DoEvents();
                CheckGroupedLayout(checks, grid, controller, BrandGrouping, catalog, expectedCounts);
                CheckGroupLabelPaint(checks, grid, controller);
                CheckColumns(checks, grid, true);

                // Prefix 88 is one of the unknown prefixes; its row must show the placeholder
                // texts rather than values taken from some catalog product.
                DataGridViewRow unknown = FindProductRow(grid, controller, "88");
                Expect(checks, unknown != null &&
                        Text(unknown, "Marca esperada") == "No determinada" &&
                        Text(unknown, MarketGrouping) == "Sin clasificar",
                    "Un prefijo desconocido queda sin marca ni mercado inventados");
                Expect(checks, GroupDescriptions(grid, controller).Any(x => x.StartsWith("Marca: Sin clasificar — ", StringComparison.Ordinal)),
                    "Los productos desconocidos forman un grupo visible Sin clasificar al agrupar por Marca");

                controller.SelectedGrouping = MarketGrouping;
                Application.DoEvents();
                CheckGroupedLayout(checks, grid, controller, MarketGrouping, catalog, expectedCounts);
                Expect(checks, GroupDescriptions(grid, controller).Any(x => x.StartsWith("Mercado: Sin clasificar — 2 productos", StringComparison.Ordinal)),
                    "Los dos prefijos desconocidos aparecen en el grupo Sin clasificar por Mercado");

                // A copy, so the original reservation list is left unchanged while one more 88
                // reservation is added.
                List<Reservation> refreshedReservations = new List<Reservation>(reservations);
                refreshedReservations.Add(new Reservation { Id = "UNKNOWN-88-EXTRA", ProductCode = "88EXTRA" });
                controller.Refresh(refreshedReservations);
                Application.DoEvents();
                Expect(checks, controller.SelectedGrouping == MarketGrouping,
                    "Refresh conserva el agrupamiento elegido");
                CheckGroupedLayout(checks, grid, controller, MarketGrouping,
                    catalog, ReservationCounts(refreshedReservations));
                // The extra 88 reservation raises that product's count but must not add a third
                // product to the unclassified market group.
                Expect(checks, GroupDescriptions(grid, controller).Any(x => x.StartsWith("Mercado: Sin clasificar — 2 productos", StringComparison.Ordinal)),
                    "Refresh actualiza conteos sin duplicar el prefijo desconocido");

                controller.SelectedGrouping = NoGrouping;
                Application.DoEvents();
                listRows = ProductRows(grid, controller);
                Expect(checks, listRows.Count == catalog.Products.Count + 2 &&
                        listRows.All(r => !controller.IsGroupRow(r)),
                    "Volver a Sin agrupar elimina separadores y conserva los 32 productos distintos");
                CheckReservationCounts(checks, listRows, ReservationCounts(refreshedReservations));
                CheckColumns(checks, grid, false);

                bool rejectedArbitraryGrouping = false;
                // Only ArgumentException counts as a rejection; any other exception type escapes
                // Run.
                try { controller.SelectedGrouping = "Familia"; }
                catch (ArgumentException) { rejectedArbitraryGrouping = true; }
                Expect(checks, rejectedArbitraryGrouping, "El selector sólo admite Sin agrupar, Mercado y Marca");

                host.Close();
                return checks;
            }
            finally
            {
                host.Dispose();
            }
        }

        /// <summary>
        /// Gives the catalog product at position n (counting from 0) 1 + n % 3 reservations:
        /// positions 0, 1, 2 get 1, 2, 3, then the cycle repeats, so 30 products give 60
        /// reservations before the three unknown ones.
        /// </summary>
        private static List<Reservation> SeedReservations(Catalog catalog)
        {
            List<Reservation> reservations = new List<Reservation>();
            int product = 0;
            foreach (Product item in catalog.Products)
            {
                for (int copy = 1 + product % 3, i = 0; i < copy; i++)
                {
                    // Ids look like PRODUCT-04-01; the product code is the prefix followed by
                    // TEST, and a null prefix leaves just TEST.
                    reservations.Add(new Reservation { Id = "PRODUCT-" + product.ToString("D2") + "-" + i.ToString("D2"), ProductCode = (item.Prefix ?? "") + "TEST" });
                }
                product++;
            }
            reservations.Add(new Reservation { Id = "UNKNOWN-88-01", ProductCode = "88UNKNOWN" });
            reservations.Add(new Reservation { Id = "UNKNOWN-88-02", ProductCode = "88OTHER" });
            reservations.Add(new Reservation { Id = "UNKNOWN-ZZ-01", ProductCode = "ZZUNKNOWN" });
            return reservations;
        }

        /// <summary>
        /// Groups on the trimmed Prefix of each reservation, case-insensitively, so "ab" and "AB "
        /// count toward one key; a null prefix falls under the empty key.
        /// </summary>
        private static Dictionary<string, int> ReservationCounts(IEnumerable<Reservation> reservations)
        {
            return reservations.GroupBy(r => (r.Prefix ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Excludes the grid's new-row placeholder and every row the controller flags as a group
        /// header.
        /// </summary>
        private static List<DataGridViewRow> ProductRows(DataGridView grid, ProductGroupingController controller)
        {
            return grid.Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow && !controller.IsGroupRow(r))
                .ToList();
        }

        /// <summary>
        /// Returns the first product row whose Prefijo matches case-insensitively, or null when
        /// none does.
        /// </summary>
        private static DataGridViewRow FindProductRow(DataGridView grid, ProductGroupingController controller, string prefix)
        {
            return ProductRows(grid, controller).FirstOrDefault(r => string.Equals(Text(r, "Prefijo"), prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Header descriptions in grid order, as reported by the controller rather than read from
        /// cells.
        /// </summary>
        private static List<string> GroupDescriptions(DataGridView grid, ProductGroupingController controller)
        {
            return grid.Rows.Cast<DataGridViewRow>()
                .Where(controller.IsGroupRow)
                .Select(controller.SelectedGroupDescription)
                .ToList();
        }

        /// <summary>
        /// Validates one grouped layout: unique headers in alphabetical order, a header before the
        /// first row, each product once under the header its catalog entry implies, and per-group
        /// product counts.
        /// </summary>
        private static void CheckGroupedLayout(
            List<string> checks,
            DataGridView grid,
            ProductGroupingController controller,
            string grouping,
            Catalog catalog,
            Dictionary<string, int> reservationCounts)
        {
            string heading = grouping + ": ";
            List<DataGridViewRow> rows = grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).ToList();
            List<string> groups = GroupDescriptions(grid, controller);
            Expect(checks, groups.Count > 0 && groups.Count == groups.Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                grouping + " crea grupos separados sin duplicar encabezados");

            // A header reads like "Marca: X — 3 productos"; dropping the heading and cutting at
            // the first " — " leaves the group name X for the order check.
            List<string> groupNames = groups.Select(x => x.Substring(heading.Length).Split(new[] { " — " }, StringSplitOptions.None)[0]).ToList();
            Expect(checks, groupNames.SequenceEqual(groupNames.OrderBy(x => x, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
                grouping + " mantiene los grupos en orden alfabético");
            Expect(checks, rows.FirstOrDefault() != null && controller.IsGroupRow(rows.First()),
                grouping + " coloca una fila separadora antes de cada grupo");

            HashSet<string> productsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string currentGroup = null;
            string lastProduct = null;
            // Walks rows top to bottom, tracking the most recent header as the current group and
            // resetting the in-group sort tracking at each header.
            foreach (DataGridViewRow row in rows)
            {
                if (controller.IsGroupRow(row))
                {
                    currentGroup = controller.SelectedGroupDescription(row);
                    lastProduct = null;
                    Expect(checks, currentGroup.StartsWith(heading, StringComparison.Ordinal),
                        grouping + " describe el criterio de cada separador");
                    // The visible Prefijo cell of a header must hold the same text the controller
                    // returns for that row.
                    Expect(checks, Text(row, "Prefijo") == currentGroup,
                        "La etiqueta visual coincide con la metadata protegida");
                    Expect(checks, controller.SelectedGroupDescription(row).Length > 0,
                        "La fila de grupo conserva su descripción");
                    continue;
                }

                string prefix = Text(row, "Prefijo");
                Expect(checks, currentGroup != null, grouping + " mantiene cada producto debajo de un grupo");
                // HashSet.Add returns false for a prefix already seen, so a product shown twice
                // fails here.
                Expect(checks, productsSeen.Add(prefix), grouping + " muestra una sola fila para " + prefix);
                Expect(checks, controller.SelectedGroupDescription(row) == "",
                    "Las filas de producto no exponen descripción de grupo");
                if (lastProduct != null)
                {
                    Expect(checks, StringComparer.OrdinalIgnoreCase.Compare(lastProduct, prefix) <= 0,
                        grouping + " ordena los productos dentro de cada grupo");
                }
                lastProduct = prefix;

                string expectedGroup = ExpectedGroup(prefix, grouping, catalog);
                string expectedDescription = heading + expectedGroup + " — ";
                // Case-insensitive prefix match, so a product expected in group Y passes only
                // under a header beginning "<grouping>: Y — ".
                Expect(checks, currentGroup.StartsWith(expectedDescription, StringComparison.OrdinalIgnoreCase),
                    grouping + " asigna " + prefix + " al grupo correcto");
            }

            Expect(checks, productsSeen.Count == catalog.Products.Count + 2,
                grouping + " conserva los 30 productos y los dos prefijos desconocidos");
            CheckReservationCounts(checks, ProductRows(grid, controller), reservationCounts);
            // For each header, counts the product rows between it and the next header and requires
            // its text to end with that count, e.g. three rows give " — 3 productos".
            foreach (string groupDescription in groups)
            {
                int count = 0;
                bool inTargetGroup = false;
                foreach (DataGridViewRow row in rows)
                {
                    if (controller.IsGroupRow(row))
                    {
                        if (inTargetGroup) { break; }
                        inTargetGroup = string.Equals(controller.SelectedGroupDescription(row), groupDescription, StringComparison.Ordinal);
                        continue;
                    }
                    if (inTargetGroup) { count++; }
                }
                string expectedCount = " — " + count + " productos";
                Expect(checks, groupDescription.EndsWith(expectedCount, StringComparison.Ordinal),
                    grouping + " muestra el conteo de productos de cada grupo");
            }
        }

        /// <summary>
        /// Unknown prefixes, and products whose family (for market) or brand is blank or "No
        /// determinada", belong to "Sin clasificar"; other values are trimmed.
        /// </summary>
        private static string ExpectedGroup(string prefix, string grouping, Catalog catalog)
        {
            Product product = catalog.Find(prefix);
            if (product == null) { return "Sin clasificar"; }
            string raw = grouping == MarketGrouping ? product.Family : product.Brand;
            return string.IsNullOrWhiteSpace(raw) || raw == "No determinada" ? "Sin clasificar" : raw.Trim();
        }

        private static void CheckReservationCounts(List<string> checks, IEnumerable<DataGridViewRow> rows, Dictionary<string, int> expected)
        {
            foreach (DataGridViewRow row in rows)
            {
                string prefix = Text(row, "Prefijo");
                int wanted;
                // A prefix missing from the tally leaves wanted at 0, so a product with no
                // reservations must show 0.
                expected.TryGetValue(prefix, out wanted);
                object cell = row.Cells["Reservas"].Value;
                // The cell must hold a boxed int; a numeric string with the right value still
                // fails.
                Expect(checks, cell is int && Convert.ToInt32(cell) == wanted,
                    "Reservas es un entero correcto para " + prefix);
            }
        }

        private static void CheckColumns(List<string> checks, DataGridView grid, bool grouped)
        {
            string[] expectedColumns = { "Prefijo", "Marca esperada", MarketGrouping, "Variante", "Modalidad", "Reservas" };
            Expect(checks,
                expectedColumns.All(name => grid.Columns.Contains(name) && grid.Columns[name].Visible),
                "La grilla conserva sus seis columnas visibles de productos");
            Expect(checks,
                grid.Columns["Reservas"].ValueType == typeof(int) &&
                    grid.Columns["Reservas"].DefaultCellStyle.Alignment == DataGridViewContentAlignment.MiddleRight,
                "Reservas se tipa como entero y alinea sus celdas a la derecha");
            // Every column except Reservas, the last entry, only has to avoid middle-center
            // alignment.
            Expect(checks, expectedColumns.Take(expectedColumns.Length - 1)
                .All(name => grid.Columns[name].DefaultCellStyle.Alignment != DataGridViewContentAlignment.MiddleCenter),
                "Las celdas de texto conservan alineación izquierda");

            // Header metadata must live in this column and stay hidden.
            Expect(checks, grid.Columns.Contains("__GrupoProducto") && !grid.Columns["__GrupoProducto"].Visible,
                "La metadata de fila de grupo queda protegida en una columna oculta");
            IEnumerable<DataGridViewColumn> productColumns = expectedColumns.Select(name => grid.Columns[name]);
            // Sorting is expected to be off while grouped, since a header sort would scatter rows
            // away from their headers, and automatic otherwise.
            Expect(checks, productColumns.All(column => column.SortMode == (grouped
                    ? DataGridViewColumnSortMode.NotSortable
                    : DataGridViewColumnSortMode.Automatic)),
                grouped
                    ? "La ordenación se desactiva durante la agrupación para preservar sus bloques"
                    : "La vista sin agrupar permite ordenar encabezados");
        }

        /// <summary>
        /// Renders the grid to a bitmap and looks inside the first header row for a dark pixel to
        /// the right of the Prefijo column, which shows that the description is painted past that
        /// column's width rather than clipped to it.
        /// </summary>
        private static void CheckGroupLabelPaint(List<string> checks, DataGridView grid, ProductGroupingController controller)
        {
            DataGridViewRow groupRow = grid.Rows.Cast<DataGridViewRow>().First(controller.IsGroupRow);
            string description = controller.SelectedGroupDescription(groupRow);
            int width = TextRenderer.MeasureText(description, grid.Font).Width;
            int prefixWidth = grid.Columns["Prefijo"].Width;
            Rectangle bounds = grid.GetRowDisplayRectangle(groupRow.Index, false);
            bool booleanNodePainted = false;
            using (Bitmap frame = new Bitmap(grid.Width, grid.Height))
            {
                grid.DrawToBitmap(frame, new Rectangle(Point.Empty, grid.Size));
                // For example, with Prefijo 100 px wide and the description measuring 250 px, x
                // runs from 108 to the smaller of 258 and the client width minus 2.
                int expectedDrawn = Math.Max(prefixWidth + 2, 8 + prefixWidth);
                int expectedLimit = Math.Min(grid.ClientSize.Width - 2, 8 + width);
                // Rows 3 px from the top and bottom edges are skipped; the outer loop stops once a
                // pixel below the RGB thresholds of 100, 120 and 150 is found.
                for (int y = Math.Max(0, bounds.Top + 3); y < Math.Min(frame.Height, bounds.Bottom - 3) && !booleanNodePainted; y++)
                    for (int x = expectedDrawn; x < expectedLimit; x++)
                    {
                        Color pixel = frame.GetPixel(x, y);
                        if (pixel.R < 100 && pixel.G < 120 && pixel.B < 150)
                        {
                            booleanNodePainted = true;
                            break;
                        }
                    }
            }
            // The description must also be wider than Prefijo yet fit within the client area, so
            // the pixel scan actually covers text beyond that column.
            Expect(checks,
                description.Length > 0 && width > prefixWidth && 8 + width < grid.ClientSize.Width && booleanNodePainted,
                "RowPostPaint muestra la descripción completa del grupo más allá del ancho de Prefijo");
        }

        /// <summary>
        /// Depth-first search of the control tree by Name, including the root itself.
        /// </summary>
        private static bool ContainsControl(Control root, string name)
        {
            if (root.Name == name) { return true; }
            foreach (Control child in root.Controls)
            {
                if (ContainsControl(child, name)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Null and DBNull cells both read as an empty string, so comparisons never see null.
        /// </summary>
        private static string Text(DataGridViewRow row, string column)
        {
            object value = row.Cells[column].Value;
            return value == null || value == DBNull.Value ? "" : Convert.ToString(value);
        }

        /// <summary>
        /// Stops at the first failure with a message prefixed "Agrupamiento: "; a passed label is
        /// appended every time, so repeated per-row checks appear repeatedly.
        /// </summary>
        private static void Expect(List<string> checks, bool condition, string label)
        {
            if (!condition) { throw new InvalidOperationException("Agrupamiento: " + label + "."); }
            checks.Add(label);
        }
    }
}
