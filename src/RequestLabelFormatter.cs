/*
 * Turns modifier labels and option text into printed request lines, dropping a label when it
 * matches a skip keyword from the registry or from a built-in default list. Text goes through
 * Clean before any comparison, and keywords are normalized the same way as labels. An editor
 * dialog for the receipt and kitchen templates sits alongside. It loads a template file or its
 * default, stamps the order-type size and bold choice onto the root element, and saves only after
 * ReceiptTemplateStore accepts the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SambaPOSExt
{
    public static class RequestLabelFormatter
    {
        /// <summary>
        /// Registry value under HKEY_LOCAL_MACHINE\Software\CloudSync\1.0 that replaces the
        /// defaults; its text is split the same way as DefaultKeywordText.
        /// </summary>
        public const string RegistryValueName = "Request Label Skip Keywords";
        /// <summary>
        /// Used when the registry value is missing, blank or unreadable. The CRLF separators make
        /// ParseKeywords yield one keyword per line.
        /// </summary>
        public const string DefaultKeywordText = "Choice of Meat\r\nChoice of Meats\r\nChose of\r\nSpicy Level\r\nSpice Level\r\nHot Level\r\nExtra\r\nExtras\r\nExta\r\nNo";

        /// <summary>
        /// Any registry failure is swallowed and treated as no value, so the defaults apply. The
        /// registry is read on every call, including each RequestValue or RequestLine call made
        /// without a keyword list.
        /// </summary>
        public static IReadOnlyList<string> LoadConfiguredKeywords()
        {
            var value = string.Empty;
            try
            {
                using (var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software"))
                using (var cloudSync = root == null ? null : root.OpenSubKey("CloudSync"))
                using (var registryKey = cloudSync == null ? null : cloudSync.OpenSubKey("1.0"))
                    value = registryKey == null ? string.Empty : Convert.ToString(registryKey.GetValue(RegistryValueName, string.Empty));
            }
            catch { }

            return ParseKeywords(string.IsNullOrWhiteSpace(value) ? DefaultKeywordText : value);
        }

        /// <summary>
        /// Splits on CR, LF, comma and semicolon, then trims each part and strips trailing colons
        /// and dashes. Drops blanks and removes case-insensitive duplicates, keeping the first.
        /// Orders longest first: 'Extra:; extras,Spicy Level' gives 'Spicy Level', 'extras',
        /// 'Extra'.
        /// </summary>
        public static IReadOnlyList<string> ParseKeywords(string text)
        {
            return (text ?? string.Empty).Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Trim().TrimEnd(':', '-', '–', '—'))
                .Where(value => value.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(value => value.Length).ToList();
        }

        /// <summary>
        /// A label that is empty after cleaning, or that a keyword matches, is dropped and only the
        /// option is returned. With the defaults, label 'Spicy Level -' with option 'Hot' gives
        /// 'Hot', while 'Sauce:' with 'Mild' gives 'Sauce: Mild'.
        /// </summary>
        public static string RequestValue(string label, string option, IEnumerable<string> keywords = null)
        {
            var cleanOption = Clean(option);
            // Trailing separators are stripped, so 'Sauce:' and 'Sauce -' both become 'Sauce'
            // before matching and before ': ' is added back.
            var cleanLabel = Clean(label).TrimEnd(':', '-', '–', '—').Trim();
            return cleanLabel.Length == 0 || ShouldSkipLabel(cleanLabel, keywords ?? LoadConfiguredKeywords()) ? cleanOption : cleanLabel + ": " + cleanOption;
        }

        /// <summary>
        /// Returns an empty string when the request has no text. Otherwise returns a dash bullet
        /// with an optional quantity suffix: label 'Size', option 'Large', quantity '2' give '-
        /// Size: Large x2', and a blank quantity adds nothing.
        /// </summary>
        public static string RequestLine(string label, string option, string quantity, IEnumerable<string> keywords = null)
        {
            var value = RequestValue(label, option, keywords);
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var cleanQuantity = Clean(quantity);
            return "- " + value + (cleanQuantity.Length == 0 ? string.Empty : " x" + cleanQuantity);
        }

        /// <summary>
        /// Turns &lt;br&gt;, &lt;br/&gt; and &lt;br /&gt; tags in any case into spaces, then
        /// collapses each whitespace run, line breaks included, to one space and trims.
        /// 'Extra&lt;BR/&gt;  cheese\n' becomes 'Extra cheese'. Null or whitespace-only input
        /// returns an empty string.
        /// </summary>
        public static string Clean(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return Regex.Replace(Regex.Replace(value, @"<br\s*/?>", " ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), @"\s+", " ", RegexOptions.CultureInvariant).Trim();
        }

        /// <summary>
        /// Makes a value carry the label exactly once. If the cleaned value already starts with the
        /// label or an accepted label, in any case and with an optional colon, that prefix is
        /// removed before label + ': ' is added. With label 'Phone' and accepted 'Tel', 'tel: 555
        /// 0100' becomes 'Phone: 555 0100'. An empty value, or one holding only the prefix, returns
        /// an empty string.
        /// </summary>
        public static string Labeled(string label, string value, params string[] acceptedLabels)
        {
            var result = Clean(value);
            if (result.Length == 0) return string.Empty;
            // Longer candidates are tried first, and only the first match is removed. With 'Phone'
            // and 'Phone Number', trying 'Phone' first would leave 'Number: 1' from 'Phone Number:
            // 1'.
            foreach (var candidate in new[] { label }.Concat(acceptedLabels ?? new string[0]).Where(item => !string.IsNullOrWhiteSpace(item)).OrderByDescending(item => item.Length))
            {
                // The candidate is escaped, so characters such as '.' or '(' in a label match
                // literally.
                var match = Regex.Match(result, "^" + Regex.Escape(candidate.Trim()) + @"\s*:?\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (match.Success)
                {
                    result = result.Substring(match.Length).Trim();
                    break;
                }
            }
            return result.Length == 0 ? string.Empty : label + ": " + result;
        }

        /// <summary>
        /// A keyword matches when it equals the label ignoring case, or when the label starts with
        /// it and the next character is whitespace, a colon or a dash. With keyword 'No', 'No
        /// onions' is skipped but 'Notes' is kept, because 't' follows.
        /// </summary>
        private static bool ShouldSkipLabel(string label, IEnumerable<string> keywords)
        {
            foreach (var raw in keywords ?? Enumerable.Empty<string>())
            {
                // Keywords are normalized like labels, so a stored 'Extra:' still matches the
                // label 'Extra'.
                var keyword = Clean(raw).TrimEnd(':', '-', '–', '—').Trim();
                if (keyword.Length == 0) continue;
                if (string.Equals(label, keyword, StringComparison.OrdinalIgnoreCase)) return true;
                if (label.Length > keyword.Length && label.StartsWith(keyword, StringComparison.OrdinalIgnoreCase)) {
                    var separator = label[keyword.Length];
                    if (char.IsWhiteSpace(separator) || separator == ':' || separator == '-' || separator == '–' || separator == '—') return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Dialog for editing the receipt and kitchen template files. kind tracks which template is
    /// shown. The size and bold controls are filled from the parsed template on load and written
    /// back as root attributes on save.
    /// </summary>
    internal sealed class TemplateEditorForm : System.Windows.Forms.Form
    {
        private readonly string startupPath;
        private readonly System.Windows.Forms.ComboBox selector;
        private readonly System.Windows.Forms.TextBox sourceBox;
        private readonly System.Windows.Forms.CheckBox typeBold;
        private readonly System.Windows.Forms.NumericUpDown typeSize;
        private string originalSource;
        private ThermalTemplateKind kind;

        internal TemplateEditorForm(string startupPath)
        {
            this.startupPath = startupPath;
            Text = "Windows Receipt Templates";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            MinimumSize = new System.Drawing.Size(760, 560);
            ClientSize = new System.Drawing.Size(820, 620);

            var guidance = new System.Windows.Forms.Label
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 92,
                Text = "Order type controls apply to DINE-IN, PICKUP and DELIVERY. Set header-size/body-size in points. Set top-margin-mm and bottom-margin-mm to 10; left-margin-mm/right-margin-mm compensate for printer clipping. Safe template language: <thermal-template> with header, line, separator and items. Placeholders are {{header}}, {{type}}, {{table}}, {{time}}, {{date}}, {{order_number}}, {{customer}}, {{phone}}, {{quantity}}, {{name}}, {{options}}, {{notes}}, {{overall_note}}. Item placeholders belong inside <item>/<detail>. Only constrained XML/settings are accepted; HTML and scripts are never executed.",
                Padding = new System.Windows.Forms.Padding(8)
            };
            selector = new System.Windows.Forms.ComboBox { Dock = System.Windows.Forms.DockStyle.Top, DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Height = 30 };
            selector.Items.Add("Receipt template"); selector.Items.Add("Kitchen template");
            // The index is cast straight to ThermalTemplateKind, so the item order must match that
            // enum's values.
            selector.SelectedIndexChanged += delegate { if (selector.SelectedIndex >= 0) LoadSelected((ThermalTemplateKind)selector.SelectedIndex); };
            var typePanel = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, Height = 38, Padding = new System.Windows.Forms.Padding(8, 5, 8, 3), FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight };
            typePanel.Controls.Add(new System.Windows.Forms.Label { Text = "Order type size:", AutoSize = true, Margin = new System.Windows.Forms.Padding(0, 5, 5, 0) });
            // Limited to 6–24 points in half-point steps; LoadTypeControls clamps values read from
            // a template into this range.
            typeSize = new System.Windows.Forms.NumericUpDown { Minimum = 6, Maximum = 24, DecimalPlaces = 1, Increment = .5m, Value = 14, Width = 65 };
            typeBold = new System.Windows.Forms.CheckBox { Text = "Bold", Checked = true, AutoSize = true, Margin = new System.Windows.Forms.Padding(15, 4, 0, 0) };
            typePanel.Controls.Add(typeSize);
            typePanel.Controls.Add(typeBold);
            sourceBox = new System.Windows.Forms.TextBox { Multiline = true, ScrollBars = System.Windows.Forms.ScrollBars.Both, AcceptsTab = true, WordWrap = false, Dock = System.Windows.Forms.DockStyle.Fill, Font = new System.Drawing.Font("Consolas", 10F) };
            var bottom = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 44, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft, Padding = new System.Windows.Forms.Padding(8) };
            var save = new System.Windows.Forms.Button { Text = "Save", Width = 90, DialogResult = System.Windows.Forms.DialogResult.None }; var cancel = new System.Windows.Forms.Button { Text = "Cancel", Width = 90, DialogResult = System.Windows.Forms.DialogResult.Cancel }; var reset = new System.Windows.Forms.Button { Text = "Reset", Width = 90 };
            // Reset only replaces the editor text and controls with the default template; nothing
            // is written until Save.
            save.Click += Save_Click; reset.Click += delegate { sourceBox.Text = ReceiptTemplateStore.DefaultTemplate(kind); LoadTypeControls(sourceBox.Text); };
            bottom.Controls.Add(cancel); bottom.Controls.Add(save); bottom.Controls.Add(reset);
            // Docked controls are laid out from the last added back to the first. So guidance sits
            // at the very top, then the selector and type panel, the button bar sits at the
            // bottom, and the text box fills what remains.
            Controls.Add(sourceBox); Controls.Add(bottom); Controls.Add(typePanel); Controls.Add(selector); Controls.Add(guidance);
            // Setting SelectedIndex raises SelectedIndexChanged, which loads the receipt template
            // before the form is shown.
            CancelButton = cancel; selector.SelectedIndex = (int)ThermalTemplateKind.Receipt; UiStyle.Apply(this);
        }

        private void LoadSelected(ThermalTemplateKind selected)
        {
            kind = selected;
            var path = ReceiptTemplateStore.PathFor(startupPath, kind);
            try
            {
                // A template with no file yet opens as its default text.
                originalSource = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8) : ReceiptTemplateStore.DefaultTemplate(kind);
                sourceBox.Text = originalSource;
                LoadTypeControls(originalSource);
            }
            catch (Exception exception)
            {
                System.Windows.Forms.MessageBox.Show(this, "Template could not be loaded: " + exception.Message, "Template load failed", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                // After a load failure, the editor shows the default template while the size and
                // bold controls keep their previous values.
                sourceBox.Text = ReceiptTemplateStore.DefaultTemplate(kind);
            }
        }

        private void Save_Click(object sender, EventArgs e)
        {
            string updated;
            try
            {
                // XmlResolver is null, so no external entity or DTD is fetched while parsing.
                // Malformed XML ends in the warning below with nothing written.
                var updatedXml = new System.Xml.XmlDocument { XmlResolver = null };
                updatedXml.LoadXml(sourceBox.Text);
                // Invariant culture keeps the decimal point a dot, e.g. 14.5, whatever the
                // machine's regional settings.
                updatedXml.DocumentElement.SetAttribute("type-size", typeSize.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                updatedXml.DocumentElement.SetAttribute("type-bold", typeBold.Checked ? "true" : "false");
                // OuterXml is the re-serialized document, so indentation and other formatting of
                // the typed text may not survive.
                updated = updatedXml.OuterXml;
            }
            catch (Exception exception)
            {
                System.Windows.Forms.MessageBox.Show(this, "The template could not be updated.\r\n\r\n" + exception.Message, "Invalid template", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            ReceiptTemplateDefinition definition; string error;
            // ReceiptTemplateStore must accept the stamped text before anything is written, so a
            // rejected edit leaves the current file in place.
            if (!ReceiptTemplateStore.TryParse(updated, out definition, out error))
            {
                System.Windows.Forms.MessageBox.Show(this, "The template was rejected and the last valid file was kept.\r\n\r\n" + error, "Invalid template", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            if (!ReceiptTemplateStore.TrySaveAtomic(ReceiptTemplateStore.PathFor(startupPath, kind), updated, out error))
            {
                System.Windows.Forms.MessageBox.Show(this, error, "Template not saved", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }
            // The editor then shows exactly the text that was written.
            sourceBox.Text = updated; originalSource = updated;
            System.Windows.Forms.MessageBox.Show(this, "Template saved safely.", "Templates", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        private void LoadTypeControls(string source)
        {
            ReceiptTemplateDefinition definition; string error;
            // Text that does not parse leaves both controls unchanged.
            if (!ReceiptTemplateStore.TryParse(source, out definition, out error)) return;
            // Clamped to the control's range because assigning an out-of-range Value throws: a
            // template size of 30 shows as 24, and 4 shows as 6.
            typeSize.Value = Math.Max(typeSize.Minimum, Math.Min(typeSize.Maximum, (decimal)definition.TypeSize));
            typeBold.Checked = definition.TypeBold;
        }
    }
}
