/*
 * Tests cloud order download and sync in FormMain against a StandInServer. Order builds a cloud
 * order as JSON. Sync calls one of the form's private handlers by reflection and pumps messages
 * until the download's BackgroundWorker completes. The tests then check the tickets on the server,
 * the error log, the form's dine-in queue and its daily archive. Delivery and pickup orders become
 * tickets straight away, while dine-in orders are only queued.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

namespace SambaPOSExt.Tests
{
    /// <summary>
    /// Every class in the "Program" collection shares one ProgramFixture, and xUnit runs them one
    /// after another, so they never share registry settings or program files at the same time.
    /// </summary>
    [Collection("Program")]
    public class CloudSyncTests
    {
        /// <summary>
        /// The JSON is relaxed (single quotes, unquoted names), which JObject.Parse accepts. The
        /// arguments are pasted in unescaped, so they must not contain quotes. Each dish is a raw
        /// JSON object string. The bill always carries a tip of 2 and one Delivery Fee of 5.
        /// </summary>
        internal static JObject Order(string id, string service, string table, params string[] dishes)
        {
            return JObject.Parse("{_id:'" + id + "',created:" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ",notes:'Ring twice'," +
                "config:{service:'" + service + "',table:'" + table + "',destination:'1 High Street'}," +
                "customer:{name:'Jane Doe',phone:'0400 000 000'},payment:{method:'card',status:'success'}," +
                "bill:{discount:'0',tip:'2',total:'40',fees:[{name:'Delivery Fee',value:5}]},dishes:[" + string.Join(",", dishes) + "]}");
        }

        // Runs the timer's poll (or another handler that starts the download) and waits for the download and its sync.
        internal static void Sync(FormMain form, string handler = "timer1_Tick")
        {
            // The worker is read from the form's private field, so the handler's download is the
            // one awaited.
            BackgroundWorker worker = ProgramFixture.Field<BackgroundWorker>(form, "BWCloudDownload");
            bool done = false;
            // The handler is attached before the download starts so that its completion is not
            // missed. It is detached afterwards so repeated Sync calls do not pile up handlers.
            RunWorkerCompletedEventHandler completed = (sender, args) => done = true;
            worker.RunWorkerCompleted += completed;
            ProgramFixture.Call(form, handler, null, EventArgs.Empty);
            // RunWorkerCompleted is delivered through the UI thread's message loop, so DoEvents
            // must keep pumping for it to fire. The loop gives up after 30 seconds and the
            // assertion below then fails.
            for (DateTime until = DateTime.Now.AddSeconds(30); !done && DateTime.Now < until;) Application.DoEvents();
            worker.RunWorkerCompleted -= completed;
            Assert.True(done);
        }

        [Fact]
        public void CloudOrdersBecomeOneTicketAQueuedDineInOrderAndAnArchiveEntry()
        {
            // "Table 1" is the only table the server knows, so the dine-in order can match it.
            using (StandInServer server = ProgramFixture.Start("Table 1"))
            using (var form = new FormMain(true))
            {
                form.Show();
                // The assertions below expect qty 2 at a price of 24 to give a unit price of 12.
                // The "Hot" option appears as a bare tag, while the Sauce option, which has a
                // quantity, appears as "Sauce: Peanut".
                server.AddCloudOrder(Order("delivery-1", "delivery", string.Empty,
                    "{name:'Pad Thai',qty:'2',price:'24',option_sets:[{name:'Spice Level',options:[{name:'Hot'}]},{name:'Sauce',options:[{name:'Peanut',quantity:'2'}]}]}",
                    "{name:'Spring Rolls',qty:'1',price:'8'}"));
                server.AddCloudOrder(Order("dinein-1", "dine_in", "Table 1", "{name:'Soup',qty:'1',price:'6'}"));
                Sync(form);

                StandInTicket ticket = server.Tickets.Single();
                Assert.Equal("Jane Doe", ticket.Entities.Single(entity => entity.EntityType == "Customers").Name);
                Assert.Equal(new[] { "Pad Thai", "Spring Rolls" }, ticket.Orders.Select(line => line.Name));
                Assert.Equal(12m, ticket.Orders[0].Price);
                Assert.Equal(new[] { "Hot", "Sauce: Peanut" }, ticket.Orders[0].Tags);
                // The bill's fees become ticket calculations under their own names.
                Assert.Equal(5m, ticket.Calculations["Delivery Fee"]);
                Assert.Equal("Delivery", ticket.States["Delivery"]);
                Assert.Contains("Synced ticket 1 Windows Printer outcome: Printed", ProgramFixture.Log());
                // The dine-in order makes no ticket of its own; it is only queued. The delivery
                // order is archived for today.
                Assert.Equal("dinein-1", ProgramFixture.Field<DineInQueueStore>(form, "dineInQueue").SnapshotPending().Single().OrderId);
                Assert.Equal("delivery-1", ProgramFixture.Field<DailyOrderArchive>(form, "dailyOrderArchive").Today(DateTime.Now).Single().OrderId);

                // A second poll finds the same orders, but an order already synced must not become
                // a second ticket.
                Sync(form);
                Assert.Single(server.Tickets);
            }
        }

        [Fact]
        public void DownloadOrdersListsThemAndSyncThisMakesTheSelectedOneATicketOnce()
        {
            using (StandInServer server = ProgramFixture.Start())
            using (var form = new FormMain(true))
            {
                form.Show();
                server.AddCloudOrder(Order("pickup-3", "pickup", string.Empty, "{name:'Laksa',qty:'1',price:'15'}"));
                // The download menu only lists orders; no ticket is made until an order is synced.
                Sync(form, "downloadOrdersToolStripMenuItem_Click");
                Assert.Empty(server.Tickets);

                // Selecting a row fills the detail fields from that order.
                ProgramFixture.Field<ListView>(form, "listViewOrders").Items[0].Selected = true;
                Assert.Equal("0400 000 000", ProgramFixture.Field<TextBox>(form, "textBoxPhone").Text);
                Assert.Equal("Laksa", ProgramFixture.Field<ListView>(form, "listViewDish").Items[0].Text);
                Button syncThis = ProgramFixture.Field<Button>(form, "buttonSyncThis");
                syncThis.PerformClick();
                // Two clicks still leave one ticket, so an order is synced only once.
                syncThis.PerformClick();
                Assert.Equal("pickup", server.Tickets.Single().States["Delivery"].ToLowerInvariant());
            }
        }

        [Fact]
        public void ARejectedDishStopsItsOrderWithTheReasonLogged()
        {
            using (StandInServer server = ProgramFixture.Start())
            using (var form = new FormMain(true))
            {
                // The product name in the order differs from this one only by a double space. The
                // server refuses to create a product under that name, and the order is stopped.
                server.AddProduct("Pad Thai", "Online", 12m);
                server.AddCloudOrder(Order("pickup-1", "pickup", string.Empty, "{name:'Pad  Thai',qty:'1',price:'12'}"));
                Sync(form);
                Assert.Empty(server.Tickets);
                Assert.Contains("Order pickup-1 was not synced (product-create-rejected:Pad  Thai)", ProgramFixture.Log());
            }
        }

        [Fact]
        public void AnUnknownTicketAnswerIsNeverSentAgain()
        {
            using (StandInServer server = ProgramFixture.Start())
            using (var form = new FormMain(true))
            {
                // The server drops one add-ticket answer, so the ticket exists but the program
                // cannot know whether it was created. The second Sync must not post the order
                // again.
                server.DropAddTicketResponses = 1;
                server.AddCloudOrder(Order("pickup-2", "pickup", string.Empty, "{name:'Laksa',qty:'1',price:'15'}"));
                Sync(form);
                Sync(form);
                Assert.Single(server.Tickets);
                Assert.Contains("Check SambaPOS for it", ProgramFixture.Log());
            }
        }
    }
}
