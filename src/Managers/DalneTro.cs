namespace DalneTro.Managers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
using Windows.Storage;

    internal class QueueManager
    {
        internal static volatile string CURRENT_PAGE = null;
        internal static volatile bool IS_FIRST_SESSION = false;
        internal static volatile string LATITUDE = null;
        internal static volatile string LONGITUDE = null;
        internal static volatile string DSYNC = "dsync";
        internal static volatile bool toSync = true;
        private static Timer backgroundTimer;
        private static readonly HttpServiceManager _service = new HttpServiceManager();
        private static readonly CancellationTokenSource _ctsToken = new CancellationTokenSource();
        private static int timerTickInterval = 1000;
        private static readonly object httpQueueLock = new object();
        private static int MAX_POST_EVENT_SIZE = 10;
        internal static readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        private static volatile int FailedQueueSize = 0;
        private static int counter = 0;

        static QueueManager()
        {
            if (backgroundTimer == null)
            {
                backgroundTimer = new Timer(task, null, 0, timerTickInterval);
            }
        }

        internal static void init()
        {

        }

        private static void task(object state)
        {
            try
            {
                PostQueue();
            }
            catch (Exception)
            {

            }
        }

        private static async void PostQueue()
        {
            try
            {
                if (Helper.isInternetAvailable())
                {
                    await ProcessFailedRequests();
                    string lstRequests = null;
                    bool waitLock = false;
                    try
                    {
                        System.Threading.Monitor.Enter(QueueManager.httpQueueLock, ref waitLock);
                        {
                            var localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
                            if (localSettings != null && localSettings.Values["VelvonixRequest"] != null)
                            {
                                lstRequests = localSettings.Values["VelvonixRequest"].ToString();
                                EvvaDorSessionInformation.HttpQueue.Clear();
                                localSettings.Values.Remove("VelvonixRequest");

                            }
                        }
                    }
                    finally
                    {
                        if (waitLock)
                            System.Threading.Monitor.Exit(QueueManager.httpQueueLock);
                    }
                    if (!String.IsNullOrEmpty(lstRequests))
                    {
                        _service.Post(lstRequests, SessionManager._accountId, _ctsToken.Token);
                    }
                }
            }
            catch (Exception e)
            {
                EvvaDorApi.Log("Exception trying to post data !", e);
            }
        }

        internal static void Add(string key,JsonObject jObject)
        {
                
                string value = string.Empty;
                if (jObject != null)
                {
                    try
                    {
                        Dictionary<string, Object> record = new Dictionary<string, Object>();
                        foreach (var kvp in jObject)
                        {
                            record.Add(kvp.Key, kvp.Value);
                        }
                        if(LATITUDE != null && LONGITUDE != null)
                        {
                            record.Add("lat", LATITUDE);
                            record.Add("lon", LONGITUDE);
                        }
                        if (toSync)
                        {
                            record.Add(DSYNC, true);
                        }
                        UserProfileManager.addEvent(record);
                        UserProfileManager.addProfile(record);
                        bool waitLock = false;
                        try
                        {
                            System.Threading.Monitor.Enter(QueueManager.httpQueueLock, ref waitLock);
                            {
                                if (record != null && record.Count > 0)
                                {
                                    EvvaDorSessionInformation.HttpQueue.Add(record);
                                    value = SimpleJson.SerializeObject(EvvaDorSessionInformation.HttpQueue);

                                    if (!String.IsNullOrEmpty(value))
                                    {
                                        try
                                        {
                                            if (EvvaDorSessionInformation.HttpQueue.Count < MAX_POST_EVENT_SIZE)
                                            {
                                                Cache.PutRequests(value);
                                            }
                                            else
                                            {
                                                FailedQueueSize = FailedQueueSize + EvvaDorSessionInformation.HttpQueue.Count;
                                                EvvaDorSessionInformation.HttpQueue.Clear();
                                                // The batch written just before holds records that this one carries too.
                                                ApplicationData.Current.LocalSettings.Values.Remove("VelvonixRequest");
                                                AddToFailedQueue(value);
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            FailedQueueSize = FailedQueueSize + EvvaDorSessionInformation.HttpQueue.Count;
                                            EvvaDorSessionInformation.HttpQueue.Clear();
                                            AddToFailedQueue(value);
                                        }
                                    }

                                }
                            }
                        }
                        finally
                        {
                            if (waitLock)
                                System.Threading.Monitor.Exit(QueueManager.httpQueueLock);
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
        }

        internal static async Task ProcessFailedRequests()
        {
            try
            {
                List<string> requests = new List<string>();
                if (FailedQueueSize > 0)
                {
                    requests = await Cache.GetFromFailedQueue();
                    // Lines that a failed post put back were never counted, so the count stops at zero.
                    FailedQueueSize = Math.Max(0, FailedQueueSize - (MAX_POST_EVENT_SIZE * requests.Count));
                    var localSettings = ApplicationData.Current.LocalSettings;
                    localSettings.Values["VelvonixFailedRequestsSize"] = FailedQueueSize;
                }

                if (requests != null && requests.Count > 0)
                {
                        // Process the queued entries.
                    foreach (string request in requests)
                        {
                            _service.Post(request, SessionManager._accountId, _ctsToken.Token);
                        }
                }
            }
            catch (Exception e)
            {

            }
        }

        internal static async void AddToFailedQueue(string val)
        {
            await QueueManager.semaphore.WaitAsync();
            try
            {
                await Cache.PutToFailedQueue(val);
                counter++;
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    QueueManager.semaphore.Release();
                }
                catch (Exception)
                {
                }
                
            }
        }

    }
}
namespace DalneTro.Managers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    internal class SessionManager
    {
        internal static string session_campaign = null;
        internal static string session_source = null;
        internal static string session_medium = null;

        private const int timerTickInterval = EvvaDorApi.PING_INTERVAL * 1000;
        private static DateTime timeStamp;
        internal static string _accountId;
        internal static string _accountToken;
        private static Timer pingTimer;
        private static int pingCounterValue = 0;
        internal static int sessionId;
        public static int PageCounter = 1;
        internal static bool isNewSession = false;
        internal static Dictionary<string, int> inAppPerTargetCounter = new Dictionary<string, int>();
        internal static int inAppTotalCounter = 0;
        public static void Begin(string accountId, string accountToken, EvvaDorProfile ProfileObject)
        {
            PageCounter = 1;
            isNewSession = true;
            QueueManager.init();
            if (_accountId == null)
            {
                _accountId = accountId;
                _accountToken = accountToken;
            }

            pingCounterValue = 0;

            // For in-app
            inAppPerTargetCounter = new Dictionary<string, int>();
            inAppTotalCounter = 0;

            sessionId = Helper.GetEpoch();

            if (ProfileObject != null)
            {
                ProfileObject.PushDailyEvents();
            }

            if (pingTimer != null)
            {
                pingTimer.Dispose();
            }

            pingTimer = new Timer(PingServerCall, null, 0, timerTickInterval);
        }

        private static void PingServerCall(object state)
        {
            // Http ping call
            JsonObject pingObject = JsonBuilder.Ping(_accountId, _accountToken, sessionId);
            // update ping counter
            pingCounterValue+=EvvaDorApi.PING_INTERVAL;
            //If the ping counter is less then 2.5 mins enqueue and add to the queue
            if (pingCounterValue<=EvvaDorApi.PING_UNTIL)
            {
                QueueManager.Add("Ping",pingObject);
            }
            else
            {
                // Now raise the stayed event
                pingTimer.Dispose();
                RaiseStayedEvent();
            }
        }

        private static void RaiseStayedEvent()
        {
            EvvaDorApi.Log("user stayed");
        }

        public static void SetTimeStamp(DateTime appTimeStamp)
        {
            timeStamp = appTimeStamp;
        }

        public static bool shouldRaiseAppLaunched(DateTime appTimeStamp)
        {
            if (timeStamp.AddMinutes(EvvaDorApi.TIME_IN_BACKGROUND_BEFORE_RAISING_APP_LAUNCHED) <= appTimeStamp)
            {
                return true;
            }

            return false;
        }

        public static bool isExpired(DateTime appTimeStamp)
        {
            if (timeStamp.AddMinutes(EvvaDorApi.SESSION_TIMEOUT) <= appTimeStamp)
            {
                return true;
            }

            return false;
        }

        internal static void FirstPageEvent()
        {
            try
            {
                JsonObject jsonPgObj = JsonBuilder.Page(_accountId, _accountToken, sessionId);

                // Add the page event to the queue for processing - Preapplaunch event
                QueueManager.Add("First Page pre app launch event", jsonPgObj);
                
            }
            catch (Exception e)
            {
                EvvaDorApi.Log("Error firing page event ", e);
            }
        }
    }
}
namespace DalneTro
{
    class evtData
    {
        public string Version { get; set; }
        public string Build { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string OSVersion { get; set; }

        public string SDKVersion { get; set; }
    }
}
namespace DalneTro.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    class Facebook
    {
        public string id { get; set; }
        public string birthday { get; set; }

        public List<Education> education { get; set; }
        public string email { get; set; }
        public string first_name { get; set; }
        public string gender { get; set; }
        public string name { get; set; }
        public string relationship_status { get; set; }
        public List<Work> work { get; set; }
        public class School
        {
            public string id { get; set; }
            public string name { get; set; }
        }

        public class Education
        {
            public School school { get; set; }
            public string type { get; set; }
        }

        public class Employer
        {
            public string id { get; set; }
            public string name { get; set; }
        }

        public class Position
        {
            public string id { get; set; }
            public string name { get; set; }
        }

        public class Work
        {
            public Employer employer { get; set; }
            public Position position { get; set; }
            public string start_date { get; set; }
            public string end_date { get; set; }
        }

    }
}
namespace DalneTro.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    class GooglePlus
    {
        public string occupation { get; set; }
        public string gender { get; set; }
        public string id { get; set; }
        public string displayName { get; set; }
        public Name name { get; set; }
        public List<Organization> organizations { get; set; }
        public List<Email> emails { get; set; }
        public string relationshipStatus { get; set; }
        public string birthday { get; set; }

        public class Name
        {
            public string familyName { get; set; }
            public string givenName { get; set; }
        }

        public class Organization
        {
            public string name { get; set; }
            public string title { get; set; }
            public string type { get; set; }
            public string startDate { get; set; }
            public bool primary { get; set; }
            public string endDate { get; set; }
        }

        public class Email
        {
            public string value { get; set; }
            public string type { get; set; }
        }

    }
}
namespace DalneTro.Model
{
    class InAppModel
    {
        public string pos { get; set; }
        public int xp { get; set; }
        public int yp { get; set; }
        public int ydp { get; set; }
        public int xdp { get; set; }
        public bool dk { get; set; }
        public bool sc { get; set; }
        public string html { get; set; }
    }
}
namespace DalneTro.Model
{
    class ProfileModel
    {
        public string ProfileType { get; set; }
        public string Education { get; set; }
        public string Email { get; set; }
        public string GPID { get; set; }
        public string Name { get; set; }
        public string Employed { get; set; }
        public string FBID { get; set; }
        public string tz { get; set; }
        public string DOB { get; set; }
        public string cc { get; set; }
        public string Gender { get; set; }
        public string Married { get; set; }
        public string Carrier { get; set; }
    }
}
namespace DalneTro
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    [EditorBrowsable(EditorBrowsableState.Never)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("simple-json", "1.0.0")]
    internal class JsonArray : List<object>
    {
        public JsonArray() { }
        public JsonArray(int capacity) : base(capacity) { }
        public override string ToString()
        {
            return SimpleJson.SerializeObject(this) ?? string.Empty;
        }
    }
}
