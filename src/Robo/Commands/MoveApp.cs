/*
 * Moves, resizes, minimizes or restores the foreground window according to a direction, and
 * remembers state for each app in a store keyed by the app's display name. Handle picks the
 * window, falling back to a tracked minimized window when needed. It reads the window's visible
 * frame, loads or creates a WindowState, and checks whether the window was moved by hand since the
 * last run before dispatching. Left and right walk a step list in WindowState that is built on
 * demand; up cycles through three vertical sizes; down minimizes. The frame that was set is stored
 * as CurrentFrame and the store is saved, so the next call can compare against it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Robo.Helpers;
using Robo.Models;

namespace Robo.Commands;

/// <summary>
/// Moves/resizes a window.
/// </summary>
internal static class MoveApp
{
    /// <summary>
    /// These are flags for SetWindowPos: keep the current z-order, and show the window.
    /// </summary>
    private const uint SWP_NOZORDER   = 0x0004;
    private const uint SWP_SHOWWINDOW = 0x0040;

    /// <summary>
    /// Accepts "left", "right", "up" or "down"; any other value exits with code 1 without saving. A
    /// failure to find a window or read its frame also exits with code 1.
    /// </summary>
    public static void Handle(string direction)
    {
        IntPtr foregroundWindow = NativeMethods.GetForegroundWindow();
        bool restoredFromMinimized = false;

        // Some apps hide the foreground when performing actions.
        // If no foreground window found, or it's iconic, look for a
        // tracked window that is minimized.
        if (foregroundWindow == IntPtr.Zero || NativeMethods.IsIconic(foregroundWindow))
        {
            // Falls back to the first visible minimized window whose app display name matches a
            // stored state key.
            var (trackedWindow, _) = FindMinimizedTrackedWindow();
            // The fallback only finds windows whose display name matches a stored key, so an app
            // that has never been handled before cannot be picked up this way.
            if (trackedWindow == IntPtr.Zero)
            {
                Console.Error.WriteLine("ERROR: No foreground window and no tracked minimized windows");
                Environment.Exit(1);
            }
            foregroundWindow = trackedWindow;
            // This flag makes the restore-and-wait step below run before the frame is measured, so
            // the restored bounds are read instead of the minimized ones.
            restoredFromMinimized = true;

            // For "down" direction, just restore the window and return
            if (direction == "down")
            {
                // On this path, down only restores the window and resets VerticalState to 0 in the
                // stored state. The frame and HorizontalState are left untouched, and nothing is
                // written if there is no stored state or it does not parse.
                NativeMethods.ShowWindow(foregroundWindow, NativeMethods.SW_RESTORE);
                var appName = GetAppDisplayName(foregroundWindow);
                var downStore = Store.Load(AppPaths.StatePath);
                var sKey = StateKey(appName);
                var existing = downStore.GetString(sKey);
                if (existing != null)
                {
                    var downState = WindowState.Deserialize(existing);
                    if (downState != null)
                    {
                        downState.VerticalState = 0;
                        downStore.SetString(sKey, downState.Serialize());
                        downStore.Save(AppPaths.StatePath);
                    }
                }
                return;
            }
        }

        var name = GetAppDisplayName(foregroundWindow);
        var stateKey = StateKey(name);

        if (Program.DebugEnabled)
        {
            Console.Error.WriteLine($"[move-app] App: {name}, direction: {direction}");
            Console.Error.WriteLine($"[move-app] Screens available: {ScreenHelper.GetOrderedScreens().Length}");
            // GetOrderedScreens is called again on each pass; this only happens when debug output
            // is on.
            for (int s = 0; s < ScreenHelper.GetOrderedScreens().Length; s++)
            {
                var sb = ScreenHelper.GetUsableScreenBounds(s);
                Console.Error.WriteLine($"[move-app]   screen[{s}] workArea: {sb.X},{sb.Y} {sb.Width}x{sb.Height}");
            }
        }

        // If restoring from minimized, wait for the window to become fully visible
        if (restoredFromMinimized)
        {
            // This is the same restore used by the down path above, but here the window is then
            // measured and moved.
            NativeMethods.ShowWindow(foregroundWindow, NativeMethods.SW_RESTORE);
            Thread.Sleep(200); // Give apps like MS Teams time to fully render
        }

        // The frame comes from DWM when possible, falling back to the plain window rectangle;
        // Empty means both calls failed.
        var currentFrame = GetWindowFrame(foregroundWindow);
        if (currentFrame == Rectangle.Empty)
        {
            Console.Error.WriteLine("ERROR: Could not get window frame");
            Environment.Exit(1);
        }

        // The screen index of the current frame decides which work area is used for up, and is
        // stored with any frame saved below.
        int currentScreenIndex = ScreenHelper.GetScreenIndexForRect(currentFrame);

        if (Program.DebugEnabled)
            Console.Error.WriteLine($"[move-app] Frame: {currentFrame.X},{currentFrame.Y} {currentFrame.Width}x{currentFrame.Height}, " +
                $"screen: {currentScreenIndex}");

        // Load or create state
        var store = Store.Load(AppPaths.StatePath);
        var existingStateJson = store.GetString(stateKey);

        WindowState state;
        if (existingStateJson != null)
        {
            var loaded = WindowState.Deserialize(existingStateJson);
            if (loaded != null)
            {
                state = loaded;

                if (Program.DebugEnabled)
                {
                    Console.Error.WriteLine($"[move-app] Loaded state - hState={state.HorizontalState}, vState={state.VerticalState}");
                }

                // Check for manual move (user dragged the window with the mouse)
                var expectedFrame = state.CurrentFrame;
                // This is the sum of absolute differences over X, Y, width and height. For
                // example, an X off by 6 and a width off by 5 give 11, which is over 10 and counts
                // as a manual move.
                double diff = Math.Abs(currentFrame.X - expectedFrame.X) +
                              Math.Abs(currentFrame.Y - expectedFrame.Y) +
                              Math.Abs(currentFrame.Width - expectedFrame.Width) +
                              Math.Abs(currentFrame.Height - expectedFrame.Height);

                if (diff > 10)
                {
                    if (direction == "left" || direction == "right")
                    {
                        if (Program.DebugEnabled)
                            Console.Error.WriteLine("DEBUG: Manual move detected — resetting initial frame");
                        // For a horizontal move, the hand-placed frame becomes the new origin of
                        // the cycle: the state goes back to 0 and the steps are cleared so they
                        // are rebuilt below from the new frame.
                        state.InitialFrame = WindowState.WindowFrame.FromRectangle(currentFrame, currentScreenIndex);
                        state.HorizontalState = 0;
                        state.Steps.Clear(); // rebuild steps from new initial
                    }
                    else if (direction == "up" || direction == "down")
                    {
                        // For a vertical move, the initial frame is replaced only by a smaller
                        // one, computed in double. For example, initial 800x600 (480000) against
                        // current 640x480 (307200) is replaced.
                        double currentArea = (double)currentFrame.Width * currentFrame.Height;
                        double initialArea = state.InitialFrame.Width * state.InitialFrame.Height;
                        if (currentArea < initialArea)
                            state.InitialFrame = WindowState.WindowFrame.FromRectangle(currentFrame, currentScreenIndex);
                    }
                }
            }
            else
            {
                // Invalid JSON — start fresh
                if (Program.DebugEnabled)
                    Console.Error.WriteLine("[move-app] Creating new state for app");

                // Stored text that does not deserialize is treated like no state at all, and the
                // key is overwritten when the state is saved.
                var initFrame = WindowState.WindowFrame.FromRectangle(currentFrame, currentScreenIndex);
                state = new WindowState
                {
                    AppName             = name,
                    InitialFrame        = initFrame,
                    CurrentFrame        = initFrame,
                    HorizontalState     = 0,
                    VerticalState       = 0,
                };
            }
        }
        else
        {
            // No state yet — start fresh at Original (no step applied from launch)
            if (Program.DebugEnabled)
                Console.Error.WriteLine("[move-app] Creating new state for app");

            var initFrame = WindowState.WindowFrame.FromRectangle(currentFrame, currentScreenIndex);
            state = new WindowState
            {
                AppName             = name,
                InitialFrame        = initFrame,
                CurrentFrame        = initFrame,
                HorizontalState     = 0,   // Start at Original
                VerticalState       = 0,
            };
        }

        // Load step filters and current screen usable bounds
        var filters = StateFilters.Default;
        // This is the work area of the current screen, used only by HandleUp.
        var screenBounds = ScreenHelper.GetUsableScreenBounds(currentScreenIndex);

        // Build step list lazily (only when horizontal movement is needed)
        if ((direction == "left" || direction == "right") && state.Steps.Count == 0)
        {
            // Steps is empty for a new state or after the manual-move reset above; otherwise the
            // existing list is reused as it is.
            state.BuildStepList(filters);
            if (Program.DebugEnabled)
            {
                Console.Error.WriteLine($"[move-app] Built {state.Steps.Count} steps:");
                for (int i = 0; i < state.Steps.Count; i++)
                {
                    var step = state.Steps[i];
                    // In debug mode, every step's frame is computed here only for logging.
                    var f = step.ComputeFrame(state.InitialFrame, currentFrame, state.SavedLocations);
                    Console.Error.WriteLine($"[move-app]   step[{i}] screen={step.ScreenIndex} type={step.Type} " +
                        $"→ {f.X},{f.Y} {f.Width}x{f.Height}");
                }
            }
        }

        Rectangle newFrame;
        switch (direction)
        {
            case "right":
                newFrame = HandleRight(state, currentFrame, currentScreenIndex);
                break;
            case "left":
                newFrame = HandleLeft(state, currentFrame, currentScreenIndex);
                break;
            case "up":
                newFrame = HandleUp(state, currentFrame, screenBounds);
                break;
            case "down":
                // Down saves the state but skips SetWindowFrame and leaves CurrentFrame as it was.
                HandleDown(state, foregroundWindow);
                SaveState(store, stateKey, state);
                return; // window already handled
            default:
                Console.Error.WriteLine("Invalid direction: " + direction);
                Environment.Exit(1);
                return;
        }

        // SetWindowFrame restores the window first, so this also un-maximizes it.
        SetWindowFrame(foregroundWindow, newFrame);
        // CurrentFrame records the target rather than the measured result. On the next run, a
        // window that settled more than 10 px away in total is treated as moved by hand.
        state.CurrentFrame = WindowState.WindowFrame.FromRectangle(newFrame, ScreenHelper.GetScreenIndexForRect(newFrame));

        if (Program.DebugEnabled)
            Console.Error.WriteLine($"[move-app] Saving state - hState={state.HorizontalState}, vState={state.VerticalState}");

        SaveState(store, stateKey, state);
    }

    // -----------------------------------------------------------------------
    // Horizontal / vertical layout helpers (unified cycle)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Moves forward through the step cycle.
    /// </summary>
    private static Rectangle HandleRight(WindowState state, Rectangle currentFrame,
                                         int currentScreenIndex)
    {
        // If the current frame matches no step, currentFrame is returned; the caller still sets
        // that same frame and saves the state.
        int? idx = state.FindCurrentStepIndex(currentFrame, currentScreenIndex);
        if (Program.DebugEnabled)
            Console.Error.WriteLine($"[move-app] HandleRight: FindCurrentStep → {idx} ({(idx.HasValue ? state.Steps[idx.Value].Type.ToString() : "none")})");
        if (idx == null) return currentFrame; // shouldn't happen; guard

        // Searches forward from the current step for the next enabled step; null also leaves the
        // frame unchanged.
        int? nextIdx = state.FindNextEnabledStep(idx.Value, +1);
        if (Program.DebugEnabled)
            Console.Error.WriteLine($"[move-app] HandleRight: next step → {nextIdx} ({(nextIdx.HasValue ? state.Steps[nextIdx.Value].Type.ToString() : "none")})");
        if (nextIdx == null) return currentFrame;

        var nextStep    = state.Steps[nextIdx.Value];
        // The step's frame is derived from the initial frame, the current frame and any saved
        // locations.
        var newFrame    = nextStep.ComputeFrame(state.InitialFrame, currentFrame, state.SavedLocations);

        if (Program.DebugEnabled)
            Console.Error.WriteLine($"[move-app] HandleRight: computed frame {newFrame.X},{newFrame.Y} {newFrame.Width}x{newFrame.Height}");

        // Update legacy HorizontalState field for serialisation compat
        state.HorizontalState = MapStepToLegacyState(nextStep);

        return newFrame;
    }

    /// <summary>Moves backward through the step cycle (same logic, direction = -1).</summary>
    private static Rectangle HandleLeft(WindowState state, Rectangle currentFrame,
                                        int currentScreenIndex)
    {
        // Mirrors HandleRight: it finds the current step, searches with -1 for the previous
        // enabled step, and returns the frame unchanged if either lookup gives null.
        int? idx = state.FindCurrentStepIndex(currentFrame, currentScreenIndex);
        if (Program.DebugEnabled)
            Console.Error.WriteLine($"[move-app] HandleLeft: FindCurrentStep → {idx} ({(idx.HasValue ? state.Steps[idx.Value].Type.ToString() : "none")})");
        if (idx == null) return currentFrame;

        int? prevIdx = state.FindNextEnabledStep(idx.Value, -1);
        if (Program.DebugEnabled)
            Console.Error.WriteLine($"[move-app] HandleLeft: next step → {prevIdx} ({(prevIdx.HasValue ? state.Steps[prevIdx.Value].Type.ToString() : "none")})");
        if (prevIdx == null) return currentFrame;

        var prevStep = state.Steps[prevIdx.Value];
        var newFrame = prevStep.ComputeFrame(state.InitialFrame, currentFrame, state.SavedLocations);

        if (Program.DebugEnabled)
            Console.Error.WriteLine($"[move-app] HandleLeft: computed frame {newFrame.X},{newFrame.Y} {newFrame.Width}x{newFrame.Height}");

        // Records the legacy state number for the chosen step, for example 3 for AlignLeft or 4 +
        // n for saved location n.
        state.HorizontalState = MapStepToLegacyState(prevStep);

        return newFrame;
    }

    /// <summary>
    /// Each call moves 0 to 1 to 2 and back to 0. State 1 keeps X and width and takes the full
    /// work-area height. State 2 insets the work area by 5 px on each side, so 0,0 1920x1040
    /// becomes 5,5 1910x1030. State 0 returns the stored initial frame.
    /// </summary>
    private static Rectangle HandleUp(WindowState state, Rectangle currentFrame, Rectangle screenBounds)
    {
        // 0: Normal, 1: Full Height, 2: Near Fullscreen (with 5px margin)
        state.VerticalState = (state.VerticalState + 1) % 3;
        if (Program.DebugEnabled)
            Console.Error.WriteLine($"[move-app] Up — verticalState now {state.VerticalState}");

        return state.VerticalState switch
        {
            0 => state.InitialFrame.ToRectangle(),
            1 => new Rectangle(currentFrame.X, screenBounds.Y, currentFrame.Width, screenBounds.Height),
            2 => new Rectangle(screenBounds.X + 5, screenBounds.Y + 5, screenBounds.Width - 10, screenBounds.Height - 10),
            _ => currentFrame
        };
    }

    /// <summary>
    /// Down toggles minimize/restore.
    /// </summary>
    private static void HandleDown(WindowState state, IntPtr hwnd)
    {
        // VerticalState is the same field HandleUp cycles, so after a minimize sets it to 1, the
        // next up moves to state 2.
        if (NativeMethods.IsIconic(hwnd))
        {
            if (Program.DebugEnabled)
                Console.Error.WriteLine("[move-app] Restoring window");
            NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
            state.VerticalState = 0;
            return;
        }

        if (Program.DebugEnabled)
            Console.Error.WriteLine("[move-app] Minimizing window");
        NativeMethods.ShowWindow(hwnd, NativeMethods.SW_MINIMIZE);
        state.VerticalState = 1; // remember we are minimized
    }

    // -----------------------------------------------------------------------
    // Window helpers
    // -----------------------------------------------------------------------

    private static Rectangle GetWindowFrame(IntPtr hwnd)
    {
        // Prefer visible frame via DWM (excludes invisible resize padding)
        var result = NativeMethods.DwmGetWindowAttribute(
            hwnd,
            NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
            out var dwmRect,
            Marshal.SizeOf<NativeMethods.RECT>());

        // Zero is S_OK. The DWM extended frame bounds give the visible window edges, without the
        // invisible resize borders.
        if (result == 0)
        {
            if (Program.DebugEnabled)
                Console.Error.WriteLine($"[move-app] DWM frame: {dwmRect.Left},{dwmRect.Top} {dwmRect.Width}x{dwmRect.Height}");
            return new Rectangle(dwmRect.Left, dwmRect.Top, dwmRect.Width, dwmRect.Height);
        }

        // Fallback to GetWindowRect
        if (!NativeMethods.GetWindowRect(hwnd, out var rect))
            return Rectangle.Empty;

        // The GetWindowRect fallback includes any invisible borders, so frames read this way can
        // differ from DWM frames by a few pixels.
        if (Program.DebugEnabled)
            Console.Error.WriteLine($"[move-app] GetWindowRect fallback: {rect.Left},{rect.Top} {rect.Width}x{rect.Height}");

        return new Rectangle(rect.Left, rect.Top, rect.Width, rect.Height);
    }

    private static void SetWindowFrame(IntPtr hwnd, Rectangle frame)
    {
        // Restoring first takes the window out of a maximized or minimized state, so the position
        // set next is applied to a normal window.
        NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);

        // The rectangle is passed in screen coordinates. In debug mode, the block below reads the
        // frame back so the target and the resulting visible frame can be compared.
        NativeMethods.SetWindowPos(
            hwnd,
            IntPtr.Zero,
            frame.X,
            frame.Y,
            frame.Width,
            frame.Height,
            SWP_NOZORDER | SWP_SHOWWINDOW);

        if (Program.DebugEnabled)
        {
            var actual = GetWindowFrame(hwnd);
            Console.Error.WriteLine($"[move-app] SetWindowPos target: {frame.X},{frame.Y} {frame.Width}x{frame.Height}");
            Console.Error.WriteLine($"[move-app] DWM frame after:    {actual.X},{actual.Y} {actual.Width}x{actual.Height}");
        }
    }

    /// <summary>
    /// Prefers the main module's file description and falls back to the process name. Reading the
    /// main module can throw, for example for a process the caller cannot access, and the inner
    /// catch then falls back to the name. Any other failure yields "Unknown".
    /// </summary>
    internal static string GetAppDisplayName(IntPtr hwnd)
    {
        try
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
            var process = Process.GetProcessById((int)pid);

            // Try to get a friendly name from versioninfo description
            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(process.MainModule!.FileName);
                if (!string.IsNullOrWhiteSpace(versionInfo.FileDescription))
                    return versionInfo.FileDescription;
            }
            catch { }

            return process.ProcessName;
        }
        catch
        {
            return "Unknown";
        }
    }

    /// <summary>Converts an app display name to a safe state store key.</summary>
    private static string StateKey(string appName) =>
        "window_" + appName.Replace(' ', '_');

    /// <summary>
    /// Returns the handle of a minimized window that we're tracking, or IntPtr.Zero.
    /// </summary>
    private static (IntPtr Hwnd, string Name) FindMinimizedTrackedWindow()
    {
        // Turns stored keys back into lowercase names, so "window_Microsoft_Teams" becomes
        // "microsoft teams". Because underscores and spaces both become spaces, a name that really
        // contained underscores still matches.
        var store = Store.Load(AppPaths.StatePath);
        var trackedKeys = new System.Collections.Generic.HashSet<string>(
            store.Keys
                .Where(k => k.StartsWith("window_"))
                .Select(k => k[7..].Replace('_', ' ').ToLowerInvariant()) // strip "window_", restore spaces, normalise
        );

        IntPtr found = IntPtr.Zero;
        string foundName = "";

        // Returning false from the callback stops the enumeration, so the first matching window in
        // enumeration order wins.
        NativeMethods.EnumWindows(delegate (IntPtr hwnd, IntPtr _)
        {
            // Only windows that are both minimized and visible are considered.
            if (!NativeMethods.IsIconic(hwnd) || !NativeMethods.IsWindowVisible(hwnd))
                return true;

            try
            {
                NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
                var process = Process.GetProcessById((int)pid);
                // The keys were built from the display name, so it is normalised the same way.
                string name = GetAppDisplayName(hwnd).Replace('_', ' ').ToLowerInvariant();

                if (trackedKeys.Contains(name))
                {
                    found = hwnd;
                    // The name returned is the process name, not the display name that was
                    // matched; Handle discards it.
                    foundName = process.ProcessName;
                    return false;
                }
            }
            catch { }

            return true;
        }, IntPtr.Zero);

        return (found, foundName);
    }

    // -----------------------------------------------------------------------
    // Legacy compat helpers
    // -----------------------------------------------------------------------

    /// <summary>
    /// Maps a WindowStep back to the legacy horizontalState integer for serialisation.
    /// Original=0, FullWidth=1, AlignRight=2, AlignLeft=3, Saved[n]=4+n.
    /// </summary>
    private static int MapStepToLegacyState(WindowState.WindowStep step) => step.Type switch
    {
        WindowState.WindowStep.StepType.Original     => 0,
        WindowState.WindowStep.StepType.FullWidth    => 1,
        WindowState.WindowStep.StepType.AlignRight   => 2,
        WindowState.WindowStep.StepType.AlignLeft    => 3,
        WindowState.WindowStep.StepType.Saved        => 4 + (step.SavedIndex ?? 0),
        _                                            => 0,
    };

    /// <summary>
    /// The whole store is written back to the state path, including the keys of other apps loaded
    /// with it.
    /// </summary>
    private static void SaveState(Store store, string key, WindowState state)
    {
        store.SetString(key, state.Serialize());
        store.Save(AppPaths.StatePath);
    }
}
