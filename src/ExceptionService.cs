/*
 * Reports exceptions and usage events to App Center Crashes and Analytics and to LogServices, and
 * shows error alerts through Prism's page dialog service. Each entry point resolves
 * IPersistenceSettings from the container, and only when DebugMode is off does it log and track.
 * The public handlers wrap their work in catch-all blocks, so a failure while reporting does not
 * reach the caller. TrackEvent does its work on a background task. TimeTrackHandle times a span
 * from construction to disposal, then reports it through both LogServices and TrackEvent.
 */
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Prism.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prism.Ioc;
using Xamarin.Essentials;
using System.Resources;

namespace PersistenceFramework
{
    public static class ExceptionService
    {
        /// <summary>
        /// Drops null values when the caller's context dictionary is serialised for the log entry.
        /// </summary>
        private static JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };
        /// <summary>
        /// The first property maps currentMethod to marker, and then each context entry is added as
        /// JSON, so 3 becomes "3" and a string a becomes "\"a\"". If a context key equals
        /// currentMethod, Add throws and the outer catch swallows it, so nothing is reported.
        /// </summary>
        public static void SilentHandle(string currentMethod, string marker, IDictionary<string, object> dictionary, Exception exception)
        {
            try
            {
                var persistenceSettings =PersistenceRegistration.Current.IocContainer.Resolve<IPersistenceSettings>();

                var properties = new Dictionary<string, string>();
                properties.Add(currentMethod, marker);
                if (dictionary != null)
                {
                    foreach (var item in dictionary)
                    {
                        properties.Add(item.Key, JsonConvert.SerializeObject(item.Value));
                    }
                }
                if (!persistenceSettings.DebugMode)
                {
                    // Serialised separately from the properties above, here with null values
                    // omitted.
                    var dictionaryJson = JsonConvert.SerializeObject(dictionary, jsonSettings);
                    LogServices.LogOldEventEvent(currentMethod, null, exception.Message, dictionaryJson);
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(exception, properties);

                }
                else
                {
                    var debugString = "";
                    if (dictionary != null)
                    {

                        foreach (var item in dictionary)
                        {
                            debugString += string.Format("key={0},value={1},", item.Key, item.Value);
                        }
                    }
                }

            }
            catch
            {
                //suppress - we don't want to show an exception to user and if we are here we have no other option
            }
        }

        /// <summary>
        /// This version of SilentHandle logs basic information about the exception and current environment.
        /// </summary>
        /// <param name="exception">the Exception</param>
        public static void SilentHandle( Exception exception)
        {
            try
            {
                //Do Not Track Exceptions and Events while in DebugMode
                if (!PersistenceRegistration.Current.IocContainer.Resolve<IPersistenceSettings>().DebugMode)
                {
                    // Logged under the fixed name "SilentHandle" with no extra properties, and
                    // tracked with none.
                    LogServices.LogCrashEvent("SilentHandle", exception, null);
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(exception, null);
                }

            }
            catch
            {
                //suppress - we don't want to show an exception to user and if we are here we have no other option
            }
        }

        /// <summary>
        /// screenMessage is both logged as a property and used as the resource key for the alert.
        /// The alert is shown even in DebugMode.
        /// </summary>
        public static async Task HandleAsync(Exception exception, string screenMessage)
        {
            try
            {
                if (!PersistenceRegistration.Current.IocContainer.Resolve<IPersistenceSettings>().DebugMode)
                {
                    LogServices.LogCrashEvent("HandleAsync", exception,
                        new Dictionary<string, string>
                        {
                            {"screenMessage",  screenMessage}
                        });

                    Microsoft.AppCenter.Crashes.Crashes.TrackError(exception);
                }
                await ShowErrorAsync(screenMessage);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles the exception (logs, tracks with metadata, restricts by the releaseOnly flag and shows to the user)
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        public static async Task HandleAsync(Exception exception)
        {
            try
            {
                // The dialog service is resolved before the DebugMode check, so if that fails,
                // tracking is skipped as well.
                var locator = PersistenceRegistration.Current.IocContainer;

                var pageDialogService = locator.Resolve<IPageDialogService>();
                if (!PersistenceRegistration.Current.IocContainer.Resolve<IPersistenceSettings>().DebugMode)
                {
                    LogServices.LogCrashEvent("HandleAsync", exception, null);
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(exception);
                }
                try
                {
                    //Seems to always fail on iOS
                    await pageDialogService.DisplayAlertAsync("Error", exception.Message, "Ok");
                }
                catch { }

            }
            catch
            {

            }
        }


        /// <summary>
        /// Expects the resource string as "title;message". For example, "Sync failed;Try again"
        /// shows the title "Sync failed" with the message "Try again". A missing type or key, or a
        /// string without ';', throws inside the try, so no alert appears.
        /// </summary>
        private static async Task ShowErrorAsync(string resourceName)
        {
            try
            {
                var pageDialogService = PersistenceRegistration.Current.IocContainer.Resolve<IPageDialogService>();
                ResourceManager resourceManager = new ResourceManager(Type.GetType("ElvaTor.Resources.Exceptions"));
                var split = resourceManager.GetString(resourceName).Split(';');
                await pageDialogService.DisplayAlertAsync(split[0], split[1], "Ok");
            }
            catch { }
        }

        /// <param name="identifier">name of the event to track</param>
        /// <param name="extraInfo">this supplies extra contextual info about the event - such as page name etc</param>
        /// <param name="infoKey">main tracked item</param>
        /// <param name="infoValue">value of the tracked item</param>
        [Obsolete("Use LogServices instead")]
        public static void TrackEvent(string identifier, Dictionary<string, string> extraInfo, string infoKey = "", string infoValue = "")
        {
            // A copy, so the background task never changes the caller's dictionary.
            if (extraInfo != null)
            {
                extraInfo = new Dictionary<string, string>(extraInfo);
            }
            // The method returns at once. Settings are resolved before the inner try, so a failure
            // there ends the task without anything being logged.
            Task.Run(() =>
            {
                var persistenceSettings = PersistenceRegistration.Current.IocContainer.Resolve<IPersistenceSettings>();
                // Returns before LogServices too, so turning tracking off stops both outputs.
                if (!persistenceSettings.TrackEventsTurnedOn) return;//Track Events Globally Turned Off
                try
                {
                    //backward compatibility removed TrackEvent/Log Service methods 
                    LogServices.LogOldEventEvent(identifier, extraInfo, infoKey, infoValue);

                    if (extraInfo == null)
                    {
                        extraInfo = new Dictionary<string, string>();
                    }
                    if (infoKey != "")
                    {
                        // An infoKey already in the caller's dictionary makes Add throw, and the
                        // event is silently dropped.
                        extraInfo.Add(infoKey, infoValue);
                    }

                    var userId = persistenceSettings.UserId;
                    var appVersion = AppVersionHelper.Build(AppInfo.VersionString, AppInfo.BuildString);
                    var server = persistenceSettings.BaseApiUrl;

                    Dictionary<string, string> properties = new Dictionary<string, string>();
                    // Standard properties are added only while there is room, so the total stays
                    // at five or fewer. Zero to two entries get User, AppVersion and ApiServer,
                    // three get User and AppVersion, four get AppVersion and five get none. A
                    // caller key equal to a standard name makes Add throw, and the event is
                    // dropped.
                    if (extraInfo.Count < 3)
                    {
                        properties.Add("User", string.Format("{0}", userId));
                        properties.Add("AppVersion", string.Format("{0}", appVersion));
                        properties.Add("ApiServer", string.Format("{0}", server));
                        foreach (var info in extraInfo)
                        {
                            properties.Add(info.Key, info.Value);
                        }
                    }
                    else if (extraInfo.Count == 3)
                    {
                        properties.Add("User", string.Format("{0}", userId));
                        properties.Add("AppVersion", string.Format("{0}", appVersion));
                        foreach (var info in extraInfo)
                        {
                            properties.Add(info.Key, info.Value);
                        }
                    }
                    else if (extraInfo.Count == 4)
                    {
                        properties.Add("AppVersion", string.Format("{0}", appVersion));
                        foreach (var info in extraInfo)
                        {
                            properties.Add(info.Key, info.Value);
                        }
                    }
                    else if (extraInfo.Count == 5)
                    {
                        foreach (var info in extraInfo)
                        {
                            properties.Add(info.Key, info.Value);
                        }
                    }
                    else
                    {
                        // With six entries, the first four become properties and the rest are
                        // packed as "k5:v5,k6:v6,", so Other brings the total to five.
                        int i = 0;
                        string other = "";//Pack extra into 'Other
                        foreach (var info in extraInfo)
                        {
                            if (i < 4) properties.Add(info.Key, info.Value);
                            else
                            {
                                other += string.Format("{0}:{1},", info.Key, info.Value);
                            }
                            i++;
                        }
                        if (other != "") properties.Add("Other", other.Length > 64 ? other.Substring(0, 64) : other);//64 is App Center max length
                    }

                    if (!persistenceSettings.DebugMode)
                    {
                        // Analytics receives events only when DebugMode is off.
                        Microsoft.AppCenter.Analytics.Analytics.TrackEvent(identifier, properties);
                    }
                    else
                    {
                        var debugString = "";
                        foreach (var property in properties)
                        {
                            debugString += string.Format("key={0},value={1},", property.Key, property.Value);
                        }
                    }
                }
                catch
                {
                    //nothing - we can't risk exceptions making it through as we end up in a loop
                }
            });
        }

        /// <summary>
        /// Times a span from construction to Dispose, using local DateTime.Now readings.
        /// </summary>
        public class TimeTrackHandle : IDisposable
        {
            string _infoKey;
            DateTime _startDate;
            public TimeTrackHandle(string infoKey)
            {
                _infoKey = infoKey;
                _startDate = DateTime.Now;
            }

            /// <summary>
            /// The finalizer calls Dispose only for a handle that was never disposed; Dispose
            /// suppresses finalisation, so each span is logged once.
            /// </summary>
            ~TimeTrackHandle()
            {
                this.Dispose();
            }
            public void Dispose()
            {

                var message = new LogServices.LogElapsedTimeMessage
                {
                    ThingBeingTracked = _infoKey,
                    ElapsedTime = DateTime.Now - _startDate
                };

                LogServices.Log(null,message);

                // Elapsed time is read again here, so it can be slightly later than the value
                // logged above. The "G" format renders 1.5 seconds as "0:00:00:01.5000000".
                ExceptionService.TrackEvent(_infoKey, null, "ElapsedTime", (DateTime.Now - _startDate).ToString("G"));
                GC.SuppressFinalize(this);
            }
        }

        [Obsolete("Use LogServices.TrackElapsedTime")]
        public static TimeTrackHandle TrackTime(string infoKey)
        {
            // The caller owns the handle and should dispose it, for example with a using block, to
            // report the span.
            return new TimeTrackHandle(infoKey);
        }
    }
}
