/*
 * Stores and restores each report view's grid layout, filters, sorting, paging, scroll position
 * and selection as JSON preferences in the local store. Before any load or save, EnsureGridSchema
 * migrates the older single "grid" column layout into the schema-3 per-view format. LoadView
 * writes the stored state into the form's fields and controls. ApplyView then sets width,
 * visibility and display order on the matching grid columns. The same shared fields
 * (activeViewState, sortKey, descending, page) are also rewritten by the column picker, reset,
 * backup, restore and update flows, and UiSmoke drives these paths end to end and reports whether
 * every check passed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ReservasLocal
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Leaves the grid unchanged on a null dictionary, and skips saved entries whose key is not
        /// a current column name.
        /// </summary>
        private void ApplyView(Dictionary<string,ViewColumn> d)
        {
            if(d==null)return;
            // Saved widths are clamped to 24..1200 pixels at 96 DPI, scaled by the configured DPI;
            // at 144 DPI the range becomes 36..1800.
            float dpi=ConfigurationDpi();
            int minWidth=(int)Math.Round(24*dpi/96);
            int maxWidth=(int)Math.Round(1200*dpi/96);
            // The renames from the old column names are applied to a copy made with an ordinal
            // comparer, so the caller's dictionary keeps its original keys.
            if((d.ContainsKey("Familia")&&!d.ContainsKey("Mercado"))||(d.ContainsKey("Status Desc")&&!d.ContainsKey("Estado")))
            {
                d=new Dictionary<string, ViewColumn>(d, StringComparer.Ordinal);
                RenameColumnPreference(d, "Familia", "Mercado");
                RenameColumnPreference(d, "Status Desc", "Estado");
            }
            // Entries are applied in ascending saved Index because setting DisplayIndex shifts the
            // other columns; earlier positions settle first, so later assignments land where they
            // were saved.
            foreach(var c in d.OrderBy(x=>x.Value.Index))
                if(grid.Columns.Contains(c.Key)){
                    var col=grid.Columns[c.Key];
                    col.Width=Math.Max(minWidth,Math.Min(maxWidth,c.Value.Width));
                    col.Visible=c.Value.Visible;
                    // An Index outside 0..Count-1 keeps the column's current position, since
                    // DataGridView rejects an out-of-range DisplayIndex.
                    if(c.Value.Index>=0&&c.Value.Index<grid.Columns.Count)col.DisplayIndex=c.Value.Index;
                }
            // A layout saved without "Incluye" still shows it, placed right after Producto. With
            // Producto at 3 and Incluye at 7, the target is 4. With Producto at 5 and Incluye at
            // 2, the target is 5: Producto shifts to 4 and Incluye follows it.
            if(!d.ContainsKey("Incluye")&&grid.Columns.Contains("Incluye")){
                var c=grid.Columns["Incluye"];
                var product=grid.Columns["Producto"];
                c.Visible=true;
                c.DisplayIndex=product.DisplayIndex+(c.DisplayIndex>product.DisplayIndex?1:0);
            }
            // Ensures at least one column stays visible by falling back on Reserva.
            if(!grid.Columns.Cast<DataGridViewColumn>().Any(x=>x.Visible)&&grid.Columns.Contains("Reserva"))grid.Columns["Reserva"].Visible=true;
        }
        /// <summary>
        /// Each report view gets its own preference, for example "grid.view.cumulative".
        /// </summary>
        private string ViewPreferenceKey(){return"grid.view."+reportView;}
        private string DefaultSortKey(){return ClientConfigurationService.DefaultSortKey(reportView);}
        /// <summary>
        /// Runs the migration only while "grid.schema" is not "3". An empty legacy value just sets
        /// the marker. A legacy column dictionary becomes the cumulative view state, sorted by
        /// Retiro and with no filters, overwriting "grid.view.cumulative".
        /// </summary>
        private void EnsureGridSchema()
        {
            if(store.GetPreference("grid.schema")=="3")return;
            string old=store.GetPreference("grid");
            if(string.IsNullOrEmpty(old)){store.SetPreference("grid.schema","3");return;}
            try
            {
                var cols=new JavaScriptSerializer().Deserialize<Dictionary<string,ViewColumn>>(old);
                if(cols!=null)
                {
                    RenameColumnPreference(cols, "Familia", "Mercado");
                    RenameColumnPreference(cols, "Status Desc", "Estado");
                    // Diff and %Diff are appended after the highest saved index: with a maximum
                    // Index of 11 they get 12 and 13, and with an empty dictionary they get 0 and
                    // 1.
                    int index=cols.Count==0?0:cols.Values.Max(x=>x.Index)+1;
                    if(!cols.ContainsKey("Diff"))cols["Diff"]=new ViewColumn{Width=DefaultWidth("Diff"),Visible=true,Index=index++};
                    if(!cols.ContainsKey("%Diff"))cols["%Diff"]=new ViewColumn{Width=DefaultWidth("%Diff"),Visible=true,Index=index};
                    var state=new ReservationViewState{Columns=cols,Filters=new Dictionary<string,string>(),SortKey="Retiro"};
                    store.SetPreference("grid.view.cumulative",new JavaScriptSerializer().Serialize(state));
                    store.SetPreference("grid",new JavaScriptSerializer().Serialize(cols));
                }
            }catch{}
            // Set even when the legacy JSON failed to parse, so the migration is attempted once
            // and never repeated.
            store.SetPreference("grid.schema","3");
        }

        /// <summary>
        /// An empty grid, or any exception while reading the first displayed row, yields 0.
        /// </summary>
        private int CurrentVerticalOffset()
        {
            try{return grid.Rows.Count==0?0:grid.FirstDisplayedScrollingRowIndex;}
            catch{return 0;}
        }

        private ReservationViewState CaptureViewState()
        {
            return new ReservationViewState{
                Columns=CaptureView(),
                Search=search.Text,
                Filters=filters.ToDictionary(p=>p.Key,p=>((p.Value.SelectedItem as string)??"Todos"),StringComparer.Ordinal),
                FromChecked=from.Checked,FromDate=from.Value.Date,ToChecked=to.Checked,ToDate=to.Value.Date,
                SortKey=sortKey,Descending=descending,GroupByProd=GroupByProd,Page=page,
                HorizontalOffset=grid.HorizontalScrollingOffset,VerticalOffset=CurrentVerticalOffset(),
                DetailOpen=!split.Panel2Collapsed,
                SelectedReservationId=grid.CurrentRow!=null&&grid.Columns.Contains("Reserva")?Convert.ToString(grid.CurrentRow.Cells["Reserva"].Value):null
            };
        }

        /// <summary>
        /// Nothing is written while the next60 view is waiting for the daily import.
        /// </summary>
        private void SaveView()
        {
            if(waitingForDailyImport&&reportView=="next60")return;
            try{
                // The migration runs first so the legacy layout is converted before the per-view
                // key is written.
                EnsureGridSchema();
                activeViewState=CaptureViewState();
                string json=new JavaScriptSerializer().Serialize(activeViewState);
                store.SetPreference(ViewPreferenceKey(),json);
                store.SetPreference("grid.schema","3");
                // The cumulative view also mirrors its columns into the legacy "grid" key, which
                // LoadView reads when the cumulative view has no stored state.
                if(reportView=="cumulative")store.SetPreference("grid",new JavaScriptSerializer().Serialize(activeViewState.Columns));
            }catch(Exception ex){
                // Save failures are reported as a warning, and the caller continues.
                MessageBox.Show(this,"No se pudo guardar la vista: "+ex.Message,"Preferencias",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// State is taken from the per-view key first. For the cumulative view it can fall back to
        /// the legacy "grid" columns. Otherwise it starts from an empty state with the view's
        /// default sort.
        /// </summary>
        private void LoadView()
        {
            try{
                EnsureGridSchema();
                string json=store.GetPreference(ViewPreferenceKey());
                var state=string.IsNullOrEmpty(json)?null:new JavaScriptSerializer().Deserialize<ReservationViewState>(json);
                if(state==null&&reportView=="cumulative"){
                    string old=store.GetPreference("grid");
                    // A legacy value that cannot be deserialized is ignored, leaving state null.
                    if(!string.IsNullOrEmpty(old)){try{state=new ReservationViewState{Columns=new JavaScriptSerializer().Deserialize<Dictionary<string,ViewColumn>>(old),Filters=new Dictionary<string,string>()};}catch{}}
                }
                activeViewState=state??new ReservationViewState{Columns=new Dictionary<string,ViewColumn>(),Filters=new Dictionary<string,string>(),SortKey=DefaultSortKey()};
                // Older or partial JSON can omit these dictionaries, and later code enumerates
                // them.
                if(activeViewState.Columns==null)activeViewState.Columns=new Dictionary<string,ViewColumn>();
                if(activeViewState.Filters==null)activeViewState.Filters=new Dictionary<string,string>();
                // A remembered selection that is not among viewRows is dropped, and the detail
                // panel is closed with it.
                if(!string.IsNullOrEmpty(activeViewState.SelectedReservationId)&&!viewRows.Any(r=>r.Id==activeViewState.SelectedReservationId)){
                    activeViewState.SelectedReservationId=null;activeViewState.DetailOpen=false;
                }
                sortKey=string.IsNullOrEmpty(activeViewState.SortKey)?DefaultSortKey():activeViewState.SortKey;
                // A negative stored page is raised to 0.
                descending=activeViewState.Descending;page=Math.Max(0,activeViewState.Page);
                // The loading flag is held only while grouping, search and date pickers are
                // assigned. It is lowered before the detail panel, filters and columns are
                // applied.
                loading=true;
                // Grouping by product is restored only outside the cumulative view, which always
                // uses the first grouping option.
                reservationGrouping.SelectedIndex=activeViewState.GroupByProd&&reportView!="cumulative"?1:0;
                search.Text=activeViewState.Search??"";
                SetPickerDate(from,activeViewState.FromDate);SetPickerDate(to,activeViewState.ToDate);
                from.Checked=activeViewState.FromChecked;to.Checked=activeViewState.ToChecked;
                loading=false;
                split.Panel2Collapsed=!activeViewState.DetailOpen;
                RefreshFilterChoices(activeViewState.Filters);
                // Columns are applied now if the grid already has them. The flag below also
                // requests that they be applied again on the next render.
                if(grid.Columns.Count>0)ApplyView(activeViewState.Columns);
                applyLoadedColumnsNextRender=true;
                UpdateNavigationMetrics();
            }catch{}
        }
        /// <summary>
        /// Dates outside the picker's MinDate..MaxDate are skipped, because assigning them would
        /// throw.
        /// </summary>
        private static void SetPickerDate(DateTimePicker picker,DateTime value)
        {
            if(value>=picker.MinDate&&value<=picker.MaxDate)picker.Value=value;
        }
        /// <summary>
        /// Restores default widths, visibility, column order, sort and grouping, and returns to
        /// page 0. It then saves the view and refilters; search text and filter selections are not
        /// touched here.
        /// </summary>
        private void ResetView()
        {
            foreach(DataGridViewColumn c in grid.Columns){c.Width=DefaultWidth(c.Name);c.Visible=DefaultVisible(c.Name);}
            ApplyDefaultOrder();
            sortKey=DefaultSortKey();descending=false;loading=true;
            reservationGrouping.SelectedIndex=0;
            loading=false;page=0;SaveView();ApplyFilters();
        }
        private void ApplyColumnSelection(Dictionary<string, bool> visibility)
        {
            ApplyColumnSelection(visibility, null);
        }
        /// <summary>
        /// When an order is given, it must list every current grid column exactly once. A stale
        /// list (for example 19 names for a 20-column grid, or a duplicate or unknown name) throws
        /// before any column is changed.
        /// </summary>
        private void ApplyColumnSelection(Dictionary<string, bool> visibility, IList<string> columnOrder)
        {
            if(columnOrder!=null&&(columnOrder.Count!=grid.Columns.Count||
                columnOrder.Distinct(StringComparer.Ordinal).Count()!=columnOrder.Count||
                columnOrder.Any(name=>!grid.Columns.Contains(name))))
                throw new InvalidOperationException("Cambió la lista de columnas. Vuelva a abrir Columnas.");
            grid.SuspendLayout();
            try
            {
                foreach(DataGridViewColumn c in grid.Columns)
                {
                    bool visible;
                    // Columns missing from the visibility map keep their current visibility.
                    if(visibility.TryGetValue(c.Name, out visible))c.Visible=visible;
                }
                // If every column ended up hidden, Reserva is shown again.
                if(!grid.Columns.Cast<DataGridViewColumn>().Any(x=>x.Visible))grid.Columns["Reserva"].Visible=true;
                if(columnOrder!=null)
                    for(int i=0;i<columnOrder.Count;i++)grid.Columns[columnOrder[i]].DisplayIndex=i;
            }
            finally
            {
                // ResumeLayout runs in finally, so layout resumes even when a column name lookup
                // throws.
                grid.ResumeLayout();
            }
            SaveView();
        }
        private void ColumnsDialog()
        {
            // A cancelled dialog leaves the grid as it is. Exceptions from ApplyColumnSelection
            // pass to the caller.
            using(var picker=new ColumnPickerForm(grid))
            {
                if(picker.ShowDialog(this)!=DialogResult.OK)return;
                ApplyColumnSelection(picker.GetVisibility(),picker.GetColumnOrder());
            }
        }
        private void AcceptImportedReport(ReportImportPreview result)
        {
            // CurrentReportId wins over ReportId. The id is stored with the invariant culture so
            // it reads back the same on any locale.
            selectedReportId=result.CurrentReportId??result.ReportId;
            store.SetPreference("report.selected",selectedReportId.Value.ToString(CultureInfo.InvariantCulture));
            Reload();
            // The waiting flag is cleared only after Reload, so SaveView still skips the next60
            // view during the reload.
            waitingForDailyImport=false;
            UpdateViewBanner();
        }

        private void Backup()
        {
            using(var sfd=new SaveFileDialog{
                Filter="Respaldo SQLite (*.sqlite)|*.sqlite",
                FileName="Reservas-respaldo-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".sqlite",
                OverwritePrompt=true
            })
            {
                if(sfd.ShowDialog(this)!=DialogResult.OK)return;
                try
                {
                    // Declining pending product coverage edits cancels the backup silently.
                    // Otherwise the view is saved first so the backup carries the current layout.
                    if(!productCoverageEditor.ConfirmPendingChanges())return;
                    SaveView();
                    store.Backup(sfd.FileName);
                    MessageBox.Show(this,"Respaldo creado y verificado.\n"+sfd.FileName,"Respaldo");
                }catch(Exception ex){
                    MessageBox.Show(this,ex.Message,"Respaldo",MessageBoxButtons.OK,MessageBoxIcon.Error);
                }
            }
        }

        internal bool RestoreClientBackup(string path)
        {
            // If any of the three editors refuses to discard, the method returns false before the
            // store is touched.
            if(!calendarView.ConfirmDiscard()||!floorView.ConfirmDiscard()||!productCoverageEditor.ConfirmPendingChanges())return false;
            store.Restore(path);
            catalog.SetClientConfiguration(clientConfiguration.Load());
            productCoverageEditor.RefreshConfiguration();
            // Clearing activeViewState means no layout read from the replaced database stays in
            // memory.
            activeViewState=null;
            floorView.RefreshVersions();
            calendarView.RefreshEvents();
            // Configuration, coverage, floor versions and calendar events are refreshed before the
            // grid reload and product detail.
            Reload(false);RefreshProductDetail();
            return true;
        }

        private void Restore()
        {
            using(var ofd=new OpenFileDialog{Filter="Respaldo SQLite (*.sqlite)|*.sqlite", CheckFileExists=true})
            {
                if(ofd.ShowDialog(this)!=DialogResult.OK)return;
                var ask=MessageBox.Show(this,"La restauración reemplazará la base actual por el respaldo seleccionado. Se guardará primero una copia de seguridad de la base actual.\n\n¿Restaurar este respaldo?","Restaurar respaldo",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);
                if(ask!=DialogResult.Yes)return;
                try
                {
                    // A false result means an editor kept its changes; no message is shown in that
                    // case.
                    if(RestoreClientBackup(ofd.FileName))
                        MessageBox.Show(this,"Respaldo restaurado. Se conserva la copia previa junto a la base local.","Restauración");
                }
                catch(Exception ex)
                {
                    MessageBox.Show(this,ex.Message,"Restauración no aplicada",MessageBoxButtons.OK,MessageBoxIcon.Error);
                }
            }
        }

        public void EnableAutomaticUpdateCheck()
        {
            // Calling it again does nothing. The check is disposed when the form closes and starts
            // from the Shown handler.
            if(startupUpdates!=null)return;
            startupUpdates=new StartupUpdateCheck(token=>UpdateSettings.CreateClient().CheckAsync(token));
            FormClosed+=(s,e)=>startupUpdates.Dispose();
            Shown+=MainForm_Shown;
        }

        private void BeginUpdate()
        {
            // The startup check is disposed before the dialog opens.
            if(startupUpdates!=null)startupUpdates.Dispose();
            using(var dialog=new UpdateDialog(Path.GetDirectoryName(dataPath)))
            {
                // The prepared package is owned here from this point and is disposed on every path
                // except a completed close, where PendingUpdate holds it.
                if(dialog.ShowDialog(this)!=DialogResult.OK||dialog.Prepared==null)return;
                var prepared=dialog.Prepared;
                try
                {
                    if(!calendarView.ConfirmDiscard()||!floorView.ConfirmDiscard()||!productCoverageEditor.ConfirmPendingChanges()){
                        prepared.Dispose();return;}
                    SaveView();SaveNavigation();
                    // The backup name includes the current version, a UTC timestamp to
                    // milliseconds and a GUID, so repeated attempts do not collide.
                    string backup=Path.Combine(Path.GetDirectoryName(dataPath),"backups","antes-actualizar-"+UpdateSettings.CurrentVersion+"-"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff")+"-"+Guid.NewGuid().ToString("N")+".sqlite");
                    store.Backup(backup);
                    prepared.VerifyBeforeInstall();
                    PendingUpdate=new UpdateInstallation(prepared,backup);
                    // Closing a non-modal form disposes it. If the form is still alive afterwards,
                    // the close was cancelled and the pending update is dropped.
                    Close();
                    if(!IsDisposed){PendingUpdate=null;prepared.Dispose();}
                }
                catch(Exception ex)
                {
                    // On any failure the pending update is cleared and the package disposed before
                    // the error is shown.
                    PendingUpdate=null;prepared.Dispose();
                    MessageBox.Show(this,"No se aplicó la actualización.\n"+ex.Message,"Actualizar",MessageBoxButtons.OK,MessageBoxIcon.Error);
                }
            }
        }

        private void Help()
        {
            MessageBox.Show(this,"1. En Importaciones, seleccione un .xlsx. La vista previa mantiene Próximos 60 días y Modified Yesterday en conjuntos separados; elija la fecha de referencia si la fuente no la declara.\n2. En Reservas, consulte Próximos 60 días, Modified o la consulta Acumulada. El selector de lote se conserva al cambiar de sección. Modified Yesterday ausente y presente vacía se identifican por separado; las reservas Cancelled permanecen visibles en Modified.\n3. Combine filtros, ordene, pagine y ajuste las columnas de cada vista. En Columnas puede marcar campos, arrastrarlos u ordenar A-Z; Aplicar confirma el borrador. Use Enter o Ver detalle para abrir la reserva seleccionada. Los importes muestran $ y conservan la moneda de origen.\n4. En Productos elija inclusiones por prefijo y pulse Guardar cambios. Administrar inclusiones agrega u oculta opciones; Ficha y fuentes conserva el catálogo original. En Pisos, elija mercado y versión, revise cambios, guarde y active una vigencia. Los borradores se conservan al salir si cancela el descarte.\n5. Use Herramientas → Guardar configuración e Importar configuración para llevar columnas e inclusiones a otro equipo. También puede crear un respaldo completo o restaurarlo. Actualizar comprueba novedades en línea al abrir, pero la instalación se confirma desde el equipo.\n\nLa aplicación funciona localmente y no permite editar manualmente las reservas acumuladas.","Uso local",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
        private static void SizeColumns(DataGridView g)
        {
            // The first column gets 95 pixels and every other column 190, all with automatic
            // sorting.
            foreach(DataGridViewColumn c in g.Columns){c.Width=c.Index==0?95:190;c.SortMode=DataGridViewColumnSortMode.Automatic;}
        }

        private static bool TryCatalogAmount(string text,out decimal amount)
        {
            amount=0;
            // Blank text or a single dash returns false with amount 0.
            if(string.IsNullOrWhiteSpace(text)||text=="-")return false;
            // Amounts are es-ES source text, read as FloorBook reads them: "1.440" is 1440, "32,00"
            // is 32 and "(12,00)" is -12. A dash stays text.
            try{amount=FloorBook.ParseDependency(text,false,"");return true;}catch(InvalidDataException){return false;}
        }
        public void SaveScreenshot(string path)
        {
            // Captures the whole form at its current size and writes it as PNG.
            using(var bmp=new Bitmap(Width,Height))
            {
                DrawToBitmap(bmp,new Rectangle(0,0,Width,Height));
                bmp.Save(path,System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        /// <summary>
        /// Runs against the loaded data and changes the form's state. Every check is folded into
        /// ok, and the method finishes with ResetView and SaveView.
        /// </summary>
        public bool UiSmoke()
        {
            Reload();
            NavigateTo("cumulative");
            ClearFilters();page=0;ApplyFilters();
            // The first cumulative page must hold min(all.Count, PageSize) rows, and the form must
            // have seven tabs including Pisos and Calendario.
            bool ok=grid.Rows.Count==Math.Min(all.Count,PageSize)&&tabs.TabPages.Count==7&&floorTab.Text=="Pisos"&&floorView!=null&&calendarTab.Text=="Calendario"&&calendarView!=null;
            if(all.Count>0)
            {
                // Verifica filtrado combinado mediante muestras persistidas sin hardcodear textos reales.
                var target=all[Math.Min(110,all.Count-1)];
                // Each non-empty text field of the sample is searched on its own, and the sample
                // must remain in the filtered set.
                foreach(var searchTarget in new[]{target.Id,target.FirstName,target.LastName,target.Seller,target.ContractName}.Where(x=>!string.IsNullOrWhiteSpace(x)))
                {
                    search.Text=searchTarget;ApplyFilters();ok=ok&&filtered.Any(x=>x.Id==target.Id);
                }
                ClearFilters();
                foreach(var pair in filters)
                {
                    string value=FilterValue(target,pair.Key);
                    if(string.IsNullOrWhiteSpace(value))continue;
                    // Each filter is set to the sample's own value. The sample must remain, and
                    // every filtered row must carry that value; the combo is then reset to its
                    // first item.
                    pair.Value.SelectedItem=value;ApplyFilters();
                    ok=ok&&filtered.Any(x=>x.Id==target.Id)&&filtered.All(x=>FilterValue(x,pair.Key)==value);
                    pair.Value.SelectedIndex=0;
                }
                // Las filas reales en Acumulada están ordenadas por Retiro; comprobar otro orden.
                ClearFilters();sortKey="Daily Rate";descending=true;ApplyFilters();
                ok=ok&&grid.Rows.Count>0;
                if(grid.Rows.Count>0){
                    grid.CurrentCell=grid.Rows[0].Cells["Reserva"];
                    var selected=Selected();ShowSelection(true);
                    // The detail must name the selected reservation and must not show the FUENTES
                    // section or file names.
                    ok=ok&&selected!=null&&detail.Text.Contains("RESERVA "+selected.Id)&&
                        !detail.Text.Contains("FUENTES")&&
                        !detail.Text.Contains("Archivo:");
                }
                split.Panel2Collapsed=true;
                // For each listed prefix that has a record, the detail must also show that
                // record's product code.
                foreach(string prefix in new[]{"PF","AW","PR","88"})
                {
                    var sample=all.FirstOrDefault(x=>x.Prefix==prefix);if(sample==null)continue;
                    search.Text=sample.Id;ApplyFilters();
                    var row=grid.Rows.Cast<DataGridViewRow>().First(x=>Convert.ToString(x.Cells["Reserva"].Value)==sample.Id);
                    grid.CurrentCell=row.Cells["Producto"];ShowSelection(true);
                    ok=ok&&detail.Text.Contains("RESERVA "+sample.Id)&&detail.Text.Contains("Producto: "+sample.ProductCode)&&!detail.Text.Contains("FUENTES")&&!detail.Text.Contains("Archivo:");
                }
                split.Panel2Collapsed=true;
                ClearFilters();
                OpenGlossary("CDW");
                ok=ok&&catalogTabs.SelectedIndex==1&&glossaryDetail.Text.Contains("CDW");
                // Round-trips a Nombre width of 177 through SaveView and LoadView. After
                // overwriting it with 160, the saved width must be restored.
                NavigateTo("cumulative");grid.Columns["Nombre"].Width=177;SaveView();
                grid.Columns["Nombre"].Width=160;LoadView();ok=ok&&grid.Columns["Nombre"].Width==177;
            }
            ResetView();SaveView();
            return ok;
        }

    }
}
