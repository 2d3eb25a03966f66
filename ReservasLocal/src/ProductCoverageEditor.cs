/*
 * Shows an editable checklist of coverage codes for one product prefix and saves the checked codes
 * through the configuration service. Each render builds the list from the fixed primary codes, the
 * catalog product's coverage rows, the saved per-product choices and the saved option list, then
 * leaves out hidden codes. A baseline copy of the rendered check states drives the dirty flag,
 * which enables the save button and makes product switches, refreshes, restores and option edits
 * prompt first. The three prompt delegates replace the built-in dialogs when they are set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ReservasLocal {
    public sealed class ProductCoverageEditor : UserControl
    {
        /// <summary>
        /// Fixed codes that always come first: ReadChoices adds them to its candidates before
        /// catalog and saved codes, and PrimaryOrder sorts by their position here. Unless a saved
        /// option hides them, they appear for every product.
        /// </summary>
        internal static readonly string[] PrimaryCodes = { "CDW", "TPL", "DP", "CDW-TP", "TPL1", "RSP", "KM LIBRE", "TAX" };

        private readonly Catalog catalog;
        private readonly ClientConfigurationService service;
        /// <summary>
        /// Checkbox per rendered code, and the check state each code had when it was last rendered
        /// or saved. Both use case-insensitive keys, so "cdw" and "CDW" count as one entry. IsDirty
        /// compares the two dictionaries.
        /// </summary>
        private readonly Dictionary<string, CheckBox> checks = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> baselineSelections = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly TableLayoutPanel rows;
        private readonly Panel checklistViewport;
        private readonly Label prefixLabel;
        private readonly Label emptyLabel;
        private readonly Button saveButton;
        private readonly Button resetButton;
        private readonly Button optionsButton;
        /// <summary>
        /// True while rows are being rebuilt, so that CheckedChanged handlers and UpdateDirtyState
        /// do nothing until the rebuild ends.
        /// </summary>
        private bool loading;

        public string CurrentPrefix { get; private set; }
        public event EventHandler SettingsChanged;
        /// <summary>
        /// When these delegates are null, the control falls back to its own dialog or MessageBox.
        /// Each delegate gets the owning form, which can be null.
        /// </summary>
        internal Func<IWin32Window, ProductCoveragePendingDecision> PendingPrompt { get; set; }
        internal Func<IWin32Window, bool> RestorePrompt { get; set; }
        internal Func<IWin32Window, string, bool> SavePrompt { get; set; }

        internal bool HasPendingChanges { get { return IsDirty(); } }

        public ProductCoverageEditor(Catalog catalog, ClientConfigurationService service) {
            if (catalog == null) throw new ArgumentNullException("catalog");
            if (service == null) throw new ArgumentNullException("service");
            this.catalog = catalog;
            this.service = service;
            Dock = DockStyle.Fill;
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = SystemColors.Window;

            // Four rows: title, prefix hint, scrolling checklist that takes the remaining height,
            // and the button bar.
            var root = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
                Padding = new Padding(10), Margin = Padding.Empty, BackColor = SystemColors.Window
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var title = new Label {
                Text = "Inclusiones del producto", AutoSize = true,
                Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, 4)
            };
            root.Controls.Add(title, 0, 0);
            prefixLabel = new Label {
                Text = "Seleccione un producto para editar sus inclusiones.",
                AutoSize = true, MaximumSize = new Size(0, 0),
                Margin = new Padding(0, 0, 0, 8), ForeColor = SystemColors.ControlText
            };
            root.Controls.Add(prefixLabel, 0, 1);

            checklistViewport = new Panel {
                Dock = DockStyle.Fill, AutoScroll = true,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 0, 8)
            };
            // Docked to the top with automatic sizing, so the table grows with its rows and the
            // viewport's AutoScroll adds a scrollbar when it is taller than the viewport.
            rows = new TableLayoutPanel {
                Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, RowCount = 0,
                Padding = new Padding(6), Margin = Padding.Empty
            };
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            checklistViewport.Controls.Add(rows);
            // Placeholder shown when no product is selected. ClearProduct adds this same instance
            // back into the table.
            emptyLabel = new Label {
                Text = "Seleccione un producto para consultar las inclusiones.",
                AutoSize = true, Margin = new Padding(6),
                ForeColor = SystemColors.GrayText
            };
            rows.Controls.Add(emptyLabel, 0, 0);
            rows.SetColumnSpan(emptyLabel, 2);
            rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rows.RowCount = 1;
            root.Controls.Add(checklistViewport, 0, 2);

            var actions = new FlowLayoutPanel {
                Dock = DockStyle.Fill, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true, Margin = Padding.Empty, Padding = Padding.Empty
            };
            saveButton = MakeButton("Guardar cambios");
            saveButton.Click += delegate { SaveDraft(true); };
            resetButton = MakeButton("Restaurar catálogo");
            resetButton.Click += delegate { RestoreCatalog(); };
            optionsButton = MakeButton("Administrar inclusiones");
            optionsButton.Click += delegate { ManageOptions(); };
            actions.Controls.Add(saveButton);
            actions.Controls.Add(resetButton);
            actions.Controls.Add(optionsButton);
            root.Controls.Add(actions, 0, 3);

            // Starts with nothing selected: the checklist and both the save and restore buttons
            // are disabled.
            ClearProduct();
        }

        private static Button MakeButton(string text) {
            return new Button {
                Text = text, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 6, 0),
                Padding = new Padding(6, 3, 6, 3)
            };
        }

        /// <summary>
        /// Returns true when the requested prefix is now current, and false when the user cancelled
        /// or loading failed. The input is trimmed, and blank becomes null. A prefix that differs
        /// only in case counts as the same, so it returns at once with no prompt.
        /// </summary>
        public bool SelectProduct(string prefix) {
            var requested = string.IsNullOrWhiteSpace(prefix) ? null : prefix.Trim();
            if (string.Equals(CurrentPrefix, requested, StringComparison.OrdinalIgnoreCase)) return true;
            if (!ConfirmPendingChanges()) return false;
            if (requested == null) { CurrentPrefix = null; ClearProduct(); return true; }
            try {
                // CurrentPrefix is assigned only after ReadChoices succeeds, so a failed load
                // keeps the previous prefix and the rows already shown.
                var choices = ReadChoices(requested);
                CurrentPrefix = requested;
                RenderChoices(choices);
                return true;
            } catch {
                ShowError("No se pudieron cargar las inclusiones del producto. La selección actual se conserva.");
                return false;
            }
        }

        /// <summary>
        /// Returns true when nothing is pending or the pending edits were saved or discarded. Save
        /// calls SaveDraft(false), so there is no second confirmation. Discard re-reads the stored
        /// choices, which resets the checks to the stored state. Cancel, or any unknown decision,
        /// returns false and leaves the draft alone.
        /// </summary>
        public bool ConfirmPendingChanges() {
            if (!IsDirty()) return true;
            var decision = PendingPrompt == null
                ? ShowPendingPrompt()
                : PendingPrompt(FindForm());
            if (decision == ProductCoveragePendingDecision.Cancel) return false;
            if (decision == ProductCoveragePendingDecision.Save) return SaveDraft(false);
            if (decision != ProductCoveragePendingDecision.Discard) return false;
            if (string.IsNullOrWhiteSpace(CurrentPrefix)) { ClearProduct(); return true; }
            try {
                RenderChoices(ReadChoices(CurrentPrefix));
                return true;
            } catch {
                ShowError("No se pudieron recuperar las inclusiones guardadas. El borrador se conserva.");
                return false;
            }
        }

        /// <summary>
        /// Reloads the stored configuration for the current prefix, for example after another part
        /// of the program has changed it. Pending edits are confirmed first.
        /// </summary>
        public void RefreshConfiguration() {
            if (!ConfirmPendingChanges()) return;
            if (string.IsNullOrWhiteSpace(CurrentPrefix)) { ClearProduct(); return; }
            try { RenderChoices(ReadChoices(CurrentPrefix)); }
            catch { ShowError("No se pudo actualizar la configuración de inclusiones."); }
        }

        /// <summary>
        /// With confirm false, the confirmation question is skipped. Returns true when nothing is
        /// dirty, or when the save succeeded, even if the redisplay afterwards fails.
        /// </summary>
        private bool SaveDraft(bool confirm) {
            if (string.IsNullOrWhiteSpace(CurrentPrefix)) return false;
            if (!IsDirty()) return true;
            var prefix = CurrentPrefix;
            var confirmed = confirm
                ? (SavePrompt == null
                    ? MessageBox.Show(
                        FindForm(),
                        "¿Guardar los cambios de inclusiones para el prefijo " + prefix + "?\n\nSe aplicarán a las reservas de este producto.",
                        "Confirmar cambios", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes
                    : SavePrompt(FindForm(), prefix))
                : true;
            if (!confirmed) return false;
            // Only checked codes are sent. An unchecked code is saved by leaving it out.
            var selected = checks.Where(pair => pair.Value.Checked).Select(pair => pair.Key).ToArray();
            try { service.SaveProduct(prefix, selected); }
            catch {
                ShowError("No se pudieron guardar los cambios de inclusiones. Revise la configuración e inténtelo de nuevo.");
                return false;
            }
            // The baseline is reset before the re-read, so the editor is no longer dirty even if
            // the reload below throws. Listeners are told before the reload.
            SetBaselineFromChecks();
            RaiseSettingsChanged();
            try { RenderChoices(ReadChoices(prefix)); }
            catch { ShowError("Los cambios se guardaron, pero no se pudo actualizar su presentación."); }
            return true;
        }

        /// <summary>
        /// Pending edits are settled first, so the restore question concerns only stored data.
        /// After ResetProduct, the redisplay shows whatever the service then returns.
        /// </summary>
        private void RestoreCatalog() {
            if (string.IsNullOrWhiteSpace(CurrentPrefix)) return;
            if (!ConfirmPendingChanges()) return;
            var confirmed = RestorePrompt == null
                ? ShowRestorePrompt()
                : RestorePrompt(FindForm());
            if (!confirmed) return;
            var prefix = CurrentPrefix;
            try { service.ResetProduct(prefix); }
            catch {
                ShowError("No se pudo restaurar la selección del catálogo.");
                return;
            }
            RaiseSettingsChanged();
            try { RenderChoices(ReadChoices(prefix)); }
            catch { ShowError("La selección se restauró, pero no se pudo actualizar su presentación."); }
        }

        /// <summary>
        /// Opens the option dialog with every known code and its hidden flag. The service is called
        /// only when the dialog returns OK and reports changes. The prefix is captured before
        /// saving, to choose between re-rendering the product and clearing.
        /// </summary>
        private void ManageOptions() {
            if (!ConfirmPendingChanges()) return;
            List<ClientCoverageOption> current;
            try { current = LoadAllOptions(); }
            catch {
                ShowError("No se pudieron cargar las opciones de inclusiones.");
                return;
            }
            using (var dialog = new CoverageOptionsDialog(catalog, current)) {
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK || !dialog.HasChanges) return;
                var prefix = CurrentPrefix;
                try { service.SaveOptions(dialog.ResultOptions); }
                catch {
                    ShowError("No se pudieron guardar las opciones de inclusiones. Revise los códigos e inténtelo de nuevo.");
                    return;
                }
                if (!string.IsNullOrWhiteSpace(prefix)) {
                    RaiseSettingsChanged();
                    try { RenderChoices(ReadChoices(prefix)); }
                    catch { ShowError("Las opciones se guardaron, pero no se pudo actualizar el checklist."); }
                } else {
                    RaiseSettingsChanged();
                    ClearProduct();
                }
            }
        }

        /// <summary>
        /// Builds the rows for a prefix. Codes are collected in this order: primary codes, the
        /// catalog product's coverage codes, saved per-product codes, then visible saved options.
        /// Each is trimmed and kept once, case-insensitively, at its first position. Hidden codes
        /// are skipped. A saved choice is used as it is. Any other code gets a choice derived from
        /// the catalog row's state.
        /// </summary>
        private List<ClientCoverageChoice> ReadChoices(string prefix) {
            var document = service.Load();
            // Codes marked hidden in the saved option list. They are removed even when they are
            // primary codes or catalog codes.
            var hidden = new HashSet<string>(
                (document == null || document.Options == null ? Enumerable.Empty<ClientCoverageOption>() : document.Options)
                .Where(option => option != null && option.Hidden && !string.IsNullOrWhiteSpace(option.Code))
                .Select(option => option.Code.Trim()),
                StringComparer.OrdinalIgnoreCase);
            // Saved choices for the prefix, without blank, hidden or globally hidden codes. When a
            // code appears twice (case-insensitively), the first one is kept.
            var configured = (service.GetCoverageChoices(prefix, false) ?? Enumerable.Empty<ClientCoverageChoice>())
                .Where(choice => choice != null && !string.IsNullOrWhiteSpace(choice.Code) && !choice.Hidden && !hidden.Contains(choice.Code.Trim()))
                .GroupBy(choice => choice.Code.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First()).ToDictionary(choice => choice.Code.Trim(), choice => choice, StringComparer.OrdinalIgnoreCase);

            var candidateCodes = new List<string>();
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> addCode = code => {
                if (string.IsNullOrWhiteSpace(code)) return;
                var normalized = code.Trim();
                if (known.Add(normalized)) candidateCodes.Add(normalized);
            };
            foreach (var code in PrimaryCodes) addCode(code);

            var product = catalog.Find(prefix);
            if (product != null) {
                // A product missing from the catalog adds no catalog codes, and SourceState then
                // reports "No especificada" for each uncustomized code.
                foreach (var row in Catalog.Maps(product.Data, "coverages")) addCode(Catalog.Text(row, "code"));
            }
            foreach (var code in configured.Keys) addCode(code);
            foreach (var option in document == null || document.Options == null ? Enumerable.Empty<ClientCoverageOption>() : document.Options)
                if (option != null && !option.Hidden) addCode(option.Code);

            var choices = new List<ClientCoverageChoice>();
            foreach (var code in candidateCodes) {
                if (hidden.Contains(code)) continue;
                ClientCoverageChoice choice;
                if (configured.TryGetValue(code, out choice)) choices.Add(choice);
                else {
                    var state = SourceState(product, code);
                    // A code starts checked only when its state text is exactly this string
                    // (ordinal comparison). Any other state, including "No especificada", starts
                    // unchecked.
                    var included = string.Equals(state, "Incluida según evidencia", StringComparison.Ordinal);
                    choices.Add(new ClientCoverageChoice {
                        Code = code, Included = included, Hidden = false,
                        Customized = false, StateText = state
                    });
                }
            }
            return choices;
        }

        /// <summary>
        /// Finds the first coverage row whose trimmed code matches case-insensitively and maps its
        /// state through Catalog.CoverageState. A null product or no matching row gives "No
        /// especificada".
        /// </summary>
        internal static string SourceState(Product product, string code) {
            if (product == null) return "No especificada";
            var row = Catalog.Maps(product.Data, "coverages")
                .FirstOrDefault(candidate => string.Equals(Catalog.Text(candidate, "code").Trim(), code, StringComparison.OrdinalIgnoreCase));
            return row == null ? "No especificada" : Catalog.CoverageState(Catalog.Text(row, "state"));
        }

        /// <summary>
        /// Collects every code the dialog can manage: primary codes, coverage codes from all
        /// catalog products, and saved options. Catalog codes start visible. A saved option
        /// overrides the hidden flag of an existing code or adds a new code. When a code is saved
        /// twice, the last entry's flag wins.
        /// </summary>
        private List<ClientCoverageOption> LoadAllOptions() {
            var document = service.Load();
            var options = new Dictionary<string, ClientCoverageOption>(StringComparer.OrdinalIgnoreCase);
            Action<string, bool> add = (code, hidden) => {
                if (string.IsNullOrWhiteSpace(code)) return;
                var normalized = code.Trim();
                if (options.ContainsKey(normalized)) return;
                options.Add(normalized, new ClientCoverageOption { Code = normalized, Hidden = hidden });
            };
            foreach (var code in PrimaryCodes) add(code, false);
            foreach (var product in catalog.Products.Where(value => value != null))
                foreach (var row in Catalog.Maps(product.Data, "coverages")) add(Catalog.Text(row, "code"), false);
            if (document != null && document.Options != null) {
                foreach (var option in document.Options) {
                    if (option == null || string.IsNullOrWhiteSpace(option.Code)) continue;
                    ClientCoverageOption existing;
                    if (options.TryGetValue(option.Code.Trim(), out existing)) existing.Hidden = option.Hidden;
                    else add(option.Code, option.Hidden);
                }
            }
            // Sorted with primary codes in their fixed order, then all other codes alphabetically,
            // case-insensitively. The result is new objects, so the dialog cannot change the
            // dictionary entries built here.
            return options.Values.OrderBy(option => PrimaryOrder(option.Code)).ThenBy(option => option.Code, StringComparer.OrdinalIgnoreCase)
                .Select(option => new ClientCoverageOption { Code = option.Code, Hidden = option.Hidden }).ToList();
        }

        /// <summary>
        /// Position in PrimaryCodes, or PrimaryCodes.Length (8) for any other code. For example
        /// "TPL" gives 1 and "GPS" gives 8, so all non-primary codes sort after "TAX" (7).
        /// </summary>
        private static int PrimaryOrder(string code) {
            for (var index = 0; index < PrimaryCodes.Length; index++) {
                if (string.Equals(PrimaryCodes[index], code, StringComparison.OrdinalIgnoreCase)) return index;
            }
            return PrimaryCodes.Length;
        }

        /// <summary>
        /// Rebuilds the table from scratch and resets the baseline to each choice's Included value.
        /// The rendered state therefore becomes the clean state.
        /// </summary>
        private void RenderChoices(IList<ClientCoverageChoice> choices) {
            loading = true;
            try {
                rows.SuspendLayout();
                rows.Controls.Clear();
                rows.RowStyles.Clear();
                rows.RowCount = 0;
                checks.Clear();
                baselineSelections.Clear();

                prefixLabel.Text = string.IsNullOrWhiteSpace(CurrentPrefix)
                    ? "Seleccione un producto para editar sus inclusiones."
                    : "Las inclusiones que guarde se aplican al prefijo " + CurrentPrefix + ".";
                // Can happen when every candidate code is hidden. The checklist then shows a note
                // that spans both columns.
                if (choices == null || choices.Count == 0) {
                    rows.RowCount = 1;
                    rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    rows.Controls.Add(new Label {
                        Text = "No hay opciones visibles.", AutoSize = true, Margin = new Padding(6)
                    }, 0, 0);
                    // The controls were just cleared, so index 0 is the note added above.
                    rows.SetColumnSpan(rows.Controls[0], 2);
                } else {
                    foreach (var choice in choices) {
                        // Returns the current count, then increments it, so each choice gets the
                        // next new row (0, 1, 2 ...).
                        var row = rows.RowCount++;
                        rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                        var check = new CheckBox {
                            Text = choice.Code, Checked = choice.Included,
                            AutoSize = true, Margin = new Padding(4, 3, 12, 3),
                            AccessibleName = choice.Code
                        };
                        var state = new Label {
                            Text = string.IsNullOrWhiteSpace(choice.StateText) ? "No especificada" : choice.StateText,
                            AutoSize = true, Margin = new Padding(2, 4, 4, 3),
                            ForeColor = choice.Customized ? Color.FromArgb(0, 103, 111) : SystemColors.GrayText
                        };
                        // While the table is being built, loading is true, so setting Checked in
                        // the initializer does not trigger a dirty check for each row.
                        check.CheckedChanged += delegate { if (!loading) UpdateDirtyState(); };
                        rows.Controls.Add(check, 0, row);
                        rows.Controls.Add(state, 1, row);
                        // The indexer overwrites, so if two choices share a code
                        // case-insensitively, the later checkbox is tracked and the earlier one
                        // stays on screen untracked.
                        checks[choice.Code] = check;
                        baselineSelections[choice.Code] = choice.Included;
                    }
                }
                rows.ResumeLayout(true);
                checklistViewport.Enabled = !string.IsNullOrWhiteSpace(CurrentPrefix);
            } finally { loading = false; }
            // Called after loading is cleared, because UpdateDirtyState returns immediately while
            // loading is true.
            UpdateDirtyState();
        }

        /// <summary>
        /// Resets the view to the placeholder and disables editing. It does not change
        /// CurrentPrefix, which callers set themselves.
        /// </summary>
        private void ClearProduct() {
            loading = true;
            try {
                rows.SuspendLayout();
                rows.Controls.Clear();
                rows.RowStyles.Clear();
                rows.RowCount = 1;
                rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                checks.Clear();
                baselineSelections.Clear();
                rows.Controls.Add(emptyLabel, 0, 0);
                rows.SetColumnSpan(emptyLabel, 2);
                rows.ResumeLayout(true);
                prefixLabel.Text = "Seleccione un producto para editar sus inclusiones.";
                checklistViewport.Enabled = false;
                UpdateSaveButton(false);
                resetButton.Enabled = false;
            } finally { loading = false; }
        }

        /// <summary>
        /// No prefix or no rows means there is nothing to save. Otherwise the editor is dirty if
        /// the key counts differ, or if any checkbox has no baseline entry or its state differs
        /// from the baseline.
        /// </summary>
        private bool IsDirty() {
            if (string.IsNullOrWhiteSpace(CurrentPrefix) || checks.Count == 0) return false;
            if (baselineSelections.Count != checks.Count) return true;
            foreach (var pair in checks) {
                bool baseline;
                if (!baselineSelections.TryGetValue(pair.Key, out baseline) || baseline != pair.Value.Checked) return true;
            }
            return false;
        }

        private void SetBaselineFromChecks() {
            baselineSelections.Clear();
            foreach (var pair in checks) baselineSelections[pair.Key] = pair.Value.Checked;
            UpdateDirtyState();
        }

        /// <summary>
        /// The restore button is enabled whenever a prefix is selected, even with no edits. Saving
        /// needs a prefix and a difference from the baseline.
        /// </summary>
        private void UpdateDirtyState() {
            if (loading) return;
            var hasSelection = !string.IsNullOrWhiteSpace(CurrentPrefix);
            UpdateSaveButton(hasSelection && IsDirty());
            resetButton.Enabled = hasSelection;
        }

        private void UpdateSaveButton(bool canSave) {
            saveButton.Enabled = canSave;
            // Flat style with UseVisualStyleBackColor off lets the custom colors show, with blue
            // for a possible save and system gray when disabled.
            saveButton.FlatStyle = FlatStyle.Flat;
            saveButton.UseVisualStyleBackColor = false;
            saveButton.BackColor = canSave ? Color.FromArgb(0, 102, 204) : SystemColors.Control;
            saveButton.ForeColor = canSave ? Color.White : SystemColors.GrayText;
            saveButton.FlatAppearance.BorderColor = canSave ? Color.FromArgb(0, 86, 178) : SystemColors.ControlDark;
            saveButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 86, 178);
        }

        /// <summary>
        /// Closing the dialog any way other than OK counts as Cancel, so the pending edits are
        /// kept.
        /// </summary>
        private ProductCoveragePendingDecision ShowPendingPrompt() {
            using (var dialog = new PendingCoverageChangesDialog(CurrentPrefix)) {
                return dialog.ShowDialog(FindForm()) == DialogResult.OK
                    ? dialog.Decision
                    : ProductCoveragePendingDecision.Cancel;
            }
        }

        private bool ShowRestorePrompt() {
            return MessageBox.Show(
                FindForm(),
                "Se quitarán las selecciones personales de " + CurrentPrefix
                + " y se recuperarán las inclusiones del catálogo. ¿Desea continuar?",
                "Restaurar catálogo", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes;
        }

        private void RaiseSettingsChanged() {
            // The handler is copied to a local before the null check, so it cannot become null
            // between the check and the call.
            var handler = SettingsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// No owner window is given, so the box is not tied to the editor's form.
        /// </summary>
        private static void ShowError(string message) {
            MessageBox.Show(message, "Inclusiones", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
