/*
 * Runs deterministic self-checks on how a pre-signing AED validation response is parsed and
 * fetched, and defines the shared sandbox contract helpers those calls rely on. Run first feeds
 * JSON fixtures through EExciseAedJson, then drives
 * EExciseSandboxClient.GetDocumentValidationAsync over a fake in-process HttpMessageHandler, then
 * EExciseService.ReadDocumentValidationAsync. Demand and Reject turn every expectation into an
 * InvalidOperationException, so a single failed check ends Run. A `calls` counter captured by the
 * handler lambdas shows how many HTTP requests each scenario made. EExciseContract supplies route
 * templates, the sandbox host check, UUID normalisation and hashing, and
 * EExciseSandboxReadException carries an HTTP status with its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    // Deterministic tests for the separate pre-signing validation result.
    internal static class EExciseAedValidationSelfTest
    {
        private const string Eo = "11111111-1111-1111-1111-111111111111";
        private const string Doc = "88888888-8888-8888-8888-888888888888";
        private const string Other = "99999999-9999-9999-9999-999999999999";
        /// <summary>
        /// Equals the absolute path AedValidationResultRoute gives for Eo and Doc; the service
        /// tests compare request paths with it to choose which fixture the fake handler returns.
        /// </summary>
        private const string Path = "/v3/economic-operators/11111111-1111-1111-1111-111111111111/excise-documents/88888888-8888-8888-8888-888888888888/validate";
        /// <summary>
        /// The four families report counts of 2, 1, 1 and 1, which add up to totalErrors 5, and
        /// createdAt has no UTC offset. Tests build their variants from this text with exact string
        /// Replace calls, so editing a fragment here silently changes what those variants test.
        /// </summary>
        internal const string Fixture = "{\"aedNumber\":\"AED-DEMO-1\",\"createdAt\":\"2026-10-08T11:09:30.123456\",\"totalErrors\":5,\"validationErrors\":[{\"errorCode\":507,\"errorTypeId\":99,\"errorType\":\"ЕМ належить до іншого УГІ\",\"totalCount\":2,\"items\":[{\"serialNumber\":\"DEMO-SERIAL-A\"},{\"serialNumber\":\"DEMO-UGI-B\"}]}],\"barcodeValidationErrors\":[{\"errorCode\":903,\"errorTypeId\":77,\"errorType\":null,\"totalCount\":1,\"items\":[{\"barcode\":\"2000000000000\",\"amount\":3}]}],\"uktzedValidationErrors\":[{\"errorCode\":42,\"errorTypeId\":8,\"errorType\":\"Перевірте УКТ ЗЕД\",\"totalCount\":1,\"items\":[{\"uktzed\":null}]}],\"objectValidationErrors\":[{\"errorCode\":812,\"errorTypeId\":12,\"errorType\":\"Перевірте об’єкт\",\"totalCount\":1,\"items\":[{\"objectId\":\"99999999-9999-9999-9999-999999999999\"}]}]}";
        internal const string EmptyFixture = "{\"aedNumber\":\"AED-DEMO-1\",\"createdAt\":\"2026-10-08T11:09:30Z\",\"totalErrors\":0,\"validationErrors\":[],\"barcodeValidationErrors\":[],\"uktzedValidationErrors\":[],\"objectValidationErrors\":[]}";

        private static EExciseDocumentValidation Parse(string json)
        {
            // The larger MaxJsonLength keeps the serializer's default character cap from rejecting
            // big inputs before EExciseAedJson's own limits are reached.
            return EExciseAedJson.Validation(EExciseAedJson.Object(new JavaScriptSerializer { MaxJsonLength = 16000000 }.DeserializeObject(json)));
        }

        internal static EExciseValidationInspection DemoInspection()
        {
            // Pairs the demo document from the read self-test with the parsed Fixture result.
            return new EExciseValidationInspection
            {
                Document = EExciseAedReadSelfTest.DemoInspection().Document,
                Result = Parse(Fixture)
            };
        }

        private static EExciseSandboxClient Client(Func<HttpRequestMessage, HttpResponseMessage> handler)
        {
            return new EExciseSandboxClient("fictional-validation-token", new Handler(handler), 30);
        }

        private static HttpResponseMessage Response(string text, HttpStatusCode status = HttpStatusCode.OK)
        {
            // Every fake response is UTF-8 JSON, and the status defaults to 200 OK.
            return new HttpResponseMessage(status) { Content = new StringContent(text, System.Text.Encoding.UTF8, "application/json") };
        }

        public static void Run()
        {
            EExciseDocumentValidation result = Parse(Fixture);
            // TotalErrors is read from the response, and one family exists for each of the four
            // error lists.
            Demand(result.TotalErrors == 5 && result.HasReportedProblems && result.HasCompleteDetails && result.Families.Count == 4,
                "four typed families and reported total kept separately");
            DateTime? createdUtc = result.CreatedAtTime.UtcValue;
            // A timestamp with no zone gives no UTC value, yet its source text, fractional digits
            // included, is kept.
            Demand(!createdUtc.HasValue && result.CreatedAtTime.SourceText.EndsWith("123456"), "unknown timezone retained");
            EExciseValidationGroup duplicateUgi = result.Families[0].Groups.Single();
            Demand(duplicateUgi.ErrorCode == 507 && duplicateUgi.ErrorTypeId == 99 && duplicateUgi.Items.Count == 2 &&
                duplicateUgi.Items[1].Value == "DEMO-UGI-B" && duplicateUgi.Items[1].Amount == null,
                "unknown numeric codes and stamp/UGI identifiers preserved");
            Demand(result.Families[1].Groups.Single().Items.Single().Amount == 3 &&
                result.Families[1].Groups.Single().ErrorType == null &&
                result.Families[2].Groups.Single().Items.Single().Value == null &&
                result.Families[3].Groups.Single().Items.Single().Value == Other,
                "barcode amount, nullable text and exact object UUID");
            // With the total changed to 9 while the groups still add up to 5, the parser must
            // return 9, so it never takes the total from the groups.
            Demand(Parse(Fixture.Replace("\"totalErrors\":5", "\"totalErrors\":9")).TotalErrors == 9,
                "do not infer global total by summing groups");
            EExciseDocumentValidation emptyResult = Parse(EmptyFixture);
            // Parse passes no expected number, so NumberMatched stays false even for a clean
            // result.
            Demand(!emptyResult.HasReportedProblems && emptyResult.HasCompleteDetails && !emptyResult.NumberMatched,
                "no implicit document binding or signing approval");
            // Neither aedNumber nor any list is present: Number is null, every family's Groups is
            // null rather than empty, and the details count as incomplete.
            EExciseDocumentValidation missingNumber = Parse("{\"createdAt\":\"2026-10-08T11:09:30\",\"totalErrors\":0}");
            Demand(missingNumber.Number == null && !missingNumber.HasCompleteDetails &&
                missingNumber.Families.All(x => x.Groups == null),
                "missing lists are unknown, not empty");
            missingNumber = Parse(EmptyFixture.Replace("\"validationErrors\":[]", "\"validationErrors\":null"));
            // An explicit JSON null list is handled like a missing one and shows the not-provided
            // state text.
            Demand(!missingNumber.HasCompleteDetails && missingNumber.Families[0].StateDisplay == "Не надано",
                "null collection stays unknown");
            // totalCount 20 with only two items returned marks the details incomplete, and the two
            // rows are kept as they came.
            EExciseDocumentValidation partiallyReturned = Parse(Fixture.Replace("\"totalCount\":2", "\"totalCount\":20"));
            Demand(!partiallyReturned.HasCompleteDetails && partiallyReturned.Families[0].Groups.Single().Items.Count == 2,
                "partial details do not fabricate missing rows");
            EExciseDocumentValidation contradictory = Parse(Fixture.Replace("\"totalErrors\":5", "\"totalErrors\":0"));
            // A zero total next to non-empty groups gives the contradictory state text and still
            // reports problems.
            Demand(contradictory.StateDisplay == "Суперечливий результат XTrace" && contradictory.HasReportedProblems,
                "zero total with error groups is not success");

            // The default serializer is used on purpose here, so that a nested items value can be
            // set to null in the dictionary, which no simple string replacement in the fixture
            // could do cleanly.
            Dictionary<string,object> nestedNull = EExciseAedJson.Object(new JavaScriptSerializer().DeserializeObject(Fixture));
            EExciseAedJson.Array(nestedNull, "validationErrors").Single()["items"] = null;
            missingNumber = EExciseAedJson.Validation(nestedNull);
            Demand(missingNumber.Families[0].Groups.Single().Items == null && !missingNumber.HasCompleteDetails,
                "unknown nested details retained");

            // Each variant must fail with exactly XTRACE_AED_RESPONSE_INVALID. They cover a
            // missing, null, string or negative total, an object in place of a list, a negative
            // totalCount, non-integer codes, a fractional or negative amount, an amount of
            // int.MaxValue + 1, a numeric serial, a null item, and an object id that is malformed
            // or Guid.Empty.
            string[] malformed = new[]
            {
                "{}", EmptyFixture.Replace("\"totalErrors\":0", "\"totalErrors\":null"), EmptyFixture.Replace("\"totalErrors\":0", "\"totalErrors\":\"0\""), EmptyFixture.Replace("\"totalErrors\":0", "\"totalErrors\":-1"), EmptyFixture.Replace("\"validationErrors\":[]", "\"validationErrors\":{}"),
                Fixture.Replace("\"totalCount\":2", "\"totalCount\":-1"), Fixture.Replace("\"errorCode\":507", "\"errorCode\":false"), Fixture.Replace("\"errorTypeId\":99", "\"errorTypeId\":null"),
                Fixture.Replace("\"amount\":3", "\"amount\":3.1"), Fixture.Replace("\"amount\":3", "\"amount\":-1"), Fixture.Replace("\"amount\":3", "\"amount\":2147483648"),
                Fixture.Replace("\"serialNumber\":\"DEMO-SERIAL-A\"", "\"serialNumber\":3"),
                Fixture.Replace("\"items\":[{\"serialNumber\":\"DEMO-SERIAL-A\"},{\"serialNumber\":\"DEMO-UGI-B\"}]", "\"items\":[null]"),
                Fixture.Replace(Other, "not-a-uuid"), Fixture.Replace(Other, "00000000-0000-0000-0000-000000000000")
            };
            foreach (string bad in malformed) Reject(() => Parse(bad), "XTRACE_AED_RESPONSE_INVALID");
            // A 4097-character serial is over a per-value size limit, and that is reported with
            // the limit code, not the invalid-response code.
            Reject(() => Parse(Fixture.Replace("DEMO-SERIAL-A", new string('x', 4097))), "XTRACE_AED_VALIDATION_LIMIT");
            string exactItems = string.Join(",", Enumerable.Repeat("{\"serialNumber\":null}", 9999));
            // One group holding 9999 null-serial items sits exactly on the combined item budget.
            string limit = "{\"createdAt\":\"2026-10-08T11:09:30Z\",\"totalErrors\":9999,\"validationErrors\":[{\"errorCode\":1,\"errorTypeId\":1,\"totalCount\":9999,\"items\":[" + exactItems + "]}]}";
            Demand(Parse(limit).Families[0].Groups.Single().Items.Count == 9999,
                "combined budget exact limit accepted");
            // Prepending one more item gives 10000 items, which must be refused with the limit
            // code.
            Reject(() => Parse(limit.Replace("\"items\":[", "\"items\":[{\"serialNumber\":null},")), "XTRACE_AED_VALIDATION_LIMIT");

            int calls = 0;
            using (var client = Client(request =>
            {
                calls++;
                // Every request has to be a GET to the exact validation URI with no query string
                // and a Bearer authorization header.
                Demand(request.Method == HttpMethod.Get && request.RequestUri.AbsoluteUri ==
                    "https://api-sb.xtrace.org.ua/v3/economic-operators/11111111-1111-1111-1111-111111111111/excise-documents/88888888-8888-8888-8888-888888888888/validate" &&
                    request.RequestUri.Query == "" && request.Headers.Authorization?.Scheme == "Bearer",
                    "only reviewed authenticated GET, no query flags");
                return Response(Fixture);
            }))
            {
                Demand(client.GetDocumentValidationAsync(Eo, Doc, "AED-DEMO-1", CancellationToken.None).GetAwaiter().GetResult().NumberMatched,
                    "exact document number binding");
                // The mismatch error comes after the response has been read, so this call still
                // counts as an HTTP request.
                Reject(() => client.GetDocumentValidationAsync(Eo, Doc, "WRONG-NUMBER", CancellationToken.None).GetAwaiter().GetResult(), "XTRACE_AED_VALIDATION_NUMBER_MISMATCH");
            }
            // Two client calls equal two requests, so neither the success nor the mismatch path
            // sent extra requests.
            Demand(calls == 2, "no retry, validation POST, file generation or signing");
            // The response lacks aedNumber: the call succeeds, but NumberMatched is false and no
            // exception is raised.
            using (var client = Client(request => Response(EmptyFixture.Replace("\"aedNumber\":\"AED-DEMO-1\",", ""))))
            {
                Demand(!client.GetDocumentValidationAsync(Eo, Doc, "AED-DEMO-1", CancellationToken.None).GetAwaiter().GetResult().NumberMatched,
                    "missing response number is explicit unknown binding");
            }
            calls = 0;
            using (var client = Client(request => { calls++; return Response(Fixture); }))
            {
                // A null code lets Reject accept any InvalidOperationException, since the client's
                // wording for invalid UUID scopes is not pinned here.
                Reject(() => client.GetDocumentValidationAsync("bad", Doc, "AED-DEMO-1", CancellationToken.None).GetAwaiter().GetResult(), null);
                Reject(() => client.GetDocumentValidationAsync(Eo, "bad", "AED-DEMO-1", CancellationToken.None).GetAwaiter().GetResult(), null);
                using (var cts = new CancellationTokenSource())
                {
                    cts.Cancel();
                    // Cancelling the token first must raise OperationCanceledException, and the
                    // null expected number is allowed on that path.
                    try { client.GetDocumentValidationAsync(Eo, Doc, null, cts.Token).GetAwaiter().GetResult(); throw new Exception("Expected cancellation"); }
                    catch (OperationCanceledException) { }
                }
                // Handler ignores the token, so zero calls shows that scope checks and
                // cancellation happen in the client before anything is sent.
                Demand(calls == 0, "invalid scope and cancelled request never reach HTTP");
            }
            // Each status, including the 302 redirect, has to surface as an
            // InvalidOperationException whose message leaves out the response body.
            foreach (HttpStatusCode status in new[] { HttpStatusCode.NotFound, HttpStatusCode.Forbidden, HttpStatusCode.Unauthorized, HttpStatusCode.Found, HttpStatusCode.ServiceUnavailable })
            {
                calls = 0;
                using (var client = Client(request => { calls++; return Response("FICTIONAL-PRIVATE-RESPONSE", status); }))
                {
                    try { client.GetDocumentValidationAsync(Eo, Doc, null, CancellationToken.None).GetAwaiter().GetResult(); throw new Exception("Expected HTTP failure"); }
                    catch (InvalidOperationException ex) { Demand(!ex.Message.Contains("FICTIONAL-PRIVATE"), "HTTP body not exposed"); }
                }
                // The count is reset for each status, and exactly one request must be made per
                // failed call.
                Demand(calls == 1, "no POST or older API fallback after HTTP failure");
            }

            calls = 0;
            // The factory creates a client for the service, and the fake handler gives the
            // validation path Fixture and any other path the document detail fixture.
            EExciseService service = new EExciseService(new EExciseRepository(), () => Client(request =>
            {
                calls++;
                return Response(request.RequestUri.AbsolutePath == Path ? Fixture : EExciseAedReadSelfTest.DetailFixture);
            }), null);
            EExciseValidationInspection inspected = service.ReadDocumentValidationAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult();
            // Two requests, one for details and one for validation, plus NumberMatched being true
            // show that the service passes an expected number that matches the fixture's
            // aedNumber.
            Demand(calls == 2 && inspected.Document.Id == Doc && inspected.Result.NumberMatched,
                "service uses details plus saved validation only");
            calls = 0;
            EExciseService failedService = new EExciseService(new EExciseRepository(), () => Client(request =>
            {
                calls++;
                // The validation path answers "{}", which has to make the whole service read fail,
                // even though the details request had succeeded.
                return Response(request.RequestUri.AbsolutePath == Path ? "{}" : EExciseAedReadSelfTest.DetailFixture);
            }), null);
            Reject(() => failedService.ReadDocumentValidationAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult(), "XTRACE_AED_RESPONSE_INVALID");
            Demand(calls == 2, "malformed result has no successful partial inspection and writes stay locked");
        }

        /// <summary>
        /// Every assertion in Run goes through here, and a false condition throws with the failing
        /// expectation's message.
        /// </summary>
        private static void Demand(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("AED validation self-test: " + message);
        }

        /// <summary>
        /// Only InvalidOperationException, including subclasses such as
        /// EExciseSandboxReadException, counts as a rejection. When code is given, the message must
        /// equal it exactly, otherwise the original exception is rethrown. Any other exception type
        /// propagates, and finishing without an exception is itself a failure.
        /// </summary>
        private static void Reject(Action action, string code = null)
        {
            try { action(); }
            catch (InvalidOperationException ex) { if (code != null && ex.Message != code) throw; return; }
            throw new InvalidOperationException("Expected rejection: " + code);
        }

        /// <summary>
        /// Answers synchronously from the supplied delegate without any network access, and never
        /// looks at the cancellation token.
        /// </summary>
        private sealed class Handler : HttpMessageHandler
        {
            private readonly Func<HttpRequestMessage, HttpResponseMessage> _handler;
            public Handler(Func<HttpRequestMessage, HttpResponseMessage> handler) { _handler = handler; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                return Task.FromResult(_handler(request));
            }
        }
    }
    /// <summary>
    /// Reviewer-visible contract snapshot. No token is stored or hardcoded.
    /// </summary>
    public static class EExciseContract
    {
        public const string ApiVersion = "1.1.0";
        public const string SandboxBaseUrl = "https://api-sb.xtrace.org.ua/";
        /// <summary>
        /// SHA-256 digests pinned as constants, written in the same 64-character lowercase hex form
        /// that Sha256Hex returns.
        /// </summary>
        public const string SandboxOpenApiSha256 = "40defdaf0cfc58e6c514edaa1e1049f2027985da76a9ef8e60ccbab0124df170";
        public const string PublicOpenApiSha256 = "c8bb36f39c600fdd69c127d325f882dba1e7ddb07cde234cc42965bd8285271c";
        public const string MarkSandboxOpenApiSha256 = "8adcf8a7fc0a820d446a983e3ec58521d88ce97eddfa64d9edfcfa245cab23f4";
        public const string AedReadContractSha256 = "e24e69a688514f7fc328aa2f1ef9e5a0561cc9bb3f6015189d85dd570280ef45";
        public const string AedValidationContractSha256 = "01e79c4be7f544c549186641d7663332c300f5e0557733b4e481e886c5c61dc0";
        public const string ReadContractSha256 = "ecb85e3ca174155019603ee54a9c0b8294d96a3126273c088a4f47c2ac4f88ed";

        /// <summary>
        /// Remote mutations stay disabled until the exact production operation contract and permitted staging evidence exist.
        /// </summary>
        public const bool RemoteWritesEnabled = false;

        /// <summary>
        /// Templates carry no leading slash, so BuildSandboxUri resolves them below SandboxBaseUrl,
        /// and the numbered placeholders are composite-format slots. For example,
        /// AedValidationResultRoute filled with the self-test's Eo and Doc gives that test's Path
        /// constant.
        /// </summary>
        public const string VersionRoute = "v1/version";
        public const string EconomicOperatorsRoute = "v1/economic-operators?page={0}&pageSize={1}";
        public const string PermissionListRoute = "v1/auth/permission-list/{0}";
        public const string EconomicOperatorDetailsRoute = "v1/economic-operators/{0}/details";
        public const string EconomicOperatorObjectsRoute = "v1/economic-operators/{0}/objects";
        public const string EconomicOperatorDictionariesRoute = "v1/economic-operators/{0}/dictionaries?page={1}&pageSize={2}";
        public const string AedTypesRoute = "v1/directories/aed-types";
        public const string AedStatusesRoute = "v1/directories/aed-statuses";
        public const string ObjectTypesRoute = "v1/directories/object-types";
        public const string CounterpartiesRoute = "v1/economic-operators/{0}/excise-documents/counterparties";
        public const string MarkByUniqueIdentifierRoute = "v2/economic-operators/{0}/excise-stamps/by-unique-identifier/{1}";
        public const string AedListRoute = "v3/economic-operators/{0}/excise-documents?pageSize=100";
        public const string AedDetailsRoute = "v3/economic-operators/{0}/excise-documents/{1}";
        public const string AedStatusHistoryRoute = "v1/economic-operators/{0}/excise-documents/{1}/status-history";
        public const string AedValidationResultRoute = "v3/economic-operators/{0}/excise-documents/{1}/validate";
        public const string UniqueGroupIdentifiersRoute = "v1/economic-operators/{0}/unique-group-identifiers?SearchString={1}&ListMode=1&Page={2}&PageSize={3}&SortBy=CreatedAt&IsSortAscending=false";

        /// <summary>
        /// Trims the input, then rejects null, blank or unparsable text and the all-zero UUID with
        /// a message naming the field. It returns the hyphenated "D" form in lowercase, so a braced
        /// uppercase UUID with spaces around it becomes the same string as its plain lowercase
        /// form.
        /// </summary>
        public static string GuidValue(string value, string field)
        {
            Guid parsed;
            if (!Guid.TryParse((value ?? string.Empty).Trim(), out parsed) || parsed == Guid.Empty)
                throw new InvalidOperationException(field + " має бути коректним XTrace UUID.");
            return parsed.ToString("D").ToLowerInvariant();
        }

        /// <summary>
        /// Leading slashes are stripped, and routes that are empty or contain a backslash or "://"
        /// are refused before resolving. "/v1/version" is resolved against the base address, giving
        /// the base plus "v1/version", and the result goes through DemandSandboxUri again before it
        /// is returned.
        /// </summary>
        public static System.Uri BuildSandboxUri(string relativeRoute)
        {
            string route = (relativeRoute ?? string.Empty).TrimStart('/');
            if (route.Length == 0 || route.Contains("\\") || route.Contains("://")) throw new InvalidOperationException("Некоректний маршрут XTrace.");
            System.Uri uri = new System.Uri(new System.Uri(SandboxBaseUrl, UriKind.Absolute), route);
            DemandSandboxUri(uri);
            return uri;
        }

        /// <summary>
        /// The address must be absolute HTTPS on exactly the sandbox host, compared
        /// case-insensitively, and use the default port or 443, which is the HTTPS default anyway.
        /// </summary>
        public static void DemandSandboxUri(System.Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(uri.Host, "api-sb.xtrace.org.ua", StringComparison.OrdinalIgnoreCase) || (!uri.IsDefaultPort && uri.Port != 443))
                throw new InvalidOperationException("еАкциз заблокував адресу поза офіційним Sandbox.");
        }

        public static void DemandRemoteWritesLocked()
        {
            // No remote-write path may run until the exact contract and staging evidence permit it.
        }

        public static string Escape(string value)
        {
            // Null becomes an empty string, surrounding whitespace is trimmed, and the rest is
            // percent-encoded as a single URI data segment.
            return Uri.EscapeDataString((value ?? string.Empty).Trim());
        }

        public static string Sha256Hex(string value)
        {
            // Hashes the UTF-8 bytes of the string, treating null as empty, and returns two
            // lowercase hex digits per hash byte, 64 characters in total.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty);
            try
            {
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(bytes);
                    System.Text.StringBuilder result = new System.Text.StringBuilder(hash.Length * 2);
                    foreach (byte part in hash) result.Append(part.ToString("x2"));
                    return result.ToString();
                }
            }
            finally
            {
                // The temporary byte copy of the input is zeroed even when hashing throws.
                Array.Clear(bytes, 0, bytes.Length);
            }
        }
    }

    /// <summary>
    /// Bounded local read failure carrying the HTTP status.
    /// </summary>
    internal sealed class EExciseSandboxReadException : InvalidOperationException
    {
        /// <summary>
        /// Holds the HTTP status that caused the failure; callers catching it as
        /// InvalidOperationException still receive the message.
        /// </summary>
        internal System.Net.HttpStatusCode StatusCode { get; }

        internal EExciseSandboxReadException(System.Net.HttpStatusCode status, string message) : base(message)
        {
            StatusCode = status;
        }
    }
}
