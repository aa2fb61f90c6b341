/*
 * Talks to the SambaPOS GraphQL API and reads its products. PostRequestDetailed sends each query
 * with the cached token from EnsureToken and sorts the result into Success, StructuredRejected,
 * Failed or Unknown, where Unknown marks a write that may have taken effect. PostRequest and
 * QueryProduct build on it, and the two static helpers format numbers and portion lists for
 * product requests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    public partial class FormMain
    {
        private string EnsureToken()
        {
            // An empty token is fetched again; GetToken returns empty on failure, so callers must
            // check the result.
            if (string.IsNullOrWhiteSpace(Token)) Token = GetToken();
            return Token;
        }

        // Posts one GraphQL operation to {SambaPOS URL}/api/graphql; Data is the value of its one top-level field.
        internal SambaRequestResult PostRequestDetailed(string token, string query, bool writes)
        {
            if (string.IsNullOrWhiteSpace(token))
                return new SambaRequestResult(SambaRequestOutcome.Failed, null, "No SambaPOS token.");
            try
            {
                // A new client is built for each call; a trailing slash on the URL setting is
                // dropped before /api/graphql is added.
                using (var client = new GraphQLHttpClient(LoadRegistry("CloudSync", "1.0", "SambaPOS URL").TrimEnd('/') + "/api/graphql", new NewtonsoftJsonSerializer()))
                {
                    client.HttpClient.Timeout = TimeSpan.FromSeconds(30);
                    client.HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // Blocks the calling thread until the reply arrives or the 30 second timeout
                    // expires.
                    GraphQLResponse<JObject> response = client.SendQueryAsync<JObject>(new GraphQLRequest { Query = query }).GetAwaiter().GetResult();
                    // GraphQL errors mean SambaPOS answered and rejected the operation; all their
                    // messages are joined with "; ".
                    if (response.Errors != null && response.Errors.Length > 0)
                        return new SambaRequestResult(SambaRequestOutcome.StructuredRejected, null, string.Join("; ", response.Errors.Select(error => error.Message)));
                    // Only the first top-level field is returned, so each query should ask for
                    // exactly one.
                    JProperty field = response.Data == null ? null : response.Data.Properties().FirstOrDefault();
                    return new SambaRequestResult(SambaRequestOutcome.Success, field == null ? null : field.Value, string.Empty);
                }
            }
            catch (GraphQLHttpRequestException exception)
            {
                // A 401 clears the cached token so that the next EnsureToken logs in again.
                if (exception.StatusCode == HttpStatusCode.Unauthorized) Token = string.Empty;
                // For writes, a 5xx status may follow a change that was already made, so it counts
                // as Unknown; reads and other statuses count as Failed.
                return new SambaRequestResult(writes && (int)exception.StatusCode >= 500 ? SambaRequestOutcome.Unknown : SambaRequestOutcome.Failed, null, exception.Message);
            }
            catch (Exception exception)
            {
                // Other errors on a write count as Unknown unless SurelyNotSent shows the
                // connection never opened; reads always report Failed.
                return new SambaRequestResult(writes && !SurelyNotSent(exception) ? SambaRequestOutcome.Unknown : SambaRequestOutcome.Failed, null, exception.GetBaseException().Message);
            }
        }

        private static bool SurelyNotSent(Exception exception)
        {
            // Walks the inner-exception chain, since the socket or web error may be wrapped by the
            // HTTP client.
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                SocketException socket = current as SocketException;
                WebException web = current as WebException;
                // Refused connections and failed name lookups occur before any request reaches the
                // server.
                if ((socket != null && (socket.SocketErrorCode == SocketError.ConnectionRefused || socket.SocketErrorCode == SocketError.HostNotFound)) ||
                    (web != null && (web.Status == WebExceptionStatus.ConnectFailure || web.Status == WebExceptionStatus.NameResolutionFailure)))
                    return true;
            }
            return false;
        }

        private JToken PostRequest(string token, string query)
        {
            // Sent as a write, so an Unknown result comes back as null, like any other failure.
            SambaRequestResult result = PostRequestDetailed(token, query, true);
            return result.Outcome == SambaRequestOutcome.Success ? result.Data : null;
        }

        // The SambaPOS products with that name, or all of them when name is null; null when they can't be read.
        internal JToken QueryProduct(string token, string name)
        {
            string filter = name == null ? string.Empty : "(name:\"" + SyncSafety.EscapeGraphQlString(name) + "\")";
            SambaRequestResult result = PostRequestDetailed(token, "{products:getProducts" + filter + "{id name groupCode}}", false);
            JArray products = result.Outcome == SambaRequestOutcome.Success ? result.Data as JArray : null;
            // The success flag reflects only the latest call; the timestamp and name list change
            // only on success, and the name list only after a full read.
            lastSambaProductQuerySucceeded = products != null;
            if (products == null)
            {
                Logger("SambaPOS products could not be read: " + result.ErrorMessage);
                return null;
            }
            lastSambaProductQueryUtc = DateTime.UtcNow;
            if (name == null)
            {
                lastSambaProductNames.Clear();
                lastSambaProductNames.AddRange(products.Select(product => Convert.ToString(product["name"])).Where(productName => !string.IsNullOrWhiteSpace(productName)));
            }
            return products;
        }

        private static string GraphQlNumber(string value, out bool valid)
        {
            decimal number;
            // For example, " 12.50 " gives "12.50", "1,234.5" gives "1234.5" because
            // NumberStyles.Number allows thousands separators, and "abc" gives "0" with valid
            // false.
            valid = decimal.TryParse((value ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out number);
            return valid ? number.ToString(CultureInfo.InvariantCulture) : "0";
        }

        // The portions: list of addProduct: the dish's options named in portions.json, else Normal, at that price.
        private static string BuildOnlineProductPortions(DishClass dish, HashSet<string> portionOptions, string price)
        {
            // Keeps trimmed option names found in portionOptions, de-duplicated without regard to
            // case so the first spelling wins; with none, the only portion is Normal.
            List<string> names = (dish.option_sets ?? new List<OptionSetClass>())
                .Where(optionSet => optionSet != null && optionSet.options != null)
                .SelectMany(optionSet => optionSet.options)
                .Where(option => option != null && !string.IsNullOrWhiteSpace(option.name) && portionOptions.Contains(option.name.Trim()))
                .Select(option => option.name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .DefaultIfEmpty("Normal")
                .ToList();
            // Names are JSON-quoted and escaped, but price is inserted as given and must already
            // be a number literal; for example, Small and Large at 9.5 give
            // [{name:"Small",price:9.5},{name:"Large",price:9.5}].
            return "[" + string.Join(",", names.Select(portion => "{name:" + JsonConvert.ToString(portion) + ",price:" + price + "}")) + "]";
        }
    }
}
