// Stand-in for App Center's Microsoft.AppCenter.Analytics and Microsoft.AppCenter.Crashes (not
// served here, and a reporting service besides): each call writes the event or the error, with its
// properties, to the console.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter.Analytics
{
    /// <summary>
    /// Event tracking.
    /// </summary>
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            Console.WriteLine($"Analytics.TrackEvent {name} {string.Join(", ", (properties ?? new Dictionary<string, string>()).Select(p => $"{p.Key}={p.Value}"))}");
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    /// <summary>
    /// Error reporting.
    /// </summary>
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            Console.WriteLine($"Crashes.TrackError {exception?.GetType().Name}: {exception?.Message} {string.Join(", ", (properties ?? new Dictionary<string, string>()).Select(p => $"{p.Key}={p.Value}"))}");
        }
    }
}
