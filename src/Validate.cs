/*
 * Cleans user-supplied profile, event and purchase ("charged") data into dictionaries and hands
 * them to JsonBuilder along with the account id, token and session id that SessionManager holds at
 * call time. Known profile keys follow type-specific rules. All other keys go through a common
 * path: special characters are removed, keys over 32 characters and string values over 120 UTF-8
 * bytes are passed to Helper's truncate methods, strings are auto-converted and dates are tagged
 * with a "$D_" prefix. Entries that fail a rule are dropped, mostly silently. Length violations
 * are reported in an error dictionary holding a code and a description.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DalneTro
{
    class Validate
    {
        /// <summary>
        /// A null dictionary throws in the foreach. Each new length error replaces errorObject
        /// instead of adding to it, so only the last error found in the loop is sent.
        /// </summary>
        public static JsonObject LocalProfile(Dictionary<string, Object> localProfileDictionary)
        {

            Dictionary<string, string> errorObject = new Dictionary<string, string>();
            Dictionary<String, Object> finalDictionary = new Dictionary<string, object>();
            foreach (KeyValuePair<string, Object> kvPair in localProfileDictionary)
            {
                // Only non-empty strings are kept; a name of any other type is dropped without a
                // log.
                if (kvPair.Key == "Name")
                {
                    if (kvPair.Value != null && typeof(string) == kvPair.Value.GetType() && kvPair.Value.ToString() != string.Empty)
                    {
                        string value = Helper.RemoveSpecialCharactersFromValue(kvPair.Value.ToString());
                        finalDictionary.Add(kvPair.Key, value);
                    }
                }
                else if (kvPair.Key == "Identity")
                {
                    // Any non-null value is turned into text, cleaned and auto-converted. It is
                    // kept only when the result is a string or a type that Helper.IsNumeric
                    // accepts.
                    if (kvPair.Value != null)
                    {
                        var tempValue = Helper.RemoveSpecialCharactersFromValue(kvPair.Value.ToString());
                        var convertedValue = Helper.AutoConvert(tempValue);
                        if (typeof(String) == convertedValue.GetType() || Helper.IsNumeric(convertedValue.GetType()))
                        {
                            finalDictionary.Add(kvPair.Key, convertedValue);
                        }
                    }
                }
                else if (kvPair.Key == "Email")
                {
                    // The email check runs on the raw text, and the cleaned text is what gets
                    // stored.
                    if (kvPair.Value != null && typeof(string) == kvPair.Value.GetType() && Helper.IsEmailValid(kvPair.Value.ToString()))
                    {
                        var value = Helper.RemoveSpecialCharactersFromValue(kvPair.Value.ToString());
                        finalDictionary.Add(kvPair.Key, value);
                    }
                }
                else if (kvPair.Key == "Phone")

                {
                    // Before the first valid phone, the device's country code is added under "cc";
                    // the ContainsKey test stops Add from throwing if "cc" is already present.
                    if (kvPair.Value != null)
                    {
                        if (typeof(string) == kvPair.Value.GetType())
                        {
                            var tempValue = Helper.RemoveSpecialCharactersFromValue(kvPair.Value.ToString());
                            var value = Helper.AutoConvert(tempValue);
                            // The raw string is what gets checked, but the stored value is the
                            // cleaned and auto-converted one.
                            if (Helper.isPhoneNumberValid(kvPair.Value.ToString()))
                            {
                                if (!finalDictionary.ContainsKey("cc"))
                                {
                                    finalDictionary.Add("cc", DeviceInfo.CountryCode);
                                }
                                    finalDictionary.Add(kvPair.Key, value);
                                
                            }
                        }
                        else

                        {
                            // A phone number that is not a string is checked through its ToString
                            // text and stored with its own type.
                            if (Helper.isPhoneNumberValid(kvPair.Value.ToString()))
                            {
                                if (!finalDictionary.ContainsKey("cc"))
                                {
                                    finalDictionary.Add("cc", DeviceInfo.CountryCode);
                                }
                                finalDictionary.Add(kvPair.Key, kvPair.Value);
                            }
                        }
                    }
                }
                else if (kvPair.Key == "Gender")
                {
                    // A non-empty string is stored as given, without removing special characters.
                    if (kvPair.Value != null && typeof(string) == kvPair.Value.GetType() && !string.IsNullOrEmpty(kvPair.Value.ToString()))
                    {
                        finalDictionary.Add(kvPair.Key, kvPair.Value);
                    }
                }
                
                else if (kvPair.Key == "Employed")
                {
                    // Any value whose ToString gives "Y" or "N" is accepted.
                    if (kvPair.Value != null && (kvPair.Value.ToString() == "Y" || kvPair.Value.ToString() == "N"))
                    {
                            finalDictionary.Add(kvPair.Key, kvPair.Value);                 
                    }
                }
               
                        
                // check for DateTime value type
                else if (kvPair.Key == "DOB")
                {
                    // Only DateTime values are used. The date is turned into text and read back,
                    // then stored as "$D_" plus the "yyyMMdd" pattern, so 5 March 1990 becomes
                    // "$D_19900305". Any other type is logged and dropped.
                    if (kvPair.Value != null)
                    {
                        if (typeof(DateTime)==kvPair.Value.GetType())
                        {
                            try
                            {
                                DateTime dateValue = DateTime.Parse(kvPair.Value.ToString());
                                finalDictionary.Add(kvPair.Key, "$D_" + dateValue.ToString("yyyMMdd"));
                            }
                            catch (Exception e)
                            {
                                EvvaDorApi.Log("Casting of datetime failed", e);
                            }
                        }
                        else
                        {
                            EvvaDorApi.Log("DOB should be of type DateTime");
                           
                        }
                    }
                }
                else if (kvPair.Key == "Age")
                {
                    if (kvPair.Value != null)
                    {
                        if (typeof(int) == kvPair.Value.GetType())
                        {
                             int intVal = Convert.ToInt32(kvPair.Value);
                            // Both bounds are exclusive: 1 to 119 are kept, while 0 or 120 are
                            // logged and dropped.
                            if (intVal > 0 && intVal < 120)                            
                            {
                                finalDictionary.Add(kvPair.Key, intVal);
                            }
                            else
                            {
                                EvvaDorApi.Log("Age has to be between 0 and 120");
                                
                            }
                        }

                        else if (typeof(String) == kvPair.Value.GetType() && !string.IsNullOrEmpty(kvPair.Value.ToString()))
                        {
                            var tempValue = Helper.RemoveSpecialCharactersFromValue(kvPair.Value.ToString());
                            var pValue = Helper.AutoConvert(tempValue);
                            finalDictionary.Add(kvPair.Key, pValue);
                        }
                    }
                }
                else if (kvPair.Key == "MSG-email")
                {
                    // A bool is stored as it is. A string is cleaned and auto-converted, and the
                    // result is stored whatever its type.
                    if (kvPair.Value != null && typeof(bool) == kvPair.Value.GetType())
                    {
                        finalDictionary.Add(kvPair.Key, kvPair.Value);
                    }
                    else if (kvPair.Value != null && typeof(string) == kvPair.Value.GetType())
                    {
                        var tempValue = Helper.RemoveSpecialCharactersFromValue(kvPair.Value.ToString());
                        var pValue = Helper.AutoConvert(tempValue);
                        finalDictionary.Add(kvPair.Key, pValue);
                    }
                }
                else if (kvPair.Key == "MSG-push")
                {
                    if (kvPair.Value != null && typeof(bool) == kvPair.Value.GetType())
                    {
                        finalDictionary.Add(kvPair.Key, kvPair.Value);
                    }
                    else if (kvPair.Value != null && typeof(string) == kvPair.Value.GetType())
                    {
                        var tempValue = Helper.RemoveSpecialCharactersFromValue(kvPair.Value.ToString());
                        var pValue = Helper.AutoConvert(tempValue);
                        finalDictionary.Add(kvPair.Key, pValue);
                    }
                }
                else if (kvPair.Key == "MSG-sms")
                {
                    // Unlike the other two message flags, only bool values are accepted here.
                    if (kvPair.Value != null && typeof(bool) == kvPair.Value.GetType())
                    {
                        finalDictionary.Add(kvPair.Key, kvPair.Value);
                    }
                }

                


                else if (!string.IsNullOrEmpty(kvPair.Key) && kvPair.Value != null)
                {
                    // The length check runs on the key as given, while truncation applies to the
                    // cleaned key.
                    var newKey = Helper.RemoveSpecialCharactersFromKey(kvPair.Key);
                    var keyErrorDictionary = IsKeyLengthValid(kvPair.Key);
                    if (keyErrorDictionary.ContainsValue("520"))
                    {
                        errorObject = keyErrorDictionary;
                        newKey = Helper.TruncateKey(newKey);
                    }
                    // If auto-conversion still gives a string, the cleaned text is stored, and
                    // only when it is non-empty. A converted non-string, such as a number, is
                    // stored in its converted form.
                    if (typeof(string) == kvPair.Value.GetType())
                    {
                        var tempValue = Helper.RemoveSpecialCharactersFromValue(kvPair.Value.ToString());
                        var value = Helper.AutoConvert(tempValue);
                        if (typeof(string) == value.GetType())
                        {
                            if (!string.IsNullOrEmpty(value.ToString()))
                            {
                                keyErrorDictionary = IsValueLengthValid(tempValue);
                                if (keyErrorDictionary.ContainsValue("521"))
                                {
                                    errorObject = keyErrorDictionary;
                                    // The limit counts UTF-8 bytes, so 50 characters that take
                                    // three bytes each (150 bytes) are truncated, just like 130
                                    // ASCII characters.
                                    tempValue = Helper.TruncateValue(Encoding.UTF8.GetBytes(tempValue));
                                    finalDictionary.Add(newKey, tempValue);
                                }
                                else
                                {
                                     
                                    finalDictionary.Add(newKey, tempValue);
                                }
                            }
                        }
                        else
                        {
                            finalDictionary.Add(newKey, value);
                        }

                    }

                    else
                    {
                        // Dates become "$D_" followed by the number from Helper.ChangeDateFormat;
                        // a result of 0 drops the entry. These entries are stored under the key as
                        // given, not the cleaned one.
                        if (typeof(DateTime) == kvPair.Value.GetType())
                        {
                            try
                            {
                                long dateValue = Helper.ChangeDateFormat((DateTime)kvPair.Value);
                                if (dateValue != 0)
                                {
                                    finalDictionary.Add(kvPair.Key, "$D_" + dateValue);
                                }
                            }
                            catch (Exception e)
                            {
                                EvvaDorApi.Log("Casting of datetime failed", e);
                            }
                        }
                        else
                        {
                            // Other non-string values, such as numbers or bools, pass through
                            // unchanged and keep their key length check.
                            finalDictionary.Add(newKey, kvPair.Value);
                        }
                    }
                }
            }

            

            
            // The three session fields are read from SessionManager at the time of the call.
            return JsonBuilder.LocalProfile(Managers.SessionManager._accountId, Managers.SessionManager._accountToken, Managers.SessionManager.sessionId, finalDictionary, errorObject);

        }

        /// <summary>
        /// Returns null when Helper.isEventNameAcceptable rejects the name, and callers must check
        /// for that. A name over 32 characters is still accepted but records error 510, which any
        /// later key or value error replaces.
        /// </summary>
        public static JsonObject Event(string eventName, Dictionary<string, Object> eventDictionary)
        {
            Dictionary<string, Object> finalDictionary = new Dictionary<string, Object>();
            Dictionary<string, string> errorObject = new Dictionary<string, string>();
            if (Helper.isEventNameAcceptable(eventName))
            {
                Dictionary<string, string> eventErrorObj = isEventNameLengthValid(eventName);
                if (eventErrorObj.ContainsValue("510"))
                {
                    errorObject = eventErrorObj;
                }
                foreach (KeyValuePair<String, Object> kvPair in eventDictionary)
                {
                    if (!string.IsNullOrEmpty(kvPair.Key) && kvPair.Value != null)
                    {
                        var newKey = Helper.RemoveSpecialCharactersFromKey(kvPair.Key);
                        // Here the cleaned key is what gets measured, unlike the generic profile
                        // branch.
                        eventErrorObj = IsKeyLengthValid(newKey);
                        if (eventErrorObj.ContainsValue("520"))
                        {
                            errorObject = eventErrorObj;
                            newKey = Helper.TruncateKey(newKey);
                        }
                        if (typeof(string) == kvPair.Value.GetType())
                        {
                            var tempValue = Helper.RemoveSpecialCharactersFromValue(kvPair.Value.ToString());
                            var value = Helper.AutoConvert(tempValue);
                            if (typeof(string) == value.GetType())
                            {
                                if (!string.IsNullOrEmpty(value.ToString()))
                                {
                                    eventErrorObj = IsValueLengthValid(tempValue);
                                    if (eventErrorObj.ContainsValue("521"))
                                    {
                                        errorObject = eventErrorObj;
                                        tempValue = Helper.TruncateValue(Encoding.UTF8.GetBytes(tempValue));
                                        finalDictionary.Add(newKey, tempValue);
                                    }
                                    else
                                    {
                                         
                                        finalDictionary.Add(newKey, tempValue);
                                    }
                                }
                            }
                            else
                            {
                                finalDictionary.Add(newKey, value);
                            }
                        }
                        else
                        {
                            if (typeof(DateTime) == kvPair.Value.GetType())
                            {
                                try
                                {
                                    long dateValue = Helper.ChangeDateFormat((DateTime)kvPair.Value);
                                    if (dateValue != 0)
                                    {
                                        finalDictionary.Add(kvPair.Key, "$D_" + dateValue);
                                    }
                                }
                                catch (Exception e)
                                {
                                    EvvaDorApi.Log("Casting of datetime failed", e);
                                }
                            }
                            else
                            {
                                finalDictionary.Add(newKey, kvPair.Value);
                            }
                        }
                    }
                }
            }
            else
            {
                return null;
            }

            return JsonBuilder.Event(Managers.SessionManager._accountId, Managers.SessionManager._accountToken, Managers.SessionManager.sessionId, eventName, finalDictionary, errorObject);
        } 

        /// <summary>
        /// Returns a plain dictionary with no error object: over-long keys and values are still
        /// truncated, but nothing reports it.
        /// </summary>
        public static Dictionary<string,Object> ChargedDictionary(Dictionary<string, Object> chargedDictionary)
        {
            

            Dictionary<string, Object> finalDictionary = new Dictionary<string, Object>();


            foreach (KeyValuePair<String, Object> kvPair in chargedDictionary)
            {
                if (!string.IsNullOrEmpty(kvPair.Key) && kvPair.Value != null)
                {

                    // Amount is neither cleaned nor length-checked. A float, int or double is kept
                    // as given, a non-empty string must parse as a number, and any other type,
                    // such as decimal or long, is dropped.
                    if (kvPair.Key == "Amount")
                    {
                        if (typeof(float) == kvPair.Value.GetType())
                        {
                            finalDictionary.Add(kvPair.Key, kvPair.Value);
                            continue;
                        }

                        else if (typeof(String) == kvPair.Value.GetType())
                        {
                            if (!string.IsNullOrEmpty(kvPair.Value.ToString()))
                            {
                                float floatValue = 0F;
                                // Parsed with a dot for decimals whatever the culture; an
                                // unparsable Amount string is dropped, as other types are.
                                if (float.TryParse(kvPair.Value.ToString(), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out floatValue))
                                {
                                    // With AllowThousands and the invariant culture, "1,234.5"
                                    // becomes 1234.5.
                                    finalDictionary.Add(kvPair.Key, floatValue);
                                }
                                continue;
                            }
                            else
                            {
                                continue;
                            }

                        }

                        else if (typeof(int) == kvPair.Value.GetType())
                        {
                            finalDictionary.Add(kvPair.Key, kvPair.Value);
                            continue;

                        }

                        else if (typeof(Double) == kvPair.Value.GetType())
                        {
                            finalDictionary.Add(kvPair.Key, kvPair.Value);
                            continue;

                        }
                    }

                    else
                    {
                        var newKey = Helper.RemoveSpecialCharactersFromKey(kvPair.Key);
                        var keyErrorDictionary = IsKeyLengthValid(newKey);
                        if (keyErrorDictionary.ContainsValue("520"))
                        {
                            newKey = Helper.TruncateKey(newKey);
                        }

                        if (typeof(string) == kvPair.Value.GetType())
                        {
                            // Empty strings are skipped before cleaning, and strings that become
                            // empty after cleaning are skipped as well.
                            if (!string.IsNullOrEmpty(kvPair.Value.ToString()))
                            {
                                var tempValue = Helper.RemoveSpecialCharactersFromValue(kvPair.Value.ToString());
                                var value = Helper.AutoConvert(tempValue);
                                if (typeof(string) == value.GetType())
                                {
                                    if (!string.IsNullOrEmpty(value.ToString()))
                                    {
                                        keyErrorDictionary = IsValueLengthValid(tempValue);
                                        if (keyErrorDictionary.ContainsValue("521"))
                                        {
                                            tempValue = Helper.TruncateValue(Encoding.UTF8.GetBytes(tempValue));
                                            finalDictionary.Add(newKey, tempValue);
                                        }
                                        else
                                        {
                                            
                                            finalDictionary.Add(newKey, tempValue);
                                        }
                                    }
                                    else
                                    {
                                         
                                        continue;
                                    }
                                }
                                else
                                {
                                    finalDictionary.Add(newKey, value);
                                }

                            }
                            else
                            {
                                
                                continue;
                            }

                        }

                        else
                        {
                            // A date whose ChangeDateFormat result is 0 is dropped. A date that
                            // converts is stored under the key as given.
                            if (typeof(DateTime) == kvPair.Value.GetType())
                            {
                                try
                                {
                                    long dateValue = Helper.ChangeDateFormat((DateTime)kvPair.Value);
                                    if (dateValue != 0)
                                    {
                                        finalDictionary.Add(kvPair.Key, "$D_" + dateValue);
                                    }
                                }
                                catch (Exception e)
                                {
                                    EvvaDorApi.Log("Casting of datetime failed", e);
                                }
                            }
                            else
                            {
                                finalDictionary.Add(newKey, kvPair.Value);
                            }
                            continue;
                        }
                    }
                }
            }
            return finalDictionary;

        }

        /// <summary>
        /// The top-level fields go through ChargedDictionary and report no errors; only errors from
        /// item keys and values reach errorObject, and the last one wins. A null item list throws
        /// in the foreach.
        /// </summary>
        public static JsonObject ChargedDictionaryList(Dictionary<string, Object> chargedDict, List<Dictionary<string, Object>> chargedList)
        {
            var finalDictionary = ChargedDictionary(chargedDict);
            Dictionary<string, string> errorObject = new Dictionary<string, string>();

            List<Dictionary<string, Object>> itemsDictionaryList = new List<Dictionary<string, object>>();

            foreach (Dictionary<string, Object> itemsDict in chargedList)
            {
                // Each item is cleaned on its own and added to the list even if no entry survives,
                // so the item count always matches the input.
                Dictionary<string,Object> finalItemsDictionary = new Dictionary<string, object>();
                foreach (KeyValuePair<String, Object> kvPair in itemsDict)
                {
                    if (!string.IsNullOrEmpty(kvPair.Key) && kvPair.Value != null)
                    {
                        var newKey = Helper.RemoveSpecialCharactersFromKey(kvPair.Key);
                        var keyErrorDictionary = IsKeyLengthValid(newKey);
                        if (keyErrorDictionary.ContainsValue("520"))
                        {
                            errorObject = keyErrorDictionary;
                            newKey = Helper.TruncateKey(newKey);
                        }
                        

                        if (typeof(string) == kvPair.Value.GetType())
                        {
                            if (!string.IsNullOrEmpty(kvPair.Value.ToString()))
                            {
                                var tempValue = Helper.RemoveSpecialCharactersFromValue(kvPair.Value.ToString());
                                var value = Helper.AutoConvert(tempValue);
                                // A string that is empty only after cleaning is still stored here
                                // as an empty value, because only the raw text was tested for
                                // emptiness.
                                if (typeof(string) == value.GetType())
                                {
                                    keyErrorDictionary = IsValueLengthValid(tempValue);
                                    if (keyErrorDictionary.ContainsValue("521"))
                                    {
                                        errorObject = keyErrorDictionary;
                                        tempValue = Helper.TruncateValue(Encoding.UTF8.GetBytes(tempValue));
                                        finalItemsDictionary.Add(newKey, tempValue);
                                    }
                                    else
                                    {
                                        finalItemsDictionary.Add(newKey, tempValue);
                                    }
                                }
                                else
                                {
                                    finalItemsDictionary.Add(newKey, value);
                                }

                            }
                            else
                            {
                                continue;
                            }
                            
                        }

                        else
                        {
                            if (typeof(DateTime) == kvPair.Value.GetType())
                            {
                                try
                                {
                                    long dateValue = Helper.ChangeDateFormat((DateTime)kvPair.Value);
                                    if (dateValue != 0)
                                    {
                                        finalItemsDictionary.Add(kvPair.Key, "$D_" + dateValue);
                                    }
                                }
                                catch (Exception e)
                                {
                                    EvvaDorApi.Log("Casting of datetime failed", e);
                                }
                            }
                            else
                            {
                                finalItemsDictionary.Add(newKey, kvPair.Value);
                            }
                            continue;
                        }
                    }
                }
                itemsDictionaryList.Add(finalItemsDictionary);
                
            }
            return JsonBuilder.Charged(Managers.SessionManager._accountId, Managers.SessionManager._accountToken, Managers.SessionManager.sessionId, finalDictionary, itemsDictionaryList, errorObject);

        }

        // HELPER METHODS

        /// <summary>
        /// Checks if the event name length is valid, errors are added if it's not.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static Dictionary<string, string> isEventNameLengthValid(string key)
        {
            // An empty dictionary means the name is acceptable. A 33-character name gets code
            // "510" under "c" and a description under "d", and callers detect this with
            // ContainsValue.
            var errorDictionary = new Dictionary<string, string>();
            if (key.Length > 32)
            {
                errorDictionary.Add("c", "510");
                errorDictionary.Add("d", "event name length exceeded");
                return errorDictionary;
            }

            return errorDictionary;
        }

        /// <summary>
        /// Checks if the key length is valid, errors are added if it's not.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static Dictionary<string,string> IsKeyLengthValid(string key)
        {
            // Same shape as the event name check, with code "520". The limit is 32 characters, so
            // a 32-character key passes.
            var errorDictionary = new Dictionary<string, string>();
            if (key.Length > 32)
            {
                errorDictionary.Add("c", "520");
                errorDictionary.Add("d", "properties name length exceeded");
                return errorDictionary;
            }

            return errorDictionary;
        }

        /// <summary>
        /// Checks if the value length is valid, errors are added if it's not.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static Dictionary<string, string> IsValueLengthValid(string value)
        {
            // Measures UTF-8 bytes, not characters: 120 ASCII characters pass, and 41 three-byte
            // characters (123 bytes) fail with code "521".
            Dictionary<string, string> errorDict = new Dictionary<string, string>();
            if (Encoding.UTF8.GetBytes(value).Length > 120)
            {
                errorDict.Add("c", "521");
                errorDict.Add("d", "properties value length exceeded");
                return errorDict;
            }
            return errorDict;

        }

    }


}
