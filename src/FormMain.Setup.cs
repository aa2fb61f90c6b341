/*
 * Sets up printers and handles the main form's menu actions. The dine-in setup reads two table
 * printer slots from stored settings. It falls back to the main printer boxes and the default
 * printers, and on OK writes every slot back and switches dine-in printing to these slots. The
 * pickup and delivery setup instead fills the same dialog from the three on-form checkbox, printer
 * and copy controls. On OK it writes the results to both those controls and the settings. The
 * other handlers open the template editor, clear the dine-in history and restart, or stop sync and
 * close.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace SambaPOSExt
{
    public partial class FormMain
    {
        private void ShowMergePrintSettings(object sender, EventArgs e)
        {
            // The arrays are zero-based while the setting keys number the slots 1 and 2, hence the
            // index - 1 throughout.
            bool[] enabled = new bool[2];
            string[] jobs = new string[2];
            int[] copies = new int[2];
            for (int index = 1; index <= 2; index++)
            {
                // A missing or unparsable flag turns slot 1 on and slot 2 off, the same rule
                // DineInPrinterJobs uses.
                if (!bool.TryParse(LoadRegistry("CloudSync", "1.0", "Table Auto Print " + index), out enabled[index - 1]))
                    enabled[index - 1] = index == 1;
                string printer = LoadRegistry("CloudSync", "1.0", "Table Printer Job " + index);
                // An empty saved job falls back to main printer box 1 or 2. Either way the name
                // passes through WindowsPrinterOrDefault with the slot's default printer.
                jobs[index - 1] = WindowsPrinterOrDefault(string.IsNullOrWhiteSpace(printer) ? (index == 1 ? comboBoxPrinter1.Text : comboBoxPrinter2.Text) : printer, DefaultWindowsPrinter(index));
                if (!int.TryParse(LoadRegistry("CloudSync", "1.0", "Table Copy Print " + index), out copies[index - 1]))
                    copies[index - 1] = 1;
            }
            using (var form = new MergePrintSettingsForm(InstalledPrinters(), enabled, jobs, copies))
            {
                // Cancel leaves both the settings and dineInSeparateTablePrinter as they were.
                if (form.ShowDialog(this) != DialogResult.OK) return;
                for (int index = 1; index <= 2; index++)
                {
                    SaveRegistry("CloudSync", "1.0", "Table Auto Print " + index, form.EnabledPrinters[index - 1].ToString());
                    SaveRegistry("CloudSync", "1.0", "Table Printer Job " + index, form.PrinterJobs[index - 1]);
                    SaveRegistry("CloudSync", "1.0", "Table Copy Print " + index, form.Copies[index - 1].ToString());
                }
                // From here on DineInPrinterJobs reads the saved table slots instead of the main
                // form controls.
                dineInSeparateTablePrinter = true;
                Logger("Dine-in printer setup saved.");
            }
        }

        private void ShowPickupDeliveryPrintSettings(object sender, EventArgs e)
        {
            CheckBox[] autoPrintBoxes = { checkBoxAutoPrint1, checkBoxAutoPrint2, checkBoxAutoPrint3 };
            ComboBox[] printerBoxes = { comboBoxPrinter1, comboBoxPrinter2, comboBoxPrinter3 };
            TextBox[] copyBoxes = { textBoxPrint1, textBoxPrint2, textBoxPrint3 };
            int copies;
            // Copy text that is not an integer is shown in the dialog as 1 copy.
            using (var form = new MergePrintSettingsForm(InstalledPrinters(), autoPrintBoxes.Select(box => box.Checked).ToArray(), printerBoxes.Select(box => box.Text).ToArray(),
                copyBoxes.Select(box => int.TryParse(box.Text, out copies) ? copies : 1).ToArray(), "Pickup / Delivery Printer Setup"))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                for (int index = 0; index < 3; index++)
                {
                    // Slot 1 keys have no suffix; slots 2 and 3 end in " 2" and " 3", e.g.
                    // "Printer Job 3".
                    string suffix = index == 0 ? string.Empty : " " + (index + 1);
                    autoPrintBoxes[index].Checked = form.EnabledPrinters[index];
                    printerBoxes[index].Text = form.PrinterJobs[index];
                    copyBoxes[index].Text = form.Copies[index].ToString();
                    // Slot 1 falls back to default printer 1, and slots 2 and 3 both fall back to
                    // default printer 2.
                    SaveRegistry("CloudSync", "1.0", "Printer Job" + suffix, WindowsPrinterOrDefault(printerBoxes[index].Text, DefaultWindowsPrinter(index == 0 ? 1 : 2)));
                    SaveRegistry("CloudSync", "1.0", "Copy Print" + suffix, MainSettingOrDefault(copyBoxes[index].Text, "1"));
                    SaveRegistry("CloudSync", "1.0", "Auto Print" + suffix, autoPrintBoxes[index].Checked.ToString());
                }
                Logger("Pickup / delivery printer setup saved.");
            }
        }

        private void toolStripMenuItem3_Click(object sender, EventArgs e)
        {
            using (var editor = new TemplateEditorForm(Application.StartupPath))
                editor.ShowDialog(this);
        }

        private void toolStripMenuItem4_Click(object sender, EventArgs e)
        {
            // Button2 makes No the default answer, so pressing Enter does not clear the history.
            if (MessageBox.Show(this, "Clear the processed dine-in history? Orders already made into tickets can then be queued again. The program restarts.",
                "Clear Sync History", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            dineInQueue.ClearProcessedHistory();
            Logger("Processed dine-in history cleared; restarting.");
            RestartAfterHistoryClear();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            StopSyncAndClose();
        }

        private void buttonExit_Click(object sender, EventArgs e)
        {
            StopSyncAndClose();
        }
    }
}
