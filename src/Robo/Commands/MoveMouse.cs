/*
 * Moves the mouse cursor to the center of a target, or to a point 10 pixels in from its top-left
 * corner, where the target is the foreground window or a monitor chosen by number. Handle reads
 * the command arguments and picks the target. The target-specific helpers work out screen
 * coordinates and pass them to WarpMouse. WarpMouse converts those coordinates into the 0–65535
 * absolute range over the virtual desktop and injects a single move event with SendInput.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Robo.Helpers;

namespace Robo.Commands;

internal static class MoveMouse
{
    public static void Handle(string[] args)
    {
        // "home" counts only when it is the last argument, but both "home" and "center" are
        // stripped from every position before the target is chosen, so "center" simply leaves the
        // default centering in effect.
        bool toHome = args.LastOrDefault() == "home";
        var filtered = args.Where(a => a != "home" && a != "center").ToArray();

        switch (filtered.FirstOrDefault())
        {
            // No arguments, or only "home"/"center", fall through to the foreground window.
            case null:
            case "app":
                MoveToActiveWindow(toHome);
                break;
            case "screen":
                // A missing or non-numeric screen number falls back to 0, so "screen abc" behaves
                // like "screen".
                int screenNum = filtered.Length > 1 && int.TryParse(filtered[1], out int n) ? n : 0;
                MoveToScreen(screenNum, toHome);
                break;
            default:
                Console.Error.WriteLine(
                    $"Unknown target: '{filtered[0]}'. Use 'app' or 'screen'.");
                Environment.Exit(1);
                break;
        }
    }

    private static void MoveToActiveWindow(bool toHome)
    {
        IntPtr hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == IntPtr.Zero)
        {
            Console.Error.WriteLine("No foreground window found.");
            return;
        }

        if (!NativeMethods.GetWindowRect(hwnd, out NativeMethods.RECT rect))
        {
            Console.Error.WriteLine("Could not get window rect.");
            return;
        }

        // Integer division truncates, so a window at Left=100 with width 801 centers at x=500.
        int x = toHome ? rect.Left + 10 : rect.Left + rect.Width / 2;
        int y = toHome ? rect.Top + 10 : rect.Top + rect.Height / 2;

        WarpMouse(x, y);
    }

    private static void MoveToScreen(int screenNumber, bool toHome)
    {
        // At least one screen is required, because an empty array makes the wrap-around modulo
        // divide by zero.
        var screens = ScreenHelper.GetOrderedScreens();

        // The index wraps by the screen count, so with 2 screens, screen 3 selects entry 1 and
        // screen -1 entry 1.
        var screen = screens[(screenNumber % screens.Length + screens.Length) % screens.Length];

        // Same inset-or-center rule as the window case, but applied to the monitor's full bounds.
        int x = toHome
            ? screen.Bounds.Left + 10
            : screen.Bounds.Left + screen.Bounds.Width / 2;

        int y = toHome
            ? screen.Bounds.Top + 10
            : screen.Bounds.Top + screen.Bounds.Height / 2;

        WarpMouse(x, y);
    }

    /// <summary>
    /// Move the mouse cursor to absolute screen coordinates using SendInput.
    /// Coordinates are normalized against the virtual desktop bounds.
    /// </summary>
    private static void WarpMouse(int screenX, int screenY)
    {
        int vLeft = NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN);
        int vTop = NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN);
        int vWidth = NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN);
        int vHeight = NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN);

        // With VIRTUALDESK, 0–65535 spans the whole virtual desktop. Adding half the size before
        // dividing rounds to the nearest value, and the long cast keeps offsets above 32768 from
        // overflowing int. Example: vLeft=-1920, vWidth=3840, screenX=0 gives
        // (1920*65535+1920)/3840 = 32768, the midpoint.
        int normX = (int)(((long)(screenX - vLeft) * 65535 + vWidth / 2) / vWidth);
        int normY = (int)(((long)(screenY - vTop) * 65535 + vHeight / 2) / vHeight);

        var input = new NativeMethods.INPUT
        {
            type = NativeMethods.INPUT_MOUSE,
            U = new NativeMethods.InputUnion
            {
                mi = new NativeMethods.MOUSEINPUT
                {
                    dx = normX,
                    dy = normY,
                    dwFlags = NativeMethods.MOUSEEVENTF_MOVE
                            | NativeMethods.MOUSEEVENTF_ABSOLUTE
                            | NativeMethods.MOUSEEVENTF_VIRTUALDESK
                }
            }
        };

        // Diagnostic snapshots
        NativeMethods.GetCursorPos(out var cursorBefore);
        NativeMethods.GetPhysicalCursorPos(out var physBefore);
        uint result = NativeMethods.SendInput(1, new[] { input }, Marshal.SizeOf<NativeMethods.INPUT>());
        // SendInput only queues the event, so the short wait lets the move be applied before the
        // "after" positions are read.
        Thread.Sleep(50);
        NativeMethods.GetCursorPos(out var cursorAfter);
        NativeMethods.GetPhysicalCursorPos(out var physAfter);

        // The snapshots are always taken, but they are printed only in debug mode.
        if (Program.DebugEnabled)
        {       
            Console.Error.WriteLine($"[move-mouse] virtual desktop: left={vLeft} top={vTop} width={vWidth} height={vHeight}");
            Console.Error.WriteLine($"[move-mouse] target screen pos: ({screenX}, {screenY})");
            Console.Error.WriteLine($"[move-mouse] normalized absolute: ({normX}, {normY})");
            Console.Error.WriteLine($"[move-mouse] SendInput returned {result} (0 = failure)");
            if (result == 0)
                Console.Error.WriteLine($"[move-mouse] Win32 error: {Marshal.GetLastWin32Error()}");
            Console.Error.WriteLine($"[move-mouse] cursor before (logical):  ({cursorBefore.X}, {cursorBefore.Y})");
            Console.Error.WriteLine($"[move-mouse] cursor after  (logical):  ({cursorAfter.X}, {cursorAfter.Y})");
            Console.Error.WriteLine($"[move-mouse] cursor before (physical): ({physBefore.X}, {physBefore.Y})");
            Console.Error.WriteLine($"[move-mouse] cursor after  (physical): ({physAfter.X}, {physAfter.Y})");
            Console.Error.WriteLine($"[move-mouse] delta logical:  ({cursorAfter.X - cursorBefore.X}, {cursorAfter.Y - cursorBefore.Y})");
            Console.Error.WriteLine($"[move-mouse] delta physical: ({physAfter.X - physBefore.X}, {physAfter.Y - physBefore.Y})");
        }
    }
}
