/*
 * Keeps a local user profile (key to value) and per-event counters in two static dictionaries,
 * mirrored to the cache under "_p" and "_e". load restores both from the cache and sets
 * QueueManager.toSync once the expiry stored under TS has passed. addProfile and addEvent record
 * local changes and persist them. update merges a server JSON reply into both dictionaries and
 * clears toSync. Writes to the dictionaries happen under dataLock, but persist takes no lock of
 * its own.
 */
using System;
using System.Collections.Generic;

namespace DalneTro.Managers
{
    class UserProfileManager
    {
        /// <summary>
        /// Cache key under which the sync expiry is stored, as an epoch value comparable with
        /// Helper.GetEpoch.
        /// </summary>
        internal static readonly string TS = "evdts";
        internal static Dictionary<string, object> profileDictionary = new Dictionary<string, object>();
        /// <summary>
        /// Each value is long[3]: [0] occurrence count, [1] first-seen epoch, [2] last-seen epoch.
        /// </summary>
        internal static Dictionary<string, long[]> eventsDictionary = new Dictionary<string, long[]>();
        static private object dataLock = new object();
        internal static void load()
        {
            try
            {
                lock (dataLock)
                {
                    profileDictionary = (Dictionary<string, object>)Cache.GetFromCache("_p");
                    eventsDictionary = (Dictionary<string, long[]>)Cache.GetFromCache("_e");
                    // With no stored expiry this stays 0, so any positive current epoch marks a
                    // sync as needed.
                    int expiresAt = 0;
                    if (Cache.GetFromCache(TS) != null)
                    {
                        // Concatenating with "" turns the cached object into a string for parsing;
                        // a non-numeric value throws and ends load here, before the null checks
                        // below run.
                        expiresAt = int.Parse("" + Cache.GetFromCache(TS));
                    }
                    // The comparison is strict: a current epoch equal to expiresAt does not yet
                    // request a sync.
                    if (Helper.GetEpoch() > expiresAt)
                    {
                        QueueManager.toSync = true;
                    }
                    if (profileDictionary == null)
                    {
                        profileDictionary = new Dictionary<string, object>();
                    }
                    if (eventsDictionary == null)
                    {
                        eventsDictionary = new Dictionary<string, long[]>();
                    }
                }
            }
            catch (Exception)
            {
                //ignore
            }
        }
        /// <summary>
        /// Copies every entry of record["profile"] into profileDictionary, overwriting existing
        /// keys, then persists. Without a "profile" entry nothing changes.
        /// </summary>
        internal static void addProfile(Dictionary<string, object> record)
        {
            dynamic profile = null;
            record.TryGetValue("profile", out profile);
            if (profile != null && profileDictionary != null)
            {
                lock (dataLock)
                {
                    foreach (var p in profile)
                    {
                        profileDictionary[p.Key] = p.Value;
                    }
                }
                persist();
            }
        }

        /// <summary>
        /// Counts one occurrence of the event named by record["evtName"]; without that entry it
        /// returns without changes. For example, a first "open" at epoch 100 gives [1,100,100], and
        /// a second at 160 gives [2,100,160].
        /// </summary>
        internal static void addEvent(Dictionary<string, object> record)
        {
            if (record != null && eventsDictionary != null)
            {
                lock (dataLock)
                {
                    string eName = null;

                    foreach (var p in record)
                    {
                        if (p.Key.Equals("evtName"))
                        {
                            eName = (string)p.Value;
                        }
                    }

                    if (eName == null)
                    {
                        return;
                    }

                    long[] eCount = null;
                    eventsDictionary.TryGetValue(eName, out eCount);
                    if (eCount != null)
                    {
                        // An existing array is updated in place; the first-seen time in [1] is
                        // left alone.
                        eCount[0] = eCount[0] + 1;//count
                        eCount[2] = Helper.GetEpoch();//Last TS
                    }
                    else
                    {//First occurance
                        eCount = new long[3];
                        eCount[0] = 1;
                        eCount[1] = eCount[2] = Helper.GetEpoch();
                    }
                    // Needed for the new-array case; for an existing entry it stores the same
                    // array again.
                    eventsDictionary[eName] = eCount;
                    persist();
                }
            }
        }
        /// <summary>
        /// Writes both dictionaries to the cache under the keys load reads back.
        /// </summary>
        internal static void persist()
        {
            Cache.SetToCache("_p", profileDictionary);
            Cache.SetToCache("_e", eventsDictionary);
        }
        /// <summary>
        /// Expects JSON with an "evpr" object. Null data returns early; malformed data or a missing
        /// "evpr" throws into the catch, skipping persist and leaving toSync set.
        /// </summary>
        internal static void update(String data)
        {
            lock (dataLock)
            {
                try
                {
                    if (data == null)
                    {
                        return;
                    }
                    dynamic reply = SimpleJson.DeserializeObject(data);
                    foreach (var p in reply["evpr"])
                    {
                        if (p.Key.Equals("expires_in"))
                        {
                            // The new expiry is now plus expires_in: at epoch 1000 with expires_in
                            // 3600 it becomes 4600, and load requests a sync once the epoch passes
                            // 4600.
                            Cache.SetToCache(TS, Helper.GetEpoch() + (int)p.Value);
                        }
                        else if (p.Key.Equals("profile"))
                        {
                            var profile = p.Value;
                            dynamic custom = null;
                            // Server values only fill keys missing locally, so local values win.
                            // "_custom" entries are merged after the top-level ones, so a
                            // top-level key beats a custom key of the same name.
                            foreach (var param in profile)
                            {
                                if (param.Key == "_custom")
                                {
                                    custom = param.Value;
                                }
                                else if (!profileDictionary.ContainsKey(param.Key))
                                {
                                    profileDictionary[param.Key] = param.Value;
                                }
                            }
                            if (custom != null)
                            {
                                foreach (var c in custom)
                                {
                                    if (!profileDictionary.ContainsKey(c.Key))
                                    {
                                        profileDictionary[c.Key] = c.Value;
                                    }
                                }
                            }
                        }
                        else if (p.Key.Equals("events"))
                        {
                            var events = p.Value;
                            foreach (var ev in events)
                            {
                                var counts = ev.Value;
                                if (eventsDictionary.ContainsKey(ev.Key))
                                {
                                    long[] existing = eventsDictionary[ev.Key];
                                    // Server counts replace local ones unless the local count is
                                    // strictly higher: local 5 against server 3 keeps local, while
                                    // server 5 or 7 replaces it.
                                    if (!(existing[0] > counts[0]))
                                    {
                                        eventsDictionary[ev.Key] = new long[] { counts[0], counts[1], counts[2] };
                                    }
                                }
                                else
                                {
                                    eventsDictionary[ev.Key] = new long[] { counts[0], counts[1], counts[2] };
                                }
                            }
                        }
                    }
                    persist();
                    // Cleared only after a successful merge and persist.
                    QueueManager.toSync = false;
                }
                catch (Exception)
                {
                    //Ignore
                }
            }
        }
    }
}
