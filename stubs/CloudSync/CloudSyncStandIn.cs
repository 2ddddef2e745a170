// Stand-in for the NorvaFen Cloud sync API, which can't be had here. On loopback it enrolls a PC
// with a one-time code from the "cabinet", stores the day snapshots it receives and acknowledges
// each with the hash it computes itself over the stored figures (the shop's own CloudHistoryHash),
// and keeps outbox events once per event id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.StandIns
{
    public sealed class CloudSyncStandIn : LoopbackStandIn
    {
        private readonly object _gate = new object();
        private readonly HashSet<string> _codes = new HashSet<string>();
        private readonly Dictionary<string, string> _devices = new Dictionary<string, string>();
        private readonly Dictionary<string, CloudSnapshot> _days = new Dictionary<string, CloudSnapshot>();
        private readonly Dictionary<string, Dictionary<string, object>> _events = new Dictionary<string, Dictionary<string, object>>();

        /// <summary>What the director's cabinet does: a one-time code for enrolling a PC.</summary>
        public string IssueCode() { lock (_gate) { string code = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(); _codes.Add(code); return code; } }

        public CloudSnapshot Day(string storeGlobalId, string date) { lock (_gate) return _days.TryGetValue(storeGlobalId + "|" + date, out var day) ? day : null; }

        public int EventCount { get { lock (_gate) return _events.Count; } }

        protected override void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath, body = ReadText(context.Request);
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            lock (_gate)
            {
                if (path == "/v1/devices/enroll")
                {
                    var request = serializer.Deserialize<Dictionary<string, object>>(body);
                    if (!_codes.Remove(Convert.ToString(request["code"]))) { Json(context, 400, new Dictionary<string, object> { { "error", "Код недійсний або вже використаний." } }); return; }
                    string token = Guid.NewGuid().ToString("N");
                    _devices[token] = Convert.ToString(request["storeGlobalId"]);
                    Json(context, 200, new Dictionary<string, object> { { "deviceToken", token }, { "storeName", "Магазин " + _devices[token] } });
                    return;
                }
                string bearer = (context.Request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
                if (!_devices.TryGetValue(bearer, out var store)) { Json(context, 401, new Dictionary<string, object> { { "error", "Пристрій не підключено." } }); return; }
                if (path == "/v1/snapshots")
                {
                    var snapshot = serializer.Deserialize<CloudSnapshot>(body);
                    if (snapshot.Identity == null || snapshot.Identity.StoreGlobalId != store) { Json(context, 403, new Dictionary<string, object> { { "error", "Знімок іншого магазину." } }); return; }
                    _days[store + "|" + snapshot.Daily.Date] = snapshot;
                    Json(context, 200, new Dictionary<string, object> { { "accepted", true }, { "date", snapshot.Daily.Date }, { "hash", CloudHistoryHash.Compute(snapshot) } });
                    return;
                }
                if (path == "/v1/events")
                {
                    var request = serializer.Deserialize<Dictionary<string, object>>(body);
                    var events = ((System.Collections.ArrayList)request["events"]).OfType<Dictionary<string, object>>().ToList();
                    foreach (var e in events) _events[Convert.ToString(e["event_id"])] = e;
                    Json(context, 200, new Dictionary<string, object> { { "accepted", events.Count } });
                    return;
                }
                Json(context, 404, new Dictionary<string, object> { { "error", "notFound" } });
            }
        }
    }
}
