/*
 * Builds a topmost modal alert for one failed dine-in order, showing the table, the given reason
 * and advice that depends on whether SambaPOS may already hold the ticket.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SambaPOSExt
{
    internal sealed class DineInFailureAlertForm : Form
    {
        /// <summary>
        /// outcomeUncertain picks the closing advice: true warns that a ticket may exist and no
        /// automatic resend follows, and false points to the pending-tables list; reason is shown
        /// as given.
        /// </summary>
        internal DineInFailureAlertForm(string table, string reason, bool outcomeUncertain)
        {
            Text = "Dine-in Order Needs Attention"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            // TopMost keeps the alert above non-topmost windows even while another program is
            // active.
            MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(520, 250); TopMost = true;
            Label message = new Label
            {
                Dock = DockStyle.Fill, Padding = new Padding(14),
                Text = "Table: " + (string.IsNullOrWhiteSpace(table) ? "(not matched)" : table) + "\r\n\r\n" + reason + "\r\n\r\n" +
                    (outcomeUncertain
                        ? "SambaPOS may already hold this ticket. Check SambaPOS before any retry; the order is not sent again by itself."
                        : "The order waits in OPEN PENDING TABLES for your action.")
            };
            Button ok = new Button { Text = "OK", Width = 90, Height = 32, DialogResult = DialogResult.OK };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            buttons.Controls.Add(ok); Controls.Add(message); Controls.Add(buttons);
            // The single button is both Accept and Cancel, so Enter, Escape and a click all close
            // the alert with OK.
            AcceptButton = ok; CancelButton = ok;
            UiStyle.Apply(this);
        }
    }
}
