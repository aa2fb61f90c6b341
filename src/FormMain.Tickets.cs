/*
 * Builds and prints POS tickets for cloud orders. BuildDineInBatchTicket merges one table's queued
 * orders into a single addTicket mutation, using AppendDishOrders for each order. For every dish,
 * AppendDishOrders resolves or creates the product, posts its price and builds order lines with
 * Food Note tags, in a tagged and an untagged form. DineInPrinterJobs picks printers from the
 * saved table slots or the main form controls, and PrintDineInBatchTicket and PrintSyncedTicket
 * render receipts to them. ExecuteDineInTableColorCommand opens a ticket on a registered terminal,
 * runs a command, refreshes screens and closes it. FindDineInPrintGroup rebuilds a group from
 * pending items, and the batch timer drives ProcessDineInQueue.
 */
using Microsoft.VisualBasic;
using GraphQL.Client.Serializer.Newtonsoft;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using GraphQL.Client.Http;
using Newtonsoft.Json.Linq;
using RestSharp;
using Newtonsoft.Json;
using System.Management;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Compression;

namespace SambaPOSExt
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Returns false with a short failure code at the first bad order. Both ticket outputs stay
        /// empty strings unless every step succeeds.
        /// </summary>
        private bool BuildDineInBatchTicket(
            string token,
            DineInQueueGroup group,
            JToken sambaProducts,
            out string graphTicket,
            out string compatibilityTicket,
            out string failure)
        {
            graphTicket = string.Empty;
            compatibilityTicket = string.Empty;
            failure = string.Empty;

            // A null or empty group fails at once with empty-table-window.
            if (group == null || group.Items == null || group.Items.Count == 0)
            {
                failure = "empty-table-window";
                return false;
            }

            var graphOrders = new List<string>();
            var compatibilityOrders = new List<string>();
            var syncedOrders = new List<string>();
            // Portion names and skip keywords are loaded once per group and reused for every order
            // and dish.
            var portionOptions = LoadPortionOptions();
            var skipKeywords =
                RequestLabelFormatter.LoadConfiguredKeywords();
            decimal totalTips = 0;
            decimal fees = 0;
            foreach (DineInQueueItem item in group.Items)
            {
                OrderClass order;
                try
                {
                    // Any exception while rebuilding a payload fails the whole group, with the
                    // exception type in the code, e.g. order-payload-invalid-JsonReaderException.
                    order = item.OrderPayload == null
                        ? null
                        : item.OrderPayload.ToObject<OrderClass>();
                }
                catch (Exception ex)
                {
                    failure = "order-payload-invalid-" + ex.GetType().Name;
                    return false;
                }
                // One order without dishes fails the whole table, not just that order.
                if (order == null || order.dishes == null || order.dishes.Count == 0)
                {
                    failure = "order-has-no-safe-dish-lines";
                    return false;
                }
                syncedOrders.Add(order._id ?? item.OrderId);

                // Tips that parse in the invariant culture are summed across orders, and others
                // are ignored. E.g. "1.50" and "2" give 3.50.
                if (order.bill != null && decimal.TryParse(order.bill.tip, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal orderTips))
                    totalTips += orderTips;
                if (order.bill != null && order.bill.fees != null)
                {
                    foreach (FeeClass fee in order.bill.fees)
                    {
                        // Every fee except Delivery Fee is added to the group's fee total, so
                        // delivery fees never reach the dine-in calculations.
                        if (fee != null && fee.name != "Delivery Fee")
                            fees += Convert.ToDecimal(fee.value);
                    }
                }

                // The failure code from AppendDishOrders is passed up unchanged. Products it
                // created for earlier dishes remain in the POS.
                if (!AppendDishOrders(token, order, sambaProducts, portionOptions, skipKeywords, graphOrders, compatibilityOrders, out failure))
                    return false;
            }
            if (graphOrders.Count == 0)
            {
                failure = "no-safe-order-lines";
                return false;
            }

            string tableName = group.TableName;
            // A group without an assigned table name fails here with table-assignment-required.
            if (string.IsNullOrWhiteSpace(tableName))
            {
                failure = "table-assignment-required";
                return false;
            }

            // Blank settings fall back to built-in department and ticket type names.
            // ExecuteDineInTableColorCommand uses the same fallbacks, so it registers the terminal
            // for the same ticket type.
            string dineInDepartment = LoadRegistry("CloudSync", "1.0", "Merge Department");
            if (string.IsNullOrWhiteSpace(dineInDepartment))
                dineInDepartment = "D I N E I N";
            string dineInTicketType = LoadRegistry("CloudSync", "1.0", "Merge Ticket Type");
            if (string.IsNullOrWhiteSpace(dineInTicketType))
                dineInTicketType = "Dinein";

            // The template attaches one Tables entity and an Unpaid Status state. [ORDERS] sits
            // inside brackets so the comma-joined lines form a list.
            string ticketTemplate = "mutation m{"
                + "addTicket(ticket:{"
                + "type:\"[TICKET]\","
                + "department:\"[DEPARTMENT]\","
                + "user:\"[USER]\"," +
                "terminal:\"[TERMINAL]\"," +
                "entities:[{entityType:\"Tables\",name:\"[TABLE]\"}]," +
                "states:[{stateName:\"Status\",state:\"Unpaid\"}]," +
                "calculations:[CALCULATIONS]," +
                "orders:[[ORDERS]]" +
                "}){id}}";
            // Every inserted setting and the table name go through EscapeGraphQlString. The order
            // lines and calculations are inserted as built, since they are already GraphQL
            // fragments.
            graphTicket = ticketTemplate
                .Replace("[TICKET]", SyncSafety.EscapeGraphQlString(dineInTicketType))
                .Replace("[DEPARTMENT]", SyncSafety.EscapeGraphQlString(dineInDepartment))
                .Replace("[USER]", SyncSafety.EscapeGraphQlString(LoadRegistry("CloudSync", "1.0", "Username")))
                .Replace("[TERMINAL]", SyncSafety.EscapeGraphQlString(LoadRegistry("CloudSync", "1.0", "Terminal")))
                .Replace("[TABLE]", SyncSafety.EscapeGraphQlString(tableName))
                .Replace("[ORDERS]", string.Join(",", graphOrders))
                .Replace("[CALCULATIONS]", SyncSafety.DineInCalculations(
                    dineInStripFees, totalTips, fees));
            // This variant matches graphTicket except that it uses the untagged order lines; both
            // get the same calculations from dineInStripFees, total tips and other fees.
            compatibilityTicket = ticketTemplate
                .Replace("[TICKET]", SyncSafety.EscapeGraphQlString(dineInTicketType))
                .Replace("[DEPARTMENT]", SyncSafety.EscapeGraphQlString(dineInDepartment))
                .Replace("[USER]", SyncSafety.EscapeGraphQlString(LoadRegistry("CloudSync", "1.0", "Username")))
                .Replace("[TERMINAL]", SyncSafety.EscapeGraphQlString(LoadRegistry("CloudSync", "1.0", "Terminal")))
                .Replace("[TABLE]", SyncSafety.EscapeGraphQlString(tableName))
                .Replace("[ORDERS]", string.Join(",", compatibilityOrders))
                .Replace("[CALCULATIONS]", SyncSafety.DineInCalculations(
                    dineInStripFees, totalTips, fees));
            return true;
        }

        private static HashSet<string> LoadPortionOptions()
        {
            // portions.json is read as comma-separated names, not parsed as JSON. Names are
            // trimmed, empties dropped and lookups ignore case, e.g. "Large, small ," gives Large
            // and small. A missing file gives an empty set.
            return new HashSet<string>(
                File.Exists(Path.Combine(Application.StartupPath, "portions.json"))
                    ? File.ReadAllText(Path.Combine(Application.StartupPath, "portions.json"))
                        .Split(',').Select(value => value.Trim()).Where(value => value.Length > 0)
                    : Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
        }

        // The order lines of one cloud order: each dish resolved or created in SambaPOS, priced, with its options as Food Note tags.
        private bool AppendDishOrders(string token, OrderClass order, JToken sambaProducts, HashSet<string> portionOptions,
            IReadOnlyList<string> skipKeywords, List<string> graphOrders, List<string> compatibilityOrders, out string failure)
        {
            // The first failing dish stops the loop. Lines already added for earlier dishes stay
            // in the lists, but both callers discard them when false is returned.
            failure = string.Empty;
            foreach (DishClass dish in order.dishes)
            {
                if (dish == null || string.IsNullOrWhiteSpace(dish.name))
                {
                    failure = "dish-name-missing";
                    return false;
                }

                bool exactMatch;
                bool ambiguousMatch;
                // The shared product list is tried first, with the configured menu name from
                // textBoxMenuName.
                string resolvedProductName = SyncSafety.ResolveProductName(
                    sambaProducts,
                    dish.name,
                    textBoxMenuName.Text,
                    out exactMatch,
                    out ambiguousMatch);

                // A second, dish-specific product query runs only when the first lookup is neither
                // exact nor ambiguous. A null answer fails the dish.
                if (!exactMatch && !ambiguousMatch)
                {
                    JToken targetedProducts = QueryProduct(token, dish.name);
                    if (targetedProducts == null)
                    {
                        failure = "targeted-product-list-unavailable:" + dish.name;
                        return false;
                    }
                    resolvedProductName = SyncSafety.ResolveProductName(
                        targetedProducts,
                        dish.name,
                        textBoxMenuName.Text,
                        out exactMatch,
                        out ambiguousMatch);
                }
                // An empty name or an ambiguous result after either lookup fails the dish rather
                // than picking a product.
                if (string.IsNullOrWhiteSpace(resolvedProductName) || ambiguousMatch)
                {
                    failure = "menu-match-ambiguous:" + dish.name;
                    return false;
                }

                // When the resolved name differs from the dish name beyond case and outer spaces,
                // the online name is kept for the note as "Online - name". E.g. "chicken wrap "
                // resolved to "Chicken Wrap" keeps no note.
                if (!string.Equals(
                    resolvedProductName.Trim(),
                    (dish.name ?? string.Empty).Trim(),
                    StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrWhiteSpace(dish.unsync_food_name))
                {
                    dish.unsync_food_name = dish.name;
                }

                bool validPrice;
                // Price is treated as the line total, so unit price is price divided by quantity,
                // e.g. 12 for 3 gives 4. Quantity must parse and be above zero, which also rules
                // out division by zero.
                string price = GraphQlNumber(dish.price, out validPrice);
                bool validQty;
                string qty = GraphQlNumber(dish.qty, out validQty);
                decimal parsedPrice;
                decimal parsedQty;
                if (!validPrice || !validQty ||
                    !decimal.TryParse(price, NumberStyles.Number, CultureInfo.InvariantCulture, out parsedPrice) ||
                    !decimal.TryParse(qty, NumberStyles.Number, CultureInfo.InvariantCulture, out parsedQty) || parsedQty <= 0)
                {
                    failure = "dish-price-or-quantity-invalid:" + dish.name;
                    return false;
                }
                string unitPrice = (parsedPrice / parsedQty).ToString(CultureInfo.InvariantCulture);

                // Without an exact match the product is created in the configured menu group, with
                // portions built from the dish and its price.
                if (!exactMatch)
                {
                    string creationPortions = BuildOnlineProductPortions(dish, portionOptions, price);
                    string createProductCommand = commandProduct
                        .Replace("[NAME]", SyncSafety.EscapeGraphQlString(resolvedProductName))
                        .Replace("[GROUP]", SyncSafety.EscapeGraphQlString(textBoxMenuName.Text))
                        .Replace("[PORTION]", creationPortions);
                    SambaRequestResult createResult = PostRequestDetailed(
                        token,
                        createProductCommand,
                        true);

                    // An unknown creation outcome fails the dish, because the product may or may
                    // not exist now.
                    if (createResult.Outcome == SambaRequestOutcome.Unknown)
                    {
                        failure = "product-result-unknown:" + resolvedProductName;
                        return false;
                    }
                    // A rejection or a reply without an id is accepted in only two cases. Either
                    // the rejection message confirms the exact product exists, or a saved mapping
                    // names an existing menu item; anything else fails the dish.
                    if (createResult.Outcome != SambaRequestOutcome.Success ||
                        !SyncSafety.HasId(createResult.Data))
                    {
                        string confirmedExistingName;
                        string existingMenuItemName;
                        if (createResult.Outcome == SambaRequestOutcome.StructuredRejected &&
                            SyncSafety.TryConfirmExistingProductFromResolver(
                                createResult.ErrorMessage,
                                resolvedProductName,
                                out confirmedExistingName))
                        {
                            resolvedProductName = confirmedExistingName;
                            Logger("Dine-in: SambaPOS confirmed the exact product already exists even though it was omitted from getProducts; using it without creating a duplicate.");
                        }
                        else if (createResult.Outcome == SambaRequestOutcome.StructuredRejected &&
                            SyncSafety.TryResolveSavedProductMapping(
                                sambaProducts,
                                dish.name,
                                out existingMenuItemName))
                        {
                            resolvedProductName = existingMenuItemName;
                            if (string.IsNullOrWhiteSpace(dish.unsync_food_name))
                            {
                                dish.unsync_food_name = dish.name;
                            }
                            Logger("Dine-in original product creation was rejected; using the operator-approved mapping.");
                        }
                        else
                        {
                            failure = "product-create-rejected:" + resolvedProductName;
                            return false;
                        }
                    }
                    else
                    {
                        SyncSafety.RememberProductName(
                            sambaProducts,
                            resolvedProductName,
                            textBoxMenuName.Text);
                    }
                }

                string priceCommand = commandPrice
                    .Replace("[NAME]", SyncSafety.EscapeGraphQlString(resolvedProductName))
                    .Replace("[PRICE]", price);
                // The price update is best effort. Any exception is only logged, and the order
                // line is built regardless.
                try
                {
                    if (PostRequest(token, priceCommand) != null)
                        Logger("Dine-in product price checked.");
                }
                catch
                {
                    Logger("Dine-in product price update did not complete.");
                }

                // The portion defaults to Normal. The last option whose trimmed name is in
                // portionOptions wins, JSON-quoted; e.g. options Small then Large, both listed,
                // give "Large".
                string portion = "\"Normal\"";
                var tags = new List<string>();
                var notes = new List<string>();
                if (!string.IsNullOrWhiteSpace(dish.unsync_food_name))
                    notes.Add("Online - " + dish.unsync_food_name.Trim());
                if (!string.IsNullOrWhiteSpace(dish.notes))
                    notes.Add(dish.notes.Trim());

                if (dish.option_sets != null)
                {
                    foreach (OptionSetClass optionSet in dish.option_sets)
                    {
                        // Null sets, null option lists and blank option names are skipped
                        // silently.
                        if (optionSet == null || optionSet.options == null)
                            continue;

                        foreach (OptionClass option in optionSet.options)
                        {
                            if (option == null || string.IsNullOrWhiteSpace(option.name))
                                continue;

                            string cleanOption = option.name.Trim();
                            if (portionOptions.Contains(cleanOption))
                                portion = JsonConvert.ToString(cleanOption);
                            // Each option becomes both a Food Note tag and a note entry. The note
                            // adds " x" and the quantity when one is given, e.g. label L with
                            // quantity 2 gives "L x2".
                            string presentedOption = RequestLabelFormatter.RequestValue(
                                optionSet.name,
                                cleanOption,
                                skipKeywords);
                            tags.Add("{tagName:\"Food Note\",tag:\"" +
                                SyncSafety.EscapeGraphQlString(presentedOption) + "\"}");
                            notes.Add(presentedOption +
                                (string.IsNullOrWhiteSpace(option.quantity)
                                    ? string.Empty
                                    : " x" + option.quantity));
                        }
                    }
                }

                // An empty tag list is written as [] so the order line stays well formed.
                string tagsText = tags.Count == 0
                    ? "[]"
                    : "[" + string.Join(",", tags) + "]";
                // Notes are joined with "; " in this order: online name, dish note, then options.
                string noteText = string.Join("; ", notes);
                // The line carries the unit price but the original quantity text; [MENU] is
                // blanked and the state is Submitted.
                graphOrders.Add(commandOrder
                    .Replace("[QUANTITY]", qty)
                    .Replace("[PRODUCT]", SyncSafety.EscapeGraphQlString(resolvedProductName))
                    .Replace("[PORTIONS]", portion)
                    .Replace("[TAGS]", tagsText)
                    .Replace("[MENU]", "")
                    .Replace("[PRICE]", unitPrice)
                    .Replace("[NOTE]", SyncSafety.EscapeGraphQlString(noteText))
                    .Replace("[SUBMITTED]", "Submitted"));
                // The compatibility line differs only by its empty tag list, so the options
                // survive only in the note.
                compatibilityOrders.Add(commandOrder
                    .Replace("[QUANTITY]", qty)
                    .Replace("[PRODUCT]", SyncSafety.EscapeGraphQlString(resolvedProductName))
                    .Replace("[PORTIONS]", portion)
                    .Replace("[TAGS]", "[]")
                    .Replace("[MENU]", "")
                    .Replace("[PRICE]", unitPrice)
                    .Replace("[NOTE]", SyncSafety.EscapeGraphQlString(noteText))
                    .Replace("[SUBMITTED]", "Submitted"));
            }
            return true;
        }

        /// <summary>
        /// Slot 1 prints the Kitchen template and slot 2 the Receipt template. Copies are clamped
        /// to 1 through 20, e.g. 0 becomes 1 and 50 becomes 20.
        /// </summary>
        private List<WindowsPrinterCopy> DineInPrinterJobs()
        {
            var jobs = new List<WindowsPrinterCopy>();
            // With separate table printers, jobs come from the saved Table settings, using the
            // same fallbacks as ShowMergePrintSettings. Otherwise they come from main slots 1 and
            // 2 on the form.
            if (dineInSeparateTablePrinter)
            {
                for (int index = 1; index <= 2; index++)
                {
                    bool enabled;
                    if (!bool.TryParse(
                        LoadRegistry("CloudSync", "1.0", "Table Auto Print " + index),
                        out enabled))
                        enabled = index == 1;
                    string selectedPrinter = LoadRegistry(
                        "CloudSync", "1.0", "Table Printer Job " + index);
                    if (string.IsNullOrWhiteSpace(selectedPrinter))
                        selectedPrinter = index == 1 ? comboBoxPrinter1.Text : comboBoxPrinter2.Text;
                    selectedPrinter = WindowsPrinterOrDefault(
                        selectedPrinter,
                        DefaultWindowsPrinter(index));
                    int copies;
                    if (!int.TryParse(
                        LoadRegistry("CloudSync", "1.0", "Table Copy Print " + index),
                        out copies))
                        copies = 1;
                    // A disabled slot or a blank printer adds no job, so the list can be empty.
                    if (enabled && !string.IsNullOrWhiteSpace(selectedPrinter))
                    {
                        jobs.Add(new WindowsPrinterCopy(
                            selectedPrinter.Trim(),
                            Math.Max(1, Math.Min(20, copies)),
                            index == 1
                                ? ThermalTemplateKind.Kitchen
                                : ThermalTemplateKind.Receipt));
                    }
                }
                return jobs;
            }

            for (int index = 1; index <= 2; index++)
            {
                CheckBox autoPrint = index == 1 ? checkBoxAutoPrint1 : checkBoxAutoPrint2;
                ComboBox printer = index == 1 ? comboBoxPrinter1 : comboBoxPrinter2;
                int copies;
                if (!int.TryParse((index == 1 ? textBoxPrint1 : textBoxPrint2).Text, out copies))
                    copies = 1;
                if (autoPrint.Checked && !string.IsNullOrWhiteSpace(printer.Text))
                {
                    jobs.Add(new WindowsPrinterCopy(
                        printer.Text.Trim(),
                        Math.Max(1, Math.Min(20, copies)),
                        index == 1
                            ? ThermalTemplateKind.Kitchen
                            : ThermalTemplateKind.Receipt));
                }
            }
            return jobs;
        }

        /// <summary>
        /// retrySafe stays true when no printer is active, and payload or model errors set it
        /// false. Otherwise it is whatever the renderer reports.
        /// </summary>
        private bool PrintDineInBatchTicket(DineInQueueGroup group, string ticketId,
            out string failure, out bool retrySafe)
        {
            failure = string.Empty;
            retrySafe = true;
            var jobs = DineInPrinterJobs();
            if (jobs.Count == 0)
            {
                failure = "no-active-dinein-windows-printer";
                Logger("Dine-in ticket " + ticketId +
                    " was not printed because no Dine-in Windows Printer is active." +
                    " Select a printer, enable Print, and press Save.");
                return false;
            }

            var orders = new List<OrderClass>();
            try
            {
                // A null group or item list yields no orders, and items without a payload are
                // skipped.
                foreach (DineInQueueItem item in group == null
                    ? Enumerable.Empty<DineInQueueItem>()
                    : group.Items ?? Enumerable.Empty<DineInQueueItem>())
                {
                    if (item != null && item.OrderPayload != null)
                        orders.Add(item.OrderPayload.ToObject<OrderClass>());
                }
            }
            catch (Exception ex)
            {
                failure = "cloud-order-payload-invalid:" + ex.GetType().Name;
                retrySafe = false;
                return false;
            }
            if (orders.Count == 0)
            {
                failure = "empty-cloud-order-payload";
                retrySafe = false;
                return false;
            }

            ThermalReceiptModel model;
            try
            {
                model = WindowsPrintRenderer.BuildDineInModel(
                    orders,
                    group == null ? string.Empty : group.TableName,
                    ticketId);
            }
            catch (Exception ex)
            {
                failure = "receipt-model-invalid:" + ex.GetType().Name;
                retrySafe = false;
                return false;
            }

            // failure and retrySafe are copied from the renderer result even when printing
            // succeeds.
            WindowsPrintResult result = WindowsPrintRenderer.Print(model, jobs);
            failure = result.Error;
            retrySafe = result.RetrySafe;
            if (result.Outcome == WindowsPrintOutcome.Printed)
            {
                Logger("Dine-in ticket " + ticketId + " printed to Windows Printer queue(s).");
                return true;
            }

            Logger("Dine-in ticket " + ticketId + " Windows Printer outcome is " +
                result.Outcome + ": " + result.Error);
            return false;
        }

        /// <summary>
        /// Uses only main slots 1 and 2 on the form, never the table settings. Every problem is
        /// only logged, since this runs after the order is already recorded.
        /// </summary>
        private void PrintSyncedTicket(
            OrderClass order,
            string ticketId,
            string printedNote)
        {
            // A placeholder keeps log lines readable when the ticket id is blank.
            string printedTicketId = string.IsNullOrWhiteSpace(ticketId)
                ? "(unknown)"
                : ticketId;
            if (order == null)
            {
                Logger("Synced ticket " + printedTicketId +
                    " printing skipped because its cloud order is missing.");
                return;
            }

            var jobs = new List<WindowsPrinterCopy>();
            for (int index = 1; index <= 2; index++)
            {
                CheckBox autoPrint = index == 1 ? checkBoxAutoPrint1 : checkBoxAutoPrint2;
                ComboBox printer = index == 1 ? comboBoxPrinter1 : comboBoxPrinter2;
                TextBox copyBox = index == 1 ? textBoxPrint1 : textBoxPrint2;
                // An unchecked slot is skipped without logging; a checked slot with no printer is
                // logged.
                if (!autoPrint.Checked)
                    continue;

                string selectedPrinter = printer.Text == null
                    ? string.Empty
                    : printer.Text.Trim();
                if (string.IsNullOrWhiteSpace(selectedPrinter))
                {
                    Logger("Synced ticket " + printedTicketId + " print " + index +
                        " skipped because no Windows Printer is selected.");
                    continue;
                }
                int copies;
                if (!int.TryParse(copyBox.Text, out copies))
                    copies = 1;
                copies = Math.Max(1, Math.Min(20, copies));
                jobs.Add(new WindowsPrinterCopy(
                    selectedPrinter,
                    copies,
                    index == 1
                        ? ThermalTemplateKind.Kitchen
                        : ThermalTemplateKind.Receipt));
            }

            if (jobs.Count == 0)
            {
                Logger("Synced ticket " + printedTicketId +
                    " was not printed because no main Windows Printer is active.");
                return;
            }

            ThermalReceiptModel model;
            try
            {
                // The cleaned order note is passed separately for the receipt.
                model = WindowsPrintRenderer.BuildOrderModel(
                    order, ticketId, printedNote);
            }
            catch (Exception ex)
            {
                Logger("Synced ticket " + printedTicketId +
                    " receipt model failed (" + ex.GetType().Name + ").");
                return;
            }

            WindowsPrintResult result = WindowsPrintRenderer.Print(model, jobs);
            Logger("Synced ticket " + printedTicketId + " Windows Printer outcome: " +
                result.Outcome + (string.IsNullOrWhiteSpace(result.Error)
                    ? string.Empty
                    : " (" + result.Error + ")"));
        }

        /// <summary>
        /// Returns false at the first failed or unverified step. Registration must return a
        /// non-blank string, and the load and command results must both carry the same normalized
        /// ticket id.
        /// </summary>
        private bool ExecuteDineInTableColorCommand(string token, string ticketId)
        {
            string normalizedTicketId;
            if (!SyncSafety.TryNormalizePositiveIntegerId(ticketId, out normalizedTicketId))
                return false;

            string terminalUser = LoadRegistry("CloudSync", "1.0", "Username");
            // Blank settings fall back to built-in user, terminal, ticket type and department
            // names.
            if (string.IsNullOrWhiteSpace(terminalUser))
                terminalUser = "Administrator";
            string terminalName = LoadRegistry("CloudSync", "1.0", "Terminal");
            if (string.IsNullOrWhiteSpace(terminalName))
                terminalName = "Server";
            string dineInTicketType = LoadRegistry("CloudSync", "1.0", "Merge Ticket Type");
            if (string.IsNullOrWhiteSpace(dineInTicketType))
                dineInTicketType = "Dinein";
            string dineInDepartment = LoadRegistry("CloudSync", "1.0", "Merge Department");
            if (string.IsNullOrWhiteSpace(dineInDepartment))
                dineInDepartment = "D I N E I N";

            // The terminal is registered for the dine-in department and ticket type, and the id it
            // returns is used by every later call.
            string registerMutation = "mutation m{terminalId:registerTerminal(" +
                "terminal:\"" + SyncSafety.EscapeGraphQlString(terminalName) + "\"," +
                "department:\"" + SyncSafety.EscapeGraphQlString(dineInDepartment) + "\"," +
                "user:\"" + SyncSafety.EscapeGraphQlString(terminalUser) + "\"," +
                "ticketType:\"" + SyncSafety.EscapeGraphQlString(dineInTicketType) + "\")}";
            SambaRequestResult registration = PostRequestDetailed(token, registerMutation, true);
            if (registration.Outcome != SambaRequestOutcome.Success ||
                registration.Data == null ||
                registration.Data.Type != JTokenType.String ||
                string.IsNullOrWhiteSpace(registration.Data.Value<string>()))
            {
                return false;
            }

            string terminalId = registration.Data.Value<string>();
            string safeTerminalId = SyncSafety.EscapeGraphQlString(terminalId);
            // This flag is set only after the ticket loads with the matching id, so the finally
            // block closes a terminal ticket only when one was opened.
            bool terminalSelected = false;
            try
            {
                SambaRequestResult loadResult = PostRequestDetailed(
                    token,
                    "mutation m{ticket:loadTerminalTicket(terminalId:\"" + safeTerminalId +
                    "\",ticketId:\"" + normalizedTicketId + "\"){id}}",
                    true);
                string loadedTicketId = SyncSafety.TicketId(loadResult.Data);
                string verifiedTicketId;
                if (loadResult.Outcome != SambaRequestOutcome.Success ||
                    !SyncSafety.TryNormalizePositiveIntegerId(loadedTicketId, out verifiedTicketId) ||
                    !string.Equals(verifiedTicketId, normalizedTicketId, StringComparison.Ordinal))
                {
                    return false;
                }
                terminalSelected = true;

                // BuildTerminalTicketCommand builds the command call for this ticket and terminal,
                // using the name "Cloud Dine-in New Orders".
                string colorCommand = SyncSafety.BuildTerminalTicketCommand(
                    normalizedTicketId,
                    terminalId,
                    "Cloud Dine-in New Orders");
                SambaRequestResult colorResult = PostRequestDetailed(token, colorCommand, true);
                string savedTicketId = SyncSafety.TicketId(colorResult.Data);
                string verifiedSavedTicketId;
                if (colorResult.Outcome != SambaRequestOutcome.Success ||
                    !SyncSafety.TryNormalizePositiveIntegerId(savedTicketId, out verifiedSavedTicketId) ||
                    !string.Equals(verifiedSavedTicketId, normalizedTicketId, StringComparison.Ordinal))
                {
                    return false;
                }

                // The command has already been verified, so a failed refresh is only logged and
                // true is still returned.
                SambaRequestResult refreshResult = PostRequestDetailed(
                    token,
                    "mutation m{refresh:postTicketRefreshMessage(id:0){id}}",
                    true);
                if (refreshResult.Outcome == SambaRequestOutcome.Success)
                    Logger("SambaPOS table screens were notified to refresh after Dine-in ticket " + normalizedTicketId + ".");
                else
                    Logger("Dine-in table state changed for ticket " + normalizedTicketId +
                        ", but the table-screen refresh notification failed.");
                return true;
            }
            finally
            {
                if (terminalSelected)
                {
                    // The close runs even when the command or its verification fails. Unlike the
                    // other calls it passes false as the last argument, and a failure is only
                    // logged.
                    SambaRequestResult close = PostRequestDetailed(
                        token,
                        "mutation m{errorMessage:closeTerminalTicket(terminalId:\"" + safeTerminalId + "\")}",
                        false);
                    if (close.Outcome != SambaRequestOutcome.Success)
                        Logger("Dine-in table-color terminal context could not be closed cleanly.");
                }
            }
        }

        /// <summary>
        /// Returns null for a blank id, no queue or no match. Otherwise it gathers pending items
        /// whose print record has exactly this ticket id.
        /// </summary>
        private DineInQueueGroup FindDineInPrintGroup(string ticketId)
        {
            if (string.IsNullOrWhiteSpace(ticketId) || dineInQueue == null)
                return null;
            var group = dineInQueue.SnapshotPending()
                .Where(item => item.Print != null &&
                    string.Equals(item.Print.TicketId, ticketId, StringComparison.Ordinal))
                .ToList();
            if (group.Count == 0)
                return null;
            // Table key and name come from the first item; the key is its GroupKey when no table
            // is assigned. The created times span the earliest and latest item.
            return new DineInQueueGroup
            {
                TableKey = string.IsNullOrWhiteSpace(group[0].AssignedTable) ? group[0].GroupKey : TableMatcher.ExactKey(group[0].AssignedTable),
                TableName = group[0].AssignedTable,
                FirstCreatedUtc = group.Min(item => item.CreatedUtc),
                LastCreatedUtc = group.Max(item => item.CreatedUtc),
                Items = group
            };
        }

        private void timerDineInBatch_Tick(object sender, EventArgs e)
        {
            // While either flag is set, ticks do nothing and queued orders wait.
            if (operatorMappingActive)
                return;
            if (hideMergeFunction)
                return;
            ProcessDineInQueue(false, null);
        }

        private void ShowDineInFailureAlert(
            DineInQueueGroup group,
            string reason,
            bool outcomeUncertain)
        {
            // The alert is modal, so the form waits until the operator closes it. A null group
            // shows an empty table name.
            using (var alert = new DineInFailureAlertForm(
                group == null ? string.Empty : group.TableName,
                reason,
                outcomeUncertain))
            {
                alert.ShowDialog(this);
            }
        }
    }
}
