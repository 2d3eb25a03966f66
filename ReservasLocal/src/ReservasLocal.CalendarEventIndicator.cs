/*
 * Marks reservation rows that have calendar events with an amber circle holding "!" in the
 * "Retiro" cell of a DataGridView, and builds the tooltip text for those rows. The constructor
 * hooks the grid's CellFormatting, CellPainting and Disposed events. SetEvents replaces the map
 * from reservation id to occurrences and repaints the grid. Formatting and painting ask the same
 * Applies check, so the widened padding and the drawn marker always go together. Dispose unhooks
 * everything, and it also runs when the grid itself is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ReservasLocal
{
    public sealed class CalendarEventIndicator : IDisposable
    {
        /// <summary>
        /// Fill colour of the marker circle, internal so other code in the assembly can match it.
        /// </summary>
        internal static readonly Color Amber = Color.FromArgb(242, 178, 46);
        private readonly DataGridView grid;
        /// <summary>
        /// Keyed by the text of the row's "Reserva" cell; ordinal comparison makes ids match
        /// exactly and case-sensitively.
        /// </summary>
        private readonly Dictionary<string, List<CalendarOccurrence>> events =
            new Dictionary<string, List<CalendarOccurrence>>(StringComparer.Ordinal);
        /// <summary>
        /// Set once by Dispose; after that GetTooltip returns empty and Applies returns false, so
        /// no marker is formatted or painted.
        /// </summary>
        private bool disposed;

        public CalendarEventIndicator(DataGridView grid)
        {
            // The handlers stay attached for the life of the grid or until Dispose.
            if (grid == null) throw new ArgumentNullException("grid");
            this.grid = grid;
            grid.CellFormatting += FormatPickup;
            grid.CellPainting += PaintPickup;
            grid.Disposed += GridDisposed;
        }

        /// <summary>
        /// Passing null clears every marker. Entries with an empty key or a null or empty list are
        /// dropped, and each kept list is copied, so later edits to the caller's lists do not
        /// change what is shown until SetEvents runs again.
        /// </summary>
        public void SetEvents(IDictionary<string, List<CalendarOccurrence>> values)
        {
            events.Clear();
            if (values != null)
                foreach (var pair in values)
                    if (!string.IsNullOrEmpty(pair.Key) && pair.Value != null && pair.Value.Count > 0)
                        events[pair.Key] = new List<CalendarOccurrence>(pair.Value);
            // The check stops a refresh on a grid that is already disposed.
            if (!disposed && !grid.IsDisposed) grid.Invalidate();
        }

        public string GetTooltip(string reservationId)
        {
            List<CalendarOccurrence> matches;
            // Returns an empty string rather than null whenever there is nothing to show.
            if (disposed || string.IsNullOrEmpty(reservationId) || !events.TryGetValue(reservationId, out matches))
                return string.Empty;
            // One block per occurrence: the name, then a date line, then " · Anual" for repeating
            // events, then the note if it is not blank. A blank line separates blocks, and a fixed
            // closing sentence follows.
            return string.Join(Environment.NewLine + Environment.NewLine, Array.ConvertAll(matches.ToArray(), delegate(CalendarOccurrence match)
            {
                string start = match.StartDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                string end = match.EndDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                // Only the day part is compared, so an occurrence that starts and ends on the same
                // day shows a single dd/MM/yyyy date instead of a "Del … al …" range.
                return match.Event.Name + Environment.NewLine + (match.StartDate.Date == match.EndDate.Date
                    ? start : "Del " + start + " al " + end) + (match.Event.RepeatAnnually ? " · Anual" : "") +
                    (string.IsNullOrWhiteSpace(match.Event.Note) ? "" : Environment.NewLine + match.Event.Note);
            })) + Environment.NewLine + Environment.NewLine + "Evento informativo para revisar la tarifa.";
        }

        private bool Applies(int column, int row)
        {
            // Rejects out-of-range indexes (including header cells at -1), every column not named
            // "Retiro", grids without a "Reserva" column, and group rows.
            if (disposed || row < 0 || column < 0 || row >= grid.Rows.Count || column >= grid.Columns.Count ||
                grid.Columns[column].Name != "Retiro" || !grid.Columns.Contains("Reserva") || ReservationProductGrouping.IsGroupRow(grid.Rows[row]))
                return false;
            // A null cell value turns into an empty string, which counts as having no events.
            string id = Convert.ToString(grid.Rows[row].Cells["Reserva"].Value);
            return !string.IsNullOrEmpty(id) && events.ContainsKey(id);
        }

        private static int Diameter(Font font, int height)
        {
            // The marker is at least 14 px or the height of a measured "!", capped at 6 px less
            // than the row height, and never below 8 px. With a 15 px glyph, a 22 px row gives 15
            // and an 18 px row gives 12. A 10 px row gives 4, which is raised to 8.
            return Math.Max(8, Math.Min(height - 6, Math.Max(14, TextRenderer.MeasureText("!", font, Size.Empty, TextFormatFlags.NoPadding).Height)));
        }

        private void FormatPickup(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (!Applies(e.ColumnIndex, e.RowIndex)) return;
            // Starts from the inherited padding, so repeated formatting passes do not keep adding
            // width.
            Padding padding = grid.Rows[e.RowIndex].Cells[e.ColumnIndex].InheritedStyle.Padding;
            // The extra 5 px leaves a gap between the circle and the cell text.
            int markerWidth = Diameter(e.CellStyle.Font ?? grid.Font, grid.Rows[e.RowIndex].Height) + 5;
            e.CellStyle.Padding = new Padding(padding.Left + markerWidth, padding.Top, padding.Right, padding.Bottom);
        }

        private void PaintPickup(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Cells narrower than 12 px keep the grid's normal painting.
            if (!Applies(e.ColumnIndex, e.RowIndex) || e.CellBounds.Width < 12) return;
            // Paints background, text and borders first, so the marker is drawn on top of them.
            e.Paint(e.ClipBounds, DataGridViewPaintParts.All);
            Font font = e.CellStyle.Font ?? grid.Font;
            int diameter = Diameter(font, e.CellBounds.Height);
            Padding padding = grid.Rows[e.RowIndex].Cells[e.ColumnIndex].InheritedStyle.Padding;
            // Sits 1 px inside the inherited left padding, in the space that FormatPickup added,
            // and is centred vertically. A 22 px cell with a 15 px circle starts 3 px below the
            // top.
            var circle = new Rectangle(e.CellBounds.Left + padding.Left + 1,
                e.CellBounds.Top + (e.CellBounds.Height - diameter) / 2, diameter, diameter);
            // Clips to the part of the cell that is shown inside the client area, so the circle
            // cannot spill onto neighbouring cells or headers.
            Rectangle visibleCell = Rectangle.Intersect(e.ClipBounds, grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, true));
            visibleCell = Rectangle.Intersect(visibleCell, grid.ClientRectangle);
            // Saving and restoring the state keeps the clip and anti-aliasing settings from
            // reaching later painting.
            var state = e.Graphics.Save();
            try
            {
                e.Graphics.SetClip(visibleCell, System.Drawing.Drawing2D.CombineMode.Intersect);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(Amber)) e.Graphics.FillEllipse(brush, circle);
                // The bold font is created for each paint and disposed right after use;
                // PreserveGraphicsClipping makes the text honour the clip set above.
                using (var marker = new Font(font, FontStyle.Bold))
                    TextRenderer.DrawText(e.Graphics, "!", marker, circle, Color.FromArgb(24, 39, 61),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                        TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
            }
            finally { e.Graphics.Restore(state); }
            // Tells the grid not to paint the cell again, which would cover the marker.
            e.Handled = true;
        }

        private void GridDisposed(object sender, EventArgs e) { Dispose(); }

        /// <summary>
        /// Can be called more than once. It releases only its own subscriptions and data; the grid
        /// stays owned by the caller.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            grid.CellFormatting -= FormatPickup;
            grid.CellPainting -= PaintPickup;
            grid.Disposed -= GridDisposed;
            events.Clear();
        }
    }
}
