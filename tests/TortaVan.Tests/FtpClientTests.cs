/*
 * Runs TortaVan.FTP.FtpClient against a local pyftpdlib server that a class fixture starts once
 * for all tests in the class. The tests cover listing, file sizes including one over 2 GiB, a
 * download checked byte for byte with progress reaching 100, refusal of TLS by a plain server, a
 * missing file as SessionRemoteException, a closed port, and the assembly resolver that only
 * answers for WinSCPnet.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TortaVan.FTP;
using Xunit;

namespace TortaVan.Tests
{
    /// <summary>
    /// An anonymous, read-only pyftpdlib server on 127.0.0.1 serving rec/a.bin and rec/old/big.bin,
    /// a sparse file of 3 GiB.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// The bytes are i * 7 cut to a byte, so the content varies and a shifted or truncated
        /// download cannot compare equal.
        /// </summary>
        public readonly byte[] Data = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
        public readonly Uri Uri;
        private readonly Process _process;

        public FtpServer()
        {
            var root = Archives.NewDir();
            Directory.CreateDirectory(Path.Combine(root, "rec", "old"));
            File.WriteAllBytes(Path.Combine(root, "rec", "a.bin"), Data);
            using (var big = File.Create(Path.Combine(root, "rec", "old", "big.bin")))
                big.SetLength(3L << 30);
            var port = FreePort();
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -d {root}")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            // Both redirected streams are read asynchronously so that full pipe buffers cannot
            // block the server process.
            _process.BeginErrorReadLine();
            _process.BeginOutputReadLine();
            Uri = new Uri($"ftp://127.0.0.1:{port}/rec/");
            // Polls up to 100 times at 100 ms, about 10 seconds, until a TCP connect to the port
            // succeeds.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("pyftpdlib did not start");
        }

        /// <summary>
        /// Binding to port 0 lets the system choose a free port, and stopping the listener releases
        /// it for the server or for the closed-port test.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }

    /// <summary>
    /// IClassFixture gives all tests in this class the same FtpServer instance, which is disposed
    /// after the last one.
    /// </summary>
    public class FtpClientTests : IClassFixture<FtpServer>
    {
        private readonly FtpServer _server;

        public FtpClientTests(FtpServer server)
        {
            _server = server;
        }

        [Fact]
        public void ListsSizesAndDownloadsWithProgress()
        {
            var client = new FtpClient();
            var percents = new List<double>();
            client.PercentChanged += (s, e) => percents.Add(e.Value);
            Assert.True(client.Connect(_server.Uri));

            // The fixture Uri ends in /rec/, so the listing holds a.bin and the old directory.
            Assert.Equal(new[] { "old" }, client.GetDirectories());
            Assert.Equal(new[] { "a.bin" }, client.GetFiles());
            var file = client.ListDirectory().Single(x => !x.IsDirectory);
            Assert.Equal(_server.Data.Length, file.Length);
            Assert.Equal(_server.Data.Length, client.GetFileSize("a.bin"));

            var dir = Archives.NewDir();
            var path = client.DownloadFile("a.bin", dir);

            Assert.Equal(Path.Combine(dir, "a.bin"), path);
            Assert.Equal(_server.Data, File.ReadAllBytes(path));
            Assert.NotEmpty(percents);
            Assert.Equal(100, percents.Last());
        }

        [Fact]
        public void ListsFileOverTwoGigabytes()
        {
            // The relative "old/" resolves against /rec/ to /rec/old/, where the sparse 3 GiB file
            // is.
            var client = new FtpClient { Uri = new Uri(_server.Uri, "old/") };

            Assert.Equal(3L << 30, client.ListDirectory().Single().Length);
        }

        [Fact]
        public void EnableSslRefusesServerWithoutTls()
        {
            // The plain server has no TLS, so Connect is expected to return false rather than
            // throw.
            Assert.False(new FtpClient { EnableSsl = true }.Connect(_server.Uri));
        }

        [Fact]
        public void MissingFileIsReportedAsRemoteError()
        {
            var client = new FtpClient { Uri = _server.Uri };

            Assert.Throws<TortaVan.FTP.SessionRemoteException>(() => client.DownloadFile("missing.bin", Archives.NewDir()));
        }

        [Fact]
        public void ConnectIsFalseForClosedPort()
        {
            var uri = new Uri($"ftp://127.0.0.1:{FtpServer.FreePort()}/");

            Assert.False(new FtpClient().Connect(uri));
        }

        [Fact]
        public void ResolverLoadsOnlyWinSCP()
        {
            // Any assembly name other than WinSCPnet gets null, so other resolvers can still
            // answer.
            Assert.Null(WinSCPResolver.ResolveWinSCP(null, new ResolveEventArgs("Other, Version=1.0.0.0")));
            Assert.Equal("WinSCPnet", WinSCPResolver.ResolveWinSCP(null, new ResolveEventArgs("WinSCPnet, Version=1.0.0.0")).GetName().Name);
        }
    }
}
