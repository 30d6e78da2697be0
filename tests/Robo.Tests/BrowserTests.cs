using System.Text.Json;
using Microsoft.Win32;
using Xunit;

namespace Robo.Tests;

/// <summary>
/// browser-tab and browser-default, with Mono's registry and stand-in programs on PATH: Mono starts
/// a program named exactly like the URL, and one named ms-settings:defaultapps for Settings.
/// Mono's registry gives key names back lowercased, so the test keys are lowercase.
/// </summary>
[Collection("desktop")]
public class BrowserTests : IDisposable
{
    /// <summary>
    /// Browsers are registered under this HKLM path, one subkey per entry in Browsers.
    /// </summary>
    const string Clients = @"Software\Clients\StartMenuInternet\";
    const string Associations = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\";
    /// <summary>
    /// Dispose deletes exactly these keys, so any key that Register creates must be listed here.
    /// </summary>
    static readonly string[] Browsers = { "robotesta", "robotestb", "robotestc" };

    /// <summary>
    /// A fresh user for each test, so scripts and copied registries never carry over from one test
    /// to the next.
    /// </summary>
    readonly User user = new();

    public BrowserTests() => user.Script("ms-settings:defaultapps", "echo \"$0\" > \"$HOME/settings-opened\"");

    public void Dispose()
    {
        // Passing false lets cleanup go ahead for tests that never registered browsers or set a
        // default.
        foreach (var key in Browsers) Registry.LocalMachine.DeleteSubKeyTree(Clients + key, false);
        foreach (var scheme in new[] { "http", "https" }) Registry.CurrentUser.DeleteSubKeyTree(Associations + scheme + @"\UserChoice", false);
        user.Dispose();
    }

    (int Code, string Out, string Err) Robo(params string[] args) => user.Robo(args);

    /// <summary>
    /// Key order and name order differ on purpose (robotesta is "Robo Beta", robotestb is "Robo
    /// Alpha"), so a list sorted by name puts robotestb first.
    /// </summary>
    void RegisterBrowsers()
    {
        // The quoted command is expected back in the list without its quotes.
        Register("robotesta", "Robo Beta", "RoboBetaHTML", "\"/opt/beta/beta\"");
        // With no ProgId, this browser's bundleID falls back to its key name.
        Register("robotestb", "Robo Alpha", null, "/opt/alpha/alpha");
        Register("robotestc", "Robo Gamma", "RoboGammaHTML", null); // no command: not listed
    }

    /// <summary>
    /// The key's default value holds the display name, Capabilities\URLAssociations\http holds the
    /// optional ProgId, and shell\open\command holds the optional command. Flush writes the key out
    /// before robo reads it.
    /// </summary>
    static void Register(string key, string name, string? progId, string? command)
    {
        using var browser = Registry.LocalMachine.CreateSubKey(Clients + key);
        browser.SetValue("", name);
        if (progId != null)
            using (var urls = browser.CreateSubKey(@"Capabilities\URLAssociations")) urls.SetValue("http", progId);
        if (command != null)
            using (var open = browser.CreateSubKey(@"shell\open\command")) open.SetValue("", command);
        browser.Flush();
    }

    /// <summary>
    /// Sets the current default in this process's HKCU, which Mono keeps under its own HOME, and
    /// copies that registry into the user's HOME, where robo's Mono reads it.
    /// </summary>
    void SetDefault(string http, string https)
    {
        // Both schemes get their own UserChoice\ProgId, so http and https can point at different
        // browsers.
        foreach (var (scheme, progId) in new[] { ("http", http), ("https", https) })
            using (var choice = Registry.CurrentUser.CreateSubKey(Associations + scheme + @"\UserChoice"))
            {
                choice.SetValue("ProgId", progId);
                choice.Flush();
            }
        var from = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono", "registry");
        // The .mono folder is created first, so cp -r places the registry folder inside it.
        Tool.Run("cp", $"-r {Tool.Quote(from)} {Tool.Quote(Directory.CreateDirectory(Path.Combine(user.Home, ".mono")).FullName)}");
    }

    string Opened(string file)
    {
        var path = Path.Combine(user.Home, file);
        for (int i = 0; i < 50 && !File.Exists(path); i++) Thread.Sleep(100);
        return File.ReadAllText(path).Trim();
    }

    [Fact]
    public void BrowserTabOpensTheUrlWhenNoBrowserWindowIsFound()
    {
        // The script path holds one slash after the scheme, since a double slash in a path names
        // the same place. $0 still echoes the name it was run by, so the check expects the double
        // slash after /bin/.
        user.Script("https:/example.org/page", "echo \"$0\" > \"$HOME/url-opened\"");
        Assert.Equal((0, ""), Robo("browser-tab", "Google Chrome", "example.org", "Example||Page", "https://example.org/page").Stderr());
        Assert.EndsWith("/bin/https://example.org/page", Opened("url-opened"));
    }

    [Fact]
    public void BrowserTabErrors()
    {
        // Three arguments give usage with exit 1, a blank browser name gives exit 2, and a browser
        // robo does not know gives exit 1.
        Assert.Equal((1, "Usage: robo browser-tab <browser> <urlPattern> <titlePattern> <url>\n"), Robo("browser-tab", "Firefox", "a", "b").Stderr());
        Assert.Equal((2, "Error: browser name cannot be empty\n"), Robo("browser-tab", " ", "a", "b", "https://a.org").Stderr());
        Assert.Equal((1, "Error: 'Orion RC' is not available on Windows.\n"), Robo("browser-tab", "Orion RC", "a", "b", "https://a.org").Stderr());
    }

    [Fact]
    public void ListShowsTheRegisteredBrowsersSortedByName()
    {
        RegisterBrowsers();
        var list = Robo("browser-default", "list");
        Assert.Equal(0, list.Code);
        // The list is indented JSON, two spaces per level, and numbering starts at index 0.
        Assert.Contains("\n  {\n    \"index\": 0,\n", list.Out); // indented
        var browsers = JsonDocument.Parse(list.Out).RootElement.EnumerateArray()
            .Select(b => (b.GetProperty("index").GetInt32(), b.GetProperty("name").GetString(), b.GetProperty("bundleID").GetString(), b.GetProperty("path").GetString()));
        // The entry with no command is left out, so only two remain, numbered in name order.
        Assert.Equal(new[] { (0, "Robo Alpha", "robotestb", "/opt/alpha/alpha"), (1, "Robo Beta", "RoboBetaHTML", "/opt/beta/beta") }, browsers);
    }

    [Fact]
    public void CurrentShowsTheHttpAndHttpsDefaults()
    {
        // The two schemes get different ProgIds, so the output shows that each one is read on its
        // own.
        SetDefault("RoboBetaHTML", "robotestb");
        var current = Robo("browser-default", "current");
        Assert.Equal((0, "{\n  \"http\": \"RoboBetaHTML\",\n  \"https\": \"robotestb\"\n}\n"), current.Stdout());
    }

    [Fact]
    public void SetPrintsTheChosenBrowserAndOpensSettings()
    {
        RegisterBrowsers();
        // Index 1 selects the second listed browser. The reply is compact JSON, unlike the
        // indented list.
        Assert.Equal((0, "{\"bundleID\":\"RoboBetaHTML\",\"name\":\"Robo Beta\"}\n"), Robo("browser-default", "set", "1").Stdout());
        Assert.EndsWith("ms-settings:defaultapps", Opened("settings-opened"));
        // "RoboTestB" matches the key robotestb, so the bundle lookup ignores case.
        Assert.Equal((0, "{\"bundleID\":\"robotestb\",\"name\":\"Robo Alpha\"}\n"), Robo("browser-default", "set", "--bundle", "RoboTestB").Stdout());
    }

    [Fact]
    public void ToggleChoosesTheBrowserThatIsNotTheHttpsDefault()
    {
        RegisterBrowsers();
        // The https default is RoboBetaHTML, and toggle compares against that value only.
        SetDefault("robotestb", "RoboBetaHTML");
        // --a is the https default here, so toggle picks --b.
        Assert.Equal((0, "{\"bundleID\":\"robotestb\",\"name\":\"Robo Alpha\"}\n"), Robo("browser-default", "toggle", "--a", "RoboBetaHTML", "--b", "robotestb").Stdout());
        // Neither value equals the https default, and "Other" is not even registered, yet --a is
        // chosen.
        Assert.Equal((0, "{\"bundleID\":\"robotestb\",\"name\":\"Robo Alpha\"}\n"), Robo("browser-default", "toggle", "--a", "robotestb", "--b", "Other").Stdout());
    }

    [Fact]
    public void BrowserDefaultErrors()
    {
        // With nothing registered, list fails with exit 2 and writes its message to stderr.
        Assert.Equal((2, "No browsers found in registry.\n"), Robo("browser-default", "list").Stderr());
        RegisterBrowsers();
        Assert.Equal(3, Robo("browser-default", "set", "--bundle", "Nope").Code);
        // Index 2 is past the two listed browsers. A non-numeric index, a missing index, toggle
        // without --b, an unknown subcommand and no subcommand at all also exit 1.
        foreach (var args in new[] { new[] { "set", "2" }, new[] { "set", "x" }, new[] { "set" }, new[] { "toggle", "--a", "robotestb" }, new[] { "launch" }, new string[0] })
            Assert.Equal(1, Robo(new[] { "browser-default" }.Concat(args).ToArray()).Code);
    }
}
