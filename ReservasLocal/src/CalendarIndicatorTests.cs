/*
 * Runs an end-to-end check of calendar-event warnings on reservation grids against a new SQLite
 * store. It commits a synthetic report with a Next 60 Days sheet and a Modified Yesterday sheet,
 * and saves four calendar events. It then opens the real MainForm with a fixed clock and drives it
 * through reflection on private fields and methods. Pump follows each UI change so that layout,
 * painting and handlers run before anything is inspected. Check throws with its Spanish label at
 * the first failure, so a returned dictionary means every check passed. A text snapshot taken
 * before the UI work is compared at the end to show that reservations were not changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ReservasLocal {
    public static class CalendarIndicatorTests {
        /// <summary>
        /// Serves both as the batch reference date and as the form's clock, so every date-relative
        /// result in the form is fixed.
        /// </summary>
        static readonly DateTime Day=new DateTime(2026,12,6);
        public static Dictionary<string,object> Run(string catalogPath,string dataDir){
            Directory.CreateDirectory(dataDir);string dbPath=Path.Combine(dataDir,"calendar-reservations.sqlite");
            // An existing database could hold events or reservations that would change the
            // expected tooltips, so only a new directory is accepted.
            if(File.Exists(dbPath))throw new IOException("La prueba requiere un directorio nuevo.");
            var checks=new List<string>();
            using(var store=new Store(dbPath)){
                // Pickups are placed around the events. DEMO-001 is Dec 8 at 23:59:59, inside both
                // Dec 7–9 and Dec 8. DEMO-002 is Dec 6, so only its return (pickup + 3 = Dec 9)
                // falls in an event. DEMO-003 is Dec 9, the inclusive end. DEMO-004 is Jan 1 2027,
                // inside the year-crossing event. DEMO-005 is Dec 8 2027, where only the annual
                // rule recurs. DEMO-006 is Dec 8 2025, a year before the anchor.
                var n=new[]{Row(1,new DateTime(2026,12,8,23,59,59)),Row(2,Day),Row(3,new DateTime(2026,12,9)),Row(4,new DateTime(2027,1,1)),Row(5,new DateTime(2027,12,8)),Row(6,new DateTime(2025,12,8))}.ToList();
                // These reuse the ids DEMO-001 and DEMO-002 with different pickups. DEMO-001 on
                // Dec 24 falls in Navidad, which is how the activity view is told apart from Next
                // 60.
                var m=new[]{Row(1,new DateTime(2026,12,24)),Row(2,Day)}.ToList();
                // Row defaults the sheet to "Next 60 Days", so these rows are relabelled to match
                // the Modified batch.
                foreach(var row in m)row.SourceSheet="Modified Yesterday";
                const string file="F12-synthetic.xlsx";string hash=CoreCodec.Hash(file);
                var batch=new ReportBatch{FileName=file,FileHash=hash,Next60=new ImportBatch{FileName=file,FileHash=hash,Sheet="Next 60 Days",Rows=n},ModifiedPresent=true,Modified=new ImportBatch{FileName=file,FileHash=hash,Sheet="Modified Yesterday",Rows=m}};
                // The reference date is set before committing, so the report is anchored to the
                // same day the form's clock returns.
                batch.SetReferenceDate(Day);var preview=store.CommitReport(batch);
                Check(checks,preview.CanCommit&&preview.Next60Count==6&&preview.ModifiedCount==2,"lote sintético real conserva snapshots separados");
                var before=Snapshot(store,preview.ReportId);
                // The saved events are kept because later edits and deletes need their Id and
                // current Revision.
                var caacupe=store.SaveCalendarEvent(Event("Virgen de Caacupé",new DateTime(2026,12,7),new DateTime(2026,12,9),true));
                var coincidence=store.SaveCalendarEvent(Event("Evento coincidente",new DateTime(2026,12,8),new DateTime(2026,12,8),false));
                var christmas=store.SaveCalendarEvent(Event("Navidad",new DateTime(2026,12,23),new DateTime(2026,12,25),true));
                store.SaveCalendarEvent(Event("Año Nuevo",new DateTime(2026,12,31),new DateTime(2027,1,1),true));
                using(var form=new MainForm(store,new Catalog(catalogPath),dbPath,()=>Day)){
                    form.Show();Pump(form);
                    // Field reads private members by exact name, so renaming these fields in
                    // MainForm breaks the test here.
                    var grid=Field<DataGridView>(form,"grid");var indicator=Field<CalendarEventIndicator>(form,"calendarEventIndicator");
                    Check(checks,indicator.GetTooltip("DEMO-001").Contains("Virgen de Caacupé")&&indicator.GetTooltip("DEMO-001").Contains("Evento coincidente"),
                        "coincidencias múltiples aparecen en Próximos 60 incluyendo retiro al final del día");
                    Check(checks,indicator.GetTooltip("DEMO-002")==""&&indicator.GetTooltip("DEMO-006")=="","sólo Devolución coincidente y año previo al ancla no avisan");
                    Check(checks,indicator.GetTooltip("DEMO-003").Contains("09/12/2026"),"extremo final inclusivo");
                    Check(checks,indicator.GetTooltip("DEMO-004").Contains("31/12/2026")&&indicator.GetTooltip("DEMO-004").Contains("01/01/2027"),"tooltip del cruce de año presenta ocurrencia completa");
                    Check(checks,indicator.GetTooltip("DEMO-005").Contains("07/12/2027")&&!indicator.GetTooltip("DEMO-005").Contains("Evento coincidente"),
                        "recurrencia futura y evento único se distinguen");
                    // Only six columns are left visible, with Retiro 200 wide. The formatted text
                    // is captured before the copy and formatting checks compare against it.
                    VisibleColumns(grid);Pump(form);var first=Find(grid,"DEMO-001");var cell=first.Cells["Retiro"];string formatted=Convert.ToString(cell.FormattedValue);
                    // The event args are built through reflection, including non-public
                    // constructors, so the form's real tooltip handler can be driven without a
                    // mouse hover.
                    var tipEvent=(DataGridViewCellToolTipTextNeededEventArgs)Activator.CreateInstance(
                        typeof(DataGridViewCellToolTipTextNeededEventArgs),
                        BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,null,new object[]{cell.ColumnIndex,cell.RowIndex,""},
                        System.Globalization.CultureInfo.InvariantCulture);
                    // Calling the grid's protected OnCellToolTipTextNeeded raises the event, and
                    // subscribed handlers fill ToolTipText.
                    var tipHandler=typeof(DataGridView).GetMethod("OnCellToolTipTextNeeded",BindingFlags.Instance|BindingFlags.NonPublic,null,
                        new[]{typeof(DataGridViewCellToolTipTextNeededEventArgs)},null);
                    tipHandler.Invoke(grid,new object[]{tipEvent});
                    Check(checks,tipEvent.ToolTipText.Contains("Virgen de Caacupé")&&tipEvent.ToolTipText.Contains("Mayor demanda")&&
                        tipEvent.ToolTipText.Contains("informativo"),"handler real de tooltip de Retiro muestra nombre, rango, nota e intención");
                    // Only this cell is selected, so the clipboard text holds just its displayed
                    // value.
                    grid.ClearSelection();cell.Selected=true;grid.CurrentCell=cell;string copied=Convert.ToString(grid.GetClipboardContent().GetData(DataFormats.UnicodeText));
                    Check(checks,copied.Contains(formatted)&&!copied.Contains("Caacupé")&&!copied.Contains("!"),"copiar Retiro conserva sólo fecha y hora sin añadir el aviso al valor");
                    var calendarPng=Path.Combine(dataDir,"avisos-grid.png");Capture(grid,calendarPng);
                    // DEMO-002 must show no amber because its only match is on the return date,
                    // not the pickup.
                    Check(checks,CountAmber(grid,calendarPng,"DEMO-001")>10&&CountAmber(grid,calendarPng,"DEMO-002")==0,"pintado real muestra círculo ámbar sólo en retiro coincidente");
                    // One formatting pass plus eight more, then a tenth compared with the first.
                    // If a handler added icon padding on every pass, Left would grow.
                    int left=Formatting(grid,cell).CellStyle.Padding.Left;for(int i=0;i<8;i++)Formatting(grid,cell);
                    var repeated=Formatting(grid,cell);
                    Check(checks,repeated.CellStyle.Padding.Left==left&&repeated.CellStyle.Font.Underline&&repeated.CellStyle.BackColor==Color.FromArgb(232,244,252),
                        "espacio del icono no se acumula y conserva subrayado/estado");
                    // The Retiro value must stay the DateTime from the first Next 60 row.
                    Check(checks,Convert.ToString(cell.FormattedValue)==formatted&&(DateTime)cell.Value==n[0].Pickup.Value,"el indicador no altera texto formateado ni fecha subyacente");
                    form.SaveScreenshot(Path.Combine(dataDir,"reservas-calendario.png"));
                    // Hiding, reshowing, moving Retiro to the first position and widening it must
                    // not change which reservation a warning belongs to.
                    grid.Columns["Retiro"].Visible=false;Pump(form);
                    grid.Columns["Retiro"].Visible=true;
                    grid.Columns["Retiro"].DisplayIndex=0;grid.Columns["Retiro"].Width=220;Pump(form);
                    Check(checks,grid.Columns["Retiro"].DisplayIndex==0&&indicator.GetTooltip("DEMO-001").Contains("Caacupé"),
                        "ocultar y reordenar Retiro conserva asociación por reserva");
                    // Call finds a private method by name and argument count; two overloads with
                    // the same count would make Single throw.
                    Call(form,"NavigateTo","activity");Pump(form);
                    Check(checks,indicator.GetTooltip("DEMO-001").Contains("Navidad")&&!indicator.GetTooltip("DEMO-001").Contains("Caacupé"),
                        "Modified usa su propio retiro aunque comparta identidad con Próximos 60");
                    // Index 1 turns on product grouping. Group header rows have no reservation id,
                    // so the tooltip for "" must be empty.
                    Field<ComboBox>(form,"reservationGrouping").SelectedIndex=1;Pump(form);
                    Check(checks,grid.Rows.Cast<DataGridViewRow>().Any(ReservationProductGrouping.IsGroupRow)&&indicator.GetTooltip("")=="",
                        "agrupación conserva encabezados sin avisos");
                    Call(form,"NavigateTo","cumulative");Pump(form);
                    Check(checks,indicator.GetTooltip("DEMO-001").Contains("Caacupé")&&!indicator.GetTooltip("DEMO-001").Contains("Navidad"),
                        "Acumulada mantiene su fecha propia y coincidencias");
                    Call(form,"NavigateTo","calendar");Pump(form);
                    Check(checks,Field<TabControl>(form,"tabs").SelectedTab.Text=="Calendario"&&Field<string>(form,"activeRoute")=="calendar",
                        "navegación real abre Calendario");
                    var view=Field<CalendarView>(form,"calendarView");
                    // Saved-event rows are matched by the CalendarEvent in their Tag, not by
                    // position.
                    var calendarRow=view.SavedEventsForTests.Rows.Cast<DataGridViewRow>().Single(r=>((CalendarEvent)r.Tag).Id==caacupe.Id);
                    view.SavedEventsForTests.CurrentCell=calendarRow.Cells[0];view.EditEventButtonForTests.PerformClick();Pump(form);
                    form.SaveScreenshot(Path.Combine(dataDir,"calendario-integrado.png"));
                    // Descendants walks controls depth-first in pre-order, so the list follows the
                    // menu's control order.
                    var items=Descendants(Field<NavigationMenu>(form,"navigation")).OfType<Button>().Where(b=>b.Name.StartsWith("nav-",StringComparison.Ordinal)).Select(b=>b.Name).ToList();
                    Check(checks,items.IndexOf("nav-calendar")==items.IndexOf("nav-floors")+1&&items.IndexOf("nav-imports")==items.IndexOf("nav-calendar")+1,
                        "Calendario está después de Pisos y antes de Importaciones");
                    // Saving returns the event with its new Revision. Reassigning keeps the later
                    // delete on the current revision.
                    caacupe.Name="Caacupé actualizado";caacupe=store.SaveCalendarEvent(caacupe);
                    store.DeleteCalendarEvent(coincidence.Id,coincidence.Revision);
                    Call(form,"NavigateTo","next60");Pump(form);
                    Check(checks,indicator.GetTooltip("DEMO-001").Contains("actualizado")&&!indicator.GetTooltip("DEMO-001").Contains("coincidente"),"volver a reservas refresca ediciones y eliminaciones persistidas");
                    // The search timer is stopped so a delayed search can't fire later; filtering
                    // is applied directly instead.
                    var search=Field<TextBox>(form,"search");search.Text="DEMO-005";Field<System.Windows.Forms.Timer>(form,"searchTimer").Stop();
                    Call(form,"ApplyFilters");Pump(form);
                    Check(checks,grid.Rows.Count==1&&indicator.GetTooltip("DEMO-005").Contains("2027")&&indicator.GetTooltip("DEMO-001")=="","filtrar no deja avisos de filas que ya no están en la página");
                    search.Text="";Field<System.Windows.Forms.Timer>(form,"searchTimer").Stop();Call(form,"ApplyFilters");Pump(form);
                    // A left click on the Retiro header (row index -1) goes through the protected
                    // handler, so the grid's sort runs as for a user click.
                    var sortHandler=typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick",BindingFlags.Instance|BindingFlags.NonPublic,null,
                        new[]{typeof(DataGridViewCellMouseEventArgs)},null);
                    sortHandler.Invoke(grid,new object[]{new DataGridViewCellMouseEventArgs(grid.Columns["Retiro"].Index,-1,5,5,new MouseEventArgs(MouseButtons.Left,1,5,5,0))});Pump(form);
                    // Six non-group rows means sorting kept every Next 60 reservation.
                    Check(checks,indicator.GetTooltip("DEMO-005").Contains("2027")&&grid.Rows.Cast<DataGridViewRow>().Count(r=>!ReservationProductGrouping.IsGroupRow(r))==6,
                        "ordenar por Retiro mantiene asociaciones y conteo");
                    // The delete goes around the UI, so the form is told to reload events
                    // explicitly.
                    store.DeleteCalendarEvent(caacupe.Id,caacupe.Revision);Call(form,"RefreshCalendarEvents");Pump(form);
                    // Removing the annual rule must clear both the 2026 match on DEMO-001 and the
                    // 2027 recurrence on DEMO-005.
                    Check(checks,indicator.GetTooltip("DEMO-001")==""&&indicator.GetTooltip("DEMO-005")=="","eliminar regla anual quita avisos actuales y futuros");
                    Call(form,"NavigateTo","calendar");Pump(form);
                    view=Field<CalendarView>(form,"calendarView");
                    var christmasRow=view.SavedEventsForTests.Rows.Cast<DataGridViewRow>().Single(r=>((CalendarEvent)r.Tag).Id==christmas.Id);
                    view.SavedEventsForTests.CurrentCell=christmasRow.Cells[0];view.EditEventButtonForTests.PerformClick();Pump(form);
                    Check(checks,view.NameInputForTests.Text=="Navidad"&&!view.HasUnsavedChangesForTests,
                        "editor limpio conserva la regla elegida antes de restaurar");
                    string backupPath=Path.Combine(dataDir,"respaldo-otra-edicion.sqlite");
                    store.Backup(backupPath);
                    // Only the name changes in the backup copy, so Id and Revision still equal
                    // those loaded in the editor.
                    using(var otherBackup=new NativeDatabase(backupPath,false)){otherBackup.Exec("UPDATE calendar_events SET name=? WHERE id=?","Navidad restaurada",christmas.Id);}
                    // Restore must replace the clean editor's text even though the identity and
                    // revision look unchanged.
                    Check(checks,form.RestoreClientBackup(backupPath)&&view.NameInputForTests.Text=="Navidad restaurada",
                        "restaurar desde MainForm reemplaza editor limpio aunque Id/Revision coincidan");
                    // Saving after the restore must write the restored name, not the text held
                    // before the restore.
                    view.SaveButtonForTests.PerformClick();Pump(form);
                    Check(checks,store.GetCalendarEvents().Single(e=>e.Id==christmas.Id).Name=="Navidad restaurada",
                        "guardar tras restaurar no reintroduce el texto de la base anterior");
                    // The form is closed and the queue pumped inside the using block. Pump skips
                    // layout once the form is disposed.
                    form.Close();Pump(form);
                }
                // String equality of the full snapshot catches any change to stored or report
                // reservations.
                Check(checks,Snapshot(store,preview.ReportId)==before,"uso de calendario y avisos no modifica reservas ni snapshots");
                // The shareable configuration must not contain an event name or the shared note
                // text.
                string shared=ClientConfigurationService.Encode(new ClientConfigurationService(store,new Catalog(catalogPath)).Export(96f));
                Check(checks,!shared.Contains("Navidad")&&!shared.Contains("Mayor demanda"),"el calendario local no se publica en el archivo de configuración compartible");
            }
            // "passed" is always true here because any failed check has already thrown.
            return new Dictionary<string,object> {{"passed",true},{"checks",checks},{"count",checks.Count}};
        }
        /// <summary>
        /// Every event gets the same note, which the tooltip check finds by "Mayor demanda".
        /// </summary>
        static CalendarEvent Event(string name,DateTime from,DateTime to,bool annual)=>new CalendarEvent
            {Name=name,StartDate=from,EndDate=to,RepeatAnnually=annual,Note="Mayor demanda por la festividad."};
        /// <summary>
        /// Ids come out as DEMO-001 to DEMO-006 through D3 formatting. Returns are pickup + 3 days
        /// and SourceRow is id + 1. Row 3 is Cancelled and row 1 alone has a member number.
        /// </summary>
        static Reservation Row(int id,DateTime pickup)=>new Reservation
            {Id="DEMO-"+id.ToString("D3"),Brand="Synthetic",ProductCode="PF5PY",ProductDescription="SYNTHETIC",VehicleClass="ECAR",Currency="USD",
             Days=3,SeatPrice=300,TotalPrice=330,Pickup=pickup,ReturnDate=pickup.AddDays(3),SourceFile="F12-synthetic.xlsx",SourceSheet="Next 60 Days",
             SourceRow=id+1,Raw=new Dictionary<string,string>{{"Reservation#","DEMO-"+id.ToString("D3")},{"Prod Code","PF5PY"},
                 {"Status Desc",id==3?"Cancelled":"Confirmed"},{"Member Num",id==1?"000123":""}}};
        /// <summary>
        /// Stored reservations, then Next 60 snapshots, then Modified snapshots are joined in a
        /// fixed order, so equal strings mean equal data.
        /// </summary>
        static string Snapshot(Store store,long id)=>string.Join("\n",store.GetReservations().Select(CoreCodec.Encode)
            .Concat(store.GetReportReservations(id,"Next60Days").Select(ReportSnapshotCodec.Encode))
            .Concat(store.GetReportReservations(id,"ModifiedYesterday").Select(ReportSnapshotCodec.Encode)));
        static IEnumerable<Control> Descendants(Control c)=>c.Controls.Cast<Control>().SelectMany(x=>new[]{x}.Concat(Descendants(x)));
        /// <summary>
        /// A name missing from the grid makes the indexer fail. Date columns get 200 width, the
        /// others 130.
        /// </summary>
        static void VisibleColumns(DataGridView grid){
            string[] names={"Reserva","Retiro","Devolución","Seat Price","Total Price","Estado"};
            foreach(DataGridViewColumn column in grid.Columns)column.Visible=names.Contains(column.Name);
            for(int i=0;i<names.Length;i++){grid.Columns[names[i]].DisplayIndex=i;grid.Columns[names[i]].Width=names[i]=="Retiro"||names[i]=="Devolución"?200:130;}
        }
        /// <summary>
        /// Each call starts from a clone of the cell's inherited style, so any growth across calls
        /// comes from the handler and not from reused args.
        /// </summary>
        static DataGridViewCellFormattingEventArgs Formatting(DataGridView grid,DataGridViewCell cell){
            var args=new DataGridViewCellFormattingEventArgs(cell.ColumnIndex,cell.RowIndex,cell.Value,cell.ValueType,cell.InheritedStyle.Clone());
            var handler=typeof(DataGridView).GetMethod("OnCellFormatting",BindingFlags.Instance|BindingFlags.NonPublic,null,
                new[]{typeof(DataGridViewCellFormattingEventArgs)},null);
            handler.Invoke(grid,new object[]{args});return args;
        }
        /// <summary>
        /// The control is drawn off-screen at its full size and saved as an image for pixel checks.
        /// </summary>
        static void Capture(Control c,string path){using(var bitmap=new Bitmap(c.Width,c.Height)){c.DrawToBitmap(bitmap,new Rectangle(Point.Empty,c.Size));bitmap.Save(path);}}
        static int CountAmber(DataGridView grid,string path,string id){
            var row=Find(grid,id);var r=grid.GetCellDisplayRectangle(grid.Columns["Retiro"].Index,row.Index,true);
            // The Retiro cell rectangle, cut to its visible part, is clamped to the bitmap. Only
            // pixels exactly equal to CalendarEventIndicator.Amber are counted.
            using(var bitmap=new Bitmap(path)){int count=0;for(int y=Math.Max(0,r.Top);y<Math.Min(bitmap.Height,r.Bottom);y++)for(int x=Math.Max(0,r.Left);x<Math.Min(bitmap.Width,r.Right);x++){var p=bitmap.GetPixel(x,y);if(p.ToArgb()==CalendarEventIndicator.Amber.ToArgb())count++;}return count;}
        }
        /// <summary>
        /// Group header rows are skipped. First throws if no row shows that id.
        /// </summary>
        static DataGridViewRow Find(DataGridView grid,string id)=>grid.Rows.Cast<DataGridViewRow>().First(
            r=>!ReservationProductGrouping.IsGroupRow(r)&&Convert.ToString(r.Cells["Reserva"].Value)==id);
        /// <summary>
        /// Only non-public instance fields are found, so a public or missing field causes a null
        /// dereference.
        /// </summary>
        static T Field<T>(object target,string name)=>(T)target.GetType().GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).GetValue(target);
        static object Call(object target,string method,params object[] args)=>
            target.GetType().GetMethods(BindingFlags.Instance|BindingFlags.NonPublic).Single(m=>m.Name==method&&m.GetParameters().Length==args.Length).Invoke(target,args);
        /// <summary>
        /// Events are processed before and after a forced layout and repaint, so queued work from
        /// the change has finished.
        /// </summary>
        static void Pump(Control control) { Application.DoEvents(); if (!control.IsDisposed) { control.PerformLayout(); control.Refresh(); } Application.DoEvents(); }
        /// <summary>
        /// Labels are recorded only after passing, so checks lists exactly the checks that
        /// succeeded, in order.
        /// </summary>
        static void Check(List<string> checks,bool value,string label){if(!value)throw new InvalidOperationException(label);checks.Add(label);}
    }
}
