using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Robo.Tests;

[CollectionDefinition("desktop")]
public class DesktopCollection : ICollectionFixture<Desktop> { }

/// <summary>
/// An Xvfb desktop of the tests' own for the whole run: one 1280x800 screen, no window manager.
/// Every program the tests start (robo, xev, xdotool, xclip) gets its DISPLAY.
/// </summary>
public sealed class Desktop : IDisposable
{
    readonly string? previous = Environment.GetEnvironmentVariable("DISPLAY");
    readonly Process xvfb;

    public Desktop() : this("-screen 0 1280x800x24") { }

    Desktop(string screens)
    {
        xvfb = Tool.Start("Xvfb", "-displayfd 1 -nolisten tcp " + screens);
        Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
    }

    /// <summary>
    /// Two 1280x800 screens through Xinerama (Xvfb puts both at 0,0), in use instead of the tests'
    /// desktop until disposed.
    /// </summary>
    public static Desktop TwoScreens() => new("+xinerama -screen 0 1280x800x24 -screen 1 1280x800x24");

    public void Dispose()
    {
        xvfb.Kill();
        xvfb.WaitForExit();
        Environment.SetEnvironmentVariable("DISPLAY", previous);
    }

    public static Point Mouse()
    {
        var m = Regex.Match(Tool.Run("xdotool", "getmouselocation"), @"x:(\d+) y:(\d+)");
        return new Point(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
    }
}

static class Tool
{
    static ProcessStartInfo Info(string file, string args) => new(file, args)
    {
        UseShellExecute = false,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
    };

    public static Process Start(string file, string args) => Process.Start(Info(file, args))!;

    /// <summary>Runs a program to its end and gives its exit code and output.</summary>
    public static (int Code, string Out, string Err) Exec(string file, string args, string? input = null, string? home = null, string? path = null)
    {
        var psi = Info(file, args);
        if (home != null) psi.EnvironmentVariables["HOME"] = home;
        if (path != null) psi.EnvironmentVariables["PATH"] = path + ":" + Environment.GetEnvironmentVariable("PATH");
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (input != null) p.StandardInput.Write(input);
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(60000), $"{file} {args} did not end");
        return (p.ExitCode, stdout.Result, stderr.Result);
    }

    public static (int, string) Stdout(this (int Code, string Out, string Err) r) => (r.Code, r.Out);
    public static (int, string) Stderr(this (int Code, string Out, string Err) r) => (r.Code, r.Err);

    public static string Run(string file, string args)
    {
        var r = Exec(file, args);
        Assert.True(r.Code == 0, $"{file} {args}: {r.Err}");
        return r.Out;
    }

    /// <summary>Quotes one argument for Mono's Process.Start, which splits like a POSIX shell.</summary>
    public static string Quote(string arg) => "'" + arg.Replace("'", @"'\''") + "'";

    /// <summary>Gives the X clipboard to xclip, which keeps it until another client takes it.</summary>
    public static void OwnClipboard(string text)
    {
        using var p = Start("xclip", "-selection clipboard");
        p.StandardInput.Write(text);
        p.StandardInput.Close();
        p.WaitForExit();
    }
}

/// <summary>
/// One user of robo: a HOME of their own (robo's files are under .config/Robo) and a folder put
/// first on PATH for stand-in programs.
/// </summary>
public sealed class User : IDisposable
{
    static readonly string RoboExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "robo.exe");

    public readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "robo-test-" + Guid.NewGuid().ToString("N"))).FullName;
    public string Bin => Directory.CreateDirectory(Path.Combine(Home, "bin")).FullName;
    public string StatePath => Path.Combine(Home, ".config", "Robo", "state.json");

    public (int Code, string Out, string Err) Robo(params string[] args) => RoboWithInput(null, args);

    /// <summary>
    /// Mono's Windows Forms, not robo, prints "Could not set X locale modifiers" on some of its
    /// starts on X; that line is dropped from stderr so that robo's own messages compare exactly.
    /// </summary>
    public (int Code, string Out, string Err) RoboWithInput(string? input, params string[] args)
    {
        var r = Tool.Exec("mono", Tool.Quote(RoboExe) + " " + string.Join(" ", args.Select(Tool.Quote)), input, Home, Bin);
        return (r.Code, r.Out, r.Err.Replace("Could not set X locale modifiers\n", ""));
    }

    /// <summary>Puts an executable shell script at a path under Bin.</summary>
    public void Script(string relativePath, string body)
    {
        var file = Path.Combine(Bin, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "#!/bin/sh\n" + body + "\n");
        Tool.Run("chmod", "+x " + Tool.Quote(file));
    }

    public void Dispose() => Directory.Delete(Home, true);
}

/// <summary>
/// An xev window, border 0, with its pid set as _NET_WM_PID; what it was typed is read from xev's
/// output.
/// </summary>
public sealed class Window : IDisposable
{
    readonly Process xev;
    readonly StringBuilder events = new();
    public readonly string Id;

    public Window(string geometry = "300x200+50+60", bool focus = true)
    {
        string name = "robo-test-" + Guid.NewGuid().ToString("N");
        xev = Tool.Start("xev", $"-bw 0 -geometry {geometry} -name {name}");
        xev.OutputDataReceived += (_, e) => { lock (events) events.AppendLine(e.Data); };
        xev.BeginOutputReadLine();
        Id = Tool.Run("xdotool", $"search --sync --name ^{name}$").Trim();
        Tool.Run("xprop", $"-id {Id} -f _NET_WM_PID 32c -set _NET_WM_PID {xev.Id}");
        if (focus) Tool.Run("xdotool", $"windowfocus --sync {Id}");
    }

    /// <summary>The text of the key presses so far, as XLookupString gave it (Enter is "\r").</summary>
    public string Typed
    {
        get
        {
            Thread.Sleep(300);
            string log;
            lock (events) log = events.ToString();
            var text = new StringBuilder();
            foreach (Match m in Regex.Matches(log, @"KeyPress event.*\n.*\n.*\n(?:    XKeysymToKeycode.*\n)?    XLookupString gives \d+ bytes: (?:\((\w+)\))?"))
                if (m.Groups[1].Success) text.Append((char)Convert.ToInt32(m.Groups[1].Value, 16));
            return text.ToString();
        }
    }

    public Rectangle Frame
    {
        get
        {
            var g = Tool.Run("xwininfo", "-id " + Id);
            int Field(string name) => int.Parse(Regex.Match(g, name + @":\s+(-?\d+)").Groups[1].Value);
            return new Rectangle(Field("Absolute upper-left X"), Field("Absolute upper-left Y"), Field("Width"), Field("Height"));
        }
    }

    public bool Mapped => Tool.Run("xwininfo", "-id " + Id).Contains("IsViewable");

    public void MoveResize(int x, int y, int w, int h)
    {
        Tool.Run("xdotool", $"windowsize --sync {Id} {w} {h}");
        Tool.Run("xdotool", $"windowmove --sync {Id} {x} {y}");
    }

    public void Dispose()
    {
        if (!xev.HasExited) xev.Kill();
        xev.WaitForExit();
    }
}
