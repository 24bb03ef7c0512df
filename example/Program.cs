/*
 * Drives the library end to end against the REST server whose base URL is args[0]. Main first
 * builds the container, passing the same settings object it keeps editing, and registers the note
 * table's create and drop delegates before RegisterTypes and Start. It then logs in with Basic
 * credentials and copies the session into those settings. Next it saves two notes, runs
 * NoteSyncService until SyncComplete fires, lists the stored notes, sends the pending logs, checks
 * for an update and plays sleep and resume. It returns 1 when the login, the sync or the device id
 * check fails, and 0 after deleting the run's database file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Prism.Ioc;
using Prism.Services;

namespace PersistenceFramework.Example
{
    /// <summary>
    /// Does what a Xamarin.Forms app does with the library: registers, logs in, saves records
    /// and syncs them with its server, logs, checks for updates, sleeps and resumes.
    /// Run: example/run.sh (or dotnet run --project example -- BASE_API_URL).
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // With no argument, args[0] throws IndexOutOfRangeException before anything is
            // registered.
            var settings = new ExampleSettings { BaseApiUrl = args[0] };
            var container = new AppContainer();
            container.RegisterInstance<IPersistenceSettings>(settings);
            container.RegisterInstance<IPageDialogService>(new PageDialogService());
            // The first delegate creates the NoteDto table on a connection and the second drops
            // it, so Note records have a table of their own.
            PersistenceRegistration.RegisterDelegates(
                connection => DataServices.CreateTable<NoteDto>(connection),
                connection => connection.DropTable<NoteDto>());
            PersistenceRegistration.RegisterTypes(container, container);
            await DeviceId.GetAsync();
            PersistenceRegistration.Start();
            Console.WriteLine($"Start: database version {container.Resolve<IDataServices>().GetDatabaseVersion()}");

            // Sends "demo:demo" as Basic credentials; on a refused login Result stays null, which
            // the check below turns into exit code 1.
            var login = await container.Resolve<IRestServices>().MakeAuthRequestAsync<Session>("login", "demo:demo", AuthType.Basic);
            Console.WriteLine($"Login: {(int)login.HttpResponseMessage.StatusCode}, user {login.Result?.UserId}");
            if (login.Result == null)
            {
                return 1;
            }
            // The settings object is the instance registered for IPersistenceSettings, so anything
            // resolving it afterwards sees this session id and user id.
            settings.SessionId = login.Result.SessionId;
            settings.UserId = login.Result.UserId;

            foreach (var text in new[] { "Buy milk", "Call Ann" })
            {
                var note = new Note { Text = text };
                // Prints what SaveAsync returns together with the Id the note holds after saving.
                Console.WriteLine($"Save '{text}': {await note.SaveAsync(syncToServer: true)}, id {note.Id}");
            }

            var sync = new NoteSyncService();
            var completed = new TaskCompletionSource<bool>();
            // TrySetResult rather than SetResult, because the service can raise SyncComplete again
            // after the first pass and a second SetResult would throw.
            sync.SyncComplete += () => completed.TrySetResult(true);
            sync.StartServerSyncing();
            // synced is true only when SyncComplete fires within 20000 ms; if the delay task
            // finishes first, WhenAny returns it and the comparison is false.
            var synced = await Task.WhenAny(completed.Task, Task.Delay(20000)) == completed.Task;
            // Stopped before synced is checked, so the service is stopped on both paths.
            sync.StopServerSyncing();
            Console.WriteLine($"Sync complete: {synced}");
            if (!synced)
            {
                return 1;
            }

            using (var notes = new NoteServices())
            {
                foreach (var note in await notes.GetAllAsync())
                {
                    Console.WriteLine($"Note '{note.Text}': pending {note.Pending}, server time {note.LastUpdatedTimestamp:u}");
                }
            }

            LogServices.LogAction(nameof(Program), nameof(Main), "Listed the notes");
            await Task.Delay(500);
            var dataServices = container.Resolve<IDataServices>();
            // Counts the LogDto rows still marked pending, so the line below can show how many
            // SyncPending cleared.
            var pending = (await dataServices.GetAllPendingAsync<LogDto>()).Count;
            await LogServices.SyncPending();
            Console.WriteLine($"Logs sent: {pending} pending before, {(await dataServices.GetAllPendingAsync<LogDto>()).Count} after");
            // Reads the server's whole log and counts distinct DeviceId values; three records
            // sharing one id give 1 and pass, while an empty log gives 0 and fails like two ids.
            var deviceIds = (await container.Resolve<IRestServices>().MakeRequestAsync<List<LogDto>>("log", HttpMethodExtended.Get)).Result.Select(l => l.DeviceId).Distinct().Count();
            Console.WriteLine($"Device ids in the server's log: {deviceIds}");
            if (deviceIds != 1)
            {
                return 1;
            }

            // Called synchronously; only its AppUpdateRequiredType is printed, and the run does
            // not depend on it.
            var update = new AppUpdateService().IsUpdateRequired();
            Console.WriteLine($"Update required: {update.AppUpdateRequiredType}");

            PersistenceRegistration.Sleep();
            PersistenceRegistration.Resume();
            Console.WriteLine("Sleep and resume: logged");

            // DatabaseName is a new temp path for each settings instance, so this removes only the
            // file this run created.
            File.Delete(settings.DatabaseName);
            return 0;
        }
    }

    public class Session
    {
        public string SessionId { get; set; }
        public string UserId { get; set; }
    }

    public class NoteDto : BaseDto
    {
        public string Text { get; set; }
    }

    public class Note : BaseModel<Note, NoteDto>
    {
        public string Text { get; set; }

        protected override void FromDtoMapping(NoteDto dto) => Text = dto.Text;

        protected override void ToDtoMapping(NoteDto dto) => dto.Text = Text;
    }

    public class NoteServices : BaseModelServices<Note, NoteDto>
    {
    }

    /// <summary>
    /// Pushes pending notes, then pulls the server's.
    /// </summary>
    public class NoteSyncService : SyncService
    {
        public override async Task DoSyncing()
        {
            using (var notes = new NoteServices())
            {
                await notes.SyncPendingAsync();
                await notes.GetAllHttpAsync();
            }
        }
    }

    /// <summary>
    /// Fixed answers for the library's settings. The processed-date, API-version, log-level and
    /// last-changed keys are the same strings as the constants RestServerStandIn uses.
    /// </summary>
    public class ExampleSettings : IPersistenceSettings
    {
        public bool DebugMode => false;
        public bool DebugBypassConnectivityTest => false;
        public bool DebugDetailMode => false;
        public AuthType AuthType => AuthType.Basic;
        public string SessionId { get; set; }
        public string UserId { get; set; }
        public string Username { get; set; } = "demo";
        public string BaseApiUrl { get; set; }
        public bool HasDataSynced { get; set; }
        public bool AlwaysCheckSyncServer => false;
        public List<Type> SyncServerExceptions => null;
        public string OAuthToken { get; set; }
        public TimeSpan DefaultHttpTimeout => TimeSpan.FromSeconds(10);
        public TimeSpan DefaultIsInSyncTime => TimeSpan.Zero;
        public int LogLevel { get; set; } = 2;
        public bool ShortenGuids { get; set; }
        public bool RunServerSyncProcessing => true;
        public bool AutoSyncOnReconnect => true;
        public int ServerSyncPeriodicityMs => 60000;
        public int ServerSyncDelayMs => 1000;
        public int DontResyncWithinMs => 5000;
        public string AppCenterIosKey => null;
        public string AppCenterAndroidKey => null;
        public bool TrackEventsTurnedOn => true;
        public bool IdsAreGUIDs => true;
        public bool ErrorMessagesAsDialogs => true;
        /// <summary>
        /// The "N" format writes the GUID as 32 hex digits without hyphens, giving a file name such
        /// as example-&lt;32 digits&gt;.db3 under the temp folder.
        /// </summary>
        public string DatabaseName { get; } = Path.Combine(Path.GetTempPath(), $"example-{Guid.NewGuid():N}.db3");
        public int CurrentDbVersion => 1;
        public string DatabaseEncryptionPassword => null;
        public string DatabaseEncryptionLicence => null;
        public string SessionHeaderKey => "X-Session-Id";
        public string ProcessedDateHeaderKey => "X-Processed-Date";
        public string APIVersionHeaderKey => "X-Api-Version";
        public string LastChangedDateKey => "changedSince";
        public string LogLevelHeaderKey => "X-Log-Level";
        public bool CheckForJailbreak => true;
        public bool SleepAndResumeViewModelEnabled => true;
        public List<string> ValidAPIEndpoints => null;
        public bool CheckForAppUpdates => true;
    }
}
