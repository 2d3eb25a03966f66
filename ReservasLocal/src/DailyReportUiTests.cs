/*
 * Runs a scripted end-to-end check of the daily-report screens against a brand-new SQLite store
 * and returns a summary of the checks that passed. It reads and calls private members of
 * `MainForm`, `NavigationMenu` and `ReportImportForm` through reflection. It pumps the message
 * loop after each action so that visibility, layout and bindings have settled before they are
 * asserted. Store contents and saved preferences build up across several form instances, so the
 * order of the steps matters. A local clock variable, read by each form through a lambda, lets the
 * script move "today" forward without touching the system time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ReservasLocal
{
    public static class DailyReportUiTests
    {
        /// <summary>
        /// Fixed reference day for the run. Every batch date and the initial clock are computed
        /// from it, so results do not depend on when the test runs.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 10, 1);

        /// <summary>
        /// Fails fast: the first false condition throws with the label, and no later check runs.
        /// Passing labels are appended in order and become the "checks" list returned by `Run`.
        /// </summary>
        private static void Check(List<string> checks, bool condition, string label)
        {
            if (!condition) throw new InvalidOperationException("F05 UI: " + label);
            checks.Add(label);
        }

        /// <summary>
        /// Reads a non-public instance field by name. A misspelled name makes `GetField` return
        /// null and the call throw. A field of another type fails the cast.
        /// </summary>
        private static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// Invokes a non-public instance method by name. Exceptions thrown inside it surface
        /// wrapped in `TargetInvocationException`. `DoEvents` then processes the UI messages the
        /// call queued before the caller asserts anything.
        /// </summary>
        private static void Call(object target, string name, params object[] arguments)
        {
            target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, arguments);
            Application.DoEvents();
        }

        /// <summary>
        /// Show, pump, force layout, pump again, so that controls have their final visibility and
        /// bounds before any check reads them.
        /// </summary>
        private static void Show(MainForm form)
        {
            form.Show();
            Application.DoEvents();
            form.PerformLayout();
            Application.DoEvents();
        }

        /// <summary>
        /// Null means the form has no report loaded, as on the waiting screen.
        /// </summary>
        private static long? Selected(MainForm form)
        {
            return Field<long?>(form, "selectedReportId");
        }

        /// <summary>
        /// Asserts that a control is visible and not clipped. Its client rectangle, in screen
        /// coordinates, must lie inside the client rectangle of every ancestor. `Inflate(1, 1)`
        /// gives one pixel of tolerance per side. For example, a parent spanning 0..100 is widened
        /// to -1..101, so a child reaching 101 passes and one reaching 102 throws.
        /// </summary>
        private static void Bounds(Control control)
        {
            if (!control.Visible) throw new InvalidOperationException("Control invisible: " + control.Text);
            var rectangle = control.RectangleToScreen(control.ClientRectangle);
            for (var parent = control.Parent; parent != null; parent = parent.Parent)
            {
                var container = parent.RectangleToScreen(parent.ClientRectangle);
                container.Inflate(1, 1);
                if (!container.Contains(rectangle))
                    throw new InvalidOperationException("Control recortado: " + control.Text + "; " + rectangle + " en " + container);
            }
        }

        /// <summary>
        /// `dataDir` receives the database file and the screenshots. The database must not exist
        /// yet, because the first checks rely on an empty store. On success the result holds
        /// passed, the ordered labels and their count.
        /// </summary>
        public static Dictionary<string, object> Run(string catalogPath, string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            var checks = new List<string>();
            var catalog = new Catalog(catalogPath);
            // Captured by every `MainForm` clock lambda below. Reassigning it later changes "now"
            // for the form that is open.
            DateTime clock = Day;
            var databasePath = Path.Combine(dataDir, "daily-ui.sqlite");
            if (File.Exists(databasePath)) throw new IOException("Prueba requiere base nueva.");
            using (var store = new Store(databasePath))
            {
                // First scenario, an empty store. The form must start on the next60 route with no
                // selection, and show the notice and import button instead of an empty grid.
                using (var initial = new MainForm(store, catalog, databasePath, () => clock))
                {
                    Show(initial);
                    Check(checks, Field<string>(initial, "activeRoute") == "next60" && !Selected(initial).HasValue, "base vacía inicia Próximos 60 días sin lote inventado");
                    Check(checks, Field<FlowLayoutPanel>(initial, "dailyNotice").Visible && Field<Button>(initial, "importTodayButton").Visible && !Field<DataGridView>(initial, "grid").Visible && !Field<Label>(initial, "todayBadge").Visible, "base vacía muestra mensaje e Importar ahora en lugar de tabla vacía");
                    // Shrinks the form to the smaller tested size, 1040x650, to confirm the
                    // notice's button and text are not clipped there.
                    initial.Size = new System.Drawing.Size(1040, 650);
                    Application.DoEvents();
                    Bounds(Field<Button>(initial, "importTodayButton"));
                    Bounds(Field<Label>(initial, "dailyNoticeText"));
                    initial.SaveScreenshot(Path.Combine(dataDir, "sin-reportes-1040.png"));
                    initial.Close();
                }

                // Stores a report for the day before. It then seeds preferences a restart could
                // honour: a saved next60 column layout hiding "Estado" at width 199, "tools" as
                // the last route, and yesterday as the selected report. The next form must ignore
                // the route and the selection but keep the column layout.
                long yesterday = store.CommitReport(Report("yesterday", Day.AddDays(-1), 100m, 110m)).ReportId;
                var savedView = new ReservationViewState();
                savedView.Columns["Estado"] = new ViewColumn { Width = 199, Visible = false, Index = 0 };
                var savedViewJson = new JavaScriptSerializer().Serialize(savedView);
                store.SetPreference("grid.view.next60", savedViewJson);
                store.SetPreference("navigation.last", "tools");
                store.SetPreference("report.selected", yesterday.ToString(CultureInfo.InvariantCulture));
                using (var second = new MainForm(store, catalog, databasePath, () => clock))
                {
                    Show(second);
                    Check(checks, Field<string>(second, "activeRoute") == "next60" && !Selected(second).HasValue, "sin reporte actual inicia Próximos 60 sin seleccionar silenciosamente uno anterior");
                    Check(checks, Field<FlowLayoutPanel>(second, "dailyNotice").Visible && !Field<DataGridView>(second, "grid").Visible && !Field<Label>(second, "todayBadge").Visible, "al abrir falta hoy: aviso reemplaza tabla aunque existe un reporte anterior");
                    second.SaveScreenshot(Path.Combine(dataDir, "pendiente-hoy.png"));
                    // Selecting through `SelectedValue` mimics an explicit user choice of the
                    // older report, which must replace the notice with its grid.
                    Field<ComboBox>(second, "reportSelector").SelectedValue = yesterday;
                    Application.DoEvents();
                    Check(checks, Selected(second) == yesterday && !Field<FlowLayoutPanel>(second, "dailyNotice").Visible && Field<DataGridView>(second, "grid").Visible && Field<Label>(second, "viewBanner").Text.Contains("30/09/2026"), "seleccionar lote anterior retira mensaje y muestra su tabla con la fecha correcta");
                    // The stored JSON must be byte-identical to what was saved. This shows that
                    // neither the waiting screen nor loading the grid rewrote the preference,
                    // while the hidden width-199 column is applied.
                    Check(checks, store.GetPreference("grid.view.next60") == savedViewJson && !Field<DataGridView>(second, "grid").Columns["Estado"].Visible && Field<DataGridView>(second, "grid").Columns["Estado"].Width == 199, "pantalla de espera no sobrescribe preferencias de columnas ausentes hasta elegir lote");
                    second.SaveScreenshot(Path.Combine(dataDir, "lote-anterior-elegido.png"));
                    second.Close();
                }

                // Same reference day with total 120 instead of 110 models a correction.
                // `PreviewReport` must flag it as a replacement of the first commit. The commit
                // then passes that current id as confirmation of which version it replaces.
                var today = Report("today", Day, 100m, 110m);
                long first = store.CommitReport(today).ReportId;
                var correction = Report("today-corrected", Day, 100m, 120m);
                var preview = store.PreviewReport(correction);
                Check(checks, preview.RequiresReplacement && preview.CurrentReportId == first, "corrección de fecha repetida requiere confirmar el vigente");
                var committed = store.CommitReport(correction, preview.CurrentReportId);
                Check(checks, committed.CanCommit && committed.IsCurrent, "corrección se confirma como vigente");
                long correctionId = committed.ReportId;
                using (var form = new MainForm(store, catalog, databasePath, () => clock))
                {
                    Show(form);
                    var grid = Field<DataGridView>(form, "grid");
                    var selector = Field<ComboBox>(form, "reportSelector");
                    var navigation = Field<NavigationMenu>(form, "navigation");
                    // The store now holds yesterday, the replaced first version and the
                    // correction. The form must pick the correction even though the saved
                    // preference still names yesterday.
                    Check(checks, Field<string>(form, "activeRoute") == "next60" && Selected(form) == correctionId, "arranque ignora lote anterior guardado y selecciona vigente de hoy");
                    // Two items are expected, yesterday and the correction. The replaced version
                    // must not appear.
                    Check(checks, selector.Items.Count == 2 && selector.Items.Cast<ReportChoice>().All(c => c.Id != first), "selector contiene sólo un vigente por fecha y oculta reemplazado");
                    Check(checks, Field<Label>(form, "todayBadge").Visible && !Field<FlowLayoutPanel>(form, "dailyNotice").Visible, "reporte de hoy muestra HOY y oculta aviso pendiente");
                    var badge = Field<Label>(form, "todayBadge");
                    var count = Field<Label>(form, "count");
                    // "Green" is checked loosely as a green component above the red one. The badge
                    // must share the counter's parent and sit to its right.
                    Check(checks, badge.Parent == count.Parent && badge.Left >= count.Right && badge.ForeColor.G > badge.ForeColor.R && badge.Font.Bold, "HOY verde en negrita acompaña al contador sobre la grilla");
                    Check(checks, (decimal)grid.Rows[0].Cells["Total Price"].Value == 120m, "se muestran valores del vigente corregido");
                    // `Single` throws unless exactly one SYN-IVA row exists. Its seat value 122.40
                    // must format as "$ 122,4" with a comma while the cell value stays numeric.
                    var ivaRow = grid.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells["Reserva"].Value) == "SYN-IVA");
                    Check(checks, Convert.ToString(ivaRow.Cells["%Diff"].FormattedValue) == "iva" && Convert.ToString(ivaRow.Cells["Seat Price"].FormattedValue) == "$ 122,4", "grilla principal integra iva y moneda con coma sin cambiar el dato");
                    // Referencias tarifarias: the catalogue's es-ES amounts read as FloorBook reads them.
                    var tariffs = Field<DataGridView>(form, "tariffs").Rows.Cast<DataGridViewRow>().ToList();
                    // Looks up the US tariff row by kind, vehicle class and period. `Single` makes
                    // a missing or duplicated row fail the run as well.
                    Func<string, string, string, DataGridViewCell> amount = (kind, vehicle, period) => tariffs.Single(r => Convert.ToString(r.Cells["Tipo"].Value) == kind && Convert.ToString(r.Cells["Mercado"].Value) == "US" && Convert.ToString(r.Cells["Clase"].Value) == vehicle && Convert.ToString(r.Cells["Período"].Value) == period).Cells["Importe"];
                    // Boxed `decimal.Equals` is true only for a decimal of equal value, so amounts
                    // stored as text or double fail. The "-" entry must stay a literal string.
                    Check(checks, 1440m.Equals(amount("floor", "PFAR", "Mensual").Value) && Convert.ToString(amount("floor", "PFAR", "Mensual").FormattedValue) == "$ 1440" && 32m.Equals(amount("floor", "ECAR", "Diario").Value) && (-12m).Equals(amount("dependencia", "XXMR", "Semanal").Value) && "-".Equals(amount("dependencia", "ECMR", "Diario").Value), "Referencias tarifarias: 1.440, 32,00 y (12,00) son importes y el guion queda literal");
                    Call(form, "ApplyDefaultOrder");
                    // Four layouts, two sizes each with the menu expanded and collapsed. Each
                    // re-checks clipping and the toggle's styling, and saves a screenshot named
                    // like `hoy-1040-plegado.png`.
                    foreach (var size in new[] { new System.Drawing.Size(1366, 768), new System.Drawing.Size(1040, 650) })
                    {
                        foreach (bool expanded in new[] { true, false })
                        {
                            form.Size = size;
                            navigation.SetExpanded(expanded);
                            Application.DoEvents();
                            form.PerformLayout();
                            Application.DoEvents();
                            Bounds(badge);
                            Bounds(Field<Button>(navigation, "collapseButton"));
                            Bounds(selector);
                            Bounds(Field<TextBox>(form, "search"));
                            var toggle = Field<Button>(navigation, "collapseButton");
                            Check(checks, toggle.BackColor != navigation.BackColor && toggle.ForeColor == System.Drawing.Color.White && toggle.Height >= 30, "control de menú destacado y HOY visible a " + size.Width + " / " + expanded);
                            form.SaveScreenshot(Path.Combine(dataDir, "hoy-" + size.Width + "-" + (expanded ? "expandido" : "plegado") + ".png"));
                        }
                    }

                    // The Modified row is dated one day before the batch. The badge must still
                    // show because it follows the batch's reference day.
                    Call(form, "NavigateTo", "activity");
                    Check(checks, Field<Label>(form, "todayBadge").Visible && Field<Label>(form, "viewBanner").Text.Contains("Modified"), "Modified usa referencia del lote para HOY aunque la actividad sea de ayer");
                    Check(checks, Field<Dictionary<string, Button>>(navigation, "routeButtons")["activity"].AccessibleName == "Modified", "menú de Actividad renombrado Modified");
                    Call(form, "NavigateTo", "cumulative");
                    Check(checks, !Field<Label>(form, "todayBadge").Visible && !selector.Enabled, "Acumulada no muestra HOY ni selecciona un lote");
                    Check(checks, !Field<Button>(form, "exportReportButton").Enabled, "Acumulada deshabilita Exportar Modified a Excel");
                    // History lists all three commits, including the replaced one. Merely
                    // selecting its row must leave the loaded report unchanged.
                    Call(form, "NavigateTo", "imports");
                    var imports = Field<DataGridView>(form, "imports");
                    Check(checks, imports.Rows.Count == 3 && imports.Columns.Contains("Versión"), "historial conserva versiones y columna de vigencia");
                    var replacedRow = imports.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToInt64(r.Cells["Id"].Value) == first);
                    imports.CurrentCell = replacedRow.Cells["Archivo"];
                    replacedRow.Selected = true;
                    Check(checks, Convert.ToString(replacedRow.Cells["Versión"].Value) == "Reemplazado" && Selected(form) == correctionId, "seleccionar historial no cambia lote hasta abrir la consulta explícita");
                    // Opens the replaced version explicitly. The selector goes to index -1 because
                    // that version is not among current ones. The banner and the back button mark
                    // it as historical, and its original total of 110 is shown.
                    Call(form, "OpenHistoryReport", "next60");
                    Check(checks, Selected(form) == first && selector.SelectedIndex == -1 && Field<Label>(form, "viewBanner").Text.StartsWith("HISTÓRICO") && Field<Button>(form, "currentReportButton").Visible, "versión histórica se consulta identificada y fuera del selector de vigentes");
                    Check(checks, (decimal)grid.Rows[0].Cells["Total Price"].Value == 110m, "histórico conserva precio original");
                    form.SaveScreenshot(Path.Combine(dataDir, "historico.png"));
                    Field<Button>(form, "currentReportButton").PerformClick();
                    Application.DoEvents();
                    Check(checks, Selected(form) == correctionId && (decimal)grid.Rows[0].Cells["Total Price"].Value == 120m && !Field<Button>(form, "currentReportButton").Visible, "Ver vigente vuelve a la corrección sin modificar datos");

                    // Browsing yesterday after today's import must neither show the badge nor
                    // raise the missing-report notice. The selection then returns to the
                    // correction before the day changes.
                    selector.SelectedValue = yesterday;
                    Application.DoEvents();
                    Check(checks, !badge.Visible && !Field<FlowLayoutPanel>(form, "dailyNotice").Visible, "consultar ayer no muestra HOY ni avisa falta de un reporte ya importado hoy");
                    selector.SelectedValue = correctionId;
                    Application.DoEvents();
                    // Advances the clock one day and triggers the day refresh. The correction is
                    // no longer today's, so the badge hides, but the chosen grid must stay.
                    clock = Day.AddDays(1);
                    Call(form, "RefreshCalendarDay");
                    Check(checks, !badge.Visible && !Field<FlowLayoutPanel>(form, "dailyNotice").Visible && grid.Visible, "cambio de día retira HOY sin interrumpir la consulta elegida con el aviso de arranque");
                    form.SaveScreenshot(Path.Combine(dataDir, "cambio-dia.png"));
                    // At this point the form is at the last loop layout, 1040x650 with the menu
                    // collapsed. The grid must fit a header, one full row and a horizontal
                    // scrollbar.
                    Check(checks, grid.ClientSize.Height >= grid.ColumnHeadersHeight + grid.RowTemplate.Height + SystemInformation.HorizontalScrollBarHeight, "ventana mínima permite consultar fila completa y scroll");
                    // Leaves the form on tools so that the saved last route is tools. The reopened
                    // form must still start on next60.
                    Call(form, "NavigateTo", "tools");
                    form.Close();
                }

                // With the clock on the next day and no report for it, reopening must show the
                // notice, not tools or an older report.
                using (var reopened = new MainForm(store, catalog, databasePath, () => clock))
                {
                    Show(reopened);
                    Check(checks, Field<string>(reopened, "activeRoute") == "next60" && !Selected(reopened).HasValue && Field<FlowLayoutPanel>(reopened, "dailyNotice").Visible && !Field<DataGridView>(reopened, "grid").Visible, "reabrir otro día muestra aviso en lugar de tabla, no Herramientas ni lote anterior");
                    Field<ComboBox>(reopened, "reportSelector").SelectedValue = correctionId;
                    Application.DoEvents();
                    Check(checks, !Field<FlowLayoutPanel>(reopened, "dailyNotice").Visible && Field<DataGridView>(reopened, "grid").Visible, "selección explícita del último vigente vuelve a mostrar datos sin aviso");
                    reopened.Close();
                }

                // Recommitting the original batch object must be reported as already imported and
                // point to the correction, without making the old version current again.
                var replay = store.CommitReport(today);
                Check(checks, replay.AlreadyImported && !replay.IsCurrent && replay.CurrentReportId == correctionId, "reimportar histórico informa vigente sin reactivarlo");
                // A new batch for the same day opens the import dialog. Its confirm text and
                // summary must announce a replacement and that history is kept, before any commit.
                using (var dialog = new ReportImportForm(store, catalog, Report("preview", Day, 100m, 110m)))
                {
                    dialog.Show();
                    Application.DoEvents();
                    Check(checks, Field<Button>(dialog, "confirm").Text.Contains("reemplazo") && Field<RichTextBox>(dialog, "summary").Text.Contains("historial"), "vista previa identifica corrección y conservación del historial antes de confirmar");
                    dialog.Close();
                }
                // The clock is still the next day, so this form opens waiting. A report dated on
                // that day is then committed and handed to the form's `AcceptImportedReport`.
                using (var empty = new MainForm(store, catalog, databasePath, () => clock))
                {
                    Show(empty);
                    Check(checks, Field<FlowLayoutPanel>(empty, "dailyNotice").Visible, "nueva apertura sin reporte actual espera importación");
                    var nextDay = store.CommitReport(Report("tomorrow", clock, 100m, 110m));
                    Check(checks, nextDay.CanCommit, "se confirma el reporte de la nueva fecha");
                    Call(empty, "AcceptImportedReport", nextDay);
                    Check(checks, !Field<FlowLayoutPanel>(empty, "dailyNotice").Visible && Field<DataGridView>(empty, "grid").Visible && Field<Label>(empty, "todayBadge").Visible && Selected(empty) == nextDay.ReportId, "importación confirmada retira espera y muestra tabla de hoy");
                    // The column layout saved before any report existed still applies after
                    // importing from the waiting screen.
                    Check(checks, !Field<DataGridView>(empty, "grid").Columns["Estado"].Visible && Field<DataGridView>(empty, "grid").Columns["Estado"].Width == 199, "importar desde espera conserva preferencias previas");
                    empty.Close();
                }
            }

            // "passed" is true whenever this line is reached, since any failed check throws
            // earlier.
            return new Dictionary<string, object> { { "passed", true }, { "checks", checks }, { "count", checks.Count } };
        }

        /// <summary>
        /// Builds a synthetic batch of two Next 60 Days rows and one Modified Yesterday row. The
        /// `seat` and `total` arguments apply to SYN-DAILY and SYN-MODIFIED, while SYN-IVA gets
        /// fixed amounts. The file hash input is derived from `name`, so the same name always gives
        /// the same hash input.
        /// </summary>
        private static ReportBatch Report(string name, DateTime reference, decimal seat, decimal total)
        {
            var file = name + ".xlsx";
            var hash = CoreCodec.Hash("f05-ui-" + name);
            // Each row has pickup two days after the reference day and return four days after it.
            // `Raw` stores the prices as invariant-culture strings, as a sheet would supply them.
            Func<string, int, Reservation> build = delegate(string id, int source)
            {
                return new Reservation
                {
                    Id = id,
                    Brand = "Alamo",
                    ProductCode = "PF1PY",
                    Days = 2,
                    SeatPrice = seat,
                    TotalPrice = total,
                    Currency = "USD",
                    Pickup = reference.AddDays(2),
                    ReturnDate = reference.AddDays(4),
                    VehicleClass = "ECAR",
                    SourceRow = source,
                    Raw = new Dictionary<string, string> { { "Status Desc", "Sold" }, { "Seat Price", seat.ToString(CultureInfo.InvariantCulture) }, { "Total Price", total.ToString(CultureInfo.InvariantCulture) } }
                };
            };
            var rows = new List<Reservation> { build("SYN-DAILY", 2), build("SYN-IVA", 3) };
            // Overrides SYN-IVA with 122.40 and 134.64. Its raw strings are rewritten to match, so
            // the parsed and raw values agree.
            rows[1].SeatPrice = 122.40m;
            rows[1].TotalPrice = 134.64m;
            rows[1].Raw["Seat Price"] = "122.4";
            rows[1].Raw["Total Price"] = "134.64";
            // Reuses source row 2 on the other sheet. Its modification date falls one day before
            // the reference day.
            var modified = build("SYN-MODIFIED", 2);
            modified.ModifiedDate = reference.AddDays(-1);
            var batch = new ReportBatch
            {
                FileName = file,
                FileHash = hash,
                Next60 = new ImportBatch { FileName = file, FileHash = hash, Sheet = "Next 60 Days", Rows = rows },
                ModifiedPresent = true,
                Modified = new ImportBatch { FileName = file, FileHash = hash, Sheet = "Modified Yesterday", Rows = new List<Reservation> { modified } }
            };
            // Stamps the batch with its reference day. The correction scenario relies on two
            // batches with different names sharing this day.
            batch.SetReferenceDate(reference);
            return batch;
        }
    }
}
