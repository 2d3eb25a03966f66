/*
 * A modal dialog that turns the choice about unsaved inclusion edits into Decision for the caller
 * to read after it closes. The save and discard handlers set Decision and then set DialogResult,
 * which closes the form. Cancel relies on its own DialogResult and on the default that the
 * constructor assigns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ReservasLocal
{
    /// <summary>
    /// Asks what to do with unsaved inclusion edits. Guardar and Descartar close with OK and set
    /// Decision; any other close leaves Decision at Cancel.
    /// </summary>
    internal sealed class PendingCoverageChangesDialog : Form
    {
        internal ProductCoveragePendingDecision Decision { get; private set; }

        internal PendingCoverageChangesDialog(string prefix)
        {
            // Set before anything else so that closing by Cancel, Esc or the title bar reports
            // Cancel.
            Decision = ProductCoveragePendingDecision.Cancel;
            Text = "Cambios sin guardar";
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 200);
            MinimumSize = new Size(440, 240);

            var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(16) };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.Controls.Add(new Label { Text = "Hay cambios sin guardar en las inclusiones del prefijo " + prefix + "." + Environment.NewLine + Environment.NewLine + "¿Desea guardarlos antes de continuar?", AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) }, 0, 0);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var save = new Button { Text = "Guardar cambios", AutoSize = true };
            // Decision is assigned before DialogResult because setting DialogResult on a modal
            // form closes it.
            save.Click += delegate { Decision = ProductCoveragePendingDecision.Save; DialogResult = DialogResult.OK; };
            var discard = new Button { Text = "Descartar", AutoSize = true };
            discard.Click += delegate { Decision = ProductCoveragePendingDecision.Discard; DialogResult = DialogResult.OK; };
            var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
            // With RightToLeft flow the first control added sits rightmost, so the buttons read
            // Guardar cambios, Descartar, Cancelar from left to right.
            actions.Controls.Add(cancel);
            actions.Controls.Add(discard);
            actions.Controls.Add(save);
            content.Controls.Add(actions, 0, 1);

            // Enter performs a click on save, so it goes through the handler and records Save. Esc
            // maps to cancel and leaves Decision as Cancel.
            AcceptButton = save;
            CancelButton = cancel;
            SmallScreenLayout.Attach(this, content, new Size(420, 160));
        }
    }
}
