using System;
using System.Collections.Generic;

namespace DalneTro.Managers
{
    /// <summary>
    /// Keeps the in-app notifications that the backend sends; nothing in the library shows them.
    /// </summary>
    internal class InAppNotificationManager
    {
        internal static bool isInAppActive = false;

        /// <summary>
        /// Appends each notification object of the reply's "inapp_win_notifs" array to
        /// EvvaDorSessionInformation.InAppList.
        /// </summary>
        internal static void QueueInAppNotifications(string reply)
        {
            try
            {
                JsonObject json = (JsonObject)SimpleJson.DeserializeObject(reply);
                foreach (object notification in (JsonArray)json["inapp_win_notifs"])
                {
                    if (notification is Dictionary<string, object>)
                    {
                        EvvaDorSessionInformation.InAppList.Add((Dictionary<string, object>)notification);
                    }
                }
            }
            catch (Exception e)
            {
                EvvaDorApi.Log("Error queuing in-app notifications", e);
            }
        }
    }
}
