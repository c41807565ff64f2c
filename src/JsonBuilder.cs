/*
 * Builds a JsonObject record for each kind of tracked activity: app launch, notification and
 * in-app events, purchases, custom events, page views, pings, profile updates, push registration
 * and UTM parameters. Every builder writes the same header fields: g (device id), tk (token), id
 * (account id), ep (from Helper.GetEpoch), type, pg and s (session id). The caller passes the
 * account, token and session on every call. The device id is fixed once by the static constructor.
 * Profile merges into a static profile dictionary that lasts beyond each call, and Utm writes
 * campaign values back into SessionManager.
 */
namespace DalneTro
{
    using Managers;
    using Model;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Windows.ApplicationModel;
    using Windows.Storage;
    using Windows.Storage.Streams;

    /// <summary>
    /// JsonBuilder provide the functionality for building the
    /// Json array which will be send to the server periodically.
    /// </summary>
    internal class JsonBuilder
    {
        /// <summary>
        /// Reusable scratch object: InitializeJsonObjects creates it on the first call and only
        /// clears it on later calls, so the same instance is reused.
        /// </summary>
        static JsonObject JObjectInstance;

        /// <summary>
        /// Profile fields gathered across every Profile call. It stays null until
        /// ValidateProfileJson first runs and fills it from that first profile. Later calls update
        /// it in place, so values from earlier profiles remain unless they are overwritten.
        /// ValidateProfileJson hands back this same instance, and Profile wraps it in a new
        /// dictionary before storing it.
        /// </summary>
        static Dictionary<string, object> dict;

        /// <summary>
        /// Device id with a leading tilde, computed once and written as g into every record.
        /// </summary>
        static string deviceId;

        static JsonBuilder()
        {
            // A device id of abc becomes ~abc, because Insert at index 0 prepends without
            // replacing any character.
            deviceId = DeviceInfo.DeviceId.Insert(0, "~");
        }

        internal static JsonObject AppLaunched(string accountId, string token, int sessionId)
        {
            JsonObject jsonObject = new JsonObject();
            jsonObject.Add("g", deviceId);
            jsonObject.Add("evtName", "App Launched");
            jsonObject.Add("tk", token);
            jsonObject.Add("id", accountId);
            jsonObject.Add("ep", Helper.GetEpoch());
            jsonObject.Add("type", "event");
            // pg reads SessionManager.PageCounter when the record is built, so it holds the page
            // count reached at the moment of this call.
            jsonObject.Add("pg", SessionManager.PageCounter);
            jsonObject.Add("s", sessionId);

            // evtData is a nested object, so these app and device fields sit under evtData rather
            // than beside the header keys.
            JsonObject appObject = new JsonObject();
            appObject.Add("Version", Helper.GetPackageVersion());
            appObject.Add("OS Version", DeviceInfo.OSVersion);
            appObject.Add("SDK Version", EvvaDorApi.SDK_VERSION);
            appObject.Add("Make", DeviceInfo.Manufacturer);
            appObject.Add("Model", DeviceInfo.DeviceName);
            jsonObject.Add("evtData", appObject);
            return jsonObject;
        }

        // Gets the push data
        internal static JsonObject PushNotification
            (string _accountId, string _accountToken, int sessionId, Dictionary<string, string> pushDictionary)
        {
            // Push click record. pg is fixed at 1 instead of the current page counter, and the
            // caller's string dictionary is placed under evtData unchanged.
            JsonObject jsonObject = new JsonObject()
            {
                { "g", deviceId },
                { "evtName", "Notification Clicked" },
                { "tk", _accountToken },
                { "id", _accountId },
                { "ep", Helper.GetEpoch() },
                { "type", "event" },
                { "pg", 1 },
                { "s", sessionId },
                { "evtData", pushDictionary }
            };

            return jsonObject;
        }


        // Gets the in-app viewed data
        internal static JsonObject InAppViewed  
            (string _accountId, string _accountToken, int sessionId, Dictionary<string, object> pushDictionary)
        {
            // Same layout as PushNotification, but named Notification Viewed and taking object
            // values in evtData, so in-app payloads can carry non-string data.
            JsonObject jsonObject = new JsonObject()
            {
                { "g", deviceId },
                { "evtName", "Notification Viewed" },
                { "tk", _accountToken },
                { "id", _accountId },
                { "ep", Helper.GetEpoch() },
                { "type", "event" },
                { "pg", 1 },
                { "s", sessionId },
                { "evtData", pushDictionary }
            };

            return jsonObject;
        }

        // Gets the in-app clicked data
        internal static JsonObject InAppClicked      
            (string _accountId, string _accountToken, int sessionId, Dictionary<string, object> pushDictionary)
        {
            // Uses the same event name, Notification Clicked, as PushNotification; the two differ
            // in the evtData value type and in its contents.
            JsonObject jsonObject = new JsonObject()
            {
                { "g", deviceId },
                { "evtName", "Notification Clicked" },
                { "tk", _accountToken },
                { "id", _accountId },
                { "ep", Helper.GetEpoch() },
                { "type", "event" },
                { "pg", 1 },
                { "s", sessionId },
                { "evtData", pushDictionary }
            };

            return jsonObject;
        }

        // Gets the charged event data
        internal static JsonObject Charged(string _accountId, string _accountToken,
            int sessionId, Dictionary<string, object> chargeDetails, List<Dictionary<string, object>> items,
            Dictionary<string, string> errorDictionary)
        {
            // Purchase record: the item list is folded into the charge details under Items, and
            // the whole charge dictionary becomes evtData.
            JsonObject jsonObject = new JsonObject();
            jsonObject.Add("g", deviceId);
            jsonObject.Add("evtName", "Charged");
            jsonObject.Add("tk", _accountToken);
            jsonObject.Add("id", _accountId);
            jsonObject.Add("ep", Helper.GetEpoch());
            jsonObject.Add("type", "event");
            jsonObject.Add("pg", SessionManager.PageCounter);
            jsonObject.Add("s", sessionId);
            // This changes the caller's chargeDetails. Dictionary.Add throws ArgumentException if
            // chargeDetails already has an Items key, so the same charge dictionary cannot go
            // through this method twice. A null chargeDetails throws as well.
            chargeDetails.Add("Items", items);
            jsonObject.Add("evtData", chargeDetails);
            // errorDictionary must not be null, because Count is read without a check. An empty
            // one adds no velvonix_error key, so the error block appears only when the caller
            // passes at least one entry.
            if (errorDictionary.Count > 0)
            {
                jsonObject.Add("velvonix_error", errorDictionary);
            }
            return jsonObject;
        }

        // Create the page array
        internal static JsonObject Page(string accountId, string token, int sessionId)
        {
            // Page view record: no evtName, but screen width and height from DeviceInfo and a
            // fixed OS of Windows. Utm builds the same shape and adds UTM keys.
            JsonObject jsonObject = new JsonObject()
            {
                { "g", deviceId },
                { "tk", token },
                { "id", accountId },
                { "ep", Helper.GetEpoch() },
                { "type", "page" },
                { "wdt", DeviceInfo.DeviceWidth },
                { "hgt", DeviceInfo.DeviceHeight },
                { "OS", "Windows" },
                { "pg", SessionManager.PageCounter },
                { "s", sessionId }
            };

            return jsonObject;
        }

        // Create the ping array
        internal static JsonObject Ping(string accountId, string token, int sessionId)
        {
            // Ping holds only the header fields, with type ping and no event data.
            JsonObject jsonObject = new JsonObject()
            {
                { "g", deviceId },
                { "tk", token },
                { "id", accountId },
                { "ep", Helper.GetEpoch() },
                { "type", "ping" },
                { "pg", SessionManager.PageCounter },
                { "s", sessionId }
            };

            return jsonObject;
        }

        /// <summary>
        /// Create Profile Json
        /// </summary>
        /// <param name="profileData">User Profile</param>
        internal static JsonObject Profile(string accountId, string token, int sessionId, ProfileModel profileData)
        {
            // The profile record is built from the merged static profile rather than from
            // profileData alone, so it can include fields set by earlier calls.
            JsonObject jsonObject = new JsonObject();
            // Updates the shared dict first and returns that same instance.
            Dictionary<string, object> profileDictionary = ValidateProfileJson(profileData);
            jsonObject.Add("g", deviceId);
            jsonObject.Add("type", "profile");
            jsonObject.Add("tk", token);
            jsonObject.Add("id", accountId);
            jsonObject.Add("ep", Helper.GetEpoch());
            jsonObject.Add("pg", SessionManager.PageCounter);
            jsonObject.Add("s", sessionId);
            // A copy, so a later social push does not change this record before it is sent.
            jsonObject.Add("profile", new Dictionary<string, object>(profileDictionary));
            return jsonObject;
        }

        // Create the uri details
        internal static JsonObject Uri(string accountId, string token, int sessionId, string uri,
            string notificationType)
        {
            JsonObject jsonObject = new JsonObject();
            jsonObject.Add("g", deviceId);
            jsonObject.Add("tk", token);
            jsonObject.Add("id", accountId);
            jsonObject.Add("ep", Helper.GetEpoch());
            jsonObject.Add("type", "data");
            jsonObject.Add("pg", SessionManager.PageCounter);
            jsonObject.Add("s", sessionId);
            // Registration data is added only for a non-empty uri. For null or empty input the
            // record still has type data but no data key. With uri X and notificationType T, data
            // is {id: X, type: T, action: register}.
            if (!string.IsNullOrEmpty(uri))
            {
                Dictionary<string, string> dataDictionary = new Dictionary<string, string>();
                dataDictionary.Add("id", uri);
                dataDictionary.Add("type", notificationType);
                dataDictionary.Add("action", "register");
                jsonObject.Add("data", dataDictionary);
            }

            return jsonObject;
        }

        // Create the enum details
        internal static JsonObject Enum(string accountId, string token, int sessionId, Dictionary<string, string> enumDictionary, Dictionary<string, string> errorDictionary)
        {
            // Profile-typed record built from enumDictionary passed in directly. Unlike Profile,
            // it never reads or changes the shared dict.
            JsonObject jsonObject = new JsonObject();
            jsonObject.Add("g", deviceId);
            jsonObject.Add("type", "profile");
            jsonObject.Add("tk", token);
            jsonObject.Add("id", accountId);
            jsonObject.Add("ep", Helper.GetEpoch());
            jsonObject.Add("pg", SessionManager.PageCounter);
            jsonObject.Add("s", sessionId);
            jsonObject.Add("profile", enumDictionary);
            // As in Charged, a null errorDictionary throws here.
            if (errorDictionary.Count > 0)
            {
                jsonObject.Add("velvonix_error", errorDictionary);
            }
            return jsonObject;
        }

        // Create the event details
        public static JsonObject Event(string accountId, string token, int sessionId, string eventName,
            Dictionary<string, object> eventDictionary, Dictionary<string, string> errorDictionary)
        {
            // Custom event: eventName becomes evtName and eventDictionary becomes evtData.
            // errorDictionary follows the same non-null, non-empty rule as Charged.
            JsonObject jsonObject = new JsonObject();
            jsonObject.Add("g", deviceId);
            jsonObject.Add("evtName", eventName);
            jsonObject.Add("tk", token);
            jsonObject.Add("id", accountId);
            jsonObject.Add("ep", Helper.GetEpoch());
            jsonObject.Add("type", "event");
            jsonObject.Add("pg", SessionManager.PageCounter);
            jsonObject.Add("s", sessionId);
            jsonObject.Add("evtData", eventDictionary);
            if (errorDictionary.Count > 0)
            {
                jsonObject.Add("velvonix_error", errorDictionary);
            }
            return jsonObject;
        }

        /// <summary>
        /// Same profile record as Enum, but with object values and an error check that accepts
        /// null.
        /// </summary>
        public static JsonObject LocalProfile(String accountId, String token, int sessionId,
        Dictionary<String, object> profileDictionary, Dictionary<string, string> errorDictionary)
        {
            JsonObject jsonObject = new JsonObject();
            jsonObject.Add("g", deviceId);
            jsonObject.Add("type", "profile");
            jsonObject.Add("tk", token);
            jsonObject.Add("id", accountId);
            jsonObject.Add("ep", Helper.GetEpoch());
            jsonObject.Add("pg", SessionManager.PageCounter);
            jsonObject.Add("s", sessionId);
            jsonObject.Add("profile", profileDictionary);
            // With ?. a null errorDictionary gives a null comparison, which is false, so null is
            // skipped just like an empty dictionary.
            if (errorDictionary?.Count > 0)
            {
                jsonObject.Add("velvonix_error", errorDictionary);
            }
            return jsonObject;
        }

        // Create the utm parameters
        public static JsonObject Utm(string accountId, string token, int sessionId,
            Dictionary<string, string> utmDictionary)
        {
            // Page view record, shaped as in Page, extended with the UTM parameters as extra
            // top-level keys.
            JsonObject jsonObject = new JsonObject();
            jsonObject.Add("g", deviceId);
            jsonObject.Add("tk", token);
            jsonObject.Add("id", accountId);
            jsonObject.Add("ep", Helper.GetEpoch());
            jsonObject.Add("type", "page");
            jsonObject.Add("wdt", DeviceInfo.DeviceWidth);
            jsonObject.Add("hgt", DeviceInfo.DeviceHeight);
            jsonObject.Add("OS", "Windows");
            jsonObject.Add("pg", SessionManager.PageCounter);
            jsonObject.Add("s", sessionId);
            // A null or empty utmDictionary leaves a plain page record and does not touch the
            // session fields.
            if (utmDictionary != null && utmDictionary.Count > 0)
            {
                foreach (KeyValuePair<string, string> keyValuePair in utmDictionary)
                {
                    // Every pair goes into the record at top level, including keys other than uc,
                    // um and us.
                    jsonObject.Add(keyValuePair.Key, keyValuePair.Value);
                    // String Equals is ordinal and case-sensitive, so only exactly uc, um and us
                    // update SessionManager. For example, uc=spring sets session_campaign to
                    // spring, while UC=spring is only written into the record.
                    if (keyValuePair.Key.Equals("uc"))
                    {
                        SessionManager.session_campaign = keyValuePair.Value;
                    }
                    else if (keyValuePair.Key.Equals("um"))
                    {
                        SessionManager.session_medium = keyValuePair.Value;
                    }
                    else if (keyValuePair.Key.Equals("us"))
                    {
                        SessionManager.session_source = keyValuePair.Value;
                    }
                }
            }
            return jsonObject;
        }

        /// <summary>
        /// Create profile object.
        /// </summary>
        /// <param name="profileData">User Profile</param>
        private static Dictionary<string, object> ValidateProfileJson(ProfileModel profileData)
        {
            // First call: dict is built from this profile, and each optional text field is added
            // only when it is non-empty.
            if (dict == null)
            {
                dict = new Dictionary<string, object>();
                if (!string.IsNullOrEmpty(profileData.Carrier))
                {
                    dict.Add("Carrier", profileData.Carrier);
                }
                if (!string.IsNullOrEmpty(profileData.DOB))
                {
                    dict.Add("DOB", profileData.DOB);
                }
                if (!string.IsNullOrEmpty(profileData.Education))
                {
                    dict.Add("Education", profileData.Education);
                }
                if (!string.IsNullOrEmpty(profileData.Email))
                {
                    dict.Add("Email", profileData.Email);
                }
                if (!string.IsNullOrEmpty(profileData.Employed))
                {
                    dict.Add("Employed", profileData.Employed);
                }
                if (!string.IsNullOrEmpty(profileData.Gender))
                {
                    dict.Add("Gender", profileData.Gender);
                }
                if (!string.IsNullOrEmpty(profileData.Married))
                {
                    dict.Add("Married", profileData.Married);
                }
                // cc, Name and tz are added with no emptiness check, so they are present even when
                // null or empty.
                dict.Add("cc", profileData.cc);

                // Exact, case-sensitive match: only Facebook gets FBID, and any other ProfileType,
                // including null, gets GPID. The first dict therefore holds exactly one of the two
                // ids.
                if (profileData.ProfileType == "Facebook")
                {
                    dict.Add("FBID", profileData.FBID);
                }
                else
                {
                    dict.Add("GPID", profileData.GPID);
                }
                dict.Add("Name", profileData.Name);
                dict.Add("tz", profileData.tz);
            }
            else
            {
                // A later call with a Facebook profile overwrites each optional field that is
                // non-empty and keeps the old value otherwise. It then always sets FBID, cc, Name
                // and tz. The first-call branch never runs again while dict is non-null.
                if (dict != null && profileData.ProfileType == "Facebook")
                {
                    if (!string.IsNullOrEmpty(profileData.Carrier))
                    {
                        if (!dict.ContainsKey("Carrier"))
                        {
                            dict.Add("Carrier", profileData.Carrier);
                        }
                        else
                        {
                            dict["Carrier"] = profileData.Carrier;
                        }
                    }

                    if (!string.IsNullOrEmpty(profileData.DOB))
                    {
                        if (!dict.ContainsKey("DOB"))
                        {
                            dict.Add("DOB", profileData.DOB);
                        }
                        else
                        {
                            dict["DOB"] = profileData.DOB;
                        }
                    }

                    if (!string.IsNullOrEmpty(profileData.Education))
                    {
                        if (!dict.ContainsKey("Education"))
                        {
                            dict.Add("Education", profileData.Education);
                        }
                        else
                        {
                            dict["Education"] = profileData.Education;
                        }
                    }

                    if (!string.IsNullOrEmpty(profileData.Email))
                    {
                        if (!dict.ContainsKey("Email"))
                        {
                            dict.Add("Email", profileData.Email);
                        }
                        else
                        {
                            dict["Email"] = profileData.Email;
                        }
                    }

                    if (!string.IsNullOrEmpty(profileData.Employed))
                    {
                        if (!dict.ContainsKey("Employed"))
                        {
                            dict.Add("Employed", profileData.Employed);
                        }
                        else
                        {
                            dict["Employed"] = profileData.Employed;
                        }
                    }
                    if (!string.IsNullOrEmpty(profileData.Gender))
                    {
                        if (!dict.ContainsKey("Gender"))
                        {
                            dict.Add("Gender", profileData.Gender);
                        }
                        else
                        {
                            dict["Gender"] = profileData.Gender;
                        }
                    }

                    if (!string.IsNullOrEmpty(profileData.Married))
                    {
                        if (!dict.ContainsKey("Married"))
                        {
                            dict.Add("Married", profileData.Married);
                        }
                        else
                        {
                            dict["Married"] = profileData.Married;
                        }
                    }

                    // FBID is written even if null or empty, replacing any earlier value.
                    if (!dict.ContainsKey("FBID"))
                    {
                        dict.Add("FBID", profileData.FBID);
                    }
                    else
                    {
                        dict["FBID"] = profileData.FBID;
                    }
                    dict["cc"] = profileData.cc;
                    dict["Name"] = profileData.Name;
                    dict["tz"] = profileData.tz;
                }
                else
                {
                    // A later non-Facebook call updates only GPID, and every other field stays as
                    // earlier calls left it. For example, a first non-Facebook profile with Email
                    // a gives Email, cc, GPID, Name and tz. A later Facebook profile with an empty
                    // Email keeps Email a and adds FBID, so dict then holds both GPID and FBID.
                    if (!dict.ContainsKey("GPID"))
                    {
                        dict.Add("GPID", profileData.GPID);
                    }
                    else
                    {
                        dict["GPID"] = profileData.GPID;
                    }
                }
            }
            // Returns the shared instance itself, so anything holding it sees later changes.
            return dict;
        }

        /// <summary>
        /// Initialize Json objects from singleton references
        /// </summary>
        private static void InitializeJsonObjects()
        {
            // Reuses the existing object by clearing it, so any earlier reference to
            // JObjectInstance sees it emptied too.
            if (JObjectInstance != null)
            {
                // Clear existing JSON objects as new every time send to server
                JObjectInstance.Clear();
                return;
            }
            JObjectInstance = new JsonObject();
        }
    }
}
