/*
 * Main window of a local reservations application. The constructor loads the client configuration
 * into the catalog, then builds a header, a navigation menu beside a tab control whose page
 * headers are squeezed out of sight, and the footer. Each page is built by its own Build method,
 * and timers and close guards are wired afterwards. Data is loaded only when the form is first
 * shown, and after that the navigation collapses or expands as the window size changes. Cloud and
 * file configuration actions share a busy flag that disables the form and blocks closing while one
 * is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
namespace ReservasLocal {
public sealed partial class MainForm : Form {
  const int PageSize = 100;
  /// <summary>
  /// The presenter properties, when set, replace the modal display of their dialog or menu and
  /// return its result. The shared client is created lazily on first use, and
  /// sharedConfigurationBusy stops the form from closing.
  /// </summary>
  readonly Label cloudStatus = new Label { AutoSize=true, Dock=DockStyle.Fill, ForeColor=Color.DimGray, Margin=new Padding(0,0,0,14) }; SharedConfigurationClient sharedConfigurationClient; internal Func<SharedConfigurationSaveDialog,DialogResult> SharedConfigurationSaveDialogPresenter { get; set; } internal Func<SharedConfigurationPickerDialog,DialogResult> SharedConfigurationPickerDialogPresenter { get; set; } internal Action<ContextMenuStrip,Control> ConfigurationFileMenuPresenter { get; set; } SharedConfigurationClient SharedClient => sharedConfigurationClient ?? (sharedConfigurationClient = new SharedConfigurationClient()); ContextMenuStrip configurationFilesMenu; bool sharedConfigurationBusy;
  readonly Store store; readonly Catalog catalog; readonly string dataPath; readonly Func<DateTime> localToday; readonly ClientConfigurationService clientConfiguration;
  ProductCoverageEditor productCoverageEditor; bool restoringProductSelection;
  /// <summary>
  /// preferredNavigationExpanded keeps the user's own choice apart from the collapse forced by a
  /// compact window. adaptingNavigation marks automatic changes so that they do not overwrite that
  /// choice.
  /// </summary>
  readonly Button updateButton; StartupUpdateCheck startupUpdates; NavigationMenu navigation; SplitContainer navigationSplit; SmallScreenViewport screenViewport; bool compactWindow; bool adaptingNavigation; bool preferredNavigationExpanded=true;
  List<Reservation> all=new List<Reservation>(); List<Reservation> viewRows=new List<Reservation>(); List<Reservation> filtered=new List<Reservation>(); List<StoredReport> reports=new List<StoredReport>(); long? selectedReportId; string reportView="cumulative"; string activeRoute="home"; string lastReservationRoute="next60"; bool reportSelectorUpdating; bool initialNavigation=true; bool applyLoadedColumnsNextRender; ReservationViewState activeViewState;
  readonly DataGridView grid=MakeGrid(); readonly TextBox search=new TextBox(); readonly Dictionary<string,ComboBox> filters=new Dictionary<string,ComboBox>(); readonly DateTimePicker from=new DateTimePicker(); readonly DateTimePicker to=new DateTimePicker();
  readonly Label count=new Label(); readonly Label pageLabel=new Label(); readonly Label selectionHint=new Label(); readonly Label viewBanner=new Label(); readonly Label homeSummary=new Label();
  readonly TabControl tabs=new TabControl(); readonly TabControl catalogTabs=new TabControl(); readonly RichTextBox detail=new RichTextBox(); readonly FlowLayoutPanel termButtons=new FlowLayoutPanel(); string coverageButtonsSignature; readonly TabControl reservationDetailTabs=new TabControl(); ReservationCoverageSummary reservationCoverageSummary;
  readonly ComboBox reportSelector=new ComboBox(); readonly Label todayBadge=new Label(); readonly Label dailyNoticeText=new Label(); readonly FlowLayoutPanel dailyNotice=new FlowLayoutPanel(); readonly Button importTodayButton=new Button(); readonly Button currentReportButton=new Button();
  readonly System.Windows.Forms.Timer dayTimer=new System.Windows.Forms.Timer(); DateTime displayedDay; bool waitingForDailyImport; TableLayoutPanel reservationsLayout;
  readonly RichTextBox productDetail=new RichTextBox(); readonly RichTextBox glossaryDetail=new RichTextBox(); readonly DataGridView products=MakeGrid(); readonly DataGridView terms=MakeGrid(); readonly DataGridView tariffs=MakeGrid(); readonly DataGridView imports=MakeGrid();
  ProductGroupingController productGrouping; FloorTablesView floorView; SeatPriceIndicator seatPriceIndicator; CalendarEventIndicator calendarEventIndicator; CalendarView calendarView;
  TabPage calendarTab; TabPage homeTab; TabPage reservationsTab; TabPage productsTab; TabPage floorTab; TabPage importsTab; TabPage toolsTab;
  readonly ToolTip tip=new ToolTip(); readonly System.Windows.Forms.Timer searchTimer=new System.Windows.Forms.Timer(); readonly SplitContainer split=new SplitContainer(); readonly Icon executableIcon;
  int page; string sortKey="Retiro"; bool descending; bool loading;
  readonly ComboBox reservationGrouping=new ComboBox{Width=140,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="Agrupar reservas por"}; readonly Button exportReportButton=new Button();
  internal UpdateInstallation PendingUpdate { get; private set; } internal Func<SaveFileDialog,DialogResult> ConfigurationSaveFileDialogPresenter { get; set; } internal Func<OpenFileDialog,DialogResult> ConfigurationOpenFileDialogPresenter { get; set; }
  /// <summary>
  /// Puts the sync buttons in row 1 and the status text in row 2 of the given layout. The files
  /// button opens its menu on a click and also carries it as a right-click menu. Closing is refused
  /// while a shared operation is busy, and the menu is disposed together with the form.
  /// </summary>
  void BuildCloudConfigurationControls(TableLayoutPanel layout){FlowLayoutPanel sync=RowPanel();sync.AutoScroll=false;sync.AutoSize=true;sync.AutoSizeMode=AutoSizeMode.GrowAndShrink;sync.Controls.Add(Button("Guardar configuración",delegate{SaveSharedConfiguration();},true));sync.Controls.Add(Button("Importar configuración",async delegate{await ImportSharedConfigurationAsync();},false));configurationFilesMenu=new ContextMenuStrip();configurationFilesMenu.Items.Add("Exportar a archivo…",null,delegate{ExportConfigurationDialog();});configurationFilesMenu.Items.Add("Importar desde archivo…",null,delegate{ImportConfigurationDialog();});Button files=Button("Archivos de configuración…",delegate(object o,EventArgs e){PresentConfigurationFilesMenu((Control)o);},false);files.ContextMenuStrip=configurationFilesMenu;sync.Controls.Add(files);layout.Controls.Add(sync,0,1);cloudStatus.Text="Guarde sus preferencias en la nube para verlas e importarlas desde otro equipo conectado a Internet. Incluye columnas, orden, anchuras, agrupación e inclusiones; las reservas y los pisos permanecen en este equipo.";layout.Controls.Add(cloudStatus,0,2);FormClosing+=delegate(object o,FormClosingEventArgs e){if(sharedConfigurationBusy)e.Cancel=true;};Disposed+=delegate(object o,EventArgs e){if(configurationFilesMenu!=null&&!configurationFilesMenu.IsDisposed)configurationFilesMenu.Dispose();}; }
  /// <summary>
  /// Without a presenter hook, the menu opens directly under the owner's bottom-left corner.
  /// </summary>
  void PresentConfigurationFilesMenu(Control owner){ if(ConfigurationFileMenuPresenter!=null) ConfigurationFileMenuPresenter(configurationFilesMenu,owner); else configurationFilesMenu.Show(owner,new Point(0,owner.Height)); }
  /// <summary>
  /// Order matters here: pending product coverage edits must be confirmed first, or the save stops.
  /// SaveView then stores the current grid layout so the export includes it, and the export is
  /// taken at the current DPI. The dialog does the upload through its callback. The status text
  /// changes only on OK with a saved snapshot, and any exception appears as a warning.
  /// </summary>
  void SaveSharedConfiguration(){ try{ if(!productCoverageEditor.ConfirmPendingChanges()) return; SaveView();ClientConfigurationDocument document=clientConfiguration.Export(ConfigurationDpi());using(SharedConfigurationSaveDialog dialog=new SharedConfigurationSaveDialog((description,id)=>SharedClient.SaveAsync(document,description,id))){DialogResult result=SharedConfigurationSaveDialogPresenter==null?dialog.ShowDialog(this):SharedConfigurationSaveDialogPresenter(dialog);if(result!=DialogResult.OK||dialog.SavedSnapshot==null)return;SharedConfigurationSnapshot snapshot=dialog.SavedSnapshot;cloudStatus.Text="Configuración guardada en la nube el "+SharedConfigurationPickerDialog.LocalDate(snapshot.CreatedAtUtc).ToString("g")+".";}}catch(Exception ex){MessageBox.Show(this,ex.Message,"No se pudo guardar la configuración",MessageBoxButtons.OK,MessageBoxIcon.Warning);} }
  /// <summary>
  /// A busy state greys out the whole form and shows the wait cursor, and the FormClosing handler
  /// refuses to close until it is cleared.
  /// </summary>
  internal void SharedConfigurationBusy(bool busy){sharedConfigurationBusy=busy;UseWaitCursor=busy;Enabled=!busy;}
  /// <summary>
  /// The public form uses the system clock's date, and the internal overload lets callers supply
  /// their own "today".
  /// </summary>
  public MainForm(Store s, Catalog c, string path) : this(s, c, path, () => DateTime.Today) {}
  internal MainForm(Store s,Catalog c,string path,Func<DateTime> today){
    // A null clock falls back to DateTime.Today, and displayedDay records the day shown at
    // startup. With no icon extracted, the form keeps its default one.
    localToday=today ?? (() => DateTime.Today);displayedDay=localToday().Date;executableIcon=ExtractExecutableIcon();if(executableIcon!=null)Icon=executableIcon;
    // The stored client configuration reaches the catalog before any page is built.
    store=s;catalog=c;dataPath=path;clientConfiguration=new ClientConfigurationService(store,catalog);catalog.SetClientConfiguration(clientConfiguration.Load());
    // Only the exact string "true" collapses the menu, so a missing preference means expanded.
    preferredNavigationExpanded=store.GetPreference("navigation.collapsed")!="true";
    Text=AppReleaseInfo.WindowTitle;Width=1480;Height=920;MinimumSize=new Size(1040,650);StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",9);BackColor=Paper;
    updateButton=Button("Actualizar",delegate{BeginUpdate();},false);
    // Three rows: the header and the footer size to their content, and the middle row takes all
    // remaining height.
    TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,Padding=new Padding(14,10,14,8)};root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));Controls.Add(root);
    FlowLayoutPanel header=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,BackColor=Navy,Padding=new Padding(15,6,15,6)};
    header.Controls.Add(new Label{Text="RESERVAS AMIGOS",Font=new Font("Segoe UI",19,FontStyle.Bold),ForeColor=Color.White,AutoSize=true,Margin=new Padding(0,0,18,0)});
    Label version=new Label{Text=AppReleaseInfo.HeaderText,Font=new Font("Segoe UI",9,FontStyle.Bold),ForeColor=Color.FromArgb(221,231,240),AutoSize=true,Margin=new Padding(0,3,18,0),AccessibleName="Versión de la aplicación y fecha de esta actualización"};
    tip.SetToolTip(version,"Versión de la aplicación en ejecución. Fecha de esta actualización: "+AppReleaseInfo.ReleaseDateText+". No indica cuándo se instaló en este equipo.");
    header.Controls.Add(version);
    updateButton.Margin=new Padding(0,7,18,0);header.Controls.Add(updateButton);
    Label local=new Label{Text="DATOS EN ESTE EQUIPO",AutoSize=true,ForeColor=Color.White,Margin=new Padding(0,12,0,0)};header.Controls.Add(local);root.Controls.Add(header,0,0);
    // Panel1 holds the navigation menu at a fixed width with a locked splitter. Panel2MinSize is
    // set later, in Shown.
    navigationSplit=new SplitContainer{Dock=DockStyle.Fill,Orientation=Orientation.Vertical,Panel1MinSize=56,FixedPanel=FixedPanel.Panel1,IsSplitterFixed=true};root.Controls.Add(navigationSplit,0,1);
    // Only user-driven expand or collapse changes update the remembered preference, while every
    // change updates the metrics and is saved.
    navigation=new NavigationMenu();navigation.NavigationRequested+=NavigateTo;navigation.ExpandedChanged+=delegate(bool expanded){if(!adaptingNavigation){preferredNavigationExpanded=expanded;}UpdateNavigationMetrics();SaveNavigation();};
    navigationSplit.Panel1.Controls.Add(navigation);
    // Flat buttons with a one-pixel item height hide the tab headers, so pages are switched
    // through the navigation menu.
    tabs.Dock=DockStyle.Fill;tabs.Appearance=TabAppearance.FlatButtons;tabs.SizeMode=TabSizeMode.Fixed;tabs.ItemSize=new Size(0,1);tabs.Padding=new Point(0,0);tabs.Font=Font;navigationSplit.Panel2.Controls.Add(tabs);
    BuildHome();
    BuildReservations();BuildCatalog();BuildFloors();BuildHistory();BuildTools();BuildCalendar();
    // Every 30 seconds, and whenever the window is activated, the displayed day is checked again.
    dayTimer.Interval=30000;dayTimer.Tick+=delegate{RefreshCalendarDay();};dayTimer.Start();
    Activated+=delegate{RefreshCalendarDay();};
    // The tooltip is disposed both on close and on dispose.
    FormClosed+=delegate{dayTimer.Stop();searchTimer.Stop();tip.Dispose();};
    Disposed+=delegate{tip.Dispose();dayTimer.Dispose();searchTimer.Dispose();if(executableIcon!=null)executableIcon.Dispose();};
    // Leaving the calendar, floor or products page asks to keep or discard unsaved edits, and a
    // refusal cancels the switch. Leaving reservations saves the view state.
    tabs.Deselecting+=delegate(object o,TabControlCancelEventArgs e){
      if(e.TabPage==calendarTab && !calendarView.ConfirmDiscard()){e.Cancel=true;return;}
      if(e.TabPage==floorTab && !floorView.ConfirmDiscard()){e.Cancel=true;return;}
      if(e.TabPage==productsTab && !productCoverageEditor.ConfirmPendingChanges()){e.Cancel=true;return;}
      if(e.TabPage==reservationsTab)SaveView();
    };
    tabs.SelectedIndexChanged+=delegate{OnPageChanged();};
    Label footer=new Label{Text="Base local: "+dataPath,AutoEllipsis=true,Dock=DockStyle.Fill,ForeColor=Color.DimGray,TextAlign=System.Drawing.ContentAlignment.MiddleLeft};root.Controls.Add(footer,0,2);
    // The form is attached to small-screen scaling with a 1024×611 base size. Size and font
    // changes recheck the compact threshold.
    screenViewport=SmallScreenLayout.Attach(this,root,new Size(1024,611));SizeChanged+=delegate{AdaptNavigationToWindow();};FontChanged+=delegate{AdaptNavigationToWindow();};initialNavigation=true;
    // Closing runs the same discard checks as leaving a page, then saves the view and the
    // navigation state. Shown fits the window to the screen's working area, then sets the content
    // minimum width. Only after that does it load data and adapt the navigation.
    FormClosing+=delegate(object o,FormClosingEventArgs e){if(!calendarView.ConfirmDiscard()||!floorView.ConfirmDiscard()||!productCoverageEditor.ConfirmPendingChanges()){e.Cancel=true;return;}SaveView();SaveNavigation();};Shown+=delegate{SmallScreenLayout.FitToWorkingArea(this,Screen.FromControl(this).WorkingArea);navigationSplit.Panel2MinSize=400;UpdateNavigationMetrics();Reload();AdaptNavigationToWindow();};
  }
  /// <summary>
  /// An empty assembly location or a missing file returns null instead of throwing.
  /// </summary>
  static Icon ExtractExecutableIcon(){
    string path=typeof(MainForm).Assembly.Location;
    if(!string.IsNullOrEmpty(path)&&File.Exists(path))return Icon.ExtractAssociatedIcon(path);
    return null;
  }
  /// <summary>
  /// The early return covers calls made before the viewport and the menu both exist.
  /// </summary>
  void AdaptNavigationToWindow(){
    if(screenViewport==null || navigation==null)return;
    float scale=SmallScreenLayout.ContentScale(this);
    // The thresholds scale with the content. For example, at scale 1.25 they become 1475×825, so a
    // 1400×900 client area counts as compact because of its width.
    bool compact=ClientSize.Width<1180f*scale || ClientSize.Height<660f*scale;
    // The menu changes only when compactness flips, so a manual expand inside a compact window
    // stays as the user left it until the next flip.
    if(compact!=compactWindow){
      compactWindow=compact;
      adaptingNavigation=true;
      // The menu is expanded only in a roomy window and only if the user prefers it. The finally
      // block clears the guard flag even if SetExpanded throws.
      try{navigation.SetExpanded(!compact && preferredNavigationExpanded);}
      finally{adaptingNavigation=false;}
    }
    // The metrics are updated on every call, not only when compactness flips.
    UpdateNavigationMetrics();
  }
}
}
