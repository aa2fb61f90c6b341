/*
 * Resolves a requested table name to one entity name by comparing normalized forms: trimmed, inner
 * whitespace collapsed to one space, lower case. If no entity matches, the last alias whose input
 * matches supplies an entity name to compare instead. One distinct hit gives Matched; several give
 * Ambiguous and none gives NotFound, both with a Manual Assign hint. RememberAlias keeps one alias
 * per normalized input for later Resolve calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SambaPOSExt
{
    // Matches a requested table to a SambaPOS table entity without guessing:
    // the same normalized name, or an alias the operator confirmed before.
    internal static class TableMatcher
    {
        internal static string Normalize(string table)
        {
            // For example "  Table   5 " becomes "table 5"; null counts as empty.
            return Regex.Replace((table ?? string.Empty).Trim(), @"\s+", " ").ToLowerInvariant();
        }

        internal static string ExactKey(string table)
        {
            return Normalize(table);
        }

        internal static TableMatchResult Resolve(string requested, IEnumerable<string> entities, IEnumerable<TableAlias> aliases)
        {
            string key = Normalize(requested);
            if (key.Length == 0)
                return TableMatchResult.NotFound("The order names no table; use Manual Assign.");
            List<string> tables = (entities ?? Enumerable.Empty<string>()).Where(entity => !string.IsNullOrWhiteSpace(entity)).ToList();
            // Distinct is ordinal, so "Table 5" and "table 5" both stay and make the result
            // Ambiguous.
            List<string> matches = tables.Where(entity => Normalize(entity) == key).Distinct(StringComparer.Ordinal).ToList();
            if (matches.Count == 0)
            {
                // The last alias for this input wins; if its entity is no longer listed, matches
                // stays empty and the result is NotFound.
                TableAlias alias = (aliases ?? Enumerable.Empty<TableAlias>()).LastOrDefault(candidate => Normalize(candidate.Input) == key);
                if (alias != null)
                    matches = tables.Where(entity => Normalize(entity) == Normalize(alias.Entity)).Distinct(StringComparer.Ordinal).ToList();
            }
            if (matches.Count == 1)
                return new TableMatchResult { Kind = TableMatchKind.Matched, Entity = matches[0], Reason = string.Empty };
            if (matches.Count > 1)
                return new TableMatchResult { Kind = TableMatchKind.Ambiguous, Entity = string.Empty, Reason = "Table \"" + requested + "\" matches several SambaPOS tables: " + string.Join(", ", matches) + "; use Manual Assign." };
            return TableMatchResult.NotFound("Table \"" + requested + "\" is not a SambaPOS table; use Manual Assign.");
        }

        internal static void RememberAlias(List<TableAlias> aliases, string input, string entity)
        {
            // Skips an alias that maps a name to itself, since Resolve already matches that
            // directly.
            if (aliases == null || string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(entity) || Normalize(input) == Normalize(entity))
                return;
            aliases.RemoveAll(alias => Normalize(alias.Input) == Normalize(input));
            aliases.Add(new TableAlias { Input = input.Trim(), Entity = entity.Trim() });
        }
    }
}
