using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using StandIns;
using Xunit;

namespace SambaPOSExt.Tests
{
    [Collection("Program")]
    public class SetupTests
    {
        /// <summary>
        /// Printer slots are found by position: the check box is labelled "Printer n" (1-based),
        /// and the combo boxes and numeric up-downs are the nth of their type inside the dialog's
        /// first child control.
        /// </summary>
        private static void SetPrinter(Form dialog, int index, bool enabled, string printer, int copies)
        {
            ProgramFixture.Find<CheckBox>(dialog, "Printer " + (index + 1)).Checked = enabled;
            dialog.Controls[0].Controls.OfType<ComboBox>().ElementAt(index).Text = printer;
            dialog.Controls[0].Controls.OfType<NumericUpDown>().ElementAt(index).Value = copies;
        }

        [Fact]
        public void ADineInPrinterSetupSavedInTheDialogIsWhatDineInPrintingUses()
        {
            using (StandInServer server = ProgramFixture.Start())
            using (var form = new FormMain(true))
            {
                // The callback gets the dialog that the named method opens, and must save or close
                // it so the call can return.
                ProgramFixture.Click(form, "ShowMergePrintSettings", dialog =>
                {
                    SetPrinter(dialog, 0, true, "Kitchen", 1);
                    SetPrinter(dialog, 1, true, "Receipt", 3);
                    ProgramFixture.Find<Button>(dialog, "Save").PerformClick();
                });
                // Both slots are enabled, so both come back with their copy counts. Slot 1 carries
                // the Kitchen template and slot 2 the Receipt template.
                var jobs = (List<WindowsPrinterCopy>)ProgramFixture.Call(form, "DineInPrinterJobs");
                Assert.Equal(new[] { "Kitchen:1:Kitchen", "Receipt:3:Receipt" }, jobs.Select(job => job.PrinterName + ":" + job.Copies + ":" + job.TemplateKind));
                // The copy count for slot 2 is saved as a string under this key.
                Assert.Equal("3", form.LoadRegistry("CloudSync", "1.0", "Table Copy Print 2"));
            }
        }

        [Fact]
        public void APickupDeliverySetupIsWhereSyncedTicketsPrint()
        {
            using (StandInServer server = ProgramFixture.Start())
            using (var form = new FormMain(true))
            {
                form.Show();
                ProgramFixture.Click(form, "ShowPickupDeliveryPrintSettings", dialog =>
                {
                    // Slot 1 is disabled, so only the Receipt printer should receive the synced
                    // ticket.
                    SetPrinter(dialog, 0, false, "Kitchen", 1);
                    SetPrinter(dialog, 1, true, "Receipt", 2);
                    ProgramFixture.Find<Button>(dialog, "Save").PerformClick();
                });
                Assert.Equal("Receipt", form.LoadRegistry("CloudSync", "1.0", "Printer Job 2"));
                // The current last job number is taken first, so the wait below only accepts a job
                // printed after this call.
                int printed = ProgramFixture.LastJob("Receipt");
                ProgramFixture.Call(form, "PrintSyncedTicket", CloudSyncTests.Order("pickup-p", "pickup", string.Empty, "{name:'Soup',qty:'1',price:'6'}").ToObject<OrderClass>(), "7", null);
                Assert.Contains("Synced ticket 7 Windows Printer outcome: Printed", ProgramFixture.Log());
                ProgramFixture.WaitForJobAfter("Receipt", printed + 1);
            }
        }

        [Fact]
        public void AChangedSettingShowsSaveWhichStoresIt()
        {
            using (StandInServer server = ProgramFixture.Start())
            using (var form = new FormMain(true))
            {
                form.Show();
                Button save = ProgramFixture.Find<Button>(form, "Save");
                // Save stays hidden until a setting changes.
                Assert.False(save.Visible);
                ProgramFixture.Field<ComboBox>(form, "comboBoxMergeDuration").Text = "15";
                Assert.True(save.Visible);
                // Any message box raised by saving is closed so the click can finish.
                ProgramFixture.Answering(dialog => dialog.Close(), save.PerformClick);
                Assert.Equal("15", form.LoadRegistry("CloudSync", "1.0", "Merge Duration"));
            }
        }

        [Fact]
        public void ATemplateSavedInTheEditorIsUsedByTheNextRender()
        {
            using (StandInServer server = ProgramFixture.Start())
            using (var form = new FormMain(true))
            {
                ProgramFixture.Click(form, "toolStripMenuItem3_Click", dialog =>
                {
                    // This menu item can open dialogs other than the template editor; those are
                    // closed untouched.
                    if (!(dialog is TemplateEditorForm)) { dialog.Close(); return; }
                    ProgramFixture.Find<TextBox>(dialog).Text = "<thermal-template><header>Thai House {{header}}</header><items><item>{{quantity}} x {{name}}</item></items></thermal-template>";
                    ProgramFixture.Find<Button>(dialog, "Save").PerformClick();
                    dialog.Close();
                });
                ThermalReceiptModel model = WindowsPrintRenderer.BuildOrderModel(CloudSyncTests.Order("pickup-t", "pickup", string.Empty, "{name:'Soup',qty:'1',price:'6'}").ToObject<OrderClass>(), "8");
                // For this pickup order the header placeholder renders as "ONLINE ORDER". Carriage
                // returns are removed so the check does not depend on the line-ending style.
                Assert.Equal("Thai House ONLINE ORDER\n1 x Soup\n", WindowsPrintRenderer.RenderText(model, ThermalTemplateKind.Receipt, Application.StartupPath).Replace("\r", string.Empty));
            }
        }

        [Fact]
        public void ClosingNeedsAuthorizationAndThenStopsTheTimers()
        {
            using (StandInServer server = ProgramFixture.Start())
            using (var form = new FormMain(true))
            {
                form.Show();
                // Minimising to the tray hides the form, and the first tray menu item shows it
                // again.
                ProgramFixture.Call(form, "MinimizeToTray");
                Assert.False(form.Visible);
                ProgramFixture.Field<ContextMenuStrip>(form, "trayMenu").Items[0].PerformClick();
                Assert.True(form.Visible);

                // Cancelling the authorization prompt keeps the form open with its batch timer
                // still running.
                ProgramFixture.Answering(dialog => dialog.DialogResult = DialogResult.Cancel, form.Close);
                Assert.True(form.Visible);
                Assert.True(ProgramFixture.Field<Timer>(form, "timerDineInBatch").Enabled);

                // Confirming Exit hides the form and stops both the batch timer and the
                // startup-sync delay timer.
                ProgramFixture.Click(form, "exitToolStripMenuItem_Click", dialog => dialog.DialogResult = DialogResult.OK);
                Assert.False(form.Visible);
                Assert.False(ProgramFixture.Field<Timer>(form, "timerDineInBatch").Enabled);
                Assert.False(ProgramFixture.Field<Timer>(form, "timerStartupSyncDelay").Enabled);
            }
        }
    }
}
