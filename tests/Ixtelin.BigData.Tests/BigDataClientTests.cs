/*
 * Each test posts through BigDataClient to the production server started in the constructor, then
 * reads back what the server stored for the test's own app id. The tests check that the file bytes
 * arrive unchanged, that items arrive in order, how each failure maps to a status, and that the
 * staging switch routes uploads to the other server.
 */
namespace Ixtelin.BigData.Tests
{
    using MessagePack;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading.Tasks;
    using Xunit;

    public class BigDataClientTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own app id and its own
        /// upload folder; no other test's uploads can reach the assertions.
        /// </summary>
        private readonly string appId = "client-" + Guid.NewGuid().ToString("N");

        public BigDataClientTests()
        {
            // Start returns at once when the server already runs, so only the first test pays for
            // launching it.
            StubServer.Production.Start();
        }

        [Fact]
        public async Task PostMessagePackFileStoresTheFileBytes()
        {
            var filePath = Path.GetTempFileName();
            var bytes = new byte[] { 0x93, 0x01, 0xa2, 0x68, 0x69, 0xc0 };
            File.WriteAllBytes(filePath, bytes);

            await new BigDataClient().PostMessagePackFileAsync(filePath, this.appId);

            // The single stored body must equal the file byte for byte.
            Assert.Equal(new[] { bytes }, StubServer.Production.Uploads(this.appId));
            File.Delete(filePath);
        }

        [Fact]
        public async Task PostSerializableDataStoresTheItemsInOrder()
        {
            var client = new BigDataClient();
            await client.PostSerializableDataCollectionAsync(new[] { "alpha", "beta", "gamma" }, this.appId);
            // This call uses a second app id so that each upload can be checked on its own with
            // Assert.Single.
            await client.PostSerializableDataAsync("single", this.appId + "-single");

            // The three items come back from one upload, which shows that the collection went up
            // as a single body with its items in order.
            Assert.Equal(new[] { "alpha", "beta", "gamma" }, ReadItems(Assert.Single(StubServer.Production.Uploads(this.appId))));
            Assert.Equal(new[] { "single" }, ReadItems(Assert.Single(StubServer.Production.Uploads(this.appId + "-single"))));
        }

        [Fact]
        public async Task FailuresComeAsBigDataExceptionsWithTheirStatus()
        {
            var client = new BigDataClient();

            var empty = await Assert.ThrowsAsync<BigDataException>(() => client.PostSerializableDataCollectionAsync(new string[0], this.appId));
            Assert.Equal(BigDataPushStatus.InvalidInput, empty.Status);

            // The server only writes into app subfolders, so this file directly under Folder never
            // exists.
            var missing = await Assert.ThrowsAsync<BigDataException>(() => client.PostMessagePackFileAsync(Path.Combine(StubServer.Production.Folder, "missing.mp"), this.appId));
            Assert.Equal(BigDataPushStatus.FailedUnspecifiedError, missing.Status);

            // The server refuses an empty app id with 400.
            var refused = await Assert.ThrowsAsync<BigDataException>(() => client.PostSerializableDataAsync("data", string.Empty));
            Assert.Equal(BigDataPushStatus.NetworkError, refused.Status);

            // The server is killed so the next post cannot connect; the finally block restarts it,
            // because later tests run one after another against the same instance.
            StubServer.Production.Stop();
            try
            {
                var unreachable = await Assert.ThrowsAsync<BigDataException>(() => client.PostSerializableDataAsync("data", this.appId));
                Assert.Equal(BigDataPushStatus.NetworkError, unreachable.Status);
            }
            finally
            {
                StubServer.Production.Start();
            }

            // None of the four failed calls may have left an upload behind.
            Assert.Empty(StubServer.Production.Uploads(this.appId));
        }

        [Fact]
        public async Task UseStagingServerSendsToTheStagingServer()
        {
            StubServer.Staging.Start();
            var client = new BigDataClient { UseStagingServer = true };

            await client.PostSerializableDataAsync("staged", this.appId);

            Assert.Single(StubServer.Staging.Uploads(this.appId));
            // Production gets nothing, so the upload went only to staging.
            Assert.Empty(StubServer.Production.Uploads(this.appId));
        }

        /// <summary>
        /// Reads back-to-back MessagePack strings.
        /// </summary>
        private static List<string> ReadItems(byte[] bytes)
        {
            var items = new List<string>();
            var memory = new ReadOnlyMemory<byte>(bytes);
            while (!memory.IsEmpty)
            {
                items.Add(MessagePackSerializer.Deserialize<string>(memory, out var bytesRead));
                // bytesRead is the size of the item just read, so each slice starts at the next
                // item, and the loop stops once every byte has been used.
                memory = memory.Slice(bytesRead);
            }

            return items;
        }
    }
}
