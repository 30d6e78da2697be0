/*
 * Holds one window's saved placement, serialized to compact JSON, and derives a cycle of target
 * positions from it. BuildStepList turns the current monitor layout and the filters into an
 * ordered Steps list. Steps is not serialized, so after Deserialize it stays empty until
 * BuildStepList runs. FindCurrentStepIndex picks the step whose computed rectangle lies nearest
 * the live window, and FindNextEnabledStep moves around the cycle with wraparound. ComputeFrame
 * yields a step's rectangle, with screen indexes meaning positions in ScreenHelper's primary-first
 * order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Robo.Helpers;

namespace Robo.Models;

internal class WindowState
{
    [JsonPropertyName("appName")]    public string AppName { get; set; } = "";
    [JsonPropertyName("initialFrame")] public WindowFrame InitialFrame { get; set; } = new();
    [JsonPropertyName("currentFrame")] public WindowFrame CurrentFrame { get; set; } = new();
    [JsonPropertyName("savedLocations")] public List<SavedLocation> SavedLocations { get; set; } = new();
    [JsonPropertyName("horizontalState")] public int HorizontalState { get; set; }
    [JsonPropertyName("verticalState")]   public int VerticalState { get; set; }

    [JsonIgnore]
    public List<WindowStep> Steps { get; private set; } = new();

    // ---- Frame ----
    internal class WindowFrame
    {
        [JsonPropertyName("x")]           public double X { get; set; }
        [JsonPropertyName("y")]           public double Y { get; set; }
        [JsonPropertyName("width")]       public double Width { get; set; }
        [JsonPropertyName("height")]      public double Height { get; set; }
        [JsonPropertyName("screenIndex")] public int ScreenIndex { get; set; }

        /// <summary>
        /// Casting truncates toward zero, so a stored X of 10.9 becomes 10.
        /// </summary>
        public Rectangle ToRectangle() => new((int)X, (int)Y, (int)Width, (int)Height);

        public static WindowFrame FromRectangle(Rectangle r, int screenIndex) => new()
        {
            X = r.X, Y = r.Y, Width = r.Width, Height = r.Height, ScreenIndex = screenIndex
        };
    }

    internal class SavedLocation
    {
        [JsonPropertyName("frame")]        public WindowFrame Frame { get; set; } = new();
        [JsonPropertyName("screenSpecific")] public bool ScreenSpecific { get; set; } = true;
    }

    // ---- Built-in positions ----
    internal class WindowStep
    {
        public enum StepType { Original, FullWidth, AlignRight, AlignLeft, Saved }

        public StepType Type { get; init; }
        /// <summary>
        /// Set only for Saved steps, where it indexes SavedLocations.
        /// </summary>
        public int? SavedIndex { get; init; }
        /// <summary>
        /// An out-of-range value resolves to the primary screen's working area.
        /// </summary>
        public int ScreenIndex { get; init; }
        public int SortOrder { get; init; }

        /// <summary>
        /// All geometry uses working areas. The current screen is the one holding the current
        /// frame's top-left corner.
        /// </summary>
        public Rectangle ComputeFrame(WindowFrame initialFrame, Rectangle currentFrame, List<SavedLocation> savedLocations)
        {
            var screenBounds = ScreenHelper.GetUsableScreenBounds(ScreenIndex);
            var curScreenIdx = ScreenHelper.GetScreenIndex(currentFrame.Location);
            var curScreen = ScreenHelper.GetUsableScreenBounds(curScreenIdx);
            var origScreen = ScreenHelper.GetUsableScreenBounds(initialFrame.ScreenIndex);
            bool isSwitching = ScreenIndex != curScreenIdx;

            // Scale dimensions proportionally to the original screen
            double Scaled() => initialFrame.Width / origScreen.Width * screenBounds.Width;
            // Like Scaled, this keeps the initial size as the same fraction of the working area,
            // so 800 of a 1600-wide origin becomes 960 on a 1920-wide target.
            double ScaledH() => initialFrame.Height / origScreen.Height * screenBounds.Height;

            // Map Y proportionally only when switching screens
            (int y, int h) YMap()
            {
                // Keeps the top offset and height as fractions of the current screen. Y 200 and
                // height 500 on a screen at Y 0 that is 1000 tall become Y 280 and height 700 on a
                // target at Y 0 that is 1400 tall.
                if (isSwitching)
                {
                    double c = (double)(currentFrame.Y - curScreen.Y) / curScreen.Height;
                    double r = (double)currentFrame.Height / curScreen.Height;
                    return ((int)(screenBounds.Y + c * screenBounds.Height), (int)(r * screenBounds.Height));
                }
                // On the same screen the current vertical placement is kept exactly.
                return (currentFrame.Y, currentFrame.Height);
            }

            switch (Type)
            {
                case StepType.Original: {
                    int w = (int)Scaled(), h = (int)ScaledH();
                    // Centers the scaled size, so a width of 960 in a 1920-wide area at X 0 gives
                    // x 480.
                    int x = screenBounds.X + (screenBounds.Width - w) / 2;
                    int y = screenBounds.Y + (screenBounds.Height - h) / 2;
                    return new Rectangle(x, y, w, h);
                }
                case StepType.FullWidth: {
                    var (y, h) = YMap();
                    return new Rectangle(screenBounds.X, y, screenBounds.Width, h);
                }
                case StepType.AlignRight: {
                    int w = (int)Scaled();
                    var (y, h) = YMap();
                    return new Rectangle(screenBounds.Right - w, y, w, h);
                }
                case StepType.AlignLeft: {
                    int w = (int)Scaled(), h0 = (int)ScaledH();
                    var (y, h) = YMap();
                    // A mapped height of zero falls back to the scaled initial height.
                    return new Rectangle(screenBounds.X, y, w, h == 0 ? h0 : h);
                }
                case StepType.Saved:
                    // A saved frame is returned as stored, without scaling to the step's screen.
                    // An index past the list leaves the window where it is.
                    if (SavedIndex.HasValue && SavedIndex.Value < savedLocations.Count)
                        return savedLocations[SavedIndex.Value].Frame.ToRectangle();
                    return currentFrame;
                default:
                    return currentFrame;
            }
        }
    }

    /// Build the ordered list of steps for this window's current screen and filters.
    public void BuildStepList(StateFilters filters)
    {
        var steps = new List<WindowStep>();
        var screens = ScreenHelper.GetOrderedScreens();

        for (int i = 0; i < screens.Length; i++)
        {
            // Index 0 is the primary screen because GetOrderedScreens puts it first.
            bool primary = i == 0;
            // Screen i uses sort keys from i*(10 + saved count), so steps group by screen in the
            // order left, original, full width, right, then saved, and no saved key reaches the
            // next screen's range.
            int base_ = i * (10 + SavedLocations.Count);

            if (filters.AlignLeftOnScreen(primary))
                steps.Add(new() { Type = WindowStep.StepType.AlignLeft, ScreenIndex = i, SortOrder = base_ });

            // Original ignores the filters, so every screen has at least one step.
            steps.Add(new() { Type = WindowStep.StepType.Original, ScreenIndex = i, SortOrder = base_ + 1 });

            if (filters.FullWidthOnScreen(primary))
                steps.Add(new() { Type = WindowStep.StepType.FullWidth, ScreenIndex = i, SortOrder = base_ + 2 });

            if (filters.AlignRightOnScreen(primary))
                steps.Add(new() { Type = WindowStep.StepType.AlignRight, ScreenIndex = i, SortOrder = base_ + 3 });

            for (int j = 0; j < SavedLocations.Count; j++)
            {
                // A saved location whose screen index matches no current screen gets no step. With
                // two saved locations, screen 0 uses keys 0 to 5 and screen 1 starts at 12.
                if (SavedLocations[j].Frame.ScreenIndex == i)
                    steps.Add(new() { Type = WindowStep.StepType.Saved, SavedIndex = j, ScreenIndex = i, SortOrder = base_ + 4 + j });
            }
        }

        Steps = steps.OrderBy(s => s.SortOrder).ToList();
    }

    /// Find which step index best matches the current window frame on the given screen.
    public int? FindCurrentStepIndex(Rectangle currentFrame, int currentScreenIndex)
    {
        if (Steps.Count == 0) return null;
        int? bestIndex = null;
        double bestScore = double.MaxValue;

        for (int i = 0; i < Steps.Count; i++)
        {
            var s = Steps[i];
            // Because the live frame is passed in, same-screen FullWidth and AlignRight reuse its
            // Y and height, so only X and width tell them apart.
            var expected = s.ComputeFrame(InitialFrame, currentFrame, SavedLocations);
            double posDiff = Math.Abs(expected.X - currentFrame.X) + Math.Abs(expected.Y - currentFrame.Y)
                           + Math.Abs(expected.Width - currentFrame.Width) + Math.Abs(expected.Height - currentFrame.Height);
            // The score sums the absolute differences of X, Y, width and height. A step on another
            // screen adds 1000, so a same-screen step wins unless it is more than 1000 pixels
            // further off.
            double screenBonus = s.ScreenIndex == currentScreenIndex ? 0 : 1000;
            double score = posDiff + screenBonus;
            // The strict comparison keeps the earliest step, which has the lowest sort key, on a
            // tie.
            if (score < bestScore) { bestScore = score; bestIndex = i; }
        }

        return bestIndex;
    }

    /// Find next/previous enabled step index, wrapping around. Returns null if no steps.
    public int? FindNextEnabledStep(int from, int direction)
    {
        if (Steps.Count == 0) return null;
        int count = Steps.Count;
        // The double modulo keeps negative moves in range. With 5 steps, from 0 in direction -1
        // gives (-1 % 5 + 5) % 5 = 4, and from 4 in direction +1 wraps to 0.
        return ((from + direction) % count + count) % count;
    }

    // ---- JSON ----
    public static WindowState? Deserialize(string json)
    {
        // Malformed JSON or mismatched types return null instead of throwing.
        try
        {
            // The raw document gives access to properties that WindowState does not declare.
            using var doc = JsonDocument.Parse(json);
            var state = JsonSerializer.Deserialize<WindowState>(json, _opts);
            // Backward compat: import legacy homeFrame
            if (state != null && state.SavedLocations.Count == 0)
            {
                // This is consulted only when savedLocations is absent or empty. The homeFrame
                // then becomes a single screen-specific saved location.
                if (doc.RootElement.TryGetProperty("homeFrame", out var hf))
                {
                    var frame = JsonSerializer.Deserialize<WindowFrame>(hf.GetRawText(), _opts);
                    if (frame != null)
                        state.SavedLocations.Add(new SavedLocation { Frame = frame, ScreenSpecific = true });
                }
            }
            return state;
        }
        catch { return null; }
    }

    /// <summary>
    /// Output is compact, and Steps is left out by JsonIgnore.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(this, _opts);

    private static readonly JsonSerializerOptions _opts = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
