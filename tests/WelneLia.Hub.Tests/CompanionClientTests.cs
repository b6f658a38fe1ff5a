/*
 * Tests CompanionClient against the CompanionStub process and tests PairingJsonReader on JSON
 * strings. One fixture per test class starts the stub on a free loopback port with a token and a
 * temp data file, then polls /api/health until the stub answers. The data tests compare the
 * client's parsed results field by field with DataJson. The pairing tests need no process.
 * Disposing the fixture kills the stub and deletes the data file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using WelneLia.Companion.Api;
using WelneLia.Companion.Api.Models;
using WelneLia.Helpers;
using Xunit;

namespace WelneLia.Hub.Tests
{
    /// <summary>
    /// Runs the companion stand-in (stubs/CompanionStub, copied beside the tests) with a token and
    /// a data file on a free loopback port for the tests of one class.
    /// </summary>
    public sealed class CompanionStubFixture : IDisposable
    {
        public const string Token = "stub-token";
        public const string HostName = "STUB-PC";

        /// <summary>
        /// DataCalls_ReturnWhatTheDataFileHolds checks these values. quicklook has no gpuTemp, and
        /// the second sensor has a null value, no unit and hasReading false, so the client's
        /// handling of missing and null fields is covered.
        /// </summary>
        public const string DataJson = """
            {
              "quicklook": { "cpuLoad": 23.5, "gpuLoad": 41, "memoryLoad": 62.3, "cpuTemp": 54, "activeAlerts": 1 },
              "sensors": [
                { "id": "cpu-temp", "name": "CPU Package", "type": "Temperature", "value": 54.5, "unit": "°C",
                  "severity": "Normal", "group": "Ryzen 7", "groupSortOrder": 10, "hasReading": true,
                  "isFavorite": true, "displayValue": "54.5 °C", "history": [51, 52.5, 54.5] },
                { "id": "gpu-fan", "name": "GPU Fan", "type": "Fan", "value": null, "group": "RTX 3070",
                  "groupSortOrder": 20, "hasReading": false, "showUsageBar": true, "usageBarPercent": 12.5 }
              ],
              "alerts": [
                { "sensorId": "cpu-temp", "name": "CPU Package", "severity": "Warning", "value": 91.5, "message": "Hot" }
              ]
            }
            """;

        private readonly Process _process;
        /// <summary>
        /// GetTempFileName creates an empty file. The constructor overwrites it with DataJson, and
        /// Dispose deletes it.
        /// </summary>
        private readonly string _dataFile = Path.GetTempFileName();

        public CompanionStubFixture()
        {
            Port = FreePort();
            File.WriteAllText(_dataFile, DataJson);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CompanionStub.exe");
            // The data path is quoted because a temp path can contain spaces.
            string args = $"--port {Port} --token {Token} --host-name {HostName} --data \"{_dataFile}\"";
            // Under Mono the exe cannot be started directly, so the mono launcher runs it with the
            // exe path as its first argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            _process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? $"\"{exe}\" {args}" : args)
            {
                UseShellExecute = false
            });

            // Waits up to 30 seconds, polling every 200 ms. Only an AggregateException from
            // .Result is retried, and only while the stub process is still running. Any other
            // failure disposes the fixture and rethrows, so a failed start leaves no stub process
            // or temp file behind.
            using var http = new HttpClient();
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    // No token is sent, so the stub answers with 401. Any response counts, because
                    // it shows the listener is up.
                    http.GetAsync($"http://127.0.0.1:{Port}/api/health").Result.Dispose();
                    return;
                }
                catch (AggregateException) when (DateTime.UtcNow < deadline && !_process.HasExited)
                {
                    Thread.Sleep(200);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }
        }

        public int Port { get; }

        /// <summary>
        /// Each call returns a new connection, so a test can change its Port without affecting
        /// other tests.
        /// </summary>
        public CompanionConnection Connection(string token) =>
            new CompanionConnection { Host = "127.0.0.1", Port = Port, Token = token };

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port. Stopping the listener frees that port for the
            // caller.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill is called only while the process is still running. The stub never ends by
            // itself, but it may have exited after a failed start.
            if (!_process.HasExited)
            {
                _process.Kill();
            }

            _process.Dispose();
            File.Delete(_dataFile);
        }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same running stub.
    /// </summary>
    public class CompanionClientTests : IClassFixture<CompanionStubFixture>
    {
        private readonly CompanionStubFixture _stub;

        public CompanionClientTests(CompanionStubFixture stub)
        {
            _stub = stub;
        }

        /// <summary>
        /// The cases are: the right token gives Success, a wrong token makes the stub answer 401
        /// (TokenRequired), a free port with nothing listening refuses the connection, and the
        /// silent listener accepts the connection but never replies. Both of the last two give
        /// Unreachable.
        /// </summary>
        [Theory]
        [InlineData("stub", CompanionStubFixture.Token, HealthCheckResult.Success)]
        [InlineData("stub", "wrong-token", HealthCheckResult.TokenRequired)]
        [InlineData("closed", CompanionStubFixture.Token, HealthCheckResult.Unreachable)]
        [InlineData("silent", CompanionStubFixture.Token, HealthCheckResult.Unreachable)]
        public async Task CheckHealthDetailed_ReportsTheOutcome(string target, string token, HealthCheckResult expected)
        {
            // "silent" accepts the connection (backlog) but never answers, so only the timeout ends it.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // The listener is started but never accepts, so the OS completes the connection into
            // its backlog and no HTTP answer ever comes.
            silent.Start();
            try
            {
                var connection = _stub.Connection(token);
                // The "stub" cases keep the fixture's port.
                if (target == "closed")
                    connection.Port = CompanionStubFixture.FreePort();
                else if (target == "silent")
                    connection.Port = ((IPEndPoint)silent.LocalEndpoint).Port;

                using var client = new CompanionClient();
                Assert.Equal(expected, await client.CheckHealthDetailedAsync(connection, CancellationToken.None));
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public async Task DataCalls_ReturnWhatTheDataFileHolds()
        {
            // The cast selects the constructor overload that takes an HttpClient. The calls below
            // must still reach the stub with this client.
            using var client = new CompanionClient((HttpClient)null);
            var connection = _stub.Connection(CompanionStubFixture.Token);

            QuicklookSnapshot quicklook = await client.GetQuicklookAsync(connection, CancellationToken.None);
            Assert.Equal(23.5, quicklook.CpuLoad);
            Assert.Equal(62.3, quicklook.MemoryLoad);
            // DataJson has no gpuTemp, so GpuTemp stays null.
            Assert.Null(quicklook.GpuTemp);
            Assert.Equal(1, quicklook.ActiveAlerts);

            var sensors = await client.GetSensorsAsync(connection, CancellationToken.None);
            Assert.Equal(2, sensors.Length);
            Assert.Equal(("cpu-temp", "CPU Package", "Ryzen 7", 10, "°C"), (sensors[0].Id, sensors[0].Name, sensors[0].Group, sensors[0].GroupSortOrder, sensors[0].Unit));
            Assert.Equal(54.5, sensors[0].Value);
            Assert.True(sensors[0].HasReading && sensors[0].IsFavorite);
            // The JSON history mixes integers and decimals; all of them must compare as doubles.
            Assert.Equal(new[] { 51, 52.5, 54.5 }, sensors[0].History);
            Assert.Equal(("RTX 3070", 20, false), (sensors[1].Group, sensors[1].GroupSortOrder, sensors[1].HasReading));
            Assert.Null(sensors[1].Value);
            Assert.True(sensors[1].ShowUsageBar);
            Assert.Equal(12.5, sensors[1].UsageBarPercent);

            var alert = Assert.Single(await client.GetAlertsAsync(connection, CancellationToken.None));
            Assert.Equal(("cpu-temp", "CPU Package", "Warning", 91.5, "Hot"), (alert.SensorId, alert.Name, alert.Severity, alert.Value, alert.Message));

            // The stub's snapshot holds only the host name given by --host-name.
            var snapshot = await client.GetSnapshotAsync(connection, CancellationToken.None);
            Assert.Equal(CompanionStubFixture.HostName, snapshot.HostName);
        }

        [Fact]
        public async Task DataCalls_WithWrongToken_ThrowWithStatus401()
        {
            // MonitoredPcViewModel recognises a refused token by "401" in the message.
            using var client = new CompanionClient();
            // The stub rejects the wrong token with status 401 on every path.
            var error = await Assert.ThrowsAsync<HttpRequestException>(
                () => client.GetSensorsAsync(_stub.Connection("wrong-token"), CancellationToken.None));
            Assert.Contains("401", error.Message);
        }

        /// <summary>
        /// With the token, the health answer includes the host name. Without it, the stub's 401
        /// body still carries "app":"WelneLia" but no host name, so the probe still recognises
        /// WelneLia but has no host name.
        /// </summary>
        [Theory]
        [InlineData(CompanionStubFixture.Token, false, CompanionStubFixture.HostName)]
        [InlineData(null, true, null)]
        public async Task Probe_TellsWhetherTheTokenIsNeeded(string? token, bool requiresToken, string? hostName)
        {
            using var client = new CompanionClient();
            ApiProbeResult result = await client.ProbeAsync("127.0.0.1", _stub.Port, token, CancellationToken.None);

            Assert.True(result.IsWelneLia);
            Assert.Equal(requiresToken, result.RequiresToken);
            Assert.Equal(hostName, result.HostName);
            Assert.Equal(("127.0.0.1", _stub.Port), (result.Host, result.Port));
        }

        /// <summary>
        /// The first case shows that host is trimmed. The second shows the defaults: displayName
        /// falls back to the host, port to 8765 and token to an empty string.
        /// </summary>
        [Theory]
        [InlineData("{\"displayName\":\"Office\",\"host\":\" 10.0.0.5 \",\"port\":9000,\"token\":\"abc\"}", "Office", "10.0.0.5", 9000, "abc")]
        [InlineData("{\"host\":\"pc.local\"}", "pc.local", "pc.local", 8765, "")]
        public void PairingJson_Good_GivesTheConnection(string json, string displayName, string host, int port, string token)
        {
            Assert.True(PairingJsonReader.TryRead(json, out CompanionConnection connection, out string error));
            Assert.Null(error);
            Assert.Equal((displayName, host, port, token), (connection.DisplayName, connection.Host, connection.Port, connection.Token));
        }

        /// <summary>
        /// The cases are: whitespace gives Empty; plain text, an array and a JSON null give
        /// NotJson; a missing host gives MissingHost; a zero, fractional or text port gives
        /// BadPort.
        /// </summary>
        [Theory]
        [InlineData("  ", "Hub.Pairing.Error.Empty")]
        [InlineData("host=10.0.0.5", "Hub.Pairing.Error.NotJson")]
        [InlineData("[\"10.0.0.5\"]", "Hub.Pairing.Error.NotJson")]
        [InlineData("null", "Hub.Pairing.Error.NotJson")]
        [InlineData("{\"port\":8765,\"token\":\"abc\"}", "Hub.Pairing.Error.MissingHost")]
        [InlineData("{\"host\":\"h\",\"port\":0}", "Hub.Pairing.Error.BadPort")]
        [InlineData("{\"host\":\"h\",\"port\":87.5}", "Hub.Pairing.Error.BadPort")]
        [InlineData("{\"host\":\"h\",\"port\":\"http\"}", "Hub.Pairing.Error.BadPort")]
        public void PairingJson_Bad_SaysWhy(string json, string key)
        {
            Assert.False(PairingJsonReader.TryRead(json, out CompanionConnection connection, out string error));
            Assert.Null(connection);
            Assert.Equal(Loc.Get(key), error);
            // Checks that the error is translated text and not the key itself.
            Assert.NotEqual(key, error);
        }
    }
}
