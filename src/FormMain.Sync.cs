/*
 * Downloads cloud orders, lists them and turns them into POS tickets. A timer or the menu starts
 * the background worker; the timer passes Licensed as the sync flag, and the menu always passes
 * false. On completion the lists are refreshed and, when asked, SyncCloudOrders routes each unseen
 * order. Dine-in orders are queued for table batching, and other orders are posted at once as a
 * customer plus a ticket. Ticketed order ids live in knownTicketOrders and in synced-orders.txt so
 * later polls skip them. Unconfirmed ticket writes are held in inflightWriteBlocked for the rest
 * of the run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace SambaPOSExt
{
    public partial class FormMain
    {
        private string SyncedOrdersPath
        {
            // The sync history file sits beside the executable and holds one order id per line.
            get { return Path.Combine(Application.StartupPath, "synced-orders.txt"); }
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // A tick is ignored while a download is still running, so downloads never overlap.
            if (!BWCloudDownload.IsBusy) BWCloudDownload.RunWorkerAsync(Licensed);
        }

        private void downloadOrdersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // A manual download only refreshes the lists and never syncs.
            if (!BWCloudDownload.IsBusy) BWCloudDownload.RunWorkerAsync(false);
        }

        // The argument says whether the downloaded orders are synced.
        private void BWCloudDownload_DoWork(object sender, DoWorkEventArgs e)
        {
            // The timeout is 15000 ms. The request is a plain GET to the configured orders URL.
            var client = new RestClient(LoadRegistry("CloudSync", "1.0", "Cloud Orders URL")) { Timeout = 15000 };
            IRestResponse response = client.Execute(new RestRequest(Method.GET));
            // Throwing here puts the failure in e.Error for RunWorkerCompleted. The message is the
            // transport error or, when there is none, the status code and description, e.g. "404
            // Not Found".
            if (!response.IsSuccessful)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.ErrorMessage) ? (int)response.StatusCode + " " + response.StatusDescription : response.ErrorMessage);
            // A JSON null body becomes an empty list. The sync flag travels with the orders in the
            // tuple.
            e.Result = Tuple.Create(JsonConvert.DeserializeObject<List<OrderClass>>(response.Content) ?? new List<OrderClass>(), (bool)e.Argument);
        }

        private void BWCloudDownload_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // On error CloudOrders and both lists keep their previous contents.
            if (e.Error != null)
            {
                Logger("Cloud orders could not be downloaded: " + e.Error.Message);
            }
            else
            {
                var result = (Tuple<List<OrderClass>, bool>)e.Result;
                CloudOrders = result.Item1;
                ShowCloudOrders();
                if (result.Item2) SyncCloudOrders(CloudOrders);
            }
            // After each completed download the timer stays on only when Licensed.
            timer1.Enabled = Licensed;
        }

        private void ShowCloudOrders()
        {
            // BeginUpdate and EndUpdate batch the redraw. Null orders are skipped, and each row
            // keeps its order in Tag for the detail view and single-order sync.
            listViewOrders.BeginUpdate();
            listViewOrders.Items.Clear();
            foreach (OrderClass order in CloudOrders.Where(order => order != null))
            {
                var row = new ListViewItem(OrderTime(order));
                row.SubItems.Add(order.customer == null ? string.Empty : order.customer.name);
                row.SubItems.Add(order.config == null ? string.Empty : order.config.service);
                row.SubItems.Add(order.bill == null ? string.Empty : order.bill.total);
                row.Tag = order;
                listViewOrders.Items.Add(row);
            }
            listViewOrders.EndUpdate();
        }

        private static string OrderTime(OrderClass order)
        {
            try
            {
                // created is Unix milliseconds shown in local time, e.g. 86400000 is 02-01-1970
                // 00:00 UTC before the local shift. Values out of range give an empty string.
                return DateTimeOffset.FromUnixTimeMilliseconds(order.created).ToLocalTime().ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);
            }
            catch (ArgumentOutOfRangeException)
            {
                return string.Empty;
            }
        }

        private void listViewOrders_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Deselecting also raises this event; then the details of the previous order stay on
            // screen.
            OrderClass order = listViewOrders.SelectedItems.Count == 0 ? null : listViewOrders.SelectedItems[0].Tag as OrderClass;
            if (order == null) return;
            textBoxDate.Text = OrderTime(order);
            textBoxCustomer.Text = order.customer == null ? string.Empty : order.customer.name;
            textBoxPhone.Text = order.customer == null ? string.Empty : order.customer.phone;
            textBoxAddress.Text = order.config == null ? string.Empty : order.config.destination;
            textBoxNote.Text = order.notes;
            textBoxOrderType.Text = order.config == null ? string.Empty : order.config.service;
            // Trim removes the joining space when method or status is null or empty, e.g. method
            // "card" with no status gives "card".
            textBoxPayment.Text = order.payment == null ? string.Empty : (order.payment.method + " " + order.payment.status).Trim();
            textBoxDiscount.Text = order.bill == null ? string.Empty : order.bill.discount;
            // Only fees named exactly "Delivery Fee" count, so an order without one shows 0.
            textBoxDelivery.Text = DeliveryFee(order).ToString(CultureInfo.InvariantCulture);
            textBoxTotal.Text = order.bill == null ? string.Empty : order.bill.total;
            listViewDish.Items.Clear();
            foreach (DishClass dish in (order.dishes ?? new List<DishClass>()).Where(dish => dish != null))
            {
                var row = new ListViewItem(dish.name);
                row.SubItems.Add(dish.qty);
                row.SubItems.Add(dish.price);
                // Each non-null option of each non-null set is labelled by RequestValue with its
                // set name, and the labels are joined with commas.
                row.SubItems.Add(string.Join(", ", (dish.option_sets ?? new List<OptionSetClass>()).Where(set => set != null && set.options != null)
                    .SelectMany(set => set.options.Where(option => option != null).Select(option => RequestLabelFormatter.RequestValue(set.name, option.name)))));
                listViewDish.Items.Add(row);
            }
        }

        private void buttonSyncThis_Click(object sender, EventArgs e)
        {
            OrderClass order = listViewOrders.SelectedItems.Count == 0 ? null : listViewOrders.SelectedItems[0].Tag as OrderClass;
            // A manual sync of the selected order still needs a license and passes the same
            // duplicate checks as a poll.
            if (order != null && Licensed) SyncCloudOrders(new[] { order });
        }

        private void SyncCloudOrders(IEnumerable<OrderClass> orders)
        {
            // The history file is merged once per run, on the first sync. Lines are trimmed and
            // blanks dropped so they match the trimmed order ids below.
            if (!syncHistorySourceLogged)
            {
                knownTicketOrders.UnionWith(SyncSafety.ReadLines(SyncedOrdersPath).Select(line => line.Trim()).Where(line => line.Length > 0));
                Logger("Sync history: " + knownTicketOrders.Count + " order(s) already made into tickets, from synced-orders.txt.");
                syncHistorySourceLogged = true;
            }
            string token = EnsureToken();
            // Clearing the cache lets SyncPickupDeliveryOrder fetch the product list lazily, at
            // most once per batch.
            batchSambaProducts = null;
            foreach (OrderClass order in orders.Where(order => order != null && !string.IsNullOrWhiteSpace(order._id)))
            {
                string orderId = order._id.Trim();
                // Orders already ticketed, or whose ticket write went unconfirmed, are skipped.
                // Dine-in is a case-insensitive match of service against "dine_in".
                if (knownTicketOrders.Contains(orderId) || inflightWriteBlocked.Contains(orderId)) continue;
                if (order.config != null && string.Equals(order.config.service, "dine_in", StringComparison.OrdinalIgnoreCase))
                    QueueDineInOrder(order, orderId);
                else
                    SyncPickupDeliveryOrder(token, order, orderId);
            }
        }

        private void QueueDineInOrder(OrderClass order, string orderId)
        {
            JObject payload = JObject.FromObject(order);
            // An order whose compact UTF-8 JSON exceeds MaxDineInOrderPayloadBytes is not queued
            // or recorded, so every sync logs it again.
            if (Encoding.UTF8.GetByteCount(payload.ToString(Formatting.None)) > MaxDineInOrderPayloadBytes)
            {
                Logger("Dine-in order " + orderId + " is larger than " + MaxDineInOrderPayloadBytes + " bytes and was skipped.");
                return;
            }
            // The whole order JSON is queued so the batch can rebuild OrderClass later, both for
            // the ticket and for printing.
            if (dineInQueue.Enqueue(new DineInQueueItem { OrderId = orderId, RequestedTable = order.config.table, Status = DineInQueueStatus.Pending, OrderPayload = payload }))
                Logger("Dine-in order " + orderId + " queued for table " + order.config.table + ".");
        }

        private void SyncPickupDeliveryOrder(string token, OrderClass order, string orderId)
        {
            string customer = order.customer == null ? string.Empty : order.customer.name;
            // The customer entity is posted first. If that fails it is only logged, and the ticket
            // is still attempted.
            SambaRequestResult entity = PostRequestDetailed(token, commandEntity
                .Replace("[NAME]", SyncSafety.EscapeGraphQlString(customer))
                .Replace("[PHONE]", SyncSafety.EscapeGraphQlString(order.customer == null ? string.Empty : order.customer.phone))
                .Replace("[ADDRESS]", SyncSafety.EscapeGraphQlString(order.config == null ? string.Empty : order.config.destination)), true);
            if (entity.Outcome != SambaRequestOutcome.Success)
                Logger("Customer " + customer + " of order " + orderId + " was not added to SambaPOS: " + entity.ErrorMessage);

            // One product list fetched per SyncCloudOrders batch is shared by all of its pickup
            // and delivery orders.
            if (batchSambaProducts == null) batchSambaProducts = QueryProduct(token, null);
            var graphOrders = new List<string>();
            // This code is preset for orders without dishes; otherwise AppendDishOrders sets it.
            // Nothing is recorded on failure, so the next poll retries the order.
            string failure = "order-has-no-dish-lines";
            if (order.dishes == null || order.dishes.Count == 0 ||
                !AppendDishOrders(token, order, batchSambaProducts, LoadPortionOptions(), RequestLabelFormatter.LoadConfiguredKeywords(), graphOrders, new List<string>(), out failure))
            {
                Logger("Order " + orderId + " was not synced (" + failure + "); it is tried again on the next poll.");
                return;
            }

            decimal deliveryFee = DeliveryFee(order);
            // Charges are all fees other than the delivery fee, which has its own entry. E.g.
            // Delivery Fee 3 and Service 1.5 give deliveryFee 3 and charges 1.5.
            decimal charges = order.bill == null || order.bill.fees == null ? 0 : order.bill.fees.Where(fee => fee != null && fee.name != "Delivery Fee").Sum(fee => fee.value);
            bool valid;
            string note = RequestLabelFormatter.Clean(order.notes);
            string service = order.config == null ? string.Empty : order.config.service;
            // A payment status of success or paid, in any case, makes the ticket Paid. A delivery
            // service gives Delivery, and any other service gives Pickup. A zero delivery fee
            // leaves out the Delivery Fee entry, which carries its own trailing comma.
            string ticket = commandTicket
                .Replace("[TICKET]", SyncSafety.EscapeGraphQlString(LoadRegistry("CloudSync", "1.0", "Ticket Type")))
                .Replace("[DEPARTMENT]", SyncSafety.EscapeGraphQlString(LoadRegistry("CloudSync", "1.0", "Department")))
                .Replace("[USER]", SyncSafety.EscapeGraphQlString(LoadRegistry("CloudSync", "1.0", "Username")))
                .Replace("[TERMINAL]", SyncSafety.EscapeGraphQlString(LoadRegistry("CloudSync", "1.0", "Terminal")))
                .Replace("[ENTITIES]", "Customers")
                .Replace("[CUSTOMER]", SyncSafety.EscapeGraphQlString(customer))
                .Replace("[PAYMENT]", order.payment != null && (string.Equals(order.payment.status, "success", StringComparison.OrdinalIgnoreCase) || string.Equals(order.payment.status, "paid", StringComparison.OrdinalIgnoreCase)) ? "Paid" : "Unpaid")
                .Replace("[ORDERTYPE]", string.Equals(service, "delivery", StringComparison.OrdinalIgnoreCase) ? "Delivery" : "Pickup")
                .Replace("[NOTE]", SyncSafety.EscapeGraphQlString(note))
                .Replace("[DELIVERYFEE]", deliveryFee == 0 ? string.Empty : "{name:\"Delivery Fee\", amount: " + deliveryFee.ToString(CultureInfo.InvariantCulture) + "},")
                .Replace("[DISCOUNT]", GraphQlNumber(order.bill == null ? null : order.bill.discount, out valid))
                .Replace("[TIP]", GraphQlNumber(order.bill == null ? null : order.bill.tip, out valid))
                .Replace("[CHARGE]", charges.ToString(CultureInfo.InvariantCulture))
                .Replace("[ORDERS]", string.Join(",", graphOrders));

            // Only a successful result carrying a positive integer ticket id counts as a created
            // ticket.
            SambaRequestResult created = PostRequestDetailed(token, ticket, true);
            string ticketId;
            if (created.Outcome == SambaRequestOutcome.Success && SyncSafety.TryNormalizePositiveIntegerId(SyncSafety.TicketId(created.Data), out ticketId))
            {
                // The id is stored in memory and the history file is rewritten with it appended
                // before printing and archiving. A later print or archive problem therefore does
                // not resend the order.
                knownTicketOrders.Add(orderId);
                SyncSafety.AtomicWriteLines(SyncedOrdersPath, SyncSafety.ReadLines(SyncedOrdersPath).Concat(new[] { orderId }));
                Logger("Order " + orderId + " became SambaPOS ticket " + ticketId + ".");
                PrintSyncedTicket(order, ticketId, note);
                string archiveError;
                if (!dailyOrderArchive.Archive(new[] { order }, DateTime.Now, out archiveError)) Logger(archiveError);
            }
            else if (created.Outcome == SambaRequestOutcome.Unknown || created.Outcome == SambaRequestOutcome.Success)
            {
                // Success without a usable id, or an unknown outcome, may still have made a
                // ticket. The order is therefore blocked for this run instead of retried.
                inflightWriteBlocked.Add(orderId);
                Logger("SambaPOS did not confirm the ticket of order " + orderId + " (" + created.ErrorMessage + "). Check SambaPOS for it; it is not sent again until the program restarts.");
            }
            else
            {
                Logger("SambaPOS did not take the ticket of order " + orderId + ": " + created.ErrorMessage + ". It is tried again on the next poll.");
            }
        }

        private static decimal DeliveryFee(OrderClass order)
        {
            // The match on the fee name is exact and case-sensitive. Null fees are skipped, and no
            // fees gives 0.
            return order.bill == null || order.bill.fees == null ? 0 : order.bill.fees.Where(fee => fee != null && fee.name == "Delivery Fee").Sum(fee => fee.value);
        }
    }
}
