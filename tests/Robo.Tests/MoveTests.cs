/*
 * Runs move-mouse and move-app against a test desktop and reads the mouse position and window
 * frames back to check them. move-app keeps a per-window cycle of steps in the user's state.json,
 * so tests either build on earlier calls or write that state beforehand with StoreXevState. Each
 * test starts with a fresh user and a focused test window, and both are disposed afterwards,
 * window first.
 */
using System.Drawing;
using System.Text.Json;
using Xunit;

namespace Robo.Tests;

/// <summary>
/// move-mouse and move-app on the 1280x800 test desktop, with an xev window of 300x200 at 50,60
/// (border 0), whose app name is "xev".
/// </summary>
[Collection("desktop")]
public class MoveTests : IDisposable
{
    readonly User user = new();
    /// <summary>
    /// The window is created with each test, so every test starts with it focused at its original
    /// frame.
    /// </summary>
    readonly Window window = new();

    public void Dispose()
    {
        window.Dispose();
        user.Dispose();
    }

    (int Code, string Out, string Err) Robo(params string[] args) => user.Robo(args);

    /// <summary>Writes state.json as robo keeps it, with the given state as the xev window's.</summary>
    void StoreXevState(object state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(user.StatePath)!);
        // The window's state is itself a JSON string stored inside values.window_xev, so it is
        // serialized twice.
        File.WriteAllText(user.StatePath, JsonSerializer.Serialize(new { values = new { window_xev = JsonSerializer.Serialize(state) } }));
    }

    [Fact]
    public void MoveMouseGoesToTheFocusedWindowsCentreOrHomePoint()
    {
        Robo("move-mouse");
        // The centre is 50 + 300/2 = 200 and 60 + 200/2 = 160.
        Assert.Equal(new Point(200, 160), Desktop.Mouse());
        Robo("move-mouse", "app", "home");
        // The home point lies 10 px inside the window's top-left corner, 50,60.
        Assert.Equal(new Point(60, 70), Desktop.Mouse());
    }

    [Fact]
    public void MoveMouseGoesToAScreenWhoseIndexWrapsAndFallsBackToZero()
    {
        Robo("move-mouse", "screen", "0", "home");
        // On a screen, home is also 10 px in from the top-left corner.
        Assert.Equal(new Point(10, 10), Desktop.Mouse());
        // On this one-screen desktop, index 3 wraps to screen 0, whose centre is 640,400.
        Robo("move-mouse", "screen", "3");
        Assert.Equal(new Point(640, 400), Desktop.Mouse());
        Robo("move-mouse", "screen", "x", "home");
        Assert.Equal(new Point(10, 10), Desktop.Mouse());

        var debug = Robo("--debug", "move-mouse", "screen", "0", "center");
        Assert.Equal(0, debug.Code);
        // 640 of 1280 px maps to 32768, half of the 0 to 65535 range that SendInput uses for
        // absolute coordinates.
        Assert.Contains("[move-mouse] normalized absolute: (32768, 32768)", debug.Err);
        Assert.Contains("[move-mouse] SendInput returned 1 (0 = failure)", debug.Err);
        Assert.Contains("[move-mouse] cursor after  (logical):  (640, 400)", debug.Err);
    }

    [Fact]
    public void MoveAppStepsRightAndLeftThroughTheCycleAndKeepsItsState()
    {
        Robo("move-app", "right");
        // Centred is (1280 - 300) / 2 = 490 and (800 - 200) / 2 = 300.
        Assert.Equal(new Rectangle(490, 300, 300, 200), window.Frame); // original size, centred
        Robo("move-app", "right");
        Assert.Equal(new Rectangle(0, 300, 1280, 200), window.Frame); // full width
        Robo("move-app", "right");
        // Aligned right is 1280 - 300 = 980.
        Assert.Equal(new Rectangle(980, 300, 300, 200), window.Frame); // aligned right
        // The cycle position is saved between runs under the window's key.
        Assert.Contains("\"window_xev\"", File.ReadAllText(user.StatePath));
        Robo("move-app", "left");
        // Left from aligned right steps back to full width, not to the start.
        Assert.Equal(new Rectangle(0, 300, 1280, 200), window.Frame);
    }

    [Fact]
    public void MoveAppKeepsEverySavedLocationAmongItsOwnScreensSteps()
    {
        using var desktop = Desktop.TwoScreens();
        using var onTwoScreens = new Window("300x200+450+100");
        // Nine saved locations on the first screen, 50 px apart; the window stands on the eighth.
        var saved = Enumerable.Range(0, 9).Select(j => new { frame = new { x = 100 + 50 * j, y = 100, width = 300, height = 200, screenIndex = 0 } });
        var frame = new { x = 450, y = 100, width = 300, height = 200, screenIndex = 0 };
        var state = new { appName = "xev", initialFrame = frame, currentFrame = frame, savedLocations = saved };
        StoreXevState(state);
        Robo("move-app", "right");
        // Right goes to the ninth saved location, at x = 500, so none of the nine was dropped from
        // the steps.
        Assert.Equal(new Rectangle(500, 100, 300, 200), onTwoScreens.Frame);
    }

    [Fact]
    public void MoveAppCycleWrapsBothWays()
    {
        Robo("move-app", "left");
        // Left from the start wraps to the last built-in step, aligned right, at 1280 - 300 = 980.
        Assert.Equal(new Rectangle(980, 60, 300, 200), window.Frame);
        Robo("move-app", "right");
        // Right from aligned right wraps to aligned left, at x = 0.
        Assert.Equal(new Rectangle(0, 60, 300, 200), window.Frame);
    }

    [Fact]
    public void MoveAppRestartsTheCycleFromAWindowMovedByHand()
    {
        Robo("move-app", "right");
        window.MoveResize(700, 100, 400, 300);
        // The new initial frame is 400x300, so the step after "aligned right" keeps that size.
        Robo("move-app", "right");
        // The window lands at x = 0 and keeps the y of 100 it was given by hand.
        Assert.Equal(new Rectangle(0, 100, 400, 300), window.Frame);
    }

    [Fact]
    public void MoveAppUpGoesFullHeightThenNearFullScreenThenBackToTheInitialFrame()
    {
        Robo("move-app", "up");
        // Full height keeps the window's x and width.
        Assert.Equal(new Rectangle(50, 0, 300, 800), window.Frame);
        Robo("move-app", "up");
        // Near full screen leaves a 5 px margin: 1280 - 10 = 1270 and 800 - 10 = 790.
        Assert.Equal(new Rectangle(5, 5, 1270, 790), window.Frame);
        Robo("move-app", "up");
        Assert.Equal(new Rectangle(50, 60, 300, 200), window.Frame);
    }

    [Fact]
    public void MoveAppDownMinimizesTheFocusedWindowAndRestoresItWhenNothingHasFocus()
    {
        Assert.Equal(0, Robo("move-app", "down").Code);
        Assert.False(window.Mapped);
        // The window is iconified rather than withdrawn, so WM_STATE reports Iconic.
        Assert.Contains("Iconic", Tool.Run("xprop", $"-id {window.Id} WM_STATE"));

        // Nothing has focus now, so down restores the window robo minimized and tracked.
        Assert.Equal(0, Robo("move-app", "down").Code);
        Assert.True(window.Mapped);
        // Healthcheck passes again, which shows the restored window has focus.
        Assert.Equal((0, "healthy\n"), Robo("healthcheck").Stdout());
    }

    [Fact]
    public void MoveAppRestoresATrackedMinimizedWindowThenMovesIt()
    {
        Robo("move-app", "down");
        // Right restores the minimized window first, then takes its first step, centred.
        Robo("move-app", "right");
        Assert.True(window.Mapped);
        Assert.Equal(new Rectangle(490, 300, 300, 200), window.Frame);
    }

    [Fact]
    public void MoveAppImportsALegacyHomeFrameAsASavedLocation()
    {
        var frame = new { x = 50, y = 60, width = 300, height = 200, screenIndex = 0 };
        // homeFrame is the legacy field that move-app turns into a saved location.
        var state = new { appName = "xev", initialFrame = frame, currentFrame = frame, homeFrame = new { x = 100, y = 150, width = 300, height = 200, screenIndex = 0 } };
        StoreXevState(state);
        // From "aligned left" (the nearest step), left wraps to the last step: the saved location.
        Robo("move-app", "left");
        Assert.Equal(new Rectangle(100, 150, 300, 200), window.Frame);
    }

    [Fact]
    public void MoveErrorsExitOne()
    {
        Assert.Equal((1, "Usage: robo move-app <left|right|up|down>\n"), Robo("move-app").Stderr());
        Assert.Equal((1, "Invalid direction: sideways\n"), Robo("move-app", "sideways").Stderr());
        Assert.Equal((1, "Unknown target: 'desk'. Use 'app' or 'screen'.\n"), Robo("move-mouse", "desk").Stderr());

        // Closing the window leaves no foreground window and nothing minimized to restore.
        window.Dispose();
        Assert.Equal((1, "ERROR: No foreground window and no tracked minimized windows\n"), Robo("move-app", "right").Stderr());
    }
}
