/*
 * Tests how dine-in orders in FormMain's queue become tickets. Orders get into the queue either
 * through a cloud sync or directly through Enqueue. ProcessDineInQueue(force, orderId) or
 * ProcessOrRetryNow then turns them into tickets. Queue reads the form's private store, so any
 * change made through it is the one the form sees. Process runs a queue pass and closes each alert
 * the pass opens.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using StandIns;
using Xunit;

namespace SambaPOSExt.Tests
{
    [Collection("Program")]
    public class DineInBatchTests
    {
        /// <summary>
        /// Returns the form's own instance rather than a new store on the same file.
        /// </summary>
        internal static DineInQueueStore Queue(FormMain form)
        {
            return ProgramFixture.Field<DineInQueueStore>(form, "dineInQueue");
        }

        internal static void Enqueue(FormMain form, string id, string table, string dish)
        {
            // Enqueue returns false when the order is refused, so each helper call also checks
            // that the order went in.
            Assert.True(Queue(form).Enqueue(new DineInQueueItem { OrderId = id, RequestedTable = table, Status = DineInQueueStatus.Pending, OrderPayload = CloudSyncTests.Order(id, "dine_in", table, dish) }));
        }

        // Processes the queue, closing each failure alert it shows; returns the alerts' texts.
        internal static string Process(FormMain form, bool force, string orderId)
        {
            // Alert texts are joined with no separator, so callers should only test with Contains.
            string alerts = string.Empty;
            ProgramFixture.Answering(alert => { alerts += ProgramFixture.DialogText(alert); alert.Close(); },
                () => form.ProcessDineInQueue(force, orderId));
            return alerts;
        }

        [Fact]
        public void TwoOrdersForOneTableBecomeOnePrintedTicket()
        {
            // Two tables exist, but both orders ask for Table 1.
            using (StandInServer server = ProgramFixture.Start("Table 1", "Table 2"))
            using (var form = new FormMain(true))
            {
                form.Show();
                // The last printed job ids are read first, so the waits below can tell when new
                // jobs are printed.
                int kitchen = ProgramFixture.LastJob("Kitchen"), receipt = ProgramFixture.LastJob("Receipt");
                // The table is requested in lower case here and in proper case in the next order.
                // The test expects both orders to match the same table and land on one ticket.
                server.AddCloudOrder(CloudSyncTests.Order("dinein-a", "dine_in", "table 1", "{name:'Soup',qty:'1',price:'6'}"));
                server.AddCloudOrder(CloudSyncTests.Order("dinein-b", "dine_in", "Table 1", "{name:'Rice',qty:'2',price:'8'}"));
                CloudSyncTests.Sync(form);

                // A forced pass for one order processes its whole table group without waiting for
                // the grouping window.
                Assert.True(form.ProcessDineInQueue(true, "dinein-a"));
                StandInTicket ticket = server.Tickets.Single();
                Assert.Equal("Table 1", ticket.Entities.Single().Name);
                Assert.Equal(new[] { "Soup", "Rice" }, ticket.Orders.Select(line => line.Name));
                Assert.StartsWith("Cloud Dine-in New Orders", ticket.Commands.Single());
                Assert.Empty(Queue(form).SnapshotPending());
                // The ids are sorted because the history order is not what is being tested.
                Assert.Equal(new[] { "dinein-a", "dinein-b" }, Queue(form).SnapshotState().History.Select(item => item.OrderId).OrderBy(id => id));
                // Each wait fails if no new job is printed within 30 seconds.
                ProgramFixture.WaitForJobAfter("Kitchen", kitchen);
                ProgramFixture.WaitForJobAfter("Receipt", receipt);
            }
        }

        [Fact]
        public void FractionalPricesAndTipsKeepTheirValueOnACommaDecimalTerminal()
        {
            // The current culture is saved so it can be put back for the tests that follow.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            using (StandInServer server = ProgramFixture.Start("Table 1"))
            using (var form = new FormMain(true))
            {
                var order = CloudSyncTests.Order("dinein-f", "dine_in", "Table 1", "{name:'Soup',qty:'1',price:'6.5'}");
                order["bill"]["tip"] = "1.5";
                Assert.True(Queue(form).Enqueue(new DineInQueueItem { OrderId = "dinein-f", RequestedTable = "Table 1", Status = DineInQueueStatus.Pending, OrderPayload = order }));
                try
                {
                    // In de-DE the comma is the decimal separator and the dot groups thousands. A
                    // culture-dependent parse would therefore read "6.5" as 65, not 6.5.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    form.ProcessDineInQueue(true, "dinein-f");
                }
                finally
                {
                    // The culture is restored even if processing throws.
                    Thread.CurrentThread.CurrentCulture = culture;
                }
                StandInTicket ticket = server.Tickets.Single();
                Assert.Equal(6.5m, ticket.Orders.Single().Price);
                Assert.Equal(1.5m, ticket.Calculations["Tip"]);
            }
        }

        [Fact]
        public void AnUnknownTableWaitsUnmatchedWithoutATicket()
        {
            using (StandInServer server = ProgramFixture.Start("Table 1"))
            using (var form = new FormMain(true))
            {
                // "Patio 9" is not a table the server knows.
                Enqueue(form, "dinein-c", "Patio 9", "{name:'Soup',qty:'1',price:'6'}");
                // The alert names the unmatched table. The order stays pending as Unmatched
                // instead of failing outright.
                Assert.Contains("Patio 9", Process(form, true, "dinein-c"));
                Assert.Equal(DineInQueueStatus.Unmatched, Queue(form).SnapshotPending().Single().Status);
                Assert.Empty(server.Tickets);
            }
        }

        [Fact]
        public void AnUnknownTicketAnswerLeavesTheOrderUncertainAndIsNotPostedAgain()
        {
            using (StandInServer server = ProgramFixture.Start("Table 1"))
            using (var form = new FormMain(true))
            {
                // Losing the add-ticket answer leaves the order with a ticket on the server but an
                // unknown outcome.
                server.DropAddTicketResponses = 1;
                Enqueue(form, "dinein-d", "Table 1", "{name:'Soup',qty:'1',price:'6'}");
                Assert.Contains("Check SambaPOS", Process(form, true, "dinein-d"));
                // A second forced pass must not post the order again. The order stays pending as
                // CreationUncertain for an operator to resolve.
                Process(form, true, "dinein-d");
                Assert.Single(server.Tickets);
                Assert.Equal(DineInQueueStatus.CreationUncertain, Queue(form).SnapshotPending().Single().Status);
            }
        }

        [Fact]
        public void AFailedPrintIsRetriedWithoutASecondTicket()
        {
            using (StandInServer server = ProgramFixture.Start("Table 1"))
            using (var form = new FormMain(true))
            {
                // Until the window loads its settings no printer is active, so the print fails and may be retried.
                Enqueue(form, "dinein-p", "Table 1", "{name:'Soup',qty:'1',price:'6'}");
                // The ticket is created, but the print fails, so the pass returns false and the
                // order stays Processing with one print attempt recorded.
                Assert.False(form.ProcessDineInQueue(true, "dinein-p"));
                DineInQueueItem waiting = Queue(form).SnapshotPending().Single();
                Assert.Equal(1, waiting.Print.Attempts);
                Assert.Equal(DineInQueueStatus.Processing, waiting.Status);

                // Showing the form loads its settings, so a printer becomes active.
                form.Show();
                // A non-forced pass does not finish the order.
                Assert.False(form.ProcessDineInQueue(false, null));
                // Retrying the order reprints it without posting again, so there is still one
                // ticket.
                Assert.True(form.ProcessOrRetryNow("dinein-p"));
                Assert.Single(server.Tickets);
                Assert.Empty(Queue(form).SnapshotPending());
            }
        }

        [Fact]
        public void AGroupWhoseWindowHasNotPassedWaits()
        {
            using (StandInServer server = ProgramFixture.Start("Table 1"))
            using (var form = new FormMain(true))
            {
                Enqueue(form, "dinein-e", "Table 1", "{name:'Soup',qty:'1',price:'6'}");
                // Without force the group waits for its grouping window, yet the order is already
                // given its table.
                Assert.False(form.ProcessDineInQueue(false, null));
                Assert.Empty(server.Tickets);
                Assert.Equal("Table 1", Queue(form).SnapshotPending().Single().AssignedTable);
            }
        }
    }
}
