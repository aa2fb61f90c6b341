// Stand-in for the SambaPOS Messaging Server (the POS host) and the ordering cloud, used by tests and tries: not SambaPOS itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public sealed partial class StandInServer : IDisposable
    {
        private readonly object gate = new object();
        private readonly HttpListener samba = new HttpListener(), cloud = new HttpListener();
        private readonly TextWriter log;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly List<StandInTicket> tickets = new List<StandInTicket>();
        private readonly List<StandInProduct> products = new List<StandInProduct>();
        private readonly List<StandInEntity> entities = new List<StandInEntity>();
        private readonly List<JObject> cloudOrders = new List<JObject>();
        private readonly Dictionary<string, int?> terminals = new Dictionary<string, int?>();
        private int nextProductId = 1, nextTicketId = 1, dropAddTicketResponses;

        public StandInServer(string sambaPrefix, string cloudPrefix, IEnumerable<string> tables, TextWriter log)
        {
            samba.Prefixes.Add(sambaPrefix.EndsWith("/") ? sambaPrefix : sambaPrefix + "/");
            cloud.Prefixes.Add(cloudPrefix.EndsWith("/") ? cloudPrefix : cloudPrefix + "/");
            this.log = log ?? TextWriter.Null;
            entities.AddRange((tables ?? Enumerable.Empty<string>()).Select(t => new StandInEntity { EntityType = "Tables", Name = t }));
        }

        public int DropAddTicketResponses
        {
            get { lock (gate) return dropAddTicketResponses; }
            set { lock (gate) dropAddTicketResponses = value; }
        }

        public IReadOnlyList<StandInTicket> Tickets { get { return Snapshot(tickets); } }
        public IReadOnlyList<StandInProduct> Products { get { return Snapshot(products); } }
        public IReadOnlyList<StandInEntity> Entities { get { return Snapshot(entities); } }
        public IReadOnlyList<JObject> CloudOrders { get { lock (gate) return cloudOrders.Select(o => (JObject)o.DeepClone()).ToList(); } }

        public void AddProduct(string name, string groupCode, decimal price)
        {
            lock (gate)
                AddProduct(new JObject { ["name"] = name, ["groupCode"] = groupCode, ["portions"] = new JArray(new JObject { ["name"] = "Normal", ["price"] = price }) });
        }

        public void AddCloudOrder(JObject order)
        {
            lock (gate)
            {
                cloudOrders.Add((JObject)order.DeepClone());
                Log("cloud order " + order["_id"] + " added");
            }
        }

        public void Start()
        {
            foreach (var pair in new[] { Tuple.Create(samba, (Action<HttpListenerContext>)ServeSamba), Tuple.Create(cloud, (Action<HttpListenerContext>)ServeCloud) })
            {
                pair.Item1.Start();
                new Thread(() => Listen(pair.Item1, pair.Item2)) { IsBackground = true }.Start();
            }
        }

        public void Dispose()
        {
            samba.Close();
            cloud.Close();
        }

        private List<T> Snapshot<T>(List<T> items)
        {
            lock (gate) return JArray.FromObject(items).ToObject<List<T>>();
        }

        private void Log(string line)
        {
            lock (log)
            {
                log.WriteLine(line);
                log.Flush();
            }
        }

        private static void Listen(HttpListener listener, Action<HttpListenerContext> serve)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { serve(context); }
                    catch (Exception ex)
                    {
                        try { Send(context, 500, new JObject { ["message"] = ex.Message }); } catch (Exception) { }
                    }
                });
            }
        }

        private static string Body(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static void Send(HttpListenerContext context, int status, JToken body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static bool Is(HttpListenerContext context, string method, string path)
        {
            return context.Request.HttpMethod == method && string.Equals(context.Request.Url.AbsolutePath.TrimEnd('/'), path, StringComparison.OrdinalIgnoreCase);
        }

        private void ServeSamba(HttpListenerContext context)
        {
            if (Is(context, "POST", "/Token"))
            {
                var form = new Dictionary<string, string>();
                foreach (var pair in Body(context).Split('&').Where(p => p.Length > 0).Select(p => p.Split(new[] { '=' }, 2)))
                    form[Uri.UnescapeDataString(pair[0].Replace('+', ' '))] = pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : string.Empty;
                string grant, user;
                // Only grant_type and a non-empty username are checked and the password is
                // ignored, while the Messaging Server issues a token only for valid credentials.
                if (!form.TryGetValue("grant_type", out grant) || grant != "password" || !form.TryGetValue("username", out user) || user.Length == 0)
                {
                    Send(context, 400, new JObject { ["error"] = "invalid_grant" });
                    return;
                }
                string token = Guid.NewGuid().ToString("N");
                lock (gate) tokens.Add(token);
                Log("token issued for " + user);
                // Tokens here never expire, although expires_in states 43200 seconds; an OAuth
                // server refuses a bearer token once that time has passed.
                Send(context, 200, new JObject { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = 43200 });
            }
            else if (Is(context, "POST", "/api/graphql"))
            {
                string auth = context.Request.Headers["Authorization"] ?? string.Empty;
                bool known;
                lock (gate) known = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && tokens.Contains(auth.Substring(7).Trim());
                if (!known)
                {
                    Send(context, 401, new JObject { ["message"] = "Authorization has been denied for this request." });
                    return;
                }
                JObject request;
                try { request = JObject.Parse(Body(context)); }
                catch (JsonException ex)
                {
                    Send(context, 400, Errors(ex.Message));
                    return;
                }
                bool ticketStored, drop = false;
                JObject answer = Execute((string)request["query"] ?? string.Empty, out ticketStored);
                lock (gate)
                    if (ticketStored && dropAddTicketResponses > 0)
                    {
                        dropAddTicketResponses--;
                        drop = true;
                    }
                if (drop)
                {
                    Log("addTicket answer dropped");
                    Drop(context);
                    return;
                }
                Send(context, 200, answer);
            }
            else Send(context, 404, new JObject { ["message"] = "Not found." });
        }

        // Mono's HttpListenerResponse.Abort still sends "200 OK" with an empty body, so close Mono's socket first.
        private static void Drop(HttpListenerContext context)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            object connection = typeof(HttpListenerContext).GetField("cnc", flags)?.GetValue(context);
            (connection?.GetType().GetField("sock", flags)?.GetValue(connection) as Socket)?.Close();
            try { context.Response.Abort(); } catch (Exception) { }
        }

        private void ServeCloud(HttpListenerContext context)
        {
            if (Is(context, "GET", "/orders"))
            {
                Send(context, 200, new JArray(CloudOrders));
            }
            else if (Is(context, "POST", "/orders"))
            {
                JToken posted;
                try { posted = JToken.Parse(Body(context)); }
                catch (JsonException ex)
                {
                    Send(context, 400, new JObject { ["message"] = ex.Message });
                    return;
                }
                var orders = posted is JObject ? new List<JToken> { posted } : posted is JArray ? posted.ToList() : null;
                if (orders == null || orders.Any(o => !(o is JObject)))
                {
                    Send(context, 400, new JObject { ["message"] = "Post an order object or an array of them." });
                    return;
                }
                foreach (JObject order in orders) AddCloudOrder(order);
                Send(context, 201, new JObject { ["added"] = orders.Count });
            }
            else Send(context, 404, new JObject { ["message"] = "Not found." });
        }
    }
}
