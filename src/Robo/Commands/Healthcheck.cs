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

        bool ok = KeyMap.Keys.ContainsKey("a");
        if (!ok) { Console.WriteLine("cannotMoveMouse"); Environment.Exit(1); }

        Console.WriteLine("healthy");
    }
}
