/*
 * Base for persisted models that map between their own properties and a DTO type, store that DTO
 * through the data services and sync it to a REST server. Loading runs InitialiseAsync, then
 * FromDtoAsync, then base fields, subclass mapping and the child hooks. Saving runs ToDtoAsync,
 * then FindExistingAsync, then an insert or update, then an optional background POST or PUT, and
 * finally SaveChildrenAsync. Pending marks records waiting for server sync, and
 * ConditionResetPending clears it only when the stored row has not changed locally since the
 * request was sent. Subclasses supply field mapping, URLs and child handling by overriding the
 * empty virtual hooks.
 */
using Newtonsoft.Json;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PersistenceFramework
{
    public class BaseModel<T, TDto> : IModel, IDisposable where T : class, IModel, new() where TDto : class, IDto, new()
    {
        protected readonly IContainerProvider _iocContainer;
        protected readonly IDataServices _dataServices;
        protected readonly IRestServices _restServices;
        protected readonly IPersistenceSettings _persistenceSettings;
        /// <summary>
        /// Holds the last DTO loaded or assigned. SaveAsync builds a fresh DTO from the properties
        /// and does not refresh this one.
        /// </summary>
        private TDto _dto;
        /// <summary>
        /// Snapshot written by CopyPropertyValues and applied by RestorePropertyValues. It is null
        /// until the first copy, and restore does nothing while it is null.
        /// </summary>
        private TDto _savedPropertyValues;

        // To detect redundant calls to Dispose
        private bool disposedValue = false; 

        /// <summary>
        /// Dependencies come from PersistenceRegistration.Current, so RegisterTypes must run first.
        /// LastUpdatedUserId starts as the user in the current settings.
        /// </summary>
        public BaseModel()
        {
            _iocContainer = PersistenceRegistration.Current.IocContainer;
            _dataServices = _iocContainer.Resolve<IDataServices>();
            _restServices = _iocContainer.Resolve<IRestServices>();
            _persistenceSettings = _iocContainer.Resolve<IPersistenceSettings>();
            LastUpdatedUserId = _persistenceSettings.UserId;
            // Needs a runtime type name of at least three characters for Substring. For example,
            // type Customer created at 02:05:07.123 PM gives MCus020507.123, because hh is the
            // 12-hour clock.
            MInstanceId = $"M{GetType().Name.Substring(0, 3)}{DateTime.Now.ToString("hhmmss.fff")}";
        }

        public int LocalId { get; set; }
        public string Id { get; set; }
        public string LastUpdatedUserId { get; set; }
        public DateTime? LastUpdatedTimestamp { get; set; }
        public DateTime? LocalUpdatedTimestamp { get; set; }
        public bool Deleted { get; set; }
        public bool Pending { get; set; }

        protected TDto Dto
        {
            get
            {
                return _dto;
            }
            set
            {
                if (_dto != value)
                {
                    _dto = value;
                }
            }
        }

        public string MInstanceId { get; set; }

        public virtual bool ShouldSyncIndividual { get; set; } = true;

        /// <summary>
        /// Loads by server Id or LocalId. With neither (id null or empty, and localId null or 0) it
        /// starts from a new blank DTO without querying, so InitialiseAsync(null, 0) gives an empty
        /// model and returns true. It returns false when no record is found or the record is marked
        /// Deleted; in that case properties are not mapped, but Dto still holds the loaded record.
        /// </summary>
        public virtual async Task<bool> InitialiseAsync(string id, int? localId = null, bool initialiseChildren = false)
        {
            if (_persistenceSettings.DebugDetailMode)
            {
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||Calling {GetType()} |{LogHelpers.GetMethodName("InitialiseAsync")}| for model: |{typeof(T)}|, Id: |{(Dto == null ? "" : Dto.Id)}");
            }

            if (string.IsNullOrEmpty(id) && (localId ?? 0) == 0)
            {
                Dto = new TDto();
            }
            else
            {
                Dto = await _dataServices.GetAsync<TDto>(id, localId, false);
            }

            if (Dto == null)
            {
                return false;
            }

            if (Dto.Deleted)
            {
                return false;
            }

            await this.FromDtoAsync(Dto, initialiseChildren);

            return true;
        }

        /// <summary>
        /// Dto is assigned even when dto is null, so a null argument clears the current DTO and
        /// returns false.
        /// </summary>
        public virtual async Task<bool> InitialiseAsync(TDto dto, bool initialiseChildren)
        {
            if (_persistenceSettings.DebugDetailMode)
            {
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||Calling {GetType()} |{LogHelpers.GetMethodName("InitialiseAsync")}| for model: |{typeof(T)}|, Id: |{(Dto == null ? "" : Dto.Id)}");
            }

            Dto = dto;

            if (dto == null)
            {
                return false;
            }

            await this.FromDtoAsync(dto, initialiseChildren);

            return true;
        }

        public async Task<bool> InitialiseAsync(IDto dto, bool initialiseChildren)
        {
            // An IDto of another type becomes null through the as cast, so the call returns false.
            return await InitialiseAsync(dto as TDto, initialiseChildren);
        }

        public async Task<bool> InitialiseChildrenAsync()
        {
            var result = await GetChildrenFromDatabaseAsync(Dto);

            // The Updated notification is sent whatever the child load returned.
            NotifyModelStateChange.Send(this, NotifyModelStateChange.ModelState.Updated);

            return result;
        }

        /// <summary>
        /// Builds a DTO from the current properties, without children, and inserts it or updates it
        /// locally depending on whether FindExistingAsync finds a stored row. syncToServer marks
        /// the record Pending and then starts a POST or PUT on a task that is not awaited, so the
        /// return value reflects only the local write and the child saves. syncingFromServer lets
        /// subclasses adjust the DTO for records arriving from the server. Children are saved only
        /// after a successful parent write.
        /// </summary>
        public virtual async Task<bool> SaveAsync(bool syncToServer = false, bool syncingFromServer = false)
        {
            if (_persistenceSettings.DebugMode)
            {
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||Calling {GetType()} |{LogHelpers.GetMethodName("SaveAsync")}| for model: |{typeof(T)}|, Id: |{(Dto == null ? "" : Dto.Id)}");
            }

            bool resultOk = false;

            if (syncToServer)
            {
                // Set before ToDtoAsync so the stored row carries the flag until
                // ConditionResetPending clears it after a successful server reply.
                Pending = true;
            }

            LastUpdatedUserId = _persistenceSettings.UserId;

            // Passing false leaves children out of the DTO; SaveChildrenAsync handles them after
            // the parent write.
            var dto = await ToDtoAsync(false);

            try
            {
                var existingDto = await FindExistingAsync(dto);

                if (existingDto == null)
                {
                    if (syncingFromServer)
                    {
                        ToDtoMappingForInsertFromServer(dto);
                    }

                    // With GUID ids a new record gets its id here. Otherwise Id stays as it is,
                    // and a later successful POST writes the server's Id back through
                    // ConditionResetPending.
                    if (_persistenceSettings.IdsAreGUIDs && string.IsNullOrEmpty(dto.Id))
                    {
                        dto.Id = Guid.NewGuid().ToString();
                    }

                    dto.LocalUpdatedTimestamp = DateTime.UtcNow;

                    resultOk = (await _dataServices.InsertAsync(dto)).IntResultToBool();

                    if (resultOk && syncToServer)
                    {
                        // Not awaited: the POST may still be running after SaveAsync returns, and
                        // it works on the same dto instance.
                        Task.Run(async () =>
                        {
                            await PostPending(dto);
                        });
                    }

                    if (resultOk)
                    {
                        if (_persistenceSettings.IdsAreGUIDs)
                        {
                            // Copying the generated GUID back lets later saves find this record by
                            // Id.
                            Id = dto.Id;
                        }

                        LocalId = dto.LocalId;

                        NotifyModelStateChange.Send(this, NotifyModelStateChange.ModelState.Created);
                    }
                }
                else
                {
                    if (syncingFromServer)
                    {
                        ToDtoMappingForUpdateFromServer(dto);
                    }

                    // For IsIdOnly models an existing row is never rewritten; the model reloads
                    // its base and mapped fields from storage instead. resultOk stays false, so
                    // SaveAsync returns false and children are not saved.
                    if (!IsIdOnly())
                    {
                        // Keeps the stored row's LocalId so the update targets the existing row
                        // even when the model was matched by Id.
                        dto.LocalId = existingDto.LocalId;
                        dto.LocalUpdatedTimestamp = DateTime.UtcNow;

                        resultOk = (await _dataServices.UpdateAsync(dto)).IntResultToBool();

                        if (resultOk && syncToServer)
                        {
                            // HasChangedFrom returns true unless overridden, so by default every
                            // successful update is sent to the server.
                            if (HasChangedFrom(existingDto))
                            {
                                Task.Run(async () =>
                                {
                                    // A record the server has never confirmed has no
                                    // LastUpdatedTimestamp, so it is created with POST; otherwise
                                    // it is updated with PUT.
                                    if (!dto.LastUpdatedTimestamp.HasValue)
                                    {
                                        await PostPending(dto);
                                    }
                                    else
                                    {
                                        await PutPending(dto);
                                    }
                                });
                            }
                        }

                        if (resultOk)
                        {
                            LocalId = dto.LocalId;
                            NotifyModelStateChange.Send(this, NotifyModelStateChange.ModelState.Updated);
                        }
                    }
                    else
                    {
                        FromDtoBaseFields(existingDto);
                        FromDtoMapping(existingDto);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            if (resultOk)
            {
                resultOk = await SaveChildrenAsync(syncToServer);
            }

            return resultOk;
        }

        public async Task<bool> SaveDtoAsync(IDto dto)
        {
            return await SaveDtoAsync(dto as TDto);
        }

        /// <summary>
        /// Saves a DTO received from the server. It loads the DTO into the model, saves locally
        /// with syncingFromServer set and no sync back, and logs the serialized DTO on failure.
        /// SaveDtoChildrenAsync runs only after the parent save succeeds.
        /// </summary>
        public async Task<bool> SaveDtoAsync(TDto dto)
        {
            await InitialiseAsync(dto, false);

            var result = await this.SaveAsync(false, true);

            if (!result)
            {
                LogServices.LogError($"Failed to save {dto.GetType().Name} Id: {dto.Id}", new Dictionary<string, string>
                {
                    {"dto", JsonConvert.SerializeObject(dto) }
                });

                return result;
            }

            return await SaveDtoChildrenAsync(dto);
        }

        public virtual async Task<bool> SaveDtoChildrenAsync(TDto dto)
        {
            return true;
        }

        public virtual async Task<bool> SyncPendingAsync(IDto idto)
        {
            if (_persistenceSettings.DebugMode)
            {
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||Calling {GetType()} |{LogHelpers.GetMethodName("SyncPendingAsync")}| for model: |{typeof(T)}|, Id: |{(idto == null ? "" : idto.Id)}");
            }

            TDto dto = idto as TDto;

            if (dto == null)
            {
                return false;
            }

            // A missing Id or missing server timestamp means the server does not have the record
            // yet, so it goes by POST. For example, Id abc with a null LastUpdatedTimestamp is
            // still POSTed.
            if (string.IsNullOrEmpty(dto.Id) || !dto.LastUpdatedTimestamp.HasValue)
            {
                return await PostPending(dto);
            }
            else
            {
                return await PutPending(dto);
            }
        }

        public virtual async Task<bool> PostPending(TDto dto)
        {
            if (_persistenceSettings.DebugMode)
            {
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||Calling {GetType().Name} |{LogHelpers.GetMethodName("PostPending")}| for model: |{typeof(T).Name}|, Id: |{(dto == null ? "" : dto.Id)}");
            }

            var url = GetPostUrl();
            
            dto.TranslateBasePropertiesToDto();

            // The Id and user id are saved so that the Guid.Empty values sent for empty fields,
            // and any change the request makes to dto, are undone before ConditionResetPending
            // looks up the stored row with dto.Id.
            var copyId = dto.Id;
            var copyLastUpdatedUserId = dto.LastUpdatedUserId;

            // With GUID ids, empty Id and LastUpdatedUserId are replaced by Guid.Empty only for
            // the duration of the request.
            if (_persistenceSettings.IdsAreGUIDs)
            {
                if (string.IsNullOrEmpty(dto.Id))
                {
                    dto.Id = Guid.Empty.ToString();
                }
                if (string.IsNullOrEmpty(dto.LastUpdatedUserId))
                {
                    dto.LastUpdatedUserId = Guid.Empty.ToString();
                }
            }

            RestResponse<TDto> restResponse = await _restServices.MakeRequestAsync<TDto>(url, HttpMethodExtended.Post, dto);

            //Restore because FileUpload will overwrite Id and LastUpdatedUserId using a class reference
            dto.Id = copyId;
            dto.LastUpdatedUserId = copyLastUpdatedUserId;

            return await ConditionResetPending(restResponse, dto, url);
        }

        public virtual async Task<bool> PutPending(TDto dto)
        {
            // Follows the same steps as PostPending, but sends PUT to the id-specific URL and
            // writes no debug line.
            var url = GetPutUrl(dto.Id);

            dto.TranslateBasePropertiesToDto();

            var copyId = dto.Id;
            var copyLastUpdatedUserId = dto.LastUpdatedUserId;

            if (_persistenceSettings.IdsAreGUIDs)
            {
                if (string.IsNullOrEmpty(dto.Id))
                {
                    dto.Id = Guid.Empty.ToString();
                }
                if (string.IsNullOrEmpty(dto.LastUpdatedUserId))
                { 
                    dto.LastUpdatedUserId = Guid.Empty.ToString();
                }
            }


            RestResponse<TDto> restResponse = await _restServices.MakeRequestAsync<TDto>(url, HttpMethodExtended.Put, dto);

            //Restore because FileUpload will overwrite Id and LastUpdatedUserId using a class reference
            dto.Id = copyId;
            dto.LastUpdatedUserId = copyLastUpdatedUserId;

            return await ConditionResetPending(restResponse, dto, url);
        }

        /// <summary>
        /// Clears Pending only when the request succeeded and the local row has not been saved
        /// again since this dto was built. That means the stored LocalUpdatedTimestamp must be no
        /// later than the dto's, or either one must be missing. For example, if this dto is stamped
        /// T and another local save is stamped T plus 5 seconds, Pending stays set and false is
        /// returned, so the newer change is still synced. On a match, the server's Id and, when
        /// present, its LastUpdatedTimestamp are copied to both the dto and the model, and the row
        /// is rewritten.
        /// </summary>
        private async Task<bool> ConditionResetPending(RestResponse<TDto> response, TDto dto, string url)
        {
            if (response.HttpResponseMessage.IsSuccessStatusCode)
            {
                TDto resultDto = response.Result;

                resultDto.TranslateDtoToBaseProperties();

                //Need to check that the record has been updated again since the putPending was sent off
                //If it has ignore the kill the pending flag. A record posted with an empty Id is
                //found by its LocalId.
                var storedDto = await _dataServices.GetAsync<TDto>(dto.Id, dto.LocalId, true);

                if (storedDto?.LocalUpdatedTimestamp == null || dto.LocalUpdatedTimestamp == null || storedDto.LocalUpdatedTimestamp <= dto.LocalUpdatedTimestamp)
                {
                    dto.Pending = Pending = false;
                    dto.Id = Id = resultDto.Id;

                    if (resultDto.LastUpdatedTimestamp.HasValue)
                    {
                        dto.LastUpdatedTimestamp = LastUpdatedTimestamp = resultDto.LastUpdatedTimestamp;
                    }

                    return (await _dataServices.UpdateAsync(dto)).IntResultToBool();
                }
            }

            return false;
        }

        /// <summary>
        /// The default POST endpoint is the model type name. For example, a model class Order posts
        /// to /Order and, with Id 42, puts to /Order/42.
        /// </summary>
        protected virtual string GetPostUrl()
        {
            var name = typeof(T).Name;

            return $"/{name}";
        }

        protected virtual string GetPutUrl(string id)
        {
            var name = typeof(T).Name;

            return $"/{name}/{id}";
        }

        /// <summary>
        /// Prefers the model's Id and falls back to LocalId only when Id is null or empty and
        /// LocalId is positive. With neither it returns null, so SaveAsync inserts a new row.
        /// </summary>
        protected virtual async Task<TDto> FindExistingAsync(TDto dto)
        {
            TDto existing = null;

            if (!string.IsNullOrEmpty(Id))
            {
                existing = await _dataServices.GetAsync<TDto>(Id, null, true);
            }
            else if (LocalId > 0)
            {
                existing = await _dataServices.GetAsync<TDto>(null, LocalId, true);
            }

            return existing;
        }

        public virtual bool HasChangedFrom(TDto existingDto)
        {
            return true;
        }

        /// <summary>
        /// Compares only the six base fields of Dto with existingDto, not the current properties,
        /// so property changes made after loading are not seen. Dto must have been set, or this
        /// throws.
        /// </summary>
        public virtual bool BaseFieldsHaveChangedFrom(TDto existingDto)
        {
            if (Dto.Id == existingDto.Id &&
                Dto.LastUpdatedUserId == existingDto.LastUpdatedUserId &&
                Dto.LastUpdatedTimestamp == existingDto.LastUpdatedTimestamp &&
                Dto.LocalUpdatedTimestamp == existingDto.LocalUpdatedTimestamp &&
                Dto.Deleted == existingDto.Deleted &&
                Dto.Pending == existingDto.Pending)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Snapshots base and mapped properties into a fresh DTO; children are not included.
        /// </summary>
        public virtual void CopyPropertyValues()
        {
            _savedPropertyValues = new TDto();
            ToDtoBaseFields(_savedPropertyValues);
            ToDtoMapping(_savedPropertyValues);
        }

        public virtual void RestorePropertyValues()
        {
            if (_savedPropertyValues == null)
            {
                return;
            }

            FromDtoBaseFields(_savedPropertyValues);
            FromDtoMapping(_savedPropertyValues);
        }

        protected virtual async Task<bool> SaveChildrenAsync(bool syncToServer)
        {
            if (_persistenceSettings.DebugDetailMode)
            {
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||Calling {GetType()} |{LogHelpers.GetMethodName("SaveChildrenAsync")}| for model: |{typeof(T)}|, Id: |{(Dto == null ? "" : Dto.Id)}");
            }

            return true;
        }

        /// <summary>
        /// Deletion is a soft delete: the Deleted flag is set, children are handled first, and then
        /// the flag is saved and synced by default. The result of DeleteChildrenAsync is not
        /// checked.
        /// </summary>
        public virtual async Task<bool> DeleteAsync(bool syncToServer = true)
        {
            Deleted = true;

            await DeleteChildrenAsync(syncToServer);

            var result = await SaveAsync(syncToServer);

            return result;
        }

        protected virtual async Task<bool> DeleteChildrenAsync(bool syncToServer)
        {
            return true;
        }

        public virtual async Task FromDtoAsync(object obj, bool getChildren = false)
        {
            // Any object that is not a TDto becomes null here, and FromDtoBaseFields then throws
            // when it reads the null value.
            TDto dto = obj as TDto;

            await PrivateFromDtoAsync(dto, getChildren);
        }

        private async Task PrivateFromDtoAsync(TDto dto, bool getChildren = false)
        {
            if (_persistenceSettings.DebugDetailMode)
            {
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||Calling {GetType()} |{LogHelpers.GetMethodName("PrivateFromDtoAsync")}| for model: |{typeof(T)}|, Id: |{(dto == null ? "" : dto.Id)}|, LocalId: |{(dto == null ? 0 : dto.LocalId)}");
            }

            var DebugStart = DateTime.Now;

            Dto = dto;

            // Base fields and subclass mapping run before the child hooks, so those hooks see Id
            // and LocalId already set.
            FromDtoBaseFields(Dto);

            FromDtoMapping(dto);

            await GetChildrenFromDtoAsync(dto);

            // getChildren chooses between loading children from the database and loading only the
            // non-child related data.
            if (getChildren)
            {
                if (_persistenceSettings.DebugDetailMode)
                {
                    Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||Calling {GetType()} |{LogHelpers.GetMethodName("PrivateFromDtoAsync")}| for model: |{typeof(T)}|, Id: |{(dto == null ? "" : dto.Id)}|, LocalId: |{(dto == null ? 0 : dto.LocalId)}");
                }

                await GetChildrenFromDatabaseAsync(dto);
            }
            else
            {
                await GetNonChildrenFromDatabase(dto);
            }

            if (_persistenceSettings.DebugDetailMode)
            {
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}||End Calling {GetType()} |{LogHelpers.GetMethodName("PrivateFromDtoAsync")}| for model: |{typeof(T)}|, Id: |{(dto == null ? "" : dto.Id)}|, LocalId: |{(dto == null ? 0 : dto.LocalId)}|, Delay: |{(DateTime.Now.Subtract(DebugStart).TotalMilliseconds)}");
            }
        }

        private void FromDtoBaseFields(object obj)
        {
            TDto dto = obj as TDto;

            LocalId = dto.LocalId;
            Id = dto.Id;
            LastUpdatedUserId = dto.LastUpdatedUserId;
            LastUpdatedTimestamp = dto.LastUpdatedTimestamp;
            LocalUpdatedTimestamp = dto.LocalUpdatedTimestamp;
            Deleted = dto.Deleted;
            Pending = dto.Pending;
        }

        protected virtual void FromDtoMapping(TDto dto)
        {
        }

        protected virtual async Task<bool> GetChildrenFromDtoAsync(TDto dto)
        {
            return true;
        }

        protected virtual void ToDtoMappingForUpdateFromServer(TDto dto)
        {
        }

        protected virtual void ToDtoMappingForInsertFromServer(TDto dto)
        {
        }

        protected virtual async Task<bool> GetChildrenFromDatabaseAsync(TDto dto)
        {
            return true;
        }

        protected virtual async Task GetNonChildrenFromDatabase(TDto dto, bool getChildren = false)
        {

        }

        /// <summary>
        /// Builds a new DTO from the base fields and the subclass mapping. Child mapping is added
        /// only when setChildren is true, which is the default.
        /// </summary>
        public virtual async Task<TDto> ToDtoAsync(bool setChildren = true)
        {
            TDto dto = new TDto();

            ToDtoBaseFields(dto);

            ToDtoMapping(dto);

            if (setChildren)
            {
                await ToDtoChildrenMappingAsync(dto);
            }

            return dto;
        }

        private void ToDtoBaseFields(TDto dto)
        {
            dto.LocalId = LocalId;
            dto.Id = Id;
            dto.LastUpdatedUserId = LastUpdatedUserId;
            dto.LastUpdatedTimestamp = LastUpdatedTimestamp;
            dto.LocalUpdatedTimestamp = LocalUpdatedTimestamp;
            dto.Deleted = Deleted;
            dto.Pending = Pending;
        }

        protected virtual void ToDtoMapping(TDto dto)
        {
        }

        protected virtual void ToDtoMappingForUpdate(TDto dto)
        {
        }

        protected virtual void ToDtoMappingForInsert(TDto dto)
        {
        }

        protected virtual async Task<bool> ToDtoChildrenMappingAsync(TDto dto)
        {
            return true;
        }

        /// <summary>
        /// Returning true makes SaveAsync refresh an existing record from storage instead of
        /// updating it.
        /// </summary>
        public virtual bool IsIdOnly()
        {
            return false;
        }

        public virtual void ClearChildrenCache(Type childrenType)
        {
        }

        // NB dispose pattern based on https://docs.microsoft.com/en-us/dotnet/standard/garbage-collection/implementing-dispose

        #region IDisposable Support
        // This code added to correctly implement the disposable pattern.
        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes repeated Dispose calls do nothing after the first.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Cleanup instance managed resources
                    DisposeManagedResources();
                }

                DisposeUnmanagedResources();

                disposedValue = true;
            }
        }

        // Cleanup instance managed resources
        // eg _myManagedInstance?.Dispose();
        //    _myManagedInstance = null;
        protected virtual void DisposeManagedResources()
        {
        }

        // Cleanup instance unmanaged resources
        // eg IntPtr
        protected virtual void DisposeUnmanagedResources()
        {
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
