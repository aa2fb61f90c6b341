/*
 * Handles the main form's operator buttons for dine-in orders, reprints and diagnostics. The
 * pending-tables dialog receives dineInQueue and callbacks into this form, so hold, cancel, retry,
 * table assignment, dish renaming, product lookup and export all run here against the shared
 * queue. ProcessOrRetryNow is the common retry path: the pending-tables dialog and the
 * problem-food mapping both end in it, and it marks orders for processing before it calls
 * ProcessDineInQueue. Reprint rebuilds a print model from today's archive and sends it to printer
 * 1, printer 2 or both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    public partial class FormMain
    {
        private void pendingTablesButton_Click(object sender, EventArgs e)
        {
            // Hold and Cancel return false on refusal, and the log message gives an existing
            // ticket as the reason.
            using (var form = new PendingTablesForm(
                dineInQueue,
                null,
                orderId => Logger(dineInQueue.Hold(orderId, null) ? "Dine-in order " + orderId + " held." : "Dine-in order " + orderId + " can't be held: it already has a ticket."),
                orderId => Logger(dineInQueue.Cancel(orderId, null) ? "Dine-in order " + orderId + " cancelled." : "Dine-in order " + orderId + " can't be cancelled: it already has a ticket."),
                ProcessOrRetryNow,
                AssignTableByOperator,
                (orderId, dishIndex, replacement) => dineInQueue.ReplaceDishNameForCurrentErrorBatch(orderId, dishIndex, replacement),
                SambaProductNames,
                () => dineInBatchWindowSeconds,
                ExportDiagnostics))
            {
                // ShowDialog blocks until the dialog closes, and the callbacks run on the UI
                // thread in the meantime.
                form.ShowDialog(this);
            }
        }

        // Process / Retry Now: an order whose ticket may exist is sent again only after the operator confirms SambaPOS has none.
        internal bool ProcessOrRetryNow(string orderId)
        {
            // Works on a snapshot of pending items; an id that is unknown or no longer pending
            // returns false and leaves the queue as it was.
            DineInQueueItem item = dineInQueue.SnapshotPending().FirstOrDefault(candidate => candidate.OrderId == orderId);
            if (item == null) return false;
            if (item.Status == DineInQueueStatus.CreationUncertain)
            {
                // The default button is No (Button2), so Enter declines; a retry needs both Yes
                // and ConfirmNoTicketAndRetry returning true.
                if (MessageBox.Show(this, "SambaPOS may already hold a ticket for order " + orderId + " (" + item.FailureReason + ").\r\n\r\n" +
                    "Check SambaPOS first. Send it again only if SambaPOS has NO ticket for it.\r\n\r\nSambaPOS has no ticket for this order?",
                    "Confirm no ticket", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes ||
                    !dineInQueue.ConfirmNoTicketAndRetry(orderId))
                    return false;
                Logger("Operator confirmed SambaPOS holds no ticket for dine-in order " + orderId + ".");
            }
            else
            {
                // First throws InvalidOperationException when no group contains the order.
                DineInQueueGroup batch = dineInQueue.Groups(dineInBatchWindowSeconds, DateTime.UtcNow).First(group => group.Items.Any(candidate => candidate.OrderId == orderId));
                // The chosen order and every NeedsAttention sibling in its batch are marked; e.g.
                // with A chosen, B NeedsAttention and C in another status, ProcessNow runs for A
                // and B only.
                foreach (DineInQueueItem sibling in batch.Items.Where(candidate => candidate.OrderId == orderId || candidate.Status == DineInQueueStatus.NeedsAttention))
                    dineInQueue.ProcessNow(sibling.OrderId);
            }
            // ProcessDineInQueue's result becomes this method's result, and the mapping flow
            // reports it to the operator.
            return ProcessDineInQueue(true, orderId);
        }

        private void AssignTableByOperator(string orderId, string table)
        {
            DineInQueueItem item = dineInQueue.SnapshotPending().FirstOrDefault(candidate => candidate.OrderId == orderId);
            // No pending item gives 0. Without a requested table, only this order is assigned (1
            // or 0); with one, AssignMatchingRequestedTables returns how many orders it assigned.
            int assigned = item == null ? 0 : string.IsNullOrWhiteSpace(item.RequestedTable)
                ? (dineInQueue.AssignTable(orderId, table) ? 1 : 0)
                : dineInQueue.AssignMatchingRequestedTables(orderId, table);
            Logger(assigned > 0
                ? assigned + " dine-in order(s) assigned to table " + table + "."
                : "Table " + table + " was not assigned to order " + orderId + ": it has a ticket, or that table is already used for another requested table.");
        }

        private IReadOnlyList<string> SambaProductNames()
        {
            // The cache is refilled only while it is empty; ToList gives callers a copy, so a
            // later refill doesn't change their list.
            if (lastSambaProductNames.Count == 0) QueryProduct(EnsureToken(), null);
            return lastSambaProductNames.ToList();
        }

        private void reprintButton_Click(object sender, EventArgs e)
        {
            // Only orders archived for today's local date are offered.
            using (var form = new ReprintForm(dailyOrderArchive.Today(DateTime.Now)))
            {
                if (form.ShowDialog(this) != DialogResult.OK || form.SelectedOrder == null) return;
                OrderClass order = form.SelectedOrder;
                var jobs = new List<WindowsPrinterCopy>();
                // Any choice but Receipt prints to printer 1 with the kitchen template, and any
                // choice but Kitchen prints to printer 2 with the receipt template, so a choice
                // that is neither sends both.
                if (form.SelectedDestination != ReprintDestination.Receipt)
                    jobs.Add(new WindowsPrinterCopy(comboBoxPrinter1.Text, form.SelectedCopies, ThermalTemplateKind.Kitchen));
                if (form.SelectedDestination != ReprintDestination.Kitchen)
                    jobs.Add(new WindowsPrinterCopy(comboBoxPrinter2.Text, form.SelectedCopies, ThermalTemplateKind.Receipt));
                // Orders whose service is "dine_in" in any letter case use the dine-in model with
                // the order's table; a null config or any other service takes the regular model.
                ThermalReceiptModel model = order.config != null && string.Equals(order.config.service, "dine_in", StringComparison.OrdinalIgnoreCase)
                    ? WindowsPrintRenderer.BuildDineInModel(new[] { order }, order.config.table, string.Empty)
                    : WindowsPrintRenderer.BuildOrderModel(order, string.Empty);
                WindowsPrintResult result = WindowsPrintRenderer.Print(model, jobs);
                string outcome = "Reprint of order " + order._id + " (" + form.SelectedDestination + ", " + form.SelectedCopies + " copies): " + result.Outcome +
                    (string.IsNullOrWhiteSpace(result.Error) ? string.Empty : " (" + result.Error + ")");
                Logger(outcome);
                // The icon is Information only for Printed; any other outcome shows a warning.
                MessageBox.Show(this, outcome, "Reprint", MessageBoxButtons.OK, result.Outcome == WindowsPrintOutcome.Printed ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        }

        private void exportDiagnosticsButton_Click(object sender, EventArgs e)
        {
            ExportDiagnostics(this);
        }

        private void ExportDiagnostics(IWin32Window owner)
        {
            // The suggested file name carries the local time in yyyyMMdd-HHmmss form.
            using (var dialog = new SaveFileDialog { Title = "Export Diagnostics", Filter = "Zip files (*.zip)|*.zip", FileName = "online-order-me-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip" })
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK) return;
                try
                {
                    WriteDiagnostics(dialog.FileName);
                    Logger("Diagnostics exported to " + dialog.FileName + ".");
                    MessageBox.Show(owner, "Diagnostics saved to " + dialog.FileName + ".", "Export Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception exception)
                {
                    // Any failure while writing is logged and shown, so no exception leaves the
                    // click handler.
                    RuntimeErrorLogger.Write("Exporting diagnostics", exception);
                    MessageBox.Show(owner, "Diagnostics could not be saved: " + exception.Message, "Export Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // The queue, its creation-uncertain list, today's archive, the log and the CloudSync settings (the password left out).
        private void WriteDiagnostics(string zipPath)
        {
            var settings = new List<string>();
            // A missing registry key gives an empty settings.txt instead of an exception.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\CloudSync\1.0"))
                foreach (string name in key == null ? new string[0] : key.GetValueNames())
                    settings.Add(name + "=" + (name == "Password" ? "(not exported)" : Convert.ToString(key.GetValue(name))));
            string queuePath = Path.Combine(Application.StartupPath, "dinein-queue.json");
            string logPath = Path.Combine(Application.StartupPath, "error-log.txt");
            // The queue entry is serialized from an in-memory snapshot rather than read from
            // dinein-queue.json, and a missing error log becomes an empty entry.
            var entries = new Dictionary<string, string>
            {
                { "dinein-queue.json", JsonConvert.SerializeObject(dineInQueue.SnapshotState(), Formatting.Indented) },
                { "dinein-queue.json.creation-uncertain", string.Join(Environment.NewLine, SyncSafety.ReadLines(queuePath + ".creation-uncertain")) },
                { "daily-orders.json", JsonConvert.SerializeObject(dailyOrderArchive.Today(DateTime.Now), Formatting.Indented) },
                { "error-log.txt", File.Exists(logPath) ? File.ReadAllText(logPath) : string.Empty },
                { "settings.txt", string.Join(Environment.NewLine, settings) }
            };
            // File.Create overwrites any existing file; disposing the writer, then the archive,
            // then the stream flushes each entry and then the zip directory.
            using (FileStream file = File.Create(zipPath))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
                foreach (KeyValuePair<string, string> entry in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(entry.Key).Open()))
                        writer.Write(entry.Value);
        }

        private void mapProblemFoodButton_Click(object sender, EventArgs e)
        {
            // Picks the first NeedsAttention order that has no ticket, so orders with a ticket are
            // never offered for mapping.
            DineInQueueItem item = dineInQueue.SnapshotPending().FirstOrDefault(candidate =>
                candidate.Status == DineInQueueStatus.NeedsAttention && (candidate.Print == null || !candidate.Print.HasTicket));
            JArray dishes = item == null || item.OrderPayload == null ? null : item.OrderPayload["dishes"] as JArray;
            if (dishes == null || dishes.Count == 0)
            {
                MessageBox.Show(this, "No dine-in order is waiting for a food mapping.", "Map Problem Food", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The flag stays set during the dialog and the file update, and finally clears it on
            // every path, including an early return or an exception.
            operatorMappingActive = true;
            try
            {
                IReadOnlyList<string> names = SambaProductNames();
                if (names.Count == 0)
                {
                    MessageBox.Show(this, "The SambaPOS product menu could not be loaded. Check the Messaging Server connection and try again.", "Map Problem Food", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                using (var form = new TemporaryFoodNameForm(dishes, names))
                {
                    if (form.ShowDialog(this) != DialogResult.OK) return;
                    JToken dish = dishes[form.SelectedDishIndex];
                    // onlineName is the trimmed unsync_food_name when that is non-blank, otherwise
                    // the trimmed name, and it is read before the replacement call.
                    string onlineName = (string.IsNullOrWhiteSpace(Convert.ToString(dish["unsync_food_name"])) ? Convert.ToString(dish["name"]) : Convert.ToString(dish["unsync_food_name"])).Trim();
                    // A result of zero or less means nothing was renamed, so the mapping file
                    // stays unchanged and no retry runs.
                    if (dineInQueue.ReplaceDishNameForCurrentErrorBatch(item.OrderId, form.SelectedDishIndex, form.ReplacementName) <= 0)
                    {
                        MessageBox.Show(this, "The food name was not changed.", "Map Problem Food", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Earlier lines that start with "onlineName|", in any letter case, are dropped
                    // and the new pair is appended, e.g. "Pad Thai|Noodle A" is replaced by "Pad
                    // Thai|Noodle B".
                    SyncSafety.AtomicWriteLines(SyncSafety.ProductMappingsPath, SyncSafety.ReadLines(SyncSafety.ProductMappingsPath)
                        .Where(line => !line.StartsWith(onlineName + "|", StringComparison.OrdinalIgnoreCase))
                        .Concat(new[] { onlineName + "|" + form.ReplacementName }));
                    Logger("Online food " + onlineName + " is mapped to SambaPOS product " + form.ReplacementName + ".");
                }
            }
            finally
            {
                operatorMappingActive = false;
            }
            // The retry runs after the finally block, so operatorMappingActive is already false
            // when ProcessOrRetryNow starts.
            MessageBox.Show(this, ProcessOrRetryNow(item.OrderId)
                ? "The batch was retried; its ticket was created and printed."
                : "The batch was retried; see OPEN PENDING TABLES for its state.", "Map Problem Food", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void savedMappingsButton_Click(object sender, EventArgs e)
        {
            // Only lines containing '|' are listed, with each '|' shown as an arrow, e.g. "Pad
            // Thai|Noodle B" becomes "Pad Thai  ->  Noodle B".
            string[] mappings = SyncSafety.ReadLines(SyncSafety.ProductMappingsPath).Where(line => line.Contains("|")).Select(line => line.Replace("|", "  ->  ")).ToArray();
            MessageBox.Show(this, mappings.Length == 0 ? "No food mappings are saved yet." : "Online name  ->  SambaPOS product\r\n\r\n" + string.Join("\r\n", mappings),
                "Saved Mappings", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
