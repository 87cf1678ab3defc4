namespace Ixtelin.BigData
{
    /// <summary>
    /// These values are renamed versions of the errors noted in http://tools.ietf.org/html/rfc6749#section-4.1.2.1
    /// </summary>
    public enum OAuthError
    {
        /// <summary>
        /// There isn't an error.
        /// </summary>
        none,

        /// <summary>
        /// An unknown error occured.
        /// </summary>
        unknown_error,

        /// <summary>
        /// The resource owner or authorization server denied the request.
        /// </summary>
        access_denied,

        /// <summary>
        /// The provided authorization grant (e.g., authorization code) is invalid, expired, revoked, and so forth.
        /// </summary>
        invalid_grant,

        /// <summary>
        /// The request is missing a required parameter, includes an invalid parameter value, includes a parameter more than once or is otherwise malformed.
        /// </summary>
        invalid_request,

        /// <summary>
        /// The requested scope is invalid, unknown, or malformed.
        /// </summary>
        invalid_scope,

        /// <summary>
        /// The authorization server encountered an unexpected condition that prevented it from fulfilling the request.
        /// </summary>
        server_error,

        /// <summary>
        /// The authorization server is currently unable to handle the request due to a temporary overloading or maintenance of the server
        /// </summary>
        temporarily_unavailable,

        /// <summary>
        /// The client is not authorized to request an authorization code using this method.
        /// </summary>
        unauthorized_client,

        /// <summary>
        /// The authorization server does not support obtaining an authorization code using this method.
        /// </summary>
        unsupported_response_type,

        /// <summary>
        /// The access token is missing the mandatory email field or it is invalid.
        /// </summary>
        email_missing
    }
}
