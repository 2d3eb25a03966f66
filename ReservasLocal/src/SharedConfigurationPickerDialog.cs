/*
 * A modal list that fetches shared configurations in pages through the loadPage delegate and
 * closes with OK once an entry is picked. Showing the form starts the first load unless a load has
 * already been requested. Each page is appended to the list, and the cursor it returns feeds the
 * next Cargar más request. The loading flag, nextBefore and SelectedEntryId together decide, in
 * UpdateState, which buttons are enabled and whether the wait cursor shows. RefreshContentMetrics
 * reruns on size, font and layout changes to fit the columns and the viewport's minimum content
 * size.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ReservasLocal
{
    /// <summary>
    /// Lists the shared configurations page by page, newest first, and closes with OK once one is
    /// chosen; the caller reads SelectedEntryId and downloads that copy itself.
    /// </summary>
    internal sealed class SharedConfigurationPickerDialog : Form
    {
        /// <summary>
        /// Called with null for the first page and with the previous page's NextBefore for each
        /// later page.
        /// </summary>
        private readonly Func<int?, Task<SharedConfigurationPage>> loadPage;
        private readonly ListView entries = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, AccessibleName = "Configuraciones compartidas disponibles" };
        private readonly Label heading = new Label { Text = "Configuraciones disponibles", AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold), Dock = DockStyle.Fill, AccessibleName = "Configuraciones disponibles" };
        private readonly Label explanation = new Label { Text = "Elija la copia compartida que desea importar. Las más recientes aparecen primero; Cargar más muestra las anteriores. Antes de aplicarla verá un resumen y se guardará un respaldo de la configuración actual.", AutoSize = false, Dock = DockStyle.Fill, MinimumSize = new Size(0, 52), Margin = new Padding(0, 6, 0, 12) };
        private readonly Label status = new Label { AutoSize = true, ForeColor = Color.DimGray, Dock = DockStyle.Fill, AccessibleName = "Estado del historial" };
        private readonly Button importButton = new Button { Text = "Importar copia seleccionada", AutoSize = true, Enabled = false, AccessibleName = "Importar copia seleccionada" };
        private readonly Button loadMoreButton = new Button { Text = "Cargar más", AutoSize = true, Enabled = false, AccessibleName = "Cargar más configuraciones" };
        private readonly Button cancelButton = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
        private SmallScreenViewport viewport;
        /// <summary>
        /// A null value means the server reported no older page, which keeps Cargar más disabled.
        /// </summary>
        private int? nextBefore;
        /// <summary>
        /// Set by the first load, so a load started before the form is shown stops the Shown
        /// handler from requesting the first page again.
        /// </summary>
        private bool requested;
        /// <summary>
        /// True while a page request is pending; it blocks further loads and blocks accepting a
        /// selection.
        /// </summary>
        private bool loading;
        private bool refreshingMetrics;

        internal string SelectedEntryId { get; private set; }
        internal ListView EntryList => entries;
        internal Button ImportButton => importButton;
        internal Button LoadMoreButton => loadMoreButton;
        internal Label HeadingLabel => heading;
        internal Label ExplanationLabel => explanation;
        internal SmallScreenViewport Viewport => viewport;

        internal SharedConfigurationPickerDialog(Func<int?, Task<SharedConfigurationPage>> loadPage)
        {
            if (loadPage == null) throw new ArgumentNullException("loadPage");
            this.loadPage = loadPage;
            Text = "Importar configuración";
            AccessibleName = Text;
            AccessibleDescription = "Muestra las configuraciones compartidas en la nube para elegir una e importarla.";
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 470);
            MinimumSize = new Size(640, 400);
            // These widths are only starting values; RefreshContentMetrics replaces all three once
            // the viewport exists.
            entries.Columns.Add("Descripción", 360);
            entries.Columns.Add("Fecha local", 150);
            entries.Columns.Add("Secuencia", 90, HorizontalAlignment.Right);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(18) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(heading, 0, 0);
            layout.Controls.Add(explanation, 0, 1);
            entries.TabIndex = 0;
            layout.Controls.Add(entries, 0, 2);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Margin = new Padding(0, 12, 0, 0) };
            // TabIndex runs from the list to Cargar más, Importar and then Cancelar, while
            // RightToLeft flow places them visually in the reverse order.
            cancelButton.TabIndex = 3;
            importButton.TabIndex = 2;
            loadMoreButton.TabIndex = 1;
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(importButton);
            buttons.Controls.Add(loadMoreButton);
            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            bottom.Margin = new Padding(0, 10, 0, 0);
            bottom.Controls.Add(status, 0, 0);
            bottom.Controls.Add(buttons, 0, 1);
            layout.Controls.Add(bottom, 0, 3);
            Controls.Add(layout);
            // Same 620×330 base content size as the save dialog, grown in RefreshContentMetrics.
            viewport = SmallScreenLayout.Attach(this, layout, new Size(620, 330));
            // Each of these events can change the wrapped explanation's height or the list's
            // width. Layout can fire again while a refresh is running, which is why
            // RefreshContentMetrics guards against reentry.
            SizeChanged += delegate { RefreshContentMetrics(); };
            FontChanged += delegate { RefreshContentMetrics(); };
            explanation.SizeChanged += delegate { RefreshContentMetrics(); };
            explanation.FontChanged += delegate { RefreshContentMetrics(); };
            entries.FontChanged += delegate { RefreshContentMetrics(); };
            layout.Layout += delegate { RefreshContentMetrics(); };
            // Events raised inside Attach returned early because viewport was still null, so this
            // is the first pass that does real work.
            RefreshContentMetrics();
            entries.SelectedIndexChanged += delegate
            {
                // MultiSelect is off, so the count is 0 or 1. Clearing the selection resets the id
                // to null, which disables Importar.
                SelectedEntryId = entries.SelectedItems.Count == 1 ? entries.SelectedItems[0].Tag as string : null;
                UpdateState();
            };
            // ItemActivate fires on double-click or Enter on an item and takes the same path as
            // the Importar button.
            entries.ItemActivate += delegate { TryAcceptSelection(); };
            importButton.Click += delegate { TryAcceptSelection(); };
            // Failures are shown in the status label inside LoadPageAsync, so none escape these
            // async handlers. Nothing is requested before the dialog is shown.
            loadMoreButton.Click += async delegate { await LoadMoreAsync(); };
            // Shown fires once, so this is the only automatic request; later pages come only from
            // Cargar más.
            Shown += async delegate { if (!requested) await LoadFirstPageAsync(); };
            AcceptButton = importButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// ToLocalTime reads an Unspecified kind as UTC, as the service's dates are.
        /// </summary>
        internal static DateTime LocalDate(DateTime utc)
        {
            // A value whose kind is already Local is returned unchanged, so only UTC or
            // Unspecified values shift.
            return utc.ToLocalTime();
        }

        internal Task LoadFirstPageAsync()
        {
            // The list, selection and cursor are reset so that the first page is requested with a
            // null cursor and nothing from earlier pages remains.
            entries.Items.Clear();
            SelectedEntryId = null;
            nextBefore = null;
            return LoadPageAsync(null);
        }

        internal Task LoadMoreAsync()
        {
            // With no cursor left, this returns an already completed task and makes no request.
            return nextBefore.HasValue ? LoadPageAsync(nextBefore) : Task.FromResult(0);
        }

        /// <summary>
        /// Closes with OK when an entry is selected; the download is left to the caller.
        /// </summary>
        internal bool TryAcceptSelection()
        {
            // Refused while a page is pending or with nothing selected, so Enter through
            // AcceptButton does nothing in those states.
            if (loading || String.IsNullOrEmpty(SelectedEntryId)) return false;
            DialogResult = DialogResult.OK;
            return true;
        }

        private async Task LoadPageAsync(int? before)
        {
            // Ignores repeated clicks while a page is still pending.
            if (loading) return;
            // Both flags are set before the await, and UpdateState then disables both buttons for
            // the length of the request.
            requested = true;
            loading = true;
            UpdateState();
            status.ForeColor = Color.DimGray;
            status.Text = "Cargando configuraciones…";
            try
            {
                // Whether loadPage throws directly or its task faults, the exception lands in the
                // catch below.
                SharedConfigurationPage page = await loadPage(before);
                // BeginUpdate suspends repainting while the page is added; EndUpdate sits in
                // finally so a failure partway through cannot leave the list frozen. Each row
                // shows the description, the local time in the current culture's "g" format and
                // the sequence in invariant digits, and the Tag holds the id that becomes
                // SelectedEntryId.
                entries.BeginUpdate();
                try
                {
                    // The server order is kept: newest first, later pages appended below.
                    foreach (SharedConfigurationEntry entry in page.Items)
                        entries.Items.Add(new ListViewItem(new[] { entry.Description, LocalDate(entry.CreatedAtUtc).ToString("g"), entry.Sequence.ToString(CultureInfo.InvariantCulture) }) { Tag = entry.Id });
                }
                finally { entries.EndUpdate(); }
                // Assigned only after a successful page, so a failed request keeps the old cursor
                // and Cargar más retries the same page.
                nextBefore = page.NextBefore;
                // The empty message depends on the whole list, not the page, so an empty later
                // page after earlier results leaves the status blank.
                status.Text = entries.Items.Count == 0 ? "Todavía no hay configuraciones compartidas." : "";
            }
            catch (Exception ex)
            {
                // Rows already listed stay on screen after a failure; only the status line turns
                // red and shows the exception's message.
                status.ForeColor = Color.Firebrick;
                status.Text = ex.Message;
            }
            finally
            {
                // Runs on success and failure alike, re-enabling the buttons according to the new
                // cursor and selection.
                loading = false;
                UpdateState();
            }
        }

        private void UpdateState()
        {
            // Cargar más needs both an idle dialog and a cursor; Importar needs an idle dialog and
            // a selected id.
            loadMoreButton.Enabled = !loading && nextBefore.HasValue;
            importButton.Enabled = !loading && !String.IsNullOrEmpty(SelectedEntryId);
            UseWaitCursor = loading;
        }

        private void RefreshContentMetrics()
        {
            // Reentrancy guard, as in SharedConfigurationSaveDialog; the viewport is null until
            // SmallScreenLayout.Attach returns.
            if (refreshingMetrics || viewport == null) return;
            refreshingMetrics = true;
            try
            {
                // The value 52 matches the explanation label's MinimumSize height.
                SharedConfigurationSaveDialog.FitWrappedLabel(explanation, 52);
                // Date and sequence columns fit their longest text; the description takes the rest,
                // less room for the list's own vertical scroll bar.
                int dateWidth = TextRenderer.MeasureText("31/12/2026 23:59", entries.Font).Width + 24;
                int sequenceWidth = TextRenderer.MeasureText("Secuencia", entries.Font).Width + 24;
                // Example: a list 700 px wide with a 120 px date column, an 80 px sequence column
                // and a 17 px scroll bar gives 700 − 120 − 80 − 17 − 4 = 479 px. The floor of 160
                // applies only to very narrow lists.
                int descriptionWidth = Math.Max(160, entries.ClientSize.Width - dateWidth - sequenceWidth - SystemInformation.VerticalScrollBarWidth - 4);
                // Widths are assigned only when they differ, so repeated passes from the events
                // above do not resize the columns again.
                if (entries.Columns[0].Width != descriptionWidth) entries.Columns[0].Width = descriptionWidth;
                if (entries.Columns[1].Width != dateWidth) entries.Columns[1].Width = dateWidth;
                if (entries.Columns[2].Width != sequenceWidth) entries.Columns[2].Width = sequenceWidth;
                // The scale is the larger of ContentScale and the font size relative to the 9 pt
                // base. Example: a 13.5 pt font gives 1.5, so the minimum height becomes ceil(330
                // × 1.5) = 495 while the width stays 620.
                float fitScale = Math.Max(SmallScreenLayout.ContentScale(this), Font.SizeInPoints / 9F);
                viewport.SetMinimumContentSize(new Size(620, Math.Max(330, (int)Math.Ceiling(330F * fitScale))));
            }
            finally { refreshingMetrics = false; }
        }
    }
}
