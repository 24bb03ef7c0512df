/*
 * Checks ExceptionService's paths. SilentHandle only writes a log entry, HandleAsync also raises
 * an alert through TestApp.Dialogs, and TrackEvent and TrackTime write log entries too. Each log
 * check looks for a fresh GUID marker inside the stored JSON, so entries from other runs cannot
 * match.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace PersistenceFramework.Tests
{
    public class ExceptionServiceTests
    {
        public ExceptionServiceTests()
        {
            TestApp.Start();
        }

        [Fact]
        public async Task SilentHandle_LogsTheExceptionWithoutTellingTheUser()
        {
            var marker = Guid.NewGuid().ToString();
            ExceptionService.SilentHandle(new InvalidOperationException($"silent {marker}"));
            // The detailed overload stores the identifier, the exception message under InfoKey,
            // and the dictionary as serialised JSON text under InfoValue, which is why the
            // expected string has escaped quotes.
            ExceptionService.SilentHandle("Orders.Load", "at1", new Dictionary<string, object> { { "page", 2 } }, new TimeoutException($"detailed {marker}"));

            Assert.True(await TestApp.Logged($"\"Type\":\"SilentHandle\",\"Message\":\"silent {marker}\""));
            Assert.True(await TestApp.Logged($"\"Identifier\":\"Orders.Load\",\"InfoKey\":\"detailed {marker}\",\"InfoValue\":\"{{\\\"page\\\":2}}\""));
            // No alert was raised, so neither call reached the user.
            Assert.Empty(TestApp.Dialogs.Alerts);
        }

        [Fact]
        public async Task HandleAsync_LogsAndShowsTheErrorOrTheScreenMessageFromTheResource()
        {
            var marker = Guid.NewGuid().ToString();
            await ExceptionService.HandleAsync(new InvalidOperationException($"shown {marker}"));
            // Passing a resource key shows that resource's text instead of the exception message;
            // the message itself is still logged.
            await ExceptionService.HandleAsync(new InvalidOperationException($"hidden {marker}"), "GeneralError");

            Assert.Equal(new[] { $"Error|shown {marker}", "Error|Something went wrong. Please try again." }, TestApp.Dialogs.Alerts);
            Assert.True(await TestApp.Logged($"\"Type\":\"HandleAsync\",\"Message\":\"shown {marker}\""));
            Assert.True(await TestApp.Logged($"\"Message\":\"hidden {marker}\""));
        }

        [Fact]
        public async Task TrackEventAndTrackTime_AreLoggedOnce()
        {
            var marker = Guid.NewGuid().ToString();
#pragma warning disable CS0618 // the obsolete calls are still part of the surface
            ExceptionService.TrackEvent($"Tapped {marker}", new Dictionary<string, string> { { "page", "Orders" } });
            // TrackTime must not leave a second entry for the same text.
            Assert.False(await TestApp.LoggedTwice(() => ExceptionService.TrackTime($"Loading {marker}"), $"Loading {marker}"));
#pragma warning restore CS0618

            Assert.True(await TestApp.Logged($"\"Identifier\":\"Tapped {marker}\",\"ExtraInfo\":{{\"page\":\"Orders\"}}"));
            Assert.True(await TestApp.Logged($"\"ThingBeingTracked\":\"Loading {marker}\""));
        }
    }
}
