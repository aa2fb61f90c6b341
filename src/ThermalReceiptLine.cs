/*
 * Turns cloud orders into a flat receipt model, expands that model through a parsed template, and
 * prints it to Windows printers with System.Drawing. BuildOrderModel and BuildDineInModel both go
 * through BuildModel. RenderText and Print both go through ExpandTemplate, which yields styled
 * lines; DrawReceipt draws those lines, and EstimateHeight uses them to size the page. Print works
 * in phases: it loads one template per kind, checks every printer, then prints copies one by one
 * while counting them. That count lets its result say whether a retry could duplicate paper.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SambaPOSExt
{
/// <summary>
/// One dish row. Options holds one option per line, and Detail joins the options plus any note with
/// " | ".
/// </summary>
public sealed class ThermalReceiptLine
    {
        public string Quantity { get; set; }
        public string Name { get; set; }
        public string Options { get; set; }
        public string Notes { get; set; }
        public string Detail { get; set; }
    }
    /// <summary>
    /// Display-ready strings for one receipt. Lines holds one entry per printable dish across all
    /// merged orders.
    /// </summary>
    public sealed class ThermalReceiptModel
    {
        public string Header { get; set; }
        public string OrderType { get; set; }
        public string Table { get; set; }
        public string TimeText { get; set; }
        public string TableOrTime { get; set; }
        public string DateTimeText { get; set; }
        public string OrderNumber { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string CustomerAddress { get; set; }
        public string OverallNote { get; set; }
        public List<ThermalReceiptLine> Lines { get; private set; }
        public ThermalReceiptModel() { Lines = new List<ThermalReceiptLine>(); }
    }
    public sealed class WindowsPrinterCopy
    {
        public string PrinterName { get; private set; }
        public int Copies { get; private set; }
        public ThermalTemplateKind TemplateKind { get; private set; }
        /// <summary>
        /// The name is trimmed and null becomes empty. Copies are clamped to 1..20, so 0 becomes 1
        /// and 50 becomes 20.
        /// </summary>
        public WindowsPrinterCopy(string printerName, int copies, ThermalTemplateKind templateKind = ThermalTemplateKind.Receipt)
        {
            PrinterName = printerName == null ? string.Empty : printerName.Trim();
            Copies = Math.Max(1, Math.Min(20, copies));
            TemplateKind = templateKind;
        }
    }

    // The result is intentionally classified so callers can safely distinguish
    // a missing printer/config error from an interruption after bytes may have
    // entered the spooler. Retrying an uncertain print can duplicate a receipt.
    public sealed class WindowsPrintResult
    {
        public WindowsPrintOutcome Outcome { get; internal set; }
        public string Error { get; internal set; }
        public int CompletedCopies { get; internal set; }

        /// <summary>
        /// True only when nothing reached a printer: a configuration rejection with zero completed
        /// copies. An Uncertain result is never retry-safe, even when zero copies completed.
        /// </summary>
        public bool RetrySafe
        {
            get { return Outcome == WindowsPrintOutcome.ConfigurationRejected && CompletedCopies == 0; }
        }
    }

    public static class WindowsPrintRenderer
    {
        // Windows receipt printers print near the unprintable edge when the
        // logical paper width equals the driver's exact right edge. Keep 16/100
        // inch spare so the right side of words such as "Phone" is not clipped.
        private const int PaperWidthHundredthsInch = 315;
        /// <summary>
        /// Subtracted from the margin-bounds width before drawing. With 5 mm margins (20 on each
        /// side), the drawing width is 315 - 40 - 16 = 259.
        /// </summary>
        private const int RightEdgeSafetyHundredthsInch = 16;

        public static ThermalReceiptModel BuildOrderModel(OrderClass order, string ticketId, string printedNote = null)
        {
            if (order == null)
            {
                throw new ArgumentNullException("order");
            }
            string serviceValue = order.config == null ? string.Empty : order.config.service;
            // Maps the service value without regard to case. Delivery and pickup get fixed labels,
            // a blank value becomes ORDER, and any other value is upper-cased, so "curbside"
            // prints as CURBSIDE.
            string type = string.Equals(serviceValue, "delivery", StringComparison.OrdinalIgnoreCase)
                ? "DELIVERY"
                : string.Equals(serviceValue, "pickup", StringComparison.OrdinalIgnoreCase)
                    ? "PICKUP"
                    : string.IsNullOrWhiteSpace(serviceValue)
                        ? "ORDER"
                        : serviceValue.ToUpperInvariant();
            // A single order carries no table.
            return BuildModel(new[] { order }, type, string.Empty, ticketId, printedNote);
        }

        public static ThermalReceiptModel BuildDineInModel(IEnumerable<OrderClass> orders, string table, string ticketId)
        {
            // Customer name and phone are cleared after building. The address and the merged notes
            // still come from the first order.
            ThermalReceiptModel model = BuildModel(orders, "DINE-IN", table, ticketId, null);
            model.CustomerName = string.Empty;
            model.CustomerPhone = string.Empty;
            return model;
        }

        private static ThermalReceiptModel BuildModel(IEnumerable<OrderClass> source, string type, string table, string ticketId, string printedNote)
        {
            // Null orders are dropped before the count check, so a list of only nulls fails like
            // an empty one.
            List<OrderClass> orders = (source ?? Enumerable.Empty<OrderClass>()).Where(order => order != null).ToList();
            if (orders.Count == 0)
            {
                throw new ArgumentException("At least one cloud order is required.", "source");
            }

            // Creation time, schedule text and customer fields come from the first order only;
            // dishes and notes come from every order.
            OrderClass representative = orders[0];
            // Kept as the printed time if the timestamp conversion below throws.
            DateTime createdAt = DateTime.Now;
            try
            {
                createdAt = DateTimeOffset.FromUnixTimeMilliseconds(representative.created).ToLocalTime().DateTime;
            }
            catch
            {
                // Some cloud payloads have out-of-range timestamps. Do not
                // reject that order over a formatting-only metadata field.
            }
            // Joins the config date and time with a space, skipping blank parts. For example, date
            // "Mon" with a blank time gives "Mon".
            string timeText = representative.config == null
                ? string.Empty
                : string.Join(" ", new[] { representative.config.date, representative.config.time }.Where(value => !string.IsNullOrWhiteSpace(value)));

            ThermalReceiptModel model = new ThermalReceiptModel();
            model.Header = "ONLINE ORDER";
            model.OrderType = type;
            model.Table = RequestLabelFormatter.Labeled("Table", table, "TABLE");
            model.TimeText = RequestLabelFormatter.Clean(timeText);
            // Two spaces separate table and time only when both are present. For example, table 5
            // and time "18:30" give "Table: 5  18:30".
            model.TableOrTime = (string.IsNullOrWhiteSpace(table) ? string.Empty : "Table: " + table) +
                                ((string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(timeText))
                                    ? string.Empty
                                    : "  ") +
                                timeText;
            // The invariant culture keeps the dd-MM-yyyy HH:mm layout independent of Windows
            // regional settings.
            model.DateTimeText = createdAt.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);
            model.OrderNumber = string.Empty;
            model.CustomerName = RequestLabelFormatter.Labeled(
                "Customer Name",
                representative.customer == null ? string.Empty : representative.customer.name,
                "Customer");
            model.CustomerPhone = RequestLabelFormatter.Labeled(
                "Customer Phone",
                representative.customer == null ? string.Empty : representative.customer.phone,
                "Phone");
            model.CustomerAddress = RequestLabelFormatter.Labeled("Customer Address", CustomerAddress(representative), "Address");
            // A supplied printedNote replaces the merged notes entirely, even when it is empty.
            // Otherwise each order's cleaned note is joined with " | " after blanks are dropped.
            model.OverallNote = RequestLabelFormatter.Labeled(
                "Note",
                printedNote == null
                    ? string.Join(" | ", orders.Select(order => RequestLabelFormatter.Clean(order.notes))
                                               .Where(note => !string.IsNullOrWhiteSpace(note)))
                    : printedNote,
                "Notes");

            // Loaded once per model and passed to every option line.
            IReadOnlyList<string> skipKeywords = RequestLabelFormatter.LoadConfiguredKeywords();
            foreach (OrderClass order in orders)
            {
                if (order.dishes == null)
                {
                    continue;
                }
                foreach (DishClass dish in order.dishes)
                {
                    // Dishes without a name are skipped; a blank quantity later prints as 1.
                    if (dish == null || string.IsNullOrWhiteSpace(dish.name))
                    {
                        continue;
                    }

                    List<string> options = new List<string>();
                    if (dish.option_sets != null)
                    {
                        foreach (OptionSetClass set in dish.option_sets)
                        {
                            if (set == null || set.options == null)
                            {
                                continue;
                            }
                            // Each option with a name becomes one line through
                            // RequestLabelFormatter.RequestLine, in option-set order.
                            options.AddRange(set.options
                                .Where(option => option != null && !string.IsNullOrWhiteSpace(option.name))
                                .Select(option => RequestLabelFormatter.RequestLine(set.name, option.name, option.quantity, skipKeywords)));
                        }
                    }

                    string dishNote = string.IsNullOrWhiteSpace(dish.notes) ? string.Empty : dish.notes.Trim();
                    model.Lines.Add(new ThermalReceiptLine
                    {
                        Quantity = string.IsNullOrWhiteSpace(dish.qty) ? "1" : dish.qty.Trim(),
                        Name = dish.name.Trim(),
                        Options = string.Join(Environment.NewLine, options.Where(option => !string.IsNullOrWhiteSpace(option))),
                        Notes = dishNote,
                        Detail = string.Join(" | ", options.Concat(string.IsNullOrWhiteSpace(dishNote) ? Enumerable.Empty<string>() : new[] { "Note: " + dishNote }))
                    });
                }
            }
            return model;
        }

        /// <summary>
        /// Prefers the order's destination and falls back to the customer's city when no
        /// destination is set.
        /// </summary>
        private static string CustomerAddress(OrderClass order)
        {
            if (order == null)
            {
                return string.Empty;
            }
            if (order.config != null && !string.IsNullOrWhiteSpace(order.config.destination))
            {
                return order.config.destination;
            }
            return order.customer == null ? string.Empty : order.customer.city;
        }

        /// <summary>
        /// Gives a plain-text form of the same expansion Print draws, dropping lines that are blank
        /// after substitution. An invalid template throws InvalidDataException carrying the load
        /// message.
        /// </summary>
        public static string RenderText(ThermalReceiptModel model, ThermalTemplateKind templateKind = ThermalTemplateKind.Receipt, string startupPath = null)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }
            ReceiptTemplateDefinition template;
            string loadError;
            if (!ReceiptTemplateStore.TryLoad(startupPath ?? AppDomain.CurrentDomain.BaseDirectory, templateKind, out template, out loadError))
            {
                throw new InvalidDataException(loadError);
            }
            StringBuilder text = new StringBuilder();
            foreach (RenderedReceiptLine line in ExpandTemplate(model, template))
            {
                if (!string.IsNullOrWhiteSpace(line.Text))
                {
                    text.AppendLine(line.Text);
                }
            }
            return text.ToString();
        }

        private static void AppendIfPresent(StringBuilder text, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                text.AppendLine(value.Trim());
            }
        }

        /// <summary>
        /// Returns a classified result instead of throwing. ConfigurationRejected with zero copies
        /// means nothing was sent, while any exception during printing is reported as Uncertain.
        /// </summary>
        public static WindowsPrintResult Print(ThermalReceiptModel model, IEnumerable<WindowsPrinterCopy> destinations)
        {
            if (model == null)
            {
                return Rejected("Receipt model is missing.");
            }
            List<WindowsPrinterCopy> jobs = (destinations ?? Enumerable.Empty<WindowsPrinterCopy>()).Where(job => job != null).ToList();
            if (jobs.Count == 0)
            {
                return Rejected("No Windows Printer is enabled.");
            }
            Dictionary<ThermalTemplateKind, ReceiptTemplateDefinition> templates = new Dictionary<ThermalTemplateKind, ReceiptTemplateDefinition>();
            // Each template kind is loaded once; the comparer treats copies with the same kind as
            // duplicates, whatever their printer.
            foreach (WindowsPrinterCopy job in jobs.Distinct(new PrinterKindComparer()))
            {
                ReceiptTemplateDefinition template;
                string templateError;
                if (!ReceiptTemplateStore.TryLoad(AppDomain.CurrentDomain.BaseDirectory, job.TemplateKind, out template, out templateError))
                {
                    return Rejected("Invalid " + job.TemplateKind + " template: " + templateError);
                }
                templates[job.TemplateKind] = template;
            }
            // Every name and installation is checked in this loop before the printing loop starts.
            foreach (WindowsPrinterCopy job in jobs)
            {
                if (string.IsNullOrWhiteSpace(job.PrinterName))
                {
                    return Rejected("A Windows Printer name is empty.");
                }
                // Validate every selected destination before the first copy. A
                // missing later receipt printer must not leave an earlier printer
                // with an unrecorded physical receipt. Windows can still fail
                // after bytes enter the spooler; keep that path classified below.
                using (PrintDocument validator = new PrintDocument())
                {
                    validator.PrinterSettings.PrinterName = job.PrinterName;
                    if (!validator.PrinterSettings.IsValid)
                    {
                        return Rejected("Windows Printer is not installed or reachable: " + job.PrinterName);
                    }
                }
            }

            // Counts copies across all destinations, not per printer. For example, two copies on
            // the first printer followed by a failure on the second reports 2.
            int completed = 0;
            foreach (WindowsPrinterCopy job in jobs)
            {
                for (int copyNumber = 1; copyNumber <= job.Copies; copyNumber++)
                {
                    try
                    {
                        using (PrintDocument document = new PrintDocument())
                        {
                            document.PrinterSettings.PrinterName = job.PrinterName;
                            // Checked again for each copy. A printer that disappears after earlier
                            // copies were printed makes the result Uncertain.
                            if (!document.PrinterSettings.IsValid)
                            {
                                return new WindowsPrintResult
                                {
                                    Outcome = completed == 0 ? WindowsPrintOutcome.ConfigurationRejected : WindowsPrintOutcome.Uncertain,
                                    Error = "Windows Printer became invalid: " + job.PrinterName,
                                    CompletedCopies = completed
                                };
                            }
                            // StandardPrintController sends the job without a progress dialog.
                            document.PrintController = new StandardPrintController();
                            ReceiptTemplateDefinition template = templates[job.TemplateKind];
                            // Margins takes left, right, top and bottom in hundredths of an inch,
                            // so 5 mm becomes 20 and 10 mm becomes 39.
                            Margins margins = new Margins(
                                MillimetersToHundredthsInch(template.LeftMarginMm),
                                MillimetersToHundredthsInch(template.RightMarginMm),
                                MillimetersToHundredthsInch(template.TopMarginMm),
                                MillimetersToHundredthsInch(template.BottomMarginMm));
                            // With the origin at the margins, DrawReceipt's y = 0 starts at the
                            // inner top-left corner.
                            document.OriginAtMargins = true;
                            document.DefaultPageSettings.Margins = margins;
                            // The page height is estimated from the content, so the paper length
                            // follows the text instead of a fixed page.
                            document.DefaultPageSettings.PaperSize = new PaperSize(
                                "Receipt 80mm",
                                PaperWidthHundredthsInch,
                                EstimateHeight(model, template, margins));
                            document.PrintPage += (sender, args) =>
                            {
                                // Draws everything on one page, since the handler does not set
                                // HasMorePages. The width is kept at 100 or more.
                                DrawReceipt(args.Graphics, model, template, Math.Max(100, args.MarginBounds.Width - RightEdgeSafetyHundredthsInch));
                            };
                            document.Print();
                        }
                        // Counted only after Print returns without throwing.
                        completed++;
                    }
                    catch (Exception exception)
                    {
                        // Any exception counts as Uncertain, even on the first copy, because part
                        // of the job may already be spooled.
                        return new WindowsPrintResult
                        {
                            Outcome = WindowsPrintOutcome.Uncertain,
                            Error = exception.GetType().Name + ": " + exception.Message,
                            CompletedCopies = completed
                        };
                    }
                }
            }
            return new WindowsPrintResult { Outcome = WindowsPrintOutcome.Printed, Error = string.Empty, CompletedCopies = completed };
        }

        private static WindowsPrintResult Rejected(string error)
        {
            return new WindowsPrintResult { Outcome = WindowsPrintOutcome.ConfigurationRejected, Error = error, CompletedCopies = 0 };
        }

        /// <summary>
        /// Compares by template kind only, so Print loads one template per kind.
        /// </summary>
        private sealed class PrinterKindComparer : IEqualityComparer<WindowsPrinterCopy>
        {
            public bool Equals(WindowsPrinterCopy left, WindowsPrinterCopy right)
            {
                return left != null && right != null && left.TemplateKind == right.TemplateKind;
            }

            public int GetHashCode(WindowsPrinterCopy value)
            {
                return value == null ? 0 : value.TemplateKind.GetHashCode();
            }
        }

        /// <summary>
        /// Gives a rough page height in hundredths of an inch. It starts with two spare lines and
        /// counts each newline-separated piece as ceil(length / 25) lines, at least 1. It
        /// multiplies that count by a line height taken from the larger of body and type size, then
        /// adds the header height and margins.
        /// </summary>
        private static int EstimateHeight(ThermalReceiptModel model, ReceiptTemplateDefinition template, Margins margins)
        {
            int estimatedLines = 2;
            foreach (RenderedReceiptLine line in ExpandTemplate(model, template))
            {
                if (!string.IsNullOrWhiteSpace(line.Text))
                {
                    foreach (string wrapped in line.Text.Replace("\r", string.Empty).Split('\n'))
                    {
                        estimatedLines += Math.Max(1, (int)Math.Ceiling((wrapped ?? string.Empty).Length / 25.0));
                    }
                }
            }
            // Points become hundredths of an inch as size * 100 / 72, plus 3 for spacing, never
            // below 14. For example, body 11 and type 14 give ceil(19.44) + 3 = 23.
            int lineHeight = Math.Max(14, (int)Math.Ceiling(Math.Max(template.BodySize, template.TypeSize) * 100.0 / 72.0) + 3);
            int headerHeight = (int)Math.Ceiling(template.HeaderSize * 100.0 / 72.0);
            int contentHeight = estimatedLines * lineHeight + headerHeight;
            // For example, 12 lines * 23 + header 23 + margins 39 + 39 = 377, which lies inside
            // the 180..12000 clamp.
            return Math.Max(180, Math.Min(12000, contentHeight + margins.Top + margins.Bottom));
        }

        private static int MillimetersToHundredthsInch(float millimeters)
        {
            // For example, 10 mm gives 1000 / 25.4 = 39.37, which rounds to 39; negative results
            // become 0.
            return Math.Max(0, (int)Math.Round(millimeters * 100.0 / 25.4));
        }

        /// <summary>
        /// Picks fonts in this order: header, then type line, then bold item line, then regular
        /// body. All fonts are Tahoma at the template's point sizes, and y moves down as each line
        /// is drawn.
        /// </summary>
        private static void DrawReceipt(Graphics graphics, ThermalReceiptModel model, ReceiptTemplateDefinition template, int width)
        {
            graphics.Clear(Color.White);
            using (Font bodyFont = new Font("Tahoma", template.BodySize, FontStyle.Regular))
            using (Font bodyBold = new Font("Tahoma", template.BodySize, FontStyle.Bold))
            using (Font headerFont = new Font("Tahoma", template.HeaderSize, FontStyle.Bold))
            using (Font typeFont = new Font("Tahoma", template.TypeSize, template.TypeBold ? FontStyle.Bold : FontStyle.Regular))
            {
                float y = 0;
                foreach (RenderedReceiptLine line in ExpandTemplate(model, template))
                {
                    DrawWrapped(
                        graphics,
                        line.Text,
                        line.Header ? headerFont : line.Type ? typeFont : line.Bold ? bodyBold : bodyFont,
                        width,
                        ref y,
                        line.Right ? StringAlignment.Far : line.Center ? StringAlignment.Center : StringAlignment.Near);
                }
            }
        }

        /// <summary>
        /// One expanded output line with its style flags. Header and Type choose the font, and
        /// Right and Center choose alignment, with Right taking precedence.
        /// </summary>
        private sealed class RenderedReceiptLine
        {
            internal string Text;
            internal bool Center;
            internal bool Right;
            internal bool Bold;
            internal bool Header;
            internal bool Type;
        }

        private static IEnumerable<RenderedReceiptLine> ExpandTemplate(ThermalReceiptModel model, ReceiptTemplateDefinition template)
        {
            // Decided once for the whole template. If {{address}} appears anywhere, Replace does
            // not add the address to the phone value.
            bool templatePrintsAddress = template.Operations.Any(operation => (operation.Text ?? string.Empty).Contains("{{address}}"));
            for (int index = 0; index < template.Operations.Count; index++)
            {
                ReceiptTemplateOperation operation = template.Operations[index];
                // A run of consecutive item and detail operations forms one block, repeated for
                // each dish line. Two adjacent items elements therefore merge into one block, and
                // with no dish lines the block yields nothing.
                if (operation.Tag == "item" || operation.Tag == "detail")
                {
                    List<ReceiptTemplateOperation> itemOperations = new List<ReceiptTemplateOperation>();
                    while (index < template.Operations.Count &&
                        (template.Operations[index].Tag == "item" || template.Operations[index].Tag == "detail"))
                    {
                        itemOperations.Add(template.Operations[index]);
                        index++;
                    }
                    // Steps back one because the while loop stopped on the first non-item
                    // operation, which the for loop's increment would otherwise skip.
                    index--;
                    foreach (ThermalReceiptLine item in model.Lines)
                    {
                        foreach (ReceiptTemplateOperation itemOperation in itemOperations)
                        {
                            yield return new RenderedReceiptLine
                            {
                                Text = Replace(itemOperation.Text, model, item, templatePrintsAddress),
                                Center = itemOperation.Center,
                                Right = itemOperation.Right,
                                Bold = itemOperation.Tag == "item"
                            };
                        }
                    }
                    continue;
                }
                yield return new RenderedReceiptLine
                {
                    Text = operation.Tag == "separator"
                        ? new string(operation.Text[0], 32)
                        : Replace(operation.Text, model, null, templatePrintsAddress),
                    Center = operation.Center,
                    Right = operation.Right,
                    Bold = operation.Tag == "header",
                    Type = (operation.Text ?? string.Empty).Contains("{{type}}"),
                    Header = operation.Tag == "header"
                };
            }
        }

        private static string Replace(string text, ThermalReceiptModel model, ThermalReceiptLine item, bool templatePrintsAddress)
        {
            // When the template has no {{address}} placeholder, the address is added to {{phone}}
            // on a new line so it still prints.
            string phoneAndAddress = model.CustomerPhone;
            if (!templatePrintsAddress && !string.IsNullOrWhiteSpace(model.CustomerAddress))
            {
                phoneAndAddress = (phoneAndAddress ?? string.Empty) + Environment.NewLine + model.CustomerAddress;
            }
            var values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["header"] = model.Header,
                ["type"] = model.OrderType,
                ["table"] = model.Table,
                ["time"] = model.TimeText,
                ["date"] = model.DateTimeText,
                ["order_number"] = model.OrderNumber,
                ["customer"] = model.CustomerName,
                ["phone"] = phoneAndAddress,
                ["address"] = model.CustomerAddress,
                ["overall_note"] = model.OverallNote
            };
            // Item values exist only while expanding an item block; elsewhere item names resolve
            // to empty text in RegexReplace.
            if (item != null)
            {
                values["quantity"] = item.Quantity;
                values["name"] = item.Name;
                values["options"] = item.Options;
                values["notes"] = item.Notes;
            }
            return RegexReplace(text, values);
        }

        private static string RegexReplace(string text, Dictionary<string, string> values)
        {
            // Unknown names and null values both become empty strings, so no braces are left in
            // the output.
            return Regex.Replace(text ?? string.Empty, @"\{\{([a-z_]+)\}\}", match =>
            {
                return values.ContainsKey(match.Groups[1].Value) ? values[match.Groups[1].Value] ?? string.Empty : string.Empty;
            });
        }

        /// <summary>
        /// Draws one value, possibly spanning several lines, wrapped to width, then moves y down by
        /// its measured height plus 2.
        /// </summary>
        private static void DrawWrapped(Graphics graphics, string value, Font font, int width, ref float y, StringAlignment alignment)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            // The 100000 height makes the layout box effectively unbounded, so text is not cut at
            // the bottom.
            RectangleF bounds = new RectangleF(0, y, width, 100000);
            StringFormat format = new StringFormat
            {
                Alignment = alignment,
                LineAlignment = StringAlignment.Near,
                Trimming = StringTrimming.None
            };
            // Trim also removes leading and trailing newlines, so a multi-line value starts on its
            // first visible text.
            graphics.DrawString(value.Trim(), font, Brushes.Black, bounds, format);
            SizeF measured = graphics.MeasureString(value.Trim(), font, width, format);
            // Advances by at least one font line height, plus 2 units of spacing.
            y += Math.Max(font.GetHeight(graphics), measured.Height) + 2;
            format.Dispose();
        }
    }
}
