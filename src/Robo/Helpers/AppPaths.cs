/*
 * Supplies the paths of three JSON files kept in a Robo folder under the user's roaming
 * application-data directory.
 */
using System;
using System.IO;

namespace Robo.Helpers;

internal static class AppPaths
{
    private static readonly string _base =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Robo");

    public static string ConfigPath    => EnsureDir(Path.Combine(_base, "config.json"));
    public static string StatePath     => EnsureDir(Path.Combine(_base, "state.json"));
    public static string TransientPath => EnsureDir(Path.Combine(_base, "transient.json"));

    /// <summary>
    /// Creates the parent folder (a no-op if it already exists) and returns the path unchanged, so
    /// every property read leaves the folder in place.
    /// </summary>
    private static string EnsureDir(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }
}
