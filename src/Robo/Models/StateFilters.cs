/*
 * Holds per-screen toggles for the built-in window positions, set separately for the primary
 * screen and for every other screen. All toggles start enabled and are fixed after construction.
 * Default is one shared instance with everything enabled.
 */
namespace Robo.Models;

internal class StateFilters
{
    public bool FullWidthOnPrimary { get; init; } = true;
    public bool FullWidthOnSecondary { get; init; } = true;
    public bool AlignRightOnPrimary { get; init; } = true;
    public bool AlignRightOnSecondary { get; init; } = true;
    public bool AlignLeftOnPrimary { get; init; } = true;
    public bool AlignLeftOnSecondary { get; init; } = true;

    public bool FullWidthOnScreen(bool primary) => primary ? FullWidthOnPrimary : FullWidthOnSecondary;
    public bool AlignRightOnScreen(bool primary) => primary ? AlignRightOnPrimary : AlignRightOnSecondary;
    public bool AlignLeftOnScreen(bool primary) => primary ? AlignLeftOnPrimary : AlignLeftOnSecondary;

    public static StateFilters Default { get; } = new();
}
