/*
 * Carries one column's name, header text and checked state; ToString yields the header text for
 * display.
 */
using System.Collections.Concurrent;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ReservasLocal
{
    internal sealed class ColumnPickerItem
    {
        public string Name;
        public string HeaderText;
        public bool Checked;
        public override string ToString() { return HeaderText; }
    }
}
