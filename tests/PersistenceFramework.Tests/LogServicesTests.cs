/*
 * Covers LogServices. Each wrapper turns its arguments into a JSON entry stored as a pending
 * LogDto, LogLevel controls whether application data is kept, and SyncPending posts pending
 * entries to the "log" endpoint of TestApp.Rest and removes them only after a successful post.
 * Payloads are stored base64-encoded, so checks decode them before looking for a per-test GUID
 * marker. AppUpdateService is covered too: it reads its answer from the "AppUpdates" endpoint
 * while update checks are on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xunit;

namespace PersistenceFramework.Tests
{
    public class LogServicesTests
    {
        public LogServicesTests()
        {
            TestApp.Start();
        }

        /// <summary>
        /// Reads every entry the server received at "log" and decodes its JSON. Entries with no
        /// payload are skipped, so the decoder is never given null.
        /// </summary>
        private static async Task<bool> SentToServer(string text)
        {
            var sent = (await TestApp.Rest.MakeRequestAsync<List<LogDto>>("log", HttpMethodExtended.Get)).Result;
            return sent.Any(l => l.JsonTextAsBase64 != null && Encoding.UTF8.GetString(Convert.FromBase64String(l.JsonTextAsBase64)).Contains(text));
        }

        [Fact]
        public async Task Wrappers_StorePendingEntries_TimingsOnce()
        {
            var marker = Guid.NewGuid().ToString();
            LogServices.LogUICotrolAction("Orders", "SaveButton", marker);
            LogServices.LogAction("OrdersViewModel", "Save", $"action {marker}");
            LogServices.LogApplicationData(new { Marker = $"data {marker}" });
            LogServices.LogHttpResponse(new { Status = $"reply {marker}" });
            LogServices.LogError($"error {marker}");
            LogServices.LogOldEventEvent($"old {marker}", null);
            // TrackElapsedTime must leave a single entry for its text.
            Assert.False(await TestApp.LoggedTwice(() => LogServices.TrackElapsedTime($"timed {marker}"), $"timed {marker}"));

            Assert.True(await TestApp.Logged($"\"ViewName\":\"Orders\",\"UIElement\":\"SaveButton\",\"Action\":\"{marker}\""));
            Assert.True(await TestApp.Logged($"\"ClassName\":\"OrdersViewModel\",\"WhichMethod\":\"Save\""));
            // Application data and HTTP replies are both wrapped in a "Shaped" object that holds
            // the caller's object.
            Assert.True(await TestApp.Logged($"{{\"Shaped\":{{\"Marker\":\"data {marker}\"}}}}"));
            Assert.True(await TestApp.Logged($"{{\"Shaped\":{{\"Status\":\"reply {marker}\"}}}}"));
            // LogError stores its message under "Type".
            Assert.True(await TestApp.Logged($"{{\"Type\":\"error {marker}\"}}"));
            Assert.True(await TestApp.Logged($"\"Identifier\":\"old {marker}\""));
            Assert.True(await TestApp.Logged($"\"ThingBeingTracked\":\"timed {marker}\""));
            // Every pending entry carries SessionId "session".
            Assert.All(await TestApp.Data.GetAllPendingAsync<LogDto>(), log => Assert.Equal("session", log.SessionId));
        }

        [Fact]
        public async Task CrashEvent_KeepsTheStackTraceAndExtraInfo()
        {
            var marker = Guid.NewGuid().ToString();
            // The exception is actually thrown and caught so that it has a stack trace naming this
            // method.
            Exception thrown;
            try
            {
                throw new InvalidOperationException(marker);
            }
            catch (Exception ex)
            {
                thrown = ex;
            }

            LogServices.LogCrashEvent("Crash", thrown, new Dictionary<string, string> { { "page", "Orders" } });

            Assert.True(await TestApp.Logged(marker));
            var log = (await TestApp.Data.GetAllAsync<LogDto>()).Single(l => l.JsonTextAsBase64 != null && Encoding.UTF8.GetString(Convert.FromBase64String(l.JsonTextAsBase64)).Contains(marker));
            // The stack trace and the extra info are stored apart from the JSON text, each
            // base64-encoded on its own.
            Assert.Contains(nameof(CrashEvent_KeepsTheStackTraceAndExtraInfo), Encoding.UTF8.GetString(Convert.FromBase64String(log.StackTraceAsBase64)));
            Assert.Equal("{\"page\":\"Orders\"}", Encoding.UTF8.GetString(Convert.FromBase64String(log.JsonExtraInfoBase64)));
        }

        [Fact]
        public async Task ApplicationData_IsLeftOutBelowLogLevelTwo()
        {
            var marker = Guid.NewGuid().ToString();
            // At level 1, application data is dropped but errors are still stored.
            TestApp.Settings.LogLevel = 1;
            LogServices.LogApplicationData(new { Marker = $"data {marker}" });
            LogServices.LogError($"error {marker}");

            Assert.True(await TestApp.Logged($"error {marker}"));
            Assert.DoesNotContain(await TestApp.LoggedTexts(), t => t.Contains($"data {marker}"));
        }

        [Fact]
        public async Task SyncPending_PostsEachEntryToLogAndDeletesIt_OnlyWhenThePostSucceeds()
        {
            var marker = Guid.NewGuid().ToString();
            LogServices.LogError(marker);
            Assert.True(await TestApp.Logged(marker));

            // With no network, SyncPending sends nothing and the entry stays pending.
            Connectivity.NetworkAccess = NetworkAccess.None;
            await LogServices.SyncPending();
            Assert.True(await TestApp.Logged(marker));

            Connectivity.NetworkAccess = NetworkAccess.Internet;
            // Once online, the entry is posted and then deleted locally; the server's received
            // list confirms the post.
            await LogServices.SyncPending();
            Assert.DoesNotContain(await TestApp.LoggedTexts(), t => t.Contains(marker));
            Assert.True(await SentToServer(marker));
        }

        [Fact]
        public async Task IsUpdateRequired_AsksTheServerOnlyWhenCheckingForUpdates()
        {
            var service = new AppUpdateService();
            Assert.Equal(AppUpdateRequiredType.NoUpdateRequired, service.IsUpdateRequired().AppUpdateRequiredType);

            // Posting to "AppUpdates" sets the server's answer. IsUpdateRequired then returns its
            // type and reason.
            await TestApp.Rest.MakeRequestAsync<AppUpdateResponse>("AppUpdates", HttpMethodExtended.Post,
                new AppUpdateResponse { AppUpdateRequiredType = AppUpdateRequiredType.UpdateMandatory, ReasonForUpgrade = "Security fix" });
            var required = service.IsUpdateRequired();
            Assert.Equal((AppUpdateRequiredType.UpdateMandatory, "Security fix"), (required.AppUpdateRequiredType, required.ReasonForUpgrade));

            // With CheckForAppUpdates off, NoUpdateRequired comes back even though the server's
            // answer is mandatory.
            TestApp.Settings.CheckForAppUpdates = false;
            Assert.Equal(AppUpdateRequiredType.NoUpdateRequired, service.IsUpdateRequired().AppUpdateRequiredType);
        }
    }
}
