/*
 * Runs a scripted WinForms check of the shared configuration save and import flows without real
 * network calls. It first drives a save dialog whose callback fails once and then succeeds, then a
 * dialog given a blank description, then a picker fed by a two-page synthetic loader. Last, it
 * drives MainForm with every dialog presenter replaced by a capturing lambda. Each assertion goes
 * through Check, which throws on the first failure and otherwise records the message, so any
 * returned result has passed set to true. Screenshots go into a fresh subfolder of the given
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Reflection;

namespace ReservasLocal {
    /// <summary>
    /// Holds the Run entry point plus helpers for reflection, control traversal, font scaling, fit
    /// measuring and off-screen capture.
    /// </summary>
    public static class SharedConfigurationUiTests {
        /// <summary>
        /// Preconditions are an STA thread, an existing catalog file and a non-blank directory. A
        /// failed check surfaces as an InvalidOperationException, not as a false result.
        /// </summary>
        public static Dictionary<string,object> Run(string catalogPath,string directory) {
            // WinForms forms, native handles and DrawToBitmap below need an STA thread, so a wrong
            // apartment state aborts before anything is created.
            if(Thread.CurrentThread.GetApartmentState()!=ApartmentState.STA) throw new InvalidOperationException("La prueba de configuraciones compartidas requiere un hilo STA.");
            if(String.IsNullOrWhiteSpace(catalogPath)||!File.Exists(catalogPath)) throw new FileNotFoundException("No se encontró el catálogo para la prueba.",catalogPath);
            if(String.IsNullOrWhiteSpace(directory)) throw new ArgumentException("Se requiere un directorio aislado para la prueba.","directory");
            // The Guid in "N" format adds 32 hex digits with no hyphens, so repeated runs write
            // screenshots into separate folders; the folder is left in place afterwards.
            string root=Path.Combine(Path.GetFullPath(directory),"shared-configuration-ui-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
            // These locals are captured by the save callback below and read back by the checks
            // after each attempt.
            var checks=new List<string>(); int saveCalls=0; string firstId=null,secondId=null; string savedDescription=null;
            var dialog=new SharedConfigurationSaveDialog(async (description,id)=>{
                saveCalls++;
                // The first call records the id and fails, so the retry below can be checked
                // to reuse the same id rather than mint a new one.
                if(saveCalls==1){ firstId=id; throw new IOException("Fallo sintético de conexión."); }
                secondId=id; savedDescription=description;
                // The Sequence of 8 in this successful snapshot is what the check after the retry
                // compares against.
                return await Task.FromResult(new SharedConfigurationSnapshot{ Id=id, Description=description, CreatedAtUtc=new DateTime(2026,10,14,12,0,0,DateTimeKind.Utc), Sequence=8 });
            });
            try {
                Check(checks,dialog.Text=="Guardar configuración" && dialog.HeadingLabel.Text.Contains("Nombre o descripción") && dialog.SaveButton.Text=="Guardar configuración","el diálogo de nube presenta el título, nombre y acción de guardado de configuración");
                Check(checks,!dialog.Visible && dialog.FormBorderStyle==FormBorderStyle.Sizable && dialog.MaximizeBox,"el diálogo de guardado es redimensionable y no se muestra durante QA");
                Check(checks,dialog.Viewport!=null && dialog.Viewport.AutoScroll && dialog.Viewport.AccessibleName.Length>0,"el diálogo de guardado usa contenido desplazable y con nombre accesible");
                // The surrounding spaces let a later check verify the description is trimmed before it
                // reaches the callback.
                dialog.DescriptionInput.Text="  Copia sintética  "; dialog.AttemptSaveAsync().GetAwaiter().GetResult();
                // The operation id is read after the failed attempt so the retry check can prove
                // the same id was passed again.
                string firstOperation=dialog.OperationId;
                // A failed save must leave a non-empty status message and no SavedSnapshot, which
                // means the dialog neither closed nor applied anything.
                Check(checks,saveCalls==1 && !String.IsNullOrEmpty(dialog.StatusLabel.Text) && dialog.SavedSnapshot==null,"el error de guardado queda visible sin cerrar ni aplicar cambios");
                Capture(dialog,Path.Combine(root,"shared-save-dialog.png"));
                // Fonts grow to 175% while the window shrinks to 640×400, imitating a small,
                // high-scale screen; DoEvents lets pending layout messages run before measuring.
                ScaleFonts(dialog,1.75f); dialog.Size=new Size(640,400);
                dialog.PerformLayout(); Application.DoEvents();
                Capture(dialog,Path.Combine(root,"shared-save-dialog-175-640x400.png"));
                Check(checks,FitsText(dialog.HeadingLabel)&&FitsText(dialog.ExplanationLabel)&&FitsText(dialog.NoteLabel),"los títulos y textos del guardado caben a 175% en ventana 640×400");
                Check(checks,ButtonFits(dialog.SaveButton)&&ButtonFits(FindButton(dialog,"Cancelar")),"los botones del guardado caben a 175% en ventana 640×400");
                Check(checks,ScrollsButtonIntoView(dialog.Viewport,dialog.SaveButton)&&ScrollsButtonIntoView(dialog.Viewport,FindButton(dialog,"Cancelar")),"el viewport permite desplazar ambos botones del guardado a la vista");
                // The description text is unchanged, so this second attempt is the retry that the
                // callback lets succeed.
                dialog.AttemptSaveAsync().GetAwaiter().GetResult();
                // All three ids must match, and ValidId must accept them, so a retry cannot create
                // a duplicate entry under a new id.
                Check(checks,saveCalls==2 && firstId==secondId && firstOperation==secondId && ValidId(secondId),"un reintento conserva el mismo identificador idempotente");
                Check(checks,savedDescription=="Copia sintética" && dialog.SavedSnapshot!=null && dialog.SavedSnapshot.Sequence==8,"la descripción se recorta y la respuesta sintética se conserva");
            } finally { dialog.Dispose(); }
            int invalidSaveCalls=0;
            // The callback only counts calls, and the check requires that count to stay at zero.
            var emptyDialog=new SharedConfigurationSaveDialog((_,__)=>{ invalidSaveCalls++; return Task.FromResult<SharedConfigurationSnapshot>(null); });
            try {
                // Spaces, CR and LF trim to an empty string, so the attempt must stop before
                // invoking the callback or assigning an OperationId.
                emptyDialog.DescriptionInput.Text=" \r\n "; emptyDialog.AttemptSaveAsync().GetAwaiter().GetResult();
                Check(checks,invalidSaveCalls==0 && emptyDialog.OperationId==null,"una descripción vacía o con controles no inicia el guardado");
                Check(checks,emptyDialog.DescriptionInput.MaxLength==160,"el campo limita la descripción a 160 caracteres");
            } finally { emptyDialog.Dispose(); }

            // Each page request's cursor is recorded so the checks can confirm the picker only
            // ever sent null, then 51.
            var requestedBefore=new List<int?>();
            // A null cursor yields sequences 100 down to 51, newest first, with NextBefore 51. A
            // cursor of 51 yields only sequence 50. Any other cursor throws, failing the run.
            Func<int?,Task<SharedConfigurationPage>> loadPage=before=>{
                requestedBefore.Add(before);
                if(before==null){
                    var p=new SharedConfigurationPage{ NextBefore=51 }; for(int i=100;i>=51;i--) p.Items.Add(Entry(i)); return Task.FromResult(p);
                }
                // NextBefore is left unset here, which is what a later check relies on to
                // expect LoadMoreButton disabled.
                if(before==51) return Task.FromResult(new SharedConfigurationPage{ Items={Entry(50)} });
                throw new InvalidOperationException("Cursor sintético inesperado.");
            };
            var picker=new SharedConfigurationPickerDialog(loadPage);
            try {
                Check(checks,picker.Text=="Importar configuración" && picker.HeadingLabel.Text=="Configuraciones disponibles","el historial presenta el título de importación y las configuraciones disponibles");
                Check(checks,!picker.Visible && picker.FormBorderStyle==FormBorderStyle.Sizable && picker.MaximizeBox,"el selector es redimensionable y no se muestra durante QA");
                Check(checks,picker.Viewport!=null && picker.Viewport.AutoScroll && picker.EntryList.AccessibleName.Length>0,"el historial usa scroll y controles accesibles");
                picker.LoadFirstPageAsync().GetAwaiter().GetResult();
                // SubItems[2] holds the sequence number as text, so the first row must read 100
                // and the last row 51.
                Check(checks,picker.EntryList.Items.Count==50 && picker.EntryList.Items[0].SubItems[2].Text=="100" && picker.EntryList.Items[49].SubItems[2].Text=="51","la primera página conserva el orden más reciente primero y muestra secuencia");
                Check(checks,picker.LoadMoreButton.Enabled && requestedBefore.Count==1 && requestedBefore[0]==null,"el selector presenta la carga inicial y ofrece la siguiente página");
                Capture(picker,Path.Combine(root,"shared-picker-first-page.png"));
                // The scroll position is reset to the top after resizing so the scaled capture
                // shows the heading rather than wherever layout left the viewport.
                ScaleFonts(picker,1.75f); picker.Size=new Size(640,400); picker.PerformLayout(); Application.DoEvents(); picker.Viewport.AutoScrollPosition=new Point(0,0); Application.DoEvents();
                Capture(picker,Path.Combine(root,"shared-picker-175-640x400.png"));
                Check(checks,FitsText(picker.HeadingLabel)&&FitsText(picker.ExplanationLabel),"el título y texto del selector caben a 175% en ventana 640×400");
                Check(checks,ButtonFits(picker.LoadMoreButton)&&ButtonFits(picker.ImportButton)&&ButtonFits(FindButton(picker,"Cancelar")),"los botones del selector caben a 175% en ventana 640×400");
                Check(checks,ScrollsButtonIntoView(picker.Viewport,picker.LoadMoreButton)&&ScrollsButtonIntoView(picker.Viewport,picker.ImportButton)&&ScrollsButtonIntoView(picker.Viewport,FindButton(picker,"Cancelar")),"el viewport permite desplazar todos los botones del selector a la vista");
                // LoadMore sends the stored NextBefore of 51 and appends entry 50, giving 51 rows.
                // The second page has no NextBefore, so the button must then be disabled.
                picker.LoadMoreAsync().GetAwaiter().GetResult();
                Check(checks,requestedBefore.Count==2 && requestedBefore[1]==51 && picker.EntryList.Items.Count==51 && picker.EntryList.Items[50].SubItems[2].Text=="50" && !picker.LoadMoreButton.Enabled,"Cargar más usa el cursor del servidor y termina al agotarse el historial");
                // Reading Handle creates the native windows if they do not yet exist, so the
                // selection below acts on a live list; a zero handle aborts the run.
                IntPtr handle=picker.Handle; IntPtr listHandle=picker.EntryList.Handle; if(handle==IntPtr.Zero||listHandle==IntPtr.Zero) throw new InvalidOperationException("No se pudo crear el handle nativo del selector sintético.");
                picker.EntryList.Items[50].Selected=true; Application.DoEvents();
                // Id(50) formats 50 as 32 zero-padded hex digits, ending in "32", so the check
                // proves the picker exposes the exact id of the chosen row.
                Check(checks,picker.SelectedEntryId==Id(50) && picker.ImportButton.Enabled,"el selector mantiene el ID exacto de la copia seleccionada");
                Check(checks,picker.TryAcceptSelection() && picker.SelectedEntryId==Id(50),"la acción de importar devuelve la copia elegida sin descargar otra");
            } finally { picker.Dispose(); }

            string databasePath=Path.Combine(root,"shared-ui.sqlite");
            // MainForm gets a store on a database file inside the isolated folder and a fixed
            // clock function, so the run does not depend on the real date.
            using(var store=new Store(databasePath)) using(var form=new MainForm(store,new Catalog(catalogPath),databasePath,()=>new DateTime(2026,10,14))) {
                // Buttons are gathered once from the control tree; the tab fields are private, so
                // they are read by reflection through Field.
                var formButtons=Descendants(form).OfType<Button>().ToArray(); var tabs=Field<TabControl>(form,"tabs"); var toolsTab=Field<TabPage>(form,"toolsTab"); tabs.SelectedTab=toolsTab;
                string toolsPath=Path.Combine(root,"tools-tab.png"); CaptureMainForm(form,tabs,toolsTab,toolsPath);
                var screenshots=new[]{ toolsPath, Path.Combine(root,"shared-save-dialog.png"), Path.Combine(root,"shared-picker-first-page.png") };
                int saveClicks=0,importClicks=0; SharedConfigurationSaveDialog presentedSaveDialog=null; SharedConfigurationPickerDialog presentedPickerDialog=null; ContextMenuStrip presentedFileMenu=null; string presentedSaveTitle=null,presentedSaveButton=null,presentedPickerTitle=null,presentedPickerHeading=null,exportDialogTitle=null,importDialogTitle=null; SaveFileDialog localExportDialog=null; OpenFileDialog localImportDialog=null; int localExportCalls=0,localImportCalls=0;
                // Each presenter records what it would have shown and returns Cancel, so no modal
                // window opens and no flow continues past the dialog.
                form.SharedConfigurationSaveDialogPresenter=shown=>{ presentedSaveDialog=shown; presentedSaveTitle=shown.Text; presentedSaveButton=shown.SaveButton.Text; return DialogResult.Cancel; };
                form.SharedConfigurationPickerDialogPresenter=shown=>{ presentedPickerDialog=shown; presentedPickerTitle=shown.Text; presentedPickerHeading=shown.HeadingLabel.Text; return DialogResult.Cancel; };
                form.ConfigurationFileMenuPresenter=(menu,_)=>presentedFileMenu=menu; form.ConfigurationSaveFileDialogPresenter=shown=>{ localExportDialog=shown; exportDialogTitle=shown.Title; localExportCalls++; return DialogResult.Cancel; }; form.ConfigurationOpenFileDialogPresenter=shown=>{ localImportDialog=shown; importDialogTitle=shown.Title; localImportCalls++; return DialogResult.Cancel; };
                // The form must be shown with the tools tab selected, because PerformClick only
                // raises Click on a button that can be selected, which requires it to be visible
                // and enabled.
                form.Show(); Application.DoEvents(); tabs.SelectedTab=toolsTab; Application.DoEvents();
                var saveButton=formButtons.FirstOrDefault(button=>button.Text=="Guardar configuración");
                var importButton=formButtons.FirstOrDefault(button=>button.Text=="Importar configuración");
                var localButton=formButtons.FirstOrDefault(button=>button.Text=="Archivos de configuración…");
                Check(checks,saveButton!=null&&importButton!=null&&localButton!=null,"Herramientas presenta las dos acciones de nube y el menú secundario de archivos");
                // The extra handler counts clicks independently of MainForm's own handler,
                // separating "the click arrived" from "the dialog was presented".
                saveButton.Click+=(_,__)=>saveClicks++; form.Activate(); saveButton.Select(); saveButton.Focus(); saveButton.PerformClick(); Application.DoEvents();
                Check(checks,saveClicks==1,"el botón Guardar configuración recibe el clic de WinForms");
                Check(checks,presentedSaveDialog!=null,"el clic en Guardar configuración llega al presentador del diálogo de nube");
                Check(checks,presentedSaveTitle=="Guardar configuración" && presentedSaveButton=="Guardar configuración","el diálogo de nube usa títulos coherentes con Guardar configuración");
                Check(checks,localExportCalls==0 && localImportCalls==0,"el botón principal Guardar configuración no abre un selector de archivos");
                importButton.Click+=(_,__)=>importClicks++; form.Activate(); importButton.Select(); importButton.Focus(); importButton.PerformClick(); Application.DoEvents();
                Check(checks,importClicks==1,"el botón Importar configuración recibe el clic de WinForms");
                Check(checks,presentedPickerDialog!=null && presentedPickerTitle=="Importar configuración" && presentedPickerHeading=="Configuraciones disponibles","el clic real en Importar configuración abre el historial de nube");
                Check(checks,localExportCalls==0 && localImportCalls==0,"el botón principal Importar configuración no abre un selector de archivos");
                // The client field staying null shows that cancelling at the presenter stopped the
                // flow before a cloud client was created.
                Check(checks,Field<SharedConfigurationClient>(form,"sharedConfigurationClient")==null,"los diálogos interceptados no inician solicitudes de red");
                // The file menu presenter captures the menu instead of showing it, so its items
                // can be inspected and clicked directly.
                localButton.PerformClick(); Application.DoEvents();
                Check(checks,presentedFileMenu!=null && presentedFileMenu.Items.Count==2 && presentedFileMenu.Items[0].Text=="Exportar a archivo…" && presentedFileMenu.Items[1].Text=="Importar desde archivo…","Archivos de configuración muestra las acciones locales en un menú secundario");
                // Clicking both menu items should invoke each file dialog presenter exactly once,
                // which the next check counts.
                presentedFileMenu.Items[0].PerformClick(); presentedFileMenu.Items[1].PerformClick(); Application.DoEvents();
                Check(checks,localExportCalls==1 && localExportDialog!=null && localImportCalls==1 && localImportDialog!=null,"sólo las acciones del menú abren los selectores de archivo");
                Check(checks,exportDialogTitle=="Exportar configuración a archivo" && importDialogTitle=="Importar configuración desde archivo","los selectores locales identifican claramente que trabajan con archivos");
                Check(checks,Field<SharedConfigurationClient>(form,"sharedConfigurationClient")==null,"las acciones locales no inicializan el cliente de nube");
                // The check fails if any button text contains "Clave" or "dispositivos", ignoring
                // case.
                Check(checks,!formButtons.Any(button=>button.Text.IndexOf("Clave",StringComparison.OrdinalIgnoreCase)>=0 || button.Text.IndexOf("dispositivos",StringComparison.OrdinalIgnoreCase)>=0),"MainForm ya no presenta acciones para vincular claves o dispositivos");
                string description=Field<Label>(form,"cloudStatus").Text;
                Check(checks,description.IndexOf("Internet",StringComparison.OrdinalIgnoreCase)>=0 && description.IndexOf("nube",StringComparison.OrdinalIgnoreCase)>=0,"la descripción explica el uso de nube e Internet");
                // SharedConfigurationBusy toggles the whole form's Enabled state, checked here in
                // both directions.
                form.SharedConfigurationBusy(true); Check(checks,!form.Enabled,"la descarga e importación bloquean la edición mientras se completa la operación");
                form.SharedConfigurationBusy(false); Check(checks,form.Enabled,"al terminar la operación se vuelve a habilitar la ventana principal");
                form.Hide();
            }
            // Only the three unscaled captures are listed; the 175% captures also remain in the
            // folder.
            return new Dictionary<string,object>{{"passed",true},{"checks",checks},{"count",checks.Count},{"screenshots", new[]{Path.Combine(root,"tools-tab.png"),Path.Combine(root,"shared-save-dialog.png"),Path.Combine(root,"shared-picker-first-page.png")}},{"network","no se realizaron solicitudes; los diálogos se interceptaron con callbacks sintéticos"}};
        }
        /// <summary>
        /// Every entry shares one description and its creation time grows by one minute per
        /// sequence, so sequence order and time order agree.
        /// </summary>
        static SharedConfigurationEntry Entry(int sequence) { return new SharedConfigurationEntry{ Id=Id(sequence), Description="Copia repetida", Sequence=sequence, CreatedAtUtc=new DateTime(2026,10,14,0,0,0,DateTimeKind.Utc).AddMinutes(sequence) }; }
        /// <summary>
        /// The "x32" format gives lowercase hex padded to 32 digits; for example, 100 becomes 29
        /// zeros followed by "064".
        /// </summary>
        static string Id(int value) { return value.ToString("x32",System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Any exception from ValidateId counts as an invalid id.
        /// </summary>
        static bool ValidId(string value) { try { SharedConfigurationClient.ValidateId(value); return true; } catch { return false; } }
        /// <summary>
        /// Reads instance fields, public or private, by name; a missing field makes GetField return
        /// null and the call throw NullReferenceException, and a wrong type throws
        /// InvalidCastException.
        /// </summary>
        static T Field<T>(object value,string name) { return (T)value.GetType().GetField(name,BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public).GetValue(value); }
        /// <summary>
        /// Yields children depth-first in pre-order, excluding the root itself.
        /// </summary>
        static IEnumerable<Control> Descendants(Control root) { foreach(Control child in root.Controls) { yield return child; foreach(var nested in Descendants(child)) yield return nested; } }
        static void ScaleFonts(Control root,float factor) {
            var controls=new List<Control>{root}; controls.AddRange(Descendants(root));
            // All fonts are captured before any is assigned. Setting a parent's font changes the
            // inherited font of children, so reading lazily would scale those children twice, for
            // example 8pt becoming about 24.5pt instead of 14pt.
            var fonts=controls.Select(control=>new { Control=control, Family=control.Font.FontFamily, Size=control.Font.SizeInPoints, Style=control.Font.Style }).ToArray();
            foreach(var item in fonts) item.Control.Font=new Font(item.Family,item.Size*factor,item.Style,GraphicsUnit.Point);
        }
        /// <summary>
        /// Measures with word wrap at the label's client width (at least 1) and unbounded height;
        /// the text fits when the wrapped height does not exceed the label's height.
        /// </summary>
        static bool FitsText(Label label) { var size=TextRenderer.MeasureText(label.Text,label.Font,new Size(Math.Max(1,label.ClientSize.Width),Int32.MaxValue),TextFormatFlags.WordBreak|TextFormatFlags.TextBoxControl); return size.Height<=label.ClientSize.Height; }
        /// <summary>
        /// A null button returns false, so a missing Cancel button fails the surrounding check
        /// instead of throwing.
        /// </summary>
        static bool ButtonFits(Button button) { if(button==null) return false; var prefer=button.GetPreferredSize(Size.Empty); return button.Width>=prefer.Width && button.Height>=prefer.Height; }
        /// <summary>
        /// Returns false unless the viewport scrolls, and true only when the whole button lies
        /// within the viewport's visible area in screen coordinates.
        /// </summary>
        static bool ScrollsButtonIntoView(SmallScreenViewport viewport,Button button) {
            if(viewport==null || button==null || !viewport.AutoScroll) return false;
            viewport.ScrollControlIntoView(button); Application.DoEvents();
            var viewportBounds=viewport.RectangleToScreen(viewport.ClientRectangle);
            var buttonBounds=button.RectangleToScreen(new Rectangle(Point.Empty,button.Size));
            return viewportBounds.Contains(buttonBounds);
        }
        /// <summary>
        /// Searches depth-first, including the root, and returns the first button whose text
        /// matches exactly.
        /// </summary>
        static Button FindButton(Control root,string text) {
            if(root is Button named && named.Text==text) return named;
            foreach(Control child in root.Controls) { var found=FindButton(child,text); if(found!=null) return found; }
            return null;
        }
        static void Capture(Form form,string path) {
            // The form is shown off-screen, fully transparent and out of the taskbar, so a handle
            // and layout exist without anything visible appearing.
            form.StartPosition=FormStartPosition.Manual; form.Location=new Point(-32000,-32000); form.Opacity=0; form.ShowInTaskbar=false; form.Show();
            try {
                Application.DoEvents();
                form.PerformLayout();
                if(form.Handle==IntPtr.Zero) throw new InvalidOperationException("No se pudo crear la ventana sintética para la captura.");
                // Bitmap dimensions are clamped to at least 1, because a zero-sized bitmap cannot
                // be created.
                using(var bitmap=new Bitmap(Math.Max(1,form.Width),Math.Max(1,form.Height))) { form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size)); bitmap.Save(path,ImageFormat.Png); }
            } finally { form.Hide(); form.Opacity=1; }
        }
        /// <summary>
        /// Works like Capture but keeps the taskbar setting and reselects the tab after showing, so
        /// the tools tab is what gets drawn.
        /// </summary>
        static void CaptureMainForm(MainForm form,TabControl tabs,TabPage page,string path) {
            form.StartPosition=FormStartPosition.Manual; form.Location=new Point(-32000,-32000); form.Opacity=0; form.Show();
            try {
                Application.DoEvents();
                tabs.SelectedTab=page; Application.DoEvents();
                form.PerformLayout();
                if(form.Handle==IntPtr.Zero) throw new InvalidOperationException("No se pudo crear la ventana principal sintética para la captura.");
                using(var bitmap=new Bitmap(Math.Max(1,form.Width),Math.Max(1,form.Height))) { form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size)); bitmap.Save(path,ImageFormat.Png); }
            } finally { form.Hide(); form.Opacity=1; }
        }
        /// <summary>
        /// Messages are added only on success, so the returned list names the passed checks in
        /// order; the first failure throws with its message.
        /// </summary>
        static void Check(List<string> checks,bool passed,string message) { if(!passed) throw new InvalidOperationException("F10 interfaz: "+message); checks.Add(message); }
    }
}
