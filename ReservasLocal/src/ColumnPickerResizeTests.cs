/*
 * Runs a WinForms self-test of ColumnPickerForm against a synthetic 53-column DataGridView and
 * returns its results as a dictionary of PASS/FAIL lines plus a pass flag. The picker is shown
 * modally twice, and all work happens in each session's Shown handler. First a draft is prepared:
 * two checks are flipped, a column is moved and an item is selected. The form is then resized
 * through a fixed sequence, and after every step the code checks that items, checks, order,
 * selection and the list's native handle survive. The first session ends with Cancel and the
 * second with Apply, after which the source grid must still be unchanged. The form's private
 * fields and method are reached by reflection, and progress text and PNG captures are written to
 * dataDir.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ReservasLocal
{
    public static class ColumnPickerResizeTests
    {
        /// <summary>
        /// Number of synthetic columns built by CreateSource; every list size check compares
        /// against it, and the check labels hard-code the same 53.
        /// </summary>
        private const int ColumnCount = 53;
        /// <summary>
        /// Records the list's HWND once and counts HandleCreated/HandleDestroyed events from then
        /// on, so any recreation of the native control during resizing shows up as a changed handle
        /// or a nonzero counter.
        /// </summary>
        private sealed class NativeHandleSnapshot
        {
            public readonly IntPtr OriginalHandle;
            public int CreatedEvents;
            public int DestroyedEvents;

            /// <summary>
            /// The handle must already exist, because reading Handle on an uncreated control would
            /// create it here and the baseline would not reflect the shown dialog.
            /// </summary>
            public NativeHandleSnapshot(CheckedListBox list)
            {
                if (!list.IsHandleCreated)
                    throw new InvalidOperationException("El selector no creó su handle antes de redimensionar.");
                OriginalHandle = list.Handle;
                // These subscriptions are never removed, so the counters keep counting for as long
                // as the list lives.
                list.HandleCreated += delegate { CreatedEvents++; };
                list.HandleDestroyed += delegate { DestroyedEvents++; };
            }

            /// <summary>
            /// Stable only when the handle still exists, equals the recorded one and neither event
            /// has fired since the snapshot.
            /// </summary>
            public bool IsStable(CheckedListBox list)
            {
                return list.IsHandleCreated && list.Handle == OriginalHandle && CreatedEvents == 0 && DestroyedEvents == 0;
            }
        }

        /// <summary>
        /// Any exception outside the Shown handlers is caught below and turned into a FAIL line, so
        /// the caller always gets the result dictionary rather than an exception.
        /// </summary>
        public static Dictionary<string, object> Run(string catalogPath, string dataDir)
        {
            var checks = new List<string>();
            var sizes = new List<string>();
            bool passed = true;
            try
            {
                // The dialogs are shown modally on the calling thread, and WinForms controls
                // expect a single-threaded apartment.
                if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) throw new InvalidOperationException("La prueba del selector requiere un hilo STA.");
                if (string.IsNullOrWhiteSpace(dataDir)) throw new ArgumentException("Se requiere un directorio sintético de evidencia.", "dataDir");
                dataDir = Path.GetFullPath(dataDir);
                Directory.CreateDirectory(dataDir);
                // Each resize overwrites this file before and after the step, so if the process
                // dies mid-sequence it names the last step reached.
                string progressPath = Path.Combine(dataDir, "resize-progress.txt");
                using (DataGridView source = CreateSource())
                {
                    // Captures the grid's visible order (by DisplayIndex, not collection order) so
                    // the Cancel and Apply sessions can prove the grid was left untouched.
                    List<string> originalOrder = source.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.Name).ToList();
                    Dictionary<string, bool> originalVisibility = ReadGridVisibility(source);
                    bool cancelClosed = false, originalSourceRestored = false;
                    bool draftSurvived = false, boundaryReached = false;
                    List<string> expectedDraftOrder = null;
                    Dictionary<string, bool> expectedDraftVisibility = null;
                    // The selected item is also one of the two items whose check PrepareDraft
                    // flips.
                    const string selectedName = "resize-column-47";
                    EventHandler shownHandler = null;
                    using (var picker = new ColumnPickerForm(source))
                    {
                        // Runs inside ShowDialog's message loop once the form is first displayed;
                        // it must end by closing the form, via Cancel or Close, or ShowDialog
                        // would not return.
                        shownHandler = delegate
                        {
                            try
                            {
                                ExerciseResizes(picker, dataDir, progressPath, sizes, checks, ref passed,
                                    ref draftSurvived, ref boundaryReached,
                                    out expectedDraftOrder, out expectedDraftVisibility, selectedName);
                                // ExerciseResizes throws if the window closed, so reaching here
                                // normally means it is open; the guard still avoids capturing or
                                // clicking on a disposed form.
                                if (!picker.IsDisposed && picker.Visible)
                                {
                                    Capture(picker, Path.Combine(dataDir, "column-picker-resize-final-large.png"));
                                    // The private cancel button is clicked so the real close path
                                    // sets DialogResult, which is read after ShowDialog returns.
                                    GetField<Button>(picker, "cancel").PerformClick();
                                }
                            }
                            catch (Exception error)
                            {
                                passed = false;
                                checks.Add("FAIL: el selector sobrevivió a los cambios repetidos de tamaño: " + Describe(error));
                                // Appends rather than overwrites, keeping the last step line
                                // written by ResizeAndVerify ahead of the exception text.
                                File.AppendAllText(progressPath, Environment.NewLine + "exception=" + Describe(error));
                                if (!picker.IsDisposed) picker.Close();
                            }
                        };
                        picker.Shown += shownHandler;
                        picker.ShowDialog();
                        // Read after ShowDialog returns but before the using block disposes the
                        // form.
                        cancelClosed = picker.DialogResult == DialogResult.Cancel;
                        // Cancel must discard the draft, so the grid's order and visibility have
                        // to equal the snapshot taken before the dialog opened.
                        originalSourceRestored = GridMatches(source, originalOrder, originalVisibility);
                    }
                    Check(checks, ref passed, cancelClosed, "Cancelar sigue cerrando el borrador después de redimensionar");
                    Check(checks, ref passed, originalSourceRestored, "Cancelar conserva el orden y la visibilidad originales de la grilla sintética");
                    Check(checks, ref passed, draftSurvived, "las 53 opciones conservan checks, selección y orden borrador tras los cambios de tamaño");
                    Check(checks, ref passed, boundaryReached, "la secuencia cruza repetidamente ambos lados del límite de multicolumna y recorre alturas de 300 a 950 px");

                    bool applyClosed = false, applyReturnedDraft = false, applyLeftSourcePending = false;
                    EventHandler applyShownHandler = null;
                    // The second session reuses the same grid, which the Cancel check above found
                    // unchanged.
                    using (var picker = new ColumnPickerForm(source))
                    {
                        applyShownHandler = delegate
                        {
                            try
                            {
                                var list = GetField<CheckedListBox>(picker, "list");
                                // Lowered so the small requested sizes such as 560x300 are not
                                // clamped by the form's own minimum size.
                                picker.MinimumSize = new Size(1, 1);
                                PrepareDraft(picker, list, selectedName);
                                var expectedOrder = picker.GetColumnOrder();
                                var expectedVisibility = picker.GetVisibility();
                                // The snapshot is taken after PrepareDraft, so only handle changes
                                // caused by the two resizes are counted.
                                var applyHandleSnapshot = new NativeHandleSnapshot(list);
                                string applySelectedName = ItemName(list, list.SelectedIndex);
                                string applyProgressPath = Path.Combine(dataDir, "apply-resize-progress.txt");
                                ResizeAndVerify(picker, list, new Size(560, 300), expectedOrder, expectedVisibility, applySelectedName,
                                    sizes, checks, ref passed, applyProgressPath, "Aplicar tras tamaño compacto", applyHandleSnapshot);
                                ResizeAndVerify(picker, list, new Size(1280, 820), expectedOrder, expectedVisibility, applySelectedName,
                                    sizes, checks, ref passed, applyProgressPath, "Aplicar tras restaurar tamaño amplio", applyHandleSnapshot);
                                GetField<Button>(picker, "apply").PerformClick();
                                // After Apply the picker must still report the draft's order and
                                // visibility, not the grid's.
                                applyReturnedDraft = picker.DialogResult == DialogResult.OK
                                    && picker.GetColumnOrder().SequenceEqual(expectedOrder)
                                    && SameVisibility(picker.GetVisibility(), expectedVisibility);
                                // Apply is expected to return the draft without writing it to the
                                // grid, so the grid must still match the original snapshot.
                                applyLeftSourcePending = GridMatches(source, originalOrder, originalVisibility);
                            }
                            catch (Exception error)
                            {
                                passed = false;
                                checks.Add("FAIL: Aplicar devolvió el borrador después de cambiar tamaño: " + Describe(error));
                                if (!picker.IsDisposed) picker.Close();
                            }
                        };
                        picker.Shown += applyShownHandler;
                        picker.ShowDialog();
                        applyClosed = picker.DialogResult == DialogResult.OK;
                    }
                    Check(checks, ref passed, applyClosed, "Aplicar mantiene su resultado OK después de la sesión redimensionada");
                    Check(checks, ref passed, applyReturnedDraft, "Aplicar devuelve los checks y el orden completos del borrador");
                    Check(checks, ref passed, applyLeftSourcePending, "Aplicar deja que la vista anfitriona confirme el borrador recibido");
                }
            }
            catch (Exception error)
            {
                passed = false;
                checks.Add("FAIL: prueba de redimensionamiento: " + Describe(error));
            }
            // resizeSequence holds one descriptive line per resize step from both sessions, in the
            // order they ran.
            return new Dictionary<string, object>
            {
                { "passed", passed }, { "checks", checks }, { "count", checks.Count }, { "resizeSequence", sizes.ToArray() },
                { "columnCount", ColumnCount }, { "usesDatabase", false }, { "usesClipboard", false }
            };
        }

        /// <summary>
        /// Prepares the draft and returns it through the out parameters; sets draftSurvived and
        /// boundaryReached for Run. Failed checks are recorded and the sequence continues; it
        /// throws only on a wrong item count, an unmeasurable boundary or a closed window.
        /// </summary>
        private static void ExerciseResizes(ColumnPickerForm picker, string dataDir, string progressPath, List<string> sizes,
            List<string> checks, ref bool passed, ref bool draftSurvived, ref bool boundaryReached,
            out List<string> draftOrder, out Dictionary<string, bool> draftVisibility, string selectedName)
        {
            var list = GetField<CheckedListBox>(picker, "list");
            picker.MinimumSize = new Size(1, 1);
            Check(checks, ref passed, list.Items.Count == ColumnCount, "el selector inicia con 53 encabezados variados");

            // Later steps look items up by name and flip specific entries, so the sequence stops
            // here rather than running on a wrong list.
            if (list.Items.Count != ColumnCount) throw new InvalidOperationException("El selector no contiene exactamente 53 opciones.");
            Capture(picker, Path.Combine(dataDir, "column-picker-resize-initial-large.png"));
            PrepareDraft(picker, list, selectedName);
            draftOrder = picker.GetColumnOrder();
            draftVisibility = picker.GetVisibility();
            // Ordinal copy of the draft visibility; only its count is checked at the end.
            var initialDraftVisibility = draftVisibility.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
            string selectedBefore = ItemName(list, list.SelectedIndex);
            var handleSnapshot = new NativeHandleSnapshot(list);

            // Read after MinimumSize was set to 1x1, so this is 1 and the boundary must exceed 5
            // px.
            int minimumWidth = picker.MinimumSize.Width;
            ResizeAndVerify(picker, list, new Size(1280, 820), draftOrder, draftVisibility, selectedBefore,
                sizes, checks, ref passed, progressPath, "restablecer grande", handleSnapshot);
            ResizeAndVerify(picker, list, new Size(920, 500), draftOrder, draftVisibility, selectedBefore,
                sizes, checks, ref passed, progressPath, "referencia para límite", handleSnapshot);
            // Items that fit in one list column at the 920x500 reference size; e.g. a 340 px
            // client height with 17 px items gives 20 rows, and the Max calls keep both divisor
            // and result at least 1.
            int referenceRows = Math.Max(1, list.ClientSize.Height / Math.Max(1, list.ItemHeight));
            // Ceiling division: 53 items over 20 rows gives (53+20-1)/20 = 3 columns.
            int referenceColumnsRequired = (list.Items.Count + referenceRows - 1) / referenceRows;
            // Form width at which the list's client width would equal columns times ColumnWidth,
            // assuming the list widens one pixel per form pixel. E.g. form 920, list client 860,
            // ColumnWidth 250: 920+750-860 = 810.
            int requiredOuterWidth = picker.Width + referenceColumnsRequired * list.ColumnWidth;
            int boundaryOuter = requiredOuterWidth - list.ClientSize.Width;
            // The boundary must lie strictly between minimumWidth+4 and 1280, or the test cannot
            // place sizes on both sides of it.
            if (boundaryOuter <= minimumWidth + 4 || boundaryOuter >= 1280)
                throw new InvalidOperationException(string.Concat("No se pudo calcular un límite de ancho de multicolumna dentro del rango de prueba: ", boundaryOuter.ToString()));
            // When the list is not multicolumn at the reference size, the lower target drops by
            // two more vertical scroll bar widths. E.g. boundary 810 with 17 px bars gives
            // 810-34-20 = 756 instead of 790; the upper target is always boundary+20.
            int multiscrollMargin = list.MultiColumn ? 0 : 2 * SystemInformation.VerticalScrollBarWidth;
            int belowBoundaryOuter = boundaryOuter - multiscrollMargin - 20;
            int aboveBoundaryOuter = boundaryOuter + 20;

            ResizeAndVerify(picker, list, new Size(aboveBoundaryOuter, 500), draftOrder, draftVisibility, selectedBefore,
                sizes, checks, ref passed, progressPath, "borde ancho arriba", handleSnapshot);
            // Only the first above/below pair is measured; the repeated pair exercises crossing
            // the boundary again without being measured.
            bool fitsAbove = list.ClientSize.Width >= referenceColumnsRequired * list.ColumnWidth;
            ResizeAndVerify(picker, list, new Size(belowBoundaryOuter, 500), draftOrder, draftVisibility, selectedBefore,
                sizes, checks, ref passed, progressPath, "borde ancho abajo", handleSnapshot);
            bool overflowsBelow = list.ClientSize.Width < referenceColumnsRequired * list.ColumnWidth;
            ResizeAndVerify(picker, list, new Size(aboveBoundaryOuter, 500), draftOrder, draftVisibility, selectedBefore,
                sizes, checks, ref passed, progressPath, "borde ancho arriba repetido", handleSnapshot);
            ResizeAndVerify(picker, list, new Size(belowBoundaryOuter, 500), draftOrder, draftVisibility, selectedBefore,
                sizes, checks, ref passed, progressPath, "borde ancho abajo repetido", handleSnapshot);
            boundaryReached = fitsAbove && overflowsBelow;
            Check(checks, ref passed, boundaryReached,
                string.Concat("se alcanzan ambos lados medidos del umbral: ancho=", belowBoundaryOuter, " / ", aboveBoundaryOuter,
                    ", columnas requeridas=", referenceColumnsRequired, ", columna=", list.ColumnWidth));

            // The remaining steps mix widths 560, 920 and 1280 with heights 300 to 950 and end at
            // the large starting size.
            ResizeAndVerify(picker, list, new Size(560, 300), draftOrder, draftVisibility, selectedBefore,
                sizes, checks, ref passed, progressPath, "estrecho y bajo", handleSnapshot);
            // The final-large capture below is written again by Run before Cancel, overwriting
            // this session's file.
            Capture(picker, Path.Combine(dataDir, "column-picker-resize-final-small.png"));
            ResizeAndVerify(picker, list, new Size(560, 950), draftOrder, draftVisibility, selectedBefore,
                sizes, checks, ref passed, progressPath, "estrecho y alto", handleSnapshot);
            ResizeAndVerify(picker, list, new Size(920, 300), draftOrder, draftVisibility, selectedBefore,
                sizes, checks, ref passed, progressPath, "medio y bajo", handleSnapshot);
            ResizeAndVerify(picker, list, new Size(920, 950), draftOrder, draftVisibility, selectedBefore,
                sizes, checks, ref passed, progressPath, "medio y alto", handleSnapshot);
            ResizeAndVerify(picker, list, new Size(560, 500), draftOrder, draftVisibility, selectedBefore,
                sizes, checks, ref passed, progressPath, "estrecho repetido", handleSnapshot);
            ResizeAndVerify(picker, list, new Size(920, 700), draftOrder, draftVisibility, selectedBefore,
                sizes, checks, ref passed, progressPath, "medio repetido", handleSnapshot);
            ResizeAndVerify(picker, list, new Size(1280, 820), draftOrder, draftVisibility, selectedBefore,
                sizes, checks, ref passed, progressPath, "restaurar grande final", handleSnapshot);
            Capture(picker, Path.Combine(dataDir, "column-picker-resize-final-large.png"));

            // The draft counts as surviving only if, after the whole sequence, the window is open,
            // and order, checks and selection match. The handle snapshot must also still be
            // stable.
            draftSurvived = picker.Visible && !picker.IsDisposed
                && list.Items.Count == ColumnCount
                && picker.GetColumnOrder().SequenceEqual(draftOrder)
                && SameVisibility(picker.GetVisibility(), draftVisibility)
                && string.Equals(ItemName(list, list.SelectedIndex), selectedBefore, StringComparison.Ordinal)
                && initialDraftVisibility.Count == ColumnCount
                && handleSnapshot.IsStable(list);
            // Replaces the last step text with a completion marker; steps counts only this
            // session's resizes at this point.
            File.WriteAllText(progressPath, "complete=true" + Environment.NewLine + "steps=" + sizes.Count);
        }

        /// <summary>
        /// In the synthetic grid column 46 starts hidden (46 % 3 == 1) and 47 visible (47 % 3 ==
        /// 2); both checks are flipped, column 52 is moved through the private MoveColumn, and
        /// selectedName is selected and scrolled into view.
        /// </summary>
        private static void PrepareDraft(ColumnPickerForm picker, CheckedListBox list, string selectedName)
        {
            int hiddenIndex = FindIndex(list, "resize-column-46");
            int visibleIndex = FindIndex(list, "resize-column-47");
            if (hiddenIndex < 0 || visibleIndex < 0) throw new InvalidOperationException("Faltan opciones sintéticas para alternar.");
            bool originalHiddenChecked = list.GetItemChecked(hiddenIndex);
            bool originalVisibleChecked = list.GetItemChecked(visibleIndex);
            list.SetItemChecked(hiddenIndex, !originalHiddenChecked);
            list.SetItemChecked(visibleIndex, !originalVisibleChecked);
            // Lets messages queued by the check changes run before the column move.
            Application.DoEvents();
            MethodInfo move = picker.GetType().GetMethod("MoveColumn", BindingFlags.Instance | BindingFlags.NonPublic);
            if (move == null) throw new MissingMethodException(picker.GetType().FullName, "MoveColumn");
            // Invoked by reflection with a column name and 3; an exception inside arrives wrapped
            // in TargetInvocationException, which Describe unwraps.
            move.Invoke(picker, new object[] { "resize-column-52", 3 });
            int selectedIndex = FindIndex(list, selectedName);
            if (selectedIndex < 0) throw new InvalidOperationException("No se encontró la selección sintética " + selectedName + ".");
            list.SelectedIndex = selectedIndex;
            // Scrolls so the selection sits two rows below the top, clamped to the list: index 10
            // gives TopIndex 8, index 1 gives 0.
            list.TopIndex = Math.Max(0, Math.Min(list.Items.Count - 1, selectedIndex - 2));
            list.Focus();
            Application.DoEvents();
            // Indices are looked up again because the move can shift item positions; either check
            // still at its original value means the draft was not prepared.
            if (list.GetItemChecked(FindIndex(list, "resize-column-46")) == originalHiddenChecked
                || list.GetItemChecked(FindIndex(list, "resize-column-47")) == originalVisibleChecked)
                throw new InvalidOperationException("No se pudo preparar el cambio sintético de casillas.");
        }

        /// <summary>
        /// Applies one size, forces layout and pumps messages, then records a description line and
        /// six checks for the step.
        /// </summary>
        private static void ResizeAndVerify(ColumnPickerForm picker, CheckedListBox list, Size requested,
            List<string> expectedOrder, Dictionary<string, bool> expectedVisibility, string selectedName,
            List<string> sizes, List<string> checks, ref bool passed, string progressPath, string label,
            NativeHandleSnapshot handleSnapshot)
        {
            // Written before the resize so a crash during layout leaves this step's label and
            // requested size in the file.
            File.WriteAllText(progressPath, "before=" + label + "; pedido=" + requested.Width + "x" + requested.Height);
            picker.Size = requested;
            picker.PerformLayout();
            Application.DoEvents();
            string value = string.Concat(label, ": pedido=", requested.Width, "x", requested.Height,
                ", real=", picker.Width, "x", picker.Height, ", lista=", list.ClientSize.Width, "x", list.ClientSize.Height,
                ", multi=", list.MultiColumn, ", top=", list.TopIndex, ", hwnd=", handleSnapshot.OriginalHandle.ToInt64(),
                ", creados=", handleSnapshot.CreatedEvents, ", destruidos=", handleSnapshot.DestroyedEvents);
            sizes.Add(value);
            File.WriteAllText(progressPath, value);
            bool windowOpen = !picker.IsDisposed && picker.Visible && list.IsHandleCreated;
            bool itemsPreserved = list.Items.Count == ColumnCount;
            // Order must match both through the picker's public API and in the list's own item
            // sequence.
            bool orderPreserved = picker.GetColumnOrder().SequenceEqual(expectedOrder) && ListOrder(list).SequenceEqual(expectedOrder);
            bool visibilityPreserved = SameVisibility(picker.GetVisibility(), expectedVisibility) && ListChecksMatch(list, expectedVisibility);
            bool selectionPreserved = string.Equals(ItemName(list, list.SelectedIndex), selectedName, StringComparison.Ordinal);
            bool handlePreserved = handleSnapshot.IsStable(list);
            Check(checks, ref passed, windowOpen, label + " conserva abierta la ventana");
            Check(checks, ref passed, itemsPreserved, label + " conserva las 53 opciones");
            Check(checks, ref passed, visibilityPreserved, label + " conserva todas las casillas");
            Check(checks, ref passed, orderPreserved, label + " conserva el orden borrador");
            Check(checks, ref passed, selectionPreserved, label + " conserva la fila seleccionada");
            Check(checks, ref passed, handlePreserved, label + " conserva el HWND sin recrearlo (creados=" + handleSnapshot.CreatedEvents
                + ", destruidos=" + handleSnapshot.DestroyedEvents + ")");
            // Only a closed window stops the sequence; other failed checks are recorded and
            // resizing continues.
            if (!windowOpen) throw new InvalidOperationException("El selector se cerró al redimensionar en " + label + ".");
        }

        /// <summary>
        /// The grid is never placed on a form. Headers cycle through the ten base texts, and from
        /// index 10 on they get a two-digit suffix of i+1, so index 13 gives "Fecha de devolución
        /// 14". Every column whose index leaves remainder 1 when divided by 3 starts hidden, 18 of
        /// the 53.
        /// </summary>
        private static DataGridView CreateSource()
        {
            string[] baseHeaders = {
                "Reservation #", "Seat Price", "Nombre y apellido", "Fecha de devolución",
                "Descripción simplificada", "MOP Desc", "Índice / fuente", "A / B original", "Vendedor zona", "Observación cliente" };
            var grid = new DataGridView { AllowUserToAddRows = false, AllowUserToDeleteRows = false, ColumnHeadersVisible = true, RowHeadersVisible = false };
            for (int i = 0; i < ColumnCount; i++)
            {
                // Two-digit names such as resize-column-05 are what FindIndex and PrepareDraft
                // match against.
                string name = "resize-column-" + i.ToString("D2", CultureInfo.InvariantCulture);
                string header = baseHeaders[i % baseHeaders.Length];
                if (i >= baseHeaders.Length) header = header + " " + (i + 1).ToString("D2", CultureInfo.InvariantCulture);
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Visible = i % 3 != 1, Width = 120 });
            }
            return grid;
        }
        /// <summary>
        /// Appends a PASS or FAIL line and clears passed on failure; it never sets passed back to
        /// true.
        /// </summary>
        private static void Check(List<string> checks, ref bool passed, bool condition, string label)
        { checks.Add((condition ? "PASS: " : "FAIL: ") + label); if (!condition) passed = false; }
        /// <summary>
        /// ToDictionary throws on duplicate column names; CreateSource makes every name unique.
        /// </summary>
        private static Dictionary<string, bool> ReadGridVisibility(DataGridView grid) { return grid.Columns.Cast<DataGridViewColumn>().ToDictionary(c => c.Name, c => c.Visible, StringComparer.Ordinal); }
        private static bool GridMatches(DataGridView grid, List<string> order, Dictionary<string, bool> visibility)
        {
            var gridOrder = grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.Name).ToList();
            return gridOrder.SequenceEqual(order) && SameVisibility(ReadGridVisibility(grid), visibility);
        }
        /// <summary>
        /// Equal counts plus every key of first being present in second with the same value means
        /// the two maps are equal.
        /// </summary>
        private static bool SameVisibility(Dictionary<string, bool> first, Dictionary<string, bool> second)
        { return first.Count == second.Count && first.All(pair => second.ContainsKey(pair.Key) && second[pair.Key] == pair.Value); }
        /// <summary>
        /// Each list item's check must equal the expected value for its name; a count mismatch or a
        /// name missing from expected fails at once.
        /// </summary>
        private static bool ListChecksMatch(CheckedListBox list, Dictionary<string, bool> expected)
        {
            if (list.Items.Count != expected.Count) return false;
            for (int i = 0; i < list.Items.Count; i++) { bool value; string name = ItemName(list, i); if (!expected.TryGetValue(name, out value) || list.GetItemChecked(i) != value) return false; }
            return true;
        }
        private static List<string> ListOrder(CheckedListBox list) { var names = new List<string>(); for (int i = 0; i < list.Items.Count; i++) names.Add(ItemName(list, i)); return names; }
        /// <summary>
        /// Returns the first ordinal name match, or -1 when none exists.
        /// </summary>
        private static int FindIndex(CheckedListBox list, string name) { for (int i = 0; i < list.Items.Count; i++) if (string.Equals(ItemName(list, i), name, StringComparison.Ordinal)) return i; return -1; }
        /// <summary>
        /// An out-of-range index, including -1 when nothing is selected, yields null. The item's
        /// field named Name is read by reflection, public or not, and null is also returned when
        /// the item type has no such field.
        /// </summary>
        private static string ItemName(CheckedListBox list, int index)
        {
            if (index < 0 || index >= list.Items.Count) return null;
            object item = list.Items[index]; FieldInfo field = item.GetType().GetField("Name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field == null ? null : Convert.ToString(field.GetValue(item), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Looks only for a non-public instance field on the runtime type and throws when it is
        /// missing, null or not of type T.
        /// </summary>
        private static T GetField<T>(object instance, string name) where T : class
        {
            FieldInfo field = instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(instance.GetType().FullName, name);
            T value = field.GetValue(instance) as T;
            if (value == null) throw new InvalidCastException("El campo " + name + " no es " + typeof(T).FullName + ".");
            return value;
        }
        /// <summary>
        /// Pumps messages first so pending painting is done; the size floor of 1 keeps the Bitmap
        /// constructor from receiving a zero dimension.
        /// </summary>
        private static void Capture(Form form, string path)
        {
            Application.DoEvents();
            using (var image = new Bitmap(Math.Max(1, form.Width), Math.Max(1, form.Height)))
            { form.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size)); image.Save(path, ImageFormat.Png); }
        }
        /// <summary>
        /// Unwraps nested TargetInvocationException layers so the reported type and message are
        /// those of the exception thrown inside the reflected call.
        /// </summary>
        private static string Describe(Exception error) { while (error is TargetInvocationException && error.InnerException != null) error = error.InnerException; return error.GetType().Name + ": " + error.Message; }
    }
}
