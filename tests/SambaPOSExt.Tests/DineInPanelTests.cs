/*
 * Tests FormMain's dine-in operator dialogs: pending tables with hold and cancel, the confirmation
 * before resending an uncertain order, reprinting from the daily archive, the diagnostics export,
 * and mapping a rejected food name. Each test calls a private click handler through
 * ProgramFixture.Click. The lambda passed to Click receives every modal dialog that handler opens
 * and drives its controls.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

namespace SambaPOSExt.Tests
{
    [Collection("Program")]
    public class DineInPanelTests
    {
        /// <summary>
        /// A single dish at a price of 6, shared by the tests.
        /// </summary>
        private const string Soup = "{name:'Soup',qty:'1',price:'6'}";

        [Fact]
        public void PendingTablesHoldsOneOrderAndCancelsAnother()
        {
            using (StandInServer server = ProgramFixture.Start("Table 1", "Table 2"))
            using (var form = new FormMain(true))
            {
                // One order is queued per table, so the dialog shows two groups: Table 1 first,
                // then Table 2.
                DineInBatchTests.Enqueue(form, "dinein-h", "Table 1", Soup);
                DineInBatchTests.Enqueue(form, "dinein-x", "Table 2", Soup);
                ProgramFixture.Click(form, "pendingTablesButton_Click", dialog =>
                {
                    ListView groups = ProgramFixture.Field<ListView>(dialog, "groupsView");
                    // Hold is clicked while the first row is selected, so dinein-h (Table 1) is
                    // held.
                    ProgramFixture.Find<Button>(dialog, "Hold").PerformClick();
                    groups.Items[0].Selected = false;
                    groups.Items[1].Selected = true;
                    // Only the second row is selected now, so Cancel applies to dinein-x.
                    ProgramFixture.Find<Button>(dialog, "Cancel").PerformClick();
                    // The dialog must be closed so that the handler, and with it Click, can
                    // return.
                    dialog.Close();
                });
                // A held order is skipped even by a forced pass, so no ticket is made.
                Assert.False(form.ProcessDineInQueue(true, "dinein-h"));
                Assert.Empty(server.Tickets);
                Assert.Equal(DineInQueueStatus.Held, DineInBatchTests.Queue(form).SnapshotPending().Single().Status);
                // A cancelled order leaves the pending list and stays in the history with its
                // status.
                Assert.Equal(DineInQueueStatus.Cancelled, DineInBatchTests.Queue(form).SnapshotState().History.Single(item => item.OrderId == "dinein-x").Status);
            }
        }

        [Fact]
        public void ProcessNowSendsAnUncertainOrderOnlyAfterTheOperatorConfirmsNoTicket()
        {
            using (StandInServer server = ProgramFixture.Start("Table 1"))
            using (var form = new FormMain(true))
            {
                form.Show();
                server.DropAddTicketResponses = 1;
                DineInBatchTests.Enqueue(form, "dinein-u", "Table 1", Soup);
                // The first pass posts a ticket but loses the answer, leaving the order
                // CreationUncertain.
                DineInBatchTests.Process(form, true, "dinein-u");
                bool processed = true;
                // Answering No tells the program a ticket may exist, so nothing is sent and there
                // is still one ticket.
                ProgramFixture.Answering(dialog => dialog.DialogResult = DialogResult.No, () => processed = form.ProcessOrRetryNow("dinein-u"));
                Assert.False(processed);
                Assert.Single(server.Tickets);

                // Answering Yes confirms there is no ticket, so the order is posted again and the
                // server holds two tickets.
                ProgramFixture.Answering(dialog => dialog.DialogResult = DialogResult.Yes, () => processed = form.ProcessOrRetryNow("dinein-u"));
                Assert.True(processed);
                Assert.Equal(2, server.Tickets.Count);
            }
        }

        [Fact]
        public void ReprintSendsAnArchivedOrderToTheChosenPrinter()
        {
            using (StandInServer server = ProgramFixture.Start())
            using (var form = new FormMain(true))
            {
                form.Show();
                // The second printer is set to the Receipt queue, the one the reprint below is
                // sent to.
                ProgramFixture.Field<ComboBox>(form, "comboBoxPrinter2").Text = "Receipt";
                string error;
                // The order is archived directly, converted to OrderClass, without syncing it.
                Assert.True(ProgramFixture.Field<DailyOrderArchive>(form, "dailyOrderArchive").Archive(
                    new[] { CloudSyncTests.Order("pickup-9", "pickup", string.Empty, Soup).ToObject<OrderClass>() }, DateTime.Now, out error));
                int printed = ProgramFixture.LastJob("Receipt");
                ProgramFixture.Click(form, "reprintButton_Click", dialog =>
                {
                    // Only the ReprintForm is driven; any other dialog is closed so the handler
                    // can go on.
                    if (!(dialog is ReprintForm)) { dialog.Close(); return; }
                    ProgramFixture.Find<ListView>(dialog).Items[0].Selected = true;
                    // The combo box index is taken from the enum value, so its items must follow
                    // ReprintDestination's order.
                    ProgramFixture.Find<ComboBox>(dialog).SelectedIndex = (int)ReprintDestination.Receipt;
                    ProgramFixture.Find<Button>(dialog, "Print Reprint").PerformClick();
                });
                Assert.Contains("Reprint of order pickup-9 (Receipt, 1 copies): Printed", ProgramFixture.Log());
                ProgramFixture.WaitForJobAfter("Receipt", printed);
            }
        }

        [Fact]
        public void ExportDiagnosticsZipsTheQueueAndTheSettings()
        {
            using (StandInServer server = ProgramFixture.Start())
            using (var form = new FormMain(true))
            {
                // A password is stored so the test can check that it does not appear in the
                // export.
                form.SaveRegistry("CloudSync", "1.0", "Password", "secret");
                DineInBatchTests.Enqueue(form, "dinein-z", "Table 1", Soup);
                // A unique file name in the temp folder keeps runs from clashing with each other.
                string zipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
                ProgramFixture.Click(form, "exportDiagnosticsButton_Click", dialog =>
                {
                    // The save dialog is recognised by its file name box, which starts with the
                    // default diagnostics name. Any other dialog is closed.
                    ComboBox fileName = dialog.Controls.OfType<ComboBox>().FirstOrDefault(box => box.Text.StartsWith("online-order-me-diagnostics"));
                    if (fileName == null) { dialog.Close(); return; }
                    // A full path typed into the name box decides where the zip is written.
                    fileName.Text = zipPath;
                    ProgramFixture.Find<Button>(dialog, "Save").PerformClick();
                });
                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    Func<string, string> entry = name => new StreamReader(zip.GetEntry(name).Open()).ReadToEnd();
                    Assert.Contains("dinein-z", entry("dinein-queue.json"));
                    Assert.Contains("SambaPOS URL=" + ProgramFixture.SambaUrl, entry("settings.txt"));
                    // The settings file lists the SambaPOS URL but leaves out the stored password.
                    Assert.DoesNotContain("secret", entry("settings.txt"));
                }
                File.Delete(zipPath);
            }
        }

        [Fact]
        public void AMappedProblemFoodIsSavedShownAndItsBatchRetried()
        {
            using (StandInServer server = ProgramFixture.Start("Table 1"))
            using (var form = new FormMain(true))
            {
                form.Show();
                server.AddProduct("Pad Thai", "Online", 12m);
                // The double space in the name makes the server refuse to create the product.
                DineInBatchTests.Enqueue(form, "dinein-m", "Table 1", "{name:'Pad  Thai',qty:'1',price:'12'}");
                // The rejection reason reaches the operator in an alert.
                Assert.Contains("product-create-rejected:Pad  Thai", DineInBatchTests.Process(form, true, "dinein-m"));

                ProgramFixture.Click(form, "mapProblemFoodButton_Click", dialog =>
                {
                    if (!(dialog is TemporaryFoodNameForm)) { dialog.Close(); return; }
                    // Mapping the rejected name to the existing product is saved, and the order's
                    // batch is then retried.
                    ProgramFixture.Find<ComboBox>(dialog).SelectedItem = "Pad Thai";
                    ProgramFixture.Find<Button>(dialog, "Save Temporary Edit").PerformClick();
                });
                // The retried ticket uses the mapped product name, and the queue is empty again.
                Assert.Equal("Pad Thai", server.Tickets.Single().Orders.Single().Name);
                Assert.Empty(DineInBatchTests.Queue(form).SnapshotPending());

                string shown = string.Empty;
                ProgramFixture.Click(form, "savedMappingsButton_Click", dialog => { shown = ProgramFixture.DialogText(dialog); dialog.Close(); });
                // The saved mappings list shows each mapping as the cloud name, "  ->  ", and the
                // product name.
                Assert.Contains("Pad  Thai  ->  Pad Thai", shown);
            }
        }
    }
}
