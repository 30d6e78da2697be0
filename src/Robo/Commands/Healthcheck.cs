/*
 * Prints one status word: cannotReadPosition (exit 1) without a readable foreground window
 * rectangle, cannotMoveMouse when KeyMap lacks "a", otherwise healthy.
 */
using Robo.Helpers;

namespace Robo.Commands;

static class Healthcheck
{
    public static void Handle()
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == IntPtr.Zero)
        {
            Console.WriteLine("cannotReadPosition");
            Environment.Exit(1);
        }

        if (!NativeMethods.GetWindowRect(hwnd, out var rect))
        {
            Console.WriteLine("cannotReadPosition");
            Environment.Exit(1);
        }

        if (!KeyMap.Keys.ContainsKey("a")) { Console.WriteLine("cannotMoveMouse"); Environment.Exit(1); }

        Console.WriteLine("healthy");
    }
}
