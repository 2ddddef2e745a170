/*
 * Reads the e-excise sandbox over HTTP for the IEExciseReadClient interface. Each public method
 * builds a route from an EExciseContract template, putting every identifier through the GUID check
 * or the Text check first. The route goes to GetAsync, which sends a single bearer-authenticated
 * GET and deserializes the reply with JavaScriptSerializer into dictionaries, arrays and scalars.
 * List, Items and Map turn that loose object graph into model instances, while document shapes go
 * through EExciseAedJson. The HttpClient, and the handler it owns, lives until Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Read-only client of the e-excise (XTrace) sandbox: one authenticated GET per call on the
    /// reviewed routes, no retry and no redirect. Identifiers are checked and cancellation is
    /// observed before any request; a failed status is reported by its code, never with the body.
    /// </summary>
    public sealed class EExciseSandboxClient : IEExciseReadClient
    {
        /// <summary>
        /// Created once per client and reused for every call; it owns the handler given to the
        /// constructor.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _token;

        /// <summary>
        /// With redirects off, a 3xx reply comes back to GetAsync as a non-success status and is
        /// reported by its code instead of being followed.
        /// </summary>
        public EExciseSandboxClient(string token, int timeoutSeconds)
            : this(token, new HttpClientHandler { AllowAutoRedirect = false }, timeoutSeconds)
        {
        }

        public EExciseSandboxClient(string token, HttpMessageHandler handler, int timeoutSeconds)
        {
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("XTRACE_TOKEN_MISSING");
            _token = token.Trim();
            // The second argument makes the HttpClient dispose the handler, so the caller hands
            // over ownership of it. The token is checked first, so a missing token is reported
            // before a null handler.
            _http = new HttpClient(handler ?? throw new ArgumentNullException(nameof(handler)), true)
            {
                // The timeout has a floor of 5 seconds: 0 or 3 becomes 5, and 30 stays 30.
                Timeout = TimeSpan.FromSeconds(Math.Max(5, timeoutSeconds))
            };
        }

        public string ContractSha256 => EExciseContract.ReadContractSha256;

        public async Task<string> GetVersionAsync(CancellationToken cancellationToken)
        {
            var body = await GetAsync(EExciseContract.VersionRoute, cancellationToken).ConfigureAwait(false);
            var map = body as Dictionary<string, object>;
            // The version route may answer with an object holding a version field or with a bare
            // JSON string; any other shape yields null.
            return map != null ? EExciseAedJson.Text(map, "version") : body as string;
        }

        public async Task<IReadOnlyList<EExciseEconomicOperator>> GetEconomicOperatorsAsync(CancellationToken cancellationToken)
        {
            // The template's two numeric slots get 1 and 100, and one request is made, so the
            // result holds only what that single response lists.
            return Items<EExciseEconomicOperator>(await GetAsync(string.Format(CultureInfo.InvariantCulture, EExciseContract.EconomicOperatorsRoute, 1, 100), cancellationToken).ConfigureAwait(false));
        }

        public async Task<IReadOnlyList<string>> GetPermissionsAsync(string economicOperatorId, CancellationToken cancellationToken)
        {
            var body = await GetAsync(Route(EExciseContract.PermissionListRoute, economicOperatorId), cancellationToken).ConfigureAwait(false);
            // Each entry may be an object, whose name field is taken, or a plain value.
            // Convert.ToString turns a missing name into an empty string.
            return List(body).Select(x => Convert.ToString(x is Dictionary<string, object> map ? Lookup(map, "name") : x, CultureInfo.InvariantCulture)).ToList();
        }

        public async Task<EExciseEconomicOperatorDetails> GetEconomicOperatorDetailsAsync(string economicOperatorId, CancellationToken cancellationToken)
        {
            var details = Map<EExciseEconomicOperatorDetails>(EExciseAedJson.Object(await GetAsync(Route(EExciseContract.EconomicOperatorDetailsRoute, economicOperatorId), cancellationToken).ConfigureAwait(false)));
            // Success is set after mapping, so any success field in the body is overwritten.
            // Reaching this line means the GET returned a success status.
            details.Success = true;
            return details;
        }

        public async Task<IReadOnlyList<EExciseObject>> GetObjectsAsync(string economicOperatorId, CancellationToken cancellationToken)
        {
            return Items<EExciseObject>(await GetAsync(Route(EExciseContract.EconomicOperatorObjectsRoute, economicOperatorId), cancellationToken).ConfigureAwait(false));
        }

        public async Task<IReadOnlyList<EExciseDirectoryItem>> GetFoundationDirectoriesAsync(string economicOperatorId, CancellationToken cancellationToken)
        {
            // Formatted directly rather than through Route because this template also takes two
            // numeric arguments after the operator id.
            string route = string.Format(CultureInfo.InvariantCulture, EExciseContract.EconomicOperatorDictionariesRoute, Guid(economicOperatorId, "Економічний оператор"), 1, 100);
            return Items<EExciseDirectoryItem>(await GetAsync(route, cancellationToken).ConfigureAwait(false));
        }

        public async Task<IReadOnlyList<EExciseCounterparty>> GetCounterpartiesAsync(string economicOperatorId, CancellationToken cancellationToken)
        {
            return Items<EExciseCounterparty>(await GetAsync(Route(EExciseContract.CounterpartiesRoute, economicOperatorId), cancellationToken).ConfigureAwait(false));
        }

        public async Task<EExciseMarkLookup> GetMarkAsync(string economicOperatorId, string uniqueIdentifier, CancellationToken cancellationToken)
        {
            // The unique identifier is free text, so it goes through Text, which limits and
            // screens it, rather than through the GUID check.
            string route = string.Format(CultureInfo.InvariantCulture, EExciseContract.MarkByUniqueIdentifierRoute, Guid(economicOperatorId, "Економічний оператор"), Text(uniqueIdentifier, "Марка"));
            return Map<EExciseMarkLookup>(EExciseAedJson.Object(await GetAsync(route, cancellationToken).ConfigureAwait(false)));
        }

        public async Task<EExciseUgiLookup> GetUgiAsync(string economicOperatorId, string ugiCode, CancellationToken cancellationToken)
        {
            string route = string.Format(CultureInfo.InvariantCulture, EExciseContract.UniqueGroupIdentifiersRoute, Guid(economicOperatorId, "Економічний оператор"), Text(ugiCode, "УГІ"), 1, 1);
            var found = Items<EExciseUgiLookup>(await GetAsync(route, cancellationToken).ConfigureAwait(false));
            // The request asks for a single item, which is then compared by exact ordinal match
            // with the trimmed code; a different or absent code gives null. ugiCode cannot be null
            // here because Text already rejected null and blank values.
            return found.FirstOrDefault(x => string.Equals(x.Code, ugiCode.Trim(), StringComparison.Ordinal));
        }

        public async Task<IReadOnlyList<EExciseDocumentSummary>> GetDocumentsAsync(string economicOperatorId, EExciseDocumentFilter filter, CancellationToken cancellationToken)
        {
            // The query string from FilterQuery is appended after the identifier has been checked
            // and formatted in.
            string route = Route(EExciseContract.AedListRoute, economicOperatorId) + EExciseAedJson.FilterQuery(filter);
            return List(await GetAsync(route, cancellationToken).ConfigureAwait(false)).Select(x => EExciseAedJson.Summary(EExciseAedJson.Object(x))).ToList();
        }

        public async Task<EExciseDocumentDetails> GetDocumentAsync(string economicOperatorId, string documentId, CancellationToken cancellationToken)
        {
            return EExciseAedJson.Details(EExciseAedJson.Object(await GetAsync(Route(EExciseContract.AedDetailsRoute, economicOperatorId, documentId), cancellationToken).ConfigureAwait(false)));
        }

        public async Task<IReadOnlyList<EExciseDocumentStatusChange>> GetDocumentHistoryAsync(string economicOperatorId, string documentId, CancellationToken cancellationToken)
        {
            var body = await GetAsync(Route(EExciseContract.AedStatusHistoryRoute, economicOperatorId, documentId), cancellationToken).ConfigureAwait(false);
            return List(body).Select(x =>
            {
                var item = EExciseAedJson.Object(x);
                // Int returns a nullable int here. Should it hold no value, Value throws
                // InvalidOperationException and the whole history call fails rather than returning
                // a partial list.
                return new EExciseDocumentStatusChange
                {
                    StatusId = EExciseAedJson.Int(item, "statusId", false).Value,
                    StatusName = EExciseAedJson.Text(item, "statusName"),
                    UserName = EExciseAedJson.Text(item, "userName"),
                    ChangedAtTime = EExciseAedJson.Date(item, "changedAt", true)
                };
            }).ToList();
        }

        /// <summary>
        /// The saved validation result of one document. It is bound to the expected document
        /// number only when both are known: a different number is refused, an absent one leaves
        /// the binding unknown.
        /// </summary>
        public async Task<EExciseDocumentValidation> GetDocumentValidationAsync(string economicOperatorId, string documentId, string expectedNumber, CancellationToken cancellationToken)
        {
            var result = EExciseAedJson.Validation(EExciseAedJson.Object(await GetAsync(Route(EExciseContract.AedValidationResultRoute, economicOperatorId, documentId), cancellationToken).ConfigureAwait(false)));
            // Example: an expected " AED-1 " and a saved "AED-1" match after trimming and set
            // NumberMatched, while a saved "AED-2" throws. A null saved number or a blank expected
            // number leaves NumberMatched as Validation set it.
            if (!string.IsNullOrWhiteSpace(expectedNumber) && result.Number != null)
            {
                if (!string.Equals(result.Number.Trim(), expectedNumber.Trim(), StringComparison.Ordinal))
                    throw new InvalidOperationException("XTRACE_AED_VALIDATION_NUMBER_MISMATCH");
                result.NumberMatched = true;
            }
            return result;
        }

        public void Dispose()
        {
            // Also disposes the handler, because the HttpClient was created owning it.
            _http.Dispose();
        }

        private async Task<object> GetAsync(string route, CancellationToken cancellationToken)
        {
            // Cancellation is checked before the URI is built, so a call that is already cancelled
            // sends nothing.
            cancellationToken.ThrowIfCancellationRequested();
            Uri uri = EExciseContract.BuildSandboxUri(route);
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using (var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    // Only the status code is reported, so 404 becomes XTRACE_HTTP_404. The body
                    // is not read, so server text never reaches the message.
                    if (!response.IsSuccessStatusCode)
                        throw new EExciseSandboxReadException(response.StatusCode, "XTRACE_HTTP_" + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));
                    string text = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Malformed JSON raises ArgumentException inside JavaScriptSerializer, which
                    // is mapped to one fixed code here. MaxJsonLength allows replies of up to
                    // 16,000,000 characters.
                    try { return new JavaScriptSerializer { MaxJsonLength = 16000000 }.DeserializeObject(text); }
                    catch (ArgumentException) { throw new InvalidOperationException("XTRACE_AED_RESPONSE_INVALID"); }
                }
            }
        }

        private static string Route(string template, params string[] ids)
        {
            // Every identifier goes through the GUID check and then fills {0}, {1} and so on in
            // argument order.
            return string.Format(CultureInfo.InvariantCulture, template, ids.Select(x => (object)Guid(x, "Ідентифікатор XTrace")).ToArray());
        }

        private static string Guid(string value, string field)
        {
            // GuidValue gets the field label for its error text, and its result is escaped before
            // it is placed in a URL.
            return EExciseContract.Escape(EExciseContract.GuidValue(value, field));
        }

        private static string Text(string value, string field)
        {
            // Rejects null, blank, longer-than-256-character and control-character values; for
            // example, a value ending in a line feed throws with the field label.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.Any(char.IsControl))
                throw new InvalidOperationException(field + ": некоректне значення для пошуку в XTrace.");
            return EExciseContract.Escape(value);
        }

        /// <summary>A list is either the JSON array itself or the "items" of a page.</summary>
        private static List<object> List(object body)
        {
            var map = body as Dictionary<string, object>;
            // An object body yields its items field, or else its data field; any other body is
            // taken as the list itself. An array of two gives two elements, while an object with
            // neither field, or a null body, gives an empty list.
            object items = map != null ? Lookup(map, "items") ?? Lookup(map, "data") : body;
            if (items == null) return new List<object>();
            // Strings and dictionaries are enumerable too, so they are excluded by name; an object
            // under items, or a bare JSON string, is refused.
            if (!(items is IEnumerable) || items is string || items is IDictionary) throw new InvalidOperationException("XTRACE_AED_RESPONSE_INVALID");
            return ((IEnumerable)items).Cast<object>().ToList();
        }

        private static List<T> Items<T>(object body) where T : new()
        {
            // Each element goes through EExciseAedJson.Object and becomes a fresh T through Map.
            return List(body).Select(x => Map<T>(EExciseAedJson.Object(x))).ToList();
        }

        /// <summary>Fills the model's properties from the fields of the same name in camelCase.</summary>
        private static T Map<T>(Dictionary<string, object> source) where T : new()
        {
            var target = new T();
            foreach (var property in typeof(T).GetProperties().Where(x => x.CanWrite))
            {
                // The JSON key is the property name with its first letter lowered, so StatusName
                // reads statusName. A missing key or a JSON null leaves the property at its
                // default.
                object value = Lookup(source, char.ToLowerInvariant(property.Name[0]) + property.Name.Substring(1));
                if (value == null) continue;
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (type == typeof(DateTime))
                {
                    DateTime parsed;
                    // Dates are read with the invariant culture. A date without an offset is taken
                    // as UTC, and one with an offset is converted to UTC. An unparsable date
                    // leaves the default without an error.
                    if (DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                        property.SetValue(target, parsed, null);
                    continue;
                }
                // Strings are converted with the invariant culture, so a JSON number 12 becomes
                // "12". Other types use Convert.ChangeType, which throws when a value cannot
                // convert, failing the whole call.
                property.SetValue(target, type == typeof(string) ? Convert.ToString(value, CultureInfo.InvariantCulture) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture), null);
            }
            return target;
        }

        private static object Lookup(Dictionary<string, object> source, string key)
        {
            object value;
            // Returns null both for a missing key and for a key holding JSON null, so callers
            // treat the two cases alike.
            return source.TryGetValue(key, out value) ? value : null;
        }
    }
}
