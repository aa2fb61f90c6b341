using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    // Failed: the request surely did not reach SambaPOS (no token, connection refused) or only read.
    // Unknown: a write may have reached SambaPOS but no answer came; it must not be sent again by itself.
    internal enum SambaRequestOutcome { Success, StructuredRejected, Unknown, Failed }

    internal sealed class SambaRequestResult
    {
        internal SambaRequestResult(SambaRequestOutcome outcome, JToken data, string errorMessage)
        {
            Outcome = outcome;
            Data = data;
            ErrorMessage = errorMessage ?? string.Empty;
        }

        internal SambaRequestOutcome Outcome { get; private set; }
        internal JToken Data { get; private set; }
        internal string ErrorMessage { get; private set; }
    }
}
