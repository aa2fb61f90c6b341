/*
 * Turns queued dine-in orders into SambaPOS tickets and prints them, with one ticket per table
 * group. ProcessDineInQueue runs under dineInOperationGate. It first assigns tables to pending
 * orders through ResolvePendingTables, then walks each group the queue yields for the batch
 * window. Groups that already have a ticket go to PrintDineInGroup. Groups whose window has
 * passed, or that hold a forced order, go to CreateDineInTicket, which prints as soon as the new
 * ticket is stored. Each outcome is written back to dineInQueue as a status, and
 * AlertNewDineInFailures then raises one alert for each group left waiting for the operator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    public partial class FormMain
    {
        /// <summary>
        /// Statuses that park a whole group until the operator acts; a group with any item in one
        /// of these is neither ticketed nor printed in this run.
        /// </summary>
        private static readonly DineInQueueStatus[] OperatorStatuses =
        {
            DineInQueueStatus.Held, DineInQueueStatus.Unmatched, DineInQueueStatus.Ambiguous,
            DineInQueueStatus.NeedsAttention, DineInQueueStatus.CreationUncertain
        };

        // Makes the due table groups SambaPOS tickets and prints them; true when orderId left the queue.
        internal bool ProcessDineInQueue(bool force, string orderId)
        {
            if (!Licensed)
            {
                Logger("Dine-in orders are not processed: this copy is not licensed.");
                return false;
            }
            // When TryEnter fails, this call returns false at once instead of waiting for the
            // gate.
            if (!dineInOperationGate.TryEnter()) return false;
            try
            {
                if (!dineInQueue.IsOperational)
                {
                    // needsAttentionAlerts.Add is true only the first time a key is added, so the
                    // broken-queue message is logged and shown once rather than on every run.
                    if (needsAttentionAlerts.Add("dinein-queue-file"))
                    {
                        Logger("The dine-in queue file and its backup could not be read; dine-in processing is stopped. Export diagnostics and repair dinein-queue.json.");
                        ShowDineInFailureAlert(null, "The dine-in queue file and its backup could not be read. Dine-in processing is stopped until dinein-queue.json is repaired.", false);
                    }
                    return false;
                }
                string token = EnsureToken();
                if (string.IsNullOrWhiteSpace(token)) return false;
                ResolvePendingTables(token);

                bool orderLeft = false;
                DateTime now = DateTime.UtcNow;
                // Clamps the batch window to between 30 seconds and one day; for example, a
                // setting of 10 becomes 30 and 600 stays 600.
                int window = Math.Max(30, Math.Min(86400, dineInBatchWindowSeconds));
                // Clears the product list cached for this run, so the first ticket built below
                // reads SambaPOS products afresh and later groups reuse a non-null result.
                batchSambaProducts = null;
                foreach (DineInQueueGroup group in dineInQueue.Groups(window, now))
                {
                    // force only skips the wait for the group that holds orderId; every other
                    // group keeps its window.
                    bool forced = force && group.Items.Any(item => item.OrderId == orderId);
                    // The table is read from the first item, so a group is skipped until it has an
                    // assigned table.
                    if (group.Items.Any(item => OperatorStatuses.Contains(item.Status)) || string.IsNullOrWhiteSpace(group.Items[0].AssignedTable))
                        continue;
                    // An item with a ticket means SambaPOS already has this group's ticket, so no
                    // new ticket is created. The group is only reprinted when every item in that
                    // ticket's print group is not failed and its next attempt is due.
                    DineInQueueItem ticketed = group.Items.FirstOrDefault(item => item.Print != null && item.Print.HasTicket);
                    if (ticketed != null)
                    {
                        DineInQueueGroup printGroup = FindDineInPrintGroup(ticketed.Print.TicketId);
                        if (printGroup != null && printGroup.Items.All(item => !item.Print.Failed && item.Print.NextAttemptUtc <= now))
                            orderLeft |= PrintDineInGroup(token, printGroup, ticketed.Print.TicketId, orderId);
                        continue;
                    }
                    // Waits while more orders may still join. With a 300 second window and the
                    // last order created at 12:00:00, the group is held until 12:05:00 unless
                    // forced.
                    if (!forced && group.LastCreatedUtc.AddSeconds(window) > now)
                        continue;
                    // The |= keeps the result true once any group reports that orderId left the
                    // queue.
                    orderLeft |= CreateDineInTicket(token, group, orderId);
                }
                // Runs after all groups are handled, so statuses set in this run raise their
                // alerts now.
                AlertNewDineInFailures(window);
                return orderLeft;
            }
            finally
            {
                dineInOperationGate.Exit();
            }
        }

        private void ResolvePendingTables(string token)
        {
            // Only pending orders without a table need the table list, and when there are none the
            // SambaPOS query is skipped.
            List<DineInQueueItem> unassigned = dineInQueue.SnapshotPending()
                .Where(item => item.Status == DineInQueueStatus.Pending && string.IsNullOrWhiteSpace(item.AssignedTable)).ToList();
            if (unassigned.Count == 0) return;
            SambaRequestResult result = PostRequestDetailed(token, "{tables:getEntities(type:\"Tables\"){name}}", false);
            JArray tables = result.Outcome == SambaRequestOutcome.Success ? result.Data as JArray : null;
            // The flag still holds the previous run's result here, so the read failure is logged
            // once when tables become unavailable and not again until a read succeeds.
            if (tables == null && !tableEntityQueryUnavailable)
                Logger("SambaPOS tables could not be read (" + result.ErrorMessage + "); dine-in orders wait for their table.");
            tableEntityQueryUnavailable = tables == null;
            foreach (DineInQueueItem item in unassigned)
            {
                // Without the table list, orders stay pending with a reason; otherwise
                // ResolveTable matches each order against all table names.
                if (tableEntityQueryUnavailable)
                    dineInQueue.DeferPending(item.OrderId, "Waiting for the SambaPOS table list.");
                else
                    dineInQueue.ResolveTable(item.OrderId, tables.Select(table => Convert.ToString(table["name"])));
            }
        }

        private bool CreateDineInTicket(string token, DineInQueueGroup group, string orderId)
        {
            // All orders of the group share one ticket, so each status change below applies to
            // every id.
            List<string> ids = group.Items.Select(item => item.OrderId).ToList();
            if (batchSambaProducts == null) batchSambaProducts = QueryProduct(token, null);
            string graphTicket, compatibilityTicket, failure;
            // A ticket that can't be built parks every order for the operator, with the builder's
            // reason.
            if (!BuildDineInBatchTicket(token, group, batchSambaProducts, out graphTicket, out compatibilityTicket, out failure))
            {
                ids.ForEach(id => dineInQueue.MarkNeedsAttention(id, "The ticket could not be built: " + failure));
                return false;
            }
            ids.ForEach(id => dineInQueue.MarkProcessing(id));
            SambaRequestResult created = PostRequestDetailed(token, graphTicket, true);
            // GraphQL errors mean SambaPOS answered but rejected the request, so the compatibility
            // form of the same ticket is tried once; everything below uses the second request's
            // outcome.
            if (created.Outcome == SambaRequestOutcome.StructuredRejected)
                created = PostRequestDetailed(token, compatibilityTicket, true);

            string ticketId;
            // Creation counts only when SambaPOS answered and returned a ticket id that normalises
            // to a positive integer.
            if (created.Outcome == SambaRequestOutcome.Success && SyncSafety.TryNormalizePositiveIntegerId(SyncSafety.TicketId(created.Data), out ticketId))
            {
                bool stored;
                try
                {
                    stored = dineInQueue.SetCreatedTicketBatch(ids, ticketId);
                }
                catch (Exception exception)
                {
                    RuntimeErrorLogger.Write("Storing dine-in ticket " + ticketId, exception);
                    stored = false;
                }
                // The ticket exists in SambaPOS but the queue did not keep it. The id is recorded
                // as uncertain so that a retry does not create a second ticket before SambaPOS is
                // checked.
                if (!stored)
                {
                    dineInQueue.RecordCreationUncertainDurably(ids, ticketId);
                    ids.ForEach(id => dineInQueue.MarkCreationUncertainInMemory(id, "SambaPOS created ticket " + ticketId + " but the queue could not store it; verify SambaPOS before retry."));
                    return false;
                }
                Logger("Dine-in " + group.TableName + ": SambaPOS ticket " + ticketId + " created for " + ids.Count + " order(s).");
                // Printing follows at once, using the print group the queue now holds for the new
                // ticket id.
                return PrintDineInGroup(token, FindDineInPrintGroup(ticketId), ticketId, orderId);
            }
            // An Unknown outcome (a write that may have reached SambaPOS) and a success without a
            // usable id both leave creation unconfirmed, recorded with an empty ticket id. Failed
            // goes back to pending for a later run. Other rejections whose message names "Tables"
            // and this table mark the orders Unmatched, and anything else marks them
            // NeedsAttention.
            if (created.Outcome == SambaRequestOutcome.Unknown || created.Outcome == SambaRequestOutcome.Success)
            {
                dineInQueue.RecordCreationUncertainDurably(ids, string.Empty);
                ids.ForEach(id => dineInQueue.MarkCreationUncertain(id, "SambaPOS did not confirm the ticket (" + created.ErrorMessage + "); verify SambaPOS before retry."));
            }
            else if (created.Outcome == SambaRequestOutcome.Failed)
                ids.ForEach(id => dineInQueue.DeferPending(id, "SambaPOS could not be reached: " + created.ErrorMessage));
            else if (created.ErrorMessage.IndexOf("\"Tables\"", StringComparison.OrdinalIgnoreCase) >= 0 && created.ErrorMessage.IndexOf(group.TableName, StringComparison.OrdinalIgnoreCase) >= 0)
                ids.ForEach(id => dineInQueue.MarkUnmatched(id, "SambaPOS rejected table " + group.TableName + ": " + created.ErrorMessage));
            else
                ids.ForEach(id => dineInQueue.MarkNeedsAttention(id, "SambaPOS rejected the ticket: " + created.ErrorMessage));
            return false;
        }

        private bool PrintDineInGroup(string token, DineInQueueGroup group, string ticketId, string orderId)
        {
            List<string> ids = group.Items.Select(item => item.OrderId).ToList();
            dineInQueue.MarkPrintInFlightBatch(ids);
            string failure;
            bool retrySafe;
            if (PrintDineInBatchTicket(group, ticketId, out failure, out retrySafe))
            {
                // The batch is completed before the colour command and the archive, so their
                // failures are only logged and never cause a reprint.
                dineInQueue.CompletePrintedBatch(ids);
                if (!ExecuteDineInTableColorCommand(token, ticketId))
                    Logger("The table colour command for dine-in ticket " + ticketId + " did not complete.");
                string archiveError;
                // Archives only items that carry an order payload, stamped with local time.
                if (!dailyOrderArchive.Archive(group.Items.Where(item => item.OrderPayload != null).Select(item => item.OrderPayload.ToObject<OrderClass>()), DateTime.Now, out archiveError))
                    Logger(archiveError);
                // True only when the order the caller asked about was in this printed batch.
                return ids.Contains(orderId);
            }
            bool terminal;
            // With retrySafe set, the failure is counted against dineInRetryCount and
            // dineInRetryIntervalSeconds. Without it, every order goes to NeedsAttention so that
            // any reprint waits for the operator.
            if (retrySafe)
                dineInQueue.RecordPrintFailureBatch(ids, DateTime.UtcNow, dineInRetryCount, dineInRetryIntervalSeconds, out terminal);
            else
                ids.ForEach(id => dineInQueue.MarkNeedsAttention(id, "Printing of ticket " + ticketId + " may have been interrupted (" + failure + "); check the printer before a reprint or retry."));
            return false;
        }

        // Each group that newly waits for the operator alerts once.
        private void AlertNewDineInFailures(int window)
        {
            // Groups are read again here, so they reflect the statuses just set by this run.
            foreach (DineInQueueGroup group in dineInQueue.Groups(window, DateTime.UtcNow))
            {
                // A CreationUncertain item is preferred so the alert can flag the risk of a
                // duplicate ticket; Held and Ambiguous items raise no alert here.
                DineInQueueItem failed = group.Items.FirstOrDefault(item => item.Status == DineInQueueStatus.CreationUncertain)
                    ?? group.Items.FirstOrDefault(item => item.Status == DineInQueueStatus.NeedsAttention || item.Status == DineInQueueStatus.Unmatched);
                // The key is the group's order ids joined by commas, so a group alerts once, and a
                // group whose membership changes gets a new key and alerts again.
                if (failed == null || !needsAttentionAlerts.Add(string.Join(",", group.Items.Select(item => item.OrderId)))) continue;
                Logger("Dine-in " + (string.IsNullOrWhiteSpace(group.TableName) ? "order " + failed.OrderId : group.TableName) + " needs attention: " + failed.FailureReason);
                ShowDineInFailureAlert(group, failed.FailureReason, failed.Status == DineInQueueStatus.CreationUncertain);
            }
        }
    }
}
