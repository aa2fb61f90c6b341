using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SambaPOSExt.Tests
{
    [Collection("Program")]
    public class SambaConnectionTests
    {
        [Fact]
        public void ResolveProductNameIsExactAmbiguousOrNone()
        {
            // "Soup" is duplicated as " soup " in another group, and "Rice"/"rice" sit only in
            // groups A and B, so the calls below cover a match inside the requested group, a match
            // across other groups and no match at all.
            JArray products = JArray.Parse("[{name:'Pad Thai',groupCode:'Online'},{name:'Soup',groupCode:'Online'},{name:' soup ',groupCode:'Drinks'},{name:'Rice',groupCode:'A'},{name:'rice',groupCode:'B'}]");
            bool exact, ambiguous;
            // The input is padded and lower-case, yet the stored spelling comes back, so matching
            // trims and ignores case.
            Assert.Equal("Pad Thai", SyncSafety.ResolveProductName(products, " pad thai", "Online", out exact, out ambiguous));
            Assert.True(exact && !ambiguous);
            // The padded " soup " under Drinks does not make this ambiguous, because the Online
            // entry alone is taken as exact.
            Assert.Equal("Soup", SyncSafety.ResolveProductName(products, "Soup", "Online", out exact, out ambiguous));
            Assert.True(exact && !ambiguous);
            // Neither rice entry is in Online, and both match once case is ignored, so the result
            // is ambiguous rather than exact.
            SyncSafety.ResolveProductName(products, "Rice", "Online", out exact, out ambiguous);
            Assert.True(!exact && ambiguous);
            // With no match, the input name comes back unchanged and both flags are false.
            Assert.Equal("Noodles", SyncSafety.ResolveProductName(products, "Noodles", "Online", out exact, out ambiguous));
            Assert.False(exact || ambiguous);
        }

        [Fact]
        public void SyncSafetyRulesForRejectionsIdsAndCalculations()
        {
            string confirmed;
            // The quoted name is compared trimmed and without case, and the spelling from the
            // message is returned.
            Assert.True(SyncSafety.TryConfirmExistingProductFromResolver("A product named \"Pad Thai\" already exists.", "pad thai ", out confirmed));
            Assert.Equal("Pad Thai", confirmed);
            // Inner whitespace is not collapsed, so a double space makes the names differ.
            Assert.False(SyncSafety.TryConfirmExistingProductFromResolver("A product named \"Pad Thai\" already exists.", "Pad  Thai", out confirmed));
            Assert.False(SyncSafety.TryConfirmExistingProductFromResolver("Product \"Pad Thai\" was not found.", "Pad Thai", out confirmed));

            string id;
            // Surrounding space and leading zeros are removed: " 007" becomes "7".
            Assert.True(SyncSafety.TryNormalizePositiveIntegerId(" 007", out id));
            Assert.Equal("7", id);
            // Zero, negative and non-digit input are all rejected.
            Assert.False(SyncSafety.TryNormalizePositiveIntegerId("0", out id) || SyncSafety.TryNormalizePositiveIntegerId("-3", out id) || SyncSafety.TryNormalizePositiveIntegerId("12a", out id));

            // When the first argument is true, the service charge is left out. Decimals are
            // written without trailing zeros (2.5m gives 2.5, 4m gives 4).
            Assert.Equal("[{name:\"Tip\",amount:2.5}]", SyncSafety.DineInCalculations(true, 2.5m, 4m));
            Assert.Equal("[{name:\"Tip\",amount:2.5},{name:\"Service Charge\",amount:4}]", SyncSafety.DineInCalculations(false, 2.5m, 4m));
        }

        [Fact]
        public void TableMatcherMatchesOnlyTheSameNameOrAConfirmedAlias()
        {
            // The two patio names differ only in case and spacing, so both match "Patio 2".
            string[] tables = { "Table 1", "Patio  2", "patio 2", "Bar" };
            var aliases = new System.Collections.Generic.List<TableAlias>();
            Assert.Equal("Table 1", TableMatcher.Resolve(" table   1 ", tables, aliases).Entity);
            Assert.Equal(TableMatchKind.Ambiguous, TableMatcher.Resolve("Patio 2", tables, aliases).Kind);
            Assert.Equal(TableMatchKind.Unmatched, TableMatcher.Resolve("Counter", tables, aliases).Kind);
            // After the alias is stored, the unknown name resolves to the aliased table, even when
            // typed in another case.
            TableMatcher.RememberAlias(aliases, "Counter", "Bar");
            TableMatchResult alias = TableMatcher.Resolve("counter", tables, aliases);
            Assert.Equal(TableMatchKind.Matched, alias.Kind);
            Assert.Equal("Bar", alias.Entity);
        }

        [Fact]
        public void PostRequestDetailedTellsSuccessRejectionAndFailure()
        {
            using (var server = ProgramFixture.Start())
            using (var form = new FormMain(true))
            {
                Assert.False(string.IsNullOrEmpty(form.Token));
                // The apostrophe, double quote, newline and backslash test escaping; reading the
                // product back must return exactly this string.
                string name = "Chef's \"Special\"\nBowl \\ 2";
                string create = "mutation m{addProduct(name:\"" + SyncSafety.EscapeGraphQlString(name) + "\",groupCode:\"Online\",portions:[{name:\"Normal\",price:9.5}]){id}}";

                SambaRequestResult created = form.PostRequestDetailed(form.Token, create, true);
                Assert.Equal(SambaRequestOutcome.Success, created.Outcome);
                Assert.True(SyncSafety.HasId(created.Data));
                Assert.Equal(name, (string)form.QueryProduct(form.Token, name).Single()["name"]);

                // Sending the same mutation again is refused by the server with a readable error,
                // not counted as a transport failure.
                SambaRequestResult duplicate = form.PostRequestDetailed(form.Token, create, true);
                Assert.Equal(SambaRequestOutcome.StructuredRejected, duplicate.Outcome);
                Assert.Contains("already exists", duplicate.ErrorMessage);

                // The server is stopped inside the `using` block so that the next request fails
                // outright.
                server.Dispose();
                Assert.Equal(SambaRequestOutcome.Failed, form.PostRequestDetailed(form.Token, create, true).Outcome);
            }
        }
    }
}
