namespace PersistenceFramework
{
    /// <summary>
    /// Authentication types for access to the server Api
    /// </summary>
    public enum AuthType
    {
        /// <summary>
        /// No authentication.
        /// </summary>
        none = 0,

        /// <summary>
        /// OAuth token authentication.
        /// </summary>
        oAuth = 1,

        /// <summary>
        /// Basic authentication followed by a session.
        /// </summary>
        BasicSession = 2,

		/// <summary>
		/// Basic authentication.
		/// </summary>
		Basic = 3
    }
}
