/*
 * Static helpers for a sync: reading text files beside the program and replacing them atomically,
 * escaping text and building GraphQL mutation text, matching dish names to SambaPOS products, and
 * reading ticket ids from responses. Products are a JArray of objects with name and groupCode that
 * callers pass in. RememberProductName grows that array, so later lookups in the same array see
 * the added names. ProductsNamed is the shared trimmed, case-insensitive name comparison behind
 * resolving, remembering and saved mappings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    // The rules that keep a sync from writing twice or guessing: safe GraphQL
    // text, exact product matches, ticket ids, and the small files beside the program.
    internal static class SyncSafety
    {
        internal static string ProductMappingsPath
        {
            // The path is built from Application.StartupPath, so the file sits beside the
            // executable whatever the working directory is.
            get { return Path.Combine(Application.StartupPath, "product-mappings.txt"); }
        }

        internal static string[] ReadLines(string path)
        {
            // A missing file reads as an empty array, so absent mappings mean no mappings.
            return File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8) : new string[0];
        }

        internal static void AtomicWriteLines(string path, IEnumerable<string> lines)
        {
            // Every line, the last one included, gets a trailing newline, and empty input writes
            // an empty file.
            AtomicWriteText(path, string.Concat(lines.Select(line => line + Environment.NewLine)), null);
        }

        // Writes a temporary file flushed to disk, then swaps it in; the replaced file is kept at backupPath when one is named.
        // A failed write removes its temporary file and rethrows.
        internal static void AtomicWriteText(string path, string text, string backupPath)
        {
            // The random suffix keeps two writers from sharing one temporary file.
            string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // UTF8Encoding(false) writes the text without a byte order mark.
                File.WriteAllText(temporary, text, new UTF8Encoding(false));
                // Flush(true) pushes the bytes to the disk before the swap, so the swap never
                // installs content that is still only buffered.
                using (FileStream stream = File.Open(temporary, FileMode.Open, FileAccess.Write, FileShare.Read))
                    stream.Flush(true);
                // File.Replace needs an existing target, hence File.Move for a first write.
                if (File.Exists(path)) File.Replace(temporary, path, backupPath, true);
                else File.Move(temporary, path);
            }
            catch
            {
                // Cleanup errors are swallowed so the caller sees the original exception.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
                throw;
            }
        }

        internal static string EscapeGraphQlString(string value)
        {
            // The backslash goes first; escaping it later would double the backslashes added for
            // quotes. For example, a"b becomes a\"b.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"")
                .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        // Exact when one product's trimmed name equals the dish name ignoring case;
        // among several, the one in the online menu group; otherwise ambiguous.
        internal static string ResolveProductName(JToken products, string dishName, string menuName, out bool exactMatch, out bool ambiguousMatch)
        {
            string wanted = (dishName ?? string.Empty).Trim();
            List<JToken> matches = ProductsNamed(products, wanted);
            // The group filter runs only for ties: two products named Cola in groups Drinks and
            // Online, with menuName Online, narrow to one.
            if (matches.Count > 1)
            {
                List<JToken> inMenu = matches.Where(product => string.Equals(Convert.ToString(product["groupCode"]).Trim(), (menuName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                if (inMenu.Count == 1) matches = inMenu;
            }
            exactMatch = matches.Count == 1;
            ambiguousMatch = matches.Count > 1;
            // Unless the match is exact, the trimmed dish name is returned, and the out flags tell
            // no match from several.
            return exactMatch ? Convert.ToString(matches[0]["name"]).Trim() : wanted;
        }

        internal static bool HasId(JToken data)
        {
            return !string.IsNullOrWhiteSpace(TicketId(data));
        }

        internal static string TicketId(JToken data)
        {
            JObject result = data as JObject;
            // A JSON null id counts as absent, and a numeric id 42 becomes "42".
            return result == null || result["id"] == null || result["id"].Type == JTokenType.Null ? null : Convert.ToString(result["id"], CultureInfo.InvariantCulture);
        }

        internal static bool TryNormalizePositiveIntegerId(string value, out string normalized)
        {
            long id;
            // NumberStyles.None rejects signs, separators and decimals, while leading zeros parse,
            // so " 007 " normalises to "7"; zero, negatives and values past long give null.
            normalized = long.TryParse((value ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0
                ? id.ToString(CultureInfo.InvariantCulture)
                : null;
            return normalized != null;
        }

        internal static string BuildTerminalTicketCommand(string ticketId, string terminalId, string commandName)
        {
            // Each value is escaped, so a quote in an id or name cannot end its literal early.
            return "mutation m{ticket:executeAutomationCommandForTerminalTicket(terminalId:\"" + EscapeGraphQlString(terminalId) +
                "\",name:\"" + EscapeGraphQlString(commandName) + "\",value:\"" + EscapeGraphQlString(ticketId) + "\"){id}}";
        }

        internal static string DineInCalculations(bool stripFees, decimal tips, decimal fees)
        {
            var calculations = new List<string>();
            // Zero amounts are left out, so no tip and no fees give "[]"; tips 2.5 and fees 1
            // without stripFees give a Tip and a Service Charge entry.
            if (tips != 0)
                calculations.Add("{name:\"Tip\",amount:" + tips.ToString(CultureInfo.InvariantCulture) + "}");
            if (!stripFees && fees != 0)
                calculations.Add("{name:\"Service Charge\",amount:" + fees.ToString(CultureInfo.InvariantCulture) + "}");
            return "[" + string.Join(",", calculations) + "]";
        }

        internal static void RememberProductName(JToken products, string productName, string menuName)
        {
            JArray list = products as JArray;
            // A name is added only when absent, so repeated calls add no duplicates, and a
            // non-array input is ignored.
            if (list != null && ProductsNamed(list, productName).Count == 0)
                list.Add(new JObject { ["name"] = productName.Trim(), ["groupCode"] = menuName ?? string.Empty });
        }

        // True only when SambaPOS rejected the product because this very product already exists.
        internal static bool TryConfirmExistingProductFromResolver(string errorMessage, string productName, out string confirmedName)
        {
            // The lazy group stops at the first closing quote before already exists, and the name
            // taken from the message must equal productName after trimming, ignoring case.
            Match match = Regex.Match(errorMessage ?? string.Empty, "product named \"(.+?)\" already exists", RegexOptions.IgnoreCase);
            confirmedName = match.Success && string.Equals(match.Groups[1].Value.Trim(), (productName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                ? match.Groups[1].Value.Trim()
                : null;
            return confirmedName != null;
        }

        // An operator-approved "online name|SambaPOS product" line, used only when that product is in the list.
        internal static bool TryResolveSavedProductMapping(JToken products, string onlineName, out string productName)
        {
            // Lines without exactly one '|' are skipped. LastOrDefault lets the last line whose
            // target product exists win, and the file is re-read on every call.
            productName = ReadLines(ProductMappingsPath)
                .Select(line => line.Split('|'))
                .Where(pair => pair.Length == 2 && string.Equals(pair[0].Trim(), (onlineName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(pair => ProductsNamed(products, pair[1].Trim()).Select(product => Convert.ToString(product["name"]).Trim()).FirstOrDefault())
                .LastOrDefault(name => name != null);
            return productName != null;
        }

        private static List<JToken> ProductsNamed(JToken products, string name)
        {
            // A non-array input counts as empty and non-object entries are skipped; an entry
            // without a name compares as an empty string.
            return (products as JArray ?? new JArray())
                .Where(product => product is JObject && string.Equals(Convert.ToString(product["name"]).Trim(), (name ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }
}
