/*
 * Checks device-facing helpers against Xamarin.Essentials values that the tests set themselves.
 * Reachability follows Connectivity.NetworkAccess and the debug bypass settings. The device id is
 * kept in SecureStorage. Version and reflection helpers are checked, and LogHelpers.Log writes to
 * the console only when DebugMode is on.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xunit;

namespace PersistenceFramework.Tests
{
    public class DeviceTests
    {
        public DeviceTests()
        {
            TestApp.Start();
        }

        [Fact]
        public void Reachability_FollowsTheDevicesNetworkAccess()
        {
            // With the network access left by TestApp.Start, the default host counts as reachable
            // and the status reads ConnectedViaMobile.
            var reachability = TestApp.Resolve<IReachability>();
            Assert.True(reachability.IsHostReachable());
            Assert.Equal(NetworkStatus.ConnectedViaMobile, reachability.InternetConnectionStatus());
            Assert.StartsWith("IsHostReachable: True, Host: www.google.com, Status: ConnectedViaMobile", reachability.GetStatusString());
            Assert.NotEmpty(reachability.GetIPAddress());

            // ConstrainedInternet still counts as reachable, even with an empty host name, and the
            // local status becomes ConnectedViaWifi.
            Connectivity.NetworkAccess = NetworkAccess.ConstrainedInternet;
            Assert.True(reachability.IsHostReachable(""));
            Assert.Equal(NetworkStatus.ConnectedViaWifi, reachability.LocalWifiConnectionStatus());

            Connectivity.NetworkAccess = NetworkAccess.None;
            Assert.False(reachability.IsHostReachable());
            Assert.Equal(NetworkStatus.Disconnected, reachability.RemoteHostStatus());

            // With both debug flags set, the check reports reachable even though access is None.
            TestApp.Settings.DebugMode = true;
            TestApp.Settings.DebugBypassConnectivityTest = true;
            Assert.True(reachability.IsHostReachable());
        }

        [Fact]
        public async Task DeviceId_IsKeptInSecureStorageAndStaysTheSame()
        {
            var id = await DeviceId.GetAsync();

            // The id is a GUID string. Repeat reads, the Helpers alias and the "my_device_id"
            // entry all return the same value.
            Assert.True(Guid.TryParse(id, out _));
            Assert.Equal(id, await DeviceId.GetAsync());
            Assert.Equal(id, await Helpers.DeviceId.GetAsync());
            Assert.Equal(id, await SecureStorage.GetAsync("my_device_id"));
        }

        [Fact]
        public void Helpers_BuildVersionsAndNameMethods()
        {
            // A three-part version gets the build number appended, a four-part version is kept as
            // given, and an empty build number adds nothing.
            Assert.Equal("3.9.2.14", AppVersionHelper.Build("3.9.2", "14"));
            Assert.Equal("3.9.2.1", AppVersionHelper.Build("3.9.2.1", "14"));
            Assert.Equal("3.9.2", AppVersionHelper.Build("3.9.2", ""));
            // Returns the name of the calling method.
            Assert.Equal(nameof(Helpers_BuildVersionsAndNameMethods), LogHelpers.GetMethodName());
            Assert.True("text".HasMethod("ToUpperInvariant"));
            // Matching is by name, so an overloaded method such as Split still counts.
            Assert.True("text".HasMethod("Split"));
            Assert.False("text".HasMethod("Fly"));
        }

        [Fact]
        public void LogHelpersLog_WritesOnlyInDebugMode()
        {
            // Console output is captured, and it is restored in finally so that a failing call
            // cannot leave later output going into the StringWriter.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Written before DebugMode is set, so it must not appear in the output.
                LogHelpers.Log("quiet line");
                TestApp.Settings.DebugMode = true;
                LogHelpers.Log("debug line");
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("debug line", output.ToString());
            Assert.DoesNotContain("quiet line", output.ToString());
        }
    }
}
