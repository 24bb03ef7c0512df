using System.Collections.Generic;
using System.Threading.Tasks;

namespace PersistenceFramework
{
    /// <summary>
    /// Defines methods for the RestServices class.
    /// </summary>
    public interface IRestServices
    {
		/// <summary>
		/// Make an http request given the request parameters. requestUri should be a relative url (relative to the base uri).
		/// </summary>
		/// <returns>An object of type RestResponse<T>.</returns>
		/// <param name="requestUri">The relative url to specify the api endpoint.</param>
		/// <param name="method">The http request type.</param>
		/// <param name="body">The body of the message, to be posted.</param>
		/// <param name="customHeaders">Custom dictionary of headers to be added prior to submitting the request.</param>
		/// <typeparam name="T">The response data type.</typeparam>
		Task<RestResponse<T>> MakeRequestAsync<T>( string requestUri, HttpMethodExtended method, object body = null, Dictionary<string, string> customHeaders = null ) where T : class, new();

        /// <summary>
        /// Makes the auth request.
        /// </summary>
        /// <returns>The auth request async.</returns>
        /// <param name="requestUrl">Request URL.</param>
        /// <param name="credentials">Concatenation of username:password</param>
        /// <param name="authType">Authentication type.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        Task<RestResponse<T>> MakeAuthRequestAsync<T>( string requestUrl, string credentials, AuthType authType = AuthType.none ) where T : class, new();

        /// <summary>
        /// Makes the byte request. For downloading pdfs etc.
        /// </summary>
        /// <returns>The byte request.</returns>
        /// <param name="requestUrl">Request URL.</param>
        Task<RestResponse<byte[]>> MakeByteRequestAsync( string requestUrl );


        /// <summary>
		/// Logs device jailbroken.
		/// </summary>
		/// <returns>The device jailbroken.</returns>
		Task LogJailBrokenDevice();
	}
}
