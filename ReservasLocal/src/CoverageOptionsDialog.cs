/*
 * A modal form that lists one check box per inclusion code, lets the user tick which codes stay
 * visible, and accepts new codes typed into a text box. The constructor builds a six-row layout
 * and fills the list through AddCheck, recording each starting state in startVisible. AddOption
 * also goes through AddCheck but records no starting state, and that missing entry is how
 * HasChanges counts an added code. Each check box's AccessibleName carries its code, and both
 * ResultOptions and the duplicate test read the code back from there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ReservasLocal
{
    /// <summary>
    /// Edits which inclusion options the product checklist shows, and adds new codes. A check
    /// mark means visible. Nothing is stored here: the caller saves ResultOptions.
    /// </summary>
    internal sealed class CoverageOptionsDialog : Form
    {
        /// <summary>
        /// Every option's check box in display order. It is the only record of the codes, so
        /// ResultOptions and HasChanges both walk this list rather than the panel's controls.
        /// </summary>
        private readonly List<CheckBox> checks = new List<CheckBox>();
        /// <summary>
        /// Holds the starting checked state only for options passed to the constructor. Codes added
        /// later have no key here.
        /// </summary>
        private readonly Dictionary<CheckBox, bool> startVisible = new Dictionary<CheckBox, bool>();
        /// <summary>
        /// Grows with its check boxes inside scroller; the scroller, not this panel, provides the
        /// scroll bars.
        /// </summary>
        private readonly FlowLayoutPanel list = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(6), Margin = Padding.Empty };
        /// <summary>
        /// Sits in the layout's only percent-sized row, so a long list scrolls inside it instead of
        /// pushing the add row and buttons off the form.
        /// </summary>
        private readonly Panel scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 0, 0, 8), AccessibleName = "Opciones de inclusiones" };
        private readonly TextBox newCode = new TextBox { Width = 220, AccessibleName = "Código de la nueva inclusión" };
        private readonly Label status = new Label { AutoSize = true, Dock = DockStyle.Fill, ForeColor = Color.Firebrick, AccessibleName = "Estado de la lista de inclusiones" };

        /// <summary>
        /// True when a visibility differs from the starting state or a code was added.
        /// </summary>
        internal bool HasChanges
        {
            // Example: an option that starts visible and is unchecked makes this true, and
            // re-checking it makes it false again. An added code has no startVisible key, so it
            // counts as a change even if it is later unchecked.
            get { return checks.Any(check => !startVisible.ContainsKey(check) || startVisible[check] != check.Checked); }
        }

        /// <summary>
        /// Every option in list order with Hidden = not checked, added codes last.
        /// </summary>
        internal List<ClientCoverageOption> ResultOptions
        {
            // The code comes from AccessibleName, which AddCheck sets to the same string as the
            // visible text; renaming one without the other would change what gets saved.
            get { return checks.Select(check => new ClientCoverageOption { Code = check.AccessibleName, Hidden = !check.Checked }).ToList(); }
        }

        /// <summary>
        /// Codes from options go straight to AddCheck, so they are not trimmed or checked for
        /// repeats the way AddOption checks typed codes.
        /// </summary>
        internal CoverageOptionsDialog(Catalog catalog, IEnumerable<ClientCoverageOption> options)
        {
            Text = "Administrar inclusiones";
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 520);
            MinimumSize = new Size(480, 400);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(16) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Row 2 holds the scroller and is the only percent row; every other row sizes to its
            // content.
            for (int row = 0; row < 6; row++)
                layout.RowStyles.Add(row == 2 ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = "Opciones de inclusiones", AutoSize = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12F, FontStyle.Bold) }, 0, 0);
            layout.Controls.Add(new Label { Text = "Las opciones marcadas aparecen en el checklist de cada producto. Desmarcar una opción la oculta sin borrar las selecciones guardadas.", AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 10) }, 0, 1);
            scroller.Controls.Add(list);
            layout.Controls.Add(scroller, 0, 2);
            var add = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = Padding.Empty };
            add.Controls.Add(new Label { Text = "Código nuevo", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
            add.Controls.Add(newCode);
            var addButton = new Button { Text = "Agregar", AutoSize = true };
            addButton.Click += delegate
            {
                // A refused code stays in the box with a note instead of a message box.
                if (AddOption(newCode.Text)) { newCode.Clear(); status.Text = ""; }
                else status.Text = "Escriba un código que no esté vacío ni repetido.";
            };
            add.Controls.Add(addButton);
            layout.Controls.Add(add, 0, 3);
            layout.Controls.Add(status, 0, 4);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 10, 0, 0) };
            var accept = new Button { Text = "Aceptar", AutoSize = true, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(accept);
            buttons.Controls.Add(cancel);
            layout.Controls.Add(buttons, 0, 5);

            // The stored value equals the check box's initial Checked state, so HasChanges is
            // false until the user edits something.
            foreach (var option in options)
                startVisible[AddCheck(option.Code, !option.Hidden)] = !option.Hidden;

            AcceptButton = accept;
            CancelButton = cancel;
            SmallScreenLayout.Attach(this, layout, new Size(440, 360));
        }

        /// <summary>
        /// Adds a visible option; a blank code or one already listed (ignoring case) is refused.
        /// </summary>
        internal bool AddOption(string code)
        {
            // Blank or whitespace-only input is refused before trimming, so a code can never be
            // empty.
            if (string.IsNullOrWhiteSpace(code)) return false;
            var normalized = code.Trim();
            // Example: typing "  abc " trims to "abc" and is refused if "ABC" is already listed,
            // because the comparison ignores case.
            if (checks.Any(check => string.Equals(check.AccessibleName, normalized, StringComparison.OrdinalIgnoreCase))) return false;
            // New boxes are appended at the end of the list, so this scrolls to the bottom to keep
            // the new code visible.
            scroller.ScrollControlIntoView(AddCheck(normalized, true));
            return true;
        }

        private CheckBox AddCheck(string code, bool visible)
        {
            // AccessibleName doubles as the stored code, so it must stay equal to the code passed
            // in here.
            var check = new CheckBox { Text = code, Checked = visible, AutoSize = true, Margin = new Padding(4, 3, 12, 3), AccessibleName = code };
            checks.Add(check);
            list.Controls.Add(check);
            return check;
        }
    }
}
