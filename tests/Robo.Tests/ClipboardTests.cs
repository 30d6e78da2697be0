using Xunit;

namespace Robo.Tests;

/// <summary>
/// paste and copy, and the keys buffer: clipboard text is owned by xclip, and what {paste} types
/// is read from an xev window. The typist skips unshifted punctuation it has no key name for, so
/// the texts here use letters and shifted characters.
/// </summary>
[Collection("desktop")]
public class ClipboardTests : IDisposable
{
    readonly User user = new();

    public void Dispose() => user.Dispose();

    [Fact]
    public void PastePrintsTheClipboardWithNoNewlineAdded()
    {
        Tool.OwnClipboard("hello\nworld");
        Assert.Equal((0, "hello\nworld"), user.Robo("paste").Stdout());
        Tool.OwnClipboard("");
        Assert.Equal((0, ""), user.Robo("paste").Stdout());
    }

    [Fact]
    public void CopyTakesStdinAndSetsItWithoutError()
    {
        // Mono's clipboard reaches the X server only from a message loop, which robo has none of,
        // so what can be seen is that the text is taken and set without error, empty text too.
        Assert.Equal((0, "", ""), user.RoboWithInput("new text\n", "copy"));
        Assert.Equal((0, "", ""), user.RoboWithInput("", "copy"));
    }

    [Fact]
    public void GrabThenPasteTypesTheClipboardWithNewlinesAsEnter()
    {
        // A {paste} inside the buffer is not replayed, so the buffer is typed once.
        Tool.OwnClipboard("ab\nCd{paste}");
        using var window = new Window();
        Assert.Equal(0, user.Robo("keys", "{grab}{paste}").Code);
        Assert.Equal("ab\rCd", window.Typed);
    }

    [Fact]
    public void InsertAndTrimChangeTheBuffer()
    {
        Tool.OwnClipboard("key+value");
        using var window = new Window();
        user.Robo("keys", "{grab}{trim before +}{insert before {at}}{insert after {bang}}{paste}{grab}{trim after +}{paste}");
        Assert.Equal("@value!key", window.Typed);
    }

    [Fact]
    public void PutSetsTheClipboardThatALaterGrabReadsBack()
    {
        Tool.OwnClipboard("abc");
        using var window = new Window();
        user.Robo("keys", "{grab}{uppercase}{put}{insert after x}{grab}{paste}");
        Assert.Equal("ABC", window.Typed);
    }

    [Fact]
    public void TransformsChangeTheBufferAndAFailedOneLeavesItAndTheRunGoesOn()
    {
        Tool.OwnClipboard("Hello");
        using var window = new Window();
        var run = user.Robo("keys", "{grab}{rot13}{paste}{json beautify}{paste}");
        Assert.Equal((0, "Error: transform {json beautify} failed or is unknown (id: json.beautify)\n"), run.Stderr());
        Assert.Equal("UryybUryyb", window.Typed);
    }

    [Fact]
    public void TrimAndInsertEdgeCases()
    {
        Tool.OwnClipboard("a+b+c");
        using var window = new Window();
        // The first match counts; a marker not found or an empty "trim before" marker changes
        // nothing; insert text is lowercased; an empty "trim after" marker empties the buffer.
        user.Robo("keys", "{grab}{trim before +}{paste}{trim after z}{trim before }{insert after XY}{paste}{trim after }{paste}{insert before {leftparen}}{paste}");
        Assert.Equal("b+cb+cxy(", window.Typed);
    }
}
