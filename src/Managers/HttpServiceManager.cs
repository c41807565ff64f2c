using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text;
using Windows.Web.Http;
using Windows.Storage.Streams;

namespace DalneTro.Managers
{
    /// <summary>
    /// Sends one analytics payload per call; a failed or cancelled send is handed to the failed
    /// queue, and profile or in-app notification data in a successful reply is passed on.
    /// </summary>
    internal class HttpServiceManager
    {
        private static readonly string evvaDorUrl = Environment.GetEnvironmentVariable("EVVADOR_URL") ?? "https://api.example/a1?os=Windows&z=";

        private Http _http;

        /// <summary>
        /// ensures only one request is sent at once. this prevents mcount issues with sending multiple requests at the same time
        /// </summary>
        internal static SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        internal HttpServiceManager()
        {
            _http = new Http();
        }

        /// <summary>
        /// make a post request to evvador's server
        /// </summary>
        /// <param name="input"></param>
        /// <param name="accountId"></param>
        /// <param name="ctsToken">cancellation token</param>
        public async void Post(object input,
            string accountId, CancellationToken ctsToken)
        {
            try
            {
                if (input == null)
                {
                    return;
                }

                HttpResponse response = null;
                string payLoad = null;
                try
                {
                    // wait for semaphore
                    await semaphore.WaitAsync();

                    // The check is for the interface but the cast is to the concrete Dictionary,
                    // so another IDictionary type throws here and is only logged. Only the first
                    // value is sent; an empty dictionary also throws.
                    if (input is IDictionary<string, string>)
                    {
                        var dict = (Dictionary<string, string>)input;
                        payLoad = dict.Values.First();
                    }
                    else
                    {
                        payLoad = (string)input;
                    }

                    var toBeSent = new HttpStringContent(payLoad, Windows.Storage.Streams.UnicodeEncoding.Utf8, "text/json");
                    response = await _http
                        .SetContent(toBeSent)
                        .PostAsync($"{evvaDorUrl}{accountId}");


                }
                finally
                {
                    // WaitAsync has no time limit, so the slot released here is always the one
                    // this call took.
                    try
                    {
                        semaphore.Release();
                    }
                    catch (Exception)
                    {
                    }
                }

                // Cancellation is checked only after the request has finished, so a payload that
                // was already delivered can still be queued for retry.
                if (ctsToken.IsCancellationRequested)
                {
                    QueueManager.AddToFailedQueue(payLoad);
                    return;
                }

                if (response != null && response.IsSuccess)
                {
                    // These are plain substring checks on the reply body, so one reply can go to
                    // both handlers.
                    if (response.Payload.Contains("evpr"))
                    {
                        // save to device UserProfileManager
                        UserProfileManager.update(response.Payload);
                    }

                    if (response.Payload.Contains("inapp_win_notifs"))
                    {
                        // send to notification manager for queuing
                        InAppNotificationManager.QueueInAppNotifications(response.Payload);
                    }
                }
                else
                {
                    QueueManager.AddToFailedQueue(payLoad);
                }
            }
            catch (Exception e)
            {
                EvvaDorApi.Log("error sending request to EvvaDor server ", e);
            }
        }
    }
}
