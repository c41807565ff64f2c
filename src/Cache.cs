/*
 * Keeps app state on the device through the app's local data store. Profiles, timestamps, the
 * daily push payload and keyed dictionaries go to JSON files in LocalFolder, while small flags and
 * values go to LocalSettings. Failed HTTP requests are queued in one file, one JSON array per
 * line: PutToFailedQueue appends to it and trims it, and GetFromFailedQueue reads every line and
 * then empties the file under QueueManager.semaphore. The readers catch errors and return a
 * fallback (null, DateTime.MinValue or the string "Error"), while ClearProfile lets them reach its
 * caller.
 */
using DalneTro.Managers;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using System.IO;
using System.Runtime.Serialization.Json;

namespace DalneTro
{
    /// <summary>
    /// http backoff and profile cache
    /// </summary>
    class Cache
    {
        /// <summary>
        /// Writes profileType + ".json", replacing any earlier file. The text is first run through
        /// SerializeString, so the file holds a JSON string literal with added quotes and escapes,
        /// and GetProfile later returns that file text as read.
        /// </summary>
        static public async Task PutProfile(string profileJson, string profileType){
            try
            {
                StorageFile bufferFile = await CreateFileAsync(profileType + ".json", CreationCollisionOption.ReplaceExisting);
                string serializedProfile = SerializeString(profileJson);
                await FileIO.WriteTextAsync(bufferFile, serializedProfile);
            }
            catch (Exception e)
            {
                EvvaDorApi.Log("EvvaDor Saving Error:" + e.Message, e);
            }
        }

        /// <summary>
        /// Returns void, so callers cannot await the write; a GetTimestamp started right after it
        /// may still read the earlier file, or find none.
        /// </summary>
        static public async void PutTimestamp(DateTime currentTimeStamp)
        {
            try
            {
                StorageFile bufferFile = await CreateFileAsync("timestamp.json", CreationCollisionOption.ReplaceExisting);
                string timestampString = SerializeTimeStamp(currentTimeStamp);
                await FileIO.WriteTextAsync(bufferFile, timestampString);
            }
            catch (Exception e)
            {
                EvvaDorApi.Log("EvvaDor Saving Error:" + e.Message, e);
            }
        }

        /// <summary>
        /// Same steps as PutTimestamp but in its own file, so the push timestamp and the general
        /// timestamp never overwrite each other.
        /// </summary>
        static public async void PutPushTimestamp(DateTime currentTimeStamp)
        {
            try
            {
                StorageFile bufferFile = await CreateFileAsync("pushtimestamp.json", CreationCollisionOption.ReplaceExisting);
                string timestampString = SerializeTimeStamp(currentTimeStamp);
                await FileIO.WriteTextAsync(bufferFile, timestampString);
            }
            catch (Exception e)
            {
                EvvaDorApi.Log("EvvaDor Saving Error:" + e.Message, e);
            }
        }

        /// <summary>
        /// Produces the DataContractJsonSerializer form of a DateTime, the "\/Date(...)\/" string
        /// that Deserialize&lt;DateTime&gt; reads back. On failure it returns an empty string,
        /// which still gets written, and GetTimestamp then fails to parse it and returns
        /// DateTime.MinValue.
        /// </summary>
        static private string SerializeTimeStamp(DateTime currentTimeStamp)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                try
                {

                    var ser = new DataContractJsonSerializer(currentTimeStamp.GetType());
                    ser.WriteObject(ms, currentTimeStamp);
                    // Rewinds the stream after writing; without this the reader would start at the
                    // end and ReadToEnd would return nothing.
                    ms.Position = 0;
                    StreamReader sr = new StreamReader(ms);
                    return sr.ReadToEnd();
                }
                catch(Exception e)
                {
                    EvvaDorApi.Log("EvvaDor Saving Error:" + e.Message, e);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Stores the bool itself, not JSON text, so GetFromCache("isProfileAdded") hands back a
        /// boxed bool. Both branches end with the key holding the new value.
        /// </summary>
        static public void PutProfileAddedCheck(bool isProfileAdded)
        {

            if (!ApplicationData.Current.LocalSettings.Values.ContainsKey("isProfileAdded"))
            {
                ApplicationData.Current.LocalSettings.Values["isProfileAdded"] = isProfileAdded;
            }
            else
            {
                ApplicationData.Current.LocalSettings.Values.Remove("isProfileAdded");
                ApplicationData.Current.LocalSettings.Values["isProfileAdded"] = isProfileAdded;
            }
        }

        /// <summary>
        /// Stores the raw request string under "VelvonixRequest", replacing any earlier value.
        /// </summary>
        static public void PutRequests(string requestString)
        {

            if (!ApplicationData.Current.LocalSettings.Values.ContainsKey("VelvonixRequest"))
            {
                ApplicationData.Current.LocalSettings.Values["VelvonixRequest"] = requestString;
            }
            else
            {
                ApplicationData.Current.LocalSettings.Values.Remove("VelvonixRequest");
                ApplicationData.Current.LocalSettings.Values["VelvonixRequest"] = requestString;
            }
        }

        /// <summary>
        /// Returns whatever object LocalSettings holds for the key, as stored. A missing key or a
        /// thrown exception both give the string "Error", so a stored value equal to "Error" cannot
        /// be told apart from a miss.
        /// </summary>
        static public object GetFromCache(string key)
        {
            try
            {
                if (ApplicationData.Current.LocalSettings.Values.ContainsKey(key))
                {
                    return ApplicationData.Current.LocalSettings.Values[key];
                }
            }
            catch (Exception)
            {
            }
            return "Error";
        }

        /// <summary>
        /// Values are stored as SimpleJson text, so GetFromCache returns that JSON string rather
        /// than the original object; for example, a string abc comes back with its JSON quotes.
        /// </summary>
        static public void SetToCache(string key, object obj)
        {
            string sVal = SimpleJson.SerializeObject(obj);
            if (!ApplicationData.Current.LocalSettings.Values.ContainsKey(key))
            {
                ApplicationData.Current.LocalSettings.Values[key] = sVal;
            }
            else
            {
                ApplicationData.Current.LocalSettings.Values.Remove(key);
                ApplicationData.Current.LocalSettings.Values[key] = sVal;
            }
        }


        /// <summary>
        /// Unlike PutProfile, the payload is written exactly as given, with no extra serialization.
        /// </summary>
        static public async void PutDailyPush(string pushJson)
        {
            try
            {
                StorageFile bufferFile = await CreateFileAsync("push.json", CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(bufferFile, pushJson);
            }
            catch (Exception e)
            {
                EvvaDorApi.Log("EvvaDor Saving Error:" + e.Message, e);
            }
        }

        /// <summary>
        /// GetFileAsync throws when push.json does not exist; the catch turns that, and any read
        /// error, into null.
        /// </summary>
        static public async Task<string> GetDailyPush()
        {
            try
            {
                
                StorageFile bufferFile = await ApplicationData.Current.LocalFolder.GetFileAsync("push.json");
                if (bufferFile != null)
                {
                    return await FileIO.ReadTextAsync(bufferFile);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Shared helper that places every file these methods write in
        /// ApplicationData.Current.LocalFolder.
        /// </summary>
        static private async Task<StorageFile> CreateFileAsync(string fileName, CreationCollisionOption collisionOption)
        {
            return await ApplicationData.Current.LocalFolder.CreateFileAsync(fileName, collisionOption);
        }

        /// <summary>
        /// Turns a list of strings into JSON array text, or an empty string if serialization
        /// throws.
        /// </summary>
        static private string Serialize(List<string> eventsList)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                try
                {

                    var ser = new DataContractJsonSerializer(eventsList.GetType());
                    ser.WriteObject(ms, eventsList);
                    ms.Position = 0;
                    StreamReader sr = new StreamReader(ms);
                    return sr.ReadToEnd();
                }
                catch(Exception e)
                {
                    EvvaDorApi.Log("Serialize:" + e.Message, e);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Encodes a .NET string as a JSON string value, so an input of {"a":1} becomes "{\"a\":1}"
        /// with the inner quotes escaped. Returns an empty string if that fails.
        /// </summary>
        static private string SerializeString(string profileJson)
        {
            
            using (MemoryStream ms = new MemoryStream())
            {
                try
                {                    
                    var ser = new DataContractJsonSerializer(profileJson.GetType());                    
                    ser.WriteObject(ms, profileJson);
                    ms.Position = 0;
                    StreamReader sr = new StreamReader(ms);
                    return sr.ReadToEnd();
                }
                catch(Exception e)
                {
                    EvvaDorApi.Log("Serialize", e);
                    return string.Empty;
                }
            }
        }


        /// <summary>
        /// Saves the dictionary as SimpleJson text in "velvonix_" + key + ".json". Errors are
        /// swallowed and a new object is returned either way, so the result says nothing about
        /// success.
        /// </summary>
        static public async Task<object> putDictionary(string key, Dictionary<string, object> dict)
        {
            try
            {
                string dictJsonData = SimpleJson.SerializeObject(dict);
                // OpenIfExists keeps the file, but WriteTextAsync then replaces its whole content,
                // so each call overwrites the previous dictionary.
                StorageFile bufferFile = await CreateFileAsync("velvonix_" + key + ".json", CreationCollisionOption.OpenIfExists);
                await FileIO.WriteTextAsync(bufferFile, dictJsonData);
            }
            catch(Exception)
            {
            }
            return new object();
        }

        /// <summary>
        /// Reads the file written by putDictionary for the same key and casts SimpleJson's parse
        /// result. A missing file, bad JSON or a failed cast all give null.
        /// </summary>
        static public async Task<Dictionary<string, object>> getDictionary(string key)
        {
            try
            {
                StorageFile bufferFile = await ApplicationData.Current.LocalFolder.GetFileAsync("velvonix_" + key + ".json");
                if (bufferFile != null)
                {
                    string strText = await FileIO.ReadTextAsync(bufferFile);

                    return (Dictionary<string, object>)SimpleJson.DeserializeObject(strText);
                }
            }
            catch(Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// Appends one request line to the failed-call file. Each existing line must parse as a
        /// JSON array, because its element count feeds the size cap.
        /// </summary>
        static public async Task PutToFailedQueue(string request)
        {
            IList<string> savedData = null;
            int size = 0;
            try
            {
                // OpenIfExists keeps earlier queued lines so that they can be counted and
                // preserved.
                StorageFile bufferFile = await CreateFileAsync("wzrkhttpcalls.json", CreationCollisionOption.OpenIfExists);

                savedData = await FileIO.ReadLinesAsync(bufferFile);

                if (savedData != null)
                {
                    foreach (string singleData in savedData)
                    {
                        // A line that is not a JSON array fails this cast and sends the whole call
                        // to the catch, so that request is not queued.
                        List<Object> splittedObjects = (List<Object>)SimpleJson.DeserializeObject(singleData);
                        size += splittedObjects.Count;
                    }
                    // The cap counts array elements across all lines, not lines. With lines of 30
                    // and 25 elements, size is 55, above 50, so only the oldest line is dropped
                    // before the new one is added.
                    if (size > 50)
                        savedData.RemoveAt(0);
                    savedData.Add(request);
                    await FileIO.WriteLinesAsync(bufferFile, savedData);
                }
                else
                {
                    await FileIO.AppendLinesAsync(bufferFile, new string[] { request });
                }
            }
            catch (Exception e)
            {
                QueueManager.semaphore.Release();
                EvvaDorApi.Log("EvvaDor Saving Error: " + e.Message, e);
            }

        }


        /// <summary>
        /// Drains the queue: it returns every stored line in file order, then empties the file so
        /// each request is handed out once. A missing file or any error gives null.
        /// </summary>
        static public async Task<List<string>> GetFromFailedQueue()
        {
            try
            {
                // Shares QueueManager.semaphore with PutToFailedQueue's error path, so a read and
                // a clear do not interleave with another drain. It waits for the slot, so the
                // release below always matches it.
                await QueueManager.semaphore.WaitAsync();
                StorageFile bufferFile = await ApplicationData.Current.LocalFolder.GetFileAsync("wzrkhttpcalls.json");
                if (bufferFile != null)
                {
                    var lines = await FileIO.ReadLinesAsync(bufferFile);

                    List<string> list = new List<string>();
                    if (lines != null)
                    {
                        foreach (string line in lines)
                        {
                            list.Add(line);
                        }
                    }
                    // The file is cleared only after its lines are copied into the list, so a
                    // failure before this point leaves the queue intact.
                    await FileIO.WriteTextAsync(bufferFile, "");
                    return list;
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                // Release sits in its own try so that an exception from it cannot replace the
                // method's return value.
                try
                {
                    QueueManager.semaphore.Release();
                }
                catch (Exception)
                {

                }
            }
            return null;
        }

        /// <summary>
        /// Returns the file text unchanged, including the JSON string wrapping that PutProfile
        /// adds; a missing file or read error gives null.
        /// </summary>
        static public async Task<string> GetProfile(string profileType)
        {
            try
            {
                StorageFile bufferFile = await ApplicationData.Current.LocalFolder.GetFileAsync(profileType + ".json");
                if (bufferFile != null)
                {
                    return await FileIO.ReadTextAsync(bufferFile);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Gives DateTime.MinValue when timestamp.json is missing or cannot be parsed, so callers
        /// can treat MinValue as "never recorded".
        /// </summary>
        static public async Task<DateTime> GetTimestamp()
        {
            try
            {
                StorageFile bufferFile = await ApplicationData.Current.LocalFolder.GetFileAsync("timestamp.json");
                if (bufferFile != null)
                {
                    string strText = await FileIO.ReadTextAsync(bufferFile);
                    return Deserialize<DateTime>(strText);
                }
            }
            catch (Exception)
            {
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Reads the file written by PutPushTimestamp, with the same DateTime.MinValue fallback as
        /// GetTimestamp.
        /// </summary>
        static public async Task<DateTime> GetPushTimestamp()
        {
            try
            {
                StorageFile bufferFile = await ApplicationData.Current.LocalFolder.GetFileAsync("pushtimestamp.json");
                if (bufferFile != null)
                {
                    string strText = await FileIO.ReadTextAsync(bufferFile);
                    return Deserialize<DateTime>(strText);
                }
            }
            catch (Exception)
            {
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Has no catch, so when the profile file does not exist, the exception from GetFileAsync
        /// reaches the caller.
        /// </summary>
        static public async Task ClearProfile(string profileType)
        {
            StorageFile bufferFile = await ApplicationData.Current.LocalFolder.GetFileAsync(profileType + ".json");
            if (bufferFile != null)
            {
                await bufferFile.DeleteAsync();
            }
        }

        /// <summary>
        /// Reads JSON text back into T with DataContractJsonSerializer. Used here only for
        /// DateTime.
        /// </summary>
        static private T Deserialize<T>(string jsonString)
        {
            using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(jsonString)))
            {
                try
                {

                    var ser = new DataContractJsonSerializer(typeof(T));
                    return (T)ser.ReadObject(ms);
                }
                catch(Exception)
                {
                    // The exception is rethrown so that the caller's catch decides the fallback,
                    // such as DateTime.MinValue in the timestamp readers.
                    throw;
                }
            }
        }




    }
}
