/*
 * Runs an end-to-end round trip of client configuration. It seeds two fresh SQLite stores with one
 * synthetic reservation each. It then drives MainForm over the source through coverage edits,
 * pending-change prompts, the column picker, export, backup and restore, and imports the exported
 * file into a form over the target. Finally it reopens the target store to confirm that the
 * imported settings persisted. Every assertion goes through Check, which throws on the first
 * failure and otherwise records its message. Private fields and methods are reached by reflection,
 * and Pump lets the message loop process events between steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace ReservasLocal {
public static class ClientConfigurationIntegrationTests {
    /// <summary>
    /// Fixed clock passed to every MainForm as a delegate and used by Seed for the pickup, return
    /// and reference dates, so results never depend on the real date.
    /// </summary>
    private static readonly DateTime Day = new DateTime(2026, 10, 5);

    public static Dictionary<string, object> Run(string catalogPath, string dataDir) {
        List<string> checks = new List<string>();
        Directory.CreateDirectory(dataDir);
        string sourcePath = Path.Combine(dataDir, "source.sqlite"), targetPath = Path.Combine(dataDir, "target.sqlite");
        string exportPath = Path.Combine(dataDir, "client-config.json");
        // Later checks call Single() on the reservations and read grid row 0, so any existing
        // database contents would break the expectations.
        if (File.Exists(sourcePath) || File.Exists(targetPath)) throw new IOException("La integración F08 requiere bases nuevas.");
        // Both stores stay open for both form sessions; the target file is opened again at the
        // end, after this block disposes it.
        using (Store source = new Store(sourcePath), target = new Store(targetPath)) {
            Seed(source, "F08-SOURCE"); Seed(target, "F08-TARGET");
            Catalog catalog = new Catalog(catalogPath);
            ClientConfigurationService sourceService = new ClientConfigurationService(source, catalog);
            // GPS is added to the saved options before the form opens, so the editor builds a GPS
            // checkbox that the test can tick.
            List<ClientCoverageOption> options = sourceService.Load().Options;
            options.Add(new ClientCoverageOption { Code = "GPS" });
            sourceService.SaveOptions(options);
            using (MainForm form = new MainForm(source, catalog, sourcePath, () => Day)) {
                Show(form);
                DataGridView grid = Field<DataGridView>(form, "grid"), products = Field<DataGridView>(form, "products");
                ProductCoverageEditor editor = Field<ProductCoverageEditor>(form, "productCoverageEditor");
                // Auto-confirms the save prompt so no modal dialog blocks the run.
                editor.SavePrompt = (owner, prefix) => true;
                Call(form, "NavigateTo", "products"); SelectProduct(products, "AW");
                Pump(form); Check(checks, editor.CurrentPrefix == "AW", "seleccionar el producto de la grilla abre su editor por prefijo");
                Dictionary<string, CheckBox> coverageBoxes = Field<Dictionary<string, CheckBox>>(editor, "checks");
                coverageBoxes["CDW"].Checked = true;
                coverageBoxes["KM LIBRE"].Checked = false;
                coverageBoxes["GPS"].Checked = true;
                FindButton(editor, "Guardar cambios").PerformClick(); Pump(form);
                // TAX is not touched and keeps its loaded state, so the expected "CDW, TAX, GPS"
                // relies on it already being included, with KM LIBRE cleared.
                Check(checks, Convert.ToString(grid.Rows[0].Cells["Incluye"].Value) == "CDW, TAX, GPS", "guardar el checklist actualiza Incluye en la grilla de reservas");
                Reservation row = source.GetReservations().Single();
                Check(checks, catalog.Summary(row).Contains("Selección del cliente: CDW, TAX, GPS") && Field<RichTextBox>(form, "productDetail").Text.Contains("Seleccionada por el cliente"),
                    "tooltip y ficha comparten la selección guardada del cliente");
                Check(checks, (decimal)grid.Rows[0].Cells["Seat Price"].Value == 100m && (decimal)grid.Rows[0].Cells["Total Price"].Value == 500m, "editar inclusiones conserva precios y tipos numéricos");
                // The checkbox dictionary is fetched again after each save or product selection,
                // so the test edits whatever set the editor currently holds.
                coverageBoxes = Field<Dictionary<string, CheckBox>>(editor, "checks"); coverageBoxes["TAX"].Checked = false;
                // With Cancel, leaving Products must be refused: the selected tab stays
                // productsTab and the unsaved TAX change remains pending.
                editor.PendingPrompt = owner => ProductCoveragePendingDecision.Cancel;
                Call(form, "NavigateTo", "tools");
                Check(checks, Field<TabControl>(form, "tabs").SelectedTab == Field<TabPage>(form, "productsTab") && editor.HasPendingChanges, "cancelar la salida de Productos conserva el borrador y la sección");
                // With Discard, navigation proceeds and the draft is dropped, while the stored TAX
                // choice stays included.
                editor.PendingPrompt = owner => ProductCoveragePendingDecision.Discard;
                Call(form, "NavigateTo", "tools");
                Check(checks, !editor.HasPendingChanges && sourceService.GetCoverageChoices("AW", false).Single(c => c.Code == "TAX").Included, "descartar el borrador permite navegar sin reescribir elecciones guardadas");
                Call(form, "NavigateTo", "next60");
                // Snapshot of column names by DisplayIndex, taken so the picker's move can be
                // shown to stay a draft until it is applied.
                string[] expectedOrder = grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.Name).ToArray();
                using (ColumnPickerForm picker = new ColumnPickerForm(grid)) {
                    picker.MoveColumn("Incluye", 0);
                    Check(checks, grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.Name).SequenceEqual(expectedOrder), "mover una columna en el borrador no cambia la grilla");
                    // CallExact resolves the method by exact parameter types; Call matches only
                    // name and argument count and throws through Single if several overloads share
                    // both.
                    CallExact(form, "ApplyColumnSelection", new Type[] { typeof(Dictionary<string, bool>), typeof(IList<string>) }, picker.GetVisibility(), picker.GetColumnOrder());
                }
                Check(checks, grid.Columns["Incluye"].DisplayIndex == 0, "Aplicar combina visibilidad y orden del selector");
                // Width, visibility and search text are changed before SaveView. The export is
                // then expected to keep the layout but not the search text.
                grid.Columns["Seat Price"].Width = 500; grid.Columns["Total Price"].Visible = false;
                Field<TextBox>(form, "search").Text = "F08-SOURCE"; Call(form, "SaveView");
                Check(checks, form.ExportClientConfiguration(exportPath) && File.Exists(exportPath), "Herramientas usa la exportación de la configuración actual");
                string exported = File.ReadAllText(exportPath);
                Check(checks, !exported.Contains("F08-SOURCE") && !exported.Contains("SelectedReservationId") && !exported.Contains("Filters"), "el archivo portable excluye búsqueda, identidad de reserva y filtros");
                // The backup is taken while CDW is still included, so a successful restore must
                // bring CDW back.
                string backup = Path.Combine(dataDir, "restore-source.sqlite"); source.Backup(backup);
                // CDW is cleared and saved, and then TAX is cleared without saving, so both the
                // store and the editor differ from the backup.
                Call(form, "NavigateTo", "products"); SelectProduct(products, "AW"); coverageBoxes = Field<Dictionary<string, CheckBox>>(editor, "checks"); coverageBoxes["CDW"].Checked = false;
                FindButton(editor, "Guardar cambios").PerformClick(); coverageBoxes = Field<Dictionary<string, CheckBox>>(editor, "checks"); coverageBoxes["TAX"].Checked = false;
                editor.PendingPrompt = owner => ProductCoveragePendingDecision.Cancel;
                // With Cancel, the restore returns false, the TAX draft survives and the store
                // still has CDW excluded.
                Check(checks, !form.RestoreClientBackup(backup) && editor.HasPendingChanges && !sourceService.GetCoverageChoices("AW", false).Single(c => c.Code == "CDW").Included, "cancelar restauración conserva base y borrador de inclusiones");
                editor.PendingPrompt = owner => ProductCoveragePendingDecision.Discard;
                Check(checks, form.RestoreClientBackup(backup), "restaurar un respaldo SQLite recarga la configuración del cliente");
                SelectProduct(products, "AW"); coverageBoxes = Field<Dictionary<string, CheckBox>>(editor, "checks");
                // After restore, the checklist, grid and summary must all show the backup's CDW,
                // TAX, GPS in the same form instance.
                Check(checks, coverageBoxes["CDW"].Checked && coverageBoxes["TAX"].Checked && Convert.ToString(grid.Rows[0].Cells["Incluye"].Value) == "CDW, TAX, GPS" &&
                    catalog.Summary(source.GetReservations().Single()).Contains("CDW, TAX, GPS"), "checklist, grilla y tooltip coinciden con la configuración restaurada sin reiniciar");
                form.Close();
            }

            // A separate Catalog is built for the target, so the second form does not share the
            // Catalog object the source form used.
            Catalog targetCatalog = new Catalog(catalogPath);
            using (MainForm form = new MainForm(target, targetCatalog, targetPath, () => Day)) {
                Show(form);
                // The import must leave a backup file of the target's previous configuration at
                // the returned path.
                ClientConfigurationImportResult imported = form.ImportClientConfiguration(ClientConfigurationService.ReadFile(exportPath));
                DataGridView grid = Field<DataGridView>(form, "grid");
                Check(checks, imported != null && File.Exists(imported.BackupPath), "importar desde Herramientas conserva un respaldo de la configuración anterior");
                Check(checks, grid.Columns["Incluye"].DisplayIndex == 0 && !grid.Columns["Total Price"].Visible && grid.Columns["Seat Price"].Width == 500, "el segundo equipo aplica orden, visibilidad y anchura importados");
                // Reserva must stay F08-TARGET: the import changes inclusions and layout but keeps
                // the target's own reservations.
                Check(checks, Convert.ToString(grid.Rows[0].Cells["Reserva"].Value) == "F08-TARGET" && Convert.ToString(grid.Rows[0].Cells["Incluye"].Value) == "CDW, TAX, GPS",
                    "la importación actualiza inclusiones conservando las reservas propias del segundo equipo");
                Call(form, "NavigateTo", "products");
                DataGridView products = Field<DataGridView>(form, "products");
                SelectProduct(products, "AW");
                ProductCoverageEditor editor = Field<ProductCoverageEditor>(form, "productCoverageEditor");
                Dictionary<string, CheckBox> coverageBoxes = Field<Dictionary<string, CheckBox>>(editor, "checks");
                Check(checks, coverageBoxes["GPS"].Checked && coverageBoxes["CDW"].Checked && !coverageBoxes["KM LIBRE"].Checked, "el checklist del segundo equipo refleja la personalización importada");
                // Grouping by "Mercado" adds group rows to the products grid. Selecting one must
                // clear CurrentPrefix and disable saving instead of editing a product.
                Field<ProductGroupingController>(form, "productGrouping").SelectedGrouping = "Mercado";
                Pump(form);
                DataGridViewRow groupingRow = products.Rows.Cast<DataGridViewRow>().First(r => Field<ProductGroupingController>(form, "productGrouping").IsGroupRow(r));
                products.CurrentCell = groupingRow.Cells[0];
                Pump(form);
                Check(checks, editor.CurrentPrefix == null && !FindButton(editor, "Guardar cambios").Enabled, "una fila de agrupación no edita un producto ficticio");
                // Screenshots are written into dataDir next to the databases.
                form.SaveScreenshot(Path.Combine(dataDir, "configuration-products.png"));
                Call(form, "NavigateTo", "tools");
                form.SaveScreenshot(Path.Combine(dataDir, "configuration-tools.png"));
                form.Close();
            }
        }

        // Reopening the disposed target store with a new form checks that the imported column
        // order and inclusions were persisted, not just held in memory.
        using (Store target = new Store(targetPath))
        using (MainForm form = new MainForm(target, new Catalog(catalogPath), targetPath, () => Day)) {
            Show(form);
            DataGridView grid = Field<DataGridView>(form, "grid");
            Check(checks, grid.Columns["Incluye"].DisplayIndex == 0 && Convert.ToString(grid.Rows[0].Cells["Incluye"].Value) == "CDW, TAX, GPS",
                "reabrir la aplicación conserva columnas y personalización importadas");
            form.Close();
        }
        Dictionary<string, object> result = new Dictionary<string, object>();
        // passed is always true here, because any failing check has already thrown.
        result["passed"] = true; result["checks"] = checks; result["count"] = checks.Count;
        return result;
    }

    /// <summary>
    /// Commits one confirmed reservation as a Next 60 Days batch. Its raw map mirrors the typed
    /// fields as spreadsheet strings, and the file name and hash derive from id, so the two stores
    /// get different source files.
    /// </summary>
    private static void Seed(Store store, string id) {
        string file = id + ".xlsx", hash = CoreCodec.Hash(file);
        Dictionary<string, string> raw = new Dictionary<string, string>();
        raw["Reservation#"] = id; raw["Prod Code"] = "AW5PY"; raw["Brand Desc"] = "Synthetic"; raw["Days Reserved"] = "5";
        raw["Seat Price"] = "100"; raw["Total Price"] = "500"; raw["Currency CD"] = "USD"; raw["Status Desc"] = "Confirmed"; raw["Member Num"] = "000123";
        Reservation row = new Reservation {
            Id = id, Brand = "Synthetic", ProductCode = "AW5PY", ProductDescription = "SYNTHETIC", VehicleClass = "ECAR", Currency = "USD",
            Days = 5, SeatPrice = 100m, TotalPrice = 500m, Pickup = Day.AddDays(1), ReturnDate = Day.AddDays(6), SourceFile = file,
            SourceSheet = "Next 60 Days", SourceRow = 2, Raw = raw
        };
        ReportBatch report = new ReportBatch {
            FileName = file, FileHash = hash,
            Next60 = new ImportBatch { FileName = file, FileHash = hash, Sheet = "Next 60 Days", Rows = new List<Reservation> { row } },
            ModifiedPresent = false
        };
        report.SetReferenceDate(Day);
        // Throws if the store reports that the batch cannot be committed, so a seeding failure
        // stops the run before any UI step.
        if (!store.CommitReport(report).CanCommit) throw new InvalidOperationException("No se pudo crear el reporte sintético.");
    }

    private static void SelectProduct(DataGridView grid, string prefix) {
        // First throws if no row has the given prefix, so a missing product fails loudly.
        DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["Prefijo"].Value) == prefix);
        grid.CurrentCell = row.Cells["Prefijo"];
        Pump(grid);
    }

    private static void Show(Form form) { form.Show(); Pump(form); }
    /// <summary>
    /// Events are drained both before layout and after refresh, so handlers queued by layout or
    /// painting also run before the next assertion.
    /// </summary>
    private static void Pump(Control control) { Application.DoEvents(); control.PerformLayout(); control.Refresh(); Application.DoEvents(); }
    private static T Field<T>(object value, string name) {
        // Finds public or private instance fields; a wrong name yields null and GetValue then
        // throws NullReferenceException.
        FieldInfo field = value.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return (T)field.GetValue(value);
    }
    private static void Call(object value, string name, params object[] args) {
        // Single throws when no method, or more than one, has this name and argument count.
        var method = value.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Single(m => m.Name == name && m.GetParameters().Length == args.Length);
        method.Invoke(value, args); Application.DoEvents();
    }
    private static void CallExact(object value, string name, Type[] types, params object[] args) {
        MethodInfo method = value.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, types, null);
        method.Invoke(value, args); Application.DoEvents();
    }
    private static Button FindButton(Control root, string text) {
        // Depth-first search that returns the first button whose text matches exactly, or null
        // when none does.
        Button button = root as Button; if (button != null && button.Text == text) return button;
        foreach (Control child in root.Controls) { Button found = FindButton(child, text); if (found != null) return found; }
        return null;
    }
    /// <summary>
    /// Messages are appended only after success, so the returned list is the ordered record of
    /// passed checks.
    /// </summary>
    private static void Check(List<string> checks, bool passed, string message) { if (!passed) throw new InvalidOperationException("F08 integración: " + message); checks.Add(message); }
}
}
