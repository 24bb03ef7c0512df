using System;
using System.Runtime.CompilerServices;
using Prism.Ioc;

namespace PersistenceFramework
{
    public static class LogHelpers
    {
        public static void Log(string text) {
            // Settings are resolved on every call, so registration must run before the first log.
            if(IContainerProviderExtensions.Resolve<IPersistenceSettings>(PersistenceRegistration.Current.IocContainer).DebugMode)
                Console.WriteLine(text);
        }
        
        /// <summary>
        /// The compiler fills callerName with the calling member's name.
        /// </summary>
        public static string GetMethodName([CallerMemberName] string callerName = null) {
            return callerName;
        }
        
        /// <summary>
        /// GetMethod throws AmbiguousMatchException when several public overloads share the name.
        /// </summary>
        public static bool HasMethod(this object objectToCheck, string methodName)
        {
            var type = objectToCheck.GetType();
            return type.GetMethod(methodName) != null;
        }
        
    }
}
