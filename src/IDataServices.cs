using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PersistenceFramework
{
    /// <summary>
    /// Defines the data services for offline local database services
    /// </summary>
    public interface IDataServices
    {
        /// <summary>
        /// Used to initialise emmpty tables the first time the app is used
        /// </summary>
        /// <param name="force">If set to <c>true</c> force.</param>
        void InitialiseDatabase( bool force = false );

        /// <summary>
        /// Deletes the database file
        /// </summary>
        void DeleteDatabase();

        /// <summary>
        /// Compresses database file
        /// </summary>
        void CompressDatabase();

        /// <summary>
        /// Gets the current assembly version for the database file, used when intiialising tables.
        /// </summary>
        /// <returns>The assembly version.</returns>
        string GetAssemblyVersion();

        /// <summary>
        /// Gets the current database version for initialising tables.
        /// </summary>
        /// <returns>The database version.</returns>
        int GetDatabaseVersion();

        /// <summary>
        /// Gets the count of a table for a specific dto
        /// </summary>
        /// <returns>The count async.</returns>
        Task<int> GetCountAsync<T>() where T : class, IDto;

        /// <summary>
        /// Gets an integer scalar as a result of a specified query
        /// </summary>
        /// <returns>the query results</returns>
        /// <param name="query">Query</param>
        Task<int> QueryCountAsync<T>( string query ) where T : class, IDto;

        /// <summary>
        /// Inserts the async.
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="dto">Dto.</param>
        Task<int> InsertAsync( object dto );

        /// <summary>
        /// Updates the async.
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="dto">Dto.</param>
        Task<int> UpdateAsync( object dto );

        /// <summary>
        /// Deletes the async.
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="dto">Dto.</param>
        Task<int> DeleteAsync( object dto );

        /// <summary>
        /// Gets an async.
        /// </summary>
        /// <param name="id">Unique identifier.</param>
        /// <param name="localId">Local identifier (optional).</param>
        /// <param name="includeDeleted">If set to <c>true</c> include deleted.</param>
        /// <returns>The async.</returns>
        Task<T> GetAsync<T>( string id, int? localId = null, bool includeDeleted = false ) where T : class, IDto, new();

        /// <summary>
        /// Gets all for user async.
        /// </summary>
        /// <param name="userId">User identifier.</param>
        /// <returns>The all for user async.</returns>
        Task<List<T>> GetAllForUserAsync<T>( string userId ) where T : class, IDto, new();

        /// <summary>
        /// Gets all for Id async. Typically used for background syncing child records
        /// </summary>
        /// <returns>The all for id async.</returns>
        /// <param name="id">unique key</param>
        /// <param name="idKey">Id Key</param>
        Task<List<T>> GetAllForIdAsync<T>( string id, string idKey ) where T : class, IDto, new();

        /// <summary>
        /// Integer-key overload of GetAllForIdAsync. It returns the records whose idKey column
        /// equals id.
        /// </summary>
        Task<List<T>> GetAllForIdAsync<T>( int id, string idKey ) where T : class, IDto, new();

        /// <summary>
        /// Returns the records whose idKey column matches any of the ids given.
        /// </summary>
        Task<List<T>> GetAllForIdsAsync<T>( List<string> ids, string idKey ) where T : class, IDto, new();

        /// <summary>
        /// Gets all pending async. Typically used for background saving of backup data
        /// </summary>
        /// <returns>The all pending async.</returns>
        Task<List<T>> GetAllPendingAsync<T>() where T : class, IDto, new();

        /// <summary>
        /// Gets all dtos
        /// </summary>
        /// <returns>The all dtos.</returns>
        Task<List<T>> GetAllAsync<T>() where T : class, IDto, new();

        /// <summary>
        /// Returns only the records whose Id is in the list given.
        /// </summary>
        Task<List<T>> GetAllAsync<T>( List<string> ids ) where T : class, IDto, new();

        /// <summary>
        ///  Queries all async.
        /// </summary>
        /// <returns>The all async.</returns>
        /// <param name="queryText">Query text.</param>
        Task<List<T>> QueryAllAsync<T>( string queryText ) where T : class, IDto, new();

        /// <summary>
        /// Returns a standard object (not related to the DTO)
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="queryText">Query text.</param>
        Task<T> QueryAsync<T>( string queryText ) where T : class, new();

        /// <summary>
        /// Runs a scalar query on the database
        /// </summary>
        /// <returns>The scalar async.</returns>
        /// <param name="queryText">Query text.</param>
        Task<int> QueryScalarAsync<T>( string queryText ) where T : class, IDto, new();

        /// <summary>
        /// Deletes all from table (quicker)
        /// </summary>
        /// <returns>The all async.</returns>
        Task<int> DeleteAllAsync<T>() where T : class, IDto, new();

        /// <summary>
        /// Deletes all for user.
        /// </summary>
        /// <returns>The all for user async.</returns>
        /// <param name="userId">User identifier.</param>
        Task<int> DeleteAllForUserAsync<T>( string userId ) where T : class, IDto, new();

        /// <summary>
        /// Deletes all for an id
        /// </summary>
        /// <returns>The all for id async.</returns>
        /// <param name="id">Unique key.</param>
        /// <param name="idKey">Id Key</param>
        Task<int> DeleteAllForIdAsync<T>( string id, string idKey ) where T : class, IDto, new();

        /// <summary>
        /// Gets the last synchronized timestamp for a given linked group.
        /// </summary>
        /// <returns>The last synchronize date async.</returns>
        /// <param name="dtoName">Dto name.</param>
        /// <param name="filter">Filter.</param>
        Task<DateTime?> GetLastSyncDateAsync( string dtoName, string filter = null );

        /// <summary>
        /// Updates the last synchronized timestamp for a given linked group.
        /// </summary>
        /// <returns>The last synchronize date async.</returns>
        /// <param name="dtoName">Dto name.</param>
        /// <param name="serverDateUtc">Server date UTC.</param>
        /// <param name="filter">Filter.</param>
        Task<bool> UpdateLastSyncDateAsync( string dtoName, DateTime? serverDateUtc, string filter = null );

        /// <summary>
        /// Max date for dtos
        /// </summary>
        /// <returns>The last updated timestamp async.</returns>
        Task<DateTime> MaxLastUpdatedTimestampAsync<T>() where T : class, IDto, new();

        /// <summary>
        /// Runs the action on the raw SQLite connection inside one transaction, so its writes are
        /// committed or rolled back together.
        /// </summary>
        Task RunInTransactionAsync( Action<SQLite.SQLiteConnection> action );
    }
}
