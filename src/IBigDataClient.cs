namespace Ixtelin.BigData
{
    /// <summary>
    /// Opens an HTTP connection to post or update big data.
    /// </summary>
    public interface IBigDataClient
    {
        /// <summary>
        /// Sets or gets whether to use the staging server instead of the production (and the live user base).
        /// </summary>
        bool UseStagingServer { get; set; }

        /// <summary>
        /// Posts a file with a MessagePack payload to the BigData REST API.
        /// </summary>
        /// <param name="filePath">The path of the file containing the data.</param>
        /// <param name="appId">The application identifier used to identify the big data collection.</param>
        /// <returns>The task in progress.</returns>
        System.Threading.Tasks.Task PostMessagePackFileAsync(string filePath, string appId);

        /// <summary>
        /// Posts a .NET serializable to the BigData REST API.
        /// </summary>
        /// <typeparam name="T">The type of object to post.</typeparam>
        /// <param name="data">The data to post.</param>
        /// <param name="appId">The application identifier used to identify the big data collection.</param>
        /// <returns>The task in progress.</returns>
        System.Threading.Tasks.Task PostSerializableDataAsync<T>(T data, string appId) where T : class;

        /// <summary>
        /// Posts a collection of .NET serializable objects to the BigData REST API.
        /// </summary>
        /// <typeparam name="T">The type of object to post.</typeparam>
        /// <param name="data">The data set to post.</param>
        /// <param name="appId">The application identifier used to identify the big data collection.</param>
        /// <returns>The task in progress.</returns>
        System.Threading.Tasks.Task PostSerializableDataCollectionAsync<T>(System.Collections.Generic.IEnumerable<T> data, string appId) where T : class;
    }
}
