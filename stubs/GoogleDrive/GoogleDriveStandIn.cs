// Stand-in for Google's OAuth and Drive v3 servers, which can't be had here. It serves, on
// loopback only, the few calls GoogleDriveBackupService makes: the browser sign-in redirect, the
// token endpoint (code and refresh grants, revoke), about, files list/create, multipart upload and
// media download. Files live in memory for the life of the stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace NorvaFen.StandIns
{
    public sealed class GoogleDriveStandIn : LoopbackStandIn
    {
        private sealed class DriveFile { public string Id, Name, MimeType; public List<string> Parents = new List<string>(); public DateTime Created; public byte[] Content; }

        private readonly object _gate = new object();
        private readonly Dictionary<string, string> _codes = new Dictionary<string, string>();
        private readonly HashSet<string> _refreshTokens = new HashSet<string>();
        private readonly HashSet<string> _accessTokens = new HashSet<string>();
        private readonly List<DriveFile> _files = new List<DriveFile>();
        public string AccountEmail { get; set; } = "owner@standin.local";

        public int FileCount { get { lock (_gate) return _files.Count(x => x.Content != null); } }

        protected override void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            lock (_gate)
            {
                // This stub skips the sign-in page. It issues a code and redirects the browser
                // straight back, with no account choice or consent screen as Google shows. It does
                // not check client_id, scope, or whether the redirect_uri is registered.
                if (path == "/o/oauth2/auth")
                {
                    string code = Guid.NewGuid().ToString("N");
                    _codes[code] = request.QueryString["redirect_uri"];
                    context.Response.Redirect(request.QueryString["redirect_uri"] + "?code=" + code + "&state=" + Uri.EscapeDataString(request.QueryString["state"] ?? ""));
                    context.Response.Close();
                    return;
                }
                if (path == "/token" || path == "/revoke")
                {
                    var form = ParseForm(ReadText(request));
                    if (path == "/revoke") { _refreshTokens.Remove(Get(form, "token")); Json(context, 200, new Dictionary<string, object>()); return; }
                    string refresh = null;
                    // A code grant is checked only for the code itself. This stub ignores
                    // client_id, client_secret and the redirect_uri it stored with the code at
                    // sign-in. Google's token endpoint requires the client credentials and a
                    // redirect_uri that matches the one used at sign-in.
                    if (Get(form, "grant_type") == "authorization_code" && _codes.Remove(Get(form, "code") ?? "")) { refresh = Guid.NewGuid().ToString("N"); _refreshTokens.Add(refresh); }
                    else if (Get(form, "grant_type") == "refresh_token" && _refreshTokens.Contains(Get(form, "refresh_token") ?? "")) refresh = Get(form, "refresh_token");
                    if (refresh == null) { Json(context, 400, new Dictionary<string, object> { { "error", "invalid_grant" } }); return; }
                    // Access tokens stay valid for the life of this stub, whatever expires_in
                    // says. Google's access tokens lapse after that time, so the refresh path is
                    // exercised only if the client itself refreshes early.
                    string access = Guid.NewGuid().ToString("N"); _accessTokens.Add(access);
                    Json(context, 200, new Dictionary<string, object> { { "access_token", access }, { "refresh_token", refresh }, { "expires_in", 3600 } });
                    return;
                }
                string bearer = (request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
                if (!_accessTokens.Contains(bearer)) { Json(context, 401, new Dictionary<string, object> { { "error", "unauthorized" } }); return; }
                if (path == "/drive/v3/about") { Json(context, 200, new Dictionary<string, object> { { "user", new Dictionary<string, object> { { "emailAddress", AccountEmail } } } }); return; }
                if (path == "/drive/v3/files" && request.HttpMethod == "GET")
                {
                    // This stub returns every match in one response with no nextPageToken. It
                    // ignores pageSize, orderBy and fields. Drive pages its results and returns
                    // only the fields asked for.
                    var found = _files.Where(f => Matches(f, request.QueryString["q"] ?? "")).Select(Describe).ToList();
                    Json(context, 200, new Dictionary<string, object> { { "files", found } });
                    return;
                }
                if (path == "/drive/v3/files" && request.HttpMethod == "POST")
                {
                    var created = Create(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(ReadText(request)), null);
                    Json(context, 200, Describe(created));
                    return;
                }
                if (path == "/upload/drive/v3/files" && request.HttpMethod == "POST")
                {
                    var parts = SplitMultipart(ReadBytes(request), request.ContentType);
                    if (parts.Count != 2) { Json(context, 400, new Dictionary<string, object> { { "error", "multipart expected" } }); return; }
                    var created = Create(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(parts[0])), parts[1]);
                    Json(context, 200, Describe(created));
                    return;
                }
                if (path.StartsWith("/drive/v3/files/", StringComparison.Ordinal) && request.QueryString["alt"] == "media")
                {
                    var file = _files.FirstOrDefault(f => f.Id == Uri.UnescapeDataString(path.Substring("/drive/v3/files/".Length)) && f.Content != null);
                    if (file == null) { Json(context, 404, new Dictionary<string, object> { { "error", "notFound" } }); return; }
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.OutputStream.Write(file.Content, 0, file.Content.Length);
                    context.Response.Close();
                    return;
                }
                Json(context, 404, new Dictionary<string, object> { { "error", "notFound" } });
            }
        }

        private DriveFile Create(Dictionary<string, object> metadata, byte[] content)
        {
            var file = new DriveFile
            {
                Id = Guid.NewGuid().ToString("N"), Name = Convert.ToString(metadata["name"]), Content = content, Created = DateTime.UtcNow,
                MimeType = metadata.TryGetValue("mimeType", out var mime) ? Convert.ToString(mime) : "application/zip"
            };
            if (metadata.TryGetValue("parents", out var parents) && parents is System.Collections.IEnumerable list) file.Parents.AddRange(list.Cast<object>().Select(Convert.ToString));
            _files.Add(file);
            return file;
        }

        private static Dictionary<string, object> Describe(DriveFile f) => new Dictionary<string, object>
        {
            { "id", f.Id }, { "name", f.Name }, { "mimeType", f.MimeType }, { "createdTime", f.Created.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) }
        };

        /// <summary>
        /// The query language subset the client uses: clauses joined by "and", each one of
        /// name = '..', mimeType = '..', '..' in parents, trashed = false.
        /// </summary>
        private static bool Matches(DriveFile f, string q)
        {
            foreach (string clause in q.Split(new[] { " and " }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()))
            {
                // Nothing is ever trashed in this stub, so this clause is skipped. Any clause that
                // is not one of the forms below makes the file not match. Drive supports many more
                // query terms, such as dates and full-text search.
                if (clause == "trashed = false") continue;
                if (clause.EndsWith(" in parents", StringComparison.Ordinal)) { if (!f.Parents.Contains(clause.Substring(0, clause.Length - " in parents".Length).Trim('\''))) return false; continue; }
                int eq = clause.IndexOf(" = ", StringComparison.Ordinal);
                if (eq < 0) return false;
                string field = clause.Substring(0, eq), value = clause.Substring(eq + 3).Trim('\'');
                if (field == "name" && f.Name != value) return false;
                if (field == "mimeType" && f.MimeType != value) return false;
                if (field != "name" && field != "mimeType") return false;
            }
            return true;
        }

        private static List<byte[]> SplitMultipart(byte[] body, string contentType)
        {
            // This stub takes the boundary from the Content-Type header and expects exactly two
            // parts: metadata JSON first, then the raw content. The parts' own Content-Type
            // headers are skipped unread.
            string boundary = contentType.Split(';').Select(x => x.Trim()).First(x => x.StartsWith("boundary=", StringComparison.Ordinal)).Substring(9).Trim('"');
            byte[] marker = Encoding.ASCII.GetBytes("--" + boundary);
            var parts = new List<byte[]>();
            int start = IndexOf(body, marker, 0);
            while (start >= 0)
            {
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                int next = IndexOf(body, marker, start + marker.Length);
                if (headerEnd < 0 || next < 0) break;
                int contentStart = headerEnd + 4, contentEnd = next - 2;
                parts.Add(body.Skip(contentStart).Take(Math.Max(0, contentEnd - contentStart)).ToArray());
                start = next;
            }
            return parts;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }

    /// <summary>
    /// An HttpListener on a free loopback port that hands each request to Handle.
    /// </summary>
    public abstract class LoopbackStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public string Url { get; }

        protected LoopbackStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Url = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = _listener.EndGetContext(result); _listener.BeginGetContext(OnContext, null); }
            catch (Exception) { return; }
            try { Handle(context); }
            catch (Exception ex) { try { Json(context, 500, new Dictionary<string, object> { { "error", ex.Message } }); } catch (Exception) { } }
        }

        protected abstract void Handle(HttpListenerContext context);

        protected static void Json(HttpListenerContext context, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        protected static byte[] ReadBytes(HttpListenerRequest request)
        {
            using (var memory = new MemoryStream()) { request.InputStream.CopyTo(memory); return memory.ToArray(); }
        }

        protected static string ReadText(HttpListenerRequest request) => Encoding.UTF8.GetString(ReadBytes(request));

        protected static Dictionary<string, string> ParseForm(string text) => text.Split('&').Where(x => x.Contains("="))
            .ToDictionary(x => Uri.UnescapeDataString(x.Substring(0, x.IndexOf('=')).Replace('+', ' ')), x => Uri.UnescapeDataString(x.Substring(x.IndexOf('=') + 1).Replace('+', ' ')));

        protected static string Get(Dictionary<string, string> map, string key) => map.TryGetValue(key, out var value) ? value : null;

        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch (Exception) { } }
    }
}
