// Stands in for the analytics backend that DalneTro uploads to, which can't be reached from here.
// It takes the batches that the library posts, keeps each device's profile and event history, and
// answers a batch that asks for a sync with that history, as the library's UserProfileManager
// reads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Server
{
    public sealed class Backend
    {
        /// <summary>
        /// How long, in seconds, a device may keep the history that a sync sends it.
        /// </summary>
        private const int ExpiresIn = 86400;

        private readonly string prefix;
        private readonly JsonArray inAppNotifications;
        private readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        private HttpListener listener;

        public Backend(int port, JsonArray inAppNotifications)
        {
            prefix = "http://127.0.0.1:" + port + "/";
            this.inAppNotifications = inAppNotifications ?? new JsonArray();
        }

        /// <summary>
        /// Raised for each batch kept, with the account it was posted to.
        /// </summary>
        public event Action<string, JsonArray> Received;

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            _ = Serve(listener);
        }

        public void Stop()
        {
            listener.Close();
        }

        private async Task Serve(HttpListener current)
        {
            while (current.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await current.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                using (HttpListenerResponse response = context.Response)
                {
                    string account = context.Request.QueryString["z"];
                    if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/a1" || string.IsNullOrEmpty(account))
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    try
                    {
                        string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        string reply = Take(account, body);
                        if (reply == null)
                        {
                            response.StatusCode = 400;
                            continue;
                        }
                        byte[] bytes = Encoding.UTF8.GetBytes(reply);
                        response.ContentType = "application/json";
                        response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                        response.StatusCode = 500;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps one posted batch and returns the reply to it, or null when the body is not a JSON
        /// array of records.
        /// </summary>
        private string Take(string account, string body)
        {
            JsonArray records;
            try
            {
                records = JsonNode.Parse(body) as JsonArray;
            }
            catch (Exception)
            {
                return null;
            }
            if (records == null || records.Any(record => !(record is JsonObject)))
            {
                return null;
            }

            var reply = new JsonObject();
            lock (devices)
            {
                Device syncing = null;
                foreach (JsonObject record in records)
                {
                    string key = account + "/" + ((string)record["g"] ?? string.Empty);
                    if (!devices.TryGetValue(key, out Device device))
                    {
                        device = new Device();
                        devices[key] = device;
                    }
                    Keep(device, record);

                    if (record["dsync"]?.GetValueKind() == System.Text.Json.JsonValueKind.True)
                    {
                        syncing = device;
                    }
                    if (!device.InAppSent && inAppNotifications.Count > 0)
                    {
                        device.InAppSent = true;
                        reply["inapp_win_notifs"] = inAppNotifications.DeepClone();
                    }
                }
                // Built once, after the whole batch is kept, so the reply holds all of it.
                if (syncing != null)
                {
                    reply["evpr"] = Sync(syncing);
                }
                Received?.Invoke(account, records);
            }
            return reply.ToJsonString();
        }

        private static void Keep(Device device, JsonObject record)
        {
            string type = (string)record["type"];
            if (type == "profile" && record["profile"] is JsonObject profile)
            {
                foreach (KeyValuePair<string, JsonNode> field in profile)
                {
                    device.Profile[field.Key] = field.Value?.DeepClone();
                }
            }
            else if (type == "event" && record["evtName"] != null)
            {
                string name = (string)record["evtName"];
                long epoch = (long)record["ep"];
                if (device.Events.TryGetValue(name, out long[] counts))
                {
                    counts[0]++;
                    counts[1] = Math.Min(counts[1], epoch);
                    counts[2] = Math.Max(counts[2], epoch);
                }
                else
                {
                    device.Events[name] = new long[] { 1, epoch, epoch };
                }
            }
        }

        private static JsonObject Sync(Device device)
        {
            var events = new JsonObject();
            foreach (KeyValuePair<string, long[]> entry in device.Events)
            {
                events[entry.Key] = new JsonArray(entry.Value[0], entry.Value[1], entry.Value[2]);
            }
            return new JsonObject
            {
                ["profile"] = device.Profile.DeepClone(),
                ["events"] = events,
                ["expires_in"] = ExpiresIn
            };
        }

        private sealed class Device
        {
            public readonly JsonObject Profile = new JsonObject();
            public readonly Dictionary<string, long[]> Events = new Dictionary<string, long[]>();
            public bool InAppSent;
        }
    }
}
