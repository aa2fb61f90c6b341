/*
 * Shows queued dine-in orders grouped by table, with a lower list of the orders in the selected
 * group and buttons that act on one order. Hold, cancel, process, assign, food-name edit and
 * export are all done by delegates the caller passes in. After an action, the form calls
 * refreshOwner and rebuilds its own rows. A two-second timer also calls RefreshRows, which
 * re-reads groups from the DineInQueueStore, redraws both lists and restores the earlier group and
 * order selection by key. Every action finds its target through SelectedItem, which looks the
 * order up again in the store's pending snapshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    internal sealed class PendingTablesForm : Form
    {
        private readonly DineInQueueStore queue; private readonly Action refreshOwner;
        private readonly Action<string> hold, cancel; private readonly Func<string, bool> processNow; private readonly Action<string, string> assign;
        private readonly Func<string, int, string, int> editFoodName; private readonly Func<IReadOnlyList<string>> productNames;
        private readonly Func<int> windowProvider; private readonly Action<IWin32Window> exportDiagnostics;
        /// <summary>
        /// Double buffering cuts flicker while both lists are cleared and refilled on each timer
        /// tick.
        /// </summary>
        private readonly ListView groupsView = new BufferedListView(), detailsView = new BufferedListView();
        private readonly TextBox fullReason = new TextBox(); private readonly Label status = new Label(), countdown = new Label();
        private readonly Timer refreshTimer = new Timer();
        private sealed class BufferedListView : ListView { internal BufferedListView() { DoubleBuffered = true; } }
        /// <summary>
        /// Holds the groups from the last refresh, in the same order as the rows of groupsView.
        /// Selection handlers use the row index as an index into this list.
        /// </summary>
        private List<DineInQueueGroup> groups = new List<DineInQueueGroup>();

        internal PendingTablesForm(DineInQueueStore queueStore, Action ownerRefresh, Action<string> holdAction,
            Action<string> cancelAction, Func<string, bool> processNowAction, Action<string, string> assignAction,
            Func<string, int, string, int> editFoodNameAction, Func<IReadOnlyList<string>> productNamesProvider,
            Func<int> batchWindowProvider, Action<IWin32Window> exportDiagnosticsAction)
        {
            queue = queueStore; refreshOwner = ownerRefresh; hold = holdAction; cancel = cancelAction; processNow = processNowAction;
            assign = assignAction; editFoodName = editFoodNameAction; productNames = productNamesProvider; windowProvider = batchWindowProvider;
            exportDiagnostics = exportDiagnosticsAction;
            Text = "Pending Dine-in Tables"; StartPosition = FormStartPosition.CenterParent; MinimumSize = new Size(760, 460); Size = new Size(980, 620);
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 270, Padding = new Padding(8) };
            groupsView.Dock = DockStyle.Fill; groupsView.View = View.Details; groupsView.FullRowSelect = true; groupsView.HideSelection = false; groupsView.MultiSelect = false;
            groupsView.Columns.Add(string.Empty, 10); groupsView.Columns.Add("Table", 160, HorizontalAlignment.Center);
            groupsView.Columns.Add("Orders", 75, HorizontalAlignment.Center); groupsView.Columns.Add("First order", 145);
            groupsView.Columns.Add("Countdown", 120); groupsView.Columns.Add("Status", 220);
            groupsView.SelectedIndexChanged += GroupsView_SelectedIndexChanged; split.Panel1.Controls.Add(groupsView);
            detailsView.Dock = DockStyle.Fill; detailsView.View = View.Details; detailsView.FullRowSelect = true; detailsView.HideSelection = false; detailsView.MultiSelect = false; detailsView.ShowItemToolTips = true;
            detailsView.Columns.Add("Order ID", 135); detailsView.Columns.Add("Requested table", 110); detailsView.Columns.Add("Assigned table", 110);
            detailsView.Columns.Add("Created", 140); detailsView.Columns.Add("Status", 120); detailsView.Columns.Add("Reason", 430);
            detailsView.SelectedIndexChanged += DetailsView_SelectedIndexChanged;
            fullReason.Dock = DockStyle.Bottom; fullReason.Height = 52; fullReason.Multiline = true; fullReason.ReadOnly = true; fullReason.ScrollBars = ScrollBars.Vertical; fullReason.BackColor = SystemColors.Window;
            fullReason.Text = "Reason: Select an order to view the complete reason.";
            // detailsView is added before fullReason, so the Fill-docked list takes the space
            // above the bottom-docked reason box.
            split.Panel2.Controls.Add(detailsView); split.Panel2.Controls.Add(fullReason);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(8, 4, 8, 4) };
            Button holdButton = ActionButton("Hold"), cancelButton = ActionButton("Cancel"), processButton = ActionButton("Process / Retry Now"), closeButton = ActionButton("Close"), assignButton = ActionButton("Manual Assign");
            Button editFoodButton = ActionButton("Edit Food Name");
            Button exportButton = ActionButton("Export Diagnostics");
            closeButton.DialogResult = DialogResult.Cancel;
            holdButton.Click += (sender, args) => WithSelected(hold); cancelButton.Click += (sender, args) => WithSelected(cancel);
            processButton.Click += ProcessNow_Click; assignButton.Click += ManualAssign_Click; editFoodButton.Click += EditFoodName_Click;
            exportButton.Click += (sender, args) => exportDiagnostics?.Invoke(this);
            closeButton.Click += (sender, args) => Close(); buttons.Controls.AddRange(new Control[] { holdButton, cancelButton, processButton, assignButton, editFoodButton, exportButton, closeButton });
            status.AutoSize = true; status.Dock = DockStyle.Top; status.Padding = new Padding(10, 4, 0, 4);
            countdown.AutoSize = true; countdown.Dock = DockStyle.Top; countdown.Padding = new Padding(10, 0, 0, 4);
            // Controls added later dock first. status ends up at the very top, countdown just
            // below it, the buttons at the bottom, and the split fills the rest.
            Controls.Add(split); Controls.Add(buttons); Controls.Add(countdown); Controls.Add(status); CancelButton = closeButton;
            refreshTimer.Interval = 2000; refreshTimer.Tick += (sender, args) => RefreshRows(); refreshTimer.Start();
            // The timer is stopped on close so its ticks stop rebuilding the rows of a closed
            // form.
            FormClosed += (sender, args) => refreshTimer.Stop();
            UiStyle.Apply(this); RefreshRows();
        }

        private static Button ActionButton(string text) { return new Button { Text = text, AutoSize = true, Height = 30, Margin = new Padding(3) }; }
        /// <summary>
        /// Used by Hold and Cancel. It does nothing when no pending order resolves or the delegate
        /// is null, and refreshes both windows after the action.
        /// </summary>
        private void WithSelected(Action<string> action)
        {
            DineInQueueItem item = SelectedItem(); if (item == null || action == null) return;
            action(item.OrderId); refreshOwner?.Invoke(); RefreshRows();
        }

        private void ProcessNow_Click(object sender, EventArgs e)
        {
            DineInQueueItem item = SelectedItem(); if (item == null || processNow == null) return;
            bool processed = processNow(item.OrderId); refreshOwner?.Invoke(); RefreshRows();
            // The message is set after RefreshRows because RefreshRows rewrites status. It stays
            // until the next timer tick rewrites it again.
            if (processed) status.Text = "Process completed successfully. The table was removed from the pending list.";
        }

        private void ManualAssign_Click(object sender, EventArgs e)
        {
            DineInQueueItem item = SelectedItem(); if (item == null) return;
            // The prompt starts with the assigned table, then the requested table, then blank. A
            // blank or cancelled entry stops before assign is called.
            string table = Interaction.InputBox("Enter the exact SambaPOS table entity name. No table will be guessed.", "Manual table assignment", item.AssignedTable ?? item.RequestedTable ?? string.Empty);
            if (string.IsNullOrWhiteSpace(table)) return;
            assign?.Invoke(item.OrderId, table.Trim()); refreshOwner?.Invoke(); RefreshRows();
        }

        private void EditFoodName_Click(object sender, EventArgs e)
        {
            DineInQueueItem item = SelectedItem(); if (item == null) return;
            // Food names can be edited only for orders in NeedsAttention status. Other statuses
            // get an information message and nothing changes.
            if (item.Status != DineInQueueStatus.NeedsAttention)
            {
                MessageBox.Show(this, "Food names can be changed only after this order has an error.", "No error to edit", MessageBoxButtons.OK, MessageBoxIcon.Information); return;
            }
            // A payload without a dishes array, or with a non-array value there, counts as having
            // no food lines.
            JArray dishes = item.OrderPayload == null ? null : item.OrderPayload["dishes"] as JArray;
            if (dishes == null || dishes.Count == 0)
            {
                MessageBox.Show(this, "No food lines are available in this queued order.", "Nothing to edit", MessageBoxButtons.OK, MessageBoxIcon.Information); return;
            }
            IReadOnlyList<string> sambaNames = productNames == null ? new List<string>() : productNames();
            if (sambaNames == null || sambaNames.Count == 0)
            {
                MessageBox.Show(this, "The SambaPOS product menu could not be loaded. Check the Messaging Server connection and try again.",
                    "Product menu unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using (TemporaryFoodNameForm form = new TemporaryFoodNameForm(dishes, sambaNames))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                // The delegate receives the order id, the index of the line in the dishes array
                // and the chosen product name, and returns how many lines it changed. A missing
                // delegate counts as zero changes.
                int changed = editFoodName == null ? 0 : editFoodName(item.OrderId, form.SelectedDishIndex, form.ReplacementName);
                if (changed <= 0)
                {
                    MessageBox.Show(this, "The temporary food name was not changed.", "No change", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
                }
                MessageBox.Show(this, changed + " matching food line(s) in this table batch were changed temporarily.\r\nPress Process / Retry Now when ready.",
                    "Temporary edit saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // Reached only after a successful edit; every other path returns early inside the
            // using block.
            refreshOwner?.Invoke(); RefreshRows();
        }

        /// <summary>
        /// Takes the order id from the selected detail row, or else from the first order of the
        /// selected group, checking the index against groups. It returns null when that order is no
        /// longer in the store's pending snapshot, so actions never target an order that has left
        /// the queue.
        /// </summary>
        private DineInQueueItem SelectedItem()
        {
            string orderId = detailsView.SelectedItems.Count > 0 ? detailsView.SelectedItems[0].Text :
                (groupsView.SelectedIndices.Count > 0 && groupsView.SelectedIndices[0] < groups.Count && groups[groupsView.SelectedIndices[0]].Items.Count > 0 ? groups[groupsView.SelectedIndices[0]].Items[0].OrderId : null);
            if (string.IsNullOrWhiteSpace(orderId)) return null;
            return queue.SnapshotPending().FirstOrDefault(item => item.OrderId == orderId);
        }

        private void GroupsView_SelectedIndexChanged(object sender, EventArgs e)
        {
            detailsView.Items.Clear(); if (groupsView.SelectedIndices.Count == 0) return;
            // Safe only while groups and the rows of groupsView are in step, which RefreshRows
            // keeps by filling the rows from groups in order.
            DineInQueueGroup group = groups[groupsView.SelectedIndices[0]];
            foreach (DineInQueueItem item in group.Items)
            {
                ListViewItem row = new ListViewItem(item.OrderId);
                row.SubItems.Add(item.RequestedTable ?? string.Empty); row.SubItems.Add(item.AssignedTable ?? string.Empty);
                row.SubItems.Add(item.CreatedUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss")); row.SubItems.Add(item.Status.ToString());
                row.SubItems.Add(item.FailureReason ?? string.Empty); row.ToolTipText = item.FailureReason ?? string.Empty; row.Tag = item;
                detailsView.Items.Add(row);
            }
            // Selecting the first order gives the buttons a target at once and updates the reason
            // box through DetailsView_SelectedIndexChanged.
            if (detailsView.Items.Count > 0) { detailsView.Items[0].Selected = true; detailsView.Items[0].Focused = true; }
            status.Text = group.Items.Count + " order(s) on " + group.TableName + ". Select one for actions.";
        }

        private void DetailsView_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Tag holds the item object from the group shown when the rows were built, not a fresh
            // read from the store.
            DineInQueueItem item = detailsView.SelectedItems.Count == 0 ? null : detailsView.SelectedItems[0].Tag as DineInQueueItem;
            fullReason.Text = item == null ? "Reason: Select an order to view the complete reason." : "Reason: " + (string.IsNullOrWhiteSpace(item.FailureReason) ? "(none)" : item.FailureReason);
        }

        private void RefreshRows()
        {
            // The batch window is in seconds, clamped to 30 through 86400, with 600 when no
            // provider is given. A provider value of 10 becomes 30.
            int window = windowProvider == null ? 600 : Math.Max(30, Math.Min(86400, windowProvider()));
            // SelectedItem runs before the lists are cleared, so it still sees the order selected
            // in the detail rows on screen.
            groups = queue.Groups(window, DateTime.UtcNow); string selectedId = SelectedItem()?.OrderId;
            // The group key is the tag string built below, which lets the same group be found
            // again after the rebuild.
            string selectedGroupKey = groupsView.SelectedItems.Count == 0 ? null : Convert.ToString(groupsView.SelectedItems[0].Tag);
            groupsView.BeginUpdate(); detailsView.BeginUpdate();
            try
            {
                groupsView.Items.Clear(); DateTime now = DateTime.UtcNow;
                foreach (DineInQueueGroup group in groups)
                {
                    // The time left is the newest order's time plus the window, minus now. With a
                    // 600-second window and the last order 555 seconds old, 45 seconds remain and
                    // show as "00:45". 3903 seconds show as "1:05:03", and zero or less shows "Due
                    // now".
                    TimeSpan due = group.LastCreatedUtc.AddSeconds(window).Subtract(now); string countdownText = due.TotalSeconds <= 0 ? "Due now" : due.TotalHours >= 1 ? (int)due.TotalHours + due.ToString("\\:mm\\:ss") : due.ToString("mm\\:ss");
                    bool uncertain = group.Items.Any(item => item.Status == DineInQueueStatus.CreationUncertain);
                    bool attention = group.Items.Any(item => item.Status == DineInQueueStatus.NeedsAttention);
                    bool ambiguous = group.Items.Any(item => item.Status == DineInQueueStatus.Ambiguous);
                    bool unmatched = group.Items.Any(item => item.Status == DineInQueueStatus.Unmatched);
                    // The status follows a fixed priority: CreationUncertain, NeedsAttention,
                    // Ambiguous, Unmatched, Held, then Pending. A group with one Held and one
                    // Unmatched order shows "Unmatched table".
                    string groupStatus = uncertain ? "Verify ticket" : attention ? "Needs attention" : ambiguous ? "Ambiguous table" :
                        unmatched ? "Unmatched table" : group.Items.Any(item => item.Status == DineInQueueStatus.Held) ? "Held" : "Pending";
                    ListViewItem row = new ListViewItem(string.Empty);
                    row.SubItems.Add(group.TableName ?? "(unassigned)"); row.SubItems.Add(group.Items.Count.ToString());
                    row.SubItems.Add(group.FirstCreatedUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm")); row.SubItems.Add(countdownText); row.SubItems.Add(groupStatus);
                    // The key joins the table key and the first order's ticks, so a selection is
                    // restored only when both match.
                    row.Tag = group.TableKey + "|" + group.FirstCreatedUtc.Ticks;
                    groupsView.Items.Add(row);
                }
                ListViewItem selected = groupsView.Items.Cast<ListViewItem>().FirstOrDefault(row => string.Equals(Convert.ToString(row.Tag), selectedGroupKey, StringComparison.Ordinal));
                // When the earlier group is gone, the first group is selected instead.
                if (selected == null && groupsView.Items.Count > 0) selected = groupsView.Items[0];
                if (selected != null)
                {
                    // The handler is called directly so the detail rows are rebuilt for the
                    // restored group. The earlier order is then reselected by id, which moves the
                    // single selection away from the first row.
                    selected.Selected = true; selected.Focused = true; selected.EnsureVisible(); GroupsView_SelectedIndexChanged(groupsView, EventArgs.Empty);
                    ListViewItem orderRow = detailsView.Items.Cast<ListViewItem>().FirstOrDefault(row => string.Equals(row.Text, selectedId, StringComparison.Ordinal));
                    if (orderRow != null) { orderRow.Selected = true; orderRow.Focused = true; }
                }
            }
            finally { detailsView.EndUpdate(); groupsView.EndUpdate(); }
            // When nothing is pending, the detail rows and the countdown line are cleared.
            if (groups.Count == 0) { status.Text = "No pending dine-in orders."; countdown.Text = string.Empty; detailsView.Items.Clear(); }
            else countdown.Text = "Window: " + window + " second(s). Rows refresh every 2 seconds.";
        }
    }
}
