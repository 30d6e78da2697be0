/*
 * Pipes text between clipboard and console: paste writes clipboard text without a newline, copy
 * stores all of stdin.
 */
using Robo.Helpers;

namespace Robo.Commands;

static class Clipboard
{
    public static void HandlePaste(string[] args)
    {
        string text = ClipboardHelper.GetText();
        if (!string.IsNullOrEmpty(text))
            Console.Write(text);
    }

    public static void HandleCopy(string[] args)
    {
        string text = Console.In.ReadToEnd();
        ClipboardHelper.SetText(text);
    }
}
