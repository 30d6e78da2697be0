/*
 * Implements the browser-default subcommands. list and set read browsers from the machine-wide
 * StartMenuInternet registry key, and current and toggle read the per-user https and http
 * UserChoice ProgIds. Results go to stdout as JSON and errors go to stderr with a nonzero exit
 * code. set and toggle do not write the registry: they print the chosen browser and open the
 * default-apps Settings page.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Text.Json;

namespace Robo.Commands;

static class BrowserDefault
{
    /// <summary>
    /// ProgId is reported as bundleID, and ExePath is the trimmed open command. toggle may build
    /// one with an empty ExePath.
    /// </summary>
    internal record BrowserCandidate(string Name, string ProgId, string ExePath);

    public static void Handle(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: robo browser-default <list|current|set|toggle>");
            Environment.Exit(1);
        }

        switch (args[0])
        {
            case "list":
                HandleList();
                break;
            case "current":
                HandleCurrent();
                break;
            case "set":
                // The subcommand word is dropped so each sub-handler sees only its own arguments.
                HandleSet(args.Skip(1).ToArray());
                break;
            case "toggle":
                HandleToggle(args.Skip(1).ToArray());
                break;
            default:
                Console.Error.WriteLine($"Unknown browser-default subcommand: {args[0]}");
                Environment.Exit(1);
                break;
        }
    }

    private static void HandleList()
    {
        var candidates = GetBrowserCandidates();
        if (candidates.Count == 0)
        {
            Console.Error.WriteLine("No browsers found in registry.");
            Environment.Exit(2);
        }

        // index is the zero-based position in the name-sorted list, which is the number set
        // accepts. It stays valid only while the registry entries are unchanged between calls.
        var menu = candidates.Select((b, i) => new { index = i, name = b.Name, bundleID = b.ProgId, path = b.ExePath });
        Console.WriteLine(JsonSerializer.Serialize(menu, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void HandleCurrent()
    {
        var (httpsProgId, httpProgId) = GetCurrentDefaultProgIds();
        Console.WriteLine(JsonSerializer.Serialize(new { http = httpProgId, https = httpsProgId },
            new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void HandleSet(string[] rest)
    {
        var candidates = GetBrowserCandidates();
        BrowserCandidate? target = null;

        if (rest.Length >= 2 && rest[0] == "--bundle")
        {
            // The ProgId match ignores case. An unmatched --bundle exits with code 3 and does not
            // fall back to an index.
            target = candidates.FirstOrDefault(b => b.ProgId.Equals(rest[1], StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                Console.Error.WriteLine($"ProgId not found: {rest[1]}");
                Environment.Exit(3);
            }
        }
        else if (rest.Length >= 1 && int.TryParse(rest[0], out int idx) && idx >= 0 && idx < candidates.Count)
        {
            target = candidates[idx];
        }
        else
        {
            // A non-numeric or out-of-range index, such as 5 with three candidates, reaches this
            // usage error.
            Console.Error.WriteLine("Usage: robo browser-default set <index> OR set --bundle <progId>");
            Environment.Exit(1);
        }

        // The null-forgiving operator relies on Environment.Exit ending the process on every path
        // that leaves target null.
        OutputBrowserAndOpenSettings(target!);
    }

    private static void HandleToggle(string[] rest)
    {
        string? a = GetFlagValue(rest, "--a");
        string? b = GetFlagValue(rest, "--b");

        if (a == null || b == null)
        {
            Console.Error.WriteLine("Usage: robo browser-default toggle --a <progId> --b <progId>");
            Environment.Exit(1);
        }

        var (currentHttps, _) = GetCurrentDefaultProgIds();
        // Only the https choice decides. With a=X and b=Y, a current ProgId of x picks Y, while
        // any other value or no UserChoice key picks X.
        string targetId = (currentHttps ?? "").Equals(a, StringComparison.OrdinalIgnoreCase) ? b : a;

        var candidates = GetBrowserCandidates();
        // A ProgId not among the candidates is still reported, with the ProgId used as its name
        // and an empty path.
        var target = candidates.FirstOrDefault(br => br.ProgId.Equals(targetId, StringComparison.OrdinalIgnoreCase))
                     ?? new BrowserCandidate(targetId, targetId, "");

        OutputBrowserAndOpenSettings(target);
    }

    private static void OutputBrowserAndOpenSettings(BrowserCandidate target)
    {
        Console.WriteLine(JsonSerializer.Serialize(new { bundleID = target.ProgId, name = target.Name }));

        try
        {
            // UseShellExecute hands the ms-settings: URI to the shell. A failure is only reported,
            // since the JSON line is already written.
            Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Could not open Settings: {ex.Message}");
        }
    }

    private static List<BrowserCandidate> GetBrowserCandidates()
    {
        var list = new List<BrowserCandidate>();
        using var smi = Registry.LocalMachine.OpenSubKey(@"Software\Clients\StartMenuInternet");
        if (smi is null) return list;

        foreach (var subKeyName in smi.GetSubKeyNames())
        {
            try
            {
                using var bundleKey = smi.OpenSubKey(subKeyName);
                if (bundleKey is null) continue;

                // The key's default value names the browser, with the subkey name as fallback.
                string displayName = bundleKey.GetValue("") as string ?? subKeyName;
                using var commandKey = bundleKey.OpenSubKey(@"shell\open\command");
                string exeRaw = (commandKey?.GetValue("") as string ?? "")
                    .Trim('"', ' ');

                using var urlKey = bundleKey.OpenSubKey(@"Capabilities\URLAssociations");
                string progId = urlKey?.GetValue("http") as string
                               ?? subKeyName;

                // Entries without an open command are left out.
                if (!string.IsNullOrWhiteSpace(exeRaw))
                    list.Add(new BrowserCandidate(displayName, progId, exeRaw));
            }
            catch { } // skip corrupt entries
        }
        // Sorting by display name fixes the order that list numbers and set indexes into.
        return list.OrderBy(b => b.Name).ToList();
    }

    private static (string? https, string? http) GetCurrentDefaultProgIds()
    {
        string? https = ReadProgIdForScheme("https");
        string? http = ReadProgIdForScheme("http");
        return (https, http);
    }

    internal static string? ReadProgIdForScheme(string scheme)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                $@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\{scheme}\UserChoice");
            // Returns null when the key or the ProgId value is missing, or when reading throws.
            return key?.GetValue("ProgId") as string;
        }
        catch { return null; }
    }

    private static string? GetFlagValue(string[] args, string flag)
    {
        int idx = Array.IndexOf(args, flag);
        // The first occurrence of the flag wins and the next element is taken as is, so --a --b Y
        // gives a the value --b. A flag in last position gives null.
        return idx >= 0 && idx + 1 < args.Length ? args[idx + 1] : null;
    }
}
