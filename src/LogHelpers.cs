using System;
using System.Linq;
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
        /// True when the object's type has a public method of that name, overloaded or not.
        /// </summary>
        public static bool HasMethod(this object objectToCheck, string methodName)
        {
            var type = objectToCheck.GetType();
            return type.GetMethods().Any(method => method.Name == methodName);
        }
        
    }
}
