/*
 * Tests the batch downloader against a name escaping its folder, and against a local HTTP server
 * that answers the primary host badly so the file must come from a mirror. The test class is the
 * downloader's callback. It records each progress report as a positive entry and each rollback as
 * a negative one, so the list's sum is the net byte count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LauncherLoaderWinForms.Network.Bundle;
using LauncherLoaderWinForms.Network.File;
using Xunit;

namespace LauncherLoaderWinForms.Tests
{
    public class FileBatchDownloaderTest : IFileBatchDownloaderCallback
    {
        /// <summary>
        /// Created at once and made absolute, since the downloader is given an existing folder.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "download-test-" + Guid.NewGuid())).FullName;
        private readonly List<long> _progress = new List<long>();

        [Fact]
        public void RefusesAFileOutsideItsFolder()
        {
            // The ../ name must be refused with IOException, with no progress reported at all.
            var downloader = new FileBatchDownloader(_dir, "https://updates.example/launcher/", new[] { new BundleFile("../outside.txt", "", 0) }, this);

            Assert.Throws<IOException>(() => downloader.DownloadFiles());
            Assert.Empty(_progress);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FallsBackToAMirrorWhenADownloadBreaksOrDiffersAndTakesBackItsProgress(bool altered)
        {
            // 20000 bytes, so cutting the primary's body at 5000 leaves it clearly incomplete.
            byte[] body = Encoding.ASCII.GetBytes(new string('x', 20000));
            // Lower-case hex SHA-1 of the body, the form in which the bundle file carries its
            // hash.
            string hash = BitConverter.ToString(SHA1.Create().ComputeHash(body)).Replace("-", "").ToLower();
            var requests = new List<string>();
            // Port 0 lets the system pick a free port, which both URLs then use.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint) server.LocalEndpoint).Port;
            // Handles one connection at a time forever; as a background thread it does not keep
            // the test process alive.
            new Thread(() =>
            {
                while (true)
                {
                    using (Socket client = server.AcceptSocket())
                    {
                        var reader = new StreamReader(new NetworkStream(client), Encoding.ASCII);
                        // Reads header lines up to the blank line that ends the request. For each
                        // Host header it logs "host request-line", the form the assertion below
                        // expects.
                        string request = reader.ReadLine(), line;
                        while ((line = reader.ReadLine()) != "")
                            if (line.StartsWith("Host: "))
                                requests.Add(line.Substring(6) + " " + request);
                        // Requests to the primary host are the failing ones; any other host gets
                        // the full, correct body.
                        bool failing = requests[requests.Count - 1].StartsWith("updates.example");
                        client.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n"));
                        // When altered, the primary sends a full-length body of different bytes,
                        // which the hash check rejects. Otherwise it sends only 5000 of the 20000
                        // bytes.
                        if (failing && altered)
                            client.Send(Encoding.ASCII.GetBytes(new string('y', body.Length)));
                        else
                            client.Send(body, failing ? 5000 : body.Length, SocketFlags.None);
                        // Linger on with a zero timeout makes closing the socket send a reset, so
                        // the cut-short response arrives as a broken connection, not a clean end.
                        if (failing && !altered)
                            client.LingerState = new LingerOption(true, 0);
                    }
                }
            }) { IsBackground = true }.Start();

            try
            {
                new FileBatchDownloader(_dir, "http://updates.example:" + port + "/launcher/", new[] { new BundleFile("file.txt", hash, body.Length) }, this).DownloadFiles();
            }
            finally
            {
                // Stopping the listener ends the pending accept, whether or not the download
                // succeeded.
                server.Stop();
            }

            Assert.Equal(body, File.ReadAllBytes(Path.Combine(_dir, "file.txt")));
            // One request per host in order, primary then first mirror, with no second try at the
            // primary.
            Assert.Equal(new List<string>
            {
                "updates.example:" + port + " GET /launcher/file.txt HTTP/1.1",
                "mirror1.example:" + port + " GET /launcher/file.txt HTTP/1.1"
            }, requests);
            // At least one negative entry shows that bytes counted from the failed primary attempt
            // were taken back.
            Assert.Contains(_progress, bytes => bytes < 0);
            // For example, if 5000 bytes were counted from the cut-short primary, a -5000 entry
            // cancels them before the mirror's 20000, leaving a sum of 20000.
            Assert.Equal(body.Length, Sum());
        }

        private long Sum()
        {
            long sum = 0;
            foreach (long bytes in _progress)
                sum += bytes;
            return sum;
        }

        void IFileBatchDownloaderCallback.AddProgress(long bytes)
        {
            _progress.Add(bytes);
        }

        void IFileBatchDownloaderCallback.RollbackProgress(long bytes)
        {
            _progress.Add(-bytes);
        }
    }
}
