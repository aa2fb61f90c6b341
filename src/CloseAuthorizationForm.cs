/*
 * Builds a fixed, centred modal dialog. The message fills the area above a row of two buttons
 * docked at the bottom, and each button ends the dialog through its DialogResult.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SambaPOSExt
{
    // Asks the operator to confirm closing; OK only when closing is confirmed.
    internal sealed class CloseAuthorizationForm : Form
    {
        internal CloseAuthorizationForm()
        {
            Text = "Close Online Order Me"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; ClientSize = new Size(460, 170);
            Label message = new Label
            {
                Dock = DockStyle.Fill, Padding = new Padding(14),
                Text = "Closing Online Order Me stops order sync: online orders are no longer made into SambaPOS tickets or printed until it is started again.\r\n\r\nClose it anyway?"
            };
            // Setting DialogResult makes a click close the dialog with no handler, and this button
            // is the only way to get OK.
            Button close = new Button { Text = "Close and Stop Sync", AutoSize = true, Height = 32, DialogResult = DialogResult.OK };
            Button keep = new Button { Text = "Keep Running", AutoSize = true, Height = 32, DialogResult = DialogResult.Cancel };
            // RightToLeft flow puts the first control added at the right edge, so Keep Running
            // sits rightmost and Close and Stop Sync sits to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            // The Fill label is added before the bottom-docked panel; WinForms docks in reverse
            // z-order, so the panel takes the bottom strip first and the label gets the rest.
            buttons.Controls.Add(keep); buttons.Controls.Add(close); Controls.Add(message); Controls.Add(buttons);
            // Enter and Escape both map to Keep Running, so a key press never closes the program.
            AcceptButton = keep; CancelButton = keep;
            UiStyle.Apply(this);
        }
    }
}
