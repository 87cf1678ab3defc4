namespace Ixtelin.BigData
{
    using log4net;
    using log4net.Appender;
    using log4net.Core;
    using log4net.Layout;
    using log4net.Repository.Hierarchy;
    using MessagePack;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Timers;

    /// <summary>
    /// BigData manager.
    /// </summary>
    public class BigDataManager : IBigDataManager
    {
        #region Private Classes

        /// <summary>
        /// Data bucket is a class that represents a file of data and its accompanying size on the queue.
        /// </summary>
        private class DataBucket
        {
            #region Public Constructors

            /// <summary>
            /// Initializes a new instance of the <see cref="DataBucket"/> class.
            /// </summary>
            public DataBucket()
            {
                // FileList keeps insertion order. The first file becomes the target that the rest
                // are appended to.
                this.FileList = new List<string>();
                this.TotalSize = 0;
            }

            #endregion

            #region Public Properties

            /// <summary>
            /// Gets the file list.
            /// </summary>
            /// <value>
            /// The file list.
            /// </value>
            public List<string> FileList { get; }

            /// <summary>
            /// Gets the total size of the files.
            /// </summary>
            /// <value>
            /// The total size in bytes.
            /// </value>
            public long TotalSize { get; private set; }

            #endregion

            #region Public Methods

            /// <summary>
            /// Adds a file to the data bucket.
            /// </summary>
            /// <param name="file">The name of the file.</param>
            /// <param name="size">The size of the file in bytes.</param>
            public void AddFile(string file, long size)
            {
                this.FileList.Add(file);
                this.TotalSize += size;
            }

            #endregion
        }

        #endregion

        #region Private Constants

        /// <summary>
        /// 3 * 1024 * 1024 bytes.
        /// </summary>
        private const int ThreeMegaBytes = 3145728;

        #endregion

        #region Private Fields

        private static ILog logger;

        private readonly string appId;
        private readonly string appName;
        private readonly IBigDataClient bigDataClient;
        /// <summary>
        /// Guards isPushing and isRunning, which are read from both the timer thread and caller
        /// threads.
        /// </summary>
        private readonly object myLock = new object();
        private string dataFolder;
        private bool isPushing;
        private bool isRunning;
        private long maxPackageSizeBytes;
        private TimeSpan timeInterval;
        private Timer timer;

        #endregion

        #region Constructors

        static BigDataManager()
        {
            SetupLogger();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BigDataManager"/> class.
        /// </summary>
        /// <param name="appName">Name of the application.</param>
        /// <param name="appId">The identifier for the application.</param>
        public BigDataManager(string appName, string appId)
        {
            this.bigDataClient = new BigDataClient();

            // Removes "../" and "..\" before the name becomes a folder under
            // CommonApplicationData.
            this.appName = appName?.FixPathTraversal();
            this.appId = appId;

            // The 6-hour default serves as both the timer period and the age at which a queued
            // file is past due.
            this.timeInterval = TimeSpan.FromHours(6);

            // The timer is created stopped; StartAsync starts it.
            this.timer = new Timer(this.timeInterval.TotalMilliseconds);
            this.timer.Elapsed += this.TimerOnElapsed;
            this.timer.AutoReset = true;

            this.maxPackageSizeBytes = BigDataManager.ThreeMegaBytes;

            // Validation runs after FixPathTraversal, so a name made up only of those sequences
            // becomes empty and is rejected.
            if (string.IsNullOrEmpty(this.appName))
            {
                logger?.Error("Error creating BigDataManager.  AppName is null or empty.");
                throw new ArgumentNullException("appName", "appName can not be null or empty");
            }

            if (string.IsNullOrEmpty(this.appId))
            {
                logger?.Error("Error creating BigDataManager.  AppId is null or empty.");
                throw new ArgumentNullException("appId", "appId can not be null or empty");
            }

            var commonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Each application gets its own queue folder; GenerateFilePath creates it on first
            // use.
            this.dataFolder = Path.Combine(commonPath, "Ixtelin", "BigDataSDK", this.appName);
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Occurs when the push status of a file changes.
        /// </summary>
        public event EventHandler<BigDataPushStatusEventArgs> BigDataPushStatusEvent;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether running.
        /// </summary>
        /// <value>
        /// The value indicating whether the CheckDataPastDue is running.
        /// </value>
        public bool IsRunning
        {
            get
            {
                return this.isRunning;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use the staging server instead of the production server.
        /// The staging server is useful for testing pre-production features.  Changes to this property won't take
        /// effect until the next call that goes out to the server.
        /// </summary>
        public bool UseStagingServer
        {
            get { return this.bigDataClient.UseStagingServer; }
            set { this.bigDataClient.UseStagingServer = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Changes the maximum size of the package.
        /// </summary>
        /// <param name="newMaxPackageSize">The new maximum size of the package in bytes.</param>
        /// <param name="canSendNow">Determines if it should check if any file needs to be pushed immediately.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        public async Task ChangeMaxPackageSizeBytesAsync(long newMaxPackageSize, bool canSendNow = false)
        {
            logger?.Debug($"Changing package size from {this.maxPackageSizeBytes} to {newMaxPackageSize}");
            // The new limit applies to the next combine and past-due check. Files already combined
            // are not split.
            this.maxPackageSizeBytes = newMaxPackageSize;
            if (canSendNow && this.CheckIfRunning() && this.CheckDataPastDue(this.timeInterval, this.maxPackageSizeBytes))
            {
                await this.PushDataAsync();
            }
        }

        /// <summary>
        /// Changes the time interval.
        /// </summary>
        /// <param name="newTimeInterval">The new time interval.</param>
        /// <param name="canSendNow">Determines if it should check if any file needs to be pushed immediately.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        public async Task ChangeTimeIntervalAsync(TimeSpan newTimeInterval, bool canSendNow = false)
        {
            logger?.Debug($"Changing time interval from {this.timeInterval} to {newTimeInterval}");
            // Setting Interval on a started System.Timers.Timer restarts its countdown.
            this.timer.Interval = newTimeInterval.TotalMilliseconds;
            this.timeInterval = newTimeInterval;
            if (canSendNow && this.CheckIfRunning() && this.CheckDataPastDue(this.timeInterval, this.maxPackageSizeBytes))
            {
                await this.PushDataAsync();
            }
        }

        /// <summary>
        /// Gets the current maximum package size in bytes.
        /// </summary>
        /// <returns>The current maximum package size in bytes.</returns>
        public long GetCurrentMaxPackageSizeBytes()
        {
            return this.maxPackageSizeBytes;
        }

        /// <summary>
        /// Gets the current time interval.
        /// </summary>
        /// <returns>The current time interval.</returns>
        public TimeSpan GetCurrentTimeInterval()
        {
            return this.timeInterval;
        }

        /// <summary>
        /// Pushes all data.
        /// </summary>
        /// <returns>The <see cref="Task"/>.</returns>
        public async Task PushDataAsync()
        {
            bool doNotPush = true;
            try
            {
                logger?.Debug("Getting files to push");
                // A missing folder means nothing was queued. The method returns before taking the
                // isPushing flag.
                if (!Directory.Exists(this.dataFolder))
                {
                    logger?.Debug($"{this.dataFolder} does not exist");
                    return;
                }

                // Only one push runs at a time. A concurrent call returns at once instead of
                // waiting.
                lock (this.myLock)
                {
                    doNotPush = this.isPushing;
                    if (!doNotPush)
                    {
                        logger?.Debug("Setting isPushing flag to true");
                        this.isPushing = true;
                    }
                }

                if (doNotPush)
                {
                    logger?.Debug("Already pushing in on a different thread");
                    return;
                }

                // Combining first reduces the number of uploads, and each upload needs its own
                // password and URL request.
                await this.CombineMessagePackFiles();

                // Listed after combining, so files merged and deleted by combining are not
                // included.
                var files = Directory.EnumerateFiles(this.dataFolder, "*.mp").ToList();
                foreach (var messagePackFile in files)
                {
                    var status = BigDataPushStatus.Successful;
                    try
                    {
                        bool notRunning;
                        lock (this.myLock)
                        {
                            // Stop takes effect between files; an upload already in progress
                            // completes.
                            notRunning = !this.IsRunning;
                        }

                        if (notRunning)
                        {
                            break;
                        }

                        var fileName = Path.GetFileName(messagePackFile);
                        logger?.Debug("Pushing file: " + fileName);
                        await this.bigDataClient.PostMessagePackFileAsync(messagePackFile, this.appId);
                        logger?.Debug("Pushing file successful: " + fileName);

                        // A file is deleted only after a successful upload, so a failed file stays
                        // queued for the next run.
                        File.Delete(messagePackFile);
                        logger?.Debug("Deleted file: " + fileName);
                    }
                    catch (BigDataException ex)
                    {
                        status = ex.Status;
                        logger?.Error($"Error pushing ({messagePackFile}) to Big Data server ({ex.Status}): {ex.Message}", ex);
                    }
                    catch (Exception ex)
                    {
                        status = BigDataPushStatus.FailedUnspecifiedError;
                        logger?.Error("Error pushing (" + messagePackFile + ") to Big Data server: " + ex.Message, ex);
                    }

                    // Raised once per attempted file, on the pushing thread, for both success and
                    // failure.
                    this.BigDataPushStatusEvent?.Invoke(this, new BigDataPushStatusEventArgs(status, messagePackFile));

                    bool stopPushing;
                    // Connection-level statuses end the run. Per-file errors such as
                    // FailedCannotReadFile or FailedUnspecifiedError move on to the next file.
                    switch (status)
                    {
                        case BigDataPushStatus.NotLoggedIn:
                        case BigDataPushStatus.OfflineMode:
                        case BigDataPushStatus.NetworkError:
                        case BigDataPushStatus.FailedAccessToken:
                        case BigDataPushStatus.FailedUploadUrl:
                            // stop pushing data; give up on this run (try again next time the server is up)
                            // this statuses indicate an error with the connection to the server
                            stopPushing = true;
                            break;
                        default:
                            stopPushing = false;
                            break;
                    }

                    if (stopPushing)
                    {
                        break;
                    }
                }

                logger?.Debug("Done pushing files");
            }
            finally
            {
                // Cleared by the call that set it, even on exception; otherwise every later push
                // would be skipped.
                if (!doNotPush)
                {
                    lock (this.myLock)
                    {
                        this.isPushing = false;
                        logger?.Debug("Setting isPushing flag to false");
                    }
                }
            }
        }

        /// <summary>
        /// Queues the message pack file asynchronous.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="canSendNow">Determines if it should check if any file needs to be pushed immediately.</param>
        /// <returns>The <see cref="Task" />.</returns>
        public async Task<bool> QueueMessagePackFileAsync(string filePath, bool canSendNow = false)
        {
            // Creates the queue folder if needed. The timestamp-plus-GUID name keeps concurrent
            // queue calls from colliding.
            var newFilePath = this.GenerateFilePath();
            bool successful;

            try
            {
                // Copied so the caller keeps its own file. Any copy failure returns false.
                File.Copy(filePath, newFilePath);
                successful = true;
            }
            catch (Exception exp)
            {
                logger?.Error("Error copying file (" + filePath + ") to queue: " + exp.Message, exp);
                successful = false;
            }

            if (canSendNow && this.CheckIfRunning() && this.CheckDataPastDue(this.timeInterval, this.maxPackageSizeBytes))
            {
                await this.PushDataAsync();
            }

            return successful;
        }

        /// <summary>
        /// Queue the serializable data to be sent to the Big Data pipeline.
        /// If the data is too big for the queue it will asynchronously call PushDataAsync.
        /// </summary>
        /// <typeparam name="T">Generic type.</typeparam>
        /// <param name="data">The data.</param>
        /// <param name="canSendNow">Determines if it should check if any file needs to be pushed immediately.</param>
        /// <returns>The <see cref="Task" />.</returns>
        public async Task<bool> QueueSerializableDataAsync<T>(T data, bool canSendNow = false)
            where T : class
        {
            return await this.QueueSerializableDataCollectionAsync(new List<T> { data }, canSendNow);
        }

        /// <summary>
        /// Queue the serializable data to be sent to the Big Data pipeline.
        /// If the data is too big for the queue it will asynchronously call PushDataAsync.
        /// </summary>
        /// <typeparam name="T">Generic type.</typeparam>
        /// <param name="data">The data.</param>
        /// <param name="canSendNow">Determines if it should check if any file needs to be pushed immediately.</param>
        /// <returns>The <see cref="Task" />.</returns>
        public async Task<bool> QueueSerializableDataCollectionAsync<T>(IEnumerable<T> data, bool canSendNow = false)
            where T : class
        {
            if (data == null)
            {
                logger?.Error("Queued null collection");
                return false;
            }

            // Enumerated once. Empty input is rejected without creating a file.
            var updatedList = data.ToList();
            if (!updatedList.Any())
            {
                logger?.Error("Queued empty collection");
                return false;
            }

            var tempFilePath = this.GenerateFilePath();
            bool successful;

            try
            {
                // CreateNew throws rather than overwrite an existing file.
                using (Stream buffer = new FileStream(tempFilePath, FileMode.CreateNew))
                {
                    foreach (var item in updatedList)
                    {
                        // Items are written back to back, so concatenating queue files byte for
                        // byte during combining still yields a valid sequence.
                        await MessagePackSerializer.SerializeAsync(buffer, item);
                    }
                }

                successful = true;
            }
            catch (Exception exp)
            {
                logger?.Error("Error queuing collection: " + exp.Message, exp);
                successful = false;
            }

            if (canSendNow && this.CheckIfRunning() && this.CheckDataPastDue(this.timeInterval, this.maxPackageSizeBytes))
            {
                await this.PushDataAsync();
            }

            return successful;
        }

        /// <summary>
        /// Starts pushing data to the Big Data pipeline.
        /// </summary>
        public async Task StartAsync()
        {
            // Checking and setting under the lock means two StartAsync calls start the timer only
            // once.
            lock (this.myLock)
            {
                if (this.IsRunning)
                {
                    return;
                }

                this.isRunning = true;
            }

            this.timer.Start();
            // Pushes immediately on start only if queued data is past due; otherwise it waits for
            // the timer.
            if (this.CheckDataPastDue(this.timeInterval, this.maxPackageSizeBytes))
            {
                await this.PushDataAsync();
            }
        }

        /// <summary>
        /// Stops all of the pushing of the data.
        /// No additional data can be queued.
        /// Using start again will start the pushing of the data.
        /// </summary>
        public void Stop()
        {
            // Stopping the timer does not cancel a running push; that push finishes its current
            // file and then breaks.
            lock (this.myLock)
            {
                if (this.IsRunning)
                {
                    this.timer.Stop();
                    this.isRunning = false;
                }
            }
        }

        #endregion

        #region Private Methods

        private static void SetupLogger()
        {
            var executableName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            var commonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            Hierarchy logHierarchy;
            try
            {
                logHierarchy = (Hierarchy)LogManager.CreateRepository("BigDataSdk");
            }
            catch (Exception)
            {
                // Repository "BigDataSdk" already exists; get and use it.
                try
                {
                    logHierarchy = (Hierarchy)LogManager.GetRepository("BigDataSdk");
                }
                catch (Exception)
                {
                    // give up (no logging)
                    logHierarchy = null;
                }
            }

            if (logHierarchy == null)
            {
                logger = null;
                return;
            }

            var layout = new PatternLayout();
            layout.ConversionPattern = "%d [%t] %-5p %c [%x] - %m%n";
            layout.ActivateOptions();

            var appender = new RollingFileAppender();
            appender.File = Path.Combine(commonPath, "Ixtelin", "BigDataSDK", "Logs", executableName + "_BigDataManager.log");
            appender.AppendToFile = true;
            appender.MaxSizeRollBackups = 10;
            appender.MaximumFileSize = "5MB";
            appender.RollingStyle = RollingFileAppender.RollingMode.Size;
            appender.StaticLogFileName = true;
            appender.LockingModel = new FileAppender.MinimalLock();
            appender.Layout = layout;
            appender.ActivateOptions();

            logHierarchy.Root.AddAppender(appender);
            logHierarchy.Root.Level = Level.Debug;
            logHierarchy.Configured = true;

            logger = LogManager.GetLogger("BigDataSdk", typeof(BigDataManager));
        }

        /// <summary>
        /// Returns true if any queued file is older than timeSpan by creation time, or if the total
        /// queue size reaches maxSize. With a 3 MB limit, two 1.6 MB files (3.2 MB) trigger a push.
        /// </summary>
        private bool CheckDataPastDue(TimeSpan timeSpan, long maxSize)
        {
            logger?.Debug($"Checking if any files were queued longer than {timeSpan} or larger than {maxSize}");
            if (!Directory.Exists(this.dataFolder))
            {
                logger?.Debug($"{this.dataFolder} does not exist");
                return false;
            }

            var files = Directory.EnumerateFiles(this.dataFolder, "*.mp").ToList();
            var currentTime = DateTime.Now;
            long totalLength = 0;

            var isTimeSpanPastDue = files.Any(f =>
            {
                var isPastDue = false;
                try
                {
                    // A file whose time cannot be read counts as not past due instead of failing
                    // the whole check.
                    isPastDue = currentTime - File.GetCreationTime(f) > timeSpan;
                }
                catch (Exception exp)
                {
                    logger?.Error("Error getting file info for \"" + f + "\": " + exp.Message, exp);
                }

                return isPastDue;
            });

            foreach (var f in files)
            {
                try
                {
                    var fileInfo = new FileInfo(f);
                    // A file whose size cannot be read is left out of the total.
                    totalLength += fileInfo.Length;
                }
                catch (Exception exp)
                {
                    logger?.Error("Error getting file size for \"" + f + "\": " + exp.Message, exp);
                }
            }

            var isMaxSizePastDue = totalLength >= maxSize;

            logger?.Debug($"Files queued longer than {timeSpan}: {isTimeSpanPastDue}");
            logger?.Debug($"Total file size: {totalLength}");

            return isTimeSpanPastDue || isMaxSizePastDue;
        }

        private bool CheckIfRunning()
        {
            bool result;
            lock (this.myLock)
            {
                result = this.IsRunning;
            }

            logger?.Debug($"Currently running? {result}");

            return result;
        }

        /// <summary>
        /// First-fit packing: each file below the limit goes into the first bucket that still has
        /// room. With a 3 MB limit, files of 2, 2 and 1 MB give buckets {2, 1} and {2}.
        /// </summary>
        private async Task CombineMessagePackFiles()
        {
            logger?.Debug("Combining files");

            if (!Directory.Exists(this.dataFolder))
            {
                logger?.Debug($"{this.dataFolder} does not exist");
                return;
            }

            var files = Directory.EnumerateFiles(this.dataFolder, "*.mp").ToList();
            var dataBuckets = new List<DataBucket>();

            foreach (var file in files)
            {
                try
                {
                    var fileInfo = new FileInfo(file);
                    // Files at or above the limit are not bucketed and are uploaded on their own.
                    if (fileInfo.Length < this.maxPackageSizeBytes)
                    {
                        var dataBucket = dataBuckets.FirstOrDefault(b => b.TotalSize + fileInfo.Length <= this.maxPackageSizeBytes);
                        if (dataBucket != null)
                        {
                            dataBucket.AddFile(file, fileInfo.Length);
                        }
                        else
                        {
                            dataBucket = new DataBucket();
                            dataBucket.AddFile(file, fileInfo.Length);
                            dataBuckets.Add(dataBucket);
                        }
                    }
                }
                catch (Exception exp)
                {
                    logger?.Error("Error combining file (" + file + "): " + exp.Message, exp);
                }
            }

            // Buckets holding a single file need no work.
            var filesToCombine = from d in dataBuckets where d.FileList.Count > 1 select d;
            foreach (var combineList in filesToCombine)
            {
                try
                {
                    var fileCombined = combineList.FileList[0];
                    combineList.FileList.RemoveAt(0);
                    // Appends into the first file and deletes each source after copying, so no
                    // record is uploaded twice. If an error interrupts this, sources already
                    // appended are gone and the remaining ones stay queued.
                    using (FileStream writeStream = new FileStream(fileCombined, FileMode.Append))
                    {
                        foreach (var fileAppend in combineList.FileList)
                        {
                            using (FileStream copyFileStream = new FileStream(fileAppend, FileMode.Open))
                            {
                                await copyFileStream.CopyToAsync(writeStream);
                            }

                            File.Delete(fileAppend);
                        }
                    }
                }
                catch (Exception exp)
                {
                    logger?.Error("Failed to combine data files: " + exp.Message, exp);
                }
            }
        }

        private string GenerateFilePath()
        {
            if (!Directory.Exists(this.dataFolder))
            {
                Directory.CreateDirectory(this.dataFolder);
            }

            // Uses local time to the second; the GUID keeps names unique within the same second.
            return Path.Combine(this.dataFolder, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{Guid.NewGuid()}.mp");
        }

        /// <summary>
        /// async void so it can handle Elapsed. An exception escaping PushDataAsync is not returned
        /// to any caller.
        /// </summary>
        private async void TimerOnElapsed(object sender, ElapsedEventArgs args)
        {
            logger?.Debug("Timer elapsed, trying to push data");
            await this.PushDataAsync();
        }

        #endregion
    }
}
