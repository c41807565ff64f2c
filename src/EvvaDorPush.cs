/*
 * Connects the app to Windows push notifications and reports push-related data to the backend by
 * queueing JSON payloads through QueueManager. Register obtains the app's WNS channel, queues its
 * Uri under "WNS Push" and keeps the Uri in a static field. Launch arguments, given either raw or
 * already split into key-value pairs, are sorted into UTM keys and push keys, and each group is
 * queued as its own event. Payloads carry the account id, token and session id that SessionManager
 * holds at the time of the call.
 */
using DalneTro.Managers;
using System;
using System.Collections.Generic;
using System.Net;
using Windows.Networking.PushNotifications;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace DalneTro
{
    /// <summary>
    /// Enables push notifications
    /// </summary>
    public sealed class EvvaDorPush
    {

        /// <summary>
        /// @exclude
        /// </summary>
        internal EvvaDorPush() { }

        /// <summary>
        /// Registers WNS uri to send notification to device
        /// </summary>
        public async void Register()
        {
            // Register is async void, so callers cannot await it; failures from channel creation
            // or queueing are caught and logged here.
            PushNotificationChannel channel = null;
            try
            {
                channel = await PushNotificationChannelManager.CreatePushNotificationChannelForApplicationAsync();
                channel.PushNotificationReceived += Channel_PushNotificationReceived;
                if (channel != null && channel.Uri != null)
                {
                    SendWNSNotificationUri(channel.Uri);
                    // Set only when the channel has a non-null Uri; otherwise the field keeps its
                    // previous value.
                    WNS_NotificationUri = channel.Uri;
                }
            }
            catch (Exception ex)
            {
                EvvaDorApi.Log("Error registering WNS channel ", ex);
            }

        }

        /// <summary>
        /// Returns true only when push keys were found and queued. UTM keys alone are queued but
        /// still give false, and null, empty or throwing input also gives false.
        /// </summary>
        internal bool sendAppLaunchParamsWithPageCall(Dictionary<string, string> launchParams)
        {
            if (launchParams != null && launchParams.Count > 0)
            {
                try
                {
                    Dictionary<string, string> utmDict = PushNotificationManager.ExtractUTMKeys(launchParams);
                    if (utmDict != null && utmDict.Count > 0)
                    {
                        JsonObject utmReferralObject = JsonBuilder.Utm(SessionManager._accountId, SessionManager._accountToken, SessionManager.sessionId, utmDict);
                        QueueManager.Add("UTM", utmReferralObject);
                    }
                    Dictionary<string, string> pushDict = PushNotificationManager.ExtractPushKeys(launchParams);
                    if (pushDict != null && pushDict.Count > 0)
                    {
                        JsonObject pushNotification = JsonBuilder.PushNotification(SessionManager._accountId, SessionManager._accountToken, SessionManager.sessionId, pushDict);
                        QueueManager.Add("Push Notification Clicked", pushNotification);
                        return true;
                    }

                }
                catch (Exception e)
                {
                    EvvaDorApi.Log("UTM listening failed", e);
                }
            }
            return false;
        }

        /// <summary>
        /// Decodes the whole string before splitting it, so an encoded separator such as %3D
        /// becomes '=' and a '+' becomes a space; any exception is swallowed and gives false.
        /// </summary>
        internal bool sendAppLaunchParamsWithPageCall(string launchArgs)
        {
            try
            {
                if (!string.IsNullOrEmpty(launchArgs))
                {
                    launchArgs = WebUtility.UrlDecode(launchArgs);
                    Dictionary<string, string> utmParamsDict = PushNotificationManager.UrlParams(launchArgs);
                    return sendAppLaunchParamsWithPageCall(utmParamsDict);
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private void Channel_PushNotificationReceived(PushNotificationChannel sender, PushNotificationReceivedEventArgs args)
        {
        }

        /// <summary>
        /// Updates the WNS notification uri with EvvaDor backend
        /// </summary>
        /// <param name="wnsNotificationUri">WNS notification uri</param>
        public void SendWNSNotificationUri(string wnsNotificationUri)
        {
            try
            {
                if (!string.IsNullOrEmpty(wnsNotificationUri))
                {
                    // The literal "wns" tags the Uri with its channel type.
                    JsonObject jsonObj = JsonBuilder.Uri(SessionManager._accountId, SessionManager._accountToken, SessionManager.sessionId, wnsNotificationUri, "wns");
                    QueueManager.Add("WNS Push", jsonObj);
                }
                else
                {
                    EvvaDorApi.Log("WNS notification uri cannot be null or empty");
                }
            }
            catch (Exception e)
            {
                EvvaDorApi.Log("Error sending wns uri", e);
            }
        }

        [Obsolete]
        public void InAppListener() { }

        /// <summary>
        /// It is a static public variable used to access notification uri.
        /// </summary>
        public static string WNS_NotificationUri = string.Empty;
    }
}
