/*
 * Checks a remote JSON release feed at most once a day and keeps the last validated manifest on
 * disk. CheckAsync hands concurrent callers the same running task. CheckCore reads the saved
 * state, re-validates any cached payload through Parse, and skips the network when the last
 * attempt was under a day ago unless forced. Otherwise it records the attempt, fetches, validates
 * and stores the raw text, falling back to the cached release on any failure. Read and Save
 * swallow all I/O errors, so lost state only means a fresh check.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TalbeTix
{
    public sealed class UpdateService : IDisposable
    {
        public const string FeedUrl = "https://downloads.example/fms-update.json";
        public static readonly Version CurrentVersion = NormalizeVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

        static UpdateService()
        {
            // Sets the protocol process-wide, once, before any instance can send a request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public static string DisplayVersion { get { return CurrentVersion.ToString(3); } }

        private static JavaScriptSerializer Serializer()
        {
            // A new serializer per call; the limits cap accepted JSON length and nesting depth.
            return new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 12 };
        }

        private readonly HttpClient client;
        private readonly string path;
        private readonly Func<DateTime> now;
        private Task<FmsUpdateResult> pending;

        public UpdateService() : this(new HttpClient(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrariNix", "FMS", "update.json"), () => DateTime.UtcNow) { }

        /// <summary>
        /// The client, state path and clock are injectable; Dispose disposes the client even when
        /// it was passed in.
        /// </summary>
        public UpdateService(HttpClient client, string path, Func<DateTime> now)
        {
            this.client = client;
            this.path = path;
            this.now = now;
        }

        public static Version NormalizeVersion(string text)
        {
            Version parsed;
            if (text == null || text.Length > 40 || !Version.TryParse(text, out parsed)) throw new InvalidDataException("Invalid release version");
            // TryParse leaves Build and Revision at -1 when absent, and Math.Max clamps them to 0,
            // so "3.1.4" becomes 3.1.4.0.
            return new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        }

        /// <summary>
        /// Returns the manifest only when every check passes and otherwise throws
        /// InvalidDataException, which CheckCore treats as a failed fetch or a discarded cache.
        /// </summary>
        public static FmsRelease Parse(string json)
        {
            if (json == null || json.Length > 65536) throw new InvalidDataException("Release manifest exceeds size limit");
            FmsRelease r = Serializer().Deserialize<FmsRelease>(json);
            if (r == null || r.schemaVersion != 1) throw new InvalidDataException("Unsupported release manifest");
            // The result is discarded; the call only validates the version text.
            NormalizeVersion(r.version);
            Uri u;
            if (!Uri.TryCreate(r.downloadUrl, UriKind.Absolute, out u) ||
                u.Scheme != "https" || u.Host != "downloads.example" || !u.IsDefaultPort || u.UserInfo != "" ||
                !u.AbsolutePath.StartsWith("/fms-", StringComparison.Ordinal) || !u.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || u.Fragment != "")
                throw new InvalidDataException("Untrusted release address");
            // The \A and \z anchors require exactly 64 hex digits, with no trailing newline
            // accepted.
            if (r.bytes <= 0 || r.bytes > 1000000000 || r.sha256 == null || !Regex.IsMatch(r.sha256, "\\A[0-9a-fA-F]{64}\\z"))
                throw new InvalidDataException("Invalid release file metadata");
            if (r.notes != null)
                foreach (var part in r.notes)
                {
                    // Each notes entry may hold at most 30 items of at most 2000 characters each.
                    if (part.Value == null || part.Value.Length > 30) throw new InvalidDataException("Invalid release notes");
                    foreach (string item in part.Value) if (item == null || item.Length > 2000) throw new InvalidDataException("Invalid release note");
                }
            return r;
        }

        private FmsUpdateState Read()
        {
            try
            {
                FileInfo info = new FileInfo(path);
                // Files over 256 KiB are ignored, and any read or parse error yields an empty
                // state.
                if (info.Exists && info.Length <= 262144) return Serializer().Deserialize<FmsUpdateState>(File.ReadAllText(path)) ?? new FmsUpdateState();
            }
            catch { }
            return new FmsUpdateState();
        }

        private void Save(FmsUpdateState state)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to a uniquely named file and then replacing means readers never see a
                // half-written state. File.Replace needs an existing target, hence the Move
                // branch.
                string next = path + "." + Guid.NewGuid().ToString("N") + ".next";
                File.WriteAllText(next, Serializer().Serialize(state));
                if (File.Exists(path)) File.Replace(next, path, null); else File.Move(next, path);
            }
            catch { }
        }

        public Task<FmsUpdateResult> CheckAsync(bool force)
        {
            // Once the running task completes, the next call starts a new check.
            if (pending != null && !pending.IsCompleted) return pending;
            pending = CheckCore(force);
            return pending;
        }

        private async Task<FmsUpdateResult> CheckCore(bool force)
        {
            FmsUpdateState state = Read();
            FmsRelease cached = null;
            // A corrupt cached payload is dropped rather than failing the check.
            try { if (state.payload != null) cached = Parse(state.payload); }
            catch { }

            DateTime attempted;
            var today = now().ToUniversalTime();
            // Skips only when the last attempt lies 0 to 24 hours back. An attempt at 10:00
            // checked at 09:00 the next day returns the cache; a future timestamp forces a fetch.
            if (!force && DateTime.TryParse(state.attemptedUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out attempted) &&
                today - attempted.ToUniversalTime() >= TimeSpan.Zero && today - attempted.ToUniversalTime() < TimeSpan.FromDays(1))
                return new FmsUpdateResult { Release = cached, FromCache = true };
            // Recording the attempt before the request makes a failed fetch still throttle checks
            // for a day.
            state.attemptedUtc = today.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            Save(state);

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, FeedUrl))
                {
                    request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                    using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        FmsRelease release = Parse(text);
                        // The raw text is stored only after Parse succeeds, so saved state never
                        // holds a manifest that failed validation.
                        state.payload = text;
                        Save(state);
                        return new FmsUpdateResult { Release = release };
                    }
                }
            }
            catch (Exception) { return new FmsUpdateResult { Release = cached, Failed = true }; }
        }

        public void Dispose() { client.Dispose(); }
    }
}
