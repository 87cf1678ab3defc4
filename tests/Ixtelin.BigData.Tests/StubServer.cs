namespace Ixtelin.BigData.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// Runs the stand-in BigData server of stubs/ on a free loopback port. BigDataClient reads its
    /// addresses once, so the production and staging settings are put in the environment when this
    /// assembly loads, before any test touches BigDataClient.
    /// </summary>
    internal class StubServer
    {
        public static readonly StubServer Production = new StubServer();

        public static readonly StubServer Staging = new StubServer();

        private Process process;

        private StubServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            this.Folder = Path.Combine(Path.GetTempPath(), "BigDataStubServer", Guid.NewGuid().ToString("N"));
        }

        public int Port { get; }

        public string Folder { get; }

        [ModuleInitializer]
        internal static void PointClientAtStubs()
        {
            Environment.SetEnvironmentVariable("BIGDATA_SERVER_URL", $"http://127.0.0.1:{Production.Port}");
            Environment.SetEnvironmentVariable("BIGDATA_STAGING_SERVER_URL", $"http://127.0.0.1:{Staging.Port}");
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                Production.Stop();
                Staging.Stop();
            };
        }

        /// <summary>
        /// Starts the server unless it runs, and waits until it takes connections.
        /// </summary>
        public void Start()
        {
            if (this.process != null)
            {
                return;
            }

            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BigDataServer.dll"));
            info.ArgumentList.Add(this.Port.ToString());
            info.ArgumentList.Add(this.Folder);
            this.process = Process.Start(info);
            this.process.BeginOutputReadLine();
            this.process.BeginErrorReadLine();
            for (var attempt = 0; attempt < 300; attempt++)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, this.Port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }

            Assert.Fail("The stand-in BigData server did not start");
        }

        public void Stop()
        {
            this.process?.Kill();
            this.process?.WaitForExit();
            this.process = null;
        }

        /// <summary>
        /// Gets the bodies that the server stored for an app.
        /// </summary>
        public byte[][] Uploads(string appId)
        {
            var appFolder = Path.Combine(this.Folder, appId);
            return Directory.Exists(appFolder) ? Directory.GetFiles(appFolder).Select(File.ReadAllBytes).ToArray() : new byte[0][];
        }
    }
}
