/*
 * Gives every test class one shared setup: a server on a loopback port, a database file and a
 * files folder in the temp directory, a container with the library's registrations, and settings a
 * test may change freely. Start builds the container and registers the table create, drop and seed
 * delegates once per process. On every call it then copies the defaults of a fresh TestSettings
 * back into the shared instance, clears recorded alerts and restores network access. The helpers
 * poll for work the library does in the background and read the stored log entries back as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using PersistenceFramework.Stubs.RestServer;
using Prism.Ioc;
using Prism.Services;
using SQLite;
using Xamarin.Essentials;

// The library's statics (registration, connections, LogServices) live per process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PersistenceFramework.Tests
{
    /// <summary>
    /// The app's part: one registration, one database file and one server stand-in for the
    /// whole test run. Start() runs before every test and puts the settings back to these
    /// defaults.
    /// </summary>
    public static class TestApp
    {
        /// <summary>
        /// The customer inserted by the test-data delegate.
        /// </summary>
        public const string SeedId = "seed-customer";
        /// <summary>
        /// A new file name per run, so no database from an earlier run is reused.
        /// </summary>
        public static readonly string DatabasePath = Path.Combine(Path.GetTempPath(), $"pf-tests-{Guid.NewGuid()}.db3");
        /// <summary>
        /// Created when the class is initialised and served by Server under files/.
        /// </summary>
        public static readonly string FilesFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"pf-files-{Guid.NewGuid()}")).FullName;
        /// <summary>
        /// Port 0 picks a free port; the array holds the one credential pair the server accepts.
        /// </summary>
        public static readonly RestServerStandIn Server = new RestServerStandIn(0, new[] { "ann:secret" }, FilesFolder);
        public static readonly TestSettings Settings = new TestSettings();
        public static readonly RecordingDialogs Dialogs = new RecordingDialogs();
        /// <summary>
        /// Null until the first Start; once set, it marks the one-time setup as done.
        /// </summary>
        private static AppContainer _container;

        public static void Start()
        {
            // The lock keeps concurrent first calls from setting everything up twice.
            lock (Settings)
            {
                if (_container == null)
                {
                    Server.Start();
                    _container = new AppContainer();
                    _container.RegisterInstance<IPersistenceSettings>(Settings);
                    _container.RegisterInstance<IPageDialogService>(Dialogs);
                    // Hands the library delegates that create the tables, drop them, insert the
                    // seed customer and wrap log data as { Shaped = data }.
                    PersistenceRegistration.RegisterDelegates(
                        connection =>
                        {
                            DataServices.CreateTable<CustomerDto>(connection);
                            DataServices.CreateTable<OrderDto>(connection);
                            // Note, which has no primary key, is created with SQLite's own
                            // CreateTable, unlike the two DTO tables.
                            connection.CreateTable<Note>();
                        },
                        connection =>
                        {
                            connection.DropTable<CustomerDto>();
                            connection.DropTable<OrderDto>();
                            connection.DropTable<Note>();
                        },
                        testDataSetup: connection => connection.Insert(new CustomerDto { Id = SeedId, Name = "Seed" }),
                        configureApplicationLogData: data => new { Shaped = data });
                    PersistenceRegistration.RegisterTypes(_container, _container);
                }
                // Copies each property from a fresh TestSettings, so a value a test changed, such
                // as LogLevel 4 or a CannedServer's BaseApiUrl, is back to its default (2, the
                // shared server) before the next test; a new instance per property also gives list
                // properties a fresh value.
                foreach (var property in typeof(TestSettings).GetProperties())
                {
                    property.SetValue(Settings, property.GetValue(new TestSettings()));
                }
                Dialogs.Alerts.Clear();
                // Some tests turn the network off; this turns it back on.
                Connectivity.NetworkAccess = NetworkAccess.Internet;
            }
        }

        public static T Resolve<T>()
        {
            return _container.Resolve<T>();
        }

        /// <summary>
        /// Resolved on each access, so Start must have built the container first.
        /// </summary>
        public static IDataServices Data => Resolve<IDataServices>();

        public static IRestServices Rest => Resolve<IRestServices>();

        /// <summary>
        /// Polls until the condition holds, for work the library runs in the background.
        /// </summary>
        public static async Task<bool> WaitFor(Func<Task<bool>> condition, int timeoutMs = 10000)
        {
            // Counts only the 50 ms delays, not time spent in the condition: the default 10000
            // gives up to 200 polls, then one last check.
            for (var waited = 0; waited < timeoutMs; waited += 50)
            {
                if (await condition())
                {
                    return true;
                }
                await Task.Delay(50);
            }
            // The last check counts a condition that became true during the final delay.
            return await condition();
        }

        /// <summary>
        /// The JSON texts of the stored log entries (kept in LogDto as Base64).
        /// </summary>
        public static async Task<List<string>> LoggedTexts()
        {
            var logs = await Data.GetAllAsync<LogDto>();
            // Entries without text are skipped; the rest are Base64-decoded and read as UTF-8.
            return logs.Where(l => l.JsonTextAsBase64 != null)
                .Select(l => Encoding.UTF8.GetString(Convert.FromBase64String(l.JsonTextAsBase64))).ToList();
        }

        public static Task<bool> Logged(string text)
        {
            // Waits up to the default 10 s for any entry containing the text.
            return WaitFor(async () => (await LoggedTexts()).Any(t => t.Contains(text)));
        }

        /// <summary>
        /// NoInlining keeps the disposable in this method's own frame, so no local in LoggedTwice
        /// still holds it when the collector runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void TimeEmptySpan(Func<IDisposable> track)
        {
            using (track())
            {
            }
        }

        /// <summary>
        /// Times an empty span, lets the collector finalise its handle, and tells whether the
        /// span's elapsed time was logged more than once.
        /// </summary>
        public static async Task<bool> LoggedTwice(Func<IDisposable> track, string tracked)
        {
            // Disposing logs the span once; collecting and running finalisers then shows whether
            // the finaliser logs it again.
            TimeEmptySpan(track);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            var text = $"\"ThingBeingTracked\":\"{tracked}\"";
            // With a 1 s budget, a false answer costs a full second of polling.
            return await WaitFor(async () => (await LoggedTexts()).Count(t => t.Contains(text)) > 1, 1000);
        }
    }

    public class TestSettings : IPersistenceSettings
    {
        public bool DebugMode { get; set; }
        public bool DebugBypassConnectivityTest { get; set; }
        public bool DebugDetailMode { get; set; }
        public AuthType AuthType { get; set; } = AuthType.Basic;
        public string SessionId { get; set; } = "session";
        public string UserId { get; set; } = "1";
        public string Username { get; set; } = "ann";
        /// <summary>
        /// Points at the shared server; tests that use another server overwrite it, and Start
        /// resets it.
        /// </summary>
        public string BaseApiUrl { get; set; } = TestApp.Server.BaseUrl;
        public bool HasDataSynced { get; set; }
        public bool AlwaysCheckSyncServer { get; set; }
        public List<Type> SyncServerExceptions { get; set; }
        public string OAuthToken { get; set; } = "token";
        public TimeSpan DefaultHttpTimeout { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan DefaultIsInSyncTime { get; set; } = TimeSpan.Zero;
        public int LogLevel { get; set; } = 2;
        public bool ShortenGuids { get; set; }
        public bool RunServerSyncProcessing { get; set; } = true;
        public bool AutoSyncOnReconnect { get; set; }
        /// <summary>
        /// 600000 ms is ten minutes, so no periodic resync falls inside a test.
        /// </summary>
        public int ServerSyncPeriodicityMs { get; set; } = 600000;
        /// <summary>
        /// 10 ms lets the first sync start almost at once after StartServerSyncing.
        /// </summary>
        public int ServerSyncDelayMs { get; set; } = 10;
        public int DontResyncWithinMs { get; set; }
        public string AppCenterIosKey { get; set; }
        public string AppCenterAndroidKey { get; set; }
        public bool TrackEventsTurnedOn { get; set; } = true;
        public bool IdsAreGUIDs { get; set; } = true;
        public bool ErrorMessagesAsDialogs { get; set; }
        /// <summary>
        /// The per-run database file from TestApp.
        /// </summary>
        public string DatabaseName { get; set; } = TestApp.DatabasePath;
        public int CurrentDbVersion { get; set; } = 1;
        public string DatabaseEncryptionPassword { get; set; }
        public string DatabaseEncryptionLicence { get; set; }
        public string SessionHeaderKey { get; set; } = "X-Session-Id";
        /// <summary>
        /// The header keys come from the server class, so the client reads the same names the
        /// server writes.
        /// </summary>
        public string ProcessedDateHeaderKey { get; set; } = RestServerStandIn.ProcessedDateHeaderKey;
        public string APIVersionHeaderKey { get; set; } = RestServerStandIn.APIVersionHeaderKey;
        public string LastChangedDateKey { get; set; } = RestServerStandIn.LastChangedDateKey;
        public string LogLevelHeaderKey { get; set; } = RestServerStandIn.LogLevelHeaderKey;
        public bool CheckForJailbreak { get; set; } = true;
        public bool SleepAndResumeViewModelEnabled { get; set; } = true;
        public List<string> ValidAPIEndpoints { get; set; }
        public bool CheckForAppUpdates { get; set; } = true;
    }

    /// <summary>
    /// Records each alert and answers questions with Accept.
    /// </summary>
    public class RecordingDialogs : IPageDialogService
    {
        /// <summary>
        /// Cleared by TestApp.Start before each test.
        /// </summary>
        public List<string> Alerts { get; } = new List<string>();

        /// <summary>
        /// The answer returned to every two-button alert.
        /// </summary>
        public bool Accept { get; set; } = true;

        public Task DisplayAlertAsync(string title, string message, string cancelButton)
        {
            // Stored as title|message so a test can match both parts in one string.
            Alerts.Add($"{title}|{message}");
            return Task.CompletedTask;
        }

        public Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton)
        {
            Alerts.Add($"{title}|{message}");
            return Task.FromResult(Accept);
        }
    }

    public class CustomerDto : BaseDto
    {
        public string Name { get; set; }
        public string UserId { get; set; }
    }

    public class OrderDto : BaseDto
    {
        public string CustomerId { get; set; }
        public int CustomerLocalId { get; set; }
        public double Total { get; set; }
    }

    /// <summary>
    /// A table without a primary key.
    /// </summary>
    public class Note
    {
        public string Text { get; set; }
    }

    public class Customer : BaseModel<Customer, CustomerDto>
    {
        public string Name { get; set; }
        public string UserId { get; set; }

        /// <summary>
        /// Copies only the fields Customer adds; a new property must be added here and in
        /// ToDtoMapping, or these mappings will not carry it between model and DTO.
        /// </summary>
        protected override void FromDtoMapping(CustomerDto dto)
        {
            Name = dto.Name;
            UserId = dto.UserId;
        }

        protected override void ToDtoMapping(CustomerDto dto)
        {
            dto.Name = Name;
            dto.UserId = UserId;
        }
    }

    public class Order : BaseModel<Order, OrderDto>
    {
        public string CustomerId { get; set; }
        public int CustomerLocalId { get; set; }
        public double Total { get; set; }

        /// <summary>
        /// Copies the customer link and total; CustomerId is the column the parent pull is later
        /// queried by.
        /// </summary>
        protected override void FromDtoMapping(OrderDto dto)
        {
            CustomerId = dto.CustomerId;
            CustomerLocalId = dto.CustomerLocalId;
            Total = dto.Total;
        }

        protected override void ToDtoMapping(OrderDto dto)
        {
            dto.CustomerId = CustomerId;
            dto.CustomerLocalId = CustomerLocalId;
            dto.Total = Total;
        }
    }

    public class CustomerServices : BaseModelServices<Customer, CustomerDto>
    {
    }

    public class OrderServices : BaseModelServices<Order, OrderDto>
    {
        public override bool HasChildren()
        {
            return false;
        }
    }
}
