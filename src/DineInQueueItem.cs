/*
 * Defines the dine-in queue model: each queued order with its JSON payload, table fields, status
 * and print retry state, and the persisted state holding pending items, history, processed order
 * ids and table aliases. Groups and table-match results are views built over these items. Clone
 * gives a copy whose payload and print state are separate objects, so editing the copy leaves the
 * original alone. DineInOperationGate is a lock-free flag that admits one caller until that caller
 * calls Exit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    internal sealed class DineInQueueItem
    {
        public string OrderId { get; set; }
        public string RequestedTable { get; set; }
        public string AssignedTable { get; set; }
        public string GroupKey { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DineInQueueStatus Status { get; set; }
        public string FailureReason { get; set; }
        public JObject OrderPayload { get; set; }
        public PrintRetryState Print { get; set; }

        internal DineInQueueItem Clone()
        {
            // MemberwiseClone copies the strings, enum and DateTime fields; only the JObject and
            // PrintRetryState are shared references that need their own copies.
            DineInQueueItem clone = (DineInQueueItem)MemberwiseClone();
            clone.OrderPayload = OrderPayload == null ? null : (JObject)OrderPayload.DeepClone();
            clone.Print = Print == null ? null : Print.Copy();
            return clone;
        }
    }

    internal sealed class PrintRetryState
    {
        public string TicketId { get; set; }
        public int Attempts { get; set; }
        public bool Failed { get; set; }
        public bool Completed { get; set; }
        public DateTime LastAttemptUtc { get; set; }
        public DateTime NextAttemptUtc { get; set; }

        /// <summary>
        /// JsonIgnore keeps this derived flag out of the serialized queue; a ticket counts only
        /// when TicketId has non-whitespace text.
        /// </summary>
        [JsonIgnore]
        internal bool HasTicket { get { return !string.IsNullOrWhiteSpace(TicketId); } }

        /// <summary>
        /// A shallow copy is enough because every field is a string or a value type.
        /// </summary>
        internal PrintRetryState Copy() { return (PrintRetryState)MemberwiseClone(); }
    }

    internal sealed class DineInQueueGroup
    {
        internal string TableKey { get; set; }
        internal string TableName { get; set; }
        internal DateTime FirstCreatedUtc { get; set; }
        internal DateTime LastCreatedUtc { get; set; }
        internal List<DineInQueueItem> Items { get; set; }
    }

    internal sealed class DineInQueueState
    {
        public int Version { get; set; }
        /// <summary>
        /// Each list starts empty, so a newly made state needs no null checks before adding.
        /// </summary>
        public List<DineInQueueItem> Items { get; set; } = new List<DineInQueueItem>();
        public List<DineInQueueItem> History { get; set; } = new List<DineInQueueItem>();
        public List<string> ProcessedOrderIds { get; set; } = new List<string>();
        public List<TableAlias> Aliases { get; set; } = new List<TableAlias>();
    }

    internal sealed class TableAlias
    {
        public string Input { get; set; }
        public string Entity { get; set; }
    }

    internal sealed class TableMatchResult
    {
        internal TableMatchKind Kind { get; set; }
        internal string Entity { get; set; }
        internal string Reason { get; set; }

        internal static TableMatchResult NotFound(string reason)
        {
            // Entity is an empty string rather than null, so callers can use it without a null
            // check.
            return new TableMatchResult { Kind = TableMatchKind.Unmatched, Entity = string.Empty, Reason = reason };
        }
    }

    // Lets one dine-in run at a time through: the batch timer and Process Now can meet.
    internal sealed class DineInOperationGate
    {
        private int busy;

        /// <summary>
        /// CompareExchange sets busy from 0 to 1 only if it was 0 and returns the old value, so
        /// exactly one of two racing callers gets true.
        /// </summary>
        internal bool TryEnter() { return Interlocked.CompareExchange(ref busy, 1, 0) == 0; }

        /// <summary>
        /// Resets unconditionally, so call it only after a TryEnter that returned true; otherwise
        /// it frees a gate that another run holds.
        /// </summary>
        internal void Exit() { Interlocked.Exchange(ref busy, 0); }
    }
}
