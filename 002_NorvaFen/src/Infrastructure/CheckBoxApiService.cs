/*
 * Talks JSON over HTTPS to the Checkbox register API. Each call builds a fresh HttpClient, signs
 * the cashier in once and keeps the bearer token in the instance. Every request then carries the
 * licence, optional access key and client name headers. Status and shift calls turn the reply's
 * shift object into a CheckBoxConnectionStatus, and receipt calls wrap the caller's payload with
 * its id and read back the receipt and shift ids. Replies are parsed into loose dictionaries, and
 * a non-success status becomes a CheckBoxApiException that carries the provider's message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// HTTPS client of the Checkbox cloud register: cashier sign-in, shift state, shift open/close
    /// and sale/return receipts sent under the caller's receipt id. The setting
    /// NORVAFEN_CHECKBOX_API_URL points it at another server.
    /// </summary>
    public sealed class CheckBoxApiService : ICheckBoxReceiptClient
    {
        private readonly CheckBoxSettings _settings;
        private readonly CheckBoxSecrets _secrets;
        /// <summary>
        /// Bearer token from the first successful sign-in, reused by every later call through this
        /// instance. If sign-in throws, it stays null and the next call signs in again.
        /// </summary>
        private string _accessToken;

        public CheckBoxApiService(CheckBoxSettings settings, CheckBoxSecrets secrets)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        }

        public string BaseUrl
        {
            get
            {
                // Read on every access, so a changed variable applies to the next request. When
                // set, it wins over the environment setting.
                string configured = Environment.GetEnvironmentVariable("NORVAFEN_CHECKBOX_API_URL");
                // Surrounding spaces and trailing slashes are cut so the paths, which start with
                // '/', join with a single slash.
                if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim().TrimEnd('/');
                // Only a setting that normalizes to Production reaches the live host. Null, empty
                // or any other value goes to the dev host.
                return CheckBoxSettingsService.NormalizeEnvironment(_settings.Environment) == "Production"
                    ? "https://api.checkbox.ua"
                    : "https://dev-api.checkbox.ua";
            }
        }

        public async Task<CheckBoxConnectionStatus> TestConnectionAsync()
        {
            // Makes the same two requests as GetStatusAsync and only replaces the message, so a
            // failed sign-in or a refused request comes out as an exception, not as a status.
            var status = await GetStatusAsync().ConfigureAwait(false);
            status.Message = "Підключення до Checkbox успішне";
            return status;
        }

        public async Task<CheckBoxConnectionStatus> GetStatusAsync()
        {
            // The cashier request goes first, so on a fresh instance it triggers sign-in and the
            // shift request reuses the token.
            var cashier = await SendAsync(HttpMethod.Get, "/api/v1/cashier/me", null).ConfigureAwait(false);
            var shift = await SendAsync(HttpMethod.Get, "/api/v1/cashier/shift", null).ConfigureAwait(false);
            // The shift reply supplies the shift id, status and register number; the cashier's
            // full name comes from the first reply.
            var status = ToStatus(shift);
            status.CashierName = Text(cashier, "full_name");
            status.Message = status.HasOpenShift ? "Фіскальна зміна відкрита" : "Активної фіскальної зміни немає";
            return status;
        }

        public async Task<CheckBoxConnectionStatus> OpenShiftAsync()
        {
            // The entitlement check runs before any request, so a refused write sends nothing to
            // the provider.
            DemandBusinessWrite();
            // An empty dictionary is posted so the body serializes to {} instead of there being no
            // content.
            var status = ToStatus(await SendAsync(HttpMethod.Post, "/api/v1/shifts", new Dictionary<string, object>()).ConfigureAwait(false));
            status.Message = "Фіскальну зміну відкрито";
            return status;
        }

        public async Task<CheckBoxConnectionStatus> CloseShiftAsync()
        {
            var status = ToStatus(await SendAsync(HttpMethod.Post, "/api/v1/shifts/close", new Dictionary<string, object>()).ConfigureAwait(false));
            status.Message = "Фіскальну зміну закрито";
            return status;
        }

        public Task<CheckBoxReceiptStatus> FiscalizeSellAsync(string receiptId, object payload)
        {
            return SendReceiptAsync("/api/v1/receipts/sell", receiptId, payload);
        }

        public Task<CheckBoxReceiptStatus> FiscalizeReturnAsync(string receiptId, object payload)
        {
            return SendReceiptAsync("/api/v1/receipts/return", receiptId, payload);
        }

        /// <summary>The provider keeps the receipt id idempotent: resending it returns the same receipt.</summary>
        private async Task<CheckBoxReceiptStatus> SendReceiptAsync(string path, string receiptId, object payload)
        {
            if (string.IsNullOrWhiteSpace(receiptId)) throw new ArgumentException("Receipt id is empty.", nameof(receiptId));
            // Runs before anything is sent, so if it throws, no receipt request reaches the
            // provider.
            FiscalRepository.DemandExistingRequestIfExpired(receiptId, payload);
            // Request shape is {"id": receiptId, "receipt": payload}, with the payload serialized
            // as given.
            var body = new Dictionary<string, object> { { "id", receiptId }, { "receipt", payload } };
            var reply = await SendAsync(HttpMethod.Post, path, body).ConfigureAwait(false);
            // The receipt's shift is a nested object. If it is absent or not an object, ShiftId
            // stays null.
            var shift = reply != null && reply.ContainsKey("shift") ? reply["shift"] as Dictionary<string, object> : null;
            return new CheckBoxReceiptStatus
            {
                Id = Text(reply, "id"),
                Status = Text(reply, "status"),
                FiscalCode = Text(reply, "fiscal_code"),
                ShiftId = Text(shift, "id")
            };
        }

        private static void DemandBusinessWrite()
        {
            DesktopEntitlement.DemandBusinessWrite();
        }

        private async Task<Dictionary<string, object>> SendAsync(HttpMethod method, string path, object body)
        {
            // Checked before any network use, because every request, sign-in included, carries the
            // licence key header.
            if (string.IsNullOrWhiteSpace(_secrets.LicenseKey)) throw new InvalidOperationException("Не вказано ключ ліцензії каси Checkbox.");
            // The timeout never drops below five seconds: TimeoutSeconds 0 or negative gives 5 s,
            // and 30 gives 30 s. The client is disposed when the call ends.
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(5, _settings.TimeoutSeconds)) })
            {
                // Sign-in shares this client and its timeout, and the token is kept in the field
                // for later calls.
                if (_accessToken == null) _accessToken = await SignInAsync(client).ConfigureAwait(false);
                using (var request = Request(method, path, body))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    // ReadAsync disposes the response and throws on a non-success status. A
                    // success can still return null when the body is empty or not a JSON object.
                    return await ReadAsync(await client.SendAsync(request).ConfigureAwait(false)).ConfigureAwait(false);
                }
            }
        }

        private async Task<string> SignInAsync(HttpClient client)
        {
            // Any mode other than an explicit Password is treated as PIN sign-in, so an empty or
            // misspelled mode sends only pin_code. Missing secrets are sent as empty strings, not
            // omitted.
            var credentials = CheckBoxSettingsService.NormalizeAuthMode(_settings.AuthMode) == "PinCode"
                ? new Dictionary<string, object> { { "pin_code", _secrets.CashierPinCode ?? string.Empty } }
                : new Dictionary<string, object> { { "login", _settings.CashierLogin ?? string.Empty }, { "password", _secrets.CashierPassword ?? string.Empty } };
            // Built through Request, so sign-in carries the licence and access key headers but no
            // Authorization header.
            using (var request = Request(HttpMethod.Post, "/api/v1/cashier/signin", credentials))
            {
                var reply = await ReadAsync(await client.SendAsync(request).ConfigureAwait(false)).ConfigureAwait(false);
                string token = Text(reply, "access_token");
                if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Checkbox не видав токен доступу касира.");
                return token;
            }
        }

        private HttpRequestMessage Request(HttpMethod method, string path, object body)
        {
            // BaseUrl is recomputed for each request.
            var request = new HttpRequestMessage(method, BaseUrl + path);
            request.Headers.Add("X-License-Key", _secrets.LicenseKey.Trim());
            if (!string.IsNullOrWhiteSpace(_secrets.AccessKey)) request.Headers.Add("X-Access-Key", _secrets.AccessKey.Trim());
            request.Headers.Add("X-Client-Name", "NorvaFen");
            if (body != null)
                request.Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
            return request;
        }

        private static async Task<Dictionary<string, object>> ReadAsync(HttpResponseMessage response)
        {
            using (response)
            {
                string text = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A body that is JSON but not an object, such as an array, gives null through the
                // cast instead of an error.
                var json = string.IsNullOrWhiteSpace(text) ? null : new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                if (!response.IsSuccessStatusCode)
                    throw new CheckBoxApiException((int)response.StatusCode, Text(json, "message") ?? response.ReasonPhrase);
                return json;
            }
        }

        private static CheckBoxConnectionStatus ToStatus(Dictionary<string, object> shift)
        {
            // A null shift gives a status whose fields are all null. A missing or non-object
            // cash_register leaves only the fiscal number null.
            var register = shift != null && shift.ContainsKey("cash_register") ? shift["cash_register"] as Dictionary<string, object> : null;
            return new CheckBoxConnectionStatus
            {
                ShiftId = Text(shift, "id"),
                ShiftStatus = Text(shift, "status"),
                CashRegisterFiscalNumber = Text(register, "fiscal_number")
            };
        }

        private static string Text(Dictionary<string, object> json, string name)
        {
            object value;
            // Values are stringified in invariant culture, so a number 12.5 becomes "12.5" on any
            // locale. A null dictionary, missing key or null value gives null.
            return json != null && json.TryGetValue(name, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : null;
        }
    }

    /// <summary>Checkbox answered with an error status: the request reached the provider and was refused.</summary>
    public sealed class CheckBoxApiException : InvalidOperationException
    {
        /// <summary>
        /// Status 400 with message "bad" produces the fixed prefix followed by "(400): bad".
        /// </summary>
        public CheckBoxApiException(int statusCode, string message)
            : base("Checkbox відхилив запит (" + statusCode + "): " + message)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// The numeric HTTP status of the refused reply; it is also embedded in the message text.
        /// </summary>
        public int StatusCode { get; }
    }
}
