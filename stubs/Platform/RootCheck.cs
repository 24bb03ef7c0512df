// Stand-in for the Xamarin.Forms.RootCheck plug-in (not served here; it asks the phone): a device
// counts as rooted when an su binary exists in one of the places a rooted phone keeps it.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Xamarin.Forms.RootCheck
{
    /// <summary>
    /// Tells whether the device is rooted or jailbroken.
    /// </summary>
    public class RootCheck
    {
        public static RootCheck Current { get; } = new RootCheck();

        /// <summary>
        /// The places looked in for an su binary; settable, so a test can point it at a file.
        /// </summary>
        public List<string> SuPaths { get; set; } = new List<string>
        {
            "/system/bin/su",
            "/system/xbin/su",
            "/sbin/su",
            "/su/bin/su",
            "/system/sd/xbin/su",
            "/data/local/su",
            "/data/local/bin/su",
            "/data/local/xbin/su"
        };

        public bool IsDeviceRooted()
        {
            return SuPaths.Any(File.Exists);
        }
    }
}
