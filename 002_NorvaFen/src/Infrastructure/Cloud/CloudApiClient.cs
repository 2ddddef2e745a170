/*
 * Posts JSON to the cloud sync service for device enrollment, day snapshots and event batches; the
 * last two send the device token as bearer. All calls share one HttpClient held by the instance
 * and go through one SendAsync. That method resolves the base address from the environment on each
 * request, parses the reply into a dictionary and throws on a non-success status. The instance
 * must be disposed to release the HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Cloud
{
    /// <summary>
    /// The cloud's reply to a day snapshot: the date and the hash the cloud computed over the
    /// figures it stored.
    /// </summary>
    public sealed class CloudSnapshotAck
    {
        /// <summary>
        /// True only when the reply's accepted field is the JSON boolean true; a string "true" or a
        /// missing field gives false.
        /// </summary>
        public bool Accepted { get; set; }
        public string Date { get; set; }
        public string Hash { get; set; }
    }

    /// <summary>
    /// HTTP calls to the NorvaFen Cloud sync API. Its address is the setting
    /// NORVAFEN_CLOUD_SYNC_URL; without it nothing is sent.
    /// </summary>
    public sealed class CloudApiClient : IDisposable
    {
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// Read from the environment on every access, so a change takes effect on the next request.
        /// </summary>
        public static string ServiceUrl => Environment.GetEnvironmentVariable("NORVAFEN_CLOUD_SYNC_URL");

        public static string RequireServiceUrl()
        {
            if (string.IsNullOrWhiteSpace(ServiceUrl)) throw new InvalidOperationException("Адресу NorvaFen Cloud не налаштовано (NORVAFEN_CLOUD_SYNC_URL).");
            // Trailing slashes are cut so the '/v1/...' paths join with one slash.
            return ServiceUrl.TrimEnd('/');
        }

        public async Task<CloudEnrollmentResult> EnrollAsync(string code, string storeGlobalId, string deviceId, CancellationToken cancellation)
        {
            // Sent without a bearer token, since the device token is what this call obtains.
            var reply = await SendAsync("/v1/devices/enroll", null, new Dictionary<string, object> { { "code", code }, { "storeGlobalId", storeGlobalId }, { "deviceId", deviceId } }, cancellation).ConfigureAwait(false);
            string token = Text(reply, "deviceToken");
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("NorvaFen Cloud не видав токен пристрою.");
            // Without a store name the message ends with a period; with one, the name follows a
            // colon.
            return new CloudEnrollmentResult { DeviceToken = token, StoreName = Text(reply, "storeName"), Message = "ПК підключено до NorvaFen Cloud" + (string.IsNullOrWhiteSpace(Text(reply, "storeName")) ? "." : ": " + Text(reply, "storeName") + ".") };
        }

        public async Task<CloudSnapshotAck> PushSnapshotAsync(string deviceToken, CloudSnapshot snapshot, CancellationToken cancellation)
        {
            var reply = await SendAsync("/v1/snapshots", deviceToken, snapshot, cancellation).ConfigureAwait(false);
            // A missing date or hash gives null, which the sync service's acknowledgement check
            // then judges.
            return new CloudSnapshotAck { Accepted = reply.TryGetValue("accepted", out var accepted) && accepted is bool ok && ok, Date = Text(reply, "date"), Hash = Text(reply, "hash") };
        }

        /// <summary>
        /// Sends outbox events; returns how many the cloud accepted.
        /// </summary>
        public async Task<int> PushEventsAsync(string deviceToken, IList<Dictionary<string, object>> events, CancellationToken cancellation)
        {
            var reply = await SendAsync("/v1/events", deviceToken, new Dictionary<string, object> { { "events", events } }, cancellation).ConfigureAwait(false);
            // A missing accepted field counts as 0, which CloudSyncService treats as a partial
            // delivery and a failure.
            return reply.TryGetValue("accepted", out var count) ? Convert.ToInt32(count, CultureInfo.InvariantCulture) : 0;
        }

        private async Task<Dictionary<string, object>> SendAsync(string path, string deviceToken, object body, CancellationToken cancellation)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, RequireServiceUrl() + path))
            {
                // MaxJsonLength is raised to int.MaxValue so large snapshots and event batches
                // serialize. Replies are parsed with the serializer's default limit.
                request.Content = new StringContent(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(body), Encoding.UTF8, "application/json");
                if (deviceToken != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
                using (var response = await _http.SendAsync(request, cancellation).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> map;
                    // A reply that parses to null becomes an empty map, and so does one that fails
                    // to parse. The status code alone then decides success, and a successful
                    // non-JSON reply returns an empty map.
                    try { map = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); }
                    catch (ArgumentException) { map = new Dictionary<string, object>(); }
                    catch (InvalidOperationException) { map = new Dictionary<string, object>(); }
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException("NorvaFen Cloud відповів " + (int)response.StatusCode + (map.ContainsKey("error") ? ": " + Text(map, "error") : "."));
                    return map;
                }
            }
        }

        private static string Text(Dictionary<string, object> map, string key) => map.TryGetValue(key, out var value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;

        public void Dispose() { _http.Dispose(); }
    }
}
