// Stand-in for the SambaPOS Messaging Server's GraphQL API (the fields the program sends), used by tests and tries: not SambaPOS itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using GraphQLParser;
using GraphQLParser.AST;
using GraphQLParser.Exceptions;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public sealed partial class StandInServer
    {
        private JObject Execute(string query, out bool ticketStored)
        {
            ticketStored = false;
            GraphQLDocument document;
            try { document = Parser.Parse(query); }
            catch (GraphQLParserException ex) { return Errors(ex.Message); }
            // Takes the first operation, ignores any operationName and runs its fields whether it
            // is a query or a mutation. A server following the GraphQL spec picks the named
            // operation and rejects mutation fields inside a query.
            var operation = document.Definitions.OfType<GraphQLOperationDefinition>().FirstOrDefault();
            if (operation == null) return Errors("The document has no operation.");
            var data = new JObject();
            try
            {
                lock (gate)
                    foreach (var field in Fields(operation.SelectionSet))
                    {
                        var arguments = new JObject((field.Arguments ?? Enumerable.Empty<GraphQLArgument>()).Select(a => new JProperty(a.Name.StringValue, Literal(a.Value))));
                        string name = field.Name.StringValue;
                        JToken value = Resolve(name, arguments);
                        ticketStored |= name == "addTicket";
                        data[(field.Alias != null ? field.Alias.Name : field.Name).StringValue] = Project(value, field.SelectionSet);
                    }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                // Any field error discards the data already resolved and answers with data null,
                // while changes made by earlier fields stay applied. The spec instead keeps the
                // other fields and nulls only the failing one or its nearest nullable parent.
                return Errors(ex.Message);
            }
            return new JObject { ["data"] = data };
        }

        private static JObject Errors(string message)
        {
            return new JObject { ["data"] = null, ["errors"] = new JArray(new JObject { ["message"] = message }) };
        }

        private static Exception Fail(string message)
        {
            return new InvalidOperationException(message);
        }

        private static IEnumerable<GraphQLField> Fields(GraphQLSelectionSet set)
        {
            // Fragment spreads and inline fragments are rejected here, though the GraphQL spec
            // allows them in any selection set. Directives such as @skip and @include are ignored
            // rather than applied.
            return set.Selections.Select(s => s as GraphQLField ?? throw Fail("Only plain fields are supported, not " + s.Kind + "."));
        }

        private static JToken Literal(GraphQLValue value)
        {
            switch (value)
            {
                case GraphQLStringValue s: return new JValue(s.Value.ToString());
                case GraphQLIntValue i: return new JValue(long.Parse(i.Value.ToString(), CultureInfo.InvariantCulture));
                case GraphQLFloatValue f: return new JValue(decimal.Parse(f.Value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture));
                case GraphQLBooleanValue b: return new JValue(b.BoolValue);
                case GraphQLNullValue _: return JValue.CreateNull();
                case GraphQLEnumValue e: return new JValue(e.Name.StringValue);
                case GraphQLListValue l: return new JArray((l.Values ?? new List<GraphQLValue>()).Select(Literal));
                case GraphQLObjectValue o: return new JObject((o.Fields ?? new List<GraphQLObjectField>()).Select(f => new JProperty(f.Name.StringValue, Literal(f.Value))));
                // Variables are rejected, and the request's variables member is never read, unlike
                // a spec server, which substitutes them.
                default: throw Fail("Unsupported argument value " + value.Kind + " (variables are not supported).");
            }
        }

        private static JToken Project(JToken value, GraphQLSelectionSet set)
        {
            if (set == null || value.Type == JTokenType.Null) return value;
            if (value is JArray list) return new JArray(list.Select(item => Project(item, set)));
            var source = value as JObject ?? throw Fail("A scalar field has no sub-fields.");
            var result = new JObject();
            foreach (var field in Fields(set))
            {
                JToken sub;
                // A field absent from the resolved object, __typename included, fails the whole
                // request. A spec server answers __typename on every object and rejects unknown
                // fields during validation, before any field runs.
                if (!source.TryGetValue(field.Name.StringValue, out sub)) throw Fail("Field \"" + field.Name.StringValue + "\" is not available here.");
                result[(field.Alias != null ? field.Alias.Name : field.Name).StringValue] = Project(sub, field.SelectionSet);
            }
            return result;
        }

        private JToken Resolve(string name, JObject a)
        {
            switch (name)
            {
                case "getProducts": return GetProducts(a);
                case "addProduct": return AddProduct(a);
                case "updateProductPrice": return UpdateProductPrice(a);
                case "getEntities": return new JArray(entities.Where(e => Same(e.EntityType, (string)a["type"])).Select(e => new JObject { ["name"] = e.Name, ["type"] = e.EntityType }));
                case "addEntity": return AddEntity(a);
                case "addTicket": return AddTicket(a);
                case "registerTerminal": return RegisterTerminal(a);
                case "loadTerminalTicket": return LoadTerminalTicket(a);
                case "executeAutomationCommandForTerminalTicket": return ExecuteCommand(a);
                case "closeTerminalTicket": return CloseTerminalTicket(a);
                case "postTicketRefreshMessage":
                    Log("ticket refresh message");
                    return new JObject { ["id"] = (int?)a["id"] ?? 0 };
                default: throw Fail("Unknown field \"" + name + "\".");
            }
        }

        private static bool Same(string x, string y)
        {
            return string.Equals(x?.Trim(), y?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<JObject> Objects(JToken token)
        {
            return token is JObject single ? new[] { single } : (token as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
        }

        private StandInProduct FindProduct(string name)
        {
            return products.FirstOrDefault(p => Same(p.Name, name)) ?? throw Fail("Product \"" + name + "\" was not found.");
        }

        private JToken GetProducts(JObject a)
        {
            string name = (string)a["name"];
            return new JArray(products.Where(p => name == null || Same(p.Name, name)).Select(p => new JObject { ["id"] = p.Id, ["name"] = p.Name, ["groupCode"] = p.GroupCode }));
        }

        private JToken AddProduct(JObject a)
        {
            string name = (string)a["name"];
            if (string.IsNullOrWhiteSpace(name)) throw Fail("A product needs a name.");
            Func<string, string> key = s => Regex.Replace(s.Trim(), @"\s+", " ");
            var existing = products.FirstOrDefault(p => string.Equals(key(p.Name), key(name), StringComparison.OrdinalIgnoreCase));
            if (existing != null) throw Fail("A product named \"" + existing.Name + "\" already exists.");
            var product = new StandInProduct { Id = nextProductId++, Name = name, GroupCode = (string)a["groupCode"] ?? string.Empty };
            foreach (var portion in Objects(a["portions"]))
                product.Portions[(string)portion["name"] ?? "Normal"] = (decimal?)portion["price"] ?? 0m;
            products.Add(product);
            Log("addProduct " + name + " (" + product.GroupCode + ") portions " + string.Join(", ", product.Portions.Select(p => p.Key + "=" + p.Value.ToString(CultureInfo.InvariantCulture))));
            return new JObject { ["id"] = product.Id, ["name"] = product.Name };
        }

        private JToken UpdateProductPrice(JObject a)
        {
            var product = FindProduct((string)a["name"]);
            string portion = (string)a["portion"];
            portion = product.Portions.Keys.FirstOrDefault(k => Same(k, portion)) ?? (string.IsNullOrWhiteSpace(portion) ? "Normal" : portion);
            decimal price = (decimal?)a["price"] ?? throw Fail("updateProductPrice needs a price.");
            product.Portions[portion] = price;
            Log("updateProductPrice " + product.Name + " [" + portion + "] = " + price.ToString(CultureInfo.InvariantCulture) + " priceTag \"" + a["priceTag"] + "\"");
            return new JObject { ["id"] = product.Id };
        }

        private JToken AddEntity(JObject a)
        {
            var given = a["entity"] as JObject ?? throw Fail("addEntity needs an entity.");
            string type = (string)given["entityType"], name = (string)given["name"];
            if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(name)) throw Fail("An entity needs an entityType and a name.");
            var entity = entities.FirstOrDefault(e => string.Equals(e.EntityType, type, StringComparison.OrdinalIgnoreCase) && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            bool added = entity == null;
            if (added) entities.Add(entity = new StandInEntity { EntityType = type, Name = name });
            foreach (var data in Objects(given["customData"]))
                entity.CustomData[(string)data["name"] ?? string.Empty] = (string)data["value"] ?? string.Empty;
            Log("addEntity " + type + "/" + entity.Name + (added ? " added " : " updated ") + string.Join(", ", entity.CustomData.Select(d => d.Key + "=" + d.Value)));
            return new JObject { ["name"] = entity.Name };
        }

        private JToken AddTicket(JObject a)
        {
            var given = a["ticket"] as JObject ?? throw Fail("addTicket needs a ticket.");
            var ticket = new StandInTicket { Type = (string)given["type"], Department = (string)given["department"], User = (string)given["user"], Terminal = (string)given["terminal"] };
            foreach (var e in Objects(given["entities"]))
            {
                string type = (string)e["entityType"], name = (string)e["name"];
                var entity = entities.FirstOrDefault(x => string.Equals(x.EntityType, type, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw Fail("Entity \"" + name + "\" of type \"" + type + "\" was not found.");
                ticket.Entities.Add(new StandInEntityRef { EntityType = entity.EntityType, Name = entity.Name });
            }
            foreach (var s in Objects(given["states"])) ticket.States[(string)s["stateName"] ?? string.Empty] = (string)s["state"];
            foreach (var c in Objects(given["calculations"])) ticket.Calculations[(string)c["name"] ?? string.Empty] = (decimal?)c["amount"] ?? 0m;
            foreach (var o in Objects(given["orders"]))
            {
                var product = FindProduct((string)o["name"]);
                string portion = (string)o["portion"];
                if (string.IsNullOrWhiteSpace(portion)) portion = "Normal";
                decimal menuPrice;
                var line = new StandInOrderLine
                {
                    Name = product.Name, MenuItemName = (string)o["menuItemName"] ?? string.Empty, Portion = portion, Note = (string)o["note"] ?? string.Empty,
                    Quantity = (decimal?)o["quantity"] ?? 1m,
                    Price = (decimal?)o["price"] ?? (product.Portions.TryGetValue(portion, out menuPrice) ? menuPrice : 0m),
                    Tags = Objects(o["tags"]).Select(t => (string)t["tag"]).ToList(),
                };
                foreach (var s in Objects(o["states"])) line.States[(string)s["stateName"] ?? string.Empty] = (string)s["state"];
                ticket.Orders.Add(line);
            }
            if (ticket.Orders.Count == 0) throw Fail("A ticket needs at least one order.");
            ticket.Id = nextTicketId++;
            tickets.Add(ticket);
            Func<decimal, string> n = d => d.ToString(CultureInfo.InvariantCulture);
            Log("addTicket " + ticket.Id + " type " + ticket.Type + ", department " + ticket.Department
                + ", entities " + string.Join(", ", ticket.Entities.Select(e => e.EntityType + "/" + e.Name))
                + ", states " + string.Join(", ", ticket.States.Select(s => s.Key + "=" + s.Value))
                + ", calculations " + string.Join(", ", ticket.Calculations.Select(c => c.Key + "=" + n(c.Value)))
                + string.Concat(ticket.Orders.Select(l => Environment.NewLine + "  " + n(l.Quantity) + " x " + l.Name + " [" + l.Portion + "] @ " + n(l.Price)
                    + " tags: " + string.Join(", ", l.Tags) + " note: " + l.Note)));
            return new JObject { ["id"] = ticket.Id };
        }

        private JToken RegisterTerminal(JObject a)
        {
            string id = Guid.NewGuid().ToString("N");
            terminals[id] = null;
            Log("registerTerminal " + a["terminal"] + " (department " + a["department"] + ", user " + a["user"] + ", ticket type " + a["ticketType"] + ") as " + id);
            return id;
        }

        private string Terminal(JObject a)
        {
            string id = (string)a["terminalId"];
            if (id == null || !terminals.ContainsKey(id)) throw Fail("Terminal \"" + id + "\" was not found.");
            return id;
        }

        private JToken LoadTerminalTicket(JObject a)
        {
            string terminal = Terminal(a), given = (string)a["ticketId"];
            int id;
            if (!int.TryParse(given, NumberStyles.None, CultureInfo.InvariantCulture, out id) || !tickets.Any(t => t.Id == id)) throw Fail("Ticket \"" + given + "\" was not found.");
            terminals[terminal] = id;
            Log("ticket " + id + " loaded on terminal " + terminal);
            return new JObject { ["id"] = id };
        }

        private JToken ExecuteCommand(JObject a)
        {
            string terminal = Terminal(a), name = (string)a["name"], value = (string)a["value"];
            var ticket = tickets.FirstOrDefault(t => t.Id == terminals[terminal]) ?? throw Fail("Terminal \"" + terminal + "\" has no ticket loaded.");
            ticket.Commands.Add(string.IsNullOrEmpty(value) ? name : name + "=" + value);
            Log("automation command \"" + name + "\" run on ticket " + ticket.Id);
            return new JObject { ["id"] = ticket.Id };
        }

        private JToken CloseTerminalTicket(JObject a)
        {
            string terminal = Terminal(a);
            Log("closeTerminalTicket on terminal " + terminal + (terminals[terminal] == null ? " (no ticket loaded)" : " unloaded ticket " + terminals[terminal]));
            terminals[terminal] = null;
            return JValue.CreateNull();
        }
    }
}
