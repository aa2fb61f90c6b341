/*
 * Tests DineInQueueStore's persistence directly, with no form or server involved: surviving a
 * reload, recovering from a corrupt file, the creation-uncertain side file, and the processed
 * history. xUnit makes a new class instance for each test, so each test gets its own temp folder,
 * which Dispose then deletes.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SambaPOSExt.Tests
{
    public class DineInQueueStoreTests : IDisposable
    {
        /// <summary>
        /// The Guid makes the folder unique for each test instance.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "queue-" + Guid.NewGuid().ToString("N"));

        public DineInQueueStoreTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static DineInQueueItem Item(string id)
        {
            // The minimal payload holds just an id and one dish.
            return new DineInQueueItem { OrderId = id, RequestedTable = "Table 1", Status = DineInQueueStatus.Pending, OrderPayload = JObject.Parse("{\"_id\":\"" + id + "\",\"dishes\":[{\"name\":\"Soup\",\"qty\":\"1\",\"price\":\"5\"}]}") };
        }

        [Fact]
        public void QueueSurvivesRestartCorruptionAndInterruptedProcessing()
        {
            string path = Path.Combine(folder, "dinein-queue.json");
            Assert.True(new DineInQueueStore(path).Enqueue(Item("order-1")));
            // A new store on the same path sees the order, so Enqueue has already written it to
            // disk.
            DineInQueueStore restarted = new DineInQueueStore(path);
            Assert.Equal("order-1", restarted.SnapshotPending().Single().OrderId);

            Assert.True(restarted.Enqueue(Item("order-2")));
            // The file is overwritten with invalid JSON after order-2 was added.
            File.WriteAllText(path, "{ not json");
            DineInQueueStore recovered = new DineInQueueStore(path);
            Assert.True(recovered.RecoveredFromCorruption);
            Assert.True(recovered.IsOperational);
            // The store still works after the corruption, but only order-1 comes back; order-2,
            // added last, is lost.
            Assert.Equal(new[] { "order-1" }, recovered.SnapshotPending().Select(item => item.OrderId));

            Assert.True(recovered.MarkProcessing("order-1"));
            DineInQueueItem interrupted = new DineInQueueStore(path).SnapshotPending().Single();
            // An order left Processing when the store is reloaded may already have a ticket, so it
            // reloads as CreationUncertain.
            Assert.Equal(DineInQueueStatus.CreationUncertain, interrupted.Status);
        }

        [Fact]
        public void AnUncertainOrderRecordedWhenTheUncertainFileIsFullIsFlaggedAfterRestart()
        {
            string path = Path.Combine(folder, "dinein-queue.json");
            var store = new DineInQueueStore(path);
            Assert.True(store.Enqueue(Item("order-4")));
            // The side file is filled with 1000 earlier entries of the form "id|value".
            File.WriteAllLines(path + ".creation-uncertain", Enumerable.Range(0, 1000).Select(index => "old-" + index + "|1"));
            store.RecordCreationUncertainDurably(new[] { "order-4" }, "9");
            // Even with the side file this full, order-4 is flagged CreationUncertain after a
            // restart.
            Assert.Equal(DineInQueueStatus.CreationUncertain, new DineInQueueStore(path).SnapshotPending().Single().Status);
        }

        [Fact]
        public void ClearingTheHistoryLetsAProcessedOrderBeQueuedAgain()
        {
            var store = new DineInQueueStore(Path.Combine(folder, "dinein-queue.json"));
            Assert.True(store.Enqueue(Item("order-3")));
            Assert.True(store.Cancel("order-3", null));
            // A cancelled order stays in the history, and its id cannot be queued again until the
            // history is cleared.
            Assert.False(store.Enqueue(Item("order-3")));
            store.ClearProcessedHistory();
            Assert.True(store.Enqueue(Item("order-3")));
        }
    }
}
