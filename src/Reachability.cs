using System.Linq;
using System.Net;
using Prism.Ioc;
using Xamarin.Essentials;

namespace PersistenceFramework
{
    public class Reachability : IReachability
    {
        private IPersistenceSettings __persistenceSettings;

        private IPersistenceSettings _persistenceSettings
        {
            get
            {
                if (__persistenceSettings == null)
                {
                    try
                    {
                        var locator = PersistenceRegistration.Current.IocContainer;

                        __persistenceSettings = locator.Resolve<IPersistenceSettings>();
                    }
                    catch { }
                }
                return __persistenceSettings;
            }
        }

        public string GetIPAddress()
        {
            //DNS returns a list - gets the first one
            var ip = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault();
            return ip == null ? "" : ip.ToString();
        }

        public string GetStatusString()
        {
            string result = "";
            // This first call's result is discarded; the status is read again below.
            this.InternetConnectionStatus();
            result = string.Format("IsHostReachable: {0}, Host: {1}, Status: {2}", this.IsHostReachable(HostName), HostName, InternetConnectionStatus().ToString());

            return result;
        }

        public NetworkStatus LocalWifiConnectionStatus()
        {
            //It's just Internet Connection Status on android - there is no such thing as Local Wifi
            return this.InternetConnectionStatus();
        }

        public NetworkStatus InternetConnectionStatus()
        {
            var connectivityCheck = Connectivity.NetworkAccess;
            switch (connectivityCheck)
            {
                case NetworkAccess.None:
                    return NetworkStatus.Disconnected;
                case NetworkAccess.Unknown:
                case NetworkAccess.Local:
                    // Local-only access is reported as Unknown.
                    return NetworkStatus.Unknown;

                // The mapping is fixed: constrained internet is reported as Wi-Fi and full
                // internet as mobile, whatever the actual link.
                case NetworkAccess.ConstrainedInternet:
                    return NetworkStatus.ConnectedViaWifi;
                case NetworkAccess.Internet:
                    return NetworkStatus.ConnectedViaMobile;
                default: return NetworkStatus.Unknown;   
            }
        }

        public static string HostName = "www.google.com";
        /// <summary>
        /// Checks whether the internet can be reached, based on the current network access.
        /// Always reachable when the connectivity test is bypassed in debug mode.
        /// </summary>
        /// <returns></returns>
        public bool IsHostReachable(string host = "www.google.com")
        {
            // Host cannot be reached if debug mode enabled for testing
            if (_persistenceSettings.DebugMode && _persistenceSettings.DebugBypassConnectivityTest)
            {
                return true;
            }

            if (string.IsNullOrEmpty(host))
            {
                host = HostName;
            }
            // The host is never contacted; the answer depends only on the device's network access.
            var result = Connectivity.NetworkAccess;
            switch (result)
            {
                case NetworkAccess.ConstrainedInternet:
                case NetworkAccess.Internet:
                    return true;
            }

            return false;
        }

        public NetworkStatus RemoteHostStatus()
        {
            return this.InternetConnectionStatus();
        }
    }

}
