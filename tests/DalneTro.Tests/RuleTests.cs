/*
 * Checks the library's input rules by pushing events, profiles and launch links through the shared
 * Library fixture and reading what the stub backend received. Each test tags its data with fresh
 * Id values and finds its own records with WaitFor, so records from other tests in the shared
 * stream do not interfere. Checks that something was not sent first call Settle. Tests that change
 * process-wide state, such as the static instance, the current culture or the failed-queue file,
 * restore or delete it before they finish.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using DalneTro.Exceptions;
using DalneTro.Managers;
using Xunit;

namespace DalneTro.Tests
{
    using JsonObject = System.Text.Json.Nodes.JsonObject;

    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    [Collection("Library")]
    public class RuleTests
    {
        private readonly Library library;

        public RuleTests(Library library)
        {
            this.library = library;
        }

        [Fact]
        public void RefusalsThrowOrQueueNothing()
        {
            // An empty account and a null token are each expected to throw at Init.
            Assert.Throws<EvvaDorInitException>(() => EvvaDorApi.Init("", Library.Token, (string)null));
            Assert.Throws<EvvaDorInitException>(() => EvvaDorApi.Init(Library.Account, null, (string)null));
            // Clears the private static instance through reflection so GetInstance sees an
            // uninitialized library; the finally block puts it back so later tests keep the live
            // one.
            FieldInfo instance = typeof(EvvaDorApi).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
            object current = instance.GetValue(null);
            instance.SetValue(null, null);
            try
            {
                Assert.Throws<EvvaDorInitException>(() => EvvaDorApi.GetInstance());
            }
            finally
            {
                instance.SetValue(null, current);
            }

            string marker = Library.Id();
            // Settling first turns the count of data records into a fixed baseline before the
            // three calls below.
            library.Settle();
            int registrations = library.Records.Count(r => (string)r["type"] == "data");
            // None of these three calls is expected to post a record carrying the marker, and the
            // count of data records is expected to stay the same.
            library.Api.Event.Push("Stayed", new Dictionary<string, object> { { "marker", marker } });
            library.Api.Event.Push("", new Dictionary<string, object> { { "marker", marker } });
            library.Api.Push.SendWNSNotificationUri("");
            // This marker is queued after the three calls, so once it arrives anything they posted
            // would have arrived too.
            library.Settle();

            Assert.DoesNotContain(library.Records, r => (string)r["evtData"]?["marker"] == marker);
            Assert.Equal(registrations, library.Records.Count(r => (string)r["type"] == "data"));
        }

        [Fact]
        public void EventPropertiesAreCleanedConvertedAndCappedWithErrors()
        {
            string name = "Cleaned " + Library.Id(), longName = "A rather long event name " + Library.Id();
            // Expected results are keys and values stripped of quotes, colon and backslash,
            // numeric and boolean strings converted, the DateTime sent as $D_ plus Unix seconds,
            // the 40-char key cut to 32 and the 130-char value cut to 120 plus three dots.
            library.Api.Event.Push(name, new Dictionary<string, object>
            {
                { "'Key:\\", "\"quoted\\" },
                { "Count", "-42" },
                { "Ratio", "2.5" },
                { "Gift", "False" },
                { "When", new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc) },
                { new string('k', 40), "short" },
                { "Note", new string('n', 130) }
            });
            library.Api.Event.Push(longName);

            JsonObject cleaned = library.WaitFor(r => Library.Is(r, name));
            JsonObject properties = cleaned["evtData"].AsObject();
            Assert.Equal("quoted", (string)properties["Key"]);
            Assert.Equal(-42, (long)properties["Count"]);
            Assert.Equal(2.5, (double)properties["Ratio"]);
            Assert.False((bool)properties["Gift"]);
            // 1577836800 is the Unix seconds of the UTC DateTime pushed above.
            Assert.Equal("$D_1577836800", (string)properties["When"]);
            Assert.Equal("short", (string)properties[new string('k', 32)]);
            Assert.Equal(new string('n', 120) + "...", (string)properties["Note"]);
            // Besides the cleaned properties, the record itself is expected to carry error code
            // 521, while the long name's record carries 510.
            Assert.Equal("521", (string)cleaned["velvonix_error"]["c"]);
            Assert.Equal("510", (string)library.WaitFor(r => Library.Is(r, longName))["velvonix_error"]["c"]);
        }

        [Fact]
        public void ChargedAmountKeepsNumbersParsesStringsAndDropsOtherTypes()
        {
            var amounts = new Dictionary<string, object> { { Library.Id(), 5 }, { Library.Id(), 1.25f }, { Library.Id(), "7.5" }, { Library.Id(), "seven" }, { Library.Id(), 3m } };
            CultureInfo culture = CultureInfo.CurrentCulture;
            // With a comma decimal separator and a dot group separator, a current-culture parse
            // would read 7.5 as 75. The test expects 7.5, so the amount must parse the same way in
            // any culture.
            var commaDecimals = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            commaDecimals.NumberFormat.NumberDecimalSeparator = ",";
            commaDecimals.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = commaDecimals;
            try
            {
                foreach (KeyValuePair<string, object> amount in amounts)
                {
                    // Only string amounts get an item list, whose Price string is expected to be
                    // parsed too; the other amounts pass null items.
                    library.Api.Event.PushChargedEvent(new Dictionary<string, object> { { "Amount", amount.Value }, { "Order", amount.Key } },
                        amount.Value is string ? new List<Dictionary<string, object>> { new Dictionary<string, object> { { "Price", "2.5" } } } : null);
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Func<string, JsonObject> charged = order => library.WaitFor(r => Library.Is(r, "Charged") && (string)r["evtData"]["Order"] == order)["evtData"].AsObject();
            List<string> orders = amounts.Keys.ToList();
            // Expected results: int 5 and float 1.25 stay numbers, and 1.25 is exact in binary, so
            // the double comparison holds. The string 7.5 is parsed, seven and the decimal are
            // dropped, and null items arrive as an empty array.
            Assert.Equal(5, (int)charged(orders[0])["Amount"]);
            Assert.Equal(1.25, (double)charged(orders[1])["Amount"]);
            Assert.Equal(7.5, (double)charged(orders[2])["Amount"]);
            Assert.Equal(2.5, (double)charged(orders[2])["Items"][0]["Price"]);
            Assert.False(charged(orders[3]).ContainsKey("Amount"));
            Assert.False(charged(orders[4]).ContainsKey("Amount"));
            Assert.Empty(charged(orders[4])["Items"].AsArray());
        }

        [Fact]
        public void ProfileFieldsFollowTheirRules()
        {
            string first = Library.Id(), second = Library.Id(), third = Library.Id(), withZone = Library.Id();
            library.Api.Profile.Push(new Dictionary<string, object>
            {
                { "Marker", first },
                { EvvaDorProfile.Name, 5 },
                { EvvaDorProfile.Email, "ada@example.com" },
                { EvvaDorProfile.Phone, "555 0123 456" },
                { EvvaDorProfile.Gender, "F" },
                { EvvaDorProfile.Employed, "Y" },
                { EvvaDorProfile.DOB, new DateTime(2001, 3, 5) },
                { EvvaDorProfile.Age, 0 },
                { EvvaDorProfile.Identity, "12345" },
                { EvvaDorProfile.MSG_email, "true" },
                { EvvaDorProfile.MSG_sms, "true" },
                { "'Plan'", "gold" }
            });
            library.Api.Profile.Push(new Dictionary<string, object> { { "Marker", second }, { EvvaDorProfile.Age, 119 }, { EvvaDorProfile.DOB, "2001-03-05" }, { EvvaDorProfile.Email, "nobody" } });
            library.Api.Profile.Push(new Dictionary<string, object> { { "Marker", third }, { EvvaDorProfile.Age, 120 } });
            library.Api.Profile.Push(new Dictionary<string, object> { { "Marker", withZone }, { "tz", "UTC" } });

            // From the first push, the numeric Name and Age 0 are expected to be dropped. Phone
            // keeps its spaces and gains a cc of the current region, DOB becomes $D_ with
            // yyyyMMdd, and Identity becomes a number. MSG_email turns true, MSG_sms is dropped
            // and the quoted key loses its quotes.
            JsonObject profile = library.WaitFor(r => (string)r["profile"]?["Marker"] == first)["profile"].AsObject();
            Assert.False(profile.ContainsKey(EvvaDorProfile.Name));
            Assert.Equal("ada@example.com", (string)profile["Email"]);
            Assert.Equal("555 0123 456", (string)profile["Phone"]);
            Assert.Equal(RegionInfo.CurrentRegion.TwoLetterISORegionName, (string)profile["cc"]);
            Assert.Equal("F", (string)profile["Gender"]);
            Assert.Equal("Y", (string)profile["Employed"]);
            Assert.Equal("$D_20010305", (string)profile["DOB"]);
            Assert.False(profile.ContainsKey(EvvaDorProfile.Age));
            Assert.Equal(12345, (long)profile["Identity"]);
            Assert.True((bool)profile["MSG-email"]);
            Assert.False(profile.ContainsKey(EvvaDorProfile.MSG_sms));
            Assert.Equal("gold", (string)profile["Plan"]);
            // A tz is expected even though the first push set none.
            Assert.NotNull(profile["tz"]);

            // Age 119 is kept, while the 120 in the third push is dropped, which places the upper
            // bound between them; a DOB given as a string and an Email of nobody are both dropped.
            JsonObject later = library.WaitFor(r => (string)r["profile"]?["Marker"] == second)["profile"].AsObject();
            Assert.Equal(119, (int)later["Age"]);
            Assert.False(later.ContainsKey(EvvaDorProfile.DOB));
            Assert.False(later.ContainsKey(EvvaDorProfile.Email));
            Assert.False(library.WaitFor(r => (string)r["profile"]?["Marker"] == third)["profile"].AsObject().ContainsKey(EvvaDorProfile.Age));
            // A tz pushed as UTC is expected to come back as the local standard time zone name.
            Assert.Equal(TimeZoneInfo.Local.StandardName, (string)library.WaitFor(r => (string)r["profile"]?["Marker"] == withZone)["profile"]["tz"]);
        }

        [Fact]
        public void LaunchLinksGiveUtmPagesAndPushClicksOnlyWithAnId()
        {
            string pushId = Library.Id(), withoutId = Library.Id(), encodedId = Library.Id(), dictionaryId = Library.Id();
            EvvaDorApi.Init(Library.Account, Library.Token, "app://open?velvonix_id=" + pushId + "&velvonix_campaign=spring&w$_note=hi&other=1");
            EvvaDorApi.Init(Library.Account, Library.Token, "?velvonix_source=" + withoutId + "&velvonix_extra=" + withoutId);
            EvvaDorApi.Init(Library.Account, Library.Token, WebUtility.UrlEncode("?velvonix_id=" + encodedId + "&utm_medium=mail"));
            EvvaDorApi.Init(Library.Account, Library.Token, new Dictionary<string, string> { { "velvonix_id", dictionaryId } });
            library.Api.Navigated();

            // The click event is expected to carry the id, the campaign and the w$_ parameter, but
            // not the unrelated parameter other.
            JsonObject clicked = library.WaitFor(r => Library.Is(r, "Notification Clicked") && (string)r["evtData"]["velvonix_id"] == pushId)["evtData"].AsObject();
            Assert.Equal("spring", (string)clicked["velvonix_campaign"]);
            Assert.Equal("hi", (string)clicked["w$_note"]);
            Assert.False(clicked.ContainsKey("other"));
            library.WaitFor(r => (string)r["type"] == "page" && (string)r["uc"] == "spring");
            // The link without an id is expected to yield a page with its source in us, and its
            // extra parameter is expected in no record.
            library.WaitFor(r => (string)r["type"] == "page" && (string)r["us"] == withoutId);
            library.WaitFor(r => Library.Is(r, "Notification Clicked") && (string)r["evtData"]["velvonix_id"] == encodedId);
            library.WaitFor(r => (string)r["type"] == "page" && (string)r["um"] == "mail");
            library.WaitFor(r => Library.Is(r, "Notification Clicked") && (string)r["evtData"]["velvonix_id"] == dictionaryId);
            Assert.DoesNotContain(library.Records, r => (string)r["evtData"]?["velvonix_extra"] == withoutId);
        }

        [Fact]
        public void ASessionQueuesAtMostSevenNavigatedPages()
        {
            // A fresh session keeps pages from earlier tests from counting toward this session's
            // cap.
            library.NewSession();
            int session = SessionManager.sessionId;
            for (int i = 0; i < 10; i++)
            {
                library.Api.Navigated();
            }
            library.Settle();

            // Eight page records are expected in the session while the test name caps navigated
            // pages at seven, so one of them does not come from these ten calls.
            Assert.Equal(8, library.Records.Count(r => (int?)r["s"] == session && (string)r["type"] == "page"));
            // The session's page count is still expected to reach ten; only the queued pages are
            // capped.
            Assert.Equal(10, library.Api.Session.GetPageCount());
        }

        [Fact]
        public async Task TheFailedQueueDropsItsOldestLineOnceOverFiftyEntries()
        {
            string oldest = Batch(30), middle = Batch(25), newest = Batch(1);
            // Lets earlier queued posts finish before the file is deleted and filled directly.
            library.Settle();
            File.Delete(Library.FailedQueueFile);
            await Cache.PutToFailedQueue(oldest);
            await Cache.PutToFailedQueue(middle);
            Assert.Equal(new[] { oldest, middle }, File.ReadAllLines(Library.FailedQueueFile));

            // After two puts the file holds 55 entries and both lines stay. This put is expected
            // to leave only middle and newest, so exactly one oldest line goes, and 25 plus 1
            // entries remain.
            await Cache.PutToFailedQueue(newest);

            Assert.Equal(new[] { middle, newest }, File.ReadAllLines(Library.FailedQueueFile));
            File.Delete(Library.FailedQueueFile);
        }

        private static string Batch(int count)
        {
            // Builds one JSON array of count ping objects on a single line, so each put adds one
            // line to the file.
            return "[" + string.Join(",", Enumerable.Repeat("{\"type\":\"ping\"}", count)) + "]";
        }
    }
}
