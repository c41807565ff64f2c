/*
 * Serves as the SDK's entry point: one process-wide instance owns the push, profile, event and
 * session objects and turns app lifecycle calls into queued server messages. Init must come before
 * GetInstance; it checks the credentials, builds the instance once under a lock, passes launch
 * arguments to Push and queues an "app launched" message through JsonBuilder and QueueManager.
 * RaiseAppSuspended stores the time in SessionManager, and RaiseAppResumed asks SessionManager,
 * with the current time, whether to relaunch or rebuild. Navigated queues page events and carries
 * out a deep link that Init saved, once.
 */
using DalneTro.Exceptions;
using DalneTro.Managers;
using System;
using System.Collections.Generic;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;



namespace DalneTro
{
    public sealed class EvvaDorApi
    {
        // EvvaDorApi Versions 
        internal static String SDK_VERSION = "RT.2.1";
        private const String MAJOR_SDK_VERSION = "2";
        private const String MINOR_SDK_VERSION = "1";
        
        /// <summary>
        /// Time interval in minutes after which App_Launched event will be raised.
        /// </summary>
        internal const int TIME_IN_BACKGROUND_BEFORE_RAISING_APP_LAUNCHED = 1;
         /// <summary>
        /// Time interval in minutes to check every session.
        /// </summary>
        internal const int SESSION_TIMEOUT = 20;
        /// <summary>
        /// maintain 30 seconds internet connection between app and server
        /// </summary>
        internal const int PING_INTERVAL = 30;

        /// <summary>
        /// if the app is in the foreground than maintains internet connection for 150 seconds.
        /// </summary>
        internal const int PING_UNTIL = 150;
        
        /// <summary>
        /// Time interval after which a push notification will raise
        /// </summary>
        internal const int TIME_INTERVAL_FOR_REGULAR_PUSH = 1440;

        /// <summary>
        /// Checked by both Log overloads; when false, nothing is written to debug output.
        /// </summary>
        internal static bool EnableLogging = true;

        // The singleton instance of EvvaDorApi
        private static EvvaDorApi instance = null;
        /// <summary>
        /// Created in the constructor. A caller that still holds an instance replaced after session
        /// expiry keeps that instance's old objects.
        /// </summary>
        public readonly EvvaDorPush Push;
        public EvvaDorProfile Profile;
        public readonly EvvaDorEvent Event;
        public readonly EvvaDorSession Session;

        // For thread safe Singleton instance creation
        private static Object slock = new Object();

        // When the launchUri is specified contains the specified url
        static string deeplinkurl = null;
        

        //the creator's the EvvaDorApi instance
        private EvvaDorApi(string accountId, string accountToken)
        {
            Push = new EvvaDorPush();
            Profile = new EvvaDorProfile();
            Event = new EvvaDorEvent();
            Session = new EvvaDorSession();

            // The four objects are built first because Profile is passed to Begin; FirstPageEvent
            // then runs once for each instance built.
            SessionManager.Begin(accountId, accountToken, Profile);
            SessionManager.FirstPageEvent();
        }

        /// <summary>
        /// Returns an instance of EvvaDorApi
        /// </summary>
        /// <returns></returns>
        public static EvvaDorApi GetInstance()
        {
            // Throws EvvaDorInitException until Init has succeeded, and also after RaiseAppResumed
            // has cleared an expired instance but before it has built the new one.
            if (instance == null)
            {
                Log("Init with appropriate credentials before ...");
                throw new EvvaDorInitException("Init with appropriate credentials before ...");
            }
            return instance;
        }

        /// <summary>
        /// Later Init calls return the existing instance and do not rebuild it with the new
        /// credentials, but they still process launch parameters and queue another "app launched"
        /// message.
        /// </summary>
        public static EvvaDorApi Init(String accountId, String accountToken, String launchParams)
        {
            return InitInternal(accountId, accountToken, launchParams);
        }

        public static EvvaDorApi Init(String accountId, String accountToken, Dictionary<string, string> launchArgs)
        {
            return InitInternal(accountId, accountToken, launchArgs);
        }

        private static EvvaDorApi InitInternal(String accountId, String accountToken, Object launchArgs)
        {
            if (string.IsNullOrEmpty(accountId) || string.IsNullOrEmpty(accountToken))
            {
                Log("account id / account token cannot be null or empty");
                throw new EvvaDorInitException("account id / account token cannot be null or empty");
            }

            // Double-checked locking: the outer test skips the lock once an instance exists, and
            // the inner test stops two threads that both saw null from each building one.
            if (instance == null)
            {
                lock (slock)
                {
                    if (instance == null)
                    {
                        instance = new EvvaDorApi(accountId, accountToken);
                    }
                }
            }

            try
            {
                // Dictionary arguments go to Push and are not kept. String arguments are stored
                // for Navigated only if Push accepts them, and a rejected string clears any
                // pending link.
                if (launchArgs != null)
                {
                    bool checkIfValid = false;
                    if (launchArgs is Dictionary<string, string>)
                    {
                       instance.Push.sendAppLaunchParamsWithPageCall((Dictionary<string, string>) launchArgs);
                        
                    } 
                    else
                    {
                        checkIfValid = instance.Push.sendAppLaunchParamsWithPageCall((string)launchArgs);
                        if(checkIfValid)
                        {
                            deeplinkurl = (string)launchArgs;
                        }
                        else
                        {
                            deeplinkurl = null;
                        }
                    }   
                }

                // Queued on every InitInternal call, resumes included. Any failure here is logged
                // and swallowed, so the instance is returned anyway.
                var appLaunched = JsonBuilder.AppLaunched(SessionManager._accountId, SessionManager._accountToken, SessionManager.sessionId);
                QueueManager.Add("app launched", appLaunched);
            }
            catch (Exception e)
            {
                Log("Error pushing app launched", e);
            }

            return instance;
        }

        public void RaiseAppResumed()
        {
            

            try
            {
                // Only when SessionManager says enough time has passed is "app launched" raised
                // again. Clearing the instance on expiry makes InitInternal build a new one and
                // start a new session.
                if (SessionManager.shouldRaiseAppLaunched(DateTime.Now))
                {

                    if (SessionManager.isExpired(DateTime.Now))
                    {

                        lock (slock)
                        {
		                    //To force the creation of new instance, set the instance to null
                            instance = null;
                        }
                    }

                    // Reuses the stored credentials; the null launch argument leaves any pending
                    // deep link as it is.
                    InitInternal(SessionManager._accountId, SessionManager._accountToken, null);

                }
            }
            catch (Exception e)
            {
                Log("Error resuming", e);
            }
        }

        public void RaiseAppSuspended()
        {
            SessionManager.SetTimeStamp(DateTime.Now);
        }

        public void Navigated()
        {
            
            try
            {
                InAppNotificationManager.isInAppActive = false;
                // Example, if the counter starts at 0 with isNewSession set: the first call sends
                // a page and clears the flag, the next seven send pages while counting up to 7,
                // and later calls send none.
                if (SessionManager.PageCounter < 7)
                {
                    var pageRaised = JsonBuilder.Page(SessionManager._accountId, SessionManager._accountToken, SessionManager.sessionId);
                    QueueManager.Add("Page", pageRaised);
                }


                if (!SessionManager.isNewSession)
                {

                    SessionManager.PageCounter++;
                }
                else
                {
                    SessionManager.isNewSession = false;
                }

                // A local copy is needed because the finally block clears the static field, while
                // the deferred Loaded handler still uses the values taken from it.
                string toLaunchDeeplink = deeplinkurl;

                if (toLaunchDeeplink != null)
                {
                    Dictionary<string, string> toPassParams = PushNotificationManager.UrlParams(toLaunchDeeplink);

                    if (toLaunchDeeplink.StartsWith("/"))
                    {
                        toLaunchDeeplink = toLaunchDeeplink.Remove(0, 1);
                    }

                    // A link with no "?" is all page.
                    int queryStart = toLaunchDeeplink.IndexOf("?");
                    // Example: "/Views/Detail.xaml?id=5" becomes "Views/Detail.xaml", then
                    // "Views/Detail" and finally "Views.Detail"; the parameters come from the
                    // whole link.
                    string launchPage = queryStart < 0 ? toLaunchDeeplink : toLaunchDeeplink.Substring(0, queryStart);

                    if (!string.IsNullOrEmpty(launchPage))
                    {
                        // When the window content is not a Frame, a new frame replaces it.
                        Frame frame = Window.Current.Content as Frame;
                        if (frame == null)
                        {
                            frame = new Frame();
                            frame.CacheSize = 1;
                            Window.Current.Content = frame;
                        }

                        // Links without ".xaml" in the page part are consumed without navigating.
                        if (launchPage.Contains(".xaml"))
                        {
                            launchPage = launchPage.Substring(0, launchPage.IndexOf(".xaml"));
                            launchPage = launchPage.Replace("/", ".");
                            // Navigation is deferred until the frame has loaded, and the handler
                            // removes itself so it runs once. A frame that has loaded already
                            // navigates now.
                            RoutedEventHandler onLoaded = null;
                            onLoaded = (sender, args) =>
                            {
                            frame.Loaded -= onLoaded;
                            PushNotificationManager.NavigateToDeepLink(launchPage, toPassParams);
                            };
                            if (frame.IsLoaded)
                            {
                                PushNotificationManager.NavigateToDeepLink(launchPage, toPassParams);
                            }
                            else
                            {
                                frame.Loaded += onLoaded;
                            }
                        }
                        
                    }
                }
            }
            catch (Exception e)
            {
                Log("Error in Navigated", e);
            }
            finally
            {
                // The link is cleared whether navigation succeeded, failed or was skipped, so it
                // is used at most once.
                deeplinkurl = null;
            }
            
            
        }


        #region logging
        /// <summary>
        /// Writes to debug output only; a null message writes nothing even when an exception is
        /// given.
        /// </summary>
        internal static void Log(string data, Exception e)
        {
            if (EnableLogging && data != null)
            {
                System.Diagnostics.Debug.WriteLine(e == null ? data : data + " " + e);
            }
         }

           internal static void Log(string data)
        {
            Log(data, null);
        }
        #endregion
    }
}
