/*
 * Drives a real, shown MainForm against a fresh SQLite store seeded with two reservations, and
 * checks the inclusions panel, the reservation card, the footer coverage buttons, read-only
 * checkboxes, small-window scrolling and the glossary. Private fields and methods are reached
 * through reflection (Field, Call, InvokeGridEvent), and native Win32 messages imitate mouse and
 * keyboard input. After each simulated action, Pump flushes the message queue and layout so the
 * next Check reads settled controls. Check throws on the first failing condition, so Run returns
 * its dictionary only when every check has passed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ReservasLocal;

namespace ReservasLocal {
 public static class ReservationCoverageDetailTests {
  /// <summary>
  /// Fixed day used both as the form's clock and as the base for the seeded pickup and return
  /// dates, so date-dependent output stays the same on every run.
  /// </summary>
  static readonly DateTime Day = new DateTime(2026, 10, 5);
  /// <summary>
  /// Sends a message synchronously to the control's window procedure, so input goes through the
  /// native path rather than the WinForms helper methods.
  /// </summary>
  [DllImport("user32.dll", CharSet=CharSet.Auto)] private static extern IntPtr SendMessage(IntPtr hwnd,int message,IntPtr wParam,IntPtr lParam);
  const int WmLButtonDown=0x0201, WmLButtonUp=0x0202, WmKeyDown=0x0100, WmChar=0x0102, WmKeyUp=0x0101;
  const int MkLButton=1, VkSpace=0x20;

  /// <summary>
  /// Every step depends on the one before it, because the form keeps its current selection between
  /// steps. Checks that pass add their message to the returned list.
  /// </summary>
  public static Dictionary<string,object> Run(string catalogPath,string dataDir){
   var checks=new List<string>(); Directory.CreateDirectory(dataDir);
   string dbPath=Path.Combine(dataDir,"reservation-coverage-detail.sqlite");
   // An existing file would mix earlier data into the counts and lookups, so the run stops instead
   // of reusing it.
   if(File.Exists(dbPath)) throw new IOException("La prueba de ficha de inclusiones requiere una base nueva.");
   var catalog=new Catalog(catalogPath);
   using(var store=new Store(dbPath)){
    Seed(store,catalog);
    var configurations=new ClientConfigurationService(store,catalog);
    // The clock delegate always returns Day, which makes the rendered reservation text
    // predictable.
    using(var form=new MainForm(store,catalog,dbPath,()=>Day)){
     Show(form); Call(form,"NavigateTo","cumulative");
     var grid=Field<DataGridView>(form,"grid"); var split=Field<SplitContainer>(form,"split");
     var tabs=Field<TabControl>(form,"reservationDetailTabs"); var summary=Field<ReservationCoverageSummary>(form,"reservationCoverageSummary");
     var detail=Field<RichTextBox>(form,"detail"); ClickProduct(grid,"F08-PF"); Pump(form);
     var checkBoxes=Field<Dictionary<string,CheckBox>>(summary,"checks");
     var states=Field<Dictionary<string,Label>>(summary,"states");
     var buttons=Field<FlowLayoutPanel>(form,"termButtons"); var mainTabs=Field<TabControl>(form,"tabs");
     Check(checks,!split.Panel2Collapsed && tabs.TabPages.Count==2 && tabs.SelectedTab.Text=="Inclusiones" && tabs.TabPages[1].Text=="Reserva" && summary.CurrentPrefix=="PF" && summary.CurrentReservationId=="F08-PF","clic en Producto abre Inclusiones e identifica la reserva seleccionada");
     Check(checks,checkBoxes["CDW"].Checked && checkBoxes["TPL"].Checked && checkBoxes["DP"].Checked && !checkBoxes["RSP"].Checked && states["CDW"].Text=="Incluida" && states["RSP"].Text=="Por confirmar" && !states.Values.Any(label=>label.Text.IndexOf("evidencia",StringComparison.OrdinalIgnoreCase)>=0),"PF muestra estados breves sin texto de evidencia");
     Check(checks,checkBoxes.Values.All(box=>!box.AutoCheck && !box.TabStop && box.Enabled),"el checklist permanece legible y bloqueado frente a foco, mouse y teclado");
     Check(checks,ButtonTexts(buttons).SetEquals(new[]{"CDW","TPL","DP"}) && FindButton(buttons,"Glosario")==null,"el pie muestra únicamente inclusiones efectivas del producto");
     var reservation=store.GetReservations().Single(row=>row.Id=="F08-PF"); var indicator=Field<SeatPriceIndicator>(form,"seatPriceIndicator");
     // The expected card is built with the same helper and inputs the form uses, so the comparison
     // covers content and layout without hard-coding the text.
     string expectedReservation=ReservationCardText.Summary(reservation,catalog.IncludedCoverages(reservation.Prefix),indicator.GetComparison(reservation.Id));
     Check(checks,detail.ReadOnly && NormalizeLineEndings(detail.Text)==NormalizeLineEndings(expectedReservation) && detail.Text.Contains("RESERVA F08-PF") && detail.Text.Contains("Producto: PF5PY") && detail.Text.Contains("Seat Price:") && detail.Text.Contains("Total:") && !ContainsSourceMaterial(detail.Text),"Reserva conserva el mismo RichTextBox de sólo lectura con datos breves del registro, sin evidencia ni procedencia");
     tabs.SelectedTab=tabs.TabPages[1];
     // The Reserva tab must host the same RichTextBox instance as its first control, not a copy.
     Check(checks,ReferenceEquals(detail,tabs.TabPages[1].Controls[0]) && NormalizeLineEndings(detail.Text)==NormalizeLineEndings(expectedReservation),"la pestaña Reserva conserva el control y el resumen breve de la reserva");
     var tpl=FindButton(buttons,"TPL") ?? throw new InvalidOperationException("No aparece el botón TPL del prefijo PF.");
     tpl.PerformClick(); Pump(form); string tplText=catalog.GlossaryText("TPL");
     Check(checks,mainTabs.SelectedIndex==1 && tabs.SelectedTab.Text=="Inclusiones" && summary.CoverageDetailsText==tplText && !ContainsSourceMaterial(summary.CoverageDetailsText),"TPL explica qué cubre dentro de Inclusiones y la pantalla permanece en Reservas");
     ClickProduct(grid,"F08-AW"); Pump(form);
     Check(checks,summary.CurrentPrefix=="AW" && summary.CoverageDetailsText=="" && detail.Text.Contains("RESERVA F08-AW") && !detail.Text.Contains("F08-PF"),"cambiar de reserva actualiza sus datos y borra la explicación anterior");
     // Copies each loaded option into a new object, hides TAX, appends GPS and saves the list,
     // then limits product AW to CDW and GPS. The refresh below must then update the reservation
     // that is already open.
     var initial=configurations.Load();
     var aw=initial.Options.Select(option=>new ClientCoverageOption{Code=option.Code,Hidden=option.Hidden}).ToList();
     var hiddenTax=aw.First(option=>string.Equals(option.Code,"TAX",StringComparison.OrdinalIgnoreCase)); hiddenTax.Hidden=true;
     aw.Add(new ClientCoverageOption{Code="GPS"}); configurations.SaveOptions(aw);
     configurations.SaveProduct("AW",new[]{"CDW","GPS"});
     Call(form,"RefreshClientConfiguration"); Pump(form);
     // Fetched again after the refresh, so the checks read whatever dictionaries the summary holds
     // now.
     checkBoxes=Field<Dictionary<string,CheckBox>>(summary,"checks"); states=Field<Dictionary<string,Label>>(summary,"states");
     Check(checks,summary.CurrentPrefix=="AW" && checkBoxes.ContainsKey("GPS") && checkBoxes["GPS"].Checked && checkBoxes["CDW"].Checked && !checkBoxes["KM LIBRE"].Checked && !checkBoxes.ContainsKey("TAX") && states["GPS"].Text=="Incluida" && states["KM LIBRE"].Text=="No seleccionada","guardar opciones actualiza la reserva abierta, incluye GPS, oculta TAX y conserva estados concisos");
     Check(checks,ButtonTexts(buttons).SetEquals(new[]{"CDW","GPS"}),"los botones del pie reflejan sólo CDW y GPS seleccionados para AW");
     var cdwButton=FindButton(buttons,"CDW") ?? throw new InvalidOperationException("No aparece el botón CDW de inclusiones efectivas.");
     cdwButton.PerformClick(); Pump(form);
     Check(checks,mainTabs.SelectedIndex==1 && tabs.SelectedTab.Text=="Inclusiones" && summary.CoverageDetailsText==catalog.GlossaryText("CDW"),"la explicación de CDW aparece inline sin salir de Reservas");
     var gps=checkBoxes["GPS"];
     // Preferences and per-reservation prices are captured before the simulated input, so any
     // write caused by the checkbox would show up as a difference.
     var preferencesBeforeClick=PreferencesSnapshot(store);
     var reservationsBeforeClick=store.GetReservations().ToDictionary(row=>row.Id,row=>Tuple.Create(row.SeatPrice,row.TotalPrice),StringComparer.Ordinal);
     // A native click and then a space key press are sent to a checkbox with AutoCheck off. The
     // check below requires that it stays checked and that nothing was persisted.
     SendNativeClick(gps);
     SendNativeSpace(gps);
     Pump(form);
     bool pricesUnchanged=store.GetReservations().Count==reservationsBeforeClick.Count && store.GetReservations().All(row=>reservationsBeforeClick.ContainsKey(row.Id) && reservationsBeforeClick[row.Id].Item1==row.SeatPrice && reservationsBeforeClick[row.Id].Item2==row.TotalPrice);
     Check(checks,gps.Checked && PreferencesEqual(preferencesBeforeClick,PreferencesSnapshot(store)) && pricesUnchanged,"click y espacio no cambian inclusiones guardadas, precios ni registros de la reserva");
     ClickProduct(grid,"F08-PF"); Pump(form);
     checkBoxes=Field<Dictionary<string,CheckBox>>(summary,"checks");
     Check(checks,summary.CurrentPrefix=="PF" && checkBoxes["CDW"].Checked && checkBoxes.ContainsKey("GPS") && !checkBoxes["GPS"].Checked && summary.CoverageDetailsText=="" && detail.Text.Contains("RESERVA F08-PF"),"cambiar a PF limpia detalles y muestra GPS global desmarcado sin evidencia");
     ClickProduct(grid,"F08-AW"); Pump(form);
     cdwButton=FindButton(buttons,"CDW");
     cdwButton.PerformClick(); Pump(form);
     // With graphics.DpiY at 96, the factor is 168/96 = 1.75 and the expected size is 1512/96 =
     // 15.75 pt. The check therefore passes only if the form font started at 9 pt, since 9 × 168 =
     // 1512.
     float dpi;using(var graphics=form.CreateGraphics())dpi=graphics.DpiY;
     float largeScreenPoints=1512f/dpi;
     ScaleControlFonts(form,168f/dpi);
     // MinimumSize is lowered before the bounds are set, so the 1093x574 size is not raised by a
     // larger minimum.
     form.MinimumSize=new Size(640,400); form.Bounds=new Rectangle(10,10,1093,574); Pump(form);
     float scale=SmallScreenLayout.ContentScale(form);
     Check(checks,Math.Abs(form.Font.Size-largeScreenPoints)<.05f && Math.Abs(scale-1.4f)<.03f && form.Width==1093 && form.Height==574,"la vista se representa en 1093x574 con fuente de "+form.Font.Size.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture)+" pt, equivalente tipográfico a 175%");
     var close=FindButton(form,"Cerrar ficha");
     cdwButton=FindButton(buttons,"CDW");
     var viewport=FindViewport(form);
     if(close==null || cdwButton==null || viewport==null) throw new InvalidOperationException("No se encontraron las acciones accesibles de la ficha.");
     // The first screenshot is taken before any scrolling, and the second one after both targets
     // have been scrolled into view.
     form.SaveScreenshot(Path.Combine(dataDir,"reservation-coverage-detail.png"));
     ScrollIntoView(viewport,close);
     Check(checks,IsWithinViewport(close,viewport),"Cerrar ficha queda alcanzable con desplazamiento en ventana pequeña");
     buttons.ScrollControlIntoView(cdwButton); ScrollIntoView(viewport,cdwButton);
     bool coverageButtonVisible=IsWithinViewport(cdwButton,viewport);
     // The layout dump is written only on failure, just before Check throws, so it lists the
     // button's ancestor chain with screen bounds.
     if(!coverageButtonVisible) File.WriteAllText(Path.Combine(dataDir,"reservation-coverage-detail-layout.txt"),DescribeBounds(cdwButton,buttons,viewport));
     Check(checks,coverageButtonVisible,"un botón de inclusión efectiva queda alcanzable con desplazamiento en ventana pequeña");
     form.SaveScreenshot(Path.Combine(dataDir,"reservation-coverage-detail-reachable.png"));
     close.PerformClick(); Pump(form);
     Check(checks,split.Panel2Collapsed,"Cerrar ficha conserva su acción en el panel de consulta");
     ClickProduct(grid,"F08-AW"); Pump(form);
     cdwButton=FindButton(buttons,"CDW");
     cdwButton.PerformClick();Pump(form);
     Check(checks,mainTabs.SelectedIndex==1 && tabs.SelectedTab.Text=="Inclusiones" && summary.CoverageDetailsText==catalog.GlossaryText("CDW"),"el botón del pie abre la explicación inline dentro de la sección Reservas");
     // The search text matches no reservation, so the filter leaves no row selected. Card, summary
     // and footer buttons must then all be empty.
     var search=Field<TextBox>(form,"search"); search.Text="NO-RESERVA-SINTETICA"; Call(form,"ApplyFilters",false);
     Check(checks,detail.Text=="" && summary.CurrentPrefix==null && summary.CoverageDetailsText=="" && buttons.Controls.Count==0,"sin reserva por filtros se limpian resumen, explicación y botones");
     Call(form,"OpenGlossary","TPL"); Pump(form);
     var terms=Field<DataGridView>(form,"terms"); var glossaryDetail=Field<RichTextBox>(form,"glossaryDetail");
     Check(checks,terms.Columns.Count==2 && terms.Columns.Contains("Sigla") && terms.Columns.Contains("Nombre") && !terms.Columns.Contains("Estado"),"el glosario general omite los estados técnicos");
     Check(checks,glossaryDetail.Visible && glossaryDetail.IsHandleCreated && glossaryDetail.ReadOnly && glossaryDetail.ClientSize.Width>0 && glossaryDetail.ClientSize.Height>0 && glossaryDetail.Text.Contains("Responsabilidad por daños") && !ContainsSourceMaterial(glossaryDetail.Text),"el glosario presenta la definición breve en un control visible sin fuentes ni evidencias");
     form.Close();
    }
   }
   return new Dictionary<string,object>{{"passed",true},{"checks",checks},{"count",checks.Count}};
  }
  /// <summary>
  /// Builds two reservations whose prefix is the first two letters of the product code (PF and AW).
  /// Brand falls back to "Synthetic" when the catalog has no product for that prefix. SourceRow
  /// counts from 2, giving rows 2 and 3.
  /// </summary>
  static void Seed(Store store,Catalog catalog){
   string file="coverage-detail-synthetic.xlsx"; string hash=CoreCodec.Hash(file); var rows=new List<Reservation>();
   foreach(var item in new[]{Tuple.Create("F08-PF","PF5PY"),Tuple.Create("F08-AW","AW5PY")}){
    var product=catalog.Find(item.Item2.Substring(0,2));
    rows.Add(new Reservation{Id=item.Item1,Brand=product==null?"Synthetic":product.Brand,ProductCode=item.Item2,ProductDescription="SYNTHETIC",VehicleClass="ECAR",Currency="USD",Days=5,
     SeatPrice=100m,TotalPrice=500m,Pickup=Day.AddDays(1),ReturnDate=Day.AddDays(6),SourceFile=file,SourceSheet="Next 60 Days",SourceRow=rows.Count+2,
     Raw=new Dictionary<string,string>{{"Reservation#",item.Item1},{"Prod Code",item.Item2},{"Brand Desc",product==null?"Synthetic":product.Brand},{"Days Reserved","5"},{"Seat Price","100"},{"Total Price","500"},{"Currency CD","USD"},{"Status Desc","Confirmed"},{"Member Num","000123"}}});
   }
   var batch=new ReportBatch{FileName=file,FileHash=hash,Next60=new ImportBatch{FileName=file,FileHash=hash,Sheet="Next 60 Days",Rows=rows},ModifiedPresent=false};batch.SetReferenceDate(Day);
   // A batch that the store refuses to commit stops the run here, before any form is created.
   if(!store.CommitReport(batch).CanCommit)throw new InvalidOperationException("No se pudo crear el reporte SQLite sintético de la ficha.");
  }
  static void ClickProduct(DataGridView grid,string reservationId){
   // Rows are matched on the "Reserva" cell text, and the placeholder new row is skipped.
   var row=grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(candidate=>!candidate.IsNewRow && Convert.ToString(candidate.Cells["Reserva"].Value)==reservationId) ?? throw new InvalidOperationException("No se encontró la reserva sintética "+reservationId+".");
   // Setting CurrentCell alone does not raise CellClick, so the protected OnCellClick is invoked
   // directly with the Producto cell's coordinates.
   var cell=row.Cells["Producto"]; grid.CurrentCell=cell; InvokeGridEvent(grid,"OnCellClick",typeof(DataGridViewCellEventArgs),new DataGridViewCellEventArgs(cell.ColumnIndex,cell.RowIndex)); Application.DoEvents();
  }
  static void SendNativeClick(CheckBox check){
   check.Select(); Application.DoEvents();
   // Picks a point inside the box. For example, width 80 and height 20 give x = min(max(5,20),79)
   // = 20 and y = max(2,10) = 10, and the min keeps x below the width even on very narrow boxes.
   var point=new System.Drawing.Point(Math.Min(Math.Max(5,check.Width/4),check.Width-1),Math.Max(2,check.Height/2));
   SendMessage(check.Handle,WmLButtonDown,new IntPtr(MkLButton),MessagePoint(point));
   SendMessage(check.Handle,WmLButtonUp,IntPtr.Zero,MessagePoint(point)); Application.DoEvents();
  }
  static void SendNativeSpace(CheckBox check){
   // Focus is set first because key messages act on the focused control. The sequence is key down,
   // char and key up, in that order, as a real key press produces them.
   check.Focus(); SendMessage(check.Handle,WmKeyDown,new IntPtr(VkSpace),IntPtr.Zero);
   SendMessage(check.Handle,WmChar,new IntPtr(VkSpace),IntPtr.Zero);
   SendMessage(check.Handle,WmKeyUp,new IntPtr(VkSpace),IntPtr.Zero); Application.DoEvents();
  }
  /// <summary>
  /// Packs the client coordinates as mouse messages expect them: y in the high word and x in the
  /// low word. For example, (20,10) gives (10&lt;&lt;16)|20 = 655380.
  /// </summary>
  static IntPtr MessagePoint(System.Drawing.Point point){ return new IntPtr((point.Y<<16)|(point.X&65535)); }
  /// <summary>
  /// CRLF is replaced before lone CR, so "a\r\nb" becomes "a\nb" and not "a\n\nb". Null is treated
  /// as empty.
  /// </summary>
  static string NormalizeLineEndings(string value){ return (value??"").Replace("\r\n","\n").Replace("\r","\n"); }
  /// <summary>
  /// Any listed marker found anywhere, in any letter case, counts as source material.
  /// </summary>
  static bool ContainsSourceMaterial(string value){
   string text=value??""; return new[]{"FUENTES","PROCEDENCIA","Archivo:","TODOS LOS CAMPOS ORIGINALES","EVIDENCIA","según evidencia"}.Any(part=>text.IndexOf(part,StringComparison.OrdinalIgnoreCase)>=0);
  }
  /// <summary>
  /// Only direct Button children are counted. Text comparison ignores case, and duplicate texts
  /// collapse into one entry.
  /// </summary>
  static HashSet<string> ButtonTexts(FlowLayoutPanel panel){
   return new HashSet<string>(panel.Controls.OfType<Button>().Select(button=>button.Text),StringComparer.OrdinalIgnoreCase);
  }
  static Dictionary<string,string> PreferencesSnapshot(Store store){
   return new Dictionary<string,string>(store.ReadClientPreferences(),StringComparer.Ordinal);
  }
  /// <summary>
  /// Counts are equal and every left key exists on the right with an ordinally equal value. Since
  /// keys are unique, this amounts to full equality.
  /// </summary>
  static bool PreferencesEqual(IDictionary<string,string> left,IDictionary<string,string> right){
   return left.Count==right.Count && left.All(pair=>right.ContainsKey(pair.Key) && string.Equals(pair.Value,right[pair.Key],StringComparison.Ordinal));
  }
  /// <summary>
  /// Walks from the runtime type toward its base types and takes the first type that declares the
  /// overload with this argument type. If no type declares it, MissingMethodException is thrown.
  /// </summary>
  static void InvokeGridEvent(DataGridView grid,string name,Type argsType,EventArgs args){
   MethodInfo method=null;
   for(Type type=grid.GetType();type!=null && method==null;type=type.BaseType)
    method=type.GetMethod(name,BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,null,new[]{argsType},null);
   if(method==null) throw new MissingMethodException(typeof(DataGridView).FullName,name);
   method.Invoke(grid,new object[]{args});
  }
  /// <summary>
  /// First, each AutoScroll ancestor up to the viewport scrolls the control into view. Any overflow
  /// still left is then corrected on the viewport itself. AutoScrollPosition reads back negative,
  /// so it is negated before adding. For example, Y = -40 with an overflow of 150 becomes 190.
  /// Results are clamped at 0.
  /// </summary>
  static void ScrollIntoView(SmallScreenViewport viewport,Control control){
   if(control.CanFocus) control.Focus();
   for(Control parent=control.Parent;parent!=null;parent=parent.Parent){
    var scrollable=parent as ScrollableControl;
    if(scrollable!=null && scrollable.AutoScroll){
     scrollable.ScrollControlIntoView(control); Application.DoEvents();
    }
    if(parent==viewport) break;
   }
   var target=control.RectangleToScreen(control.ClientRectangle);
   var area=viewport.RectangleToScreen(viewport.ClientRectangle);
   int dx=target.Right>area.Right ? target.Right-area.Right : (target.Left<area.Left ? target.Left-area.Left : 0);
   int dy=target.Bottom>area.Bottom ? target.Bottom-area.Bottom : (target.Top<area.Top ? target.Top-area.Top : 0);
   if(dx!=0 || dy!=0) viewport.AutoScrollPosition=new System.Drawing.Point(Math.Max(0,-viewport.AutoScrollPosition.X+dx),Math.Max(0,-viewport.AutoScrollPosition.Y+dy));
   control.FindForm().Refresh(); Application.DoEvents();
  }
  static void ScaleControlFonts(Control root,float factor){
   // The delegate is declared as null before it is assigned so that it can call itself, giving a
   // depth-first list that starts with the root.
   var controls=new List<Control>();Action<Control> collect=null;collect=delegate(Control control){controls.Add(control);foreach(Control child in control.Controls)collect(child);};collect(root);
   // All new fonts are computed before any is assigned. A child that inherits its parent's font
   // would otherwise read the already scaled font and be scaled twice.
   var fonts=controls.Select(control=>new Font(control.Font.FontFamily,control.Font.Size*factor,control.Font.Style,control.Font.Unit)).ToList();
   for(int i=0;i<controls.Count;i++)controls[i].Font=fonts[i];
   // The new fonts are owned by this helper and are disposed together with the root control.
   root.Disposed+=delegate{foreach(var font in fonts)font.Dispose();};
  }
  static bool IsWithinViewport(Control control,SmallScreenViewport viewport){
   var window=control.RectangleToScreen(control.ClientRectangle);var area=viewport.RectangleToScreen(viewport.ClientRectangle);
   // Passes only when the control is visible, has a non-empty screen rectangle, and lies entirely
   // inside the viewport's client area.
   return control.Visible && window.Width>0 && window.Height>0 && area.Contains(window);
  }
  static string DescribeBounds(params Control[] controls){
   // For each control, writes one line per ancestor up to the top, followed by a blank line
   // between controls.
   var parts=new List<string>();foreach(var control in controls){for(var current=control;current!=null;current=current.Parent)parts.Add(current.GetType().Name+" "+current.Name+" visible="+current.Visible+" bounds="+current.RectangleToScreen(current.ClientRectangle));parts.Add("");}
   return string.Join(Environment.NewLine,parts);
  }
  static SmallScreenViewport FindViewport(Control root){
   // Depth-first search that returns the root itself when it is a viewport, otherwise the first
   // nested one found.
   var viewport=root as SmallScreenViewport;if(viewport!=null)return viewport;
   foreach(Control child in root.Controls){var nested=FindViewport(child);if(nested!=null)return nested;}return null;
  }
  /// <summary>
  /// Reads a non-public instance field by name on the runtime type. An absent name throws
  /// MissingFieldException, and a type mismatch fails at the cast.
  /// </summary>
  static T Field<T>(object value,string name){FieldInfo field=value.GetType().GetField(name,BindingFlags.Instance|BindingFlags.NonPublic); if(field==null)throw new MissingFieldException(value.GetType().FullName,name); return (T)field.GetValue(value);}
  static Button FindButton(Control root,string text){
   // Exact, case-sensitive text match. The search is depth-first and returns the first button
   // found.
   Button direct=root as Button; if(direct!=null && direct.Text==text) return direct;
   foreach(Control child in root.Controls){Button found=FindButton(child,text); if(found!=null) return found;}
   return null;
  }
  static void Call(object value,string name,params object[] args){
   // Single throws when no method, or more than one method, has this name and argument count.
   // Overloads are told apart only by the number of parameters.
   MethodInfo method=value.GetType().GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Single(candidate=>candidate.Name==name && candidate.GetParameters().Length==args.Length);
   method.Invoke(value,args); Application.DoEvents();
  }
  static void Show(Form form){ form.Show(); Pump(form); }
  /// <summary>
  /// Messages are processed before and after the layout and repaint, so messages queued by the
  /// layout are handled before the caller continues.
  /// </summary>
  static void Pump(Control control){Application.DoEvents();control.PerformLayout();control.Refresh();Application.DoEvents();}
  /// <summary>
  /// Each failure message carries a common prefix, and only passing checks are recorded.
  /// </summary>
  static void Check(List<string> checks,bool passed,string message){if(!passed)throw new InvalidOperationException("Ficha de inclusiones: "+message);checks.Add(message);}
 }
}
