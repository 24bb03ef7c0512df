/*
 * Saves structured log messages to local storage as pending records on background tasks, then
 * uploads them to a "log" endpoint when a sync is requested. Static helpers build small message
 * structs and pass them to Log, which reads app, session, user and device details from the lazily
 * created Current instance. Log serializes each message to JSON, Base64-encodes the text, extra
 * info and stack trace, and saves the result through LogModel. SyncPendingAsync posts each pending
 * record and deletes it once the post succeeds. Failures counted while the network looks reachable
 * eventually stop all further syncing.
 */
using Newtonsoft.Json;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace PersistenceFramework
{
    /// <summary>
    /// Public members are static entry points, and the shared state behind them (settings, data
    /// services, cached device id, failure count) lives in one private instance reached through
    /// Current.
    /// </summary>
    public class LogServices
    {
        #region Public Structures

        /// <summary>
        /// Each message struct is serialized by Newtonsoft with jsonSettings, so its property names
        /// become the JSON keys and null string properties are left out of the payload.
        /// </summary>
        private struct LogNavigationMessage
        {
            public string ViewName { get; set; }
            public bool Exiting { get; set; }
        }
        public struct LogUICotrolActionMessage
        {
            public string ViewName { get; set; }
            public string UIElement { get; set; }
            public string Action { get; set; }
        }
        /// <summary>
        /// WhereInMethod is optional in LogAction; when it is null it is omitted from the JSON
        /// rather than written as null.
        /// </summary>
        public struct PageActionLogMessage
        {
            public string ClassName { get; set; }
            public string WhichMethod { get; set; }
            public string WhereInMethod { get; set; }
            public string Description { get; set; }
        }
        public struct LogElapsedTimeMessage
        {
            public string ThingBeingTracked { get; set; }
            public TimeSpan ElapsedTime { get; set; }
        }
        public struct LogCrashEventMessage
        {
            public string Type { get; set; }
            public string Message { get; set; }
        }
        public struct LogErrorMessage
        {
            public string Type { get; set; }
        }
        public struct LogDeviceInfoMessage
        {
            public string Manufacturer { get; set; }
            public string Model { get; set; }
            public string DeviceName { get; set; }
            public string OS { get; set; }
            public string Platform { get; set; }
            public string Idiom { get; set; }
            public string AppVersion { get; set; }
            public string AppName { get; set; }
            public double BatteryLevel { get; set; }
            public double CurrentMemoryUsage { get; set; }
        }
        /// <summary>
        /// ExtraInfo here is embedded inside the message JSON itself, unlike the extraInfo
        /// parameter of Log, which is stored in its own Base64 field.
        /// </summary>
        public struct OldLogMessage
        {
            public string Identifier { get; set; }
            public Dictionary<string, string> ExtraInfo { get; set; }
            public string InfoKey { get; set; }
            public string InfoValue { get; set; }
        }

        /// <summary>
        /// Measures wall-clock time from construction to Dispose and logs it as a
        /// LogElapsedTimeMessage, so callers normally wrap the timed work in a using block. If the
        /// handle is never disposed, the finalizer logs instead, and the elapsed time then runs
        /// until garbage collection.
        /// </summary>
        public class TimeTrackHandle : IDisposable
        {
            private string _infoKey;
            private DateTime _startDate;

            public TimeTrackHandle(string infoKey)
            {
                _infoKey = infoKey;
                _startDate = DateTime.Now;
            }

            ~TimeTrackHandle() => Dispose();

            public void Dispose()
            {
                var logMsg = new LogElapsedTimeMessage
                {
                    ThingBeingTracked = _infoKey,
                    ElapsedTime = DateTime.Now - _startDate
                };
                Log(null, logMsg);
                // Suppressing finalization after an explicit Dispose stops the finalizer from
                // logging the same interval a second time.
                GC.SuppressFinalize(this);
            }
        }

        #endregion

        #region Log Methods

        /// <summary>
        /// Returns at once and does all work on a thread-pool task, so callers never wait and never
        /// see an exception; failures are only written to the console. A non-null ObjectForJson
        /// replaces JsonText. For example, text "hi" becomes UTF-8 bytes 68 69 and is stored as
        /// "aGk=".
        /// </summary>
        public static void Log(string JsonText, object ObjectForJson = null, Dictionary<string, string> extraInfo = null, string stacktrace = null)
        {
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    //Check log level
                    if (Current.LogLevel < 1) return;

                    //String json text
                    var dto = new LogDto()
                    {
                        AppAbbrev = Current.ApplicationAbbreviation,
                        SessionId = string.IsNullOrWhiteSpace(Current.SessionId) ? null : Current.SessionId,
                        UserId = string.IsNullOrWhiteSpace(Current.UserId) ? null : Current.UserId
                    };

                    // Reading DeviceId can block on secure storage and throw. On a virtual device
                    // the id becomes "Emulator". On a real device it stays unset and the log is
                    // still saved.
                    try
                    {
                        dto.DeviceId = Current.DeviceId;
                    }
                    catch (Exception deviceIdEx)
                    {
                        if (DeviceInfo.DeviceType == DeviceType.Virtual)
                        {
                            Console.WriteLine("WARNING: Failed to get the device Id from secure storage on and emulator - continuing.  ... but to be safe check orrect entitlements are set. On iOS that 'Enable Keychain'.");
                            dto.DeviceId = "Emulator";
                        }
                        else
                            Console.WriteLine($"ERROR LogServices: Failed to get DeviceId - continuing. (Check 'Enable Keychain' entitlements set if on iOS).\n{deviceIdEx}");
                    }

                    // Marks the record as not yet uploaded, so it waits in local storage for
                    // SyncPendingAsync; the timestamp is UTC so records from devices in different
                    // time zones compare directly.
                    dto.Pending = true;
                    dto.LastUpdatedUserId = null;
                    dto.ClientTimestamp = DateTime.UtcNow;

                    if (ObjectForJson != null)
                        JsonText = JsonConvert.SerializeObject(ObjectForJson, jsonSettings);

                    // Null or empty text leaves JsonTextAsBase64 unset instead of storing an
                    // encoded empty string.
                    if (!string.IsNullOrEmpty(JsonText))
                    {
                        var textBytes = Encoding.UTF8.GetBytes(JsonText);
                        dto.JsonTextAsBase64 = Convert.ToBase64String(textBytes);
                    }

                    // Extra info is serialized separately, so it can be read without decoding the
                    // main message.
                    if (extraInfo != null)
                    {
                        var extraInfoAsJson = JsonConvert.SerializeObject(extraInfo, jsonSettings);
                        var jsonBytes = Encoding.UTF8.GetBytes(extraInfoAsJson);
                        dto.JsonExtraInfoBase64 = Convert.ToBase64String(jsonBytes);
                    }

                    if (stacktrace != null)
                    {
                        var stackTraceBytes = Encoding.UTF8.GetBytes(stacktrace);
                        dto.StackTraceAsBase64 = Convert.ToBase64String(stackTraceBytes);
                    }

                    //Save as a pending log
                    var log = new LogModel();
                    // The DTO is wrapped in a LogModel and persisted locally; nothing is sent over
                    // the network here.
                    await log.InitialiseAsync(dto, false);

                    await log.SaveAsync(false, false);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"ERROR LogServices: Log Failed - continuing.\n{ex}");
                }
            });
        }

        #endregion

        #region Optimised Log Methods

        public static void LogNavigationEvent(string pageName, bool exiting = false)
        {
            var log = new LogNavigationMessage()
            {
                ViewName = pageName,
                Exiting = exiting
            };

            Log(null, log);
        }

        public static void LogUICotrolAction(string viewName, string uiElement, string action)
        {
            var log = new LogUICotrolActionMessage()
            {
                ViewName = viewName,
                UIElement = uiElement,
                Action = action
            };

            Log(null, log);
        }

        public static void LogAction(string className, string whichMethod, string description, string whereInMethod = null)
        {
            var logMessage = new PageActionLogMessage()
            {
                ClassName = className,
                WhichMethod = whichMethod,
                Description = description,
                WhereInMethod = whereInMethod
            };
            Log(null, logMessage);
        }

        /// <summary>
        /// Log application data as per optional IPersistenceRegistration configuration.
        /// </summary>
        /// <param name="data">application data object to be logged.</param>
        public static void LogApplicationData(object data)
        {
            Current.RealLogApplicationData(data);
        }

        /// <summary>
        /// Takes the same path as LogApplicationData but forwards extraInfo, so the response object
        /// itself can be reshaped or dropped by ConfigureApplicationLogData.
        /// </summary>
        public static void LogHttpResponse(object response, Dictionary<string, string> extraInfo = null)
        {
            Current.RealLogApplicationData(response, extraInfo);
        }

        /// <summary>
        /// Memory is reported in MiB to four decimals: 52,428,800 bytes / 1024 / 1024 = 50.0.
        /// GetTotalMemory(false) reads the current managed heap size without forcing a collection.
        /// </summary>
        public static void LogDeviceInfo()
        {
            var log = new LogDeviceInfoMessage()
            {
                Manufacturer = DeviceInfo.Manufacturer,
                Model = DeviceInfo.Model,
                DeviceName = DeviceInfo.Name,
                OS = DeviceInfo.VersionString,
                Platform = DeviceInfo.Platform.ToString(),
                Idiom = DeviceInfo.Idiom.ToString(),
                AppVersion = AppVersionHelper.Build(VersionTracking.CurrentVersion, VersionTracking.CurrentBuild),
                AppName = AppInfo.Name,
                CurrentMemoryUsage = Math.Round(GC.GetTotalMemory(false) / 1024d / 1024d, 4)
            };

            Log(null, log);
        }


        /// <summary>
        /// The stack trace goes into its own Base64 field rather than the message JSON. With a null
        /// exception, or one with an empty message, the message is "Crashing" and no stack trace is
        /// stored.
        /// </summary>
        public static void LogCrashEvent(string crashType, Exception exception, Dictionary<string, string> extraInfo = null)
        {
            //The Exception may receive a message but we will check here to make sure.
            var message = "Crashing";
            if (exception != null && !string.IsNullOrEmpty(exception.Message))
                message = exception.Message;
            var log = new LogCrashEventMessage()
            {
                Type = crashType,
                Message = message
            };

            Log(null, log, extraInfo, exception?.StackTrace);
        }

        public static void LogError(string errorType, Dictionary<string, string> extraInfo = null)
        {
            var log = new LogErrorMessage()
            {
                Type = errorType
            };
            Log(null, log, extraInfo);
        }

        /// <summary>
        /// Timing starts when this returns, since the handle records DateTime.Now in its
        /// constructor.
        /// </summary>
        public static TimeTrackHandle TrackElapsedTime(string nameOfThingToTrack) => new TimeTrackHandle(nameOfThingToTrack);

        #endregion

        #region Old Methods

        public static void LogOldEventEvent(string identifier, Dictionary<string, string> extraInfo, string infoKey = "", string infoValue = "")
        {
            var log = new OldLogMessage()
            {
                Identifier = identifier,
                ExtraInfo = extraInfo,
                InfoKey = infoKey,
                InfoValue = infoValue
            };
            Log(null, log);
        }

        #endregion

        #region Sync Methods
        /// <summary>
        /// Save an event to the localDB to be synced to the server later
        /// </summary>
        /// <param name="data">The object to be logged</param>
        /// <param name="extraInfo">extra info about the object</param>
        void RealLogApplicationData(object data, Dictionary<string, string> extraInfo = null)
        {
            if (data == null || _persistenceSettings.LogLevel < 2)
                return;

            //Don't log the app specific data if no function has been supplied
            if (PersistenceRegistration.Current.ConfigureApplicationLogData == null)
            {
                Log(null, data, extraInfo);
                return;
            }

            var dataToLog = PersistenceRegistration.Current.ConfigureApplicationLogData(data);
            if (dataToLog != null)
                Log(null, dataToLog, extraInfo);
        }

        /// <summary>
        /// Syncs the all pending event logs to the server
        /// </summary>
        /// <returns></returns>
        public static async Task SyncPending()
        {
            await Current.SyncPendingAsync();
        }

        #endregion

        #region Properties

        #region Public

        /// <summary>
        /// Built from the uppercase ASCII letters of AppInfo.Name in order; for example "My Log
        /// App" gives "MLA", and a name with no capitals gives an empty string.
        /// </summary>
        public string ApplicationAbbreviation { get; private set; }

        #endregion

        #region private
        /// <summary>
        /// Cached after the first non-null fetch. While it stays null, every DeviceId read fetches
        /// it from storage again.
        /// </summary>
        string _deviceId;

        public string SessionId { get => _persistenceSettings.SessionId; }
        public string UserId { get => _persistenceSettings.UserId; }

        /// <summary>
        /// Gets the device id.
        /// The device id is taken from the secure storage.
        /// It is recommended to save the device id to the secure storage as soon as the application opens so that it can be used throughout the application.
        /// On iOS emulator requires that the application has set the correct entitlements that allow accesss to the iOS keychain.
        /// </summary>
        public string DeviceId {
            // Blocks the calling thread until the async fetch finishes. A failure surfaces from
            // Wait() as an AggregateException, which Log catches in its device-id handler.
            get
            {
                if (_deviceId == null)
                    Task.Run(async () => _deviceId = await PersistenceFramework.DeviceId.GetAsync()).Wait();

                return _deviceId;
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// SyncPendingAsync stops once FailedCount exceeds this, that is, after six counted
        /// failures. FailedCount lives on the singleton and nothing in this class resets it.
        /// </summary>
        private static int FailedCountMax = 5;
        protected readonly IDataServices _dataServices;
        protected readonly IContainerProvider _iocContainer;
        protected readonly IPersistenceSettings _persistenceSettings;
        protected readonly IReachability _reachability;
        int FailedCount;
        private TimerState batchTimer;
        private const int RunEveryMs = 10000; //10 seconds
        private const int StartAfterMs = 30000; //30 seconds
        private static LogServices _current;
        private static readonly object _currentLock = new object();
        /// <summary>
        /// Shared by every serialization in Log; NullValueHandling.Ignore keeps unset properties
        /// out of the payload, and MissingMemberHandling affects only deserialization.
        /// </summary>
        static JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        public int LogLevel { get => _persistenceSettings.LogLevel; }

        /// <summary>
        /// Created once, on first use, under a lock. The constructor resolves services from
        /// PersistenceRegistration's container, so registration must be finished before any log
        /// call.
        /// </summary>
        static LogServices Current{ get{ lock (_currentLock) { if (_current == null) _current = new LogServices(); return _current; } }}

        /// <summary>
        /// Private so the only instance comes from Current.
        /// PersistenceRegistration.Current.IocContainer must already be set, or the Resolve calls
        /// that follow cannot succeed.
        /// </summary>
        LogServices()
        {
            _iocContainer =  PersistenceRegistration.Current.IocContainer;
            _dataServices = _iocContainer.Resolve<IDataServices>();
            _persistenceSettings = _iocContainer.Resolve<IPersistenceSettings>();
            _reachability = _iocContainer.Resolve<IReachability>();
            ApplicationAbbreviation = string.Concat(Regex.Matches(AppInfo.Name, "[A-Z]").OfType<Match>().Select(match => match.Value));
        }


        /// <summary>
        /// Returns true when syncing is switched off by the failure count or nothing is pending.
        /// Otherwise it returns the result of the last record posted, so an earlier failure can be
        /// hidden by a later success. Failed records are kept for the next call, and the loop
        /// carries on after a failure.
        /// </summary>
        public async Task<bool> SyncPendingAsync()
        {
            if (FailedCount > FailedCountMax) return true;
            var pending = await _dataServices.GetAllPendingAsync<LogDto>();
            if (pending == null || pending.Count == 0) return true;

            var model = new LogModel();
            var result = true;
            foreach (var dto in pending)
            {
                // Blank user ids are stored as null before mapping; the one LogModel is reused for
                // every record and refilled from each DTO by FromDtoAsync.
                if (string.IsNullOrWhiteSpace(dto.LastUpdatedUserId))
                    dto.LastUpdatedUserId = null;
                await model.FromDtoAsync(dto, false);
                result = await model.PostPending(dto);
                if (!result)
                {
                    // A failure counts only when the reachability probe succeeds, so posts that
                    // fail while the device is offline never push syncing toward its stop limit.
                    if (_reachability.IsHostReachable("www.google.com"))
                        FailedCount += 1;
                }
                else
                    await _dataServices.DeleteAsync(dto);
            }
            return result;
        }

        /// <summary>
        /// Clearing batchTimer after cancelling and disposing makes a second call a no-op.
        /// </summary>
        private void StopMemoryLogging()
        {
            if (batchTimer != null && batchTimer.tmr != null)
            {
                batchTimer?.tmr?.Cancel();
                batchTimer?.tmr?.Dispose();
                batchTimer = null;
            }
        }

        public void Dispose()
        {
            StopMemoryLogging();
        }

        /// <summary>
        /// Maps stored LogDto records to and from the model used for saving and posting.
        /// ClientTimestamp corresponds to DeviceTimestamp. Pending and LastUpdatedUserId are not
        /// copied by either mapping.
        /// </summary>
        private class LogModel : BaseModel<LogModel, LogDto>
        {

            public LogModel() { }

            public string AppAbbrev { get; set; }
            public string SessionId { get; set; }
            public string DeviceId { get; set; }
            public string UserId { get; set; }
            public string JsonTextAsBase64 { get; set; }
            public string JsonExtraInfoBase64 { get; set; }
            public double MaxMemoryUsed { get; set; }
            public string StackTraceAsBase64 { get; set; }
            public DateTime DeviceTimestamp { get; set; }

            #region Mapping
            protected override void FromDtoMapping(LogDto dto)
            {
                AppAbbrev = dto.AppAbbrev;
                SessionId = dto.SessionId;
                UserId = dto.UserId;
                JsonTextAsBase64 = dto.JsonTextAsBase64;
                JsonExtraInfoBase64 = dto.JsonExtraInfoBase64;
                DeviceId = dto.DeviceId;
                MaxMemoryUsed = dto.MaxMemoryUsed;
                DeviceTimestamp = dto.ClientTimestamp;
                StackTraceAsBase64 = dto.StackTraceAsBase64;
            }

            protected override void ToDtoMapping(LogDto dto)
            {
                dto.AppAbbrev = AppAbbrev;
                dto.SessionId = SessionId;
                dto.UserId = UserId;
                dto.JsonTextAsBase64 = JsonTextAsBase64;
                dto.JsonExtraInfoBase64 = JsonExtraInfoBase64;
                dto.DeviceId = DeviceId;
                dto.MaxMemoryUsed = MaxMemoryUsed;
                dto.ClientTimestamp = DeviceTimestamp;
                dto.StackTraceAsBase64 = StackTraceAsBase64;
            }

            #endregion

            #region API
            /// <summary>
            /// The relative path that PostPending sends records to.
            /// </summary>
            protected override string GetPostUrl()
            {
                return "log";
            }
            #endregion
        }
    }
}
