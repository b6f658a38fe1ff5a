using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using WelneLia.Companion.Api.Models;

namespace WelneLia.Companion.Api
{
    /// <summary>
    /// Client of the companion API at http://HOST:PORT/api/. A token, when set, is sent as a
    /// bearer token with every request. Each request gives up after RequestTimeout.
    /// </summary>
    public sealed class CompanionClient : IDisposable
    {
        private const string AppName = "WelneLia";
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

        private readonly HttpClient _http;
        private readonly bool _ownsHttp;
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public CompanionClient()
            : this(null)
        {
        }

        /// <summary>
        /// A null client makes one that this instance owns and disposes; a given one is left open.
        /// </summary>
        public CompanionClient(HttpClient httpClient)
        {
            _ownsHttp = httpClient == null;
            _http = httpClient ?? new HttpClient();
        }

        /// <summary>
        /// Never throws for network failures: a refused, failed or timed-out connection is
        /// Unreachable. Only the caller's own cancellation throws.
        /// </summary>
        public async Task<HealthCheckResult> CheckHealthDetailedAsync(CompanionConnection connection, CancellationToken cancellationToken)
        {
            try
            {
                using (var response = await SendAsync(connection.Host, connection.Port, connection.Token, "health", cancellationToken).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        return HealthCheckResult.TokenRequired;
                    }

                    if (response.StatusCode == HttpStatusCode.OK
                        && IsWelneLia(await response.Content.ReadAsStringAsync().ConfigureAwait(false)))
                    {
                        return HealthCheckResult.Success;
                    }

                    return HealthCheckResult.Failed;
                }
            }
            catch (HttpRequestException)
            {
                return HealthCheckResult.Unreachable;
            }
            catch (TimeoutException)
            {
                return HealthCheckResult.Unreachable;
            }
        }

        public Task<QuicklookSnapshot> GetQuicklookAsync(CompanionConnection connection, CancellationToken cancellationToken) =>
            GetAsync<QuicklookSnapshot>(connection, "quicklook", cancellationToken);

        public Task<SensorSnapshot[]> GetSensorsAsync(CompanionConnection connection, CancellationToken cancellationToken) =>
            GetAsync<SensorSnapshot[]>(connection, "sensors", cancellationToken);

        public Task<AlertSnapshot[]> GetAlertsAsync(CompanionConnection connection, CancellationToken cancellationToken) =>
            GetAsync<AlertSnapshot[]>(connection, "alerts", cancellationToken);

        public Task<CompanionSnapshot> GetSnapshotAsync(CompanionConnection connection, CancellationToken cancellationToken) =>
            GetAsync<CompanionSnapshot>(connection, "snapshot", cancellationToken);

        /// <summary>
        /// Asks one address whether a companion listens there. Anything that is not a WelneLia
        /// answer, including no answer at all, gives IsWelneLia false.
        /// </summary>
        public async Task<ApiProbeResult> ProbeAsync(string host, int port, string token, CancellationToken cancellationToken)
        {
            var result = new ApiProbeResult { Host = host, Port = port };
            try
            {
                using (var response = await SendAsync(host, port, token, "health", cancellationToken).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.StatusCode == HttpStatusCode.OK && IsWelneLia(body, out string hostName))
                    {
                        result.IsWelneLia = true;
                        result.HostName = hostName;
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized && IsWelneLia(body))
                    {
                        result.IsWelneLia = true;
                        result.RequiresToken = true;
                    }
                }
            }
            catch (HttpRequestException)
            {
            }
            catch (TimeoutException)
            {
            }

            return result;
        }

        public void Dispose()
        {
            if (_ownsHttp)
            {
                _http.Dispose();
            }
        }

        /// <summary>
        /// Throws HttpRequestException (from EnsureSuccessStatusCode, e.g. "401 (Unauthorized)")
        /// on a status other than 2xx.
        /// </summary>
        private async Task<T> GetAsync<T>(CompanionConnection connection, string path, CancellationToken cancellationToken)
        {
            using (var response = await SendAsync(connection.Host, connection.Port, connection.Token, path, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return _serializer.Deserialize<T>(json);
            }
        }

        /// <summary>
        /// The caller's cancellation throws OperationCanceledException; running out of
        /// RequestTimeout throws TimeoutException instead, so callers can tell the two apart.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(string host, int port, string token, string path, CancellationToken cancellationToken)
        {
            var uri = new UriBuilder(Uri.UriSchemeHttp, host, port, "api/" + path).Uri;
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                timeout.CancelAfter(RequestTimeout);
                try
                {
                    return await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException("No answer from " + uri + " within " + RequestTimeout.TotalSeconds + " s.");
                }
            }
        }

        private bool IsWelneLia(string json) => IsWelneLia(json, out _);

        /// <summary>
        /// True when the body is a JSON object whose "app" is WelneLia; hostName is its "hostName".
        /// </summary>
        private bool IsWelneLia(string json, out string hostName)
        {
            hostName = null;
            try
            {
                if (_serializer.DeserializeObject(json) is Dictionary<string, object> body
                    && body.TryGetValue("app", out object app)
                    && string.Equals(app as string, AppName, StringComparison.Ordinal))
                {
                    hostName = body.TryGetValue("hostName", out object name) ? name as string : null;
                    return true;
                }
            }
            catch (ArgumentException)
            {
                // Not JSON.
            }

            return false;
        }
    }
}
