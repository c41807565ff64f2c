// The host app's part, as a UWP app does it: its Application, a page for deep links and a Frame in
// the window, then the library's calls.
// Usage: Example <accountId> <token> [launchLink]
using System;
using System.Collections.Generic;
using System.Threading;
using DalneTro;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Example
{
    public class App : Application
    {
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            new App();
            Window.Current.Content = new Frame();

            EvvaDorApi api = EvvaDorApi.Init(args[0], args[1], args.Length > 2 ? args[2] : null);
            api.Navigated();
            Window.Current.Activate();
            api.Push.Register();
            api.Profile.Push(new Dictionary<string, object>
            {
                { EvvaDorProfile.Name, "Ada Lovelace" },
                { EvvaDorProfile.Email, "ada@example.com" },
                { EvvaDorProfile.Phone, "5550123456" },
                { "Plan", "gold" }
            });
            api.Event.Push("Product Viewed", new Dictionary<string, object> { { "Product", "Lamp" }, { "Price", "19.99" } });
            api.Event.PushChargedEvent(
                new Dictionary<string, object> { { "Amount", 39.98 }, { "Payment mode", "card" } },
                new List<Dictionary<string, object>> { new Dictionary<string, object> { { "Product", "Lamp" }, { "Quantity", 2 } } });

            // The library uploads on its own timer; wait until nothing is left to post and the
            // backend's sync has come back.
            var settings = ApplicationData.Current.LocalSettings.Values;
            for (int i = 0; i < 150 && (settings["VelvonixRequest"] != null || settings["evdts"] == null); i++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(1500);

            VelvonixUtmDetails utm = api.Session.GetUTMDetails();
            Console.WriteLine("UTM source={0} medium={1} campaign={2}", utm.source, utm.medium, utm.campaign);
            Console.WriteLine("Visits {0}, previous visit {1}, pages {2}, seconds in session {3}",
                api.Session.GetTotalVisits(), api.Session.GetPreviousVisitTime(), api.Session.GetPageCount(), api.Session.GetTimeElapsed());
            foreach (string name in new[] { "App Launched", "Notification Clicked", "Product Viewed", "Charged" })
            {
                Console.WriteLine("{0}: {1} time(s), first {2}, last {3}",
                    name, api.Event.GetOccurences(name), api.Event.GetFirstTime(name), api.Event.GetLastTime(name));
            }
            foreach (string key in new[] { EvvaDorProfile.Name, EvvaDorProfile.Email, EvvaDorProfile.Phone, "Plan" })
            {
                Console.WriteLine("Profile {0} = {1}", key, api.Profile.GetProperty(key));
            }
            Console.WriteLine("Frame shows {0}", ((Frame)Window.Current.Content).SourcePageType);
        }
    }
}

namespace Example.Views
{
    /// <summary>
    /// The page that a launch link such as /Views/ProductPage.xaml?velvonix_id=7 opens.
    /// </summary>
    public class ProductPage
    {
    }
}
