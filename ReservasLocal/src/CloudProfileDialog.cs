/*
 * A modal Windows Forms dialog where the user enters or reveals the profile key that links this
 * computer to a cloud configuration profile. The key box starts with the current key, masked, and
 * a check box toggles the masking. Copy and "Vincular equipo" both call
 * CloudConfigurationClient.ParseKey on the trimmed text first, so an invalid key is never copied
 * and never closes the dialog with OK. The caller reads RecoveryCode after an OK result.
 */
using System;
using System.Windows.Forms;

namespace ReservasLocal
{
    internal sealed class CloudProfileDialog : Form
    {
        private readonly TextBox key;
        /// <summary>
        /// Surrounding whitespace from pasting is removed before validation and before the caller
        /// sees the key.
        /// </summary>
        internal string RecoveryCode { get { return key.Text.Trim(); } }

        internal CloudProfileDialog(string current)
        {
            Text = "Clave y dispositivos"; Font = new System.Drawing.Font("Segoe UI", 9); StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; ClientSize = new System.Drawing.Size(620, 260); MinimumSize = new System.Drawing.Size(480, 290);
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(16) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Only row 3, the explanatory text, takes the remaining height, so the key box and
            // buttons keep their natural size when the dialog is resized.
            for (int row = 0; row < 5; row++)
                panel.RowStyles.Add(new RowStyle(row == 3 ? SizeType.Percent : SizeType.AutoSize, row == 3 ? 100 : 0));
            Controls.Add(panel);
            panel.Controls.Add(new Label { Text = "Pegue la clave privada de su perfil. Use la misma clave en todos sus equipos.", AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) }, 0, 0);
            // MaxLength of 100 leaves room for pasted whitespace around a 47-character key while
            // bounding the input.
            key = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, MaxLength = 100, Text = current ?? "" };
            key.AccessibleName = "Clave privada de configuración";
            panel.Controls.Add(key, 0, 1);
            var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            var show = new CheckBox { Text = "Mostrar clave", AutoSize = true };
            show.CheckedChanged += (o, e) => key.UseSystemPasswordChar = !show.Checked;
            tools.Controls.Add(show);
            var copy = new Button { Text = "Copiar clave", AutoSize = true };
            copy.Click += (o, e) => { try { CloudConfigurationClient.ParseKey(RecoveryCode); Clipboard.SetText(RecoveryCode); } catch (Exception) { MessageBox.Show(this, "Introduzca una clave válida antes de copiarla.", "Clave", MessageBoxButtons.OK, MessageBoxIcon.Information); } };
            tools.Controls.Add(copy);
            panel.Controls.Add(tools, 0, 2);
            panel.Controls.Add(new Label { Text = "La clave permite leer y guardar sus preferencias. Consérvela: el servidor no puede recuperarla. Vincular cambia el perfil de nube de este equipo; no modifica sus reservas ni importa preferencias hasta que usted lo indique.", AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 12) }, 0, 3);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var ok = new Button { Text = "Vincular equipo", AutoSize = true };
            // A ParseKey failure shows the exception message and leaves the dialog open, so OK is
            // only returned for a key that parses.
            ok.Click += (o, e) => { try { CloudConfigurationClient.ParseKey(RecoveryCode); DialogResult = DialogResult.OK; Close(); } catch (Exception error) { MessageBox.Show(this, error.Message, "Clave inválida", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
            // Setting DialogResult on the button closes the dialog with Cancel without a click
            // handler.
            var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel); panel.Controls.Add(buttons, 0, 4);
            AcceptButton = ok; CancelButton = cancel; SmallScreenLayout.Attach(this, panel, new System.Drawing.Size(580, 240));
            // Fitting runs on Shown, once the dialog's screen is known, and uses the working area
            // of the screen that actually hosts it.
            Shown += (o, e) => SmallScreenLayout.FitToWorkingArea(this, Screen.FromControl(this).WorkingArea);
        }
    }
}
