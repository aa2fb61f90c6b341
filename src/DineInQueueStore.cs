/*
 * Keeps a capped, file-backed queue of dine-in orders. Each order moves from table matching,
 * through ticket creation and printing, into a history list. Every change runs under one lock and
 * rewrites the whole state through DurableJson after TrimState caps each list. IDs of finished
 * orders go into a processed set so they cannot be queued again. Items that already have a ticket
 * are shielded from holds, cancels and table changes. After a restart, orders that may already
 * have reached SambaPOS are marked CreationUncertain. This covers orders that were left Processing
 * and orders listed in the ".creation-uncertain" sidecar file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    /// <summary>
    /// All public operations lock on sync. SnapshotPending is called while that lock is held, which
    /// works because C# monitors are reentrant.
    /// </summary>
    internal sealed class DineInQueueStore
    {
        /// <summary>
        /// Main JSON file. Load also reads it with ".backup" appended, and the sidecar is this path
        /// plus ".creation-uncertain".
        /// </summary>
        private readonly string path;
        private DineInQueueState state;
        /// <summary>
        /// Ordinal set that mirrors state.ProcessedOrderIds for quick duplicate checks.
        /// RememberProcessedLocked and TrimState keep the two in step.
        /// </summary>
        private HashSet<string> processedOrderIds;
        /// <summary>
        /// Set when the state came from the backup file, or when a file existed but neither copy
        /// could be read.
        /// </summary>
        internal bool RecoveredFromCorruption { get; private set; }
        /// <summary>
        /// Becomes false only when files exist but neither could be read, leaving the queue empty.
        /// </summary>
        internal bool IsOperational { get; private set; } = true;
        private readonly object sync = new object();

        internal DineInQueueStore(string path)
        {
            this.path = path;
            // Load runs first so the sidecar pass below can flag items already in memory.
            state = Load(path);
            foreach (string line in SyncSafety.ReadLines(path + ".creation-uncertain"))
            {
                // Sidecar lines have the form "orderId|ticketId", and only the part before the
                // first bar is used to find the item. IDs with no live item are ignored.
                string orderId = (line ?? string.Empty).Split('|')[0].Trim();
                DineInQueueItem item = state.Items.FirstOrDefault(candidate => string.Equals(candidate.OrderId, orderId, StringComparison.Ordinal));
                if (item != null) { item.Status = DineInQueueStatus.CreationUncertain; item.FailureReason = "Ticket creation outcome is unknown; verify SambaPOS before retry."; }
            }
            // Built after Load, whose Sanitize step has already merged the history IDs into
            // ProcessedOrderIds.
            processedOrderIds = new HashSet<string>(state.ProcessedOrderIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        }

        internal DineInQueueState SnapshotState()
        {
            lock (sync)
            {
                // Returns deep copies of items and aliases, so callers cannot change live state
                // without taking the lock.
                return CloneState(state);
            }
        }

        internal List<DineInQueueItem> SnapshotPending()
        {
            lock (sync)
            {
                // Clones every live item whatever its status. Completed and cancelled orders are
                // not included because they were already moved to History.
                return state.Items.Select(item => item.Clone()).ToList();
            }
        }
        internal void ClearProcessedHistory()
        {
            lock (sync)
            {
                // Clears both the list and the set, so orders that finished earlier can be
                // enqueued again. The cleared state is saved right away.
                state.History.Clear();
                state.ProcessedOrderIds.Clear();
                processedOrderIds.Clear();
                SaveLocked();
            }
        }

        /// <summary>
        /// Returns false for a null item, a blank ID, an ID already live or already processed, or a
        /// queue holding 1000 items. A clone is stored, so the caller's object never becomes live
        /// state.
        /// </summary>
        internal bool Enqueue(DineInQueueItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.OrderId)) return false;
            lock (sync)
            {
                if (state.Items.Any(existing => string.Equals(existing.OrderId, item.OrderId.Trim(), StringComparison.Ordinal)) || processedOrderIds.Contains(item.OrderId.Trim())) return false;
                if (state.Items.Count >= 1000) return false;
                DineInQueueItem clone = item.Clone();
                clone.OrderId = clone.OrderId.Trim();
                // A default timestamp becomes the current time. Any other value is converted to
                // UTC so Groups and TrimState can compare times reliably.
                clone.CreatedUtc = clone.CreatedUtc == default(DateTime) ? DateTime.UtcNow : clone.CreatedUtc.ToUniversalTime();
                // A new entry never starts in a final status. A Completed or Cancelled item would
                // be ignored by Groups.
                if (clone.Status == DineInQueueStatus.Completed || clone.Status == DineInQueueStatus.Cancelled) clone.Status = DineInQueueStatus.Pending;
                state.Items.Add(clone);
                SaveLocked();
                return true;
            }
        }

        internal bool Hold(string orderId, string reason)
        {
            lock (sync)
            {
                // Items with a created ticket cannot be held, since the ticket may already be
                // printed.
                DineInQueueItem existing = SnapshotPending().FirstOrDefault(item => string.Equals(item.OrderId, orderId, StringComparison.Ordinal));
                if (existing != null && existing.Print != null && existing.Print.HasTicket)
                {
                    return false;
                }

                // Returns true whenever the ID is live, and the hold is saved at once.
                return UpdateItem(orderId, item =>
                {
                    item.Status = DineInQueueStatus.Held;
                    item.FailureReason = reason ?? "Held by operator.";
                });
            }
        }

        internal bool Cancel(string orderId, string reason)
        {
            lock (sync)
            {
                DineInQueueItem existing = SnapshotPending().FirstOrDefault(item => string.Equals(item.OrderId, orderId, StringComparison.Ordinal));
                if (existing != null && existing.Print != null && existing.Print.HasTicket)
                {
                    // Do not destroy a ticket that may be physically printed; require manual
                    // review/reprint/administrative handling instead.
                    return false;
                }

                // The ID is also recorded as processed, so a cancelled order cannot be enqueued
                // again.
                return UpdateAndMoveToHistory(orderId, DineInQueueStatus.Cancelled, reason ?? "Cancelled by operator.");
            }
        }

        /// <summary>
        /// Returns true whenever the item exists, even if nothing changed. CreationUncertain items
        /// are left untouched and only ConfirmNoTicketAndRetry can release them.
        /// </summary>
        internal bool ProcessNow(string orderId)
        {
            return UpdateItem(orderId, item =>
            {
                if (item.Status == DineInQueueStatus.CreationUncertain)
                {
                    // Never allow a normal retry to duplicate a potentially-created ticket.
                    return;
                }
                // When a ticket already exists, the print retry counters are reset and the next
                // attempt is due now. No new ticket is created.
                if (item.Print != null && item.Print.HasTicket)
                {
                    item.Print.Attempts = 0;
                    item.Print.Failed = false;
                    item.Print.Completed = false;
                    item.Print.NextAttemptUtc = DateTime.UtcNow;
                    item.Status = DineInQueueStatus.Processing;
                    item.FailureReason = string.Empty;
                    return;
                }

                // Other statuses such as Pending or Processing stay as they are. Only the failure
                // reason is cleared for them.
                if (item.Status == DineInQueueStatus.Held
                    || item.Status == DineInQueueStatus.Unmatched
                    || item.Status == DineInQueueStatus.Ambiguous
                    || item.Status == DineInQueueStatus.NeedsAttention)
                {
                    item.Status = DineInQueueStatus.Pending;
                }
                item.FailureReason = string.Empty;
                if (item.Print != null && item.Print.HasTicket && item.Print.Failed)
                {
                    item.Print.Failed = false;
                    item.Print.Completed = false;
                    item.Print.NextAttemptUtc = DateTime.UtcNow;
                }
            });
        }

        /// <summary>
        /// Moves an item back to Pending only if it is CreationUncertain and has no recorded ticket
        /// ID. The operator is expected to have checked SambaPOS first. It returns true whenever
        /// the ID exists.
        /// </summary>
        internal bool ConfirmNoTicketAndRetry(string orderId)
        {
            return UpdateItem(orderId, item =>
            {
                if (item.Status != DineInQueueStatus.CreationUncertain || (item.Print != null && item.Print.HasTicket)) return;
                item.Status = DineInQueueStatus.Pending;
                item.FailureReason = string.Empty;
            });
        }

        /// <summary>
        /// A blank table is rejected before the lock is taken. Ticketed items cannot be reassigned.
        /// </summary>
        internal bool AssignTable(string orderId, string table)
        {
            if (string.IsNullOrWhiteSpace(table))
            {
                return false;
            }
            lock (sync)
            {
                DineInQueueItem existing = SnapshotPending().FirstOrDefault(item => string.Equals(item.OrderId, orderId, StringComparison.Ordinal));
                if (existing != null && existing.Print != null && existing.Print.HasTicket)
                {
                    return false;
                }

                return UpdateItem(orderId, item =>
                {
                    item.AssignedTable = table.Trim();
                    // The group key follows the new table, so Groups places this order with others
                    // on the same table.
                    item.GroupKey = TableMatcher.ExactKey(item.AssignedTable);
                    item.Status = DineInQueueStatus.Pending;
                    item.FailureReason = string.Empty;
                });
            }
        }

        /// <summary>
        /// Assigns a table to every ticket-less item whose requested table normalizes the same as
        /// the source's. It remembers the mapping as an alias and returns how many items changed.
        /// Zero means nothing was done.
        /// </summary>
        internal int AssignMatchingRequestedTables(string orderId, string table)
        {
            if (string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(table)) return 0;
            lock (sync)
            {
                DineInQueueItem source = state.Items.FirstOrDefault(item => string.Equals(item.OrderId, orderId, StringComparison.Ordinal));
                if (source == null || (source.Print != null && source.Print.HasTicket)) return 0;
                string requestedKey = TableMatcher.Normalize(source.RequestedTable);
                if (requestedKey.Length == 0) return 0;
                string cleanedTable = table.Trim();
                string entityKey = TableMatcher.Normalize(cleanedTable);
                // Refuses if the target table is already linked, through a live item or a saved
                // alias, to a different requested table. This keeps two requested tables from
                // being merged into one. For example, if one item requested "A" and was given
                // "T1", assigning "T1" for requested "B" returns 0.
                if (state.Items.Any(item => !string.IsNullOrWhiteSpace(item.AssignedTable) && TableMatcher.Normalize(item.AssignedTable) == entityKey && TableMatcher.Normalize(item.RequestedTable) != requestedKey)
                    || state.Aliases.Any(alias => TableMatcher.Normalize(alias.Entity) == entityKey && TableMatcher.Normalize(alias.Input) != requestedKey))
                    return 0;
                int assigned = 0;
                // The source item also matches here, so the count includes it.
                foreach (DineInQueueItem item in state.Items.Where(item => TableMatcher.Normalize(item.RequestedTable) == requestedKey && (item.Print == null || !item.Print.HasTicket)))
                {
                    item.AssignedTable = cleanedTable;
                    item.GroupKey = TableMatcher.Normalize(cleanedTable);
                    item.Status = DineInQueueStatus.Pending;
                    item.FailureReason = string.Empty;
                    assigned++;
                }
                TableMatcher.RememberAlias(state.Aliases, source.RequestedTable, cleanedTable);
                SaveLocked();
                return assigned;
            }
        }

        /// <summary>
        /// Finds tables that ticket-less items from more than one distinct requested table were
        /// assigned to. It returns how many items were unassigned.
        /// </summary>
        internal int RepairUnsafeCrossTableAssignments()
        {
            lock (sync)
            {
                int repaired = 0;
                var duplicateEntities = state.Items
                    .Where(item => !string.IsNullOrWhiteSpace(item.AssignedTable) && (item.Print == null || !item.Print.HasTicket))
                    .GroupBy(item => TableMatcher.Normalize(item.AssignedTable))
                    .Where(group => group.Select(item => TableMatcher.Normalize(item.RequestedTable)).Where(key => key.Length > 0).Distinct(StringComparer.Ordinal).Count() > 1)
                    .Select(group => group.Key)
                    .ToArray();
                foreach (string entityKey in duplicateEntities)
                {
                    // On each such table, unassigns every ticket-less item whose own requested key
                    // differs from the table's key, and marks it Unmatched for manual checking. An
                    // item that asked for that table by name keeps it. For example, items
                    // requesting "X" and "Y" both assigned to "Z" are both cleared.
                    foreach (DineInQueueItem item in state.Items.Where(item => (item.Print == null || !item.Print.HasTicket)
                        && TableMatcher.Normalize(item.AssignedTable) == entityKey
                        && TableMatcher.Normalize(item.RequestedTable) != entityKey))
                    {
                        item.AssignedTable = string.Empty;
                        item.GroupKey = TableMatcher.Normalize(item.RequestedTable);
                        item.Status = DineInQueueStatus.Unmatched;
                        item.FailureReason = "Unsafe cross-table assignment was removed; manually verify this table.";
                        repaired++;
                    }
                    // Aliases that point other inputs at the table are removed too, so
                    // ResolveTable cannot map them back to it automatically.
                    state.Aliases.RemoveAll(alias => TableMatcher.Normalize(alias.Entity) == entityKey && TableMatcher.Normalize(alias.Input) != entityKey);
                }
                // State is only saved when something was repaired.
                if (repaired > 0) SaveLocked();
                return repaired;
            }
        }

        internal bool RememberTableAlias(string orderId)
        {
            return UpdateItem(orderId, item =>
            {
                // Without both a requested and an assigned table there is nothing to map. The item
                // is still saved and the call returns true.
                if (string.IsNullOrWhiteSpace(item.RequestedTable) || string.IsNullOrWhiteSpace(item.AssignedTable))
                {
                    return;
                }
                TableMatcher.RememberAlias(state.Aliases, item.RequestedTable, item.AssignedTable);
            });
        }

        internal bool MarkProcessing(string orderId)
        {
            return UpdateItem(orderId, item =>
            {
                // Only Pending items change. The call returns true for any existing item, so
                // callers cannot use the result to tell whether this call claimed it.
                if (item.Status == DineInQueueStatus.Pending)
                {
                    item.Status = DineInQueueStatus.Processing;
                }
            });
        }


        internal bool DeferPending(string orderId, string reason)
        {
            return UpdateItem(orderId, item =>
            {
                // Items that already have a ticket keep their status and reason.
                if (item.Print != null && item.Print.HasTicket)
                {
                    return;
                }
                item.Status = DineInQueueStatus.Pending;
                item.FailureReason = reason ?? string.Empty;
            });
        }
        internal bool MarkCompleted(string orderId)
        {
            return UpdateAndMoveToHistory(orderId, DineInQueueStatus.Completed, string.Empty);
        }

        internal bool MarkNeedsAttention(string orderId, string reason)
        {
            // Unlike Hold, Cancel and MarkUnmatched, this applies whether or not a ticket exists.
            return UpdateItem(orderId, item =>
            {
                item.Status = DineInQueueStatus.NeedsAttention;
                item.FailureReason = reason ?? "Manual attention required.";
            });
        }

        // Temporary, batch-level SambaPOS food-name correction. It updates every
        // current needs-attention, ticket-less sibling that shares the failed
        // table batch. Original names are preserved in unsync_food_name.
        internal int ReplaceDishNameForCurrentErrorBatch(string orderId, int dishIndex, string replacement)
        {
            // Rejects blank input, replacements longer than 200 characters after trimming, and
            // negative indexes. The index only chooses which of the source order's dishes supplies
            // the name to replace.
            if (string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(replacement) || replacement.Trim().Length > 200 || dishIndex < 0) return 0;
            lock (sync)
            {
                DineInQueueItem source = state.Items.FirstOrDefault(candidate => string.Equals(candidate.OrderId, orderId, StringComparison.Ordinal));
                // The source must be NeedsAttention, have no ticket, and carry a payload.
                if (source == null || source.Status != DineInQueueStatus.NeedsAttention || (source.Print != null && source.Print.HasTicket) || source.OrderPayload == null) return 0;
                JArray sourceDishes = source.OrderPayload["dishes"] as JArray;
                if (sourceDishes == null || dishIndex >= sourceDishes.Count) return 0;
                string original = Convert.ToString(sourceDishes[dishIndex]["name"]).Trim();
                string replacementTrimmed = replacement.Trim();
                if (original.Length == 0 || string.Equals(original, replacementTrimmed, StringComparison.Ordinal)) return 0;
                // The batch is identified by the group key, or by the assigned table when no group
                // key is set. The same rule is applied to every candidate below, compared without
                // regard to case.
                string batchKey = string.IsNullOrWhiteSpace(source.GroupKey) ? source.AssignedTable : source.GroupKey;
                int changed = 0;
                foreach (DineInQueueItem candidate in state.Items.Where(candidate => candidate.Status == DineInQueueStatus.NeedsAttention && (candidate.Print == null || !candidate.Print.HasTicket) && string.Equals(string.IsNullOrWhiteSpace(candidate.GroupKey) ? candidate.AssignedTable : candidate.GroupKey, batchKey, StringComparison.OrdinalIgnoreCase)))
                {
                    JArray dishes = candidate.OrderPayload == null ? null : candidate.OrderPayload["dishes"] as JArray;
                    if (dishes == null) continue;
                    int changedInOrder = 0;
                    foreach (JToken dish in dishes)
                    {
                        // Dish names are matched without regard to case against the source name,
                        // so "Soup" and "soup" are both replaced.
                        if (!string.Equals(Convert.ToString(dish["name"]).Trim(), original, StringComparison.OrdinalIgnoreCase)) continue;
                        // The first name is kept. If the dish is renamed again, the
                        // unsync_food_name value that is already set is not overwritten.
                        if (string.IsNullOrWhiteSpace(Convert.ToString(dish["unsync_food_name"]))) dish["unsync_food_name"] = original;
                        dish["name"] = replacementTrimmed;
                        changed++;
                        changedInOrder++;
                    }
                    if (changedInOrder > 0) candidate.FailureReason = "Temporary food-name edit applied for this error batch; press Process / Retry Now.";
                }
                if (changed > 0) SaveLocked();
                // Returns the number of dishes renamed across all orders in the batch, not the
                // number of orders.
                return changed;
            }
        }

        internal bool MarkUnmatched(string orderId, string reason)
        {
            return UpdateItem(orderId, item =>
            {
                // Ticketed items are left unchanged, but the call still returns true.
                if (item.Print != null && item.Print.HasTicket)
                    return;
                item.AssignedTable = string.Empty;
                // A group key unique to this order keeps it apart from every table batch.
                item.GroupKey = "unassigned:" + item.OrderId;
                item.Status = DineInQueueStatus.Unmatched;
                item.FailureReason = reason ?? "SambaPOS rejected the requested table.";
            });
        }

        internal bool MarkCreationUncertain(string orderId, string reason)
        {
            return UpdateItem(orderId, item =>
            {
                // This is persisted right away. Entries in the sidecar file are written separately
                // by RecordCreationUncertainDurably.
                item.Status = DineInQueueStatus.CreationUncertain;
                item.FailureReason = reason ?? "Ticket creation outcome is unknown; verify in SambaPOS before any manual action.";
            });
        }

        /// <summary>
        /// Changes status only in memory and does not save. The change reaches disk with the next
        /// save made by any other call.
        /// </summary>
        internal bool MarkCreationUncertainInMemory(string orderId, string reason)
        {
            lock (sync)
            {
                DineInQueueItem item = state.Items.FirstOrDefault(candidate => string.Equals(candidate.OrderId, orderId, StringComparison.Ordinal));
                if (item == null) return false;
                item.Status = DineInQueueStatus.CreationUncertain;
                item.FailureReason = reason ?? "Ticket creation outcome is unknown; verify SambaPOS.";
                return true;
            }
        }

        internal TableMatchResult ResolveTable(string orderId, IEnumerable<string> entities)
        {
            lock (sync)
            {
                // Uses exact ordinal equality with no trimming, the same as UpdateItem.
                DineInQueueItem item = state.Items.FirstOrDefault(candidate => candidate.OrderId == orderId);
                if (item == null)
                {
                    return TableMatchResult.NotFound("Queue item was not found.");
                }

                // A table assigned by an operator takes priority over the one the order asked for.
                string requested = string.IsNullOrWhiteSpace(item.AssignedTable)
                    ? item.RequestedTable
                    : item.AssignedTable;
                TableMatchResult result = TableMatcher.Resolve(requested, entities, state.Aliases);
                if (result.Kind == TableMatchKind.Matched)
                {
                    item.AssignedTable = result.Entity;
                    item.GroupKey = TableMatcher.Normalize(result.Entity);
                    item.Status = DineInQueueStatus.Pending;
                    item.FailureReason = string.Empty;
                    // A successful match is remembered as an alias, which TableMatcher.Resolve
                    // receives on later lookups.
                    TableMatcher.RememberAlias(state.Aliases, requested, result.Entity);
                    SaveLocked();
                }
                else
                {
                    // Any result that is not a match, including NotFound from the matcher, becomes
                    // Unmatched unless it is Ambiguous. Both outcomes are saved.
                    item.Status = result.Kind == TableMatchKind.Ambiguous
                        ? DineInQueueStatus.Ambiguous
                        : DineInQueueStatus.Unmatched;
                    item.FailureReason = result.Reason;
                    SaveLocked();
                }

                return result;
            }
        }

        /// <summary>
        /// Batches live orders by table and then by time. Within a table, a new batch starts
        /// whenever the gap from the previous order is larger than the window.
        /// </summary>
        internal List<DineInQueueGroup> Groups(int windowSeconds, DateTime nowUtc)
        {
            // The window is clamped to between 30 seconds and one day.
            int window = Math.Max(30, Math.Min(86400, windowSeconds));
            nowUtc = nowUtc.ToUniversalTime();
            lock (sync)
            {
                List<DineInQueueGroup> result = new List<DineInQueueGroup>();
                IEnumerable<DineInQueueItem> pending = state.Items.Where(item => item.Status != DineInQueueStatus.Completed && item.Status != DineInQueueStatus.Cancelled).OrderBy(item => item.CreatedUtc);
                // Orders without an assigned table get a key of their own and are never batched
                // together.
                foreach (IGrouping<string, DineInQueueItem> tableGroup in pending.GroupBy(item => string.IsNullOrWhiteSpace(item.AssignedTable) ? "unassigned:" + item.OrderId : (string.IsNullOrWhiteSpace(item.GroupKey) ? TableMatcher.ExactKey(item.AssignedTable) : item.GroupKey)))
                {
                    List<DineInQueueItem> current = new List<DineInQueueItem>();
                    DateTime previous = default(DateTime);
                    foreach (DineInQueueItem item in tableGroup)
                    {
                        // Gaps are measured from the previous item, not the first, so a chain can
                        // run past the window. With a window of 120, orders at 0s, 100s and 200s
                        // form one batch, but one at 350s starts a new batch.
                        if (current.Count == 0 || item.CreatedUtc.Subtract(previous).TotalSeconds <= window)
                        {
                            current.Add(item);
                            previous = item.CreatedUtc;
                        }
                        else
                        {
                            result.Add(ToGroup(tableGroup.Key, current));
                            current = new List<DineInQueueItem> { item };
                            previous = item.CreatedUtc;
                        }
                    }
                    if (current.Count > 0) result.Add(ToGroup(tableGroup.Key, current));
                }
                // Batches are sorted by their earliest order. Items are cloned so callers do not
                // get live references once the lock is released.
                return result.OrderBy(group => group.FirstCreatedUtc).Select(group => { group.Items = group.Items.Select(item => item.Clone()).ToList(); return group; }).ToList();
            }
        }
        private DineInQueueGroup ToGroup(string key, List<DineInQueueItem> items)
        {
            // The display name is the first assigned table, or else the first requested table.
            return new DineInQueueGroup
            {
                TableKey = key,
                TableName = items.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.AssignedTable))?.AssignedTable ?? items.FirstOrDefault()?.RequestedTable ?? string.Empty,
                FirstCreatedUtc = items.Min(item => item.CreatedUtc),
                LastCreatedUtc = items.Max(item => item.CreatedUtc),
                Items = items
            };
        }

        /// <summary>
        /// Repeating a call with the same ticket ID does nothing new. A different ID on an item
        /// that already has a ticket throws, and nothing is saved.
        /// </summary>
        internal bool SetCreatedTicket(string orderId, string ticketId)
        {
            if (string.IsNullOrWhiteSpace(ticketId))
            {
                return false;
            }
            return UpdateItem(orderId, item =>
            {
                if (item.Print == null) item.Print = new PrintRetryState();
                if (item.Print.HasTicket && !string.Equals(item.Print.TicketId, ticketId.Trim(), StringComparison.Ordinal))
                    throw new InvalidOperationException("A queue item already has a different created ticket ID.");
                item.Print.TicketId = ticketId.Trim();
                item.Print.Failed = false;
            });
        }

        /// <summary>
        /// All-or-nothing. Every distinct ID must be live, or the call returns false. If any item
        /// already holds a different ticket, it throws before anything is changed.
        /// </summary>
        internal bool SetCreatedTicketBatch(IEnumerable<string> orderIds, string ticketId)
        {
            if (orderIds == null || string.IsNullOrWhiteSpace(ticketId)) return false;
            string[] ids = orderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
            if (ids.Length == 0) return false;
            string normalizedTicketId = ticketId.Trim();
            lock (sync)
            {
                List<DineInQueueItem> items = state.Items.Where(item => ids.Contains(item.OrderId, StringComparer.Ordinal)).ToList();
                if (items.Count != ids.Length)
                    return false;
                if (items.Any(item => item.Print != null && item.Print.HasTicket && !string.Equals(item.Print.TicketId, normalizedTicketId, StringComparison.Ordinal)))
                    throw new InvalidOperationException("A batch item already has a different created ticket ID.");
                foreach (DineInQueueItem item in items)
                {
                    if (item.Print == null) item.Print = new PrintRetryState();
                    item.Print.TicketId = normalizedTicketId;
                    item.Print.Failed = false;
                }
                SaveLocked();
                return true;
            }
        }

        // Appends each order ID with its ticket ID to the creation-uncertain file.
        internal void RecordCreationUncertainDurably(IEnumerable<string> orderIds, string ticketId)
        {
            // The whole file is re-read and rewritten for each ID. Blank and repeated lines are
            // dropped, and only the last 1000 lines are kept. The constructor reads this file on
            // the next start.
            foreach (string id in orderIds ?? Enumerable.Empty<string>())
                SyncSafety.AtomicWriteLines(path + ".creation-uncertain", SyncSafety.ReadLines(path + ".creation-uncertain").Concat(new[] { (id ?? string.Empty).Trim() + "|" + (ticketId ?? string.Empty).Trim() }).Where(line => !string.IsNullOrWhiteSpace(line)).Distinct(StringComparer.Ordinal).Reverse().Take(1000).Reverse().ToArray());
        }
        /// <summary>
        /// Needs every ID to be live and to have a ticket. Otherwise it returns false and changes
        /// nothing.
        /// </summary>
        internal bool CompletePrintedBatch(IEnumerable<string> orderIds)
        {
            if (orderIds == null) return false;
            string[] ids = orderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
            if (ids.Length == 0) return false;
            lock (sync)
            {
                List<DineInQueueItem> items = state.Items.Where(item => ids.Contains(item.OrderId, StringComparer.Ordinal)).ToList();
                if (items.Count != ids.Length || items.Any(item => item.Print == null || !item.Print.HasTicket)) return false;
                foreach (DineInQueueItem item in items)
                {
                    item.Print.Completed = true; item.Print.Failed = false; item.Print.LastAttemptUtc = DateTime.UtcNow;
                    item.Status = DineInQueueStatus.Completed; item.FailureReason = string.Empty;
                    // Recording the ID as processed stops the order from being enqueued again
                    // after it leaves the live list.
                    RememberProcessedLocked(item.OrderId);
                    // Items are removed from state.Items while looping over the separate items
                    // list, so the loop itself is not changed.
                    state.Items.Remove(item); state.History.Add(item);
                }
                TrimState();
                SaveLocked();
                return true;
            }
        }
        /// <summary>
        /// Sets Failed together with Processing as the in-flight marker before printing. When the
        /// state is reloaded, Sanitize turns Processing items into CreationUncertain.
        /// </summary>
        internal bool MarkPrintInFlightBatch(IEnumerable<string> orderIds)
        {
            if (orderIds == null) return false;
            string[] ids = orderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
            lock (sync)
            {
                List<DineInQueueItem> items = state.Items.Where(item => ids.Contains(item.OrderId, StringComparer.Ordinal)).ToList();
                // With an empty ID list both checks pass, so the call saves and returns true.
                if (items.Count != ids.Length || items.Any(item => item.Print == null || !item.Print.HasTicket)) return false;
                foreach (DineInQueueItem item in items)
                {
                    item.Print.Failed = true; item.Status = DineInQueueStatus.Processing;
                    item.FailureReason = "Print operation is in flight; a restart requires manual review before reprint.";
                }
                SaveLocked();
                return true;
            }
        }

        /// <summary>
        /// Every item in the batch ends with the same attempt count: one more than the highest
        /// current count, capped at the bound. terminal reports whether that bound was reached.
        /// </summary>
        internal bool RecordPrintFailureBatch(IEnumerable<string> orderIds, DateTime nowUtc, int maxAttempts, int retryIntervalSeconds, out bool terminal)
        {
            terminal = false;
            if (orderIds == null) return false;
            string[] ids = orderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
            // Attempts are limited to 1 through 5, and the retry base to 1 through 3600 seconds.
            int boundedAttempts = Math.Max(1, Math.Min(5, maxAttempts));
            int boundedInterval = Math.Max(1, Math.Min(3600, retryIntervalSeconds));
            lock (sync)
            {
                List<DineInQueueItem> items = state.Items.Where(item => ids.Contains(item.OrderId, StringComparer.Ordinal)).ToList();
                if (items.Count != ids.Length || items.Any(item => item.Print == null || !item.Print.HasTicket)) return false;
                int attempts = Math.Min(boundedAttempts, items.Max(item => item.Print.Attempts) + 1);
                terminal = attempts >= boundedAttempts;
                DateTime attemptUtc = nowUtc.ToUniversalTime();
                foreach (DineInQueueItem item in items)
                {
                    item.Print.Attempts = attempts; item.Print.LastAttemptUtc = attemptUtc; item.Print.Failed = terminal;
                    // The delay doubles with each attempt up to one hour. With a base of 30
                    // seconds, attempts 1, 2 and 3 wait 30, 60 and 120 seconds.
                    item.Print.NextAttemptUtc = terminal ? default(DateTime) : attemptUtc.AddSeconds(Math.Min(3600, boundedInterval * Math.Pow(2, attempts - 1)));
                    item.Status = terminal ? DineInQueueStatus.NeedsAttention : DineInQueueStatus.Processing;
                    item.FailureReason = terminal ? "Printing stopped to prevent duplicate output; ticket " + item.Print.TicketId + " remains available for manual review." : string.Empty;
                }
                SaveLocked();
                return true;
            }
        }

        /// <summary>
        /// Marks the print done but leaves the item live. CompletePrintedBatch is what moves orders
        /// into History.
        /// </summary>
        internal bool RecordPrintSuccess(string orderId)
        {
            return UpdateItem(orderId, item =>
            {
                if (item.Print == null || !item.Print.HasTicket)
                    throw new InvalidOperationException("Cannot mark print successful without a created ticket ID.");
                item.Print.Completed = true;
                item.Print.Failed = false;
                item.Print.LastAttemptUtc = DateTime.UtcNow;
            });
        }

        /// <summary>
        /// Defaults to five attempts and, through the next overload, a 30-second retry base.
        /// </summary>
        internal bool RecordPrintFailure(string orderId, DateTime nowUtc, out bool terminal)
        {
            return RecordPrintFailure(orderId, nowUtc, 5, out terminal);
        }

        internal bool RecordPrintFailure(string orderId, DateTime nowUtc, int maxAttempts, out bool terminal)
        {
            return RecordPrintFailure(orderId, nowUtc, maxAttempts, 30, out terminal);
        }

        internal bool RecordPrintFailure(string orderId, DateTime nowUtc, int maxAttempts, int retryIntervalSeconds, out bool terminal)
        {
            terminal = false;
            // An out parameter cannot be captured in a lambda, so this local carries the result
            // out of UpdateItem.
            bool terminalValue = false;
            int boundedAttempts = Math.Max(1, Math.Min(5, maxAttempts));
            int boundedInterval = Math.Max(1, Math.Min(3600, retryIntervalSeconds));
            bool updated = UpdateItem(orderId, item =>
            {
                if (item.Print == null || !item.Print.HasTicket)
                {
                    throw new InvalidOperationException("Cannot retry printing without a created ticket ID.");
                }

                // With maxAttempts 3, the third failure reaches the bound and becomes terminal,
                // and the count never goes above 3.
                item.Print.Attempts = Math.Min(boundedAttempts, item.Print.Attempts + 1);
                item.Print.LastAttemptUtc = nowUtc.ToUniversalTime();
                terminalValue = item.Print.Attempts >= boundedAttempts;
                item.Print.Failed = terminalValue;
                item.Print.NextAttemptUtc = terminalValue
                    ? default(DateTime)
                    : item.Print.LastAttemptUtc.AddSeconds(Math.Min(3600, boundedInterval * Math.Pow(2, item.Print.Attempts - 1)));
                // A failure that is not terminal leaves the status as it was.
                if (terminalValue)
                {
                    item.Status = DineInQueueStatus.NeedsAttention;
                    item.FailureReason = "Printing failed after bounded retries; ticket " + item.Print.TicketId + " remains available for reprint.";
                }
            });
            terminal = terminalValue;
            return updated;
        }

        /// <summary>
        /// Load falls back to this path when the main file cannot be read.
        /// </summary>
        internal static string BackupPath(string path)
        {
            return path + ".backup";
        }

        /// <summary>
        /// Returns true whenever the item exists, even if update changes nothing. If update throws,
        /// SaveLocked is skipped and the exception reaches the caller.
        /// </summary>
        private bool UpdateItem(string orderId, Action<DineInQueueItem> update)
        {
            if (string.IsNullOrWhiteSpace(orderId) || update == null)
            {
                return false;
            }

            lock (sync)
            {
                DineInQueueItem item = state.Items.FirstOrDefault(candidate => candidate.OrderId == orderId);
                if (item == null)
                {
                    return false;
                }
                update(item);
                SaveLocked();
                return true;
            }
        }

        /// <summary>
        /// Final transition used by cancel and complete. The item leaves the live list, its ID
        /// becomes processed, and it is kept in History.
        /// </summary>
        private bool UpdateAndMoveToHistory(string orderId, DineInQueueStatus status, string reason)
        {
            lock (sync)
            {
                DineInQueueItem item = state.Items.FirstOrDefault(candidate => candidate.OrderId == orderId);
                if (item == null)
                {
                    return false;
                }

                item.Status = status;
                item.FailureReason = reason ?? string.Empty;
                RememberProcessedLocked(item.OrderId);
                state.Items.Remove(item);
                state.History.Add(item);
                TrimState();
                SaveLocked();
                return true;
            }
        }

        private void TrimState()
        {
            // Items are capped at 1000 and History at 500, keeping the most recent by CreatedUtc.
            // For example, 1003 items drop the three oldest.
            if (state.Items.Count > 1000)
            {
                state.Items = state.Items.OrderBy(item => item.CreatedUtc)
                    .Skip(state.Items.Count - 1000)
                    .ToList();
            }

            if (state.History.Count > 500)
            {
                state.History = state.History.OrderBy(item => item.CreatedUtc)
                    .Skip(state.History.Count - 500)
                    .ToList();
            }

            // Processed IDs are trimmed by list order, keeping the last 100000 added. The lookup
            // set is rebuilt so it matches.
            if (state.ProcessedOrderIds.Count > 100000)
            {
                state.ProcessedOrderIds = state.ProcessedOrderIds
                    .Skip(state.ProcessedOrderIds.Count - 100000)
                    .ToList();
                processedOrderIds = new HashSet<string>(state.ProcessedOrderIds, StringComparer.Ordinal);
            }

            // Aliases keep the last 500 in list order.
            if (state.Aliases.Count > 500)
            {
                state.Aliases = state.Aliases.Skip(state.Aliases.Count - 500).ToList();
            }
        }

        /// <summary>
        /// Must be called while holding sync. It trims and then writes the whole state in one call.
        /// </summary>
        private void SaveLocked()
        {
            TrimState();
            DurableJson.Write(path, state);
        }
        private void RememberProcessedLocked(string orderId)
        {
            string value = (orderId ?? string.Empty).Trim();
            // IDs that are blank or already recorded are ignored, so the list has no repeats.
            if (value.Length == 0 || !processedOrderIds.Add(value)) return;
            state.ProcessedOrderIds.Add(value);
        }

        private DineInQueueState Load(string file)
        {
            DineInQueueState loaded;
            // Tries the main file first and then the backup. Reading the backup sets
            // RecoveredFromCorruption.
            if (DurableJson.TryRead(file, out loaded)) return Sanitize(loaded);
            if (DurableJson.TryRead(BackupPath(file), out loaded)) { RecoveredFromCorruption = true; return Sanitize(loaded); }
            // If neither file can be read but either exists, the store starts empty and marks
            // itself not operational. If neither exists, it starts empty as a normal store.
            RecoveredFromCorruption = File.Exists(file) || File.Exists(BackupPath(file));
            if (RecoveredFromCorruption) IsOperational = false;
            return new DineInQueueState();
        }

        private static DineInQueueState Sanitize(DineInQueueState loaded)
        {
            DineInQueueState result = loaded ?? new DineInQueueState();
            result.Version = 753;
            // Drops items that are null or have no ID, and keeps only the newest copy of each ID.
            // Items left Processing become CreationUncertain. The 1000 earliest by creation time
            // are kept.
            result.Items = (result.Items ?? new List<DineInQueueItem>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.OrderId))
                .GroupBy(item => item.OrderId, StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(item => item.CreatedUtc).First())
                .Select(item => { if (item.Status == DineInQueueStatus.Processing) { item.Status = DineInQueueStatus.CreationUncertain; item.FailureReason = "Batch may have sent addTicket before restart; verify SambaPOS before recovery."; } return item; })
                .OrderBy(item => item.CreatedUtc)
                .Take(1000).ToList();
            result.History = (result.History ?? new List<DineInQueueItem>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.OrderId))
                .OrderByDescending(item => item.CreatedUtc).Take(500).ToList();
            // History IDs are merged in, so finished orders stay blocked even if the saved
            // processed list lost them.
            result.ProcessedOrderIds = (result.ProcessedOrderIds ?? new List<string>()).Concat(result.History.Select(item => item.OrderId)).Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.Ordinal).Take(100000).ToList();
            // Aliases missing an input or an entity are dropped.
            result.Aliases = (result.Aliases ?? new List<TableAlias>()).Where(alias => alias != null && !string.IsNullOrWhiteSpace(alias.Input) && !string.IsNullOrWhiteSpace(alias.Entity)).Take(500).ToList();
            return result;
        }

        /// <summary>
        /// Copies aliases field by field, clones items through Clone, and copies the processed ID
        /// list.
        /// </summary>
        private static DineInQueueState CloneState(DineInQueueState original)
        {
            return new DineInQueueState
            {
                Version = original.Version,
                Aliases = original.Aliases.Select(alias => new TableAlias { Input = alias.Input, Entity = alias.Entity }).ToList(),
                Items = original.Items.Select(item => item.Clone()).ToList(),
                History = original.History.Select(item => item.Clone()).ToList(),
                ProcessedOrderIds = original.ProcessedOrderIds.ToList()
            };
        }
    }
}
