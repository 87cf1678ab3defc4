namespace Ixtelin.BigData
{
    using System;

    /// <summary>
    /// Specifies the data push status
    /// </summary>
    public enum BigDataPushStatus : int
    {
        /// <summary>
        /// The data has not been pushed yet.
        /// </summary>
        Pending = 0,

        /// <summary>
        /// Upload successful response
        /// </summary>
        Successful = 1,

        /// <summary>
        /// Failed because the user isn't logged in
        /// </summary>
        NotLoggedIn = 2,

        /// <summary>
        /// Offline Mode
        /// </summary>
        OfflineMode = 3,

        /// <summary>
        /// Invalid input parameter
        /// </summary>
        InvalidInput = 4,

        /// <summary>
        /// Network Error
        /// </summary>
        NetworkError = 5,

        /// <summary>
        /// File does not exist
        /// </summary>
        FailedFileNotExist = 6,

        /// <summary>
        /// File cannot be read
        /// </summary>
        FailedCannotReadFile = 7,

        /// <summary>
        /// Invalid access token
        /// </summary>
        FailedAccessToken = 8,

        /// <summary>
        /// Invalid upload URL
        /// </summary>
        FailedUploadUrl = 9,

        /// <summary>
        /// Unspecified error e.g. Internal server error
        /// </summary>
        FailedUnspecifiedError = 10,

        /// <summary>
        /// The push of the file or data was cancelled.
        /// </summary>
        Cancelled = 11
    }

    /// <summary>
    /// Exception carrying a big data push status
    /// </summary>
    public class BigDataException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BigDataException"/> class.
        /// </summary>
        /// <param name="message">The exception message</param>
        /// <param name="status">Big data status</param>
        public BigDataException(string message, BigDataPushStatus status)
            : this(message, status, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BigDataException"/> class.
        /// </summary>
        /// <param name="message">The exception message</param>
        /// <param name="status">Big data status</param>
        /// <param name="innerException">Inner exception</param>
        public BigDataException(string message, BigDataPushStatus status, Exception innerException)
            : base(message, innerException)
        {
            // Set once here; wrapping exceptions pass it forward unchanged.
            this.Status = status;
        }

        /// <summary>
        /// Gets Big data status
        /// </summary>
        public BigDataPushStatus Status { get; private set; }
    }
}
