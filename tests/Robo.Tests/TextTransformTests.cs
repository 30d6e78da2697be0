/*
 * Drives TextTransforms.Apply with a transform id and a text, as keys does. It returns the new
 * text, or null when the id is unknown or the input does not fit the transform. "auto" tries its
 * kinds in a fixed order and uses the first one that fits.
 */
using Robo.Transforms;
using Xunit;

namespace Robo.Tests;

/// <summary>The rules of the buffer transforms, through TextTransforms.Apply as keys calls it.</summary>
public class TextTransformTests
{
    /// <summary>
    /// Auto tries JSON, then XML, then URL decoding, then Base64, then the line rules, and returns
    /// null when none fits.
    /// </summary>
    [Theory]
    [InlineData("{\"a\":[1,2]}", "{\n  \"a\": [\n    1,\n    2\n  ]\n}")]                     // JSON first
    [InlineData("<a><b>1</b></a>", "<a>\n  <b>1</b>\n</a>")]                                        // then XML
    [InlineData("https://x.org/?q=a%20b\nnext", "https://x.org/?q=a b\nnext")]                      // URL with %, before lines
    [InlineData("aGVsbG8g\nd29ybGQ=", "hello world")]                                               // Base64, before lines
    [InlineData("pear\napple\npear", "apple\npear")]                                                // several lines
    [InlineData("{not json}", null)]
    [InlineData("https://x.org/page", null)]                                                        // no %
    [InlineData("aGVsbG8", null)]                                                                   // not a multiple of 4
    [InlineData(" \n ", null)]
    public void AutoPicksTheFirstKindThatFits(string text, string? expected) =>
        Assert.Equal(expected, TextTransforms.Apply("auto", text));

    /// <summary>
    /// Bad input and unknown ids both give null instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("json.beautify", "{\"a\":}")]
    [InlineData("xml.beautify", "<a>")]
    [InlineData("base64.decode", "not base64!")]
    [InlineData("no.such", "text")]
    public void AFailedOrUnknownTransformGivesNull(string id, string text) =>
        Assert.Null(TextTransforms.Apply(id, text));

    /// <summary>
    /// Each line transform keeps a trailing newline only when the input has one. Unique keeps the
    /// order in which lines first appear.
    /// </summary>
    [Theory]
    [InlineData("lines.trim", " b \n a \n", "b\na\n")]
    [InlineData("lines.sort", "b\nA\nc\n", "A\nb\nc\n")]
    [InlineData("lines.unique", "b\na\nb\n", "b\na\n")]
    [InlineData("lines.sortUnique", "b\na\nb\n", "a\nb\n")]
    [InlineData("lines.sort", "b\na", "a\nb")]
    public void LineCommandsKeepATrailingNewline(string id, string text, string expected) =>
        Assert.Equal(expected, TextTransforms.Apply(id, text));

    [Fact]
    public void UrlEncodingFollowsRfc3986()
    {
        // Space becomes %20, not +, and + itself is encoded. Only letters, digits and ~-._ stay as
        // they are, and é becomes its two UTF-8 bytes.
        Assert.Equal("a%20b%2Bc~-._%2A%2F%C3%A9", TextTransforms.Apply("url.encode", "a b+c~-._*/é"));
        Assert.Equal("a b+c~-._*/é", TextTransforms.Apply("url.decode", "a%20b%2Bc~-._%2A%2F%C3%A9"));
    }

    [Fact]
    public void LineEndingsConvertBothWays()
    {
        // Both CRLF and a lone CR become LF, and toCRLF does not double an existing CRLF.
        Assert.Equal("a\nb\nc", TextTransforms.Apply("lines.toLF", "a\r\nb\rc"));
        Assert.Equal("a\r\nb\r\nc", TextTransforms.Apply("lines.toCRLF", "a\r\nb\nc"));
    }

    [Theory]
    [InlineData("\u0001hello world\u0002abc\u0003", "hello world\n")]   // control bytes split runs; short runs drop
    [InlineData("abcdef\r\nghijkl", "abcdef\n\nghijkl\n")]              // CR splits, LF stays in a run
    [InlineData("a-b-c-d-e-f", "")]                                      // under 80% letters, digits, space
    [InlineData("déjà vu, naïve", "")]                                   // multibyte chars count against the ratio
    [InlineData("Hello from Köln today", "Hello from Köln today\n")]
    public void AsciiKeepsLongMostlyWordRuns(string text, string expected) =>
        Assert.Equal(expected, TextTransforms.Apply("ascii", text));
}
