/*
 * Asks the server, through the resolved REST services, whether the app needs an update and returns
 * the answer as an AppUpdateResponse. Its dependencies come from the shared
 * PersistenceRegistration container, so RegisterTypes must have run before the service is built.
 * IsUpdateRequired starts from a no-update default and skips the network when update checks are
 * off in settings. Otherwise it blocks the caller until a GET to the AppUpdates controller
 * finishes, and only a success status replaces the default.
 */
using PersistenceFramework;
using Prism.Ioc;
using System;
using System.Threading.Tasks;

namespace PersistenceFramework
{
    public class AppUpdateResponse
    {
        public AppUpdateResponse()
        {
        }

        public AppUpdateRequiredType AppUpdateRequiredType { get; set; }
        public string ReasonForUpgrade { get; set; }
    }

    public class AppUpdateService : IAppUpdateService
    {
        protected readonly IRestServices _restServices;
        protected readonly IContainerProvider _iocContainer;
        protected readonly IPersistenceSettings _persistenceSettings;

        private static string LastVersionKey = "LastVersionChecked";

        public AppUpdateService()
        {
            // The container is read from PersistenceRegistration.Current, so it must already be
            // set or the Resolve calls fail on a null container.
            _iocContainer = PersistenceRegistration.Current.IocContainer;
            _restServices = _iocContainer.Resolve<IRestServices>();
            _persistenceSettings = _iocContainer.Resolve<IPersistenceSettings>();
        }

        public AppUpdateResponse IsUpdateRequired()
        {
            AppUpdateResponse result = new AppUpdateResponse
            {
                AppUpdateRequiredType = AppUpdateRequiredType.NoUpdateRequired,
                ReasonForUpgrade = ""
            };

            if (!_persistenceSettings.CheckForAppUpdates)
            {
                return result;
            }

            // The async request runs on a thread-pool task and Wait blocks this synchronous
            // method, so the caller's thread waits for the whole round trip.
            Task.Run(async () =>
            {
                // Any exception, including a failed connection, is discarded, and the no-update
                // default is returned.
                try
                {
                    var controller = "AppUpdates";

                    var response = await _restServices.MakeRequestAsync<AppUpdateResponse>(controller, HttpMethodExtended.Get);

                    // A non-success status keeps the default response with an empty reason.
                    if (response.HttpResponseMessage.IsSuccessStatusCode)
                    {
                        result = response.Result;
                    }
                }
                catch
                {
                }
            }).Wait();

            return result;
        }
    }
}
