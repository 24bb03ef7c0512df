/*
 * Tests BaseModel through Customer and CustomerRef. InitialiseAsync loads a model by Id, LocalId
 * or DTO; SaveAsync writes it and assigns keys; DeleteAsync marks the row deleted.
 * NotifyModelStateChange delivers each state change only to subscribers of that model type.
 * CustomerRef maps only Name and reports itself as id-only, so saving it reloads the stored row
 * instead of writing to it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace PersistenceFramework.Tests
{
    /// <summary>
    /// A model that only refers to a stored customer by its Id.
    /// </summary>
    public class CustomerRef : BaseModel<CustomerRef, CustomerDto>
    {
        public string Name { get; set; }

        /// <summary>
        /// Only Name is copied between model and DTO.
        /// </summary>
        protected override void FromDtoMapping(CustomerDto dto) => Name = dto.Name;

        protected override void ToDtoMapping(CustomerDto dto) => dto.Name = Name;

        /// <summary>
        /// Returning true makes SaveAsync return false and reload the stored values, as the id-only
        /// test shows.
        /// </summary>
        public override bool IsIdOnly() => true;
    }

    public class ModelTests
    {
        public ModelTests()
        {
            TestApp.Start();
        }

        [Fact]
        public async Task Model_SavesLoadsAndSoftDeletes()
        {
            var customer = new Customer();
            // With neither Id nor LocalId given, initialising succeeds and leaves a new, empty
            // model.
            Assert.True(await customer.InitialiseAsync(null, null));
            customer.Name = "Ann";
            Assert.True(await customer.SaveAsync());
            // With GUID ids on, the first save assigns a GUID Id and a positive LocalId.
            Assert.True(Guid.TryParse(customer.Id, out _));
            Assert.True(customer.LocalId > 0);

            var byId = new Customer();
            Assert.True(await byId.InitialiseAsync(customer.Id));
            Assert.Equal("Ann", byId.Name);
            var byLocalId = new Customer();
            Assert.True(await byLocalId.InitialiseAsync(null, customer.LocalId));
            Assert.Equal(customer.Id, byLocalId.Id);

            byId.Name = "Anna";
            // Saving the model loaded by Id updates the existing row, which keeps its LocalId.
            Assert.True(await byId.SaveAsync());
            var stored = await TestApp.Data.GetAsync<CustomerDto>(customer.Id);
            Assert.Equal("Anna", stored.Name);
            Assert.Equal(customer.LocalId, stored.LocalId);

            // syncToServer: false keeps the delete local. The row stays with Deleted set, and
            // initialising by its Id then fails just as an unknown Id does.
            Assert.True(await byId.DeleteAsync(syncToServer: false));
            Assert.True((await TestApp.Data.GetAsync<CustomerDto>(customer.Id, includeDeleted: true)).Deleted);
            Assert.False(await new Customer().InitialiseAsync(customer.Id));
            Assert.False(await new Customer().InitialiseAsync("missing"));
        }

        [Fact]
        public async Task Model_InitialisesFromADtoAndSavesADto()
        {
            var fromDto = new Customer();
            // Initialising from a DTO copies LocalId along with the mapped Name. A null DTO
            // returns false.
            Assert.True(await fromDto.InitialiseAsync(new CustomerDto { Id = "d1", Name = "Dot", LocalId = 9 }, false));
            Assert.Equal("Dot", fromDto.Name);
            Assert.Equal(9, fromDto.LocalId);
            Assert.False(await fromDto.InitialiseAsync((CustomerDto)null, false));

            var id = Guid.NewGuid().ToString();
            // The IDto cast selects the interface overload. Saving the same Id again updates the
            // row, leaving one row named "Eva".
            Assert.True(await new Customer().SaveDtoAsync((IDto)new CustomerDto { Id = id, Name = "Eve" }));
            Assert.True(await new Customer().SaveDtoAsync((IDto)new CustomerDto { Id = id, Name = "Eva" }));
            Assert.Equal("Eva", Assert.Single(await TestApp.Data.GetAllForIdAsync<CustomerDto>(id, "Id")).Name);
        }

        [Fact]
        public async Task Save_SendsCreatedThenUpdated()
        {
            var states = new List<NotifyModelStateChange.ModelState>();
            var subscriber = new object();
            // Unsubscribing in finally keeps a failure from leaving this callback attached for
            // later tests.
            NotifyModelStateChange.Subscribe(subscriber, typeof(Customer), (model, state) => states.Add(state));
            try
            {
                var customer = new Customer { Name = "Ann" };
                await customer.SaveAsync();
                customer.Name = "Anna";
                await customer.SaveAsync();
            }
            finally
            {
                NotifyModelStateChange.Unsubscribe(subscriber, typeof(Customer));
            }

            Assert.Equal(new[] { NotifyModelStateChange.ModelState.Created, NotifyModelStateChange.ModelState.Updated }, states);
        }

        [Fact]
        public async Task IdOnlyModel_ReloadsTheStoredRowInsteadOfOverwritingIt()
        {
            var customer = new Customer { Name = "Ann" };
            await customer.SaveAsync();

            var reference = new CustomerRef { Id = customer.Id, Name = "changed" };
            // Saving the id-only reference fails. The reference takes back the stored name and
            // LocalId, and the stored row still reads "Ann".
            Assert.False(await reference.SaveAsync());

            Assert.Equal("Ann", reference.Name);
            Assert.Equal(customer.LocalId, reference.LocalId);
            Assert.Equal("Ann", (await TestApp.Data.GetAsync<CustomerDto>(customer.Id)).Name);
        }

        [Fact]
        public async Task WithoutGuidIds_ANewRecordWaitsForTheServerToGiveItsId()
        {
            // With IdsAreGUIDs off the save succeeds, but Id stays null in both the model and the
            // row, which is found only by LocalId.
            TestApp.Settings.IdsAreGUIDs = false;
            var customer = new Customer { Name = "Ann" };

            Assert.True(await customer.SaveAsync());

            Assert.Null(customer.Id);
            Assert.Null((await TestApp.Data.GetAsync<CustomerDto>(null, customer.LocalId)).Id);
        }

        [Fact]
        public void RestorePropertyValues_UndoesChangesSinceTheCopy()
        {
            var customer = new Customer { Id = "c1", Name = "Ann" };
            // Restoring before any copy leaves the values as they are.
            customer.RestorePropertyValues();
            Assert.Equal("Ann", customer.Name);

            // The copy records Name and Id, and restoring puts both back after they change.
            customer.CopyPropertyValues();
            customer.Name = "Bob";
            customer.Id = "c2";
            customer.RestorePropertyValues();

            Assert.Equal("Ann", customer.Name);
            Assert.Equal("c1", customer.Id);
        }

        [Fact]
        public void Notifications_ReachSubscribersOfThatModelTypeUntilTheyUnsubscribe()
        {
            var received = new List<string>();
            var first = new object();
            var second = new object();
            NotifyModelStateChange.Subscribe(first, typeof(Order), (model, state) => received.Add($"first {state}"));
            NotifyModelStateChange.Subscribe(second, typeof(Order), (model, state) => received.Add($"second {state}"));

            NotifyModelStateChange.Send(new Order(), NotifyModelStateChange.ModelState.Deleted);
            // The CustomerRef notice reaches neither Order subscriber. After first unsubscribes,
            // only second receives Updated.
            NotifyModelStateChange.Send(new CustomerRef(), NotifyModelStateChange.ModelState.Deleted);
            NotifyModelStateChange.Unsubscribe(first, typeof(Order));
            NotifyModelStateChange.Send(new Order(), NotifyModelStateChange.ModelState.Updated);
            NotifyModelStateChange.Unsubscribe(second, typeof(Order));

            Assert.Equal(new[] { "first Deleted", "second Deleted", "second Updated" }, received);
            // Once the last Order subscriber is removed, the register no longer lists Order under
            // its type name.
            Assert.False(NotifyModelStateSubscriptionRegister.Current.IsRegistered(nameof(Order)));
        }
    }
}
