/*
 * Base record for SQLite-stored objects: an auto-incremented local key, an indexed string Id,
 * update audit fields, deletion and pending flags, and virtual hooks that subclasses can override.
 */
using SQLite;

namespace PersistenceFramework
{
    public class BaseDto : IDto
    {
        [PrimaryKey, AutoIncrement]
        public int LocalId { get; set; }
        
        /// <summary>
        /// The index is not unique, so several local rows may share one Id.
        /// </summary>
        [Indexed(Name = "IdIdx", Unique = false)]
        public string Id { get; set; }
        
        public string LastUpdatedUserId { get; set; }
        
        public System.DateTime? LastUpdatedTimestamp { get; set; }
        public System.DateTime? LocalUpdatedTimestamp { get; set; }
        public bool Deleted { get; set; }

        [Indexed(Name = "PendingIdx", Unique = false)]
        public bool Pending {get;set;}
        
        public virtual void TranslateDtoToBaseProperties()
        {
        }
        public virtual void TranslateBasePropertiesToDto()
        {
        }        
        

        public virtual bool? HasChildren()
        {
            return null;
        }
        
        public virtual bool HasManyToManyParent()
        {
            return false;
        }        

    }
}
