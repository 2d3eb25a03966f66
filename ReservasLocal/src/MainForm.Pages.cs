/*
 * Builds the main form's tab pages: reservations, product catalog with glossary and tariff
 * references, floors and calendar. Each Build method creates a TabPage and appends it to tabs, so
 * tab order follows the order the methods are called. The reservations page is where most behavior
 * lives. Its search box, filter combos, date pickers and column headers all end in ApplyFilters,
 * and its pager calls RenderPage over the shared filtered list. Grid events call ShowSelection to
 * fill the side detail panel. The shared loading flag suppresses these handlers while values are
 * set in code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ReservasLocal
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Lays the page out as a seven-row table: command strip, view banner, an unused auto row,
        /// filters, counters, grid with side panel, and pager. Several absolute row heights set
        /// here are switched to AutoSize further down, so the numbers only matter until then.
        /// </summary>
        void BuildReservations()
        {
            // The tab is added to tabs right away, so its position among the tabs depends on when
            // this method runs relative to the other Build methods.
            reservationsTab=new TabPage("Reservas"){BackColor=Paper,Padding=new Padding(8)}; tabs.TabPages.Add(reservationsTab);
            var l=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7};
            l.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            l.RowStyles.Add(new RowStyle(SizeType.Absolute,68)); // Search/report toolbar.
            l.RowStyles.Add(new RowStyle(SizeType.Absolute,36)); // View banner.
            l.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            l.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // Filters and date range toolbar.
            l.RowStyles.Add(new RowStyle(SizeType.Absolute,36)); // Record count + today badge.
            l.RowStyles.Add(new RowStyle(SizeType.Percent,100)); // Grid + side panel.
            l.RowStyles.Add(new RowStyle(SizeType.Absolute,40)); // Pagination row.
            reservationsTab.Controls.Add(l);
            // These helpers attach to the grid before any data is shown. The two indicators are
            // kept in fields because the tooltip handler below queries them cell by cell.
            DisplayFormats.AttachReservationGrid(grid);
            ReservationCellClipboard.Attach(grid);
            ReservationProductGrouping.Attach(grid);
            seatPriceIndicator=new SeatPriceIndicator(grid);
            calendarEventIndicator=new CalendarEventIndicator(grid);
            // Search and report selector occupy one command strip; filters and date range have their own row.
            var b=RowPanel();
            b.Controls.Add(new Label{Text="Buscar",AutoSize=true,Margin=new Padding(0,7,8,0)});
            search.Width=250; search.AccessibleName="Buscar reserva, cliente o vendedor"; tip.SetToolTip(search,"Busca número de reserva, nombre, apellido, vendedor o contrato dentro de la vista seleccionada."); b.Controls.Add(search);
            b.Controls.Add(Button("Limpiar filtros",(o,e)=>ClearFilters()));
            b.Controls.Add(Button("Columnas",(o,e)=>ColumnsDialog()));
            b.Controls.Add(Button("Restaurar vista",(o,e)=>ResetView()));
            b.Controls.Add(Button("Ver detalle",(o,e)=>ShowSelection(true)));
            // The label and the report selector sit in their own non-wrapping panel, so they stay
            // on one line together even if the outer strip wraps.
            var revisionBar=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,Margin=new Padding(0)};
            revisionBar.Controls.Add(new Label{Text="Lote",AutoSize=true,Margin=new Padding(8,7,4,0)});
            reportSelector.Width=300; reportSelector.DropDownStyle=ComboBoxStyle.DropDownList; reportSelector.AccessibleName="Seleccionar reporte para las vistas por lote";
            revisionBar.Controls.Add(reportSelector);
            ReserveNativeRowHeight(revisionBar);
            b.Controls.Add(revisionBar);
            l.Controls.Add(b,0,0);

            viewBanner.AutoSize=true;viewBanner.Dock=DockStyle.Fill;viewBanner.TextAlign=ContentAlignment.MiddleLeft;
            viewBanner.Padding=new Padding(9,2,9,2);viewBanner.BackColor=Color.FromArgb(232,241,243);viewBanner.ForeColor=Navy;
            l.Controls.Add(viewBanner,0,1);
            // The button starts hidden and is appended to the command strip after the report
            // selector. Clicking it calls ShowCurrentRevision.
            currentReportButton.Text="Ver vigente";currentReportButton.AutoSize=true;
            currentReportButton.FlatStyle=FlatStyle.Flat;currentReportButton.BackColor=Color.White;
            currentReportButton.ForeColor=Teal;currentReportButton.Visible=false;
            currentReportButton.Click+=delegate{ShowCurrentRevision();};
            b.Controls.Add(currentReportButton);
            reservationsLayout=l;
            // The notice is placed in the same split panel as the grid (see the Panel1 additions
            // below). It shows a message and an import button.
            dailyNotice.Dock=DockStyle.Fill;dailyNotice.AutoSize=false;dailyNotice.FlowDirection=FlowDirection.TopDown;
            dailyNotice.WrapContents=false;dailyNotice.Margin=Padding.Empty;dailyNotice.Padding=new Padding(28,40,28,20);
            dailyNotice.BackColor=Color.White;
            dailyNoticeText.Text="Aún no se importó el reporte de hoy.";dailyNoticeText.AutoSize=true;
            dailyNoticeText.Font=new Font("Segoe UI",14,FontStyle.Bold);dailyNoticeText.ForeColor=Navy;
            dailyNoticeText.Margin=new Padding(0,0,0,18);dailyNotice.Controls.Add(dailyNoticeText);
            // Keeps the notice text wrapping inside the panel. The maximum width is the client
            // width minus 56, which is the 28 + 28 horizontal padding, but never less than
            // PageSize. For example, a 600-pixel-wide panel gives 544.
            dailyNotice.SizeChanged+=delegate{dailyNoticeText.MaximumSize=new Size(Math.Max(PageSize,dailyNotice.ClientSize.Width-56),0);};
            importTodayButton.Text="Importar ahora";importTodayButton.AutoSize=true;
            importTodayButton.Padding=new Padding(12,7,12,7);importTodayButton.FlatStyle=FlatStyle.Flat;
            // Import is awaited inside the handler. Any exception is caught and shown in an error
            // dialog rather than escaping the async event handler.
            importTodayButton.BackColor=Teal;importTodayButton.ForeColor=Color.White;importTodayButton.Click+=async delegate
            {
                try{await Import();}
                catch(Exception ex){ShowErrorDialog("No se pudo importar el reporte",ex);}
            }; dailyNotice.Controls.Add(importTodayButton);
            // Debounces the search. Each keystroke restarts the 250 ms timer, so ApplyFilters runs
            // once, 250 ms after the last change. The disposal check covers a tick that arrives
            // while the form is closing.
            searchTimer.Interval=250; searchTimer.Tick+=delegate{searchTimer.Stop();if(!this.IsDisposed&&!Disposing)ApplyFilters();};
            // The loading flag keeps programmatic text changes from scheduling a filter pass.
            // reportSelectorUpdating does the same for the selector while it is filled in code.
            // Items that are not ReportChoice are ignored.
            search.TextChanged+=delegate{if(!loading){searchTimer.Stop();searchTimer.Start();}};reportSelector.SelectedValueChanged+=delegate{if(!reportSelectorUpdating){var choice=reportSelector.SelectedItem as ReportChoice;if(choice!=null)ChangeSelectedReport(choice.Id);}};
            var fields=RowPanel();fields.Height=116;
            foreach(var f in new[]{"Marca","Producto","Mercado","Clase","Contrato","Estado"})
            {
                // Widths are 170 for Contrato, 120 for Producto, 110 for Mercado and Estado, and
                // 100 for Marca and Clase. Each box is stored in filters under its label, which is
                // the key the filtering code reads.
                var w=f=="Contrato"?170:f=="Producto"?120:(f=="Mercado"||f=="Estado"?110:100);var box=new ComboBox{Width=w,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="Filtrar por "+f};
                fields.Controls.Add(FilterField(f,box));filters[f]=box;box.SelectedIndexChanged+=delegate{if(!loading)ApplyFilters();};
            }
            // Receives both the filter row and the command strip, so transfer controls can be
            // placed in either.
            BuildReportTransferControls(fields,b);
            // Both pickers start unchecked, so no date bound applies until the user ticks a box.
            // Width is refitted whenever the font changes, and value changes refilter unless
            // loading.
            foreach(var d in new[]{from,to}){d.Format=DateTimePickerFormat.Custom;d.CustomFormat="dd/MM/yyyy";d.ShowCheckBox=true;d.Checked=false;FitDateWidth(d);d.FontChanged+=(o,e)=>FitDateWidth((DateTimePicker)o);d.ValueChanged+=delegate{if(!loading)ApplyFilters();};}
            var dateGroup=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,Margin=new Padding(0,0,4,3)};
            dateGroup.Controls.Add(new Label{Text="Retiro desde / hasta (activar casillas)",AutoSize=true,ForeColor=Color.DimGray,Margin=Padding.Empty});
            var dates=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,Margin=Padding.Empty};
            dates.Controls.Add(from);dates.Controls.Add(to);ReserveNativeRowHeight(dates);
            dateGroup.Controls.Add(dates);fields.Controls.Add(dateGroup);l.Controls.Add(fields,0,3);
            // Once populated, the two toolbars size to their content. The minimum heights of 44
            // and 70 stop them collapsing, and the earlier fields.Height of 116 no longer governs.
            b.AutoScroll=false;fields.AutoScroll=false;
            b.AutoSize=true;fields.AutoSize=true;
            b.AutoSizeMode=AutoSizeMode.GrowAndShrink;fields.AutoSizeMode=AutoSizeMode.GrowAndShrink;
            b.MinimumSize=new Size(0,44);fields.MinimumSize=new Size(0,70);
            // Rows 0 and 3 now follow their toolbars' auto-sized height instead of the fixed 68.
            l.RowStyles[0].SizeType=SizeType.AutoSize;l.RowStyles[3].SizeType=SizeType.AutoSize;
            var metricRow=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Margin=Padding.Empty};
            count.AutoSize=true;count.Margin=new Padding(0,9,18,0);count.Font=new Font(Font,FontStyle.Bold);metricRow.Controls.Add(count);
            todayBadge.Text="HOY";todayBadge.AutoSize=true;todayBadge.ForeColor=Color.FromArgb(0,128,85);
            todayBadge.Font=new Font("Segoe UI",14,FontStyle.Bold);todayBadge.Margin=new Padding(0,3,0,0);
            todayBadge.AccessibleName="El reporte mostrado corresponde a hoy";todayBadge.Visible=false;
            metricRow.Controls.Add(todayBadge);
            l.Controls.Add(metricRow,0,4);
            metricRow.AutoSize=true;metricRow.AutoSizeMode=AutoSizeMode.GrowAndShrink;
            // With rows 1 and 4 also auto-sized, only the 100% row 5 (the split) absorbs the
            // remaining height.
            l.RowStyles[1].SizeType=SizeType.AutoSize;l.RowStyles[4].SizeType=SizeType.AutoSize;

            // Panel2 is fixed, so resizing the window grows the grid side. The initial 1300 width
            // leaves room for the 400 + 300 minimum panel sizes. Panel2 starts collapsed, so the
            // detail side panel is hidden until opened.
            split.Size=new Size(1300,500);split.Dock=DockStyle.Fill;split.Panel1MinSize=400;split.Panel2MinSize=300;split.FixedPanel=FixedPanel.Panel2;
            split.Panel1.Controls.Add(grid);
            split.Panel1.Controls.Add(dailyNotice);
            split.Panel2Collapsed=true;
            var rightLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(12,0,0,0)};
            rightLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,75));
            rightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));

            termButtons.Dock=DockStyle.Fill;termButtons.AutoScroll=true;
            // Category coverage is the default-open tab.
            reservationDetailTabs.Dock=DockStyle.Fill;
            reservationDetailTabs.AccessibleName="Detalle de la reserva";
            var coverageTab=new TabPage("Inclusiones");
            var productTab=new TabPage("Reserva");
            reservationCoverageSummary=new ReservationCoverageSummary(clientConfiguration);
            coverageTab.Controls.Add(reservationCoverageSummary);
            productTab.Controls.Add(ReadPanel(detail));reservationDetailTabs.TabPages.AddRange(new[]{coverageTab,productTab});
            reservationDetailTabs.SelectedIndex=0;

            // Closing the side panel also calls UpdateNavigationMetrics so the layout-dependent
            // navigation values follow the new width.
            rightLayout.Controls.Add(Button("Cerrar ficha",delegate{split.Panel2Collapsed=true;UpdateNavigationMetrics();}),0,0);
            rightLayout.Controls.Add(reservationDetailTabs,0,1);rightLayout.Controls.Add(termButtons,0,2);
            split.Panel2.Controls.Add(rightLayout);
            l.Controls.Add(split,0,5);

            // "Anterior" moves back only above page 0. "Siguiente" moves only if the next page's
            // first index is below filtered.Count. With 120 filtered rows and a page size of 50,
            // page 1 advances to page 2 because 100 < 120. Page 2 stays put because 150 is not
            // below 120.
            var pager=RowPanel();pager.Controls.Add(Button("Anterior",(o,e)=>{if(page>0){page--;RenderPage();}}));pageLabel.AutoSize=true;pageLabel.Margin=new Padding(4,6,12,0);pager.Controls.Add(pageLabel);pager.Controls.Add(Button("Siguiente",(o,e)=>{if((page+1)*PageSize<filtered.Count){page++;RenderPage();}}));selectionHint.AutoSize=true;selectionHint.ForeColor=Teal;selectionHint.Margin=new Padding(8,6,0,0);pager.Controls.Add(selectionHint);
            l.Controls.Add(pager,0,6);
            pager.AutoScroll=false;pager.AutoSize=true;pager.AutoSizeMode=AutoSizeMode.GrowAndShrink;l.RowStyles[6].SizeType=SizeType.AutoSize;

            // A single click opens the detail only on product columns, a double click on any data
            // row opens it, and Enter opens it instead of the grid's default row move.
            grid.CellClick+=delegate(object o,DataGridViewCellEventArgs e){if(e.RowIndex>=0&&IsProductColumn(e.ColumnIndex))ShowSelection(true);};
            grid.CellDoubleClick+=delegate(object o,DataGridViewCellEventArgs e){if(e.RowIndex>=0)ShowSelection(true);};
            grid.KeyDown+=delegate(object o,KeyEventArgs e){if(e.KeyCode==Keys.Return){e.Handled=true;ShowSelection(true);}};
            // Runs on every cell entry. With no selection it clears the hint and tooltip, and
            // empties the detail if the panel is open. Otherwise it updates the hint and shows the
            // catalog summary for 6 seconds under product cells. If the panel is open, it
            // refreshes the detail without forcing the panel open (false).
            grid.CellEnter+=delegate(object o,DataGridViewCellEventArgs e)
            {
                var r=Selected();
                if(r==null){selectionHint.Text="";tip.Hide(grid);if(!split.Panel2Collapsed)ClearReservationDetail();}
                else
                {
                    selectionHint.Text=r.ProductCode+" · "+catalog.Family(r.Prefix)+" · Enter abre ficha";
                    if(IsProductColumn(e.ColumnIndex))
                    {
                        var c=grid.GetCellDisplayRectangle(e.ColumnIndex,e.RowIndex,false);
                        // The tooltip's x position is clamped to at least 5, so a partly
                        // scrolled-off cell still gets a visible tooltip.
                        tip.Show(catalog.Summary(r),grid,Math.Max(5,c.Left),c.Bottom,6000);
                    }
                    if(!split.Panel2Collapsed)ShowSelection(false);
                }
            };
            // Finds the row's reservation in filtered by the "Reserva" cell. If none matches, no
            // tooltip text is set.
            grid.CellToolTipTextNeeded+=delegate(object o,DataGridViewCellToolTipTextNeededEventArgs e){
                if(e.RowIndex>=0&&e.ColumnIndex>=0){
                    var id=Convert.ToString(grid.Rows[e.RowIndex].Cells["Reserva"].Value);
                    var r=filtered.FirstOrDefault(x=>x.Id==id);
                    if(r!=null)
                    {
                        var c=grid.Columns[e.ColumnIndex].Name;
                        // Priority order: indicator text for Retiro, Seat Price or Daily Rate;
                        // then the catalog summary for product columns; then the cell's formatted
                        // text.
                        var indicatorTip=c=="Retiro"?calendarEventIndicator.GetTooltip(id):(c=="Seat Price" || c=="Daily Rate"?seatPriceIndicator.GetTooltip(id):"");
                        e.ToolTipText=!string.IsNullOrEmpty(indicatorTip)?indicatorTip:(IsProductColumn(e.ColumnIndex)?catalog.Summary(r):Convert.ToString(grid.Rows[e.RowIndex].Cells[e.ColumnIndex].FormattedValue));
                    }
                }
            };
            // Clicking the current sort column toggles descending; clicking another column makes
            // it the key, ascending. Retiro ascending → Retiro gives descending, and → Estado
            // gives Estado ascending. The horizontal scroll offset is saved before ApplyFilters
            // and restored after it.
            grid.ColumnHeaderMouseClick+=delegate(object o,DataGridViewCellMouseEventArgs e){int scroll=grid.HorizontalScrollingOffset;string k=grid.Columns[e.ColumnIndex].Name;descending=sortKey==k&&!descending;sortKey=k;ApplyFilters();grid.HorizontalScrollingOffset=scroll;};

        }

        /// <summary>
        /// Builds three sub-tabs: products (grouping view beside coverage editor and sheet),
        /// glossary and tariff references. Moving the current cell in products calls
        /// SelectProductForEditing, and editor changes call RefreshClientConfiguration.
        /// </summary>
        void BuildCatalog()
        {
            productsTab=new TabPage("Productos"){Padding=new Padding(8),BackColor=Paper}; tabs.TabPages.Add(productsTab);
            var cat=catalogTabs;cat.Dock=DockStyle.Fill; productsTab.Controls.Add(cat);
            var p=new TabPage("Productos"){Padding=new Padding(5)};var glossaryTab=new TabPage("Glosario"){Padding=new Padding(5)};var rates=new TabPage("Referencias tarifarias"){Padding=new Padding(5)};cat.TabPages.AddRange(new[]{p,glossaryTab,rates});
            var split=new SplitContainer{Size=new Size(1300,500),Dock=DockStyle.Fill,Orientation=Orientation.Vertical,SplitterDistance=520};
            // The products grid is handed to the grouping controller, and the controller's View,
            // not the grid itself, is what goes into the split.
            productGrouping=new ProductGroupingController(products,catalog);split.Panel1.Controls.Add(productGrouping.View);
            split.Panel2.Padding=new Padding(8);
            p.Controls.Add(split);
            var productTabs=new TabControl{Dock=DockStyle.Fill};
            var coverageTab=new TabPage("Inclusiones");
            var sheetTab=new TabPage("Ficha y fuentes");
            productCoverageEditor=new ProductCoverageEditor(catalog,clientConfiguration);
            productCoverageEditor.SettingsChanged+=delegate{RefreshClientConfiguration();};
            coverageTab.Controls.Add(productCoverageEditor);
            sheetTab.Controls.Add(ReadPanel(productDetail));
            productTabs.TabPages.Add(coverageTab);productTabs.TabPages.Add(sheetTab);
            split.Panel2.Controls.Add(productTabs);
            products.CurrentCellChanged+=delegate{SelectProductForEditing();};
            var glossarySplit=new SplitContainer{Size=new Size(1300,500),Dock=DockStyle.Fill,SplitterDistance=540};glossarySplit.Panel1.Controls.Add(terms);glossarySplit.Panel2.Padding=new Padding(12);
            glossarySplit.Panel2.Controls.Add(ReadPanel(glossaryDetail));
            // The glossary detail follows the Sigla value of the current row. A null current row
            // leaves the text unchanged.
            glossaryTab.Controls.Add(glossarySplit);terms.SelectionChanged+=delegate{if(terms.CurrentRow!=null)glossaryDetail.Text=catalog.GlossaryText(Convert.ToString(terms.CurrentRow.Cells["Sigla"].Value));};
            var grids=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2};
            grids.RowStyles.Add(new RowStyle(SizeType.Absolute,45));grids.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            grids.Controls.Add(new Label{Text="Referencias literales de las fuentes. Pisos SEPT–OCT–NOV 2026; no se aplican automáticamente a los precios importados.\nLos guiones y las monedas no determinadas se conservan; los importes de períodos distintos no se mezclan.",Dock=DockStyle.Fill},0,0);
            grids.Controls.Add(tariffs,0,1);rates.Controls.Add(grids);
            // The glossary table is filled once, at build time, from catalog.Glossary, with the
            // code and name fields as text columns.
            var glossaryTable=new DataTable();foreach(var c in new[]{"Sigla","Nombre"})glossaryTable.Columns.Add(c);
            foreach(var row in catalog.Glossary)glossaryTable.Rows.Add(Catalog.Text(row,"code"),Catalog.Text(row,"name"));
            terms.DataSource=glossaryTable;SizeColumns(terms);
            // Tariff references: amounts that parse become decimals, the rest stay as literal text.
            var t=new DataTable();foreach(var c in new[]{"Tipo","Mercado","Clase","Período","Importe","Moneda","Vigencia","Fuente","Texto literal","Interpretación","Estado"})t.Columns.Add(c,c=="Importe"?typeof(object):typeof(string));
            // If TryCatalogAmount fails, the raw text (for example a dash) is kept instead of a
            // number.
            foreach(var row in catalog.Tariffs){var amt=Catalog.Text(row,"amount");decimal v;object n=TryCatalogAmount(amt,out v)?(object)v:amt;
              t.Rows.Add(Catalog.Text(row,"kind"),Catalog.Text(row,"market"),Catalog.Text(row,"vehicleClass"),Catalog.Text(row,"period"),n,Catalog.Text(row,"currency"),Catalog.Text(row,"validityText"),Catalog.Text(row,"source"),Catalog.Text(row,"originalText"),Catalog.Text(row,"interpretation"),Catalog.Text(row,"status"));}
            tariffs.DataSource=t;SizeColumns(tariffs);
            // Numeric amounts are shown as right-aligned $ amounts.
            if(tariffs.Columns.Contains("Importe"))foreach(DataGridViewRow dr in tariffs.Rows)if(dr.Cells["Importe"].Value is decimal){dr.Cells["Importe"].Style.Format="'$ '0.##;'$ '-0.##;'$ '0";dr.Cells["Importe"].Style.FormatProvider=DisplayFormats.MoneyCulture;dr.Cells["Importe"].Style.Alignment=DataGridViewContentAlignment.MiddleRight;}
        }

        /// <summary>
        /// Adds the floors tab, a FloorTablesView over the shared store and catalog.
        /// </summary>
        void BuildFloors()
        {
            floorTab=new TabPage("Pisos"){Padding=new Padding(8),BackColor=Paper};
            floorView=new FloorTablesView(store,catalog){Dock=DockStyle.Fill};
            floorTab.Controls.Add(floorView);tabs.TabPages.Add(floorTab);
        }
        /// <summary>
        /// Adds the calendar tab over the shared store; any change to its events triggers
        /// RefreshCalendarEvents.
        /// </summary>
        void BuildCalendar()
        {
            calendarTab=new TabPage("Calendario"){Padding=new Padding(8),BackColor=Paper};
            calendarView=new CalendarView(store){Dock=DockStyle.Fill};
            calendarView.EventsChanged+=delegate{RefreshCalendarEvents();};
            calendarTab.Controls.Add(calendarView);
            tabs.TabPages.Add(calendarTab);
        }
    }
}
