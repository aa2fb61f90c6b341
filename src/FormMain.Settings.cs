/*
 * Reads and writes the program's settings, writes its logs, gets the SambaPOS access token and
 * fills the main form. Settings live under HKLM\Software\{company}\{version}, and LoadRegistry
 * falls back to SettingDefaults for blank values; GetToken and FormMain_Load read through it.
 * Logger writes each message to the on-screen log on the UI thread and passes it to
 * RuntimeErrorLogger, which appends it to error-log.txt under a size cap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace SambaPOSExt
{
    public partial class FormMain
    {
        // Used when a connection setting is empty (HKLM\Software\CloudSync\1.0).
        private static readonly Dictionary<string, string> SettingDefaults = new Dictionary<string, string>
        {
            { "SambaPOS URL", "http://localhost:9000" },
            { "Username", "Administrator" },
            { "Client ID", "cloudsync" },
            { "Terminal", "Server" },
            { "Department", "Restaurant" },
            { "Ticket Type", "Ticket" },
            { "Cloud Orders URL", "http://localhost:9100/orders" }
        };

        internal string LoadRegistry(string company, string version, string name)
        {
            // A missing key, a missing value or a read error all leave this empty, so the default
            // applies.
            string value = string.Empty;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\" + company + "\\" + version))
                    value = key == null ? string.Empty : Convert.ToString(key.GetValue(name, string.Empty));
            }
            catch (Exception exception)
            {
                // A failed read is logged and treated as blank rather than thrown.
                RuntimeErrorLogger.Write("Reading setting " + name, exception);
            }
            string fallback;
            // Only names in SettingDefaults get a fallback, matched case-sensitively; others, such
            // as Password, come back empty.
            return string.IsNullOrWhiteSpace(value) && SettingDefaults.TryGetValue(name, out fallback) ? fallback : value;
        }

        internal void SaveRegistry(string company, string version, string name, string value)
        {
            // CreateSubKey opens the key or creates it. Errors such as missing rights to HKLM are
            // not caught here and reach the caller; a null value is stored as empty.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\" + company + "\\" + version))
                key.SetValue(name, value ?? string.Empty);
        }

        internal void Logger(string message)
        {
            // Calls from other threads are posted to the UI thread and return without waiting.
            if (textBoxLog.InvokeRequired)
            {
                textBoxLog.BeginInvoke(new Action<string>(Logger), message);
                return;
            }
            string text = textBoxLog.Text + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message + Environment.NewLine;
            // Only the newest MaxLogCharacters characters are kept, so the oldest text is cut,
            // possibly in the middle of a line.
            textBoxLog.Text = text.Length > MaxLogCharacters ? text.Substring(text.Length - MaxLogCharacters) : text;
            RuntimeErrorLogger.Append(message);
        }

        // Writes the operator log and exceptions to error-log.txt beside the program, kept under MaxErrorLogBytes.
        private static class RuntimeErrorLogger
        {
            /// <summary>
            /// Serialises Append across threads so that trimming and appending never interleave.
            /// </summary>
            private static readonly object sync = new object();

            internal static void Write(string context, Exception exception)
            {
                Append(context + " failed: " + exception);
            }

            internal static void Append(string message)
            {
                string path = Path.Combine(Application.StartupPath, "error-log.txt");
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message + Environment.NewLine;
                lock (sync)
                {
                    try
                    {
                        FileInfo file = new FileInfo(path);
                        // When the next line would push the file past MaxErrorLogBytes, the older
                        // half of the text is dropped first; for example, 1000 characters become
                        // the last 500 before the line is added.
                        if (file.Exists && file.Length + Encoding.UTF8.GetByteCount(line) > MaxErrorLogBytes)
                        {
                            string kept = File.ReadAllText(path, Encoding.UTF8);
                            File.WriteAllText(path, kept.Substring(kept.Length / 2), Encoding.UTF8);
                        }
                        File.AppendAllText(path, line, Encoding.UTF8);
                    }
                    catch (Exception)
                    {
                        // The log must never stop order sync.
                    }
                }
            }
        }

        // The password grant of the SambaPOS Messaging Server; empty when it can't be had.
        internal string GetToken()
        {
            string url = LoadRegistry("CloudSync", "1.0", "SambaPOS URL");
            try
            {
                // Posts a password grant as form fields to {SambaPOS URL}/Token with a five second
                // timeout.
                var client = new RestClient(url) { Timeout = 5000 };
                var request = new RestRequest("Token", Method.POST);
                request.AddParameter("grant_type", "password");
                request.AddParameter("username", LoadRegistry("CloudSync", "1.0", "Username"));
                request.AddParameter("password", LoadRegistry("CloudSync", "1.0", "Password"));
                request.AddParameter("client_id", LoadRegistry("CloudSync", "1.0", "Client ID"));
                IRestResponse response = client.Execute(request);
                // The token is the access_token field of the JSON reply. An unsuccessful reply
                // yields empty, and a body that is not JSON throws and is logged below.
                string token = response.IsSuccessful ? Convert.ToString(JObject.Parse(response.Content)["access_token"]) : string.Empty;
                if (!string.IsNullOrWhiteSpace(token))
                {
                    Logger("SambaPOS token received.");
                    return token;
                }
                // Transport errors report their message, while HTTP errors report the status code
                // and description.
                Logger("SambaPOS token could not be had from " + url + ": " +
                    (string.IsNullOrWhiteSpace(response.ErrorMessage) ? (int)response.StatusCode + " " + response.StatusDescription : response.ErrorMessage));
            }
            catch (Exception exception)
            {
                Logger("SambaPOS token could not be had from " + url + ": " + exception.Message);
            }
            return string.Empty;
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            string[] printers = InstalledPrinters();
            ComboBox[] printerBoxes = { comboBoxPrinter1, comboBoxPrinter2, comboBoxPrinter3 };
            TextBox[] copyBoxes = { textBoxPrint1, textBoxPrint2, textBoxPrint3 };
            CheckBox[] autoPrintBoxes = { checkBoxAutoPrint1, checkBoxAutoPrint2, checkBoxAutoPrint3 };
            for (int index = 0; index < 3; index++)
            {
                // Slot 1 uses the plain key names, and slots 2 and 3 add " 2" or " 3", as in
                // "Printer Job 3".
                string suffix = index == 0 ? string.Empty : " " + (index + 1);
                printerBoxes[index].Items.AddRange(printers);
                // Slot 1 defaults to DefaultWindowsPrinter(1) and the other slots to
                // DefaultWindowsPrinter(2).
                printerBoxes[index].Text = WindowsPrinterOrDefault(LoadRegistry("CloudSync", "1.0", "Printer Job" + suffix), DefaultWindowsPrinter(index == 0 ? 1 : 2));
                copyBoxes[index].Text = MainSettingOrDefault(LoadRegistry("CloudSync", "1.0", "Copy Print" + suffix), "1");
                bool autoPrint;
                // A missing or unreadable Auto Print value turns on the first two slots and leaves
                // the third off.
                autoPrintBoxes[index].Checked = bool.TryParse(LoadRegistry("CloudSync", "1.0", "Auto Print" + suffix), out autoPrint) ? autoPrint : index < 2;
            }
            bool disablePrintOnTable;
            // Only a stored "true", in any case, checks the box.
            checkBoxPrinntTable.Checked = bool.TryParse(LoadRegistry("CloudSync", "1.0", "Disable Print on Table"), out disablePrintOnTable) && disablePrintOnTable;
            comboBoxPickupPrepringTime.Text = MainSettingOrDefault(LoadRegistry("CloudSync", "1.0", "Pickup Preparing Time"), "20");
            comboBoxDeliveryPrepringTime.Text = MainSettingOrDefault(LoadRegistry("CloudSync", "1.0", "Delivery Preparing Time"), "20");
            comboBoxMaxQueue.Text = MainSettingOrDefault(LoadRegistry("CloudSync", "1.0", "Max Processing Item"), "20");
            comboBoxMergeDuration.Text = MainSettingOrDefault(LoadRegistry("CloudSync", "1.0", "Merge Duration"), intMergeDuration.ToString(CultureInfo.InvariantCulture));
            int minutes;
            // The merge duration is in minutes, so 5 sets a 300 second batch window; text that
            // isn't a positive whole number keeps the current window.
            if (int.TryParse(comboBoxMergeDuration.Text, out minutes) && minutes > 0)
                dineInBatchWindowSeconds = minutes * 60;
            // Any non-blank Table Auto Print 1 value turns on the separate table printer.
            dineInSeparateTablePrinter = !string.IsNullOrWhiteSpace(LoadRegistry("CloudSync", "1.0", "Table Auto Print 1"));
            // Hidden once the fields are filled, so the form opens with nothing to save;
            // MainSetting_Changed shows it again.
            mainSaveButton.Visible = false;
        }

        private static string[] InstalledPrinters()
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
        }

        private void MainSetting_Changed(object sender, EventArgs e)
        {
            // The null check lets this handler run safely before mainSaveButton exists.
            if (mainSaveButton != null) mainSaveButton.Visible = true;
        }

        private void ApplyReadableMainLayout()
        {
            groupBox2.Height = 312;
            dineInTitleLabel.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 12f, FontStyle.Bold);
            // Every button in groupBox2 except mapProblemFoodButton gets the bold 9.5 point font.
            foreach (Button button in groupBox2.Controls.OfType<Button>().Where(button => button != mapProblemFoodButton))
                button.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 9.5f, FontStyle.Bold);
        }
    }
}
