/*
 * Sends MessagePack data to a telemetry server in three HTTP steps: the app id is posted to a
 * password endpoint, the returned password is posted to a data-pipeline endpoint to get an upload
 * URL, and the bytes are then PUT to that URL. The file-based and object-based entry points run
 * this same sequence, and object collections are first serialized back to back into one memory
 * stream. Every failure reaches the caller as a BigDataException whose status names the step that
 * failed. Logging goes through a log4net repository set up once by the static constructor, and the
 * staging flag is read again on each request.
 */
namespace Ixtelin.BigData
{
    using log4net;
    using log4net.Appender;
    using log4net.Core;
    using log4net.Layout;
    using log4net.Repository.Hierarchy;
    using MessagePack;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// BigData client.
    /// </summary>
    public class BigDataClient : IBigDataClient
    {
        #region Private Fields

        /// <summary>
        /// Production and staging URLs are chosen per call from UseStagingServer, so changing the
        /// property affects the next password or upload-URL request. The server part comes from
        /// BIGDATA_SERVER_URL (production) or BIGDATA_STAGING_SERVER_URL (staging) when set.
        /// </summary>
        private static readonly string DataPipelineUrl = (Environment.GetEnvironmentVariable("BIGDATA_SERVER_URL") ?? "https://telemetry.example") + "/datapipeline";

        /// <summary>
        /// Stays null when the log repository cannot be created or fetched, which is why every use
        /// is null-conditional.
        /// </summary>
        private static ILog logger;

        private static readonly string PasswordUrl = (Environment.GetEnvironmentVariable("BIGDATA_SERVER_URL") ?? "https://telemetry.example") + "/password";

        private static readonly string StagingDataPipelineUrl = (Environment.GetEnvironmentVariable("BIGDATA_STAGING_SERVER_URL") ?? "https://telemetry-staging.example") + "/datapipeline";

        private static readonly string StagingPasswordUrl = (Environment.GetEnvironmentVariable("BIGDATA_STAGING_SERVER_URL") ?? "https://telemetry-staging.example") + "/password";

        #endregion

        #region Constructors

        /// <summary>
        /// Runs once, before the class is first used, so the logger is ready before any instance
        /// method runs.
        /// </summary>
        static BigDataClient()
        {
            SetupLogger();
        }

        /// <summary>
        /// UseStagingServer starts false, so requests go to the production URLs until it is set.
        /// </summary>
        public BigDataClient()
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether to use the staging server instead of the production server.
        /// The staging server is useful for testing pre-production features.  Changes to this property won't take
        /// effect until the next call that goes out to the server.
        /// </summary>
        public bool UseStagingServer { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// The upload MessagePack file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="appId">The application with which this file is associated.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        public async Task PostMessagePackFileAsync(string filePath, string appId)
        {
            try
            {
                logger?.Debug("Posting MessagePack file: " + filePath);

                // get password
                var password = await this.GetPasswordAsync(appId);
                // A response made only of quotes and newlines strips to empty, so it fails here
                // before any upload URL is requested.
                if (string.IsNullOrEmpty(password))
                {
                    throw new BigDataException("Error getting password", BigDataPushStatus.FailedAccessToken);
                }

                // get upload URL
                var uploadURL = await this.GetUploadUrlAsync(password);
                if (string.IsNullOrEmpty(uploadURL))
                {
                    throw new BigDataException("Error getting upload URL", BigDataPushStatus.FailedUploadUrl);
                }

                // The file is opened only after both server calls succeed, so a missing file is
                // reported through the general catch as FailedUnspecifiedError.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // upload file
                    await this.UploadMessagePackFileAsync(uploadURL, fs);
                }
            }
            catch (HttpRequestException ex)
            {
                // HttpRequestException comes from PostWebRequestAsync; upload failures are already
                // wrapped by UploadMessagePackFileAsync, so they reach the next branch instead.
                throw new BigDataException($"Failed to upload file: {filePath}", BigDataPushStatus.NetworkError, ex);
            }
            catch (BigDataException e)
            {
                // Rewrapped to add the file path while keeping the inner status, which
                // BigDataManager inspects to decide whether to stop its push loop.
                var exp = new BigDataException("Failed to upload file: " + filePath, e.Status, e);
                logger?.Error("Failed to upload file: " + filePath, exp);
                throw exp;
            }
            catch (Exception e)
            {
                // Any other exception, such as a failed file open, keeps its message but gets the
                // unspecified status.
                var exp = new BigDataException("Failed to upload file (" + filePath + "): " + e.Message, BigDataPushStatus.FailedUnspecifiedError, e);
                logger?.Error("Failed to upload file: " + filePath, exp);
                throw exp;
            }
        }

        /// <summary>
        /// The post serializable data.
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        /// <param name="data">The data.</param>
        /// <param name="appId">The application with associated to this data.</param>
        /// <returns>The <see cref="Task" />.</returns>
        public async Task PostSerializableDataAsync<T>(T data, string appId)
            where T : class
        {
            logger?.Debug($"Sending data: Type = {typeof(T)}");
            // A null object becomes a one-element list, so it passes the empty check below.
            await this.PostSerializableDataCollectionAsync(new List<T> { data }, appId);
        }

        /// <summary>
        /// The post serializable data.
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        /// <param name="data">The data.</param>
        /// <param name="appId">The application with associated to this data.</param>
        /// <returns>The <see cref="Task" />.</returns>
        public async Task PostSerializableDataCollectionAsync<T>(IEnumerable<T> data, string appId)
            where T : class
        {
            try
            {
                // Materialized once so the empty check and the serialization see the same items; a
                // null collection throws here and ends up as FailedUnspecifiedError.
                var updatedList = data.ToList();
                if (!updatedList.Any())
                {
                    // The catch below wraps this again and keeps InvalidInput.
                    var exp = new BigDataException("No data objects to send", BigDataPushStatus.InvalidInput);
                    logger?.Error("Failed to post data", exp);
                    throw exp;
                }

                logger?.Debug($"Sending data: Count = {updatedList.Count}, Type = {typeof(T)}");

                using (var stream = new MemoryStream())
                {
                    foreach (var item in updatedList)
                    {
                        // Values are written one after another with no array header, giving the
                        // same layout as the manager's queued .mp files and their appended
                        // combinations.
                        await MessagePackSerializer.SerializeAsync(stream, item);
                    }

                    stream.Flush();
                    // Rewinding is needed before reading; UploadMessagePackFileAsync also resets
                    // Position itself.
                    stream.Position = 0;

                    // get password
                    var password = await this.GetPasswordAsync(appId);
                    if (string.IsNullOrEmpty(password))
                    {
                        throw new BigDataException("Error getting password", BigDataPushStatus.FailedAccessToken);
                    }

                    // get upload URL
                    var uploadURL = await this.GetUploadUrlAsync(password);
                    if (string.IsNullOrEmpty(uploadURL))
                    {
                        throw new BigDataException("Error getting upload URL", BigDataPushStatus.FailedUploadUrl);
                    }

                    // Awaited inside the using block, so the memory stream is disposed only after
                    // the PUT completes.
                    await this.UploadMessagePackFileAsync(uploadURL, stream);
                }
            }
            catch (HttpRequestException ex)
            {
                throw new BigDataException("Failed to upload data collection", BigDataPushStatus.NetworkError, ex);
            }
            catch (BigDataException e)
            {
                var exp = new BigDataException("Failed to upload data collection", e.Status, e);
                logger?.Error("Failed to post data collection", exp);
                throw exp;
            }
            catch (Exception e)
            {
                var exp = new BigDataException("Failed to upload data collection: " + e.Message, BigDataPushStatus.FailedUnspecifiedError, e);
                logger?.Error("Failed to post data collection", exp);
                throw exp;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Creates or reuses the log4net repository named BigDataSdk, the same name BigDataManager
        /// uses, and attaches a rolling file appender under common application data.
        /// </summary>
        private static void SetupLogger()
        {
            var executableName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            var commonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            Hierarchy logHierarchy;
            try
            {
                // CreateRepository throws if the name already exists, for example when
                // BigDataManager's static constructor ran first; the fallback fetches the existing
                // repository.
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
            // Both classes add their appender to the same root, so once both static constructors
            // have run, messages from either logger go to both log files.
            appender.File = Path.Combine(commonPath, "Ixtelin", "BigDataSDK", "Logs", executableName + "_BigDataClient.log");
            appender.AppendToFile = true;
            appender.MaxSizeRollBackups = 10;
            appender.MaximumFileSize = "5MB";
            // Rolls by size: when a file reaches 5MB it is rolled, keeping up to 10 backups, which
            // is roughly 55MB per executable.
            appender.RollingStyle = RollingFileAppender.RollingMode.Size;
            appender.StaticLogFileName = true;
            // MinimalLock opens the file only for each write, so other processes using the same
            // path are not locked out between writes.
            appender.LockingModel = new FileAppender.MinimalLock();
            appender.Layout = layout;
            appender.ActivateOptions();

            logHierarchy.Root.AddAppender(appender);
            // Debug on the root lets every Debug call in this class through.
            logHierarchy.Root.Level = Level.Debug;
            logHierarchy.Configured = true;

            logger = LogManager.GetLogger("BigDataSdk", typeof(BigDataClient));
        }

        /// <summary>
        /// Opens the file and delegates to the stream overload; any failure, including the
        /// overload's own BigDataException, is rewrapped as FailedCannotReadFile.
        /// </summary>
        private string GetChecksum(string filename)
        {
            string hashString = null;
            try
            {
                using (FileStream file = File.OpenRead(filename))
                {
                    hashString = this.GetChecksum(file);
                }
            }
            catch (Exception e)
            {
                var exp = new BigDataException("Failed to get MD5 checksum of file " + filename, BigDataPushStatus.FailedCannotReadFile, e);
                logger?.Error($"Error getting MD5 checksum for file: {filename}", exp);
                throw exp;
            }

            return hashString;
        }

        private string GetChecksum(Stream stream)
        {
            try
            {
                byte[] hash = null;
                using (var md5Instance = MD5.Create())
                {
                    // The stream is rewound so the whole content is hashed, which requires a
                    // seekable stream.
                    stream.Position = 0;
                    hash = md5Instance.ComputeHash(stream);
                }

                StringBuilder hashString = new StringBuilder();
                foreach (var hashElement in hash)
                {
                    // "X2" gives two uppercase hex digits per byte, so the 16-byte MD5 becomes a
                    // 32-character string.
                    hashString.Append(hashElement.ToString("X2"));
                }

                return hashString.ToString();
            }
            catch (Exception e)
            {
                var exp = new BigDataException("Failed to get MD5 checksum", BigDataPushStatus.FailedCannotReadFile, e);
                logger?.Error("Error getting MD5 checksum", exp);
                throw exp;
            }
        }

        /// <summary>
        /// Posts the JSON body {"app_id": appId} and treats the response body as the password.
        /// </summary>
        private async Task<string> GetPasswordAsync(string appId)
        {
            logger?.Debug("Getting password");
            Dictionary<string, string> postParam = new Dictionary<string, string>();
            postParam.Add("app_id", appId);
            // Every double quote and newline is removed, so a body of "abc" followed by a newline
            // becomes abc.
            var result = (await this.PostWebRequestAsync(this.UseStagingServer ? StagingPasswordUrl : PasswordUrl, postParam))?.Replace("\"", string.Empty).Replace("\n", string.Empty);

            return result;
        }

        /// <summary>
        /// Posts the password and returns the response body, stripped the same way, as the upload
        /// URL.
        /// </summary>
        private async Task<string> GetUploadUrlAsync(string password)
        {
            logger?.Debug("Getting upload URL");
            Dictionary<string, string> postParam = new Dictionary<string, string>();
            postParam.Add("password", password);
            var result = await this.PostWebRequestAsync(this.UseStagingServer ? StagingDataPipelineUrl : DataPipelineUrl, postParam);

            var responseLog = string.Empty;
            // Responses shorter than 4 characters are logged as empty.
            if (!string.IsNullOrEmpty(result) && result.Length >= 4)
            {
                var partSize = result.Length / 4;
                var tailDataSize = Math.Min(10, partSize);
                // Only a head and tail are logged: for 40 characters, partSize is 10 and the tail
                // is min(10, 10) = 10, giving characters 0–9, "...", and 30–39; for 20 characters,
                // both parts are 5.
                responseLog = result.Substring(0, partSize) + "..." + result.Substring(result.Length - tailDataSize, tailDataSize);
            }

            logger?.Debug("Response: " + responseLog);

            return result?.Replace("\"", string.Empty).Replace("\n", string.Empty);
        }

        /// <summary>
        /// A new HttpClient is created and disposed on every call, and the parameter dictionary is
        /// sent as a JSON object.
        /// </summary>
        private async Task<string> PostWebRequestAsync(string uri, Dictionary<string, string> parameters)
        {
            logger?.Debug("Posting web request");
            string result;
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var serializedData = JsonConvert.SerializeObject(parameters);
                using (var request = new HttpRequestMessage(HttpMethod.Post, uri))
                {
                    request.Content = new StringContent(serializedData, Encoding.UTF8, "application/json");
                    var responseMsg = await client.SendAsync(request);
                    // The body is read before the status check so the status can be logged; on a
                    // non-success status the body is discarded and HttpRequestException
                    // propagates.
                    result = await responseMsg.Content.ReadAsStringAsync();

                    logger?.Debug($"Post Web Request HttpResponseMessage status code: {responseMsg.StatusCode}");
                    responseMsg.EnsureSuccessStatusCode();
                }
            }

            return result;
        }

        /// <summary>
        /// PUTs the raw stream bytes to the URL as the request body without setting a content type.
        /// </summary>
        private async Task UploadMessagePackFileAsync(string url, Stream dataStream)
        {
            try
            {
                logger?.Debug("Uploading MessagePack file");

                using (HttpClient client = new HttpClient())
                {
                    // Rewound so the upload starts at the first byte whatever position the caller
                    // left.
                    dataStream.Position = 0;
                    var fileContent = new StreamContent(dataStream);
                    var response = await client.PutAsync(url, fileContent);

                    logger?.Debug($"Upload MessagePack file HttpResponseMessage status code: {response.StatusCode}");

                    response.EnsureSuccessStatusCode();
                    if (!response.IsSuccessStatusCode)
                    {
                        // this is expected to not be reached because calling response.EnsureSuccessStatusCode() above will cause an exception for unsuccessful status codes
                        var contentStr = await response.Content.ReadAsStringAsync();
                        throw new BigDataException($"Failed to push file: {contentStr} ({response.StatusCode})", BigDataPushStatus.FailedUnspecifiedError);
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                // Becomes NetworkError, which is one of the statuses that makes BigDataManager
                // stop its current push run.
                throw new BigDataException("Failed to upload", BigDataPushStatus.NetworkError, ex);
            }
            catch (Exception ex)
            {
                // Anything else, such as a timeout surfacing as TaskCanceledException, gets the
                // unspecified status, and the push loop moves on to the next file.
                throw new BigDataException("Failed to upload", BigDataPushStatus.FailedUnspecifiedError, ex);
            }
        }

        #endregion
    }
}
