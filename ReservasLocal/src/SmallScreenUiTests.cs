/*
 * Drives the application's main window and its import, column and floor dialogs through a series
 * of simulated small work areas, and stops at the first layout check that does not hold. Run
 * builds an isolated SQLite store seeded with 137 synthetic reservations. For each size in
 * TestSizes it resizes a form with SetFormArea, verifies it with CheckFits, EnsureReachable and
 * CheckPinnedAction, and saves a PNG of each state to the data directory. Private fields and
 * methods of the forms are reached by reflection through Field and Call. Each passed check appends
 * its label to a shared list, and Check throws instead of recording a failure, so the returned
 * list holds only passed checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
namespace ReservasLocal
{
 /// <summary>
 /// Holds no state beyond the two read-only fields; every helper takes the checks list explicitly,
 /// so labels accumulate in call order.
 /// </summary>
 public static class SmallScreenUiTests
 {
  /// <summary>
  /// Handed to MainForm as its clock and used to derive every synthetic pickup, so page contents
  /// and the 60-day window do not depend on when the test runs.
  /// </summary>
  static readonly DateTime ReferenceDay = new DateTime(2026,10,5);
  /// <summary>
  /// Ordered from largest to smallest. The first entry is the baseline the main loop resets to
  /// before each size and restores at the end, and the last entry is where paging and the discard
  /// flow are exercised. With the collapse thresholds in Run, only the first size keeps the side
  /// menu expanded.
  /// </summary>
  static readonly Size[] TestSizes=new Size[]{new Size(1366,728),new Size(1093,574),new Size(1024,560),new Size(911,472),new Size(820,440)};
  /// <summary>
  /// Must run on an STA thread, since the forms and their dialogs are shown and pumped inline on
  /// the caller's thread. Requires an existing catalog file and a data directory whose SQLite file
  /// does not yet exist, so a second run into the same directory throws IOException. The returned
  /// "passed" is always true, because any failing check throws before the return.
  /// </summary>
  public static Dictionary<string,object> Run(string catalogPath,string dataDir)
  {
   if(Thread.CurrentThread.GetApartmentState()!=ApartmentState.STA)throw new InvalidOperationException("La prueba de pantallas pequeñas requiere un hilo STA.");
   if(string.IsNullOrWhiteSpace(catalogPath)||!File.Exists(catalogPath))throw new FileNotFoundException("No se encontró el catálogo para la prueba de pantallas pequeñas.",catalogPath);
   if(string.IsNullOrWhiteSpace(dataDir))throw new ArgumentException("Se requiere un directorio aislado para la prueba.","dataDir");
   dataDir=Path.GetFullPath(dataDir);Directory.CreateDirectory(dataDir);
   // Refusing an existing database means the store starts empty, so the count check in SeedReport
   // compares against the seeded rows alone.
   var db=Path.Combine(dataDir,"small-screen-ui.sqlite");if(File.Exists(db))throw new IOException("La prueba de pantallas pequeñas exige una base nueva; ya existe small-screen-ui.sqlite en el directorio indicado.");
   var checks=new List<string>();var catalog=new Catalog(catalogPath);var rows=SeedReservations();
   using(var store=new Store(db))
   {
    // Seeding comes before the main form so the form opens onto the committed report; the
    // monitor-origin check uses its own throwaway form.
    SeedReport(checks,store,rows);CheckNegativeMonitorOrigin(checks);
    using(var form=new MainForm(store,catalog,db,()=>ReferenceDay))
    {
     // NavigateTo is private and is reached through Call. The navigation menu is read from a
     // private field because the checks need its expanded state and its route buttons.
     ShowAndPump(form);Call(form,"NavigateTo","next60");var navigation=Field<NavigationMenu>(form,"navigation");
     // The viewport is the first SmallScreenViewport found depth-first under the form. Later
     // unguarded uses of it rely on this check having thrown if it is null.
     var viewport=FindViewport(form);Check(checks,viewport!=null&&viewport.AutoScroll,"La ventana principal usa un viewport desplazable para su contenido");
     for(int i=0;i<TestSizes.Length;i++){
      // Each size starts from the largest area with the menu expanded, so the collapse check sees
      // the change from the baseline rather than the state left by the previous, smaller size.
      SetFormArea(form,TestArea(TestSizes[0]));navigation.SetExpanded(true);var size=TestSizes[i];var area=TestArea(size);SetFormArea(form,area);CheckFits(checks,form,area,"ventana principal "+size.Width+"×"+size.Height);
      // Collapse is expected when width<1180 or height<660: 1366×728 stays expanded, while
      // 1093×574 collapses on width alone. The stored "navigation.collapsed" preference must
      // remain "false" at every size, so automatic collapsing must not write the user's
      // preference.
      bool collapsed=size.Width<1180||size.Height<660;Check(checks,navigation.IsExpanded==!collapsed,"el menú lateral "+(collapsed?"se pliega":"permanece expandido")+" al usar "+size.Width+"×"+size.Height);Check(checks,store.GetPreference("navigation.collapsed")=="false","el plegado automático conserva la preferencia de menú expandido");
      // Below the baseline the content is expected to exceed the viewport, so at least one
      // scrollbar must show.
      if(collapsed)Check(checks,viewport.HorizontalScroll.Visible||viewport.VerticalScroll.Visible,"el viewport ofrece desplazamiento al quedar bajo el mínimo de contenido en "+size.Width+"×"+size.Height);
      // Paging runs only at the smallest size, after the grid checks, so Next and Previous are
      // proven in the tightest area. The search box is scrolled back into view before the capture,
      // undoing the scrolling left by the reachability checks.
      CheckMainReservationReachability(checks,form,viewport,navigation,size);CheckReservationGrid(checks,Field<DataGridView>(form,"grid"),size);if(i==TestSizes.Length-1)CheckPaging(checks,form);ScrollIntoView(viewport,Field<TextBox>(form,"search"));Pump(form);
      // Writes one file per size, named by its dimensions, for example
      // small-screen-main-820x440.png.
      Capture(form,Path.Combine(dataDir,"small-screen-main-"+size.Width+"x"+size.Height+".png"));
     }
     // Restoring both the menu and the baseline size checks that shrinking can be reversed.
     navigation.SetExpanded(true);SetFormArea(form,TestArea(TestSizes[0]));CheckFits(checks,form,TestArea(TestSizes[0]),"ventana principal al volver a 1366×728");
     // At the baseline, no scrollbar may remain from the smaller sizes.
     Check(checks,!viewport.HorizontalScroll.Visible&&!viewport.VerticalScroll.Visible,"al volver a 1366×728 desaparecen las barras obsoletas del viewport");
     Capture(form,Path.Combine(dataDir,"small-screen-main-restored-1366x728.png"));
     // The dialog tests reuse the open main form as owner and share the same store. The floor test
     // also navigates this form away from the reservation list.
     TestColumnPicker(checks,form,Field<DataGridView>(form,"grid"),dataDir);TestReportImport(checks,form,store,catalog,dataDir);TestLegacyImport(checks,form,store,dataDir);TestFloorView(checks,form,dataDir);form.Close();Application.DoEvents();
    }
   }
   // screenshotCount counts every small-screen-*.png file in the directory after the run.
   return new Dictionary<string,object>{{"passed",true},{"checks",checks},{"count",checks.Count},{"screenshotCount",Directory.GetFiles(dataDir,"small-screen-*.png").Length}};
  }

  /// <summary>
  /// Commits the synthetic rows as the "Next 60 Days" sheet, together with an empty "Modified
  /// Yesterday" sheet marked as present, then reads all reservations back. The hash is derived from
  /// a fixed string.
  /// </summary>
  static void SeedReport(List<string> checks,Store store,List<Reservation> rows)
  {
   var file="f07-small-screen-synthetic.xlsx";var hash=CoreCodec.Hash("f07-small-screen-synthetic-v1");
   var batch=new ReportBatch{FileName=file,FileHash=hash,Next60=new ImportBatch{FileName=file,FileHash=hash,Sheet="Next 60 Days",Rows=rows},ModifiedPresent=true,Modified=new ImportBatch{FileName=file,FileHash=hash,Sheet="Modified Yesterday",Rows=new List<Reservation>()}};batch.SetReferenceDate(ReferenceDay);
   // Both the commit preflight and the row count must hold; rows.Count is 137, matching the label.
   var pre=store.CommitReport(batch);Check(checks,pre.CanCommit&&store.GetReservations().Count==rows.Count,"la base SQLite aislada contiene sólo 137 reservas sintéticas");
   // SeedReservations leaves FirstName and LastName empty, so every stored row must come back
   // without them.
   Check(checks,store.GetReservations().All(x=>string.IsNullOrEmpty(x.FirstName)&&string.IsNullOrEmpty(x.LastName)),"los datos sintéticos no contienen nombres personales");
  }
  /// <summary>
  /// Builds 137 five-day reservations with ids F07-SYN-000 through F07-SYN-136 and a seat price of
  /// 100+i. Pickup is ReferenceDay plus 1+(i%45) days, so pickups cycle over days 1 to 45 after the
  /// reference day. For i=50 that gives day 6, seat 150 and total 750. The count yields one full
  /// page of 100 and a second page of 37 in CheckPaging.
  /// </summary>
  static List<Reservation> SeedReservations()
  {
   var result=new List<Reservation>();
   for(int i=0;i<137;i++){string id="F07-SYN-"+i.ToString("D3",CultureInfo.InvariantCulture);decimal seat=100+i;DateTime pickup=ReferenceDay.AddDays(1+(i%45));
    // Raw mirrors the typed fields under source-column keys with an ordinal comparer, so lookups
    // are case-sensitive. Prices and dates are formatted with the invariant culture, so their text
    // does not depend on the machine's culture.
    var raw=new Dictionary<string,string>(StringComparer.Ordinal){{"Reservation#",id},{"Brand Desc","Synthetic Brand"},{"Prod Code","PF5PY"},{"Days Reserved","5"},{"Currency CD","USD"},{"Seat Price",seat.ToString(CultureInfo.InvariantCulture)},{"Total Price",(seat*5).ToString(CultureInfo.InvariantCulture)},{"Res Proj Co TS",pickup.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)},{"Res Proj CI TS",pickup.AddDays(5).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)},{"Vehicle Class","ECAR"},{"Contract ID","F07-SYNTHETIC"},{"Contract Name","Synthetic contract"},{"Seller","SYNTHETIC"},{"Res Status","Confirmed"}};
    // SourceRow is i+2, so the first synthetic row reports row 2.
    result.Add(new Reservation{Id=id,Brand="Synthetic Brand",ProductCode="PF5PY",ProductDescription="SYNTHETIC PACKAGE 5 DAYS",VehicleClass="ECAR",Seller="SYNTHETIC",ContractId="F07-SYNTHETIC",ContractName="Synthetic contract",Currency="USD",FirstName="",LastName="",Days=5,SeatPrice=seat,TotalPrice=seat*5,Pickup=pickup,ReturnDate=pickup.AddDays(5),SourceFile="f07-small-screen-synthetic.xlsx",SourceSheet="Next 60 Days",SourceRow=i+2,Raw=raw});
   }
   return result;
  }

  /// <summary>
  /// Places a form larger than the target area at a positive location, then fits it to an area
  /// whose X is -1280, as on a monitor left of the primary one. FitToWorkingArea must move the form
  /// to the area's top-left corner and shrink MinimumSize; positioning that clamps coordinates to
  /// zero fails the Left comparison.
  /// </summary>
  static void CheckNegativeMonitorOrigin(List<string> checks)
  {
   using(var form=new Form{Size=new Size(1400,900),Location=new Point(500,300)}){var area=new Rectangle(-1280,73,820,440);SmallScreenLayout.FitToWorkingArea(form,area);Check(checks,area.Contains(form.Bounds)&&form.Bounds.Left==area.Left&&form.Bounds.Top==area.Top,"FitToWorkingArea respeta un monitor simulado con origen distinto de cero");Check(checks,form.MinimumSize.Width<=area.Width&&form.MinimumSize.Height<=area.Height,"FitToWorkingArea reduce MinimumSize cuando el área disponible es menor");}
  }

  /// <summary>
  /// Checks ten controls of the reservation screen by pairing the controls array with the names
  /// array by index, so the two arrays must keep the same length and order. The controls come from
  /// private fields, the filter and route-button dictionaries, and button text lookups. A missing
  /// one throws from Field, from the dictionary indexer or from EnsureReachable.
  /// </summary>
  static void CheckMainReservationReachability(List<string> checks,MainForm form,SmallScreenViewport viewport,NavigationMenu navigation,Size size)
  {
   var search=Field<TextBox>(form,"search");var report=Field<ComboBox>(form,"reportSelector");var filters=Field<Dictionary<string,ComboBox>>(form,"filters");var routes=Field<Dictionary<string,Button>>(navigation,"routeButtons");
   var controls=new Control[]{search,report,filters["Marca"],filters["Estado"],FindButton(form,"Columnas"),FindButton(form,"Ver detalle"),FindButton(form,"Anterior"),FindButton(form,"Siguiente"),Field<Label>(form,"pageLabel"),routes["floors"]};
   var names=new[]{"búsqueda","selector de lote","filtro Marca","filtro Estado","acción Columnas","acción de ficha","paginación Anterior","paginación Siguiente","indicador de página","navegación a Pisos"};
   for(int i=0;i<controls.Length;i++)EnsureReachable(checks,controls[i],viewport,names[i]+" en "+size.Width+"×"+size.Height);
   Check(checks,report.Items.Count>0,"el selector de lote contiene el reporte sintético en "+size.Width+"×"+size.Height);
  }
  /// <summary>
  /// Expects the first page of 100 rows at every size, a client height of at least the header plus
  /// one template row, and fewer displayed rows than total rows, so vertical scrolling is present.
  /// </summary>
  static void CheckReservationGrid(List<string> checks,DataGridView grid,Size size)
  {
   Application.DoEvents();grid.PerformLayout();Check(checks,grid.Visible&&grid.Rows.Count==100,"la grilla de reservas muestra la primera página en "+size.Width+"×"+size.Height);
   Check(checks,grid.ClientSize.Height>=grid.ColumnHeadersHeight+grid.RowTemplate.Height,"la grilla conserva encabezado y una fila legible en "+size.Width+"×"+size.Height);
   // Row index -1 returns the column header's rectangle; one pixel of tolerance is allowed on its
   // height.
   var header=grid.GetCellDisplayRectangle(0,-1,false);var firstRow=grid.GetCellDisplayRectangle(0,0,false);Check(checks,header.Height>=grid.ColumnHeadersHeight-1&&header.Top>=0&&firstRow.Height>0&&firstRow.Bottom<=grid.ClientSize.Height,"el encabezado y la primera fila quedan dentro del viewport de la grilla en "+size.Width+"×"+size.Height);
   Check(checks,grid.DisplayedRowCount(false)<grid.RowCount,"la grilla conserva desplazamiento vertical con filas sintéticas en "+size.Width+"×"+size.Height);
   // Scrolls horizontally to the last visible non-frozen column and requires it to be displayed.
   // It then resets the first scrolling column and row so later checks and screenshots start at
   // the grid's origin. Last and First throw if no column is both visible and unfrozen.
   int last=grid.Columns.Cast<DataGridViewColumn>().Where(x=>x.Visible&&!x.Frozen).Select(x=>x.Index).Last();grid.FirstDisplayedScrollingColumnIndex=last;Application.DoEvents();Check(checks,grid.Columns[last].Displayed,"la última columna puede alcanzarse con el desplazamiento horizontal en "+size.Width+"×"+size.Height);grid.FirstDisplayedScrollingColumnIndex=grid.Columns.Cast<DataGridViewColumn>().First(x=>x.Visible&&!x.Frozen).Index;grid.FirstDisplayedScrollingRowIndex=0;Application.DoEvents();
  }
  /// <summary>
  /// Relies on the 137 seeded rows and a page size of 100: Next must show 37 rows and "Página 2 de
  /// 2", and Previous must return to 100 rows and page 1. It then opens the first row's detail
  /// through "Ver detalle". The split's second panel and the coverage summary must show, and the
  /// detail text must be non-empty without "FUENTES". The viewport is looked up again after the
  /// detail opens, and the summary, the second tab's text and the close button are each checked
  /// through EnsureReachable before closing.
  /// </summary>
  static void CheckPaging(List<string> checks,MainForm form)
  {
   var grid=Field<DataGridView>(form,"grid");var next=FindButton(form,"Siguiente");var previous=FindButton(form,"Anterior");var label=Field<Label>(form,"pageLabel");next.PerformClick();Application.DoEvents();Check(checks,grid.Rows.Count==37&&label.Text=="Página 2 de 2","Siguiente abre la página restante dentro del viewport pequeño");previous.PerformClick();Application.DoEvents();Check(checks,grid.Rows.Count==100&&label.Text=="Página 1 de 2","Anterior devuelve a la primera página dentro del viewport pequeño");grid.CurrentCell=grid.Rows[0].Cells["Reserva"];FindButton(form,"Ver detalle").PerformClick();Application.DoEvents();var detail=Field<RichTextBox>(form,"detail");var split=Field<SplitContainer>(form,"split");Check(checks,!split.Panel2Collapsed&&Field<ReservationCoverageSummary>(form,"reservationCoverageSummary").Visible&&!string.IsNullOrWhiteSpace(detail.Text)&&!detail.Text.Contains("FUENTES"),"la ficha abre el checklist de consulta y conserva el resumen breve de la reserva");var routeViewport=FindViewport(form);EnsureReachable(checks,Field<ReservationCoverageSummary>(form,"reservationCoverageSummary"),routeViewport,"checklist de consulta tras abrir la ficha");var tabs=Field<TabControl>(form,"reservationDetailTabs");tabs.SelectedIndex=1;Application.DoEvents();EnsureReachable(checks,detail,routeViewport,"resumen breve en la pestaña Reserva");tabs.SelectedIndex=0;EnsureReachable(checks,FindButton(form,"Cerrar ficha"),routeViewport,"acción Cerrar ficha tras abrirla");FindButton(form,"Cerrar ficha").PerformClick();Application.DoEvents();
  }
  /// <summary>
  /// At each size the column dialog must fit, keep its list reachable, and keep Aplicar and
  /// Cancelar visible and uncovered by the viewport. TopIndex is then set to the last item, and
  /// that item's rectangle must lie within the list's client area, showing the final column can be
  /// reached by scrolling the list itself.
  /// </summary>
  static void TestColumnPicker(List<string> checks,MainForm owner,DataGridView grid,string outputDir)
  {
   using(var dialog=new ColumnPickerForm(grid)){ShowOwnedAndPump(dialog,owner);var viewport=FindViewport(dialog);Check(checks,viewport!=null&&viewport.AutoScroll,"el selector de columnas usa viewport desplazable");var list=Field<CheckedListBox>(dialog,"list");var apply=FindButton(dialog,"Aplicar");var cancel=FindButton(dialog,"Cancelar");Check(checks,list.Items.Count==grid.Columns.Count,"el selector contiene todas las columnas de la grilla sintética");for(int i=0;i<TestSizes.Length;i++){var area=TestArea(TestSizes[i]);SetFormArea(dialog,area);CheckFits(checks,dialog,area,"selector de columnas "+area.Width+"×"+area.Height);EnsureReachable(checks,list,viewport,"lista de columnas en "+area.Width+"×"+area.Height);CheckPinnedAction(checks,dialog,viewport,apply,"Aplicar columnas en "+area.Width+"×"+area.Height);CheckPinnedAction(checks,dialog,viewport,cancel,"Cancelar columnas en "+area.Width+"×"+area.Height);list.TopIndex=list.Items.Count-1;Application.DoEvents();var row=list.GetItemRectangle(list.Items.Count-1);Check(checks,row.Height>0&&row.Top>=0&&row.Bottom<=list.ClientSize.Height,"la última opción de columnas se alcanza con scroll en "+area.Width+"×"+area.Height);Capture(dialog,Path.Combine(outputDir,"small-screen-columns-"+area.Width+"x"+area.Height+".png"));}dialog.Close();Application.DoEvents();}
  }
  /// <summary>
  /// Uses the one-row batch from PreviewReport, so the review grid must hold exactly one row and
  /// the summary must mention "Próximos 60 días". The same fit, reachability and pinned-button
  /// checks then run at every size. The confirm button comes from a private field, and Cancelar is
  /// found by its text.
  /// </summary>
  static void TestReportImport(List<string> checks,MainForm owner,Store store,Catalog catalog,string outputDir)
  {
   var batch=PreviewReport();using(var dialog=new ReportImportForm(store,catalog,batch)){ShowOwnedAndPump(dialog,owner);var viewport=FindViewport(dialog);Check(checks,viewport!=null&&viewport.AutoScroll,"la revisión nueva de importación usa viewport desplazable");var confirm=Field<Button>(dialog,"confirm");var cancel=FindButton(dialog,"Cancelar");var summary=Field<RichTextBox>(dialog,"summary");var grid=Field<DataGridView>(dialog,"nextGrid");Check(checks,grid.Rows.Count==1&&summary.Text.Contains("Próximos 60 días"),"la revisión presenta una fila y resumen estrictamente sintéticos");for(int i=0;i<TestSizes.Length;i++){var area=TestArea(TestSizes[i]);SetFormArea(dialog,area);CheckFits(checks,dialog,area,"revisión de importación "+area.Width+"×"+area.Height);EnsureReachable(checks,summary,viewport,"resumen de revisión en "+area.Width+"×"+area.Height);EnsureReachable(checks,grid,viewport,"grilla de revisión en "+area.Width+"×"+area.Height);CheckPinnedAction(checks,dialog,viewport,confirm,"Confirmar revisión en "+area.Width+"×"+area.Height);CheckPinnedAction(checks,dialog,viewport,cancel,"Cancelar revisión en "+area.Width+"×"+area.Height);Capture(dialog,Path.Combine(outputDir,"small-screen-report-import-"+area.Width+"x"+area.Height+".png"));}dialog.Close();Application.DoEvents();}
  }
  /// <summary>
  /// Reuses the first seeded reservation with a new id, file and row. SeedReservations builds fresh
  /// objects on each call, so the rows already committed are unaffected. The legacy dialog receives
  /// a single-sheet ImportBatch with ReportDate set, not a ReportBatch.
  /// </summary>
  static void TestLegacyImport(List<string> checks,MainForm owner,Store store,string outputDir)
  {
   var file="f07-legacy-import-synthetic.xlsx";var hash=CoreCodec.Hash("f07-small-screen-legacy-import");var row=SeedReservations().First();row.Id="F07-LEGACY-SYN";row.SourceFile=file;row.SourceRow=2;
   var batch=new ImportBatch{FileName=file,FileHash=hash,Sheet="Synthetic",Rows=new List<Reservation>{row},ReportDate=ReferenceDay};
   using(var dialog=new ImportForm(store,batch)){ShowOwnedAndPump(dialog,owner);var viewport=FindViewport(dialog);Check(checks,viewport!=null&&viewport.AutoScroll,"la revisión de importación legada usa viewport desplazable");var confirm=FindButton(dialog,"Confirmar importación");var cancel=FindButton(dialog,"Cancelar");var summary=Field<RichTextBox>(dialog,"summary");for(int i=0;i<TestSizes.Length;i++){var area=TestArea(TestSizes[i]);SetFormArea(dialog,area);CheckFits(checks,dialog,area,"revisión de importación legada "+area.Width+"×"+area.Height);EnsureReachable(checks,summary,viewport,"resumen de importación legada en "+area.Width+"×"+area.Height);CheckPinnedAction(checks,dialog,viewport,confirm,"Confirmar importación legada en "+area.Width+"×"+area.Height);CheckPinnedAction(checks,dialog,viewport,cancel,"Cancelar importación legada en "+area.Width+"×"+area.Height);Capture(dialog,Path.Combine(outputDir,"small-screen-legacy-import-"+area.Width+"x"+area.Height+".png"));}dialog.Close();Application.DoEvents();}
  }
  /// <summary>
  /// Replaces the view's confirmation and notice hooks so every confirmation answers Yes and every
  /// notice is ignored, letting save and discard run without waiting on a message box. The steps
  /// run in order: a new version is created and filled in, its editing state is checked at every
  /// size, it is saved and verified through the version selector, the vigencies dialog is tested,
  /// and a second draft is discarded at the smallest size.
  /// </summary>
  static void TestFloorView(List<string> checks,MainForm form,string outputDir)
  {
   Call(form,"NavigateTo","floors");var view=Field<FloorTablesView>(form,"floorView");view.DialogForTests=(text,buttons,icon)=>DialogResult.Yes;view.NoticeForTests=(text,title,icon)=>{};
   // Save must become enabled once the name and currency inputs are filled, and the view must
   // report unsaved changes at that point.
   var newVersion=view.NewVersionButton;view.NewVersionButton.PerformClick();Application.DoEvents();view.VersionNameInput.Text="F07 pantalla pequeña";view.MarketCurrencyInput.Text="USD";Application.DoEvents();Check(checks,view.HasUnsavedChangesForTests&&view.SaveVersionButton.Enabled,"Nueva versión habilita Guardar con valores sintéticos válidos");
   // This loop resizes the main form itself, not a dialog. The viewport is looked up again at each
   // size after navigating to the floors route.
   for(int i=0;i<TestSizes.Length;i++){var area=TestArea(TestSizes[i]);SetFormArea(form,area);CheckFits(checks,form,area,"Pisos en edición "+area.Width+"×"+area.Height);var viewport=FindViewport(form);EnsureReachable(checks,newVersion,viewport,"acción Nueva versión en "+area.Width+"×"+area.Height);EnsureReachable(checks,view.SaveVersionButton,viewport,"acción Guardar versión en "+area.Width+"×"+area.Height);EnsureReachable(checks,view.DiscardButton,viewport,"acción Descartar versión en "+area.Width+"×"+area.Height);EnsureReachable(checks,view.VersionSelector,viewport,"selector de versión en "+area.Width+"×"+area.Height);EnsureReachable(checks,view.MarketTabs,viewport,"pestañas de mercado en "+area.Width+"×"+area.Height);Check(checks,view.Grid.ColumnHeadersHeight>0&&view.Grid.Rows.Count>0,"grilla de Pisos conserva encabezado y filas en "+area.Width+"×"+area.Height);Capture(form,Path.Combine(outputDir,"small-screen-floors-edit-"+area.Width+"x"+area.Height+".png"));}
   // Saving must clear the unsaved flag, and the selector must list an item containing the name
   // entered above.
   view.SaveVersionButton.PerformClick();Application.DoEvents();Check(checks,!view.HasUnsavedChangesForTests&&SelectorListsSyntheticFloor(view),"Guardar versión persiste sólo la versión sintética de prueba");
   TestFloorModal(checks,form,view,view.VigenciesButton,"vigencias",outputDir);
   // The draft is discarded only at 820×440. Because DialogForTests returns Yes, Discard proceeds
   // past its confirmation and must leave no unsaved changes.
   view.NewVersionButton.PerformClick();Application.DoEvents();view.VersionNameInput.Text="Borrador descartable F07";Application.DoEvents();var discardArea=TestArea(TestSizes[TestSizes.Length-1]);SetFormArea(form,discardArea);CheckFits(checks,form,discardArea,"Pisos para descartar en 820×440");var discardViewport=FindViewport(form);EnsureReachable(checks,view.DiscardButton,discardViewport,"acción Descartar antes de confirmar");view.DiscardButton.PerformClick();Application.DoEvents();Check(checks,!view.HasUnsavedChangesForTests,"Descartar cierra el borrador sintético tras la confirmación de prueba");view.DialogForTests=null;view.NoticeForTests=null;
  }
  /// <summary>
  /// Matches by substring on each item's string form, so it depends on the exact name typed in
  /// TestFloorView.
  /// </summary>
  static bool SelectorListsSyntheticFloor(FloorTablesView view){return view.VersionSelector.Items.Cast<object>().Any(x=>Convert.ToString(x).Contains("F07 pantalla pequeña"));}
  /// <summary>
  /// The checks run inside ModalForTests, which receives the modal form when the trigger is
  /// clicked; if the view never invokes the hook, none of these checks are recorded. The close
  /// action is "Cerrar" or, failing that, "Aceptar", and it must stay visible at every size. The
  /// modal is closed inside the hook, and the hook is reset to null afterwards.
  /// </summary>
  static void TestFloorModal(List<string> checks,MainForm owner,FloorTablesView view,Button trigger,string name,string outputDir)
  {
   view.ModalForTests=modal=>{ShowOwnedAndPump(modal,owner);var viewport=FindViewport(modal);Check(checks,viewport!=null&&viewport.AutoScroll,"el diálogo de Pisos ("+name+") usa viewport desplazable");var close=FindButton(modal,"Cerrar")??FindButton(modal,"Aceptar");Check(checks,close!=null,"el diálogo de Pisos ("+name+") conserva su acción de cierre");for(int i=0;i<TestSizes.Length;i++){var area=TestArea(TestSizes[i]);SetFormArea(modal,area);CheckFits(checks,modal,area,"diálogo de Pisos "+name+" "+area.Width+"×"+area.Height);CheckPinnedAction(checks,modal,viewport,close,"cierre del diálogo "+name+" en "+area.Width+"×"+area.Height);Capture(modal,Path.Combine(outputDir,"small-screen-floor-"+name+"-"+area.Width+"x"+area.Height+".png"));}modal.Close();Application.DoEvents();};trigger.PerformClick();Application.DoEvents();view.ModalForTests=null;
  }

  /// <summary>
  /// Builds a one-reservation report for the import review dialog. The batch reference date is one
  /// day after ReferenceDay, and the row's pickup is two days after that (ReferenceDay plus 3),
  /// returning five days later. The total of 600 is the seat price of 120 times 5 days.
  /// </summary>
  static ReportBatch PreviewReport()
  {
   var pickup=ReferenceDay.AddDays(1);string file="f07-import-preview-synthetic.xlsx";var hash=CoreCodec.Hash("f07-import-preview-synthetic-v1");
   var row=new Reservation{Id="F07-PREVIEW-SYN",Brand="Synthetic Brand",ProductCode="PF5PY",ProductDescription="SYNTHETIC",VehicleClass="ECAR",Currency="USD",Days=5,SeatPrice=120,TotalPrice=600,Pickup=pickup.AddDays(2),ReturnDate=pickup.AddDays(7),SourceFile=file,SourceSheet="Next 60 Days",SourceRow=2,Raw=new Dictionary<string,string>{{"Reservation#","F07-PREVIEW-SYN"},{"Brand Desc","Synthetic Brand"},{"Prod Code","PF5PY"},{"Days Reserved","5"},{"Currency CD","USD"},{"Seat Price","120"},{"Total Price","600"},{"Vehicle Class","ECAR"}}};
   var batch=new ReportBatch{FileName=file,FileHash=hash,Next60=new ImportBatch{FileName=file,FileHash=hash,Sheet="Next 60 Days",Rows=new List<Reservation>{row}},ModifiedPresent=true,Modified=new ImportBatch{FileName=file,FileHash=hash,Sheet="Modified Yesterday",Rows=new List<Reservation>()}};batch.SetReferenceDate(pickup);return batch;
  }

  /// <summary>
  /// Position and size are applied and pumped first, so the form has settled before
  /// FitToWorkingArea adjusts it to the area. Layout and a full pump then let nested controls
  /// react.
  /// </summary>
  static void SetFormArea(Form form,Rectangle area){form.Location=area.Location;form.Size=area.Size;Application.DoEvents();SmallScreenLayout.FitToWorkingArea(form,area);form.PerformLayout();Pump(form);}
  /// <summary>
  /// The area is offset from the origin, so the fit checks catch forms that ignore the area's
  /// location.
  /// </summary>
  static Rectangle TestArea(Size size){return new Rectangle(5,7,size.Width,size.Height);}
  /// <summary>
  /// Requires the form's bounds to lie inside the area and its MinimumSize to be no larger than the
  /// area, since WinForms never sizes a form below its MinimumSize.
  /// </summary>
  static void CheckFits(List<string> checks,Form form,Rectangle area,string label)
  {
   Check(checks,area.Contains(form.Bounds)&&form.Bounds.Width<=area.Width&&form.Bounds.Height<=area.Height,label+" cabe dentro del área útil simulada");
   Check(checks,form.MinimumSize.Width<=area.Width&&form.MinimumSize.Height<=area.Height,label+" no conserva un mínimo mayor que el área útil");
  }
  /// <summary>
  /// Collects AutoScroll ancestors from the control outward until it reaches stop, and focuses the
  /// control when it can. It then scrolls each collected container, innermost first, so an inner
  /// container moves the control before an outer one reveals that container. After a refresh, the
  /// control must lie within stop and be fully visible; otherwise a diagnostic listing each
  /// ancestor's screen rectangle and scroll position is thrown. With a null stop, the walk and the
  /// visibility check go up to the top-level control.
  /// </summary>
  static void EnsureReachable(List<string> checks,Control control,SmallScreenViewport stop,string label)
  {
   if(control==null)throw new InvalidOperationException("No se encontró el control para comprobar "+label+".");
   if(!control.Visible||control.Width<=0||control.Height<=0)throw new InvalidOperationException("Control invisible o sin área: "+label+"; tipo="+control.GetType().Name+"; visible="+control.Visible+"; bounds="+control.Bounds+"; parent="+control.Parent.GetType().Name+" "+control.Parent.Bounds+"; abuelo="+control.Parent.Parent.GetType().Name+" "+control.Parent.Parent.Bounds);
   bool reachedStop=false;var scrollables=new List<ScrollableControl>();for(Control c=control.Parent;c!=null;c=c.Parent){if(c is ScrollableControl s&&s.AutoScroll)scrollables.Add(s);if(c==stop){reachedStop=true;break;}}
   if(control.CanFocus)control.Focus();foreach(var s in scrollables){s.ScrollControlIntoView(control);Application.DoEvents();}control.FindForm().Refresh();Application.DoEvents();
   // This runs after scrolling, so a control outside stop is still scrolled by every AutoScroll
   // ancestor before the error is thrown.
   if(stop!=null&&!reachedStop)throw new InvalidOperationException("El control no está dentro del viewport esperado: "+label+".");
   if(!IsFullyVisible(control,stop))
   {
    var chain=new List<string>();for(Control c=control;c!=null;c=c.Parent){var sc=c as ScrollableControl;chain.Add(c.GetType().Name+" "+c.Text+" "+c.RectangleToScreen(c.ClientRectangle)+(sc==null?"":" scroll="+sc.AutoScrollPosition));}throw new InvalidOperationException(label+" recortado: "+string.Join("\n",chain));
   }
   // The label is recorded only after every earlier test has passed; failures throw instead.
   Check(checks,true,label+" queda alcanzable después de recorrer sus contenedores desplazables");
  }
  /// <summary>
  /// Maps the control's client rectangle to screen coordinates and requires it to lie inside each
  /// ancestor's client rectangle, widened by one pixel, up to and including stop. For an AutoScroll
  /// ancestor, a control that is larger and spans it completely on an axis is clipped to it. For
  /// example, a grid 900 pixels wide inside an 822-pixel inflated viewport, starting at its left
  /// edge and passing its right edge, counts as visible. Outer ancestors are then tested against
  /// the clipped rectangle.
  /// </summary>
  static bool IsFullyVisible(Control control,Control stop)
  {
   var rect=control.RectangleToScreen(control.ClientRectangle);for(Control ancestor=control.Parent;ancestor!=null;ancestor=ancestor.Parent)
   {
    var ancestorRect=ancestor.RectangleToScreen(ancestor.ClientRectangle);ancestorRect.Inflate(1,1);var scrollable=ancestor as ScrollableControl;
    if(scrollable!=null&&scrollable.AutoScroll)
    {
     if(rect.Width>ancestorRect.Width&&rect.Left<=ancestorRect.Left+1&&rect.Right>=ancestorRect.Right-1){rect.X=ancestorRect.X;rect.Width=ancestorRect.Width;}
     if(rect.Height>ancestorRect.Height&&rect.Top<=ancestorRect.Top+1&&rect.Bottom>=ancestorRect.Bottom-1){rect.Y=ancestorRect.Y;rect.Height=ancestorRect.Height;}
    }
    if(!ancestorRect.Contains(rect))return false;if(ancestor==stop)break;
   }return true;
  }
  /// <summary>
  /// Walks up to the action's ancestor that is a direct child of the form, because z-order is
  /// compared among the form's own children. An action inside the viewport skips that comparison;
  /// it only needs a visible area fully inside the form, with one pixel of tolerance.
  /// </summary>
  static void CheckPinnedAction(List<string> checks,Form form,SmallScreenViewport viewport,Control action,string label)
  {
   if(action==null)throw new InvalidOperationException("No se encontró "+label+".");
   Control directToDialog=action;while(directToDialog.Parent!=null&&directToDialog.Parent!=form)directToDialog=directToDialog.Parent;bool inside=IsDescendant(action,viewport);bool actionOnTop=true;
   if(!inside&&directToDialog.Parent==form&&viewport!=null)
   {
    // An action outside the viewport that overlaps it must come earlier in the form's Controls
    // collection. In WinForms a lower child index is drawn on top, so the viewport cannot cover
    // the pinned button. If there is no overlap, actionOnTop stays true.
    var actionScreen=directToDialog.RectangleToScreen(directToDialog.ClientRectangle);var viewportScreen=viewport.RectangleToScreen(viewport.ClientRectangle);if(actionScreen.IntersectsWith(viewportScreen))actionOnTop=form.Controls.GetChildIndex(directToDialog)<form.Controls.GetChildIndex(viewport);
   }
   Check(checks,action.Visible&&action.Width>0&&action.Height>0&&IsFullyVisible(action,form)&&actionOnTop,label+" queda visible y no lo cubre el viewport");
  }
  /// <summary>
  /// A control counts as its own descendant. A null on either side gives false, so a missing
  /// viewport makes every action count as outside it.
  /// </summary>
  static bool IsDescendant(Control control,Control ancestor){if(control==null||ancestor==null)return false;for(Control c=control;c!=null;c=c.Parent)if(c==ancestor)return true;return false;}
  /// <summary>
  /// Searches depth-first in pre-order and also matches root itself. The first viewport found wins,
  /// so viewports nested below it are never returned.
  /// </summary>
  static SmallScreenViewport FindViewport(Control root)
  {
   var direct=root as SmallScreenViewport;if(direct!=null)return direct;foreach(Control child in root.Controls){var result=FindViewport(child);if(result!=null)return result;}return null;
  }
  /// <summary>
  /// Tolerates null arguments, so callers need not check.
  /// </summary>
  static void ScrollIntoView(SmallScreenViewport viewport,Control control){if(viewport!=null&&control!=null)viewport.ScrollControlIntoView(control);}
  /// <summary>
  /// Shows the dialog modelessly with an owner, so the test keeps running on the same thread.
  /// Pumping before and after BringToFront lets layout and painting finish in both states.
  /// </summary>
  static void ShowOwnedAndPump(Form form,Form owner){form.Show(owner);Pump(form);form.BringToFront();Pump(form);}
  static void ShowAndPump(Form form){form.Show();Pump(form);form.BringToFront();Pump(form);}
  /// <summary>
  /// Does nothing for a null or disposed control. Otherwise it processes, in order, layout, queued
  /// messages, a synchronous repaint and the messages that repaint produced.
  /// </summary>
  static void Pump(Control control){if(control==null||control.IsDisposed)return;control.PerformLayout();Application.DoEvents();control.Refresh();Application.DoEvents();}
  static void Capture(Form form,string path)
  {
   // Width and height are kept at least 1 because Bitmap rejects zero dimensions, and the form is
   // pumped first so the image reflects the latest layout.
   Pump(form);using(var bmp=new Bitmap(Math.Max(1,form.Width),Math.Max(1,form.Height))){form.DrawToBitmap(bmp,new Rectangle(Point.Empty,bmp.Size));bmp.Save(path,System.Drawing.Imaging.ImageFormat.Png);}
  }
  /// <summary>
  /// Searches depth-first in pre-order on exact ordinal text and returns the first match. If two
  /// buttons share a label, the one earlier in the control tree is used.
  /// </summary>
  static Button FindButton(Control root,string text)
  {
   foreach(Control c in root.Controls){var b=c as Button;if(b!=null&&string.Equals(b.Text,text,StringComparison.Ordinal))return b;var found=FindButton(c,text);if(found!=null)return found;}return null;
  }
  /// <summary>
  /// Reads a non-public instance field from the object's runtime type. A missing field throws
  /// MissingFieldException and a null value throws InvalidCastException, so callers get either a
  /// non-null value or an exception; a value of the wrong type fails on the cast.
  /// </summary>
  static T Field<T>(object instance,string name)
  {
   var field=instance.GetType().GetField(name,BindingFlags.Instance|BindingFlags.NonPublic);if(field==null)throw new MissingFieldException(instance.GetType().FullName,name);var value=field.GetValue(instance);if(value==null)throw new InvalidCastException("El campo privado "+name+" está vacío.");return(T)value;
  }
  /// <summary>
  /// Invokes the first non-public instance method with the given name and argument count, so
  /// overloads with the same count are not told apart. The message loop is pumped afterwards so the
  /// UI reflects the call.
  /// </summary>
  static void Call(object instance,string name,params object[] args)
  {
   var method=instance.GetType().GetMethods(BindingFlags.Instance|BindingFlags.NonPublic).FirstOrDefault(x=>x.Name==name&&x.GetParameters().Length==args.Length);if(method==null)throw new MissingMethodException(instance.GetType().FullName,name);method.Invoke(instance,args);Application.DoEvents();
  }
  /// <summary>
  /// A failing condition throws with the "F07 UI: " prefix and ends the whole run. A passing one
  /// appends its label, so a label appears once for each size at which its check runs.
  /// </summary>
  static void Check(List<string> checks,bool condition,string label){if(!condition)throw new InvalidOperationException("F07 UI: "+label+".");checks.Add(label);}
 }
}
