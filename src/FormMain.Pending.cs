using System;
using System.ComponentModel;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    public partial class FormMain
    {
        private JToken QueryProduct(string token, string name) { throw new NotImplementedException(); }
        private string GraphQlNumber(string value, out bool valid) { throw new NotImplementedException(); }
        private string BuildOnlineProductPortions(DishClass dish, System.Collections.Generic.HashSet<string> portionOptions, string price) { throw new NotImplementedException(); }
        private SambaRequestResult PostRequestDetailed(string token, string query, bool writes) { throw new NotImplementedException(); }
        private JToken PostRequest(string token, string query) { throw new NotImplementedException(); }
        private void timer1_Tick(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void BWCloudDownload_DoWork(object sender, DoWorkEventArgs e) { throw new NotImplementedException(); }
        private void BWCloudDownload_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) { throw new NotImplementedException(); }
        private void downloadOrdersToolStripMenuItem_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void listViewOrders_SelectedIndexChanged(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void buttonSyncThis_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
        internal bool ProcessDineInQueue(bool force, string orderId) { throw new NotImplementedException(); }
        private void pendingTablesButton_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void reprintButton_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void exportDiagnosticsButton_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void mapProblemFoodButton_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void savedMappingsButton_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void ShowMergePrintSettings(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void ShowPickupDeliveryPrintSettings(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void toolStripMenuItem3_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void toolStripMenuItem4_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void exitToolStripMenuItem_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void buttonExit_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
    }

    internal enum SambaRequestOutcome { Success, StructuredRejected, Unknown, Failed }

    internal sealed class SambaRequestResult
    {
        internal SambaRequestOutcome Outcome { get; set; }
        internal JToken Data { get; set; }
        internal string ErrorMessage { get; set; }
    }

    internal sealed class DineInFailureAlertForm : Form
    {
        internal DineInFailureAlertForm(string table, string reason, bool outcomeUncertain) { throw new NotImplementedException(); }
    }

    internal sealed class CloseAuthorizationForm : Form
    {
        internal CloseAuthorizationForm() { throw new NotImplementedException(); }
    }
}
