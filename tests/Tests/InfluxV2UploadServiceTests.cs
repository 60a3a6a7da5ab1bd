/*
 * Runs InfluxV2UploadService against an InfluxV2StubServer on a free local port and inspects what
 * the stub accepted. The tests cover the fields written from ProductStatistics, the failure on a
 * wrong token, and that nothing is sent when disabled. Each test gets a new stub and a fresh temp
 * file for the statistics.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using InfluxV2Stub;
using Tools.CQ.LI.Maths;
using Tools.CQ.LI.Service;
using Xunit;

namespace Tests
{
    public class InfluxV2UploadServiceTests : IDisposable
    {
        private readonly InfluxV2StubServer _server;
        private readonly InfluxV2Options _options;
        private readonly ProductStatistics _stats = new ProductStatistics();

        public InfluxV2UploadServiceTests()
        {
            // Port 0 lets the system pick a free port; the probe is then stopped so the stub can
            // bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var url = $"http://localhost:{port}";
            _server = new InfluxV2StubServer(url, "lab", "production", "secret");
            _server.Start();
            _options = new InfluxV2Options { Enabled = true, Url = url, Org = "lab", Bucket = "production", Token = "secret", SilentFail = false };

            ProductStatistics.dataFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            _stats.SetData(1, 1, 800, 1000);
            // Two cycles give an average period of (1000 + 1200) / 2 = 1100 and a moving time of
            // 1200 - 900 = 300 from the last cycle.
            _stats.SetData(2, 1, 900, 1200);
        }

        public void Dispose()
        {
            _server.Dispose();
            File.Delete(ProductStatistics.dataFilePath);
        }

        [Fact]
        public void UploadWritesProductStatisticsPoint()
        {
            new InfluxV2UploadService(_options).Upload(_stats);

            var point = Assert.Single(_server.Points);
            Assert.Equal("product_statistics", point.Measurement);
            Assert.Equal(Environment.MachineName, point.Tags["machine"]);
            // Counts are sent as integer fields with the i suffix, while the periods are written
            // as plain floats.
            Assert.Equal("2i", point.Fields["TotalCount"]);
            Assert.Equal("1i", point.Fields["GoCount"]);
            Assert.Equal("1100", point.Fields["AveragePeriod"]);
            Assert.Equal("300", point.Fields["MovingTime"]);
            Assert.NotNull(point.Timestamp);
        }

        [Fact]
        public void RejectedUploadThrowsOnlyWhenNotSilent()
        {
            _options.Token = "wrong";
            var uploader = new InfluxV2UploadService(_options);
            var error = Assert.Throws<WebException>(() => uploader.Upload(_stats));
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)error.Response).StatusCode);

            // The uploader was built before this change and now stays silent. It therefore reads
            // SilentFail from the shared options object at upload time.
            _options.SilentFail = true;
            uploader.Upload(_stats);
            Assert.Empty(_server.Points);
        }

        [Fact]
        public void DisabledUploadSendsNothing()
        {
            _options.Enabled = false;
            new InfluxV2UploadService(_options).Upload(_stats);
            Assert.Empty(_server.Points);
        }
    }
}
