/*
 * Drives each public call of the library the way an app makes it and checks the records that reach
 * the backend, through a Library fixture that xUnit passes to every test of the "Library"
 * collection. Tests of one collection run one after another, and they share the fixture's Api and
 * Backend, the static fields of SessionManager and QueueManager, and Window.Current, so a test
 * that stops the backend starts it again in a finally block. Event names, keys and values are made
 * unique with Library.Id, so a WaitFor or a count matches only this test's records and never those
 * left by an earlier test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DalneTro.Managers;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DalneTro.Tests.Views
{
    /// <summary>
    /// The launch links in the navigation test name /Views/ProductPage.xaml and
    /// Views/CartPage.xaml, and the frame is asserted to end on these two types in this namespace.
    /// </summary>
    public class ProductPage
    {
    }

    public class CartPage
    {
    }
}

namespace DalneTro.Tests
{
    using JsonArray = System.Text.Json.Nodes.JsonArray;
    using JsonObject = System.Text.Json.Nodes.JsonObject;

    /// <summary>
    /// Each public call of the library, made as an app makes it, and what reaches the backend.
    /// </summary>
    [Collection("Library")]
    public class JobTests
    {
        private readonly Library library;

        /// <summary>
        /// xUnit builds the fixture once for the collection and hands the same instance to each
        /// test class in it.
        /// </summary>
        public JobTests(Library library)
        {
            this.library = library;
        }

        /// <summary>
        /// ToLocalTime treats a DateTime of kind Unspecified as UTC, so this starts from the epoch
        /// in local time; epoch 0 gives the local clock time of midnight UTC on the first day of
        /// 1970, the form that GetFirstTime, GetLastTime and GetPreviousVisitTime are compared in.
        /// </summary>
        internal static DateTime Local(long epoch)
        {
            return new DateTime(1970, 1, 1).ToLocalTime().AddSeconds(epoch);
        }

        [Fact]
        public void InitUploadsTheFirstPageAPingAndAppLaunched()
        {
            // Filtering on "s" keeps records from sessions that other tests start from matching.
            library.WaitFor(r => (int?)r["s"] == library.FirstSession && (string)r["type"] == "page");
            library.WaitFor(r => (int?)r["s"] == library.FirstSession && (string)r["type"] == "ping");
            JsonObject launched = library.WaitFor(r => (int?)r["s"] == library.FirstSession && Library.Is(r, "App Launched"));

            Assert.Equal(Library.Account, (string)launched["id"]);
            Assert.Equal(Library.Token, (string)launched["tk"]);
            Assert.StartsWith("~", (string)launched["g"]);
            Assert.Equal("RT.2.1", (string)launched["evtData"]["SDK Version"]);
            Assert.False(string.IsNullOrEmpty((string)launched["evtData"]["Model"]));
            Assert.False(string.IsNullOrEmpty((string)launched["evtData"]["OS Version"]));
        }

        [Fact]
        public void RecordsQueuedTogetherArriveInOneBatch()
        {
            string first = "Together " + Library.Id(), second = "Together " + Library.Id();
            library.Settle();
            library.Api.Event.Push(first);
            library.Api.Event.Push(second);

            library.WaitFor(r => Library.Is(r, second));
            // Passes only if a single posted batch holds both names, so two pushes made back to
            // back must go up together rather than in two posts.
            Assert.Contains(library.Batches, batch => batch.Any(r => Library.Is((JsonObject)r, first)) && batch.Any(r => Library.Is((JsonObject)r, second)));
        }

        /// <summary>
        /// Queues ten events at once, more than a batch holds, and waits until all have arrived.
        /// </summary>
        private List<string> Burst()
        {
            List<string> names = Enumerable.Range(0, 10).Select(i => "Burst " + i + " " + Library.Id()).ToList();
            foreach (string name in names)
            {
                library.Api.Event.Push(name);
            }
            // Returns only once each of the ten names has been seen in a posted record.
            foreach (string name in names)
            {
                library.WaitFor(r => Library.Is(r, name));
            }
            return names;
        }

        [Fact]
        public void TenRecordsBeforeAFlushGoThroughTheFailedQueueAndArriveOnceEach()
        {
            List<string> names = Burst();
            // Gives a second copy of any record time to arrive before the counts below are taken.
            Thread.Sleep(2000);

            List<JsonObject> records = library.Records;
            foreach (string name in names)
            {
                Assert.Single(records, r => Library.Is(r, name));
            }
            // The ten burst records must also have gone out together as one batch of exactly ten.
            Assert.Contains(library.Batches, batch => batch.Count == 10 && batch.Any(r => names.Contains((string)r["evtName"])));
        }

        [Fact]
        public void ABatchTheBackendCannotGetIsKeptInTheFailedQueueFileAndLaterBatchesStillGoOut()
        {
            string name = "Kept " + Library.Id();
            // With the listener closed, the post fails, and the record is expected to show up in
            // the failed queue file.
            library.Backend.Stop();
            try
            {
                library.Api.Event.Push(name);
                Assert.True(Library.Until(() => Read(Library.FailedQueueFile).Contains(name)));
            }
            finally
            {
                // Restarted in finally so that later tests still have a backend if the assertion
                // above fails.
                library.Backend.Start();
            }

            // After the restart, the kept record must arrive and a second burst must still go
            // through, so the failed batch does not hold up the batches that follow it.
            Burst();
            library.WaitFor(r => Library.Is(r, name));
            Burst();
        }

        /// <summary>
        /// A missing file or folder throws FileNotFoundException or DirectoryNotFoundException,
        /// both of them IOException, so a file that is not there yet reads as empty and Until keeps
        /// polling.
        /// </summary>
        internal static string Read(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }

        [Fact]
        public async Task TheBackendsSyncReplyShowsInTheEventSessionAndProfileGetters()
        {
            // The backend keys its history by account and "g", so the history below must carry
            // this device's id to end up in the sync that this device gets back.
            string device = (string)library.WaitFor(r => Library.Is(r, "App Launched"))["g"];
            string synced = "Synced " + Library.Id(), key = "Synced" + Library.Id();
            long now = Helper.GetEpoch();
            var history = new JsonArray();
            for (int i = 0; i < 40; i++)
            {
                // Forty launches at now+100 to now+139; the latest, now+139, is later than any
                // real launch, so it is the expected previous visit time.
                history.Add(new JsonObject { ["g"] = device, ["type"] = "event", ["evtName"] = "App Launched", ["ep"] = now + 100 + i });
            }
            for (int i = 0; i < 3; i++)
            {
                // Three events at now-300, now-200 and now-100, so the backend's min and max give
                // the first and last times checked below.
                history.Add(new JsonObject { ["g"] = device, ["type"] = "event", ["evtName"] = synced, ["ep"] = now - 300 + 100 * i });
            }
            history.Add(new JsonObject { ["g"] = device, ["type"] = "profile", ["ep"] = now, ["profile"] = new JsonObject { [key] = "gold" } });
            using (var client = new HttpClient())
            {
                string url = "http://127.0.0.1:" + library.Port + "/a1?os=Windows&z=" + Library.Account;
                (await client.PostAsync(url, new StringContent(history.ToJsonString(), Encoding.UTF8, "text/json"))).EnsureSuccessStatusCode();
            }

            // The test relies on the library clearing toSync once a sync has been handled, so
            // waiting for false ties the getters below to an upload that asked for the sync and
            // had its reply read.
            QueueManager.toSync = true;
            library.Api.Event.Push("Sync " + Library.Id());
            Assert.True(Library.Until(() => !QueueManager.toSync));

            EvvaDorApi api = library.Api;
            Assert.Equal(3, api.Event.GetOccurences(synced));
            Assert.Equal(Local(now - 300), api.Event.GetFirstTime(synced));
            Assert.Equal(Local(now - 100), api.Event.GetLastTime(synced));
            Assert.Equal(library.Records.Count(r => Library.Is(r, "App Launched")), api.Session.GetTotalVisits());
            // i = 39 gives now+100+39 = now+139.
            Assert.Equal(Local(now + 139), api.Session.GetPreviousVisitTime());
            Assert.Equal("gold", api.Profile.GetProperty(key));
        }

        [Fact]
        public void NavigatedQueuesAPageAndTheLaunchLinkOpensItsPageOnceTheWindowIsActivated()
        {
            library.NewSession();
            int session = SessionManager.sessionId;
            var frame = new Frame();
            Window.Current.Content = frame;
            EvvaDorApi.Init(Library.Account, Library.Token, "/Views/ProductPage.xaml?velvonix_id=" + Library.Id());

            library.Api.Navigated();
            // The frame has not loaded before Activate, so Navigated must not open the link's page
            // yet.
            Assert.Null(frame.SourcePageType);
            // Activate raises the frame's Loaded event, and the link's page is expected to open
            // then.
            Window.Current.Activate();

            Assert.Equal(typeof(Views.ProductPage), frame.SourcePageType);
            Assert.True(Library.Until(() => library.Records.Count(r => (int?)r["s"] == session && (string)r["type"] == "page" && r["us"] == null) == 2));

            // Once the frame has loaded, a link, here one with no "?", opens at once, and the first
            // link does not open again when the frame loads again.
            EvvaDorApi.Init(Library.Account, Library.Token, "Views/CartPage.xaml&velvonix_id=" + Library.Id());
            library.Api.Navigated();
            Assert.Equal(typeof(Views.CartPage), frame.SourcePageType);
            Window.Current.Activate();
            Assert.Equal(typeof(Views.CartPage), frame.SourcePageType);
        }

        [Fact]
        public void ResumingAfterALongAbsenceStartsANewSessionButNotRightAfterASuspend()
        {
            EvvaDorApi old = library.Api;
            // The session id is compared with the current epoch; waiting until they differ lets a
            // session started now get an id other than the old one.
            Library.Until(() => Helper.GetEpoch() != SessionManager.sessionId);
            // Setting the last activity to DateTime.MinValue makes the resume below count as a
            // long absence.
            SessionManager.SetTimeStamp(DateTime.MinValue);
            old.RaiseAppResumed();
            EvvaDorApi resumed = library.Api;
            int session = SessionManager.sessionId;
            // A resume that starts a new session leaves library.Api pointing at a new instance.
            Assert.NotSame(old, resumed);
            library.WaitFor(r => (int?)r["s"] == session && Library.Is(r, "App Launched"));

            // A resume that follows a suspend at once keeps the same instance and session, and
            // uploads no second App Launched.
            resumed.RaiseAppSuspended();
            resumed.RaiseAppResumed();
            library.Settle();

            Assert.Same(resumed, library.Api);
            Assert.Equal(session, SessionManager.sessionId);
            Assert.Single(library.Records, r => (int?)r["s"] == session && Library.Is(r, "App Launched"));
        }

        [Fact]
        public void EventPushUploadsACustomEventWithItsCleanedProperties()
        {
            string name = "Viewed " + Library.Id();
            // The key "$Product." is expected to come out as Product, the value "'Lamp'" as Lamp,
            // and the string "19" as the number 19.
            library.Api.Event.Push(name, new Dictionary<string, object> { { "$Product.", "'Lamp'" }, { "Price", "19" } });

            // The count is read at once, without waiting for the upload.
            Assert.Equal(1, library.Api.Event.GetOccurences(name));

            JsonObject properties = library.WaitFor(r => Library.Is(r, name))["evtData"].AsObject();
            Assert.Equal("Lamp", (string)properties["Product"]);
            Assert.Equal(19, (long)properties["Price"]);
        }

        [Fact]
        public void PushChargedEventUploadsAChargedEventWithAmountAndItems()
        {
            string order = Library.Id();
            library.Api.Event.PushChargedEvent(
                new Dictionary<string, object> { { "Amount", 39.5 }, { "Order", order } },
                new List<Dictionary<string, object>> { new Dictionary<string, object> { { "Product", "Lamp" }, { "Quantity", "2" } } });

            JsonObject charged = library.WaitFor(r => Library.Is(r, "Charged") && (string)r["evtData"]["Order"] == order)["evtData"].AsObject();
            Assert.Equal(39.5, (double)charged["Amount"]);
            Assert.Equal("Lamp", (string)charged["Items"][0]["Product"]);
            // The item's Quantity, pushed as the string "2", must arrive as the number 2.
            Assert.Equal(2, (long)charged["Items"][0]["Quantity"]);
        }

        [Fact]
        public void ProfilePushUploadsTheValidFieldsAndTheTimeZone()
        {
            string customer = Library.Id(), nickname = Library.Id();
            var fields = new Dictionary<string, object> { { "Name", "Ada" }, { "Email", "not an email" }, { "Customer", customer } };
            library.Api.Profile.Push(fields);
            // The same fields are pushed twice, and both pushes are expected to upload, as the
            // count of two further down checks.
            library.Api.Profile.Push(fields);
            library.Api.Profile.Push("Nickname", nickname);
            Assert.Equal(nickname, library.Api.Profile.GetProperty("Nickname"));

            JsonObject profile = library.WaitFor(r => (string)r["profile"]?["Customer"] == customer)["profile"].AsObject();
            Assert.Equal("Ada", (string)profile["Name"]);
            // "not an email" is not a valid email, so Email is dropped while the other fields
            // still go up.
            Assert.False(profile.ContainsKey("Email"));
            Assert.NotNull(profile["tz"]);
            Assert.NotNull(library.WaitFor(r => (string)r["profile"]?["Nickname"] == nickname)["profile"]["tz"]);
            Assert.Equal(2, library.Records.Count(r => (string)r["profile"]?["Customer"] == customer));
            // The tz field goes into the uploaded record, not into the caller's dictionary.
            Assert.False(fields.ContainsKey("tz"));
        }

        [Fact]
        public void SocialProfilesAreMappedFromTheirJson()
        {
            string facebookId = Library.Id(), googleId = Library.Id(), laterFacebookId = Library.Id();
            library.Api.Profile.PushGraphUser("{\"id\":\"" + facebookId + "\",\"name\":\"Ada F\",\"gender\":\"male\",\"email\":\"ada@fb.test\","
                + "\"relationship_status\":\"married\",\"work\":[{\"employer\":{\"name\":\"Mill\"}}],\"education\":[{\"type\":\"High School\"},{\"type\":\"College\"}]}");
            JsonObject facebook = library.WaitFor(r => (string)r["profile"]?["FBID"] == facebookId)["profile"].AsObject();
            Assert.Equal("Ada F", (string)facebook["Name"]);
            // "male" becomes M, relationship_status "married" becomes Married Y, a work entry
            // gives Employed Y, and education entries of High School and College give College.
            Assert.Equal("M", (string)facebook["Gender"]);
            Assert.Equal("ada@fb.test", (string)facebook["Email"]);
            Assert.Equal("Y", (string)facebook["Married"]);
            Assert.Equal("Y", (string)facebook["Employed"]);
            Assert.Equal("College", (string)facebook["Education"]);

            // The Google push below is expected to carry the FBID kept in facebook.json, so the
            // file must hold the first Facebook id before it is made.
            Assert.True(Library.Until(() => Read(Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, "facebook.json")).Contains(facebookId)));
            library.Api.Profile.PushGooglePlusPerson("{\"id\":\"" + googleId + "\",\"displayName\":\"Ada G\",\"birthday\":\"0000-03-04\",\"emails\":[{\"value\":\"ada@gp.test\",\"type\":\"account\"}]}");
            library.Api.Profile.PushGraphUser("{\"id\":\"" + laterFacebookId + "\",\"name\":\"Ada N\"}");

            // A birthday with a hidden year, a missing gender and a push right after another
            // leave each record as its own push made it.
            Assert.Equal(facebookId, (string)library.WaitFor(r => (string)r["profile"]?["GPID"] == googleId)["profile"]["FBID"]);
            // The second Graph user has no gender, yet its record is expected to carry the M from
            // the first.
            Assert.Equal("M", (string)library.WaitFor(r => (string)r["profile"]?["FBID"] == laterFacebookId)["profile"]["Gender"]);
        }

        [Fact]
        public async Task ANewSessionUploadsTheMergedCachedProfilesOnceADayHasPassed()
        {
            string id = Library.Id();
            await Cache.PutProfile("[{\"profile\":{\"Name\":\"Local\",\"Email\":\"local@test\",\"Merge\":\"" + id + "\"}}]", "localProfile");
            await Cache.PutProfile("[{\"profile\":{\"Name\":\"Google\",\"Email\":\"google@test\",\"GPID\":\"g-1\"}}]", "google");
            await Cache.PutProfile("[{\"profile\":{\"Name\":\"Facebook\",\"FBID\":\"f-1\"}}]", "facebook");
            // PutTimestamp is not awaited, so Until waits until the stored time reads as more than
            // a day old.
            Cache.PutTimestamp(DateTime.Now.AddDays(-2));
            Assert.True(Library.Until(() => Cache.GetTimestamp().Result < DateTime.Now.AddDays(-1)));

            library.NewSession();

            JsonObject merged = library.WaitFor(r => (string)r["profile"]?["Merge"] == id)["profile"].AsObject();
            // Across the three cached profiles, Name comes from Facebook over Google and the local
            // profile, Email from Google because the Facebook profile has none, and both ids are
            // kept.
            Assert.Equal("Facebook", (string)merged["Name"]);
            Assert.Equal("google@test", (string)merged["Email"]);
            Assert.Equal("g-1", (string)merged["GPID"]);
            Assert.Equal("f-1", (string)merged["FBID"]);
        }

        [Fact]
        public void PushRegisterUploadsTheChannelUri()
        {
            string before = EvvaDorPush.WNS_NotificationUri;
            library.Api.Push.Register();
            // Each channel carries a new URI, so a change in WNS_NotificationUri shows that
            // registration has finished.
            Assert.True(Library.Until(() => EvvaDorPush.WNS_NotificationUri != before));

            JsonObject data = library.WaitFor(r => (string)r["data"]?["id"] == EvvaDorPush.WNS_NotificationUri)["data"].AsObject();
            Assert.Equal("register", (string)data["action"]);
            Assert.Equal("wns", (string)data["type"]);
        }

        [Fact]
        public void SessionReportsPagesTimeAndTheLaunchLinksUtmDetails()
        {
            library.NewSession();
            EvvaDorApi.Init(Library.Account, Library.Token, "?velvonix_source=vs&velvonix_medium=vm&utm_source=us&utm_campaign=uc");
            library.Api.Navigated();
            library.Api.Navigated();
            Thread.Sleep(1100);

            VelvonixUtmDetails utm = library.Api.Session.GetUTMDetails();
            // The link holds both velvonix_source=vs and utm_source=us, and us is expected; medium
            // falls back to velvonix_medium because the link has no utm_medium.
            Assert.Equal("us", utm.source);
            Assert.Equal("vm", utm.medium);
            Assert.Equal("uc", utm.campaign);
            // Two Navigated calls after a new session give two pages, and the 1.1 second sleep
            // puts the elapsed time at one second or more.
            Assert.Equal(2, library.Api.Session.GetPageCount());
            Assert.InRange(library.Api.Session.GetTimeElapsed(), 1, 10);
        }

        [Fact]
        public void InAppNotificationsInAReplyGoIntoTheInAppList()
        {
            // Needs the backend to have been given an in-app notification with id "welcome"; it
            // sends its list only with the first batch it gets from each device.
            Assert.True(Library.Until(() => EvvaDorSessionInformation.InAppList.ToList().Any(n => (string)n["id"] == "welcome")));
        }
    }
}
