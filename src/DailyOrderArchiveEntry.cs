/*
 * Data shapes of the daily order archive: an entry holds an order ID, its yyyy-MM-dd day and raw
 * JSON, and the file adds a version.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    internal sealed class DailyOrderArchiveEntry
    {
        public string OrderId { get; set; }
        public string LocalDate { get; set; }
        public JObject Payload { get; set; }
    }

    internal sealed class DailyOrderArchiveFile
    {
        public int Version { get; set; }
        public List<DailyOrderArchiveEntry> Orders { get; set; }
    }
}
