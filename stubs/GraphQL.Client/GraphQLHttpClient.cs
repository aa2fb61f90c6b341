// Stand-in for the GraphQL.Client packages (no registry here serves them): posts a query with HttpClient.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client.Serializer.Newtonsoft;

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClient : IDisposable
    {
        private readonly Uri endPoint;
        private readonly NewtonsoftJsonSerializer serializer;

        public GraphQLHttpClient(string endPoint, NewtonsoftJsonSerializer serializer)
        {
            this.endPoint = new Uri(endPoint);
            this.serializer = serializer;
            HttpClient = new HttpClient();
        }

        public HttpClient HttpClient { get; private set; }

        public async Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Only the query member is posted, because this stub's request has no variables or
            // operation name, which the library's GraphQLRequest can also send.
            using (var content = new StringContent(serializer.SerializeToString(request), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await HttpClient.PostAsync(endPoint, content, cancellationToken).ConfigureAwait(false))
            {
                Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new GraphQLHttpRequestException(response.StatusCode, new StreamReader(body).ReadToEnd());
                return await serializer.DeserializeFromUtf8StreamAsync<GraphQLResponse<TResponse>>(body, cancellationToken).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            HttpClient.Dispose();
        }
    }

    public class GraphQLHttpRequestException : Exception
    {
        public GraphQLHttpRequestException(HttpStatusCode statusCode, string content)
            : base("The HTTP request failed with status code " + (int)statusCode + ": " + content)
        {
            StatusCode = statusCode;
            Content = content;
        }

        public HttpStatusCode StatusCode { get; private set; }

        public string Content { get; private set; }
    }
}
