using System;
using System.Collections.Generic;

namespace PersistenceFramework
{
	/// <summary>
	/// Application settings.
	/// </summary>
	public interface IPersistenceSettings
	{
		/// <summary>
		/// Turns on console tracing in the sync service and view models.
		/// </summary>
		bool DebugMode { get; }
		/// <summary>
		/// Lets debug builds skip the network connectivity check.
		/// </summary>
		bool DebugBypassConnectivityTest { get; }
		/// <summary>
		/// Adds per-page appearing and disappearing traces on top of DebugMode.
		/// </summary>
		bool DebugDetailMode { get; }
		/// <summary>
		/// Chooses which authentication scheme is used against the server API.
		/// </summary>
		AuthType AuthType { get; }
		/// <summary>
		/// Session id that is sent in the header named by SessionHeaderKey.
		/// </summary>
		string SessionId { get; set; }
		/// <summary>
		/// Identifier of the signed-in user.
		/// </summary>
		string UserId { get; set; }
		/// <summary>
		/// Login name of the signed-in user.
		/// </summary>
		string Username { get; set; }
		/// <summary>
		/// Base address that relative request URIs are resolved against.
		/// </summary>
		string BaseApiUrl { get; set; }
		/// <summary>
		/// True once data has been synced with the server.
		/// </summary>
		bool HasDataSynced { get; set; }
		/// <summary>
		/// When true, the sync server is always checked.
		/// </summary>
		bool AlwaysCheckSyncServer { get; }
		/// <summary>
		/// Types that are left out of server syncing.
		/// </summary>
		List<Type> SyncServerExceptions { get; }
		/// <summary>
		/// Token used when AuthType is oAuth.
		/// </summary>
		string OAuthToken { get; set; }
		/// <summary>
		/// Timeout applied to HTTP requests.
		/// </summary>
		TimeSpan DefaultHttpTimeout { get; }
		/// <summary>
		/// Default length of time data counts as in sync.
		/// </summary>
		TimeSpan DefaultIsInSyncTime { get; }
		/// <summary>
		/// Log level that is sent in the header named by LogLevelHeaderKey.
		/// </summary>
		int LogLevel { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:PersistenceFramework.IPersistenceSettings"/> shorten GUIDs.
		/// Used to shorten GUIDs so that they are not as unwieldily and can be printed on a slip.
		/// </summary>
		/// <value><c>true</c> if shorten GUI ds; otherwise, <c>false</c>.</value>
		bool ShortenGuids { get; set; }

		/// <summary>
        /// Gets a value indicating whether the server data in synchronised with the 
        /// local cache.
        /// </summary>
        /// <value><c>true</c> if run server sync; otherwise, <c>false</c>.</value>
		bool RunServerSyncProcessing { get; }

		/// <summary>
		/// Gets a value indicating whether synchronisation of offline locaal cache to 
        /// server occurs automatically when internet connectivity is restored. This is especially applicable
        /// for intermittent network operations such as taxi dispatch systems.
		/// </summary>
		/// <value><c>true</c> if auto sync on reconnect; otherwise, <c>false</c>.</value>
		bool AutoSyncOnReconnect { get; }

		/// <summary>
		/// Gets the server sync periodicity ms, in case sync processing is turned on.
		/// </summary>
		/// <value>The server sync periodicity ms.</value>
		int ServerSyncPeriodicityMs { get; }

		/// <summary>
		/// Gets the time interval between an app opening, and then subsequently syncing
		/// pending changes to the server.
		/// </summary>
		/// <value>The server sync delay ms.</value>
		int ServerSyncDelayMs { get; }

		/// <summary>
		/// Used to mitigate inundating the server with multiple syncs over a very quick period. Currently
		/// for server backups only.
		/// </summary>
		/// <value>The do not resync within ms.</value>
		int DontResyncWithinMs { get; }

		/// <summary>
		/// App Center key for iOS.
		/// </summary>
		string AppCenterIosKey { get; }
		/// <summary>
		/// App Center key for Android.
		/// </summary>
		string AppCenterAndroidKey { get; }
		/// <summary>
		/// Turns event tracking on or off.
		/// </summary>
		bool TrackEventsTurnedOn { get; }
		/// <summary>
		/// True when record ids are GUIDs.
		/// </summary>
		bool IdsAreGUIDs { get; }
		/// <summary>
		/// When true, setting ErrorMessage shows a dialog instead of storing the text.
		/// </summary>
		bool ErrorMessagesAsDialogs { get; }
		/// <summary>
		/// File name of the local database.
		/// </summary>
		string DatabaseName { get; }
		/// <summary>
		/// Schema version of the local database.
		/// </summary>
		int CurrentDbVersion { get; }
		/// <summary>
		/// Password for the encrypted local database.
		/// </summary>
		string DatabaseEncryptionPassword { get; }
		/// <summary>
		/// Licence for the database encryption.
		/// </summary>
		string DatabaseEncryptionLicence { get; }
		/// <summary>
		/// Name of the header that carries the session id.
		/// </summary>
		string SessionHeaderKey { get; }
		/// <summary>
		/// Name of the header that carries the server's processed date.
		/// </summary>
		string ProcessedDateHeaderKey { get; }
		/// <summary>
		/// Name of the header that carries the API version.
		/// </summary>
		string APIVersionHeaderKey { get; }
		/// <summary>
		/// Key used for the last-changed date.
		/// </summary>
		string LastChangedDateKey { get; }
		/// <summary>
		/// Name of the header that carries the log level.
		/// </summary>
		string LogLevelHeaderKey { get; }
		/// <summary>
		/// When true, the app checks whether the device is jailbroken.
		/// </summary>
		bool CheckForJailbreak { get; }
		/// <summary>
		/// Controls both adding view models to CurrentViewModels and removing them in Destroy.
		/// </summary>
		bool SleepAndResumeViewModelEnabled { get; }
		/// <summary>
		/// The list of valid endpoints for the specific API - available on remote api call return result set.
		/// </summary>
		/// <value>The valid API endpoints.</value>
		List<string> ValidAPIEndpoints { get; }

		/// <summary>
		/// Gets a value indicating whether there is a need to check the server for app updates.
		/// </summary>
		/// <value><c>true</c> if check for application updates; otherwise, <c>false</c>.</value>
		bool CheckForAppUpdates { get; }
	}
}
