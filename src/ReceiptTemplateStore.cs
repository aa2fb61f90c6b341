/*
 * Loads, validates and saves the XML print templates used for receipt and kitchen printing.
 * TryLoad reads the file for the given kind from the startup folder, or uses the built-in default
 * when that file is absent, and passes the text to TryParse. TryParse accepts only a closed set of
 * root settings, child elements and placeholder names, and turns each accepted element into a
 * ReceiptTemplateOperation in document order. Any violation becomes a false result with a message
 * instead of an exception. TrySaveAtomic runs the same validation first, so it never writes text
 * that TryParse rejects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace SambaPOSExt
{
    public static class ReceiptTemplateStore
    {
        /// <summary>
        /// This limit is checked against the UTF-8 byte count, not the character count, before any
        /// XML parsing.
        /// </summary>
        private const int MaxTemplateBytes = 32768;
        /// <summary>
        /// Matches only lower-case letters and underscores between double braces. The renderer
        /// substitutes with the same pattern, so any name accepted here is one it can replace.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(@"\{\{([a-z_]+)\}\}", RegexOptions.CultureInvariant);
        /// <summary>
        /// Placeholders allowed in header and line elements; item placeholders are rejected there.
        /// </summary>
        private static readonly HashSet<string> ScalarNames = new HashSet<string>(new[] { "header", "type", "table", "time", "date", "order_number", "customer", "phone", "address", "overall_note" }, StringComparer.Ordinal);
        /// <summary>
        /// Placeholders allowed only inside items, where they are filled once per dish line.
        /// </summary>
        private static readonly HashSet<string> ItemNames = new HashSet<string>(new[] { "quantity", "name", "options", "notes" }, StringComparer.Ordinal);

        /// <summary>
        /// Built-in layout used when no file exists. Only the body size differs between kinds: 12
        /// for Kitchen and 11 otherwise.
        /// </summary>
        public static string DefaultTemplate(ThermalTemplateKind kind)
        {
            return "<thermal-template header-size=\"16\" body-size=\"" + (kind == ThermalTemplateKind.Kitchen ? "12" : "11") + "\" type-size=\"14\" type-bold=\"true\" top-margin-mm=\"10\" bottom-margin-mm=\"10\" left-margin-mm=\"5\" right-margin-mm=\"5\" header-align=\"center\" body-align=\"left\" separator=\"-\">" +
                "<header>{{header}}</header><line>{{type}}</line><line>{{table}} {{time}}</line><line>{{date}}</line><line>{{customer}}</line><line>{{phone}}</line><line>{{address}}</line>" +
                "<separator/><items><item>{{quantity}} x {{name}}</item><detail>{{options}}</detail><detail>{{notes}}</detail></items><separator/><line>{{overall_note}}</line></thermal-template>";
        }

        /// <summary>
        /// Any kind other than Receipt maps to the kitchen file name.
        /// </summary>
        public static string PathFor(string startupPath, ThermalTemplateKind kind)
        {
            return Path.Combine(startupPath, kind == ThermalTemplateKind.Receipt ? "receipt-template.html" : "kitchen-template.html");
        }

        /// <summary>
        /// A read failure is returned as an error instead of falling back to the default, so an
        /// unreadable custom file is not silently replaced by the built-in layout.
        /// </summary>
        public static bool TryLoad(string startupPath, ThermalTemplateKind kind, out ReceiptTemplateDefinition definition, out string error)
        {
            var file = PathFor(startupPath, kind);
            string source;
            try
            {
                source = File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : DefaultTemplate(kind);
            }
            catch (Exception exception)
            {
                definition = null;
                error = "Template could not be read: " + exception.Message;
                return false;
            }
            return TryParse(source, out definition, out error);
        }

        public static bool TryParse(string source, out ReceiptTemplateDefinition definition, out string error)
        {
            definition = null;
            error = string.Empty;
            // Whitespace-only text and anything over 32768 UTF-8 bytes are rejected before
            // XmlDocument sees them.
            if (string.IsNullOrWhiteSpace(source) || Encoding.UTF8.GetByteCount(source) > MaxTemplateBytes)
            {
                error = "Template is empty or exceeds 32 KB.";
                return false;
            }

            try
            {
                // With no resolver, the parser does not fetch external entities or DTDs that the
                // template references.
                var xml = new XmlDocument { XmlResolver = null };
                xml.LoadXml(source);
                var root = xml.DocumentElement;
                if (root == null || root.Name != "thermal-template") throw new InvalidDataException("Root must be <thermal-template>.");

                // Each setting takes its fallback when the attribute is absent, and the fallback
                // text goes through the same parse and range check. These fallbacks (for example
                // header 13 and body 9) differ from DefaultTemplate, which sets every attribute
                // explicitly.
                var parsed = new ReceiptTemplateDefinition
                {
                    HeaderSize = AttributeSize(root, "header-size", 13),
                    BodySize = AttributeSize(root, "body-size", 9),
                    TypeSize = AttributeSize(root, "type-size", 14),
                    TypeBold = AttributeBoolean(root, "type-bold", true),
                    TopMarginMm = AttributeMillimeters(root, "top-margin-mm", 10),
                    BottomMarginMm = AttributeMillimeters(root, "bottom-margin-mm", 10),
                    LeftMarginMm = AttributeMillimeters(root, "left-margin-mm", 5),
                    RightMarginMm = AttributeMillimeters(root, "right-margin-mm", 5),
                    Separator = AttributeText(root, "separator", "-"),
                    BodyCenter = Alignment(AttributeText(root, "body-align", "left"))
                };
                // ExpandTemplate later draws only the first separator character, repeated 32
                // times. For example, "=-" prints as 32 "=" characters.
                if (string.IsNullOrWhiteSpace(parsed.Separator) || parsed.Separator.Length > 4 || parsed.Separator.Any(char.IsWhiteSpace)) throw new InvalidDataException("separator must be one to four non-space characters.");
                var headerAlignment = AttributeText(root, "header-align", "center");
                // Unlike body-align, header-align also accepts right.
                if (!string.Equals(headerAlignment, "left", StringComparison.OrdinalIgnoreCase) && !string.Equals(headerAlignment, "center", StringComparison.OrdinalIgnoreCase) && !string.Equals(headerAlignment, "right", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("header-align must be left, center, or right.");
                // Any root attribute not read above, including a misspelled one, fails the whole
                // template instead of being ignored.
                foreach (XmlAttribute attribute in root.Attributes)
                {
                    if (attribute.Name != "header-size" && attribute.Name != "body-size" && attribute.Name != "type-size" && attribute.Name != "type-bold" && attribute.Name != "header-align" && attribute.Name != "body-align" && attribute.Name != "separator" && attribute.Name != "top-margin-mm" && attribute.Name != "bottom-margin-mm" && attribute.Name != "left-margin-mm" && attribute.Name != "right-margin-mm")
                        throw new InvalidDataException("Unsupported template setting: " + attribute.Name);
                }

                foreach (XmlNode node in root.ChildNodes)
                {
                    // Whitespace and comments are skipped. Bare text, CDATA or processing
                    // instructions directly under the root fail the element check below.
                    if (node.NodeType == XmlNodeType.Whitespace || node.NodeType == XmlNodeType.Comment) continue;
                    var element = node as XmlElement;
                    if (element == null) throw new InvalidDataException("Only template elements are allowed.");
                    if (element.Name == "items")
                    {
                        // Each item or detail becomes one operation, kept in sequence. The
                        // renderer repeats that run of operations once per dish line.
                        foreach (XmlNode itemNode in element.ChildNodes)
                        {
                            if (itemNode.NodeType == XmlNodeType.Whitespace || itemNode.NodeType == XmlNodeType.Comment) continue;
                            var itemElement = itemNode as XmlElement;
                            if (itemElement == null || (itemElement.Name != "item" && itemElement.Name != "detail")) throw new InvalidDataException("items only permits item and detail.");
                            // Item and detail take no attributes, so their alignment always comes
                            // from body-align and they are never right-aligned.
                            EnsureNoAttributes(itemElement);
                            EnsureTextOnly(itemElement);
                            var itemText = itemElement.InnerText;
                            // Only item placeholders are allowed here, so {{header}} inside an
                            // item is rejected.
                            ValidatePlaceholders(itemText, ItemNames);
                            parsed.Operations.Add(new ReceiptTemplateOperation { Tag = itemElement.Name, Text = itemText, Center = parsed.BodyCenter });
                        }
                        continue;
                    }
                    if (element.Name != "header" && element.Name != "line" && element.Name != "separator") throw new InvalidDataException("Unsupported template element: " + element.Name);
                    if (element.Name == "separator")
                    {
                        EnsureNoAttributes(element);
                        EnsureTextOnly(element);
                        // The element itself must be empty; the operation stores the root
                        // separator setting as its text.
                        if (!string.IsNullOrEmpty(element.InnerText)) throw new InvalidDataException("separator cannot contain text.");
                        parsed.Operations.Add(new ReceiptTemplateOperation { Tag = "separator", Text = parsed.Separator, Center = false });
                        continue;
                    }
                    // Header and line elements accept only align. It overrides the default, which
                    // is header-align for header and body-align for line.
                    foreach (XmlAttribute attribute in element.Attributes)
                        if (attribute.Name != "align") throw new InvalidDataException("Unsupported element setting: " + attribute.Name);
                    var align = AttributeText(element, "align", element.Name == "header" ? headerAlignment : (parsed.BodyCenter ? "center" : "left"));
                    if (!string.Equals(align, "left", StringComparison.OrdinalIgnoreCase) && !string.Equals(align, "center", StringComparison.OrdinalIgnoreCase) && !string.Equals(align, "right", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("align must be left, center, or right.");
                    EnsureTextOnly(element);
                    // Text is stored with its placeholders intact; substitution happens only at
                    // render time.
                    ValidatePlaceholders(element.InnerText, ScalarNames);
                    parsed.Operations.Add(new ReceiptTemplateOperation { Tag = element.Name, Text = element.InnerText, Center = string.Equals(align, "center", StringComparison.OrdinalIgnoreCase), Right = string.Equals(align, "right", StringComparison.OrdinalIgnoreCase) });
                }
                // A root with only settings, comments or an empty items element is rejected.
                if (parsed.Operations.Count == 0) throw new InvalidDataException("Template contains no printable operations.");
                definition = parsed;
                return true;
            }
            catch (Exception exception)
            {
                // XmlException and every InvalidDataException message above surface here as the
                // error text, and definition stays null on each failure.
                error = exception.Message;
                return false;
            }
        }

        public static bool TrySaveAtomic(string path, string source, out string error)
        {
            ReceiptTemplateDefinition ignored;
            // The parsed definition is discarded; parsing only decides whether the write happens.
            if (!TryParse(source, out ignored, out error)) return false;
            var directory = Path.GetDirectoryName(path);
            try
            {
                // Creates the parent folder if it is missing, then hands the text to
                // SyncSafety.AtomicWriteText.
                Directory.CreateDirectory(directory);
                SyncSafety.AtomicWriteText(path, source, null);
                return true;
            }
            catch (Exception exception)
            {
                error = "Template was not saved: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Works in two passes: every well-formed placeholder must be in the allowed set, and after
        /// those are removed any leftover double braces mean a malformed one. For example,
        /// "{{Name}}" and "{{ name }}" do not match the pattern, so they remain and are reported as
        /// malformed.
        /// </summary>
        private static void ValidatePlaceholders(string text, HashSet<string> allowed)
        {
            foreach (Match match in Placeholder.Matches(text ?? string.Empty))
                if (!allowed.Contains(match.Groups[1].Value)) throw new InvalidDataException("Unsupported placeholder: " + match.Groups[1].Value);
            var stripped = Placeholder.Replace(text ?? string.Empty, string.Empty);
            if (stripped.Contains("{{") || stripped.Contains("}}")) throw new InvalidDataException("Malformed placeholder.");
        }

        /// <summary>
        /// Sizes are in points and must fall between 6 and 24, so "5" or "abc" throws. Parsing uses
        /// the invariant culture, so "10.5" works and "10,5" fails on any machine locale.
        /// </summary>
        private static float AttributeSize(XmlElement element, string name, float fallback)
        {
            float value;
            if (!float.TryParse(AttributeText(element, name, fallback.ToString(CultureInfo.InvariantCulture)), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value < 6 || value > 24)
                throw new InvalidDataException(name + " must be between 6 and 24.");
            return value;
        }

        /// <summary>
        /// Same parsing as AttributeSize, with a range of 0 to 20 millimetres.
        /// </summary>
        private static float AttributeMillimeters(XmlElement element, string name, float fallback)
        {
            float value;
            if (!float.TryParse(AttributeText(element, name, fallback.ToString(CultureInfo.InvariantCulture)), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value < 0 || value > 20)
                throw new InvalidDataException(name + " must be between 0 and 20.");
            return value;
        }

        private static bool AttributeBoolean(XmlElement element, string name, bool fallback)
        {
            bool value;
            // bool.TryParse accepts true and false in any letter case, but not 1, 0, yes or no.
            if (!bool.TryParse(AttributeText(element, name, fallback ? "true" : "false"), out value)) throw new InvalidDataException(name + " must be true or false.");
            return value;
        }

        private static string AttributeText(XmlElement element, string name, string fallback)
        {
            var attribute = element.Attributes[name];
            // Returned values are trimmed, so an align value of " center " is accepted.
            return attribute == null ? fallback : attribute.Value.Trim();
        }

        /// <summary>
        /// Maps body-align to the BodyCenter flag; right is not a valid body alignment.
        /// </summary>
        private static bool Alignment(string value)
        {
            if (string.Equals(value, "center", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(value, "left", StringComparison.OrdinalIgnoreCase)) return false;
            throw new InvalidDataException("body-align must be left or center.");
        }

        private static void EnsureNoAttributes(XmlElement element)
        {
            if (element.Attributes.Count > 0) throw new InvalidDataException(element.Name + " does not accept settings.");
        }

        /// <summary>
        /// Child elements and comments inside a text element are rejected, so InnerText is exactly
        /// the element's own text and CDATA.
        /// </summary>
        private static void EnsureTextOnly(XmlElement element)
        {
            foreach (XmlNode node in element.ChildNodes)
                if (node.NodeType != XmlNodeType.Text && node.NodeType != XmlNodeType.CDATA && node.NodeType != XmlNodeType.Whitespace)
                    throw new InvalidDataException(element.Name + " may contain text only.");
        }
    }
}
