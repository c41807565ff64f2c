/*
 * Builds a user profile from Google Plus JSON, Facebook JSON or a caller's dictionary. Each push
 * queues the profile as JSON, sets the profile-added flag in the cache, and caches the profile as
 * a one-element array under its source ("google", "facebook" or "localProfile") with a timestamp.
 * PushDailyEvents reads that timestamp, and once the interval has passed it merges the three
 * cached profiles through MergeProfiles and queues the result. The social pushes share one static
 * ProfileModel whose fields are never cleared, so a value set by one source is still there in a
 * later push from the other. Every public entry point catches and discards any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalneTro.Managers;
using DalneTro.Model;
using System.Net.NetworkInformation;

namespace DalneTro
{
    public sealed class EvvaDorProfile
    {
        /// <summary>
        /// Key strings for callers to use with Push(key, value) or GetProperty; nothing in this
        /// class reads them.
        /// </summary>
        public const string Name = "Name";
        public const string DOB = "DOB";
        public const string Identity = "Identity";
        public const string Email = "Email";
        public const string Phone = "Phone";
        public const string Gender = "Gender";
        public const string Employed = "Employed";
        public const string Age = "Age";
        public const string MSG_email = "MSG-email";
        public const string MSG_push = "MSG-push";
        public const string MSG_sms = "MSG-sms";
        /// <summary>
        /// Set to true by every successful push and never reset here; only its cached copy is read
        /// elsewhere.
        /// </summary>
        private static bool isProfileAdded = false;
        /// <summary>
        /// Static, so every instance and both social pushes write into this one model. For example,
        /// Education set by a Facebook push is still sent in a later Google push.
        /// </summary>
        private static ProfileModel profileData = new ProfileModel();
        /// <summary>
        /// This holds the outgoing profile under "Profile" only while its cache write is pending.
        /// It is set, not added, so a second push while one is pending still goes out.
        /// </summary>
        private static Dictionary<string, JsonObject> _dictionary = new Dictionary<string, JsonObject>();

        /// <summary>
        /// Holds no per-instance state; all state is static.
        /// </summary>
        internal EvvaDorProfile()
        {
            
        }

        public async void PushGooglePlusPerson(string googleplusUserJson)
        {
            try
            {
                // Null or empty input returns before the shared model is touched.
                if (String.IsNullOrEmpty(googleplusUserJson))
                    return;

                GooglePlus googleplusUser = SimpleJson.DeserializeObject<GooglePlus>(googleplusUserJson);
                // Employed is only ever raised to "Y" here. With no "work" organization it keeps
                // whatever value it had before.
                if (googleplusUser.organizations != null && googleplusUser.organizations.Count > 0)
                {
                    for (int i = 0; i < googleplusUser.organizations.Count; i++)
                    {
                        if (!String.IsNullOrEmpty(googleplusUser.organizations[i].type))
                        {
                            if(googleplusUser.organizations[i].type == "work")
                            {
                                profileData.Employed = "Y";
                            }
                        }
                    }

                }

                // When several emails have type "account", the last one wins. Emails of other
                // types are ignored.
                if (googleplusUser.emails != null && googleplusUser.emails.Count > 0)
                {
                    for (int j = 0; j < googleplusUser.emails.Count; j++)
                    {
                        if (googleplusUser.emails[j].type == "account")
                            profileData.Email = googleplusUser.emails[j].value;
                    }
                }

                // Copied even when null, which overwrites any earlier GPID.
                profileData.GPID = googleplusUser.id;

                SetBirthday(googleplusUser.birthday);

                profileData.Name = googleplusUser.displayName;
                // StandardName is used even while daylight saving time is in effect.
                profileData.tz = TimeZoneInfo.Local.StandardName;
                profileData.cc = DeviceInfo.CountryCode;

                if (!String.IsNullOrEmpty(googleplusUser.gender))
                {
                    if (googleplusUser.gender == "male")
                    {
                        profileData.Gender = "M";
                    }
                    else if (googleplusUser.gender == "female")
                    {
                        profileData.Gender = "F";
                    }
                        
                }

                // Any non-empty status other than "married" gives "N". An empty status leaves the
                // previous value.
                if (!String.IsNullOrEmpty(googleplusUser.relationshipStatus))
                {
                    if (googleplusUser.relationshipStatus == "married")
                    {
                        profileData.Married = "Y";
                    }
                    else
                    {
                        profileData.Married = "N";
                    }
                }

                profileData.Carrier = DeviceInfo.DeviceCarrier;
                profileData.ProfileType = "Google";
                JsonObject jsonObject = JsonBuilder.Profile(SessionManager._accountId,
                SessionManager._accountToken,
                SessionManager.sessionId, profileData);
                // The entry is set before queueing and removed only after the cache write, so it
                // stays while that write is pending.
                _dictionary["Profile"] = jsonObject;
                QueueManager.Add("Google Plus Profile", jsonObject);
                isProfileAdded = true;
                Cache.PutProfileAddedCheck(isProfileAdded);
                
                // MergeProfiles reads element 0 of the cached string, so the profile is stored as
                // a one-element array.
                JsonArray jsonArray = new JsonArray();
                jsonArray.Add(jsonObject);

                // If this write throws, the timestamp is not refreshed and the dictionary entry is
                // not removed.
                await Cache.PutProfile(jsonArray.ToString(), "google");
                // Unlike the Facebook and local pushes, the timestamp is written only after the
                // cache write succeeds.
                Cache.PutTimestamp(DateTime.Now);
                _dictionary.Remove("Profile");
            }
            catch (Exception e)
            {

            }
        }

        public async void PushGraphUser(string facebookUserJson)
        {
            try
            {
                if (String.IsNullOrEmpty(facebookUserJson))
                    return;

                Facebook facebookUser = SimpleJson.DeserializeObject<Facebook>(facebookUserJson);

                if (facebookUser.education != null && facebookUser.education.Count > 0)
                {
                    // Only the last education entry counts. A type other than the three listed
                    // leaves Education unchanged.
                    var lastEducation = facebookUser.education.Last();
                    if (lastEducation.type == "High School")
                    {
                        profileData.Education = "School";
                    }
                    else if (lastEducation.type == "College")
                    {
                        profileData.Education = "College";
                    }
                    else if (lastEducation.type == "Graduate School")
                    {
                        profileData.Education = "Graduate";
                    }
                }

                // Any work entry at all marks the user as employed. An empty list leaves the
                // earlier value.
                if (facebookUser.work != null && facebookUser.work.Count > 0)
                {
                    profileData.Employed = "Y";
                }

                if (!String.IsNullOrEmpty(facebookUser.email))
                    profileData.Email = facebookUser.email;

                SetBirthday(facebookUser.birthday);

                profileData.Name = facebookUser.name;

                // The raw value is stored first and then mapped below, so a value such as "custom"
                // is sent as it came.
                if (!String.IsNullOrEmpty(facebookUser.gender))
                    profileData.Gender = facebookUser.gender;

                profileData.tz = TimeZoneInfo.Local.StandardName;
                profileData.FBID = facebookUser.id;
                profileData.ProfileType = "Facebook";
                // This maps the value set just above to "M" or "F". Other genders, and a missing
                // one, are left as they are.
                if (facebookUser.gender == "male")
                {
                    profileData.Gender = "M";
                }
                else if (facebookUser.gender == "female")
                {
                    profileData.Gender = "F";
                }
                // Only "married" sets a value here. Unlike the Google path, "N" is never written,
                // so an earlier "Y" stays.
                if (!String.IsNullOrEmpty(facebookUser.relationship_status) && facebookUser.relationship_status == "married")
                {
                    profileData.Married = "Y";
                }
                profileData.cc = DeviceInfo.CountryCode;
                profileData.Carrier = DeviceInfo.DeviceCarrier;
                JsonObject jsonObject = JsonBuilder.Profile(SessionManager._accountId,
                SessionManager._accountToken,
                SessionManager.sessionId, profileData);
                _dictionary["Profile"] = jsonObject;
                QueueManager.Add("Facebook Profile", jsonObject);
                isProfileAdded = true;
                Cache.PutProfileAddedCheck(isProfileAdded);

                // The timestamp is written before the cache write, so it is refreshed even if that
                // write later throws.
                Cache.PutTimestamp(DateTime.Now);

                JsonArray jsonArray = new JsonArray();
                jsonArray.Add(jsonObject);

                await Cache.PutProfile(jsonArray.ToString(), "facebook");
                _dictionary.Remove("Profile");
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Sets the DOB of both social profiles. An unparsable birthday is ignored, so the rest of
        /// the profile is still pushed.
        /// </summary>
        private static void SetBirthday(string birthday)
        {
            // Null or empty birthdays leave the DOB already on the model.
            if (!String.IsNullOrEmpty(birthday))
            {
                try
                {
                    System.Globalization.DateTimeFormatInfo dateTimeFormat = new System.Globalization.DateTimeFormatInfo();
                    // Month comes first in this pattern. For example, "03/04/1990" parses as 4
                    // March 1990, not 3 April.
                    dateTimeFormat.ShortDatePattern = "MM/dd/yyyy";
                    DateTime dob = DateTime.Parse(birthday, dateTimeFormat);
                    // The "$D_" prefix goes in front of whatever Helper.ChangeDateFormat returns
                    // for the parsed date.
                    profileData.DOB = "$D_" + Helper.ChangeDateFormat(dob);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Does nothing until a timestamp has been cached. After that it queues a merged profile at
        /// most once per interval.
        /// </summary>
        internal async void PushDailyEvents()
        {
            try
            {
                // A MinValue timestamp skips the merge, so nothing is merged until some push has
                // stored a timestamp.
                DateTime dt = await Cache.GetTimestamp();
                if (dt != DateTime.MinValue)
                {
                    // TIME_INTERVAL_FOR_REGULAR_PUSH is 24 hours. Every push rewrites the timestamp,
                    // so a merge runs only once a full day has passed since the last push or merge.
                    if (dt.AddMinutes(EvvaDorApi.TIME_INTERVAL_FOR_REGULAR_PUSH) < DateTime.Now)
                    {
                        Dictionary<string, object> mergedProfile = await MergeProfiles();
                        // An empty merge queues nothing and leaves the timestamp unchanged, so the
                        // check runs again on the next call.
                        if (mergedProfile != null && mergedProfile.Count > 0)
                        {
                            JsonObject jsonObject = JsonBuilder.LocalProfile(SessionManager._accountId,
                        SessionManager._accountToken,
                        SessionManager.sessionId, mergedProfile, null);
                            QueueManager.Add("Merged Profile", jsonObject);
                            // Rewriting the timestamp starts a new full interval before the next
                            // merge.
                            Cache.PutTimestamp(DateTime.Now);
                        }
                    }
                }
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Reads the three cached profiles and flattens each one's "profile" object into a
        /// dictionary. It then combines whichever of them are non-empty.
        /// </summary>
        private async Task<Dictionary<string, object>> MergeProfiles()
        {
            string local = null;
            string google = null;
            string facebook = null;
            var localDictionary = new Dictionary<string, object>();
            var googleDictionary = new Dictionary<string, object>();
            var facebookDictionary = new Dictionary<string, object>();
            var mergeDictionary = new Dictionary<string, object>();
            var finalDictionary = new Dictionary<string, object>();
            // These reads sit outside the try blocks, so a failing read throws out to the catch in
            // PushDailyEvents.
            local = await Cache.GetProfile("localProfile");
            google = await Cache.GetProfile("google");
            facebook = await Cache.GetProfile("facebook");

            try
            {
                if (!String.IsNullOrEmpty(local))
                {
                    // The cached string is parsed once, turned back into JSON text, and parsed
                    // again as dynamic so that val[0]["profile"] can be indexed.
                    var value = SimpleJson.DeserializeObject(local);
                    dynamic val = SimpleJson.DeserializeObject(value.ToString());
                    // Malformed JSON, a missing "profile" or a duplicate key is caught. That
                    // source then stays empty or holds only the entries added before the failure.
                    foreach (dynamic a in val[0]["profile"])
                    {
                        localDictionary.Add(a.Key, a.Value);
                    }
                }
            }
            catch (Exception e)
            {

            }

            try
            {
                if (!String.IsNullOrEmpty(google))
                {
                    var value = SimpleJson.DeserializeObject(google);
                    dynamic val = SimpleJson.DeserializeObject(value.ToString());
                    foreach (dynamic a in val[0]["profile"])
                    {
                        googleDictionary.Add(a.Key, a.Value);
                    }
                }
            }
            catch (Exception e)
            {

            }

            try
            {
                if (!String.IsNullOrEmpty(facebook))
                {
                    var value = SimpleJson.DeserializeObject(facebook);
                    dynamic val = SimpleJson.DeserializeObject(value.ToString());
                    foreach (dynamic a in val[0]["profile"])
                    {
                        facebookDictionary.Add(a.Key, a.Value);
                    }
                }
            }
            catch (Exception e)
            {

            }
            // Sources are combined pairwise: Google with local, then Facebook with that result.
            // With only local and Facebook cached, for example, the call is
            // Merge.Dictionary(facebook, local). A single source is returned unmerged.
            if (localDictionary != null && localDictionary.Count > 0)
            {
                if (googleDictionary != null && googleDictionary.Count > 0)
                {
                    mergeDictionary = Merge.Dictionary(googleDictionary, localDictionary);
                    if (facebookDictionary != null && facebookDictionary.Count > 0)
                    {
                        mergeDictionary = Merge.Dictionary(facebookDictionary, mergeDictionary);
                    }
                }
                else if (facebookDictionary != null && facebookDictionary.Count > 0)
                {
                    mergeDictionary = Merge.Dictionary(facebookDictionary, localDictionary);
                }
                else
                {
                    finalDictionary = localDictionary;
                }

            }
            else if (googleDictionary != null && googleDictionary.Count > 0)
            {
                if (facebookDictionary != null && facebookDictionary.Count > 0)
                {
                    mergeDictionary = Merge.Dictionary(facebookDictionary, googleDictionary);
                }
                else
                {
                    finalDictionary = googleDictionary;
                }

            }
            else
            {
                // Reached when neither local nor Google has entries. The Facebook dictionary may
                // itself be empty, and then PushDailyEvents queues nothing.
                finalDictionary = facebookDictionary;
            }

            // In the merge branches finalDictionary is still the empty dictionary created at the
            // start, so an empty merge result yields an empty dictionary.
            if (mergeDictionary != null && mergeDictionary.Count > 0)
            {
                return mergeDictionary;
            }
            return finalDictionary;
        }

        /// <summary>
        /// Method to push the User profile/Event.
        /// </summary>
        /// <param name="localProfileDictionary"></param>
        public async void Push(Dictionary<string, object> localProfileDictionary)
        {
            try
            {
                // Null or empty input is only logged. Nothing is queued or cached.
                if (localProfileDictionary != null && localProfileDictionary.Count > 0)
                {
                    // A copy takes the time zone, so the caller's dictionary is left as it is and may
                    // be pushed again.
                    localProfileDictionary = new Dictionary<string, object>(localProfileDictionary);
                    // This overwrites any "tz" the caller supplied.
                    localProfileDictionary["tz"] = TimeZoneInfo.Local.StandardName;
                    JsonObject jsonObject = Validate.LocalProfile(localProfileDictionary);
                    QueueManager.Add("Local Profile", jsonObject);
                    isProfileAdded = true;
                    Cache.PutProfileAddedCheck(isProfileAdded);

                    // The timestamp is written before the cache write, so a failed write still
                    // delays the next merge.
                    Cache.PutTimestamp(DateTime.Now);

                    JsonArray jsonArray = new JsonArray();
                    jsonArray.Add(jsonObject);

                    // Cached under "localProfile", the key MergeProfiles reads back.
                    await Cache.PutProfile(jsonArray.ToString(), "localProfile");
                    _dictionary.Remove("localProfile");
                }
                else
                {
                    EvvaDorApi.Log("Profile dictionary is empty");
                }
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Method to push only a single value of User profile.
        /// </summary>
        /// <param name="key">profile to be pushed.</param>
        /// <param name="value">value of the profile</param>
        public void Push(string key, object value)
        {
            try
            {
                var localProfileDictionary = new Dictionary<string, object>();
                // An empty key or a null value is dropped without logging, unlike the dictionary
                // overload.
                if (!String.IsNullOrEmpty(key) && value != null)
                {
                    localProfileDictionary.Add(key, value);
                    // The dictionary overload is async void, so this returns before the profile is
                    // cached, and its exceptions are handled there.
                    Push(localProfileDictionary);
                }
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Method to get a user profile from local cache.
        /// </summary>
        /// <param name="PropertyName"></param>
        /// <returns>Returns the object of corresponding key else NULL.</returns>
        public object GetProperty(string PropertyName)
        {
            // Reads UserProfileManager.profileDictionary, not the cache written by the pushes.
            // Returns null for an empty name or an unknown key.
            if (!String.IsNullOrEmpty(PropertyName) && UserProfileManager.profileDictionary.ContainsKey(PropertyName))
            {
                return UserProfileManager.profileDictionary[PropertyName];
            }
            return null;
        }
    }
}
