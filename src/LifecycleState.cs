namespace PersistenceFramework
{
    /// <summary>
    /// Lifecyle state of the App.
    /// </summary>
    public enum LifecycleState
    {
        /// <summary>
        /// State is not known
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// App is in Sleep mode
        /// </summary>
        Sleep = 1, 

        /// <summary>
        /// App is not in Sleep mode - i.e. Start, or Resume
        /// </summary>
        NotSleep = 2
    }
}
