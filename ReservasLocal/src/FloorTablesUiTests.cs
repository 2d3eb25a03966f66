/*
 * Runs a scripted end-to-end check of the floor-table editor. It hosts a FloorTablesView in a form
 * kept off the taskbar, backed by a new floors-ui.sqlite file, drives the view through its public
 * controls and test hooks, and asserts on the grid, the FloorRow models and what the Store
 * persists. Run follows one fixed sequence: reference load, a new version with base edits, save, a
 * revision with custom dependencies across markets, reopening with a second Store, the cancel and
 * discard paths, then activation and deactivation. Later steps rely on the versions and
 * activations that earlier steps created. Every assertion goes through Check, which throws on the
 * first failure, and Application.DoEvents is pumped after each interaction so that handlers have
 * run before state is read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Media;
using System.Security.Cryptography;
using System.Windows.Forms;
namespace ReservasLocal
{
    /// <summary>
    /// Static harness with no state of its own: everything a run needs lives in locals of Run and
    /// is passed explicitly to the helpers below.
    /// </summary>
    public static class FloorTablesUiTests
    {
        /// <summary>
        /// Records a passing assertion by appending its label. A false value throws
        /// InvalidOperationException carrying the label, and since nothing in Run catches it, the
        /// whole run ends there. The list therefore only holds passed checks, in execution order,
        /// and a label can repeat when a helper such as CheckLayout is called more than once.
        /// </summary>
        private static void Check(
            List<string> checks,
            bool value,
            string label)
        {
            if (!value)
                throw new InvalidOperationException(
                    "Falló la prueba de interfaz de pisos: " + label + ".");
            checks.Add(label);
        }

        /// <summary>
        /// Executes the whole scenario and returns a summary. Its passed flag is only reached after
        /// every Check succeeded; any failure surfaces as an exception instead. Preconditions are
        /// an STA thread, an existing catalog file, and a non-blank output directory that does not
        /// yet hold floors-ui.sqlite. The database and both screenshots are created inside
        /// outputDir and stay there afterwards.
        /// </summary>
        public static Dictionary<string, object> Run(
            string catalogPath, string outputDir)
        {
            // Windows Forms controls and message pumping need a single-threaded apartment, so the
            // run refuses to start on an MTA thread such as a thread-pool thread.
            if (Thread.CurrentThread.GetApartmentState() !=
                ApartmentState.STA)
                throw new InvalidOperationException(
                    "La prueba de pisos requiere un hilo STA.");
            if (string.IsNullOrWhiteSpace(catalogPath) ||
                !File.Exists(catalogPath))
                throw new FileNotFoundException(
                    "No se encontró el catálogo para la prueba de pisos.",
                    catalogPath);
            if (string.IsNullOrWhiteSpace(outputDir))
                throw new ArgumentException(
                    "Se requiere un directorio aislado para la prueba.",
                    "outputDir");
            // Made absolute so the database and PNG paths built below do not depend on the working
            // directory; CreateDirectory does nothing when the folder already exists.
            outputDir = Path.GetFullPath(outputDir);
            Directory.CreateDirectory(outputDir);
            string databasePath = Path.Combine(
                outputDir, "floors-ui.sqlite");
            // A leftover database would carry versions and activations from an earlier run and
            // break checks such as a single saved version after the first save or zero
            // activations, so an existing file stops the run.
            if (File.Exists(databasePath))
                throw new IOException(
                    "La prueba de interfaz exige una base nueva; ya existe " +
                    "floors-ui.sqlite en el directorio indicado.");

            // checks collects passed labels. notice and dialogCount are captured by the dialog
            // delegates below and read later to assert which prompts the view raised.
            var checks = new List<string>();
            var catalog = new Catalog(catalogPath);
            string notice = "";
            int dialogCount = 0;
            // The view is disposed inside the host and the store last, after the second store
            // opened further down has already been closed by its own using block.
            using (var store = new Store(databasePath))
            using (var host = new Form())
            {
                host.Text = "Prueba sintética de pisos";
                host.FormBorderStyle = FormBorderStyle.FixedToolWindow;
                host.StartPosition = FormStartPosition.Manual;
                host.ShowInTaskbar = false;
                // 1040x650 is the first viewport checked by CheckLayout and saved as
                // floors-ui-1040x650.png; the form is resized to 1366x768 later in the run.
                host.ClientSize = new Size(1040, 650);
                using (var view = new FloorTablesView(store, catalog))
                {
                    host.Controls.Add(view);
                    // Shows the host and pumps messages so the view is laid out before any
                    // assertion reads its controls.
                    ShowAndPump(host);
                    // Replaces the view's message boxes: every confirmation increments dialogCount
                    // and answers Yes, and any notice text is stored in notice instead of being
                    // shown.
                    SetDialogs(view,
                        delegate(
                            string text,
                            MessageBoxButtons buttons,
                            MessageBoxIcon icon)
                        {
                            dialogCount++;
                            return DialogResult.Yes;
                        },
                        delegate(
                            string text, string title,
                            MessageBoxIcon icon)
                        {
                            notice = text;
                        });
                    // The database was created empty for this run, so no reservations may exist.
                    Check(checks, store.GetReservations().Count == 0,
                        "El harness usa una base local nueva sin reservas sintéticas ni reales");
                    // Tabs must follow FloorBook.Markets exactly; SelectMarket relies on this
                    // order when it maps a market name to a tab index.
                    Check(checks,
                        view.MarketTabs.TabPages.Count == 4 &&
                        FloorBook.Markets.SequenceEqual(
                            view.MarketTabs.TabPages.Cast<TabPage>()
                                .Select(x => x.Text)),
                        "Las pestañas muestran US, LAC, EMEA y NA en orden");
                    // With no version saved yet, the grid shows the catalog reference for the
                    // first tab, US: 20 rows read through each row's FloorRow Tag, of which
                    // exactly four are bases.
                    Check(checks,
                        view.Grid.Rows.Count == 20 &&
                        view.Grid.Rows.Cast<DataGridViewRow>()
                            .Count(x => ((FloorRow)x.Tag).IsBase) == 4,
                        "La referencia contiene 20 clases y cuatro bases en US");
                    Check(checks,
                        new string[] {
                            "Daily", "Weekly", "Monthly", "DeltaDaily",
                            "DeltaWeekly", "DeltaMonthly", "State",
                            "Source"
                        }.All(x => view.Grid.Columns.Contains(x))
                        && !view.DependenciesToggle.Checked,
                        "La tabla distingue pisos y dependencias numéricas y empieza con la edición especial bloqueada");
                    // On the untouched reference, no CCMR period is marked calculated and its
                    // amounts and adjustments equal the printed source values, so any later
                    // difference comes from edits.
                    FloorRow reference = FindRow(view, "CCMR");
                    Check(checks,
                        !reference.CalculatedPeriods.Any(x => x) &&
                        reference.Amounts.SequenceEqual(
                            reference.SourceAmounts) &&
                        reference.SourceDeltaAmounts.SequenceEqual(
                            reference.DeltaAmounts),
                        "Referencia original conserva pisos y dependencias impresas sin recálculo");
                    // Checks layout at the initial size, then saves the first screenshot.
                    CheckLayout(checks, host, view, 1040, 650);
                    Capture(view, Path.Combine(
                        outputDir, "floors-ui-1040x650.png"));

                    // Selecting ECAR and clicking New version starts an unsaved working version in
                    // which every amount input is enabled.
                    SelectClass(view, "ECAR");
                    view.NewVersionButton.PerformClick();
                    Application.DoEvents();
                    Check(checks,
                        view.HasUnsavedChangesForTests &&
                        view.AmountInputs.All(x => x.Enabled),
                        "Nueva versión habilita la edición de bases");
                    // A blank name and a one-letter currency are set, then the tab goes to LAC and
                    // back. All 20 US rows must render, and both partial values must remain in the
                    // working version.
                    view.VersionNameInput.Text = "";
                    view.MarketCurrencyInput.Text = "U";
                    SelectMarket(view, "LAC");
                    SelectMarket(view, "US");
                    Check(checks,
                        view.Grid.Rows.Count == 20 &&
                        view.WorkingVersionForTests.Name == "" &&
                        view.WorkingVersionForTests.Markets.Single(
                            x => x.Market == "US").Currency == "U",
                        "Nombre y moneda parciales no impiden cambiar de mercado ni renderizar la tabla");

                    // Period indexes 0, 1 and 2 are Daily, Weekly and Monthly. The decimal
                    // constructor with scale 2 yields 0.17, so only the daily input moves by 0.17,
                    // while weekly and monthly are captured to prove they stay unchanged.
                    decimal dailyBefore = AmountCell(view, "ECAR", 0);
                    decimal weeklyBefore = AmountCell(view, "ECAR", 1);
                    decimal monthlyBefore = AmountCell(view, "ECAR", 2);
                    view.AmountInputs[0].Value = dailyBefore +
                        new decimal(17, 0, 0, false, 2);
                    Application.DoEvents();
                    // Read after the edit so the model reflects it; only the first ChangedPeriods
                    // flag may be set.
                    FloorRow ecar = FindRow(view, "ECAR");
                    Check(checks,
                        ecar.ChangedPeriods.SequenceEqual(
                            new[] { true, false, false }) &&
                        ecar.Amounts[1] == weeklyBefore &&
                        ecar.Amounts[2] == monthlyBefore,
                        "Editar Diario no cambia Semanal ni Mensual");
                    // CCMR is a dependent row. After the base edit, all three of its periods are
                    // calculated and none is pending. Its daily amount equals ECAR daily plus
                    // CCMR's daily adjustment, and it now differs from the printed source, which
                    // is still kept separately.
                    FloorRow ccmr = FindRow(view, "CCMR");
                    Check(checks,
                        ccmr.CalculatedPeriods.SequenceEqual(
                            new[] { true, true, true }) &&
                        ccmr.PendingPeriods.All(x => !x) &&
                        ccmr.Amounts[0] ==
                            ecar.Amounts[0] + ccmr.DeltaAmounts[0] &&
                        ccmr.Amounts[0] != ccmr.SourceAmounts[0],
                        "Editar una base recalcula todas las dependencias y conserva el piso impreso como fuente");
                    // Extends the CCMR check to every non-base row against its own reference base.
                    CheckCalculatedRows(checks, view,
                        "La tabla recalcula cada clase con base y ajuste del mismo período");
                    // XXMR shows 34 with a -2 adjustment, and ECMR matches ECAR in all three
                    // periods, which the label reads as a dash counting as a zero adjustment.
                    Check(checks,
                        FindRow(view, "XXMR").Amounts[0] == 34 &&
                        FindRow(view, "XXMR").DeltaAmounts[0] == -2 &&
                        FindRow(view, "ECMR").Amounts.SequenceEqual(
                            FindRow(view, "ECAR").Amounts),
                        "Los ajustes negativos restan y el guion equivale a cero");
                    // Alignment is read from each column's DefaultCellStyle, not from individual
                    // cells.
                    Check(checks,
                        view.Grid.Columns["Daily"].DefaultCellStyle.Alignment ==
                            DataGridViewContentAlignment.MiddleRight &&
                        view.Grid.Columns["DeltaDaily"].DefaultCellStyle.Alignment ==
                            DataGridViewContentAlignment.MiddleRight &&
                        view.Grid.Columns["Class"].DefaultCellStyle.Alignment ==
                            DataGridViewContentAlignment.MiddleLeft,
                        "Pisos y dependencias se alinean a la derecha y las clases a la izquierda");
                    // The DeltaDaily tooltip on CCMR must name ECAR as the reference, and its
                    // State cell must show the text Calculado.
                    Check(checks,
                        view.Grid.Rows[FindRowIndex(view, ccmr.Class)]
                            .Cells["DeltaDaily"].ToolTipText
                            .Contains("respecto de ECAR") &&
                        Convert.ToString(view.Grid.Rows[FindRowIndex(
                            view, ccmr.Class)].Cells["State"].Value) ==
                            "Calculado",
                        "La dependencia y su estado calculado tienen texto accesible en la grilla");
                    // With the dependencies toggle off, both dependent CCMR and base ECAR have
                    // read-only adjustment cells, and BeginEdit on CCMR must be refused.
                    Check(checks,
                        view.Grid.Rows[FindRowIndex(view, "CCMR")]
                            .Cells["DeltaDaily"].ReadOnly &&
                        view.Grid.Rows[FindRowIndex(view, "ECAR")]
                            .Cells["DeltaDaily"].ReadOnly &&
                        !TryBeginCellEdit(view, "CCMR", "DeltaDaily"),
                        "Las dependencias quedan bloqueadas por defecto y nunca se editan en filas base");
                    // Name, notes and a full currency are filled in before viewing the change
                    // summary and saving.
                    view.VersionNameInput.Text = "UI Default";
                    view.VersionNotesInput.Text =
                        "Versión sintética para verificar persistencia.";
                    view.MarketCurrencyInput.Text = "USD";
                    Application.DoEvents();
                    // When the view invokes this delegate with a form, the delegate shows it
                    // without blocking and finds the first RichTextBox. It then expects CCMR
                    // flagged as calculated and the formula pairing ECAR's edited daily 32,17 with
                    // adjustment 1 to give 33,17, with a comma as the decimal separator.
                    view.ModalForTests = delegate(Form modal)
                    {
                        ShowAndPump(modal);
                        RichTextBox details = FindControl<RichTextBox>(modal);
                        Check(checks,
                            details != null &&
                            details.Text.Contains("CCMR [calculado]") &&
                            details.Text.Contains(
                                "$ 32,17 + $ 1 = $ 33,17"),
                            "Ver cambios muestra la fórmula monetaria y el importe recalculado del dependiente");
                        modal.Close();
                    };
                    view.ChangesButton.PerformClick();
                    // Cleared right after the click so later actions cannot reach this delegate.
                    // Showing changes must not have raised any confirmation or notice.
                    view.ModalForTests = null;
                    Check(checks,
                        notice == "" && dialogCount == 0,
                        "Ver cambios no abre confirmaciones de edición");
                    // The working version holds all four markets, and the currency typed above
                    // sits on the US market entry.
                    Check(checks,
                        view.WorkingVersionForTests.Markets.Count == 4 &&
                        view.WorkingVersionForTests.Markets.Single(
                            x => x.Market == "US").Currency == "USD",
                        "La moneda se guarda por mercado dentro de la versión global");
                    // The colors are compared as exact ARGB values, so any change to the view's
                    // button palette must be mirrored in these checks.
                    Check(checks,
                        view.SaveVersionButton.Enabled &&
                        view.SaveVersionButton.BackColor ==
                            Color.FromArgb(0, 103, 111),
                        "Guardar versión se destaca mientras hay cambios por guardar");
                    Check(checks,
                        view.NewVersionButton.BackColor ==
                            Color.FromArgb(35, 86, 137) &&
                        view.NewVersionButton.BackColor !=
                            view.SaveVersionButton.BackColor,
                        "Nueva versión y Guardar versión se distinguen visualmente");
                    // First save: exactly one version exists afterwards, so Single is used, and
                    // its Id is kept for later selection and comparisons.
                    view.SaveVersionButton.PerformClick();
                    Application.DoEvents();
                    var saved = store.GetFloorVersions().Single();
                    long firstId = saved.Id;
                    Check(checks,
                        saved.Markets.Count == 4 &&
                        saved.Markets.Single(x => x.Market == "US").Bases.Single(
                            x => x.Class == "ECAR").Daily ==
                            dailyBefore + new decimal(17, 0, 0, false, 2),
                        "Guardar persiste la base diaria en la versión");
                    // Saving writes 64 dependency records, including unchanged reference ones such
                    // as CCMR +1 and XXMR -2 in US.
                    Check(checks,
                        saved.Dependencies.Count == 64 &&
                        saved.Dependencies.Single(
                            x => x.Market == "US" && x.Class == "CCMR")
                            .Daily == 1 &&
                        saved.Dependencies.Single(
                            x => x.Market == "US" && x.Class == "XXMR")
                            .Daily == -2,
                        "Guardar materializa las 64 dependencias por mercado y clase");
                    // After a save the editor returns to read-only: Save and Discard are disabled,
                    // the toggle is off, and Save goes back to its neutral color.
                    Check(checks,
                        !view.SaveVersionButton.Enabled &&
                        !view.DiscardButton.Enabled &&
                        !view.DependenciesToggle.Checked &&
                        view.SaveVersionButton.BackColor ==
                            Color.FromArgb(231, 235, 240),
                        "Después de guardar Guardar queda gris y se bloquean Descartar y la edición especial");
                    // LAC was never edited, so its currency is empty and its ECAR daily equals
                    // what a fresh FloorBook over the same catalog reports for LAC.
                    Check(checks,
                        saved.Markets.Single(x => x.Market == "LAC").Currency == "" &&
                        saved.Markets.Single(x => x.Market == "LAC").Bases.Single(
                            x => x.Class == "ECAR").Daily ==
                            new FloorBook(catalog).GetRows("LAC", null)
                            .Single(x => x.Class == "ECAR").Amounts[0],
                        "La versión conserva moneda y pisos de LAC independientes");
                    // Saving and activating are separate steps, so no activation exists yet.
                    Check(checks,
                        store.GetFloorActivations().Count == 0,
                        "Guardar una versión no la activa");

                    // Merely viewing a saved version must keep the dependencies toggle off.
                    SelectVersion(view, firstId);
                    Check(checks, !view.DependenciesToggle.Checked,
                        "Consultar una versión guardada mantiene bloqueada la edición de dependencias");
                    // Turning the toggle on for a viewed saved version starts an unsaved working
                    // copy that inherits all 64 dependencies; CCMR's daily adjustment must still
                    // match the saved value of 1.
                    view.DependenciesToggle.Checked = true;
                    Application.DoEvents();
                    var firstSession = view.WorkingVersionForTests;
                    Check(checks,
                        view.HasUnsavedChangesForTests &&
                        view.DependenciesToggle.Checked &&
                        firstSession.Dependencies.Count == 64 &&
                        firstSession.Dependencies.Single(
                            x => x.Market == "US" &&
                            x.Class == "CCMR").Daily ==
                            saved.Dependencies.Single(
                                x => x.Market == "US" &&
                                x.Class == "CCMR").Daily,
                        "Desbloquear una versión consultada crea una copia con sus 64 dependencias heredadas");
                    // Special editing unlocks only dependent rows; base rows such as ECAR stay
                    // read-only.
                    Check(checks,
                        view.Grid.Rows[FindRowIndex(view, "ECAR")]
                            .Cells["DeltaDaily"].ReadOnly &&
                        !view.Grid.Rows[FindRowIndex(view, "CCMR")]
                            .Cells["DeltaDaily"].ReadOnly,
                        "La edición especial desbloquea dependientes y mantiene bloqueadas las bases");
                    // Second revision: ECAR weekly rises by 8 on top of the daily edit carried
                    // over from the first version, so both Daily and Weekly are flagged as
                    // changed.
                    view.VersionNameInput.Text = "UI SemanaSanta";
                    SelectClass(view, "ECAR");
                    decimal weeklyRevision = AmountCell(view, "ECAR", 1);
                    view.AmountInputs[1].Value =
                        weeklyRevision + new decimal(8);
                    Application.DoEvents();
                    Check(checks,
                        FindRow(view, "ECAR").ChangedPeriods.SequenceEqual(
                            new[] { true, true, false }),
                        "Una nueva revisión conserva Diario editado y permite cambiar sólo Semanal");
                    // '+3' commits a positive adjustment, so CCMR daily becomes ECAR daily plus 3:
                    // 32.17 + 3 = 35.17.
                    Check(checks,
                        EditDependencyCell(
                            view, "CCMR", "DeltaDaily", "+3") &&
                        FindRow(view, "CCMR").DeltaAmounts[0] == 3 &&
                        AmountCell(view, "CCMR", 0) ==
                            dailyBefore +
                            new decimal(17, 0, 0, false, 2) + 3,
                        "El ajuste positivo personalizado actualiza el dependiente desde su base diaria");
                    // '(2)' is read as -2, so CCMR weekly becomes weeklyRevision + 8 - 2, while
                    // its daily value from the previous step stays the same.
                    Check(checks,
                        EditDependencyCell(
                            view, "CCMR", "DeltaWeekly", "(2)") &&
                        FindRow(view, "CCMR").DeltaAmounts[1] == -2 &&
                        AmountCell(view, "CCMR", 1) ==
                            weeklyRevision + 8 - 2 &&
                        AmountCell(view, "CCMR", 0) ==
                            dailyBefore +
                            new decimal(17, 0, 0, false, 2) + 3,
                        "Los paréntesis restan en Semanal sin alterar Diario");
                    // 3.123 has scale 3 and is formatted with the current culture, so only the
                    // precision is wrong and not the decimal separator. The edit must be rejected,
                    // and Escape must leave the adjustment at 3.
                    string precisionText = new decimal(3123, 0, 0, false, 3)
                        .ToString("F3",
                            System.Globalization.CultureInfo.CurrentCulture);
                    bool precisionRejected = RejectAndEscapeCell(
                        view, "CCMR", "DeltaDaily", precisionText);
                    Check(checks,
                        precisionRejected &&
                        FindRow(view, "CCMR").DeltaAmounts[0] == 3,
                        "La precisión excesiva se rechaza y Escape conserva el ajuste válido");
                    // Non-numeric text goes through the same reject-then-Escape path.
                    bool textRejected = RejectAndEscapeCell(
                        view, "CCMR", "DeltaDaily", "inválido");
                    Check(checks,
                        textRejected &&
                        FindRow(view, "CCMR").DeltaAmounts[0] == 3,
                        "El texto inválido se rechaza y Escape conserva el ajuste válido");
                    // Second change summary against the saved version: CCMR moves from 33,17 to
                    // 35,17 and its dependency from 1 to 3, with 32,17 + 3 = 35,17 as the formula.
                    view.ModalForTests = delegate(Form modal)
                    {
                        ShowAndPump(modal);
                        RichTextBox details = FindControl<RichTextBox>(modal);
                        Check(checks,
                            details != null &&
                            details.Text.Contains("CCMR [calculado]") &&
                            details.Text.Contains(
                                "$ 33,17 → $ 35,17") &&
                            details.Text.Contains(
                                "$ 32,17 + $ 3 = $ 35,17") &&
                            details.Text.Contains(
                                "dependencia $ 1 → $ 3"),
                            "Ver cambios muestra importes monetarios anterior/nuevo, fórmula y dependencias anterior/nueva");
                        modal.Close();
                    };
                    view.ChangesButton.PerformClick();
                    view.ModalForTests = null;
                    // In LAC the currency becomes PYG and ECAR monthly rises by 0.5 (scale 1); the
                    // market change must also switch the toggle back off.
                    SelectMarket(view, "LAC");
                    view.MarketCurrencyInput.Text = "PYG";
                    decimal lacMonthlyBefore = AmountCell(view, "ECAR", 2);
                    SelectClass(view, "ECAR");
                    view.AmountInputs[2].Value =
                        lacMonthlyBefore + new decimal(5, 0, 0, false, 1);
                    Application.DoEvents();
                    Check(checks,
                        !view.DependenciesToggle.Checked &&
                        view.Grid.Rows[FindRowIndex(view, "CCM")]
                            .Cells["DeltaDaily"].ReadOnly,
                        "Cambiar de mercado vuelve a bloquear la edición especial");
                    // Returning to US must show the US edits made earlier in this revision, so
                    // per-market edits are held together in one working version.
                    SelectMarket(view, "US");
                    Check(checks,
                        FindRow(view, "ECAR").Amounts[0] ==
                            dailyBefore +
                            new decimal(17, 0, 0, false, 2) &&
                        FindRow(view, "ECAR").Amounts[1] ==
                            weeklyRevision + 8 &&
                        FindRow(view, "CCMR").DeltaAmounts[0] == 3,
                        "Cambiar de mercado mantiene las bases y dependencias US en la versión en edición");
                    Check(checks,
                        !view.DependenciesToggle.Checked &&
                        view.Grid.Rows[FindRowIndex(view, "CCMR")]
                            .Cells["DeltaDaily"].ReadOnly,
                        "Volver al mercado anterior conserva el bloqueo de dependencias");
                    // LAC keeps its own currency and monthly edit after the round trip.
                    SelectMarket(view, "LAC");
                    Check(checks,
                        view.MarketCurrencyInput.Text == "PYG" &&
                        FindRow(view, "ECAR").Amounts[2] ==
                            lacMonthlyBefore + new decimal(5, 0, 0, false, 1),
                        "El mercado conserva su moneda y base mientras se cambia de pestaña");
                    // Validity dates three and five days ahead make this revision a dated season;
                    // activation later probes today+4, which falls inside that window.
                    view.VersionNameInput.Text = "UI SemanaSanta";
                    view.ValidFromInput.Checked = true;
                    view.ValidFromInput.Value = DateTime.Today.AddDays(3);
                    view.ValidToInput.Checked = true;
                    view.ValidToInput.Value = DateTime.Today.AddDays(5);
                    Application.DoEvents();
                    SelectMarket(view, "US");
                    Check(checks, !view.DependenciesToggle.Checked,
                        "Cambiar de versión/mercado mantiene la edición especial bloqueada antes de guardar");
                    // The market switch relocked editing, so it is unlocked again before '-' is
                    // typed into CCMR monthly. BeginDependencyCell leaves the cell in edit mode
                    // with the text uncommitted.
                    view.DependenciesToggle.Checked = true;
                    Application.DoEvents();
                    Check(checks,
                        BeginDependencyCell(
                            view, "CCMR", "DeltaMonthly", "-"),
                        "El guion puede introducirse como dependencia cero antes de guardar");
                    // Saving while that cell is still being edited must commit it, giving a stored
                    // monthly adjustment of 0.
                    view.SaveVersionButton.PerformClick();
                    Application.DoEvents();
                    // First is taken as the new revision; the Id comparison that follows confirms
                    // it is newer than the first save.
                    var second = store.GetFloorVersions().First();
                    Check(checks,
                        second.Id > saved.Id &&
                        second.Markets.Count == 4 &&
                        second.Markets.Single(
                            x => x.Market == "LAC").Currency == "PYG",
                        "Guardar una revisión conserva cambios de varios mercados juntos");
                    // CCMR in US must carry all three custom adjustments: 3, -2 and 0.
                    var uiDependency = second.Dependencies.Single(
                        x => x.Market == "US" && x.Class == "CCMR");
                    Check(checks,
                        second.Dependencies.Count == 64 &&
                        uiDependency.Daily == 3 &&
                        uiDependency.Weekly == -2 &&
                        uiDependency.Monthly == 0,
                        "Guardar mientras la celda está activa conserva los tres ajustes personalizados por período");
                    // The first version, re-read both from memory and from the store, still has
                    // CCMR daily adjustment 1 and ECAR weekly equal to weeklyBefore.
                    Check(checks,
                        !view.SaveVersionButton.Enabled &&
                        !view.DependenciesToggle.Checked &&
                        view.SaveVersionButton.BackColor ==
                            Color.FromArgb(231, 235, 240) &&
                        saved.Dependencies.Single(
                            x => x.Market == "US" &&
                            x.Class == "CCMR").Daily == 1,
                        "Guardar bloquea el editor, apaga el CTA y conserva inmutable la versión anterior");
                    Check(checks,
                        store.GetFloorVersions().Single(
                            x => x.Id == firstId).Markets.Single(
                                x => x.Market == "US").Bases.Single(
                                    x => x.Class == "ECAR").Weekly ==
                            weeklyBefore,
                        "La versión anterior permanece inmutable");
                    // Validity dates are stored as invariant yyyy-MM-dd strings, so the expected
                    // dates are formatted the same way.
                    Check(checks,
                        second.ValidFrom ==
                            DateTime.Today.AddDays(3).ToString(
                                "yyyy-MM-dd",
                                System.Globalization.CultureInfo.InvariantCulture) &&
                        second.ValidTo ==
                            DateTime.Today.AddDays(5).ToString(
                                "yyyy-MM-dd",
                                System.Globalization.CultureInfo.InvariantCulture),
                        "La vigencia global queda guardada en la versión");
                    // Layout is checked again at 1040x650, then at 1366x768 after resizing,
                    // followed by the second screenshot.
                    CheckLayout(checks, host, view, 1040, 650);
                    host.ClientSize = new Size(1366, 768);
                    Application.DoEvents();
                    CheckLayout(checks, host, view, 1366, 768);
                    Capture(view, Path.Combine(
                        outputDir, "floors-ui-1366x768.png"));

                    // A second Store and view open the same database file while the first ones are
                    // still alive, and must rebuild the second revision from storage alone.
                    using (var restartedStore = new Store(databasePath))
                    using (var restartedHost = new Form())
                    {
                        restartedHost.Text = "Reapertura sintética";
                        restartedHost.FormBorderStyle =
                            FormBorderStyle.FixedToolWindow;
                        restartedHost.StartPosition = FormStartPosition.Manual;
                        restartedHost.ShowInTaskbar = false;
                        restartedHost.ClientSize = new Size(1040, 650);
                        using (var restartedView = new FloorTablesView(
                            restartedStore, catalog))
                        {
                            restartedHost.Controls.Add(restartedView);
                            ShowAndPump(restartedHost);
                            SelectVersion(restartedView, second.Id);
                            SelectMarket(restartedView, "US");
                            SelectClass(restartedView, "ECAR");
                            // Persisted ECAR daily keeps the 0.17 edit and weekly keeps the +8
                            // edit; weeklyRevision equalled weeklyBefore because the first version
                            // never changed weekly.
                            Check(checks,
                                AmountCell(restartedView, "ECAR", 0) ==
                                    dailyBefore +
                                    new decimal(17, 0, 0, false, 2) &&
                                AmountCell(restartedView, "ECAR", 1) ==
                                    weeklyBefore + 8,
                                "La versión se reabre con D/S/M persistidos tras reiniciar Store");
                            FloorRow restartedDependency =
                                FindRow(restartedView, "CCMR");
                            // After reopening, CCMR keeps printed floors 33, 198, 792 and printed
                            // adjustments 1, 6, 24 separately from the custom adjustments 3, -2,
                            // 0. Its amounts are recomputed from ECAR: daily base + 0.17 + 3,
                            // weekly base + 8 - 2, and monthly equal to monthlyBefore because ECAR
                            // monthly never changed and the adjustment is 0.
                            Check(checks,
                                restartedDependency.CalculatedPeriods.
                                    SequenceEqual(
                                        new[] { true, true, true }) &&
                                restartedDependency.
                                    PendingPeriods.All(x => !x) &&
                                restartedDependency.SourceAmounts.SequenceEqual(
                                    new[] { 33m, 198m, 792m }) &&
                                restartedDependency.SourceDeltaAmounts.
                                    SequenceEqual(
                                        new[] { 1m, 6m, 24m }) &&
                                restartedDependency.DeltaAmounts.SequenceEqual(
                                    new[] { 3m, -2m, 0m }) &&
                                restartedDependency.Amounts.SequenceEqual(
                                    new[] {
                                        dailyBefore +
                                        new decimal(17, 0, 0, false, 2) + 3,
                                        weeklyBefore + 8 - 2,
                                        monthlyBefore
                                    }),
                                "Al reabrir se recalculan los dependientes y se conservan por separado los pisos y ajustes originales");
                            // Runs the dependent-row formula over every row of the reopened grid.
                            CheckCalculatedRows(
                                checks, restartedView,
                                "La proyección tras reiniciar respeta cada base y dependencia almacenadas");
                            // A reopened saved version is read-only, so the daily input is
                            // disabled; both validity pickers are checked because dates were
                            // stored.
                            Check(checks,
                                !restartedView.AmountInputs[0].Enabled &&
                                restartedView.ValidFromInput.Checked &&
                                restartedView.ValidToInput.Checked,
                                "Una versión guardada es de consulta y muestra su vigencia");
                        }
                    }

                    // Back in the original view, selecting the first version must show its own
                    // ECAR weekly value and name, not the revision's.
                    SelectVersion(view, firstId);
                    SelectMarket(view, "US");
                    SelectClass(view, "ECAR");
                    Check(checks,
                        AmountCell(view, "ECAR", 1) ==
                            weeklyBefore && view.VersionSelector.SelectedItem
                            .ToString().Contains("UI Default") &&
                        !view.DependenciesToggle.Checked,
                        "El selector recupera la versión anterior sin mezclar revisiones y bloquea el ajuste");
                    // Confirmations now answer Cancel. A new version with the toggle on and a
                    // daily edit is built, and ConfirmDiscard must return false and keep both.
                    SetDialogs(view,
                        delegate(
                            string text,
                            MessageBoxButtons buttons,
                            MessageBoxIcon icon)
                        {
                            dialogCount++;
                            return DialogResult.Cancel;
                        },
                        delegate(
                            string text, string title,
                            MessageBoxIcon icon)
                        {
                            notice = text;
                        });
                    view.NewVersionButton.PerformClick();
                    view.DependenciesToggle.Checked = true;
                    SelectClass(view, "ECAR");
                    view.AmountInputs[0].Value = dailyBefore + 4;
                    Application.DoEvents();
                    Check(checks,
                        !view.ConfirmDiscard() &&
                        view.HasUnsavedChangesForTests &&
                        view.DependenciesToggle.Checked,
                        "Cancelar conserva la versión y la edición especial en curso");
                    // With No as the answer, ConfirmDiscard returns true and the pending work is
                    // dropped, relocking dependencies and disabling Save.
                    SetDialogs(view,
                        delegate(
                            string text,
                            MessageBoxButtons buttons,
                            MessageBoxIcon icon)
                        {
                            dialogCount++;
                            return DialogResult.No;
                        },
                        delegate(
                            string text, string title,
                            MessageBoxIcon icon)
                        {
                            notice = text;
                        });
                    Check(checks,
                        view.ConfirmDiscard() &&
                        !view.HasUnsavedChangesForTests &&
                        !view.DependenciesToggle.Checked &&
                        !view.SaveVersionButton.Enabled,
                        "Descartar bloquea dependencias y elimina todos los cambios pendientes");
                    // Discard restores the selected first version, whose ECAR daily is dailyBefore
                    // + 0.17, not the + 4 working edit.
                    Check(checks,
                        AmountCell(view, "ECAR", 0) ==
                            dailyBefore +
                            new decimal(17, 0, 0, false, 2),
                        "Descartar restaura la versión seleccionada completa");
                    // Back to Yes. An unsaved edit on a copy of the second version is abandoned by
                    // selecting the first version, after which the selector text and the grid must
                    // both show the first version.
                    SetDialogs(view,
                        delegate(
                            string text,
                            MessageBoxButtons buttons,
                            MessageBoxIcon icon)
                        {
                            dialogCount++;
                            return DialogResult.Yes;
                        },
                        delegate(
                            string text, string title,
                            MessageBoxIcon icon)
                        {
                            notice = text;
                        });
                    SelectVersion(view, second.Id);
                    view.NewVersionButton.PerformClick();
                    SelectClass(view, "ECAR");
                    view.AmountInputs[0].Value = dailyBefore + 2;
                    Application.DoEvents();
                    SelectVersion(view, firstId);
                    Check(checks,
                        !view.HasUnsavedChangesForTests &&
                        view.VersionSelector.SelectedItem.ToString()
                            .Contains("v" + firstId + " ·") &&
                        AmountCell(view, "ECAR", 0) ==
                            dailyBefore + new decimal(17, 0, 0, false, 2),
                        "Cambiar versión tras Guardar mantiene sincronizados selector y tabla");
                    // Activating the undated first version makes it the Default, which is the
                    // version in effect today.
                    SelectVersion(view, firstId);
                    view.ActivateButton.PerformClick();
                    var active = store.GetEffectiveFloorVersion(DateTime.Today);
                    Check(checks,
                        active != null && active.Id == firstId,
                        "Activar versión sin fechas la establece como Default");
                    // The dated second version wins only inside its window: today still resolves
                    // to the first version and today+4 to the second.
                    SelectVersion(view, second.Id);
                    view.ActivateButton.PerformClick();
                    Check(checks,
                        store.GetEffectiveFloorVersion(DateTime.Today).Id ==
                            firstId &&
                        store.GetEffectiveFloorVersion(
                            DateTime.Today.AddDays(4)).Id == second.Id,
                        "La temporada inclusiva prevalece sólo en su vigencia y Default queda como fallback");
                    // Only records with an empty CancelledAt count, and exactly one of them may be
                    // a Default.
                    Check(checks,
                        store.GetFloorActivations().Count(
                            x => x.IsDefault && x.CancelledAt == "") == 1,
                        "Activar otro Default conserva un único registro Default vigente");
                    CheckLayout(checks, host, view, 1366, 768);
                    SetDialogs(view,
                        delegate(
                            string text,
                            MessageBoxButtons buttons,
                            MessageBoxIcon icon)
                        {
                            dialogCount++;
                            return DialogResult.Yes;
                        },
                        delegate(
                            string text, string title,
                            MessageBoxIcon icon)
                        {
                            notice = text;
                        });
                    // In the Vigencias form, the history grid must list at least two activations
                    // and mark one as Programada. The uncancelled season row is found through its
                    // FloorActivation Tag, made current, and deactivated with the Desactivar
                    // button.
                    view.ModalForTests = delegate(Form modal)
                    {
                        ShowAndPump(modal);
                        DataGridView grid = FindControl<DataGridView>(modal);
                        Check(checks,
                            grid != null && grid.Rows.Count >= 2,
                            "Vigencias presenta el historial de Default y temporada");
                        Check(checks,
                            grid.Rows.Cast<DataGridViewRow>().Any(
                                x => Convert.ToString(
                                    x.Cells[1].Value) == "Programada"),
                            "El historial identifica una temporada futura como Programada");
                        DataGridViewRow season = grid.Rows.Cast<DataGridViewRow>()
                            .First(x =>
                                x.Tag is FloorActivation &&
                                !((FloorActivation)x.Tag).IsDefault &&
                                ((FloorActivation)x.Tag).CancelledAt == "");
                        grid.CurrentCell = season.Cells[0];
                        Button deactivate = FindButton(modal, "Desactivar");
                        if (deactivate == null)
                            throw new InvalidOperationException(
                                "No se encontró Desactivar en Vigencias.");
                        deactivate.PerformClick();
                        modal.Close();
                    };
                    view.VigenciesButton.PerformClick();
                    view.ModalForTests = null;
                    // Deactivation keeps the record and fills CancelledAt, and today+4 falls back
                    // to the first version.
                    Check(checks,
                        store.GetFloorActivations().Any(
                            x => !x.IsDefault && x.CancelledAt != ""),
                        "Desactivar conserva el historial y cancela explícitamente la temporada");
                    Check(checks,
                        store.GetEffectiveFloorVersion(
                        DateTime.Today.AddDays(4)).Id == firstId,
                        "Desactivar la temporada devuelve la fecha al Default");
                    // Each confirmation answered through the delegates incremented dialogCount,
                    // and at least five must have occurred.
                    Check(checks, dialogCount >= 5,
                        "Las confirmaciones de descartar y activar recorrieron los callbacks de prueba sin cuadros bloqueantes");
                }
                // passed is always true here because a failed check has already thrown;
                // screenshotCount matches the two Capture calls.
                return new Dictionary<string, object> {
                    {"passed", true},
                    {"checks", checks},
                    {"checkCount", checks.Count},
                    {"screenshotCount", 2}
                };
            }
        }

        /// <summary>
        /// Installs both hooks together, so each phase of Run switches answer and notice handling
        /// in one step.
        /// </summary>
        private static void SetDialogs(
            FloorTablesView view,
            Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> dialog,
            Action<string, string, MessageBoxIcon> notice)
        {
            view.DialogForTests = dialog;
            view.NoticeForTests = notice;
        }

        /// <summary>
        /// Shows a form non-modally and pumps messages around BringToFront so layout and paint
        /// handlers have run; a form that is still not visible stops the run.
        /// </summary>
        private static void ShowAndPump(Form form)
        {
            form.Show();
            Application.DoEvents();
            form.BringToFront();
            Application.DoEvents();
            if (!form.Visible)
                throw new InvalidOperationException(
                    "El formulario anfitrión no quedó visible.");
        }

        /// <summary>
        /// Maps the market name to a tab by its position in FloorBook.Markets, whose order Run
        /// checks against the tabs, then pumps messages so the grid can refresh.
        /// </summary>
        private static void SelectMarket(
            FloorTablesView view, string market)
        {
            view.MarketTabs.SelectedIndex = Array.IndexOf(
                FloorBook.Markets, market);
            Application.DoEvents();
        }

        /// <summary>
        /// Makes the row of the given class current through its Class cell and selects it; First
        /// throws if no row carries that class.
        /// </summary>
        private static void SelectClass(
            FloorTablesView view, string vehicleClass)
        {
            DataGridViewRow row = view.Grid.Rows.Cast<DataGridViewRow>()
                .First(x => ((FloorRow)x.Tag).Class == vehicleClass);
            view.Grid.CurrentCell = row.Cells["Class"];
            row.Selected = true;
            Application.DoEvents();
        }

        /// <summary>
        /// Holds only the version Id parsed from a selector item's text.
        /// </summary>
        private sealed class VersionChoiceInfo
        {
            public long Id;
        }

        /// <summary>
        /// Scans the selector items in order, comparing parsed Ids, and selects the first match
        /// before pumping messages. A missing Id throws, so a failed lookup cannot leave the
        /// previous version selected unnoticed.
        /// </summary>
        private static void SelectVersion(
            FloorTablesView view, long id)
        {
            int index = -1;
            for (int i = 0; i < view.VersionSelector.Items.Count; i++)
            {
                VersionChoiceInfo choice = ChoiceInfo(
                    view.VersionSelector.Items[i]);
                if (choice.Id == id)
                {
                    index = i;
                    break;
                }
            }
            if (index < 0)
                throw new InvalidOperationException(
                    "No se encontró la versión guardada " + id +
                    " en el selector.");
            view.VersionSelector.SelectedIndex = index;
            Application.DoEvents();
        }

        /// <summary>
        /// Parses the id from display text of the form '… · v&lt;id&gt; · …': it finds '· v', skips
        /// those three characters, and reads up to the next ' ·'. Text containing '· v12 ·' gives
        /// 12. NumberStyles.None accepts digits only, and a missing marker, a missing end or a
        /// failed parse leaves Id at 0.
        /// </summary>
        private static VersionChoiceInfo ChoiceInfo(object choice)
        {
            string text = Convert.ToString(choice);
            int start = text.IndexOf(
                "· v", StringComparison.Ordinal);
            if (start < 0) return new VersionChoiceInfo();
            start += 3;
            int end = text.IndexOf(
                " ·", start, StringComparison.Ordinal);
            long id = 0;
            if (end > start)
                long.TryParse(text.Substring(start, end - start),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture, out id);
            return new VersionChoiceInfo { Id = id };
        }

        /// <summary>
        /// Returns the FloorRow model from the Tag of the first row with that class; First throws
        /// when none matches.
        /// </summary>
        private static FloorRow FindRow(
            FloorTablesView view, string vehicleClass)
        {
            return view.Grid.Rows.Cast<DataGridViewRow>()
                .Select(x => x.Tag as FloorRow)
                .First(x => x.Class == vehicleClass);
        }

        /// <summary>
        /// Grid index of the class's row, used to reach its cells by column name.
        /// </summary>
        private static int FindRowIndex(
            FloorTablesView view, string vehicleClass)
        {
            return view.Grid.Rows.Cast<DataGridViewRow>()
                .First(x => ((FloorRow)x.Tag).Class == vehicleClass).Index;
        }

        /// <summary>
        /// Reads from the row model rather than from formatted cell text, so comparisons are exact
        /// decimals.
        /// </summary>
        private static decimal AmountCell(
            FloorTablesView view, string vehicleClass, int period)
        {
            return FindRow(view, vehicleClass).Amounts[period];
        }

        private static DataGridViewCell Cell(
            FloorTablesView view, string vehicleClass, string column)
        {
            return view.Grid.Rows[FindRowIndex(view, vehicleClass)]
                .Cells[column];
        }

        /// <summary>
        /// Makes the cell current and asks the grid to start editing with all text selected;
        /// BeginEdit returns false on a read-only cell or when the view cancels the edit.
        /// </summary>
        private static bool TryBeginCellEdit(
            FloorTablesView view, string vehicleClass, string column)
        {
            view.Grid.CurrentCell = Cell(view, vehicleClass, column);
            Application.DoEvents();
            return view.Grid.BeginEdit(true);
        }

        /// <summary>
        /// Starts an edit and writes the text into the editing TextBoxBase without committing; a
        /// non-text editor cancels the edit and returns false. The result tells whether the cell is
        /// still in edit mode, which the save-while-editing step relies on.
        /// </summary>
        private static bool BeginDependencyCell(
            FloorTablesView view,
            string vehicleClass,
            string column,
            string text)
        {
            if (!TryBeginCellEdit(view, vehicleClass, column))
                return false;
            TextBoxBase editor = view.Grid.EditingControl as TextBoxBase;
            if (editor == null)
            {
                view.Grid.CancelEdit();
                return false;
            }
            editor.Text = text;
            return view.Grid.IsCurrentCellInEditMode;
        }

        /// <summary>
        /// Types the text and commits with EndEdit, counting format and invalid-operation
        /// exceptions from validation as rejection. Two DoEvents passes let messages posted during
        /// the first pass be processed before the caller reads the row.
        /// </summary>
        private static bool EditDependencyCell(
            FloorTablesView view,
            string vehicleClass,
            string column,
            string text)
        {
            if (!BeginDependencyCell(
                view, vehicleClass, column, text)) return false;
            bool committed;
            try
            {
                committed = view.Grid.EndEdit();
            }
            catch (FormatException) { committed = false; }
            catch (InvalidOperationException) { committed = false; }
            Application.DoEvents();
            Application.DoEvents();
            return committed;
        }

        /// <summary>
        /// Succeeds only for a rejected edit, so a committed edit returns false. After rejection it
        /// sends Escape through DataGridView's non-public ProcessDataGridViewKey, found by
        /// reflection, and returns true only if the key was handled and the cell left edit mode. If
        /// the method cannot be found, the helper returns false and the calling check fails.
        /// </summary>
        private static bool RejectAndEscapeCell(
            FloorTablesView view,
            string vehicleClass,
            string column,
            string text)
        {
            if (!BeginDependencyCell(
                view, vehicleClass, column, text)) return false;
            bool committed;
            try { committed = view.Grid.EndEdit(); }
            catch (FormatException) { committed = false; }
            catch (InvalidOperationException) { committed = false; }
            if (committed) return false;
            MethodInfo process = typeof(DataGridView).GetMethod(
                "ProcessDataGridViewKey",
                BindingFlags.Instance | BindingFlags.NonPublic,
                null, new Type[] { typeof(KeyEventArgs) }, null);
            if (process == null) return false;
            bool handled = (bool)process.Invoke(
                view.Grid, new object[] { new KeyEventArgs(Keys.Escape) });
            Application.DoEvents();
            return handled && !view.Grid.IsCurrentCellInEditMode;
        }

        /// <summary>
        /// Takes the row models in the grid and, for every non-base row, requires all three periods
        /// calculated, none pending, and each amount equal to its ReferenceClass base amount plus
        /// its own adjustment for that period, as in CCMR daily 32.17 + 1 = 33.17. Single throws if
        /// zero or several base rows have that class.
        /// </summary>
        private static void CheckCalculatedRows(
            List<string> checks, FloorTablesView view, string label)
        {
            List<FloorRow> rows = view.Grid.Rows.Cast<DataGridViewRow>()
                .Select(x => x.Tag as FloorRow)
                .Where(x => x != null)
                .ToList();
            bool ok = rows.Where(x => !x.IsBase).All(row =>
                row.CalculatedPeriods.SequenceEqual(
                    new[] { true, true, true }) &&
                row.PendingPeriods.All(x => !x) &&
                Enumerable.Range(0, 3).All(p =>
                    row.Amounts[p] ==
                    rows.Single(x =>
                        x.IsBase && x.Class == row.ReferenceClass)
                        .Amounts[p] + row.DeltaAmounts[p]));
            Check(checks, ok, label);
        }

        /// <summary>
        /// Adds eleven checks: the host and view sizes, nine toolbar controls that must each be
        /// visible and inside their parent's client area, and a 20-row grid with at least one row
        /// displayed. Labels name each control by its AccessibleName.
        /// </summary>
        private static void CheckLayout(
            List<string> checks,
            Form host,
            FloorTablesView view,
            int width,
            int height)
        {
            Application.DoEvents();
            Check(checks,
                host.ClientSize.Width == width &&
                host.ClientSize.Height == height &&
                view.ClientSize.Width > 0 && view.ClientSize.Height > 0,
                "La vista ocupa el viewport " + width + "x" + height);
            foreach (Control control in new Control[] {
                view.VersionSelector, view.MarketTabs,
                view.DependenciesToggle, view.NewVersionButton,
                view.ChangesButton, view.SaveVersionButton,
                view.DiscardButton, view.ActivateButton,
                view.VigenciesButton })
            {
                Rectangle bounds = control.Bounds;
                Check(checks,
                    control.Visible && control.Width > 0 &&
                    control.Height > 0 && bounds.Left >= 0 &&
                    bounds.Top >= 0 &&
                    bounds.Right <= control.Parent.ClientSize.Width &&
                    bounds.Bottom <= control.Parent.ClientSize.Height,
                    "El control " + control.AccessibleName +
                    " permanece accesible en " + width + "x" + height);
            }
            Check(checks,
                view.Grid.Rows.Count == 20 &&
                view.Grid.DisplayedRowCount(false) > 0,
                "La tabla completa conserva scroll utilizable en " +
                width + "x" + height);
        }

        /// <summary>
        /// Pumps messages, then renders the view at its current size into a bitmap and saves it as
        /// PNG at the given path.
        /// </summary>
        private static void Capture(FloorTablesView view, string path)
        {
            Application.DoEvents();
            using (var bitmap = new Bitmap(view.Width, view.Height))
            {
                view.DrawToBitmap(bitmap, new Rectangle(
                    Point.Empty, view.Size));
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Depth-first search over the descendants of root, excluding root itself. Each control is
        /// tested before its children, so the first match in that order wins; null means none was
        /// found.
        /// </summary>
        private static T FindControl<T>(Control root)
            where T : Control
        {
            foreach (Control control in root.Controls)
            {
                T match = control as T;
                if (match != null) return match;
                match = FindControl<T>(control);
                if (match != null) return match;
            }
            return null;
        }

        /// <summary>
        /// Same depth-first order as FindControl, matching a Button by exact ordinal text.
        /// </summary>
        private static Button FindButton(Control root, string text)
        {
            foreach (Control control in root.Controls)
            {
                Button button = control as Button;
                if (button != null &&
                    string.Equals(button.Text, text,
                        StringComparison.Ordinal))
                    return button;
                button = FindButton(control, text);
                if (button != null) return button;
            }
            return null;
        }
    }
}
