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
            JArray products = JArray.Parse("[{name:'Pad Thai',groupCode:'Online'},{name:'Soup',groupCode:'Online'},{name:' soup ',groupCode:'Drinks'},{name:'Rice',groupCode:'A'},{name:'rice',groupCode:'B'}]");
            bool exact, ambiguous;
            Assert.Equal("Pad Thai", SyncSafety.ResolveProductName(products, " pad thai", "Online", out exact, out ambiguous));
            Assert.True(exact && !ambiguous);
            Assert.Equal("Soup", SyncSafety.ResolveProductName(products, "Soup", "Online", out exact, out ambiguous));
            Assert.True(exact && !ambiguous);
            SyncSafety.ResolveProductName(products, "Rice", "Online", out exact, out ambiguous);
            Assert.True(!exact && ambiguous);
            Assert.Equal("Noodles", SyncSafety.ResolveProductName(products, "Noodles", "Online", out exact, out ambiguous));
            Assert.False(exact || ambiguous);
        }

        [Fact]
        public void PostRequestDetailedTellsSuccessRejectionAndFailure()
        {
            using (var server = ProgramFixture.Start())
            using (var form = new FormMain(true))
            {
                Assert.False(string.IsNullOrEmpty(form.Token));
                string name = "Chef's \"Special\"\nBowl \\ 2";
                string create = "mutation m{addProduct(name:\"" + SyncSafety.EscapeGraphQlString(name) + "\",groupCode:\"Online\",portions:[{name:\"Normal\",price:9.5}]){id}}";

                SambaRequestResult created = form.PostRequestDetailed(form.Token, create, true);
                Assert.Equal(SambaRequestOutcome.Success, created.Outcome);
                Assert.True(SyncSafety.HasId(created.Data));
                Assert.Equal(name, (string)form.QueryProduct(form.Token, name).Single()["name"]);

                SambaRequestResult duplicate = form.PostRequestDetailed(form.Token, create, true);
                Assert.Equal(SambaRequestOutcome.StructuredRejected, duplicate.Outcome);
                Assert.Contains("already exists", duplicate.ErrorMessage);

                server.Dispose();
                Assert.Equal(SambaRequestOutcome.Failed, form.PostRequestDetailed(form.Token, create, true).Outcome);
            }
        }
    }
}
