/*
 * Log record stored through BaseDto's table mapping, carrying app, session, device and user
 * identifiers, Base64 text fields, peak memory use and the client's timestamp.
 */
using System;

namespace PersistenceFramework
{
    
    public class LogDto : BaseDto
    {
        public string AppAbbrev {get;set;}
        public string SessionId {get;set;}
        public string DeviceId {get;set;}
        public string UserId {get;set;}
        public string JsonTextAsBase64 {get;set;}
        public string JsonExtraInfoBase64 {get;set;}
        public double MaxMemoryUsed {get;set;}
        public DateTime ClientTimestamp {get;set;}
        public string StackTraceAsBase64 {get;set;}
    }

}
