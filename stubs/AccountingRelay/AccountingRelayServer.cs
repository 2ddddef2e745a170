// Stand-in for the NorvaFen Internet relay service, which cannot be had here. It serves the
// relay API the shop's AccountingInternetPairingClient / AccountingInternetRelayPublisher and the
// accounting program's NorvafenAccountingInternetPairingClient / NorvafenAccountingInternetRelayClient
// call, in memory, on a loopback HTTP prefix. It stores only the ciphertext it is given.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace NorvaFen.Stubs.AccountingRelay
{
    public sealed class AccountingRelayServer : IDisposable
    {
        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        private readonly object _sync = new object();
        private readonly Dictionary<string, string> _devices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Source> _sources = new Dictionary<string, Source>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Code> _codes = new Dictionary<string, Code>(StringComparer.Ordinal);
        private readonly Dictionary<Guid, Grant> _grants = new Dictionary<Guid, Grant>();
        private readonly List<Stored> _batches = new List<Stored>();

        private sealed class Source { public string SourceId, StoreId, GatewayId, StoreName, DeviceId; }
        private sealed class Code { public Source Source; public DateTime ExpiresUtc; public bool Used; }
        private sealed class Grant { public Guid Id; public string TokenHash, ClientId, ClientName, PublicKey, Thumbprint, PairedAtUtc; public Source Source; public bool Activated, Revoked; public long Cursor; public bool Active { get { return Activated && !Revoked; } } }
        private sealed class Stored { public string BatchId; public Source Source; public long Before, After; public Dictionary<string, object> Wire; public HashSet<Guid> Grants; public HashSet<Guid> Acknowledged = new HashSet<Guid>(); }
        private sealed class Reply { public int Status; public object Body; public Reply(int status, object body) { Status = status; Body = body; } }

        public AccountingRelayServer(string prefix)
        {
            Uri uri = new Uri(prefix);
            if (!uri.IsLoopback) throw new InvalidOperationException("The relay stand-in listens on loopback only.");
            Prefix = prefix.EndsWith("/", StringComparison.Ordinal) ? prefix : prefix + "/";
            _listener.Prefixes.Add(Prefix);
        }

        public string Prefix { get; private set; }

        public static void Main(string[] args)
        {
            using (var server = new AccountingRelayServer(args.Length > 0 ? args[0] : "http://127.0.0.1:18480/"))
            {
                server.Start();
                Console.WriteLine("NorvaFen Accounting relay stand-in on " + server.Prefix + " — Enter stops it.");
                Console.ReadLine();
            }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        private void Handle(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                Dictionary<string, object> input = string.IsNullOrWhiteSpace(body) ? new Dictionary<string, object>() : _json.Deserialize<Dictionary<string, object>>(body);
                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                lock (_sync) reply = Route(context.Request, path, input);
            }
            catch (Exception exception) { reply = new Reply(400, new Dictionary<string, object> { ["errorCode"] = "bad_request", ["message"] = exception.Message }); }
            byte[] bytes = reply.Body == null ? new byte[0] : Encoding.UTF8.GetBytes(_json.Serialize(reply.Body));
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private Reply Route(HttpListenerRequest request, string[] path, Dictionary<string, object> input)
        {
            string method = request.HttpMethod;
            string route = string.Join("/", path.Take(4));
            if (route != "api/v1/accounting/pairing" && route != "api/v1/accounting/relay" && route != "api/v1/accounting/grants" && route != "api/v1/accounting/gateways")
                return new Reply(404, null);
            string[] rest = path.Skip(4).ToArray();
            if (route == "api/v1/accounting/pairing" && rest.Length == 1 && method == "POST" && (rest[0] == "preview" || rest[0] == "redeem"))
                return Redeem(input, rest[0] == "redeem");
            if (route == "api/v1/accounting/grants" || route == "api/v1/accounting/gateways")
            {
                Grant grant;
                if (route == "api/v1/accounting/grants") grant = rest.Length > 0 ? FindGrant(rest[0]) : null;
                else grant = FindGrant(rest.Length == 3 && rest[1] == "batches" ? request.QueryString["grantId"] : Text(input, "grantId"));
                if (grant == null || !string.Equals(grant.TokenHash, Hash(Bearer(request)), StringComparison.Ordinal)) return new Reply(401, null);
                if (route == "api/v1/accounting/grants") return GrantAction(grant, method, rest.Length > 1 ? rest[1] : string.Empty);
                if (grant.Revoked || !grant.Activated || rest.Length < 2 || !Same(rest[0], grant.Source.GatewayId)) return new Reply(403, null);
                if (rest.Length == 3 && rest[1] == "batches" && rest[2] == "next" && method == "GET")
                {
                    long after = long.Parse(request.QueryString["after"], NumberStyles.None, CultureInfo.InvariantCulture);
                    Stored next = _batches.FirstOrDefault(item => item.Grants.Contains(grant.Id) && item.Before == after);
                    if (next == null) return new Reply(204, null);
                    var wire = new Dictionary<string, object>(next.Wire);
                    wire["keys"] = ((System.Collections.IEnumerable)next.Wire["keys"]).Cast<Dictionary<string, object>>().Where(key => Same(Text(key, "grantId"), grant.Id.ToString())).ToList();
                    return new Reply(200, wire);
                }
                if (rest.Length == 2 && rest[1] == "acks" && method == "POST")
                {
                    Stored acknowledged = _batches.FirstOrDefault(item => item.BatchId == Text(input, "batchId") && item.Grants.Contains(grant.Id) && item.After == Convert.ToInt64(input["cursorAfter"], CultureInfo.InvariantCulture));
                    if (acknowledged == null) return new Reply(404, null);
                    acknowledged.Acknowledged.Add(grant.Id);
                    return new Reply(200, new Dictionary<string, object> { ["apiVersion"] = 1, ["acknowledged"] = true });
                }
                return new Reply(404, null);
            }
            string deviceId = Device(request);
            if (deviceId == null) return new Reply(401, null);
            if (route == "api/v1/accounting/pairing" && rest.Length == 1 && rest[0] == "codes" && method == "POST") return CreateCode(deviceId, input);
            Source source = rest.Length >= 1 && (rest[0] == "grants" && method == "GET" || rest[0] == "source-state")
                ? FindSource(request.QueryString["sourceInstallationId"], request.QueryString["gatewayInstanceId"])
                : rest.Length == 1 && rest[0] == "batches" ? FindSource(Text(input, "sourceInstallationId"), Text(input, "gatewayInstanceId")) : null;
            if (route == "api/v1/accounting/pairing" && rest.Length == 3 && rest[0] == "grants" && rest[2] == "revoke" && method == "POST")
            {
                Grant revoked = FindGrant(rest[1]);
                if (revoked == null || revoked.Source.DeviceId != deviceId) return new Reply(404, null);
                revoked.Revoked = true;
                return new Reply(200, new Dictionary<string, object> { ["apiVersion"] = 1, ["grantId"] = revoked.Id.ToString("D"), ["active"] = false });
            }
            if (source == null) return new Reply(404, null);
            if (source.DeviceId != deviceId) return new Reply(403, null);
            List<Grant> grants = _grants.Values.Where(item => item.Source == source).ToList();
            if (route == "api/v1/accounting/pairing" && rest.Length == 1 && rest[0] == "grants")
                return new Reply(200, new Dictionary<string, object> { ["apiVersion"] = 1, ["grants"] = grants.Select(item => new Dictionary<string, object>
                {
                    ["grantId"] = item.Id.ToString("D"), ["clientId"] = item.ClientId, ["clientName"] = item.ClientName, ["clientKeyThumbprint"] = item.Thumbprint,
                    ["clientPublicKey"] = item.PublicKey, ["sourceInstallationId"] = source.SourceId, ["gatewayInstanceId"] = source.GatewayId, ["active"] = item.Active, ["pairedAtUtc"] = item.PairedAtUtc
                }).ToList() });
            List<Stored> stored = _batches.Where(item => item.Source == source).ToList();
            if (route == "api/v1/accounting/relay" && rest.Length == 1 && rest[0] == "source-state" && method == "GET")
                return new Reply(200, new Dictionary<string, object>
                {
                    ["apiVersion"] = 1, ["relayReady"] = true, ["sourceInstallationId"] = source.SourceId, ["storeGlobalId"] = source.StoreId, ["gatewayInstanceId"] = source.GatewayId,
                    ["activeGrantCount"] = grants.Count(item => item.Active), ["latestCursor"] = stored.Count == 0 ? 0 : stored.Max(item => item.After),
                    ["latestBatchId"] = stored.Count == 0 ? null : stored[stored.Count - 1].BatchId,
                    ["grantCursors"] = grants.Where(item => item.Active).Select(item => new Dictionary<string, object> { ["grantId"] = item.Id.ToString("D"), ["latestCursor"] = item.Cursor }).ToList()
                });
            if (route == "api/v1/accounting/relay" && rest.Length == 1 && rest[0] == "batches" && method == "POST") return Upload(source, input);
            return new Reply(404, null);
        }

        private Reply CreateCode(string deviceId, Dictionary<string, object> input)
        {
            string sourceId = Text(input, "sourceInstallationId"), gatewayId = Text(input, "gatewayInstanceId");
            Guid parsed;
            if (!Guid.TryParse(sourceId, out parsed) || !Guid.TryParse(Text(input, "storeGlobalId"), out parsed) || !Guid.TryParse(gatewayId, out parsed) || string.IsNullOrWhiteSpace(Text(input, "storeName")))
                return new Reply(400, null);
            Source source = FindSource(sourceId, gatewayId);
            if (source == null) _sources[Key(sourceId, gatewayId)] = source = new Source { SourceId = sourceId, StoreId = Text(input, "storeGlobalId"), GatewayId = gatewayId, DeviceId = deviceId };
            if (source.DeviceId != deviceId) return new Reply(403, null);
            source.StoreName = Text(input, "storeName");
            byte[] random = new byte[16];
            using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
            string code = new string(random.Select(value => CodeAlphabet[value % CodeAlphabet.Length]).ToArray());
            _codes[code] = new Code { Source = source, ExpiresUtc = DateTime.UtcNow.AddMinutes(10) };
            return new Reply(200, new Dictionary<string, object>
            {
                ["apiVersion"] = 1, ["code"] = string.Join("-", Enumerable.Range(0, 4).Select(index => code.Substring(index * 4, 4))), ["expiresInSeconds"] = 600, ["relayReady"] = true,
                ["sourceInstallationId"] = source.SourceId, ["storeGlobalId"] = source.StoreId, ["gatewayInstanceId"] = source.GatewayId, ["storeName"] = source.StoreName
            });
        }

        private Reply Redeem(Dictionary<string, object> input, bool redeem)
        {
            Code code;
            if (!_codes.TryGetValue(Text(input, "code") ?? string.Empty, out code) || code.Used) return new Reply(404, null);
            if (code.ExpiresUtc <= DateTime.UtcNow) return new Reply(410, null);
            Source source = code.Source;
            var identity = new Dictionary<string, object>
            {
                ["apiVersion"] = 1, ["storeName"] = source.StoreName, ["sourceInstallationId"] = source.SourceId, ["storeGlobalId"] = source.StoreId,
                ["gatewayInstanceId"] = source.GatewayId, ["protocolVersion"] = "1", ["relayReady"] = true
            };
            if (!redeem)
            {
                identity["expiresInSeconds"] = (int)Math.Ceiling((code.ExpiresUtc - DateTime.UtcNow).TotalSeconds);
                return new Reply(200, identity);
            }
            string publicKey = Text(input, "clientPublicKey");
            if (!Same(Text(input, "sourceInstallationId"), source.SourceId) || !Same(Text(input, "storeGlobalId"), source.StoreId) || !Same(Text(input, "gatewayInstanceId"), source.GatewayId))
                return new Reply(409, new Dictionary<string, object> { ["errorCode"] = "identity_mismatch" });
            if (string.IsNullOrWhiteSpace(publicKey) || Hash(publicKey) != Text(input, "clientKeyThumbprint")) return new Reply(400, null);
            code.Used = true;
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            var grant = new Grant { Id = Guid.NewGuid(), TokenHash = Hash(token), ClientId = Text(input, "clientId"), ClientName = Text(input, "clientName"), PublicKey = publicKey, Thumbprint = Text(input, "clientKeyThumbprint"), Source = source, PairedAtUtc = DateTime.UtcNow.ToString("O") };
            // A grant added later starts its history at the beginning of the outbox.
            _grants[grant.Id] = grant;
            identity["grantId"] = grant.Id.ToString("D");
            identity["accessToken"] = token;
            return new Reply(200, identity);
        }

        private Reply GrantAction(Grant grant, string method, string action)
        {
            if (method == "POST" && action == "activate") { if (grant.Revoked) return new Reply(403, null); grant.Activated = true; }
            else if (method == "POST" && action == "revoke-pending") { if (grant.Activated) return new Reply(409, null); grant.Revoked = true; }
            else if (!(method == "GET" && action.Length == 0)) return new Reply(404, null);
            return new Reply(200, new Dictionary<string, object> { ["apiVersion"] = 1, ["grantId"] = grant.Id.ToString("D"), ["active"] = grant.Active, ["relayReady"] = true });
        }

        private Reply Upload(Source source, Dictionary<string, object> input)
        {
            string batchId = Text(input, "batchId");
            long before = Convert.ToInt64(input["cursorBefore"], CultureInfo.InvariantCulture), after = Convert.ToInt64(input["cursorAfter"], CultureInfo.InvariantCulture);
            Stored existing = _batches.FirstOrDefault(item => item.BatchId == batchId);
            if (existing != null)
                return new Reply(200, new Dictionary<string, object> { ["apiVersion"] = 1, ["accepted"] = true, ["duplicate"] = true, ["batchId"] = batchId, ["cursorAfter"] = existing.After });
            var recipients = new HashSet<Guid>();
            foreach (Dictionary<string, object> key in ((System.Collections.IEnumerable)input["keys"]).Cast<Dictionary<string, object>>())
            {
                Grant grant = FindGrant(Text(key, "grantId"));
                if (grant == null || grant.Source != source || !grant.Active || grant.Thumbprint != Text(key, "clientKeyThumbprint"))
                    return new Reply(409, new Dictionary<string, object> { ["errorCode"] = "grant_inactive", ["accepted"] = false });
                if (grant.Cursor != before) return new Reply(409, new Dictionary<string, object> { ["errorCode"] = "cursor_conflict", ["accepted"] = false });
                recipients.Add(grant.Id);
            }
            if (recipients.Count == 0 || after <= before) return new Reply(400, null);
            _batches.Add(new Stored { BatchId = batchId, Source = source, Before = before, After = after, Wire = input, Grants = recipients });
            foreach (Guid id in recipients) _grants[id].Cursor = after;
            return new Reply(200, new Dictionary<string, object> { ["apiVersion"] = 1, ["accepted"] = true, ["duplicate"] = false, ["batchId"] = batchId, ["cursorAfter"] = after });
        }

        /// <summary>A device is known by its id; the first token seen for it is the only one accepted after.</summary>
        private string Device(HttpListenerRequest request)
        {
            string token = Bearer(request);
            Guid id;
            if (token == null || token.Length < 32 || !Guid.TryParse(request.Headers["X-NorvaFen-Device-Id"], out id)) return null;
            string key = id.ToString("D"), known;
            if (!_devices.TryGetValue(key, out known)) _devices[key] = known = Hash(token);
            return known == Hash(token) ? key : null;
        }

        private Source FindSource(string sourceId, string gatewayId) { Source source; return _sources.TryGetValue(Key(sourceId, gatewayId), out source) ? source : null; }
        private Grant FindGrant(string id) { Guid parsed; Grant grant; return Guid.TryParse(id, out parsed) && _grants.TryGetValue(parsed, out grant) ? grant : null; }
        private static string Key(string sourceId, string gatewayId) { Guid source, gateway; return Guid.TryParse(sourceId, out source) && Guid.TryParse(gatewayId, out gateway) ? source.ToString("D") + "|" + gateway.ToString("D") : string.Empty; }
        private static string Bearer(HttpListenerRequest request) { string value = request.Headers["Authorization"]; return value != null && value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? value.Substring(7).Trim() : null; }
        private static string Text(Dictionary<string, object> input, string name) { object value; return input != null && input.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null; }
        private static bool Same(string left, string right) { Guid a, b; return Guid.TryParse(left, out a) && Guid.TryParse(right, out b) && a == b; }
        private static string Hash(string value) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty))).Replace("-", string.Empty).ToLowerInvariant(); }
    }
}
