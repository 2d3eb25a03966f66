using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ReservasLocal
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Read-only grid bound to a DataTable: columns come from the table, rows are never added
        /// or deleted by the user, and wide tables scroll sideways instead of squeezing columns.
        /// Row and header heights follow the grid's font.
        /// </summary>
        internal static DataGridView MakeGrid()
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, AllowUserToOrderColumns = true, AutoGenerateColumns = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, ScrollBars = ScrollBars.Both,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = true,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText,
                EnableHeadersVisualStyles = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                GridColor = Color.FromArgb(229, 234, 240), CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = Navy;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Navy;
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(4);
            grid.DefaultCellStyle.ForeColor = Navy;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(216, 238, 239);
            grid.DefaultCellStyle.SelectionForeColor = Navy;
            grid.DefaultCellStyle.Padding = new Padding(3);
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 253);
            FitGridHeights(grid);
            grid.FontChanged += delegate { FitGridHeights(grid); };
            // The ambient font reaches the cell styles only after FontChanged, through these events.
            grid.DefaultCellStyleChanged += delegate { FitGridHeights(grid); };
            grid.ColumnHeadersDefaultCellStyleChanged += delegate { FitGridHeights(grid); };
            // A text cell that reads as a number sits right, so a mixed column aligns cell by cell.
            grid.CellFormatting += (s, e) => { decimal n; if (e.Value is string && ReservationTable.TryNumber(e.Value, out n)) e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; };
            return grid;
        }

        /// <summary>
        /// A row needs the text height of "Ag" in the cell font, or in the grid's font where columns
        /// use that one, plus the cell padding and 2 px; the header likewise with its own style.
        /// </summary>
        static void FitGridHeights(DataGridView grid)
        {
            var cell = grid.DefaultCellStyle;
            int textHeight = TextRenderer.MeasureText("Ag", grid.Font).Height;
            int row = Math.Max(textHeight, TextRenderer.MeasureText("Ag", cell.Font ?? grid.Font).Height) + cell.Padding.Vertical + 4;
            var header = grid.ColumnHeadersDefaultCellStyle;
            int head = Math.Max(textHeight, TextRenderer.MeasureText("Ag", header.Font ?? grid.Font).Height) + header.Padding.Vertical + 4;
            grid.RowTemplate.Height = row;
            grid.ColumnHeadersHeight = head;
            foreach (DataGridViewRow existing in grid.Rows) existing.Height = row;
        }

        static FlowLayoutPanel RowPanel()
        {
            return new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = true, Margin = new Padding(0, 0, 0, 6) };
        }

        static Button Button(string text, EventHandler click, bool primary = false)
        {
            var button = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Padding = new Padding(10, 4, 10, 4), Margin = new Padding(0, 0, 8, 4), AccessibleName = text };
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = primary ? Teal : Color.FromArgb(222, 230, 238);
            button.BackColor = primary ? Teal : Color.White;
            button.ForeColor = primary ? Color.White : Navy;
            if (click != null) button.Click += click;
            return button;
        }

        static RichTextBox ReadPanel(RichTextBox box)
        {
            box.ReadOnly = true;
            box.Dock = DockStyle.Fill;
            box.BorderStyle = BorderStyle.None;
            box.BackColor = Color.White;
            box.DetectUrls = false;
            return box;
        }

        /// <summary>
        /// A caption above its field, laid out like the date range group of the reservations page.
        /// </summary>
        static Control FilterField(string label, Control field)
        {
            var group = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 0, 4, 3) };
            group.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Color.DimGray, Margin = Padding.Empty });
            group.Controls.Add(field);
            return group;
        }

        /// <summary>
        /// Wide enough for "31/12/2026" in the picker's font, its check box and its drop-down arrow.
        /// </summary>
        static void FitDateWidth(DateTimePicker picker)
        {
            Size text = TextRenderer.MeasureText("31/12/2026", picker.Font, new Size(10000, 10000), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            picker.Width = text.Width + SystemInformation.VerticalScrollBarWidth + SystemInformation.MenuCheckSize.Width + 24;
        }

        /// <summary>
        /// Keeps the row at least as tall as its tallest child's preferred height, now and whenever
        /// a child is added, resized or changes font.
        /// </summary>
        static void ReserveNativeRowHeight(Control row)
        {
            EventHandler fit = delegate
            {
                int tallest = row.Controls.Cast<Control>().Select(c => c.GetPreferredSize(Size.Empty).Height + c.Margin.Vertical).DefaultIfEmpty(0).Max();
                row.MinimumSize = new Size(row.MinimumSize.Width, tallest + row.Padding.Vertical);
            };
            fit(row, EventArgs.Empty);
            row.ControlAdded += delegate(object o, ControlEventArgs e) { e.Control.FontChanged += fit; e.Control.SizeChanged += fit; fit(o, e); };
            foreach (Control child in row.Controls) { child.FontChanged += fit; child.SizeChanged += fit; }
            row.FontChanged += fit;
        }

        /// <summary>
        /// The side menu's panel is as wide as the menu needs in its current state, within what the
        /// split container allows.
        /// </summary>
        void UpdateNavigationMetrics()
        {
            if (navigation == null || navigationSplit == null) return;
            int wanted = navigation.IsExpanded ? navigation.ExpandedWidth : navigation.CollapsedWidth;
            int max = navigationSplit.Width - navigationSplit.Panel2MinSize - navigationSplit.SplitterWidth;
            // SplitterDistance throws outside the panel minimums, so a window too narrow keeps the
            // current width.
            if (max < navigationSplit.Panel1MinSize) return;
            int distance = Math.Max(navigationSplit.Panel1MinSize, Math.Min(wanted, max));
            if (navigationSplit.SplitterDistance != distance) navigationSplit.SplitterDistance = distance;
        }

        void BuildHome()
        {
            homeTab = new TabPage("Inicio") { Padding = new Padding(24), BackColor = Paper };
            tabs.TabPages.Add(homeTab);
            var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 3 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < layout.RowCount; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = "Inicio", AutoSize = true, Padding = new Padding(0, 4, 0, 4), Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Navy, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            layout.Controls.Add(new Label { Text = "Reservas importadas, productos y coberturas, pisos, importaciones y herramientas se abren desde el menú lateral. Los datos quedan en este equipo.", AutoSize = true, ForeColor = Color.DimGray, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 14) }, 0, 1);
            homeSummary.AutoSize = true;
            homeSummary.Dock = DockStyle.Fill;
            homeSummary.ForeColor = Navy;
            homeSummary.AccessibleName = "Resumen de la última carga";
            layout.Controls.Add(homeSummary, 0, 2);
            homeTab.Controls.Add(layout);
        }

        void ShowErrorDialog(string title, Exception error)
        {
            MessageBox.Show(this, error.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
