// Stand-in for the Windows Runtime's device, package, network and push classes: only the members
// that DalneTro calls, answered plainly from what this machine and the running program report.
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public static Package Current { get; } = new Package();

        public PackageId Id { get; } = new PackageId(Assembly.GetEntryAssembly()?.GetName());
    }

    public sealed class PackageId
    {
        internal PackageId(AssemblyName program)
        {
            Name = program?.Name ?? "App";
            Version version = program?.Version ?? new Version(0, 0, 0, 0);
            Version = new PackageVersion
            {
                Major = (ushort)Math.Max(0, version.Major),
                Minor = (ushort)Math.Max(0, version.Minor),
                Build = (ushort)Math.Max(0, version.Build),
                Revision = (ushort)Math.Max(0, version.Revision)
            };
        }

        public string Name { get; }
        public PackageVersion Version { get; }
    }

    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }
}

namespace Windows.System.Profile
{
    public static class HardwareIdentification
    {
        /// <summary>
        /// The id is a hash of this machine's name and the program's name, so it stays the same
        /// for one program on one machine and differs between programs.
        /// </summary>
        public static HardwareToken GetPackageSpecificToken(IBuffer nonce)
        {
            byte[] id = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Package.Current.Id.Name));
            return new HardwareToken(new Windows.Storage.Streams.Buffer(id));
        }
    }

    public sealed class HardwareToken
    {
        internal HardwareToken(IBuffer id)
        {
            Id = id;
        }

        public IBuffer Id { get; }
    }
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public sealed class EasClientDeviceInformation
    {
        private const string VendorFile = "/sys/class/dmi/id/sys_vendor";

        public string SystemProductName
        {
            get { return Environment.MachineName; }
        }

        public string SystemManufacturer
        {
            get { return File.Exists(VendorFile) ? File.ReadAllText(VendorFile).Trim() : "Unknown"; }
        }

        public string OperatingSystem
        {
            get { return RuntimeInformation.OSDescription; }
        }
    }
}

namespace Windows.Graphics.Display
{
    /// <summary>
    /// There is no display here: it reports the standard 96 dots per inch.
    /// </summary>
    public sealed class DisplayInformation
    {
        public static DisplayInformation GetForCurrentView()
        {
            return new DisplayInformation();
        }

        public float RawDpiX { get { return 96; } }
        public float RawDpiY { get { return 96; } }
        public float LogicalDpi { get { return 96; } }
    }
}

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel
    {
        None = 0,
        LocalAccess = 1,
        ConstrainedInternetAccess = 2,
        InternetAccess = 3
    }

    public static class NetworkInformation
    {
        /// <summary>
        /// Null when the machine has no network, as on Windows when there is no connection.
        /// </summary>
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            return NetworkInterface.GetIsNetworkAvailable() ? new ConnectionProfile() : null;
        }
    }

    public sealed class ConnectionProfile
    {
        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            return NetworkConnectivityLevel.InternetAccess;
        }
    }
}

namespace Windows.Networking.PushNotifications
{
    public static class PushNotificationChannelManager
    {
        /// <summary>
        /// Each channel gets a fresh URI of its own; nothing is pushed to it here.
        /// </summary>
        public static Task<PushNotificationChannel> CreatePushNotificationChannelForApplicationAsync()
        {
            return Task.FromResult(new PushNotificationChannel("https://push.invalid/channel/" + Guid.NewGuid().ToString("N")));
        }
    }

    public sealed class PushNotificationChannel
    {
        internal PushNotificationChannel(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }

#pragma warning disable 67
        public event TypedEventHandler<PushNotificationChannel, PushNotificationReceivedEventArgs> PushNotificationReceived;
#pragma warning restore 67
    }

    public sealed class PushNotificationReceivedEventArgs
    {
    }
}
