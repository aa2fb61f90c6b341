// Stand-in for the GraphQL.Client packages (no registry here serves them): JSON through Newtonsoft.Json.
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GraphQL.Client.Serializer.Newtonsoft
{
    public class NewtonsoftJsonSerializer
    {
        /// <summary>
        /// Uses default Newtonsoft settings; the package applies its own configured ones.
        /// </summary>
        public string SerializeToString(GraphQLRequest request)
        {
            return JsonConvert.SerializeObject(request);
        }

        public Task<T> DeserializeFromUtf8StreamAsync<T>(Stream stream, CancellationToken cancellationToken)
        {
            using (var reader = new JsonTextReader(new StreamReader(stream)))
                return Task.FromResult(JsonSerializer.CreateDefault().Deserialize<T>(reader));
        }
    }
}
