/*
 * Builds the imports-history and tools tabs, keeps the products grid and the product coverage
 * editor pointing at the same product, moves client configuration to and from JSON files, and
 * routes between tabs and report views. Reload is the central refresh: it rereads reservations and
 * reports from the store, settles selectedReportId, then rebuilds catalog grouping, report
 * selector, history grid, view rows, filters and home summary in that order. The fields
 * reportView, activeRoute, lastReservationRoute and selectedReportId are shared by all routing
 * methods. While initialNavigation is true, page changes are ignored until
 * RestoreInitialNavigation clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace ReservasLocal
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Three rows: an auto-sized header, the imports grid taking all remaining height, and an
        /// auto-sized action bar; the row styles are added in the same order as the row indices
        /// used below.
        /// </summary>
        private void BuildHistory()
        {
            importsTab = new TabPage("Importaciones") { Padding = new Padding(12), BackColor = Paper };
            tabs.TabPages.Add(importsTab);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var header = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(0, 4, 0, 4) };
            header.Controls.Add(new Label { Text = "Cargas por lote y hoja\nLa actividad conserva las observaciones originales de cada fuente.", AutoSize = true, Margin = new Padding(0, 0, 16, 0) });
            header.Controls.Add(Button("Importar reporte", async (s, e) => await Import(), true));
            layout.Controls.Add(header, 0, 0);
            // Single full-row selection matters because OpenHistoryReport reads the report Id only
            // from CurrentRow.
            imports.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            imports.MultiSelect = false;
            layout.Controls.Add(imports, 0, 1);
            var actions = RowPanel();
            actions.AutoScroll = false;
            actions.AutoSize = true;
            actions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Each action selects the grid's current report and then navigates to a route; with no
            // current row the buttons do nothing.
            actions.Controls.Add(Button("Ver Próximos 60 días", (s, e) => OpenHistoryReport("next60"), false));
            actions.Controls.Add(Button("Ver Modified", (s, e) => OpenHistoryReport("activity"), false));
            actions.Controls.Add(Button("Exportar Modified a Excel", (s, e) => ExportHistoryReport(), false));
            layout.Controls.Add(actions, 0, 2);
            importsTab.Controls.Add(layout);
        }

        /// <summary>
        /// Six auto-sized rows in a layout docked to the top, so the table grows to its contents
        /// instead of filling the tab; this method fills rows 0, 3, 4 and 5 itself.
        /// </summary>
        private void BuildTools()
        {
            toolsTab = new TabPage("Herramientas") { Padding = new Padding(24), BackColor = Paper };
            tabs.TabPages.Add(toolsTab);
            var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 6 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < layout.RowCount; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            toolsTab.Controls.Add(layout);
            layout.Controls.Add(new Label { Text = "Herramientas", AutoSize = true, Padding = new Padding(0, 4, 0, 4), Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Navy, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            BuildCloudConfigurationControls(layout);
            var maintenance = RowPanel();
            maintenance.AutoScroll = false;
            maintenance.AutoSize = true;
            maintenance.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            maintenance.Controls.Add(Button("Crear respaldo", (s, e) => Backup(), false));
            maintenance.Controls.Add(Button("Restaurar respaldo", (s, e) => Restore(), false));
            layout.Controls.Add(maintenance, 0, 3);
            var operations = RowPanel();
            operations.AutoScroll = false;
            operations.AutoSize = true;
            operations.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            operations.Controls.Add(Button("Ayuda", (s, e) => Help(), false));
            layout.Controls.Add(operations, 0, 4);
            layout.Controls.Add(new Label { Text = "La base y los reportes permanecen en este equipo. Cree un respaldo verificado antes de cambiar de equipo.", AutoSize = true, Dock = DockStyle.Fill, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft }, 0, 5);
        }

        /// <summary>
        /// Returns early while RestoreProductSelection is moving the grid, before the editor
        /// exists, or when there is no current row or Prefijo column. Group rows pass a null prefix
        /// to the editor.
        /// </summary>
        private void SelectProductForEditing()
        {
            if (restoringProductSelection || productCoverageEditor == null ||
                products.CurrentRow == null || !products.Columns.Contains("Prefijo")) return;
            var row = products.CurrentRow;
            bool isGroup = productGrouping.IsGroupRow(row);
            string prefix = isGroup ? null
                : Convert.ToString(row.Cells["Prefijo"].Value);
            string previous = productCoverageEditor.CurrentPrefix;
            // When the editor refuses the switch, the grid is moved back to the product the editor
            // still shows. BeginInvoke defers that until the grid has finished its current cell
            // change, because setting CurrentCell from inside that change can throw. Without a
            // window handle BeginInvoke cannot post, so the restore runs at once.
            if (!productCoverageEditor.SelectProduct(prefix))
            {
                if (products.IsHandleCreated)
                    products.BeginInvoke((MethodInvoker)(() => RestoreProductSelection(previous)));
                else RestoreProductSelection(previous);
                return;
            }
            RefreshProductDetail();
        }

        /// <summary>
        /// Finds the first non-group row whose Prefijo matches case-insensitively and makes it
        /// current; if none matches, such as for a null prefix, the selection is left alone.
        /// </summary>
        private void RestoreProductSelection(string prefix)
        {
            if (products.IsDisposed || !products.Columns.Contains("Prefijo")) return;
            // The flag makes SelectProductForEditing ignore the selection change caused below,
            // which would otherwise ask the editor to switch again; finally clears it even if the
            // lookup throws.
            restoringProductSelection = true;
            try
            {
                var row = products.Rows.Cast<DataGridViewRow>().FirstOrDefault(r =>
                    !productGrouping.IsGroupRow(r) && string.Equals(
                        Convert.ToString(r.Cells["Prefijo"].Value), prefix,
                        StringComparison.OrdinalIgnoreCase));
                if (row != null) products.CurrentCell = row.Cells["Prefijo"];
            }
            finally { restoringProductSelection = false; }
        }

        /// <summary>
        /// Group rows show the grouping's description. Product rows get a catalog explanation built
        /// from a placeholder reservation with Days 0 and no raw fields; a prefix the catalog does
        /// not know gets an empty brand.
        /// </summary>
        private void RefreshProductDetail()
        {
            if (products.CurrentRow == null) return;
            if (productGrouping.IsGroupRow(products.CurrentRow))
            {
                productDetail.Text = productGrouping.SelectedGroupDescription(
                    products.CurrentRow);
                return;
            }
            var prefix = Convert.ToString(products.CurrentRow.Cells["Prefijo"].Value);
            var product = catalog.Find(prefix);
            productDetail.Text = catalog.Explain(new Reservation
            {
                ProductCode = prefix,
                Brand = product == null ? "" : product.Brand,
                Days = 0,
                Raw = new Dictionary<string, string>()
            });
        }

        /// <summary>
        /// Filters are reapplied only once viewRows has been loaded by Reload, so this is harmless
        /// before the first load.
        /// </summary>
        private void RefreshClientConfiguration()
        {
            catalog.SetClientConfiguration(clientConfiguration.Load());
            if (viewRows != null) ApplyFilters(false);
            RefreshProductDetail(); RefreshReservationDetail();
        }

        /// <summary>
        /// Horizontal DPI of the form's surface, passed to configuration export and import.
        /// </summary>
        private float ConfigurationDpi()
        {
            using (var graphics = CreateGraphics()) return graphics.DpiX;
        }

        /// <summary>
        /// Returns false without writing when the editor's pending changes are not confirmed.
        /// SaveView runs first so the current view is part of the export. Write errors are not
        /// caught here; ExportConfigurationDialog reports them.
        /// </summary>
        internal bool ExportClientConfiguration(string path)
        {
            if (!productCoverageEditor.ConfirmPendingChanges()) return false;
            SaveView();
            ClientConfigurationService.WriteFile(path,
                clientConfiguration.Export(ConfigurationDpi()));
            return true;
        }

        /// <summary>
        /// Returns null when pending editor changes are not confirmed, leaving everything
        /// unchanged. After the import the catalog is reloaded from the stored configuration.
        /// activeViewState is cleared before LoadView so no view state from before the import is
        /// carried into the reload. Filters, banner, editor and both detail panes are then
        /// refreshed.
        /// </summary>
        internal ClientConfigurationImportResult ImportClientConfiguration(
            ClientConfigurationDocument document)
        {
            if (!productCoverageEditor.ConfirmPendingChanges()) return null;
            SaveView();
            var result = clientConfiguration.Import(document, ConfigurationDpi());
            catalog.SetClientConfiguration(clientConfiguration.Load());
            activeViewState = null;
            LoadView(); ApplyFilters(false); UpdateViewBanner();
            productCoverageEditor.RefreshConfiguration();
            RefreshProductDetail(); RefreshReservationDetail();
            return result;
        }

        private void ExportConfigurationDialog()
        {
            using (var dialog = new SaveFileDialog
            {
                Title = "Exportar configuración a archivo",
                Filter = "Configuración de SyteFen (*.json)|*.json",
                DefaultExt = "json",
                FileName = "Configuracion-SyteFen.json",
                OverwritePrompt = true
            })
            {
                // When a presenter delegate is set it replaces the modal dialog; otherwise the
                // dialog is shown owned by this form.
                DialogResult choice = ConfigurationSaveFileDialogPresenter == null
                    ? dialog.ShowDialog(this)
                    : ConfigurationSaveFileDialogPresenter(dialog);
                if (choice != DialogResult.OK) return;
                try
                {
                    // A false result means the user kept pending changes unconfirmed, so no
                    // confirmation is shown.
                    if (ExportClientConfiguration(dialog.FileName))
                        MessageBox.Show(this, "Configuración guardada. En el otro equipo, use Herramientas → Archivos de configuración… → Importar desde archivo….", "Configuración del cliente", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Any failure, including file write errors, is shown as a warning with the
                    // exception's message.
                    MessageBox.Show(this, ex.Message, "No se pudo guardar la configuración", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void ImportConfigurationDialog()
        {
            using (var dialog = new OpenFileDialog
            {
                Title = "Importar configuración desde archivo",
                Filter = "Configuración de SyteFen (*.json)|*.json",
                CheckFileExists = true,
                Multiselect = false
            })
            {
                DialogResult choice = ConfigurationOpenFileDialogPresenter == null
                    ? dialog.ShowDialog(this)
                    : ConfigurationOpenFileDialogPresenter(dialog);
                if (choice != DialogResult.OK) return;
                try
                {
                    // A read or parse failure throws here and ends up in the warning below. The
                    // summary counts views, inclusion options and custom products so the user sees
                    // the scope before confirming.
                    var document = ClientConfigurationService.ReadFile(dialog.FileName);
                    string summary = "Se aplicará la configuración de " +
                        document.Views.Count + " vistas, " + document.Options.Count +
                        " opciones de inclusión y " + document.Products.Count +
                        " productos personalizados.\n\nReemplaza la configuración del cliente de este equipo. Las reservas y los pisos se conservan. Se guardará un respaldo de la configuración anterior.\n\n¿Importar configuración?";
                    if (MessageBox.Show(this, summary, "Importar configuración",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    // A null result means the import was cancelled at the pending-changes check,
                    // so no success message is shown.
                    var result = ImportClientConfiguration(document);
                    if (result != null)
                        MessageBox.Show(this, "Configuración importada.\n\n" +
                            "Respaldo anterior: " + result.BackupPath,
                            "Configuración del cliente",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "No se pudo importar la configuración",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// The parameterless form preserves the current view.
        /// </summary>
        void Reload() { Reload(true); }

        void Reload(bool preserveView)
        {
            // The view is saved only after startup and only while the reservations tab is shown,
            // so its filters survive the reload.
            if (preserveView && !initialNavigation && tabs.SelectedTab == reservationsTab) SaveView();
            all = store.GetReservations(); reports = store.GetReports();
            // On the first load the current report dated today is selected. If none exists,
            // nothing is selected and waitingForDailyImport is set, which makes UpdateDailyStatus
            // show the missing-report notice.
            if (initialNavigation)
            {
                var todayReport = reports.FirstOrDefault(r => r.IsCurrent &&
                    r.ReportDate.Date == localToday().Date);
                selectedReportId = todayReport == null ? (long?)null : todayReport.Id;
                waitingForDailyImport = todayReport == null;
            }
            else if (!waitingForDailyImport && (!selectedReportId.HasValue ||
                     !reports.Any(r => r.Id == selectedReportId.Value)))
            {
                selectedReportId = DefaultReportId();
            }
            // RestoreInitialNavigation must run before RowsForView, because it sets reportView to
            // next60, which RowsForView reads.
            RefreshCatalog(); RefreshReportSelector(); RefreshHistory();
            if (initialNavigation) RestoreInitialNavigation();
            viewRows = RowsForView(); LoadView();
            RefreshFilterChoices(activeViewState == null ? null : activeViewState.Filters);
            ApplyFilters(false); RefreshHome(); UpdateViewBanner();
        }
        /// <summary>
        /// Maps a filter key to the text shown for a reservation; unknown keys give an empty
        /// string. For Contrato, ContractId X and ContractName Y give "X · Y".
        /// </summary>
        string FilterValue(Reservation r, string key)
        {
            switch (key)
            {
                case "Marca": return r.Brand;
                case "Producto": return r.ProductCode;
                case "Mercado": return catalog.Family(r.Prefix);
                case "Clase": return r.VehicleClass;
                case "Contrato": return r.ContractId + " · " + r.ContractName;
                case "Estado": return RawStatus(r);
                default: return "";
            }
        }
        /// <summary>
        /// Prefers a non-empty "Status Desc" and falls back to "Status", matching keys
        /// case-insensitively by scanning the pairs. A missing key yields a default pair whose
        /// Value is null, hence the final ?? "".
        /// </summary>
        static string RawStatus(Reservation r)
        {
            if (r.Raw == null) return "";
            var value = r.Raw.FirstOrDefault(p => string.Equals(p.Key, "Status Desc", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(value.Value)) return value.Value;
            value = r.Raw.FirstOrDefault(p => string.Equals(p.Key, "Status", StringComparison.OrdinalIgnoreCase));
            return value.Value ?? "";
        }
        void RefreshCatalog()
        {
            productGrouping.Refresh(all);
        }

        /// <summary>
        /// Every column is text, because Add(string) creates string columns. The Modified sheet
        /// state has three cases: Ausente when the sheet was absent, Presente vacía when it was
        /// present with 0 rows, and Presente otherwise.
        /// </summary>
        void RefreshHistory()
        {
            var table = new DataTable();
            foreach (var c in new[] { "Id", "Archivo", "Referencia", "Versión", "Procesado", "Next 60", "Modified Yesterday", "Hoja modificada", "Actividad", "Acumulada" }) table.Columns.Add(c);
            foreach (var report in reports)
            {
                var sheetState = !report.ModifiedPresent ? "Ausente" :
                    report.ModifiedCount == 0 ? "Presente vacía" : "Presente";
                table.Rows.Add(report.Id, report.FileName, report.ReportDate.ToString("dd/MM/yyyy"), report.IsCurrent ? "Vigente" : "Reemplazado", report.ProcessedAt, report.Next60Count, report.ModifiedCount, sheetState, report.ActivityDate.HasValue ? report.ActivityDate.Value.ToString("dd/MM/yyyy") : "No declarada", report.CumulativeApplied ? "Aplicada al importar" : "Conservada");
            }
            imports.DataSource = table;
            SizeColumns(imports);
            foreach (var column in new[] { "Id", "Next 60", "Modified Yesterday" })
                if (imports.Columns.Contains(column)) imports.Columns[column].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Id stays in the table but is hidden, because OpenHistoryReport and the reselection
            // below read it.
            if (imports.Columns.Contains("Id")) imports.Columns["Id"].Visible = false;
            // Re-highlights the selected report's row and makes it current, stopping at the first
            // matching Id.
            if (selectedReportId.HasValue)
                foreach (DataGridViewRow row in imports.Rows)
                    if (Convert.ToInt64(row.Cells["Id"].Value) == selectedReportId.Value)
                    { row.Selected = true; imports.CurrentCell = row.Cells["Archivo"]; break; }
        }
        /// <summary>
        /// Only current reports are offered. The flag is set for the whole rebind, so selection
        /// changes raised by it happen with reportSelectorUpdating true.
        /// </summary>
        void RefreshReportSelector()
        {
            reportSelectorUpdating = true;
            var choices = reports.Where(r => r.IsCurrent).Select(r => new ReportChoice
            {
                Id = r.Id,
                Label = r.ReportDate.ToString("dd/MM/yyyy") + " · " + r.FileName
            }).ToList();
            // DataSource is cleared first so the display and value members are set before the new
            // list is bound.
            reportSelector.DataSource = null;
            reportSelector.DisplayMember = "Label";
            reportSelector.ValueMember = "Id";
            reportSelector.DataSource = choices;
            // FindIndex gives -1 when no report is selected or the selected one is not current,
            // and index -1 leaves the selector with no selection.
            reportSelector.SelectedIndex = choices.FindIndex(r =>
                selectedReportId.HasValue && r.Id == selectedReportId.Value);
            reportSelectorUpdating = false;
        }
        /// <summary>
        /// Three cases: stored reservations but no reports, nothing stored yet, or a summary of the
        /// latest report.
        /// </summary>
        void RefreshHome()
        {
            if (reports.Count == 0 && all.Count > 0)
            {
                homeSummary.Text = "Última carga: datos legados de la consulta acumulada. No hay historial por lote, así que no se puede reconstruir cuándo se creó, modificó o canceló cada reserva."; return;
            }
            if (reports.Count == 0) { homeSummary.Text = "Todavía no hay cargas guardadas. Importa un archivo de reservas para empezar. La actividad futura se conservará por lote y hoja."; return; }
            // Latest is chosen by ordinal comparison of the ProcessedAt text, so those values must
            // sort lexically in time order.
            var last = reports.OrderByDescending(r => r.ProcessedAt, StringComparer.Ordinal).First();
            var modified = !last.ModifiedPresent ? "Modified Yesterday no incluida" :
                last.ModifiedCount == 0 ? "Modified Yesterday presente y vacía" :
                last.ModifiedCount.ToString("N0") + " reservas en Modified Yesterday";
            homeSummary.Text = "Última carga: " + last.FileName + "\nProcesada: " + last.ProcessedAt + " · Próximos 60 días: " + last.Next60Count.ToString("N0") + " reservas · " + modified + (last.ActivityDate.HasValue ? " · Fecha de actividad: " + last.ActivityDate.Value.ToString("dd/MM/yyyy") : "");
        }
        /// <summary>
        /// Cumulative returns a copy of all reservations. Other views need a selected report, and
        /// the activity view also needs that report's Modified sheet to be present; otherwise an
        /// empty list is returned.
        /// </summary>
        List<Reservation> RowsForView()
        {
            if (reportView == "cumulative") return all.ToList();
            if (!selectedReportId.HasValue) return new List<Reservation>();
            var kind = reportView == "activity" ? "ModifiedYesterday" : "Next60Days";
            if (reportView == "activity")
            {
                var selected = SelectedReport();
                if (selected == null || !selected.ModifiedPresent) return new List<Reservation>();
            }
            return store.GetReportReservations(selectedReportId.Value, kind);
        }
        StoredReport SelectedReport()
        {
            if (!selectedReportId.HasValue) return null;
            return reports.FirstOrDefault(r => r.Id == selectedReportId.Value);
        }
        /// <summary>
        /// Prefers the current report dated today; otherwise the latest ReportDate among current
        /// reports, with ties broken by the highest Id. Returns null when no report is current.
        /// </summary>
        long? DefaultReportId()
        {
            var current = reports.Where(r => r.IsCurrent).ToList();
            var newest = current.FirstOrDefault(r => r.ReportDate.Date == localToday().Date)
                ?? current.OrderByDescending(r => r.ReportDate).ThenByDescending(r => r.Id)
                          .FirstOrDefault();
            return newest == null ? (long?)null : newest.Id;
        }
        /// <summary>
        /// The Id comes from the hidden column; a value that does not parse leaves selection and
        /// route unchanged.
        /// </summary>
        void OpenHistoryReport(string route)
        {
            if (imports.CurrentRow == null) return;
            long id;
            if (!long.TryParse(Convert.ToString(imports.CurrentRow.Cells["Id"].Value), out id)) return;
            ChangeSelectedReport(id);
            NavigateTo(route);
        }
        /// <summary>
        /// Moves from a replaced report to the current report with exactly the same ReportDate;
        /// nothing happens when there is no selection or no such current report.
        /// </summary>
        void ShowCurrentRevision()
        {
            var selected = SelectedReport();
            if (selected == null) return;
            var current = reports.FirstOrDefault(r => r.IsCurrent && r.ReportDate == selected.ReportDate);
            if (current != null) ChangeSelectedReport(current.Id);
        }

        /// <summary>
        /// Acts only when the local date differs from the one last shown, for example when the app
        /// stays open past midnight. It is skipped during startup or after disposal.
        /// </summary>
        void RefreshCalendarDay()
        {
            if (initialNavigation || IsDisposed) return;
            var today = localToday().Date;
            if (today == displayedDay) return;
            displayedDay = today;
            UpdateDailyStatus();
        }

        /// <summary>
        /// The today badge shows only for a report dated today outside the cumulative view. Waiting
        /// applies only in the next60 view with nothing selected; it then swaps the grid for the
        /// notice, disables search and the buttons beside currentReportButton, and collapses the
        /// detail panel.
        /// </summary>
        void UpdateDailyStatus()
        {
            var today = localToday().Date;
            var selected = SelectedReport();
            todayBadge.Visible = reportView != "cumulative" && selected != null &&
                selected.ReportDate.Date == today;
            bool waiting = waitingForDailyImport && reportView == "next60" && !selectedReportId.HasValue;
            dailyNotice.Visible = waiting;
            grid.Visible = !waiting;
            search.Enabled = !waiting;
            foreach (var button in currentReportButton.Parent.Controls.OfType<Button>())
                button.Enabled = !waiting;
            UpdateReportTransferControls();
            if (waiting) { split.Panel2Collapsed = true; dailyNotice.BringToFront(); }
            else grid.BringToFront();
            // Layout rows 1, 3, 4 and 6 are hidden while waiting. Rows 1, 4 and 6 also get an
            // absolute height of 0 so they take no space, and go back to AutoSize when not
            // waiting, where that height is ignored. Row 3 keeps its style.
            foreach (int row in new[] { 1, 3, 4, 6 })
            {
                var control = reservationsLayout.GetControlFromPosition(0, row);
                if (control != null) control.Visible = !waiting;
            }
            foreach (int row in new[] { 1, 4, 6 })
            {
                reservationsLayout.RowStyles[row].SizeType = waiting ? SizeType.Absolute : SizeType.AutoSize;
                reservationsLayout.RowStyles[row].Height = 0;
            }
            dailyNoticeText.Text = "Aún no se importó el reporte de hoy (" + today.ToString("dd/MM/yyyy") + ").";
            // The current-revision button appears only when a replaced report is selected outside
            // the cumulative view.
            currentReportButton.Visible = reportView != "cumulative" && selected != null && !selected.IsCurrent;
            reportSelector.Enabled = reportView != "cumulative";
        }

        /// <summary>
        /// Startup always opens the next60 route on tab index 1. The collapsed navigation
        /// preference is applied only when the split container is wider than the width checked
        /// here, and Panel2MinSize is set before the splitter moves. initialNavigation is cleared
        /// last, so the tab change above is ignored by OnPageChanged.
        /// </summary>
        void RestoreInitialNavigation()
        {
            reportView = "next60";
            lastReservationRoute = "next60";
            activeRoute = "next60";
            tabs.SelectedIndex = 1;
            navigation.SetActiveRoute(activeRoute);
            var collapsed = store.GetPreference("navigation.collapsed");
            if (collapsed == "true" && navigationSplit.Width > 466)
            {
                navigationSplit.Panel2MinSize = 400;
                navigation.SetExpanded(false);
                navigationSplit.SplitterDistance = navigation.CollapsedWidth;
            }
            initialNavigation = false;
        }

        static bool IsReportRoute(string route)
        {
            return route == "next60" || route == "activity" || route == "cumulative";
        }

        /// <summary>
        /// Maps the shown tab to its route. The reservations tab returns to the last report route
        /// and reloads its rows, view, filters and banner on every visit, and the calendar
        /// refreshes its events.
        /// </summary>
        void OnPageChanged()
        {
            if (initialNavigation) return;
            if (tabs.SelectedTab == homeTab) activeRoute = "home";
            else if (tabs.SelectedTab == reservationsTab) activeRoute = lastReservationRoute;
            else if (tabs.SelectedTab == productsTab) activeRoute = "products";
            else if (tabs.SelectedTab == floorTab) activeRoute = "floors";
            else if (tabs.SelectedTab == calendarTab) activeRoute = "calendar";
            else if (tabs.SelectedTab == importsTab) activeRoute = "imports";
            else if (tabs.SelectedTab == toolsTab) activeRoute = "tools";
            navigation.SetActiveRoute(activeRoute); SaveNavigation();
            if (tabs.SelectedTab == calendarTab) calendarView.RefreshEvents();
            if (tabs.SelectedTab == reservationsTab)
            {
                viewRows = RowsForView(); LoadView();
                RefreshFilterChoices(activeViewState == null ? null : activeViewState.Filters);
                ApplyFilters(false); UpdateViewBanner();
            }
            UpdateNavigationMetrics();
        }

        /// <summary>
        /// "reservations" stands for the last report route. Report routes need the reservations
        /// tab; if setting SelectedTab leaves another tab shown, the method stops. A different
        /// report view goes through SwitchReportView; the same view only updates the route fields
        /// and saves navigation.
        /// </summary>
        void NavigateTo(string route)
        {
            if (route == "reservations") route = lastReservationRoute;
            if (IsReportRoute(route))
            {
                if (tabs.SelectedTab != reservationsTab)
                {
                    tabs.SelectedTab = reservationsTab;
                    if (tabs.SelectedTab != reservationsTab) return;
                }
                if (reportView != route) SwitchReportView(route);
                else
                {
                    lastReservationRoute = route;
                    activeRoute = route;
                    navigation.SetActiveRoute(route);
                    SaveNavigation();
                }
                return;
            }
            // Any route not listed falls back to the home tab, while activeRoute still stores the
            // route string as given.
            var target = route == "products" ? productsTab : route == "floors" ? floorTab :
                route == "calendar" ? calendarTab :
                route == "imports" ? importsTab : route == "tools" ? toolsTab : homeTab;
            tabs.SelectedTab = target;
            if (tabs.SelectedTab != target) return;
            activeRoute = route;
            navigation.SetActiveRoute(route); SaveNavigation();
        }
    }
}
