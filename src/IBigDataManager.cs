namespace Ixtelin.BigData
{
    /// <summary>
    /// Queues data in packages which are pushed to the server at certain configurable intervals.
    /// </summary>
    public interface IBigDataManager
    {
        /// <summary>
        /// Raised after data is pushed to the server and a response indicates if the data was accepted or rejected.
        /// </summary>
        event System.EventHandler<BigDataPushStatusEventArgs> BigDataPushStatusEvent;

        /// <summary>
        /// Whether the manager is currently running.
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Sets or gets whether the manager is currently using the staging server instead of the production (and the live user base).
        /// </summary>
        bool UseStagingServer { get; set; } 

        /// <summary>
        /// Changes the max package size.
        /// </summary>
        /// <param name="newMaxPackageSize">The new value, in bytes, for the max package size.</param>
        /// <param name="canSendNow">If true, the new package size setting takes affect at the time this method is invoked. If false, the next push will use the newest setting.</param>
        /// <returns>The task in progress.</returns>
        System.Threading.Tasks.Task ChangeMaxPackageSizeBytesAsync(long newMaxPackageSize, bool canSendNow = false);

        /// <summary>
        /// Changes the time interval in which queued big data is pushed to the server.
        /// </summary>
        /// <param name="newTimeInterval">The new time interval value.</param>
        /// <param name="canSendNow">If true, the new time interval setting takes affect at the time this method is invoked. If false, the next push will use the newest setting.</param>
        /// <returns>The task in progress.</returns>
        System.Threading.Tasks.Task ChangeTimeIntervalAsync(System.TimeSpan newTimeInterval, bool canSendNow = false);

        /// <summary>
        /// Gets the current max package size, in bytes.
        /// </summary>
        /// <returns>The current max package size in bytes.</returns>
        long GetCurrentMaxPackageSizeBytes();

        /// <summary>
        /// Gets the current time interval for pushing queued big data.
        /// </summary>
        /// <returns>The current time interval for pushing queued big data.</returns>
        System.TimeSpan GetCurrentTimeInterval();

        /// <summary>
        /// Begins sending queued big data to the server. This is forced outside of the internal time interval in which the manager normally pushes to the server.
        /// </summary>
        /// <returns>The task in progress.</returns>
        System.Threading.Tasks.Task PushDataAsync();

        /// <summary>
        /// Queues a MessagePack file to be sent at the next appropriate time.
        /// </summary>
        /// <param name="filePath">The path of the file to queue.</param>
        /// <param name="canSendNow">Whether the manager can send the file with the current push operation. Queued packages don't send as needed, they wait for the next send interval. 
        /// This overrides that normal wait. For example, if the send takes place every ten minutes, after the current one is done it will wait 10 minutes to send the next batch.
        /// However, if canSendNow is true, then the queued message can be sent right away instead of having to wait ten minutes.</param>
        /// <returns>The task in progress.</returns>
        System.Threading.Tasks.Task<bool> QueueMessagePackFileAsync(string filePath, bool canSendNow = false);

        /// <summary>
        /// Queues a .NET serializable.
        /// </summary>
        /// <typeparam name="T">The type of data to queue.</typeparam>
        /// <param name="data">The data to queue.</param>
        /// <param name="canSendNow">Whether the manager can send the file with the current push operation. Queued packages don't send as needed, they wait for the next send interval. 
        /// This overrides that normal wait. For example, if the send takes place every ten minutes, after the current one is done it will wait 10 minutes to send the next batch.
        /// However, if canSendNow is true, then the queued message can be sent right away instead of having to wait ten minutes.</param>
        /// <returns>The task in progress.</returns>
        System.Threading.Tasks.Task<bool> QueueSerializableDataAsync<T>(T data, bool canSendNow = false) where T : class;

        /// <summary>
        /// Queues a collection of .NET serializables.
        /// </summary>
        /// <typeparam name="T">The type of data to queue.</typeparam>
        /// <param name="data">The data to queue.</param>
        /// <param name="canSendNow">Whether the manager can send the file with the current push operation. Queued packages don't send as needed, they wait for the next send interval. 
        /// This overrides that normal wait. For example, if the send takes place every ten minutes, after the current one is done it will wait 10 minutes to send the next batch.
        /// However, if canSendNow is true, then the queued message can be sent right away instead of having to wait ten minutes.</param>
        /// <returns>The task in progress.</returns>
        System.Threading.Tasks.Task<bool> QueueSerializableDataCollectionAsync<T>(System.Collections.Generic.IEnumerable<T> data, bool canSendNow = false) where T : class;

        /// <summary>
        /// Starts the manager.
        /// </summary>
        /// <returns>The task in progress.</returns>
        System.Threading.Tasks.Task StartAsync();

        /// <summary>
        /// Stops the manager.
        /// </summary>
        void Stop();
    }
}
