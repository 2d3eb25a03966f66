/*
 * Implements the review step for importing a two-sheet reservation report, plus the data types
 * passed between that screen and the store. ReportImportForm shows a sample of the Next 60 Days
 * and Modified sheets and lets the user supply a reference date when the source declared none.
 * Each date change asks store.PreviewReport again, and that preview alone decides whether Confirm
 * is enabled. Commit checks the latest preview, asks before replacing the current report for the
 * same date, then calls store.CommitReport and closes with OK only when the returned result can
 * commit. ReportBatch pushes its report date down to every sheet and row, and ReportSnapshotCodec
 * turns a Reservation into a string and rejects any payload that does not re-encode to exactly the
 * same text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ReservasLocal
{
    /// <summary>
    /// Modal dialog asking whether exporting the Modified sheet should include every column or only
    /// the ones visible in the view; callers read VisibleOnly after it closes with OK.
    /// </summary>
    sealed class ReportExportOptionsDialog : Form
    {
        /// <summary>
        /// Kept as a field because VisibleOnly reads it; the "all columns" button is unnamed,
        /// checked by default, and shares this parent, so choosing one unchecks the other.
        /// </summary>
        readonly RadioButton visible = new RadioButton
        {
            Text = "Sólo las columnas visibles actualmente",
            AutoSize = true
        };

        /// <summary>
        /// True only when the second option was chosen, so an untouched dialog means all columns.
        /// </summary>
        internal bool VisibleOnly => visible.Checked;

        internal ReportExportOptionsDialog()
        {
            Text = "Columnas para exportar";
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(500, 240);
            MinimumSize = new Size(440, 280);

            // Five rows from top to bottom: prompt, the two options, an explanatory note, and the
            // buttons.
            TableLayoutPanel content = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(16)
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The percent row is the only flexible one, so extra height from resizing goes to the
            // note rather than the buttons.
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(content);

            content.Controls.Add(new Label
            {
                Text = "¿Qué columnas de Modified querés incluir en el Excel?",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 12)
            }, 0, 0);
            content.Controls.Add(new RadioButton
            {
                Text = "Todas las columnas",
                Checked = true,
                AutoSize = true
            }, 0, 1);
            content.Controls.Add(visible, 0, 2);
            content.Controls.Add(new Label
            {
                Text = "Sólo visibles respeta las columnas y el orden de la vista Modified." + Environment.NewLine +
                       "Se exporta toda la hoja Modified del lote, sin filtros ni límites de página.",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 12, 0, 10)
            }, 0, 3);

            // Right-to-left flow puts the first added button, Continuar, at the right edge with
            // Cancelar to its left.
            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft
            };
            // Setting DialogResult on the buttons lets the modal dialog close with that result
            // without click handlers.
            Button accept = new Button { Text = "Continuar", AutoSize = true, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
            actions.Controls.Add(accept);
            actions.Controls.Add(cancel);
            content.Controls.Add(actions, 0, 4);

            AcceptButton = accept;
            CancelButton = cancel;
            SmallScreenLayout.Attach(this, content, new Size(460, 215));
            // Runs once the dialog is displayed, so it fits to the working area of whichever
            // screen the dialog actually appeared on.
            Shown += (o, e) => SmallScreenLayout.FitToWorkingArea(
                this,
                Screen.FromControl(this).WorkingArea);
        }
    }

    /// <summary>
    /// Modal review screen for one ReportBatch; when it closes with OK, Result holds the store's
    /// commit outcome.
    /// </summary>
    public sealed class ReportImportForm : Form
    {
        private readonly Store store;
        private readonly Catalog catalog;
        private readonly ReportBatch batch;
        /// <summary>
        /// Last preview the store returned successfully, or null after a failed preview; Commit
        /// refuses to proceed without a committable one.
        /// </summary>
        private ReportImportPreview latestPreview;
        /// <summary>
        /// Set by every commit attempt, including rejected ones, so read it only when the dialog
        /// returned OK.
        /// </summary>
        public ReportImportPreview Result { get; private set; }

        private readonly DateTimePicker referenceDate = new DateTimePicker();
        private readonly RichTextBox summary = new RichTextBox();
        private readonly Button confirm = new Button();
        private readonly DataGridView nextGrid = MainForm.MakeGrid();
        private readonly DataGridView activityGrid = MainForm.MakeGrid();
        private readonly Label nextNote = new Label();
        private readonly Label activityNote = new Label();

        /// <summary>
        /// All three dependencies are required; a null throws before any control is built.
        /// </summary>
        public ReportImportForm(Store store, Catalog catalog, ReportBatch batch)
        {
            if (store == null) throw new ArgumentNullException("store");
            if (catalog == null) throw new ArgumentNullException("catalog");
            if (batch == null) throw new ArgumentNullException("batch");
            this.store = store;
            this.catalog = catalog;
            this.batch = batch;

            Text = "Revisar carga de reporte";
            Width = 1180;
            Height = 790;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(246, 248, 251);
            DisplayFormats.AttachReservationGrid(nextGrid);
            DisplayFormats.AttachReservationGrid(activityGrid);

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(14),
                ColumnCount = 1,
                RowCount = 4
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Label file = new Label
            {
                Text = "Archivo: " + batch.FileName,
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            layout.Controls.Add(file, 0, 0);

            FlowLayoutPanel dateRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = true,
                Padding = new Padding(0, 8, 0, 0)
            };
            dateRow.Controls.Add(new Label
            {
                Text = "Fecha de referencia:",
                AutoSize = true,
                Margin = new Padding(0, 5, 8, 0)
            });
            referenceDate.Format = DateTimePickerFormat.Custom;
            referenceDate.CustomFormat = "dd/MM/yyyy";
            referenceDate.ShowCheckBox = true;
            referenceDate.Width = 135;
            // The box starts checked if either date is known, and the shown value prefers
            // ReportDate, which may already have been set through SetReferenceDate, over the
            // declared date.
            referenceDate.Checked = batch.ReportDate.HasValue || batch.DeclaredReportDate.HasValue;
            if (batch.ReportDate.HasValue) referenceDate.Value = batch.ReportDate.Value.Date;
            else if (batch.DeclaredReportDate.HasValue) referenceDate.Value = batch.DeclaredReportDate.Value.Date;
            // A declared source date is locked; the picker can only be edited when the source gave
            // no date.
            referenceDate.Enabled = !batch.DeclaredReportDate.HasValue;
            dateRow.Controls.Add(referenceDate);
            dateRow.Controls.Add(new Label
            {
                Text = batch.DeclaredReportDate.HasValue
                    ? "Fecha declarada por la fuente."
                    : "Si la fuente no declara la fecha, indíquela expresamente.",
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(10, 5, 0, 0)
            });
            layout.Controls.Add(dateRow, 0, 1);

            summary.Dock = DockStyle.Fill;
            summary.ReadOnly = true;
            summary.WordWrap = true;
            summary.ScrollBars = RichTextBoxScrollBars.Vertical;
            summary.BorderStyle = BorderStyle.FixedSingle;
            summary.BackColor = Color.White;
            summary.ForeColor = Color.FromArgb(24, 39, 61);
            layout.Controls.Add(summary, 0, 2);

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            TabPage nextPage = new TabPage("Próximos 60 días") { Padding = new Padding(5) };
            TabPage activityPage = new TabPage("Modified") { Padding = new Padding(5) };
            nextNote.Dock = DockStyle.Top;
            nextNote.Height = 32;
            nextNote.TextAlign = ContentAlignment.MiddleLeft;
            nextPage.Controls.Add(nextGrid);
            nextPage.Controls.Add(nextNote);
            // Index 0 puts the grid at the front of the z-order; docking runs in reverse z-order,
            // so the note docks at the top first and the grid fills the space below it.
            nextPage.Controls.SetChildIndex(nextGrid, 0);
            activityNote.Dock = DockStyle.Top;
            activityNote.Height = 42;
            activityNote.TextAlign = ContentAlignment.MiddleLeft;
            activityPage.Controls.Add(activityGrid);
            activityPage.Controls.Add(activityNote);
            activityPage.Controls.SetChildIndex(activityGrid, 0);
            tabs.TabPages.Add(nextPage);
            tabs.TabPages.Add(activityPage);
            layout.Controls.Add(tabs, 0, 3);

            // Docked to the form's bottom outside the layout table, so the buttons stay visible
            // however the table is sized.
            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 8, 0, 0)
            };
            confirm.Text = "Confirmar importación";
            confirm.Width = 190;
            confirm.Height = 32;
            Button cancel = new Button { Text = "Cancelar", Width = 105, Height = 32, DialogResult = DialogResult.Cancel };
            actions.Controls.Add(confirm);
            actions.Controls.Add(cancel);
            Controls.Add(actions);

            SmallScreenLayout.Attach(this, layout, new Size(760, 450));
            AcceptButton = confirm;
            CancelButton = cancel;
            // Grids are filled before the handlers are attached, and they are not refilled later
            // because a date change does not alter the rows.
            FillGrid(nextGrid, batch.Next60 == null ? null : batch.Next60.Rows, nextNote);
            FillGrid(activityGrid, batch.Modified == null ? null : batch.Modified.Rows, activityNote);
            // Without a declared date, the picker's value goes into the batch, and an unchecked
            // box clears it; the preview is asked for again in either case.
            referenceDate.ValueChanged += (o, e) =>
            {
                if (!batch.DeclaredReportDate.HasValue)
                    batch.SetReferenceDate(referenceDate.Checked ? (DateTime?)referenceDate.Value.Date : null);
                RefreshPreview();
            };
            confirm.Click += (o, e) => Commit();
            RefreshActivityNote();
            RefreshPreview();
        }

        /// <summary>
        /// Shows at most the first 100 rows but hands the full list to ReservationTable.Build as
        /// well; null rows count as empty. With 250 rows, the note reads "Vista previa: 100 de 250
        /// filas".
        /// </summary>
        private void FillGrid(DataGridView grid, IEnumerable<Reservation> rows, Label note)
        {
            List<Reservation> all = rows == null ? new List<Reservation>() : rows.ToList();
            List<Reservation> sample = all.Take(100).ToList();
            grid.DataSource = ReservationTable.Build(sample, all, catalog);
            note.Text = all.Count > sample.Count
                ? "Vista previa: " + sample.Count.ToString("N0") + " de " + all.Count.ToString("N0") + " filas. La validación abarca el reporte completo."
                : "Filas de la hoja: " + all.Count.ToString("N0");
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // The two descriptive columns get 230 pixels, Reserva gets 125, and every other
                // column gets 120.
                column.Width = column.Name == "Incluye" || column.Name == "Descripción simplificada" ? 230 :
                    column.Name == "Reserva" ? 125 : 120;
                // Programmatic mode keeps header clicks from sorting the grid on their own.
                column.SortMode = DataGridViewColumnSortMode.Programmatic;
                if (column.ValueType == typeof(decimal))
                {
                    column.DefaultCellStyle.Format = "N2";
                    column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
                // Applied last, so anything it sets on the column overrides the width and decimal
                // format chosen above.
                DisplayFormats.ApplyReservationColumn(column);
            }
        }

        /// <summary>
        /// Sets the Modified tab's note from the batch state; when none of the branches matches,
        /// the row-count text from FillGrid stays.
        /// </summary>
        private void RefreshActivityNote()
        {
            // An absent sheet hides the grid and says no activity will be recorded, which is
            // different from a sheet that is present but empty.
            if (!batch.ModifiedPresent)
            {
                activityNote.Text = "La hoja Modified Yesterday no está incluida en este archivo; no se registrará actividad para este lote.";
                activityGrid.Visible = false;
                return;
            }
            activityGrid.Visible = true;
            // Errors take priority over the empty-sheet message, and a sheet flagged present but
            // missing is treated as an error.
            if (batch.Errors.Count > 0 || batch.Modified == null || batch.Modified.Errors.Count > 0)
            {
                activityNote.Text = "El archivo contiene errores. Revise el detalle de validación antes de importar.";
            }
            else if (batch.Modified == null || batch.Modified.Rows.Count == 0)
            {
                activityNote.Text = "Modified Yesterday está presente con encabezados válidos y sin filas: actividad vacía.";
            }
        }

        /// <summary>
        /// Rebuilds the summary box: local sheet counts and date first, then the store's verdict,
        /// then all errors and warnings.
        /// </summary>
        private void RefreshPreview()
        {
            RefreshActivityNote();
            List<string> lines = new List<string>();
            lines.Add("Próximos 60 días: " + (batch.Next60 == null ? 0 : batch.Next60.Rows.Count).ToString("N0") + " filas.");
            lines.Add(batch.ModifiedPresent
                ? "Modified: " + (batch.Modified == null ? 0 : batch.Modified.Rows.Count).ToString("N0") + " filas."
                : "Modified: hoja ausente.");
            // ReportDate is shown when set; otherwise the user is prompted to pick one.
            if (batch.ReportDate.HasValue)
                lines.Add("Fecha de referencia: " + batch.ReportDate.Value.ToString("dd/MM/yyyy") + ".");
            else
                lines.Add("Seleccione una fecha de referencia si la fuente no la acredita.");

            try
            {
                // Siempre consulta el estado vigente: deshabilitar 'Confirmar'
                // sólo en el cliente deja un archivo inválido (p. ej. ya
                // importado) sin poder destrabarlo hasta reiniciar.
                latestPreview = store.PreviewReport(batch);
                lines.Add("Vista acumulada: " + (latestPreview.CumulativeApplied
                    ? "se puede actualizar con Next 60 Days."
                    : "se conservará sin cambios."));
                if (latestPreview.ActivityDate.HasValue)
                    lines.Add("Fecha de actividad: " + latestPreview.ActivityDate.Value.ToString("dd/MM/yyyy") + ".");
                // Distinguishes re-importing the current report from re-importing one already
                // superseded in the history.
                if (latestPreview.AlreadyImported)
                    lines.Add(latestPreview.IsCurrent
                        ? "Este archivo ya fue importado. Se conserva el lote vigente."
                        : "Este archivo ya está en el historial. No reemplazará ni reactivará una versión anterior; se mostrará el vigente de esa fecha.");
                // Replacement means another report is current for this date; the Confirm button
                // text changes below to signal it.
                if (latestPreview.RequiresReplacement)
                    lines.Add("CORRECCIÓN DEL DÍA: ya existe un reporte vigente para esta fecha: " +
                        latestPreview.CurrentReportFileName + ". Al confirmar se reemplazará; la versión anterior quedará en el historial.");
                // Order in the box: batch errors, batch warnings, then the store preview's errors
                // and warnings.
                lines.AddRange(batch.Errors);
                lines.AddRange(batch.Warnings);
                lines.AddRange(latestPreview.Errors);
                lines.AddRange(latestPreview.Warnings);
                // Enabling follows only the store preview's CanCommit, which counts only its
                // errors; warnings never block.
                confirm.Enabled = latestPreview.CanCommit;
                confirm.Text = latestPreview.RequiresReplacement ? "Confirmar reemplazo…" : "Confirmar importación";
            }
            catch (Exception ex)
            {
                latestPreview = null;
                lines.Add("No se pudo validar la vista previa: " + ex.Message);
                confirm.Enabled = false;
            }
            // Lines are joined with "\n", the separator RichTextBox uses internally.
            summary.Text = string.Join("\n", lines);
        }

        /// <summary>
        /// Final confirmation; every early exit refreshes or leaves the dialog open, so only a
        /// successful commit closes it.
        /// </summary>
        private void Commit()
        {
            try
            {
                long? replaceExistingId = null;
                // No usable preview, for example after a failed query, simply refreshes the
                // summary instead of committing.
                if (latestPreview == null || !latestPreview.CanCommit)
                {
                    RefreshPreview();
                    return;
                }
                if (latestPreview.RequiresReplacement)
                {
                    // No is the default button, so pressing Enter on this prompt does not replace
                    // the current report.
                    if (MessageBox.Show(
                            this,
                            "Ya existe un reporte vigente del " + batch.ReportDate.Value.ToString("dd/MM/yyyy") + ":\n" +
                            latestPreview.CurrentReportFileName + "\n\n" +
                            "¿Usar " + batch.FileName + " como la nueva versión vigente?\n" +
                            "La versión anterior se conservará en el historial.",
                            "Confirmar corrección del reporte",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                        return;
                    // The ID of the report being superseded goes to CommitReport, which receives
                    // null for a plain import.
                    replaceExistingId = latestPreview.CurrentReportId;
                }
                Result = store.CommitReport(batch, replaceExistingId);
                // A rejected commit keeps the dialog open and refreshes, so the summary shows the
                // store's current reasons.
                if (Result == null || !Result.CanCommit)
                {
                    RefreshPreview();
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Exceptions from the store are shown as a rejection, then the preview is
                // refreshed to reflect the new state.
                MessageBox.Show(this, ex.Message, "Importación rechazada",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                RefreshPreview();
            }
        }
    }

    /// <summary>
    /// The two recognised report kind strings; Valid is an exact, case-sensitive match, so null or
    /// any other spelling returns false.
    /// </summary>
    public static class ReportKinds
    {
        public const string Next60Days = "Next60Days";
        public const string ModifiedYesterday = "ModifiedYesterday";
        internal static bool Valid(string kind)
        {
            return kind == Next60Days || kind == ModifiedYesterday;
        }
    }

    /// <summary>
    /// A parsed report file holding its two sheets plus file-level errors and warnings.
    /// </summary>
    public sealed class ReportBatch
    {
        public string FileName;
        public string FileHash;
        public ImportBatch Next60;
        public ImportBatch Modified;
        /// <summary>
        /// Separates "sheet missing from the file" from "sheet present with zero rows"; the form
        /// words the two cases differently.
        /// </summary>
        public bool ModifiedPresent;
        public DateTime? ReportDate;
        public DateTime? DeclaredReportDate;
        internal DateTime? DeclaredActivityDate;
        /// <summary>
        /// A null argument falls back to DeclaredReportDate rather than clearing the date. A value
        /// with a time of 14:30 becomes midnight of that day with Unspecified kind.
        /// </summary>
        public void SetReferenceDate(DateTime? referenceDate)
        {
            ReportDate = referenceDate.HasValue
                ? DateTime.SpecifyKind(referenceDate.Value.Date, DateTimeKind.Unspecified)
                : DeclaredReportDate;
            // Null sheets, null row lists and null rows are skipped; every remaining sheet and row
            // gets the same ReportDate.
            foreach (ImportBatch sheet in new[] { Next60, Modified }.Where(batch => batch != null))
            {
                sheet.ReportDate = ReportDate;
                sheet.DeclaredReportDate = DeclaredReportDate;
                foreach (Reservation row in sheet.Rows ?? new List<Reservation>())
                    if (row != null) row.ReportDate = ReportDate;
            }
        }
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();
    }

    /// <summary>
    /// The store's verdict on a batch, which the form uses for the summary text and for enabling
    /// Confirm.
    /// </summary>
    public sealed class ReportImportPreview
    {
        public ImportPreview Next60Preview;
        public int Next60Count;
        public int ModifiedCount;
        public bool ModifiedPresent;
        public bool AlreadyImported;
        public bool CumulativeApplied;
        public bool RequiresReplacement;
        public bool IsCurrent;
        public long ReportId;
        public long? CurrentReportId;
        public string CurrentReportFileName;
        public DateTime? ActivityDate;
        /// <summary>
        /// Derived from Errors alone, so any warnings still allow committing.
        /// </summary>
        public bool CanCommit { get { return Errors.Count == 0; } }
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();
    }

    /// <summary>
    /// Field bag describing a report already saved in the store.
    /// </summary>
    public sealed class StoredReport
    {
        public long Id;
        public string FileName;
        public string FileHash;
        public string ProcessedAt;
        public DateTime ReportDate;
        public int Next60Count;
        public int ModifiedCount;
        public bool ModifiedPresent;
        public bool CumulativeApplied;
        public bool IsCurrent;
        public DateTime? ActivityDate;
    }

    /// <summary>
    /// Converts a Reservation to a string snapshot and back, and decoding accepts only the exact
    /// text Encode would produce.
    /// </summary>
    internal static class ReportSnapshotCodec
    {
        /// <summary>
        /// The three dates are added to CoreCodec's field set; Dictionary.Add throws if that set
        /// already contains any of those keys.
        /// </summary>
        internal static string Encode(Reservation row)
        {
            Dictionary<string, object> fields = CoreCodec.Fields(row, true);
            fields.Add("CreatedDate", CoreCodec.Date(row.CreatedDate));
            fields.Add("ModifiedDate", CoreCodec.Date(row.ModifiedDate));
            fields.Add("CancelDate", CoreCodec.Date(row.CancelDate));
            return CoreCodec.Serializer().Serialize(fields);
        }

        /// <summary>
        /// An InvalidDataException passes through unchanged, out-of-memory and stack-overflow
        /// errors are rethrown, and any other failure is wrapped with its type name and kept as the
        /// inner exception.
        /// </summary>
        internal static Reservation Decode(string payload)
        {
            try
            {
                return DecodeFields(payload);
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException || ex is StackOverflowException) throw;
                throw new InvalidDataException("Snapshot de reporte inválido (" + ex.GetType().Name + ").", ex);
            }
        }

        /// <summary>
        /// Parses the payload twice: once as a dictionary to read the three dates, and once through
        /// CoreCodec.Decode for all other fields. A missing or null date key reaches ParseDate as
        /// null.
        /// </summary>
        private static Reservation DecodeFields(string payload)
        {
            Dictionary<string, object> fields =
                CoreCodec.Serializer().Deserialize<Dictionary<string, object>>(payload);
            Reservation row = CoreCodec.Decode(payload);
            Func<string, DateTime?> date = key => CoreCodec.ParseDate(
                fields.ContainsKey(key) && fields[key] != null
                    ? System.Convert.ToString(fields[key], CoreCodec.Invariant)
                    : null);
            row.CreatedDate = date("CreatedDate");
            row.ModifiedDate = date("ModifiedDate");
            row.CancelDate = date("CancelDate");
            // Re-encoding must reproduce the payload exactly, so any difference in key order,
            // spacing, extra keys or date formatting rejects it.
            if (Encode(row) != payload)
                throw new InvalidDataException("Snapshot de reporte inválido o no canónico.");
            return row;
        }

        /// <summary>
        /// A round trip through the snapshot format, so the copy carries only the fields Encode
        /// writes, and it throws InvalidDataException if the row does not round-trip exactly.
        /// </summary>
        internal static Reservation Clone(Reservation row)
        {
            return Decode(Encode(row));
        }
    }
}
