// Stands in for the analytics backend that DalneTro uploads to: the command that starts it.
// Usage: Server <port> [in-app-notifications.json]
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;

namespace Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            JsonArray inApp = args.Length > 1 ? (JsonArray)JsonNode.Parse(File.ReadAllText(args[1])) : null;
            var backend = new Backend(port, inApp);
            backend.Received += (account, records) =>
            {
                foreach (JsonObject record in records)
                {
                    Console.WriteLine(Describe(account, record));
                }
            };
            backend.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/a1?os=Windows&z=");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// One line per record: account, device, type, and the event name, the profile's keys or
        /// what else marks the record.
        /// </summary>
        private static string Describe(string account, JsonObject record)
        {
            string detail;
            if (record["evtName"] != null)
            {
                detail = (string)record["evtName"];
            }
            else if (record["profile"] is JsonObject profile)
            {
                detail = string.Join(",", profile.Select(field => field.Key));
            }
            else if (record["data"] is JsonObject data)
            {
                detail = data["action"] + " " + data["type"] + " " + data["id"];
            }
            else
            {
                detail = string.Join(" ", new[] { "us", "um", "uc" }.Where(key => record[key] != null).Select(key => key + "=" + record[key]));
            }
            return account + " " + record["g"] + " " + record["type"] + " " + detail;
        }
    }
}
