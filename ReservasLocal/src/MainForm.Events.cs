/*
 * Holds self-check routines for the main window, the report export flow and the form's event
 * handlers. The checks reset the reservations grid, then call grid handlers through reflection,
 * resize the window and record screenshots and JSON files, reporting failure by returning false or
 * by throwing. Export asks for options, saves the current view, works out the column list, asks
 * for a destination, writes the workbook, verifies the file and opens it. Each dialog, writer,
 * process launcher and message box can be replaced through the presenter properties. Both checks
 * and export rely on shared form state such as page, reportView, loading and the grid layout
 * written by SaveView.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Xml.Linq;
namespace ReservasLocal {
 public sealed partial class MainForm : Form {
  /// <summary>
  /// Returns true only if every check passes; ok is combined with &amp;&amp;, so one failure sticks
  /// while the remaining steps still run. It returns false early when no two rows with different
  /// product codes can be found.
  /// </summary>
  public bool CompatibilityUiSmoke()
  {
   // This reset order puts the grid on the unfiltered first page of the cumulative view before its
   // rows are scanned.
   Reload();
   NavigateTo("cumulative");
   ClearFilters();
   page=0;
   ApplyFilters();
   var rows=new List<Tuple<DataGridViewRow,Reservation>>();
   foreach(DataGridViewRow row in grid.Rows)
   {
    if(row.IsNewRow)continue;
    // Rows are matched to reservations by the Id shown in "Reserva"; rows with no match or a blank
    // ProductCode are skipped.
    string id=Convert.ToString(row.Cells["Reserva"].Value);
    var reservation=all.FirstOrDefault(x=>x.Id==id);
    if(reservation!=null && !string.IsNullOrWhiteSpace(reservation.ProductCode))rows.Add(Tuple.Create(row,reservation));
   }
   // Prefers a row whose ProductCode differs from its Prefix, ignoring case, and falls back to the
   // first candidate row.
   var first=rows.FirstOrDefault(x=>!string.Equals(x.Item2.ProductCode,x.Item2.Prefix,StringComparison.OrdinalIgnoreCase));
   if(first==null)first=rows.FirstOrDefault();
   if(first==null)return false;
   // The second row must be a different row with a different product code, so the two tooltip
   // checks compare distinct summaries.
   var otherProduct=rows.FirstOrDefault(x=>x.Item1.Index!=first.Item1.Index && !string.Equals(x.Item2.ProductCode,first.Item2.ProductCode,StringComparison.OrdinalIgnoreCase));
   if(otherProduct==null)return false;
   bool ok=true;
   // Puts Prod first, visible and 177 wide, which are the values the later save and load round
   // trip expects.
   var productColumn=grid.Columns["Prod"];productColumn.Visible=true;productColumn.Width=177;productColumn.DisplayIndex=0;
   grid.CurrentCell=first.Item1.Cells["Reserva"];
   // Captured so each tooltip request can be checked for leaving the selected row unchanged.
   int beforeRow=grid.CurrentCell.RowIndex;
   foreach(string name in new[]{"Prod","Producto"}){
    int column=grid.Columns[name].Index;
    foreach(var item in new[]{first,otherProduct}){
     // Runs 4 times: the "Prod" and "Producto" columns for each of the two rows; the handler must
     // replace the empty text with exactly catalog.Summary of that reservation.
     var args=CreateToolTipArgs(column,item.Item1.Index);
     InvokeGridEvent("OnCellToolTipTextNeeded",typeof(DataGridViewCellToolTipTextNeededEventArgs),args);
     string expected=catalog.Summary(item.Item2);
     ok=ok && string.Equals(args.ToolTipText,expected,StringComparison.Ordinal);
     ok=ok && grid.CurrentCell.RowIndex==beforeRow;
    }
   }
   // Holds the detail text from the first click, so the second click and the Return key must
   // reproduce it exactly.
   string beforeDetail=null;
   foreach(string name in new[]{"Prod","Producto"}){
    var target=first.Item1.Cells[name];
    grid.CurrentCell=target;
    InvokeGridEvent("OnCellClick",typeof(DataGridViewCellEventArgs),new DataGridViewCellEventArgs(target.ColumnIndex,target.RowIndex));
    string detailCode="Producto: "+first.Item2.ProductCode;
    // Counts as opened only if the detail panel is expanded and its text contains "Producto: "
    // plus the first row's code, ignoring case.
    bool opened=!split.Panel2Collapsed && detail.Text.IndexOf(detailCode,StringComparison.OrdinalIgnoreCase)>=0;
    ok=ok && opened;
    if(beforeDetail==null)beforeDetail=detail.Text;else ok=ok && string.Equals(beforeDetail,detail.Text,StringComparison.Ordinal);
   }
   var productCell=first.Item1.Cells["Producto"];
   grid.CurrentCell=productCell;
   // Return on the Producto cell must be marked handled and leave the same detail open.
   var keyboard=new KeyEventArgs(Keys.Return);
   InvokeGridEvent("OnKeyDown",typeof(KeyEventArgs),keyboard);
   ok=ok && keyboard.Handled && !split.Panel2Collapsed && string.Equals(beforeDetail,detail.Text,StringComparison.Ordinal);
   // Saves a known layout, scrambles it to other values (Prod hidden, moved to index 2 or the last
   // column, width 110, Nombre 155), then LoadView must restore index 0 and widths of 177.
   productColumn.Visible=true;productColumn.DisplayIndex=0;productColumn.Width=177;grid.Columns["Nombre"].Width=177;SaveView();
   productColumn.Visible=false;productColumn.DisplayIndex=Math.Min(2,grid.Columns.Count-1);productColumn.Width=110;grid.Columns["Nombre"].Width=155;LoadView();
   ok=ok && productColumn.Visible && productColumn.DisplayIndex==0 && productColumn.Width==177 && grid.Columns["Nombre"].Width==177;
   // Saves the known layout again so the stored view ends in the state that CompatibilityViewCheck
   // expects, then collapses the detail panel.
   productColumn.Visible=true;productColumn.DisplayIndex=0;productColumn.Width=177;grid.Columns["Nombre"].Width=177;SaveView();
   split.Panel2Collapsed=true;
   return ok;
  }
  /// <summary>
  /// After the same reset, confirms that the layout stored by the previous routine was reloaded:
  /// Prod visible and first, Prod and Nombre both 177 wide.
  /// </summary>
  public bool CompatibilityViewCheck(){
   Reload();
   NavigateTo("cumulative");
   ClearFilters();
   page=0;
   ApplyFilters();
   var c=grid.Columns["Prod"];
   return c.Visible && c.DisplayIndex==0 && c.Width==177 && grid.Columns["Nombre"].Width==177;
  }
  /// <summary>
  /// Looks up the (int, int, string) constructor among public and non-public instance constructors
  /// and passes empty tooltip text; throws MissingMethodException if no such constructor exists.
  /// </summary>
  DataGridViewCellToolTipTextNeededEventArgs CreateToolTipArgs(int columnIndex,int rowIndex){
   var type=typeof(DataGridViewCellToolTipTextNeededEventArgs);
   var constructor=type.GetConstructor(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,null,new[]{typeof(int),typeof(int),typeof(string)},null);
   if(constructor==null)throw new MissingMethodException(type.FullName,".ctor(int,int,string)");
   return (DataGridViewCellToolTipTextNeededEventArgs)constructor.Invoke(new object[]{columnIndex,rowIndex,""});
  }
  void InvokeGridEvent(string name,Type argsType,EventArgs args){
   MethodInfo method=null;
   // Walks from the grid's runtime type up through its base types with DeclaredOnly, so the most
   // derived non-public override taking exactly argsType is found first and invoked.
   for(Type type=grid.GetType();type!=null && method==null;type=type.BaseType)method=type.GetMethod(name,BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.DeclaredOnly,null,new[]{argsType},null);
   if(method==null)throw new MissingMethodException(typeof(DataGridView).FullName,name);
   method.Invoke(grid,new object[]{args});
  }
  /// <summary>
  /// Each failed check throws, so the summary JSON with passed=true is written only when all steps
  /// are reached. Screens and bounds are recorded at two window sizes, first in view mode and then
  /// in edit mode after NewVersionButton.
  /// </summary>
  public void CaptureFloorViews(string directory){
   tabs.SelectedTab=floorTab;
   var checks=new List<string>();
   var sizes=new[]{new Size(1366,768),new Size(1040,650)};
   foreach(Size size in sizes){
    Size=size;this.PerformLayout();
    var deadline=DateTime.UtcNow.AddMilliseconds(650);
    // Pumps messages every 15 ms until the deadline so layout and painting settle before
    // measuring.
    while(DateTime.UtcNow<deadline){Application.DoEvents();System.Threading.Thread.Sleep(15);}
    Refresh();Application.DoEvents();
    // Requires the floor view to be visible and at least 700 by 300 pixels at each size.
    if(floorView.Width<700||floorView.Height<300||!floorView.Visible)throw new InvalidOperationException("La vista de pisos no tiene un área utilizable.");
    SaveScreenshot(Path.Combine(directory,"pisos-"+size.Width+"x"+size.Height+".png"));checks.Add("Vista integrada "+size.Width+"x"+size.Height);
    var bounds=new List<object>();CaptureControlBounds(floorView,bounds);
    // The bounds file is named by width only, e.g. bounds-1366.json and bounds-1040.json.
    File.WriteAllText(Path.Combine(directory,"bounds-"+size.Width+".json"),new JavaScriptSerializer().Serialize(bounds));CheckFloorControlBounds(floorView);
   }
   floorView.NewVersionButton.PerformClick();
   foreach(Size size in sizes){
    Size=size;this.PerformLayout();
    var deadline=DateTime.UtcNow.AddMilliseconds(400);
    while(DateTime.UtcNow<deadline){Application.DoEvents();System.Threading.Thread.Sleep(15);}
    Refresh();CheckFloorControlBounds(floorView);SaveScreenshot(Path.Combine(directory,"pisos-edicion-"+size.Width+"x"+size.Height+".png"));
    checks.Add("Edición integrada sin recortes "+size.Width+"x"+size.Height);
   }
   // With the dialog hook answering Cancel, leaving the floor tab must keep it selected and keep
   // the unsaved draft.
   floorView.DialogForTests=delegate(string text,MessageBoxButtons buttons,MessageBoxIcon icon){return DialogResult.Cancel;};
   tabs.SelectedIndex=0;Application.DoEvents();
   if(!ReferenceEquals(tabs.SelectedTab,floorTab) || !floorView.HasUnsavedChangesForTests)throw new InvalidOperationException("Cambiar de sección perdió el borrador.");
   checks.Add("Cancelar salida de Pisos conserva selección y cambios");
   // Close is expected to be cancelled by OnMainFormClosing, because the Cancel answer makes the
   // floor view refuse to discard its draft.
   Close();Application.DoEvents();
   if(IsDisposed || !Visible || !floorView.HasUnsavedChangesForTests)throw new InvalidOperationException("Cancelar cierre no preservó el borrador.");
   checks.Add("Cancelar cierre conserva el borrador");
   // With the hook answering No, opening the glossary must land on tab 2, catalog sub-tab 1,
   // showing CDW; the hook is cleared before this is checked.
   floorView.DialogForTests=delegate(string text,MessageBoxButtons buttons,MessageBoxIcon icon){return DialogResult.No;};
   OpenGlossary("CDW");
   Application.DoEvents();
   floorView.DialogForTests=null;
   if(tabs.SelectedIndex!=2 || catalogTabs.SelectedIndex!=1 || !glossaryDetail.Text.Contains("CDW"))throw new InvalidOperationException("El acceso al glosario cambió al agregar Pisos.");
   checks.Add("Glosario conserva navegación");
   File.WriteAllText(Path.Combine(directory,"floors-main-tests.json"),new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"passed",true},{"checks",checks}}));
  }
  /// <summary>
  /// Depth-first, parent before children; a control without a parent records null for its parent
  /// type and 0 for the parent size.
  /// </summary>
  static void CaptureControlBounds(Control control,List<object> items){
   items.Add(new { type=control.GetType().Name,text=control.Text,name=control.AccessibleName,left=control.Left,top=control.Top,width=control.Width,height=control.Height,parent=control.Parent==null?null:control.Parent.GetType().Name,parentWidth=control.Parent==null?0:control.Parent.ClientSize.Width,parentHeight=control.Parent==null?0:control.Parent.ClientSize.Height });
   foreach(Control child in control.Controls)CaptureControlBounds(child,items);
  }
  /// <summary>
  /// Only visible buttons, check boxes, combo boxes, date pickers and the two version text fields
  /// are checked. Recursion still reaches the children of every control.
  /// </summary>
  void CheckFloorControlBounds(Control control){
   bool interactive=control is Button || control is CheckBox || control is ComboBox || control is DateTimePicker || control.AccessibleName=="Nombre de versión" || control.AccessibleName=="Nota de versión";
   // The control's screen rectangle must fit inside each ancestor's client area, widened by 1
   // pixel, up to and including floorView; otherwise it throws with the control's accessible name.
   if(interactive&&control.Visible){var  rect=control.RectangleToScreen(control.ClientRectangle);for(Control parent=control.Parent;parent!=null;parent=parent.Parent){var client=parent.RectangleToScreen(parent.ClientRectangle);client.Inflate(1,1);if(!client.Contains(rect))throw new InvalidOperationException("Control de pisos recortado: "+control.AccessibleName+" en "+parent.GetType().Name);if(ReferenceEquals(parent,floorView))break;}}
   foreach(Control child in control.Controls)CheckFloorControlBounds(child);
  }
  /// <summary>
  /// Selects the first product row with prefix "PF" before the catalog screenshot, captures the
  /// glossary for "DP", then returns to the first tab.
  /// </summary>
  public void CaptureReferenceViews(string directory){
   tabs.SelectedIndex=2;catalogTabs.SelectedIndex=0;
   foreach(DataGridViewRow row in products.Rows){if(Convert.ToString(row.Cells["Prefijo"].Value)=="PF"){products.CurrentCell=row.Cells[0];break;}}
   SaveScreenshot(Path.Combine(directory,"catalogo.png"));OpenGlossary("DP");SaveScreenshot(Path.Combine(directory,"glosario.png"));tabs.SelectedIndex=0;
  }
  /// <summary>
  /// When any of these hooks is null, the real dialog, workbook writer, Process.Start or MessageBox
  /// is used instead.
  /// </summary>
  internal Func<ReportExportOptionsDialog,DialogResult> ReportExportOptionsDialogPresenter {get;set;}
  internal Func<SaveFileDialog,DialogResult> ReportWorkbookSaveDialogPresenter {get;set;}
  internal Func<Store,long,string,Catalog,IList<string>,ReportWorkbookExportResult> ReportWorkbookWriter {get;set;}
  internal Action<ProcessStartInfo> ReportWorkbookProcessStarter {get;set;}
  internal Action<string,string,MessageBoxIcon> ReportExportMessagePresenter {get;set;}
  /// <summary>
  /// Item 1 in reservationGrouping is "Prod"; grouping never applies in the cumulative view.
  /// </summary>
  bool GroupByProd{get{return reportView!="cumulative" && reservationGrouping.SelectedIndex==1;}}
  void BuildReportTransferControls(FlowLayoutPanel filtersPanel,FlowLayoutPanel toolbar){
   reservationGrouping.Items.AddRange(new object[]{"Sin agrupar","Prod"});reservationGrouping.SelectedIndex=0;
   // Ignored while loading; otherwise returns to page 0 before filtering, so the current page
   // stays within the regrouped results, then stores the choice.
   filtersPanel.Controls.Add(FilterField("Agrupar por",reservationGrouping));reservationGrouping.SelectedIndexChanged+=delegate{if(!loading){page=0;ApplyFilters();SaveView();}};
   exportReportButton.Text="Exportar Modified a Excel";exportReportButton.AutoSize=true;exportReportButton.FlatStyle=FlatStyle.Flat;exportReportButton.BackColor=Color.White;exportReportButton.ForeColor=Teal;
   // selectedReportId may be null, in which case ExportReportDialog returns without doing
   // anything.
   exportReportButton.Click+=delegate{ExportReportDialog(selectedReportId);};toolbar.Controls.Add(exportReportButton);
  }
  void UpdateReportTransferControls(){
   reservationGrouping.Enabled=reportView!="cumulative";
   exportReportButton.Enabled=reportView!="cumulative" && SelectedReport()!=null && !waitingForDailyImport;
  }
  void ExportHistoryReport(){
   long reportId;
   // Does nothing when no history row is selected or its Id cell does not parse as a long.
   if(imports.CurrentRow==null || !long.TryParse(Convert.ToString(imports.CurrentRow.Cells["Id"].Value),out reportId))return;
   ExportReportDialog(reportId);
  }
  /// <summary>
  /// Returns quietly when there is no report id, the report is not found, or either dialog is not
  /// confirmed with OK.
  /// </summary>
  void ExportReportDialog(long? reportId){
   if(!reportId.HasValue)return;
   var report=store.GetReports().FirstOrDefault(r=>r.Id==reportId.Value);
   if(report==null)return;
   bool visibleOnly;
   using(var optionsDialog=new ReportExportOptionsDialog()){
    var optionsPresenter=ReportExportOptionsDialogPresenter;
    var optionsResult=optionsPresenter==null?optionsDialog.ShowDialog(this):optionsPresenter(optionsDialog);
    if(optionsResult!=DialogResult.OK)return;
    // VisibleOnly is read before the using block disposes the dialog.
    visibleOnly=optionsDialog.VisibleOnly;
   }
   // Left null when all columns are wanted; SaveView runs first so the exported configuration
   // reflects the grid's current layout.
   List<string> columns=null;
   try {
    SaveView();
    if(visibleOnly){var configuration=clientConfiguration.Export(ConfigurationDpi());columns=ExportVisibleColumns(configuration,"activity",report.Id);}
   } catch(Exception ex) {
    ShowReportExportMessage(ex.Message,"No se pudieron preparar las columnas",MessageBoxIcon.Warning);
    return;
   }
   // Default name uses the report date as yyyyMMdd and the report id, e.g.
   // Modified-<yyyyMMdd>-lote-42.xlsx.
   using(var save=new SaveFileDialog{Title="Exportar Modified Yesterday del lote",Filter="Libro de Excel (*.xlsx)|*.xlsx",DefaultExt="xlsx",FileName="Modified-"+report.ReportDate.ToString("yyyyMMdd",CultureInfo.InvariantCulture)+"-lote-"+report.Id+".xlsx",OverwritePrompt=true}){
    var saveFilePresenter=ReportWorkbookSaveDialogPresenter;
    DialogResult saveResult=saveFilePresenter==null?save.ShowDialog(this):saveFilePresenter(save);
    if(saveResult!=DialogResult.OK)return;
    ReportWorkbookExportResult result=null;
    Exception error=null;string destination=null;
    try {
     UseWaitCursor=true;
     // A blank path or a non-.xlsx extension, a null writer result, or a missing or zero-length
     // file all end as one warning; the finally block restores the cursor before it is shown.
     if(string.IsNullOrWhiteSpace(save.FileName))throw new IOException("Seleccione una ruta para guardar el archivo.");
     destination=Path.GetFullPath(save.FileName);
     if(!string.Equals(Path.GetExtension(destination),".xlsx",StringComparison.OrdinalIgnoreCase))throw new IOException("El destino debe ser un archivo .xlsx.");
     var workbookWriter=ReportWorkbookWriter;
     result=workbookWriter==null?ReportWorkbookExport.WriteModified(store,report.Id,destination,catalog,columns):workbookWriter(store,report.Id,destination,catalog,columns);
     if(result==null)throw new InvalidDataException("La exportación no devolvió un resultado válido.");
     if(!File.Exists(destination) || new FileInfo(destination).Length==0)throw new IOException("El archivo XLSX no se guardó correctamente.");
    } catch(Exception ex){error=ex;} finally {UseWaitCursor=false;}
    if(error!=null){ShowReportExportMessage(error.Message,"No se pudo exportar el lote",MessageBoxIcon.Warning);return;}
    // A failure to open the file does not undo the export; the message still gives the saved path.
    try {
     var openInfo=new ProcessStartInfo{FileName=destination,UseShellExecute=true};
     var workbookOpener=ReportWorkbookProcessStarter;
     if(workbookOpener==null) Process.Start(openInfo); else workbookOpener(openInfo);
    } catch(Exception ex) {
     ShowReportExportMessage("El archivo ya está guardado en:\n"+destination+"\n\nNo se pudo abrir la aplicación asociada al archivo: "+ex.Message,"Archivo guardado",MessageBoxIcon.Warning);
    }
    // Any writer warning is shown after the open attempt, so it appears even when opening failed.
    if(!string.IsNullOrEmpty(result.Warning))ShowReportExportMessage(result.Warning,"Exportar Modified",MessageBoxIcon.Warning);
   }
  }
  void ShowReportExportMessage(string message,string title,MessageBoxIcon icon){
   var presenter=ReportExportMessagePresenter;
   if(presenter==null)MessageBox.Show(this,message,title,MessageBoxButtons.OK,icon);else presenter(message,title,icon);
  }
  /// <summary>
  /// Builds the report's reservation table (ModifiedYesterday for "activity", otherwise
  /// Next60Days), orders its column names by the default order, then by the saved view, and drops
  /// the columns the view marks hidden.
  /// </summary>
  internal List<string> ExportVisibleColumns(ClientConfigurationDocument configuration,string route,long reportId){
   var reservations=store.GetReportReservations(reportId,route=="activity"?"ModifiedYesterday":"Next60Days");
   var table=ReservationTable.Build(reservations,reservations,catalog);
   var available=table.Columns.Cast<DataColumn>().Select(c=>c.ColumnName).ToList();
   var legacy=route=="activity"?ActivityDefaultOrder:DefaultOrder;
   // Each default name is moved to its index, clamped to the list size. Example: [A, B, Reserva]
   // becomes [Reserva, A, B] when Reserva is entry 0; names absent from the table are skipped.
   for(int i=0;i<legacy.Length;i++)if(available.Contains(legacy[i])){available.Remove(legacy[i]);available.Insert(Math.Min(i,available.Count),legacy[i]);}
   ClientViewLayout view;
   // Without a saved view for the route, the full default-ordered list is returned.
   if(!configuration.Views.TryGetValue(route,out view))return available;
   // Saved positions are applied in ascending Index, so a column saved at Index 0 ends first;
   // names not in the table are ignored.
   foreach(var column in view.Columns.OrderBy(c=>c.Index)){
    if(!available.Contains(column.Name))continue;
    available.Remove(column.Name);available.Insert(Math.Min(column.Index,available.Count),column.Name);
   }
   // Duplicate names in the saved view make ToDictionary throw, which ExportReportDialog reports
   // as a warning.
   var byName=view.Columns.ToDictionary(c=>c.Name,StringComparer.Ordinal);
   // Columns missing from the saved view stay included; only those listed with Visible false are
   // dropped.
   return available.Where(name=>!byName.ContainsKey(name) || byName[name].Visible).ToList();
  }
  Task<SharedConfigurationPage> ListSharedConfigurations(int? before) {
   return SharedClient.ListAsync(before);
  }
  static DateTime CurrentDay() {
   return DateTime.Today;
  }
  void OnUpdateButtonClick(object o,EventArgs e){BeginUpdate();}
  /// <summary>
  /// The preference is recorded only for changes that are not made by window adaptation; metrics
  /// and persistence are updated either way.
  /// </summary>
  void OnNavigationExpandedChanged(bool expanded){
   if(!adaptingNavigation)preferredNavigationExpanded=expanded;
   UpdateNavigationMetrics();
   SaveNavigation();
  }
  void OnDayTimerTick(object o,EventArgs e){RefreshCalendarDay();}
  void OnCalendarDayChanged(object o,EventArgs e){RefreshCalendarDay();}
  /// <summary>
  /// Closed stops the timers; Disposed disposes the tooltip again along with the timers and the
  /// icon.
  /// </summary>
  void OnMainFormClosed(object o,FormClosedEventArgs e){dayTimer.Stop();searchTimer.Stop();tip.Dispose();}
  void OnMainFormDisposed(object o,EventArgs e){tip.Dispose();dayTimer.Dispose();searchTimer.Dispose();if(executableIcon!=null)executableIcon.Dispose();}
  /// <summary>
  /// Cancels the switch when the editor tied to the target tab refuses to discard its changes;
  /// switching to reservations stores the grid layout.
  /// </summary>
  void OnTabsSelecting(object o,TabControlCancelEventArgs e){
   if(ReferenceEquals(e.TabPage,calendarTab) && !calendarView.ConfirmDiscard())e.Cancel=true;
   else if(ReferenceEquals(e.TabPage,floorTab) && !floorView.ConfirmDiscard())e.Cancel=true;
   else if(ReferenceEquals(e.TabPage,productsTab) && !productCoverageEditor.ConfirmPendingChanges())e.Cancel=true;
   else if(ReferenceEquals(e.TabPage,reservationsTab))SaveView();
  }
  void OnPageSelected(object o,EventArgs e){OnPageChanged();}
  void OnNavigationResize(object o,EventArgs e){AdaptNavigationToWindow();}
  void OnMainFormResize(object o,EventArgs e){AdaptNavigationToWindow();}
  /// <summary>
  /// The || short-circuits, so a later editor is not asked once an earlier one refuses; the view
  /// and navigation are saved only when closing proceeds.
  /// </summary>
  void OnMainFormClosing(object o,FormClosingEventArgs e){if(!calendarView.ConfirmDiscard() || !floorView.ConfirmDiscard() || !productCoverageEditor.ConfirmPendingChanges())e.Cancel=true;else{SaveView();SaveNavigation();}}
  /// <summary>
  /// Fits the window to the screen's working area and sets navigation limits before Reload fills
  /// the data and the navigation adapts to the window size.
  /// </summary>
  void OnMainFormLoad(object o,EventArgs e){SmallScreenLayout.FitToWorkingArea(this,Screen.FromControl(this).WorkingArea);navigationSplit.Panel2MinSize=400;UpdateNavigationMetrics();Reload();AdaptNavigationToWindow();}
  void ShowAvailableUpdate(UpdateRelease release) {
    // Skips a disposed form or one with an update already pending; the version is shown with three
    // components.
    if (IsDisposed || Disposing || PendingUpdate != null) return;
    updateButton.Text = "Actualizar · " + release.Version.ToString(3);
    updateButton.BackColor = Teal;
    updateButton.ForeColor = Color.White;
    updateButton.FlatAppearance.BorderColor = Teal;
    tip.SetToolTip(updateButton, "Hay una nueva versión disponible. Pulsá para descargarla e instalarla cuando te convenga.");
  }
  static readonly Color Navy=Color.FromArgb(24,39,61);static readonly Color Teal=Color.FromArgb(0,103,111);static readonly Color Paper=Color.FromArgb(246,248,251);
  /// <summary>
  /// Default column order for Next60Days exports, used by ExportVisibleColumns for every route
  /// other than "activity".
  /// </summary>
  static readonly string[] DefaultOrder={"Reserva","Days Reserved","Moneda","Seat Price","Total Price","Diff","%Diff","Daily Rate","Tipo","Class","Producto","Incluye","Descripción simplificada","Contract Name","Marca","Retiro","Nombre","Apellido","Devolución","Adv Book Days","MOP Desc","Prod","Prod Desc.","Contract ID","Vendedor","Mercado"};
  /// <summary>
  /// Default column order for the "activity" route, whose exports use ModifiedYesterday
  /// reservations.
  /// </summary>
  static readonly string[] ActivityDefaultOrder={"Reserva","Estado","Modificación","Creación","Cancelación","Retiro","Devolución","Marca","Producto","Days Reserved","Seat Price","Total Price","Diff","%Diff","Moneda","Tipo","Class","Incluye","Descripción simplificada","Contract Name","Nombre","Apellido","Adv Book Days","MOP Desc","Prod","Prod Desc.","Contract ID","Vendedor","Mercado"};
 }
}
