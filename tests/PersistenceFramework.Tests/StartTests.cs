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
            var log = (await TestApp.Data.GetAllPendingAsync<LogDto>()).First();
            Assert.True(log.Pending);
        }
    }
}
