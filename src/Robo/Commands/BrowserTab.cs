/*
 * Brings a running browser window to the front and presses Ctrl+Tab until the window title
 * contains one of the given patterns. If no tab matches, it opens the URL in a new tab. Handle
 * picks a process name and tab limit, and SwitchByCtrlTabCycling does the switching through
 * ForceForeground, the title checks and finally Ctrl+T with TypeString. With no running process or
 * no main window, the URL goes to the shell, which opens it in the default handler rather than the
 * named browser.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Robo.Commands;

static class BrowserTab
{
    public static void Handle(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("Usage: robo browser-tab <browser> <urlPattern> <titlePattern> <url>");
            Environment.Exit(1);
        }

        string browser = args[0].Trim();
        // urlPattern not used on Windows — we check the window title instead
        string titlePattern = args[2];
        string url = args[3];

        if (string.IsNullOrWhiteSpace(browser))
        {
            Console.Error.WriteLine("Error: browser name cannot be empty");
            Environment.Exit(2);
        }

        string norm = browser.ToLowerInvariant();
        // Alternatives are separated by ||, so "Inbox||Mail" matches a title containing either
        // word.
        string[] patterns = titlePattern.Split("||");

        // Safari and Orion are macOS/not available on Windows
        if (norm is "safari" or "orion" or "orion rc")
        {
            Console.Error.WriteLine($"Error: '{browser}' is not available on Windows.");
            Environment.Exit(1);
        }

        // Any name starting with fire maps to firefox with 30 tabs. Other names map to msedge if
        // they contain edge, and to chrome otherwise, with 50 tabs.
        if (norm.StartsWith("fire"))
        {
            SwitchByCtrlTabCycling("firefox", patterns, url, maxTabs: 30);
        }
        else
        {
            // Chrome / Edge / other Chromium-based
            string procName = norm.Contains("edge") ? "msedge" : "chrome";
            SwitchByCtrlTabCycling(procName, patterns, url, maxTabs: 50);
        }
    }

    private static void SwitchByCtrlTabCycling(string processName, string[] titlePatterns, string targetUrl, int maxTabs = 50)
    {
        var procs = Process.GetProcessesByName(processName);
        if (procs.Length == 0)
        {
            OpenUrl(targetUrl);
            return;
        }

        // Only the first process's main window is searched.
        var hwnd = procs[0].MainWindowHandle;
        if (hwnd == IntPtr.Zero)
        {
            OpenUrl(targetUrl);
            return;
        }

        ForceForeground(hwnd);
        // The pause lets the focus change take effect before the title is read and keys are sent.
        Thread.Sleep(150);

        var sb = new StringBuilder(512);
        NativeMethods.GetWindowText(hwnd, sb, sb.Capacity);
        if (TitleMatchesAny(sb.ToString(), titlePatterns))
        {
            if (Program.DebugEnabled)
                Console.Error.WriteLine("DEBUG: Current tab already matches");
            return; // already on matching tab
        }

        // Ctrl+Tab wraps around, so a window with fewer tabs than maxTabs is revisited until the
        // limit is reached.
        for (int i = 0; i < maxTabs; i++)
        {
            // Ctrl+Tab: cycle to next tab
            Keys.SendKey(Keys.VK_TAB, shift: false, ctrl: true);
            Thread.Sleep(80);

            sb.Clear();
            NativeMethods.GetWindowText(hwnd, sb, sb.Capacity);

            if (Program.DebugEnabled)
                Console.Error.WriteLine($"DEBUG: Tab {i + 1} title: {sb}");

            if (TitleMatchesAny(sb.ToString(), titlePatterns))
            {
                if (Program.DebugEnabled)
                    Console.Error.WriteLine($"DEBUG: Matched on tab {i + 1}");
                return;
            }
        }

        // Not found — open in new tab
        if (Program.DebugEnabled)
            Console.Error.WriteLine("DEBUG: No match — opening URL in new tab");

        Keys.SendKey(Keys.VK_T, shift: false, ctrl: true); // Ctrl+T new tab
        // The pause gives the new tab time to open before the URL is typed and submitted with
        // Enter.
        Thread.Sleep(300);
        TypeString(targetUrl);
        Keys.SendKey(Keys.VK_ENTER);
    }

    private static bool TitleMatchesAny(string title, string[] patterns)
    {
        // An empty or blank segment would match every title, so it matches none.
        return patterns.Any(p => !string.IsNullOrWhiteSpace(p) && title.Contains(p.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Could not open URL: {ex.Message}");
        }
    }

    private static void ForceForeground(IntPtr hwnd)
    {
        // Windows limits SetForegroundWindow for background processes. Attaching this thread's
        // input to the foreground window's thread lets the call take effect, and the attachment is
        // undone afterwards.
        uint foreThread = NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out _);
        uint appThread = NativeMethods.GetCurrentThreadId();
        bool attached = false;
        if (foreThread != appThread)
        {
            NativeMethods.AttachThreadInput(appThread, foreThread, true);
            attached = true;
        }
        NativeMethods.BringWindowToTop(hwnd);
        NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
        NativeMethods.SetForegroundWindow(hwnd);
        if (attached) NativeMethods.AttachThreadInput(appThread, foreThread, false);
    }

    private static void TypeString(string text)
    {
        foreach (char c in text)
        {
            var input = new NativeMethods.INPUT { type = NativeMethods.INPUT_KEYBOARD };
            // With KEYEVENTF_UNICODE and no virtual key, each UTF-16 code unit is sent as a
            // character regardless of keyboard layout. A surrogate pair goes out as two units.
            input.U = new NativeMethods.InputUnion { ki = new NativeMethods.KEYBDINPUT { wVk = 0, wScan = c, dwFlags = NativeMethods.KEYEVENTF_UNICODE } };

            var up = input;
            up.U.ki.dwFlags |= NativeMethods.KEYEVENTF_KEYUP;

            // A key-down and then a key-up are sent for every character.
            NativeMethods.SendInput(1, new[] { input }, Marshal.SizeOf<NativeMethods.INPUT>());
            NativeMethods.SendInput(1, new[] { up }, Marshal.SizeOf<NativeMethods.INPUT>());
        }
    }
}
