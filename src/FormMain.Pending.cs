using System;
using System.ComponentModel;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    public partial class FormMain
    {
        private void ShowMergePrintSettings(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void ShowPickupDeliveryPrintSettings(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void toolStripMenuItem3_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void toolStripMenuItem4_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void exitToolStripMenuItem_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void buttonExit_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
    }

    internal sealed class CloseAuthorizationForm : Form
    {
        internal CloseAuthorizationForm() { throw new NotImplementedException(); }
    }
}
