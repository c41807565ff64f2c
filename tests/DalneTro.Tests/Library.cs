/*
 * Starts the library once, as an app would, against a stub Backend on a loopback port picked at
 * run time. The constructor wipes local storage, points the library at the stub through an
 * environment variable, starts the stub and then calls Init. The stub's Received event fills a
 * locked list of posted batches, which tests read as snapshots and poll with WaitFor and Until.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using DalneTro.Managers;
using Server;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalneTro.Tests
{
    using JsonArray = System.Text.Json.Nodes.JsonArray;
    using JsonObject = System.Text.Json.Nodes.JsonObject;

    public class TestApp : Application
    {
    }

    /// <summary>
    /// xUnit creates one Library for all classes tagged with this collection and disposes it after
    /// the last of them.
    /// </summary>
    [CollectionDefinition("Library")]
    public class LibraryCollection : ICollectionFixture<Library>
    {
    }

    /// <summary>
    /// The library started once, as an app starts it, against stubs/Server on a free loopback port.
    /// </summary>
    public sealed class Library : IDisposable
    {
        public const string Account = "acct-test";
        public const string Token = "token-test";

        public readonly Backend Backend;
        public readonly int FirstSession;
        public readonly int Port;
        /// <summary>
        /// The stub's thread fills this list while tests read it, so every access locks the list
        /// itself.
        /// </summary>
        private readonly List<JsonArray> batches = new List<JsonArray>();

        public Library()
        {
            // Starts from an empty local folder, so files left there by earlier runs, such as the
            // failed queue, do not carry over.
            if (Directory.Exists(ApplicationData.Current.LocalFolder.Path))
            {
                Directory.Delete(ApplicationData.Current.LocalFolder.Path, true);
            }
            Directory.CreateDirectory(ApplicationData.Current.LocalFolder.Path);
            // Binding port 0 lets the OS pick a free port, and the listener is stopped right after
            // so Backend can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("EVVADOR_URL", "http://127.0.0.1:" + Port + "/a1?os=Windows&z=");

            Backend = new Backend(Port, new JsonArray(new JsonObject { ["id"] = "welcome", ["html"] = "<p>Hello</p>" }));
            Backend.Received += (account, records) =>
            {
                lock (batches)
                {
                    batches.Add(records);
                }
            };
            Backend.Start();

            new TestApp();
            Window.Current.Content = new Frame();
            // The null is cast to string so that this Init overload is chosen over the dictionary
            // one.
            EvvaDorApi.Init(Account, Token, (string)null);
            FirstSession = SessionManager.sessionId;
        }

        public EvvaDorApi Api
        {
            get { return EvvaDorApi.GetInstance(); }
        }

        public List<JsonArray> Batches
        {
            get
            {
                lock (batches)
                {
                    // Returns a copy, so callers can enumerate it while the handler keeps adding.
                    return batches.ToList();
                }
            }
        }

        public List<JsonObject> Records
        {
            get { return Batches.SelectMany(batch => batch.Cast<JsonObject>()).ToList(); }
        }

        public static string FailedQueueFile
        {
            get { return Path.Combine(ApplicationData.Current.LocalFolder.Path, "wzrkhttpcalls.json"); }
        }

        /// <summary>
        /// Waits until the backend has received a record that matches, and returns it.
        /// </summary>
        public JsonObject WaitFor(Func<JsonObject, bool> match)
        {
            JsonObject found = null;
            // The lambda stores each match in found, so the result of the last poll is what gets
            // asserted.
            Until(() => (found = Records.FirstOrDefault(match)) != null);
            Assert.True(found != null, "the backend received no such record");
            return found;
        }

        public static bool Until(Func<bool> condition)
        {
            // Polls up to 150 times, 100 ms apart, which is about fifteen seconds, then checks
            // once more; on timeout it returns false instead of throwing.
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>
        /// Queues a marker event and waits for it, so everything queued before it has been posted.
        /// </summary>
        public void Settle()
        {
            string marker = "Marker " + Guid.NewGuid();
            Api.Event.Push(marker);
            WaitFor(record => Is(record, marker));
        }

        /// <summary>
        /// Starts a new session, as when the app comes back after a long time in the background.
        /// </summary>
        public void NewSession()
        {
            // Waits until the epoch value differs from the current session id, so a session
            // started now cannot take that same value.
            Until(() => Helper.GetEpoch() != SessionManager.sessionId);
            // Backdating the timestamp by 30 minutes makes the resume below count as a return
            // after a long absence.
            SessionManager.SetTimeStamp(DateTime.Now.AddMinutes(-30));
            Api.RaiseAppResumed();
        }

        /// <summary>
        /// A unique value that stays a string through the library's AutoConvert.
        /// </summary>
        public static string Id()
        {
            // The x keeps the value from parsing as a number: without it, twelve hex characters
            // such as 123456789012 would read as a number.
            return "x" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        public static bool Is(JsonObject record, string eventName)
        {
            return (string)record["evtName"] == eventName;
        }

        public void Dispose()
        {
            Backend.Stop();
        }
    }
}
