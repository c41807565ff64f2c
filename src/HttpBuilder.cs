/*
 * Sends HTTP POST requests with the Windows.Web.Http client and turns every outcome into an
 * HttpResponse. Callers set the body with SetContent, which returns the same Http instance for
 * chaining, and then call PostAsync. The body is cleared after a completed send, so each post
 * needs a fresh SetContent. ResponseBuilder turns a received response into payload, status and
 * success flag, and turns a caught exception into a failed response that carries only the message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Web.Http;

namespace DalneTro
{
    /// <summary>
    /// Carries the message of an exception caught during a request.
    /// </summary>
    class Error
    {
        public string HttpErrorCode { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
    }

    class Http
    {

        private IHttpContent _httpContent;
        /// <summary>
        /// Replaced by each PostAsync call; its token is passed to the read of the response body.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        private HttpClient _httpClient;

        public Http()
        {
            _httpClient = new HttpClient();
        }

        public async Task<HttpResponse> PostAsync(string url)
        {
            try
            {
                CancellationToken cancellationToken = CreateCancellationToken();
                // If this send throws, the clear below is skipped and the content stays set for
                // the next call.
                HttpResponseMessage httpResponseMessage = await _httpClient.PostAsync(new Uri(url), _httpContent);
                ClearHttpContent();
                // The response read is awaited, not blocked on, so it needs no free thread.
                return await ResponseBuilder.GetResponse(httpResponseMessage, cancellationToken);
            }
            catch (TaskCanceledException ex)
            {
                // TaskCanceledException has to be caught before the general Exception, because C#
                // rejects a catch clause that an earlier, broader clause already covers.
                return ResponseBuilder.WithTaskCancelledResponse(ex);
            }
            catch (Exception ex)
            {
                return ResponseBuilder.WithException(ex);
            }
        }

        private void ClearHttpContent()
        {
            // clear http content so that it cannot be reused
            _httpContent = null;
        }

        private CancellationToken CreateCancellationToken()
        {
            _cancellationToken = new CancellationTokenSource();
            return _cancellationToken.Token;
        }

        internal Http SetContent(IHttpContent content)
        {
            _httpContent = content;
            return this;
        }
    }

    class HttpResponse
    {
        public int StatusCode { get; set; }
        public bool IsSuccess { get; set; }
        public string Payload { get; set; }

        public Error Error { get; set; }

    }

    class ResponseBuilder
    {

        public static async Task<HttpResponse> GetResponse(HttpResponseMessage httpResponseMessage, CancellationToken cancellationToken)
        {
            // The body is read even for non-success status codes, so an error response keeps its
            // payload, with IsSuccess false and Error left null.
            var responseString = await httpResponseMessage.Content.ReadAsStringAsync().AsTask(cancellationToken);
            var response = new HttpResponse
            {
                Payload = responseString
            };
            SetStatus(httpResponseMessage, response);
            return response;
        }

        private static void SetStatus(HttpResponseMessage httpResponseMessage, HttpResponse response)
        {
            response.IsSuccess = httpResponseMessage.IsSuccessStatusCode;
            response.StatusCode = Convert.ToInt32(httpResponseMessage.StatusCode);
        }

        /// <summary>
        /// StatusCode stays 0 and Payload stays null here, which marks a response that never
        /// arrived.
        /// </summary>
        public static HttpResponse WithTaskCancelledResponse(TaskCanceledException taskCanceledException)
        {
            return new HttpResponse
            {
                IsSuccess = false,
                Error = new Error
                {
                    Message = taskCanceledException.Message
                }
            };
        }

        public static HttpResponse WithException(Exception exception)
        {
            return new HttpResponse
            {
                IsSuccess = false,
                Error = new Error
                {
                    Message = exception.Message
                }
            };
        }
    }
}
