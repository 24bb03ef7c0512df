namespace PersistenceFramework
{
    /// <summary>
    /// Identifies the access method for http connections
    /// </summary>
    public enum HttpMethodExtended
    {
        /// <summary>
        /// The get be specified.
        /// </summary>
        Get = 0,

        /// <summary>
        /// The post be specified.
        /// </summary>
        Post = 1,

        /// <summary>
        /// The put be specified.
        /// </summary>
        Put = 2,

        /// <summary>
        /// The patch be specified.
        /// </summary>
        Patch = 3,

        /// <summary>
        /// The delete be specified.
        /// </summary>
        Delete = 4
    }
}
