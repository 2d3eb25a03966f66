/*
 * Runs two import flows from the main form and defines a dialog for reviewing an import batch. The
 * shared-configuration flow lets the user pick a saved copy, downloads it, confirms a summary of
 * its counts and applies it through ImportClientConfiguration, with the busy state cleared in
 * finally. The report flow reads an .xlsx file on a worker thread and hands the batch to
 * ReportImportForm before AcceptImportedReport stores it. ImportForm recomputes store.Preview
 * whenever the reference date changes and only closes with OK after store.Commit accepts the
 * batch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Data.OleDb;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ReservasLocal {
public sealed partial class MainForm : Form {
    public async Task ImportSharedConfigurationAsync() {
        // Records whether SharedConfigurationBusy(true) has run, so finally only undoes a busy
        // state this call set; returns before that point leave it false.
        bool snapshotBusy = false;
        try {
            // A null "before" loads the newest page; the service pages the size the picker expects.
            Func<int?, Task<SharedConfigurationPage>> loader = ListSharedConfigurations;
            string entryId;
            using (var picker = new SharedConfigurationPickerDialog(loader)) {
                // When SharedConfigurationPickerDialogPresenter is assigned, it replaces
                // ShowDialog and supplies the result, which is then checked the same way.
                var choice = SharedConfigurationPickerDialogPresenter == null
                    ? picker.ShowDialog(this)
                    : SharedConfigurationPickerDialogPresenter(picker);
                if (choice != DialogResult.OK) return;
                // Read inside the using block, while the picker has not yet been disposed.
                entryId = picker.SelectedEntryId;
            }
            // A blank selection ends quietly, before any busy state is set.
            if (String.IsNullOrWhiteSpace(entryId)) return;
            SharedConfigurationBusy(true);
            snapshotBusy = true;
            var chosen = await SharedClient.DownloadAsync(entryId);
            // A missing download or document becomes an exception, so the catch below shows it as
            // a warning instead of applying anything.
            if (chosen == null || chosen.Document == null) throw new InvalidOperationException("La copia seleccionada no contiene una configuración válida.");
            var doc = chosen.Document;
            var preview = "Copia: " + chosen.Description + "\nFecha local: " + SharedConfigurationPickerDialog.LocalDate(chosen.CreatedAtUtc).ToString("g") + "\n\nSe aplicarán " + doc.Views.Count + " vistas, " + doc.Options.Count + " opciones de inclusión y " + doc.Products.Count + " productos personalizados. Se guardará y verificará un respaldo de la configuración anterior. Las reservas y los pisos se conservan.\n\n¿Importar esta copia?";
            // Button2 (No) is the default, so pressing Enter declines; returning here still runs
            // finally and clears the busy state.
            if (MessageBox.Show(this, preview, "Importar configuración", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            var result = ImportClientConfiguration(doc);
            // When ImportClientConfiguration returns null, no status text or message is shown
            // here.
            if (result != null) {
                cloudStatus.Text = "Configuración importada de la copia compartida: " + chosen.Description + " (" + SharedConfigurationPickerDialog.LocalDate(chosen.CreatedAtUtc).ToString("g") + ").";
                MessageBox.Show(this, "Configuración importada.\n\nRespaldo anterior: " + result.BackupPath, "Configuración importada", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        } catch (Exception ex) {
            MessageBox.Show(this, ex.Message, "No se pudo importar la configuración", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        } finally {
            if (snapshotBusy) SharedConfigurationBusy(false);
        }
    }

    public async Task Import() {
        using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Excel de reservas (*.xlsx)|*.xlsx", Title = "Seleccionar reporte de reservas", CheckFileExists = true }) {
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try {
            // The form is disabled while the file is read so the user cannot start a second import
            // meanwhile.
            UseWaitCursor = true;
            Enabled = false;
            // ReadReport runs on the thread pool so the UI stays responsive during parsing.
            ReportBatch batch = await Task.Run(() => XlsxImporter.ReadReport(dialog.FileName, null));
            // Re-enabled before the modal preview opens; finally repeats this reset for the case
            // where ReadReport throws.
            UseWaitCursor = false;
            Enabled = true;
            using (ReportImportForm preview = new ReportImportForm(store, catalog, batch)) {
                if (preview.ShowDialog(this) == DialogResult.OK) { AcceptImportedReport(preview.Result); MessageBox.Show(this, "Reporte guardado. Las observaciones de ambas hojas quedan asociadas al mismo lote.", "Importación", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }
        } catch (Exception ex) { MessageBox.Show(this, ex.Message, "No se pudo importar", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { UseWaitCursor = false; Enabled = true; }
        }
    }

    /// <summary>
    /// async void because it is an event handler; exceptions from RunAsync are not caught in this
    /// method.
    /// </summary>
    private async void MainForm_Shown(object sender, EventArgs e) { await startupUpdates.RunAsync(ShowAvailableUpdate); }
}
public sealed class ViewColumn { public int Width; public bool Visible; public int Index; }
#region Confirmación de importación
/// <summary>
/// Modal review of an ImportBatch: shows file details, a reference-date picker, a store-computed
/// summary and up to 100 rows, and commits the batch on confirmation.
/// </summary>
public sealed class ImportForm : Form {
    readonly Store store; readonly ImportBatch batch; Button confirm; RichTextBox summary = new RichTextBox();
    public ImportForm(Store s, ImportBatch b) {
        store = s; batch = b; Text = "Revisar importación"; Width = 1050; Height = 720;
        MinimumSize = new Size(850, 600); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10);
        TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(15), RowCount = 4 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 55)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 160)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);
        root.Controls.Add(new Label { Text = "Archivo: " + b.FileName + "\nHoja original detectada: " + b.Sheet + " · " + b.Rows.Count + " registros válidos leídos", Dock = DockStyle.Fill }, 0, 0);
        FlowLayoutPanel dateRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
        dateRow.Controls.Add(new Label { Text = "Fecha de referencia del reporte:", AutoSize = true, Margin = new Padding(0, 5, 10, 0) });
        // When the file declares a date, the picker is checked and disabled; otherwise it starts
        // unchecked and enabled so the user must choose one.
        DateTimePicker date = new DateTimePicker { ShowCheckBox = true, Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy", Width = 160, Checked = b.ReportDate.HasValue, Enabled = !b.ReportDate.HasValue };
        // Only the Value assignment depends on the if; the picker is always added. This runs
        // before the ValueChanged handler is attached, so it does not rewrite the batch.
        if (b.ReportDate.HasValue) date.Value = b.ReportDate.Value; dateRow.Controls.Add(date);
        dateRow.Controls.Add(new Label { Text = b.ReportDate.HasValue ? "Fecha declarada en el archivo." : "Si falta en la fuente, selecciónela expresamente.", AutoSize = true, Margin = new Padding(10, 5, 0, 0) });
        root.Controls.Add(dateRow, 0, 1);
        summary.Dock = DockStyle.Fill; summary.ReadOnly = true; summary.BackColor = Color.FromArgb(246,248,251); summary.BorderStyle = BorderStyle.None;
        root.Controls.Add(summary, 0, 2);
        DataGridView preview = MainForm.MakeGrid(); DataTable table = new DataTable();
        // Prices are decimal and Días and Fila are int, so the grid sorts them numerically and the
        // N2 format below applies to the two price columns.
        foreach (string column in new[] { "Reserva", "Marca", "Producto", "Días", "Seat Price", "Total Price", "Moneda", "Fila" }) table.Columns.Add(column, column == "Seat Price" || column == "Total Price" ? typeof(decimal) : column == "Días" || column == "Fila" ? typeof(int) : typeof(string));
        // Only the first 100 rows are listed; a missing price becomes DBNull so its cell stays
        // empty.
        foreach (Reservation r in batch.Rows.Take(100)) table.Rows.Add(r.Id, r.Brand, r.ProductCode, r.Days, r.SeatPrice.HasValue ? (object)r.SeatPrice.Value : DBNull.Value, r.TotalPrice.HasValue ? (object)r.TotalPrice.Value : DBNull.Value, r.Currency, r.SourceRow);
        preview.DataSource = table;
        foreach (DataGridViewColumn column in preview.Columns) {
            column.Width = column.Name == "Fila" || column.Name == "Días" ? 65 : 125;
            if (column.ValueType == typeof(decimal)) { column.DefaultCellStyle.Format = "N2"; column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; }
        }
        root.Controls.Add(preview, 0, 3);
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
        confirm = new Button { Text = "Confirmar importación", Width = 210, Height = 32 };
        // A commit with CanCommit false or one that throws both keep the dialog open and refresh
        // the summary; only an accepted commit closes with OK.
        confirm.Click += delegate { try { ImportPreview result = store.Commit(batch); if (!result.CanCommit) { MessageBox.Show(this, String.Join("\n", result.Errors), "Importación rechazada", MessageBoxButtons.OK, MessageBoxIcon.Warning); RefreshSummary(); return; } DialogResult = DialogResult.OK; Close(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Importación rechazada", MessageBoxButtons.OK, MessageBoxIcon.Warning); RefreshSummary(); } };
        Button cancel = new Button { Text = "Cancelar", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
        actions.Controls.Add(confirm); actions.Controls.Add(cancel); Controls.Add(actions); CancelButton = cancel;
        // Copies the chosen date (or null when unchecked) to the batch and every reservation in
        // it, then reruns the preview because validation depends on it.
        date.ValueChanged += delegate { batch.ReportDate = date.Checked ? date.Value.Date : (DateTime?)null; foreach (Reservation r in batch.Rows) r.ReportDate = batch.ReportDate; RefreshSummary(); };
        // Called once up front so the summary and confirm.Enabled reflect the batch before the
        // user acts.
        RefreshSummary(); SmallScreenLayout.Attach(this, root, new Size(834, 511));
    }
    /// <summary>
    /// Shows counts and messages from store.Preview and enables confirm only when CanCommit holds.
    /// The warning about a missing reference date is dropped once batch.ReportDate has a value,
    /// even if the store still reports it; errors are never filtered.
    /// </summary>
    void RefreshSummary() { ImportPreview p = store.Preview(batch); IEnumerable<string> nonBlockingWarnings = p.Warnings.Where(w => !batch.ReportDate.HasValue || !w.StartsWith("El reporte no declara fecha de referencia", StringComparison.Ordinal)); summary.Text = "Nuevas: " + p.NewCount + "     Actualizaciones: " + p.UpdatedCount + "     Sin cambios: " + p.UnchangedCount + "     Duplicados: " + p.DuplicateCount + "\n\n" + String.Join("\n", p.Errors.Concat(nonBlockingWarnings)) + "\n\nLa vista previa muestra hasta 100 filas. La validación abarca el archivo completo. No se ejecutan macros ni se importan las filas de la hoja modificada."; confirm.Enabled = p.CanCommit; }
}
#endregion
}
