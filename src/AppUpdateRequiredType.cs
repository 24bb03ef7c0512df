namespace PersistenceFramework
{
    /// <summary>
    /// Identifies the response type of the app version check with the server.
    /// </summary>
    public enum AppUpdateRequiredType
    {
        /// <summary>
        /// No update is required at this point. Either the check 
        /// has not been completed, or time has not passed.
        /// </summary>
        NoUpdateRequired = 0,

        /// <summary>
        /// The upate is mandatory. The app will need shutting down right away,
        /// after displaying a mandatory warning.
        /// </summary>
        UpdateMandatory = 1,

        /// <summary>
        /// The update is optional. Give the user an option to upgdrade right away.
        /// </summary>
        UpdateOptional = 2
    }
}
