/*
 * Exercises the IDataServices store that TestApp provides. Each fact covers one area: database
 * creation and versioning, reads by key, parent and user, writes and transactions, the soft-delete
 * filter, and per-table sync dates. The constructor empties the customer and order tables first,
 * so counts asserted later see only rows that the fact itself inserted. Version checks compare the
 * stored version with TestApp.Settings.CurrentDbVersion, which the versioning fact changes partway
 * through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace PersistenceFramework.Tests
{
    public class DataServicesTests
    {
        /// <summary>
        /// Taken from TestApp only after Start has been called in the constructor.
        /// </summary>
        private readonly IDataServices _data;

        public DataServicesTests()
        {
            TestApp.Start();
            _data = TestApp.Data;
            // A constructor cannot await, so the deletes are waited on. Both tables must be empty
            // before any fact's counts, such as the two customers in the read test, can hold.
            _data.DeleteAllAsync<CustomerDto>().Wait();
            _data.DeleteAllAsync<OrderDto>().Wait();
        }

        [Fact]
        public async Task Construction_BuildsTheTablesThroughTheAppsDelegates()
        {
            // Once the database is deleted, its version reads as 0.
            _data.DeleteDatabase();
            Assert.Equal(0, _data.GetDatabaseVersion());

            // The new instance is thrown away. Only its effect on the database file is checked
            // through _data: version 1, the seed row and the assembly version.
            new DataServices();

            Assert.Equal(1, _data.GetDatabaseVersion());
            // The seed row must exist straight after construction, which shows that seeding ran
            // when the tables were built.
            Assert.Equal("Seed", (await _data.GetAsync<CustomerDto>(TestApp.SeedId)).Name);
            Assert.Equal("1.0.0.0", _data.GetAssemblyVersion());
            // Run only to show it completes on the freshly built file; its result is not asserted.
            _data.CompressDatabase();
        }

        [Fact]
        public async Task InitialiseDatabase_RebuildsOnlyForALowerVersionOrWhenForced()
        {
            await _data.InsertAsync(new CustomerDto { Id = "kept" });
            // The stored version equals CurrentDbVersion, so initialising leaves existing rows in
            // place and "kept" survives.
            _data.InitialiseDatabase();
            Assert.NotNull(await _data.GetAsync<CustomerDto>("kept"));

            // Raising the expected version to 2 makes the stored 1 lower. The next call drops the
            // rows, records version 2 and writes the seed row again.
            TestApp.Settings.CurrentDbVersion = 2;
            _data.InitialiseDatabase();
            Assert.Null(await _data.GetAsync<CustomerDto>("kept"));
            Assert.Equal(2, _data.GetDatabaseVersion());
            Assert.NotNull(await _data.GetAsync<CustomerDto>(TestApp.SeedId));

            await _data.InsertAsync(new CustomerDto { Id = "forced" });
            // Going back to 1 would not rebuild on its own, because the stored 2 is higher. force:
            // true rebuilds anyway and records version 1.
            TestApp.Settings.CurrentDbVersion = 1;
            _data.InitialiseDatabase(force: true);
            Assert.Null(await _data.GetAsync<CustomerDto>("forced"));
            Assert.Equal(1, _data.GetDatabaseVersion());

            // A database another connection holds locked is not taken for an empty one (version 0).
            using (var other = new SQLite.SQLiteConnection(TestApp.DatabasePath))
            {
                other.Execute("begin exclusive");
                Assert.ThrowsAny<SQLite.SQLiteException>(() => _data.GetDatabaseVersion());
                // The rollback releases the exclusive lock so that later facts can clear the
                // tables again.
                other.Execute("rollback");
            }
        }

        [Fact]
        public async Task Reads_FindRowsByIdLocalIdParentUserAndQuery()
        {
            // Ann is the only pending row and Bob the only row with LastUpdatedTimestamp set, so
            // the pending query and the maximum-timestamp query each pick out one customer.
            var ann = new CustomerDto { Id = "c1", Name = "Ann", UserId = "7", Pending = true };
            await _data.InsertAsync(ann);
            await _data.InsertAsync(new CustomerDto { Id = "c2", Name = "Bob", UserId = "8", LastUpdatedTimestamp = new DateTime(2026, 1, 2) });
            // ann.LocalId is already filled in by the insert above, so the order can link to Ann
            // both by server Id and by local key.
            await _data.InsertAsync(new OrderDto { Id = "o1", CustomerId = "c1", CustomerLocalId = ann.LocalId });

            Assert.Equal("Ann", (await _data.GetAsync<CustomerDto>("c1")).Name);
            // A null Id together with a LocalId makes the lookup use the local key.
            Assert.Equal("Ann", (await _data.GetAsync<CustomerDto>(null, ann.LocalId)).Name);
            Assert.Equal(2, (await _data.GetAllAsync<CustomerDto>()).Count);
            Assert.Equal("Bob", Assert.Single(await _data.GetAllAsync<CustomerDto>(new List<string> { "c2" })).Name);
            Assert.Equal("o1", Assert.Single(await _data.GetAllForIdAsync<OrderDto>("c1", "CustomerId")).Id);
            // The column name is passed as a string, so the same call matches on CustomerId or on
            // CustomerLocalId.
            Assert.Equal("o1", Assert.Single(await _data.GetAllForIdAsync<OrderDto>(ann.LocalId, "CustomerLocalId")).Id);
            // Ids with no row, such as "c3", are simply absent: three ids give two rows.
            Assert.Equal(2, (await _data.GetAllForIdsAsync<CustomerDto>(new List<string> { "c1", "c2", "c3" }, "Id")).Count);
            Assert.Equal("Bob", Assert.Single(await _data.GetAllForUserAsync<CustomerDto>("8")).Name);
            Assert.Equal("Ann", Assert.Single(await _data.GetAllPendingAsync<CustomerDto>()).Name);
            Assert.Equal("Bob", Assert.Single(await _data.QueryAllAsync<CustomerDto>("select * from CustomerDto where Name = 'Bob'")).Name);
            // QueryAsync yields a single row; with order by Name that row is Ann.
            Assert.Equal("Ann", (await _data.QueryAsync<CustomerDto>("select * from CustomerDto order by Name")).Name);
            Assert.Equal(2, await _data.GetCountAsync<CustomerDto>());
            Assert.Equal(1, await _data.QueryCountAsync<CustomerDto>("select count(*) from CustomerDto where UserId = '7'"));
            Assert.Equal(new DateTime(2026, 1, 2), await _data.MaxLastUpdatedTimestampAsync<CustomerDto>());
        }

        [Fact]
        public async Task Writes_UpdateOrInsertDeleteAndRunInATransaction()
        {
            var ann = new CustomerDto { Id = "c1", Name = "Ann", UserId = "7" };
            await _data.InsertAsync(ann);
            ann.Name = "Anna";
            // The return value is the count of changed rows: 1 for the existing customer.
            Assert.Equal(1, await _data.UpdateAsync(ann));
            Assert.Equal("Anna", (await _data.GetAsync<CustomerDto>("c1")).Name);
            // Note has no key, yet 1 row results, because such an object is inserted rather than
            // updated.
            Assert.Equal(1, await _data.UpdateAsync(new Note { Text = "no key, so inserted" }));
            Assert.Equal(1, await _data.QueryScalarAsync<CustomerDto>("update CustomerDto set Name = 'Ann' where Id = 'c1'"));

            // Both inserts run inside one transaction and leave c2 and c3 under user 8.
            await _data.RunInTransactionAsync(connection =>
            {
                connection.Insert(new CustomerDto { Id = "c2", UserId = "8" });
                connection.Insert(new CustomerDto { Id = "c3", UserId = "8" });
            });
            // The thrown exception undoes the "rolled back" insert and reaches the caller, so only
            // c1, c2 and c3 remain: a count of 3.
            await Assert.ThrowsAnyAsync<Exception>(() => _data.RunInTransactionAsync(connection =>
            {
                connection.Insert(new CustomerDto { Id = "rolled back" });
                throw new InvalidOperationException();
            }));
            Assert.Equal(3, await _data.GetCountAsync<CustomerDto>());

            // Returns the number of rows removed: 2, for c2 and c3.
            Assert.Equal(2, await _data.DeleteAllForUserAsync<CustomerDto>("8"));
            Assert.Equal(1, await _data.DeleteAsync(ann));
            // This order has no Id, only CustomerId, so it can be deleted only through the parent
            // column.
            await _data.InsertAsync(new OrderDto { CustomerId = "c1" });
            Assert.Equal(1, await _data.DeleteAllForIdAsync<OrderDto>("c1", "CustomerId"));
            Assert.Equal(0, await _data.GetCountAsync<CustomerDto>() + await _data.GetCountAsync<OrderDto>());
        }

        [Fact]
        public async Task SoftDeletedRows_AreLeftOutUnlessAskedFor()
        {
            // Deleted = true keeps the row in the table but hides it from normal reads.
            var gone = new CustomerDto { Id = "c1", UserId = "7", Deleted = true };
            await _data.InsertAsync(gone);
            await _data.InsertAsync(new OrderDto { Id = "o1", CustomerId = "c1", Deleted = true });

            Assert.Null(await _data.GetAsync<CustomerDto>("c1"));
            Assert.Null(await _data.GetAsync<CustomerDto>(null, gone.LocalId));
            // includeDeleted: true is the only read in this fact that still returns the row.
            Assert.NotNull(await _data.GetAsync<CustomerDto>("c1", includeDeleted: true));
            Assert.Empty(await _data.GetAllAsync<CustomerDto>());
            Assert.Empty(await _data.GetAllForUserAsync<CustomerDto>("7"));
            Assert.Empty(await _data.GetAllForIdAsync<OrderDto>("c1", "CustomerId"));
            Assert.Empty(await _data.GetAllForIdsAsync<CustomerDto>(new List<string> { "c1" }, "Id"));
        }

        [Fact]
        public async Task LastSyncDate_IsKeptPerTableAndFilter()
        {
            // The constructor does not clear sync dates, so each run uses a fresh table name and
            // never reads an earlier run's value.
            var table = $"T{Guid.NewGuid():N}";
            var first = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            Assert.Null(await _data.GetLastSyncDateAsync(table));
            // A null date is refused: the call returns false and nothing is stored.
            Assert.False(await _data.UpdateLastSyncDateAsync(table, null));

            Assert.True(await _data.UpdateLastSyncDateAsync(table, first));
            // A second date for the same table without a filter replaces the first, so the read
            // gives first plus one day.
            Assert.True(await _data.UpdateLastSyncDateAsync(table, first.AddDays(1)));
            // A filter string keeps its own entry apart from the unfiltered one. A filter that was
            // never stored, "Customer=c2", reads as null.
            Assert.True(await _data.UpdateLastSyncDateAsync(table, first.AddDays(5), "Customer=c1"));

            Assert.Equal(first.AddDays(1), await _data.GetLastSyncDateAsync(table));
            Assert.Equal(first.AddDays(5), await _data.GetLastSyncDateAsync(table, "Customer=c1"));
            Assert.Null(await _data.GetLastSyncDateAsync(table, "Customer=c2"));
        }
    }
}
