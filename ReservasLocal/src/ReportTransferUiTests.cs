/*
 * Runs an end-to-end UI check of reservation grouping by product, per-view column export and the
 * export-then-open flow against a fresh SQLite store seeded with synthetic rows. Run drives a real
 * MainForm through reflection on its private fields and methods, and swaps its dialog, writer,
 * process and message hooks for counting lambdas. Every assertion goes through Check, which throws
 * on the first failure, so the returned dictionary only exists when all checks passed. Snapshot
 * encodings are captured before the UI work and compared afterwards. A second form instance then
 * confirms persisted preferences, and a bare grid exercises cell copying.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace ReservasLocal
{
    public static class ReportTransferUiTests
    {
        /// <summary>
        /// Fixed reference date used for the batch, for the synthetic pickup and return dates, and
        /// as the form's clock, so date-dependent views give the same results on every run.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 10, 5);
        public static Dictionary<string, object> Run(string catalogPath, string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            string path = Path.Combine(dataDir, "grouping.sqlite");
            // Refusing an existing file keeps rows or saved view preferences from an earlier run
            // from changing the exact counts asserted below.
            if (File.Exists(path)) throw new IOException("Se requiere una base nueva.");
            List<string> checks = new List<string>();
            using (var store = new Store(path))
            {
                // Next 60 Days gets 237 rows: indexes 0–114 are PF (115 rows), 115–219 are AW (105
                // rows) and 220–236 are PR (17 rows). These counts drive the group totals asserted
                // later.
                var next = Enumerable.Range(0, 237).Select(i => Row(i, i < 115 ? "PF" : i < 220 ? "AW" : "PR", "Next 60 Days")).ToList();
                // Modified Yesterday reuses indexes 0–36, so its ids overlap the first 37 Next 60
                // ids. Rows 0–14 are PF (15 rows) and rows 15–36 are AW (22 rows), which gives
                // exactly two groups.
                var modified = Enumerable.Range(0, 37).Select(i => Row(i, i < 15 ? "PF" : "AW", "Modified Yesterday")).ToList();
                const string file = "synthetic.xlsx"; var hash = CoreCodec.Hash(file);
                var batch = new ReportBatch { FileName = file, FileHash = hash, Next60 = new ImportBatch { FileName = file, FileHash = hash, Sheet = "Next 60 Days", Rows = next }, ModifiedPresent = true, Modified = new ImportBatch { FileName = file, FileHash = hash, Sheet = "Modified Yesterday", Rows = modified } }; batch.SetReferenceDate(Day);
                var preview = store.CommitReport(batch);
                Check(checks, preview.CanCommit && preview.Next60Count == 237 && preview.ModifiedCount == 37, "lote aislado con dos conjuntos e identidades compartidas");
                // Encoded snapshot of the stored Next60Days rows, compared after the form is
                // closed to prove that display and export did not rewrite stored data.
                string[] before = store.GetReportReservations(preview.ReportId, "Next60Days").Select(ReportSnapshotCodec.Encode).ToArray();
                var catalog = new Catalog(catalogPath);
                var configurationService = new ClientConfigurationService(store, catalog);
                using (var form = new MainForm(store, catalog, path, () => Day))
                {
                    Show(form);
                    var grid = Field<DataGridView>(form, "grid");
                    var combo = Field<ComboBox>(form, "reservationGrouping");
                    // Grouping starts off (index 0), and the grid shows a plain page of 100
                    // reservations out of 237.
                    Check(checks, grid.Rows.Count == 100 && combo.SelectedIndex == 0, "agrupación optativa, página inicial conserva 100 reservas");
                    combo.SelectedIndex = 1; Pump(form);
                    // With grouping on, AW sorts first. Its header row plus 100 data rows make 101
                    // grid rows. The header shows the filtered AW total of 105, not the 100 rows
                    // on the page.
                    Check(checks, grid.Rows.Count == 101 && DataRows(grid).Count() == 100 && Groups(grid).Single().Contains("AW") && Groups(grid).Single().Contains("105"), "grupo AW aparece antes de sus 100 reservas y el contador refleja las 105 filtradas sin sumar el encabezado");
                    Check(checks, DataRows(grid).All(r=>Convert.ToString(r.Cells["Prod"].Value)=="AW"), "grupo global aplicado antes de paginar");
                    // Page index 1 is the second page. It holds the remaining 5 AW rows and then
                    // 95 PF rows. That yields two headers, and the PF header still reports its
                    // global 115.
                    Set(form, "page", 1); Call(form, "RenderPage"); Pump(form);
                    Check(checks, DataRows(grid).Count() == 100 && Groups(grid).Count() == 2 && Groups(grid).First().Contains("AW") && Groups(grid).Last().Contains("PF") && Groups(grid).Last().Contains("115"), "segunda página continúa AW y abre PF mostrando su total global de 115, no sólo las filas de esa página");
                    var visible = DataRows(grid).Select(r=>Convert.ToString(r.Cells["Reserva"].Value)).ToArray();
                    Check(checks, visible.Distinct().Count() == 100, "sin duplicados entre grupos de una página");
                    // Selecting a data row first and showing it fills the detail pane. The next
                    // step can then prove that moving onto a group header clears both the
                    // selection and the detail text.
                    var dataRow = DataRows(grid).First(); grid.CurrentCell = dataRow.Cells["Reserva"]; Call(form, "ShowSelection", true);
                    var groupRow = grid.Rows.Cast<DataGridViewRow>().First(ReservationProductGrouping.IsGroupRow);
                    grid.CurrentCell = groupRow.Cells["Reserva"]; Pump(form);
                    Check(checks, Call(form, "Selected") == null && Field<RichTextBox>(form, "detail").Text.Length == 0, "título de grupo no abre ficha de reserva");
                    // The private sort fields are set directly and filters are reapplied, so the
                    // first page must come out in descending Total Price order within the leading
                    // group.
                    Set(form, "sortKey", "Total Price"); Set(form, "descending", true); Call(form, "ApplyFilters"); Pump(form);
                    var values = DataRows(grid).Select(r=>(decimal)r.Cells["Total Price"].Value).ToArray();
                    Check(checks, values.SequenceEqual(values.OrderByDescending(v=>v)), "orden descendente preservado dentro del primer grupo");
                    var filters = Field<Dictionary<string, ComboBox>>(form, "filters");
                    // Filtering to PF5PY leaves one group of 115 rows, still paged at 100.
                    filters["Producto"].SelectedItem = "PF5PY"; Pump(form);
                    Check(checks, Groups(grid).Single().Contains("PF") && Groups(grid).Single().Contains("115") && DataRows(grid).Count() == 100, "filtro actualiza grupo y conteo, conserva paginación");
                    filters["Producto"].SelectedIndex = 0; Pump(form);
                    // Hides all but three columns and reorders them. SaveView persists this
                    // layout, and ExportVisibleColumns must return that exact visible order for
                    // next60.
                    foreach (DataGridViewColumn c in grid.Columns) c.Visible = c.Name == "Prod" || c.Name == "Reserva" || c.Name == "Diff";
                    grid.Columns["Prod"].DisplayIndex = 0; grid.Columns["Diff"].DisplayIndex = 1; grid.Columns["Reserva"].DisplayIndex = 2;
                    Call(form, "SaveView");
                    Check(checks, form.ExportVisibleColumns(configurationService.Export(96), "next60", preview.ReportId).SequenceEqual(new[] { "Prod", "Diff", "Reserva" }), "export visible respeta selección y orden de Próximos 60");
                    // The activity view holds the 37 Modified rows and has its own grouping
                    // setting, which starts off regardless of the next60 choice.
                    Call(form, "NavigateTo", "activity"); Pump(form);
                    Check(checks, combo.SelectedIndex == 0 && grid.Rows.Count == 37, "Modified tiene preferencia independiente");
                    combo.SelectedIndex = 1; Pump(form);
                    Check(checks, Groups(grid).Count() == 2 && DataRows(grid).Count() == 37, "Modified agrupa sus propias observaciones");
                    foreach (DataGridViewColumn c in grid.Columns) c.Visible = c.Name == "Reserva" || c.Name == "Total Price";
                    grid.Columns["Total Price"].DisplayIndex = 0; grid.Columns["Reserva"].DisplayIndex = 1;
                    Call(form, "SaveView");
                    Check(checks, form.ExportVisibleColumns(configurationService.Export(96), "activity", preview.ReportId).SequenceEqual(new[] { "Total Price", "Reserva" }), "Modified exporta sus columnas visibles y orden propios");
                    // The exported document must be schema 2 and carry GroupByProd per view: on
                    // for next60 and activity, off for cumulative.
                    var document = configurationService.Export(96);
                    Check(checks, document.SchemaVersion == 2 && document.Views["next60"].GroupByProd && document.Views["activity"].GroupByProd && !document.Views["cumulative"].GroupByProd, "esquema v2 portable conserva agrupación por vista");
                    // Encode and then Decode must round-trip the grouping flag.
                    var roundTrip = ClientConfigurationService.Decode(ClientConfigurationService.Encode(document));
                    Check(checks, roundTrip.Views["next60"].GroupByProd, "JSON v2 ida y vuelta conserva agrupación");
                    // Simulates an older schema-1 document by clearing every grouping flag and
                    // downgrading the version. After import and reload, the current view must come
                    // back ungrouped.
                    foreach (var view in roundTrip.Views.Values) view.GroupByProd = false;
                    roundTrip.SchemaVersion = 1; configurationService.Import(roundTrip, 96);
                    Call(form, "LoadView"); Call(form, "ApplyFilters");
                    Check(checks, combo.SelectedIndex == 0 && Groups(grid).Count() == 0, "importar configuración v1 sigue admitido y recupera vista sin agrupar");
                    // Re-enables grouping on activity and then on next60. Cumulative must show the
                    // selector disabled with no headers, and returning to next60 must restore
                    // index 1.
                    combo.SelectedIndex = 1;
                    Call(form, "NavigateTo", "next60"); combo.SelectedIndex = 1;
                    Call(form, "NavigateTo", "cumulative"); Pump(form);
                    Check(checks, !combo.Enabled && Groups(grid).Count() == 0, "Acumulada permanece sin agrupación");
                    Call(form, "NavigateTo", "next60"); Pump(form);
                    Check(checks, combo.SelectedIndex == 1, "volver a Próximos 60 restaura agrupación");
                    Call(form, "NavigateTo", "activity"); Pump(form);
                    var export = Field<Button>(form, "exportReportButton");
                    Check(checks, export.Enabled, "la acción real de exportar está habilitada en Modified");
                    string exportDir = Path.Combine(dataDir, "export-open-flow"); Directory.CreateDirectory(exportDir);
                    string outputPath = Path.Combine(exportDir, "synthetic.xlsx");
                    // Counters and the flow list record which export stages ran and in what order.
                    // Each scenario below swaps only the hooks it needs.
                    int optionCalls = 0, saveCalls = 0, writerCalls = 0, launchCalls = 0;
                    var flow = new List<string>(); var messages = new List<Tuple<string,string,MessageBoxIcon>>();
                    // First scenario: cancelling the options dialog must stop before the save
                    // dialog, the writer or the launcher are reached.
                    form.ReportExportOptionsDialogPresenter = dialog => { optionCalls++; return DialogResult.Cancel; };
                    form.ReportWorkbookSaveDialogPresenter = dialog => { saveCalls++; dialog.FileName = outputPath; return DialogResult.OK; };
                    form.ReportWorkbookWriter = (targetStore, id, destinationPath, targetCatalog, columns) => { writerCalls++; flow.Add("write"); File.WriteAllText(destinationPath, "synthetic workbook"); return new ReportWorkbookExportResult { ModifiedCount = 37 }; };
                    form.ReportWorkbookProcessStarter = start => { launchCalls++; flow.Add("open"); };
                    form.ReportExportMessagePresenter = (message, title, icon) => messages.Add(Tuple.Create(message, title, icon));
                    export.PerformClick(); Pump(form);
                    Check(checks, optionCalls == 1 && saveCalls == 0 && writerCalls == 0 && launchCalls == 0, "cancelar opciones detiene el flujo antes del selector, escritura y apertura");
                    // Second scenario: options are accepted but the save dialog is cancelled, so
                    // nothing is written or launched.
                    form.ReportExportOptionsDialogPresenter = dialog => { optionCalls++; return DialogResult.OK; };
                    form.ReportWorkbookSaveDialogPresenter = dialog => { saveCalls++; return DialogResult.Cancel; };
                    export.PerformClick(); Pump(form);
                    Check(checks, saveCalls == 1 && writerCalls == 0 && launchCalls == 0, "cancelar guardar no escribe ni abre el archivo");
                    form.ReportWorkbookSaveDialogPresenter = dialog => { saveCalls++; dialog.FileName = outputPath; return DialogResult.OK; };
                    // The writer returns a warning. The form must request the open after the
                    // write, and must report the warning only after that request.
                    form.ReportWorkbookWriter = (targetStore, id, destinationPath, targetCatalog, columns) => { writerCalls++; flow.Add("write"); File.WriteAllText(destinationPath, "synthetic workbook"); return new ReportWorkbookExportResult { ModifiedCount = 37, Warning = "advertencia sintética" }; };
                    bool launchRequestValid = false;
                    // The launch request must use shell execution with a rooted path that resolves
                    // to outputPath, and the file must already hold the writer's content when the
                    // launcher is called.
                    form.ReportWorkbookProcessStarter = start => { launchCalls++; flow.Add("open"); launchRequestValid = start.UseShellExecute && Path.IsPathRooted(start.FileName) && string.Equals(Path.GetFullPath(start.FileName), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase) && File.Exists(start.FileName) && File.ReadAllText(start.FileName) == "synthetic workbook"; };
                    export.PerformClick(); Pump(form);
                    Check(checks, launchRequestValid, "la aplicación asociada recibe el XLSX absoluto ya guardado mediante shell");
                    Check(checks, writerCalls == 1 && launchCalls == 1 && flow.SequenceEqual(new[] { "write", "open" }), "el clic real escribe antes de abrir y no presenta una confirmación bloqueante de éxito");
                    Check(checks, messages.Count == 1 && messages[0].Item1 == "advertencia sintética" && flow.Last() == "open", "la advertencia de exportación se informa después de solicitar la apertura");
                    messages.Clear();
                    int launchesBefore = launchCalls;
                    // A throwing writer must produce one error message carrying the exception
                    // text, and the launcher must not be called.
                    form.ReportWorkbookWriter = (targetStore, id, destinationPath, targetCatalog, columns) => { writerCalls++; throw new IOException("fallo sintético al escribir"); };
                    export.PerformClick(); Pump(form);
                    Check(checks, launchCalls == launchesBefore && messages.Count == 1 && messages[0].Item1 == "fallo sintético al escribir" && messages[0].Item2 == "No se pudo exportar el lote", "un fallo de escritura muestra error y no inicia la aplicación asociada");
                    messages.Clear();
                    form.ReportWorkbookWriter = (targetStore, id, destinationPath, targetCatalog, columns) => { writerCalls++; File.WriteAllText(destinationPath, "synthetic workbook"); return new ReportWorkbookExportResult { ModifiedCount = 37 }; };
                    // A throwing launcher is called once. The message must include the full saved
                    // path and the exception text, under the "Archivo guardado" title.
                    form.ReportWorkbookProcessStarter = start => { launchCalls++; throw new InvalidOperationException("asociación no disponible"); };
                    export.PerformClick(); Pump(form);
                    Check(checks, launchCalls == launchesBefore + 1 && messages.Count == 1 && messages[0].Item1.Contains(Path.GetFullPath(outputPath)) && messages[0].Item1.Contains("asociación no disponible") && messages[0].Item2 == "Archivo guardado", "un fallo de apertura informa que el XLSX guardado permanece disponible sin repetir la exportación");
                    messages.Clear();
                    string realOutputPath = Path.Combine(exportDir, "real-export.xlsx");
                    bool realWorkbookValid = false;
                    form.ReportWorkbookSaveDialogPresenter = dialog => { dialog.FileName = realOutputPath; return DialogResult.OK; };
                    // Clearing the writer hook makes the export go through the form's own writer.
                    // The launcher then validates the produced file as a real XLSX package, and no
                    // message may appear.
                    form.ReportWorkbookWriter = null;
                    form.ReportWorkbookProcessStarter = start => { launchCalls++; realWorkbookValid = start.UseShellExecute && string.Equals(Path.GetFullPath(start.FileName), Path.GetFullPath(realOutputPath), StringComparison.OrdinalIgnoreCase) && IsValidWorkbook(start.FileName); };
                    export.PerformClick(); Pump(form);
                    Check(checks, launchCalls == launchesBefore + 2 && realWorkbookValid && messages.Count == 0, "el clic real completa WriteModified, valida el XLSX resultante y luego solicita su apertura una sola vez");
                    // All hooks are reset before the screenshots so the form is left in its normal
                    // state.
                    form.ReportExportOptionsDialogPresenter = null; form.ReportWorkbookSaveDialogPresenter = null; form.ReportWorkbookWriter = null; form.ReportWorkbookProcessStarter = null; form.ReportExportMessagePresenter = null;
                    form.SaveScreenshot(Path.Combine(dataDir, "reservas-agrupadas.png"));
                    Call(form, "NavigateTo", "tools"); form.SaveScreenshot(Path.Combine(dataDir, "transferencias-herramientas.png"));
                    form.Close();
                }
                // Compared only after the form is disposed, so it covers everything the UI did,
                // including exports.
                Check(checks, before.SequenceEqual(store.GetReportReservations(preview.ReportId, "Next60Days").Select(ReportSnapshotCodec.Encode)), "presentación/exportación de columnas no altera snapshots");
                // A new form over the same store must reload the grouping choice last saved for
                // next60.
                using (var form = new MainForm(store, new Catalog(catalogPath), path, () => Day))
                {
                    Show(form);
                    Check(checks, Field<ComboBox>(form, "reservationGrouping").SelectedIndex == 1, "reinicio conserva agrupación por Prod");
                    form.Close();
                }
                using (var form = new Form())
                using (var grid = MainForm.MakeGrid())
                {
                    form.Controls.Add(grid);
                    // A standalone grid fed with the first grouped page of the Next 60 rows tests
                    // the clipboard behaviour without MainForm. The copied text is captured
                    // through the callback instead of the system clipboard.
                    grid.DataSource = ReservationProductGrouping.Page(ReservationTable.Build(next, next, catalog), "Reserva", false, 0, 100, true);
                    string copied = null;
                    ReservationCellClipboard.Attach(grid, text => copied = text);
                    form.Show(); Pump(form);
                    var groupRow = grid.Rows.Cast<DataGridViewRow>().First(ReservationProductGrouping.IsGroupRow);
                    var groupCell = groupRow.Cells["Reserva"];
                    grid.CurrentCell = groupCell;
                    // Clicking a group header must not call the copy callback or move the current
                    // cell.
                    InvokeCellMouseClick(grid, groupCell);
                    Check(checks, copied == null && ReferenceEquals(grid.CurrentCell, groupCell), "encabezado de grupo no copia ni reemplaza la selección");
                    var reservationRow = grid.Rows.Cast<DataGridViewRow>().First(row => !ReservationProductGrouping.IsGroupRow(row));
                    var copyCell = reservationRow.Cells["Total Price"];
                    // The expected text is the cell's formatted value under the current culture,
                    // not the raw decimal.
                    var expectedCopy = Convert.ToString(copyCell.FormattedValue, CultureInfo.CurrentCulture);
                    grid.CurrentCell = copyCell;
                    InvokeCellMouseClick(grid, copyCell);
                    Check(checks, copied == expectedCopy && ReferenceEquals(grid.CurrentCell, copyCell), "clic en reserva copia sólo el texto formateado y conserva la celda seleccionada");
                    form.Close();
                }
            }
            return new Dictionary<string, object> { { "passed", true }, { "checks", checks }, { "count", checks.Count } };
        }
        /// <summary>
        /// Builds one synthetic reservation. For example, i = 7 with prefix "AW" gives id
        /// "F09-0007", product "AW5PY", TotalPrice 108 and SourceRow 9. Member Num is filled only
        /// for even i.
        /// </summary>
        private static Reservation Row(int i, string prefix, string sheet)
        {
            string id = "F09-" + i.ToString("D4");
            return new Reservation { Id = id, Brand = "Synthetic", ProductCode = prefix + "5PY", ProductDescription = "SYNTHETIC", VehicleClass = "ECAR", Currency = "USD", Days = 5, SeatPrice = 100, TotalPrice = 101 + i, Pickup = Day.AddDays(1), ReturnDate = Day.AddDays(6), SourceFile = "synthetic.xlsx", SourceSheet = sheet, SourceRow = i + 2, Raw = new Dictionary<string, string> { { "Reservation#", id }, { "Prod Code", prefix + "5PY" }, { "Status Desc", "Confirmed" }, { "Member Num", i % 2 == 0 ? "000123" : "" } } };
        }
        /// <summary>
        /// Rows that are not group headers, i.e. the reservations shown on the current page.
        /// </summary>
        private static IEnumerable<DataGridViewRow> DataRows(DataGridView grid) { return grid.Rows.Cast<DataGridViewRow>().Where(r => !ReservationProductGrouping.IsGroupRow(r)); }
        /// <summary>
        /// Header labels only; Label is expected to return null for reservation rows, which the
        /// filter drops.
        /// </summary>
        private static IEnumerable<string> Groups(DataGridView grid) { return grid.Rows.Cast<DataGridViewRow>().Select(ReservationProductGrouping.Label).Where(x => x != null); }
        /// <summary>
        /// Reads a private instance field by exact name. A wrong name makes GetField return null,
        /// and the call then throws NullReferenceException.
        /// </summary>
        private static T Field<T>(object target, string name) { return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target); }
        private static void Set(object target, string name, object value) { target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value); }
        /// <summary>
        /// Picks the private method by name and argument count. Single throws if no method matches,
        /// or if two overloads share that count.
        /// </summary>
        private static object Call(object target, string name, params object[] args) { return target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args); }
        private static void Show(Form form) { form.Show(); Pump(form); }
        /// <summary>
        /// Processes queued window messages, forces layout and a repaint, then processes messages
        /// again so handlers raised during the repaint have also run before assertions.
        /// </summary>
        private static void Pump(Control control) { Application.DoEvents(); control.PerformLayout(); control.Refresh(); Application.DoEvents(); }
        /// <summary>
        /// Raises the grid's protected click handler for a left single click at offset (2,2) inside
        /// the cell, without real mouse input, and then flushes any resulting messages.
        /// </summary>
        private static void InvokeCellMouseClick(DataGridView grid, DataGridViewCell cell) { var e = new DataGridViewCellMouseEventArgs(cell.ColumnIndex, cell.RowIndex, 2, 2, new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0)); typeof(DataGridView).GetMethod("OnCellMouseClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { e }); Application.DoEvents(); }
        /// <summary>
        /// Returns false for a missing or empty file, or when a required package part is absent.
        /// Malformed XML in a part throws from LoadXml instead of returning false.
        /// </summary>
        private static bool IsValidWorkbook(string path)
        {
            if (!File.Exists(path) || new FileInfo(path).Length == 0) return false;
            string[] required = { "[Content_Types].xml", "_rels/.rels", "xl/workbook.xml", "xl/_rels/workbook.xml.rels", "xl/worksheets/sheet1.xml", "xl/styles.xml" };
            using (FileStream stream = File.OpenRead(path))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (string item in required)
                {
                    ZipArchiveEntry entry = archive.GetEntry(item); if (entry == null) return false;
                    using (var reader = new StreamReader(entry.Open())) { var xml = new XmlDocument(); xml.LoadXml(reader.ReadToEnd()); }
                }
            }
            return true;
        }
        /// <summary>
        /// Throws with the check's label on the first false value, so a failed run reports which
        /// expectation broke. Passed labels accumulate in order.
        /// </summary>
        private static void Check(List<string> checks, bool value, string label) { if (!value) throw new InvalidOperationException(label); checks.Add(label); }
    }
}
