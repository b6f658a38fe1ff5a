using System;
using System.Web.Script.Serialization;
using WelneLia.Companion.Api.Models;
using WelneLia.Helpers;

namespace WelneLia.Companion.Api
{
    /// <summary>
    /// Reads the pairing JSON a companion shows: {"displayName":"NAME","host":"HOST","port":8765,
    /// "token":"TOKEN"}. Only host is required; the port defaults to 8765.
    /// </summary>
    public static class PairingJsonReader
    {
        private const int DefaultPort = 8765;

        /// <summary>
        /// On failure connection is null and errorMessage a localized text saying what is wrong.
        /// </summary>
        public static bool TryRead(string json, out CompanionConnection connection, out string errorMessage)
        {
            connection = null;
            errorMessage = null;

            if (string.IsNullOrWhiteSpace(json))
            {
                errorMessage = Loc.Get("Hub.Pairing.Error.Empty");
                return false;
            }

            PairingPayload payload;
            try
            {
                payload = new JavaScriptSerializer().Deserialize<PairingPayload>(json);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                payload = null;
            }

            if (payload == null)
            {
                errorMessage = Loc.Get("Hub.Pairing.Error.NotJson");
                return false;
            }

            if (string.IsNullOrWhiteSpace(payload.Host))
            {
                errorMessage = Loc.Get("Hub.Pairing.Error.MissingHost");
                return false;
            }

            // JSON numbers arrive as int; a fractional or quoted port is no port.
            int port = payload.Port == null ? DefaultPort : payload.Port is int number ? number : 0;

            if (port < 1 || port > 65535)
            {
                errorMessage = Loc.Get("Hub.Pairing.Error.BadPort");
                return false;
            }

            string host = payload.Host.Trim();
            connection = new CompanionConnection
            {
                DisplayName = string.IsNullOrWhiteSpace(payload.DisplayName) ? host : payload.DisplayName.Trim(),
                Host = host,
                Port = port,
                Token = payload.Token?.Trim() ?? string.Empty,
            };
            return true;
        }

        private sealed class PairingPayload
        {
            public string DisplayName { get; set; }
            public string Host { get; set; }
            public object Port { get; set; }
            public string Token { get; set; }
        }
    }
}
