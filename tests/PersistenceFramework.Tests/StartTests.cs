/*
 * Checks the app lifecycle hooks: Start logs an app-start entry with device details, and Sleep and
 * Resume are logged and forwarded to live view models unless forwarding is switched off.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace PersistenceFramework.Tests
{
    public class StartTests
    {
        public StartTests()
        {
            TestApp.Start();
        }

        [Fact]
        public async Task Start_LogsAppStartAndDeviceInfo()
        {
            PersistenceRegistration.Start();

            Assert.True(await TestApp.Logged("\"ViewName\":\"App Start\""));
            Assert.True(await TestApp.Logged("\"Manufacturer\":"));
            // The entry written at start is still pending locally.
            var log = (await TestApp.Data.GetAllPendingAsync<LogDto>()).First();
            Assert.True(log.Pending);
        }

        [Fact]
        public async Task SleepAndResume_AreLoggedAndReachLiveViewModels()
        {
            var viewModel = new TestViewModel();

            PersistenceRegistration.Sleep();
            PersistenceRegistration.Resume();

            Assert.Equal(1, viewModel.Slept);
            Assert.Equal(1, viewModel.Resumed);
            Assert.True(await TestApp.Logged("App OnSleep"));
            Assert.True(await TestApp.Logged("App OnResume"));

            TestApp.Settings.SleepAndResumeViewModelEnabled = false;
            PersistenceRegistration.Sleep();
            // With forwarding off, Sleep leaves the count at 1.
            Assert.Equal(1, viewModel.Slept);

            TestApp.Settings.SleepAndResumeViewModelEnabled = true;
            viewModel.Destroy();
            PersistenceRegistration.Sleep();
            // A destroyed view model is no longer reached by Sleep.
            Assert.Equal(1, viewModel.Slept);
        }
    }
}
