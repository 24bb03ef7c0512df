// Stand-in for the device part of Xamarin.Essentials (Connectivity, DeviceInfo, SecureStorage,
// AppInfo, VersionTracking): the served package throws NotImplementedInReferenceAssemblyException
// off a phone, so these read the running machine instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    /// <summary>
    /// How far the device's network reaches.
    /// </summary>
    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        ConstrainedInternet = 3,
        Internet = 4
    }

    /// <summary>
    /// Carries the network access after a change.
    /// </summary>
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess networkAccess)
        {
            NetworkAccess = networkAccess;
        }

        public NetworkAccess NetworkAccess { get; }
    }

    /// <summary>
    /// Network access: Internet while the machine has an operational interface other than
    /// loopback, else None. Setting it plays losing and regaining the network.
    /// </summary>
    public static class Connectivity
    {
        private static NetworkAccess? _networkAccess;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        public static NetworkAccess NetworkAccess
        {
            get
            {
                return _networkAccess ?? (NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                    n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    ? NetworkAccess.Internet
                    : NetworkAccess.None);
            }
            set
            {
                var previous = NetworkAccess;
                _networkAccess = value;
                if (previous != value)
                {
                    ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(value));
                }
            }
        }
    }

    /// <summary>
    /// Whether the device is real or emulated.
    /// </summary>
    public enum DeviceType
    {
        Unknown = 0,
        Physical = 1,
        Virtual = 2
    }

    /// <summary>
    /// Facts about the running machine.
    /// </summary>
    public static class DeviceInfo
    {
        public static string Manufacturer => ReadOr("/sys/class/dmi/id/sys_vendor", "Unknown");

        public static string Model => ReadOr("/sys/class/dmi/id/product_name", RuntimeInformation.OSArchitecture.ToString());

        public static string Name => Environment.MachineName;

        public static string VersionString => Environment.OSVersion.Version.ToString();

        public static string Platform => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS" : "Linux";

        public static string Idiom => "Desktop";

        public static DeviceType DeviceType => DeviceType.Physical;

        private static string ReadOr(string path, string fallback)
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : fallback;
        }
    }

    /// <summary>
    /// Key and value store kept in a file under the user's local application data folder, so a
    /// value survives a restart.
    /// </summary>
    public static class SecureStorage
    {
        private static readonly object _fileLock = new object();

        private static string StorePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "PersistenceFramework.Stubs", "securestorage.json");

        public static Task<string> GetAsync(string key)
        {
            lock (_fileLock)
            {
                return Task.FromResult(Read().TryGetValue(key, out var value) ? value : null);
            }
        }

        public static Task SetAsync(string key, string value)
        {
            lock (_fileLock)
            {
                var values = Read();
                values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                File.WriteAllText(StorePath, JsonConvert.SerializeObject(values));
            }
            return Task.CompletedTask;
        }

        private static Dictionary<string, string> Read()
        {
            return File.Exists(StorePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(StorePath))
                : new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Name and version of the running app, from the entry assembly.
    /// </summary>
    public static class AppInfo
    {
        private static AssemblyName Entry => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName();

        public static string Name => Entry.Name;

        public static string VersionString => $"{Entry.Version.Major}.{Entry.Version.Minor}.{Entry.Version.Build}";

        public static string BuildString => Entry.Version.Revision.ToString();
    }

    /// <summary>
    /// The version and build of the running app.
    /// </summary>
    public static class VersionTracking
    {
        public static string CurrentVersion => AppInfo.VersionString;

        public static string CurrentBuild => AppInfo.BuildString;
    }
}
