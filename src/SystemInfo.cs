/*
 * SQLite row of database-level settings, keyed by the database version, which must be unique.
 */
using SQLite;

namespace PersistenceFramework
{
    public class SystemInfo
    {
        [PrimaryKey, Unique]
        public int DatabaseVersion { get; set; }
        public string OrganisationName {get;set;}
        public string OrganisationPhone {get;set;}
        public string ConnectionString {get;set;}
    }

}
