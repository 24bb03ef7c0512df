/*
 * Keeps one SQLite file in the user's documents folder and exposes generic insert, update, delete,
 * query, sync-date and count methods for DTO types. The constructor resolves settings from the
 * Prism container and opens an async and a blocking connection to the same path. It then runs
 * InitialiseDatabase, which rebuilds the tables when the stored schema version is missing, older
 * or forced. Connections and settings sit in static fields, so all instances share whatever the
 * latest construction set. Blocking writes serialise on one static lock, while async calls go
 * straight to the async connection.
 */
using Newtonsoft.Json;
using Prism.Ioc;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PersistenceFramework
{
    public class DataServices : IDataServices
    {
        /// <summary>
        /// Static, so constructing another DataServices replaces the connection that earlier
        /// instances use.
        /// </summary>
        private static SQLiteAsyncConnection _connectionAsync;
        private static IPersistenceSettings _persistenceSettings;
        /// <summary>
        /// Only the blocking Insert, Update and Delete take this lock; setup code and every async
        /// method use their connections without it.
        /// </summary>
        private static object locker = new object();

        private static SQLiteConnection _connection;


        /// <summary>
        /// handles SQLite connection
        /// </summary>
        public DataServices()
        {
            // PersistenceRegistration.Current and its container must already be set up, or
            // construction fails before any connection opens.
            _persistenceSettings = PersistenceRegistration.Current.IocContainer.Resolve<IPersistenceSettings>();
            // For a DatabaseName of "app.db3", this gives <MyDocuments>/app.db3, shared by both
            // connections below.
            var databasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), _persistenceSettings.DatabaseName);
            // In sqlite-net the true argument stores DateTime values as ticks, and both
            // connections pass it so dates written by one read back the same through the other.
            _connectionAsync = new SQLiteAsyncConnection(databasePath, true);
            _connection = new SQLiteConnection(databasePath, true);
            try
            {

                // Runs on the blocking connection, so the constructor returns only after the
                // tables and the version row exist.
                InitialiseDatabase();//uses the non async
            }
            catch (Exception ex)
            {
                // The original exception is carried only as text in the message, not as
                // InnerException.
                throw new Exception(string.Format("InialiseDatabase Failed: {0}", ex));
            }
        }




        /// <summary>
        /// Yields the CLR short name, such as SyncDto for SyncDto; callers wrap it in brackets when
        /// building raw SQL.
        /// </summary>
        private string TableName<T>() => typeof(T).Name;

        #region Basic Functions
        /// <summary>
        /// Logs a timestamp, the runtime type and the method name with the exception, then rethrows
        /// with its stack kept.
        /// </summary>
        public async Task<int> InsertAsync(object dbObj)
        {
            try
            {
                return await _connectionAsync.InsertAsync(dbObj);
            }
            catch(Exception ex)
            {
                Console.WriteLine(String.Format("{0}|{1}|{2},\n {3}", DateTime.Now.ToString("hh: mm:ss.fff"), this.GetType(), LogHelpers.GetMethodName("InsertAsync"), ex));
                throw;
            }
        }

        /// <summary>
        /// Doubles as an upsert, but the fallback insert runs only when UpdateAsync throws, not
        /// when it returns a count of zero.
        /// </summary>
        public async Task<int> UpdateAsync(object dbObj)
        {
            try
            {
                return await _connectionAsync.UpdateAsync(dbObj);
            }
            catch 
            {
                try
                {
                    return await _connectionAsync.InsertAsync(dbObj);
                }
                catch (Exception ex)
                {
                    // Only the insert's exception is logged; the one from the failed update is
                    // discarded.
                    Console.WriteLine(String.Format("{0}|{1}|{2},\n {3}", DateTime.Now.ToString("hh: mm:ss.fff"), this.GetType(), LogHelpers.GetMethodName("UpdateAsync"), ex));
                    throw;
                }
            }

        }

        public async Task<int> DeleteAsync(object dbObj)
        {
            try
            {
                return await _connectionAsync.DeleteAsync(dbObj);
            }
            catch (Exception ex)
            {
                Console.WriteLine(String.Format("{0}|{1}|{2},\n {3}", DateTime.Now.ToString("hh: mm:ss.fff"), this.GetType(), LogHelpers.GetMethodName("DeleteAsync"), ex));
                throw;
            }

        }

        public int Insert(object dbObj)
        {
            try
            {
                // Serialises blocking writes made through this class's lock on the shared
                // connection.
                lock (locker)
                {
                    return _connection.Insert(dbObj);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(String.Format("{0}|{1}|{2},\n {3}", DateTime.Now.ToString("hh: mm:ss.fff"), this.GetType(), LogHelpers.GetMethodName("Insert"), ex));
                throw;
            }
        }

        /// <summary>
        /// Same update-then-insert fallback as UpdateAsync, on the blocking connection.
        /// </summary>
        public int Update(object dbObj)
        {

            try
            {
                lock (locker)
                {
                    return _connection.Update(dbObj);
                }
            }
            catch
            {
                // The lock is taken again here after the update's lock was released, so another
                // thread's write can run between the failed update and this insert.
                lock (locker)
                {
                    try
                    {
                        return _connection.Insert(dbObj);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(String.Format("{0}|{1}|{2},\n {3}", DateTime.Now.ToString("hh: mm:ss.fff"), this.GetType(), LogHelpers.GetMethodName("Update"), ex));
                        throw;
                    }
                }
            }

        }

        /// <summary>
        /// Unlike Insert and Update, nothing is logged here; exceptions reach the caller directly.
        /// </summary>
        public int Delete(object dbObj)
        {
            lock (locker)
            {
                return _connection.Delete(dbObj);
            }
        }

        #endregion Basic Functions

        #region Database Cleanup - Used to perform full reconciliation

        /// <summary>
        /// Deletes Database Items
        /// </summary>
        /// <returns></returns>
        public async Task<int> DeleteAllAsync<T>() where T : class, IDto, new()
        {
            // The table is dropped and created again, so callers get the drop result, not a row
            // count.
            var result = await _connectionAsync.DropTableAsync<T>();
            // Recreating at once keeps later reads of T from failing on a missing table; the drop
            // and create are not in a transaction.
            await _connectionAsync.CreateTableAsync<T>();

            return result;

        }

        /// <summary>
        /// Removes rows outright, including soft-deleted ones, and returns the count of rows
        /// deleted.
        /// </summary>
        public async Task<int> DeleteAllForUserAsync<T>(string userId) where T : class, IDto, new()
        {
            // For T = LogDto this gives "delete from [LogDto] where UserId = ?", with userId bound
            // as the parameter.
            var query = string.Format("delete from [{0}] where UserId = ?", TableName<T>());
            return await _connectionAsync.ExecuteAsync(query, userId);
        }
        public async Task<int> DeleteAllForIdAsync<T>(string id, string idKey) where T : class, IDto, new()
        {
            // idKey is placed in the SQL text as a column name, and only id is bound as a
            // parameter.
            var query = string.Format("delete from [{0}] where {1} = ?", TableName<T>(), idKey);
            return await _connectionAsync.ExecuteAsync(query, id);
        }

        #endregion Database Cleanup

        #region Database Read/Write Functions

        #region Get Functions

        /// <summary>
        /// Gets all non-deleted entities from the database of the specified type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public async Task<List<T>> GetAllAsync<T>() where T : class, IDto, new()
        {
            // Soft-deleted rows, where Deleted is true, are left out.
            return await _connectionAsync.Table<T>().Where(item => item.Deleted == false).ToListAsync();
        }

        public async Task<List<T>> GetAllAsync<T>(List<string> ids) where T : class, IDto, new()
        {
            // Unlike the other getters, this one keeps soft-deleted rows; sqlite-net turns
            // Contains into an IN clause.
            return await _connectionAsync.Table<T>().Where(x => ids.Contains(x.Id)).ToListAsync();
        }

        public async Task<List<T>> GetAllForUserAsync<T>(string userId) where T : class, IDto, new()
        {
            // Shorthand for GetAllForIdAsync with the column fixed to UserId.
            return await GetAllForIdAsync<T>(userId, "UserId");
        }

        public async Task<List<T>> GetAllForIdAsync<T>(string id, string idKey) where T : class, IDto, new()
        {
            try
            {
                // With idKey "UserId" and T = LogDto: "select * from [LogDto] where UserId = ? and
                // Deleted = 0".
                var query = string.Format("select * from [{0}] where {1} = ? and Deleted = 0", TableName<T>(), idKey);
                return await _connectionAsync.QueryAsync<T>(query, id);
            }
            catch
            {
                throw;
            }
        }
        public async Task<List<T>> GetAllForIdAsync<T>(int localId, string idKey) where T : class, IDto, new()
        {
            try
            {
                // localId is formatted into the text rather than bound: 7 with idKey "LocalId"
                // gives "... where LocalId = 7 and Deleted = 0".
                var query = string.Format("select * from [{0}] where {1} = {2} and Deleted = 0", TableName<T>(), idKey, localId);
                return await QueryAllAsync<T>(query);
            }
            catch
            {
                throw;
            }
        }

        public async Task<List<T>> GetAllForIdsAsync<T>(List<string> ids, string idKey) where T : class, IDto, new()
        {
            // One placeholder per id, so three ids give "?,?,?", filled in list order by the array
            // below.
            var idsString = string.Join(",", ids.Select(x => "?"));
            var query = string.Format("select * from [{0}] where {1} in({2}) and Deleted = 0", TableName<T>(), idKey, idsString);
            return await _connectionAsync.QueryAsync<T>(query, ids.Cast<object>().ToArray());
        }


        public async Task<List<T>> GetAllPendingAsync<T>() where T : class, IDto, new()
        {
            try
            {
                // Returns every pending row whatever its Deleted flag.
                return await QueryAllAsync<T>(string.Format("select * from [{0}] where Pending = 1", TableName<T>()));
            }
            catch
            {
                throw;
            }
        }

        public async Task<List<T>> GetAllInListAsync<T>(List<string> ids) where T : class, IDto, new()
        {
            try
            {
                var idQuery = string.Join(",", ids.Select(x => "?").ToList());
                // Same as GetAllForIdsAsync with the column fixed to Id, filtered to non-deleted
                // rows.
                return await _connectionAsync.QueryAsync<T>(string.Format("select * from [{0}] where Id in ({1}) and Deleted = 0", TableName<T>(), idQuery), ids.Cast<object>().ToArray());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Looks up by Id, or by LocalId when id is null or empty. For example, id "" with localId
        /// 5 matches LocalId == 5. Returns null when no row matches.
        /// </summary>
        public async Task<T> GetAsync<T>(string id, int? localId = null, bool includeDeleted = false) where T : class, IDto, new()
        {
            if (string.IsNullOrEmpty(id))
            {
                var localQuery = _connectionAsync.Table<T>().Where(i => i.LocalId == localId);
                if (!includeDeleted)
                {
                    localQuery = localQuery.Where(i => i.Deleted == false);
                }
                return await localQuery.FirstOrDefaultAsync();
            }
            // A non-empty id wins, and localId is then ignored.
            var query = _connectionAsync.Table<T>().Where(i => i.Id == id);
            if (!includeDeleted)
            {
                query = query.Where(i => i.Deleted == false);
            }
            return await query.FirstOrDefaultAsync();
        }
        #endregion Get Functions

        /// <summary>
        /// Installs the Persistence Framework System Tables - this is only required on some platforms
        /// </summary>
        private void CreateTables()
        {
            // The library's own tables come first, then those the app registers through
            // PersistenceRegistration on the same blocking connection.
            _connection.CreateTable<SystemInfo>();
            _connection.CreateTable<SyncDto>();
            _connection.CreateTable<LogDto>();
            PersistenceRegistration.Current.CreateTables(_connection);

        }
        /// <summary>
        /// If CreateTable throws, for example over an existing table it cannot adapt, the table is
        /// dropped and recreated and its rows are lost.
        /// </summary>
        public static void CreateTable<T>(SQLiteConnection connection) where T : class, IDto, new()
        {
            try
            {
                connection.CreateTable<T>();
            }
            catch
            {
                connection.DropTable<T>();
                connection.CreateTable<T>();
            }
        }


        #endregion

        #region Query Functions
        public async Task<List<T>> QueryAllAsync<T>(string queryText)
                where T : class, IDto, new()
        {
            // The text runs as given, with no parameters.
            return await _connectionAsync.QueryAsync<T>(queryText);
        }

        public async Task<T> QueryAsync<T>(string queryText) where T : class, new()
        {
            var result = await _connectionAsync.QueryAsync<T>(queryText);
            // Returns the first row, or null when the query yields none.
            return result == null ? null : result.FirstOrDefault();
        }

        public async Task<int> QueryScalarAsync<T>(string queryText) where T : class, IDto, new()
        {
            // Runs the text as a command and returns ExecuteAsync's count of changed rows; T plays
            // no part.
            return await _connectionAsync.ExecuteAsync(queryText);
        }
        #endregion

        #region Sync Functions

        public async Task<DateTime?> GetLastSyncDateAsync(string dtoName, string filter = null)
        {
            // The Filter clause is added only for a non-empty filter, so a null filter matches
            // rows for this table whatever their Filter, and the first one found is used.
            var query = "select * from SyncDto where TableName = ?";
            var args = new List<object> { dtoName };
            if (!string.IsNullOrEmpty(filter))
            {
                query += " and Filter = ?";
                args.Add(filter);
            }
            var result = await _connectionAsync.QueryAsync<SyncDto>(query, args.ToArray());
            var lastSyncDto = result == null ? null : result.FirstOrDefault();
            if (lastSyncDto == null)
            {
                return null;
            }
            return lastSyncDto.LastSyncUtc;
        }

        /// <summary>
        /// Returns false without writing when no date is given. Otherwise it updates the matching
        /// SyncDto row, or inserts one, and returns true only when exactly one row was affected.
        /// </summary>
        public async Task<bool> UpdateLastSyncDateAsync(string dtoName, DateTime? serverDateUtc, string filter = null)
        {
            if (!serverDateUtc.HasValue)
            {
                return false;
            }
            var rowUpdated = 0;
            // Uses the same matching as GetLastSyncDateAsync, so with no filter it can update a
            // row that was saved with a filter.
            var lastSyncDto = await GetLastUpdatedDtoAsync(dtoName, filter);
            if (lastSyncDto == null)
            {
                lastSyncDto = new SyncDto();
                lastSyncDto.LastSyncUtc = serverDateUtc.Value;
                lastSyncDto.Filter = filter;
                lastSyncDto.TableName = dtoName;
                rowUpdated = await _connectionAsync.InsertAsync(lastSyncDto);
            }
            else
            {
                lastSyncDto.LastSyncUtc = serverDateUtc.Value;
                rowUpdated = await _connectionAsync.UpdateAsync(lastSyncDto);
            }

            if (rowUpdated == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The same lookup as GetLastSyncDateAsync, but returns the row so it can be updated in
        /// place.
        /// </summary>
        private async Task<SyncDto> GetLastUpdatedDtoAsync(string dtoName, string filter = null)
        {
            var query = "select * from SyncDto where TableName = ?";
            var args = new List<object> { dtoName };
            if (!string.IsNullOrEmpty(filter))
            {
                query += " and Filter = ?";
                args.Add(filter);
            }
            var lastSyncDto = await _connectionAsync.QueryAsync<SyncDto>(query, args.ToArray());
            if (lastSyncDto != null && lastSyncDto.Count > 0)
            {
                return lastSyncDto.FirstOrDefault();
            }

            return null;
        }

        #endregion

        #region Count

        public async Task<int> GetCountAsync<T>() where T : class, IDto
        {
            // Counts every row, soft-deleted ones included.
            var query = string.Format("select count(*) from [{0}]", TableName<T>());
            return await _connectionAsync.ExecuteScalarAsync<int>(query);
        }

        public async Task<int> QueryCountAsync<T>(string query) where T : class, IDto
        {
            // The query runs as given; T only constrains the call.
            return await _connectionAsync.ExecuteScalarAsync<int>(query);
        }
        #endregion Count

        #region Helpers

        public async Task<DateTime> MaxLastUpdatedTimestampAsync<T>() where T : class, IDto, new()
        {
            try
            {
                // SQLite sorts NULL lowest, so a descending order reaches a null timestamp first
                // only when every row's value is null.
                var item = await _connectionAsync.Table<T>().OrderByDescending(x => x.LastUpdatedTimestamp).FirstOrDefaultAsync();
                // DateTime.MinValue stands for an empty table or a table with no timestamps.
                return item != null && item.LastUpdatedTimestamp != null ? item.LastUpdatedTimestamp.Value : DateTime.MinValue;
            }
            catch
            {
               throw;
            }
        }

        #endregion Helpers

        #region Lifecycle Functions


        public async Task RunInTransactionAsync(Action<SQLiteConnection> action)
        {
            // sqlite-net runs the action in a transaction on the async connection's underlying
            // connection, commits if it returns and rolls back if it throws.
            await _connectionAsync.RunInTransactionAsync(action);
        }
        #endregion Lifecycle Functions

        #region Setup

        /// <summary>
        /// Checks the data version and ensures we have the latest version of the database and structures    
        ///     Call once on launch
        /// </summary>
        public void InitialiseDatabase(bool force = false)
        {

            var databaseVersion = GetDatabaseVersion();
            // A version of 0 covers both an empty and an unreadable SystemInfo table, though not a
            // busy or locked database, which throws. An older version or force drops and recreates
            // every table, so all local data is lost.
            if ((databaseVersion == 0 || databaseVersion < _persistenceSettings.CurrentDbVersion) || force)
            {
                // Drops every table before creating any, so each starts empty at the new version.
                DeleteDatabase();

                CreateTables();
                // The test-data hook runs before the version row is written; if it throws, no
                // version is stored and the next launch reads 0 and rebuilds again.
                PersistenceRegistration.Current.TestDataSetup(_connection);

                var systemInfo = new SystemInfo();
                systemInfo.DatabaseVersion = _persistenceSettings.CurrentDbVersion;
                // The single row that GetDatabaseVersion reads with "limit 1".
                _connection.Insert(systemInfo);
            }
        }

        /// <summary>
        /// Uninstalls the database 
        /// </summary>
        public void DeleteDatabase()
        {
            // Each drop has its own catch so a missing table does not stop the rest of the
            // teardown.
            try
            {
                _connection.DropTable<SystemInfo>();
            }
            catch { }
            try
            {
                _connection.DropTable<SyncDto>();
            }
            catch { }
            try
            {
                _connection.DropTable<LogDto>();
            }
            catch { }
            // App-registered tables are dropped without a catch, so their failures reach the
            // caller.
            PersistenceRegistration.Current.DropTables(_connection);

            CompressDatabase();
        }

        /// <summary>
        /// Compresses the SQLite Database to reduce memory consumption
        /// </summary>
        public void CompressDatabase()
        {
            // Skipped unless IdsAreGUIDs is set.
            if (!_persistenceSettings.IdsAreGUIDs)
            {
                return;//there is no benefit to running vacuum on autoincrement datasets
            }
            try
            {
                _connection.Execute("VACUUM");//cannot be used on SQLAsync Connection - not supported
            }
            catch { }

        }

        /// <summary>
        /// Returns the version of this library's assembly.
        /// </summary>
        public string GetAssemblyVersion()
        {
            return typeof(DataServices).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Returns the database version number.
        /// </summary>
        /// <returns>The datanase version number</returns>
        public int GetDatabaseVersion()
        {
            try
            {
                // Read as a scalar, which throws on a busy or locked database, where a table query
                // would just find no row.
                return _connection.ExecuteScalar<int>("select DatabaseVersion from SystemInfo limit 1");//there was no current data in the SystemInfo table therefore version is 0
            }
            catch (SQLiteException ex) when (ex.Result == SQLite3.Result.Busy || ex.Result == SQLite3.Result.Locked)
            {
                // A busy or locked database is not an empty one, so it must not trigger a rebuild
                // that drops its data.
                throw;
            }
            catch
            {
                // Any other read failure, such as a missing table, counts as version 0 and so
                // triggers a rebuild.
                return 0;
            }
        }

        #endregion


        /// <summary>
        /// this table needs to be a part of the platform plugin as the SQLite implementation differs on the platform
        /// </summary>
        public void CreateTable<T>() where T : class, IDto, new()
        {
            // Same drop-and-recreate fallback as the static CreateTable, on this class's shared
            // blocking connection.
            try
            {
                _connection.CreateTable<T>();
            }
            catch
            {
                _connection.DropTable<T>();
                _connection.CreateTable<T>();
            }
        }


    }
}
