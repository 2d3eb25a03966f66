/*
 * A dialog that takes a 1–160 character description and hands it, with an operation id, to a
 * caller-supplied async save delegate, then keeps the returned snapshot and closes with OK. The
 * constructor builds a one-column table (heading, explanation, field label, text box, and a bottom
 * block with the note, status line and buttons) and attaches a SmallScreenLayout viewport to it.
 * Size, font and layout events call RefreshContentMetrics, which grows the wrapped labels and the
 * viewport's minimum content size. The saving flag guards AttemptSaveAsync against re-entry,
 * disables input and blocks closing until the save ends.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ReservasLocal
{
    internal sealed class SharedConfigurationSaveDialog : Form
    {
        /// <summary>
        /// Receives the normalized description and the operation id; a null result is treated as a
        /// failed save.
        /// </summary>
        private readonly Func<string, string, Task<SharedConfigurationSnapshot>> saveAsync;
        private readonly TextBox description = new TextBox { Dock = DockStyle.Fill, MaxLength = 160, AccessibleName = "Nombre o descripción de la configuración" };
        private readonly Label heading = new Label { Text = "Nombre o descripción de la configuración", AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold), Dock = DockStyle.Fill, AccessibleName = "Nombre o descripción de la configuración" };
        private readonly Label explanation = new Label { Text = "La configuración se guardará en la nube y cualquier persona que use el programa podrá verla e importarla por Internet. Cada guardado crea una copia nueva.", AutoSize = false, Dock = DockStyle.Fill, MinimumSize = new Size(0, 52), Margin = new Padding(0, 6, 0, 12) };
        private readonly Label note = new Label { Text = "Solo se comparten columnas, orden, anchuras, agrupación e inclusiones por producto. Las reservas y los pisos permanecen locales.", AutoSize = false, Dock = DockStyle.Fill, MinimumSize = new Size(0, 42), ForeColor = Color.DimGray, Margin = new Padding(0, 0, 0, 8) };
        private readonly Label status = new Label { AutoSize = true, ForeColor = Color.Firebrick, Dock = DockStyle.Fill, AccessibleName = "Estado del guardado" };
        private readonly Button saveButton = new Button { Text = "Guardar configuración", AutoSize = true, AccessibleName = "Guardar configuración" };
        private readonly Button cancelButton = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
        /// <summary>
        /// Stays null until the constructor attaches it, and RefreshContentMetrics does nothing
        /// while it is null.
        /// </summary>
        private SmallScreenViewport viewport;
        private bool saving;
        /// <summary>
        /// Re-entrancy guard: changing a label's MinimumSize can raise SizeChanged or Layout, which
        /// would call RefreshContentMetrics again.
        /// </summary>
        private bool refreshingMetrics;
        /// <summary>
        /// Paired with operationId so that repeated attempts with identical normalized text send
        /// the same id.
        /// </summary>
        private string operationDescription;
        private string operationId;

        internal SharedConfigurationSnapshot SavedSnapshot { get; private set; }
        internal TextBox DescriptionInput
        {
            get { return description; }
        }
        internal Button SaveButton
        {
            get { return saveButton; }
        }
        internal Label StatusLabel
        {
            get { return status; }
        }

        internal Label HeadingLabel
        {
            get { return heading; }
        }
        internal Label ExplanationLabel
        {
            get { return explanation; }
        }
        internal Label NoteLabel
        {
            get { return note; }
        }
        /// <summary>
        /// Null until the first attempt whose description passes normalization.
        /// </summary>
        internal string OperationId
        {
            get { return operationId; }
        }
        internal SmallScreenViewport Viewport
        {
            get { return viewport; }
        }

        internal SharedConfigurationSaveDialog(Func<string, string, Task<SharedConfigurationSnapshot>> saveAsync)
        {
            if (saveAsync == null) throw new ArgumentNullException("saveAsync");
            this.saveAsync = saveAsync;
            Text = "Guardar configuración";
            AccessibleName = Text;
            AccessibleDescription = "Guarda en la nube una configuración para que otras personas puedan verla e importarla.";
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 470);
            MinimumSize = new Size(640, 400);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(18) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.Controls.Add(heading, 0, 0);
            layout.Controls.Add(explanation, 0, 1);
            var descriptionLabel = new Label { Text = "Nombre o descripción (1–160 caracteres)", AutoSize = true, Dock = DockStyle.Fill, AccessibleName = "Nombre o descripción" };
            layout.Controls.Add(descriptionLabel, 0, 2);
            descriptionLabel.TabIndex = 0;
            description.TabIndex = 1;
            layout.Controls.Add(description, 0, 3);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Margin = new Padding(0, 12, 0, 0) };
            cancelButton.TabIndex = 4;
            saveButton.TabIndex = 3;
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(saveButton);
            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            bottom.Margin = new Padding(0, 10, 0, 0);
            status.TabIndex = 2;
            bottom.Controls.Add(note, 0, 0);
            bottom.Controls.Add(status, 0, 1);
            bottom.Controls.Add(buttons, 0, 2);
            layout.Controls.Add(bottom, 0, 4);
            Controls.Add(layout);
            // Event handlers only take effect once this assignment is made, so an explicit call
            // after subscribing performs the first fit.
            viewport = SmallScreenLayout.Attach(this, layout, new Size(620, 330));
            SizeChanged += delegate { RefreshContentMetrics(); };
            FontChanged += delegate { RefreshContentMetrics(); };
            explanation.SizeChanged += delegate { RefreshContentMetrics(); };
            explanation.FontChanged += delegate { RefreshContentMetrics(); };
            note.SizeChanged += delegate { RefreshContentMetrics(); };
            note.FontChanged += delegate { RefreshContentMetrics(); };
            layout.Layout += delegate { RefreshContentMetrics(); };
            RefreshContentMetrics();
            // Pressing Enter also triggers this handler through AcceptButton; the saving check
            // inside ignores clicks during a save.
            saveButton.Click += async delegate { await AttemptSaveAsync(); };
            AcceptButton = saveButton;
            CancelButton = cancelButton;
            // Prevents the title-bar close and Escape from dismissing the dialog before the save
            // result or error is shown.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (saving) e.Cancel = true; };
        }

        internal async Task AttemptSaveAsync()
        {
            if (saving) return;
            string cleanDescription;
            // Rejected text leaves the dialog idle and shows the exception message, with no id
            // generated.
            try { cleanDescription = SharedConfigurationClient.NormalizeDescription(description.Text); }
            catch (Exception ex) { status.Text = ex.Message; return; }
            // Example: "Cocina" fails and gets id A; retrying "Cocina" reuses A; editing it to
            // "Baño" creates a fresh id B.
            if (operationId == null || !string.Equals(operationDescription, cleanDescription, StringComparison.Ordinal))
            {
                operationDescription = cleanDescription;
                operationId = Guid.NewGuid().ToString("N");
            }
            saving = true;
            UpdateBusyState();
            status.ForeColor = Color.DimGray;
            status.Text = "Guardando la copia compartida…";
            try
            {
                var saved = await saveAsync(cleanDescription, operationId);
                // Throwing on null sends this case into the catch, so the message is shown and the
                // dialog stays open.
                SavedSnapshot = saved ?? throw new System.IO.InvalidDataException("La nube no confirmó la copia. Revise el historial antes de volver a guardar.");
                // Must be cleared before DialogResult is set, because setting it closes the form
                // and FormClosing would cancel while saving is still true.
                saving = false;
                UpdateBusyState();
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                status.ForeColor = Color.Firebrick;
                status.Text = ex.Message;
            }
            finally
            {
                // Only runs the reset when the success path has not already done it, e.g. after an
                // exception.
                if (saving)
                {
                    saving = false;
                    UpdateBusyState();
                }
            }
        }

        /// <summary>
        /// Cancel is disabled as well, matching the FormClosing guard so no route out exists
        /// mid-save.
        /// </summary>
        private void UpdateBusyState()
        {
            saveButton.Enabled = !saving;
            cancelButton.Enabled = !saving;
            description.Enabled = !saving;
            UseWaitCursor = saving;
        }

        private void RefreshContentMetrics()
        {
            // Also skips the calls made during construction, before the viewport exists.
            if (refreshingMetrics || viewport == null) return;
            refreshingMetrics = true;
            try
            {
                FitWrappedLabel(explanation, 52);
                FitWrappedLabel(note, 42);
                // Uses the larger of the layout's content scale and the font size relative to the
                // 9 pt base. Example: a 13.5 pt font gives 1.5, so the minimum height becomes
                // ceil(330 × 1.5) = 495 while the width stays 620; a scale below 1 leaves 330.
                float fitScale = Math.Max(SmallScreenLayout.ContentScale(this), Font.SizeInPoints / 9F);
                viewport.SetMinimumContentSize(new Size(620, Math.Max(330, (int)Math.Ceiling(330F * fitScale))));
            }
            finally { refreshingMetrics = false; }
        }

        /// <summary>
        /// Measures the text word-wrapped at the label's current width, adds 4 pixels of slack and
        /// never goes below baseHeight. Example: explanation measuring 60 px needs 64; measuring 30
        /// px keeps 52. Also usable by other code since it is internal static.
        /// </summary>
        internal static void FitWrappedLabel(Label label, int baseHeight)
        {
            int width = label.ClientSize.Width;
            // Before the first layout the width can be zero, and measuring at that width would
            // give a meaningless height.
            if (width <= 0) return;
            var measured = TextRenderer.MeasureText(label.Text, label.Font, new Size(width, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            int needed = Math.Max(baseHeight, measured.Height + 4);
            // Assigning only on change avoids raising extra layout events when the height is
            // already correct.
            if (label.MinimumSize.Height != needed) label.MinimumSize = new Size(label.MinimumSize.Width, needed);
        }
    }
}
