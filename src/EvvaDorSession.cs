using System;
using DalneTro.Managers;

namespace DalneTro
{
    /// <summary>
    /// Session related information
    /// </summary>
    public sealed class EvvaDorSession
    {
        /// <summary>
        /// Total number of app sessions. This is the number of times your app was launched.
        /// </summary>
        public long GetTotalVisits()
        {
            // Exceptions are swallowed so callers get 0 instead of an error.
            try
            {
                if (UserProfileManager.eventsDictionary.ContainsKey("App Launched"))
                {
                    // Index 0 of the "App Launched" entry is returned as the visit count.
                    return UserProfileManager.eventsDictionary["App Launched"][0];
                }
            }
            catch (Exception)
            {
            }
            // Also returned when no "App Launched" entry exists yet.
            return 0;
        }
        
        /// <summary>
        /// Time elapsed in seconds since the current app session started
        /// </summary>
        public int GetTimeElapsed()
        {
            // sessionId is used as the session start in epoch seconds; for example, now 1000 and
            // sessionId 940 give 60 seconds.
            return Helper.GetEpoch() - SessionManager.sessionId;
        }
        
        /// <summary>
        /// Number of pages visited in the current session. This must be used on a page by page basis in try/catch blocks, 
        /// as explained in the Events section.
        /// </summary>
        public int GetPageCount()
        {
            return SessionManager.PageCounter;
        }

        /// <summary>
        /// Timestamp of the current app session
        /// </summary>
        public DateTime GetPreviousVisitTime()
        {
            // Errors and a missing entry both yield DateTime.MinValue.
            try
            {
                if (UserProfileManager.eventsDictionary.ContainsKey("App Launched"))
                {
                    // The epoch is converted to local time, so the result is in local time.
                    DateTime unixEpoch = new DateTime(1970, 1, 1).ToLocalTime();
                    // Index 2 of the "App Launched" entry holds seconds since the epoch.
                    return unixEpoch.AddSeconds(UserProfileManager.eventsDictionary["App Launched"][2]);
                }
            }
            catch (Exception)
            {
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Gets the UTM parameters that led to app install or opening from push notification.
        /// </summary>
        public VelvonixUtmDetails GetUTMDetails()
        {
            // A new snapshot of the current session's source, medium and campaign is made on each
            // call.
            return new VelvonixUtmDetails(SessionManager.session_source, SessionManager.session_medium, SessionManager.session_campaign);
        }

    }

    /// <summary>
    /// Wrapper class for UTM params
    /// </summary>
    public class VelvonixUtmDetails
    {
        /// <summary>
        /// Setters are private; values are set only through the internal constructor.
        /// </summary>
        public string source { get; private set; }
        public string medium { get; private set; }
        public string campaign { get; private set; }

        /// <summary>
        /// Creates an object to store UTM attribues
        /// </summary>
        internal VelvonixUtmDetails(string source, string medium, string campaign)
        {
            this.source = source;
            this.medium = medium;
            this.campaign = campaign;
        }
    }
}
