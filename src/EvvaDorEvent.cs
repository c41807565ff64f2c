using System;
using System.Collections.Generic;
using DalneTro.Managers;

#pragma warning disable 1591
namespace DalneTro
{
    public sealed class EvvaDorEvent
    {
        /// <summary>
        /// Instances can only be created inside this assembly.
        /// </summary>
        internal EvvaDorEvent()
        {

        }

        /// <summary>
        /// Tracks any event you want to measure on your Dashboard.
        /// </summary>
        /// <param name="eventName">name of the event being tracked</param>
        public void Push(string eventName)
        {
            Push(eventName, null);
        }

        /// <summary>
        /// Tracks an event with a particular Event Dictionary
        /// </summary>
        /// <param name="eventName">name of the event being tracked</param>
        /// <param name="eventDictionary">Event Dictionary</param>
        public void Push(string eventName, Dictionary<string, object> eventDictionary)
        {
            // Every exception is swallowed, so a failed push never reaches the caller and nothing
            // is queued.
            try
            {
                // A null dictionary becomes empty so that validation always receives an object.
                Dictionary<string, object> eventObject = eventDictionary == null ? new Dictionary<string, object>() : eventDictionary;

                if (!string.IsNullOrEmpty(eventName))
                {
                    //validation
                    JsonObject profileEvent = Validate.Event(eventName, eventObject);

                    // A null result from validation is reported as a restricted name, so any other
                    // rejection by Event also logs this message.
                    if (profileEvent != null)
                    {
                        QueueManager.Add("Custom Event", profileEvent);
                    }
                    else
                    {
                        EvvaDorApi.Log("Operation aborted: Event name is restricted");
                    }
                }
                else
                {
                    EvvaDorApi.Log("eventName and eventDictionary cannot null or empty");
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Tracks an orders’s charged event
        /// </summary>
        public void PushChargedEvent()
        {
            PushChargedEvent(null, null);
        }

        /// <summary>
        /// Tracks an orders’s charged event with chargedDictionary
        /// </summary>
        /// <param name="chargeDetails">Charged Dictionary</param>
        public void PushChargedEvent(Dictionary<string, object> chargeDetails)
        {
            PushChargedEvent(chargeDetails, null);
        }

        /// <summary>
        /// Tracks an orders’s charged event with chargedDictionary and itemsList
        /// </summary>
        /// <param name="chargeDetails">Charged Dictionary</param>
        /// <param name="items">List Containing Items</param>
        public void PushChargedEvent(Dictionary<string, object> chargeDetails, List<Dictionary<string, object>> items)
        {
            try
            {
                // Null details and items are replaced with empty collections, so the parameterless
                // overload still queues a charged event.
                chargeDetails = chargeDetails == null ? new Dictionary<string, object>() : chargeDetails;
                items = items == null ? new List<Dictionary<string, object>>() : items;

                // The result is queued without a null check, unlike the custom event path.
                JsonObject chargedEvent = Validate.ChargedDictionaryList(chargeDetails, items);

                QueueManager.Add("Charged", chargedEvent);
            }
            catch (Exception)
            {

            }
        }

        private DateTime GetEventTime(string EventName, int idx)
        {
            try
            {
                // Slot 0 of the stored array is the count, slot 1 the first time and slot 2 the
                // last time, so idx must be 1 or 2 here.
                if (!string.IsNullOrEmpty(EventName) && UserProfileManager.eventsDictionary.ContainsKey(EventName))
                {
                    DateTime dtBase = new DateTime(1970, 1, 1).ToLocalTime();
                    // The stored value is seconds since 1970-01-01, added to that epoch shifted to
                    // local time; for example 86400 gives 1970-01-02 in local time.
                    return dtBase.AddSeconds(UserProfileManager.eventsDictionary[EventName][idx]);
                }
            }
            catch (Exception)
            {

            }
            // DateTime.MinValue means the name is empty, the event is unknown or the lookup threw;
            // callers cannot tell these cases apart.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Gets the timestamp when the particular event was first raised
        /// </summary>
        /// <param name="EventName">eventName</param>
        /// <returns>timestamp</returns>
        public DateTime GetFirstTime(string EventName)
        {
            return GetEventTime(EventName, 1);
        }

        /// <summary>
        /// Gets the timestamp when the particular event was last raised
        /// </summary>
        /// <param name="EventName">eventName</param>
        /// <returns>timestamp</returns>
        public DateTime GetLastTime(string EventName)
        {
            return GetEventTime(EventName, 2);
        }

        /// <summary>
        /// Gets the count of occurence of the particular event
        /// </summary>
        /// <param name="EventName">eventName</param>
        /// <returns>count</returns>
        public long GetOccurences(string EventName)
        {
            try
            {
                if (!string.IsNullOrEmpty(EventName) && UserProfileManager.eventsDictionary.ContainsKey(EventName))
                {
                    return UserProfileManager.eventsDictionary[EventName][0];
                }
            }
            catch (Exception)
            {

            }
            // Zero is returned both for an event never raised and for a failed lookup.
            return 0;
        }
    }
}
#pragma warning restore 1591
