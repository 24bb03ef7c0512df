/*
 * Provides a generic service layer for a model type T and its stored form TDto, combining a local
 * data store (IDataServices), a REST client (IRestServices) and an in-memory list cache. Reads go
 * through GetAllAsync, GetAllForParentAsync and GetAsync, which reuse the cached list when its
 * keys match; otherwise they can pull from the server first, then load dtos from the store and
 * turn them into models. The HTTP pull methods share one core that checks an allowed-endpoint list
 * and a time window, adds a last-sync date to the URL, and saves each returned dto. It records a
 * new sync date only when every dto saved. The cache is shared by these methods and is cleared by
 * a state-change subscription made in the constructor, which Dispose removes. Dependencies come
 * from PersistenceRegistration.Current's container at construction, so that container must be set
 * before any instance is created.
 */
using Microsoft.AppCenter.Analytics;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Reflection;
using System.Linq;
using System.Net;
using Microsoft.AppCenter.Crashes;
using System.Net.Http;
using System.Globalization;
using System.Threading.Tasks;

namespace PersistenceFramework
{
    /// <summary>
    /// Both type arguments need parameterless constructors because the methods below create fresh T
    /// instances with new T() to load, save and sync single records.
    /// </summary>
    public class BaseModelServices<T, TDto> : IDisposable
        where T : class, IModel, new()
        where TDto : class, IDto, new()
    {
        /// <summary>
        /// These four dependencies are resolved once in the constructor and shared by every method;
        /// subclasses can use them directly.
        /// </summary>
        protected readonly IDataServices _dataServices;
        protected readonly IRestServices _restServices;
        protected readonly IContainerProvider _iocContainer;
        protected readonly IPersistenceSettings _persistenceSettings;
        public string InstanceId { get; set; }
        /// <summary>
        /// CachedModels is the last loaded result; null means there is no cache. The next four
        /// properties record which query filled it: parent Id, parent type, parent LocalId and the
        /// children flag. Readers compare them before reusing the list.
        /// </summary>
        protected List<T> CachedModels { get; set; }
        protected string CachedModelParentId { get; set; }
        protected Type CachedModelParentType { get; set; }
        protected int CachedModelParentLocalId { get; set; }
        protected bool CacehedModelGetChildren { get; set; }
        /// <summary>
        /// Filled lazily from the first cached model's runtime type in GetAllForParentAsync;
        /// ClearModelCache does not reset it, so it is reused for the life of the instance.
        /// </summary>
        protected PropertyInfo[] CachedModelProperties;
        private bool disposedValue;
        /// <summary>
        /// Starts at DateTime.MinValue so the first in-sync check on a new instance always reports
        /// out of sync and lets a pull go ahead.
        /// </summary>
        private DateTime LastSyncCheckDate = DateTime.MinValue;

        public BaseModelServices()
        {
            _iocContainer = PersistenceRegistration.Current.IocContainer;
            _persistenceSettings = _iocContainer.Resolve<IPersistenceSettings>();
            if (_persistenceSettings.DebugDetailMode)
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||Calling {GetType()} ");
            // A LogLevel above 5 sends one analytics event for every service instance constructed.
            if (_persistenceSettings.LogLevel > 5)
            {
                var properties = new Dictionary<string, string> { { "Constructor", $"Creating BaseModelServices for {GetType()}" } };
                Analytics.TrackEvent("BaseModelServices", properties);
            }
            // Example: a class named ProjectServices created at 02:15:30.125 gets
            // "MSPro021530.125"; "hh" is a 12-hour clock, so morning and evening times give the
            // same text.
            InstanceId = $"MS{GetType().Name.Substring(0, 3)}{DateTime.Now.ToString("hhmmss.fff")}";
            _dataServices = _iocContainer.Resolve<IDataServices>();
            _restServices = _iocContainer.Resolve<IRestServices>();
            // The service subscribes itself for state changes of T and stays subscribed until
            // Dispose. A deleted model is taken out of the cached list, while a created or updated
            // one drops the whole cache so the next read reloads from the store.
            NotifyModelStateChange.Subscribe(this, typeof(T),
                (obj, state) =>
                {
                    if (CachedModels == null) return;
                    var model = (T)obj;
                    switch (state)
                    {
                        case NotifyModelStateChange.ModelState.Deleted:
                            // IndexOf and Remove use T's equality; when no equal instance is in
                            // the list, nothing changes.
                            if (CachedModels.IndexOf(model) > -1)
                            {
                                CachedModels.Remove(model);
                            }
                            break;
                        case NotifyModelStateChange.ModelState.Created:
                            ClearModelCache();
                            break;
                        case NotifyModelStateChange.ModelState.Updated:
                            ClearModelCache();
                            break;
                    }
                });
        }

        /// <summary>
        /// Returns the cached list object itself, so a caller that changes the returned list also
        /// changes what later cache hits return. Passing ignoreCache forces a reload even when the
        /// keys match.
        /// </summary>
        public virtual async Task<List<T>> GetAllAsync(bool ignoreCache = false, bool getChildren = true)
        {
            if (_persistenceSettings.DebugDetailMode)
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||Calling {GetType()} |{LogHelpers.GetMethodName("GetAllAsync")}| bool ignoreCache = {ignoreCache}, bool getChildren = {getChildren}");
            // The cached list is reused only when it holds the unfiltered set (no parent) built
            // with the same children flag.
            if (CachedModels != null && !ignoreCache && CacehedModelGetChildren == getChildren && CachedModelParentId == null && CachedModelParentType == null)
                return CachedModels;

            // Clearing here also drops any parent-filtered cache, so after this call the cache
            // holds the unfiltered set with null parent keys.
            ClearModelCache();

            // The server pull runs only when AlwaysCheckSyncServer is on and T is not listed in
            // SyncServerExceptions. Its response is not inspected, so a failed or skipped pull
            // still falls through to the local read.
            if (_persistenceSettings.AlwaysCheckSyncServer)
            {
                if(_persistenceSettings.SyncServerExceptions == null || _persistenceSettings.SyncServerExceptions.Count == 0 || !_persistenceSettings.SyncServerExceptions.Any(x=>x == typeof(T)))
                    await GetAllHttpAsync();
            }
            List<TDto> dtos = await _dataServices.GetAllAsync<TDto>();
            // An empty store yields an empty list that is still cached, so repeated calls skip the
            // store until the cache is cleared.
            if (dtos == null || dtos.Count == 0)
                CachedModels = new List<T>();
            else
                CachedModels = await this.GetAllFromDtoAsync(dtos, getChildren);
            CacehedModelGetChildren = getChildren;

            return CachedModels;
        }

        /// <summary>
        /// Resets every cache key together so a later reader can never match a list against keys
        /// from a different query.
        /// </summary>
        private void ClearModelCache()
        {
            CachedModels = null;
            CachedModelParentId = null;
            CachedModelParentType = null;
            CachedModelParentLocalId = 0;
            CacehedModelGetChildren = false;
        }

        /// <summary>
        /// parentObj must implement IModel. Child rows are found by the column "&lt;parent type
        /// name&gt;Id" when the parent has an Id, and otherwise by "&lt;parent type
        /// name&gt;LocalId". Example: a parent of type Project with Id "42" queries rows whose
        /// ProjectId is "42".
        /// </summary>
        public virtual async Task<List<T>> GetAllForParentAsync(object parentObj, bool ignoreCache = false, bool getChildren = true)
        {
            var parent = parentObj as IModel;
            if (parent == null)
            {
                // The handler call is not awaited, so the empty list comes back without waiting
                // for the report.
                ExceptionService.HandleAsync(new Exception("Parent object is not a model"));
                return new List<T>();
            }

            if (_persistenceSettings.DebugDetailMode)
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||Calling {GetType()} |{LogHelpers.GetMethodName("GetAllForParentAsync")}|{parentObj.GetType()}Id = {parent.Id}, bool ignoreCache = {ignoreCache}, bool getChildren = {getChildren}");

            // An unfiltered cache has a null parent type, so only a cache built for a parent of
            // this same type and with the same children flag can pass this test.
            if (CachedModels != null && !ignoreCache && CacehedModelGetChildren == getChildren && CachedModelParentType == parent.GetType())
            {
                if (CachedModels.Count == 0)
                    return CachedModels;

                // This branch is reached only when the cache was built for a parent of this type
                // that had no Id and a LocalId of 0. It then filters the cached list in memory
                // instead of querying the store.
                if (CachedModelParentId == null && CachedModelParentLocalId == 0)
                {
                    if (CachedModelProperties == null)
                    {
                        var type = CachedModels[0].GetType();
                        CachedModelProperties = type.GetProperties();
                    }

                    // Example: a parent of type Project gives "ProjectId"; each cached model's
                    // property of that name is read as a string and compared with the parent's Id.
                    string fieldname = parentObj.GetType().Name + "Id";

                    try
                    {
                        return CachedModels.Where(x => { return CachedModelProperties.FirstOrDefault(y => { return y.Name == fieldname; }).GetValue(x) as string == parent.Id; }).ToList();
                    }
                    catch (System.Exception ex)
                    {
                        // The reflection failure is tagged with a UserMessage entry and rethrown
                        // unchanged.
                        ex.Data.Add("UserMessage", $"Reflection get fieldname {fieldname} failed");
                        throw;
                    }
                }
                else 
                {
                    // Otherwise the cache is reused only when it was built for this very parent,
                    // matched by a non-empty Id or a non-zero LocalId. Example: a cache for
                    // Project "42" and a request for Project "43" do not match, so the cache is
                    // cleared and the store is queried.
                    if((!string.IsNullOrEmpty(CachedModelParentId) && CachedModelParentId == parent.Id) || (CachedModelParentLocalId != 0 && CachedModelParentLocalId == parent.LocalId))
                        return CachedModels;
                    else
                        ClearModelCache();
                }
            }

            // Uses the same gating as GetAllAsync, but pulls only this parent's children from the
            // server.
            if (_persistenceSettings.AlwaysCheckSyncServer)
            {
                if (_persistenceSettings.SyncServerExceptions == null || _persistenceSettings.SyncServerExceptions.Count == 0 || !_persistenceSettings.SyncServerExceptions.Any(x => x == typeof(T)))
                    await GetAllForParentHttpAsync(parent);
            }

            // The cache keys are set after the pull (which clears the cache) and before the fetch,
            // so that a successful load is cached under this parent.
            ClearModelCache();
            CachedModelParentId = parent.Id;
            CachedModelParentLocalId = parent.LocalId;
            CacehedModelGetChildren = getChildren;
            CachedModelParentType = parent.GetType();

            try
            {
                List<TDto> dtos;
                if(!string.IsNullOrEmpty(parent.Id))
                {
                    dtos = await _dataServices.GetAllForIdAsync<TDto>(parent.Id, $"{parentObj.GetType().Name}Id");
                }
                else
                {
                    dtos = await _dataServices.GetAllForIdAsync<TDto>(parent.LocalId, $"{parentObj.GetType().Name}LocalId");
                }
                // An empty result returns a new list and leaves CachedModels null while the keys
                // stay set, so the next call for the same parent fails the CachedModels test and
                // queries again.
                if (dtos == null || dtos.Count == 0)
                    return new List<T>();

                CachedModels = await GetAllFromDtoAsync(dtos, getChildren);
            }
            catch(Exception ex)
            {
                // On failure the exception gets a "Suggestion" entry naming the expected link
                // columns and is rethrown. The cache keys stay set with CachedModels null.
                var suggestion = $"Two suggestions to fix: 1. check that {typeof(TDto).Name} has an 'Id' property called {parentObj.GetType().Name}Id; and 2. All linked tables need to have a 'localId' to link on. So if {typeof(TDto).Name} has a {parentObj.GetType().Name}Id it also needs to have a {parentObj.GetType().Name}LocalId property ";
                Console.WriteLine($"{suggestion} \n {ex}");
                ex.Data.Add("Suggestion", suggestion);
                throw;
            }
            return CachedModels;
        }

        /// <summary>
        /// Turns dtos into models one at a time, in list order, and skips any dto marked Deleted. A
        /// null list gives an empty result.
        /// </summary>
        protected virtual async Task<List<T>> GetAllFromDtoAsync(List<TDto> dtos, bool getChildren = true)
        {
            if (_persistenceSettings.DebugDetailMode)
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||Calling {GetType()} |{LogHelpers.GetMethodName("GetAllFromDtoAsync")}|List<{typeof(TDto)}>, bool getChildren = {getChildren}");
            var results = new List<T>();
            if (dtos == null)
                return results;
            foreach (TDto dto in dtos)
            {
                if (!dto.Deleted)
                {
                    var model = new T();
                    await model.FromDtoAsync(dto, getChildren);
                    results.Add(model);
                }
            }

            return results;
        }

        /// <summary>
        /// Looks in whatever set is currently cached first, matching by Id when id is not blank and
        /// by LocalId otherwise. The getChildren argument plays no part in that lookup. On a miss a
        /// fresh model loads itself; a failed load returns null, and the loaded model is not added
        /// to the cache.
        /// </summary>
        public virtual async Task<T> GetAsync(string id, int? localId = null, bool getChildren = true)
        {
            if (_persistenceSettings.DebugDetailMode)
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||Calling {GetType()} |{LogHelpers.GetMethodName("GetAsync")}|Id={id}|LocalId = {localId},  bool getChildren = {getChildren}");
            if (CachedModels != null && CachedModels.Count > 0)
            {
                T cachedModel = null;

                if (!string.IsNullOrWhiteSpace(id))
                    cachedModel = CachedModels.FirstOrDefault(o => o.Id == id);
                else
                    cachedModel = CachedModels.FirstOrDefault(o => o.LocalId == localId);

                if (cachedModel != null)
                    return cachedModel;
            }

            var model = new T();
            if (!await model.InitialiseAsync(id, localId, getChildren: getChildren))
            {
                return null;
            }
            return model;
        }

        public virtual async Task<bool> SaveAllDtosAsync(List<TDto> dtos)
        {
            if (_persistenceSettings.DebugDetailMode)
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||Calling {GetType()} |{LogHelpers.GetMethodName("SaveAllDtosAsync")}|List<{typeof(TDto)}>");

            // With children, each dto is saved through its model, one at a time, with server sync
            // turned off. The first failure returns false, and the saves made before it are kept.
            if (HasChildren())
            {
                // An empty dtos list skips the loop and returns true.
                bool result = true;
                foreach (TDto dto in dtos)
                {
                    var model = new T();
                    result = await model.InitialiseAsync(dto);
                    if (!result)
                        return false;
                    result = await model.SaveAsync(syncToServer: false);
                    if (!result)
                        return false;
                }
                return result;
            }
            else
            {
                // Without children, all dtos go through one transaction. When none of their Ids
                // exist yet they are bulk-inserted. Otherwise new ones are bulk-inserted and
                // existing ones are saved through their models.
                await _dataServices.RunInTransactionAsync(tran =>
                {
                    var ids = dtos.Select(x => x.Id);
                    if (tran.Table<TDto>().Where(x => ids.Contains(x.Id)).Count() > 0)
                    {
                        var existingIds = tran.Table<TDto>().Where(x => ids.Contains(x.Id)).ToList().Select(x => x.Id);
                        var newItems = dtos.Where(x => !existingIds.Contains(x.Id));
                        var updatedItems = dtos.Where(x => existingIds.Contains(x.Id));
                        tran.InsertAll(newItems, true);
                        // The model saves are asynchronous, so they run on a thread-pool task that
                        // the transaction callback blocks on with Wait. Each existing dto is saved
                        // in turn, and the results of InitialiseAsync and SaveAsync are not
                        // checked.
                        Task.Run(async () =>
                        {
                            foreach (var dto in updatedItems)
                            {
                                var model = new T();
                                await model.InitialiseAsync(dto);
                                await model.SaveAsync(syncToServer: false);
                            }
                        }).Wait();
                    }
                    else
                        tran.InsertAll(dtos, true);
                });

                // Returns true once the transaction call completes, whatever the individual model
                // saves returned.
                return true;
            }
        }

        /// <summary>
        /// A subclass overrides this to return false when its dtos can be bulk-inserted; the
        /// default sends SaveAllDtosAsync down the per-model path.
        /// </summary>
        public virtual bool HasChildren()
        {
            return true;
        }

        /// <summary>
        /// Unsubscribing first and then subscribing lets repeated calls replace this subscriber's
        /// callback for T.
        /// </summary>
        public void SubscribeModelStateChange(object subscriber, NotifyModelStateChange.Callback callback)
        {
            NotifyModelStateChange.Unsubscribe(subscriber, typeof(T));
            NotifyModelStateChange.Subscribe(subscriber, typeof(T), callback);
        }

        public void UnsubscribeModelStateChange(object subscriber)
        {
            NotifyModelStateChange.Unsubscribe(subscriber, typeof(T));
        }

        private void MonitorStateChange(object obj, NotifyModelStateChange.ModelState state)
        {
            var model = obj as T;
            switch (state)
            {
                case NotifyModelStateChange.ModelState.Created:
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        CachedModels.Add(model);
                    });
                    break;
                case NotifyModelStateChange.ModelState.Deleted:
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        CachedModels.Remove(model);
                    });
                    break;
                case NotifyModelStateChange.ModelState.Updated:
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        int index = CachedModels.IndexOf(model);
                        CachedModels[index] = model;
                    });
                    break;
            }
        }

        /// <summary>
        /// Forces the next read to reload from the store; it does not change the in-sync window for
        /// server pulls.
        /// </summary>
        public virtual void RefreshCache()
        {
            ClearModelCache();
        }

        [Obsolete]
        public virtual async Task<RestResponse<T>> GetHttpAsync(int id)
        {
            return await this.GetHttpAsync(id.ToString());
        }

        /// <summary>
        /// Inside the in-sync window this returns an empty response, with no Result and no
        /// HttpResponseMessage, and makes no request. Otherwise it requests "&lt;T
        /// name&gt;/&lt;id&gt;" and adds "?&lt;LastChangedDateKey&gt;=&lt;date&gt;" in round-trip
        /// "o" format when a sync date is stored for this dto name and id.
        /// </summary>
        public virtual async Task<RestResponse<T>> GetHttpAsync(string id)
        {
            if (_persistenceSettings.DebugMode)
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}| Calling {GetType()} |{LogHelpers.GetMethodName("GetHttpAsync")}| for model: |{typeof(T)}");
            if (await IsInSyncAsync())
            {
                return new RestResponse<T>();
            }

            var url = $"{typeof(T).Name}/{id}";
            var latestServerRunDate = await GetLastSyncDateAsync(typeof(TDto).Name, id);
            if (latestServerRunDate != null)
                url += $"?{_persistenceSettings.LastChangedDateKey}={((DateTime)latestServerRunDate).ToString("o")}";
            var response = await _restServices.MakeRequestAsync<TDto>(url, HttpMethodExtended.Get);
            // A non-success status returns a null Result with the server's response so the caller
            // can inspect the status.
            if (!response.HttpResponseMessage.IsSuccessStatusCode)
            {
                return new RestResponse<T>()
                {
                    Result = null,
                    HttpResponseMessage = response.HttpResponseMessage
                };
            }
            var dto = response.Result;
            if (dto == null)
            {
                return new RestResponse<T>()
                {
                    Result = null,
                    HttpResponseMessage = response.HttpResponseMessage
                };
            }

            // The dto is translated and saved through a fresh model. Only a successful save
            // restarts the in-sync window, and it records a sync date keyed by id only when the
            // model has ShouldSyncIndividual set. The model is returned whether or not the save
            // succeeded.
            dto.TranslateDtoToBaseProperties();
            var model = new T();
            if (await model.SaveDtoAsync(dto))
            {
                LastSyncCheckDate = DateTime.Now;
                if (model.ShouldSyncIndividual)
                    await UpdateLastSyncDateAsync(typeof(TDto).Name, serverDate: response.ServerRunDate, filter: id);
            }

            return new RestResponse<T>()
            {
                Result = model,
                HttpResponseMessage = response.HttpResponseMessage
            };
        }

        /// <summary>
        /// Requests "&lt;T name&gt;?userId=&lt;id&gt;" and passes the user id as the sync filter,
        /// so this pull keeps its own last-sync date apart from whole-table and parent pulls.
        /// </summary>
        public virtual async Task<RestResponse<DataResponse>> GetAllForUserHttpAsync(int userId)
        {
            if (_persistenceSettings.DebugDetailMode)
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}| Calling {GetType()} |{LogHelpers.GetMethodName("GetAllForUserHttpAsync")}| for model: |{typeof(T)}");
            var url = $"{typeof(T).Name}?userId={userId}";
            // A URL outside the allowed endpoints is reported as success without any request, so
            // callers cannot tell it from a real sync.
            if (!IsValidAPIEndpoint(url))
                return new RestResponse<DataResponse>()
                {
                    Result = new DataResponse()
                    {
                        Result = true,
                    }
                };
            return await GetAllHttpAsync(url, null, userId.ToString());
        }

        /// <summary>
        /// Pulls the whole table with no sync filter, so it shares the last-sync date stored under
        /// the dto name alone.
        /// </summary>
        public virtual async Task<RestResponse<DataResponse>> GetAllHttpAsync()
        {
            if (_persistenceSettings.DebugDetailMode)
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}| Calling {GetType()} |{LogHelpers.GetMethodName("GetAllHttpAsync")}| for model: |{typeof(T)}");
            var url = $"{typeof(T).Name}";
            if (!IsValidAPIEndpoint(url))
                return new RestResponse<DataResponse>()
                {
                    Result = new DataResponse()
                    {
                        Result = true,
                    }
                };
            return await GetAllHttpAsync(url, null);
        }


        /// <summary>
        /// A non-IModel parent is treated as nothing to sync. Otherwise the URL has the form "&lt;T
        /// name&gt;/&lt;parent type name&gt;/&lt;parent Id&gt;", for example "Task/Project/42".
        /// </summary>
        public virtual async Task<RestResponse<DataResponse>> GetAllForParentHttpAsync(object parentModel)
        {
            if (_persistenceSettings.DebugDetailMode)
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}| Calling {GetType()} |{LogHelpers.GetMethodName("GetAllForParentHttpAsync")}| for model: |{typeof(T)}");
            var baseModel = parentModel as IModel;
            if(baseModel == null)
                return new RestResponse<DataResponse>()
                {
                    Result = new DataResponse()
                    {
                        Result = true,
                    }
                };
            var url = $"{typeof(T).Name}/{baseModel.GetType().Name}/{baseModel.Id}";
            if (!IsValidAPIEndpoint(url))
                return new RestResponse<DataResponse>()
                {
                    Result = new DataResponse()
                    {
                        Result = true,
                    }
                };
            return await GetAllHttpAsync(url, parentModel);
        }

        protected async Task<RestResponse<DataResponse>> GetAllHttpAsync(string url, object parentModel, string syncFilter = null)
        {
            // The endpoint check is repeated here because subclasses can call this protected
            // overload directly with their own URL.
            if (!IsValidAPIEndpoint(url))
                return new RestResponse<DataResponse>()
                {
                    Result = new DataResponse()
                    {
                        Result = true,
                    }
                };
            // Within the in-sync window this reports a synthetic 200 OK so callers treat the
            // skipped pull as a success.
            if (await IsInSyncAsync())
            {
                return new RestResponse<DataResponse>()
                {
                    Result = new DataResponse()
                    {
                        Result = true,
                    },
                    HttpResponseMessage = new System.Net.Http.HttpResponseMessage(HttpStatusCode.OK)
                };
            }

            // The cache is cleared before the request, so the next read goes back to the store
            // even if the pull fails.
            ClearModelCache();

            System.Nullable<DateTime> latestServerRunDate;
            var localSyncFilter = syncFilter;
            // The sync filter is the caller's syncFilter, or else "<parent type name>=<parent
            // Id>", such as "Project=42". A parent that is not an IModel makes iModel null, the Id
            // access throws, and the catch logs it and leaves the filter null, falling back to the
            // whole-table date.
            if (string.IsNullOrEmpty(localSyncFilter) && parentModel != null)
            {
                try
                {
                    var iModel = parentModel as IModel;
                    localSyncFilter = parentModel.GetType().Name + "=" + iModel.Id;
                }
                catch
                {
                    var message = $"Parent mdoel is not an IModel: '{parentModel.GetType().Name}'. Ignoring.";
                    LogServices.LogError("programming error", new Dictionary<string, string>() { { "message", message } });
                }
            }
            // The date is added with "&" when the URL already has a query and with "?" otherwise.
            // Example: "Task?userId=5" becomes "Task?userId=5&<LastChangedDateKey>=<date>", with
            // the date in invariant "u" format.
            latestServerRunDate = await GetLastSyncDateAsync(typeof(TDto).Name, localSyncFilter);
            if (latestServerRunDate != null)
                url += $"{(url.Contains("?") ? "&" : "?")}{_persistenceSettings.LastChangedDateKey}={((DateTime)latestServerRunDate).ToString("u", CultureInfo.InvariantCulture)}";

            var response = await _restServices.MakeRequestAsync<List<TDto>>(url, HttpMethodExtended.Get);
            if(!response.HttpResponseMessage.IsSuccessStatusCode)
            {
                return new RestResponse<DataResponse>()
                {
                    Result = null,
                    HttpResponseMessage = response.HttpResponseMessage
                };
            }
            var dtos = response.Result;
            // A null body counts as success with "zero records" but leaves the sync date and the
            // in-sync window unchanged.
            if (dtos == null)
                return new RestResponse<DataResponse>()
                {
                    Result = new DataResponse()
                    {
                        Result = true,
                        ModelName = typeof(T).Name,
                        Diagnostics = "zero records"
                    },
                    HttpResponseMessage = response.HttpResponseMessage
                };

            int successCount = 0;
            // The newest LastUpdatedTimestamp in the batch is kept as the sync date to record if
            // the server sends no run date.
            var defaultLastUpdateDate = dtos.Max(x => x.LastUpdatedTimestamp);
            // The table count is read once before the loop, so inserts made during the loop do not
            // change which path later dtos take.
            var tableCount = await _dataServices.GetCountAsync<TDto>();
            foreach (TDto dto in dtos)
            {
                dto.TranslateDtoToBaseProperties();
                // A dto is inserted directly only when the table was empty at the start, the dto
                // has no children, and it has no many-to-many parent or no parent model was given.
                // Even then, an Id already in the store, for example from an earlier dto in the
                // same batch, sends it through the model save instead.
                bool newItem = tableCount == 0 && dto.HasChildren() == false && (!dto.HasManyToManyParent() || dto.HasManyToManyParent() && parentModel == null);
                if (newItem)
                {
                    newItem = (await _dataServices.GetAsync<TDto>(dto.Id) == null);
                }
                bool result;
                if (newItem)
                {
                    await _dataServices.InsertAsync(dto);
                    result = true;
                }
                else
                {
                    var model = new T();
                    result = await model.SaveDtoAsync(dto);
                }
                if (result)
                    successCount++;
            }
            if (_persistenceSettings.DebugMode)
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}| Models saved {GetType()} |{LogHelpers.GetMethodName("GetAllHttpAsync")}| for dto: |{typeof(TDto)}");

            // Only a fully saved batch records a new sync date and restarts the window. A partial
            // save reports Result false and keeps the old date, so the next pull asks again from
            // that same date.
            if (dtos.Count == successCount)
            {
                var message = ($"Successfully saved {successCount} records");
                var dataResult = new DataResponse()
                {
                    Result = true,
                    ModelName = typeof(T).Name,
                    Diagnostics = message
                };
                // The server's run date is preferred; when it is missing, the newest timestamp
                // from the batch is used instead.
                await UpdateLastSyncDateAsync(typeof(TDto).Name, serverDate: response.ServerRunDate == null ? defaultLastUpdateDate : response.ServerRunDate, filter: localSyncFilter);
                LastSyncCheckDate = DateTime.Now;
                return new RestResponse<DataResponse>()
                {
                    Result = dataResult,
                    HttpResponseMessage = response.HttpResponseMessage
                };
            }
            else
            {
                var message = ($"Saved {successCount} of {dtos.Count} records");
                var dataResult = new DataResponse()
                {
                    Result = false,
                    ModelName = typeof(T).Name,
                    Diagnostics = message
                };
                return new RestResponse<DataResponse>()
                {
                    Result = dataResult,
                    HttpResponseMessage = response.HttpResponseMessage
                };
            }
        }

        private async Task<RestResponse<DataResponse>> GetAllHttpRawAsync(string url, bool runInTransaction = false)
        {
            return new RestResponse<DataResponse>()
            {
                Result = new DataResponse()
                {
                    Result = true,
                }
            };
        }

        /// <summary>
        /// Pending dtos are pushed one at a time through a single reused model, each loaded with
        /// FromDtoAsync first. The loop stops at the first failure and returns false, and an empty
        /// or null pending list returns true.
        /// </summary>
        public async Task<bool> SyncPendingAsync()
        {
            var dtos = await _dataServices.GetAllPendingAsync<TDto>();
            if (dtos == null || dtos.Count == 0)
                return true;

            var model = new T();
            var success = true;
            foreach (TDto dto in dtos)
            {
                await model.FromDtoAsync(dto);
                success = await model.SyncPendingAsync(dto);
                if (!success)
                    break;
            }
            return success;
        }

        /// <summary>
        /// A null endpoint list allows every URL, while an empty list allows none. A leading slash
        /// is stripped from both sides before a case-insensitive prefix match, so the endpoint
        /// "/Task" matches "task/Project/42".
        /// </summary>
        protected bool IsValidAPIEndpoint(string url)
        {
            if (_persistenceSettings.ValidAPIEndpoints == null)
                return true;

            var cleanUrl = url;
            if (cleanUrl.StartsWith("/"))
                cleanUrl = url.Substring(1);

            foreach (string endpoint in _persistenceSettings.ValidAPIEndpoints)
            {
                var cleanEndpoint = endpoint;
                if (cleanEndpoint.StartsWith("/"))
                    cleanEndpoint = cleanEndpoint.Substring(1);
                if (cleanUrl.StartsWith(cleanEndpoint, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reports in sync while less than DefaultIsInSyncTime has passed since LastSyncCheckDate,
        /// the time of this instance's last pull that stored all it got.
        /// </summary>
        private async Task<bool> IsInSyncAsync()
        {
            // Example: with DefaultIsInSyncTime set to five minutes, a full pull that finished two
            // minutes earlier makes every pull on this instance skip its request.
            if ((DateTime.Now - LastSyncCheckDate) < _persistenceSettings.DefaultIsInSyncTime)
            {
                return true;
            }
            return false;
        }

        protected async Task<DateTime?> GetLastSyncDateAsync(string dtoName, string filter = null)
        {
            return await _dataServices.GetLastSyncDateAsync(dtoName, filter);
        }

        /// <summary>
        /// The int filter is turned into text so it matches the key stored by the string overload
        /// and by UpdateLastSyncDateAsync.
        /// </summary>
        protected async Task<DateTime?> GetLastSyncDateAsync(string dtoName, int filter)
        {
            return await _dataServices.GetLastSyncDateAsync(dtoName, filter.ToString());
        }

        protected async Task<bool> UpdateLastSyncDateAsync(string dtoName, DateTime? serverDate, string filter = null)
        {
            // A null dtoName falls back to TDto's type name, so the date is still stored under the
            // dto table.
            return await _dataServices.UpdateLastSyncDateAsync(dtoName ?? typeof(TDto).Name, serverDate, filter);
        }

        protected async Task<bool> UpdateLastSyncDateAsync(string dtoName, DateTime? serverDate, int filter)
        {
            return await _dataServices.UpdateLastSyncDateAsync(dtoName ?? typeof(TDto).Name, serverDate, filter.ToString());
        }


        #region Dispose
        /// <summary>
        /// The disposedValue guard makes repeated Dispose calls do nothing after the first. The
        /// managed step removes the subscription made in the constructor.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DisposeManagedResources();
                }

                DisposeUnmanagedResources();
                disposedValue = true;
            }
        }

        /// <summary>
        /// Subclasses that override this should call the base so the constructor's subscription is
        /// still removed.
        /// </summary>
        protected virtual void DisposeManagedResources()
        {
            NotifyModelStateChange.Unsubscribe(this, typeof(T));
        }

        protected virtual void DisposeUnmanagedResources()
        {

        }

        /// <summary>
        /// There is no finalizer, so disposing is always true on this path.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }
        #endregion
    }
}
