using System;
using System.Linq;
using System.Threading.Tasks;

namespace PersistenceFramework
{
	/// <summary>
	/// Model.
	/// </summary>
	public interface IModel
	{
		/// <summary>
		/// Gets or sets the local tag.
		/// </summary>
		/// <value>The local tag.</value>
		int LocalId { get; set; }

		/// <summary>
		/// Gets or sets the unique identifier.
		/// </summary>
		/// <value>The uuid.</value>
		string Id { get; set; }

		/// <summary>
		/// Gets or sets the last updated user identifier.(optional - unlikely
		/// but useful for multiple user sync scenarios). Note that users
		/// ID must be a concatenation of org and loginname to ensure uniqueness.
		/// </summary>
		/// <value>The last updated user identifier.</value>
		string LastUpdatedUserId { get; set; }

		/// <summary>
		/// Gets the last updated timestamp - this is timestamped on the server.
		/// </summary>
		/// <value>The last updated timestamp.</value>
		DateTime? LastUpdatedTimestamp { get; set; }

		/// <summary>
		/// Gets or sets the local updated timestamp - timestamped locally.
		/// </summary>
		/// <value>The local updated timestamp.</value>
		DateTime? LocalUpdatedTimestamp { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:PersistenceFramework.IModel"/> deleted.
		/// </summary>
		/// <value><c>true</c> if deleted; otherwise, <c>false</c>.</value>
		bool Deleted { get; set; }

		/// <summary>
		/// Initialise from local database, or from server service call.
		/// </summary>
		/// <returns>True if initialisation was able to complete successully, false otherwise.</returns>
		/// <param name="id">Unique Uuid key.</param>
		/// <param name="localId">Local identifier, or null.</param>
		/// <param name="getChildren">Gets children when recursively populating the model (don't populate to prevent long intialisation times with too many embedded children).</param>
		Task<bool> InitialiseAsync( string id, int? localId, bool getChildren = false );

		/// <summary>
		/// Initialises the model.
		/// </summary>
		/// <returns><c>true</c>, if model was initialised, <c>false</c> otherwise.</returns>
		/// <param name="dto">Dto record.</param>
		/// <param name="initialiseChildren">initialises the children for the model - note that for large combined DTOs, you might not necessarily want to do this.</param>
		Task<bool> InitialiseAsync( IDto dto, bool initialiseChildren = false );

		/// <summary>
		/// Populates the model (DTO plus initialised/typed list of children) from a single DTO
		/// </summary>
		/// <returns>The from dto.</returns>
		/// <param name="dto">Dto.</param>
		/// <param name="getChildren">Gets children when recursively populating the model (don't populate to prevent long intialisation times with too many embedded children).</param>
		Task FromDtoAsync( object dto, bool getChildren = true );

		/// <summary>
		/// Saves the async.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="syncToServer">True if an attempt to backup to server will take place, False otherwise.</param>
		/// <param name="syncingFromServer">True to prevent backup to server attempt, or if we are already synchronising with the server data cache.</param>
		Task<bool> SaveAsync( bool syncToServer = false, bool syncingFromServer = false );

		/// <summary>
		/// Saves the dto (external to the class - does not have access to core properties).
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="dto">Dto.</param>
		Task<bool> SaveDtoAsync( IDto dto );

		/// <summary>
		/// Syncs the pending DTO to the server data cache, then deletes the pending DTO from the local backup database.
		/// Typically only used for syncing of pending data (i.e. at the back-end) to the server.
		/// </summary>
		/// <returns>True for successfully syncing, false otherwise.</returns>
		/// <param name="dto">Dto.</param>
		Task<bool> SyncPendingAsync( IDto dto );

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:PersistenceFramework.IModel"/> should sync individual item.
		/// </summary>
		/// <value><c>true</c> if should sync individual; otherwise, <c>false</c>.</value>
		bool ShouldSyncIndividual { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:PersistenceFramework.IModel"/> is pending.
		/// </summary>
		/// <value><c>true</c> if pending; otherwise, <c>false</c>.</value>
		bool Pending { get; set; }

		/// <summary>
		/// Drops cached children of the given type so the next read loads them again.
		/// </summary>
		void ClearChildrenCache( Type childrenType );
	}
}
