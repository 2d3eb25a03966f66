/*
 * Drives the reservations grid of the main form: choosing a report lot or a view route rebuilds
 * the view's rows, its filter drop-downs, the page shown and the banner text. The steps run in a
 * fixed order: save the current view state, rebuild viewRows, refresh the filter choices under the
 * loading flag, apply filters into filtered, then render one page. RenderPage relies on the
 * applyLoadedColumnsNextRender flag to decide between restoring stored column widths and scroll
 * offsets or keeping what the grid shows now. The selected grid row feeds the detail panel, its
 * coverage buttons and the glossary links, and each of these looks the reservation up again in
 * filtered by its id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
namespace ReservasLocal
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Switches the active report lot and refreshes the reservations tab when it is showing. An
        /// unknown id or the id already selected returns at once, with nothing saved and no
        /// preference written.
        /// </summary>
        void ChangeSelectedReport(long reportId)
        {
            if (!reports.Any(r => r.Id == reportId) || selectedReportId == reportId) { return; }
            // The view is saved before selectedReportId changes, so its state is captured while
            // the old lot is still active.
            if (tabs.SelectedTab == reservationsTab) { SaveView(); }
            // A pending daily import hands over to the next render, which then applies the stored
            // columns and offsets in place of the current grid layout.
            if (waitingForDailyImport) { applyLoadedColumnsNextRender = true; }
            waitingForDailyImport = false;
            selectedReportId = reportId;
            store.SetPreference("report.selected", reportId.ToString(CultureInfo.InvariantCulture));
            // The flag is raised only around this programmatic index change. FindIndex returns -1
            // when the id has no entry in the selector, and that clears the selection.
            reportSelectorUpdating = true;
            reportSelector.SelectedIndex = reportSelector.Items.Cast<ReportChoice>().ToList().FindIndex(r => r.Id == reportId);
            reportSelectorUpdating = false;
            // A selected reservation belongs to the old lot, so the selection is forgotten and the
            // detail panel is collapsed. The cumulative view is not tied to a lot and keeps its
            // selection.
            if (reportView != "cumulative" && tabs.SelectedTab == reservationsTab)
            {
                if (activeViewState != null) { activeViewState.SelectedReservationId = null; activeViewState.DetailOpen = false; }
                split.Panel2Collapsed = true;
            }
            RefreshHistory();
            if (tabs.SelectedTab == reservationsTab && reportView != "cumulative")
            {
                viewRows = RowsForView();
                // The saved filters are passed in so the selections survive the new value lists.
                // ApplyFilters(false) keeps the current page, and RenderPage later clamps it if
                // the new result is shorter.
                RefreshFilterChoices(activeViewState == null ? null : activeViewState.Filters);
                ApplyFilters(false);
                UpdateViewBanner();
            }
        }
        /// <summary>
        /// Moves to another view route. SaveView runs before reportView changes, and LoadView runs
        /// after the new rows are built. Setting the flag before ApplyFilters makes the render use
        /// the loaded columns and offsets.
        /// </summary>
        void SwitchReportView(string route)
        {
            SaveView();
            reportView = route;
            lastReservationRoute = route;
            activeRoute = route;
            viewRows = RowsForView();
            LoadView();
            RefreshFilterChoices(activeViewState == null ? null : activeViewState.Filters);
            applyLoadedColumnsNextRender = true;
            ApplyFilters(false);
            UpdateViewBanner();
            navigation.SetActiveRoute(route);
            SaveNavigation();
        }
        /// <summary>
        /// Stores the navigation state as preferences. Any exception from the store is swallowed,
        /// so a failed save leaves the UI working.
        /// </summary>
        void SaveNavigation()
        {
            try
            {
                store.SetPreference("navigation.last", activeRoute);
                // The preference holds the inverse of preferredNavigationExpanded: expanded is
                // written as "false".
                store.SetPreference("navigation.collapsed", preferredNavigationExpanded ? "false" : "true");
                store.SetPreference("navigation.lastReservation", lastReservationRoute);
            }
            catch { }
        }
        void RefreshFilterChoices(Dictionary<string, string> desired)
        {
            // While loading is true, ApplyFilters returns at once, so the selection changes made
            // here cannot trigger a render for each combo.
            loading = true;
            foreach (var f in filters)
            {
                string current = desired != null && desired.TryGetValue(f.Key, out var wanted) ? wanted : (desired != null ? "Todos" : (f.Value.SelectedItem as string));
                f.Value.Items.Clear(); f.Value.Items.Add("Todos");
                f.Value.Items.AddRange(viewRows.Select(r => FilterValue(r, f.Key)).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToArray());
                f.Value.SelectedItem = current != null && f.Value.Items.Contains(current) ? current : "Todos";
            }
            loading = false;
        }
        /// <summary>
        /// Picks one banner text for the cumulative view, for no selected lot, for the activity
        /// view (sheet absent, empty or filled) and for the 60-day view.
        /// </summary>
        void UpdateViewBanner()
        {
            UpdateDailyStatus();
            StoredReport report = SelectedReport();
            if (reportView == "cumulative")
                viewBanner.Text = reports.Count == 0 && all.Count > 0 ? "Consulta acumulada · datos legados sin historial por lote; no se puede reconstruir actividad anterior." : "Consulta acumulada · incluye las reservas incorporadas a la vista comercial.";
            else if (report == null)
                viewBanner.Text = reportView == "activity" ? "Modified · seleccione un lote. Todavía no hay observaciones importadas." : "Próximos 60 días · seleccione un lote para consultar sus observaciones.";
            else if (reportView == "activity" && !report.ModifiedPresent)
                viewBanner.Text = "Modified · Modified Yesterday no estaba incluida en esta carga. No hay observaciones que mostrar.";
            else if (reportView == "activity" && report.ModifiedCount == 0)
                viewBanner.Text = (report.ActivityDate.HasValue ? "Modified · actividad del " + report.ActivityDate.Value.ToString("dd/MM/yyyy") + " · " : "Modified · ")
                    + "Modified Yesterday presente y vacía; este lote no contiene reservas." + (report.ActivityDate.HasValue ? "" : " La fuente no declara una fecha concreta.");
            else if (reportView == "activity")
                viewBanner.Text = (report.ActivityDate.HasValue ? "Modified · actividad del " + report.ActivityDate.Value.ToString("dd/MM/yyyy") + " · " : "Modified · ")
                    + "Modified Yesterday · " + report.ModifiedCount.ToString("N0") + " reservas de " + report.FileName
                    + (report.ActivityDate.HasValue ? "" : " · fecha concreta no declarada");
            else viewBanner.Text = "Próximos 60 días · " + report.Next60Count.ToString("N0") + " observaciones de " + report.FileName + " · referencia " + report.ReportDate.ToString("dd/MM/yyyy") + (report.CumulativeApplied ? " · aplicada a la acumulada" : " · conservada sólo como reporte");
            // A lot that is no longer current gets the historical prefix ahead of whichever text
            // was chosen above. The cumulative view never gets it.
            if (reportView != "cumulative" && report != null && !report.IsCurrent) viewBanner.Text = "HISTÓRICO · Reemplazado · " + viewBanner.Text;
        }
        /// <summary>
        /// Matching is culture-aware and ignores case and diacritics, so "jose" matches "José". A
        /// null value is searched as an empty string.
        /// </summary>
        static bool Contains(string value, string query) { return CultureInfo.CurrentCulture.CompareInfo.IndexOf(value ?? "", query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0; }
        /// <summary>
        /// The parameterless overload always goes back to the first page.
        /// </summary>
        void ApplyFilters() { ApplyFilters(true); }
        void ApplyFilters(bool resetPage)
        {
            if (loading) return;
            if (resetPage) page = 0;
            string q = search.Text.Trim();
            filtered = viewRows.Where(r =>
                (q.Length == 0 || Contains(string.Join(" ", r.Id, r.FirstName, r.LastName, r.Seller, r.ContractId, r.ContractName), q)) &&
                filters.All(f => f.Value.SelectedIndex <= 0 || FilterValue(r, f.Key) == Convert.ToString(f.Value.SelectedItem)) &&
                ((!from.Checked || (r.Pickup.HasValue && r.Pickup.Value.Date >= from.Value.Date)) &&
                 (!to.Checked || (r.Pickup.HasValue && r.Pickup.Value.Date <= to.Value.Date)))).ToList();
            RenderPage();
        }
        DataTable Table(IEnumerable<Reservation> rows) { return ReservationTable.Build(rows, viewRows, catalog); }
        /// <summary>
        /// Binds one page of filtered to the grid, then restyles the columns and restores the
        /// layout, scroll position, selection and detail panel.
        /// </summary>
        void RenderPage()
        {
            // The flag is read once here and cleared before the table is built, so the stored view
            // state is applied to one render only. Later renders capture the live grid instead.
            bool preservePosition = applyLoadedColumnsNextRender;
            int oldX = preservePosition && activeViewState != null ? activeViewState.HorizontalOffset : grid.HorizontalScrollingOffset;
            int oldY = preservePosition && activeViewState != null ? activeViewState.VerticalOffset : CurrentVerticalOffset();
            Dictionary<string, ViewColumn> view = preservePosition && activeViewState != null ? (activeViewState.Columns ?? new Dictionary<string, ViewColumn>()) : CaptureView();
            applyLoadedColumnsNextRender = false;
            DataTable data = Table(filtered);
            // lastPage is the last valid zero-based page index: 0 rows gives 0, 50 rows with
            // PageSize 25 gives 1, 51 rows gives 2. The clamp below keeps page in range
            // after filtering shrinks the result.
            int lastPage = Math.Max(0, (int)Math.Ceiling(filtered.Count / (double)PageSize) - 1);
            if (page > lastPage) page = lastPage;
            // The DataTable is built from every filtered row. ReservationProductGrouping.Page then
            // sorts it, takes one page and groups it by product when GroupByProd is set.
            grid.DataSource = ReservationProductGrouping.Page(data, sortKey, descending, page, PageSize, GroupByProd);
            // The cast assumes ReservationTable.Build always stores a HashSet under
            // "NumericColumns". A missing entry would fail on the Contains call below.
            var numeric = (HashSet<string>)data.ExtendedProperties["NumericColumns"];
            foreach (DataGridViewColumn c in grid.Columns)
            {
                c.DefaultCellStyle.Alignment = numeric.Contains(c.Name) ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
                c.SortMode = DataGridViewColumnSortMode.Programmatic;
                // Every column is reset to its default width and visibility here. The saved or
                // default layout applied further down then overrides these values.
                c.Width = DefaultWidth(c.Name);
                c.Visible = DefaultVisible(c.Name);
                if (data.Columns[c.Name].ExtendedProperties.ContainsKey("SourceHeaders")) c.ToolTipText = "Campo original: " + data.Columns[c.Name].ExtendedProperties["SourceHeaders"];
                if (c.Name == "Days Reserved") { c.HeaderText = "Días"; c.ToolTipText = "Days Reserved: duración informada por el reporte"; }
                if (c.ValueType == typeof(decimal)) { c.DefaultCellStyle.Format = "N2"; c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; }
                if (c.ValueType == typeof(int)) { c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; }
                if (c.ValueType == typeof(DateTime)) { c.DefaultCellStyle.Format = "dd/MM/yyyy HH:mm"; }
                DisplayFormats.ApplyReservationColumn(c);
            }
            foreach (string name in new[] { "Daily Rate", "Diff", "%Diff", "Tipo", "Class", "Prod", "Descripción simplificada" }) if (grid.Columns.Contains(name)) grid.Columns[name].HeaderCell.Style.BackColor = Color.FromArgb(180, 80, 89);
            if (grid.Columns.Contains("Incluye")) grid.Columns["Incluye"].ToolTipText = "Inclusiones documentadas en el catálogo del producto. Clic o Enter para ver alcance, advertencias y fuentes.";
            if (grid.Columns.Contains("Seat Price")) grid.Columns["Seat Price"].ToolTipText = "Flecha verde hacia arriba: Daily Rate por encima del piso diario equivalente. Roja hacia abajo: por debajo. Sin flecha si son iguales o faltan datos; consulte el tooltip de la celda.";
            if (grid.Columns.Contains("Daily Rate")) grid.Columns["Daily Rate"].ToolTipText = "Seat Price / Días. Piso equivalente: 1–5 días, diario; 6–20, semanal / 6; 21 o más, mensual / 24. La comparación se indica en Seat Price.";
            // Both indicator refreshes read the rows now bound to the grid, so they have to run
            // after DataSource is set. They cover only the current page.
            RefreshFloorComparisons();
            RefreshCalendarEvents();
            if (grid.Columns.Contains("Retiro")) grid.Columns["Retiro"].ToolTipText = "Fecha y hora de retiro. El círculo ámbar con ! avisa que coincide con un evento del calendario; pase el mouse para ver los eventos.";
            foreach (string name in new[] { "Prod", "Producto", "Incluye" }) if (grid.Columns.Contains(name)) { grid.Columns[name].DefaultCellStyle.ForeColor = Teal; grid.Columns[name].DefaultCellStyle.Font = new Font(Font, FontStyle.Bold); }
            if (view.Count > 0) ApplyView(view); else ApplyDefaultOrder();
            if (grid.Columns.Contains(sortKey)) grid.Columns[sortKey].HeaderCell.SortGlyphDirection = descending ? SortOrder.Descending : SortOrder.Ascending;
            // The restores are wrapped in try because the grid can reject an offset or row index
            // that no longer fits. A failure leaves the grid's own position.
            try { grid.HorizontalScrollingOffset = Math.Max(0, oldX); } catch { }
            // The saved vertical offset is used as a row index and is applied only when it is
            // within the new row count.
            try { if (grid.Rows.Count > 0 && oldY >= 0 && oldY < grid.Rows.Count) grid.FirstDisplayedScrollingRowIndex = oldY; } catch { }
            if (activeViewState != null && !string.IsNullOrEmpty(activeViewState.SelectedReservationId))
            {
                DataGridViewRow selectedRow = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => !r.IsNewRow && Convert.ToString(r.Cells["Reserva"].Value) == activeViewState.SelectedReservationId);
                if (selectedRow != null)
                {
                    // The current cell goes to the first visible column in display order, so the
                    // selected row is marked whatever the column order is.
                    DataGridViewColumn selectedColumn = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).FirstOrDefault();
                    if (selectedColumn != null) grid.CurrentCell = selectedRow.Cells[selectedColumn.Index];
                    if (activeViewState.DetailOpen) ShowSelection(false);
                }
            }
            count.Text = filtered.Count.ToString("N0") + " reservas visibles · " + viewRows.Count.ToString("N0") + " en esta vista" + (reportView == "cumulative" ? " · " + all.Count.ToString("N0") + " acumuladas" : "");
            // The page count is at least 1, so an empty result reads "Página 1 de 1".
            pageLabel.Text = "Página " + (page + 1) + " de " + Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)PageSize));
            if (!split.Panel2Collapsed) RefreshReservationDetail();
        }
        /// <summary>
        /// Builds a floor comparison for each reservation on the current page, keyed by reservation
        /// id, and hands the map to the Seat Price indicator. A grid row whose id is not found in
        /// filtered gets no entry.
        /// </summary>
        void RefreshFloorComparisons()
        {
            if (seatPriceIndicator == null) return;
            var comparisons = new Dictionary<string, ReservationFloorComparison>(StringComparer.Ordinal);
            var comparer = new ReservationFloorComparer(catalog, store.GetEffectiveFloorVersion);
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow) continue;
                string id = Convert.ToString(row.Cells["Reserva"].Value);
                Reservation reservation = filtered.FirstOrDefault(r => r.Id == id);
                if (reservation != null) comparisons[id] = comparer.Compare(reservation);
            }
            seatPriceIndicator.SetComparisons(comparisons);
        }
        /// <summary>
        /// Collects the calendar events that fall on each pickup date shown on the current page.
        /// Group rows and reservations without a Pickup are skipped.
        /// </summary>
        void RefreshCalendarEvents()
        {
            if (calendarEventIndicator == null) return;
            var events = store.GetCalendarEvents();
            var occurrencesById = new Dictionary<string, List<CalendarOccurrence>>(StringComparer.Ordinal);
            // ToDictionary throws on a repeated key, so this step requires the ids in filtered to
            // be unique.
            var byReservation = filtered.ToDictionary(r => r.Id, StringComparer.Ordinal);
            foreach (DataGridViewRow row in grid.Rows) {
                if (!row.IsNewRow && !ReservationProductGrouping.IsGroupRow(row) && grid.Columns.Contains("Reserva")) {
                    string reservationId = Convert.ToString(row.Cells["Reserva"].Value);
                    Reservation reservation;
                    if (byReservation.TryGetValue(reservationId, out reservation) && reservation.Pickup.HasValue) {
                        // The query runs over a single day, from the pickup date to the same date.
                        var occurrences = CalendarEventRules.Occurrences(events, reservation.Pickup.Value.Date, reservation.Pickup.Value.Date);
                        if (occurrences.Count > 0) occurrencesById[reservationId] = occurrences;
                    }
                }
            }
            calendarEventIndicator.SetEvents(occurrencesById);
        }
        /// <summary>
        /// Column widths in pixels, chosen by column name. Any name not listed gets 110.
        /// </summary>
        static int DefaultWidth(string n) { return n == "Incluye" ? 240 : (n == "Prod Desc." || n == "Descripción simplificada" || n == "Contract Name") ? 250 : (n == "Retiro" || n == "Devolución" ? 152 : (n == "Nombre" || n == "Apellido" || n == "Vendedor" ? 155 : (n == "Moneda" ? 95 : (n == "Tipo" || n == "Class" || n == "Days Reserved" || n == "%Diff" ? 85 : (n == "Reserva" ? 125 : ((n == "Seat Price" || n == "Total Price" || n == "Daily Rate" || n == "Diff") ? 120 : 110)))))); }
        static bool DefaultVisible(string n) { return true; }
        bool IsProductColumn(int index) { return index >= 0 && index < grid.Columns.Count && (grid.Columns[index].Name == "Prod" || grid.Columns[index].Name == "Producto" || grid.Columns[index].Name == "Incluye"); }
        /// <summary>
        /// Positions are taken from the index in the order array. A name missing from the grid is
        /// skipped but its slot still counts, so the names after it keep their intended places.
        /// </summary>
        void ApplyDefaultOrder() { var order = reportView == "activity" ? ActivityDefaultOrder : DefaultOrder; for (int i = 0; i < order.Length && i < grid.Columns.Count; i++) if (grid.Columns.Contains(order[i])) grid.Columns[order[i]].DisplayIndex = i; }
        /// <summary>
        /// Returns null when no row is current, when the grid has no "Reserva" column, or when the
        /// current row is a product group row. Otherwise it looks the id up in filtered.
        /// </summary>
        Reservation Selected() { if (grid.CurrentRow == null || !grid.Columns.Contains("Reserva") || ReservationProductGrouping.IsGroupRow(grid.CurrentRow)) return null; string id = Convert.ToString(grid.CurrentRow.Cells["Reserva"].Value); return filtered.FirstOrDefault(r => r.Id == id); }
        void ShowSelection(bool open)
        {
            Reservation r = Selected(); if (r == null) { ClearReservationDetail(); return; }
            // Opening the panel leaves about 480 pixels for the detail and never shrinks the grid
            // below Panel1MinSize.
            if (open) { split.Panel2Collapsed = false; UpdateNavigationMetrics(); split.SplitterDistance = Math.Max(split.Panel1MinSize, split.Width - 480); reservationDetailTabs.SelectedIndex = 0; }
            detail.Text = ReservationCardText.Summary(r, catalog.IncludedCoverages(r.Prefix), seatPriceIndicator.GetComparison(r.Id));
            // The key joins the id, product, source file, sheet, row and report date with the
            // unit-separator character. Two rows with the same id from different sources therefore
            // get different summary keys.
            string summaryKey = string.Join("\u001F", r.Id, r.ProductCode, r.SourceFile, r.SourceSheet, r.SourceRow.ToString(CultureInfo.InvariantCulture), r.ReportDate.HasValue ? r.ReportDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "");
            reservationCoverageSummary.ShowSelection(r.Id, r.ProductCode, r.Prefix, summaryKey);
            UpdateCoverageButtons(r.Prefix);
        }
        /// <summary>
        /// Rebuilds the coverage buttons for the included codes of a product prefix. Codes are
        /// trimmed and deduplicated ignoring case.
        /// </summary>
        void UpdateCoverageButtons(string prefix)
        {
            var codes = clientConfiguration.GetCoverageChoices(prefix, false)
                .Where(value => value.Included && !string.IsNullOrWhiteSpace(value.Code))
                .Select(value => value.Code.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Each code is length-prefixed, so code boundaries cannot be confused. For example,
            // prefix "AB" with codes "X" and "YZ" gives "AB", the separator, then "1:X", the
            // record separator and "2:YZ". An unchanged signature returns before the buttons are
            // rebuilt.
            string signature = (prefix ?? "") + "\u001F" + string.Join("\u001E", codes.Select(code => code.Length + ":" + code));
            if (string.Equals(coverageButtonsSignature, signature, StringComparison.Ordinal)) return;
            DisposeCoverageButtons();
            coverageButtonsSignature = signature;
            foreach (string code in codes)
            {
                Button button = Button(code, (o, e) => ShowCoverageDetails(code), false);
                button.AccessibleName = "Ver qué incluye " + code;
                button.AccessibleDescription = "Muestra la explicación de " + code + " dentro de esta reserva.";
                termButtons.Controls.Add(button);
            }
        }
        void DisposeCoverageButtons()
        {
            // The controls are copied first because Clear empties the live collection. Each one is
            // disposed after it has been detached.
            var old = termButtons.Controls.Cast<Control>().ToList();
            termButtons.Controls.Clear();
            foreach (Control control in old) control.Dispose();
        }
        void ShowCoverageDetails(string code)
        {
            if (Selected() == null || string.IsNullOrWhiteSpace(code)) return;
            reservationDetailTabs.SelectedIndex = 0;
            reservationCoverageSummary.ShowCoverageDetails(catalog.GlossaryText(code));
        }
        void ClearReservationDetail()
        {
            detail.Clear();
            reservationCoverageSummary.ClearSelection();
            DisposeCoverageButtons();
            // Resetting the signature makes the next UpdateCoverageButtons rebuild its buttons
            // even for the same prefix.
            coverageButtonsSignature = null;
        }
        /// <summary>
        /// ShowSelection(false) already clears the detail when nothing is selected, so this check
        /// only returns earlier in that case.
        /// </summary>
        void RefreshReservationDetail()
        {
            Reservation r=Selected();if(r==null){ClearReservationDetail();return;}
            ShowSelection(false);
        }
        /// <summary>
        /// Switches to tab 2 and returns if the tab control did not accept the change. Otherwise it
        /// opens the glossary sub-tab and, for a non-null code, selects the first term row whose
        /// Sigla matches and shows that code's glossary text.
        /// </summary>
        void OpenGlossary(string code) { tabs.SelectedIndex = 2; if (tabs.SelectedIndex != 2) return; catalogTabs.SelectedIndex = 1; if (code != null) { foreach (DataGridViewRow row in terms.Rows) if (Convert.ToString(row.Cells["Sigla"].Value) == code) { terms.CurrentCell = row.Cells[0]; break; } glossaryDetail.Text = catalog.GlossaryText(code); } terms.Focus(); }
        /// <summary>
        /// Holding loading true means none of the individual resets filters the rows. The single
        /// ApplyFilters call at the end filters once and returns to page 0.
        /// </summary>
        void ClearFilters() { loading = true; search.Clear(); foreach (ComboBox f in filters.Values) f.SelectedIndex = 0; from.Checked = false; to.Checked = false; loading = false; ApplyFilters(); }
        Dictionary<string, ViewColumn> CaptureView()
        {
            // Starting from the saved columns keeps the preferences of columns that are not in the
            // current grid. Columns that are present overwrite their entries with the live width,
            // visibility and display index.
            Dictionary<string, ViewColumn> d = activeViewState != null && activeViewState.Columns != null ? new Dictionary<string, ViewColumn>(activeViewState.Columns, StringComparer.Ordinal) : new Dictionary<string, ViewColumn>(StringComparer.Ordinal);
            foreach (DataGridViewColumn c in grid.Columns) d[c.Name] = new ViewColumn { Width = c.Width, Visible = c.Visible, Index = c.DisplayIndex };
            return d;
        }
        /// <summary>
        /// Moves a saved column preference to a new name only when no preference exists under that
        /// name yet, so an existing entry for the new name is kept.
        /// </summary>
        static void RenameColumnPreference(Dictionary<string, ViewColumn> columns, string oldName, string newName) { if (columns.ContainsKey(oldName) && !columns.ContainsKey(newName)) { columns[newName] = columns[oldName]; columns.Remove(oldName); } }
    }
}
