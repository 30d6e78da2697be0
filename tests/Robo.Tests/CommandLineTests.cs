/*
 * Runs robo's general commands and checks, for each one, the exit code and which stream gets the
 * text: version, help and usage, the settings store kept in the user's .config/Robo/config.json,
 * healthcheck, and keys typed into a test Window. Each test has its own user, so settings always
 * start empty.
 */
using Xunit;

namespace Robo.Tests;

[Collection("desktop")]
public class CommandLineTests : IDisposable
{
    readonly User user = new();

    /// <summary>
    /// Only the user needs disposing, because windows are scoped to the tests that open them.
    /// </summary>
    public void Dispose() => user.Dispose();

    [Fact]
    public void VersionHelpAndUsageGoToTheirStreamsWithTheirExitCodes()
    {
        var version = user.Robo("version");
        Assert.Equal((0, ""), (version.Code, version.Err));
        // Version goes to stdout with exit 0, and stderr stays empty.
        Assert.StartsWith("robo v0.1.1.125 (Windows, built 2026-02-04)\n", version.Out);

        var help = user.Robo("--help");
        // Help goes to stderr even though it exits 0, so stdout stays empty.
        Assert.Equal((0, ""), (help.Code, help.Out));
        Assert.Contains("Available Key Names", help.Err);

        // No command, only the --debug flag, or an unknown command all print usage to stderr and
        // exit 1.
        foreach (var args in new[] { new string[0], new[] { "--debug" }, new[] { "launch" } })
        {
            var usage = user.Robo(args);
            Assert.Equal((1, ""), (usage.Code, usage.Out));
            Assert.StartsWith("robo v0.1.1.125", usage.Err);
            Assert.Contains("Usage:\n  robo [--debug] <command> [args]", usage.Err);
        }
    }

    [Fact]
    public void SettingsAreSetReadListedAndRemoved()
    {
        Assert.Equal((0, "No settings configured.\n"), user.Robo("settings").Stdout());
        Assert.Equal((0, "Set speed = 42\n"), user.Robo("settings", "speed", "42").Stdout());
        // "TRUE" is stored as the boolean true and later read back in lowercase.
        user.Robo("settings", "beep", "TRUE");
        user.Robo("settings", "name", "robo one");

        Assert.Equal((0, "42\n"), user.Robo("settings", "speed").Stdout());
        // The listing is sorted by name, not by the order in which the settings were set.
        Assert.Equal((0, "Current settings:\n  beep: true\n  name: robo one\n  speed: 42\n"), user.Robo("settings").Stdout());
        var config = File.ReadAllText(Path.Combine(user.Home, ".config", "Robo", "config.json"));
        // The number is stored as a JSON number, not as the string "42".
        Assert.Contains("\"speed\": 42", config);
        Assert.Contains("\"beep\": true", config);

        Assert.Equal((0, "Removed setting: speed\n"), user.Robo("settings", "--remove", "speed").Stdout());
        Assert.Equal((0, "Current settings:\n  beep: true\n  name: robo one\n"), user.Robo("settings").Stdout());
    }

    [Fact]
    public void SettingsErrorsForAMissingSettingOrName()
    {
        Assert.Equal((1, "Setting 'speed' not found\n"), user.Robo("settings", "speed").Stderr());
        Assert.Equal((1, "Setting 'speed' not found\n"), user.Robo("settings", "--remove", "speed").Stderr());
        // --remove without a name is a usage error with exit 1, written to stderr.
        Assert.Equal((1, "Usage: robo settings --remove <name>\n"), user.Robo("settings", "--remove").Stderr());
    }

    [Fact]
    public void HealthcheckNeedsAFocusedWindow()
    {
        // With no window focused, the status goes to stdout with exit 1.
        Assert.Equal((1, "cannotReadPosition\n"), user.Robo("healthcheck").Stdout());
        using var window = new Window();
        Assert.Equal((0, "healthy\n"), user.Robo("healthcheck").Stdout());
    }

    [Fact]
    public void KeysTypesTextAndModifierCombinationsIntoTheFocusedWindow()
    {
        using var window = new Window();
        // {leftbrace} and {rightbrace} type literal braces, so "c" arrives wrapped in them.
        Assert.Equal(0, user.Robo("keys", "Hi x.org/a-b {leftbrace}c{rightbrace}{enter}{ctrl+a}").Code);
        // Enter gives "\r" and Ctrl+A the control character 1.
        Assert.Equal("Hi x.org/a-b {c}\r\u0001", window.Typed);
    }

    [Theory]
    [InlineData(new string[0], 1, "Error: keys requires a string argument")]
    [InlineData(new[] { "ab{enter" }, 2, "Error: Unclosed brace in keys string")]
    [InlineData(new[] { "ab{ctrl+bogus}" }, 3, "Error: Unknown key name: bogus")]
    [InlineData(new[] { "ab{shift+ctrl}" }, 3, "Error: No key in: shift+ctrl")]
    [InlineData(new[] { "ab{pause soon}" }, 4, "Error: Invalid pause value: soon")]
    public void KeysParseErrorsExitWithTheirCodeAndTypeNothing(string[] args, int code, string message)
    {
        using var window = new Window();
        // Each parse error has its own exit code: 1 for no argument, 2 for an unclosed brace, 3
        // for a bad key name, 4 for a bad pause.
        Assert.Equal((code, message + "\n"), user.Robo(new[] { "keys" }.Concat(args).ToArray()).Stderr());
        // Nothing is typed, so the whole string is parsed before any key is sent.
        Assert.Equal("", window.Typed);
    }
}
