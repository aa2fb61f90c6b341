/*
 * Keeps a per-day JSON archive of orders on disk and offers a dialog to pick one of them for
 * reprinting. DailyOrderArchive loads the file when it is constructed, drops entries not stamped
 * with today's date, and rewrites the file. Archive merges incoming orders by ID and saves, and
 * Today returns deep copies for display. One lock guards the in-memory list, and both methods
 * ending in Locked expect the caller to already hold it. ReprintForm turns those copies back into
 * orders and reports the chosen order, destination and copy count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SambaPOSExt
{
    internal sealed class DailyOrderArchive
    {
        /// <summary>
        /// Caps on the archive: at most 5000 orders in memory, and a serialized file of at most 16
        /// * 1024 * 1024 = 16777216 bytes, which is the 16 MB named in the save error.
        /// </summary>
        internal const int MaxOrders = 5000; internal const int MaxBytes = 16777216;
        private readonly string path;
        private readonly object sync = new object();
        /// <summary>
        /// Reassigned by load, purge and merge, and only read or written while holding sync.
        /// </summary>
        private List<DailyOrderArchiveEntry> entries = new List<DailyOrderArchiveEntry>();
        internal DailyOrderArchive(string path)
        {
            this.path = path;
            // Loading here means a file left from an earlier day is cut down to today's entries
            // and rewritten before any caller uses the archive, with any save error ignored.
            LoadAndPurge(DateTime.Now.Date);
        }

        /// <summary>
        /// Purges first, so entries from an earlier day stop appearing once the date changes.
        /// Returns clones in descending order of the string form of each payload's created value. A
        /// missing payload or created value counts as an empty string and sorts last.
        /// </summary>
        internal List<DailyOrderArchiveEntry> Today(DateTime localNow)
        {
            lock (sync)
            {
                PurgeLocked(localNow.Date);
                return entries.Select(Clone).OrderByDescending(item => item.Payload == null || item.Payload["created"] == null ? string.Empty : item.Payload["created"].ToString()).ToList();
            }
        }

        /// <summary>
        /// Returns true with nothing written when no order has a usable ID. Matching uses the
        /// trimmed ID with ordinal comparison, so an incoming ' 42 ' updates the stored '42'. An
        /// update replaces the payload but keeps the entry's original LocalDate. New entries are
        /// stamped with localNow's date.
        /// </summary>
        internal bool Archive(IEnumerable<OrderClass> orders, DateTime localNow, out string error)
        {
            error = string.Empty;
            var safe = (orders ?? Enumerable.Empty<OrderClass>()).Where(order => order != null && !string.IsNullOrWhiteSpace(order._id)).ToList();
            if (safe.Count == 0) return true;
            lock (sync)
            {
                PurgeLocked(localNow.Date);
                foreach (OrderClass order in safe)
                {
                    string id = order._id.Trim();
                    DailyOrderArchiveEntry existing = entries.FirstOrDefault(item => string.Equals(item.OrderId, id, StringComparison.Ordinal));
                    if (existing == null) entries.Add(new DailyOrderArchiveEntry { OrderId = id, LocalDate = localNow.Date.ToString("yyyy-MM-dd"), Payload = Newtonsoft.Json.Linq.JObject.FromObject(order) });
                    else existing.Payload = Newtonsoft.Json.Linq.JObject.FromObject(order);
                }
                // Sorting by OrderId before Take decides which entries survive the cap: with 5001
                // entries, the one whose ID sorts lowest is dropped.
                entries = entries.OrderByDescending(item => item.OrderId).Take(MaxOrders).ToList();
                // If the save fails, the merged entries stay in memory and the method returns
                // false with the message in error.
                return SaveLocked(out error);
            }
        }

        private void LoadAndPurge(DateTime localDate)
        {
            lock (sync)
            {
                try
                {
                    // A missing file leaves entries as they are. A file that parses to null, or
                    // has no Orders list, yields an empty list.
                    if (File.Exists(path)) { DailyOrderArchiveFile loaded = Newtonsoft.Json.JsonConvert.DeserializeObject<DailyOrderArchiveFile>(File.ReadAllText(path, System.Text.Encoding.UTF8)); entries = loaded == null || loaded.Orders == null ? new List<DailyOrderArchiveEntry>() : loaded.Orders; }
                }
                catch
                {
                    // An unreadable or unparsable file is moved to path + '.corrupt', replacing
                    // any earlier copy, so the rewrite below starts fresh without losing the old
                    // data. Failures of this move are swallowed.
                    try { string corrupt = path + ".corrupt"; if (File.Exists(corrupt)) File.Delete(corrupt); if (File.Exists(path)) File.Move(path, corrupt); } catch { }
                    entries = new List<DailyOrderArchiveEntry>();
                }
                PurgeLocked(localDate);
                string ignored;
                // Save errors are discarded here; a later Archive call writes the file again.
                SaveLocked(out ignored);
            }
        }

        private void PurgeLocked(DateTime localDate)
        {
            string date = localDate.ToString("yyyy-MM-dd");
            // Keeps only entries that have a non-blank ID, a non-null payload and a LocalDate
            // exactly equal to the given day in yyyy-MM-dd form.
            entries = (entries ?? new List<DailyOrderArchiveEntry>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.OrderId) && string.Equals(item.LocalDate, date, StringComparison.Ordinal) && item.Payload != null).ToList();
            while (entries.Count > MaxOrders) entries.RemoveAt(0);
        }

        private bool SaveLocked(out string error)
        {
            error = string.Empty;
            string directory = Path.GetDirectoryName(path);
            try
            {
                Directory.CreateDirectory(directory);
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(new DailyOrderArchiveFile { Version = 1, Orders = entries });
                // The size check runs on the serialized text before any write, so an oversized
                // archive leaves the existing file untouched and returns false.
                if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes) { error = "Daily order archive reached its 16 MB safety limit."; return false; }
                SyncSafety.AtomicWriteText(path, json, null);
                return true;
            }
            catch (Exception ex)
            {
                // Any IO or serialization exception becomes a message in error instead of reaching
                // the caller.
                error = "Daily order archive could not be saved: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Deep-cloning the payload lets callers of Today change or keep the returned objects
        /// without altering the archive's own entries.
        /// </summary>
        private static DailyOrderArchiveEntry Clone(DailyOrderArchiveEntry entry)
        {
            return new DailyOrderArchiveEntry { OrderId = entry.OrderId, LocalDate = entry.LocalDate, Payload = entry.Payload == null ? null : (Newtonsoft.Json.Linq.JObject)entry.Payload.DeepClone() };
        }
    }

    /// <summary>
    /// Modal picker that lists today's archived orders. Print stores the chosen order, destination
    /// and copy count in the Selected properties and closes with DialogResult.OK. Cancel closes
    /// without setting them.
    /// </summary>
    internal sealed class ReprintForm : Form
    {
        private readonly List<DailyOrderArchiveEntry> entries;
        private readonly ListView orders;
        private readonly ComboBox destination;
        private readonly NumericUpDown copies;
        internal OrderClass SelectedOrder { get; private set; }
        internal ReprintDestination SelectedDestination { get; private set; }
        internal int SelectedCopies { get; private set; }

        internal ReprintForm(IEnumerable<DailyOrderArchiveEntry> archiveEntries)
        {
            entries = (archiveEntries ?? Enumerable.Empty<DailyOrderArchiveEntry>()).ToList();
            Text = "Manual Reprint - Today"; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(760, 500); MinimumSize = new Size(680, 420);
            orders = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
            orders.Columns.Add("Order ID", 150); orders.Columns.Add("Local time", 130); orders.Columns.Add("Service", 100); orders.Columns.Add("Table", 100); orders.Columns.Add("Customer", 180);
            foreach (DailyOrderArchiveEntry entry in entries)
            {
                // Entries whose payload is missing, or cannot be converted back to an OrderClass,
                // are left out of the list without an error.
                OrderClass order = null; try { order = entry.Payload == null ? null : entry.Payload.ToObject<OrderClass>(); } catch { continue; }
                if (order == null) continue;
                // created is read as Unix milliseconds and shown in local time; a value outside
                // DateTimeOffset's range falls back to the current time.
                DateTime created = DateTime.Now; try { created = DateTimeOffset.FromUnixTimeMilliseconds(order.created).ToLocalTime().DateTime; } catch { }
                // Tag carries the converted order, so Print_Click can return it without parsing
                // again.
                ListViewItem item = new ListViewItem(entry.OrderId); item.SubItems.Add(created.ToString("HH:mm")); item.SubItems.Add(order.config == null ? string.Empty : order.config.service); item.SubItems.Add(order.config == null ? string.Empty : order.config.table); item.SubItems.Add(order.customer == null ? string.Empty : order.customer.name); item.Tag = order; orders.Items.Add(item);
            }
            // Print_Click casts SelectedIndex straight to ReprintDestination, so this item order
            // (index 0 Receipt, 1 Kitchen, 2 Both) must match that enum's values.
            destination = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 }; destination.Items.AddRange(new object[] { "Receipt", "Kitchen", "Both" }); destination.SelectedIndex = 0;
            copies = new NumericUpDown { Minimum = 1, Maximum = 20, Value = 1, Width = 60 };
            Button print = new Button { Text = "Print Reprint", Width = 120 }, cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
            print.Click += Print_Click;
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
            // With RightToLeft flow, the first control added sits rightmost. The row therefore
            // reads, left to right: destination box, its label, copies box, its label, Print,
            // Cancel.
            panel.Controls.Add(cancel); panel.Controls.Add(print); panel.Controls.Add(new Label { Text = "Copies", AutoSize = true, Padding = new Padding(8, 6, 0, 0) }); panel.Controls.Add(copies); panel.Controls.Add(new Label { Text = "Destination", AutoSize = true, Padding = new Padding(8, 6, 0, 0) }); panel.Controls.Add(destination);
            Controls.Add(orders); Controls.Add(panel); CancelButton = cancel; UiStyle.Apply(this);
        }

        private void Print_Click(object sender, EventArgs e)
        {
            // With no selection, the dialog stays open after the notice.
            if (orders.SelectedItems.Count == 0) { MessageBox.Show(this, "Select one of today's orders.", "Reprint", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // copies is limited to 1–20, so the conversion to int cannot overflow.
            SelectedOrder = orders.SelectedItems[0].Tag as OrderClass; SelectedDestination = (ReprintDestination)destination.SelectedIndex; SelectedCopies = decimal.ToInt32(copies.Value); DialogResult = DialogResult.OK; Close();
        }
    }
}
