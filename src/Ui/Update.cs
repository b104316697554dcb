/*
 * Checks a JSON feed in the background for a newer release of the add-in and loads images for its
 * release notes. Start runs one fetch at most: the response is read under a size cap,
 * UpdateInfo.Parse turns it into bounded notes and sections, and the result is published only if
 * it is newer than the running assembly version. Known and the Changed event are set from a
 * background thread, so handlers must move to the UI thread themselves. Image downloads are
 * limited to the feed's own site and pass signature and size checks before decoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;

namespace Cam.Downgrade.Ui
{
    /// <summary>
    /// A named group of release-note items. Name is never empty once parsing accepts the section,
    /// and IsNew is true only when the JSON has a boolean true.
    /// </summary>
    public sealed class UpdateSection
    {
        public string Name = "";
        public bool IsNew;
        public string Image = "";
        public List<string> Items = new List<string>();
    }

    public sealed class UpdateInfo
    {
        /// <summary>
        /// These caps bound what the feed can put on screen: at most 12 sections and 20 notes.
        /// </summary>
        public const int MostSections = 12;
        public const int MostNotes = 20;

        public string Version = "";
        public string Url = "";
        public string Headline = "";
        public List<string> Notes = new List<string>();
        public List<UpdateSection> Sections = new List<UpdateSection>();

        /// <summary>
        /// Returns null for blank or malformed JSON, for any exception, or when the version fails
        /// VersionOk. Sections past the cap, non-object sections and unnamed sections are dropped
        /// quietly.
        /// </summary>
        public static UpdateInfo Parse(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json)) return null;
                JObject root = JObject.Parse(json);
                UpdateInfo info = new UpdateInfo();

                info.Version = Str(root, "version");
                // The "latest" key is read only when "version" is missing, empty or not a string.
                if (info.Version.Length == 0) info.Version = Str(root, "latest");
                if (!UpdateCheck.VersionOk(info.Version)) return null;

                info.Url = Str(root, "url");
                info.Headline = Str(root, "headline");

                JToken notes = root["notes"];
                if (notes != null && notes.Type == JTokenType.Array)
                {
                    foreach (JToken n in (JArray)notes)
                        if (n.Type == JTokenType.String) AddPoint(info.Notes, (string)n);
                }
                else if (notes != null && notes.Type == JTokenType.String)
                {
                    // A single string of notes is split on CR, LF or CRLF. CRLF leaves empty
                    // lines, which AddPoint then drops.
                    foreach (string line in ((string)notes).Replace("\r", "\n").Split('\n')) AddPoint(info.Notes, line);
                }
                if (info.Notes.Count > MostNotes) info.Notes.RemoveRange(MostNotes, info.Notes.Count - MostNotes);

                JArray sections = root["sections"] as JArray;
                if (sections != null)
                {
                    foreach (JToken t in sections)
                    {
                        // The cap counts accepted sections only, so skipped entries do not use up
                        // the 12 places.
                        if (info.Sections.Count >= MostSections) break;
                        JObject s = t as JObject;
                        if (s == null) continue;

                        UpdateSection sec = new UpdateSection();
                        sec.Name = Str(s, "name");
                        sec.Image = Str(s, "image");
                        if (sec.Name.Length == 0) continue;

                        // Only a real JSON boolean counts. A string "true" or a number leaves
                        // IsNew false.
                        sec.IsNew = s["new"] != null && s["new"].Type == JTokenType.Boolean && (bool)s["new"];
                        JArray items = s["items"] as JArray;
                        if (items != null)
                            foreach (JToken i in items)
                                if (i.Type == JTokenType.String) AddPoint(sec.Items, (string)i);

                        info.Sections.Add(sec);
                    }
                }
                return info;
            }
            catch { return null; }
        }

        private static string Str(JObject o, string key)
        {
            JToken t = o[key];
            // Any non-string value, such as a numeric version 2, reads as an empty string rather
            // than being converted.
            return t != null && t.Type == JTokenType.String ? ((string)t ?? "").Trim() : "";
        }

        /// <summary>
        /// Leading bullet markers are stripped one after another, so "- * Fixed" becomes "Fixed". A
        /// value made only of markers is dropped, and each kept point is cut to 300 characters.
        /// </summary>
        private static void AddPoint(List<string> into, string s)
        {
            s = (s ?? "").Trim();
            while (s.StartsWith("-") || s.StartsWith("*")) s = s.Substring(1).Trim();
            if (s.Length > 0) into.Add(s.Length > 300 ? s.Substring(0, 300) : s);
        }
    }

    public static class UpdateCheck
    {
        public const string FeedUrl = "https://renlavio.com/revit-addin.json";
        public const string SiteUrl = "https://renlavio.com/";
        private const int MostFeedBytes = 256 * 1024;
        public const int MostImageBytes = 1536 * 1000;
        public const int MostImages = 8;

        /// <summary>
        /// Set only when a fetched version is newer than Current, and null until then.
        /// </summary>
        public static volatile UpdateInfo Known;
        /// <summary>
        /// Raised on a thread-pool thread after Known is set. Exceptions thrown by handlers are
        /// swallowed.
        /// </summary>
        public static event Action Changed;

        private static int started;
        private static volatile bool finished;
        public static bool Finished { get { return finished; } }

        public static string Current
        {
            get
            {
                try
                {
                    Version v = typeof(UpdateCheck).Assembly.GetName().Version;
                    return v.Revision > 0 ? v.ToString(4) : v.ToString(3);
                }
                catch { return "0.0.0"; }
            }
        }

        /// <summary>
        /// Accepts 1 to 4 dot-separated parts of 1 to 9 ASCII digits each, which keeps every part
        /// inside long.Parse's range later. For example, "1.2.3" passes, while "1.2a" and "1..2"
        /// fail.
        /// </summary>
        public static bool VersionOk(string v)
        {
            if (string.IsNullOrEmpty(v) || v.Length > 40) return false;
            string[] parts = v.Split('.');
            if (parts.Length < 1 || parts.Length > 4) return false;
            foreach (string part in parts)
            {
                if (part.Length == 0 || part.Length > 9) return false;
                foreach (char c in part) if (c < '0' || c > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// Missing parts count as 0, so "1.2" against "1.2.0" is not newer. For "1.10" against
        /// "1.9.5", 1 equals 1 and then 10 &gt; 9, so the result is true. If either string is
        /// invalid, the result is false.
        /// </summary>
        public static bool IsNewer(string remote, string current)
        {
            if (!VersionOk(remote) || !VersionOk(current)) return false;
            string[] r = remote.Split('.');
            string[] cur = current.Split('.');
            for (int i = 0; i < 4; i++)
            {
                long rv = i < r.Length ? long.Parse(r[i]) : 0;
                long cv = i < cur.Length ? long.Parse(cur[i]) : 0;
                if (rv != cv) return rv > cv;
            }
            return false;
        }

        /// <summary>
        /// Returns the address unchanged only when it passes OurSite. Otherwise, including for null
        /// or unparsable input, it returns SiteUrl.
        /// </summary>
        public static string SafeUrl(string url)
        {
            try { Uri u; if (OurSite(url, out u)) return url; } catch { }
            return SiteUrl;
        }

        private static bool OurSite(string address, out Uri u)
        {
            u = null;
            if (string.IsNullOrEmpty(address) || !Uri.TryCreate(address, UriKind.Absolute, out u)) return false;
            // Requires HTTPS on the default port with no user name or password in the address.
            if (u.Scheme != "https" || !u.IsDefaultPort || u.UserInfo.Length > 0) return false;
            string host = u.Host.ToLowerInvariant();
            // The host comparison ignores case and must match exactly, so subdomains other than
            // www are refused.
            return host == "renlavio.com" || host == "www.renlavio.com";
        }

        public static bool ImageAllowed(string address)
        {
            try
            {
                Uri u;
                if (!OurSite(address, out u)) return false;
                string path = u.AbsolutePath.ToLowerInvariant();
                // The check uses only the path, so a query string cannot supply the extension, and
                // the match ignores case.
                return path.EndsWith(".png") || path.EndsWith(".jpg") || path.EndsWith(".jpeg");
            }
            catch { return false; }
        }

        /// <summary>
        /// Also false when the version equals the value stored in Settings.UpdateTold, compared
        /// without regard to case.
        /// </summary>
        public static bool ShouldTell(UpdateInfo info)
        {
            return info != null && IsNewer(info.Version, Current)
                && !string.Equals(Settings.UpdateTold, info.Version, StringComparison.OrdinalIgnoreCase);
        }

        public static void Start()
        {
            // Only the first caller gets past this line, so the check runs once per process even
            // if Start is called again.
            if (Interlocked.Exchange(ref started, 1) != 0) return;
            try
            {
                Task.Run(async delegate
                {
                    try
                    {
                        UpdateInfo info = await Fetch().ConfigureAwait(false);
                        // An older, equal or failed result leaves Known unchanged and raises no
                        // event, but finished is still set.
                        if (info == null || !IsNewer(info.Version, Current)) return;

                        Known = info;
                        try { Action a = Changed; if (a != null) a(); } catch { }
                    }
                    catch { }
                    finally { finished = true; }
                });
            }
            catch { finished = true; }
        }

        private static void Tls()
        {
            // This adds TLS 1.2 to the process-wide protocol setting, which affects every
            // ServicePointManager connection in the process.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        /// <summary>
        /// Creates a new client for each request, and the caller disposes it. Redirects are
        /// followed only when asked for.
        /// </summary>
        private static HttpClient Client(bool redirects, int seconds)
        {
            Tls();
            HttpClient c = new HttpClient(new HttpClientHandler { AllowAutoRedirect = redirects });
            c.Timeout = TimeSpan.FromSeconds(seconds);
            c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "RenlaVio-Revit/" + Current);
            c.DefaultRequestHeaders.TryAddWithoutValidation("Cache-Control", "no-cache");
            return c;
        }

        public static async Task<UpdateInfo> Fetch()
        {
            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                using (HttpClient client = Client(true, 5))
                using (HttpResponseMessage resp = await client.GetAsync(FeedUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                {
                    // Any non-2xx status gives null. ReadCapped returns null when the body is over
                    // 256 KB, and that also gives null here.
                    if (!resp.IsSuccessStatusCode) return null;
                    byte[] bytes = await ReadCapped(resp, MostFeedBytes, cts.Token).ConfigureAwait(false);
                    return bytes == null ? null : UpdateInfo.Parse(Encoding.UTF8.GetString(bytes));
                }
            }
            catch { return null; }
        }

        private static async Task<byte[]> ReadCapped(HttpResponseMessage resp, int most, CancellationToken ct)
        {
            long? len = resp.Content.Headers.ContentLength;
            // A declared length over the cap is refused before the body is read.
            if (len.HasValue && len.Value > most) return null;

            using (Stream st = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[16 * 1024];
                int n;
                while ((n = await st.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                {
                    ms.Write(buf, 0, n);
                    // The length is counted while reading, because the header may be missing or
                    // wrong. The stream stops at most one 16 KB buffer past the cap.
                    if (ms.Length > most) return null;
                }
                return ms.ToArray();
            }
        }

        public static async Task<ImageSource> FetchImage(string address)
        {
            try
            {
                // Redirects are off, so the image must come straight from the allowed address, and
                // only an exact 200 status is accepted.
                if (!ImageAllowed(address)) return null;
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                using (HttpClient client = Client(false, 8))
                using (HttpResponseMessage resp = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return null;
                    byte[] bytes = await ReadCapped(resp, MostImageBytes, cts.Token).ConfigureAwait(false);
                    return bytes == null ? null : Decode(bytes);
                }
            }
            catch { return null; }
        }

        public static ImageSource Decode(byte[] bytes)
        {
            try
            {
                // Data under 16 bytes or over 1,536,000 bytes is rejected before any decoding.
                if (bytes == null || bytes.Length < 16 || bytes.Length > MostImageBytes) return null;

                // The first bytes must match one of two fixed signatures, and the match also picks
                // the decoder.
                bool png = bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71;
                bool jpg = bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255;
                if (!png && !jpg) return null;

                int w, h;
                using (MemoryStream probe = new MemoryStream(bytes, false))
                {
                    // This first decoder reads only the frame size, so images larger than 4096
                    // pixels or smaller than 8 pixels are refused before a full decode.
                    BitmapDecoder decoder = png
                        ? (BitmapDecoder)new PngBitmapDecoder(probe, BitmapCreateOptions.None, BitmapCacheOption.None)
                        : new JpegBitmapDecoder(probe, BitmapCreateOptions.None, BitmapCacheOption.None);
                    if (decoder.Frames.Count < 1) return null;
                    w = decoder.Frames[0].PixelWidth;
                    h = decoder.Frames[0].PixelHeight;
                }
                if (w < 8 || h < 8 || w > 4096 || h > 4096) return null;

                using (MemoryStream ms = new MemoryStream(bytes, false))
                {
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                    // when the using block ends.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    // Wide images are decoded at 1000 pixels wide. Setting only the width keeps
                    // the aspect ratio.
                    if (w > 1000) img.DecodePixelWidth = 1000;
                    img.StreamSource = ms;
                    img.EndInit();
                    // Freezing lets the image built on the background thread be used by the UI
                    // thread.
                    img.Freeze();
                    return img;
                }
            }
            catch { return null; }
        }
    }
}
