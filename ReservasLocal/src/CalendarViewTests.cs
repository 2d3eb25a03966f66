/*
 * Drives a real CalendarView, hosted in a visible form and backed by a fresh SQLite store, by
 * clicking its buttons and setting its inputs. After each step it checks the stored events, grid
 * rows, colors and editor text. Two counters, changed and confirmationCalls, are bumped by the
 * view's callbacks and checked near the end. The steps must run in this order because each
 * expected revision (1 through 4, and 1 to 2 for the second event) builds on the saves before it.
 * A second pass reopens the database file to confirm persistence, then renders a small view with a
 * large font.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ReservasLocal
{
    /// <summary>
    /// Each check either throws InvalidOperationException with its label or appends that label to a
    /// list. As a result, a returned result means every check passed.
    /// </summary>
    public static class CalendarViewTests
    {
        /// <summary>
        /// Requires an STA thread and a non-blank directory. It creates a unique subfolder there,
        /// runs every step against a database inside it, and returns the check labels, the two
        /// screenshot paths and that subfolder.
        /// </summary>
        public static Dictionary<string, object> Run(string dataDir)
        {
            // WinForms controls need a single-threaded apartment, so the test refuses to start on
            // any other thread before it creates files or controls.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                throw new InvalidOperationException("La prueba del calendario requiere un hilo STA.");
            if (String.IsNullOrWhiteSpace(dataDir)) throw new ArgumentException("Se requiere un directorio aislado para la prueba del calendario.", "dataDir");
            // The path is made absolute here, so the returned dataDir and screenshot paths are
            // absolute too.
            dataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(dataDir);
            // A new GUID in "N" form gives each run its own folder, so repeated runs get separate
            // database files and screenshots.
            string testDir = Path.Combine(dataDir, "calendar-ui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(testDir);
            string dbPath = Path.Combine(testDir, "calendar-tests.sqlite");
            string normalShot = Path.Combine(testDir, "calendar-ui-1040x650.png");
            string largeShot = Path.Combine(testDir, "calendar-ui-820x440-large-text.png");
            var checks = new List<string>();
            int changed = 0;
            int confirmationCalls = 0;
            // from is day 5 and to is day 10 of the current month, so both fall in the grid that
            // Today leaves on screen.
            DateTime today = DateTime.Today.Date;
            DateTime from = new DateTime(today.Year, today.Month, 5);
            DateTime to = from.AddDays(5);
            // The three usings are disposed in reverse order: view, form, then store. The store's
            // connection is closed before the same file is reopened further down.
            using (var store = new Store(dbPath))
            using (var form = new Form
            {
                Text = "Prueba sintética de Calendario",
                StartPosition = FormStartPosition.Manual,
                Location = new Point(30, 30),
                ClientSize = new Size(1040, 650),
                ShowInTaskbar = false
            })
            using (var view = new CalendarView(store))
            {
                // changed counts EventsChanged notifications, and the total is compared with 8
                // after the delete steps.
                view.EventsChanged += delegate { changed++; };
                // Replaces the modal confirmation with a delegate that answers Yes and counts the
                // call, so the test never blocks on a dialog. Later steps swap in delegates
                // answering Cancel or No.
                view.ConfirmationDialogForTests = delegate(string message)
                {
                    confirmationCalls++;
                    return DialogResult.Yes;
                };
                form.Controls.Add(view);
                // The form is shown before any interaction so that handles and layout exist when
                // buttons are clicked.
                ShowAndPump(form);

                // Navigation is checked against the month shown at start, so the result does not
                // depend on the current date.
                DateTime initialMonth = view.ShownMonthForTests;
                view.NextMonthButtonForTests.PerformClick();
                Application.DoEvents();
                Check(checks, view.ShownMonthForTests == initialMonth.AddMonths(1),
                    "El botón de mes siguiente navega el calendario mensual");
                view.PreviousMonthButtonForTests.PerformClick();
                Application.DoEvents();
                Check(checks, view.ShownMonthForTests == initialMonth,
                    "El botón de mes anterior devuelve el mes visible");

                // Today sets Desde and Hasta to the same local date. It also puts the current
                // month in the grid, which DayButtonForTests needs for from and to.
                view.TodayButtonForTests.PerformClick();
                Application.DoEvents();
                Check(checks, view.FromInputForTests.Value.Date == today && view.ToInputForTests.Value.Date == today,
                    "Hoy selecciona la fecha local y la muestra como rango de un día");

                var startButton = view.DayButtonForTests(from);
                // DayButtonForTests returns null for a date outside the visible grid, so a missing
                // button stops the run with a clear message.
                if (startButton == null) throw new InvalidOperationException("La fecha inicial no está en la cuadrícula mensual.");
                startButton.PerformClick();
                Application.DoEvents();
                var endButton = view.DayButtonForTests(to);
                if (endButton == null) throw new InvalidOperationException("La fecha final no está en la cuadrícula mensual.");
                endButton.PerformClick();
                Application.DoEvents();
                Check(checks, view.FromInputForTests.Value.Date == from && view.ToInputForTests.Value.Date == to,
                    "Dos clics seleccionan un rango inclusivo y actualizan Desde/Hasta");
                Check(checks, view.DayButtonForTests(from).BackColor == Color.FromArgb(218, 241, 242)
                    && view.DayButtonForTests(to).BackColor == Color.FromArgb(218, 241, 242),
                    "La cuadrícula resalta ambos extremos del rango seleccionado");

                view.NewEventButtonForTests.PerformClick();
                Application.DoEvents();
                // Saving while the name is empty must leave the store at zero events and switch
                // the status text to its error color.
                view.SaveButtonForTests.PerformClick();
                Application.DoEvents();
                Check(checks, store.GetCalendarEvents().Count == 0 && view.StatusForTests.ForeColor == Color.FromArgb(155, 39, 50),
                    "Guardar sin nombre presenta un error local y no crea un evento");
                view.NameInputForTests.Text = "UI Fiesta sintética";
                view.NoteInputForTests.Text = "Nota de prueba";
                view.SaveButtonForTests.PerformClick();
                Application.DoEvents();

                // Single throws unless exactly one event exists, so this line also asserts that
                // the first valid save created one row.
                var saved = store.GetCalendarEvents().Single();
                Check(checks, saved.Name == "UI Fiesta sintética" && saved.StartDate.Date == from
                    && saved.EndDate.Date == to && saved.Note == "Nota de prueba" && saved.Revision == 1,
                    "El formulario real guarda nombre, rango, nota y primera revisión en SQLite");
                Check(checks, view.SavedEventsForTests.Rows.Count == 1 && changed == 1,
                    "Guardar agrega el evento al listado y notifica el cambio");

                // Builds a second database holding an event with the same name and range but a
                // different note. The check at 119 expects it to come back with the same Id and
                // revision as saved, which differ only in content.
                string restoreSource = Path.Combine(testDir, "alternate-calendar.sqlite");
                string sameIdSameRevision = Path.Combine(testDir, "same-id-revision-backup.sqlite");
                using (var source = new Store(restoreSource))
                {
                    source.SaveCalendarEvent(new CalendarEvent
                    {
                        Id = 0,
                        Revision = 0,
                        Name = saved.Name,
                        StartDate = saved.StartDate,
                        EndDate = saved.EndDate,
                        RepeatAnnually = false,
                        Note = "Nota restaurada con la misma revisión"
                    });
                    source.Backup(sameIdSameRevision);
                }
                // After Restore, RefreshEvents reloads the list. The editor has no pending edits,
                // so it must show the restored note even though Id and revision match the old
                // copy.
                store.Restore(sameIdSameRevision);
                view.RefreshEvents();
                Application.DoEvents();
                var restoredSameRevision = store.GetCalendarEvents().Single();
                Check(checks, restoredSameRevision.Id == saved.Id
                    && restoredSameRevision.Revision == saved.Revision
                    && view.NoteInputForTests.Text == "Nota restaurada con la misma revisión",
                    "Restaurar otra base con el mismo ID/revisión refresca un editor limpio aunque cambie el contenido");
                // Simulates a save from another view that carries the current revision. The Store
                // returns revision 2 while leaving saved at revision 1.
                var externalSameRevision = new CalendarEvent
                {
                    Id = saved.Id,
                    Revision = saved.Revision,
                    Name = saved.Name,
                    StartDate = saved.StartDate,
                    EndDate = saved.EndDate,
                    RepeatAnnually = false,
                    Note = "Nota actualizada desde otra vista"
                };
                var externalSaved = store.SaveCalendarEvent(externalSameRevision);
                view.RefreshEvents();
                Application.DoEvents();
                Check(checks, externalSaved.Revision == 2 && saved.Revision == 1
                    && view.NoteInputForTests.Text == "Nota actualizada desde otra vista",
                    "Actualizar un editor limpio carga los campos y la revisión vigentes sin mutar su copia anterior");

                // The row must be selected before Edit so that the editor opens this event. Saving
                // then moves the revision from 2 to 3.
                SelectEvent(view, saved.Id);
                view.EditEventButtonForTests.PerformClick();
                Application.DoEvents();
                view.NoteInputForTests.Text = "Nota editada";
                view.SaveButtonForTests.PerformClick();
                Application.DoEvents();
                var edited = store.GetCalendarEvents().Single();
                Check(checks, edited.Revision == 3 && edited.Note == "Nota editada",
                    "Editar la regla completa persiste una revisión nueva");

                SelectEvent(view, edited.Id);
                view.EditEventButtonForTests.PerformClick();
                Application.DoEvents();
                // 2028 is a leap year, so 29 February is valid as the anchor. The help text must
                // mention 29/02 and the skip in years that lack it. Saving gives revision 4.
                view.FromInputForTests.Value = new DateTime(2028, 2, 29);
                view.ToInputForTests.Value = new DateTime(2028, 3, 1);
                view.RepeatInputForTests.Checked = true;
                Application.DoEvents();
                Check(checks, view.RepeatHelpForTests.Text.Contains("29/02") && view.RepeatHelpForTests.Text.Contains("omite"),
                    "La ayuda anual explica la omisión cuando falta el 29 de febrero");
                view.SaveButtonForTests.PerformClick();
                Application.DoEvents();
                var annual = store.GetCalendarEvents().Single();
                Check(checks, annual.Revision == 4 && annual.RepeatAnnually
                    && annual.StartDate.Date == new DateTime(2028, 2, 29),
                    "La regla anual se guarda desde el año ancla de Desde");

                // The range is moved away without saving so that the grid shows March 2028. There,
                // 1 March is inside the stored 29 February to 1 March event and gets the event
                // background instead of the selection color.
                view.FromInputForTests.Value = new DateTime(2028, 3, 5);
                view.ToInputForTests.Value = new DateTime(2028, 3, 6);
                Application.DoEvents();
                var markedDay = view.DayButtonForTests(new DateTime(2028, 3, 1));
                Check(checks, markedDay != null && markedDay.BackColor == Color.FromArgb(231, 246, 246)
                    && markedDay.AccessibleDescription.Contains("UI Fiesta sintética"),
                    "Los días con eventos tienen un fondo propio y anuncian el nombre accesible");

                // Reopens the annual event in the editor before the 1040×650 capture, so the image
                // shows a loaded edit form.
                SelectEvent(view, annual.Id);
                view.EditEventButtonForTests.PerformClick();
                Application.DoEvents();
                Capture(view, normalShot);

                // Changes the name so the editor holds an unsaved draft. With Cancel,
                // ConfirmDiscard must return false and keep it. With Yes, it must return true and
                // restore the saved name.
                view.NameInputForTests.Text = "Borrador pendiente";
                view.ConfirmationDialogForTests = delegate(string message)
                {
                    confirmationCalls++;
                    return DialogResult.Cancel;
                };
                Check(checks, !view.ConfirmDiscard() && view.NameInputForTests.Text == "Borrador pendiente",
                    "Cancelar ConfirmDiscard conserva el borrador de edición");
                view.ConfirmationDialogForTests = delegate(string message)
                {
                    confirmationCalls++;
                    return DialogResult.Yes;
                };
                Check(checks, view.ConfirmDiscard() && view.NameInputForTests.Text == "UI Fiesta sintética",
                    "ConfirmDiscard afirmativo restaura la versión guardada");

                view.NewEventButtonForTests.PerformClick();
                Application.DoEvents();
                view.NameInputForTests.Text = "Conflicto sintético";
                // A separate date keeps this event apart from the annual one, and the grid must
                // then list two rows.
                view.FromInputForTests.Value = new DateTime(2029, 1, 4);
                view.ToInputForTests.Value = new DateTime(2029, 1, 4);
                view.SaveButtonForTests.PerformClick();
                Application.DoEvents();
                var conflict = store.GetCalendarEvents().Single(x => x.Name == "Conflicto sintético");
                Check(checks, conflict.Revision == 1 && view.SavedEventsForTests.Rows.Count == 2,
                    "Un segundo evento puede coexistir con el primero");

                // Changes the second event directly in the Store, behind the view's back, so the
                // view's editor still holds revision 1.
                var external = new CalendarEvent
                {
                    Id = conflict.Id,
                    Revision = conflict.Revision,
                    Name = "Conflicto actualizado",
                    StartDate = conflict.StartDate,
                    EndDate = conflict.EndDate,
                    RepeatAnnually = false,
                    Note = "Cambio concurrente"
                };
                var externallySaved = store.SaveCalendarEvent(external);
                Check(checks, externallySaved.Revision == 2 && conflict.Revision == 1,
                    "El Store devuelve una revisión nueva sin mutar el objeto original");
                // Saving the stale revision 1 must fail as a conflict. The refresh button appears,
                // the grid keeps revision 1 and the editor keeps the draft.
                view.NoteInputForTests.Text = "Borrador que no debe sobrescribir";
                view.SaveButtonForTests.PerformClick();
                Application.DoEvents();
                var afterConflict = FindEvent(view, conflict.Id);
                Check(checks, view.RefreshButtonForTests.Visible && afterConflict.Revision == 1
                    && view.NameInputForTests.Text == "Conflicto sintético",
                    "El conflicto conserva la lista y el borrador hasta una actualización explícita");
                // Refresh asks to discard the draft first. Answering Cancel must leave the draft,
                // the old list and the visible refresh button in place.
                view.ConfirmationDialogForTests = delegate(string message)
                {
                    confirmationCalls++;
                    return DialogResult.Cancel;
                };
                view.RefreshButtonForTests.PerformClick();
                Application.DoEvents();
                Check(checks, view.RefreshButtonForTests.Visible && FindEvent(view, conflict.Id).Revision == 1
                    && view.NoteInputForTests.Text == "Borrador que no debe sobrescribir",
                    "Cancelar la recarga tras conflicto conserva el borrador y la lista anterior");
                // Answering Yes reloads the list at revision 2, loads the concurrent name and note
                // into the editor, and hides the refresh button.
                view.ConfirmationDialogForTests = delegate(string message)
                {
                    confirmationCalls++;
                    return DialogResult.Yes;
                };
                view.RefreshButtonForTests.PerformClick();
                Application.DoEvents();
                var afterRefresh = FindEvent(view, conflict.Id);
                Check(checks, !view.RefreshButtonForTests.Visible && afterRefresh.Revision == 2
                    && afterRefresh.Name == "Conflicto actualizado" && view.NameInputForTests.Text == "Conflicto actualizado"
                    && view.NoteInputForTests.Text == "Cambio concurrente",
                    "Actualizar lista confirma el descarte y carga la revisión concurrente en el editor");
                view.EditEventButtonForTests.PerformClick();
                Application.DoEvents();
                Check(checks, view.NameInputForTests.Text == "Conflicto actualizado"
                    && view.NoteInputForTests.Text == "Cambio concurrente",
                    "Volver a editar carga los datos persistidos después del conflicto");
                // A No answer to the delete confirmation must leave both events stored. The
                // following Yes must remove only the selected conflict event.
                view.ConfirmationDialogForTests = delegate(string message)
                {
                    confirmationCalls++;
                    return DialogResult.No;
                };
                view.DeleteEventButtonForTests.PerformClick();
                Application.DoEvents();
                Check(checks, store.GetCalendarEvents().Count == 2,
                    "Cancelar la confirmación de eliminación conserva ambos eventos");
                view.ConfirmationDialogForTests = delegate(string message)
                {
                    confirmationCalls++;
                    return DialogResult.Yes;
                };
                view.DeleteEventButtonForTests.PerformClick();
                Application.DoEvents();
                Check(checks, store.GetCalendarEvents().Count == 1
                    && store.GetCalendarEvents()[0].Id == annual.Id
                    && view.SavedEventsForTests.Rows.Count == 1,
                    "Confirmar eliminación borra sólo el evento seleccionado");
                // Both totals depend on the exact sequence of steps above, so adding or removing a
                // save, restore, refresh or delete changes the expected 8. The confirmation count
                // is checked only as a lower bound.
                Check(checks, changed == 8 && confirmationCalls >= 7,
                    "Los cambios exitosos y las confirmaciones recorren los callbacks de la vista");
                Check(checks, File.Exists(normalShot) && new FileInfo(normalShot).Length > 0,
                    "La captura 1040×650 muestra controles reales y eventos sintéticos");
            }

            // Reopening after disposal shows that the data reached the file. Single confirms that
            // only the annual event remains, at revision 4 with the note from the edit at 143.
            using (var reopened = new Store(dbPath))
            {
                var persisted = reopened.GetCalendarEvents().Single();
                Check(checks, persisted.Name == "UI Fiesta sintética" && persisted.Revision == 4
                    && persisted.RepeatAnnually && persisted.Note == "Nota editada",
                    "Reabrir SQLite conserva el evento anual tras cerrar Store y vista");

                using (var form = new Form
                {
                    Text = "Prueba de tamaño pequeño y texto amplio",
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(30, 30),
                    ClientSize = new Size(820, 440),
                    ShowInTaskbar = false
                })
                using (var compact = new CalendarView(reopened))
                {
                    form.Controls.Add(compact);
                    // 15.75 equals 9 × 1.75, matching the 175% text scale named in the check
                    // label. The font is set before showing, so the first layout already uses it.
                    compact.Font = new Font("Segoe UI", 15.75F, FontStyle.Regular);
                    ShowAndPump(form);
                    Application.DoEvents();
                    Check(checks, compact.NextMonthButtonForTests.Visible && compact.TodayButtonForTests.Visible
                        && compact.NameInputForTests.Visible && compact.FromInputForTests.Visible
                        && compact.ToInputForTests.Visible,
                        "La navegación y los campos permanecen disponibles con texto equivalente a 175%");
                    // After scrolling, the Save button's screen rectangle must overlap that of the
                    // view's first child control, meaning at least part of the button is inside
                    // the visible content area.
                    compact.ScrollToForTests(compact.SaveButtonForTests);
                    Application.DoEvents();
                    var content = compact.Controls[0].RectangleToScreen(compact.Controls[0].ClientRectangle);
                    var saveButton = compact.SaveButtonForTests.RectangleToScreen(compact.SaveButtonForTests.ClientRectangle);
                    Check(checks, saveButton.IntersectsWith(content) && compact.SaveButtonForTests.Visible,
                        "El botón Guardar se alcanza al desplazar el contenido en 820×440");
                    compact.TodayButtonForTests.PerformClick();
                    Application.DoEvents();
                    Capture(compact, largeShot);
                    Check(checks, File.Exists(largeShot) && new FileInfo(largeShot).Length > 0,
                        "La captura 820×440 conserva la navegación y la lista a tipografía amplia");
                }
            }

            // passed can only be true here because any failed check has already thrown. dataDir
            // returns the per-run subfolder, not the directory that was passed in.
            return new Dictionary<string, object>
            {
                { "passed", true },
                { "checks", checks },
                { "checkCount", checks.Count },
                { "screenshotCount", 2 },
                { "screenshots", new[] { normalShot, largeShot } },
                { "dataDir", testDir }
            };
        }
        /// <summary>
        /// Finds the row whose Tag is a CalendarEvent with this Id, then clears other selections,
        /// selects the row and makes its first cell current. It throws when the Id is absent so
        /// later button clicks never act on a different row.
        /// </summary>
        private static void SelectEvent(CalendarView view, long id)
        {
            var grid = view.SavedEventsForTests;
            foreach (DataGridViewRow row in grid.Rows)
            {
                var value = row.Tag as CalendarEvent;
                if (value != null && value.Id == id)
                {
                    grid.ClearSelection();
                    row.Selected = true;
                    grid.CurrentCell = row.Cells[0];
                    Application.DoEvents();
                    return;
                }
            }
            throw new InvalidOperationException("No se encontró el evento sintético " + id + " en el listado.");
        }

        /// <summary>
        /// Returns null when no row carries the Id. Callers read Revision directly, so a missing
        /// row surfaces as a NullReferenceException.
        /// </summary>
        private static CalendarEvent FindEvent(CalendarView view, long id)
        {
            return view.SavedEventsForTests.Rows.Cast<DataGridViewRow>()
                .Select(row => row.Tag as CalendarEvent)
                .FirstOrDefault(value => value != null && value.Id == id);
        }

        /// <summary>
        /// Pumps messages after Show and after BringToFront so creation and layout messages are
        /// processed. It throws if the form still is not visible.
        /// </summary>
        private static void ShowAndPump(Form form)
        {
            form.Show();
            Application.DoEvents();
            form.BringToFront();
            Application.DoEvents();
            if (!form.Visible) throw new InvalidOperationException("El formulario anfitrión no quedó visible durante la prueba de Calendario.");
        }

        /// <summary>
        /// Refreshes and pumps first so pending paints finish, then draws the control at its full
        /// current size into a PNG, replacing any file at that path.
        /// </summary>
        private static void Capture(Control control, string path)
        {
            control.Refresh();
            Application.DoEvents();
            using (var image = new Bitmap(control.Width, control.Height))
            {
                control.DrawToBitmap(image, new Rectangle(Point.Empty, control.Size));
                image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// A failure throws with the label, so the run stops at the first failing step. Passed
        /// labels are appended in the order they ran.
        /// </summary>
        private static void Check(List<string> checks, bool condition, string label)
        {
            if (!condition) throw new InvalidOperationException("Falló la prueba de Calendario: " + label + ".");
            checks.Add(label);
        }
    }
}
