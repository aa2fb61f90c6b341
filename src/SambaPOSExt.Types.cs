/*
 * Shared enumerations for print results, dine-in queue states, template kinds, table matching and
 * reprint targets.
 */
namespace SambaPOSExt
{
    public enum WindowsPrintOutcome { Printed, ConfigurationRejected, Uncertain }

    /// <summary>
    /// An unset value of this type defaults to Pending, its first member.
    /// </summary>
    internal enum DineInQueueStatus { Pending, Held, Processing, Completed, Cancelled, NeedsAttention, Unmatched, Ambiguous, CreationUncertain }

    public enum ThermalTemplateKind { Receipt, Kitchen }

    internal enum TableMatchKind { Matched, Unmatched, Ambiguous }

    internal enum ReprintDestination { Receipt, Kitchen, Both }
}
