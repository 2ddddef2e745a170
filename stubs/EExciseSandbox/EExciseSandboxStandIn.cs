// STAND-IN (stubs/EExciseSandbox): the e-excise (XTrace) sandbox is a server that cannot be had
// here. This small replacement is an HTTP message handler that EExciseSandboxClient is built
// with; it answers the client's read routes for one economic operator from documents added to it,
// requires the Bearer token it was given, and answers 404 for anything it does not hold.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace NorvaFen.Stubs
{
    public sealed class EExciseSandboxStandIn : HttpMessageHandler
    {
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly Dictionary<string, Dictionary<string, object>> _documents = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, object> _validations = new Dictionary<string, object>();

        public EExciseSandboxStandIn(string token, string economicOperatorId)
        {
            Token = token;
            EconomicOperatorId = economicOperatorId;
        }

        public string Token { get; }
        public string EconomicOperatorId { get; }
        public int Requests { get; private set; }

        /// <summary>Adds an AED; its saved validation result lists the given stamp serials as errors.</summary>
        public void AddDocument(string id, string number, string recipientId, params string[] stampErrors)
        {
            _documents[id] = new Dictionary<string, object>
            {
                { "id", id }, { "number", number }, { "documentTypeId", 1 }, { "documentTypeName", "Переміщення" },
                { "documentStatusId", 2 }, { "createdAt", "2026-10-08T11:00:00Z" },
                { "senderEoId", EconomicOperatorId }, { "senderEoName", "Відправник" },
                { "recipientEoId", recipientId }, { "recipientEoName", "Отримувач" }, { "exciseStampsCount", stampErrors.Length }
            };
            var group = new Dictionary<string, object>
            {
                { "errorCode", 507 }, { "errorTypeId", 1 }, { "errorType", "Марку не знайдено" }, { "totalCount", stampErrors.Length },
                { "items", stampErrors.Select(x => new Dictionary<string, object> { { "serialNumber", x } }).ToArray() }
            };
            _validations[id] = new Dictionary<string, object>
            {
                { "aedNumber", number }, { "createdAt", "2026-10-08T11:05:00Z" }, { "totalErrors", stampErrors.Length },
                { "validationErrors", stampErrors.Length == 0 ? new object[0] : new object[] { group } },
                { "barcodeValidationErrors", new object[0] }, { "uktzedValidationErrors", new object[0] }, { "objectValidationErrors", new object[0] }
            };
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            if (request.Method != HttpMethod.Get) return Reply(HttpStatusCode.MethodNotAllowed, null);
            if (request.Headers.Authorization == null || request.Headers.Authorization.Parameter != Token) return Reply(HttpStatusCode.Unauthorized, null);
            string[] path = request.RequestUri.AbsolutePath.Trim('/').Split('/');
            string eo = "economic-operators";
            if (path.Length == 2 && path[1] == "version") return Reply(HttpStatusCode.OK, new Dictionary<string, object> { { "version", "1.1.0" } });
            if (path.Length == 2 && path[1] == eo)
                return Reply(HttpStatusCode.OK, new Dictionary<string, object> { { "items", new object[] { new Dictionary<string, object> { { "id", EconomicOperatorId }, { "code", "EO-1" }, { "name", "Демо оператор" }, { "taxId", "12345678" }, { "stateId", 1 } } } } });
            if (path.Length < 3 || path[1] != eo || path[2] != EconomicOperatorId) return Reply(HttpStatusCode.NotFound, null);
            if (path.Length == 4 && path[3] == "excise-documents")
                return Reply(HttpStatusCode.OK, new Dictionary<string, object> { { "items", _documents.Values.Select(Summary).ToArray() } });
            if (path.Length >= 5 && path[3] == "excise-documents" && _documents.ContainsKey(path[4]))
            {
                if (path.Length == 5) return Reply(HttpStatusCode.OK, _documents[path[4]]);
                if (path.Length == 6 && path[5] == "validate") return Reply(HttpStatusCode.OK, _validations[path[4]]);
                if (path.Length == 6 && path[5] == "status-history")
                    return Reply(HttpStatusCode.OK, new object[] { new Dictionary<string, object> { { "statusId", 2 }, { "statusName", "Зареєстровано" }, { "userName", "Демо" }, { "changedAt", "2026-10-08T11:01:00Z" } } });
            }
            return Reply(HttpStatusCode.NotFound, null);
        }

        private static Dictionary<string, object> Summary(Dictionary<string, object> document)
        {
            return new Dictionary<string, object>
            {
                { "id", document["id"] }, { "aedNumber", document["number"] }, { "aedTypeID", 1 }, { "aedType", "Переміщення" },
                { "aedStatusId", 2 }, { "aedStatus", "Зареєстровано" }, { "createdAt", document["createdAt"] }
            };
        }

        private Task<HttpResponseMessage> Reply(HttpStatusCode status, object body)
        {
            var response = new HttpResponseMessage(status)
            {
                Content = new StringContent(body == null ? "{\"message\":\"not found\"}" : _json.Serialize(body), Encoding.UTF8, "application/json")
            };
            return Task.FromResult(response);
        }
    }
}
