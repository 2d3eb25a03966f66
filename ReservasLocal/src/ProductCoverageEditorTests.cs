/*
 * Runs an end-to-end WinForms test of the product coverage editor and the coverage options dialog
 * against a brand-new SQLite file. Run hosts the editor in a real Form and drives it by toggling
 * checkboxes and clicking buttons. Prompt delegates stand in for modal dialogs, and the test
 * checks both UI state and what ClientConfigurationService reports. A second Store on the same
 * file then verifies persistence, draft cancel and discard, and catalog restore, and
 * CheckOptionDialogs exercises hide, reactivate, add and cancel. The steps depend on state saved
 * by earlier ones, so their order cannot be changed freely.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ReservasLocal
{
    public static class ProductCoverageEditorTests
    {
        /// <summary>
        /// Codes that must appear both among the service's visible choices for AW and as editor
        /// checkboxes; both lookups are case-insensitive, and the UI lookup matches on
        /// AccessibleName.
        /// </summary>
        private static readonly string[] PrimaryCodes = { "CDW", "TPL", "DP", "CDW-TP", "TPL1", "RSP", "KM LIBRE", "TAX" };

        /// <summary>
        /// Returns a summary only when every check passes; any failed check or unmet precondition
        /// throws instead.
        /// </summary>
        public static Dictionary<string, object> Run(string catalogPath, string dataDir)
        {
            // WinForms controls and their message loop require a single-threaded apartment, so
            // this is verified before any control is created.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                throw new InvalidOperationException("La prueba del editor requiere un hilo STA.");
            if (string.IsNullOrWhiteSpace(catalogPath) || !File.Exists(catalogPath))
                throw new FileNotFoundException("No se encontró el catálogo sintético de referencia.", catalogPath);
            if (string.IsNullOrWhiteSpace(dataDir))
                throw new ArgumentException("Se requiere un directorio de datos de prueba.", nameof(dataDir));

            dataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(dataDir);
            string databasePath = Path.Combine(dataDir, "reservas.sqlite");
            // Requiring a fresh file means the initial AW state checked below, KM LIBRE and TAX
            // marked, comes from the catalog and not from an earlier run.
            if (File.Exists(databasePath))
                throw new IOException("La prueba exige una base nueva; ya existe reservas.sqlite.");

            var checks = new List<string>();
            var catalog = new Catalog(catalogPath);
            // Only this file's name is returned in the result; the save-pending capture is written
            // beside it but not reported.
            var screenshot = Path.Combine(dataDir, "product-coverage-editor-175-equivalent.png");
            Check(checks, catalog.Find("AW") != null, "Catálogo contiene prefijo sintético AW");

            using (var store = new Store(databasePath))
            {
                var service = new ClientConfigurationService(store, catalog);
                var editor = new ProductCoverageEditor(catalog, service);
                int settingsChanged = 0;
                editor.SettingsChanged += (s, e) => settingsChanged++;
                // Delegates replace the modal prompts so the test never blocks on user input; here
                // a pending-change prompt would answer Cancel and a restore prompt would answer
                // yes.
                editor.PendingPrompt = owner => ProductCoveragePendingDecision.Cancel;
                editor.RestorePrompt = owner => true;
                // AutoScaleMode None stops the form from rescaling, so the docked editor inherits
                // exactly 12.6 pt through the ambient Font, which is checked within 0.1 pt below.
                var window = new Form
                {
                    Text = "Prueba sintética del editor de inclusiones",
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(30, 30),
                    ClientSize = new Size(920, 680),
                    Font = new Font("Segoe UI", 12.6F),
                    AutoScaleMode = AutoScaleMode.None
                };
                try
                {
                    editor.Dock = DockStyle.Fill;
                    window.Controls.Add(editor);
                    window.Show();
                    // Show followed by Pump lets handle creation and layout finish before
                    // selections and control sizes are queried.
                    Pump(window);
                    Check(checks, editor.SelectProduct("AW") && editor.CurrentPrefix == "AW", "Selección inicial AW");
                    Pump(window);

                    // The false argument leaves hidden options out; the later TAX hide test relies
                    // on that difference from Choice, which passes true.
                    var visibleChoices = service.GetCoverageChoices("AW", false);
                    Check(checks, PrimaryCodes.All(code => visibleChoices.Any(choice => string.Equals(choice.Code, code, StringComparison.OrdinalIgnoreCase))),
                        "Las ocho opciones iniciales están disponibles");
                    Check(checks, PrimaryCodes.All(code => FindCheck(editor, code) != null), "La UI muestra las ocho opciones iniciales");
                    // FindCheck throws when a box is missing, so reading Checked here cannot hit
                    // null.
                    Check(checks, FindCheck(editor, "KM LIBRE").Checked && FindCheck(editor, "TAX").Checked,
                        "AW refleja KM LIBRE y TAX según evidencia");

                    var fontSize = editor.Font.SizeInPoints;
                    Check(checks, Math.Abs(fontSize - 12.6F) < 0.1F, "Fuente del editor ajustada a 175% equivalente sobre host 125%");
                    CheckRenderedGeometry(checks, editor);
                    Capture(editor, screenshot);
                    Check(checks, File.Exists(screenshot) && new FileInfo(screenshot).Length > 0,
                        "Captura del editor con fuente de 175% equivalente");

                    var tax = FindCheck(editor, "TAX");
                    // A fixed-size box passes outright; an AutoSize box must be at least as tall
                    // as its preferred height, or its text would be clipped.
                    Check(checks, !tax.AutoSize || tax.Height >= tax.PreferredSize.Height,
                        "Casilla reserva altura para su texto");
                    var save = FindButton(editor, "Guardar cambios");
                    Check(checks, !save.Enabled && save.BackColor == SystemColors.Control,
                        "Guardar permanece neutral y deshabilitado sin cambios");

                    // Setting Checked from code raises the same change notification as a click,
                    // which is what marks the draft as pending.
                    tax.Checked = false;
                    Check(checks, editor.HasPendingChanges, "Cambiar una casilla marca borrador pendiente");
                    Check(checks, save.Enabled && save.BackColor == Color.FromArgb(0, 102, 204) && save.ForeColor == Color.White,
                        "Guardar se destaca en azul cuando hay cambios pendientes");
                    Capture(editor, Path.Combine(dataDir, "product-coverage-save-pending.png"));

                    int confirmations = 0;
                    string confirmedPrefix = null;
                    // Returning false simulates the user declining the confirmation; the prefix is
                    // captured to prove the prompt names the product being saved.
                    editor.SavePrompt = (owner, prefix) =>
                    {
                        confirmations++;
                        confirmedPrefix = prefix;
                        return false;
                    };
                    save.PerformClick();
                    Pump(window);
                    // After a declined save, the draft must survive, TAX must stay unchecked in
                    // the UI, storage must still report TAX included, and no SettingsChanged may
                    // fire.
                    Check(checks,
                        confirmations == 1 && confirmedPrefix == "AW" &&
                        editor.HasPendingChanges && !FindCheck(editor, "TAX").Checked &&
                        Choice(service, "AW", "TAX").Included && settingsChanged == 0,
                        "cancelar confirmación conserva el borrador y no guarda preferencias");

                    // This prompt also increments the counter, so a single confirmed save brings
                    // confirmations to 2.
                    editor.SavePrompt = (owner, prefix) => { confirmations++; return true; };
                    FindButton(editor, "Guardar cambios").PerformClick();
                    Pump(window);
                    Check(checks,
                        !editor.HasPendingChanges && settingsChanged == 1 && confirmations == 2,
                        "confirmar Guardar limpia borrador y emite SettingsChanged una vez");
                    Check(checks, !save.Enabled && save.BackColor == SystemColors.Control,
                        "Guardar vuelve al estado neutral después de confirmar");
                }
                finally
                {
                    // Disposing the form also disposes the editor it contains, before the store's
                    // using block closes.
                    window.Dispose();
                }
            }

            // Opening a second Store on the same file after the first was disposed shows that the
            // saved TAX choice was actually written to disk.
            using (var store = new Store(databasePath))
            {
                var service = new ClientConfigurationService(store, catalog);
                var saved = Choice(service, "AW", "TAX");
                // Customized distinguishes a user override from the catalog default; TAX must now
                // be both excluded and marked as customized.
                Check(checks, !saved.Included && saved.Customized, "La selección personal persiste al reabrir Store");

                var editor = new ProductCoverageEditor(catalog, service);
                editor.PendingPrompt = owner => ProductCoveragePendingDecision.Cancel;
                int reopenedEvents = 0;
                editor.SettingsChanged += (s, e) => reopenedEvents++;
                var window = new Form
                {
                    Text = "Prueba de borradores",
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(40, 40),
                    ClientSize = new Size(900, 620),
                    Font = new Font("Segoe UI", 12.6F),
                    AutoScaleMode = AutoScaleMode.None
                };
                try
                {
                    editor.Dock = DockStyle.Fill;
                    window.Controls.Add(editor);
                    window.Show();
                    Pump(window);
                    Check(checks, editor.SelectProduct("AW"), "Reapertura carga AW");
                    FindCheck(editor, "KM LIBRE").Checked = false;
                    // With the pending prompt answering Cancel, switching to PF must fail and
                    // leave the AW draft, including the unchecked KM LIBRE, untouched.
                    Check(checks, !editor.SelectProduct("PF") && editor.CurrentPrefix == "AW" && !FindCheck(editor, "KM LIBRE").Checked,
                        "Cancelar conserva prefijo y casilla del borrador");
                    editor.PendingPrompt = owner => ProductCoveragePendingDecision.Discard;
                    // Answering Discard lets the switch succeed and drops the unsaved KM LIBRE
                    // change.
                    Check(checks, editor.SelectProduct("PF") && editor.CurrentPrefix == "PF",
                        "Descartar permite cambiar de producto");
                    // Reloading AW must show saved state: KM LIBRE checked again because its
                    // change was discarded, TAX still unchecked because that change was saved.
                    Check(checks, editor.SelectProduct("AW") && FindCheck(editor, "KM LIBRE").Checked && !FindCheck(editor, "TAX").Checked,
                        "Descartar recupera selecciones guardadas");
                    editor.RestorePrompt = owner => true;
                    // Restore resets AW to catalog evidence, so both KM LIBRE and TAX become
                    // included, and exactly one SettingsChanged is counted.
                    FindButton(editor, "Restaurar catálogo").PerformClick();
                    Pump(window);
                    Check(checks, Choice(service, "AW", "KM LIBRE").Included && Choice(service, "AW", "TAX").Included &&
                        reopenedEvents == 1, "Restaurar catálogo recupera evidencia y emite cambio");
                }
                finally
                {
                    window.Dispose();
                }

                // Runs with the second store still open but after the editor window is gone, so
                // the dialogs see the restored AW settings.
                CheckOptionDialogs(checks, catalog, service);
            }

            // passed is always true because any failed check has already thrown.
            return new Dictionary<string, object>
            {
                { "passed", true },
                { "checks", checks },
                { "checkCount", checks.Count },
                { "screenshot", Path.GetFileName(screenshot) }
            };
        }

        /// <summary>
        /// Each dialog starts from freshly loaded options, and its edits reach storage only through
        /// SaveOptions; disposing a dialog without saving acts as a cancel.
        /// </summary>
        private static void CheckOptionDialogs(List<string> checks, Catalog catalog, ClientConfigurationService service)
        {
            using (var cancel = new CoverageOptionsDialog(catalog, service.Load().Options))
            {
                // In this dialog a checkbox controls visibility, so unchecking CDW hides it
                // without saving anything.
                FindCheck(cancel, "CDW").Checked = false;
                Check(checks, cancel.HasChanges, "El diálogo reconoce una ocultación como borrador");
                Check(checks, service.GetCoverageChoices("AW", false).Any(choice => choice.Code == "CDW"),
                    "Cancelar opciones deja configuración sin cambios");
            }

            using (var hide = new CoverageOptionsDialog(catalog, service.Load().Options))
            {
                FindCheck(hide, "TAX").Checked = false;
                service.SaveOptions(hide.ResultOptions);
                Check(checks, !service.GetCoverageChoices("AW", false)
                    .Any(choice => string.Equals(choice.Code, "TAX", StringComparison.OrdinalIgnoreCase)),
                    "Ocultar retira TAX del checklist visible");
                var hidden = Choice(service, "AW", "TAX");
                // Hiding only removes TAX from the visible list; Choice still finds it with
                // Included intact because it asks for hidden options too.
                Check(checks, hidden.Hidden && hidden.Included, "Ocultar conserva la selección respaldada por evidencia");
            }

            using (var restore = new CoverageOptionsDialog(catalog, service.Load().Options))
            {
                // The dialog's box reflects visibility, not inclusion, so the hidden TAX shows
                // unchecked even though it is still included.
                Check(checks, !FindCheck(restore, "TAX").Checked,
                    "El diálogo presenta TAX oculto como desmarcado");
                FindCheck(restore, "TAX").Checked = true;
                service.SaveOptions(restore.ResultOptions);
                Check(checks, service.GetCoverageChoices("AW", false)
                    .Any(choice => string.Equals(choice.Code, "TAX", StringComparison.OrdinalIgnoreCase) && choice.Included),
                    "Reactivar vuelve a mostrar la selección conservada");
            }

            using (var add = new CoverageOptionsDialog(catalog, service.Load().Options))
            {
                // Adding a code returns true and yields a visible option in ResultOptions without
                // opening another window.
                Check(checks, add.AddOption("F08 SINTÉTICA") && add.HasChanges && add.ResultOptions.Any(option =>
                    option.Code == "F08 SINTÉTICA" && !option.Hidden), "Agregar crea una opción visible sin modal adicional");
                // The lowercase duplicate is rejected, and exactly one matching option remains,
                // whatever its case.
                Check(checks, !add.AddOption("f08 sintética") && add.ResultOptions.Count(option =>
                    string.Equals(option.Code, "F08 SINTÉTICA", StringComparison.OrdinalIgnoreCase)) == 1,
                    "Agregar aplica unicidad sin distinguir mayúsculas");
                service.SaveOptions(add.ResultOptions);
                // A newly added option appears for AW without being marked as included.
                Check(checks, service.GetCoverageChoices("AW", false).Any(choice =>
                    choice.Code == "F08 SINTÉTICA" && !choice.Included), "La opción nueva aparece sin inventar inclusión");
            }

            using (var cancel = new CoverageOptionsDialog(catalog, service.Load().Options))
            {
                // AddOption changes only the dialog's working list; without SaveOptions the
                // persisted options must not contain the new code.
                Check(checks, cancel.AddOption("CANCELADA SINTÉTICA") &&
                    !service.Load().Options.Any(option => option.Code == "CANCELADA SINTÉTICA"),
                    "Cancelar el diálogo conserva la lista persistida");
            }
        }

        private static void CheckRenderedGeometry(List<string> checks, ProductCoverageEditor editor)
        {
            var buttons = Descendants(editor).OfType<Button>()
                .Where(button => button.Text == "Guardar cambios" || button.Text == "Restaurar catálogo" ||
                    button.Text == "Administrar inclusiones")
                .ToList();
            // Exactly three action buttons must be found by text, and each must size itself to its
            // content.
            Check(checks, buttons.Count == 3 && buttons.All(button => button.AutoSize && button.PreferredSize.Height > 0),
                "Acciones se dimensionan según su texto");

            // Only auto-sized labels with text are checked, since fixed-size or empty labels have
            // no content-driven height to compare.
            var labels = Descendants(editor).OfType<Label>().Where(label => label.AutoSize && label.Text.Length > 0).ToList();
            Check(checks, labels.All(label => label.Height >= label.PreferredSize.Height),
                "Etiquetas no quedan recortadas con fuente ampliada");

            // The first auto-scrolling panel is taken as the checklist; it must fill the leftover
            // space so long lists scroll instead of overflowing.
            var scrollingPanel = Descendants(editor).OfType<Panel>().FirstOrDefault(panel => panel.AutoScroll);
            Check(checks, scrollingPanel != null && scrollingPanel.Dock == DockStyle.Fill,
                "Checklist conserva scroll y ocupa el espacio restante");
        }

        private static void Capture(Control control, string path)
        {
            control.PerformLayout();
            Application.DoEvents();
            // Bitmap rejects zero width or height, so a collapsed control is still captured as a 1
            // by 1 pixel image.
            using (var bitmap = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height)))
            {
                control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Forces a layout pass and drains queued window messages so effects of Show, clicks and
        /// selection changes are applied before the next assertion.
        /// </summary>
        private static void Pump(Form form)
        {
            form.PerformLayout();
            Application.DoEvents();
        }

        /// <summary>
        /// Passing true includes hidden options, so hidden codes can still be inspected; a missing
        /// code throws instead of returning null.
        /// </summary>
        private static ClientCoverageChoice Choice(ClientConfigurationService service, string prefix, string code)
        {
            var choice = service.GetCoverageChoices(prefix, true).FirstOrDefault(item =>
                string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase));
            if (choice == null) throw new InvalidOperationException("No se encontró la opción sintética " + code + ".");
            return choice;
        }

        /// <summary>
        /// Matches on AccessibleName rather than Text, ignoring case, and throws when no checkbox
        /// matches.
        /// </summary>
        private static CheckBox FindCheck(Control parent, string accessibleName)
        {
            var control = Descendants(parent).OfType<CheckBox>()
                .FirstOrDefault(item => string.Equals(item.AccessibleName, accessibleName, StringComparison.OrdinalIgnoreCase));
            if (control == null) throw new InvalidOperationException("No se encontró la casilla " + accessibleName + ".");
            return control;
        }

        private static Button FindButton(Control parent, string text)
        {
            // Button text must match exactly, including case and accents.
            var control = Descendants(parent).OfType<Button>().FirstOrDefault(item => string.Equals(item.Text, text, StringComparison.Ordinal));
            if (control == null) throw new InvalidOperationException("No se encontró el botón " + text + ".");
            return control;
        }

        /// <summary>
        /// Lazily walks the control tree depth-first, yielding each control before its own
        /// children.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandchild in Descendants(child)) yield return grandchild;
            }
        }

        /// <summary>
        /// Stops the whole run at the first failure; only passing checks are recorded, so the list
        /// mirrors the order of the assertions.
        /// </summary>
        private static void Check(List<string> checks, bool passed, string description)
        {
            if (!passed) throw new InvalidOperationException("Falló prueba de inclusiones: " + description + ".");
            checks.Add(description);
        }
    }
}
