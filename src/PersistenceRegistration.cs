/*
 * Holds app-wide persistence configuration in one lazily created instance: the IoC container, the
 * database table delegates, the HTTP header delegates and a log-data delegate. RegisterTypes
 * stores the container, reads the persistence settings and registers the data, REST and
 * reachability services as singletons, and other classes then resolve their dependencies through
 * Current.IocContainer. RegisterDelegates fills each omitted optional delegate with a method that
 * does nothing, so callers can invoke them without null checks. Start, Sleep and Resume forward
 * app lifecycle events to logging and, when enabled, to the live page view models. Sleep and
 * Resume read the settings captured by RegisterTypes, so it must have run first.
 */
using System.Net.Http;
using SQLite;
using Prism.Ioc;

namespace PersistenceFramework
{
    public class PersistenceRegistration
    {
        public delegate void DatabaseDelegate(SQLiteConnection connection);
        public delegate void HttpAuthHeaderDelegate(HttpClient httpClient);
        public delegate void HttpHeaderDelegate(HttpClient httpClient, HttpMethodExtended method);
        public delegate object LogApplicationDataDelegate(object data);

        private static PersistenceRegistration _current;

        /// <summary>
        /// Set by RegisterTypes. It stays null until then, and ActualSleep and ActualResume
        /// dereference it.
        /// </summary>
        private static IPersistenceSettings _persistenceSettings;

        /// <summary>
        /// Created on first access; the private constructor makes this property the only way to get
        /// an instance.
        /// </summary>
        public static PersistenceRegistration Current
        {
            get
            {
                if (_current == null)
                {
                    _current = new PersistenceRegistration();
                }

                return _current;
            }
        }

        public IContainerProvider IocContainer { get; set; }

        public DatabaseDelegate CreateTables { get; set; }
        public DatabaseDelegate DropTables { get; set; }
        public DatabaseDelegate TestDataSetup { get; set; }

        public HttpAuthHeaderDelegate SetLoginHttpHeaders { get; set; }
        public HttpHeaderDelegate SetHttpHeaders { get; set; }

        public LogApplicationDataDelegate ConfigureApplicationLogData { get; set; }

        private PersistenceRegistration() { }
        public static void RegisterTypes(IContainerRegistry containerRegistry, IContainerProvider container)
        {
            // The container is stored before settings are resolved from it, so the provider passed
            // in must already be able to resolve IPersistenceSettings.
            Current.IocContainer = container;

            _persistenceSettings = container.Resolve<IPersistenceSettings>();

            containerRegistry.RegisterSingleton<IDataServices, DataServices>();
            containerRegistry.RegisterSingleton<IRestServices, RestServices>();
            containerRegistry.RegisterSingleton<IReachability, Reachability>();
        }

        /// <summary>
        /// The table create and drop delegates are stored exactly as given, even when null. Each
        /// other delegate, when omitted, is replaced by a private method that does nothing, or in
        /// the case of the log delegate, returns null.
        /// </summary>
        public static void RegisterDelegates(
            DatabaseDelegate createTables,
            DatabaseDelegate dropTables,
            HttpAuthHeaderDelegate setLoginHttpHeaders = null,
            DatabaseDelegate testDataSetup = null,
            LogApplicationDataDelegate configureApplicationLogData = null,
            HttpHeaderDelegate setHttpHeaders = null)
        {
            Current.CreateTables = createTables;
            Current.DropTables = dropTables;

            if (setLoginHttpHeaders != null)
            {
                Current.SetLoginHttpHeaders = setLoginHttpHeaders;
            }
            else
            {
                Current.SetLoginHttpHeaders = new HttpAuthHeaderDelegate(EmptySetAuthHttpHeaders);
            }

            if (setHttpHeaders != null)
            {
                Current.SetHttpHeaders = setHttpHeaders;
            }
            else
            {
                Current.SetHttpHeaders = new HttpHeaderDelegate(EmptySetHttpHeaders);
            }

            if (testDataSetup != null)
            {
                Current.TestDataSetup = testDataSetup;
            }
            else
            {
                Current.TestDataSetup = new DatabaseDelegate(EmptyTestDataSetup);
            }

            if (configureApplicationLogData != null)
            {
                Current.ConfigureApplicationLogData = configureApplicationLogData;
            }
            else
            {
                Current.ConfigureApplicationLogData = new LogApplicationDataDelegate(EmptyApplicationLogDelegate);
            }
        }

        public static void Start()
        {
            Current.ActualStart();
        }

        private void ActualStart()
        {
            LogServices.LogNavigationEvent("App Start", false);

            LogServices.LogDeviceInfo();
        }

        public static void Sleep()
        {
            Current.ActualSleep();
        }

        private void ActualSleep()
        {
            // Sleep and resume navigation events are logged only when LogLevel is above 1.
            if (_persistenceSettings.LogLevel > 1)
            {
                LogServices.LogNavigationEvent("App OnSleep", false);
            }

            if (_persistenceSettings.SleepAndResumeViewModelEnabled)
            {
                // Each current page view model is told, in list order, that the app is going to
                // sleep.
                BasePageViewModel.CurrentViewModels.ForEach(x => x.OnSleep());
            }
        }

        public static void Resume()
        {
            Current.ActualResume();
        }

        private void ActualResume()
        {
            if (_persistenceSettings.LogLevel > 1)
            {
                LogServices.LogNavigationEvent("App OnResume", false);
            }

            if (_persistenceSettings.SleepAndResumeViewModelEnabled)
            {
                BasePageViewModel.CurrentViewModels.ForEach(x => x.OnResume());
            }
        }

        /// <summary>
        /// Each empty method matches its delegate's signature and does nothing, so an omitted
        /// delegate can still be invoked.
        /// </summary>
        private static void EmptyTestDataSetup(SQLiteConnection connection = null)
        {
        }

        private static void EmptySetAuthHttpHeaders(HttpClient httpClient)
        {
        }

        private static void EmptySetHttpHeaders(HttpClient httpClient, HttpMethodExtended method = HttpMethodExtended.Get)
        {
        }

        private static object EmptyApplicationLogDelegate(object data = null)
        {
            return null;
        }

    }
}
