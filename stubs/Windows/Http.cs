// Stand-in for the Windows Runtime (Windows.Web.Http): only the members that DalneTro calls. A
// post is a real POST through System.Net.Http.
using System;
using System.Net;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Web.Http
{
    public interface IHttpContent
    {
        Task<string> ReadAsStringAsync();
    }

    public sealed class HttpStringContent : IHttpContent
    {
        private readonly string content;

        public HttpStringContent(string content, UnicodeEncoding encoding, string mediaType)
        {
            this.content = content;
            MediaType = mediaType;
        }

        internal string MediaType { get; }

        public Task<string> ReadAsStringAsync()
        {
            return Task.FromResult(content);
        }
    }

    public sealed class HttpResponseMessage
    {
        public IHttpContent Content { get; internal set; }
        public bool IsSuccessStatusCode { get; internal set; }
        public HttpStatusCode StatusCode { get; internal set; }
    }

    public sealed class HttpClient
    {
        private readonly global::System.Net.Http.HttpClient client = new global::System.Net.Http.HttpClient();

        public async Task<HttpResponseMessage> PostAsync(Uri uri, IHttpContent content)
        {
            // Only HttpStringContent is accepted here, and any other IHttpContent throws
            // InvalidCastException, while the Windows HttpClient posts any IHttpContent.
            var stringContent = (HttpStringContent)content;
            var body = new global::System.Net.Http.StringContent(await stringContent.ReadAsStringAsync(), global::System.Text.Encoding.UTF8, stringContent.MediaType);
            using (var response = await client.PostAsync(uri, body))
            {
                string reply = await response.Content.ReadAsStringAsync();
                return new HttpResponseMessage
                {
                    Content = new HttpStringContent(reply, UnicodeEncoding.Utf8, "application/json"),
                    IsSuccessStatusCode = response.IsSuccessStatusCode,
                    StatusCode = response.StatusCode
                };
            }
        }
    }
}
