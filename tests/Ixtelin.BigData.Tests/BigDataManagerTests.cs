/*
 * Each test drives a BigDataManager against the production server, using a fresh app name and a
 * fresh app id. The app name gives the test its own queue folder under SdkFolder, and the app id
 * gives it its own upload folder on the server. Every push status the manager raises is recorded
 * in order, so the tests can check both how many pushes ran and how each one ended. Dispose stops
 * the manager and deletes the queue folder that QueuedFiles counts.
 */
namespace Ixtelin.BigData.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Xunit;

    public class BigDataManagerTests : IDisposable
    {
        /// <summary>
        /// The tests expect the manager to keep each app's queue folder and the Logs folder under
        /// this path.
        /// </summary>
        private static readonly string SdkFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixtelin", "BigDataSDK");

        private readonly string appName = "BigDataManagerTests_" + Guid.NewGuid().ToString("N");
        private readonly string appId = "manager-" + Guid.NewGuid().ToString("N");
        private readonly string queueFolder;
        private readonly BigDataManager manager;
        /// <summary>
        /// The push event can fire on a timer push while the test thread polls Count, so the
        /// statuses go into a concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<BigDataPushStatus> statuses = new ConcurrentQueue<BigDataPushStatus>();

        public BigDataManagerTests()
        {
            StubServer.Production.Start();
            this.queueFolder = Path.Combine(SdkFolder, this.appName);
            this.manager = new BigDataManager(this.appName, this.appId);
            // The handler is attached before any call, so no status is missed.
            this.manager.BigDataPushStatusEvent += (sender, args) => this.statuses.Enqueue(args.Status);
        }

        public void Dispose()
        {
            // The manager is stopped first, so a timer push cannot touch the folder while it is
            // being deleted.
            this.manager.Stop();
            // The folder exists only after something has been queued.
            if (Directory.Exists(this.queueFolder))
            {
                Directory.Delete(this.queueFolder, true);
            }
        }

        [Fact]
        public async Task ConstructorRefusesMissingNamesAndQueuesUnderTheCleanedName()
        {
            Assert.Throws<ArgumentNullException>(() => new BigDataManager(null, this.appId));
            Assert.Throws<ArgumentNullException>(() => new BigDataManager(string.Empty, this.appId));
            // A name made only of dots and slashes counts as missing: once cleaned, nothing is
            // left of it.
            Assert.Throws<ArgumentNullException>(() => new BigDataManager("../..\\../", this.appId));
            Assert.Throws<ArgumentNullException>(() => new BigDataManager("....//..\\../", this.appId));
            Assert.Throws<ArgumentNullException>(() => new BigDataManager(this.appName, null));
            Assert.Throws<ArgumentNullException>(() => new BigDataManager(this.appName, string.Empty));

            // The leading "../" is dropped, so the file lands in the folder of the bare app name
            // that QueuedFiles reads.
            Assert.True(await new BigDataManager("../" + this.appName, this.appId).QueueSerializableDataAsync("data"));
            Assert.Single(this.QueuedFiles());
        }

        [Fact]
        public async Task QueueCallsReturnFalseForMissingInput()
        {
            Assert.False(await this.manager.QueueSerializableDataCollectionAsync<string>(null));
            Assert.False(await this.manager.QueueSerializableDataCollectionAsync(new string[0]));
            Assert.False(await this.manager.QueueMessagePackFileAsync(Path.Combine(this.queueFolder, "missing.mp")));
            // None of the three refused calls may create a queue file.
            Assert.Empty(this.QueuedFiles());
        }

        [Fact]
        public async Task PushCombinesSmallFilesFirstFitUploadsAndDeletesThem()
        {
            var filePath = Path.GetTempFileName();
            File.WriteAllBytes(filePath, Enumerable.Repeat((byte)0xc0, 60).ToArray());
            // A 100-byte limit keeps the two 60-byte files out of one package, since 60 + 60 =
            // 120.
            await this.manager.ChangeMaxPackageSizeBytesAsync(100);
            await this.manager.StartAsync();
            var pushedAgain = false;
            var thirdPush = Task.CompletedTask;
            // The handler runs on the first status of the push below, while that push is still
            // running; the flag makes it ask for more pushes only once.
            this.manager.BigDataPushStatusEvent += (sender, args) =>
            {
                if (!pushedAgain)
                {
                    // Both pushes asked for while one runs are turned away: neither uploads a file twice.
                    pushedAgain = true;
                    this.manager.PushDataAsync();
                    thirdPush = this.manager.PushDataAsync();
                }
            };

            Assert.True(await this.manager.QueueMessagePackFileAsync(filePath));
            Assert.True(await this.manager.QueueMessagePackFileAsync(filePath));
            Assert.True(await this.manager.QueueSerializableDataCollectionAsync(new[] { "first", "second" }));
            Assert.Equal(3, this.QueuedFiles().Length);
            await this.manager.PushDataAsync();
            // Awaiting thirdPush makes sure nothing is still uploading when the uploads are
            // counted.
            await thirdPush;

            // 60 + 60 bytes don't fit in 100, so the 13 bytes of strings join one of the files.
            Assert.Equal(new[] { 60, 73 }, StubServer.Production.Uploads(this.appId).Select(upload => upload.Length).OrderBy(length => length));
            Assert.Equal(new[] { BigDataPushStatus.Successful, BigDataPushStatus.Successful }, this.statuses);
            Assert.Empty(this.QueuedFiles());
            File.Delete(filePath);
        }

        [Fact]
        public async Task UnreachableServerEndsTheRunAtTheFirstFileAndKeepsTheQueue()
        {
            // With a 1-byte limit the queue is past due, so StartAsync pushes at once while the
            // server is down.
            await this.manager.ChangeMaxPackageSizeBytesAsync(1);
            await this.manager.QueueSerializableDataAsync("first");
            await this.manager.QueueSerializableDataAsync("second");

            StubServer.Production.Stop();
            try
            {
                await this.manager.StartAsync();
            }
            finally
            {
                StubServer.Production.Start();
            }

            // A single NetworkError, not two: the run ends at the first failed file and both files
            // stay queued.
            Assert.Equal(new[] { BigDataPushStatus.NetworkError }, this.statuses);
            Assert.Equal(2, this.QueuedFiles().Length);
        }

        [Fact]
        public async Task StartAsyncPushesOnlyAPastDueQueueAndStopHaltsPushing()
        {
            await this.manager.QueueSerializableDataAsync("small");
            await this.manager.StartAsync();
            // One small file under the default limit is not past due, so StartAsync leaves it
            // queued.
            Assert.Single(this.QueuedFiles());

            this.manager.Stop();
            await this.manager.ChangeMaxPackageSizeBytesAsync(1);
            // After Stop, lowering the limit to 1 makes the queue past due, and the next
            // StartAsync uploads the file.
            await this.manager.StartAsync();
            Assert.Empty(this.QueuedFiles());
            Assert.Single(StubServer.Production.Uploads(this.appId));

            this.manager.Stop();
            Assert.False(this.manager.IsRunning);
            await this.manager.QueueSerializableDataAsync("after stop");
            // A stopped manager does not push, so the file stays queued and the upload count stays
            // at one.
            await this.manager.PushDataAsync();
            Assert.Single(this.QueuedFiles());
            Assert.Single(StubServer.Production.Uploads(this.appId));
        }

        [Fact]
        public async Task CanSendNowPushesAPastDueQueueOnAStartedManager()
        {
            var filePath = Path.GetTempFileName();
            File.WriteAllBytes(filePath, new byte[] { 0xc0 });
            await this.manager.StartAsync();
            await this.manager.QueueSerializableDataAsync("queued");

            // With a 1-byte limit every queued file is past due. Passing true then pushes at once,
            // here and in the two queue calls below, for three uploads in all.
            await this.manager.ChangeMaxPackageSizeBytesAsync(1, true);
            Assert.Empty(this.QueuedFiles());
            Assert.True(await this.manager.QueueSerializableDataAsync("now", true));
            Assert.Empty(this.QueuedFiles());
            Assert.True(await this.manager.QueueMessagePackFileAsync(filePath, true));
            Assert.Empty(this.QueuedFiles());

            Assert.Equal(3, StubServer.Production.Uploads(this.appId).Length);
            Assert.Equal(Enumerable.Repeat(BigDataPushStatus.Successful, 3), this.statuses);
            File.Delete(filePath);
        }

        [Fact]
        public async Task OldFilesArePastDueAndTheTimerPushesUntilStopped()
        {
            await this.manager.StartAsync();
            await this.manager.QueueSerializableDataAsync("old");
            // After waiting 2 seconds the queued file is older than the 1-second interval set
            // next, so it counts as past due at once.
            await Task.Delay(TimeSpan.FromSeconds(2));
            await this.manager.ChangeTimeIntervalAsync(TimeSpan.FromSeconds(1), true);
            Assert.Empty(this.QueuedFiles());

            await this.manager.QueueSerializableDataAsync("tick");

            var watch = Stopwatch.StartNew();
            // No call pushes "tick"; only the timer can. The loop polls every 200 ms and gives up
            // after 60 s, so a timer that never fires makes the asserts fail instead of hanging
            // the test.
            while ((this.QueuedFiles().Length > 0 || this.statuses.Count < 2) && watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                await Task.Delay(200);
            }

            Assert.Equal(new[] { BigDataPushStatus.Successful, BigDataPushStatus.Successful }, this.statuses);

            this.manager.Stop();
            await this.manager.QueueSerializableDataAsync("after stop");
            // Five seconds cover several 1-second intervals, which shows the stopped timer uploads
            // nothing more.
            await Task.Delay(TimeSpan.FromSeconds(5));
            Assert.Single(this.QueuedFiles());
            Assert.Equal(2, StubServer.Production.Uploads(this.appId).Length);
        }

        [Fact]
        public async Task UseStagingServerPassesToTheClient()
        {
            StubServer.Staging.Start();
            this.manager.UseStagingServer = true;
            await this.manager.ChangeMaxPackageSizeBytesAsync(1);
            await this.manager.QueueSerializableDataAsync("staged");

            await this.manager.StartAsync();

            Assert.Single(StubServer.Staging.Uploads(this.appId));
            Assert.Empty(StubServer.Production.Uploads(this.appId));
        }

        [Fact]
        public async Task EachClassWritesItsLogFile()
        {
            // Nothing has been queued, so the queue folder does not exist; the push below is
            // expected to log that.
            var missingFile = Path.Combine(this.queueFolder, "missing.mp");
            await Assert.ThrowsAsync<BigDataException>(() => new BigDataClient().PostMessagePackFileAsync(missingFile, this.appId));
            await this.manager.PushDataAsync();

            Assert.Contains("Posting MessagePack file: " + missingFile, ReadLog("BigDataClient"));
            Assert.Contains(this.queueFolder + " does not exist", ReadLog("BigDataManager"));
        }

        private static string ReadLog(string className)
        {
            // The log name comes from the running process's main module, so it is the test host's
            // name and not this assembly's.
            var executableName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            // FileShare.ReadWrite lets the log be read while the writing side may still hold it
            // open.
            using (var stream = new FileStream(Path.Combine(SdkFolder, "Logs", $"{executableName}_{className}.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private string[] QueuedFiles()
        {
            // Only .mp files count as queued, and a folder that was never created counts as an
            // empty queue.
            return Directory.Exists(this.queueFolder) ? Directory.GetFiles(this.queueFolder, "*.mp") : new string[0];
        }
    }
}
