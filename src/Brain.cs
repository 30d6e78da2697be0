/*
 * Wraps every network call the app makes: a single HTTP helper sends requests and returns the
 * status code with the raw body, and the other methods build on it. Json and the small field
 * readers turn reply bodies into values, with empty defaults instead of exceptions. The two Ask
 * overloads send either recorded audio, packed as a WAV, or typed text, along with the local time
 * and the previous question and answer, and can then fetch spoken audio for the reply through
 * Voice. Find and Weather query the public Open-Meteo services, and LatestBuild and LatestExe
 * check for and download a newer build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

/// Network: talking to the robo server, the weather lookup and fetching newer builds.
internal static class Brain
{
    public const string HOST = "https://assistant.example";
    private const string DEVICE = "Windows PC";
    private static readonly JavaScriptSerializer js;

    /// <summary>
    /// Runs before any member of the class is first used, so TLS 1.2 is set on the process-wide
    /// ServicePointManager before the first request goes out.
    /// </summary>
    static Brain()
    {
        js = new JavaScriptSerializer();
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }

    public sealed class Reply
    {
        /// <summary>
        /// -1 means no HTTP response was received at all, and body then stays null.
        /// </summary>
        public int status = -1;
        public byte[] body;
    }

    public sealed class Tags
    {
        public bool ok;
        public bool tired;
        /// <summary>
        /// Read from the reply even when ok is false; Clock can turn it into a time of day.
        /// </summary>
        public double backIn;
    }

    public sealed class Answer
    {
        public int status = -1;
        public string say = "";
        public string heard = "";
        public bool tired;
        public double backIn;
        public string error = "";
        public short[] voice;
    }

    public sealed class Place
    {
        public string name;
        public double lat;
        public double lon;
    }

    /// <summary>Plain HTTP through BCL only, so the exe needs no packages or runtime downloads.</summary>
    public static Reply Http(string path, string ctype, byte[] body, string[] headers, int timeoutMs)
    {
        // Any failure in building, sending or reading the request ends in the outer catch, which
        // leaves status at -1 and body null; callers check for these values instead of catching
        // exceptions.
        var r = new Reply();
        try
        {
            // A path starting with "http" is used as a full URL, as Find and Weather do; anything
            // else is appended to HOST.
            var req = (HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : (HOST + path));
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "robo-windows/1.0";
            req.Headers["X-Robo-Device"] = DEVICE;
            // Headers are read as name/value pairs, so an odd trailing name with no value is
            // ignored.
            if (headers != null)
                for (int i = 0; i + 1 < headers.Length; i += 2) req.Headers[headers[i]] = headers[i + 1];
            // A null body sends a plain GET; any body turns the call into a POST with the given
            // content type.
            if (body != null)
            {
                req.Method = "POST";
                req.ContentType = ctype;
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse resp;
            // A non-success status makes GetResponse throw a WebException, so the response is
            // taken from that exception to keep the error status and body. The exception is
            // rethrown only when no response exists, as on a timeout or DNS failure.
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) { resp = e.Response as HttpWebResponse; if (resp == null) throw; }
            using (resp)
            using (var s = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                r.status = (int)resp.StatusCode;
                s.CopyTo(ms);
                r.body = ms.ToArray();
            }
        }
        catch (Exception) { r.status = -1; }
        return r;
    }

    public static Dictionary<string, object> Json(byte[] b)
    {
        // Never returns null: a null body, JSON that is not an object (such as an array), or
        // invalid JSON all produce an empty dictionary, so the readers below always have something
        // to look in.
        try { return (b == null ? null : js.DeserializeObject(Encoding.UTF8.GetString(b)) as Dictionary<string, object>) ?? new Dictionary<string, object>(); }
        catch (Exception) { return new Dictionary<string, object>(); }
    }

    private static string Str(Dictionary<string, object> j, string k) { object v; return j.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; }
    /// <summary>
    /// Only a real JSON true counts; the string "true" or the number 1 read as false.
    /// </summary>
    private static bool Bool(Dictionary<string, object> j, string k) { object v; return j.TryGetValue(k, out v) && v is bool && (bool)v; }
    /// <summary>
    /// A missing, null or unconvertible value reads as 0, so a bad "backIn" cannot throw.
    /// </summary>
    private static double Num(Dictionary<string, object> j, string k) { try { object v; return j.TryGetValue(k, out v) && v != null ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0; } catch (Exception) { return 0; } }
    private static string Enc(object o) { return js.Serialize(o); }

    public static Tags GetTags()
    {
        var r = Http("/api/tags", null, null, null, 20000);
        var t = new Tags { ok = r.status == 200 };
        var j = Json(r.body);
        // Tired counts only on a 200 reply, so an error body cannot mark the server as tired.
        t.tired = t.ok && Bool(j, "tired");
        t.backIn = Num(j, "backIn");
        return t;
    }

    public static Answer Ask(short[] pcm, string lastQ, string lastA, bool withVoice)
    {
        var wav = Wav(pcm);
        string now = DateTime.Now.ToString("dddd M/d/yyyy h:mm tt", CultureInfo.InvariantCulture);
        var headers = new List<string> { "X-Robo-Now", now };
        // The previous exchange is sent as URL-escaped JSON so that quotes, line breaks and
        // non-ASCII text stay valid inside a header value.
        if (lastQ != "" && lastA != "")
        {
            headers.Add("X-Robo-Last");
            headers.Add(Uri.EscapeDataString(Enc(new Dictionary<string, object> { { "q", lastQ }, { "a", lastA } })));
        }
        var r = Http("/ask", "audio/wav", wav, headers.ToArray(), 45000);
        var a = new Answer { status = r.status };
        var j = Json(r.body);
        a.say = Str(j, "say");
        a.heard = Str(j, "heard");
        a.error = Str(j, "error");
        a.tired = Bool(j, "tired");
        a.backIn = Num(j, "backIn");
        // Speech is fetched only for a non-empty reply while the server is not tired; voice stays
        // null if Voice fails.
        if (withVoice && a.say != "" && !a.tired) a.voice = Voice(a.say);
        return a;
    }

    /// <summary>
    /// Same request and reply handling as the audio overload, but it posts the typed text as a JSON
    /// body.
    /// </summary>
    public static Answer Ask(string typed, string lastQ, string lastA, bool withVoice)
    {
        var body = Encoding.UTF8.GetBytes(Enc(new Dictionary<string, object> { { "text", typed } }));
        var headers = new List<string> { "X-Robo-Now", DateTime.Now.ToString("dddd M/d/yyyy h:mm tt", CultureInfo.InvariantCulture) };
        if (lastQ != "" && lastA != "") { headers.Add("X-Robo-Last"); headers.Add(Uri.EscapeDataString(Enc(new Dictionary<string, object> { { "q", lastQ }, { "a", lastA } }))); }
        var r = Http("/ask", "application/json", body, headers.ToArray(), 45000);
        var a = new Answer { status = r.status };
        var j = Json(r.body);
        a.say = Str(j, "say");
        a.heard = Str(j, "heard");
        a.error = Str(j, "error");
        a.tired = Bool(j, "tired");
        a.backIn = Num(j, "backIn");
        if (withVoice && a.say != "" && !a.tired) a.voice = Voice(a.say);
        return a;
    }

    /// <summary>Raw PCM for our own player; null on trouble.</summary>
    public static short[] Voice(string text)
    {
        var r = Http("/speak?pcm=1", "application/json",
            Encoding.UTF8.GetBytes(Enc(new Dictionary<string, object> { { "text", text } })), null, 45000);
        // A failed call or a body of 2000 bytes or less returns null. Otherwise the bytes are read
        // as 16-bit samples in machine byte order, and an odd trailing byte is dropped.
        if (r.status != 200 || r.body == null || r.body.Length <= 2000) return null;
        var pcm = new short[r.body.Length / 2];
        Buffer.BlockCopy(r.body, 0, pcm, 0, pcm.Length * 2);
        return pcm;
    }

    /// <summary>
    /// Writes a 44-byte header for mono, 16-bit PCM at 16000 samples per second (32000 bytes per
    /// second, 2 bytes per frame). For example, 16000 samples give a data size of 32000 and a RIFF
    /// size of 32036.
    /// </summary>
    private static byte[] Wav(short[] pcm)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + pcm.Length * 2);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(pcm.Length * 2);
        foreach (short s in pcm) w.Write(s);
        return ms.ToArray();
    }

    public static Place Find(string city)
    {
        try
        {
            // Asks for only one match, so Find always uses the top result.
            var r = Http("https://geocoding-api.open-meteo.com/v1/search?count=1&name=" + Uri.EscapeDataString(city), null, null, null, 15000);
            var j = Json(r.body);
            object res;
            if (!j.TryGetValue("results", out res)) return null;
            var list = res as object[];
            if (list == null || list.Length == 0) return null;
            // The place name gets ", region" added only when admin1 is present and non-empty; a
            // result that is not an object throws and becomes null.
            var first = (Dictionary<string, object>)list[0];
            string region = Str(first, "admin1");
            return new Place
            {
                lat = Num(first, "latitude"),
                lon = Num(first, "longitude"),
                name = Str(first, "name") + (region == "" ? "" : ", " + region)
            };
        }
        catch (Exception) { return null; }
    }

    public static string Weather(double lat, double lon)
    {
        try
        {
            var r = Http("https://api.open-meteo.com/v1/forecast?latitude=" + lat.ToString(CultureInfo.InvariantCulture)
                + "&longitude=" + lon.ToString(CultureInfo.InvariantCulture)
                + "&current=temperature_2m,weather_code&daily=temperature_2m_max,temperature_2m_min&temperature_unit=fahrenheit&timezone=auto&forecast_days=1",
                null, null, null, 15000);
            var j = Json(r.body);
            // Any missing key or unexpected shape throws here and becomes null. Math.Round rounds
            // halves to even, so 72.5 gives 72, and the result reads like "72°F · Clear · H 80 L
            // 61".
            var cur = (Dictionary<string, object>)j["current"];
            var daily = (Dictionary<string, object>)j["daily"];
            double hi = Convert.ToDouble(((object[])daily["temperature_2m_max"])[0], CultureInfo.InvariantCulture);
            double lo = Convert.ToDouble(((object[])daily["temperature_2m_min"])[0], CultureInfo.InvariantCulture);
            return string.Concat(new object[] { Math.Round(Num(cur, "temperature_2m")), "°F · ", Sky((int)Num(cur, "weather_code")), " · H ", Math.Round(hi), " L ", Math.Round(lo) });
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Checks the ranges in ascending order, so each test covers everything above the previous one.
    /// For example, 45 fails the tests for 0, up to 2 and 3, then returns "Foggy" at the test for
    /// up to 48; anything above 86 is "Thunderstorm".
    /// </summary>
    private static string Sky(int code)
    {
        if (code == 0) return "Clear";
        if (code <= 2) return "Partly cloudy";
        if (code == 3) return "Cloudy";
        if (code <= 48) return "Foggy";
        if (code <= 67) return "Rainy";
        if (code <= 77) return "Snowy";
        if (code <= 82) return "Showers";
        if (code <= 86) return "Snow showers";
        return "Thunderstorm";
    }

    public static string Clock(double secondsFromNow)
    {
        // Local clock time secondsFromNow ahead, so 5400 at 1:00 PM gives "2:30 PM".
        return DateTime.Now.AddSeconds(secondsFromNow).ToString("h:mm tt", CultureInfo.InvariantCulture);
    }

    public static int LatestBuild()
    {
        var r = Http("/windows/version", null, null, null, 15000);
        int build;
        // Returns 0 on any failure or unparsable reply, so a caller comparing builds should treat
        // 0 as "no update known".
        if (r.status != 200 || r.body == null || !int.TryParse(Encoding.ASCII.GetString(r.body).Trim(), out build)) return 0;
        return build;
    }

    /// <summary>The newest exe, or null unless it looks like a real one ("MZ" header).</summary>
    public static byte[] LatestExe()
    {
        var r = Http("/windows/robo.exe", null, null, null, 120000);
        // Replies of 20000 bytes or less, or those not starting with "MZ", are rejected, so an
        // error page or a truncated download is not returned as the exe.
        if (r.status != 200 || r.body == null || r.body.Length <= 20000 || r.body[0] != (byte)'M' || r.body[1] != (byte)'Z') return null;
        return r.body;
    }
}
