using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prism.Ioc;
using Xamarin.Essentials;

namespace PersistenceFramework
{
    /// <summary>
    /// Base class for syncing services supporting offline-first.
    /// </summary>
    public abstract class SyncService : ISyncService
    {
        /// <summary>
        /// Gets local instance id. Used to identify separate concurrent instances of the same class.
        /// </summary>
        /// <value>The local id.</value>
        public string InstanceId { get; set; }

        /// <summary>
        /// Gets the ioc container.
        /// </summary>
        /// <value>The ioc container.</value>
        protected readonly Prism.Ioc.IContainerProvider _iocContainer;

        /// <summary>
        /// Gets the data services.
        /// </summary>
        /// <value>The data services.</value>
        protected readonly IDataServices _dataServices;

        /// <summary>
        /// Gets the rest services.
        /// </summary>
        /// <value>The rest services.</value>
        protected readonly IRestServices _restServices;

        /// <summary>
        /// Gets the Persistence settings.
        /// </summary>
        /// <value>The Persistence settings.</value>
        protected readonly IPersistenceSettings _persistenceSettings;

        /// <summary>
        /// Event handler for when sync is complete.
        /// </summary>
        public event SyncCompleteEventHandler SyncComplete;
       
         /// <summary>
         /// Holds the running timer; non-null means syncing has been started, which makes a second
         /// StartServerSyncing call a no-op.
         /// </summary>
         private TimerState batchTimer;
        /// <summary>
        /// Checked and set under syncLock, so of two ticks close together only one starts a sync;
        /// cleared when the background task ends.
        /// </summary>
        private bool syncIsRunning = false;
        private readonly object syncLock = new object();

		/// <summary>
		/// Only ever written as NotSleep in the shown code and never read here.
		/// </summary>
		private LifecycleState lifecycleState = LifecycleState.NotSleep;
        /// <summary>
        /// MinValue makes the first throttle check pass, because the gap since then is far larger
        /// than any DontResyncWithinMs.
        /// </summary>
        private DateTime LastSynced = DateTime.MinValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="T:PersistenceFramework.SyncService"/> class.
        /// </summary>
        public SyncService()
        {
            // PersistenceRegistration.Current must be set up before any sync service is built, or
            // this line throws.
            _iocContainer = PersistenceRegistration.Current.IocContainer;
			_dataServices = _iocContainer.Resolve<IDataServices>();
			_restServices = _iocContainer.Resolve<IRestServices>();
			_persistenceSettings = _iocContainer.Resolve<IPersistenceSettings>();
            // Substring(0,3) throws for a class name shorter than three characters. The "hh"
            // format is a 12-hour clock, so ids made twelve hours apart can match.
            InstanceId = $"SS{GetType().Name.Substring(0,3)}{DateTime.Now.ToString("hhmmss.fff")}";
        }

        /// <summary>
        /// Does the syncing. Used to do the actual syncing of objects between local and server data cache.
        /// </summary>
        /// <returns>The syncing.</returns>
        public abstract Task DoSyncing();

        /// <summary>
        /// Start server syncing. Typically called from main App.OnStart. Starts a background process to
        /// synchronise data changes between local database and server data cache.
        /// </summary>
		public void StartServerSyncing()
		{
			// When processing is off, no timer is made and the reconnect handler is never hooked
			// up.
			if ( ! _persistenceSettings.RunServerSyncProcessing )
			{
				if ( _persistenceSettings.DebugMode )
					Console.WriteLine($"Batch processiong turned off (SyncService)");
				return;
			}

			// Guard so repeated calls never create a second timer that would sync in parallel.
			if ( batchTimer != null )
				return;
			
			batchTimer = new TimerState();
			
			// The first tick fires after ServerSyncDelayMs, and then every
			// ServerSyncPeriodicityMs. For example, 5000 and 60000 give ticks at 5 s, 65 s and 125
			// s.
			int firstDelayMS = _persistenceSettings.ServerSyncDelayMs;
			int intervalMS = _persistenceSettings.ServerSyncPeriodicityMs;
			var stateTimer = new Timer(SyncProcess,
									   batchTimer,
									   firstDelayMS,
									   intervalMS);
			lifecycleState = LifecycleState.NotSleep;
			batchTimer.tmr = stateTimer;
		}

		/// <summary>
		/// Runs a sync as soon as Internet access returns instead of waiting for the next timer
		/// tick.
		/// </summary>
		void ConnectivityChanged( object sender, ConnectivityChangedEventArgs e )
		{
			if ( e.NetworkAccess == NetworkAccess.Internet )
				SyncProcess( null );
		}

		/// <summary>
		/// Timer and reconnect entry point. It is skipped if a sync is running or one started
		/// within DontResyncWithinMs.
		/// </summary>
		private void SyncProcess(object state)
		{ 
			if ( _persistenceSettings.AutoSyncOnReconnect )
			{
				// Removing before adding keeps exactly one subscription, even though this runs on
				// every tick.
				Connectivity.ConnectivityChanged -= ConnectivityChanged;
				Connectivity.ConnectivityChanged += ConnectivityChanged;
			}
			
			lock ( syncLock )
			{
				if ( syncIsRunning )
					return; // we are already syncing - no point in doing it again justnow

				// Throttle. With DontResyncWithinMs = 10000, a reconnect 4 s after a timer tick is
				// ignored. DateTime.Now is local time, so clock changes shift the window.
				if ( (DateTime.Now - LastSynced).TotalMilliseconds < _persistenceSettings.DontResyncWithinMs)
				{
					if ( _persistenceSettings.DebugMode)
						Console.WriteLine($"Within {_persistenceSettings.DontResyncWithinMs} milliseconds since last sync ... not syncing");
					return;
				}

				// Stamped before the task starts, so the throttle counts from the start of the sync
				// and not its end.
				LastSynced = DateTime.Now;
				syncIsRunning = true;
			}
			
			if ( _persistenceSettings.DebugMode )
                Console.WriteLine($"Synchronisation started");

			Task.Run( async () =>
			          {
				          try
				          {
				          	// Do the actual synchronising
				          	await DoSyncing();

				          	// Sync the paused log events
				          	await LogServices.SyncPending();

				          	// notify synchronisation is complete
				          	SyncComplete?.Invoke();
				          }
				          catch ( Exception ex )
				          {
				          	// reported, as nothing awaits this task
				          	ExceptionService.SilentHandle( ex );
				          }
				          finally
				          {
				          	// stop repetitions until we want, even when a sync throws
				          	syncIsRunning = false;
				          }
				          
			          } );
		}

		/// <summary>
		/// Stops the server syncing. Typically called from main App.OnStop.
		/// </summary>
		public void StopServerSyncing()
		{
			// Unhooked first so a reconnect cannot start a sync once stopping has begun.
			Connectivity.ConnectivityChanged -= ConnectivityChanged;

			// Stop synchronising the pending changes with local DB and server data caches. 
			if ( batchTimer != null && batchTimer.tmr != null )
			{
				// cancel the timer (stops repetitions)
				batchTimer?.tmr?.Cancel() ;
				// Cleared so that StartServerSyncing can create a fresh timer after a stop.
				batchTimer?.tmr?.Dispose() ;
				batchTimer = null;
			}
		}
	}
}
