/*
 * Backs up archives to Google Drive over plain HTTP calls. Credentials must be imported first.
 * ConnectAsync then runs a browser sign-in against a one-off loopback listener and stores only the
 * refresh token, encrypted for the current Windows user. Every later operation turns that token
 * into a fresh access token through AuthorizedAsync and finds the backup folder through
 * FolderIdAsync, which creates it when missing. Backups are the ".zip" files directly inside that
 * folder. JSON is parsed into dictionaries, and Ensure turns any non-success reply into an
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Connected is true only after a full round trip to Drive; otherwise Message holds the reason.
    /// </summary>
    public sealed class GoogleDriveBackupStatus
    {
        public bool Connected { get; set; }
        public string Message { get; set; }
        public string AccountEmail { get; set; }
        public int RemoteBackupCount { get; set; }
        public DateTime? LastBackupAt { get; set; }
    }

    /// <summary>
    /// Copies verified backup archives to a "NorvaFen Backups" folder in the user's Google Drive
    /// through the Drive v3 REST API. The account is connected with the OAuth desktop flow
    /// (browser sign-in, loopback redirect) using the imported credentials.json; only the refresh
    /// token is kept, protected for the Windows user. The API address is the setting
    /// NORVAFEN_GOOGLE_DRIVE_API_URL (Google's own when unset).
    /// </summary>
    public sealed class GoogleDriveBackupService
    {
        private const string FolderName = "NorvaFen Backups";
        private const string FolderMime = "application/vnd.google-apps.folder";
        /// <summary>
        /// Extra input to Windows data protection. The same bytes must be passed to Unprotect, so
        /// changing them makes saved tokens unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorvaFen.GoogleDrive.v1");
        /// <summary>
        /// Replaceable by code in the same assembly; ConnectAsync ignores the returned bool.
        /// </summary>
        internal static Func<string, bool> OpenBrowser = url => { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); return true; };

        public bool HasCredentials => File.Exists(AppPaths.GoogleDriveCredentialsPath);

        public bool HasToken => File.Exists(AppPaths.GoogleDriveTokenPath);

        private static string ApiUrl => (Environment.GetEnvironmentVariable("NORVAFEN_GOOGLE_DRIVE_API_URL") ?? "https://www.googleapis.com").TrimEnd('/');

        public void ImportCredentials(string path)
        {
            var installed = ReadClient(File.ReadAllText(path, Encoding.UTF8));
            // All four keys must be in the "installed" section; blank values count as missing. The
            // file is copied as is, replacing any earlier one.
            if (new[] { "client_id", "client_secret", "auth_uri", "token_uri" }.Any(key => string.IsNullOrWhiteSpace(Value(installed, key))))
                throw new InvalidDataException("Файл не є OAuth credentials типу Desktop app (немає client_id, client_secret, auth_uri або token_uri).");
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.GoogleDriveCredentialsPath));
            File.Copy(path, AppPaths.GoogleDriveCredentialsPath, true);
        }

        public async Task<GoogleDriveBackupStatus> ConnectAsync()
        {
            var client = Client();
            int port;
            // Binding to port 0 lets the OS pick a free port. The probe is closed so HttpListener
            // can register the same port as the redirect.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            string redirect = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
            // Random value that must come back unchanged in the redirect's "state", tying the
            // reply to this sign-in.
            string state = Guid.NewGuid().ToString("N");
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(redirect);
                listener.Start();
                // offline access with prompt=consent asks Google for a refresh token. The
                // drive.file scope limits access to files this app created or opened.
                OpenBrowser(Value(client, "auth_uri") + "?response_type=code&access_type=offline&prompt=consent"
                    + "&client_id=" + Uri.EscapeDataString(Value(client, "client_id"))
                    + "&redirect_uri=" + Uri.EscapeDataString(redirect)
                    + "&scope=" + Uri.EscapeDataString("https://www.googleapis.com/auth/drive.file email")
                    + "&state=" + state);
                var pending = listener.GetContextAsync();
                // After five minutes the method throws, and disposing the listener ends the
                // pending wait.
                if (await Task.WhenAny(pending, Task.Delay(TimeSpan.FromMinutes(5))).ConfigureAwait(false) != pending)
                    throw new TimeoutException("Вхід Google не завершено за 5 хвилин.");
                var context = await pending.ConfigureAwait(false);
                string code = context.Request.QueryString["code"], error = context.Request.QueryString["error"], returned = context.Request.QueryString["state"];
                // The browser gets its closing page before the reply is checked, so the user sees
                // it even when consent failed.
                byte[] page = Encoding.UTF8.GetBytes("<html><body>NorvaFen: можна закрити це вікно.</body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
                if (!string.IsNullOrWhiteSpace(error) || string.IsNullOrWhiteSpace(code) || returned != state)
                    throw new InvalidOperationException("Google не надав дозвіл: " + (error ?? "некоректна відповідь"));
                var token = await PostFormAsync(Value(client, "token_uri"), new Dictionary<string, string>
                {
                    { "grant_type", "authorization_code" }, { "code", code }, { "redirect_uri", redirect },
                    { "client_id", Value(client, "client_id") }, { "client_secret", Value(client, "client_secret") }
                }).ConfigureAwait(false);
                // Only the refresh token is kept; the access token from this exchange is
                // discarded.
                if (string.IsNullOrWhiteSpace(Value(token, "refresh_token")))
                    throw new InvalidOperationException("Google не повернув refresh token.");
                SaveToken(Value(token, "refresh_token"));
            }
            return await GetStatusAsync().ConfigureAwait(false);
        }

        public async Task<GoogleDriveBackupStatus> GetStatusAsync()
        {
            // With no token file the status is built without any network call.
            if (!HasToken) return new GoogleDriveBackupStatus { Message = "Google-акаунт не підключено." };
            try
            {
                using (var http = await AuthorizedAsync().ConfigureAwait(false))
                {
                    var about = await GetJsonAsync(http, ApiUrl + "/drive/v3/about?fields=user").ConfigureAwait(false);
                    var user = about.TryGetValue("user", out var u) ? u as Dictionary<string, object> : null;
                    // FolderIdAsync can create the folder, so even a status check may add it to
                    // Drive.
                    var files = await ListBackupsAsync(http, await FolderIdAsync(http).ConfigureAwait(false)).ConfigureAwait(false);
                    return new GoogleDriveBackupStatus
                    {
                        Connected = true,
                        Message = "OK",
                        AccountEmail = user == null ? null : Value(user, "emailAddress"),
                        RemoteBackupCount = files.Count,
                        LastBackupAt = files.Count == 0 ? (DateTime?)null : files.Max(x => x.Created).ToLocalTime()
                    };
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is InvalidOperationException || ex is IOException || ex is CryptographicException)
            {
                return new GoogleDriveBackupStatus { Message = ex.Message };
            }
        }

        /// <summary>
        /// Uploads the files whose names are not yet in the Drive folder; returns how many went up.
        /// </summary>
        public async Task<int> SyncBackupsAsync(IEnumerable<string> files)
        {
            using (var http = await AuthorizedAsync().ConfigureAwait(false))
            {
                string folder = await FolderIdAsync(http).ConfigureAwait(false);
                // Matching is by file name only, ignoring case, so a local file whose name already
                // exists remotely is skipped even if its content differs.
                var remote = new HashSet<string>((await ListBackupsAsync(http, folder).ConfigureAwait(false)).Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
                int uploaded = 0;
                // Paths that do not exist are skipped silently.
                foreach (string path in files.Where(File.Exists))
                {
                    string name = Path.GetFileName(path);
                    if (remote.Contains(name)) continue;
                    var metadata = new StringContent(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "name", name }, { "parents", new[] { folder } } }), Encoding.UTF8, "application/json");
                    var media = new ByteArrayContent(File.ReadAllBytes(path));
                    media.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    // A multipart/related body: JSON metadata naming the file and its folder, then
                    // the archive bytes as application/zip.
                    using (var body = new MultipartContent("related") { metadata, media })
                    using (var response = await http.PostAsync(ApiUrl + "/upload/drive/v3/files?uploadType=multipart", body).ConfigureAwait(false))
                        await Ensure(response).ConfigureAwait(false);
                    // Added so the same name appearing twice in the input is uploaded only once.
                    remote.Add(name);
                    uploaded++;
                }
                return uploaded;
            }
        }

        /// <summary>
        /// Downloads the newest copy from Drive into the folder and returns its path; a local file
        /// of the same name is never overwritten.
        /// </summary>
        public async Task<string> DownloadLatestBackupAsync(string directory)
        {
            using (var http = await AuthorizedAsync().ConfigureAwait(false))
            {
                var latest = (await ListBackupsAsync(http, await FolderIdAsync(http).ConfigureAwait(false)).ConfigureAwait(false))
                    .OrderByDescending(x => x.Created).FirstOrDefault();
                if (latest == null) throw new FileNotFoundException("У Google Drive ще немає резервних копій NorvaFen.");
                Directory.CreateDirectory(directory);
                string target = Path.Combine(directory, latest.Name);
                // One alternate name is tried: "backup.zip" becomes "backup_drive.zip".
                if (File.Exists(target)) target = Path.Combine(directory, Path.GetFileNameWithoutExtension(latest.Name) + "_drive" + Path.GetExtension(latest.Name));
                using (var response = await http.GetAsync(ApiUrl + "/drive/v3/files/" + Uri.EscapeDataString(latest.Id) + "?alt=media").ConfigureAwait(false))
                {
                    // Ensure runs only on failure, because a successful body is the archive itself
                    // and is not JSON.
                    if (!response.IsSuccessStatusCode) await Ensure(response).ConfigureAwait(false);
                    File.WriteAllBytes(target, await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                }
                return target;
            }
        }

        public async Task<string> GetFolderUrlAsync()
        {
            using (var http = await AuthorizedAsync().ConfigureAwait(false))
                return "https://drive.google.com/drive/folders/" + await FolderIdAsync(http).ConfigureAwait(false);
        }

        /// <summary>
        /// The local token goes first; then Google is asked to revoke it, and a failure there is
        /// reported.
        /// </summary>
        public async Task DisconnectAsync()
        {
            // The token is read before deletion so it can still be sent for revocation.
            string refresh = LoadToken();
            File.Delete(AppPaths.GoogleDriveTokenPath);
            if (string.IsNullOrWhiteSpace(refresh) || !HasCredentials) return;
            string tokenUri = Value(Client(), "token_uri");
            string revoke = tokenUri.Substring(0, tokenUri.LastIndexOf('/') + 1) + "revoke";
            await PostFormAsync(revoke, new Dictionary<string, string> { { "token", refresh } }).ConfigureAwait(false);
        }

        /// <summary>
        /// Created is parsed with AdjustToUniversal, so it holds UTC.
        /// </summary>
        private sealed class RemoteFile { public string Id; public string Name; public DateTime Created; }

        private static async Task<List<RemoteFile>> ListBackupsAsync(HttpClient http, string folder)
        {
            // Only direct children of the folder that are not in the trash are listed.
            string q = Uri.EscapeDataString("'" + folder + "' in parents and trashed = false");
            // One page of up to 1000 entries is read; no further pages are requested.
            var list = await GetJsonAsync(http, ApiUrl + "/drive/v3/files?q=" + q + "&fields=" + Uri.EscapeDataString("files(id,name,createdTime)") + "&pageSize=1000").ConfigureAwait(false);
            // JavaScriptSerializer returns JSON arrays as ArrayList and objects as
            // Dictionary<string, object>. A missing "files" key yields an empty list.
            return ((list.TryGetValue("files", out var files) ? files as System.Collections.ArrayList : null) ?? new System.Collections.ArrayList())
                .OfType<Dictionary<string, object>>()
                .Where(x => (Value(x, "name") ?? string.Empty).EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                .Select(x => new RemoteFile { Id = Value(x, "id"), Name = Value(x, "name"), Created = DateTime.Parse(Value(x, "createdTime") ?? "2000-01-01T00:00:00Z", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) })
                .ToList();
        }

        private static async Task<string> FolderIdAsync(HttpClient http)
        {
            // Searches by name and folder type across everything the token can see, not only the
            // root.
            string q = Uri.EscapeDataString("name = '" + FolderName + "' and mimeType = '" + FolderMime + "' and trashed = false");
            var found = await GetJsonAsync(http, ApiUrl + "/drive/v3/files?q=" + q + "&fields=" + Uri.EscapeDataString("files(id)")).ConfigureAwait(false);
            var first = ((found.TryGetValue("files", out var files) ? files as System.Collections.ArrayList : null) ?? new System.Collections.ArrayList()).OfType<Dictionary<string, object>>().FirstOrDefault();
            // When several folders match, the first one returned is used.
            if (first != null) return Value(first, "id");
            // No parent is given, so a new folder is created at the root of My Drive.
            var body = new StringContent(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "name", FolderName }, { "mimeType", FolderMime } }), Encoding.UTF8, "application/json");
            using (var response = await http.PostAsync(ApiUrl + "/drive/v3/files", body).ConfigureAwait(false))
                return Value(await Ensure(response).ConfigureAwait(false), "id");
        }

        /// <summary>
        /// Swaps the stored refresh token for a fresh access token on every call, so nothing
        /// short-lived is cached between operations. The caller owns and must dispose the returned
        /// client.
        /// </summary>
        private async Task<HttpClient> AuthorizedAsync()
        {
            string refresh = LoadToken();
            if (string.IsNullOrWhiteSpace(refresh)) throw new InvalidOperationException("Google-акаунт не підключено.");
            var client = Client();
            var token = await PostFormAsync(Value(client, "token_uri"), new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" }, { "refresh_token", refresh },
                { "client_id", Value(client, "client_id") }, { "client_secret", Value(client, "client_secret") }
            }).ConfigureAwait(false);
            // Five minutes, so large archives have time to upload or download.
            var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Value(token, "access_token"));
            return http;
        }

        private static async Task<Dictionary<string, object>> GetJsonAsync(HttpClient http, string url)
        {
            using (var response = await http.GetAsync(url).ConfigureAwait(false))
                return await Ensure(response).ConfigureAwait(false);
        }

        private static async Task<Dictionary<string, object>> PostFormAsync(string url, Dictionary<string, string> form)
        {
            // A separate short-lived client with no Authorization header, used for the token and
            // revoke endpoints.
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            using (var response = await http.PostAsync(url, new FormUrlEncodedContent(form)).ConfigureAwait(false))
                return await Ensure(response).ConfigureAwait(false);
        }

        private static async Task<Dictionary<string, object>> Ensure(HttpResponseMessage response)
        {
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Error text is cut to 300 characters; a 404 becomes "Google Drive відповів 404: ...".
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("Google Drive відповів " + (int)response.StatusCode + ": " + (text.Length > 300 ? text.Substring(0, 300) : text));
            // An empty success body, such as a revoke reply, yields an empty dictionary instead of
            // a parse error.
            return string.IsNullOrWhiteSpace(text) ? new Dictionary<string, object>() : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        }

        private Dictionary<string, object> Client()
        {
            if (!HasCredentials) throw new InvalidOperationException("Спочатку імпортуйте credentials.json типу Desktop app.");
            return ReadClient(File.ReadAllText(AppPaths.GoogleDriveCredentialsPath, Encoding.UTF8));
        }

        private static Dictionary<string, object> ReadClient(string json)
        {
            var root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            // Only the Desktop app layout is accepted: the client settings must sit under an
            // "installed" object.
            if (root == null || !root.TryGetValue("installed", out var installed) || !(installed is Dictionary<string, object> map))
                throw new InvalidDataException("Файл не є OAuth credentials типу Desktop app.");
            return map;
        }

        /// <summary>
        /// Any value is converted with the invariant culture; a null map or missing key gives null.
        /// </summary>
        private static string Value(Dictionary<string, object> map, string key) => map != null && map.TryGetValue(key, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;

        private static void SaveToken(string refreshToken)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.GoogleDriveTokenPath));
            // Encrypted for the current Windows user, so another account on the same machine
            // cannot decrypt the file.
            File.WriteAllBytes(AppPaths.GoogleDriveTokenPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(refreshToken), Entropy, DataProtectionScope.CurrentUser));
        }

        private static string LoadToken()
        {
            if (!File.Exists(AppPaths.GoogleDriveTokenPath)) return null;
            // Decryption throws CryptographicException when run as a different user or with
            // different entropy.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(AppPaths.GoogleDriveTokenPath), Entropy, DataProtectionScope.CurrentUser));
        }
    }
}
