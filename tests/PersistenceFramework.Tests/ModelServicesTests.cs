/*
 * Tests CustomerServices and OrderServices, the list layer over the models. GetAllAsync keeps its
 * list until a model of that type is saved, RefreshCache is called or ignoreCache is passed.
 * GetAllForParentAsync filters children by the parent's Id or LocalId. SaveAllDtosAsync inserts
 * new rows and updates existing ones, and subscriptions pass on model state changes. Services are
 * disposed through using blocks, and the constructor empties both tables.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace PersistenceFramework.Tests
{
    public class ModelServicesTests
    {
        public ModelServicesTests()
        {
            TestApp.Start();
            TestApp.Data.DeleteAllAsync<CustomerDto>().Wait();
            TestApp.Data.DeleteAllAsync<OrderDto>().Wait();
        }

        [Fact]
        public async Task GetAllAsync_IsCachedUntilAModelChangesOrTheCacheIsRefreshed()
        {
            using (var services = new CustomerServices())
            {
                await new Customer { Name = "Ann" }.SaveAsync();
                var first = await services.GetAllAsync();
                // The same instance comes back while the cache holds; ignoreCache: true builds a
                // new list.
                Assert.Same(first, await services.GetAllAsync());
                Assert.NotSame(first, await services.GetAllAsync(ignoreCache: true));

                var bob = new Customer { Name = "Bob" };
                // Saving Bob makes the next read reload, so both names appear.
                await bob.SaveAsync();
                var afterCreate = await services.GetAllAsync();
                Assert.Equal(new[] { "Ann", "Bob" }, afterCreate.Select(c => c.Name).OrderBy(n => n));

                bob.Name = "Rob";
                // An update to an existing customer also makes the next read include the change.
                await bob.SaveAsync();
                Assert.Contains("Rob", (await services.GetAllAsync()).Select(c => c.Name));

                var cached = await services.GetAllAsync();
                services.RefreshCache();
                var reloaded = await services.GetAllAsync();
                Assert.NotSame(cached, reloaded);

                var ann = reloaded.Single(c => c.Name == "Ann");
                // GetAsync hands back the very object from the cached list; an unknown Id gives
                // null.
                Assert.Same(ann, await services.GetAsync(ann.Id));
                Assert.Null(await services.GetAsync("missing"));
            }
        }

        [Fact]
        public async Task GetAllForParentAsync_MatchesOnTheParentsIdOrElseItsLocalId_AndCachesOnlyThatParentsList()
        {
            var synced = new Customer { Name = "Ann" };
            await synced.SaveAsync();
            var childless = new Customer { Name = "Cid" };
            await childless.SaveAsync();
            // With IdsAreGUIDs off, Bob is saved without an Id, so his order can link only through
            // CustomerLocalId.
            TestApp.Settings.IdsAreGUIDs = false;
            var unsynced = new Customer { Name = "Bob" };
            await unsynced.SaveAsync();
            await new Order { CustomerId = synced.Id, Total = 1 }.SaveAsync();
            await new Order { CustomerLocalId = unsynced.LocalId, Total = 2 }.SaveAsync();

            using (var services = new OrderServices())
            {
                // An object that is not a customer gives an empty list.
                Assert.Empty(await services.GetAllForParentAsync(new object()));
                Assert.Equal(1, Assert.Single(await services.GetAllForParentAsync(synced)).Total);
                Assert.Equal(2, Assert.Single(await services.GetAllForParentAsync(unsynced)).Total);
                Assert.Equal(2, (await services.GetAllAsync()).Count);

                // The first call loads the empty list for this parent, and the repeat call must
                // still be empty.
                await services.GetAllForParentAsync(childless);
                Assert.Empty(await services.GetAllForParentAsync(childless));

                // With AlwaysCheckSyncServer on, loading one parent's orders must not drop the
                // other parent's order from the full list, which is read here without children.
                TestApp.Settings.AlwaysCheckSyncServer = true;
                await services.GetAllForParentAsync(synced);
                Assert.Contains(2d, (await services.GetAllAsync(getChildren: false)).Select(o => o.Total));
            }
        }

        [Fact]
        public async Task SaveAllDtosAsync_StoresNewAndUpdatesExistingRows_WithAndWithoutChildren()
        {
            using (var customers = new CustomerServices())
            using (var orders = new OrderServices())
            {
                // The first batch inserts c1. The second updates it to "Anna" and adds c2, with no
                // duplicate row.
                await customers.SaveAllDtosAsync(new List<CustomerDto> { new CustomerDto { Id = "c1", Name = "Ann" } });
                Assert.True(await customers.SaveAllDtosAsync(new List<CustomerDto>
                {
                    new CustomerDto { Id = "c1", Name = "Anna" },
                    new CustomerDto { Id = "c2", Name = "Bob" }
                }));
                Assert.Equal(new[] { "Anna", "Bob" }, (await TestApp.Data.GetAllAsync<CustomerDto>()).Select(c => c.Name).OrderBy(n => n));

                // Orders follow the same rule: o1's total goes from 1 to 10 and o2 is added.
                await orders.SaveAllDtosAsync(new List<OrderDto> { new OrderDto { Id = "o1", Total = 1 } });
                Assert.True(await orders.SaveAllDtosAsync(new List<OrderDto>
                {
                    new OrderDto { Id = "o1", Total = 10 },
                    new OrderDto { Id = "o2", Total = 2 }
                }));
                Assert.Equal(new[] { 2d, 10d }, (await TestApp.Data.GetAllAsync<OrderDto>()).Select(o => o.Total).OrderBy(t => t));
            }
        }

        [Fact]
        public async Task SubscribeModelStateChange_KeepsOneCallbackUntilUnsubscribed()
        {
            var received = new List<NotifyModelStateChange.ModelState>();
            var subscriber = new object();
            using (var services = new CustomerServices())
            {
                services.SubscribeModelStateChange(subscriber, (model, state) => received.Add(state));
                // Subscribing twice with the same subscriber still keeps one callback, so Ann's
                // save records Created only once.
                services.SubscribeModelStateChange(subscriber, (model, state) => received.Add(state));
                await new Customer { Name = "Ann" }.SaveAsync();
                services.UnsubscribeModelStateChange(subscriber);
                // Fills the cache again before Bob is saved. Bob appearing afterwards shows the
                // cache reloads even though no subscription remains.
                await services.GetAllAsync();
                await new Customer { Name = "Bob" }.SaveAsync();
                Assert.Contains("Bob", (await services.GetAllAsync()).Select(c => c.Name));
            }

            Assert.Equal(new[] { NotifyModelStateChange.ModelState.Created }, received);
        }
    }
}
