/*
 * Posts this computer's id and the product name as JSON to the activation server's
 * /v1/trial/activate path, then turns the JSON reply into a TrialActivationReply. A non-success
 * status becomes an InvalidOperationException carrying the server's error field or, failing that,
 * the numeric status code. One HttpClient with a 20-second timeout serves every call until
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Asks the activation server for the signed 7-day trial of this computer. The server's
    /// address is the NORVAFEN_ACTIVATION_URL setting; without it no activation is possible.
    /// </summary>
    internal sealed class TrialActivationClient : IDisposable
    {
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        internal static string ServerUrl => Environment.GetEnvironmentVariable("NORVAFEN_ACTIVATION_URL");

        internal async Task<TrialActivationReply> ActivateAsync(string computerId, CancellationToken cancellation)
        {
            // Checked before any request, so an unset or blank variable fails at once with no
            // network call.
            if (string.IsNullOrWhiteSpace(ServerUrl))
                throw new InvalidOperationException("Сервер активації не налаштовано (NORVAFEN_ACTIVATION_URL).");
            var body = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "computerId", computerId }, { "product", "NorvaFen" } });
            // TrimEnd('/') keeps the path from doubling the slash when the setting ends with one.
            using (var response = await _http.PostAsync(ServerUrl.TrimEnd('/') + "/v1/trial/activate", new StringContent(body, Encoding.UTF8, "application/json"), cancellation).ConfigureAwait(false))
            {
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Dictionary<string, object> map;
                // A body that is not valid JSON becomes an empty map, so the status check below
                // still reports the status code rather than a parse error.
                try { map = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); }
                catch (ArgumentException) { map = new Dictionary<string, object>(); }
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException("Сервер активації відмовив: " + (map.TryGetValue("error", out var error) ? Convert.ToString(error) : ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture)));
                return new TrialActivationReply
                {
                    Token = map.TryGetValue("token", out var token) ? Convert.ToString(token) : null,
                    ServerNow = Long(map, "serverNow"), IssuedAt = Long(map, "issuedAt"), ExpiresAt = Long(map, "expiresAt")
                };
            }
        }

        /// <summary>
        /// A missing key reads as 0, while a value that is present but not numeric makes
        /// Convert.ToInt64 throw.
        /// </summary>
        private static long Long(Dictionary<string, object> map, string key)
        {
            return map.TryGetValue(key, out var value) ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : 0L;
        }

        public void Dispose() { _http.Dispose(); }
    }
}
