/*
 * Drives the reservations window end to end against a new SQLite store. Run seeds three synthetic
 * reports and a column preference in an older shape, opens MainForm with a fixed clock, then
 * clicks routes, filters, pages, sorts and resizes while reading private controls through
 * reflection. Every assertion goes through Check, which throws on the first failure and otherwise
 * appends its label to the list that Run returns. A second MainForm on the same store checks what
 * the first one persisted and exercises the floors view's unsaved-draft guard, while
 * TestColumnPicker and CheckFloorLayouts run inside the open forms. The other helpers send Win32
 * mouse and key messages, walk control trees and write screenshots into the data directory, with
 * Application.DoEvents after each action so queued handlers finish before state is read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ReservasLocal
{
/// <summary>
/// Holds no instance state; Run is the only public member and every other member exists to support
/// it.
/// </summary>
public static class NavigationUiTests
{
    /// <summary>
    /// Win32 message identifiers passed to SendMessage so the list box gets input through its
    /// window procedure, the same path real mouse and keyboard input takes, rather than through
    /// managed event raising; MkLButton is the wParam flag that marks the left button as held
    /// during a press or move.
    /// </summary>
    private const int WmLButtonDown = 0x0201;
    private const int WmMouseMove = 0x0200;
    private const int WmLButtonUp = 0x0202;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmChar = 0x0102;
    private const int MkLButton = 0x0001;
    /// <summary>
    /// SendMessage is synchronous and returns only after the target window procedure has handled
    /// the message, so the list state can be read right after each call on this same UI thread.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int message, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Fixed "today" handed to MainForm as its clock; every synthetic pickup, modification and
    /// reference date is an offset from it, so expected counts and banner texts do not depend on
    /// the machine date.
    /// </summary>
    private static readonly DateTime Reference = new DateTime(2026, 9, 30);
    /// <summary>
    /// Label list filled by the one-argument Check; it stays null until Run assigns it, so that
    /// overload can only be used after Run starts, while TestColumnPicker receives the same list
    /// explicitly.
    /// </summary>
    private static List<string> checks;

    private static void Check(bool condition, string label)
    {
        Check(checks, condition, label);
    }

    /// <summary>
    /// Throws on the first false condition with the label in the message, so a run stops at the
    /// first broken expectation; passing labels accumulate in call order and become the "checks"
    /// array of Run's result.
    /// </summary>
    private static void Check(List<string> target, bool condition, string label)
    {
        if (!condition) throw new InvalidOperationException("Falló navegación UI: " + label + ".");
        target.Add(label);
    }

    /// <summary>
    /// Returns passed, the ordered check labels, their count and the primary report id; failures
    /// surface only as exceptions, so "passed" is true whenever the dictionary is returned at all.
    /// </summary>
    public static Dictionary<string, object> Run(string catalogPath, string dataDir)
    {
        // The form and the modal column-picker dialogs need a single-threaded apartment; testing
        // it first gives a clear message instead of a failure deep inside the window code.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            throw new InvalidOperationException("La prueba de navegación requiere un hilo STA.");
        if (string.IsNullOrWhiteSpace(catalogPath) || !File.Exists(catalogPath))
            throw new FileNotFoundException("No se encontró el catálogo para la prueba de navegación.", catalogPath);
        if (string.IsNullOrWhiteSpace(dataDir)) throw new ArgumentException("Se requiere un directorio aislado para la prueba.", "dataDir");
        // Made absolute so the database and every screenshot path resolve to the same folder even
        // if the current directory changes later.
        dataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(dataDir);
        var dbPath = Path.Combine(dataDir, "navigation.sqlite");
        // An existing database is refused because the counts asserted below, such as exactly three
        // stored reports, only hold when these commits are the first ones in the store.
        if (File.Exists(dbPath)) throw new IOException("La prueba de navegación exige una base nueva; ya existe navigation.sqlite en el directorio indicado.");
        // Reset before any check so labels from an earlier run in the same process are not
        // returned again.
        checks = new List<string>();
        var catalog = new Catalog(catalogPath);
        long reportId;
        // Both forms are created over this one store, which is how the second form sees the
        // routes, menu state and view settings saved by the first; the finally block disposes it
        // even when a check throws.
        var store = new Store(dbPath);
        try
        {
            var next = new List<Reservation>();
            // Builds SYN-NEXT-000 to SYN-NEXT-136 with source rows 2 to 138 and pickups cycling
            // through the 60 days after Reference (i = 59 lands on day 60, i = 60 wraps to day 1).
            // The three-digit padding keeps ordinal and numeric order equal, and 137 rows give one
            // full page of 100 plus a second page of 37.
            for (int i = 0; i < 137; i++) next.Add(Row("SYN-NEXT-" + i.ToString("D3", CultureInfo.InvariantCulture), i + 2, Reference.AddDays(1 + (i % 60)), "Sold"));
            // The only Modified Yesterday row is cancelled the day before Reference, so the
            // report's activity date should resolve to that day.
            var modifiedRow = Row("SYN-ACTIVITY", 500, Reference.AddDays(1), "Cancelled", Reference.AddDays(-1));
            // Row already derives CancelDate from modifiedDate for a Cancelled status; here the
            // typed value and the raw "Cancel Date" cell are both set so the row carries the
            // cancellation date in both forms.
            modifiedRow.CancelDate = Reference.AddDays(-1);
            modifiedRow.Raw["Cancel Date"] = Reference.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Primary report: both sheets present, reference date left at the default of
            // Reference.
            var report = store.CommitReport(Report("primary", next, true, new[] { modifiedRow }));
            // Expects the two sheets counted separately (137 and 1) and the activity date taken
            // from the cancelled row.
            Check(report.CanCommit && report.Next60Count == 137 && report.ModifiedCount == 1 && report.ActivityDate == Reference.AddDays(-1),
                "un reporte sintético guarda dos conjuntos separados y una fecha de actividad concreta");
            // Declared before the try because the return value needs it; it is only assigned once
            // this commit has passed its check.
            reportId = report.ReportId;

            // Se guardan el caso vacío y el ausente antes de abrir la ventana: el selector debe
            // distinguir los tres estados al seleccionar cada hoja, no sólo en la primera consulta.
            var emptyReport = store.CommitReport(Report("empty", new[] { Row("SYN-EMPTY", 600, Reference.AddDays(2), "Sold") }, true, new Reservation[0], Reference.AddDays(1)));
            // ModifiedPresent is false and the rows are null, so Report builds no Modified batch
            // at all; the reference date two days after Reference separates it from the other two.
            var absentReport = store.CommitReport(Report("absent", new[] { Row("SYN-ABSENT", 700, Reference.AddDays(3), "Sold") }, false, null, Reference.AddDays(2)));
            Check(emptyReport.CanCommit && absentReport.CanCommit && store.GetReports().Count == 3,
                "se guardan por separado una hoja modificada vacía y otra ausente");
            long emptyReportId = emptyReport.ReportId, absentReportId = absentReport.ReportId;

            // Preference in an older shape: the state column under its source header "Status
            // Desc", hidden, 211 wide and first. It is stored under "grid" before the form opens,
            // and the check after the first route change expects it renamed to Estado with the
            // same width, hidden state and position, and "grid.schema" set to "3".
            var prefs = new Dictionary<string, ViewColumn> {
                { "Status Desc", new ViewColumn { Width = 211, Visible = false, Index = 0 } },
                { "Reserva", new ViewColumn { Width = 133, Visible = true, Index = 1 } }
            };
            store.SetPreference("grid", new JavaScriptSerializer().Serialize(prefs));

            // The lambda makes the form's notion of today equal Reference.
            using (var form = new MainForm(store, catalog, dbPath, () => Reference))
            {
                ShowAndPump(form);
                // Controls are read from private fields by name; if a field is renamed GetField
                // throws MissingFieldException rather than letting a check pass.
                var menu = GetField<NavigationMenu>(form, "navigation");
                var tabs = GetField<TabControl>(form, "tabs");
                var grid = GetField<DataGridView>(form, "grid");
                var selector = GetField<ComboBox>(form, "reportSelector");
                // Tab index 1 holds the reservations views; a first start with nothing stored must
                // land on the next60 route with the side menu expanded.
                Check(tabs.SelectedIndex == 1 && GetField<string>(form, "activeRoute") == "next60" && menu.IsExpanded,
                    "un inicio nuevo abre Próximos 60 días con el menú lateral expandido");

                // Opening the cumulative view builds the grid columns, which is where the stored
                // preference gets migrated.
                ClickRoute(menu, "cumulative");
                Application.DoEvents();
                Check(grid.Columns.Contains("Estado") && !grid.Columns.Contains("Status Desc") && !grid.Columns["Estado"].Visible &&
                      grid.Columns["Estado"].Width == 211 && grid.Columns["Estado"].DisplayIndex == 0 &&
                      store.GetPreference("grid.schema") == "3",
                    "la migración de columnas conserva orden, ancho y ocultación al renombrar Estado");

                // Setting SelectedValue raises the combo's change events; DoEvents lets the queued
                // work finish before the private selectedReportId is read.
                selector.SelectedValue = reportId;
                Application.DoEvents();
                Check(SelectedReportId(form) == reportId, "el selector global cambia al lote elegido");
                ClickRoute(menu, "next60");
                Application.DoEvents();
                var banner = GetField<Label>(form, "viewBanner");
                // With a page size of 100, the 137 rows of the selected report give a first page
                // of exactly 100 rows.
                Check(tabs.SelectedIndex == 1 && grid.Rows.Count == 100 && banner.Text.Contains("Próximos 60 días"),
                    "Próximos 60 días muestra las primeras 100 filas del lote seleccionado");
                // Every id on the page must carry the SYN-NEXT- prefix, so any row from the
                // Modified, empty or absent sets would fail this.
                Check(ReadReservationIds(grid).All(id => id.StartsWith("SYN-NEXT-", StringComparison.Ordinal)),
                    "la vista por lote no mezcla reservas de otros conjuntos ni de la acumulada");

                var search = GetField<TextBox>(form, "search");
                search.Text = "SYN-NEXT-";
                // Stopping searchTimer and calling ApplyFilters directly applies the search text
                // now and keeps a later timer tick from re-filtering in the middle of the test.
                GetField<System.Windows.Forms.Timer>(form, "searchTimer").Stop();
                Invoke(form, "ApplyFilters", Type.EmptyTypes);
                var filters = GetField<Dictionary<string, ComboBox>>(form, "filters");
                // All 137 rows are Sold, so this filter must not reduce the count.
                filters["Estado"].SelectedItem = "Sold";
                Application.DoEvents();

                var from = GetField<DateTimePicker>(form, "from");
                var to = GetField<DateTimePicker>(form, "to");
                // The range is set to days outside the synthetic data and then unchecked;
                // unchecked pickers must not filter, and ApplyFilters must neither rewrite nor
                // re-enable them, which is verified here and again after the view is reopened.
                from.Value = new DateTime(2024, 1, 1); to.Value = new DateTime(2024, 1, 2);
                from.Checked = false; to.Checked = false;
                Application.DoEvents();
                Invoke(form, "ApplyFilters", Type.EmptyTypes);
                Check(!from.Checked && !to.Checked && from.Value.Date == new DateTime(2024, 1, 1) && to.Value.Date == new DateTime(2024, 1, 2),
                    "el rango de fecha guardado puede quedar apagado aunque la fecha sea ajena al conjunto");
                // Still 100 rows on screen, while the count label reports all 137 matches.
                Check(grid.Rows.Count == 100 && GetField<Label>(form, "count").Text.Contains("137"), "búsqueda y filtro de estado operan dentro de Próximos 60 días");

                // Sorts by Reserva through the header click path; with ascending order page 2
                // holds the 37 rows SYN-NEXT-100 to SYN-NEXT-136 and starts at SYN-NEXT-100.
                ClickHeader(grid, "Reserva");
                // The pager button is found anywhere in the form by its exact visible text.
                var nextPage = FindButton(form, "Siguiente");
                if (nextPage == null) throw new InvalidOperationException("No se encontró paginación en la vista de reservas.");
                nextPage.PerformClick();
                Application.DoEvents();
                Check(grid.Rows.Count == 37 && GetField<Label>(form, "pageLabel").Text == "Página 2 de 2" && FirstId(grid) == "SYN-NEXT-100",
                    "la ordenación global mantiene la página siguiente del conjunto");

                // Gives next60 its own column layout (Contract Name 193 wide, moved first, hidden)
                // so a later check can prove it comes back after leaving and returning to the
                // view.
                var col = grid.Columns["Contract Name"];
                col.Width = 193; col.DisplayIndex = 0; col.Visible = false;
                // Row 0 of page 2 is SYN-NEXT-100; ShowSelection(true) opens its detail pane,
                // which is expected to reappear with that id when the view is restored.
                var selectedCell = grid.Rows[0].Cells["Reserva"]; grid.CurrentCell = selectedCell;
                Invoke(form, "ShowSelection", new[] { typeof(bool) }, true);

                try
                {
                    // Scrolls to the rightmost visible, non-frozen column. Setting these scroll
                    // properties can throw when the grid cannot scroll that way, so errors are
                    // ignored here and the restore check accepts a horizontal offset of zero.
                    int scrollingIndex = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible && !c.Frozen).OrderBy(c => c.DisplayIndex).Last().Index;
                    grid.FirstDisplayedScrollingColumnIndex = scrollingIndex;
                }
                catch { }
                // With 37 rows this targets row 8; Math.Min keeps the index inside shorter pages.
                try { grid.FirstDisplayedScrollingRowIndex = Math.Min(8, grid.Rows.Count - 1); }
                catch { }
                // Offsets recorded now and compared after navigating away and back.
                var scrollX = grid.HorizontalScrollingOffset; var scrollY = CurrentVerticalOffset(grid);
                Check(!col.Visible && grid.Columns["Diff"].ValueType == typeof(decimal) && grid.Columns["%Diff"].ValueType == typeof(decimal),
                    "las preferencias por vista conservan ocultación y las columnas derivadas decimal");

                // Activity shows only the Modified sheet of the selected report, which holds one
                // cancelled row.
                ClickRoute(menu, "activity");
                Application.DoEvents();
                Check(grid.Rows.Count == 1 && Convert.ToString(grid.Rows[0].Cells["Estado"].Value) == "Cancelled", "Actividad muestra la reserva Cancelled de Modified Yesterday");
                // The banner must name the sheet and the activity date; "/" in a custom format
                // string becomes the current culture's date separator, so the expected text
                // follows the thread culture.
                Check(GetField<Label>(form, "viewBanner").Text.Contains("Modified · actividad del " + Reference.AddDays(-1).ToString("dd/MM/yyyy")) &&
                      GetField<Label>(form, "viewBanner").Text.Contains("Modified Yesterday"), "Actividad presenta la fecha acreditada y el nombre de la hoja");
                // In this view Estado and Modificación must come before Seat Price in display
                // order.
                Check(grid.Columns["Estado"].DisplayIndex < grid.Columns["Seat Price"].DisplayIndex && grid.Columns["Modificación"].DisplayIndex < grid.Columns["Seat Price"].DisplayIndex,
                    "Actividad ordena Estado y fechas antes de columnas de importes");
                // The detail pane opened in next60 must not be open in Activity.
                Check(GetField<SplitContainer>(form, "split").Panel2Collapsed, "la ficha de la reserva no se arrastra de una vista a otra");
                // Cancelled is the only state present here, so selecting it must keep the single
                // row.
                filters["Estado"].SelectedItem = "Cancelled";
                Application.DoEvents();
                Check(grid.Rows.Count == 1, "el filtro Estado conserva Cancelled en Actividad");

                // Opens the detail pane for the activity row before switching report, so the next
                // check can see the switch close it.
                grid.CurrentCell = grid.Rows[0].Cells["Reserva"]; Invoke(form, "ShowSelection", new[] { typeof(bool) }, true);
                selector.SelectedValue = emptyReportId;
                Application.DoEvents();
                // Both the empty and the absent report show zero rows; only the banner text
                // ("presente y vacía" versus "no estaba incluida") tells them apart.
                Check(grid.Rows.Count == 0 && GetField<Label>(form, "viewBanner").Text.Contains("presente y vacía") &&
                      GetField<SplitContainer>(form, "split").Panel2Collapsed, "la hoja vacía se distingue y cierra la ficha del reporte anterior");
                selector.SelectedValue = absentReportId;
                Application.DoEvents();
                Check(grid.Rows.Count == 0 && GetField<Label>(form, "viewBanner").Text.Contains("no estaba incluida"), "la hoja ausente se informa por separado");
                // Back to the primary report for the remaining checks and for what the second form
                // should restore.
                selector.SelectedValue = reportId;
                Application.DoEvents();

                // Four combinations of two window sizes and two menu states; each writes a
                // screenshot named by width and menu state, then requires every filter combo, the
                // search box, the report selector and both date pickers to lie inside all of their
                // ancestors' client areas.
                foreach (var size in new[] { new Size(1366, 768), new Size(1040, 650) })
                {
                    foreach (var expanded in new[] { true, false })
                    {
                        form.Size = size;
                        menu.SetExpanded(expanded);
                        Application.DoEvents();
                        form.PerformLayout();
                        Application.DoEvents();
                        form.Refresh();
                        Application.DoEvents();
                        form.SaveScreenshot(Path.Combine(dataDir, "reservas-" + size.Width + "-" + (expanded ? "expandido" : "plegado") + ".png"));
                        foreach (var control in filters.Values.Cast<Control>().Concat(new Control[] { search, selector, GetField<DateTimePicker>(form, "from"), GetField<DateTimePicker>(form, "to") }))
                            AssertVisibleBounds(control);
                        // Check(true, ...) only records the label; a clipped control has already
                        // thrown inside AssertVisibleBounds.
                        Check(true, "búsqueda, selector y filtros visibles a " + size.Width + "x" + size.Height + " con menú " + (expanded ? "expandido" : "plegado"));
                    }
                }
                // A larger window with the menu expanded gives the column-picker dialogs room
                // before TestColumnPicker runs.
                form.Size = new Size(1480, 920);
                menu.SetExpanded(true);
                Application.DoEvents();
                // Adds its labels to the same list and puts the grid's visibility and order back
                // before returning.
                TestColumnPicker(form, grid, checks, dataDir);

                // Home leaves the reservations tab; the reservations route must come back to the
                // last reservation view, Activity, with the primary report still selected.
                ClickRoute(menu, "home"); Application.DoEvents(); ClickRoute(menu, "reservations"); Application.DoEvents();
                Check(tabs.SelectedIndex == 1 && GetField<string>(form, "activeRoute") == "activity" && SelectedReportId(form) == reportId && grid.Rows.Count == 1,
                    "navegar conserva el lote global y la última vista de Reservas");
                ClickRoute(menu, "next60"); Application.DoEvents();
                // Returning to next60 must bring back page 2 with 37 rows starting at
                // SYN-NEXT-100, which needs the stored page, search, sort and report together.
                Check(grid.Rows.Count == 37 && GetField<Label>(form, "pageLabel").Text == "Página 2 de 2" && FirstId(grid) == "SYN-NEXT-100", "la página, la búsqueda, la ordenación y el lote se restauran por vista");
                Check(!from.Checked && !to.Checked && from.Value.Date == new DateTime(2024, 1, 1) && to.Value.Date == new DateTime(2024, 1, 2),
                    "reabrir la vista mantiene apagado su rango de fechas fuera del dataset");
                col = grid.Columns["Contract Name"];
                // Contract Name's width of 193, first position and hidden state, plus the search
                // text, all come from next60's stored view state.
                Check(!col.Visible && col.Width == 193 && col.DisplayIndex == 0 && search.Text == "SYN-NEXT-", "Próximos 60 días restaura columnas, filtros y búsqueda propios");
                // The vertical offset must match exactly; the horizontal one is only compared when
                // it was non-zero before leaving.
                Check(CurrentVerticalOffset(grid) == scrollY && (scrollX == 0 || grid.HorizontalScrollingOffset == scrollX), "el desplazamiento vertical y horizontal se restaura cuando la grilla lo admite");
                // The detail pane reopens on SYN-NEXT-100, the selection made in this view before
                // leaving it.
                Check(!GetField<SplitContainer>(form, "split").Panel2Collapsed && GetField<RichTextBox>(form, "detail").Text.Contains("SYN-NEXT-100"), "la ficha de la reserva seleccionada se conserva al volver a su vista");

                ClickRoute(menu, "activity"); Application.DoEvents();
                // After the click the navigation splitter must sit at 62 pixels; the collapsed
                // state is then read back by the second form.
                var collapseButton = GetField<Button>(menu, "collapseButton");
                collapseButton.PerformClick(); Application.DoEvents();
                Check(!menu.IsExpanded && GetField<SplitContainer>(form, "navigationSplit").SplitterDistance == 62,
                    "el menú lateral se pliega y guarda su estado");
            }

            // Same store and clock, so this form starts from whatever the first form saved.
            using (var restored = new MainForm(store, catalog, dbPath, () => Reference))
            {
                ShowAndPump(restored);
                var restoredMenu = GetField<NavigationMenu>(restored, "navigation");
                var restoredTabs = GetField<TabControl>(restored, "tabs");
                var restoredSelector = GetField<ComboBox>(restored, "reportSelector");
                // It starts on next60 although Activity was the last route, keeps the collapsed
                // menu, and selects the primary report, which was both the last selection and the
                // report whose reference date equals the clock's day.
                Check(restoredTabs.SelectedIndex == 1 && GetField<string>(restored, "activeRoute") == "next60" && !restoredMenu.IsExpanded &&
                      SelectedReportId(restored) == reportId && Convert.ToInt64(restoredSelector.SelectedValue) == reportId,
                    "reabrir inicia Próximos 60 días con el lote de hoy y el menú plegado");

                restoredMenu.SetExpanded(true); Application.DoEvents();
                ClickRoute(restoredMenu, "floors"); Application.DoEvents();
                var floors = GetField<FloorTablesView>(restored, "floorView");
                // Tab index 3 holds the floors view; NewVersionButton creates an unsaved draft,
                // which arms the guard exercised below.
                floors.NewVersionButton.PerformClick(); Application.DoEvents();
                Check(floors.HasUnsavedChangesForTests, "la prueba crea un borrador local de Pisos");
                // Runs with the draft present and leaves the window size and menu state as it
                // found them.
                CheckFloorLayouts(restored, restoredMenu, floors, dataDir);
                int floorPrompts = 0;
                // DialogForTests replaces the confirmation prompt; counting calls and answering
                // Cancel shows whether each way out asks exactly once and then stays on the floors
                // view.
                floors.DialogForTests = (text, buttons, icon) => { floorPrompts++; return DialogResult.Cancel; };
                // Side navigation away from floors: first prompt, and the floors tab, route and
                // draft all remain.
                ClickRoute(restoredMenu, "home"); Application.DoEvents();
                Check(floorPrompts == 1 && restoredTabs.SelectedIndex == 3 && GetField<string>(restored, "activeRoute") == "floors" && floors.HasUnsavedChangesForTests,
                    "cancelar navegación lateral conserva sección y borrador de Pisos");
                // The glossary entry point goes through the same guard and produces the second
                // prompt.
                Invoke(restored, "OpenGlossary", new[] { typeof(string) }, "CDW"); Application.DoEvents();
                Check(floorPrompts == 2 && restoredTabs.SelectedIndex == 3 && floors.HasUnsavedChangesForTests,
                    "el acceso al glosario respeta el guard y conserva Pisos al cancelar");
                // Closing with Cancel produces the third prompt; the form must remain visible and
                // undisposed.
                restored.Close(); Application.DoEvents();
                Check(floorPrompts == 3 && !restored.IsDisposed && restored.Visible && floors.HasUnsavedChangesForTests,
                    "cancelar cierre conserva el borrador de Pisos");
                // Answering No discards the draft without saving, so navigation completes to tab 0
                // and the draft is gone; from here the counter no longer increases.
                floors.DialogForTests = (text, buttons, icon) => DialogResult.No;
                ClickRoute(restoredMenu, "home"); Application.DoEvents();
                Check(restoredTabs.SelectedIndex == 0 && !floors.HasUnsavedChangesForTests,
                    "confirmar descarte permite cambiar de sección sin guardar el borrador");
                // With no draft left, this close proceeds.
                restored.Close(); Application.DoEvents();
            }
        }
        finally { store.Dispose(); }
        // Reached only if every check passed; the check labels are copied into an array for the
        // result.
        return new Dictionary<string, object> { { "passed", true }, { "checks", checks.ToArray() }, { "count", checks.Count }, { "reportId", reportId } };
    }

    /// <summary>
    /// Runs four ColumnPickerForm sessions, each driven from its Shown handler because ShowDialog
    /// blocks until that handler presses a button; the handler sets local flags that are checked
    /// once the dialog returns. The sessions cover draft edits with Cancel, native mouse and key
    /// messages with Apply, a 53-column layout at 1.4 font scale, and a final Apply that writes
    /// visibility.
    /// </summary>
    private static void TestColumnPicker(MainForm form, DataGridView grid, List<string> results, string dataDir)
    {
        // Captured before hiding a column; visibility does not change DisplayIndex, so this stays
        // the expected picker order.
        var originalOrder = GridColumnOrder(grid);
        // SaveView persists the hidden Contract Name so the picker starts with it unchecked; the
        // method is looked up by name alone, so it has to stay one non-public instance method.
        grid.Columns["Contract Name"].Visible = false; form.GetType().GetMethod("SaveView", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
        bool initialOrderOk = false, moveOk = false, togglesOk = false, alphabeticalOk = false;
        bool cancelOk = false;
        using (var picker = new ColumnPickerForm(grid))
        {
            picker.Shown += delegate
            {
                var list = GetField<CheckedListBox>(picker, "list"); list.Focus();
                // The picker must list every grid column in current display order, both in its
                // model and in the list items.
                initialOrderOk = picker.GetColumnOrder().SequenceEqual(originalOrder) && PickerOrder(list, originalOrder);
                int contractIndex = PickerIndex(list, "Contract Name"), daysIndex = PickerIndex(list, "Days Reserved");
                if (contractIndex < 0 || daysIndex < 0) throw new InvalidOperationException("El selector no incluyó columnas esperadas.");
                // TopIndex and selection are recorded before toggling so the check after DoEvents
                // can prove toggles do not scroll or move the selection.
                list.SelectedIndex = contractIndex; int topIndex = list.TopIndex, selected = list.SelectedIndex;
                // Checks Contract Name (hidden in the grid) and unchecks Days Reserved (visible),
                // so both flip while the order must stay the same.
                list.SetItemChecked(contractIndex, true); list.SetItemChecked(daysIndex, false);
                var visibility = picker.GetVisibility(); togglesOk = visibility["Contract Name"] && !visibility["Days Reserved"] && picker.GetColumnOrder().SequenceEqual(originalOrder);
                Application.DoEvents(); togglesOk = togglesOk && PickerOrder(list, originalOrder) && list.TopIndex == topIndex && list.SelectedIndex == selected && ReferenceEquals(picker.ActiveControl, list);
                GetField<Button>(picker, "sortAz").PerformClick();
                // Expected A-Z order: headers compared ignoring case in the current culture, ties
                // broken by ordinal column name so equal headers still get a fixed order.
                var expectedAscending = grid.Columns.Cast<DataGridViewColumn>()
                    .OrderBy(x => x.HeaderText, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(x => x.Name, StringComparer.Ordinal)
                    .Select(x => x.Name).ToList();
                alphabeticalOk = picker.GetColumnOrder().SequenceEqual(expectedAscending) && PickerOrder(list, expectedAscending);
                // Moves Days Reserved to the front while Contract Name is selected; the selection
                // must follow Contract Name, e.g. from index 2 to 3 when Days Reserved was further
                // down the list.
                list.Focus(); list.SelectedIndex = PickerIndex(list, "Contract Name"); picker.MoveColumn("Days Reserved", 0);
                var expected = expectedAscending.ToList(); expected.Remove("Days Reserved"); expected.Insert(0, "Days Reserved");
                moveOk = picker.GetColumnOrder().SequenceEqual(expected) && PickerOrder(list, expected) &&
                         picker.GetVisibility()["Contract Name"] && !picker.GetVisibility()["Days Reserved"] &&
                         PickerIndex(list, "Contract Name") == list.SelectedIndex && ReferenceEquals(picker.ActiveControl, list);
                // Cancel closes the dialog; the grid must keep Contract Name hidden, Days Reserved
                // visible and the original order.
                GetField<Button>(picker, "cancel").PerformClick();
            };
            picker.ShowDialog(form);
            cancelOk = picker.DialogResult == DialogResult.Cancel && !grid.Columns["Contract Name"].Visible && grid.Columns["Days Reserved"].Visible &&
                       GridColumnOrder(grid).SequenceEqual(originalOrder);
        }
        Check(results, initialOrderOk, "el selector presenta todas las columnas en el orden actual de la grilla");
        Check(results, togglesOk, "marcar y desmarcar conserva el orden, la selección, el scroll y el foco");
        Check(results, alphabeticalOk, "Ordenar A-Z restaura bajo pedido el orden alfabético global");
        Check(results, moveOk, "reordenar el borrador conserva visibilidad, selección y foco");
        Check(results, cancelOk, "cancelar Columnas no cambia la grilla");

        bool mouseClickOk = false, spaceToggleOk = false, dragDraftOk = false, applyAfterMouseOk = false;
        bool dropPreviewOk = false, dropClearedOk = false;
        string mouseClickEvidence = "sin ejecutar";
        List<string> mouseDraftOrder = null; Dictionary<string, bool> mouseDraftVisibility = null;
        // Snapshots of the grid taken before the dialog, used to prove the clicks and the drag
        // change only the picker's draft.
        var sourceVisibility = GridVisibility(grid); var sourceOrder = GridColumnOrder(grid);
        using (var picker = new ColumnPickerForm(grid))
        {
            picker.Shown += delegate
            {
                var list = GetField<CheckedListBox>(picker, "list"); list.Focus();
                int contract = PickerIndex(list, "Contract Name"); if (contract < 0) throw new InvalidOperationException("Falta Contract Name para la prueba de mensajes nativos.");
                // Counts ItemCheck events, so a single click or key press must raise exactly one,
                // not one per message.
                int itemCheckEvents = 0; list.ItemCheck += delegate { itemCheckEvents++; };
                bool before = list.GetItemChecked(contract);
                SendNativeClick(list, contract);
                bool afterClick = list.GetItemChecked(contract), modelAfterClick = picker.GetVisibility()["Contract Name"];
                mouseClickOk = afterClick != before && modelAfterClick == afterClick && itemCheckEvents == 1;
                // mouseDownIndex is read only for the evidence text; PrivateIntField gives
                // int.MinValue when the field does not exist.
                int mouseDownIndex = PrivateIntField(list, "mouseDownIndex");
                mouseClickEvidence = "antes=" + before + ", lista=" + afterClick + ", modelo=" + modelAfterClick + ", ItemCheck=" + itemCheckEvents + ", pendiente=" + mouseDownIndex + ", seleccion=" + list.SelectedIndex + ", esperado=" + contract;
                int itemCheckEventsBeforeSpace = itemCheckEvents;
                list.Focus();
                // Space goes through KeyDown, Char and KeyUp and must toggle the same item once
                // more, again with exactly one ItemCheck.
                SendNativeKey(list, (int)Keys.Space);
                bool afterSpace = list.GetItemChecked(contract);
                spaceToggleOk = afterSpace != afterClick && picker.GetVisibility()["Contract Name"] == afterSpace && itemCheckEvents - itemCheckEventsBeforeSpace == 1;

                int dragFrom = PickerIndex(list, "Contract Name"), dragTo = PickerIndex(list, "Days Reserved");
                var visibilityBeforeDrag = picker.GetVisibility(); var orderBeforeDrag = picker.GetColumnOrder();
                // The callback runs after both moves and before the button is released: the drop
                // indicator must be on the target while the draft and the grid are still
                // untouched.
                SendNativeDrag(list, dragFrom, dragTo, delegate
                {
                    dropPreviewOk = PrivateIntField(list, "dropIndex") == dragTo &&
                                    picker.GetColumnOrder().SequenceEqual(orderBeforeDrag) &&
                                    GridColumnOrder(grid).SequenceEqual(sourceOrder);
                    // Captura determinista del indicador antes de que Forms limpie su estado interno.
                    list.Refresh(); Capture(picker, Path.Combine(dataDir, "column-picker-drop-preview.png"));
                });
                // After release the private drop index must be back to -1.
                dropClearedOk = PrivateIntField(list, "dropIndex") == -1;
                // Expected drag result: remove the item at the source index and insert it at the
                // target, e.g. from 4 to 1 turns a,b,c,d,e into a,e,b,c,d.
                var expectedAfterDrag = orderBeforeDrag.ToList(); var moved = expectedAfterDrag[dragFrom];
                expectedAfterDrag.RemoveAt(dragFrom); expectedAfterDrag.Insert(dragTo, moved);
                // Dictionaries are sorted by key before SequenceEqual so the comparison is over
                // name/visibility pairs regardless of insertion order.
                dragDraftOk = picker.GetColumnOrder().SequenceEqual(expectedAfterDrag) && PickerOrder(list, expectedAfterDrag) &&
                              picker.GetVisibility().OrderBy(x=>x.Key, StringComparer.Ordinal).SequenceEqual(visibilityBeforeDrag.OrderBy(x=>x.Key, StringComparer.Ordinal)) &&
                              GridVisibility(grid).OrderBy(x=>x.Key, StringComparer.Ordinal).SequenceEqual(sourceVisibility.OrderBy(x=>x.Key, StringComparer.Ordinal)) &&
                              GridColumnOrder(grid).SequenceEqual(sourceOrder);

                mouseDraftOrder = picker.GetColumnOrder(); mouseDraftVisibility = picker.GetVisibility();
                GetField<Button>(picker, "apply").PerformClick();
            };
            picker.ShowDialog(form);
            // After OK the picker still reports the captured draft, while the grid keeps its
            // snapshot, so the dialog itself never writes to the grid.
            applyAfterMouseOk = picker.DialogResult == DialogResult.OK && mouseDraftOrder != null && picker.GetColumnOrder().SequenceEqual(mouseDraftOrder) &&
                                picker.GetVisibility().OrderBy(x=>x.Key, StringComparer.Ordinal).SequenceEqual(mouseDraftVisibility.OrderBy(x=>x.Key, StringComparer.Ordinal)) &&
                                GridVisibility(grid).OrderBy(x=>x.Key, StringComparer.Ordinal).SequenceEqual(sourceVisibility.OrderBy(x=>x.Key, StringComparer.Ordinal)) &&
                                GridColumnOrder(grid).SequenceEqual(sourceOrder);
            // The overload taking both visibility and order is chosen by exact parameter types.
            if (picker.DialogResult == DialogResult.OK)
                form.GetType().GetMethod("ApplyColumnSelection", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Dictionary<string, bool>), typeof(IList<string>) }, null)
                    .Invoke(form, new object[] { picker.GetVisibility(), picker.GetColumnOrder() });
            // Once the selection is applied, the grid must equal the accepted draft.
            applyAfterMouseOk = applyAfterMouseOk &&
                                GridVisibility(grid).OrderBy(x=>x.Key, StringComparer.Ordinal).SequenceEqual(mouseDraftVisibility.OrderBy(x=>x.Key, StringComparer.Ordinal)) &&
                                GridColumnOrder(grid).SequenceEqual(mouseDraftOrder);
            // Restablece la grilla y su vista persistida después de la prueba sin ninguna interacción por píxel.
            form.GetType().GetMethod("ApplyColumnSelection", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Dictionary<string, bool>), typeof(IList<string>) }, null)
                .Invoke(form, new object[] { sourceVisibility, sourceOrder });
        }
        Check(results, mouseClickOk, "un clic nativo sobre una fila alterna su casilla exactamente una vez (" + mouseClickEvidence + ")");
        Check(results, spaceToggleOk, "Espacio nativo alterna la misma casilla exactamente una vez");
        Check(results, dropPreviewOk, "el destino se resalta durante el arrastre sin mover columnas antes de soltar");
        Check(results, dropClearedOk, "el indicador de destino desaparece al soltar");
        Check(results, dragDraftOk, "arrastrar una fila sobre otra sólo cambia el borrador y conserva todas las casillas y la grilla");
        Check(results, applyAfterMouseOk, "la grilla conserva su estado hasta aplicar el borrador aceptado");

        bool wideFitOk = false, scrollStateOk = false, actionsAccessibleOk = false; string wideFitEvidence = "sin ejecutar";
        // Real header texts, or names where a header is blank, are reused for the synthetic
        // columns; a grid with no columns falls back to a single "Reserva" header.
        var layoutHeaders = grid.Columns.Cast<DataGridViewColumn>().Select(column => string.IsNullOrWhiteSpace(column.HeaderText) ? column.Name : column.HeaderText).ToList();
        if (layoutHeaders.Count == 0) layoutHeaders.Add("Reserva");
        using (var source = new DataGridView())
        {
            // Columns picker-column-00 to 52 repeat the header list with a numeric suffix after
            // the first pass; with 20 headers, column 20 gets header 0 plus " (2)" and column 46
            // gets header 6 plus " (3)". Even-numbered columns are visible.
            for (int i = 0; i < 53; i++)
            {
                string name = "picker-column-" + i.ToString("D2", CultureInfo.InvariantCulture);
                string header = layoutHeaders[i % layoutHeaders.Count];
                if (i >= layoutHeaders.Count) header += " (" + (i / layoutHeaders.Count + 1).ToString(CultureInfo.InvariantCulture) + ")";
                source.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header });
                source.Columns[name].Visible = i % 2 == 0;
            }
            using (var picker = new ColumnPickerForm(source))
            {
                var scaledFonts = new List<Font>();
                // Every font in the dialog is enlarged 1.4 times before it is shown; the created
                // fonts are disposed only after the dialog has closed.
                ScaleControlFonts(picker, 1.4f, scaledFonts);
                picker.Shown += delegate
                {
                    var list = GetField<CheckedListBox>(picker, "list"); list.Focus();
                    // Rows per column are the client height divided by the item height (at least
                    // 1) and columns come from ceiling division, e.g. 300 / 20 = 15 rows and (53 +
                    // 14) / 15 = 4 columns.
                    var itemSize = list.ClientSize; int rows = Math.Max(1, itemSize.Height / Math.Max(1, list.ItemHeight)); int columns = (list.Items.Count + rows - 1) / rows;
                    var workArea = Screen.FromControl(picker).WorkingArea;
                    // Every item rectangle must be non-empty and inside the list's client area, so
                    // no item needs scrolling to be seen.
                    bool oneVisibleRowPerColumn = Enumerable.Range(0, list.Items.Count).All(i => { var item = list.GetItemRectangle(i); return item.Width > 0 && item.Height > 0 && list.ClientRectangle.Contains(item); });
                    var apply = GetField<Button>(picker, "apply"); var cancel = GetField<Button>(picker, "cancel"); var sortAz = GetField<Button>(picker, "sortAz");
                    var actions = apply.Parent as FlowLayoutPanel;
                    var pickerScreen = picker.RectangleToScreen(picker.ClientRectangle); var listScreen = list.RectangleToScreen(list.ClientRectangle);
                    var actionsScreen = actions.RectangleToScreen(actions.ClientRectangle);
                    // Apply, Cancel and Sort A-Z must be visible, non-empty, inside their action
                    // panel and inside the screen work area; the panel must sit inside the dialog
                    // and below the list.
                    actionsAccessibleOk = actions != null && new[] { apply, cancel, sortAz }.All(button => button.Visible && button.Width > 0 && button.Height > 0 && actions.ClientRectangle.Contains(button.Bounds) && workArea.Contains(button.RectangleToScreen(button.ClientRectangle))) &&
                                          pickerScreen.Contains(actionsScreen) && listScreen.Bottom <= actionsScreen.Top && actionsScreen.Bottom <= pickerScreen.Bottom;
                    // Each list item's text must equal the generated header, rebuilt with the same
                    // suffix rule used above.
                    bool layoutHeadersOk = Enumerable.Range(0, list.Items.Count).All(i => string.Equals(Convert.ToString(list.Items[i]), layoutHeaders[i % layoutHeaders.Count] + (i >= layoutHeaders.Count ? " (" + (i / layoutHeaders.Count + 1).ToString(CultureInfo.InvariantCulture) + ")" : ""), StringComparison.Ordinal));
                    // Wide fit means 53 items, a multi-column list, a dialog wider than tall and
                    // inside the work area, a list within 40 pixels of the dialog's client width,
                    // and all columns fitting across the list.
                    wideFitOk = list.Items.Count == 53 && layoutHeadersOk && list.MultiColumn && picker.Width > picker.Height && picker.Width <= workArea.Width && picker.Height <= workArea.Height &&
                                list.Width >= picker.ClientSize.Width - 40 && columns * list.ColumnWidth <= list.ClientSize.Width && oneVisibleRowPerColumn;
                    wideFitEvidence = "53=" + (list.Items.Count == 53) + ", encabezados=" + layoutHeadersOk + ", multi=" + list.MultiColumn + ", ventana=" + picker.Size + ", área=" + workArea.Size + ", lista=" + list.ClientSize + ", columnas=" + columns + "×" + list.ColumnWidth + ", filasVisibles=" + oneVisibleRowPerColumn;
                    Capture(picker, Path.Combine(dataDir, "column-picker-53-175-equivalent.png"));

                    // Column 46 is visible and 47 hidden, so toggling both checks one and unchecks
                    // the other.
                    int first = PickerIndex(list, "picker-column-46"), second = PickerIndex(list, "picker-column-47");
                    if (first < 0 || second < 0) throw new InvalidOperationException("Faltan columnas sintéticas de control.");
                    int topBefore = list.TopIndex; list.SelectedIndex = first; int selectedBefore = list.SelectedIndex;
                    bool firstBefore = list.GetItemChecked(first), secondBefore = list.GetItemChecked(second);
                    list.SetItemChecked(first, !firstBefore); list.SetItemChecked(second, !secondBefore);
                    Application.DoEvents();
                    // The synthetic grid's order is the expected list order, and toggling must
                    // keep TopIndex, selection, focus and order while flipping both model entries.
                    scrollStateOk = PickerOrder(list, GridColumnOrder(source)) && list.TopIndex == topBefore && list.SelectedIndex == selectedBefore && ReferenceEquals(picker.ActiveControl, list) &&
                                    picker.GetVisibility()["picker-column-46"] != firstBefore && picker.GetVisibility()["picker-column-47"] != secondBefore;
                    GetField<Button>(picker, "cancel").PerformClick();
                };
                picker.ShowDialog(form);
                foreach (var font in scaledFonts) font.Dispose();
            }
        }
        Check(results, wideFitOk, "53 columnas con encabezados reales caben en el diálogo horizontal a escala tipográfica 1,4 cuando la pantalla permite su tamaño amplio (" + wideFitEvidence + ")");
        Check(results, actionsAccessibleOk, "Aplicar, Cancelar y Ordenar A-Z quedan accesibles dentro del área de trabajo en paisaje");
        Check(results, scrollStateOk, "las opciones visibles conservan posición, selección y foco al cambiar visibilidad");

        bool completeApplyOk = false; List<string> appliedOrder = null;
        using (var picker = new ColumnPickerForm(grid))
        {
            picker.Shown += delegate
            {
                var list = GetField<CheckedListBox>(picker, "list");
                int contract = PickerIndex(list, "Contract Name"), days = PickerIndex(list, "Days Reserved");
                list.SetItemChecked(contract, true); list.SetItemChecked(days, false); picker.MoveColumn("Days Reserved", 0);
                appliedOrder = picker.GetColumnOrder(); GetField<Button>(picker, "apply").PerformClick();
            };
            // The dialog alone must leave the grid in the original order that the previous session
            // restored.
            completeApplyOk = picker.ShowDialog(form) == DialogResult.OK && appliedOrder != null && picker.GetColumnOrder().SequenceEqual(appliedOrder) && GridColumnOrder(grid).SequenceEqual(originalOrder);
            if (picker.DialogResult == DialogResult.OK)
            {
                // Only the visibility dictionary is passed here, and the check that follows looks
                // at visibility only.
                form.GetType().GetMethod("ApplyColumnSelection", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Dictionary<string, bool>) }, null).Invoke(form, new object[] { picker.GetVisibility() });
                completeApplyOk = completeApplyOk && grid.Columns["Contract Name"].Visible && !grid.Columns["Days Reserved"].Visible;
            }
        }
        Check(results, completeApplyOk, "Aplicar devuelve el orden exacto del borrador y permite guardar la visibilidad de la vista actual");
    }

    /// <summary>
    /// For each window size, asks the form's CheckFloorControlBounds about the floors view with the
    /// menu expanded, collapsed and expanded again, saving screenshots of the first two states,
    /// then puts the original size and menu state back.
    /// </summary>
    private static void CheckFloorLayouts(MainForm form, NavigationMenu menu, FloorTablesView floors, string outputDir)
    {
        var originalSize = form.Size; bool originalExpanded = menu.IsExpanded;
        var collapseButton = GetField<Button>(menu, "collapseButton");
        foreach (var size in new[] { new Size(1366, 768), new Size(1040, 650) })
        {
            form.Size = size; form.PerformLayout(); Application.DoEvents();
            form.SaveScreenshot(Path.Combine(outputDir, "pisos-menu-expandido-" + size.Width + "x" + size.Height + ".png"));
            Invoke(form, "CheckFloorControlBounds", new[] { typeof(Control) }, floors);
            // Clicks only when expanded so the menu always ends collapsed; DoEvents runs in either
            // case.
            if (menu.IsExpanded) collapseButton.PerformClick(); Application.DoEvents();
            form.SaveScreenshot(Path.Combine(outputDir, "pisos-menu-plegado-" + size.Width + "x" + size.Height + ".png"));
            Invoke(form, "CheckFloorControlBounds", new[] { typeof(Control) }, floors);
            Check(!menu.IsExpanded, "Pisos conserva sus controles con el menú plegado a " + size.Width + " píxeles");
            // The collapse button toggles, so one click expands the menu again.
            if (!menu.IsExpanded) collapseButton.PerformClick(); Application.DoEvents();
            Invoke(form, "CheckFloorControlBounds", new[] { typeof(Control) }, floors);
            Check(menu.IsExpanded, "Pisos conserva sus controles al volver a expandir el menú");
        }
        // Both branches click the same toggling button, so a single click restores the original
        // menu state in either direction.
        form.Size = originalSize; form.PerformLayout(); if (menu.IsExpanded != originalExpanded) { if (menu.IsExpanded) collapseButton.PerformClick(); else collapseButton.PerformClick(); }
        Application.DoEvents(); Invoke(form, "CheckFloorControlBounds", new[] { typeof(Control) }, floors);
    }

    private static bool PickerOrder(CheckedListBox list, IEnumerable<string> expected)
    {
        // Reads each item's "Name" field by reflection, public or not; an item type without that
        // field yields null and fails the comparison.
        var names = Enumerable.Range(0, list.Items.Count).Select(i => { var item = list.Items[i]; var field = item.GetType().GetField("Name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); return field == null ? null : Convert.ToString(field.GetValue(item)); }).ToList();
        return names.SequenceEqual(expected);
    }
    /// <summary>
    /// Packs a client point as Win32 mouse messages expect: Y in the high 16 bits, X in the low 16,
    /// e.g. (18, 40) becomes 40 × 65536 + 18 = 2621458.
    /// </summary>
    private static IntPtr MessagePoint(Point point) { return new IntPtr((point.Y << 16) | (point.X & 0xffff)); }
    private static void SendNativeClick(CheckedListBox list, int index)
    {
        // Aims at most 18 pixels in from the item's left edge, vertically centred; an item at left
        // 0, top 32, 200 × 16 gives (18, 40).
        var item = list.GetItemRectangle(index); var point = new Point(item.Left + Math.Min(18, item.Width / 2), item.Top + item.Height / 2);
        // Press and release at one point, with the left-button flag on the press only; DoEvents
        // then drains anything the handling posted.
        SendMessage(list.Handle, WmLButtonDown, new IntPtr(MkLButton), MessagePoint(point)); SendMessage(list.Handle, WmLButtonUp, IntPtr.Zero, MessagePoint(point)); Application.DoEvents();
    }
    /// <summary>Mensajes KeyDown/Char/KeyUp atraviesan WndProc; Espacio cambia la casilla resaltada.</summary>
    private static void SendNativeKey(CheckedListBox list, int key)
    {
        // Keys.Space is 32, the same value as the space character, so one code serves both as the
        // virtual key and as the WM_CHAR character.
        SendMessage(list.Handle, WmKeyDown, new IntPtr(key), IntPtr.Zero); SendMessage(list.Handle, WmChar, new IntPtr(key), IntPtr.Zero); SendMessage(list.Handle, WmKeyUp, new IntPtr(key), IntPtr.Zero); Application.DoEvents();
    }
    private static void SendNativeDrag(CheckedListBox list, int from, int to, Action preview)
    {
        // Negative indexes mean PickerIndex found no item with that name.
        if (from < 0 || to < 0) throw new InvalidOperationException("Faltan filas para la prueba de arrastre nativa.");
        var source = list.GetItemRectangle(from); var target = list.GetItemRectangle(to);
        var down = new Point(source.Left + source.Width / 2, source.Top + source.Height / 2);
        // The first move goes past the system drag threshold (DragSize plus 2 on each axis) so the
        // list treats it as a drag, e.g. with a 4 × 4 drag size a press at (100, 40) moves to
        // (106, 46).
        var held = new Point(down.X + SystemInformation.DragSize.Width + 2, down.Y + SystemInformation.DragSize.Height + 2);
        var destination = new Point(target.Left + target.Width / 2, target.Top + target.Height / 2);
        SendMessage(list.Handle, WmLButtonDown, new IntPtr(MkLButton), MessagePoint(down));
        SendMessage(list.Handle, WmMouseMove, new IntPtr(MkLButton), MessagePoint(held));
        SendMessage(list.Handle, WmMouseMove, new IntPtr(MkLButton), MessagePoint(destination));
        // DoEvents first lets painting and posted work finish, so the preview sees the state while
        // the button is still held.
        if (preview != null) { Application.DoEvents(); preview(); }
        SendMessage(list.Handle, WmLButtonUp, IntPtr.Zero, MessagePoint(destination));
        Application.DoEvents();
    }
    private static Dictionary<string, bool> GridVisibility(DataGridView grid)
    {
        return grid.Columns.Cast<DataGridViewColumn>().ToDictionary(column => column.Name, column => column.Visible, StringComparer.Ordinal);
    }
    private static int PrivateIntField(object instance, string name)
    {
        var field = instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        // int.MinValue marks a missing field, a value no real index takes, distinct from the -1
        // that dropIndex holds when cleared.
        return field == null ? int.MinValue : Convert.ToInt32(field.GetValue(instance), CultureInfo.InvariantCulture);
    }

    private static void ScaleControlFonts(Control control, float scale, List<Font> fonts)
    {
        ScaleControlFonts(control, control.Font, scale, fonts);
    }

    /// <summary>
    /// Each control gets a new font built from the root's font times the scale, not from its own
    /// font, so every nested control ends at the same size (9 pt × 1.4 = 12.6 pt); each font is
    /// added to the list for the caller to dispose.
    /// </summary>
    private static void ScaleControlFonts(Control control, Font baseline, float scale, List<Font> fonts)
    {
        var measured = new Font(baseline.FontFamily, baseline.Size * scale, baseline.Style, baseline.Unit, baseline.GdiCharSet);
        fonts.Add(measured); control.Font = measured;
        foreach (Control child in control.Controls) ScaleControlFonts(child, baseline, scale, fonts);
    }

    private static void Capture(Form form, string path)
    {
        // Renders the whole form, at its outer size, into a bitmap saved as PNG; used for the
        // picker dialogs, while MainForm uses its own SaveScreenshot.
        using (var bit = new Bitmap(form.Width, form.Height))
        {
            form.DrawToBitmap(bit, new Rectangle(Point.Empty, bit.Size));
            bit.Save(path, ImageFormat.Png);
        }
    }
    private static List<string> GridColumnOrder(DataGridView grid)
    {
        // Orders all columns, hidden ones included, by DisplayIndex with ties broken by ordinal
        // name.
        return grid.Columns.Cast<DataGridViewColumn>().OrderBy(x => x.DisplayIndex).ThenBy(x => x.Name, StringComparer.Ordinal).Select(x => x.Name).ToList();
    }

    private static void AssertVisibleBounds(Control control)
    {
        var bounds = control.RectangleToScreen(control.ClientRectangle);
        for (Control parent = control.Parent; parent != null; parent = parent.Parent)
        {
            // Each ancestor's client area in screen coordinates, widened by one pixel on every
            // side as tolerance; the error lists the parent's children with width and horizontal
            // margin for diagnosis.
            var area = parent.RectangleToScreen(parent.ClientRectangle); area.Inflate(1, 1);
            if (!area.Contains(bounds)) throw new InvalidOperationException("Control de reservas recortado: " + control.AccessibleName + " en " + parent.GetType().Name + "; control=" + bounds + "; área=" + area + "; hijos=" + string.Join(",", parent.Controls.Cast<Control>().Select(c => c.GetType().Name + ":" + c.Width + "+" + c.Margin.Horizontal)));
        }
    }

    private static int PickerIndex(CheckedListBox list, string name)
    {
        // Returns the index of the first item whose reflected Name matches ordinally, or -1 when
        // none does, which callers check.
        for (int i = 0; i < list.Items.Count; i++)
        {
            var item = list.Items[i];
            var field = item.GetType().GetField("Name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && string.Equals(Convert.ToString(field.GetValue(item)), name, StringComparison.Ordinal)) return i;
        }
        return -1;
    }
    private static ReportBatch Report(string name, IEnumerable<Reservation> next, bool modifiedPresent, IEnumerable<Reservation> modified, DateTime? reference = null)
    {
        // The hash input differs by name, so each synthetic report carries its own file identity.
        var file = name + ".xlsx"; var hash = CoreCodec.Hash("navigation-ui-" + name);
        // Both sheets share the file name and hash and use the workbook's sheet names Next 60 Days
        // and Modified Yesterday.
        var report = new ReportBatch { FileName = file, FileHash = hash, Next60 = new ImportBatch { FileName = file, FileHash = hash, Sheet = "Next 60 Days", Rows = next.ToList() }, ModifiedPresent = modifiedPresent };
        // A Modified batch exists only when modifiedPresent is true; null rows become an empty
        // list.
        if (modifiedPresent) report.Modified = new ImportBatch { FileName = file, FileHash = hash, Sheet = "Modified Yesterday", Rows = (modified ?? Enumerable.Empty<Reservation>()).ToList() };
        report.SetReferenceDate(reference ?? Reference); return report;
    }
    private static Reservation Row(string id, int sourceRow, DateTime pickup, string status, DateTime? modifiedDate = null)
    {
        var raw = new Dictionary<string,string>(StringComparer.Ordinal) {
            {"Reservation#", id},{"Brand Desc","Synthetic"},{"Prod Code","PF1PY"},{"Days Reserved","2"},{"Seat Price","100"},{"Total Price","120"},{"Currency Cd","USD"},{"Res Proj CO TS",pickup.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)},
            {"Res Proj CI TS",pickup.AddDays(2).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)},{"Vehicle Class","ECAR"},{"Status Desc",status}
        };
        // The raw dictionary mirrors the sheet headers with the same values as the typed
        // properties; CreatedDate (four days before Reference) is set only when modifiedDate is
        // given, and CancelDate only when the status is exactly "Cancelled".
        return new Reservation { Id = id, Brand="Synthetic", ProductCode="PF1PY", Days=2, SeatPrice=100M, TotalPrice=120M, Currency="USD", Pickup=pickup, ReturnDate=pickup.AddDays(2), VehicleClass="ECAR", ContractId="SYNTHETIC", ContractName="Navigation test", SourceRow=sourceRow, CreatedDate=modifiedDate==null?(DateTime?)null:Reference.AddDays(-4), ModifiedDate=modifiedDate, CancelDate=string.Equals(status,"Cancelled",StringComparison.Ordinal)?modifiedDate:null, Raw=raw };
    }
    private static long SelectedReportId(MainForm form)
    {
        // Reads the form's private selectedReportId so checks can compare it with the committed
        // report ids.
        var field = form.GetType().GetField("selectedReportId", BindingFlags.Instance | BindingFlags.NonPublic);
        return Convert.ToInt64(field.GetValue(form), CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Uses the first displayed row index as the vertical offset; 0 when the grid is empty or when
    /// the property throws.
    /// </summary>
    private static int CurrentVerticalOffset(DataGridView grid) { try { return grid.Rows.Count == 0 ? 0 : grid.FirstDisplayedScrollingRowIndex; } catch { return 0; } }
    /// <summary>
    /// Empty string when the page has no rows.
    /// </summary>
    private static string FirstId(DataGridView grid) { return grid.Rows.Count == 0 ? "" : Convert.ToString(grid.Rows[0].Cells["Reserva"].Value); }
    /// <summary>
    /// Skips the placeholder new row.
    /// </summary>
    private static string[] ReadReservationIds(DataGridView grid) { return grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells["Reserva"].Value)).ToArray(); }
    /// <summary>
    /// Finds a button named "nav-" plus the route anywhere under the menu and runs its Click
    /// handling; a missing route throws instead of silently skipping.
    /// </summary>
    private static void ClickRoute(Control menu, string route) { var b = FindControl<Button>(menu, "nav-" + route); if (b == null) throw new InvalidOperationException("Falta navegación " + route + "."); b.PerformClick(); }
    private static void ClickHeader(DataGridView grid, string columnName)
    {
        var column = grid.Columns[columnName];
        // Row index -1 addresses the header row; the mouse arguments describe one left click at
        // (1, 1).
        var args = new DataGridViewCellMouseEventArgs(column.Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0));
        // Calling the protected OnColumnHeaderMouseClick raises ColumnHeaderMouseClick for any
        // subscribed handlers, as a real header click would.
        InvokeGridEvent(grid, "OnColumnHeaderMouseClick", typeof(DataGridViewCellMouseEventArgs), args);
        Application.DoEvents();
    }
    private static void Invoke(object instance, string name, Type[] parameterTypes, params object[] arguments)
    {
        MethodInfo method = null;
        // Searches each level with DeclaredOnly while walking up the base types, so non-public
        // methods declared on a base class are found too; the exact parameter types select the
        // overload.
        for (Type type = instance.GetType(); type != null && method == null; type = type.BaseType)
            method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameterTypes, null);
        if (method == null) throw new MissingMethodException(instance.GetType().FullName, name);
        // Exceptions thrown by the target arrive wrapped in TargetInvocationException.
        method.Invoke(instance, arguments);
    }
    private static void InvokeGridEvent(DataGridView grid, string name, Type argsType, EventArgs args)
    {
        MethodInfo method = null;
        for (Type type = grid.GetType(); type != null && method == null; type = type.BaseType)
            method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { argsType }, null);
        if (method == null) throw new MissingMethodException(typeof(DataGridView).FullName, name);
        method.Invoke(grid, new object[] { args });
    }
    private static T GetField<T>(object instance, string name) where T : class
    {
        // Only fields visible on the runtime type are searched; private fields declared on a base
        // class are not returned by this lookup.
        var field = instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        if (field == null) throw new MissingFieldException(instance.GetType().FullName, name);
        var value = field.GetValue(instance) as T;
        // A null value and a value of another type both end here, so callers never receive null.
        if (value == null) throw new InvalidCastException("El campo " + name + " no es " + typeof(T).FullName + ".");
        return value;
    }
    private static T FindControl<T>(Control root, string name) where T : Control
    {
        // Depth-first search that tests the root first and returns the first match.
        if (root.Name == name) return root as T;
        foreach (Control child in root.Controls) { var found = FindControl<T>(child, name); if (found != null) return found; }
        return null;
    }
    private static Button FindButton(Control root, string text)
    {
        // Depth-first search by exact text over descendants only; the root itself is never tested.
        foreach (Control child in root.Controls)
        {
            var button = child as Button;
            if (button != null && string.Equals(button.Text, text, StringComparison.Ordinal)) return button;
            var nested = FindButton(child, text); if (nested != null) return nested;
        }
        return null;
    }
    private static void ShowAndPump(Form form)
    {
        // Show, pump, lay out and pump again, so handles, layout and any handlers queued by
        // showing are done before fields are read.
        form.Show(); Application.DoEvents(); form.PerformLayout(); Application.DoEvents();
        if (!form.Visible) throw new InvalidOperationException("MainForm no quedó visible durante la prueba de navegación.");
    }
}
}
