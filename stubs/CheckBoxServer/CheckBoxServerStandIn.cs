// STAND-IN (stubs/CheckBoxServer): the Checkbox cloud fiscal register is a server that cannot be
// had here. This small working replacement answers CheckBoxApiService's calls on a loopback HTTP
// port (the shop reaches it through the setting NORVAFEN_CHECKBOX_API_URL). It signs the cashier
// in by licence key and PIN, keeps one shift, and fiscalises receipts idempotently by their id:
// a receipt needs an open shift and payments equal to its lines, a repeated id with the same
// receipt returns the stored result, a changed receipt under a known id is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace NorvaFen.Stubs
{
    public sealed class CheckBoxServerStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly Dictionary<string, string> _receiptBodies = new Dictionary<string, string>();
        private readonly Dictionary<string, Dictionary<string, object>> _receipts = new Dictionary<string, Dictionary<string, object>>();
        private readonly object _sync = new object();
        private string _shiftId;
        private string _shiftStatus;

        public CheckBoxServerStandIn(string licenseKey, string pinCode)
        {
            LicenseKey = licenseKey;
            PinCode = pinCode;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string LicenseKey { get; }
        public string PinCode { get; }
        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port;
        public string FiscalNumber { get; set; } = "4000000001";
        public int ReceiptsCreated { get; private set; }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch { return; }
                try { Handle(context); }
                catch (Exception ex) { Reply(context, 500, new Dictionary<string, object> { { "message", ex.Message } }); }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var json = string.IsNullOrWhiteSpace(body) ? new Dictionary<string, object>() : (Dictionary<string, object>)_json.DeserializeObject(body);
            if (context.Request.Headers["X-License-Key"] != LicenseKey) { Reply(context, 403, Message("Unknown licence key")); return; }
            if (path == "/api/v1/cashier/signin")
            {
                object pin;
                if (!json.TryGetValue("pin_code", out pin) || Convert.ToString(pin) != PinCode) { Reply(context, 401, Message("Wrong cashier PIN")); return; }
                Reply(context, 200, new Dictionary<string, object> { { "access_token", "token-" + LicenseKey } });
                return;
            }
            if (context.Request.Headers["Authorization"] != "Bearer token-" + LicenseKey) { Reply(context, 401, Message("Not signed in")); return; }
            lock (_sync)
            {
                switch (path)
                {
                    case "/api/v1/cashier/me": Reply(context, 200, new Dictionary<string, object> { { "full_name", "Касир" } }); return;
                    case "/api/v1/cashier/shift": Reply(context, 200, _shiftStatus == "OPENED" ? Shift() : null); return;
                    case "/api/v1/shifts":
                        if (_shiftStatus == "OPENED") { Reply(context, 400, Message("Shift is already opened")); return; }
                        // The shift becomes OPENED at once in this stub. The Checkbox service
                        // opens a shift asynchronously, and a client polls the shift's status
                        // until it reaches OPENED.
                        _shiftId = Guid.NewGuid().ToString(); _shiftStatus = "OPENED";
                        Reply(context, 200, Shift()); return;
                    case "/api/v1/shifts/close":
                        if (_shiftStatus != "OPENED") { Reply(context, 400, Message("No opened shift")); return; }
                        _shiftStatus = "CLOSED";
                        Reply(context, 200, Shift()); return;
                    case "/api/v1/receipts/sell":
                    case "/api/v1/receipts/return":
                        Receipt(context, json, path.EndsWith("/return")); return;
                    default: Reply(context, 404, Message("Unknown path " + path)); return;
                }
            }
        }

        private void Receipt(HttpListenerContext context, Dictionary<string, object> json, bool isReturn)
        {
            string id = Convert.ToString(json["id"]);
            var receipt = json["receipt"] as Dictionary<string, object>;
            string canonical = _json.Serialize(receipt);
            string known;
            if (_receiptBodies.TryGetValue(id, out known))
            {
                if (known != canonical) { Reply(context, 409, Message("Receipt id already used for another receipt")); return; }
                Reply(context, 200, _receipts[id]); return;
            }
            if (_shiftStatus != "OPENED") { Reply(context, 400, Message("No opened shift")); return; }
            long total = ((object[])receipt["lines"]).Cast<Dictionary<string, object>>().Sum(line =>
            {
                var good = (Dictionary<string, object>)line["good"];
                long amount = (long)Math.Round(Convert.ToDecimal(good["price"]) * Convert.ToDecimal(line["quantity"]) / 1000m, MidpointRounding.AwayFromZero);
                return amount - (line.ContainsKey("discount") ? Convert.ToInt64(line["discount"]) : 0L);
            });
            long paid = ((object[])receipt["payments"]).Cast<Dictionary<string, object>>().Sum(x => Convert.ToInt64(x["amount"]));
            if (total <= 0 || paid != total) { Reply(context, 422, Message("Payments " + paid + " do not match receipt total " + total)); return; }
            if (isReturn && (!receipt.ContainsKey("related_receipt_id") || !_receipts.Values.Any(x => Convert.ToString(x["id"]) == Convert.ToString(receipt["related_receipt_id"]))))
            {
                Reply(context, 422, Message("Related receipt not found")); return;
            }
            ReceiptsCreated++;
            // This stub reports the receipt DONE, with its fiscal code, in the same response. The
            // Checkbox service first accepts a receipt and fiscalises it later, and the client
            // polls the receipt's status until it is DONE.
            var result = new Dictionary<string, object>
            {
                { "id", id }, { "status", "DONE" }, { "fiscal_code", "TEST-" + ReceiptsCreated.ToString("D6") },
                { "shift", new Dictionary<string, object> { { "id", _shiftId } } }
            };
            _receiptBodies[id] = canonical;
            _receipts[id] = result;
            Reply(context, 200, result);
        }

        private Dictionary<string, object> Shift()
        {
            return new Dictionary<string, object>
            {
                { "id", _shiftId }, { "status", _shiftStatus },
                { "cash_register", new Dictionary<string, object> { { "fiscal_number", FiscalNumber } } }
            };
        }

        private static Dictionary<string, object> Message(string text)
        {
            return new Dictionary<string, object> { { "message", text } };
        }

        private void Reply(HttpListenerContext context, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body == null ? "null" : _json.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
