/*
 * SQLite row holding a table name, a filter and a last-sync UTC time, keyed by an auto-incremented
 * id.
 */
using System;
using SQLite;

namespace PersistenceFramework
{
    
    public class SyncDto
    {
        [PrimaryKey, AutoIncrement]
        public int LocalId { get; set; }
        public string Id { get; set; }
        public string TableName { get; set; }
        public DateTime LastSyncUtc {get;set;}
        public string Filter {get;set;}
    }

}
