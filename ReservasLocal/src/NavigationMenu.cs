/*
 * Builds a collapsible sidebar of route buttons, each raising NavigationRequested with its route
 * key when clicked. SetActiveRoute, called separately, highlights the matching button, and the
 * "reservations" button also lights up for the three report routes. Pixel sizes are written for a
 * 9-point font and multiplied by metricScale through Metric. UpdateLayoutMetrics recomputes
 * padding, margins, heights and widths whenever the font, handle or expanded state changes. The
 * collapse button switches between full labels and short icons and raises ExpandedChanged, while
 * ExpandedWidth and CollapsedWidth tell the host how wide to make the panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ReservasLocal
{
    public sealed class NavigationMenu : UserControl
    {
        private readonly FlowLayoutPanel items = new FlowLayoutPanel();
        private readonly Button collapseButton = new Button();
        private Font normalFont;
        private Font activeFont;
        private readonly ToolTip tip = new ToolTip();
        private readonly TableLayoutPanel layout = new TableLayoutPanel();
        /// <summary>
        /// Keyed by route string with ordinal comparison. The expanded-state text lives in
        /// routeLabels, and the collapsed-state icon lives in each button's Tag.
        /// </summary>
        private readonly Dictionary<string, Button> routeButtons = new Dictionary<string, Button>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> routeLabels = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Never below 1; set by RefreshMetricScale and applied by Metric.
        /// </summary>
        private float metricScale = 1f;
        private bool expanded = true;
        /// <summary>
        /// Stays false until every route is added, so the font, handle and size overrides and both
        /// layout methods do nothing while the constructor is still building controls.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Guard against re-entry: changing button widths or padding can raise
        /// items.ClientSizeChanged, which would call LayoutRouteButtons again in the middle of a
        /// layout pass.
        /// </summary>
        private bool updatingLayout;
        private string activeRoute = "home";
        public event Action<string> NavigationRequested;
        public event Action<bool> ExpandedChanged;

        public NavigationMenu()
        {
            Dock = DockStyle.Fill;
            MinimumSize = new Size(54, 0);
            BackColor = Color.FromArgb(237, 241, 246);
            AccessibleName = "Navegación principal";

            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            layout.RowCount = 2;
            layout.Padding = new Padding(7, 9, 7, 8);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // Placeholder height for the collapse row; UpdateLayoutMetrics replaces it with a
            // font-scaled value.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            Controls.Add(layout);

            items.Dock = DockStyle.Fill;
            items.FlowDirection = FlowDirection.TopDown;
            // A top-down flow with no wrapping keeps the buttons in one column that scrolls
            // vertically instead of spilling into a second column.
            items.WrapContents = false;
            items.AutoScroll = true;
            items.Padding = new Padding(0, 0, 0, 4);
            items.Margin = Padding.Empty;
            layout.Controls.Add(items, 0, 0);

            collapseButton.Dock = DockStyle.Fill;
            collapseButton.FlatStyle = FlatStyle.Flat;
            collapseButton.FlatAppearance.BorderSize = 1;
            collapseButton.FlatAppearance.BorderColor = Color.FromArgb(0, 80, 88);
            collapseButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 125, 132);
            collapseButton.BackColor = Color.FromArgb(0, 103, 111);
            collapseButton.ForeColor = Color.White;
            collapseButton.UseVisualStyleBackColor = false;
            collapseButton.TextAlign = ContentAlignment.MiddleCenter;
            collapseButton.Click += delegate { SetExpanded(!expanded); };
            layout.Controls.Add(collapseButton, 0, 1);
            // Re-stretches the buttons when the panel's client area changes, for example when its
            // vertical scroll bar appears or disappears.
            items.ClientSizeChanged += delegate { LayoutRouteButtons(); };

            // The order of these calls sets the top-to-bottom order of the buttons in the flow
            // panel.
            AddRoute("home", "Inicio", "⌂", true);
            AddRoute("reservations", "Reservas", "▦", true);
            AddRoute("next60", "Próximos 60 días", "60", false);
            AddRoute("activity", "Modified", "M", false);
            AddRoute("cumulative", "Acumulada", "∑", false);
            AddRoute("products", "Productos y coberturas", "▣", true);
            AddRoute("floors", "Pisos", "▤", true);
            AddRoute("calendar", "Calendario", "▦", true);
            AddRoute("imports", "Importaciones", "⇧", true);
            AddRoute("tools", "Herramientas", "⚙", true);
            // Order matters: RefreshFonts must create normalFont before UpdateLayoutMetrics
            // measures with it. SetExpanded(true) then applies labels without raising
            // ExpandedChanged, because expanded is already true.
            initialized = true;
            RefreshFonts();
            UpdateLayoutMetrics();
            SetExpanded(true);
            SetActiveRoute("home");
        }

        public bool IsExpanded { get { return expanded; } }
        public int ExpandedWidth { get { return RequiredWidth(true); } }
        public int CollapsedWidth { get { return RequiredWidth(false); } }

        /// <summary>
        /// Always re-runs the layout, even when the value is unchanged, but raises ExpandedChanged
        /// only on an actual change.
        /// </summary>
        public void SetExpanded(bool value)
        {
            bool changed = expanded != value;
            expanded = value;
            UpdateLayoutMetrics();
            if (changed && ExpandedChanged != null) ExpandedChanged(value);
        }

        /// <summary>
        /// A null or empty route falls back to "home". An unknown route leaves every button
        /// unhighlighted. For "activity", both the "activity" and "reservations" buttons get the
        /// teal background and bold font.
        /// </summary>
        public void SetActiveRoute(string route)
        {
            if (string.IsNullOrEmpty(route)) route = "home";
            activeRoute = route;
            foreach (KeyValuePair<string, Button> route_button in routeButtons)
            {
                bool active = route_button.Key == route ||
                    IsReportRoute(route) && route_button.Key == "reservations";
                route_button.Value.BackColor = active ?
                    Color.FromArgb(0, 103, 111) : Color.Transparent;
                route_button.Value.ForeColor = active ?
                    Color.White : Color.FromArgb(24, 39, 61);
                route_button.Value.Font = active ? activeFont : normalFont;
            }
        }

        /// <summary>
        /// Creates one nav button and registers it in both dictionaries. A later call with the same
        /// route key would overwrite the dictionary entries while leaving the earlier button in the
        /// panel.
        /// </summary>
        private void AddRoute(string route, string label, string icon, bool root)
        {
            Button button = new Button();
            button.Name = "nav-" + route;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = Color.Transparent;
            button.ForeColor = Color.FromArgb(24, 39, 61);
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.UseVisualStyleBackColor = false;
            button.AccessibleName = label;
            button.AccessibleRole = AccessibleRole.PushButton;
            // The handler captures this call's route parameter, so each button reports its own
            // key.
            button.Click += delegate
            {
                if (NavigationRequested != null) NavigationRequested(route);
            };
            items.Controls.Add(button);
            routeButtons[route] = button;
            routeLabels[route] = label;
            // Stores the icon text read back by IconFor when the menu is collapsed.
            button.Tag = icon;
            tip.SetToolTip(button, label);
        }

        /// <summary>
        /// Throws KeyNotFoundException for a route that was never added; callers only pass keys
        /// taken from routeButtons.
        /// </summary>
        private string IconFor(string route)
        {
            return Convert.ToString(routeButtons[route].Tag);
        }

        private static bool IsReportRoute(string route)
        {
            return route == "next60" || route == "activity" || route == "cumulative";
        }

        /// <summary>
        /// A new control font requires new normal and bold fonts first, and then fresh sizes
        /// measured from them.
        /// </summary>
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            if (initialized)
            {
                RefreshFonts();
                UpdateLayoutMetrics();
            }
        }

        /// <summary>
        /// Recomputes the scale and layout once the window handle exists, using the fonts already
        /// built.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (initialized)
            {
                RefreshMetricScale();
                UpdateLayoutMetrics();
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (initialized) LayoutRouteButtons();
        }

        /// <summary>
        /// Derives both fonts from the control font with bold removed, so normalFont is never bold
        /// even when the control font is. The old fonts are disposed only after every button and
        /// the collapse button have been switched to the new ones. The scale is refreshed afterward
        /// because it measures the new normalFont.
        /// </summary>
        private void RefreshFonts()
        {
            Font font = Font ?? SystemFonts.MessageBoxFont;
            FontStyle style = font.Style & ~FontStyle.Bold;
            Font oldNormal = normalFont;
            Font oldActive = activeFont;
            normalFont = new Font(font, style);
            activeFont = new Font(font, style | FontStyle.Bold);
            collapseButton.Font = activeFont;
            foreach (KeyValuePair<string, Button> route_button in routeButtons)
            {
                route_button.Value.Font =
                    route_button.Key == activeRoute ||
                    IsReportRoute(activeRoute) && route_button.Key == "reservations" ?
                    activeFont : normalFont;
            }
            RefreshMetricScale();
            if (oldNormal != null) oldNormal.Dispose();
            if (oldActive != null) oldActive.Dispose();
        }

        /// <summary>
        /// Compares the height of "Ag" in normalFont with its height in a 9-point font of the same
        /// family. For example, 20 px against 15 px gives a scale of 1.33. Smaller fonts are
        /// clamped to 1, and both heights are kept at 1 or more so the division is never by zero.
        /// </summary>
        private void RefreshMetricScale()
        {
            Font font = Font ?? SystemFonts.MessageBoxFont;
            using (Font referenceFont = new Font(font.FontFamily, 9f,
                FontStyle.Regular, GraphicsUnit.Point))
            {
                int referenceHeight = Math.Max(1, TextRenderer.MeasureText("Ag", referenceFont,
                    Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height);
                int currentHeight = Math.Max(1, TextRenderer.MeasureText("Ag",
                    normalFont ?? font, Size.Empty,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height);
                metricScale = Math.Max(1f, (float)currentHeight / referenceHeight);
            }
        }

        /// <summary>
        /// Scales a design-pixel value and rounds it, never returning less than 1. At a scale of
        /// 1.25, Metric(7) gives 8.75, which rounds to 9.
        /// </summary>
        private int Metric(int value)
        {
            return Math.Max(1, (int)Math.Round(value * metricScale));
        }

        private void UpdateLayoutMetrics()
        {
            if (!initialized || updatingLayout) return;
            updatingLayout = true;
            try
            {
                int textHeight = Math.Max(1, TextRenderer.MeasureText("Ag", normalFont,
                    Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height);
                int normalHorizontal = Metric(6);
                int verticalPadding = Metric(3);
                int compactVertical = Metric(2);
                int reportMargin = Metric(1);
                layout.Padding = new Padding(Metric(7), Metric(9), Metric(7), Metric(8));
                items.Padding = new Padding(0, 0, 0, Metric(4));
                collapseButton.Padding = new Padding(Metric(4), verticalPadding,
                    Metric(4), verticalPadding);
                collapseButton.Margin = new Padding(0, Metric(7), 0, 0);

                foreach (KeyValuePair<string, Button> route_button in routeButtons)
                {
                    bool report = IsReportRoute(route_button.Key);
                    Button button = route_button.Value;
                    // Turns off auto-size so the explicit Height set below and the Width set by
                    // LayoutRouteButtons stay in effect.
                    button.AutoSize = false;
                    button.Padding = new Padding(report ? Metric(8) : normalHorizontal,
                        verticalPadding, Metric(4), verticalPadding);
                    button.Margin = report ?
                        new Padding(Metric(8), reportMargin, Metric(2), reportMargin) :
                        new Padding(Metric(1), compactVertical, Metric(2), compactVertical);
                }

                // Runs between the two loops because it rewrites text, padding and margins for the
                // current state (collapsed uses a uniform Metric(2) padding), and the heights
                // below must be measured from those values.
                ApplyExpandedState();
                foreach (KeyValuePair<string, Button> route_button in routeButtons)
                {
                    bool report = IsReportRoute(route_button.Key);
                    Button button = route_button.Value;
                    int preferredHeight = button.GetPreferredSize(Size.Empty).Height;
                    // Height is the largest of a scaled floor (38 for normal routes, 31 for report
                    // routes), the text height plus vertical padding, and the button's preferred
                    // height. At scale 1 with a 15 px text height, 15 + 6 = 21, so the floor of 38
                    // wins.
                    button.Height = Math.Max(Math.Max(Metric(report ? 31 : 38),
                        textHeight + button.Padding.Vertical), preferredHeight);
                }

                collapseButton.AutoSize = false;
                int collapsePreferred = Math.Max(30,
                    collapseButton.GetPreferredSize(Size.Empty).Height);
                // The collapse row is at least Metric(48) tall and grows to fit the button's
                // preferred or text height plus its top margin.
                int collapseHeight = Math.Max(Metric(48), Math.Max(
                    collapsePreferred + collapseButton.Margin.Vertical,
                    textHeight + collapseButton.Padding.Vertical + collapseButton.Margin.Vertical));
                collapseButton.MinimumSize = new Size(0, 30);
                layout.RowStyles[1].Height = collapseHeight;
            }
            finally
            {
                updatingLayout = false;
            }
            // Called outside the try block because updatingLayout must already be false, or
            // LayoutRouteButtons would return immediately.
            LayoutRouteButtons();
        }

        private void ApplyExpandedState()
        {
            if (collapseButton == null) return;
            collapseButton.Text = expanded ? "‹  Plegar menú" : "›";
            collapseButton.TextAlign = ContentAlignment.MiddleCenter;
            collapseButton.AccessibleName = expanded ? "Plegar menú de navegación" :
                "Expandir menú de navegación";
            tip.SetToolTip(collapseButton, collapseButton.AccessibleName);
            foreach (KeyValuePair<string, Button> route_button in routeButtons)
            {
                bool report = IsReportRoute(route_button.Key);
                Button button = route_button.Value;
                // Expanded buttons show their label; collapsed buttons show the icon stored in
                // Tag, while the tooltip keeps the full label.
                button.Text = expanded ? routeLabels[route_button.Key] :
                    IconFor(route_button.Key);
                button.Padding = expanded ? new Padding(report ? Metric(8) : Metric(6), Metric(3),
                    Metric(4), Metric(3)) : new Padding(Metric(2));
                button.Margin = expanded ? (report ?
                    new Padding(Metric(8), Metric(1), Metric(2), Metric(1)) :
                    new Padding(Metric(1), Metric(2), Metric(2), Metric(2))) :
                    new Padding(Metric(1), Metric(2), Metric(2), Metric(2));
            }
        }

        /// <summary>
        /// Stretches every button to the items panel's usable width minus the button's own
        /// horizontal margin.
        /// </summary>
        private void LayoutRouteButtons()
        {
            if (!initialized || updatingLayout || items.IsDisposed) return;
            updatingLayout = true;
            try
            {
                int available = items.ClientSize.Width - items.Padding.Horizontal;
                // Before the panel has a real width, this falls back to the computed menu width
                // minus the outer and inner padding, so the buttons never get zero or negative
                // widths.
                if (available <= 0) available = Math.Max(1,
                    (expanded ? ExpandedWidth : CollapsedWidth) - layout.Padding.Horizontal -
                    items.Padding.Horizontal);
                foreach (Button button in routeButtons.Values)
                    button.Width = Math.Max(1, available - button.Margin.Horizontal);
            }
            finally
            {
                updatingLayout = false;
            }
        }

        /// <summary>
        /// Measures with the bold font when one exists, because the active label is the widest
        /// form. For each label it adds padding, gap, indent, right space and border, and it also
        /// covers the collapse button text. For example, a 150 px normal label at scale 1 needs
        /// 150+6+4+0+3+0 = 163. Adding 14 of layout padding and a 17 px scroll bar gives 194, so
        /// the 232 floor wins.
        /// </summary>
        private int RequiredWidth(bool expandedValue)
        {
            Font font = (activeFont ?? Font ?? SystemFonts.MessageBoxFont);
            int width = 0;
            if (expandedValue)
            {
                foreach (KeyValuePair<string, Button> route_button in routeButtons)
                {
                    bool report = IsReportRoute(route_button.Key);
                    string label = routeLabels[route_button.Key];
                    int textWidth = TextRenderer.MeasureText(label, font, Size.Empty,
                        TextFormatFlags.SingleLine).Width;
                    int horizontal = Metric(report ? 8 : 6);
                    int gap = Metric(4);
                    int indent = report ? Metric(8) : 0;
                    int right = report ? Metric(10) : Metric(3);
                    int border = routeButtons[route_button.Key].FlatAppearance.BorderSize * 2;
                    width = Math.Max(width, textWidth + horizontal + gap + indent + right + border);
                }
                int collapseWidth = TextRenderer.MeasureText("‹  Plegar menú", font,
                    Size.Empty, TextFormatFlags.SingleLine).Width + Metric(8) +
                    collapseButton.FlatAppearance.BorderSize * 2;
                width = Math.Max(width, collapseWidth);
            }
            else
            {
                foreach (KeyValuePair<string, Button> route_button in routeButtons)
                    width = Math.Max(width, TextRenderer.MeasureText(IconFor(route_button.Key), font,
                        Size.Empty, TextFormatFlags.SingleLine).Width + Metric(8) +
                        routeButtons[route_button.Key].FlatAppearance.BorderSize * 2);
                width = Math.Max(width, TextRenderer.MeasureText("›", font, Size.Empty,
                    TextFormatFlags.SingleLine).Width + Metric(8) +
                    collapseButton.FlatAppearance.BorderSize * 2);
            }
            // Reserves scroll bar width only when expanded, so the labels are not clipped if the
            // list scrolls.
            int scrollBar = expandedValue ? SystemInformation.VerticalScrollBarWidth : 0;
            return Math.Max(expandedValue ? 232 : 62, width +
                layout.Padding.Horizontal + items.Padding.Horizontal + scrollBar);
        }

        /// <summary>
        /// Also disposes the two fonts this control created in RefreshFonts, along with the tooltip
        /// component.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tip.Dispose();
                if (normalFont != null) normalFont.Dispose();
                if (activeFont != null) activeFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
