/*
 * Declares the Win32 calls and structures that the rest of the tool uses to synthesize keyboard
 * and mouse input, read and move the cursor, query screen metrics, and find, focus, restore and
 * reposition top-level windows. The structs copy the native memory layouts, so they have to keep
 * their field order and types to pass correctly through P/Invoke. Constants are grouped by the
 * call whose flags or indexes they supply.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Robo;

internal static class NativeMethods
{
    /// <summary>
    /// Goes into INPUT.type and tells SendInput which member of the union to read: 0 for mouse, 1
    /// for keyboard.
    /// </summary>
    internal const uint INPUT_MOUSE = 0;
    internal const uint INPUT_KEYBOARD = 1;
    /// <summary>
    /// These are bit flags that get ORed into KEYBDINPUT.dwFlags. With KEYEVENTF_UNICODE the
    /// character travels in wScan as a UTF-16 unit and wVk stays 0. KEYUP marks a release; without
    /// it the event is a press.
    /// </summary>
    internal const uint KEYEVENTF_KEYUP = 0x0002;
    internal const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    internal const uint KEYEVENTF_UNICODE = 0x0004;

    /// <summary>
    /// These give the bounding box of all monitors together. The X/Y origin can be negative when a
    /// monitor sits left of or above the primary one.
    /// </summary>
    internal const int SM_XVIRTUALSCREEN = 76;
    internal const int SM_YVIRTUALSCREEN = 77;
    internal const int SM_CXVIRTUALSCREEN = 78;
    internal const int SM_CYVIRTUALSCREEN = 79;

    /// <summary>
    /// When ABSOLUTE and VIRTUALDESK are combined, dx/dy on the 0–65535 range are normalized across
    /// the whole virtual desktop instead of the primary monitor.
    /// </summary>
    internal const uint MOUSEEVENTF_MOVE = 0x0001;
    internal const uint MOUSEEVENTF_ABSOLUTE = 0x8000;
    internal const uint MOUSEEVENTF_VIRTUALDESK = 0x4000;

    /// <summary>
    /// This attribute returns the visible frame, without the invisible resize borders that
    /// GetWindowRect includes.
    /// </summary>
    internal const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    internal const int SW_MINIMIZE = 6;
    internal const int SW_RESTORE = 9;

    internal const nint HWND_TOP = 0;
    internal const uint SWP_SHOWWINDOW = 0x0040;
    internal const uint SWP_NOZORDER = 0x0004;

    internal static readonly nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);

    /// <summary>
    /// Returns how many events were inserted; 0 means blocked or failed. cbSize must be the
    /// marshalled size of one INPUT. SetLastError lets Marshal.GetLastWin32Error report the cause.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    internal static extern bool SetProcessDpiAwarenessContext(nint value);

    [DllImport("user32.dll")]
    internal static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    internal static extern bool GetCursorPos(out POINT pt);

    [DllImport("user32.dll")]
    internal static extern bool GetPhysicalCursorPos(out POINT pt);

    [DllImport("user32.dll")]
    internal static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    internal static extern bool BringWindowToTop(nint hwnd);

    [DllImport("user32.dll")]
    internal static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    internal static extern bool SetWindowPos(nint hwnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    internal static extern bool ShowWindow(nint hwnd, int nCmdShow);

    [DllImport("user32.dll")]
    internal static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int GetWindowText(nint hwnd, StringBuilder sb, int count);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int GetClassName(nint hwnd, StringBuilder sb, int count);

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentThreadId();

    /// <summary>
    /// Joins the calling thread's input state with another thread's, so focus calls act as though
    /// they came from that thread. Call it again with false to detach.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [DllImport("user32.dll")]
    internal static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    /// <summary>
    /// Returns an HRESULT, where 0 means success. cbAttribute must be the size of RECT.
    /// </summary>
    [DllImport("dwmapi.dll")]
    internal static extern int DwmGetWindowAttribute(nint hwnd, int dwAttribute, out RECT pvAttribute, int cbAttribute);

    /// <summary>
    /// Returning false from the callback stops EnumWindows early.
    /// </summary>
    internal delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    internal struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        /// <summary>
        /// Computed from the edges. For example, Left 100 and Right 400 give a Width of 300.
        /// </summary>
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    internal struct INPUT
    {
        public uint type;
        public InputUnion U;
    }

    /// <summary>
    /// Both members start at offset 0, so the union takes the size of the larger MOUSEINPUT and
    /// type is followed by either view of the same bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct InputUnion
    {
        [FieldOffset(0)] public KEYBDINPUT ki;
        [FieldOffset(0)] public MOUSEINPUT mi;
    }

    internal struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    internal struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    internal struct POINT
    {
        public int X;
        public int Y;
    }
}
