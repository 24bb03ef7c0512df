using System.Threading.Tasks;
using Prism.Ioc;
using Prism.Services;

namespace PersistenceFramework
{
    /// <summary>
    /// Takes no arguments, so handlers are not told which service finished or whether the sync
    /// succeeded.
    /// </summary>
    public delegate void SyncCompleteEventHandler();

    /// <summary>
    /// Interface for sync service.
    /// </summary>
    public interface ISyncService
    {
        /// <summary>
        /// Event handler for when sync is complete.
        /// </summary>
        event SyncCompleteEventHandler SyncComplete;

        /// <summary>
        /// Does the syncing.
        /// </summary>
        /// <returns>The syncing.</returns>
        Task DoSyncing();

        /// <summary>
        /// Start server syncing. Typically called from main App.OnStart.
        /// </summary>
        void StartServerSyncing();

        /// <summary>
        /// Stops the server syncing. Typically called from main App.OnStop.
        /// </summary>
        void StopServerSyncing();
    }
}
