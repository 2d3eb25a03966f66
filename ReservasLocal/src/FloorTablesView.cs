/*
 * Builds a WinForms editor for versioned floor amounts per market and vehicle class: a version
 * picker, market tabs, a metadata strip, a grid of base and dependent rows, and a side panel for
 * base amounts. Saved versions are only viewed; every edit goes into a cloned working version held
 * in workingVersion until it is saved through the store or dropped. Control handlers write
 * straight into that working copy, and RefreshRows then rebuilds the grid from it through
 * FloorBook, after which UpdateEditor and UpdateButtons resync the side panel and buttons. The
 * rebuilding and updatingControls flags mute handlers while the code itself is changing controls,
 * so the order of flag setting and control writes matters throughout. A one-minute timer and two
 * modal dialogs report and manage which saved version is active by date.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ReservasLocal
{
    /// <summary>
    /// Holds the store and catalog for its whole lifetime; all mutable view state lives in the
    /// fields below, and every public entry point first asks before dropping an unsaved working
    /// version.
    /// </summary>
    public sealed class FloorTablesView : UserControl
    {
        /// <summary>
        /// Source of saved versions and activations; every save, activation and deactivation in
        /// this view goes through it.
        /// </summary>
        private readonly Store store;
        private readonly Catalog catalog;
        /// <summary>
        /// Built from the catalog in the constructor; turns a market draft plus dependency values
        /// into display rows, and creates new versions and their dependency entries.
        /// </summary>
        private readonly FloorBook book;
        private static readonly Color Navy = Color.FromArgb(24, 39, 61);
        private static readonly Color Teal = Color.FromArgb(0, 103, 111);
        private static readonly Color Paper = Color.FromArgb(246, 248, 251);
        /// <summary>
        /// Dependency column names indexed by period: 0 daily, 1 weekly, 2 monthly. DeltaPeriod
        /// maps a grid column back to that index through this array, so its order must match the
        /// amounts array and FloorBook.Periods.
        /// </summary>
        private static readonly string[] DeltaColumns = new[] { "DeltaDaily", "DeltaWeekly", "DeltaMonthly" };

        private readonly TabControl marketTabs = new TabControl();
        private readonly ComboBox versionSelector = new ComboBox();
        private readonly DataGridView grid = new DataGridView();
        private readonly CheckBox editDependencies = new CheckBox();
        private readonly Label selectedInfo = new Label();
        private readonly Label activeToday = new Label();
        private readonly Label sourceNotice = new Label();
        private readonly Label selectedBase = new Label();
        private readonly Label editorStatus = new Label();
        private readonly Label sourceInfo = new Label();
        private readonly TextBox versionName = new TextBox();
        private readonly TextBox versionNotes = new TextBox();
        private readonly TextBox marketCurrency = new TextBox();
        private readonly DateTimePicker validFrom = new DateTimePicker();
        private readonly DateTimePicker validTo = new DateTimePicker();
        /// <summary>
        /// Base amount editors for the same three periods. UpdateEditor checks amounts[0] for null
        /// to tell whether BuildBaseEditor has already run.
        /// </summary>
        private readonly NumericUpDown[] amounts = new NumericUpDown[3];
        private Button newVersionButton;
        private Button changesButton;
        private Button saveVersionButton;
        private Button discardButton;
        private Button activateButton;
        private Button vigenciesButton;
        private TableLayoutPanel rootLayout;
        private FlowLayoutPanel versionBar;
        private FlowLayoutPanel metadataFields;
        /// <summary>
        /// Drives UpdateActiveToday once a minute; stopped and disposed in Dispose.
        /// </summary>
        private readonly System.Windows.Forms.Timer activationTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Shared by every base row in RefreshRows and owned by this control, so Dispose releases
        /// it.
        /// </summary>
        private readonly Font baseRowFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        /// <summary>
        /// Saved version chosen in the selector; null means the reference original entry, which can
        /// be viewed and copied but not activated.
        /// </summary>
        private FloorVersion selectedVersion;
        /// <summary>
        /// Unsaved editable copy. Being non-null is the only test for edit mode used by the
        /// buttons, the editor panel and the discard prompts.
        /// </summary>
        private FloorVersion workingVersion;
        private FloorVersion workingBaseline;
        /// <summary>
        /// Clone of the saved version the working copy started from, or null when it started from
        /// the reference original; ShowChanges diffs the working copy against it.
        /// </summary>
        private FloorVersion comparisonVersion;
        /// <summary>
        /// Market shown in the grid and edited by the side panel; MarketChanged sets it from the
        /// tab index.
        /// </summary>
        private string currentMarket = "US";
        private string selectedClass = "ECAR";
        /// <summary>
        /// Set while selector items or grid rows are replaced, so selection, validation and
        /// value-changed handlers ignore the code's own changes.
        /// </summary>
        private bool rebuilding;
        /// <summary>
        /// Set while UpdateEditor or SetDependencyEditing writes into controls, so their change
        /// events do not copy those values back into the working version.
        /// </summary>
        private bool updatingControls;
        /// <summary>
        /// True while a deferred RefreshRows from DependencyCellChanged is pending, so several cell
        /// commits share one rebuild.
        /// </summary>
        private bool dependencyRefreshQueued;
        /// <summary>
        /// Re-entrancy guards: relayout changes sizes, which raises the same SizeChanged events
        /// that start the relayout.
        /// </summary>
        private bool adjustingVersionBar;
        private bool adjustingMetadataFields;
        /// <summary>
        /// Kept parallel to versionSelector.Items; ReloadVersions always puts the reference
        /// original first, then the saved versions in the store's order.
        /// </summary>
        private readonly List<VersionChoice> choices = new List<VersionChoice>();
        /// <summary>
        /// Test hooks: when set, Ask, Notify and ShowModal call these instead of showing real
        /// message boxes or dialogs.
        /// </summary>
        internal Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> DialogForTests;
        internal Action<string, string, MessageBoxIcon> NoticeForTests;
        internal Action<Form> ModalForTests;

        /// <summary>
        /// Controls are built first because ReloadVersions, RefreshRows and UpdateActiveToday all
        /// write into them. The initial selection is the version effective today; when there is
        /// none, the selector opens on the reference original.
        /// </summary>
        public FloorTablesView(Store store, Catalog catalog)
        {
            if (store == null) throw new ArgumentNullException("store");
            if (catalog == null) throw new ArgumentNullException("catalog");
            this.store = store;
            this.catalog = catalog;
            book = new FloorBook(catalog);
            Dock = DockStyle.Fill;
            BackColor = Paper;
            Font = new Font("Segoe UI", 9.0f);
            MinimumSize = new Size(700, 350);
            BuildControls();
            FloorVersion active = store.GetEffectiveFloorVersion(DateTime.Today);
            ReloadVersions(active == null ? 0 : active.Id, active == null);
            RefreshRows("ECAR");
            UpdateActiveToday();
            // 60000 ms is one minute, so the active-today label follows a change of day or
            // activation made elsewhere without user action.
            activationTimer.Interval = 60000;
            activationTimer.Tick += delegate { UpdateActiveToday(); };
            activationTimer.Start();
        }

        internal TabControl MarketTabs { get { return marketTabs; } }
        internal ComboBox VersionSelector { get { return versionSelector; } }
        internal DataGridView Grid { get { return grid; } }
        internal CheckBox DependenciesToggle { get { return editDependencies; } }
        internal NumericUpDown[] AmountInputs { get { return amounts; } }
        internal TextBox VersionNameInput { get { return versionName; } }
        internal TextBox VersionNotesInput { get { return versionNotes; } }
        internal DateTimePicker ValidFromInput { get { return validFrom; } }
        internal DateTimePicker ValidToInput { get { return validTo; } }
        internal TextBox MarketCurrencyInput { get { return marketCurrency; } }
        internal Button NewVersionButton { get { return newVersionButton; } }
        internal Button ChangesButton { get { return changesButton; } }
        internal Button SaveVersionButton { get { return saveVersionButton; } }
        internal Button DiscardButton { get { return discardButton; } }
        internal Button ActivateButton { get { return activateButton; } }
        internal Button VigenciesButton { get { return vigenciesButton; } }
        /// <summary>
        /// Returns a clone so tests can inspect the working version without being able to change
        /// the live copy.
        /// </summary>
        internal FloorVersion WorkingVersionForTests { get { return FloorBook.Clone(workingVersion); } }
        internal bool HasUnsavedChangesForTests { get { return workingVersion != null; } }

        private void BuildControls()
        {
            // Five rows: version bar (44 px, raised to 80 by LayoutVersionBar when it wraps),
            // market tabs, metadata strip (86 px, shrunk to 32 by UpdateEditor outside edit mode),
            // activation bar with notice, and the rest for grid and base editor.
            rootLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(7) };
            TableLayoutPanel root = rootLayout;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            versionBar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = false, Padding = new Padding(0, 2, 0, 0), Margin = Padding.Empty };
            versionBar.Controls.Add(new Label { Text = "Versión seleccionada", AutoSize = true, Margin = new Padding(0, 7, 6, 0), ForeColor = Navy });
            versionSelector.DropDownStyle = ComboBoxStyle.DropDownList;
            versionSelector.Width = 225;
            versionSelector.AccessibleName = "Versión seleccionada";
            versionSelector.Margin = new Padding(0, 1, 8, 0);
            versionSelector.SelectedIndexChanged += VersionChanged;
            versionBar.Controls.Add(versionSelector);
            newVersionButton = ActionButton("Nueva versión", delegate { NewVersion(); });
            changesButton = ActionButton("Ver cambios", delegate { ShowChanges(); });
            saveVersionButton = ActionButton("Guardar versión", delegate { SaveWorkingVersion(); });
            discardButton = ActionButton("Descartar", delegate { DiscardWorkingVersion(); });
            newVersionButton.BackColor = Color.FromArgb(35, 86, 137);
            newVersionButton.ForeColor = Color.White;
            newVersionButton.FlatAppearance.BorderColor = newVersionButton.BackColor;
            newVersionButton.UseVisualStyleBackColor = false;
            // Clicking Discard does not trigger validation of the focused control, so it stays
            // usable while a grid cell holds rejected input.
            discardButton.CausesValidation = false;
            versionBar.Controls.Add(newVersionButton); versionBar.Controls.Add(changesButton);
            versionBar.Controls.Add(saveVersionButton); versionBar.Controls.Add(discardButton);
            root.Controls.Add(versionBar, 0, 0);
            // All three size events relayout the bar; the adjustingVersionBar guard stops the
            // relayout from re-entering itself through these same events.
            versionBar.SizeChanged += delegate { LayoutVersionBar(); };
            root.SizeChanged += delegate { LayoutVersionBar(); };
            SizeChanged += delegate { LayoutVersionBar(); };

            marketTabs.Dock = DockStyle.Fill; marketTabs.Padding = new Point(13, 5);
            marketTabs.SizeMode = TabSizeMode.Fixed; marketTabs.ItemSize = new Size(74, 25);
            marketTabs.AccessibleName = "Mercado";
            // One tab per market in FloorBook.Markets order; MarketChanged maps the selected tab
            // index straight back into that list.
            foreach (string market in FloorBook.Markets)
            {
                marketTabs.TabPages.Add(new TabPage(market) { BackColor = Paper });
            }
            marketTabs.SelectedIndexChanged += MarketChanged;
            root.Controls.Add(marketTabs, 0, 1);

            root.Controls.Add(BuildMetadataEditor(), 0, 2);

            TableLayoutPanel controls = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(0, 1, 0, 0) };
            controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            controls.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            controls.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0) };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            activeToday.AutoSize = false; activeToday.Dock = DockStyle.Fill; activeToday.AutoEllipsis = true;
            activeToday.ForeColor = Teal; activeToday.Font = new Font(Font, FontStyle.Bold); activeToday.Margin = new Padding(0, 5, 10, 0);
            activeToday.AccessibleName = "Versión activa hoy";
            top.Controls.Add(activeToday, 0, 0);
            activateButton = ActionButton("Activar versión", delegate { ActivateSelectedVersion(); });
            vigenciesButton = ActionButton("Vigencias", delegate { ShowVigencies(); });
            activateButton.AutoSize = false; vigenciesButton.AutoSize = false;
            activateButton.Height = 29; vigenciesButton.Height = 29;
            activateButton.Dock = DockStyle.Fill; vigenciesButton.Dock = DockStyle.Fill;
            top.Controls.Add(activateButton, 1, 0); top.Controls.Add(vigenciesButton, 2, 0);
            controls.Controls.Add(top, 0, 0);
            sourceNotice.Dock = DockStyle.Fill; sourceNotice.Margin = new Padding(0);
            sourceNotice.Text = "Piso calculado = base + dependencia del mismo período. Los ajustes se conservan por mercado y versión.";
            sourceNotice.ForeColor = Navy; sourceNotice.BackColor = Color.White;
            sourceNotice.Padding = new Padding(7, 0, 7, 0); sourceNotice.AutoEllipsis = true;
            sourceNotice.AccessibleName = sourceNotice.Text;
            controls.Controls.Add(sourceNotice, 0, 1);
            root.Controls.Add(controls, 0, 3);

            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1000, 400), Orientation = Orientation.Vertical, SplitterWidth = 7, Panel1MinSize = 350, Panel2MinSize = 285, BackColor = Paper };
            split.Panel1.Controls.Add(BuildTable());
            split.Panel2.Padding = new Padding(8, 0, 0, 0);
            split.Panel2.Controls.Add(BuildBaseEditor());
            root.Controls.Add(split, 0, 4);
            // Keeps the base editor at its minimum width plus 8 px and gives the rest to the grid.
            // Example: at 1000 px the distance is max(350, 1000 - 285 - 8) = 707. The guard skips
            // widths up to 350 + 285 + 7 = 642, where that assignment could violate the panel
            // minimums.
            split.SizeChanged += delegate
            {
                if (split.Width > split.Panel1MinSize + split.Panel2MinSize + split.SplitterWidth)
                {
                    split.SplitterDistance = Math.Max(split.Panel1MinSize, split.Width - split.Panel2MinSize - 8);
                }
            };

            // Brings editor and buttons into their empty state before any version is loaded;
            // ReloadVersions repeats these calls once versions exist.
            UpdateEditor();
            UpdateButtons();
            LayoutVersionBar();
        }

        /// <summary>
        /// Decides whether the version bar needs two lines by summing the widths its children want,
        /// then switches wrapping and resizes the first root row to match.
        /// </summary>
        private void LayoutVersionBar()
        {
            if (adjustingVersionBar || versionBar == null || rootLayout == null || versionBar.ClientSize.Width <= 0)
            {
                return;
            }
            int preferred = versionBar.Padding.Horizontal;
            foreach (Control control in versionBar.Controls)
            {
                // Takes the larger of current and preferred width so autosized buttons count at
                // full size. Example: if label, selector and four buttons plus margins and padding
                // add up to 700 px in a 600 px bar, wrapped is true and row 0 grows to 80 px.
                preferred += Math.Max(control.Width, control.GetPreferredSize(Size.Empty).Width) + control.Margin.Horizontal;
            }
            bool wrapped = preferred > versionBar.ClientSize.Width;
            float wrappedHeight = wrapped ? 80 : 44;
            adjustingVersionBar = true;
            try
            {
                versionBar.WrapContents = wrapped;
                versionBar.PerformLayout();
                // The row height is written only when it differs, so ordinary resizes do not keep
                // reassigning the style.
                if (rootLayout.RowStyles[0].SizeType != SizeType.Absolute || rootLayout.RowStyles[0].Height != wrappedHeight)
                {
                    rootLayout.RowStyles[0].Height = wrappedHeight;
                }
                rootLayout.PerformLayout();
            }
            finally { adjustingVersionBar = false; }
        }

        /// <summary>
        /// Returns the metadata strip: a bold status line above a row of labeled name, date and
        /// note editors. Their events feed VersionMetadataChanged, which only acts while a working
        /// version exists.
        /// </summary>
        private Control BuildMetadataEditor()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(1) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            selectedInfo.Text = "VERSIÓN SELECCIONADA: Referencia original"; selectedInfo.Dock = DockStyle.Fill; selectedInfo.Margin = new Padding(0);
            selectedInfo.AutoEllipsis = true; selectedInfo.ForeColor = Navy; selectedInfo.Font = new Font(Font, FontStyle.Bold);
            selectedInfo.AccessibleName = "Estado de la versión seleccionada";
            panel.Controls.Add(selectedInfo, 0, 0);
            FlowLayoutPanel fields = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = false, Padding = new Padding(0, 2, 0, 0), Margin = Padding.Empty };
            // Kept so FitMetadataFields can resize the four labeled editors by position: name,
            // from, to, notes.
            metadataFields = fields;
            fields.Controls.Add(LabeledEditor("Nombre de versión", versionName, 205));
            versionName.MaxLength = 100; versionName.AccessibleName = "Nombre de versión";
            versionName.TextChanged += delegate { VersionMetadataChanged(); };
            SetupDate(validFrom, "Vigente desde"); SetupDate(validTo, "Vigente hasta");
            fields.Controls.Add(LabeledEditor("Desde (opcional)", validFrom, 135));
            fields.Controls.Add(LabeledEditor("Hasta (opcional)", validTo, 135));
            versionNotes.Multiline = true; versionNotes.Height = 27; versionNotes.MaxLength = 1000;
            versionNotes.ScrollBars = ScrollBars.Vertical;
            versionNotes.AccessibleName = "Nota de versión";
            versionNotes.TextChanged += delegate { VersionMetadataChanged(); };
            fields.Controls.Add(LabeledEditor("Nota (opcional)", versionNotes, 235));
            fields.SizeChanged += delegate { FitMetadataFields(); };
            panel.Controls.Add(fields, 0, 1);
            return panel;
        }

        /// <summary>
        /// Switches the four metadata editors between a wide and a narrow width set depending on
        /// the strip's width; does nothing until all four exist.
        /// </summary>
        private void FitMetadataFields()
        {
            if (adjustingMetadataFields || metadataFields == null || metadataFields.ClientSize.Width <= 0 || metadataFields.Controls.Count < 4)
            {
                return;
            }
            // 742 is the wide set plus margins: 205 + 135 + 135 + 235 = 710, plus 4 × 8 px right
            // margin = 742. Narrower strips get 175 + 128 + 128 + 205 = 636, plus 32 = 668.
            int[] widths = metadataFields.ClientSize.Width >= 742
                ? new[] { 205, 135, 135, 235 }
                : new[] { 175, 128, 128, 205 };
            adjustingMetadataFields = true;
            try
            {
                for (int i = 0; i < widths.Length; i++)
                {
                    Control field = metadataFields.Controls[i];
                    field.Width = widths[i];
                    // Index 1 is the editor inside the LabeledEditor panel; index 0 is its caption
                    // label, which keeps its own width.
                    if (field.Controls.Count > 1) { field.Controls[1].Width = widths[i]; }
                }
            }
            finally { adjustingMetadataFields = false; }
        }

        /// <summary>
        /// Unchecked means no date, which DateValue turns into an empty string. Value, click, key
        /// and close-up events all call VersionMetadataChanged so the working version follows the
        /// picker however it is changed; repeated calls only recopy the current control values.
        /// </summary>
        private void SetupDate(DateTimePicker picker, string accessibleName)
        {
            picker.Format = DateTimePickerFormat.Custom; picker.CustomFormat = "dd/MM/yyyy";
            picker.ShowCheckBox = true; picker.Checked = false; picker.Width = 130;
            picker.AccessibleName = accessibleName;
            picker.ValueChanged += delegate { VersionMetadataChanged(); };
            picker.Click += delegate { VersionMetadataChanged(); };
            picker.KeyUp += delegate { VersionMetadataChanged(); };
            picker.CloseUp += delegate { VersionMetadataChanged(); };
        }

        /// <summary>
        /// Stacks a caption over the editor in a fixed 52 px panel and forces the editor to the
        /// panel width; the 8 px right margin is the gap FitMetadataFields budgets for.
        /// </summary>
        private Control LabeledEditor(string label, Control control, int width)
        {
            FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = width, Height = 52, Margin = new Padding(0, 0, 8, 0) };
            panel.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(0, 0, 0, 2) });
            control.Margin = Padding.Empty;
            control.Width = width;
            panel.Controls.Add(control);
            return panel;
        }

        /// <summary>
        /// Builds the dependency toggle and the main grid, and wires the cell events that allow
        /// editing only of dependency cells on non-base rows of a working version.
        /// </summary>
        private Control BuildTable()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(0, 0, 5, 0) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            editDependencies.Text = "Editar dependencias (sólo esta versión)"; editDependencies.AccessibleName = "Editar dependencias";
            editDependencies.Dock = DockStyle.Fill; editDependencies.AutoSize = false; editDependencies.Margin = new Padding(0);
            editDependencies.CausesValidation = false;
            editDependencies.ForeColor = Teal;
            editDependencies.CheckedChanged += delegate { DependencyEditingChanged(); };
            panel.Controls.Add(editDependencies, 0, 0);
            grid.Dock = DockStyle.Fill; grid.ReadOnly = false; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
            grid.AllowUserToOrderColumns = false; grid.AllowUserToResizeRows = false; grid.AutoGenerateColumns = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None; grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.None; grid.RowHeadersVisible = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false; grid.ScrollBars = ScrollBars.Both;
            grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersHeight = 40; grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing; grid.RowTemplate.Height = 25; grid.GridColor = Color.FromArgb(229, 234, 240); grid.AccessibleName = "Tabla de pisos por clase";
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Navy, ForeColor = Color.White, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Padding = new Padding(3) };
            grid.DefaultCellStyle = new DataGridViewCellStyle { Font = new Font("Segoe UI", 8.5f), ForeColor = Navy, SelectionBackColor = Color.FromArgb(216, 238, 239), SelectionForeColor = Navy, Padding = new Padding(2) };
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 253);
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            // Column order: class, reference, three amounts, three dependency columns, state,
            // source. RefreshRows adds cell values in exactly this order, and FormatTableCell and
            // the tooltip loop address amount cells by index 2 to 4.
            AddColumn("Class", "Clase", 76, DataGridViewContentAlignment.MiddleLeft);
            AddColumn("Reference", "Base", 64, DataGridViewContentAlignment.MiddleLeft);
            AddAmountColumn("Daily", "Diario", 84); AddAmountColumn("Weekly", "Semanal", 84); AddAmountColumn("Monthly", "Mensual", 84);
            for (int i = 0; i < 3; i++)
            {
                AddAmountColumn(DeltaColumns[i], "Dep. " + new[] { "diaria", "semanal", "mensual" }[i], 100);
                // Widens each dependency column to its header text width plus 16 px, but never
                // below 110 px, so the header is not cut off since its wrapping is turned off.
                grid.Columns[DeltaColumns[i]].Width = Math.Max(110, System.Windows.Forms.TextRenderer.MeasureText(grid.Columns[DeltaColumns[i]].HeaderText, grid.ColumnHeadersDefaultCellStyle.Font).Width + 16);
                grid.Columns[DeltaColumns[i]].ValueType = typeof(decimal);
                grid.Columns[DeltaColumns[i]].HeaderCell.Style.WrapMode = DataGridViewTriState.False;
                grid.Columns[DeltaColumns[i]].HeaderCell.Style.BackColor = Teal;
                DisplayFormats.ApplyMoneyColumn(grid.Columns[DeltaColumns[i]], true);
            }
            AddColumn("State", "Estado", 95, DataGridViewContentAlignment.MiddleLeft);
            AddColumn("Source", "Fuente", 125, DataGridViewContentAlignment.MiddleLeft);
            grid.Columns["Class"].Frozen = true; grid.Columns["Reference"].Frozen = true;
            // Cancels an edit unless it is on a data row, in a dependency column, with dependency
            // editing on, a working version present and a non-base row; base rows have no
            // dependency to edit.
            grid.CellBeginEdit += delegate(object o, DataGridViewCellCancelEventArgs e)
            {
                if (e.RowIndex < 0 || DeltaPeriod(e.ColumnIndex) < 0 || !editDependencies.Checked || workingVersion == null || ((FloorRow)grid.Rows[e.RowIndex].Tag).IsBase) { e.Cancel = true; }
            };
            grid.CellValidating += ValidateDependencyCell;
            grid.CellParsing += ParseDependencyCell;
            grid.CellValueChanged += DependencyCellChanged;
            // Clears any error text left by validation or DataError once the edit ends, whether it
            // was committed or cancelled.
            grid.CellEndEdit += delegate(object o, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && e.RowIndex < grid.Rows.Count && e.ColumnIndex >= 0)
                {
                    grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText = "";
                }
            };
            // Suppresses the grid's default data-error dialog, keeps the cell in its current state
            // and shows the hint as error text on the cell instead.
            grid.DataError += delegate(object o, DataGridViewDataErrorEventArgs e)
            {
                e.ThrowException = false; e.Cancel = true;
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
                {
                    grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText = "Use un ajuste numérico con hasta dos decimales. Esc cancela.";
                }
            };
            grid.CellFormatting += FormatTableCell;
            grid.SelectionChanged += GridSelectionChanged;
            grid.SizeChanged += FitSourceColumn;
            panel.Controls.Add(grid, 0, 1);
            return panel;
        }

        /// <summary>
        /// Every column starts read-only and unsortable; only the dependency columns are opened
        /// later, by SetDependencyEditing.
        /// </summary>
        private void AddColumn(string name, string title, int width, DataGridViewContentAlignment alignment)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn { Name = name, HeaderText = title, Width = width, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable, DefaultCellStyle = new DataGridViewCellStyle { Alignment = alignment } };
            grid.Columns.Add(column);
        }

        /// <summary>
        /// The width is raised to at least 100, so the 84 px asked for the daily, weekly and
        /// monthly columns become 100 px.
        /// </summary>
        private void AddAmountColumn(string name, string title, int width)
        {
            AddColumn(name, title, Math.Max(width, 100), DataGridViewContentAlignment.MiddleRight);
            DisplayFormats.ApplyMoneyColumn(grid.Columns[name], false);
        }

        /// <summary>
        /// Gives the Source column whatever width the other columns and a vertical scrollbar leave,
        /// never less than 125 px. Example: a 1200 px grid with 1000 px of other columns and a 17
        /// px scrollbar gives Source 183 px.
        /// </summary>
        private void FitSourceColumn(object sender, EventArgs e)
        {
            if (!grid.Columns.Contains("Source")) { return; }
            int used = 0;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                if (column.Name != "Source") { used += column.Width; }
            }
            int remaining = grid.ClientSize.Width - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth - used;
            grid.Columns["Source"].Width = Math.Max(125, remaining);
        }

        /// <summary>
        /// Builds the side panel: three base amount editors, the market currency box, source
        /// details and a status line. Their events write into the working version only while
        /// editing is on.
        /// </summary>
        private Control BuildBaseEditor()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 10, Padding = new Padding(9) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 31)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(new Label { Text = "Editar base de la versión", Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold), ForeColor = Navy, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            selectedBase.Text = "Seleccione ECAR, ICAR, CFAR o PFAR"; selectedBase.Dock = DockStyle.Fill; selectedBase.ForeColor = Teal;
            selectedBase.Font = new Font(Font, FontStyle.Bold);
            selectedBase.AccessibleName = "Base seleccionada";
            layout.Controls.Add(selectedBase, 0, 1);
            for (int i = 0; i < 3; i++)
            {
                // Copies the loop index so each ValueChanged handler keeps its own period; the for
                // variable itself is shared by every closure created in the loop.
                int period = i;
                // Range 0 to 1,000,000,000 with two decimals in steps of 0.01; UpdateEditor clamps
                // larger row amounts to this maximum before assigning them.
                amounts[i] = new MoneyNumericUpDown { DecimalPlaces = 2, Minimum = 0, Maximum = 1000000000, Increment = 0.01M, ThousandsSeparator = false, TextAlign = HorizontalAlignment.Right, Width = 132, AccessibleName = FloorBook.Periods[i] + " base" };
                amounts[i].ValueChanged += delegate { AmountChanged(period); };
                layout.Controls.Add(AmountRow(FloorBook.Periods[i], amounts[i]), 0, 2 + i);
            }
            layout.Controls.Add(new Label { Text = "Moneda de este mercado (opcional)", Dock = DockStyle.Fill, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft }, 0, 5);
            // At most three characters, forced to upper case as typed; DisplayMarketDraft only
            // shows the value once it is exactly three letters.
            marketCurrency.MaxLength = 3; marketCurrency.CharacterCasing = CharacterCasing.Upper; marketCurrency.Dock = DockStyle.Left; marketCurrency.Width = 92;
            marketCurrency.AccessibleName = "Moneda del mercado, tres letras";
            marketCurrency.TextChanged += delegate { CurrencyChanged(); };
            layout.Controls.Add(marketCurrency, 0, 6);
            sourceInfo.Text = "Moneda y vigencia de la fuente: por confirmar."; sourceInfo.Dock = DockStyle.Fill; sourceInfo.AutoSize = false;
            sourceInfo.ForeColor = Color.DimGray; sourceInfo.AccessibleName = "Información de la fuente seleccionada";
            layout.Controls.Add(new Label { Text = "Fuente y dependencia de la selección", Dock = DockStyle.Fill, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft }, 0, 7);
            layout.Controls.Add(sourceInfo, 0, 8);
            editorStatus.Text = "Las bases de los cuatro mercados se guardan juntas en una versión."; editorStatus.Dock = DockStyle.Fill; editorStatus.ForeColor = Color.DimGray; editorStatus.AutoEllipsis = true;
            layout.Controls.Add(editorStatus, 0, 9);
            panel.Controls.Add(layout);
            return panel;
        }

        private Control AmountRow(string title, NumericUpDown editor)
        {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138)); row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            row.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, ForeColor = Navy, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            row.Controls.Add(editor, 1, 0);
            return row;
        }

        /// <summary>
        /// Shared look for all action buttons; the click handler is attached here, so callers only
        /// supply text and action.
        /// </summary>
        private static Button ActionButton(string text, EventHandler action)
        {
            Button button = new Button { Text = text, AutoSize = true, Height = 29, Padding = new Padding(7, 2, 7, 2), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Navy, Margin = new Padding(0, 0, 6, 0) };
            button.FlatAppearance.BorderColor = Color.FromArgb(210, 219, 228);
            button.Click += action;
            button.AccessibleName = text;
            return button;
        }

        /// <summary>
        /// Reloads versions from the store, keeping the current saved selection by id or the
        /// reference original. It first resolves any unsaved working version and stops if the user
        /// cancels.
        /// </summary>
        public void RefreshVersions()
        {
            if (workingVersion != null && !ConfirmDiscard()) { return; }
            long previous = selectedVersion == null ? 0 : selectedVersion.Id;
            ReloadVersions(previous, previous == 0);
            RefreshRows(selectedClass);
            UpdateActiveToday();
        }

        /// <summary>
        /// Rebuilds the selector from the store, puts the reference original first, and selects the
        /// saved version with selectedId when one exists. Returns whether a saved version ended up
        /// selected.
        /// </summary>
        private bool ReloadVersions(long selectedId, bool reference)
        {
            rebuilding = true;
            versionSelector.Items.Clear(); choices.Clear();
            choices.Add(new VersionChoice { IsReference = true });
            foreach (FloorVersion version in store.GetFloorVersions()) { choices.Add(new VersionChoice { Version = version }); }
            foreach (VersionChoice choice in choices) { versionSelector.Items.Add(choice); }
            int index = 0;
            // With reference true, or an id not found in the refreshed list, the selection falls
            // back to index 0, the reference original.
            if (!reference && selectedId > 0)
            {
                int found = choices.FindIndex(delegate(VersionChoice x) { return x.Version != null && x.Version.Id == selectedId; });
                if (found >= 0) { index = found; }
            }
            versionSelector.SelectedIndex = choices.Count == 0 ? -1 : index;
            rebuilding = false;
            // Read after rebuilding is cleared so the version field follows the index actually
            // chosen, which may be the fallback.
            selectedVersion = choices.Count == 0 ? null : choices[versionSelector.SelectedIndex].Version;
            UpdateVersionInfo(); UpdateEditor(); UpdateButtons();
            return selectedVersion != null;
        }

        /// <summary>
        /// Handles a user pick in the selector; a pending working version must be saved or dropped
        /// first, or the pick is undone.
        /// </summary>
        private void VersionChanged(object sender, EventArgs e)
        {
            if (rebuilding || versionSelector.SelectedIndex < 0) { return; }
            VersionChoice choice = choices[versionSelector.SelectedIndex];
            // The chosen id is captured before ConfirmDiscard because saving from that prompt
            // calls ReloadVersions, which rebuilds choices and can move every index.
            long nextId = choice.Version == null ? 0 : choice.Version.Id;
            bool nextReference = choice.IsReference;
            if (workingVersion != null && !ConfirmDiscard()) { RestoreVersionSelection(); return; }
            // Finds the chosen entry again in the possibly rebuilt list by id or reference flag;
            // if it vanished the reference original is used.
            int found = choices.FindIndex(delegate(VersionChoice x) { return nextReference ? x.IsReference : x.Version != null && x.Version.Id == nextId; });
            if (found < 0) { found = 0; }
            rebuilding = true;
            versionSelector.SelectedIndex = found;
            rebuilding = false;
            choice = choices[found];
            // Switching versions always leaves edit mode and turns dependency editing off.
            selectedVersion = choice.Version; workingVersion = null; workingBaseline = null; comparisonVersion = null; SetDependencyEditing(false);
            UpdateVersionInfo(); RefreshRows(selectedClass); UpdateEditor(); UpdateButtons();
        }

        /// <summary>
        /// Moves the selector back to the entry matching selectedVersion after a cancelled switch;
        /// rebuilding stops this from raising VersionChanged again.
        /// </summary>
        private void RestoreVersionSelection()
        {
            rebuilding = true;
            int found = choices.FindIndex(delegate(VersionChoice x)
            {
                return x.IsReference ? selectedVersion == null : selectedVersion != null && x.Version.Id == selectedVersion.Id;
            });
            versionSelector.SelectedIndex = Math.Max(0, found);
            rebuilding = false;
        }

        /// <summary>
        /// Switches the grid to another market inside the same version. A pending cell edit is
        /// committed, or cancelled if invalid, before rows are rebuilt, and the selection resets to
        /// ECAR.
        /// </summary>
        private void MarketChanged(object sender, EventArgs e)
        {
            if (rebuilding || marketTabs.SelectedIndex < 0) { return; }
            if (!grid.EndEdit()) { grid.CancelEdit(); }
            SetDependencyEditing(false);
            currentMarket = FloorBook.Markets[marketTabs.SelectedIndex]; selectedClass = "ECAR";
            RefreshRows(selectedClass); UpdateEditor(); UpdateVersionInfo();
        }

        /// <summary>
        /// Starts editing from a clone of the selected saved version, or from a fresh book version
        /// when the reference original is selected. Id 0 and an empty SavedAt mark the copy as
        /// unsaved.
        /// </summary>
        private void NewVersion()
        {
            if (workingVersion != null && !ConfirmDiscard()) { return; }
            FloorVersion source = selectedVersion == null ? null : FloorBook.Clone(selectedVersion);
            if (source == null) { workingVersion = book.NewVersion("Nueva versión"); }
            else
            {
                workingVersion = source; workingVersion.Id = 0; workingVersion.SavedAt = ""; workingVersion.Name = CopyName(source.Name);
            }
            // Makes sure dependency entries exist on the new working version before the grid or
            // DependencyCellChanged look them up with Single.
            book.InitializeDependencies(workingVersion);
            SetDependencyEditing(false);
            // Market drafts carry only the shared version name; period and notes live on the
            // version itself, so they are cleared on every market draft.
            foreach (FloorDraft draft in workingVersion.Markets) { draft.Id = 0; draft.SavedAt = ""; draft.Name = workingVersion.Name; draft.ValidFrom = ""; draft.ValidTo = ""; draft.Notes = ""; }
            // A separate clone of the source version, so ShowChanges can diff against the state
            // the edit started from.
            comparisonVersion = selectedVersion == null ? null : FloorBook.Clone(selectedVersion);
            workingBaseline = FloorBook.Clone(workingVersion); selectedClass = "ECAR";
            UpdateVersionInfo(); RefreshRows(selectedClass); UpdateEditor(); UpdateButtons();
        }

        /// <summary>
        /// Prefixes "Copia de " and truncates to 100 characters, the same limit as the name box.
        /// Example: a 95-character name gives 104 characters, cut back to 100.
        /// </summary>
        private static string CopyName(string name)
        {
            string value = "Copia de " + (name ?? "versión");
            return value.Length <= 100 ? value : value.Substring(0, 100);
        }

        /// <summary>
        /// Resolves a pending working version before another action. Yes saves and returns the save
        /// result, No drops the edit, Cancel returns false; callers abort on false, so a failed
        /// save also stops the action.
        /// </summary>
        public bool ConfirmDiscard()
        {
            if (workingVersion == null) { return true; }
            DialogResult answer = Ask("Hay una versión con cambios pendientes. ¿Desea guardarla antes de continuar?", "Cambios pendientes", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (answer == DialogResult.Cancel) { return false; }
            if (answer == DialogResult.Yes) { return SaveWorkingVersion(); }
            DropWorkingVersion();
            return true;
        }

        /// <summary>
        /// Commits the working version through the store and switches the view to the saved result.
        /// On any failure the message is shown, false is returned and the working version stays in
        /// place.
        /// </summary>
        private bool SaveWorkingVersion()
        {
            if (workingVersion == null) { Notify("Cree una nueva versión antes de guardarla.", "Guardar versión", MessageBoxIcon.Information); return false; }
            try
            {
                // Commits a cell still in edit mode first; if validation rejects it, saving stops
                // so the rejected value is neither lost nor saved.
                if (!grid.EndEdit())
                {
                    Notify("Revise el ajuste ingresado o presione Esc para cancelarlo.", "Dependencia inválida", MessageBoxIcon.Warning);
                    return false;
                }
                workingVersion.Name = versionName.Text.Trim(); workingVersion.ValidFrom = DateValue(validFrom); workingVersion.ValidTo = DateValue(validTo); workingVersion.Notes = versionNotes.Text;
                // Market drafts are normalized to carry only the shared name before validation and
                // saving.
                foreach (FloorDraft draft in workingVersion.Markets) { draft.Name = workingVersion.Name; draft.ValidFrom = ""; draft.ValidTo = ""; draft.Notes = ""; }
                FloorBook.Validate(workingVersion);
                // The store returns the saved version; its id is then used to reselect it in the
                // rebuilt selector.
                FloorVersion saved = store.SaveFloorVersion(workingVersion);
                // Edit state is cleared only after the store call succeeds; an exception above
                // leaves it untouched.
                workingVersion = null; workingBaseline = null; comparisonVersion = null; SetDependencyEditing(false); selectedVersion = saved;
                ReloadVersions(saved.Id, false); RefreshRows(selectedClass); UpdateEditor(); UpdateButtons();
                editorStatus.Text = "Versión guardada sin activar. Seleccione Activar versión para cambiar su vigencia.";
                return true;
            }
            catch (Exception error) { Notify(error.Message, "No se pudo guardar la versión", MessageBoxIcon.Error); return false; }
        }

        /// <summary>
        /// Asks before throwing away the working version; any answer but Yes keeps it.
        /// </summary>
        private void DiscardWorkingVersion()
        {
            if (workingVersion == null) { return; }
            DialogResult answer = Ask("¿Descartar la versión en edición y todos sus cambios?", "Descartar versión", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes) { return; }
            DropWorkingVersion();
        }

        /// <summary>
        /// Cancels any open cell edit before the working version goes away, then rebuilds grid and
        /// panels from the selected saved version.
        /// </summary>
        private void DropWorkingVersion()
        {
            grid.CancelEdit(); workingVersion = null; workingBaseline = null; comparisonVersion = null; SetDependencyEditing(false);
            UpdateVersionInfo(); RefreshRows(selectedClass); UpdateEditor(); UpdateButtons(); editorStatus.Text = "Se descartó la versión en edición.";
        }

        /// <summary>
        /// The working copy while editing, otherwise the selected saved version; null for the
        /// reference original.
        /// </summary>
        private FloorVersion VisibleVersion { get { return workingVersion ?? selectedVersion; } }

        /// <summary>
        /// Returns the version's draft for one market, or null for a null version; Single throws if
        /// the market is missing or appears twice.
        /// </summary>
        private FloorDraft MarketDraft(FloorVersion version, string market)
        {
            return version == null ? null : version.Markets.Single(delegate(FloorDraft x) { return x.Market == market; });
        }

        /// <summary>
        /// For the working version only, returns a clone prepared for display: name becomes
        /// "Borrador" when blank or over 100 characters, currency is blanked unless exactly three
        /// capital letters, period fields are cleared. Saved versions and null pass through
        /// unchanged, and the working draft itself is not modified.
        /// </summary>
        private FloorDraft DisplayMarketDraft(FloorVersion version, string market)
        {
            FloorDraft source = MarketDraft(version, market);
            if (source == null) { return null; }
            if (workingVersion == null || version != workingVersion) { return source; }
            FloorDraft display = FloorBook.Clone(source);
            if (string.IsNullOrWhiteSpace(display.Name) || display.Name.Length > 100) { display.Name = "Borrador"; }
            if (string.IsNullOrEmpty(display.Currency) ||
                !System.Text.RegularExpressions.Regex.IsMatch(display.Currency, @"^[A-Z]{3}$"))
            {
                display.Currency = "";
            }
            display.ValidFrom = ""; display.ValidTo = ""; display.Notes = "";
            return display;
        }

        /// <summary>
        /// Copies the metadata controls into the working version on every change and mirrors the
        /// name into each market draft; ignored outside edit mode and while UpdateEditor fills the
        /// controls.
        /// </summary>
        private void VersionMetadataChanged()
        {
            if (updatingControls || workingVersion == null) { return; }
            workingVersion.Name = versionName.Text.Trim(); workingVersion.ValidFrom = DateValue(validFrom);
            workingVersion.ValidTo = DateValue(validTo); workingVersion.Notes = versionNotes.Text;
            foreach (FloorDraft draft in workingVersion.Markets) { draft.Name = workingVersion.Name; }
            UpdateButtons(); UpdateVersionInfo();
        }

        /// <summary>
        /// Stores the trimmed currency on the current market's draft only; each market keeps its
        /// own currency.
        /// </summary>
        private void CurrencyChanged()
        {
            if (updatingControls || workingVersion == null) { return; }
            MarketDraft(workingVersion, currentMarket).Currency = marketCurrency.Text.Trim(); UpdateButtons();
        }

        /// <summary>
        /// Writes a base amount editor into the matching base value of the current market, then
        /// rebuilds rows so dependent rows are recalculated from the new base. Non-base selections
        /// are ignored.
        /// </summary>
        private void AmountChanged(int period)
        {
            if (updatingControls || workingVersion == null) { return; }
            FloorRow row = SelectedRow();
            if (row == null || !row.IsBase) { return; }
            // Looks up the base entry by class; Single throws if the draft has no entry, or more
            // than one, for that class.
            FloorBaseValue value = MarketDraft(workingVersion, currentMarket).Bases.Single(delegate(FloorBaseValue x) { return x.Class == row.Class; });
            if (period == 0) { value.Daily = amounts[0].Value; }
            else if (period == 1) { value.Weekly = amounts[1].Value; }
            else { value.Monthly = amounts[2].Value; }
            // Rebuilding resets the panel through UpdateEditor, which runs under updatingControls,
            // so writing the amounts back does not loop into this handler.
            selectedClass = row.Class; RefreshRows(selectedClass); UpdateButtons();
        }

        /// <summary>
        /// Returns 0, 1 or 2 for the daily, weekly or monthly dependency column, and -1 for every
        /// other column or a negative index.
        /// </summary>
        private int DeltaPeriod(int column)
        {
            return column < 0 ? -1 : Array.IndexOf(DeltaColumns, grid.Columns[column].Name);
        }

        /// <summary>
        /// Accepts a plain or em dash as zero; otherwise the text must parse through
        /// DisplayFormats.TryMoneyInput, lie within ±1,000,000,000 and have at most two decimals.
        /// </summary>
        private static bool TryDependencyInput(object input, out decimal amount)
        {
            string text = Convert.ToString(input, CultureInfo.CurrentCulture).Trim();
            if (text == "-" || text == "—") { amount = 0; return true; }
            // Example: 12.345 rounds to 12.35, which differs from the input, so it is rejected;
            // 12.30 equals its rounding and passes.
            return DisplayFormats.TryMoneyInput(input, out amount) &&
                amount >= -1000000000 && amount <= 1000000000 && amount == decimal.Round(amount, 2);
        }

        /// <summary>
        /// Runs only while a dependency cell is actually being edited. Setting Cancel keeps the
        /// editor open on bad input, with the hint shown as the cell's error text.
        /// </summary>
        private void ValidateDependencyCell(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (rebuilding || e.RowIndex < 0 || DeltaPeriod(e.ColumnIndex) < 0 || !grid.IsCurrentCellInEditMode) { return; }
            decimal amount;
            bool valid = TryDependencyInput(e.FormattedValue, out amount);
            e.Cancel = !valid;
            grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText = valid
                ? ""
                : "Use un número con hasta dos decimales; los paréntesis restan. Esc cancela.";
        }

        /// <summary>
        /// Converts accepted input to a decimal, so the cell stores a number; a dash becomes 0.
        /// Rejected input throws FormatException.
        /// </summary>
        private void ParseDependencyCell(object sender, DataGridViewCellParsingEventArgs e)
        {
            if (e.RowIndex < 0 || DeltaPeriod(e.ColumnIndex) < 0) { return; }
            decimal amount;
            if (!TryDependencyInput(e.Value, out amount))
            {
                throw new FormatException("El ajuste requiere un número con hasta dos decimales.");
            }
            e.Value = amount;
            e.ParsingApplied = true;
        }

        /// <summary>
        /// Copies a committed dependency cell into the working version's dependency entry for the
        /// current market and class, then schedules one grid rebuild.
        /// </summary>
        private void DependencyCellChanged(object sender, DataGridViewCellEventArgs e)
        {
            int period = DeltaPeriod(e.ColumnIndex);
            if (rebuilding || updatingControls || period < 0 || e.RowIndex < 0 || workingVersion == null || !editDependencies.Checked) { return; }
            FloorRow row = grid.Rows[e.RowIndex].Tag as FloorRow;
            if (row == null || row.IsBase) { return; }
            decimal amount;
            DataGridViewCell cell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (!TryDependencyInput(cell.Value, out amount)) { return; }
            // Single throws unless exactly one dependency entry exists for this market and class;
            // NewVersion and DependencyEditingChanged call InitializeDependencies before editing
            // starts.
            FloorDependencyValue value = workingVersion.Dependencies.Single(delegate(FloorDependencyValue x) { return x.Market == currentMarket && x.Class == row.Class; });
            if (period == 0) { value.Daily = amount; }
            else if (period == 1) { value.Weekly = amount; }
            else { value.Monthly = amount; }
            UpdateButtons();
            // Further commits before the deferred rebuild runs only update values; the one pending
            // rebuild shows all of them.
            if (dependencyRefreshQueued) { return; }
            dependencyRefreshQueued = true;
            FloorVersion edited = workingVersion;
            string market = currentMarket;
            // Deferred with BeginInvoke so the grid finishes handling the current commit before
            // RefreshRows clears every row. The rebuild is skipped if the control is gone or the
            // working version or market changed in the meantime.
            BeginInvoke(new Action(delegate
            {
                dependencyRefreshQueued = false;
                if (!IsDisposed && workingVersion == edited && currentMarket == market) { RefreshRows(selectedClass); }
            }));
        }

        /// <summary>
        /// Reacts to the user toggling dependency editing. Turning it off commits or cancels the
        /// open edit; turning it on without a working version first starts one from the selected
        /// version, keeping the selected class.
        /// </summary>
        private void DependencyEditingChanged()
        {
            if (updatingControls || rebuilding) { return; }
            bool enabled = editDependencies.Checked;
            if (!enabled)
            {
                if (!grid.EndEdit()) { grid.CancelEdit(); }
                SetDependencyEditing(false);
                RefreshRows(selectedClass);
                return;
            }
            // NewVersion does not prompt here since there is no working version; it also resets
            // the class to ECAR, so the previous class is restored afterwards.
            if (workingVersion == null)
            {
                string keep = selectedClass;
                NewVersion();
                if (workingVersion == null) { SetDependencyEditing(false); return; }
                selectedClass = keep;
                RefreshRows(keep);
            }
            // Ensures dependency entries exist for every market and class before cells can be
            // edited, also for a working version created earlier.
            book.InitializeDependencies(workingVersion);
            SetDependencyEditing(true);
            UpdateButtons();
        }

        /// <summary>
        /// Sets the checkbox and the read-only state and colors of all dependency cells in one
        /// step. Base rows stay read-only either way; editable cells are tinted yellow, locked ones
        /// light grey-blue.
        /// </summary>
        private void SetDependencyEditing(bool enabled)
        {
            // The checkbox change runs under updatingControls so DependencyEditingChanged ignores
            // it; the previous flag value is restored, not cleared, so a caller that already set
            // it keeps it set.
            bool previous = updatingControls;
            updatingControls = true;
            editDependencies.Checked = enabled;
            updatingControls = previous;
            foreach (string column in DeltaColumns)
            {
                if (grid.Columns.Contains(column)) { grid.Columns[column].ReadOnly = !enabled; }
            }
            foreach (DataGridViewRow row in grid.Rows)
            {
                FloorRow floorRow = row.Tag as FloorRow;
                if (floorRow == null) { continue; }
                foreach (string column in DeltaColumns)
                {
                    row.Cells[column].ReadOnly = floorRow.IsBase || !enabled;
                    row.Cells[column].Style.BackColor = !floorRow.IsBase && enabled
                        ? Color.FromArgb(255, 244, 209)
                        : Color.FromArgb(240, 246, 249);
                }
            }
            sourceNotice.Text = enabled
                ? "Dependencias desbloqueadas sólo para esta versión. Los paréntesis restan; el guion equivale a cero."
                : "Piso calculado = base + dependencia del mismo período. Los ajustes se conservan por mercado y versión.";
            sourceNotice.AccessibleName = sourceNotice.Text;
        }

        /// <summary>
        /// Follows the user's row choice into selectedClass and the side panel; ignored while
        /// RefreshRows is replacing rows.
        /// </summary>
        private void GridSelectionChanged(object sender, EventArgs e)
        {
            if (rebuilding) { return; }
            FloorRow row = SelectedRow();
            if (row == null) { return; }
            selectedClass = row.Class; UpdateEditor();
        }

        /// <summary>
        /// Returns the FloorRow attached to the current grid row, or null when there is none.
        /// </summary>
        private FloorRow SelectedRow()
        {
            return grid.CurrentRow == null ? null : grid.CurrentRow.Tag as FloorRow;
        }

        /// <summary>
        /// Rebuilds all grid rows for the visible version and current market, then restores the
        /// selected class, column and scroll position where possible.
        /// </summary>
        private void RefreshRows(string keepClass)
        {
            // Scroll, class and column are captured before the rows are cleared, because clearing
            // resets them.
            int scrollX = grid.HorizontalScrollingOffset;
            int scrollY = grid.FirstDisplayedScrollingRowIndex;
            string previous = SelectedRow() == null ? null : SelectedRow().Class;
            string previousColumn = grid.CurrentCell == null ? "Class" : grid.CurrentCell.OwningColumn.Name;
            // Mutes selection, validation and value handlers during the rebuild, and cancels any
            // open edit, since its row is about to disappear.
            rebuilding = true;
            grid.CancelEdit();
            grid.Rows.Clear();
            FloorVersion version = VisibleVersion;
            FloorDraft draft = DisplayMarketDraft(version, currentMarket);
            List<FloorRow> rows = book.GetRows(currentMarket, draft, version == null ? null : version.Dependencies);
            foreach (FloorRow row in rows)
            {
                string state = row.IsBase ? "Base" : (row.CalculatedPeriods.Any(delegate(bool x) { return x; }) ? "Calculado" : "Referencia");
                string source = SourceShort(row.Source);
                // Base rows show "Base" as reference and DBNull in the dependency cells, since
                // they have no dependency. State is Base, Calculado when any period is calculated,
                // otherwise Referencia.
                int rowIndex = grid.Rows.Add(row.Class, row.IsBase ? "Base" : row.ReferenceClass, row.Amounts[0], row.Amounts[1], row.Amounts[2], row.IsBase ? (object)DBNull.Value : row.DeltaAmounts[0], row.IsBase ? (object)DBNull.Value : row.DeltaAmounts[1], row.IsBase ? (object)DBNull.Value : row.DeltaAmounts[2], state, source);
                DataGridViewRow gridRow = grid.Rows[rowIndex];
                gridRow.Tag = row;
                gridRow.DefaultCellStyle.Font = row.IsBase ? baseRowFont : grid.DefaultCellStyle.Font;
                if (row.IsBase) { gridRow.DefaultCellStyle.BackColor = Color.FromArgb(235, 246, 246); }
                gridRow.Cells[0].ToolTipText = row.IsBase ? "Base editable: " + row.Class : "Clase dependiente de " + row.ReferenceClass;
                gridRow.Cells[1].ToolTipText = row.IsBase ? "Fila base" : "Referencia literal a " + row.ReferenceClass;
                for (int i = 0; i < 3; i++)
                {
                    DataGridViewCell cell = gridRow.Cells[2 + i];
                    cell.ToolTipText = PeriodTooltip(row, i, draft);
                    if (row.ChangedPeriods[i]) { cell.Style.BackColor = Color.FromArgb(213, 238, 235); }
                    DataGridViewCell deltaCell = gridRow.Cells[DeltaColumns[i]];
                    // Dependency cells are editable only on non-base rows while the toggle is on;
                    // SetDependencyEditing below sets the final state.
                    deltaCell.ReadOnly = row.IsBase || !editDependencies.Checked;
                    deltaCell.ToolTipText = row.IsBase ? "La clase base no tiene dependencia." :
                        "Ajuste " + FloorBook.Periods[i] + " respecto de " + row.ReferenceClass + ": " +
                        SignedDelta(row.DeltaAmounts[i]) + ". Fuente original: " + Literal(row.Deltas[i]) +
                        ". Marque Editar dependencias para cambiar sólo esta versión.";
                }
                gridRow.Cells["State"].ToolTipText = state == "Calculado"
                    ? "Base del mismo período más el ajuste de esta versión."
                    : (state == "Base" ? "Piso de la clase base." : "Importe literal de la fotografía. Las versiones se recalculan a partir de las bases.");
                gridRow.Cells["Source"].ToolTipText = row.Source + "\n" + row.Warning;
            }
            // Reselects keepClass; if it is missing, the first base row is chosen instead, and
            // selectedClass follows whichever row was chosen.
            int index = rows.FindIndex(delegate(FloorRow x) { return x.Class == keepClass; });
            if (index < 0) { index = rows.FindIndex(delegate(FloorRow x) { return x.IsBase; }); }
            if (index >= 0 && grid.Columns.Count > 0)
            {
                grid.CurrentCell = grid.Rows[index].Cells[grid.Columns.Contains(previousColumn) ? previousColumn : "Class"];
                grid.Rows[index].Selected = true; selectedClass = rows[index].Class;
            }
            // Vertical scroll is restored only when the same class is still selected, so a
            // different selection is not scrolled out of view.
            if (previous == selectedClass && scrollY >= 0 && scrollY < grid.Rows.Count)
            {
                grid.FirstDisplayedScrollingRowIndex = scrollY;
            }
            grid.HorizontalScrollingOffset = scrollX;
            rebuilding = false;
            // Dependency editing stays on only while a working version exists; otherwise the
            // toggle is forced off.
            SetDependencyEditing(editDependencies.Checked && workingVersion != null);
            UpdateEditor();
        }

        /// <summary>
        /// Builds the amount cell tooltip: period, current amount and source text, then for
        /// dependent rows the reference base, adjustment, calculation and original dependency, plus
        /// any row warning.
        /// </summary>
        private string PeriodTooltip(FloorRow row, int period, FloorDraft draft)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.Append(FloorBook.Periods[period]).Append(" · Importe actual: ")
                .Append(DisplayFormats.Money(row.Amounts[period])).Append(" · Texto fuente: ").Append(row.SourceTexts[period]);
            if (row.IsBase && row.ChangedPeriods[period]) { text.Append(" · Base modificada en esta versión."); }
            if (!row.IsBase)
            {
                text.Append(" · Base: ").Append(row.ReferenceClass).Append(" · ajuste: ").Append(SignedDelta(row.DeltaAmounts[period]));
                if (row.CalculatedPeriods[period]) { text.Append(" · Cálculo: ").Append(Formula(row, period, draft)); }
                text.Append(" · Dependencia original: ").Append(Literal(row.Deltas[period]));
            }
            if (!string.IsNullOrEmpty(row.Warning)) { text.Append(" · ").Append(row.Warning); }
            return text.ToString();
        }

        private static string Literal(string text) { return string.IsNullOrWhiteSpace(text) ? "—" : text; }

        /// <summary>
        /// Negative adjustments are shown in parentheses without a minus. Example: -5 gives "(" +
        /// Money(5) + ")"; 5 gives Money(5).
        /// </summary>
        private static string SignedDelta(decimal value)
        {
            return value < 0 ? "(" + DisplayFormats.Money(Math.Abs(value)) + ")" : DisplayFormats.Money(value);
        }

        /// <summary>
        /// Describes a calculated amount as reference base, sign and adjustment, and the row's
        /// amount. Example: base 40, adjustment -5 and amount 35 read 40 − 5 = 35, each formatted
        /// by DisplayFormats.Money. The result is taken from the row, not recomputed here.
        /// </summary>
        private static string Formula(FloorRow row, int period, FloorDraft draft)
        {
            if (row.IsBase || draft == null) { return "Referencia original"; }
            FloorBaseValue reference = draft.Bases.Single(delegate(FloorBaseValue x) { return x.Class == row.ReferenceClass; });
            decimal basis = period == 0 ? reference.Daily : (period == 1 ? reference.Weekly : reference.Monthly);
            return DisplayFormats.Money(basis) + (row.DeltaAmounts[period] < 0 ? " − " : " + ") +
                DisplayFormats.Money(Math.Abs(row.DeltaAmounts[period])) + " = " + DisplayFormats.Money(row.Amounts[period]);
        }

        /// <summary>
        /// Keeps the text before the first semicolon for the Source column; the full text stays in
        /// the cell tooltip. Blank sources show a pending label.
        /// </summary>
        private static string SourceShort(string source)
        {
            if (string.IsNullOrWhiteSpace(source)) { return "Fuente pendiente"; }
            int separator = source.IndexOf(';');
            return separator >= 0 ? source.Substring(0, separator) : source;
        }

        /// <summary>
        /// Right-aligns decimal cells with a money format and left-aligns everything else,
        /// including DBNull dependency cells of base rows.
        /// </summary>
        private void FormatTableCell(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) { return; }
            if (e.Value is decimal)
            {
                e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                // Sections are positive;negative;zero. Dependency cells: 12.5 shows "$ 12.5", -3.5
                // shows "($ 3.5)", zero shows "-". Amount cells: -3.5 shows "$ -3.5", zero "$ 0".
                // The separator comes from DisplayFormats.MoneyCulture.
                e.CellStyle.Format = DeltaPeriod(e.ColumnIndex) >= 0 ? "'$ '0.##;('$ '0.##);'-'" : "'$ '0.##;'$ '-0.##;'$ '0";
                e.CellStyle.FormatProvider = DisplayFormats.MoneyCulture;
            }
            else { e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft; }
        }

        /// <summary>
        /// Refills the metadata strip and side panel from the working version, or the selected
        /// saved version when not editing, and enables the editors only while editing.
        /// </summary>
        private void UpdateEditor()
        {
            if (amounts[0] == null) { return; }
            // All control writes below run under updatingControls so their change events do not
            // write back into the working version.
            updatingControls = true;
            FloorVersion version = VisibleVersion;
            FloorDraft draft = MarketDraft(version, currentMarket);
            FloorRow row = SelectedRow();
            bool editing = workingVersion != null;
            if (metadataFields != null)
            {
                metadataFields.Visible = editing;
                // The metadata row shrinks to 32 px outside edit mode, leaving only the status
                // line.
                rootLayout.RowStyles[2].Height = editing ? 86 : 32;
            }
            versionName.Enabled = editing; validFrom.Enabled = editing; validTo.Enabled = editing; versionNotes.Enabled = editing; marketCurrency.Enabled = editing;
            versionName.Text = editing ? workingVersion.Name : (selectedVersion == null ? "" : selectedVersion.Name);
            string from = editing ? workingVersion.ValidFrom : (selectedVersion == null ? "" : selectedVersion.ValidFrom);
            string to = editing ? workingVersion.ValidTo : (selectedVersion == null ? "" : selectedVersion.ValidTo);
            // An empty date unchecks the picker; a date that does not parse as yyyy-MM-dd leaves
            // the picker checked with its previous value.
            validFrom.Checked = !string.IsNullOrEmpty(from); validTo.Checked = !string.IsNullOrEmpty(to);
            if (validFrom.Checked) { SetDatePicker(validFrom, from); }
            if (validTo.Checked) { SetDatePicker(validTo, to); }
            versionNotes.Text = editing ? workingVersion.Notes : (selectedVersion == null ? "" : selectedVersion.Notes);
            marketCurrency.Text = draft == null ? "" : draft.Currency ?? "";
            bool baseSelected = row != null && row.IsBase;
            selectedBase.Text = baseSelected ? row.Class + " · " + currentMarket : "Seleccione ECAR, ICAR, CFAR o PFAR";
            for (int i = 0; i < 3; i++)
            {
                amounts[i].Enabled = editing && baseSelected;
                decimal value = baseSelected ? row.Amounts[i] : 0;
                // Amounts above the editor's maximum are clamped before assignment to stay inside
                // the editor's range.
                if (value > amounts[i].Maximum) { value = amounts[i].Maximum; }
                amounts[i].Value = value;
            }
            if (row == null) { sourceInfo.Text = "Moneda y vigencia de la fuente: por confirmar."; }
            else { sourceInfo.Text = (row.IsBase ? "Clase base." : "Ajustes de esta versión: D " + SignedDelta(row.DeltaAmounts[0]) + "; S " + SignedDelta(row.DeltaAmounts[1]) + "; M " + SignedDelta(row.DeltaAmounts[2]) + ".\n") + row.Source + "\n" + row.Warning; }
            // The status line states whether the view is read-only reference data, a read-only
            // saved version or an edit in progress.
            if (!editing) { editorStatus.Text = selectedVersion == null ? "Referencia original · sólo consulta." : "Versión guardada · sólo consulta. Use Nueva versión para editar."; }
            else { editorStatus.Text = "La versión en edición reúne los cuatro mercados. Guardar crea una revisión inmutable y no la activa."; }
            updatingControls = false; UpdateButtons();
        }

        /// <summary>
        /// Reads the yyyy-MM-dd form that DateValue writes; other text leaves the picker's value
        /// unchanged.
        /// </summary>
        private static void SetDatePicker(DateTimePicker picker, string date)
        {
            DateTime parsed;
            if (DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) { picker.Value = parsed; }
        }

        /// <summary>
        /// Stores the picker date as invariant yyyy-MM-dd, or an empty string when the picker is
        /// unchecked.
        /// </summary>
        private static string DateValue(DateTimePicker picker)
        {
            return picker.Checked ? picker.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Sets button states from the two version fields: New is always enabled, Changes needs a
        /// working or saved version, Save and Discard need a working version, and Save is
        /// highlighted only while editing.
        /// </summary>
        private void UpdateButtons()
        {
            bool editing = workingVersion != null;
            newVersionButton.Enabled = true; changesButton.Enabled = editing || selectedVersion != null;
            saveVersionButton.Enabled = editing; discardButton.Enabled = editing;
            saveVersionButton.BackColor = editing ? Teal : Color.FromArgb(231, 235, 240);
            saveVersionButton.ForeColor = editing ? Color.White : Color.DimGray;
            saveVersionButton.FlatAppearance.BorderColor = editing ? Teal : Color.FromArgb(210, 219, 228);
            saveVersionButton.UseVisualStyleBackColor = false;
            // Activation is only for saved versions, and never while an unsaved edit is pending.
            activateButton.Enabled = workingVersion == null && selectedVersion != null;
        }

        /// <summary>
        /// Shows the selected version's name, id and validity; while editing, the working version's
        /// name replaces the validity part.
        /// </summary>
        private void UpdateVersionInfo()
        {
            if (selectedInfo == null) { return; }
            string reference = selectedVersion == null ? "Referencia original" : selectedVersion.Name + " · v" + selectedVersion.Id;
            string period = selectedVersion == null ? "" : (string.IsNullOrEmpty(selectedVersion.ValidFrom) ? " · Sin período" : " · Vigencia " + selectedVersion.ValidFrom + " a " + selectedVersion.ValidTo);
            selectedInfo.Text = "VERSIÓN SELECCIONADA: " + reference + (workingVersion == null ? period : "   |   EN EDICIÓN: " + (string.IsNullOrWhiteSpace(workingVersion.Name) ? "Nueva versión" : workingVersion.Name));
        }

        /// <summary>
        /// Asks the store for the version effective today and shows its name and period, or Default
        /// when it has no start date. Any exception from the store is replaced by an
        /// unavailable-status text.
        /// </summary>
        private void UpdateActiveToday()
        {
            if (activeToday == null || store == null) { return; }
            try
            {
                FloorVersion active = store.GetEffectiveFloorVersion(DateTime.Today);
                activeToday.Text = active == null
                    ? "ACTIVA HOY: ninguna versión tiene vigencia"
                    : "ACTIVA HOY: " + active.Name + (string.IsNullOrEmpty(active.ValidFrom) ? " · Default" : " · " + active.ValidFrom + " a " + active.ValidTo);
            }
            catch { activeToday.Text = "ACTIVA HOY: estado no disponible"; }
        }

        /// <summary>
        /// Builds a plain-text report of per-period changes for each market and shows it in a modal
        /// dialog. A working version is compared with the version it was copied from; a saved
        /// version is compared with the reference original.
        /// </summary>
        private void ShowChanges()
        {
            FloorVersion target = VisibleVersion;
            if (target == null) { Notify("Seleccione o cree una versión para ver sus cambios.", "Ver cambios", MessageBoxIcon.Information); return; }
            // Outside edit mode previous stays null, so each market is compared with the rows
            // built from no draft and no dependencies, the reference original.
            FloorVersion previous = workingVersion == null ? null : comparisonVersion;
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.AppendLine("VERSIÓN SELECCIONADA: " + (selectedVersion == null ? "Referencia original" : selectedVersion.Name));
            if (workingVersion != null) { text.AppendLine("VERSIÓN EN EDICIÓN: " + workingVersion.Name + " · todavía no guardada"); }
            else { text.AppendLine("Versión guardada de sólo consulta."); }
            text.AppendLine("Moneda de cada mercado y período se conserva de forma independiente. No se emite una comparación de reservas.");
            foreach (string market in FloorBook.Markets)
            {
                FloorDraft newDraft = DisplayMarketDraft(target, market);
                FloorDraft oldDraft = DisplayMarketDraft(previous, market);
                // Both sides are built through the same row builder, so amounts and adjustments
                // are compared as the grid would show them.
                List<FloorRow> currentRows = book.GetRows(market, newDraft, target.Dependencies);
                List<FloorRow> previousRows = book.GetRows(market, oldDraft, previous == null ? null : previous.Dependencies);
                text.AppendLine();
                text.AppendLine(market + " · moneda " + (string.IsNullOrWhiteSpace(newDraft.Currency) ? "por confirmar" : newDraft.Currency));
                bool changed = false;
                foreach (FloorRow row in currentRows)
                {
                    // Matches rows by class; Single throws if the previous rows lack that class or
                    // contain it twice.
                    FloorRow old = previousRows.Single(delegate(FloorRow x) { return x.Class == row.Class; });
                    List<string> parts = new List<string>();
                    for (int i = 0; i < 3; i++)
                    {
                        // A period is listed when its amount changed, or, for dependent rows, its
                        // adjustment changed even with the same amount.
                        if (row.Amounts[i] != old.Amounts[i] || (!row.IsBase && row.DeltaAmounts[i] != old.DeltaAmounts[i]))
                        {
                            string part = FloorBook.Periods[i] + " " + DisplayFormats.Money(old.Amounts[i]) + " → " + DisplayFormats.Money(row.Amounts[i]);
                            if (!row.IsBase) { part += " (base " + row.ReferenceClass + ": " + Formula(row, i, newDraft) + ")"; }
                            if (!row.IsBase && row.DeltaAmounts[i] != old.DeltaAmounts[i]) { part += "; dependencia " + SignedDelta(old.DeltaAmounts[i]) + " → " + SignedDelta(row.DeltaAmounts[i]); }
                            parts.Add(part);
                        }
                    }
                    if (parts.Count > 0) { changed = true; text.AppendLine(row.Class + (row.IsBase ? " [base]" : " [calculado]") + ": " + string.Join("; ", parts.ToArray())); }
                }
                if (!changed) { text.AppendLine("Sin cambios de pisos ni dependencias respecto de " + (previous == null ? "la referencia original" : "la versión seleccionada") + "."); }
            }
            text.AppendLine();
            text.AppendLine("Cada dependiente se calcula como base + ajuste de su período. Los paréntesis restan y el guion equivale a cero. Las fotos pueden contener importes aproximados; sus valores originales se conservan en Referencia original.");
            // The form and its controls are disposed when the using block ends, after the modal
            // dialog closes.
            using (Form form = new Form { Text = "Cambios de la versión", Width = 900, Height = 680, StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = Paper })
            {
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, Padding = new Padding(12) };
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                RichTextBox view = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, ScrollBars = RichTextBoxScrollBars.Vertical, BackColor = Color.White, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9), Text = text.ToString(), AccessibleName = "Detalle de cambios y cálculos" };
                layout.Controls.Add(view, 0, 0);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
                buttons.Controls.Add(ActionButton("Cerrar", delegate { form.Close(); }));
                form.Controls.Add(buttons);
                SmallScreenLayout.Attach(form, layout, new Size(620, 360));
                ShowModal(form);
            }
        }

        /// <summary>
        /// Activates the selected saved version after confirmation. A version without a start date
        /// becomes the Default; otherwise it becomes active for its inclusive date range.
        /// </summary>
        private void ActivateSelectedVersion()
        {
            if (workingVersion != null) { Notify("Guarde la versión antes de activarla.", "Activar versión", MessageBoxIcon.Information); return; }
            if (selectedVersion == null) { Notify("La referencia original no se puede activar. Guarde una versión con nombre.", "Activar versión", MessageBoxIcon.Information); return; }
            // An empty ValidFrom is the signal for a Default activation, both in the question
            // shown and in the store call.
            bool defaultOnly = string.IsNullOrEmpty(selectedVersion.ValidFrom);
            string question = defaultOnly
                ? "¿Usar ‘" + selectedVersion.Name + "’ como Default? Se aplicará cuando no haya una temporada activa."
                : "¿Activar ‘" + selectedVersion.Name + "’ desde " + selectedVersion.ValidFrom + " hasta " + selectedVersion.ValidTo + " inclusive?";
            if (Ask(question, "Activar versión", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }
            try
            {
                store.ActivateFloorVersion(selectedVersion.Id, defaultOnly);
                UpdateActiveToday();
                editorStatus.Text = defaultOnly ? "Versión activada como Default." : "Versión activada para su vigencia inclusiva.";
            }
            catch (Exception error) { Notify(error.Message, "No se pudo activar la versión", MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Lists all activations from the store with their state and lets the user deactivate one;
        /// the version itself is kept.
        /// </summary>
        private void ShowVigencies()
        {
            using (Form form = new Form { Text = "Vigencias de pisos", Width = 860, Height = 500, StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = Paper })
            {
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, Padding = new Padding(10) };
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                DataGridView history = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToOrderColumns = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, EnableHeadersVisualStyles = false, ColumnHeadersHeight = 34, AccessibleName = "Historial de vigencias de pisos" };
                history.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Navy, ForeColor = Color.White, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
                foreach (string title in new[] { "Versión", "Estado", "Desde", "Hasta", "Creada" }) { history.Columns.Add(title, title); }
                // Version names are looked up once for the dialog; ToDictionary throws if two
                // versions share an id.
                Dictionary<long, FloorVersion> versions = store.GetFloorVersions().ToDictionary(delegate(FloorVersion x) { return x.Id; });
                foreach (FloorActivation activation in store.GetFloorActivations())
                {
                    // Activations whose version is not in the dictionary are labeled with their
                    // version id instead of a name.
                    FloorVersion version; versions.TryGetValue(activation.VersionId, out version);
                    int rowIndex = history.Rows.Add(version == null ? "Versión " + activation.VersionId : version.Name, ActivationState(activation, DateTime.Today), activation.IsDefault ? "—" : activation.ValidFrom, activation.IsDefault ? "—" : activation.ValidTo, SavedDate(activation.CreatedAt));
                    history.Rows[rowIndex].Tag = activation;
                }
                layout.Controls.Add(history, 0, 0);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
                Button close = ActionButton("Cerrar", delegate { form.Close(); });
                Button deactivate = ActionButton("Desactivar", delegate
                {
                    if (history.CurrentRow == null) { Notify("Seleccione una vigencia.", "Desactivar", MessageBoxIcon.Information); return; }
                    FloorActivation selected = history.CurrentRow.Tag as FloorActivation;
                    if (selected == null) { return; }
                    // A non-empty CancelledAt marks an activation as already deactivated;
                    // ActivationState uses the same test.
                    if (selected.CancelledAt != "") { Notify("Esta vigencia ya está desactivada.", "Desactivar", MessageBoxIcon.Information); return; }
                    if (Ask("¿Desactivar la vigencia seleccionada? La versión se conserva.", "Desactivar vigencia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { return; }
                    // After a successful deactivation the active-today label and the list are
                    // reloaded from the store.
                    try { store.DeactivateFloorActivation(selected.Id); UpdateActiveToday(); RefreshActivationRows(history, versions); }
                    catch (Exception error) { Notify(error.Message, "No se pudo desactivar", MessageBoxIcon.Error); }
                });
                buttons.Controls.Add(close); buttons.Controls.Add(deactivate); form.Controls.Add(buttons);
                SmallScreenLayout.Attach(form, layout, new Size(600, 320)); ShowModal(form);
            }
        }

        /// <summary>
        /// Reloads the activation rows and keeps the previously selected activation current by its
        /// id.
        /// </summary>
        private void RefreshActivationRows(DataGridView history, Dictionary<long, FloorVersion> versions)
        {
            long selectedId = 0;
            FloorActivation current = history.CurrentRow == null ? null : history.CurrentRow.Tag as FloorActivation;
            if (current != null) { selectedId = current.Id; }
            history.Rows.Clear();
            foreach (FloorActivation activation in store.GetFloorActivations())
            {
                FloorVersion version; versions.TryGetValue(activation.VersionId, out version);
                int rowIndex = history.Rows.Add(version == null ? "Versión " + activation.VersionId : version.Name, ActivationState(activation, DateTime.Today), activation.IsDefault ? "—" : activation.ValidFrom, activation.IsDefault ? "—" : activation.ValidTo, SavedDate(activation.CreatedAt));
                history.Rows[rowIndex].Tag = activation;
                if (activation.Id == selectedId) { history.CurrentCell = history.Rows[rowIndex].Cells[0]; }
            }
        }

        /// <summary>
        /// Checks in order: deactivated first, then Default, then date range. Dates must be
        /// yyyy-MM-dd; both ends count as active, so today equal to ValidTo is still Activa and
        /// only the following day is Finalizada.
        /// </summary>
        private static string ActivationState(FloorActivation activation, DateTime today)
        {
            if (activation.CancelledAt != "") { return "Desactivada"; }
            if (activation.IsDefault) { return "Default"; }
            DateTime from, to;
            if (!DateTime.TryParseExact(activation.ValidFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out from) ||
                !DateTime.TryParseExact(activation.ValidTo, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out to)) { return "Vigencia inválida"; }
            if (today.Date < from.Date) { return "Programada"; }
            if (today.Date > to.Date) { return "Finalizada"; }
            return "Activa";
        }

        /// <summary>
        /// Shows the form modally over this control, or hands it to the test hook instead.
        /// </summary>
        private void ShowModal(Form form)
        {
            if (ModalForTests != null) { ModalForTests(form); return; }
            form.ShowDialog(this);
        }

        /// <summary>
        /// Returns the user's answer from a message box, or from the test hook when one is set.
        /// </summary>
        private DialogResult Ask(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return DialogForTests == null ? MessageBox.Show(this, text, caption, buttons, icon) : DialogForTests(text, buttons, icon);
        }

        /// <summary>
        /// Shows an OK message box, or passes the text to the test hook when one is set.
        /// </summary>
        private void Notify(string text, string caption, MessageBoxIcon icon)
        {
            if (NoticeForTests != null) { NoticeForTests(text, caption, icon); return; }
            MessageBox.Show(this, text, caption, MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// Parses a UTC timestamp with seven fractional digits and a trailing Z, then shows it in
        /// local time as dd/MM/yyyy HH:mm; any other text yields "fecha no disponible".
        /// </summary>
        private static string SavedDate(string utc)
        {
            DateTime parsed;
            return DateTime.TryParseExact(utc, "yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed) ? parsed.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture) : "fecha no disponible";
        }

        /// <summary>
        /// One selector entry; ToString supplies the text the ComboBox displays. The reference
        /// entry has no Version, and every other entry has one.
        /// </summary>
        private sealed class VersionChoice
        {
            public FloorVersion Version;
            public bool IsReference;
            public override string ToString() { return IsReference ? "Referencia original" : Version.Name + " · v" + Version.Id + " · " + FloorTablesView.SavedDate(Version.SavedAt); }
        }

        /// <summary>
        /// Stops the timer before disposing it so no further tick reaches a disposed control, and
        /// releases the bold row font this control owns.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) { activationTimer.Stop(); activationTimer.Dispose(); baseRowFont.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
