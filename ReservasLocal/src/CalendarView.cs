/*
 * A Windows Forms control that shows a six-week month grid, a list of saved calendar events and an
 * editor for creating, changing and deleting events through the injected Store. Events read from
 * the store are held in the events list. RenderSavedEvents turns that list into grid rows, and
 * RenderCalendar expands it through CalendarEventRules.Occurrences into day labels and colours.
 * The two editor pickers also define the highlighted range: day clicks fill Desde and Hasta in two
 * steps, and picker edits move the shown month. Unsaved edits are found by comparing a text
 * snapshot of the editor with the baseline taken on load or reset, and the new, edit, delete and
 * cancel actions go through ConfirmDiscard first. A failed save or delete records conflict state
 * that the Actualizar lista button uses to reload, and EventsChanged fires after each successful
 * refresh, save or delete.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ReservasLocal
{
    public sealed class CalendarView : UserControl
    {
        /// <summary>
        /// Shared palette for buttons, labels and day cells; Selected both fills days inside the
        /// picker range and marks the chosen grid row.
        /// </summary>
        static readonly Color Navy = Color.FromArgb(24, 39, 61);
        static readonly Color Teal = Color.FromArgb(0, 103, 111);
        static readonly Color Paper = Color.FromArgb(246, 248, 251);
        static readonly Color Border = Color.FromArgb(222, 230, 238);
        static readonly Color Muted = Color.FromArgb(102, 118, 139);
        static readonly Color Selected = Color.FromArgb(218, 241, 242);
        static readonly Color Error = Color.FromArgb(155, 39, 50);
        /// <summary>
        /// Culture used for the month title, the day names in accessible text and tooltips, and the
        /// dd/MM/yyyy strings shown in the grid.
        /// </summary>
        static readonly CultureInfo Spanish = new CultureInfo("es-ES");

        /// <summary>
        /// Source and sink of all events; the constructor rejects null, so every later call can use
        /// it without a check.
        /// </summary>
        readonly Store store;
        readonly Panel viewport;
        readonly TableLayoutPanel content;
        readonly TableLayoutPanel pageHeader;
        readonly TableLayoutPanel calendarPanel;
        readonly Panel editorPanel;
        readonly TableLayoutPanel monthBar;
        readonly TableLayoutPanel weekdayBar;
        readonly TableLayoutPanel daysGrid;
        readonly TableLayoutPanel editorLayout;
        readonly Label pageTitle;
        readonly Label pageSubtitle;
        readonly Button previousMonthButton;
        readonly Button nextMonthButton;
        readonly Button todayButton;
        readonly Button newEventButton;
        readonly Button editEventButton;
        readonly Button deleteEventButton;
        readonly Button saveButton;
        readonly Button cancelButton;
        readonly Button refreshButton;
        readonly Label monthLabel;
        readonly Label eventsHeading;
        readonly Label editorHeading;
        readonly Label nameLabel;
        readonly Label fromLabel;
        readonly Label toLabel;
        readonly Label noteLabel;
        readonly Label repeatHelp;
        readonly Label statusLabel;
        readonly TextBox nameInput;
        readonly TextBox noteInput;
        readonly DateTimePicker fromInput;
        readonly DateTimePicker toInput;
        readonly CheckBox repeatInput;
        readonly DataGridView savedEvents;
        readonly ToolTip calendarToolTip;
        /// <summary>
        /// Maps each of the 42 dates currently drawn to its button; RenderCalendar clears and
        /// refills it, so entries last only until the next render.
        /// </summary>
        readonly Dictionary<DateTime, Button> dayButtons;
        /// <summary>
        /// Remembers the size multiplier and style each control got through SetFont, so
        /// ApplyFontBindings can rebuild its font when the control's base Font changes.
        /// </summary>
        readonly Dictionary<Control, FontSpec> fontBindings;
        /// <summary>
        /// Every Font made by CreateFont is kept here so Dispose can release them.
        /// </summary>
        readonly List<Font> ownedFonts;
        /// <summary>
        /// In-memory copy of the store's events: replaced on refresh, and patched in place after a
        /// save or a delete.
        /// </summary>
        readonly List<CalendarEvent> events;

        /// <summary>
        /// First day of the displayed month; every assignment builds it with day 1.
        /// </summary>
        DateTime shownMonth;
        /// <summary>
        /// Two-click range state: after the first day click, awaitingRangeEnd is true and
        /// firstRangeDate holds that click's date.
        /// </summary>
        DateTime? firstRangeDate;
        bool awaitingRangeEnd;
        /// <summary>
        /// True while code writes the pickers, so PickerChanged ignores the ValueChanged events
        /// those writes raise.
        /// </summary>
        bool settingControls;
        /// <summary>
        /// Records whether the last ArrangeContent chose the single-column layout.
        /// </summary>
        bool stackedLayout;
        /// <summary>
        /// Set after a failed save or delete. refreshConflictReloadEditor means the next conflict
        /// refresh should load the store's copy of refreshConflictId into the editor.
        /// </summary>
        bool refreshConflictPending;
        bool refreshConflictReloadEditor;
        /// <summary>
        /// Set once by Dispose; it stops a second Dispose and any layout pass after disposal.
        /// </summary>
        bool disposed;
        long? refreshConflictId;
        /// <summary>
        /// Event currently loaded in the editor; null while the editor describes a new event.
        /// </summary>
        CalendarEvent editingEvent;
        /// <summary>
        /// Snapshot string taken when the editor was last loaded or reset; IsDirty compares the
        /// current snapshot with it.
        /// </summary>
        string baseline;

        /// <summary>
        /// When set, AskConfirmation returns this delegate's answer instead of showing a message
        /// box.
        /// </summary>
        internal Func<string, DialogResult> ConfirmationDialogForTests;

        /// <summary>
        /// Raised after a successful refresh, save or delete, never after a failed one.
        /// </summary>
        public event EventHandler EventsChanged;

        public CalendarView(Store store)
        {
            // Every child control and collection is created before BuildControls, because
            // BuildControls ends in ArrangeContent and RenderCalendar, which touch them all.
            if (store == null) throw new ArgumentNullException("store");
            this.store = store;
            Dock = DockStyle.Fill;
            BackColor = Paper;
            Font = new Font("Segoe UI", 9F);
            AutoScroll = false;
            viewport = new Panel();
            content = new TableLayoutPanel();
            pageHeader = new TableLayoutPanel();
            calendarPanel = new TableLayoutPanel();
            editorPanel = new Panel();
            monthBar = new TableLayoutPanel();
            weekdayBar = new TableLayoutPanel();
            daysGrid = new TableLayoutPanel();
            editorLayout = new TableLayoutPanel();
            pageTitle = new Label();
            pageSubtitle = new Label();
            previousMonthButton = new Button();
            nextMonthButton = new Button();
            todayButton = new Button();
            newEventButton = new Button();
            editEventButton = new Button();
            deleteEventButton = new Button();
            saveButton = new Button();
            cancelButton = new Button();
            refreshButton = new Button();
            monthLabel = new Label();
            eventsHeading = new Label();
            editorHeading = new Label();
            nameLabel = new Label();
            fromLabel = new Label();
            toLabel = new Label();
            noteLabel = new Label();
            repeatHelp = new Label();
            statusLabel = new Label();
            nameInput = new TextBox();
            noteInput = new TextBox();
            fromInput = new DateTimePicker();
            toInput = new DateTimePicker();
            repeatInput = new CheckBox();
            savedEvents = new DataGridView();
            calendarToolTip = new ToolTip();
            dayButtons = new Dictionary<DateTime, Button>();
            fontBindings = new Dictionary<Control, FontSpec>();
            ownedFonts = new List<Font>();
            events = new List<CalendarEvent>();
            // Must be set before BuildControls, since the first RenderCalendar formats this month.
            shownMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            BuildControls();
            // A size change re-runs the layout. A font change rebuilds the bound fonts first, so
            // the layout then scales from the new base size.
            SizeChanged += (o, e) => ArrangeContent();
            FontChanged += (o, e) => { ApplyFontBindings(); ArrangeContent(); };
            // The load runs while the editor is still blank, so IsDirty is false and no editor
            // sync happens; a store failure shows in the status label instead of throwing.
            // ResetEditor(false) then sets both pickers to today and takes the first baseline.
            RefreshEvents();
            ResetEditor(false);
        }

        /// <summary>
        /// Internal accessors that give tests the private controls and state.
        /// </summary>
        internal Button PreviousMonthButtonForTests { get { return previousMonthButton; } }
        internal Button NextMonthButtonForTests { get { return nextMonthButton; } }
        internal Button TodayButtonForTests { get { return todayButton; } }
        internal Button NewEventButtonForTests { get { return newEventButton; } }
        internal Button EditEventButtonForTests { get { return editEventButton; } }
        internal Button DeleteEventButtonForTests { get { return deleteEventButton; } }
        internal Button SaveButtonForTests { get { return saveButton; } }
        internal Button CancelButtonForTests { get { return cancelButton; } }
        internal Button RefreshButtonForTests { get { return refreshButton; } }
        internal DateTimePicker FromInputForTests { get { return fromInput; } }
        internal DateTimePicker ToInputForTests { get { return toInput; } }
        internal TextBox NameInputForTests { get { return nameInput; } }
        internal TextBox NoteInputForTests { get { return noteInput; } }
        internal CheckBox RepeatInputForTests { get { return repeatInput; } }
        internal DataGridView SavedEventsForTests { get { return savedEvents; } }
        internal Label StatusForTests { get { return statusLabel; } }
        internal Label RepeatHelpForTests { get { return repeatHelp; } }
        internal DateTime ShownMonthForTests { get { return shownMonth; } }
        /// <summary>
        /// Scrolls the viewport so the target control becomes visible.
        /// </summary>
        internal void ScrollToForTests(Control target) { viewport.ScrollControlIntoView(target); }
        internal void ScrollToTopForTests() { viewport.AutoScrollPosition = Point.Empty; }
        internal bool HasUnsavedChangesForTests { get { return IsDirty(); } }
        /// <summary>
        /// Looks up by date part only; returns null for any date outside the 42 cells drawn last.
        /// </summary>
        internal Button DayButtonForTests(DateTime date)
        {
            Button button;
            return dayButtons.TryGetValue(date.Date, out button) ? button : null;
        }

        void BuildControls()
        {
            viewport.Dock = DockStyle.Fill;
            viewport.AutoScroll = true;
            viewport.BackColor = Paper;
            viewport.Padding = new Padding(8);
            viewport.AccessibleName = "Calendario de eventos, contenido desplazable";
            Controls.Add(viewport);
            // content is sized explicitly by ArrangeContent instead of docked, so the viewport's
            // AutoScroll can scroll when content is larger than the visible area.
            content.Location = Point.Empty;
            content.Margin = Padding.Empty;
            content.Padding = Padding.Empty;
            content.ColumnCount = 2;
            content.RowCount = 2;
            content.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            content.BackColor = Paper;
            content.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56F));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            viewport.Controls.Add(content);
            BuildHeaderPanel();
            BuildCalendarPanel();
            BuildEditorPanel();
            pageHeader.Dock = DockStyle.Fill;
            calendarPanel.Dock = DockStyle.Fill;
            editorPanel.Dock = DockStyle.Fill;
            content.Controls.Add(pageHeader, 0, 0);
            content.SetColumnSpan(pageHeader, 2);
            content.Controls.Add(calendarPanel, 0, 1);
            content.Controls.Add(editorPanel, 1, 1);
            // ArrangeContent clears these column, row and cell placements and rebuilds them for
            // the current width and font, so this starting layout is replaced at once.
            ArrangeContent();
        }

        void BuildHeaderPanel()
        {
            pageHeader.Dock = DockStyle.Fill;
            pageHeader.ColumnCount = 1;
            pageHeader.RowCount = 2;
            pageHeader.Margin = Padding.Empty;
            pageHeader.Padding = new Padding(3, 2, 0, 2);
            pageHeader.BackColor = Paper;
            pageHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            pageHeader.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            pageHeader.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            pageTitle.Text = "Calendario";
            pageTitle.Dock = DockStyle.Fill;
            pageTitle.TextAlign = ContentAlignment.MiddleLeft;
            pageTitle.ForeColor = Navy;
            pageTitle.AccessibleName = "Calendario";
            // Header title at 1.8 times the base size, e.g. 9pt base gives 16.2pt; SetFont records
            // the factor so font changes keep the ratio.
            SetFont(pageTitle, 1.8F, FontStyle.Bold);
            pageHeader.Controls.Add(pageTitle, 0, 0);
            pageSubtitle.Text = "Marcá fechas o rangos de eventos para recibir avisos en los retiros.";
            pageSubtitle.Dock = DockStyle.Fill;
            pageSubtitle.TextAlign = ContentAlignment.TopLeft;
            pageSubtitle.ForeColor = Muted;
            pageSubtitle.AccessibleName = "Descripción del calendario";
            pageHeader.Controls.Add(pageSubtitle, 0, 1);
        }

        void BuildCalendarPanel()
        {
            calendarPanel.BackColor = Paper;
            calendarPanel.Padding = new Padding(0, 0, 8, 0);
            calendarPanel.AccessibleName = "Calendario mensual y eventos guardados";
            calendarPanel.Dock = DockStyle.Fill;
            calendarPanel.ColumnCount = 1;
            calendarPanel.RowCount = 6;
            calendarPanel.Margin = Padding.Empty;
            calendarPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Base heights for the month bar, weekday header, day grid, heading, saved list and
            // action buttons; they sum to 524 of the 535 px calendarHeight at scale 1.
            // ArrangeContent keeps its own copy of these six values and indexes these six
            // RowStyles, so both lists must change together.
            float[] rows = new float[] { 36F, 26F, 258F, 28F, 140F, 36F };
            int r;
            for (r = 0; r < rows.Length; r++) calendarPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, rows[r]));
            monthBar.Dock = DockStyle.Fill; monthBar.Height = 36; monthBar.ColumnCount = 4; monthBar.RowCount = 1; monthBar.Margin = Padding.Empty; monthBar.Padding = Padding.Empty;
            monthBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40F)); monthBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            monthBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 66F)); monthBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40F));
            monthBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // Arrow glyph buttons; MoveMonth ignores moves past the 1753 to 9998 year bounds.
            StyleIconButton(previousMonthButton, "‹", "Mes anterior");
            previousMonthButton.Click += (o, e) => MoveMonth(-1);
            monthBar.Controls.Add(previousMonthButton, 0, 0); monthLabel.Dock = DockStyle.Fill; monthLabel.TextAlign = ContentAlignment.MiddleCenter; monthLabel.ForeColor = Navy; monthLabel.AccessibleName = "Mes mostrado"; SetFont(monthLabel, 1.35F, FontStyle.Bold); monthBar.Controls.Add(monthLabel, 1, 0);
            StyleButton(todayButton, "Hoy", true); todayButton.Click += (o, e) => SelectToday(); monthBar.Controls.Add(todayButton, 2, 0);
            StyleIconButton(nextMonthButton, "›", "Mes siguiente"); nextMonthButton.Click += (o, e) => MoveMonth(1); monthBar.Controls.Add(nextMonthButton, 3, 0);
            calendarPanel.Controls.Add(monthBar, 0, 0);
            weekdayBar.Dock = DockStyle.Fill; weekdayBar.Height = 26; weekdayBar.ColumnCount = 7; weekdayBar.RowCount = 1; weekdayBar.Margin = Padding.Empty; weekdayBar.Padding = Padding.Empty; weekdayBar.BackColor = Color.FromArgb(232, 239, 245);
            // Columns start on Monday; RenderCalendar's leading-day formula assumes the same
            // order.
            string[] days = new string[] { "Lun", "Mar", "Mié", "Jue", "Vie", "Sáb", "Dom" };
            for (int d = 0; d < days.Length; d++) { weekdayBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / 7F)); Label day = new Label { Text = days[d], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Navy, AccessibleName = days[d] }; SetFont(day, 1F, FontStyle.Bold); weekdayBar.Controls.Add(day, d, 0); }
            calendarPanel.Controls.Add(weekdayBar, 0, 1);
            // The Border back colour shows through single cell borders as grid lines. Seven by six
            // cells give 42 days, enough for a 31-day month after up to 6 leading days.
            daysGrid.Dock = DockStyle.Fill; daysGrid.Height = 258; daysGrid.ColumnCount = 7; daysGrid.RowCount = 6; daysGrid.Margin = Padding.Empty; daysGrid.Padding = Padding.Empty; daysGrid.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single; daysGrid.BackColor = Border;
            for (int c = 0; c < 7; c++) daysGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / 7F));
            for (int row = 0; row < 6; row++) daysGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / 6F));
            calendarPanel.Controls.Add(daysGrid, 0, 2);
            eventsHeading.Text = "Eventos guardados"; eventsHeading.Dock = DockStyle.Fill; eventsHeading.Height = 28; eventsHeading.TextAlign = ContentAlignment.BottomLeft; eventsHeading.ForeColor = Navy; eventsHeading.AccessibleName = "Eventos guardados"; eventsHeading.Padding = new Padding(1, 3, 0, 3); SetFont(eventsHeading, 1F, FontStyle.Bold); calendarPanel.Controls.Add(eventsHeading, 0, 3);
            ConfigureSavedEventsGrid();
            savedEvents.Dock = DockStyle.Fill; savedEvents.Height = 140; savedEvents.AccessibleName = "Lista de eventos guardados";
            calendarPanel.Controls.Add(savedEvents, 0, 4);
            // Row of buttons for the selected list entry; AutoScroll lets them scroll instead of
            // clipping when the panel is narrow.
            FlowLayoutPanel eventActions = new FlowLayoutPanel { Dock = DockStyle.Fill, Height = 36, WrapContents = false, AutoScroll = true, Margin = Padding.Empty, Padding = new Padding(0, 3, 0, 0), BackColor = Paper };
            StyleButton(editEventButton, "Editar seleccionado", false); editEventButton.Width = 150; editEventButton.Click += (o, e) => EditSelected(); eventActions.Controls.Add(editEventButton);
            StyleButton(deleteEventButton, "Eliminar", false); deleteEventButton.Width = 94; deleteEventButton.Margin = new Padding(6, 0, 0, 0); deleteEventButton.Click += (o, e) => DeleteSelected(); eventActions.Controls.Add(deleteEventButton);
            calendarPanel.Controls.Add(eventActions, 0, 5);
            // Delays in milliseconds; ShowAlways shows day tooltips even when the form is not the
            // active window.
            calendarToolTip.InitialDelay = 350; calendarToolTip.ReshowDelay = 100; calendarToolTip.AutoPopDelay = 15000; calendarToolTip.ShowAlways = true;
        }

        void ConfigureSavedEventsGrid()
        {
            // Read-only, single full-row selection and manual columns: RenderSavedEvents adds rows
            // itself and stores each CalendarEvent in the row Tag.
            savedEvents.ReadOnly = true;
            savedEvents.AllowUserToAddRows = false;
            savedEvents.AllowUserToDeleteRows = false;
            savedEvents.AllowUserToResizeRows = false;
            savedEvents.AllowUserToOrderColumns = false;
            savedEvents.AutoGenerateColumns = false;
            savedEvents.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            savedEvents.BackgroundColor = Color.White;
            savedEvents.BorderStyle = BorderStyle.FixedSingle;
            savedEvents.RowHeadersVisible = false;
            savedEvents.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            savedEvents.MultiSelect = false;
            savedEvents.EnableHeadersVisualStyles = false;
            savedEvents.ColumnHeadersHeight = 28;
            savedEvents.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            savedEvents.RowTemplate.Height = 28;
            savedEvents.GridColor = Border;
            savedEvents.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            savedEvents.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(232, 239, 245),
                ForeColor = Navy,
                Font = CreateFont(1F, FontStyle.Bold),
                Padding = new Padding(4)
            };
            savedEvents.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White,
                ForeColor = Navy,
                SelectionBackColor = Selected,
                SelectionForeColor = Navy,
                Font = Font,
                Padding = new Padding(4)
            };
            savedEvents.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 251, 253);
            // Fill weights 37, 43 and 20 add to 100, so they share the width like percentages once
            // each column's minimum width is met.
            savedEvents.Columns.Add(new DataGridViewTextBoxColumn { Name = "EventName", HeaderText = "Evento", FillWeight = 37F, MinimumWidth = 80, SortMode = DataGridViewColumnSortMode.NotSortable });
            savedEvents.Columns.Add(new DataGridViewTextBoxColumn { Name = "EventRange", HeaderText = "Rango de fechas", FillWeight = 43F, MinimumWidth = 130, SortMode = DataGridViewColumnSortMode.NotSortable });
            savedEvents.Columns.Add(new DataGridViewTextBoxColumn { Name = "EventRepeat", HeaderText = "Repetición", FillWeight = 20F, MinimumWidth = 72, SortMode = DataGridViewColumnSortMode.NotSortable });
            savedEvents.CellDoubleClick += delegate(object o, DataGridViewCellEventArgs e)
            {
                // RowIndex is -1 for the header row, so double-clicking a header does not open the
                // editor.
                if (e.RowIndex >= 0) EditSelected();
            };
            // Edit and delete are enabled only while the current row carries an event.
            savedEvents.SelectionChanged += delegate
            {
                bool hasSelection = SelectedEvent() != null;
                editEventButton.Enabled = hasSelection;
                deleteEventButton.Enabled = hasSelection;
            };
        }

        void BuildEditorPanel()
        {
            editorPanel.BackColor = Color.White;
            editorPanel.Padding = new Padding(13, 10, 13, 12);
            editorPanel.BorderStyle = BorderStyle.FixedSingle;
            editorPanel.AccessibleName = "Editor de eventos";
            editorLayout.Dock = DockStyle.Fill;
            editorLayout.ColumnCount = 2;
            editorLayout.RowCount = 12;
            editorLayout.Margin = Padding.Empty;
            editorLayout.Padding = Padding.Empty;
            editorLayout.BackColor = Color.White;
            editorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            editorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            // Row heights at scale 1: heading with the new button, name label, name box,
            // Desde/Hasta labels, pickers, repeat check, repeat help, note label, note box,
            // save/cancel, status with refresh, and a last row taking the rest. ArrangeContent
            // later overwrites all 12 heights with scaled values.
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 27F));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 84F));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 43F));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            editorHeading.Text = "Nuevo evento";
            editorHeading.Dock = DockStyle.Fill;
            editorHeading.TextAlign = ContentAlignment.MiddleLeft;
            editorHeading.ForeColor = Navy;
            editorHeading.AccessibleName = "Título del editor";
            SetFont(editorHeading, 1.25F, FontStyle.Bold);
            editorLayout.Controls.Add(editorHeading, 0, 0);
            // Right-to-left flow pins the new-event button to the panel's right edge.
            FlowLayoutPanel headerActions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty, Padding = new Padding(0, 3, 0, 0), BackColor = Color.White };
            StyleButton(newEventButton, "+ Nuevo evento", false); newEventButton.Width = 130; newEventButton.Click += (o, e) => BeginNewEvent(); headerActions.Controls.Add(newEventButton);
            editorLayout.Controls.Add(headerActions, 1, 0);
            ConfigureLabel(nameLabel, "Nombre del evento"); editorLayout.Controls.Add(nameLabel, 0, 1); editorLayout.SetColumnSpan(nameLabel, 2);
            // MaxLength stops typing at 120 characters; the accessible description states the same
            // limit.
            ConfigureText(nameInput, "Nombre del evento", 120); nameInput.AccessibleDescription = "Hasta 120 caracteres"; editorLayout.Controls.Add(nameInput, 0, 2); editorLayout.SetColumnSpan(nameInput, 2);
            ConfigureLabel(fromLabel, "Desde"); ConfigureLabel(toLabel, "Hasta"); editorLayout.Controls.Add(fromLabel, 0, 3); editorLayout.Controls.Add(toLabel, 1, 3);
            ConfigureDate(fromInput, "Fecha desde"); ConfigureDate(toInput, "Fecha hasta"); editorLayout.Controls.Add(fromInput, 0, 4); editorLayout.Controls.Add(toInput, 1, 4);
            repeatInput.Text = "Repetir todos los años"; repeatInput.AutoSize = true; repeatInput.ForeColor = Navy; repeatInput.AccessibleName = "Repetir todos los años";
            // The help text depends on the check box and on whether a picker sits on 29/02.
            repeatInput.CheckedChanged += delegate { UpdateRepeatHelp(); };
            editorLayout.Controls.Add(repeatInput, 0, 5); editorLayout.SetColumnSpan(repeatInput, 2);
            repeatHelp.Dock = DockStyle.Fill; repeatHelp.AutoEllipsis = false; repeatHelp.ForeColor = Muted; repeatHelp.TextAlign = ContentAlignment.TopLeft; repeatHelp.Margin = new Padding(0, 2, 0, 2); repeatHelp.AccessibleName = "Ayuda de repetición";
            editorLayout.Controls.Add(repeatHelp, 0, 6); editorLayout.SetColumnSpan(repeatHelp, 2);
            ConfigureLabel(noteLabel, "Nota"); editorLayout.Controls.Add(noteLabel, 0, 7); editorLayout.SetColumnSpan(noteLabel, 2);
            // Multiline note with Enter accepted as a newline, capped at 1000 characters.
            noteInput.Multiline = true; noteInput.MaxLength = 1000; noteInput.ScrollBars = ScrollBars.Vertical; noteInput.AcceptsReturn = true; noteInput.AccessibleName = "Nota"; noteInput.AccessibleDescription = "Hasta 1000 caracteres"; noteInput.Dock = DockStyle.Fill; noteInput.Margin = new Padding(0, 0, 0, 2);
            editorLayout.Controls.Add(noteInput, 0, 8); editorLayout.SetColumnSpan(noteInput, 2);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty, Padding = new Padding(0, 5, 0, 0), BackColor = Color.White };
            StyleButton(saveButton, "Guardar evento", true); saveButton.Width = 156; saveButton.Click += (o, e) => SaveEvent(); actions.Controls.Add(saveButton);
            StyleButton(cancelButton, "Cancelar", false); cancelButton.Width = 100; cancelButton.Margin = new Padding(7, 0, 0, 0); cancelButton.Click += (o, e) => CancelEditing(); actions.Controls.Add(cancelButton);
            editorLayout.Controls.Add(actions, 0, 9); editorLayout.SetColumnSpan(actions, 2);
            statusLabel.Text = string.Empty; statusLabel.Dock = DockStyle.Fill; statusLabel.ForeColor = Muted; statusLabel.TextAlign = ContentAlignment.MiddleLeft; statusLabel.AutoEllipsis = true; statusLabel.AccessibleName = "Estado de guardado"; statusLabel.Margin = new Padding(0, 5, 0, 0);
            editorLayout.Controls.Add(statusLabel, 0, 10);
            // Hidden until SetStatus is called with canRefresh true, which happens after a failed
            // save, delete or load.
            StyleButton(refreshButton, "Actualizar lista", false); refreshButton.Width = 126; refreshButton.Visible = false; refreshButton.Margin = new Padding(0, 7, 0, 0);
            refreshButton.Click += delegate { RefreshAfterConflict(); };
            editorLayout.Controls.Add(refreshButton, 1, 10);
            editorPanel.Controls.Add(editorLayout);
            // PickerChanged returns early while settingControls is set, so only user edits move
            // the month and cancel a half-finished range click.
            fromInput.ValueChanged += delegate { PickerChanged(true); };
            toInput.ValueChanged += delegate { PickerChanged(false); };
        }

        void ConfigureLabel(Label label, string text)
        {
            label.Text = text;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.ForeColor = Navy;
            label.Margin = new Padding(0, 1, 0, 1);
        }

        /// <summary>
        /// MaxLength caps typed input at the given count; the caller states the same limit in the
        /// accessible description.
        /// </summary>
        void ConfigureText(TextBox box, string accessibleName, int maximum)
        {
            box.MaxLength = maximum;
            box.Dock = DockStyle.Fill;
            box.Margin = new Padding(0, 1, 0, 4);
            box.AccessibleName = accessibleName;
        }

        /// <summary>
        /// Dates are shown day-first. MinDate and MaxDate are the same bounds that ClampDate,
        /// MoveMonth and SelectToday keep, so programmatic writes stay inside the allowed picker
        /// range.
        /// </summary>
        void ConfigureDate(DateTimePicker picker, string accessibleName)
        {
            picker.Format = DateTimePickerFormat.Custom;
            picker.CustomFormat = "dd/MM/yyyy";
            picker.ShowUpDown = false;
            picker.Dock = DockStyle.Fill;
            picker.Margin = new Padding(0, 1, 5, 3);
            picker.AccessibleName = accessibleName;
            picker.MinDate = new DateTime(1753, 1, 1);
            picker.MaxDate = new DateTime(9998, 12, 31);
        }

        /// <summary>
        /// Primary buttons are filled teal with bold white text; others are white with navy text
        /// and a Border-coloured outline. The accessible name defaults to the visible text.
        /// </summary>
        void StyleButton(Button button, string text, bool primary)
        {
            button.Text = text;
            button.AutoSize = false;
            button.Height = 31;
            button.Margin = new Padding(0);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = primary ? Teal : Border;
            button.UseVisualStyleBackColor = false;
            button.BackColor = primary ? Teal : Color.White;
            button.ForeColor = primary ? Color.White : Navy;
            SetFont(button, 1F, primary ? FontStyle.Bold : FontStyle.Regular);
            button.AccessibleName = text;
        }

        /// <summary>
        /// The glyph is not a readable name, so a spoken name replaces it. The second SetFont
        /// overwrites StyleButton's binding with bold.
        /// </summary>
        void StyleIconButton(Button button, string text, string name)
        {
            StyleButton(button, text, false);
            button.AccessibleName = name;
            button.Width = 38;
            SetFont(button, 1F, FontStyle.Bold);
        }

        /// <summary>
        /// Size is the current base size times the multiplier, e.g. 9pt × 1.35 = 12.15pt for the
        /// month label. Each call allocates a new Font and adds it to ownedFonts.
        /// </summary>
        Font CreateFont(float multiplier, FontStyle style)
        {
            Font created = new Font(Font.FontFamily, Font.SizeInPoints * multiplier, style);
            ownedFonts.Add(created);
            return created;
        }

        void SetFont(Control control, float multiplier, FontStyle style)
        {
            // Overwrites any earlier binding, so the last SetFont for a control decides its font
            // after later rescaling.
            fontBindings[control] = new FontSpec { SizeMultiplier = multiplier, Style = style };
            control.Font = CreateFont(multiplier, style);
        }

        void ApplyFontBindings()
        {
            // Iterates a copy of the bindings and skips disposed controls, so controls that were
            // removed do not get new fonts.
            foreach (KeyValuePair<Control, FontSpec> pair in fontBindings.ToArray())
            {
                if (!pair.Key.IsDisposed) pair.Key.Font = CreateFont(pair.Value.SizeMultiplier, pair.Value.Style);
            }
            // The list's cell styles are not in fontBindings, so they are refreshed here
            // separately.
            savedEvents.DefaultCellStyle.Font = Font;
            savedEvents.ColumnHeadersDefaultCellStyle.Font = CreateFont(1F, FontStyle.Bold);
        }

        /// <summary>
        /// Scale is the base size divided by 9, floored at 1, so fonts below 9pt never shrink the
        /// layout. At 13.5pt, scale 1.5 gives padding 12, a stacking threshold of 1230 px, header
        /// 96, calendar 803 (ceil of 802.5), editor 792 and gap 15. Stacked content is then
        /// 96+803+792+15 = 1706 px tall, and side by side it is 96+max(803,792) = 899.
        /// </summary>
        void ArrangeContent()
        {
            // SizeChanged and FontChanged can still arrive while or after the control is torn
            // down.
            if (disposed || viewport.IsDisposed || content.IsDisposed) return;
            float scale = Math.Max(1F, Font.SizeInPoints / 9F);
            int outerPadding = (int)Math.Ceiling(8F * scale); viewport.Padding = new Padding(outerPadding);
            // Width is floored at 300, so a narrower viewport scrolls horizontally instead of
            // squeezing the panels.
            int clientWidth = Math.Max(300, viewport.ClientSize.Width - viewport.Padding.Horizontal);
            bool stacked = clientWidth < (int)Math.Ceiling(820F * scale);
            int headerHeight = (int)Math.Ceiling(64F * scale); int calendarHeight = (int)Math.Ceiling(535F * scale);
            int editorHeight = (int)Math.Ceiling(528F * scale); int gap = (int)Math.Ceiling(10F * scale);
            content.SuspendLayout();
            try
            {
                content.Width = clientWidth; content.Height = headerHeight + (stacked ? calendarHeight + editorHeight + gap : Math.Max(calendarHeight, editorHeight));
                // The three panels are removed and re-added, not recreated, so they can move
                // between the one-column and two-column grids and keep their state.
                content.ColumnStyles.Clear(); content.RowStyles.Clear(); content.Controls.Clear();
                if (stacked)
                {
                    content.ColumnCount = 1; content.RowCount = 3;
                    content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                    content.RowStyles.Add(new RowStyle(SizeType.Absolute, headerHeight)); content.RowStyles.Add(new RowStyle(SizeType.Absolute, calendarHeight)); content.RowStyles.Add(new RowStyle(SizeType.Absolute, editorHeight));
                    pageHeader.Dock = DockStyle.Fill; calendarPanel.Dock = DockStyle.Fill; editorPanel.Dock = DockStyle.Fill;
                    content.Controls.Add(pageHeader, 0, 0); content.SetColumnSpan(pageHeader, 1); content.Controls.Add(calendarPanel, 0, 1); content.Controls.Add(editorPanel, 0, 2);
                }
                else
                {
                    content.ColumnCount = 2; content.RowCount = 2;
                    content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56F)); content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
                    content.RowStyles.Add(new RowStyle(SizeType.Absolute, headerHeight)); content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                    pageHeader.Dock = DockStyle.Fill; calendarPanel.Dock = DockStyle.Fill; editorPanel.Dock = DockStyle.Fill;
                    content.Controls.Add(pageHeader, 0, 0); content.SetColumnSpan(pageHeader, 2); content.Controls.Add(calendarPanel, 0, 1); content.Controls.Add(editorPanel, 1, 1);
                }
                stackedLayout = stacked; pageHeader.Height = headerHeight; calendarPanel.Height = calendarHeight; editorPanel.Height = editorHeight;
                // Inner heights use the same scale factor as the outer panels, so the calendar
                // rows keep their proportions at larger fonts.
                float effective = scale; monthBar.Height = (int)Math.Ceiling(36F * effective); weekdayBar.Height = (int)Math.Ceiling(26F * effective); daysGrid.Height = (int)Math.Ceiling(258F * effective); savedEvents.Height = (int)Math.Ceiling(140F * effective); eventsHeading.Height = (int)Math.Ceiling(28F * effective);
                pageHeader.Padding = new Padding((int)Math.Ceiling(3F * effective), (int)Math.Ceiling(2F * effective), 0, (int)Math.Ceiling(2F * effective)); calendarPanel.Padding = new Padding(0, 0, (int)Math.Ceiling(8F * effective), 0); editorPanel.Padding = new Padding((int)Math.Ceiling(13F * effective), (int)Math.Ceiling(10F * effective), (int)Math.Ceiling(13F * effective), (int)Math.Ceiling(12F * effective));
                // Only the fixed month-bar columns are scaled; column 1 is a percentage and takes
                // the remaining width for the month label.
                pageHeader.RowStyles[0].Height = 36F * effective; monthBar.ColumnStyles[0].Width = 40F * effective; monthBar.ColumnStyles[2].Width = 66F * effective; monthBar.ColumnStyles[3].Width = 40F * effective;
                float[] calendarRows = new float[] { 36F, 26F, 258F, 28F, 140F, 36F };
                // These six values index calendarPanel's six RowStyles made in BuildCalendarPanel;
                // the counts must stay equal or the indexer throws.
                for (int calendarRowIndex = 0; calendarRowIndex < calendarRows.Length; calendarRowIndex++) calendarPanel.RowStyles[calendarRowIndex].Height = calendarRows[calendarRowIndex] * effective;
                // Button sizes scale from the same base widths and the 31 px height set when each
                // button was built.
                previousMonthButton.Height = (int)Math.Ceiling(31F * effective); nextMonthButton.Height = (int)Math.Ceiling(31F * effective); todayButton.Height = (int)Math.Ceiling(31F * effective); newEventButton.Height = (int)Math.Ceiling(31F * effective); editEventButton.Height = (int)Math.Ceiling(31F * effective); deleteEventButton.Height = (int)Math.Ceiling(31F * effective); saveButton.Height = (int)Math.Ceiling(31F * effective); cancelButton.Height = (int)Math.Ceiling(31F * effective); refreshButton.Height = (int)Math.Ceiling(31F * effective);
                previousMonthButton.Width = (int)Math.Ceiling(38F * effective); nextMonthButton.Width = (int)Math.Ceiling(38F * effective); todayButton.Width = (int)Math.Ceiling(66F * effective); newEventButton.Width = (int)Math.Ceiling(130F * effective); editEventButton.Width = (int)Math.Ceiling(150F * effective); deleteEventButton.Width = (int)Math.Ceiling(94F * effective); saveButton.Width = (int)Math.Ceiling(156F * effective); cancelButton.Width = (int)Math.Ceiling(100F * effective); refreshButton.Width = (int)Math.Ceiling(126F * effective);
                savedEvents.RowTemplate.Height = (int)Math.Ceiling(28F * effective); savedEvents.ColumnHeadersHeight = (int)Math.Ceiling(28F * effective);
                // Twelve values, one per editorLayout row style, each multiplied by the scale.
                editorLayout.SuspendLayout(); float[] rows = new float[] { 42F, 25F, 34F, 27F, 35F, 34F, 58F, 25F, 84F, 43F, 52F, 20F };
                for (int i = 0; i < rows.Length; i++) editorLayout.RowStyles[i].Height = rows[i] * effective; editorLayout.ResumeLayout(true);
                viewport.PerformLayout(); content.PerformLayout();
            }
            finally { content.ResumeLayout(true); }
            // The day grid is rebuilt after every layout pass, including each resize.
            RenderCalendar();
        }

        /// <summary>
        /// Public reload; a dirty editor draft is kept, and an untouched editor follows the store's
        /// copy of its event.
        /// </summary>
        public void RefreshEvents() { RefreshEventsCore(null, false); }

        void RefreshAfterConflict()
        {
            // A forced reload applies only after a failed save of an existing event, the one case
            // where refreshConflictReloadEditor is set. If that same event has a dirty draft, the
            // user must agree to drop it first.
            long? forceReloadId = refreshConflictPending && refreshConflictReloadEditor ? refreshConflictId : null;
            if (forceReloadId.HasValue && editingEvent != null && editingEvent.Id == forceReloadId.Value && IsDirty())
            {
                if (AskConfirmation("El evento cambió en otra vista. ¿Descartar tu borrador y cargar la versión actual?") != DialogResult.Yes) return;
            }
            RefreshEventsCore(forceReloadId, true);
        }

        void RefreshEventsCore(long? forceReloadId, bool explicitConflictRefresh)
        {
            bool changed = false;
            // Both values are read before the list is replaced: IsDirty reads the editor, and the
            // selected row's event comes from the old rows.
            bool syncEditor = !IsDirty();
            long? editedId = editingEvent == null ? (long?)null : editingEvent.Id;
            CalendarEvent previousSelection = SelectedEvent();
            long? selectedId = previousSelection == null ? (long?)null : previousSelection.Id;
            try
            {
                // GetCalendarEvents runs before Clear, so if the store throws the old list stays
                // in place; a null result leaves the list empty.
                List<CalendarEvent> loaded = store.GetCalendarEvents(); events.Clear(); if (loaded != null) events.AddRange(loaded);
                // A forced reload also selects that event in the list; otherwise the row selected
                // before the refresh stays selected if it still exists.
                long? preferredId = forceReloadId ?? selectedId;
                if (forceReloadId.HasValue)
                {
                    CalendarEvent forced = events.FirstOrDefault(delegate(CalendarEvent x) { return x.Id == forceReloadId.Value; });
                    // If the event is gone from the store, the editor becomes a new-event form but
                    // keeps the current picker range.
                    if (forced != null) LoadEvent(forced); else ResetEditor(true);
                }
                else if (syncEditor && editedId.HasValue)
                {
                    CalendarEvent refreshed = events.FirstOrDefault(delegate(CalendarEvent x) { return x.Id == editedId.Value; });
                    if (refreshed != null) LoadEvent(refreshed); else ResetEditor(true);
                }
                // Only an explicit conflict refresh clears the conflict state. A plain
                // RefreshEvents after a failure leaves the refresh button visible through the
                // canRefresh argument.
                if (explicitConflictRefresh) { refreshConflictPending = false; refreshConflictReloadEditor = false; refreshConflictId = null; }
                RenderSavedEvents(preferredId); RenderCalendar(); SetStatus("Eventos actualizados.", false, refreshConflictPending);
                changed = true;
            }
            catch (Exception ex) { SetStatus("No se pudieron actualizar los eventos: " + ex.Message, true, true); }
            if (changed) RaiseEventsChanged();
        }

        /// <summary>
        /// Returns true when nothing is dirty or the user agrees to discard. On agreement the
        /// editor returns to its baseline. On refusal it returns false and leaves the draft as it
        /// is.
        /// </summary>
        public bool ConfirmDiscard()
        {
            if (!IsDirty()) return true;
            if (AskConfirmation("Hay cambios sin guardar. ¿Descartarlos?") != DialogResult.Yes) return false;
            RestoreBaseline(); return true;
        }

        /// <summary>
        /// AddMonths throws beyond DateTime's range, and the year check keeps the shown month
        /// within the picker bounds. For example 9998-12-01 plus one month gives year 9999 and the
        /// move is ignored.
        /// </summary>
        void MoveMonth(int offset)
        {
            DateTime next;
            try { next = shownMonth.AddMonths(offset); } catch (ArgumentOutOfRangeException) { return; }
            if (next.Year < 1753 || next.Year > 9998) return;
            shownMonth = next; RenderCalendar();
        }

        void SelectToday()
        {
            DateTime today = DateTime.Today.Date;
            if (today.Year < 1753 || today.Year > 9998) return;
            shownMonth = new DateTime(today.Year, today.Month, 1);
            // Today becomes a one-day range. awaitingRangeEnd is false, so the next day click
            // starts a new range rather than ending one at today.
            SetRange(today, today); awaitingRangeEnd = false; firstRangeDate = today; RenderCalendar();
        }

        void RenderCalendar()
        {
            if (monthLabel.IsDisposed) return;
            monthLabel.Text = Spanish.TextInfo.ToTitleCase(shownMonth.ToString("MMMM yyyy", Spanish));
            monthLabel.AccessibleDescription = monthLabel.Text;
            // leading converts .NET's Sunday-first DayOfWeek to a Monday-first column: a month
            // starting on Sunday gives (0+6)%7 = 6 leading days, and one starting on Monday gives
            // 0.
            DateTime first = new DateTime(shownMonth.Year, shownMonth.Month, 1);
            int leading = ((int)first.DayOfWeek + 6) % 7;
            DateTime gridStart = first.AddDays(-leading);
            DateTime gridEnd;
            // gridStart plus 41 days is the 42nd cell. Near DateTime.MaxValue the add throws, so
            // the window end is clamped instead.
            try { gridEnd = gridStart.AddDays(41); } catch (ArgumentOutOfRangeException) { gridEnd = DateTime.MaxValue.Date; }
            List<CalendarOccurrence> occurrences;
            // If the rules fail, the error is shown without a refresh button and the grid is still
            // drawn, with no events.
            try { occurrences = CalendarEventRules.Occurrences(events, gridStart, gridEnd); }
            catch (Exception ex) { occurrences = new List<CalendarOccurrence>(); SetStatus("No se pudieron mostrar las ocurrencias: " + ex.Message, true, false); }
            Dictionary<DateTime, List<string>> byDate = new Dictionary<DateTime, List<string>>();
            foreach (CalendarOccurrence occurrence in occurrences ?? new List<CalendarOccurrence>())
            {
                if (occurrence == null || occurrence.Event == null) continue;
                // Each occurrence is clipped to the visible window, then its name is added to
                // every covered day once; two occurrences with the same name on one day show a
                // single entry.
                DateTime start = occurrence.StartDate.Date < gridStart ? gridStart : occurrence.StartDate.Date;
                DateTime end = occurrence.EndDate.Date > gridEnd ? gridEnd : occurrence.EndDate.Date;
                for (DateTime day = start; day <= end; day = day.AddDays(1))
                {
                    List<string> names;
                    if (!byDate.TryGetValue(day, out names)) { names = new List<string>(); byDate.Add(day, names); }
                    if (!names.Contains(occurrence.Event.Name)) names.Add(occurrence.Event.Name);
                }
            }
            daysGrid.SuspendLayout();
            try
            {
                calendarToolTip.RemoveAll();
                // Old buttons and their tooltips are removed and disposed before the 42 new
                // buttons are built, and dayButtons is refilled to match.
                foreach (Control old in daysGrid.Controls.Cast<Control>().ToArray()) { daysGrid.Controls.Remove(old); old.Dispose(); }
                dayButtons.Clear();
                for (int cell = 0; cell < 42; cell++)
                {
                    DateTime date = gridStart.AddDays(cell); List<string> names; byDate.TryGetValue(date, out names); names = names ?? new List<string>();
                    int row = cell / 7; int column = cell % 7;
                    // A cell shows at most two names, each cut to 16 characters; the accessible
                    // description and tooltip list every name in full.
                    string preview = string.Join("\n", names.Select(delegate(string x) { return DisplayName(x, 16); }).Take(2).ToArray());
                    string labelText = date.Day.ToString(CultureInfo.InvariantCulture) + (preview.Length == 0 ? string.Empty : "\n" + preview);
                    bool inRange = RangeIncludes(date);
                    bool hasEvents = names.Count > 0;
                    Button dayButton = new Button
                    {
                        Dock = DockStyle.Fill, Margin = Padding.Empty, Text = labelText, TextAlign = ContentAlignment.TopCenter,
                        FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Tag = date,
                        AccessibleName = date.ToString("dddd d MMMM yyyy", Spanish),
                        AccessibleDescription = names.Count == 0 ? "Seleccionar fecha" : "Eventos: " + string.Join("; ", names.ToArray()),
                        ForeColor = date.Month == shownMonth.Month ? Navy : Muted, BackColor = CalendarBack(date, hasEvents),
                        FlatAppearance = { BorderSize = 1, BorderColor = inRange || date.Date == DateTime.Today ? Teal : (hasEvents ? Color.FromArgb(157, 194, 198) : Border) }
                    };
                    // The first day of an adjacent month shows its short month name, so the month
                    // change is visible inside the grid.
                    if (date.Day == 1 && date.Month != shownMonth.Month) dayButton.Text = date.ToString("d MMM", Spanish) + (preview.Length == 0 ? string.Empty : "\n" + preview);
                    string tooltip = names.Count == 0 ? date.ToString("dddd dd/MM/yyyy", Spanish) : date.ToString("dddd dd/MM/yyyy", Spanish) + "\n" + string.Join("\n", names.ToArray());
                    calendarToolTip.SetToolTip(dayButton, tooltip);
                    // The date is read from the clicked button's Tag, not from the loop variable.
                    dayButton.Click += delegate(object o, EventArgs e) { Button clicked = o as Button; SelectCalendarDate((DateTime)clicked.Tag); };
                    daysGrid.Controls.Add(dayButton, column, row); dayButtons[date] = dayButton;
                }
            }
            finally { daysGrid.ResumeLayout(true); }
        }

        /// <summary>
        /// Reads the range from the pickers and swaps the ends when Hasta is before Desde, so a
        /// reversed range still highlights; both ends are included.
        /// </summary>
        bool RangeIncludes(DateTime date)
        {
            DateTime start = fromInput.Value.Date;
            DateTime end = toInput.Value.Date;
            if (end < start) { DateTime swap = start; start = end; end = swap; }
            return date.Date >= start && date.Date <= end;
        }

        /// <summary>
        /// The range highlight wins over event shading; days outside the shown month get paler
        /// versions of each colour.
        /// </summary>
        Color CalendarBack(DateTime date, bool hasEvents)
        {
            if (RangeIncludes(date)) return Selected;
            if (hasEvents) return date.Month == shownMonth.Month ? Color.FromArgb(231, 246, 246) : Color.FromArgb(241, 247, 248);
            return date.Month == shownMonth.Month ? Color.White : Color.FromArgb(248, 250, 252);
        }

        /// <summary>
        /// With max 16, a 20-character name becomes its first 15 characters plus "…", 16 in all;
        /// Math.Max keeps at least one character when max is 1 or less.
        /// </summary>
        static string DisplayName(string name, int max)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            return name.Length <= max ? name : name.Substring(0, Math.Max(1, max - 1)) + "…";
        }

        void SelectCalendarDate(DateTime date)
        {
            // Clicking a day from an adjacent month switches the view to that month.
            if (date.Month != shownMonth.Month || date.Year != shownMonth.Year) shownMonth = new DateTime(date.Year, date.Month, 1);
            if (awaitingRangeEnd && firstRangeDate.HasValue)
            {
                DateTime first = firstRangeDate.Value.Date;
                // The second click orders the two dates: clicking the 10th and then the 3rd gives
                // the range 3 to 10.
                SetRange(first < date ? first : date, first > date ? first : date);
                awaitingRangeEnd = false; firstRangeDate = null;
            }
            else { firstRangeDate = date.Date; SetRange(date, date); awaitingRangeEnd = true; }
            ClearStatus();
            RenderCalendar();
        }

        /// <summary>
        /// Both values are clamped before assignment, because a DateTimePicker throws
        /// ArgumentOutOfRangeException for values outside MinDate and MaxDate. settingControls
        /// keeps these writes from reaching PickerChanged.
        /// </summary>
        void SetRange(DateTime from, DateTime to)
        {
            settingControls = true;
            try { fromInput.Value = ClampDate(from); toInput.Value = ClampDate(to); }
            finally { settingControls = false; }
            UpdateRepeatHelp();
        }

        /// <summary>
        /// Also drops the time part, so the result is always a date at midnight within the picker
        /// bounds.
        /// </summary>
        static DateTime ClampDate(DateTime date)
        {
            DateTime minimum = new DateTime(1753, 1, 1);
            DateTime maximum = new DateTime(9998, 12, 31);
            if (date.Date < minimum) return minimum;
            if (date.Date > maximum) return maximum;
            return date.Date;
        }

        /// <summary>
        /// A user edit of either picker jumps the view to that picker's month and cancels any
        /// half-finished two-click range.
        /// </summary>
        void PickerChanged(bool from)
        {
            if (settingControls) return;
            DateTime anchor = from ? fromInput.Value.Date : toInput.Value.Date;
            shownMonth = new DateTime(anchor.Year, anchor.Month, 1);
            firstRangeDate = null;
            awaitingRangeEnd = false;
            UpdateRepeatHelp();
            RenderCalendar();
        }

        void UpdateRepeatHelp()
        {
            if (!repeatInput.Checked)
            {
                repeatHelp.Text = "El evento aplica exactamente a las fechas elegidas. El rango incluye Desde y Hasta.";
                return;
            }
            // The 29/02 text appears when either picker is on 29 February, whatever the year.
            repeatHelp.Text = fromInput.Value.Month == 2 && fromInput.Value.Day == 29 || toInput.Value.Month == 2 && toInput.Value.Day == 29 ?
                "Se repite desde el año de Desde y el rango debe durar menos de un año. Si un extremo es 29/02, se omite la ocurrencia en los años donde esa fecha no existe." :
                "Se repite desde el año de Desde, con los mismos días y meses. El rango debe durar menos de un año; se permiten rangos que cruzan de año.";
        }

        /// <summary>
        /// Rebuilds the list and keeps the current row's event selected where it still exists.
        /// </summary>
        void RenderSavedEvents() { CalendarEvent selected = SelectedEvent(); RenderSavedEvents(selected == null ? (long?)null : selected.Id); }
        void RenderSavedEvents(long? preferredId)
        {
            savedEvents.SuspendLayout();
            try
            {
                savedEvents.Rows.Clear();
                // Rows are sorted by start date, then by name ignoring case in the current
                // culture; each row's Tag keeps its event for SelectedEvent.
                foreach (CalendarEvent item in events.OrderBy(delegate(CalendarEvent x) { return x.StartDate; }).ThenBy(delegate(CalendarEvent x) { return x.Name; }, StringComparer.CurrentCultureIgnoreCase))
                {
                    int index = savedEvents.Rows.Add(new object[] { item.Name, FormatRange(item.StartDate, item.EndDate), item.RepeatAnnually ? "Anual" : "No" });
                    savedEvents.Rows[index].Tag = item;
                }
                DataGridViewRow preferred = null;
                if (preferredId.HasValue) preferred = savedEvents.Rows.Cast<DataGridViewRow>().FirstOrDefault(delegate(DataGridViewRow r) { return r.Tag is CalendarEvent && ((CalendarEvent)r.Tag).Id == preferredId.Value; });
                // Without a preferred match the first row is selected, so a non-empty list always
                // has a current row after rendering.
                if (preferred == null && savedEvents.Rows.Count > 0) preferred = savedEvents.Rows[0];
                if (preferred != null) { savedEvents.ClearSelection(); preferred.Selected = true; savedEvents.CurrentCell = preferred.Cells[0]; }
                // Clearing and refilling rows changes the selection, so the button state is
                // recomputed here as well.
                bool hasSelection = SelectedEvent() != null; editEventButton.Enabled = hasSelection; deleteEventButton.Enabled = hasSelection;
            }
            finally { savedEvents.ResumeLayout(true); }
        }

        static string FormatRange(DateTime from, DateTime to)
        {
            // A one-day event shows a single date; a longer one shows both ends joined by an en
            // dash.
            if (from.Date == to.Date) return from.ToString("dd/MM/yyyy", Spanish);
            return from.ToString("dd/MM/yyyy", Spanish) + " – " + to.ToString("dd/MM/yyyy", Spanish);
        }

        CalendarEvent SelectedEvent()
        {
            // Uses the current row, not the Selected collection, and returns null when there is no
            // current row or its Tag holds no event.
            if (savedEvents.CurrentRow == null) return null;
            return savedEvents.CurrentRow.Tag as CalendarEvent;
        }

        void BeginNewEvent()
        {
            // Keeps the current picker range for the new event. The baseline is taken after the
            // fields are cleared, so an untouched new form is not dirty.
            if (!ConfirmDiscard()) return;
            editingEvent = null;
            nameInput.Text = string.Empty; noteInput.Text = string.Empty; repeatInput.Checked = false;
            editorHeading.Text = "Nuevo evento"; baseline = Snapshot(); ClearStatus(); UpdateRepeatHelp(); nameInput.Focus();
        }

        void EditSelected()
        {
            // Does nothing without a selection; otherwise any dirty draft must be discarded before
            // the selected event is loaded.
            CalendarEvent selected = SelectedEvent(); if (selected == null) return;
            if (!ConfirmDiscard()) return;
            LoadEvent(selected); ClearStatus();
        }

        void LoadEvent(CalendarEvent item)
        {
            editingEvent = item;
            // Picker writes are guarded so they do not reset the shown month twice. The month is
            // then set from the event's start, and the baseline taken afterwards makes the freshly
            // loaded editor clean.
            settingControls = true;
            try
            {
                nameInput.Text = item.Name ?? string.Empty;
                fromInput.Value = ClampDate(item.StartDate);
                toInput.Value = ClampDate(item.EndDate);
                repeatInput.Checked = item.RepeatAnnually;
                noteInput.Text = item.Note ?? string.Empty;
            }
            finally { settingControls = false; }
            shownMonth = new DateTime(item.StartDate.Year, item.StartDate.Month, 1);
            firstRangeDate = null; awaitingRangeEnd = false;
            editorHeading.Text = "Editar evento"; baseline = Snapshot(); UpdateRepeatHelp(); RenderCalendar();
        }

        void SaveEvent()
        {
            // A new event gets Id 0 and Revision 0; an edited one keeps its Id and the Revision it
            // was loaded with, and the failure message asks the user to refresh to check for a
            // revision conflict.
            CalendarEvent candidate = new CalendarEvent
            {
                Id = editingEvent == null ? 0L : editingEvent.Id,
                Revision = editingEvent == null ? 0 : editingEvent.Revision,
                Name = nameInput.Text,
                StartDate = fromInput.Value.Date,
                EndDate = toInput.Value.Date,
                RepeatAnnually = repeatInput.Checked,
                Note = noteInput.Text
            };
            // Validation messages from InvalidDataException are shown as they are; other
            // exceptions are prefixed. Both stop the save.
            try { CalendarEventRules.Validate(candidate); }
            catch (InvalidDataException ex) { SetStatus(ex.Message, true, false); return; }
            catch (Exception ex) { SetStatus("No se pudo validar el evento: " + ex.Message, true, false); return; }
            CalendarEvent saved;
            try { saved = store.SaveCalendarEvent(candidate); }
            catch (Exception ex)
            {
                // Conflict state is recorded so the refresh button can reload; only an existing
                // event (Id above 0) asks for its editor copy to be reloaded.
                refreshConflictPending = true;
                refreshConflictReloadEditor = candidate.Id > 0L;
                refreshConflictId = candidate.Id > 0L ? (long?)candidate.Id : null;
                SetStatus("No se pudo guardar el evento: " + ex.Message + " Actualiza la lista para revisar si hubo un conflicto de revisión.", true, true);
                return;
            }
            // The event the store returns replaces the editor contents and baseline, so its Id and
            // revision are used for the next save. The list is then patched in place instead of
            // reloaded.
            LoadEvent(saved);
            refreshConflictPending = false; refreshConflictReloadEditor = false; refreshConflictId = null;
            int index = events.FindIndex(delegate(CalendarEvent x) { return x.Id == saved.Id; });
            if (index >= 0) events[index] = saved; else events.Add(saved);
            RenderSavedEvents(saved.Id); RenderCalendar(); SetStatus("Evento guardado.", false, false); RaiseEventsChanged();
        }

        void DeleteSelected()
        {
            // Any dirty draft is handled first, then a second prompt names the event. A failed
            // delete records the id but does not ask for an editor reload.
            CalendarEvent selected = SelectedEvent(); if (selected == null) return;
            if (!ConfirmDiscard()) return;
            if (AskConfirmation("¿Eliminar el evento “" + selected.Name + "”?") != DialogResult.Yes) return;
            try { store.DeleteCalendarEvent(selected.Id, selected.Revision); }
            catch (Exception ex)
            {
                refreshConflictPending = true; refreshConflictReloadEditor = false; refreshConflictId = selected.Id;
                SetStatus("No se pudo eliminar el evento: " + ex.Message + " Actualiza la lista para revisar si hubo un conflicto de revisión.", true, true);
                return;
            }
            refreshConflictPending = false; refreshConflictReloadEditor = false; refreshConflictId = null;
            events.RemoveAll(delegate(CalendarEvent x) { return x.Id == selected.Id; });
            // After a successful delete the editor is cleared even if it held another event; the
            // picker range is kept.
            RenderSavedEvents(); RenderCalendar(); ResetEditor(true); SetStatus("Evento eliminado.", false, false); RaiseEventsChanged();
        }

        void CancelEditing()
        {
            // After the user agrees or nothing was dirty, the editor becomes a blank new-event
            // form and the status is cleared.
            if (!ConfirmDiscard()) return;
            ResetEditor(true); ClearStatus();
        }

        /// <summary>
        /// With useSelectedRange true the pickers keep their range; with false both are set to
        /// today, clamped into the picker bounds.
        /// </summary>
        void ResetEditor(bool useSelectedRange)
        {
            editingEvent = null;
            settingControls = true;
            try
            {
                nameInput.Text = string.Empty; noteInput.Text = string.Empty; repeatInput.Checked = false;
                if (!useSelectedRange) { DateTime today = ClampDate(DateTime.Today); fromInput.Value = today; toInput.Value = today; }
            }
            finally { settingControls = false; }
            editorHeading.Text = "Nuevo evento"; baseline = Snapshot(); UpdateRepeatHelp(); RenderCalendar();
        }

        void RestoreBaseline()
        {
            if (editingEvent != null)
            {
                // Prefers the list's current copy of the edited event and falls back to the object
                // already loaded when the list no longer contains it.
                LoadEvent(events.FirstOrDefault(delegate(CalendarEvent x) { return x.Id == editingEvent.Id; }) ?? editingEvent);
                return;
            }
            ResetEditor(true);
        }

        bool IsDirty()
        {
            // A blank new form is never dirty, even when the pickers moved. After ResetEditor,
            // clicking days changes both dates but needs no discard prompt.
            if (editingEvent == null && string.IsNullOrWhiteSpace(nameInput.Text) && string.IsNullOrEmpty(noteInput.Text) && !repeatInput.Checked) return false;
            return !string.Equals(baseline, Snapshot(), StringComparison.Ordinal);
        }

        string Snapshot()
        {
            // Fields are joined with a control character that typing rarely produces, dates are
            // written in invariant yyyy-MM-dd, and IsDirty compares the strings ordinally.
            return string.Join("\u001F", new string[] { nameInput.Text, fromInput.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), toInput.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), repeatInput.Checked ? "1" : "0", noteInput.Text });
        }

        DialogResult AskConfirmation(string message)
        {
            if (ConfirmationDialogForTests != null) return ConfirmationDialogForTests(message);
            // Yes/No warning box owned by this control.
            return MessageBox.Show(this, message, "Calendario", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Error text is red and other text muted. canRefresh alone decides whether the refresh
        /// button is visible, so each call sets that visibility again.
        /// </summary>
        void SetStatus(string message, bool isError, bool canRefresh)
        {
            statusLabel.Text = message ?? string.Empty;
            statusLabel.ForeColor = isError ? Error : Muted;
            statusLabel.AccessibleDescription = statusLabel.Text;
            refreshButton.Visible = canRefresh;
        }

        void ClearStatus() { SetStatus(string.Empty, false, false); }

        /// <summary>
        /// The handler is copied to a local before the null check, so it cannot become null between
        /// the check and the call.
        /// </summary>
        void RaiseEventsChanged() { EventHandler handler = EventsChanged; if (handler != null) handler(this, EventArgs.Empty); }

        protected override void Dispose(bool disposing)
        {
            // Runs once: disposes the tooltip and every font made by CreateFont; the base class
            // then disposes the child controls.
            if (disposing && !disposed)
            {
                disposed = true;
                calendarToolTip.Dispose();
                foreach (Font font in ownedFonts) font.Dispose();
                ownedFonts.Clear();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Size factor and style that SetFont recorded for one control.
        /// </summary>
        sealed class FontSpec { public float SizeMultiplier; public FontStyle Style; }
    }
}
