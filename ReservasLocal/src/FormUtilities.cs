/*
 * Builds plain-text reservation summaries and glossary entries, and copies the visible text of a
 * clicked grid cell to the clipboard. ReservationCardText turns a Reservation, an "included"
 * string and an optional floor comparison into labeled lines, dropping blank values, and resolves
 * glossary codes against a Catalog. ReservationCellClipboard keeps at most one live handler per
 * DataGridView in a weak table. It copies a left-clicked cell's formatted text, shows a short
 * tooltip, and unregisters itself when the grid is disposed. ReservationClipboardTests drives a
 * test grid through these paths with an in-memory copy target and returns the labels of the passed
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Linq;
using System.Text;

namespace ReservasLocal {
    /// <summary>Vista de solo lectura de una reserva.</summary>
    public static class ReservationCardText {
        /// <summary>
        /// Short texts that Glossary prefers over the catalog description; keys are compared
        /// case-insensitively with the trimmed code, so a multi-part key only matches the whole
        /// string exactly.
        /// </summary>
        static readonly Dictionary<string, string> BriefDefinitions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"TPL1","Definición pendiente; no debe interpretarse como TPL."},
            {"KM LIBRE","Kilometraje libre. Las restricciones geográficas, condiciones y posibles cargos adicionales no están detallados."},
            {"TAX","Impuestos y tasas. El detalle de los impuestos y su base de cálculo no está especificado."},
            {"LOR","Sigla utilizada en tramos de duración. Su significado exacto no está definido."},
            {"TK","Definición pendiente; no se equipara a otra cobertura."},
            {"EHI","Definición pendiente."},
            {"PRISM","Su funcionamiento y consecuencias operativas no están definidos."},
            {"RVA","El significado de la sigla y su procedimiento no están definidos."},
            {"US / LAC / EMEA / NA","Etiquetas de mercado. Su alcance exacto no está definido."}
        };

        /// <summary>
        /// A null reservation gives an empty string. Add skips blank fields, so missing data
        /// produces no line, but the price and rate lines are always written, with "No informado"
        /// for missing amounts. The final TrimEnd removes the last line break.
        /// </summary>
        public static string Summary(Reservation reservation, string included, ReservationFloorComparison comparison) {
            if (reservation == null) return string.Empty;
            var text = new StringBuilder();
            text.AppendLine("RESERVA " + reservation.Id);
            Add(text, "Cliente", Join(reservation.FirstName, reservation.LastName, " "));
            Add(text, "Producto", Join(reservation.ProductCode, reservation.Brand, " · "));
            // The second part comes from the raw imported row, looked up by column name rather
            // than by a typed property.
            Add(text, "Clase", Join(reservation.VehicleClass, Raw(reservation, "Status Desc"), " · "));
            Add(text, "Retiro", Date(reservation.Pickup));
            Add(text, "Devolución", Date(reservation.ReturnDate));
            if (reservation.Days > 0) text.AppendLine("Duración: " + reservation.Days + " días");
            Add(text, "Contrato", Join(reservation.ContractId, reservation.ContractName, " · "));
            Add(text, "Vendedor", reservation.Seller);
            Add(text, "Member Num", Raw(reservation, "Member Num"));
            text.AppendLine("Seat Price: " + Amount(reservation.SeatPrice, reservation.Currency) + " · Total: " + Amount(reservation.TotalPrice, reservation.Currency));
            text.AppendLine("Tarifa diaria: " + Amount(reservation.DailyRate, reservation.Currency));
            Add(text, "Incluye", included);
            var floor = FloorSummary(comparison);
            if (floor.Length > 0) text.AppendLine(floor);
            if (reservation.CancelDate.HasValue) Add(text, "Cancelación", Date(reservation.CancelDate));
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Both Direction and DailyFloor must be present, otherwise nothing is shown. Only the sign
        /// of Direction matters: 3 gives "por encima", -1 "por debajo", 0 "igual al piso".
        /// </summary>
        public static string FloorSummary(ReservationFloorComparison comparison) {
            if (comparison == null || !comparison.Direction.HasValue || !comparison.DailyFloor.HasValue) return string.Empty;
            string relation = comparison.Direction.Value > 0 ? "por encima" : comparison.Direction.Value < 0 ? "por debajo" : "igual al piso";
            return "Piso diario equivalente: " + Amount(comparison.DailyFloor, comparison.Currency) + " · " + relation;
        }

        /// <summary>
        /// The currency is trimmed and appended after the DisplayFormats amount; a blank currency
        /// leaves just the number.
        /// </summary>
        static string Amount(decimal? value, string currency) {
            if (!value.HasValue) return "No informado";
            return DisplayFormats.Money(value) + (string.IsNullOrWhiteSpace(currency) ? "" : " " + currency.Trim());
        }

        static string Date(DateTime? date) {
            if (!date.HasValue) return string.Empty;
            // Midnight values drop the time: 5 Oct 2026 00:00 prints "05/10/2026", while 14:30 on
            // that day prints "05/10/2026 14:30". The "/" in a custom format is replaced by the
            // current culture's date separator.
            return date.Value.ToString(date.Value.TimeOfDay == TimeSpan.Zero ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm");
        }

        static void Add(StringBuilder text, string label, string value) {
            if (!string.IsNullOrWhiteSpace(value)) text.AppendLine(label + ": " + value.Trim());
        }

        static string Join(string first, string second, string separator) {
            // Blank parts are dropped, the others trimmed and case-insensitive duplicates removed,
            // so ("Ana", "ana") gives "Ana" and ("", "X") gives "X" with no separator.
            return string.Join(separator, new[] { first, second }.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        static string Raw(Reservation reservation, string key) {
            if (reservation.Raw == null) return string.Empty;
            // Whitespace is stripped from both the wanted key and each raw key before a
            // case-insensitive compare, so "Member Num" also matches "MemberNum" or "member num";
            // the first match wins.
            string normalized = new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
            var match = reservation.Raw.FirstOrDefault(item => string.Equals(new string(item.Key.Where(c => !char.IsWhiteSpace(c)).ToArray()), normalized, StringComparison.OrdinalIgnoreCase));
            return match.Value ?? string.Empty;
        }

        /// <summary>
        /// A null code is treated as empty. The catalog entry must exist, even for codes in
        /// BriefDefinitions, otherwise the pending text is returned. When the code is found, a
        /// brief definition replaces the catalog description. The name is added to the heading only
        /// when it differs from the code: name "X" for code "x" shows just "x".
        /// </summary>
        public static string Glossary(Catalog catalog, string code) {
            var key = (code ?? string.Empty).Trim();
            var entry = catalog.Glossary.FirstOrDefault(item => string.Equals(Catalog.Text(item, "code"), key, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return key + "\n\nPendiente de definición.";
            string definition;
            string name = Catalog.Text(entry, "name");
            if (!BriefDefinitions.TryGetValue(key, out definition)) definition = Catalog.Text(entry, "description");
            if (string.IsNullOrWhiteSpace(definition)) definition = "Pendiente de definición.";
            return (string.IsNullOrWhiteSpace(name) || string.Equals(name, key, StringComparison.OrdinalIgnoreCase) ? key : key + " — " + name) + "\n\n" + definition;
        }
    }


    /// <summary>Copia el texto de la celda efectivamente visible, conservando una única suscripción por grilla.</summary>
    public sealed class ReservationCellClipboard : IDisposable {
        /// <summary>
        /// The weak table does not keep a grid alive. The gate serializes Attach with the removal
        /// in Dispose, so two callers cannot both create a handler for one grid.
        /// </summary>
        static readonly ConditionalWeakTable<DataGridView, ReservationCellClipboard> Attachments = new ConditionalWeakTable<DataGridView, ReservationCellClipboard>();
        static readonly object AttachmentGate = new object();
        readonly DataGridView grid;
        readonly Action<string> copyText;
        readonly ToolTip confirmation = new ToolTip { ShowAlways = true, IsBalloon = false, InitialDelay = 0, ReshowDelay = 0, AutoPopDelay = 1000 };
        bool disposed;

        /// <summary>
        /// Private so that only Attach creates instances, which keeps each grid at a single
        /// CellMouseClick subscription.
        /// </summary>
        ReservationCellClipboard(DataGridView grid, Action<string> copyText) {
            this.grid = grid;
            this.copyText = copyText;
            grid.CellMouseClick += OnCellMouseClick;
            grid.Disposed += OnGridDisposed;
        }

        /// <summary>Idempotente: una misma grilla nunca recibe dos copias por clic izquierdo.</summary>
        public static ReservationCellClipboard Attach(DataGridView grid) {
            return Attach(grid, null);
        }

        /// <summary>Variante con destino inyectable para pruebas; la ventana usa el portapapeles del sistema.</summary>
        public static ReservationCellClipboard Attach(DataGridView grid, Action<string> copyText) {
            if (grid == null) throw new ArgumentNullException("grid");
            if (grid.IsDisposed) throw new ObjectDisposedException("grid");
            lock (AttachmentGate) {
                ReservationCellClipboard current;
                if (Attachments.TryGetValue(grid, out current)) {
                    if (!current.disposed) return current;
                    Attachments.Remove(grid);
                }
                var attachment = new ReservationCellClipboard(grid, copyText ?? SetClipboardText);
                Attachments.Add(grid, attachment);
                return attachment;
            }
        }

        /// <summary>
        /// Only left clicks on real data cells within the current row and column counts are copied,
        /// never group rows. The copied text is the cell's FormattedValue, so it matches what the
        /// grid displays. Empty text returns early, leaving the clipboard untouched.
        /// </summary>
        void OnCellMouseClick(object sender, DataGridViewCellMouseEventArgs e) {
            if (disposed || grid.IsDisposed || e == null || e.Button != MouseButtons.Left || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (e.RowIndex >= grid.Rows.Count || e.ColumnIndex >= grid.Columns.Count) return;
            if (ReservationProductGrouping.IsGroupRow(grid.Rows[e.RowIndex])) return;
            string value = Convert.ToString(grid.Rows[e.RowIndex].Cells[e.ColumnIndex].FormattedValue, CultureInfo.CurrentCulture);
            if (string.IsNullOrEmpty(value)) return;
            // The tooltip is shown only after a successful copy. Clipboard failures such as a busy
            // clipboard or a non-STA thread are swallowed, so a click never raises an error to the
            // user.
            try {
                copyText(value);
                ShowConfirmation(e.ColumnIndex, e.RowIndex);
            } catch (System.Runtime.InteropServices.ExternalException) {
            } catch (InvalidOperationException) {
            } catch (System.Threading.ThreadStateException) {
            }
        }

        static void SetClipboardText(string text) {
            Clipboard.SetText(text);
        }

        /// <summary>
        /// The tooltip is skipped unless the form and grid are visible and the handle exists. Its
        /// position is clamped 4 px inside the client area: a cell with Left 100 and Bottom 40
        /// gives (112, 44), and in a 50 px wide grid x becomes 46.
        /// </summary>
        void ShowConfirmation(int columnIndex, int rowIndex) {
            var form = grid.FindForm();
            if (form == null || !form.Visible || !grid.Visible || !grid.IsHandleCreated) return;
            Rectangle bounds = grid.GetCellDisplayRectangle(columnIndex, rowIndex, false);
            int x = Math.Max(4, Math.Min(grid.ClientSize.Width - 4, bounds.Left + 12));
            int y = Math.Max(4, Math.Min(grid.ClientSize.Height - 4, bounds.Bottom + 4));
            confirmation.Show("Copiado al portapapeles", grid, x, y, 1000);
        }

        void OnGridDisposed(object sender, EventArgs e) { Dispose(); }

        /// <summary>
        /// Safe to call twice. It unhooks both events, releases the tooltip and drops the table
        /// entry, so a later Attach builds a fresh handler. Grid disposal calls it through
        /// OnGridDisposed.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            disposed = true;
            grid.CellMouseClick -= OnCellMouseClick;
            grid.Disposed -= OnGridDisposed;
            confirmation.Dispose();
            lock (AttachmentGate) Attachments.Remove(grid);
        }
    }

    /// <summary>Pruebas locales de la lógica segura del portapapeles; sustituye copyText por un doble en memoria.</summary>
    public static class ReservationClipboardTests {
        /// <summary>
        /// The first failing check throws, so Run only returns when every check passed.
        /// </summary>
        static void Check(List<string> checks, bool condition, string label) {
            if (!condition) throw new InvalidOperationException("Clipboard de reservas: " + label);
            checks.Add(label);
        }

        /// <summary>
        /// Exposes the protected OnCellMouseClick so clicks can be simulated without real mouse
        /// input.
        /// </summary>
        sealed class TestGrid : DataGridView {
            public void RaiseCellMouseClick(int columnIndex, int rowIndex, MouseButtons button) {
                var mouse = new MouseEventArgs(button, 1, 0, 0, 0);
                OnCellMouseClick(new DataGridViewCellMouseEventArgs(columnIndex, rowIndex, 0, 0, mouse));
            }
        }

        /// <summary>
        /// Builds a grid with the reservation formats applied and runs the checks in order, with
        /// copies collecting each copied string. Later checks depend on the count left by earlier
        /// ones.
        /// </summary>
        public static Dictionary<string, object> Run() {
            var checks = new List<string>();
            var copies = new List<string>();
            using (var grid = new TestGrid()) {
                grid.ReadOnly = true; grid.AllowUserToAddRows = false;
                // La vista de reservas conserva la columna Diff y agrega %Diff inmediatamente a su derecha.
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Diff", HeaderText = "Diff", ValueType = typeof(decimal) });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "%Diff", HeaderText = "%Diff", ValueType = typeof(decimal) });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Modificación", HeaderText = "Modificación", ValueType = typeof(DateTime) });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Vacía", HeaderText = "Vacía", ValueType = typeof(string) });
                foreach (DataGridViewColumn column in grid.Columns) DisplayFormats.ApplyReservationColumn(column);
                DisplayFormats.AttachReservationGrid(grid);
                // Only three values are given, so the "Vacía" cell stays unset and serves as the
                // empty-cell case.
                grid.Rows.Add(new decimal(-22.64), new decimal(0.1), new DateTime(2026, 10, 5));
                grid.CreateControl();

                var clipboard = ReservationCellClipboard.Attach(grid, copies.Add);
                // Each copies.Add creates a new delegate, so reference equality shows that the
                // second Attach returned the existing handler instead of subscribing again.
                Check(checks, object.ReferenceEquals(clipboard, ReservationCellClipboard.Attach(grid, copies.Add)), "Attach reutiliza el controlador por grilla sin duplicar eventos");
                string expected = Convert.ToString(grid.Rows[0].Cells["Diff"].FormattedValue, CultureInfo.CurrentCulture);
                grid.RaiseCellMouseClick(grid.Columns["Diff"].Index, 0, MouseButtons.Left);
                Check(checks, copies.Count == 1 && copies[0] == expected && expected == DisplayFormats.Money(new decimal(-22.64)), "clic en Diff copia el texto monetario formateado y negativo");
                grid.RaiseCellMouseClick(grid.Columns["%Diff"].Index, 0, MouseButtons.Left);
                Check(checks, copies.Count == 2 && copies[1] == "iva", "clic en %Diff copia el texto visible iva");
                grid.RaiseCellMouseClick(grid.Columns["Modificación"].Index, 0, MouseButtons.Left);
                Check(checks, copies.Count == 3 && copies[2] == "05/10/2026", "clic en fecha copia su formato visible");
                grid.RaiseCellMouseClick(grid.Columns["Vacía"].Index, 0, MouseButtons.Left);
                Check(checks, copies.Count == 3, "clic en celda vacía no reemplaza el contenido del portapapeles");
                // A header row index (-1) and a right click must both be filtered out, leaving the
                // count at 3.
                grid.RaiseCellMouseClick(0, -1, MouseButtons.Left);
                grid.RaiseCellMouseClick(0, 0, MouseButtons.Right);
                Check(checks, copies.Count == 3, "encabezado y clic derecho no copian");

                clipboard.Dispose();
                grid.RaiseCellMouseClick(0, 0, MouseButtons.Left);
                Check(checks, copies.Count == 3, "Dispose desuscribe el controlador");

                // Una ventana recién abierta por otra tarea puede encontrar ocupado el portapapeles; la app no debe caerse.
                var busy = ReservationCellClipboard.Attach(grid, delegate { throw new System.Runtime.InteropServices.ExternalException("Clipboard busy"); });
                using (busy) { bool threw = false; try { grid.RaiseCellMouseClick(0, 0, MouseButtons.Left); } catch (System.Runtime.InteropServices.ExternalException) { threw = true; } Check(checks, !threw, "un portapapeles ocupado no propaga una excepción ni muestra un modal"); }
            }
            // Reports the check labels and their count.
            return new Dictionary<string, object>{{"passed",true},{"checks",checks},{"count",checks.Count}};
        }
    }

}
