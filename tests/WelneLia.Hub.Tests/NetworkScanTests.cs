using System;
using System.Threading;
using System.Threading.Tasks;
using WelneLia.Hub.Services;
using Xunit;

namespace WelneLia.Hub.Tests
{
    /// <summary>
    /// Runs only inside the test run's network namespace, where the companion stand-in listens on
    /// WELNELIA_SCAN_ADDRESS:WELNELIA_SCAN_PORT with WELNELIA_SCAN_TOKEN and WELNELIA_SCAN_HOST_NAME.
    /// ScanAsync probes every host of each local /24, so without those variables the test fails
    /// before scanning.
    /// </summary>
    [Trait("Category", "Scan")]
    public class NetworkScanTests
    {
        [Fact]
        public async Task ScanAsync_FindsTheStandIn_WithHostNameOrTokenNeed()
        {
            string address = Environment.GetEnvironmentVariable("WELNELIA_SCAN_ADDRESS");
            Assert.False(string.IsNullOrEmpty(address),
                "WELNELIA_SCAN_ADDRESS is not set; the scan test runs only in the network namespace of the test run.");
            int port = int.Parse(Environment.GetEnvironmentVariable("WELNELIA_SCAN_PORT"));
            string token = Environment.GetEnvironmentVariable("WELNELIA_SCAN_TOKEN");
            string hostName = Environment.GetEnvironmentVariable("WELNELIA_SCAN_HOST_NAME");

            var withToken = await NetworkScanService.ScanAsync(port, token, null, CancellationToken.None);
            Assert.Contains(withToken, r => r.Host == address && r.HostName == hostName && !r.RequiresToken);

            var withoutToken = await NetworkScanService.ScanAsync(port, null, null, CancellationToken.None);
            Assert.Contains(withoutToken, r => r.Host == address && r.RequiresToken);
        }
    }
}
