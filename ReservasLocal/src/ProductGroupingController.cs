/*
 * Builds a product table in a DataGridView from the catalog and the latest reservations, either as
 * a flat list or under header rows for each market or brand. Refresh stores the reservations and
 * calls Render, and a change of the selector also calls Render. Render builds a DataTable from
 * CreateProducts, adds header and product rows, rebinds the grid, and then sets up the columns and
 * header styling. The rendering flag stops Render from running again while it is already running.
 * Header rows are marked in a hidden flag column and drawn across the full width by the
 * RowPostPaint handler.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ReservasLocal
{
    public sealed class ProductGroupingController
    {
        private const string NoGrouping = "Sin agrupar";
        private const string MarketGrouping = "Mercado";
        private const string BrandGrouping = "Marca";
        /// <summary>
        /// Header rows store true in the flag column and their text in the description column, and
        /// product rows store false and an empty string; IsGroupRow and the paint handler read
        /// these cells.
        /// </summary>
        internal const string GroupFlagColumnName = "__GrupoProducto";
        internal const string GroupDescriptionColumnName = "__DescripcionGrupo";
        private readonly DataGridView grid;
        private readonly Catalog catalog;
        private readonly ComboBox selector;
        private readonly Panel view;
        /// <summary>
        /// This is true only while Render runs; both Render and the selector handler check it, so
        /// setting the selector during a render does not start a second one.
        /// </summary>
        private bool rendering;
        /// <summary>
        /// This starts empty, so a Render before the first Refresh lists catalog products with zero
        /// reservations.
        /// </summary>
        private List<Reservation> reservations = new List<Reservation>();

        public Control View { get { return view; } }

        public string SelectedGrouping
        {
            get { return Convert.ToString(selector.SelectedItem, CultureInfo.InvariantCulture); }
            set
            {
                if (value != NoGrouping && value != MarketGrouping && value != BrandGrouping)
                    throw new ArgumentException("El agrupamiento debe ser Sin agrupar, Mercado o Marca.", "value");
                // The selector is assigned only when the value changes; the assignment raises
                // SelectedIndexChanged, which renders again unless a render is running.
                if (!string.Equals(SelectedGrouping, value, StringComparison.Ordinal)) selector.SelectedItem = value;
            }
        }

        public ProductGroupingController(DataGridView grid, Catalog catalog)
        {
            if (grid == null) throw new ArgumentNullException("grid");
            if (catalog == null) throw new ArgumentNullException("catalog");
            this.grid = grid;
            this.catalog = catalog;
            grid.RowPostPaint += PaintGroupRow;

            selector = new ComboBox { Name = "productGroupingSelector", AccessibleName = "Agrupar por",
                DropDownStyle = ComboBoxStyle.DropDownList, Width = 170, Margin = new Padding(8, 1, 0, 0) };
            selector.Items.AddRange(new object[] { NoGrouping, MarketGrouping, BrandGrouping });
            // The initial item is chosen before the handler is attached, so building the
            // controller does not render the grid.
            selector.SelectedItem = NoGrouping;
            selector.SelectedIndexChanged += delegate(object sender, EventArgs args) { if (!rendering) Render(); };

            FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Padding = new Padding(3, 7, 0, 0), Margin = Padding.Empty };
            toolbar.Controls.Add(new Label { Text = "Agrupar por", AutoSize = true, Margin = new Padding(0, 5, 0, 0), AccessibleName = "Agrupar por" });
            toolbar.Controls.Add(selector);

            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Adding the grid here takes it out of any container it was in before, so the host
            // must place View rather than the grid.
            layout.Controls.Add(toolbar, 0, 0); layout.Controls.Add(grid, 0, 1);
            view = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            view.Controls.Add(layout);
        }

        public void Refresh(IEnumerable<Reservation> reservations)
        {
            // A null sequence is treated as empty and null entries are dropped, and ToList keeps a
            // copy so later renders do not enumerate the caller's sequence again.
            this.reservations = (reservations ?? Enumerable.Empty<Reservation>()).Where(delegate(Reservation r) { return r != null; }).ToList();
            Render();
        }

        public bool IsGroupRow(DataGridViewRow row)
        {
            // This returns false before the first bind, because the hidden flag column does not
            // exist yet.
            if (row == null || row.IsNewRow || grid == null || !grid.Columns.Contains(GroupFlagColumnName)) return false;
            object value = row.Cells[GroupFlagColumnName].Value;
            return value != null && value != DBNull.Value && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        public string SelectedGroupDescription(DataGridViewRow row)
        {
            if (!IsGroupRow(row) || !grid.Columns.Contains(GroupDescriptionColumnName)) return "";
            object value = row.Cells[GroupDescriptionColumnName].Value;
            return value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private void Render()
        {
            // This check matters because setting DataSource can raise grid events that lead back
            // here.
            if (rendering) return;
            rendering = true;
            try
            {
                string grouping = SelectedGrouping;
                DataTable table = CreateTable();
                List<ProductRow> products = CreateProducts();
                if (grouping == NoGrouping)
                {
                    foreach (ProductRow product in products.OrderBy(delegate(ProductRow p) { return p.Prefix; }, StringComparer.OrdinalIgnoreCase)) AddProduct(table, product);
                }
                else
                {
                    string label = grouping == MarketGrouping ? MarketGrouping : BrandGrouping;
                    // Grouping ignores case, and each key keeps the spelling of the first product
                    // in that group, so "Acme" and "ACME" form one group. The groups are sorted by
                    // key.
                    var groups = products.GroupBy(delegate(ProductRow p) { return GroupValue(p, grouping); }, StringComparer.OrdinalIgnoreCase)
                        .OrderBy(delegate(IGrouping<string, ProductRow> g) { return g.Key; }, StringComparer.OrdinalIgnoreCase);
                    foreach (IGrouping<string, ProductRow> group in groups)
                    {
                        List<ProductRow> rows = group.OrderBy(delegate(ProductRow p) { return p.Prefix; }, StringComparer.OrdinalIgnoreCase).ToList();
                        // For a brand group with three products, the text reads "Marca: Acme — 3
                        // productos".
                        string description = label + ": " + group.Key + " — " + rows.Count.ToString(CultureInfo.InvariantCulture) + " productos";
                        AddGroup(table, description);
                        foreach (ProductRow row in rows) AddProduct(table, row);
                    }
                }
                // Clearing DataSource first drops the old binding, so the grid is rebound to the
                // new table's columns.
                grid.DataSource = null;
                grid.DataSource = table;
                // Columns are looked up by name, so this must run after the table is bound.
                ConfigureColumns(grouping != NoGrouping);
                if (grouping != NoGrouping) StyleGroupRows();
            }
            finally { rendering = false; }
        }

        private DataTable CreateTable()
        {
            // The market column is named by the MarketGrouping constant, so its header matches the
            // selector label. ConfigureColumns looks columns up by the names used here.
            return new DataTable { Columns = { { "Prefijo", typeof(string) }, { "Marca esperada", typeof(string) }, { MarketGrouping, typeof(string) },
                { "Variante", typeof(string) }, { "Modalidad", typeof(string) }, { "Reservas", typeof(int) }, { GroupFlagColumnName, typeof(bool) }, { GroupDescriptionColumnName, typeof(string) } } };
        }

        private List<ProductRow> CreateProducts()
        {
            // Counts are keyed by the trimmed prefix and ignore case, so " ab1" and "AB1" count as
            // the same product.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (IGrouping<string, Reservation> group in reservations.GroupBy(delegate(Reservation r) { return NormalizePrefix(r.Prefix); }, StringComparer.OrdinalIgnoreCase))
                counts[group.Key] = group.Count();
            List<ProductRow> rows = new List<ProductRow>();
            HashSet<string> knownPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Product product in catalog.Products)
            {
                if (product == null) continue;
                string prefix = NormalizePrefix(product.Prefix);
                // If a prefix appears more than once in the catalog (after trimming and ignoring
                // case), only the first entry is kept.
                if (!knownPrefixes.Add(prefix)) continue;
                // When no reservations use this prefix, TryGetValue leaves count at zero.
                int count; counts.TryGetValue(prefix, out count);
                rows.Add(new ProductRow { Prefix = prefix, Brand = Display(product.Brand, "No determinada"), Market = Display(product.Family, "Sin clasificar"),
                    Variant = Display(product.Variant, "Pendiente de evidencia"), Modality = Display(product.Modality, "No determinada"), ReservationCount = count, IsKnown = true });
            }
            // Prefixes that appear only in reservations are added after the catalog products,
            // sorted by prefix, with placeholder fields and IsKnown set to false. A blank
            // reservation prefix becomes an empty key here.
            foreach (KeyValuePair<string, int> pair in counts.Where(delegate(KeyValuePair<string, int> pair) { return !knownPrefixes.Contains(pair.Key); }).OrderBy(delegate(KeyValuePair<string, int> pair) { return pair.Key; }, StringComparer.OrdinalIgnoreCase))
                rows.Add(new ProductRow { Prefix = pair.Key, Brand = "No determinada", Market = "Sin clasificar", Variant = "Pendiente de evidencia", Modality = "No determinada", ReservationCount = pair.Value, IsKnown = false });
            return rows;
        }

        private static string NormalizePrefix(string value) { return (value ?? "").Trim(); }
        private static string Display(string value, string fallback) { return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim(); }
        /// <summary>
        /// Products not in the catalog, and products with a blank or "No determinada" value, all
        /// fall into the "Sin clasificar" group.
        /// </summary>
        private static string GroupValue(ProductRow product, string grouping)
        {
            if (!product.IsKnown) return "Sin clasificar";
            string value = grouping == MarketGrouping ? product.Market : product.Brand;
            return string.IsNullOrWhiteSpace(value) || value == "No determinada" ? "Sin clasificar" : value.Trim();
        }
        private static void AddProduct(DataTable table, ProductRow product) { table.Rows.Add(product.Prefix, product.Brand, product.Market, product.Variant, product.Modality, product.ReservationCount, false, ""); }
        /// <summary>
        /// A header row puts its text in the Prefijo column and leaves Reservas as DBNull. The
        /// paint handler then draws the text over the full row.
        /// </summary>
        private static void AddGroup(DataTable table, string description) { table.Rows.Add(description, "", "", "", "", DBNull.Value, true, description); }

        private void ConfigureColumns(bool grouped)
        {
            // The names and widths arrays are parallel and must keep the same order and length.
            string[] names = new string[] { "Prefijo", "Marca esperada", MarketGrouping, "Variante", "Modalidad", "Reservas" };
            int[] widths = new int[] { 90, 155, 100, 210, 125, 100 };
            // Sorting is turned off when grouped, because grid sorting would break the row order
            // that keeps each header above its products.
            for (int i = 0; i < names.Length; i++) { DataGridViewColumn column = grid.Columns[names[i]]; column.Width = widths[i]; column.SortMode = grouped ? DataGridViewColumnSortMode.NotSortable : DataGridViewColumnSortMode.Automatic; }
            grid.Columns["Reservas"].ValueType = typeof(int); grid.Columns["Reservas"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns[GroupFlagColumnName].Visible = false; grid.Columns[GroupFlagColumnName].SortMode = DataGridViewColumnSortMode.NotSortable;
            grid.Columns[GroupDescriptionColumnName].Visible = false; grid.Columns[GroupDescriptionColumnName].SortMode = DataGridViewColumnSortMode.NotSortable;
        }

        private void StyleGroupRows()
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (!IsGroupRow(row)) continue;
                // The selection colors match the normal colors, so selecting a header row does not
                // change how it looks.
                row.DefaultCellStyle.BackColor = Color.FromArgb(232, 239, 246); row.DefaultCellStyle.ForeColor = Color.FromArgb(24, 39, 61);
                row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(232, 239, 246); row.DefaultCellStyle.SelectionForeColor = Color.FromArgb(24, 39, 61);
                row.DividerHeight = 2;
            }
        }

        /// <summary>
        /// This runs after each row has been painted. For header rows it fills the whole client
        /// width and draws the description, so the text spans all cells instead of being cut off in
        /// the first column.
        /// </summary>
        private void PaintGroupRow(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            // The check skips paint events for indexes that no longer match a row.
            if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count) return;
            DataGridViewRow row = grid.Rows[e.RowIndex];
            if (!IsGroupRow(row)) return;
            string description = SelectedGroupDescription(row);
            if (String.IsNullOrEmpty(description)) return;
            Rectangle bounds = new Rectangle(0, e.RowBounds.Y, grid.ClientRectangle.Width, e.RowBounds.Height);
            // The fill uses the row's style, which StyleGroupRows set for header rows.
            using (SolidBrush background = new SolidBrush(row.DefaultCellStyle.BackColor)) e.Graphics.FillRectangle(background, bounds);
            // The text is inset 8 pixels on each side, and Math.Max stops the width from going
            // negative when the grid is narrower than 16 pixels.
            Rectangle textBounds = bounds; textBounds.X += 8; textBounds.Width = Math.Max(0, textBounds.Width - 16);
            // NoPrefix shows "&" as a literal character, EndEllipsis shortens long descriptions,
            // and PreserveGraphicsClipping keeps drawing inside the event's clip region.
            TextRenderer.DrawText(e.Graphics, description, grid.Font, textBounds, row.DefaultCellStyle.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsClipping);
        }

        /// <summary>
        /// This is a plain holder used between CreateProducts and the table rows. IsKnown is false
        /// for prefixes found only in reservations.
        /// </summary>
        private sealed class ProductRow
        {
            public string Prefix; public string Brand; public string Market; public string Variant; public string Modality; public int ReservationCount; public bool IsKnown;
        }
    }
}
