namespace PersistenceFramework
{
	/// <summary>
	/// Identifies the service that will determine the need to
	/// prompt the user to update the app.
	/// </summary>
	public interface IAppUpdateService
	{
		/// <summary>
		/// Checks with the server whether the user should be prompted to update the app.
		/// </summary>
		AppUpdateResponse IsUpdateRequired();
	}
}
