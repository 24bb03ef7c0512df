/*
 * Tests how records move between the local database and the shared server. It covers saving with
 * sync, pushing pending rows, pulling all records, per user and per parent, the
 * AlwaysCheckSyncServer path, and the SyncService background loop. Each test resets the settings,
 * reinitialises the local database and uses a fresh GUID as a name, so server queries by Name
 * match only its own records even though the server keeps data across tests. The helpers read the
 * server through IRestServices and the local store through IDataServices, so assertions can
 * compare both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xunit;

namespace PersistenceFramework.Tests
{
    /// <summary>
    /// An app's background sync: push pending customers, then pull the server's.
    /// </summary>
    public class CustomerSyncService : SyncService
    {
        /// <summary>
        /// Counts syncs that reached the end; a run that throws leaves it unchanged.
        /// </summary>
        public int Runs;

        /// <summary>
        /// When set, the next run throws before touching any data and clears the flag, so only that
        /// one run fails.
        /// </summary>
        public bool FailOnce;

        public override async Task DoSyncing()
        {
            if (FailOnce)
            {
                FailOnce = false;
                throw new InvalidOperationException("sync failed");
            }
            // Pending rows are pushed before the pull, so local edits reach the server before
            // server rows come back.
            using (var customers = new CustomerServices())
            {
                await customers.SyncPendingAsync();
                await customers.GetAllHttpAsync();
            }
            Runs++;
        }
    }

    public class SyncTests
    {
        public SyncTests()
        {
            TestApp.Start();
            // force: true makes each test start from a newly initialised local database rather
            // than rows left by earlier tests.
            TestApp.Data.InitialiseDatabase(force: true);
        }

        private static async Task<List<CustomerDto>> OnServer(string name)
        {
            // Filters the server's customers by exact Name, which each test makes unique.
            return (await TestApp.Rest.MakeRequestAsync<List<CustomerDto>>("Customer", HttpMethodExtended.Get, new Dictionary<string, string> { { "Name", name } })).Result;
        }

        private static Task<CustomerDto> PostToServer(CustomerDto dto)
        {
            // Unwraps the reply to its DTO; a failed request surfaces as an exception from
            // t.Result.
            return TestApp.Rest.MakeRequestAsync<CustomerDto>("Customer", HttpMethodExtended.Post, dto).ContinueWith(t => t.Result.Result);
        }

        private static async Task<CustomerDto> Local(string name)
        {
            // SingleOrDefault gives null when no local row has the name and throws if two do.
            return (await TestApp.Data.GetAllAsync<CustomerDto>()).SingleOrDefault(c => c.Name == name);
        }

        [Fact]
        public async Task SaveWithSyncToServer_PostsANewRecordThenPutsTheChange()
        {
            var name = Guid.NewGuid().ToString();
            var customer = new Customer { Name = name };
            await customer.SaveAsync(syncToServer: true);

            // The save returns before the server push finishes, so this polls until the server's
            // timestamp has been written back locally.
            Assert.True(await TestApp.WaitFor(async () => (await TestApp.Data.GetAsync<CustomerDto>(customer.Id)).LastUpdatedTimestamp != null));
            Assert.False((await TestApp.Data.GetAsync<CustomerDto>(customer.Id)).Pending);
            // With GUID ids the local Id is sent and kept, so the server row has the same Id.
            Assert.Equal(customer.Id, Assert.Single(await OnServer(name)).Id);

            var loaded = new Customer();
            await loaded.InitialiseAsync(customer.Id);
            loaded.Name = name + " changed";
            // Saving a loaded record sends a PUT: the server then has the new name and no row
            // under the old one.
            await loaded.SaveAsync(syncToServer: true);

            Assert.True(await TestApp.WaitFor(async () => (await OnServer(name + " changed")).Count == 1));
            Assert.Empty(await OnServer(name));
        }

        [Fact]
        public async Task PushedRecord_TakesTheServersIdAndTimestamp()
        {
            // With server-assigned ids the record is saved without an Id, so it is looked up by
            // LocalId until the server's Id arrives.
            TestApp.Settings.IdsAreGUIDs = false;
            var name = Guid.NewGuid().ToString();
            var customer = new Customer { Name = name };
            await customer.SaveAsync(syncToServer: true);

            Assert.True(await TestApp.WaitFor(async () => (await TestApp.Data.GetAsync<CustomerDto>(null, customer.LocalId)).Id != null));
            var stored = await TestApp.Data.GetAsync<CustomerDto>(null, customer.LocalId);
            var onServer = Assert.Single(await OnServer(name));
            // The stored row takes both Id and timestamp from the server's copy and is no longer
            // pending.
            Assert.Equal((onServer.Id, onServer.LastUpdatedTimestamp, false), (stored.Id, stored.LastUpdatedTimestamp, stored.Pending));

            // Edited again while its post was in flight: the reply leaves the newer edit in place.
            var edited = new Customer { Name = name + " sent" };
            await edited.SaveAsync();
            // This snapshot holds the first name; the save below changes the stored row after it
            // is taken.
            var sent = await TestApp.Data.GetAsync<CustomerDto>(null, edited.LocalId);
            edited.Name = name + " newer";
            await edited.SaveAsync();
            Assert.False(await edited.PostPending(sent));
            Assert.Equal(name + " newer", (await TestApp.Data.GetAsync<CustomerDto>(null, edited.LocalId)).Name);
        }

        [Fact]
        public async Task SyncPending_PutsARecordTheServerHasAndPostsOneItHasNot()
        {
            var name = Guid.NewGuid().ToString();
            // This record already exists on the server, so inserting it locally with a new name
            // and Pending set calls for a PUT, while the next row's fresh GUID is unknown there
            // and calls for a POST.
            var known = await PostToServer(new CustomerDto { Name = name });
            known.Name = name + " edited";
            known.Pending = true;
            await TestApp.Data.InsertAsync(known);
            await TestApp.Data.InsertAsync(new CustomerDto { Id = Guid.NewGuid().ToString(), Name = name + " new", Pending = true });

            using (var services = new CustomerServices())
            {
                Assert.True(await services.SyncPendingAsync());
            }

            Assert.Equal(known.Id, Assert.Single(await OnServer(name + " edited")).Id);
            Assert.Empty(await OnServer(name));
            Assert.Single(await OnServer(name + " new"));
            // Both rows lose their pending flag once pushed.
            Assert.Empty(await TestApp.Data.GetAllPendingAsync<CustomerDto>());
        }

        [Fact]
        public async Task GetAllHttpAsync_StoresTheServersRecordsAndAsksOnlySinceTheLastSync()
        {
            var name = Guid.NewGuid().ToString();
            await PostToServer(new CustomerDto { Name = name + " a" });
            // Puts more than a second between the posted record's server timestamp and the sync
            // date stored below, so the later since-date query leaves it out.
            await Task.Delay(1100);
            using (var services = new CustomerServices())
            {
                Assert.True((await services.GetAllHttpAsync()).Result.Result);
                Assert.NotNull(await Local(name + " a"));
                // The last sync date is kept per DTO type name.
                Assert.InRange((await TestApp.Data.GetLastSyncDateAsync(nameof(CustomerDto))).Value, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow);

                // Clearing the local rows shows that the second pull brings only b: a is older
                // than the stored sync date and is not asked for again.
                await TestApp.Data.DeleteAllAsync<CustomerDto>();
                await PostToServer(new CustomerDto { Name = name + " b" });
                await services.GetAllHttpAsync();

                Assert.NotNull(await Local(name + " b"));
                Assert.Null(await Local(name + " a"));
            }
        }

        [Fact]
        public async Task GetAllForUserHttpAsync_AddsTheSyncDateToTheUserQuery()
        {
            var name = Guid.NewGuid().ToString();
            // Two owners, so the user query has one record to skip.
            await PostToServer(new CustomerDto { Name = name + " mine", UserId = "1" });
            await PostToServer(new CustomerDto { Name = name + " theirs", UserId = "2" });
            using (var services = new CustomerServices())
            {
                await services.GetAllForUserHttpAsync(1);
                await PostToServer(new CustomerDto { Name = name + " later", UserId = "1" });
                // The second call, made after a newer record is posted, shows the user query still
                // finds records added since the first call.
                await services.GetAllForUserHttpAsync(1);
            }

            Assert.NotNull(await Local(name + " mine"));
            Assert.NotNull(await Local(name + " later"));
            // User 2's record is never pulled.
            Assert.Null(await Local(name + " theirs"));
        }

        [Fact]
        public async Task GetAllForParentHttpAsyncAndGetHttpAsync_StoreWhatTheServerHolds()
        {
            var customer = await PostToServer(new CustomerDto { Name = Guid.NewGuid().ToString() });
            await TestApp.Rest.MakeRequestAsync<OrderDto>("Order", HttpMethodExtended.Post, new OrderDto { CustomerId = customer.Id, Total = 3 });
            // The parent is built from the server Id alone, with no local row behind it.
            var parent = new Customer { Id = customer.Id };

            using (var customers = new CustomerServices())
            using (var orders = new OrderServices())
            {
                // GetHttpAsync returns the server's record and also stores it locally, as checked
                // after the block.
                var reply = await customers.GetHttpAsync(customer.Id);
                Assert.Equal(customer.Name, reply.Result.Name);
                Assert.Equal(System.Net.HttpStatusCode.OK, reply.HttpResponseMessage.StatusCode);
                await orders.GetAllForParentHttpAsync(parent);
            }

            Assert.NotNull(await Local(customer.Name));
            // The pulled order is found by its CustomerId column and carries the posted total.
            Assert.Equal(3, Assert.Single(await TestApp.Data.GetAllForIdAsync<OrderDto>(customer.Id, "CustomerId")).Total);
        }

        [Fact]
        public async Task GetAllAsync_PullsFirstWhenAlwaysCheckingTheServer_UnlessTheEndpointIsNotValid()
        {
            var name = Guid.NewGuid().ToString();
            await PostToServer(new CustomerDto { Name = name });
            TestApp.Settings.AlwaysCheckSyncServer = true;
            // Only /Order is listed as valid, so the customer endpoint is not pulled even though
            // AlwaysCheckSyncServer is on.
            TestApp.Settings.ValidAPIEndpoints = new List<string> { "/Order" };
            using (var services = new CustomerServices())
            {
                Assert.DoesNotContain(name, (await services.GetAllAsync()).Select(c => c.Name));

                // With the list cleared, the customer endpoint is pulled before local rows are
                // read.
                TestApp.Settings.ValidAPIEndpoints = null;
                Assert.Contains(name, (await services.GetAllAsync(ignoreCache: true)).Select(c => c.Name));
            }
        }

        [Fact]
        public async Task SyncService_PushesPullsAndSendsLogsThenRaisesSyncComplete()
        {
            var name = Guid.NewGuid().ToString();
            await TestApp.Data.InsertAsync(new CustomerDto { Id = Guid.NewGuid().ToString(), Name = name, Pending = true });
            // The logged error is a second thing the sync must send; the final check expects it
            // gone from the local logs.
            LogServices.LogError(name);
            Assert.True(await TestApp.Logged(name));
            var sync = new CustomerSyncService();
            var completed = new TaskCompletionSource<bool>();
            sync.SyncComplete += () => completed.TrySetResult(true);

            sync.StartServerSyncing();
            // Starting twice still gives a single run, as the Runs check below shows.
            sync.StartServerSyncing();

            // Waits up to 10 s for SyncComplete; on timeout WhenAny returns the delay task and
            // Assert.Same fails.
            Assert.Same(completed.Task, await Task.WhenAny(completed.Task, Task.Delay(10000)));
            sync.StopServerSyncing();
            Assert.Equal(1, sync.Runs);
            Assert.Single(await OnServer(name));
            Assert.DoesNotContain(await TestApp.LoggedTexts(), t => t.Contains(name));
        }

        [Fact]
        public async Task SyncService_KeepsToDontResyncWithinAndSyncsWhenTheNetworkReturns()
        {
            TestApp.Settings.AutoSyncOnReconnect = true;
            // A 60 s window holds off a sync on the reconnect that follows right after the first
            // run.
            TestApp.Settings.DontResyncWithinMs = 60000;
            var sync = new CustomerSyncService();
            var completed = 0;
            sync.SyncComplete += () => completed++;
            sync.StartServerSyncing();
            Assert.True(await TestApp.WaitFor(() => Task.FromResult(completed == 1)));

            Connectivity.NetworkAccess = NetworkAccess.None;
            Connectivity.NetworkAccess = NetworkAccess.Internet;
            // 300 ms gives any sync started by mistake time to run before Runs is checked.
            await Task.Delay(300);
            Assert.Equal(1, sync.Runs);

            // With the window at 0, the reconnect triggers a second sync.
            TestApp.Settings.DontResyncWithinMs = 0;
            Connectivity.NetworkAccess = NetworkAccess.None;
            Connectivity.NetworkAccess = NetworkAccess.Internet;
            Assert.True(await TestApp.WaitFor(() => Task.FromResult(completed == 2)));

            // After StopServerSyncing, a reconnect starts no sync.
            sync.StopServerSyncing();
            Connectivity.NetworkAccess = NetworkAccess.None;
            Connectivity.NetworkAccess = NetworkAccess.Internet;
            await Task.Delay(300);
            Assert.Equal(2, sync.Runs);

            // With server sync processing off, StartServerSyncing runs nothing.
            TestApp.Settings.RunServerSyncProcessing = false;
            var off = new CustomerSyncService();
            off.StartServerSyncing();
            await Task.Delay(300);
            Assert.Equal(0, off.Runs);
        }

        [Fact]
        public async Task SyncService_ReportsASyncThatThrowsAndSyncsAgain()
        {
            TestApp.Settings.AutoSyncOnReconnect = true;
            var sync = new CustomerSyncService { FailOnce = true };
            sync.StartServerSyncing();
            // The thrown message reaches the log; results are asserted only after
            // StopServerSyncing so the loop is stopped even when they fail.
            var reported = await TestApp.Logged("sync failed");
            Connectivity.NetworkAccess = NetworkAccess.None;
            // Dropping and restoring access triggers the next sync, which succeeds because
            // FailOnce has cleared itself.
            Connectivity.NetworkAccess = NetworkAccess.Internet;
            var synced = await TestApp.WaitFor(() => Task.FromResult(sync.Runs == 1), 2000);
            sync.StopServerSyncing();
            Assert.True(reported);
            Assert.True(synced);
        }
    }
}
