// Stand-in for Microsoft.VisualBasic.dll, which Debian's Mono does not ship: Interaction.InputBox as a small dialog.
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.VisualBasic
{
    public static class Interaction
    {
        /// <summary>
        /// Unlike Microsoft.VisualBasic, whose InputBox also takes optional X and Y positions, this
        /// stub takes none and centres the dialog on its parent.
        /// </summary>
        public static string InputBox(string prompt, string title = "", string defaultResponse = "")
        {
            using (var form = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(420, 130), MaximizeBox = false, MinimizeBox = false })
            {
                var label = new Label { Text = prompt, Location = new Point(12, 10), Size = new Size(396, 44) };
                var input = new TextBox { Text = defaultResponse, Location = new Point(12, 58), Size = new Size(396, 24) };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(252, 92), Size = new Size(75, 28) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(333, 92), Size = new Size(75, 28) };
                form.Controls.AddRange(new Control[] { label, input, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog() == DialogResult.OK ? input.Text : string.Empty;
            }
        }
    }
}
