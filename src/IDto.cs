using System;
using SQLite;
using Xamarin.Essentials;
using Newtonsoft.Json;

namespace PersistenceFramework
{
	/// <summary>
	/// Base data transfer class.
	/// </summary>
	public interface IDto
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
		/// Gets or sets the last updated user identifier.
		/// </summary>
		/// <value>The last updated user identifier.</value>
		string LastUpdatedUserId { get; set; }

		/// <summary>
		/// Gets or sets the last updated timestamp.
		/// </summary>
		/// <value>The last updated timestamp.</value>
		DateTime? LastUpdatedTimestamp { get; set; }

		/// <summary>
		/// Gets or sets the local updated timestamp.
		/// </summary>
		/// <value>The local updated timestamp.</value>
		DateTime? LocalUpdatedTimestamp { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:PersistenceFramework.IDto"/> deleted.
		/// </summary>
		/// <value><c>true</c> if deleted; otherwise, <c>false</c>.</value>
		bool Deleted { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:PersistenceFramework.IDto"/> is pending.
		/// </summary>
		/// <value><c>true</c> if pending; otherwise, <c>false</c>.</value>
		bool Pending { get; set; }

		/// <summary>
		/// Transfers the base properties of the dto to the model.
		/// </summary>
		void TranslateDtoToBaseProperties();

		/// <summary>
		/// Transfers the base properties of the model to the dto.
		/// </summary>
		void TranslateBasePropertiesToDto();

		/// <summary>
		/// Determines whether this instance has children. If none of the dtos properties are attribute
		/// with either OneToMany, or OneToOne, returns false. If null returned, can't say for sure, so
		/// let the caller decide what to do.
		/// </summary>
		/// <returns><c>true</c> if this instance has children; otherwise, <c>false</c>.</returns>
		bool? HasChildren();

		/// <summary>
		/// Determines whether this instance has many to many parents. Very necessary when doing a cascade delete otherwise you can end
		/// up with parents of the deleted entity being themselves deleted.
		/// </summary>
		/// <returns><c>true</c> if this instance has many to many parents; otherwise, <c>false</c>.</returns>
		bool HasManyToManyParent();
	}
}
