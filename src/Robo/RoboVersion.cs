/*
 * Holds the version parts and builds the dotted version string and the banner that version and
 * usage print.
 */
namespace Robo;

internal static class RoboVersion
{
    public const int Major = 0;
    public const int Minor = 1;
    public const int Patch = 1;
    public const int Build = 125;
    public const string BuildDate = "2026-02-04";

    /// <summary>
    /// For example, 0, 1, 1 and 125 become 0.1.1.125.
    /// </summary>
    public static string Version => $"{Major}.{Minor}.{Patch}.{Build}";
    public static string Full => $"robo v{Version} (Windows, built {BuildDate})";
}
