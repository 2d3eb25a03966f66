/*
 * Lets a form's content keep a minimum size on small screens by hosting it in a scrolling panel
 * and keeping the form inside the screen's working area. Attach wraps the content in
 * SmallScreenViewport, docks that to fill the form, and hooks Load and Shown to FitToWorkingArea.
 * The viewport sizes the content to the visible area, never below the minimum, and lets scroll
 * bars cover any overflow.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace ReservasLocal
{
    internal static class SmallScreenLayout
    {
        /// <summary>
        /// Scales by vertical DPI over 120 and font points over 9, floored at 1; e.g. 144 DPI with
        /// a 9-point font gives 1.2, while 96 DPI gives 0.8 and so returns 1.
        /// </summary>
        internal static float ContentScale(Control control)
        {
            using (Graphics graphics = control.CreateGraphics())
                return Math.Max(1f, graphics.DpiY / 120f * control.Font.SizeInPoints / 9f);
        }

        internal static SmallScreenViewport Attach(Form form, Control content, Size minimumContentSize)
        {
            var viewport = new SmallScreenViewport(content, minimumContentSize);
            form.Controls.Add(viewport);
            // Bringing the viewport to front makes it the last control docked, so its fill takes
            // only the space other docked controls leave.
            viewport.BringToFront();
            // Each side of the minimum size is the smaller of the form's current size and 640 by
            // 400.
            form.MinimumSize = new Size(Math.Min(form.Width, 640), Math.Min(form.Height, 400));
            // Uses the owner's screen when the form has an owner, otherwise the form's own screen.
            form.Load += delegate { FitToWorkingArea(form, Screen.FromControl(form.Owner ?? form).WorkingArea); };
            form.Shown += delegate { FitToWorkingArea(form, Screen.FromControl(form.Owner ?? form).WorkingArea); };
            return viewport;
        }

        internal static void FitToWorkingArea(Form form, Rectangle area)
        {
            // MinimumSize is shrunk to the area first because the form cannot be sized below it,
            // even when maximized.
            if (area.Width <= 0 || area.Height <= 0 || form.WindowState == FormWindowState.Minimized) return;
            form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, area.Width), Math.Min(form.MinimumSize.Height, area.Height));
            if (form.WindowState == FormWindowState.Maximized) return;
            int width = Math.Min(form.Width, area.Width);
            int height = Math.Min(form.Height, area.Height);
            // Clamps the position so the form stays inside the area; e.g. area 0 to 1366, width
            // 1000, left 500 gives left 366.
            form.Bounds = new Rectangle(Math.Max(area.Left, Math.Min(form.Left, area.Right - width)),
                Math.Max(area.Top, Math.Min(form.Top, area.Bottom - height)), width, height);
        }
    }

    internal sealed class SmallScreenViewport : Panel
    {
        private readonly Control content;
        private Size minimumContentSize;
        /// <summary>
        /// Guards against re-entry, since resizing the content raises Layout and SizeChanged again.
        /// </summary>
        private bool arranging;

        internal SmallScreenViewport(Control content, Size minimumContentSize)
        {
            this.content = content;
            this.minimumContentSize = minimumContentSize;
            Dock = DockStyle.Fill;
            AutoScroll = true;
            Margin = Padding.Empty;
            AccessibleName = "Contenido adaptable a la pantalla";
            // The content is undocked and pinned at the origin so that only ArrangeContent sets
            // its size.
            content.Dock = DockStyle.None;
            content.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            content.Location = Point.Empty;
            content.Margin = Padding.Empty;
            Controls.Add(content);
            SizeChanged += delegate { ArrangeContent(); };
            Layout += delegate { ArrangeContent(); };
            ArrangeContent();
        }

        internal void SetMinimumContentSize(Size value)
        {
            if (minimumContentSize == value) return;
            minimumContentSize = value;
            ArrangeContent();
        }

        private void ArrangeContent()
        {
            if (arranging || content == null) return;
            arranging = true;
            try
            {
                // Adding back the widths of visible bars gives the client size as if no bars were
                // shown.
                int availableWidth = ClientSize.Width + (VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0);
                int availableHeight = ClientSize.Height + (HorizontalScroll.Visible ? SystemInformation.HorizontalScrollBarHeight : 0);
                // Add each scroll bar a single time while proving that the opposite
                // extent does not also require a bar.
                bool vertical = minimumContentSize.Height > availableHeight;
                bool horizontal = minimumContentSize.Width > availableWidth - (vertical ? SystemInformation.VerticalScrollBarWidth : 0);
                // A horizontal bar takes height away, which can force a vertical bar too; the next
                // line then rechecks width. Two passes settle both bars.
                if (horizontal && minimumContentSize.Height > availableHeight - SystemInformation.HorizontalScrollBarHeight) vertical = true;
                if (vertical && minimumContentSize.Width > availableWidth - SystemInformation.VerticalScrollBarWidth) horizontal = true;
                // E.g. minimum 800 by 600, bar-free area 1000 by 500, bar width 17: only a
                // vertical bar is needed, so the target is 983 by 600.
                var target = new Size(Math.Max(minimumContentSize.Width, availableWidth - (vertical ? SystemInformation.VerticalScrollBarWidth : 0)),
                    Math.Max(minimumContentSize.Height, availableHeight - (horizontal ? SystemInformation.HorizontalScrollBarHeight : 0)));
                // The scroll range equals the minimum, so the panel scrolls only over the part
                // that does not fit.
                AutoScrollMinSize = minimumContentSize;
                // Setting the size only on change avoids needless layout passes.
                if (content.Size != target) content.Size = target;
            }
            finally { arranging = false; }
        }
    }
}
