using Xamarin.Essentials;

namespace PersistenceFramework
{
    /// <summary>
    /// Network status
    /// </summary>
    public enum NetworkStatus
    {
        /// <summary>
		/// The status is not known.
		/// </summary>
		Unknown = 0,

        /// <summary>
        /// The not reachable be specified.
        /// </summary>
        Disconnected = 1,

        /// <summary>
        /// The reachable via wi fi be specified.
        /// </summary>
        ConnectedViaWifi = 2,

        /// <summary>
        /// The reachable via wwan be specified.
        /// </summary>
        ConnectedViaMobile = 3
    }

	/// <summary>
	/// Reachability.
	/// </summary>
	public interface IReachability
    {
        /// <summary>
        /// Determines whether this instance is host reachable the specified hostname.
        /// </summary>
        /// <returns><c>true</c> if this instance is host reachable the specified hostname; otherwise, <c>false</c>.</returns>
        /// <param name="hostName">Host name.</param>
        bool IsHostReachable(string hostName = "www.google.com");

        /// <summary>
        /// Reports the status of the remote host.
        /// </summary>
        NetworkStatus RemoteHostStatus();

        /// <summary>
        /// Reports the status of the general Internet connection.
        /// </summary>
        NetworkStatus InternetConnectionStatus();

        /// <summary>
        /// Reports the status of the local Wi-Fi connection.
        /// </summary>
        NetworkStatus LocalWifiConnectionStatus();


        /// <summary>
        /// Provides a human readable description of the current status
        /// </summary>
        /// <returns>The status string.</returns>
        string GetStatusString();

        /// <summary>
        /// Gets the ip address.
        /// </summary>
        /// <returns>The ip address.</returns>
        string GetIPAddress();
    }
}
