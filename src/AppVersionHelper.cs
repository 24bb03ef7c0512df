/*
 * Appends a build number as a fourth version part, unless the build is null or empty or the
 * version already has four parts.
 */
using System;

namespace PersistenceFramework
{
    public static class AppVersionHelper
    {

   // e.g. Build("3.9.2", "14") = 3.9.2.14
        public static string Build(string appVersion, string appBuild)
        {
            if (string.IsNullOrEmpty(appBuild))
            {
                return appVersion;
            }
            var numDots = appVersion.Length - appVersion.Replace(".", "").Length;
            if (numDots == 3)
                return appVersion;
            else
                return $"{appVersion}.{appBuild}";
        }
    }
}
