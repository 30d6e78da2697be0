using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace Robo.Transforms;

/// <summary>
/// Text-transform pipeline applied between {grab} and {put}. Each transform
/// maps a string input to a string output; unknown ids return null.
/// </summary>
internal static class TextTransforms
{
    /// <summary>Minimum run length for {ascii} extraction.</summary>
    private const int AsciiMinLen = 6;

    /// <summary>Minimum % of alphanumeric/punct/space chars in a run for it to count as real text (not opcode noise).</summary>
    private const int AsciiAlphaRatio = 80;

    /// <summary>
    /// Dispatcher. Returns null when input is invalid for the requested transform
    /// (e.g. bad JSON for json.beautify, invalid XML for xml.beautify).
    /// </summary>
    public static string? Apply(string id, string text)
    {
        // Because every transform runs inside this try, bad JSON, XML or Base64 input yields null
        // instead of reaching Program's exit-4 handler. This also covers the nested Apply call
        // made by Auto.
        try
        {
            switch (id)
            {
                case "auto":          return Auto(text);

                case "rot13":         return Rot13(text);
                case "rot18":         return Rot18(text);

                // Casing follows the machine's current culture, so results can differ by locale;
                // Turkish maps 'i' to a dotted capital.
                case "text.uppercase": return text.ToUpper(CultureInfo.CurrentCulture);
                case "text.lowercase": return text.ToLower(CultureInfo.CurrentCulture);
                case "text.trim":      return text.Trim();

                case "lines.trim":          return TrimEachLine(text);
                case "lines.sort":          return SortLines(text);
                case "lines.unique":        return UniqueLines(text);
                case "lines.sortUnique":    return SortUniqueLines(text);
                case "lines.toLF":          return ToLF(text);
                case "lines.toCRLF":        return ToCrlf(text);

                case "json.beautify":       return JsonBeautify(text);
                case "json.minify":         return JsonMinify(text);
                case "xml.beautify":        return XmlBeautify(text);

                case "html.escape":         return WebUtility.HtmlEncode(text);
                case "html.unescape":       return WebUtility.HtmlDecode(text);

                case "url.encode":          return UrlEncodeRfc3986(text);
                // UrlDecode also turns '+' into a space. url.encode always writes '+' as %2B, so
                // an encode/decode round trip keeps it.
                case "url.decode":          return WebUtility.UrlDecode(text);
                case "url.removeQuery":     return RemoveQuery(text);

                // Works on UTF-8 bytes. Decode trims the ends first, and decoded bytes that are
                // not valid UTF-8 become U+FFFD.
                case "base64.encode":       return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
                case "base64.decode":       return Encoding.UTF8.GetString(Convert.FromBase64String(text.Trim()));

                case "ascii":               return AsciiExtract(text);

                default: return null;
            }
        }
        catch
        {
            return null;  // bad input to JSON/XML/Base64 → transform returns null
        }
    }

    // =========================================================================
    // Case + ROT
    // =========================================================================

    static string Rot13(string s)
    {
        var chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            // Only ASCII letters change. For example 'x' is 23 + 13 = 36, and 36 % 26 = 10 gives
            // 'k'. Applying it twice returns the input because 13 + 13 = 26.
            if (c >= 'a' && c <= 'z') chars[i] = (char)('a' + ((c - 'a' + 13) % 26));
            else if (c >= 'A' && c <= 'Z') chars[i] = (char)('A' + ((c - 'A' + 13) % 26));
        }
        return new string(chars);
    }

    /// <summary>ROT-13 on letters + ROT-5 on digits. Reciprocal.</summary>
    static string Rot18(string s)
    {
        // Digits shift by 5 mod 10, so '7' becomes (7 + 5) % 10 = 2. Two passes return the input
        // because 5 + 5 = 10.
        var chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (c >= 'a' && c <= 'z') chars[i] = (char)('a' + ((c - 'a' + 13) % 26));
            else if (c >= 'A' && c <= 'Z') chars[i] = (char)('A' + ((c - 'A' + 13) % 26));
            else if (c >= '0' && c <= '9') chars[i] = (char)('0' + ((c - '0' + 5) % 10));
        }
        return new string(chars);
    }

    // =========================================================================
    // Lines
    //
    // splitLines preserves a trailing "" element when the input ends with \n so
    // the output keeps its trailing newline. join reconstitutes with same rule.
    // =========================================================================

    static (string[] lines, bool trailingNewline) SplitLines(string text)
    {
        // Only '\n' splits lines, so in CRLF text each line keeps its '\r'. Trim removes it, but
        // sort and unique compare with it. "a\nb\n" gives ["a","b"] and trailing true. Without
        // stripping, Split would add an empty last line that sorting moves to the front. Empty
        // input gives [""] and joins back to "".
        bool trailing = text.EndsWith('\n');
        var body = trailing ? text[..^1] : text;
        return (body.Split('\n'), trailing);
    }

    static string Join(IEnumerable<string> lines, bool trailingNewline)
    {
        var joined = string.Join("\n", lines);
        return trailingNewline ? joined + "\n" : joined;
    }

    static string TrimEachLine(string text)
    {
        var (lines, trailing) = SplitLines(text);
        return Join(lines.Select(l => l.Trim()), trailing);
    }

    /// <summary>Case-insensitive alphabetical sort.</summary>
    static string SortLines(string text)
    {
        var (lines, trailing) = SplitLines(text);
        // OrderBy is stable, so lines equal apart from case keep their input order. The ordering
        // follows the current culture.
        return Join(lines.OrderBy(l => l, StringComparer.CurrentCultureIgnoreCase), trailing);
    }

    /// <summary>Case-sensitive, input order preserved.</summary>
    static string UniqueLines(string text)
    {
        var (lines, trailing) = SplitLines(text);
        // The default comparer is ordinal and case-sensitive, so "A" and "a" are both kept.
        var seen = new HashSet<string>();
        var kept = new List<string>(lines.Length);
        foreach (var l in lines)
            if (seen.Add(l)) kept.Add(l);
        return Join(kept, trailing);
    }

    /// <summary>Case-sensitive dedupe, then case-insensitive sort.</summary>
    static string SortUniqueLines(string text)
    {
        var (lines, trailing) = SplitLines(text);
        // Dedupe is ordinal and case-sensitive and runs before the case-insensitive sort, so
        // "Apple" and "apple" both survive and end up next to each other.
        return Join(
            lines.Distinct().OrderBy(l => l, StringComparer.CurrentCultureIgnoreCase),
            trailing);
    }

    static string ToLF(string text)
    {
        // With no '\r' the same string instance is returned unchanged.
        if (text.IndexOf('\r') < 0) return text;
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A lone '\r' also becomes '\n', so "a\r\nb\rc" gives "a\nb\nc".
            if (c == '\r')
            {
                sb.Append('\n');
                if (i + 1 < text.Length && text[i + 1] == '\n') i++;  // collapse \r\n
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    static string ToCrlf(string text)
    {
        // Normalizing first stops existing CRLF from becoming "\r\r\n": "a\r\nb" becomes "a\nb"
        // and then "a\r\nb".
        var lf = ToLF(text);
        var sb = new StringBuilder(lf.Length);
        foreach (var ch in lf)
        {
            if (ch == '\n') sb.Append('\r');
            sb.Append(ch);
        }
        return sb.ToString();
    }

    // =========================================================================
    // JSON + XML
    // =========================================================================

    static string JsonBeautify(string text)
    {
        // Default reader options reject comments and trailing commas. Such input throws, and Apply
        // returns null.
        using var doc = JsonDocument.Parse(text);
        var opts = new JsonSerializerOptions { WriteIndented = true };
        return JsonSerializer.Serialize(doc.RootElement, opts);
    }

    static string JsonMinify(string text)
    {
        // Re-serializing the parsed root removes all whitespace between tokens.
        using var doc = JsonDocument.Parse(text);
        var opts = new JsonSerializerOptions { WriteIndented = false };
        return JsonSerializer.Serialize(doc.RootElement, opts);
    }

    static string XmlBeautify(string text)
    {
        var doc = new XmlDocument();
        // Malformed XML throws here, and Apply turns that into null.
        doc.LoadXml(text);
        var sb = new StringBuilder();
        var settings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            NewLineChars = "\n",
            NewLineHandling = NewLineHandling.Replace,
            OmitXmlDeclaration = doc.FirstChild is not XmlDeclaration,
        };
        // The writer must be disposed before sb is read; until then output may still be buffered.
        using (var writer = XmlWriter.Create(sb, settings))
        {
            doc.WriteTo(writer);
        }
        return sb.ToString();
    }

    // =========================================================================
    // URL
    // =========================================================================

    /// <summary>
    /// RFC 3986 unreserved chars (A–Z a–z 0–9 - . _ ~) are not escaped; everything
    /// else is percent-encoded byte-by-byte in UTF-8.
    /// </summary>
    static string UrlEncodeRfc3986(string text)
    {
        // Works byte by byte, so every byte of a multibyte character is escaped. "é" is C3 A9 and
        // becomes "%C3%A9"; a space becomes "%20".
        const string unreserved = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";
        var sb = new StringBuilder(text.Length);
        foreach (var b in Encoding.UTF8.GetBytes(text))
        {
            char c = (char)b;
            if (unreserved.IndexOf(c) >= 0) sb.Append(c);
            else sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>Strip everything from the first '?' onward.</summary>
    static string RemoveQuery(string text)
    {
        // Cuts at the first '?', so anything after it, including a later '#' fragment, goes too:
        // "page?q=1#top" becomes "page".
        int q = text.IndexOf('?');
        return q < 0 ? text : text[..q];
    }

    // =========================================================================
    // Auto — detect content kind
    // =========================================================================

    /// <summary>
    /// Heuristic dispatcher. Applies the first detector that fires and returns
    /// the transformed output; returns null if nothing matches (caller leaves
    /// the buffer untouched).
    ///
    /// Order matters: JSON first (strict parse is the most specific signal), XML
    /// next, URL (http/https with percent-encoded content), Base64 last among
    /// exact-decodable content. Flat multi-line text falls through to
    /// lines.sortUnique as the catch-all.
    /// </summary>
    static string? Auto(string text)
    {
        // Whitespace-only input returns null, so the buffer is left as it is.
        if (string.IsNullOrWhiteSpace(text)) return null;

        string? pick = PickAuto(text);
        // The chosen transform runs on the original text, not the trimmed copy. PickAuto never
        // returns "auto", so this cannot recurse again.
        return pick is null ? null : Apply(pick, text);
    }

    /// <summary>
    /// Just the selector, split out from Auto.
    /// </summary>
    static string? PickAuto(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0) return null;

        // 1. JSON — the byte pattern is unmistakable and a strict parse avoids
        //    false positives on things like code snippets. Require a valid
        //    envelope relative to the first/last char so we don't call JSON
        //    parse on every plain string.
        if ((trimmed[0] == '{' && trimmed[^1] == '}') ||
            (trimmed[0] == '[' && trimmed[^1] == ']'))
        {
            try
            {
                using var _ = JsonDocument.Parse(trimmed);
                return "json.beautify";
            }
            catch { /* fall through */ }
        }

        // 2. XML — starts with `<`, contains a closing `>` somewhere, and a
        //    strict parser accepts it.
        if (trimmed[0] == '<' && trimmed.Contains('>'))
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(trimmed);
                return "xml.beautify";
            }
            catch { /* fall through */ }
        }

        // 3. URL — http/https scheme with a percent-sequence somewhere.
        if ((trimmed.StartsWith("http://") || trimmed.StartsWith("https://")) &&
            trimmed.Contains('%'))
        {
            return "url.decode";
        }

        // 4. Base64 — exact-decodable (4-char groups, terminal = padding,
        //    known minimum length to avoid picking up arbitrary short tokens).
        if (LooksLikeBase64(trimmed))
        {
            return "base64.decode";
        }

        // 5. Multi-line text — tidy it up via sortUnique. The user typically
        //    copies a list and wants it deduped.
        if (trimmed.Contains('\n'))
        {
            return "lines.sortUnique";
        }

        return null;
    }

    /// <summary>
    /// Filter for the {auto} Base64 branch: at least 8 chars, a multiple of 4,
    /// only Base64 alphabet chars, and actually decodable.
    /// </summary>
    static bool LooksLikeBase64(string s)
    {
        // Remove newlines/whitespace — valid base64 can be broken into lines.
        s = s.Replace("\n", "").Replace("\r", "");
        if (s.Length < 8 || s.Length % 4 != 0) return false;
        foreach (var c in s)
        {
            bool ok = (c >= 'A' && c <= 'Z')
                   || (c >= 'a' && c <= 'z')
                   || (c >= '0' && c <= '9')
                   || c == '+' || c == '/' || c == '=';
            if (!ok) return false;
        }
        // Attempt a decode — catches accidental matches on things like URLs.
        try
        {
            Convert.FromBase64String(s);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // =========================================================================
    // Ascii — extract printable runs from binary noise
    // -------------------------------------------------------------------------
    // Scans for printable ASCII and UTF-8 sequences. Accepts a run if it is at
    // least AsciiMinLen chars AND at least AsciiAlphaRatio percent of its chars
    // are alphanumerics/punctuation/space/newline. Different text segments are
    // emitted as separate lines (joined by \n) so the output is more readable.
    //
    // Returns the filtered output, or an empty string if no segments are found.
    // =========================================================================

    /// <summary>
    /// Classifies a byte as printable ASCII (32–126) or a whitespace control
    /// (tab/LF). Anything else breaks a run.
    /// </summary>
    static bool IsAsciiPrintable(byte b)
    {
        // CR (13) is not accepted, so in CRLF text each '\r' ends a run.
        return b >= 32 && b <= 126 || b == 9 || b == 10;
    }

    /// <summary>
    /// Number of continuation bytes a UTF-8 lead byte announces (0–3).
    /// </summary>
    static int Utf8ContinuationCount(byte b)
    {
        // The masks test lead-byte forms 110xxxxx, 1110xxxx and 11110xxx. Continuation bytes
        // (10xxxxxx) and 0xF8 and above return 0.
        if ((b & 0xE0) == 0xC0) return 1;
        if ((b & 0xF0) == 0xE0) return 2;
        if ((b & 0xF8) == 0xF0) return 3;
        return 0;
    }

    /// <summary>
    /// Strict acceptance: minimum length, and at least AsciiAlphaRatio percent
    /// of the run's chars must be alphanumeric, common punctuation, or space.
    /// Filters out short strings and identifier-like noise.
    /// </summary>
    static bool VetAscii(string s)
    {
        // The minimum length counts UTF-16 chars, but the ratio counts UTF-8 bytes, so each
        // multibyte character adds 2–4 non-wordish bytes. Eight bytes with six wordish give 600 /
        // 8 = 75 (integer division), which is rejected.
        if (s.Length < AsciiMinLen) return false;
        var utf8 = Encoding.UTF8.GetBytes(s);
        if (utf8.Length == 0) return false;
        int wordish = 0;
        foreach (var b in utf8)
        {
            switch (b)
            {
                // Other punctuation, tab and symbols such as '-' count against the ratio.
                case (byte)' ' or (byte)',' or (byte)'.' or 10 or 13:
                    wordish += 1;
                    continue;
            }
            if (b is >= (byte)'0' and <= (byte)'9' or >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z')
                wordish += 1;
        }
        return (wordish * 100) / utf8.Length >= AsciiAlphaRatio;
    }

    /// <summary>
    /// Splits text into runs of printable ASCII and single UTF-8 multi-byte
    /// codepoints; control chars act as separators. A UTF-8 sequence whose
    /// trailing bytes are malformed also ends the current run.
    /// </summary>
    static List<string> AsciiExtractRuns(byte[] bytes)
    {
        var results    = new List<string>();
        var workChars  = new StringBuilder();

        void FlushRun()
        {
            if (workChars.Length == 0) return;
            var run = workChars.ToString();
            if (VetAscii(run)) results.Add(run);
            workChars.Clear();
        }

        int i = 0;
        while (i < bytes.Length)
        {
            byte b = bytes[i];
            if (IsAsciiPrintable(b))
            {
                workChars.Append((char)b);
                i++;
                continue;
            }
            int extra = Utf8ContinuationCount(b);
            // The bound check makes sure every announced continuation byte exists; a sequence cut
            // off at the end breaks the run.
            if (extra >= 1 && extra <= 3 && i + extra < bytes.Length)
            {
                bool valid = true;
                for (int j = 1; j <= extra; j++)
                {
                    if ((bytes[i + j] & 0xC0) != 0x80) { valid = false; break; }
                }
                if (valid)
                {
                    var s = Encoding.UTF8.GetString(bytes, i, extra + 1);
                    workChars.Append(s);
                    i += extra + 1;
                    continue;
                }
            }
            FlushRun();
            // Only this one byte is skipped; bytes after a rejected lead byte are examined again
            // on the next pass.
            i++;  // drop the control char
        }
        // Flushes a run that reaches the end of the input.
        FlushRun();
        return results;
    }

    /// <summary>Text → bytes → extract → runs joined with \n + trailing newline.</summary>
    static string AsciiExtract(string text)
    {
        // The input is already a .NET string, so invalid bytes from the source arrive as U+FFFD.
        // That re-encodes to a valid 3-byte sequence, stays inside runs and counts against the
        // ratio; only control characters break runs.
        var segments = AsciiExtractRuns(Encoding.UTF8.GetBytes(text));
        // Returns "" rather than null when nothing qualifies, so Apply reports success with an
        // empty result.
        return segments.Count == 0 ? "" : string.Join("\n", segments) + "\n";
    }

    /// <summary>
    /// Public alias → command-id map. Aliases are what users type inside
    /// {braces}; command ids are what Apply dispatches on.
    ///
    /// "auto"/"rot13"/"rot18" alias identity because they're already in
    /// command-id form. Everything else maps to its transform id so it
    /// can go through the generic transform-execution path.
    /// </summary>
    public static readonly Dictionary<string, string> KeysCommandAliases = new()
    {
        ["auto"] = "auto",
        ["rot13"] = "rot13",
        ["rot18"] = "rot18",

        ["uppercase"]   = "text.uppercase",
        ["lowercase"]   = "text.lowercase",
        ["trim"]        = "text.trim",

        ["trim lines"]         = "lines.trim",
        ["sort lines"]         = "lines.sort",
        ["unique lines"]       = "lines.unique",
        ["sort unique lines"]  = "lines.sortUnique",
        ["to lf"]              = "lines.toLF",
        ["to crlf"]            = "lines.toCRLF",

        ["json beautify"]    = "json.beautify",
        ["json minify"]      = "json.minify",
        ["xml beautify"]     = "xml.beautify",

        ["html escape"]        = "html.escape",
        ["html unescape"]      = "html.unescape",

        ["url encode"]         = "url.encode",
        ["url decode"]         = "url.decode",
        ["base64 encode"]      = "base64.encode",
        ["base64 decode"]      = "base64.decode",
        ["remove query"]       = "url.removeQuery",

        ["ascii"]              = "ascii",
    };
}
