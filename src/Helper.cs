/*
 * Static utilities: device and display facts, conversion of times to Unix seconds, loose checks of
 * phone numbers and e-mail addresses, type checks and text cleanup for event keys and values,
 * string-to-value conversion, and a connectivity check. The class keeps no state, and most methods
 * wrap a platform query or a short check. Several return a fallback instead of throwing, such as 1
 * for screen size, 0 for a failed date conversion, and the adapter flag when the connectivity
 * query fails.
 */
using System;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.UI.Xaml;
using Windows.Graphics.Display;
using System.Collections.Generic;
using DalneTro;
using Windows.System.Profile;
using Windows.Storage.Streams;
using Windows.Networking.Connectivity;
using Windows.ApplicationModel;
using System.Text;
using System.Net.NetworkInformation;
using DalneTro.Managers;

namespace DalneTro
{
    internal class Helper
    {
        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, truncated by the int cast; a time 90.7
        /// seconds after the epoch gives 90.
        /// </summary>
        public static int GetEpoch()
        {
            return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public static Double GetDeviceWidth()
        {
            // Bounds are in view pixels, so they are scaled to physical pixels (logical DPI over
            // 96) before dividing by raw DPI.
            Double  width = 1.0 , dpi,inches;

            try
            {
                Windows.Foundation.Rect windowBounds = Window.Current.Bounds;
                width = windowBounds.Width; // in points.
                dpi = DisplayInformation.GetForCurrentView().RawDpiX; // in pixels per inch
                // Example: 400 view pixels at logical DPI 192 is 800 physical pixels, which at raw
                // DPI 300 gives about 2.67 inches. A raw DPI of 0 yields infinity rather than an
                // exception, so the fallback of 1 does not apply.
                inches = width * DisplayInformation.GetForCurrentView().LogicalDpi / 96 / dpi;

            }catch(Exception e)
            {
                inches = 1;
            }

            return inches;
        }

        public static Double GetDeviceHeight()
        {
            Double height = 1.0, dpi, inches;

            try
            {
                Windows.Foundation.Rect windowBounds = Window.Current.Bounds;
                height = windowBounds.Height; // in points.
                dpi = DisplayInformation.GetForCurrentView().RawDpiY; // in pixels per inch
                // Same conversion as the width, but using the vertical raw DPI.
                inches = height * DisplayInformation.GetForCurrentView().LogicalDpi / 96 / dpi;

            }
            catch (Exception e)
            {
                inches = 1;
            }

            return inches;
        }

        public static string GetDeviceName()
        {
            EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
            return deviceInfo.SystemProductName;
        }

        public static string GetDeviceManufacturer()
        {
            EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
            return deviceInfo.SystemManufacturer;
        }

        public static string GetDeviceOS()
        {
            EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
            return deviceInfo.OperatingSystem;
        }
        
        public static double GetDeviceXDpi()
        {
            float rawDpi = DisplayInformation.GetForCurrentView().RawDpiX; // in pixels per inch
            float logicalDpi = DisplayInformation.GetForCurrentView().LogicalDpi; // in pixels per inch
            // Ratio of raw DPI to logical DPI, for example 300 / 150 = 2.
            return rawDpi / logicalDpi;
        }

        public static double GetDeviceYDpi()
        {
            float rawDpi = DisplayInformation.GetForCurrentView().RawDpiY; // in pixels per inch
            float logicalDpi = DisplayInformation.GetForCurrentView().LogicalDpi; // in pixels per inch
            return rawDpi/logicalDpi;
        }

        /// <summary>
        /// Counts characters, not digits: any string of 9 or more characters passes, and null
        /// throws.
        /// </summary>
        internal static bool isPhoneNumberValid(string phoneNumber)
        {
            //Checks for minimum 9 phone number digits
            if (phoneNumber.Length > 8)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Both characters may appear anywhere and in any order, so "a.b@c" passes; null throws.
        /// </summary>
        internal static bool IsEmailValid(string emailAddress)
        {
            //Checks for "@" and "."
            if (emailAddress.Contains("@") && emailAddress.Contains("."))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Matches the exact type against four types, so short, decimal and nullable types return
        /// false.
        /// </summary>
        public static bool IsNumeric(Type valueType)
        {
            HashSet<Type> numericTypes = new HashSet<Type>()
            {
                typeof(int),
                typeof(float),
                typeof(long),
                typeof(double)
            };
            return numericTypes.Contains(valueType);
        }

        /// <summary>
        /// Accepts exactly eight types: the four numeric types plus char, string, bool and
        /// DateTime.
        /// </summary>
        public static bool isAcceptableEventPropertyType(Type valueType)
        {
            HashSet<Type> profileTypes = new HashSet<Type>();
            profileTypes.Add(typeof(int));
            profileTypes.Add(typeof(double));
            profileTypes.Add(typeof(float));//Extra
            profileTypes.Add(typeof(long));
            profileTypes.Add(typeof(char));
            profileTypes.Add(typeof(string));
            profileTypes.Add(typeof(bool));
            profileTypes.Add(typeof(DateTime));

            return profileTypes.Contains(valueType);
        }

        internal static string RemoveSpecialCharactersFromKey(string key)
        {
            char[] specialChars = new char[] { '.', ':', '$', '"', '\'', '\\' };
            // Trim removes the listed characters only at the ends, so ".key." becomes "key" while
            // "a.b" keeps its dot. Whitespace is trimmed afterwards, so a listed character that
            // sits behind a leading space is kept.
            return key.Trim(specialChars).TrimStart().TrimEnd();
        }

        internal static string RemoveSpecialCharactersFromValue(string value)
        {
            char[] specialChars = new char[] { '"', '\'', '\\' };
            // Only quotes and backslashes are trimmed from the ends; dots, colons and dollar signs
            // stay.
            return value.Trim(specialChars).TrimStart().TrimEnd();
        }

        /// <summary>
        /// Tries conversions in order and returns the first that fits: long, then invariant float,
        /// then bool, and otherwise the original string. Examples: "42" gives long 42; "1,000"
        /// fails as a long but gives float 1000; "1e10" parses as a float but is not below
        /// int.MaxValue, so the string comes back; "true" gives bool true; "abc" stays a string. A
        /// null value throws at the Contains checks.
        /// </summary>
        internal static Object AutoConvert(string value)
        {
            Object result = default(Object);

            //Integer check
            long res;
            if (long.TryParse(value, out res))
            {
                return res;
            }

            //Float check
            float resFloat;
            if (float.TryParse(value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out resFloat))
            {
                return resFloat < int.MaxValue ? (Object)resFloat : value;
            }

            //Negative integer check
            if (value.Contains("-") && value.Contains("."))
            {
                var numberFormat = new System.Globalization.NumberFormatInfo() { NegativeSign = "-" };
                try
                {
                    resFloat = float.Parse(value, numberFormat);
                    return resFloat;
                }
                catch
                {
                    return value;
                }
            }
            else
                if (value.Contains("-"))
                {
                    var numberFormat = new System.Globalization.NumberFormatInfo() { NegativeSign = "-" };
                    try
                    {
                        res = long.Parse(value, numberFormat);
                        return res;
                    }
                    catch
                    {
                        return value;
                    }
                }


            //Bool check
            if (value == "False" || value == "false")
            {
                result = false;
            }
            else
                if (value == "True" || value == "true")
                {
                    result = true;
                }

            // default(Object) is null, so a boxed false still counts as a found result.
            if (result != default(Object))
            {
                return result;
            }


            return value;
        }

        internal static string GetDeviceID()
        {
            HardwareToken hardwareToken = HardwareIdentification.GetPackageSpecificToken(null);
            IBuffer hwId = hardwareToken.Id;
            var dataReader = DataReader.FromBuffer(hwId);
            byte[] bytes = new byte[hwId.Length];

            dataReader.ReadBytes(bytes);
            // Hex of the token bytes, in upper case with no separators; bytes 0x0A and 0xFF give
            // "0AFF".
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        internal static string GetPackageVersion()
        {
            return Package.Current.Id.Version.Major.ToString() + "."
                 + Package.Current.Id.Version.Minor.ToString() + "."
                 + Package.Current.Id.Version.Build.ToString() + "."
                 + Package.Current.Id.Version.Revision.ToString();
        }


        internal static long ChangeDateFormat(DateTime dateTimeValue)
        {
            try
            {
                //In UTC
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // ToUniversalTime treats values of unspecified kind as local time. The seconds are
                // rounded to a long, so a value one day after the epoch in UTC gives 86400, and
                // any conversion failure returns 0.
                return Convert.ToInt64((dateTimeValue.ToUniversalTime() - epoch).TotalSeconds);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static bool isEventNameAcceptable(string eventName)
        {
            var reserved = new HashSet<string>();
            reserved.Add("Notification Sent");
            reserved.Add("Notification Viewed");
            reserved.Add("Notification Clicked");
            reserved.Add("UTM Visited");
            reserved.Add("App Launched");
            reserved.Add("Stayed");

            // Matching is exact and case-sensitive, so "app launched" is accepted while "App
            // Launched" is rejected.
            return !reserved.Contains(eventName);

        }

        public static string TruncateKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            //Allowed 32 chars KEY size
            if (key.Length <= 32) return key;
            // Example: a 40-character key keeps its first 32 characters; null and empty keys come
            // back unchanged.
            return key.Substring(0, 32);
        }

        public static string TruncateValue(byte[] valueArray)
        {
            //Allowed 120 chars VALUE size
            Array.Resize(ref valueArray, 120);
            // After the resize the array always holds exactly 120 bytes: longer arrays are cut and
            // shorter ones are padded with zero bytes. "..." is appended in every case, and a cut
            // through a multi-byte UTF-8 character decodes as a replacement character.
            return Encoding.UTF8.GetString(valueArray, 0, valueArray.Length) + "...";
        }

        public static bool isInternetAvailable()
        {
            // The adapter-level check comes first, and the profile query can only turn a true
            // result into false.
            var isNetwork = NetworkInterface.GetIsNetworkAvailable();
            try
            {
                if (isNetwork)
                {
                    ConnectionProfile profile = NetworkInformation.GetInternetConnectionProfile();
                    // No internet profile means no internet access.
                    NetworkConnectivityLevel level = profile == null ? NetworkConnectivityLevel.None : profile.GetNetworkConnectivityLevel();
                    // Local-only, constrained or no connectivity counts as offline; an exception
                    // in the query leaves the adapter result in place.
                    isNetwork = !(level == NetworkConnectivityLevel.LocalAccess
                          || level == NetworkConnectivityLevel.None
                          || level == NetworkConnectivityLevel.ConstrainedInternetAccess);
                }
            }
            catch(Exception e)
            {
            }

            return isNetwork;
        }
    }
}
