/*
 * Builds a modal editor for a DataGridView's columns without touching the grid. Each column's
 * name, header text and visibility are copied into ColumnPickerItem objects. These sit both in an
 * ordered list and in a name-keyed dictionary that share the same instances. Checkbox changes
 * write Checked back into those items, while dragging a row or pressing Ordenar A-Z rewrites the
 * order and then rebuilds the list through Populate. Callers read GetVisibility and GetColumnOrder
 * after the dialog closes. The nested list subclass intercepts left-button window messages to
 * decide whether a press was a click that toggles a checkbox or a drag that reports source and
 * target rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ReservasLocal
{
    // Editor modal de columnas: conserva una sola fuente de verdad para
    // visibilidad y orden antes de aplicar cualquier cambio al DataGridView.
    public sealed class ColumnPickerForm : Form
    {
        private readonly DataGridView grid;
        private readonly CheckedListBox list;
        private readonly Button apply, cancel, sortAz;
        /// <summary>
        /// order holds the display sequence and model maps names to the same item instances, so a
        /// Checked change made through one is seen through the other.
        /// </summary>
        private readonly List<ColumnPickerItem> order;
        private readonly Dictionary<string, ColumnPickerItem> model;
        private readonly Label help;
        /// <summary>
        /// True only while Populate refills the list, so any ItemCheck raised during the refill is
        /// ignored rather than written back into the items.
        /// </summary>
        private bool refreshing;

        public ColumnPickerForm(DataGridView source)
        {
            if (source == null) throw new ArgumentNullException("source");
            grid = source;
            list = new ColumnPickerList();
            apply = new Button();
            cancel = new Button();
            sortAz = new Button();
            order = new List<ColumnPickerItem>();
            // Ordinal comparison, so names differing only in letter case are separate keys.
            model = new Dictionary<string, ColumnPickerItem>(StringComparer.Ordinal);
            help = new Label();

            Text = "Columnas de la vista";
            Width = 1280;
            Height = 820;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.White;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(14),
                Margin = Padding.Empty,
                ColumnCount = 1,
                RowCount = 2
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            help.Text = "Arrastrá una fila para cambiar el orden. Las casillas controlan la visibilidad." + Environment.NewLine +
                "Ordenar A-Z recupera el orden alfabético. Aplicar guarda los cambios.";
            help.AutoSize = true;
            help.Dock = DockStyle.Top;
            help.Margin = new Padding(0, 0, 0, 10);
            help.AccessibleName = "Instrucciones para reordenar y mostrar columnas";
            layout.Controls.Add(help, 0, 0);

            list.Dock = DockStyle.Fill;
            list.CheckOnClick = false;
            list.IntegralHeight = false;
            // Items wrap into side-by-side columns whose width is set by UpdateColumnWidth.
            list.MultiColumn = true;
            list.BorderStyle = BorderStyle.FixedSingle;
            list.AccessibleName = "Columnas en el orden actual de la grilla; arrastrar una fila para reordenar";
            layout.Controls.Add(list, 0, 1);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(14, 10, 14, 10),
                Margin = Padding.Empty
            };
            ConfigureButton(apply, "Aplicar", 110);
            // Because the buttons carry a DialogResult, pressing one closes the modal form with
            // that result without needing a click handler.
            apply.DialogResult = DialogResult.OK;
            ConfigureButton(cancel, "Cancelar", 105);
            cancel.DialogResult = DialogResult.Cancel;
            ConfigureButton(sortAz, "Ordenar A-Z", 125);
            buttons.Controls.Add(apply);
            buttons.Controls.Add(cancel);
            // With right-to-left flow the first control added sits at the right edge, so Aplicar
            // ends rightmost and Ordenar A-Z leftmost.
            buttons.Controls.Add(sortAz);

            var outer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnCount = 1,
                RowCount = 2
            };
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            outer.Controls.Add(layout, 0, 0);
            outer.Controls.Add(buttons, 0, 1);
            SmallScreenLayout.Attach(this, outer, new Size(1, 1));

            AcceptButton = apply;
            CancelButton = cancel;

            // Items start in the grid's current on-screen order, with ties in DisplayIndex broken
            // by name. Blank headers fall back to the column name.
            foreach (DataGridViewColumn column in grid.Columns.Cast<DataGridViewColumn>()
                .OrderBy(x => x.DisplayIndex).ThenBy(x => x.Name, StringComparer.Ordinal))
            {
                var item = new ColumnPickerItem
                {
                    Name = column.Name,
                    HeaderText = string.IsNullOrWhiteSpace(column.HeaderText) ? column.Name : column.HeaderText,
                    Checked = column.Visible
                };
                order.Add(item);
                model[column.Name] = item;
            }

            Populate();
            // ItemCheck fires before the state changes, so NewValue, not GetItemChecked, is the
            // value to store.
            list.ItemCheck += delegate(object o, ItemCheckEventArgs e)
            {
                if (refreshing) return;
                var item = list.Items[e.Index] as ColumnPickerItem;
                if (item != null) item.Checked = e.NewValue == CheckState.Checked;
            };
            var customList = list as ColumnPickerList;
            // CheckOnClick is off and the custom list swallows left-button messages. A checkbox
            // therefore toggles only when the list reports a press and release on the same row
            // without a drag.
            customList.ItemClicked += delegate(int index)
            {
                list.SetItemChecked(index, !list.GetItemChecked(index));
            };
            // List indices equal order indices because Populate adds items in order. MoveColumn
            // then rebuilds the list.
            customList.ItemDropped += delegate(int from, int to)
            {
                var item = list.Items[from] as ColumnPickerItem;
                if (item != null) MoveColumn(item.Name, to);
            };
            sortAz.Click += delegate { OrderAlphabetically(); };
            // Column width depends on the font, so it is recomputed when the font changes and once
            // the form is first shown.
            list.FontChanged += delegate { UpdateColumnWidth(); };
            Shown += delegate { UpdateColumnWidth(); };
        }

        /// <summary>
        /// Builds a new dictionary on each call, covering every column, changed or not.
        /// </summary>
        public Dictionary<string, bool> GetVisibility()
        {
            return model.Values.ToDictionary(x => x.Name, x => x.Checked, StringComparer.Ordinal);
        }

        public List<string> GetColumnOrder()
        {
            return order.Select(x => x.Name).ToList();
        }

        /// <summary>
        /// Removes the item and reinserts it at the target index. For example, with A,B,C,D, moving
        /// A to 2 gives B,C,A,D. Unknown names and indices outside 0..Count-1 throw. An unchanged
        /// index returns without a rebuild.
        /// </summary>
        internal void MoveColumn(string name, int newIndex)
        {
            if (string.IsNullOrEmpty(name) || !model.ContainsKey(name))
                throw new ArgumentException("La columna no pertenece al selector.", "name");
            if (newIndex < 0 || newIndex >= order.Count)
                throw new ArgumentOutOfRangeException("newIndex");
            var oldIndex = order.FindIndex(x => string.Equals(x.Name, name, StringComparison.Ordinal));
            if (oldIndex == newIndex) return;
            var item = order[oldIndex];
            order.RemoveAt(oldIndex);
            order.Insert(newIndex, item);
            Populate();
        }

        private void OrderAlphabetically()
        {
            // Headers are compared by current culture ignoring case, and ties fall back to ordinal
            // name so equal headers get a fixed order. Checked states are left as they are.
            var alphabetical = order.OrderBy(x => x.HeaderText, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.Name, StringComparer.Ordinal)
                .ToList();
            order.Clear();
            order.AddRange(alphabetical);
            Populate();
        }

        private void Populate()
        {
            // Conservá el estado del viewport al reconstruir la lista, para
            // que marcar una casilla no devuelva la grilla arriba.
            if (IsDisposed) return;
            // Selection and scroll position are captured by name before clearing, because indices
            // shift after a move or sort.
            var selectedName = list.SelectedItem is ColumnPickerItem ? ((ColumnPickerItem)list.SelectedItem).Name : null;
            var selectedIndex = list.SelectedIndex;
            var topName = list.Items.Count > 0 && list.TopIndex >= 0 && list.TopIndex < list.Items.Count && list.Items[list.TopIndex] is ColumnPickerItem
                ? ((ColumnPickerItem)list.Items[list.TopIndex]).Name : null;
            var topIndex = list.TopIndex;
            var wasFocused = list.Focused;
            refreshing = true;
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                foreach (var item in order) list.Items.Add(item, item.Checked);
                // Restoring by name lets the selection follow a moved item. Without a selected
                // name, the old index is reused, clamped to the new count.
                if (!string.IsNullOrEmpty(selectedName))
                {
                    var restored = order.FindIndex(x => string.Equals(x.Name, selectedName, StringComparison.Ordinal));
                    if (restored >= 0) list.SelectedIndex = restored;
                }
                else if (selectedIndex >= 0 && list.Items.Count > 0)
                {
                    list.SelectedIndex = Math.Min(selectedIndex, list.Items.Count - 1);
                }

                if (list.Items.Count > 0)
                {
                    var restoredTop = string.IsNullOrEmpty(topName)
                        ? -1
                        : order.FindIndex(x => string.Equals(x.Name, topName, StringComparison.Ordinal));
                    // If the former top item is not found by name, the old TopIndex is clamped
                    // instead. For example, TopIndex 12 with 10 items becomes 9.
                    if (restoredTop < 0) restoredTop = Math.Max(0, Math.Min(topIndex, list.Items.Count - 1));
                    list.TopIndex = restoredTop;
                }
            }
            finally
            {
                // Runs even if the refill throws, so painting resumes and refreshing never stays
                // set.
                list.EndUpdate();
                refreshing = false;
            }
            // Keeps keyboard focus on the list when it had it before the rebuild.
            if (wasFocused) list.Focus();
        }

        /// <summary>
        /// Width is the widest header plus a checkbox allowance plus 28, with a minimum of 180. A
        /// 150 px header with a 16 px allowance gives 194, while a 100 px header gives 144, which
        /// is raised to 180.
        /// </summary>
        private void UpdateColumnWidth()
        {
            if (list.IsDisposed || list.Items.Count == 0) return;
            var textWidth = 0;
            foreach (var item in order)
            {
                var size = TextRenderer.MeasureText(item.HeaderText, list.Font, Size.Empty,
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                textWidth = Math.Max(textWidth, size.Width);
            }
            // Takes the larger of the small icon width and the font height, so the allowance grows
            // with bigger fonts.
            var checkboxWidth = Math.Max(SystemInformation.SmallIconSize.Width, list.Font.Height);
            var width = Math.Max(180, textWidth + checkboxWidth + 28);
            if (list.ColumnWidth != width) list.ColumnWidth = width;
        }

        private static void ConfigureButton(Button button, string text, int minimumWidth)
        {
            button.Text = text;
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.MinimumSize = new Size(minimumWidth, 36);
            button.Padding = new Padding(10, 3, 10, 3);
        }

        private sealed class ColumnPickerList : CheckedListBox
        {
            public event Action<int> ItemClicked;
            public event Action<int, int> ItemDropped;

            /// <summary>
            /// Win32 message ids for left press, move, release and double-click. MkLButton is the
            /// left-button flag carried in wParam.
            /// </summary>
            private const int WmLButtonDown = 0x0201;
            private const int WmMouseMove = 0x0200;
            private const int WmLButtonUp = 0x0202;
            private const int WmLButtonDoubleClick = 0x0203;
            private const int MkLButton = 0x0001;
            /// <summary>
            /// Read once per control. Movement within a box of this size centred on the press point
            /// still counts as a click.
            /// </summary>
            private readonly Size dragSize = SystemInformation.DragSize;
            private int mouseDownIndex = -1;
            private Point mouseDownPoint;
            private bool dragging;
            private int dropIndex = -1;

            protected override void WndProc(ref Message m)
            {
                // Press and double-click both go to OnMouseDown and never to base, so the native
                // control does no selection or check toggling of its own.
                if (m.Msg == WmLButtonDown || m.Msg == WmLButtonDoubleClick)
                {
                    var point = PointFromLParam(m.LParam);
                    OnMouseDown(new MouseEventArgs(MouseButtons.Left,
                        m.Msg == WmLButtonDoubleClick ? 2 : 1, point.X, point.Y, 0));
                    return;
                }
                // Moves are intercepted only while a press on a row is tracked. Otherwise default
                // processing runs.
                if (m.Msg == WmMouseMove && mouseDownIndex >= 0)
                {
                    var point = PointFromLParam(m.LParam);
                    // The button state is taken from wParam, so a drag can start only while the
                    // left button is held.
                    var buttons = (m.WParam.ToInt64() & MkLButton) != 0 ? MouseButtons.Left : MouseButtons.None;
                    OnMouseMove(new MouseEventArgs(buttons, 0, point.X, point.Y, 0));
                    return;
                }
                if (m.Msg == WmLButtonUp)
                {
                    var point = PointFromLParam(m.LParam);
                    OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
                    return;
                }
                base.WndProc(ref m);
            }

            /// <summary>
            /// Each 16-bit word is cast to short so coordinates left of or above the control stay
            /// negative. For example, a low word of 0xFFFE gives -2.
            /// </summary>
            private static Point PointFromLParam(IntPtr lParam)
            {
                var value = lParam.ToInt64();
                return new Point((short)(value & 0xFFFF), (short)((value >> 16) & 0xFFFF));
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) { base.OnMouseDown(e); return; }
                // Drops any leftover drag state before a new press is tracked.
                ClearDrag();
                mouseDownIndex = IndexFromPoint(e.Location);
                mouseDownPoint = e.Location;
                dragging = false;
                if (mouseDownIndex >= 0)
                {
                    Focus();
                    SetSelected(mouseDownIndex, true);
                    // Capture keeps move and release messages arriving even when the pointer
                    // leaves the control.
                    Capture = true;
                }
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                // Dragging begins only once the pointer leaves the box. With a 4x4 DragSize and a
                // press at (100,50), the box covers x 98..101 and y 48..51.
                if (mouseDownIndex >= 0 && !dragging && (e.Button & MouseButtons.Left) == MouseButtons.Left)
                {
                    var dragBox = new Rectangle(mouseDownPoint.X - dragSize.Width / 2,
                        mouseDownPoint.Y - dragSize.Height / 2, dragSize.Width, dragSize.Height);
                    if (!dragBox.Contains(e.Location))
                    {
                        dragging = true;
                        Cursor = Cursors.SizeAll;
                    }
                }
                // The drop target is updated on every move during a drag, and base still raises
                // MouseMove.
                if (dragging) SetDropIndex(IndexFromPoint(e.Location));
                base.OnMouseMove(e);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) { base.OnMouseUp(e); return; }
                // These are copied first because ClearDrag resets the fields they come from.
                var fromIndex = mouseDownIndex;
                var toIndex = IndexFromPoint(e.Location);
                var wasDragging = dragging;
                Capture = false;
                ClearDrag();
                if (fromIndex < 0) return;
                // A drag reports a drop only over a different row. Without a drag, the release
                // counts as a click only on the row where the press began.
                if (wasDragging)
                {
                    if (toIndex >= 0 && toIndex != fromIndex && ItemDropped != null)
                        ItemDropped(fromIndex, toIndex);
                }
                else if (toIndex == fromIndex && ItemClicked != null)
                {
                    ItemClicked(fromIndex);
                }
            }

            private void SetDropIndex(int index)
            {
                // An out-of-range row or the starting row maps to -1, meaning no mark.
                if (index < 0 || index >= Items.Count || index == mouseDownIndex) index = -1;
                if (dropIndex == index) return;
                var previous = dropIndex;
                dropIndex = index;
                // The index is stored even without a window handle. Repainting is done only when a
                // handle exists.
                if (IsDisposed || Disposing || !IsHandleCreated) return;
                // Only the previous and new target rows are invalidated, so the rest of the list
                // is not repainted.
                if (previous >= 0 && previous < Items.Count) Invalidate(GetItemRectangle(previous));
                if (dropIndex >= 0) Invalidate(GetItemRectangle(dropIndex));
            }

            private void ClearDrag()
            {
                SetDropIndex(-1);
                mouseDownIndex = -1;
                dragging = false;
                Cursor = Cursors.Default;
            }

            /// <summary>
            /// Losing capture by any route ends the drag, so no stale drop mark or drag cursor
            /// remains.
            /// </summary>
            protected override void OnMouseCaptureChanged(EventArgs e)
            {
                base.OnMouseCaptureChanged(e);
                if (!Capture) ClearDrag();
            }

            protected override void OnDrawItem(DrawItemEventArgs e)
            {
                // Only the row under the pointer during a drag gets custom drawing.
                var markDestination = dragging && e.Index == dropIndex && dropIndex >= 0;
                if (!markDestination) { base.OnDrawItem(e); return; }

                // The row is redrawn with a tinted background before the outline is added on top.
                var highlightedDrawEvent = new DrawItemEventArgs(e.Graphics, e.Font, e.Bounds, e.Index,
                    e.State, e.ForeColor, Color.FromArgb(218, 240, 243));
                base.OnDrawItem(highlightedDrawEvent);
                var outline = e.Bounds;
                outline.Inflate(-1, -1);
                // After shrinking by one pixel, a row with no area gets no outline.
                if (outline.Width <= 0 || outline.Height <= 0) return;
                using (var markPen = new Pen(Color.FromArgb(0, 103, 111), 2f))
                {
                    e.Graphics.DrawRectangle(markPen, outline);
                    // Moving downward places the item after the target row, so the line is drawn
                    // on the bottom edge. Moving upward places it before the target, so the line
                    // is drawn on the top edge.
                    var insertionLine = mouseDownIndex < dropIndex ? outline.Bottom : outline.Top;
                    e.Graphics.DrawLine(markPen, outline.Left, insertionLine, outline.Right, insertionLine);
                }
            }
        }
    }
}
