/*
 * Exposes device facts as static properties, each recomputed on every read from Helper, the local
 * time zone or the current region, and then stored in a backing field. Every getter overwrites its
 * field before it returns, so a value assigned through a setter is replaced on the next read.
 * DeviceId runs the hardware id through a character substitution and throws when the result is
 * null or empty.
 */
using System;
using System.Globalization;
using System.Linq;
using Windows.System.Profile;

namespace DalneTro
{
    internal class DeviceInfo
    {
        private static string _deviceId;

        public static string DeviceId
        {
            get
            {
                // Recomputed on every read, and an empty id throws instead of returning, so
                // callers must expect an exception here.
                _deviceId = GetDeviceGUID();
                if (string.IsNullOrEmpty(_deviceId))
                {
                    throw new Exception("ID_CAP_IDENTITY_DEVICE is not selected in the application manifest");
                }
                return _deviceId;
            }

            set { _deviceId = value; }
        }

        /// <summary>
        /// Maps '/' to '_' and '+' to '-', and drops '=', which is the URL-safe substitution for
        /// base64 text; for example "ab/c+d==" becomes "ab_c-d".
        /// </summary>
        private static string GetDeviceGUID()
        {
            string deviceID = Helper.GetDeviceID();
            if (deviceID.Contains('/'))
            {
                deviceID = deviceID.Replace("/", "_");
            }
            if (deviceID.Contains("+"))
            {
                deviceID = deviceID.Replace("+", "-");
            }
            if (deviceID.Contains("="))
            {
                deviceID = deviceID.Replace("=", string.Empty);
            }
            return deviceID;
        }

        public static string OSVersion { get { _osVersion = Helper.GetDeviceOS(); return _osVersion; } set { _osVersion = value; } }

        public static string Manufacturer { get { _manufacturer = Helper.GetDeviceManufacturer(); return _manufacturer; } set { _manufacturer = value; } }

        public static string DeviceName { get { _deviceName = Helper.GetDeviceName(); return _deviceName; } set { _deviceName = value; } }
        
        public static string TimeZone { get { _timezone = TimeZoneInfo.Local.StandardName; return _timezone; } set { _timezone = value; } }

        /// <summary>
        /// Returns a fixed string literal on every read and does not query the device.
        /// </summary>
        public static string DeviceCarrier { get { _deviceCarrier = "airtel"; return _deviceCarrier; } set { _deviceCarrier = value; } }

        public static string CountryCode { get { _countryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName; return _countryCode; } set { _countryCode = value; } }

        private static string _osVersion;
        private static string _manufacturer;
        private static string _deviceName;
        private static string _timezone;
        private static string _deviceCarrier;
        private static string _countryCode;

        /// <summary>
        /// Width and height are in inches as computed by Helper, and are 1 when the display query
        /// throws.
        /// </summary>
        public static Double DeviceWidth { get { _deviceWidth = Helper.GetDeviceWidth(); return _deviceWidth; } set { _deviceWidth = value; } }
        
        public static Double DeviceHeight { get { _deviceHeight = Helper.GetDeviceHeight(); return _deviceHeight; } set { _deviceHeight = value; } }

        private static Double _deviceWidth;
        private static Double _deviceHeight;

    }
}
