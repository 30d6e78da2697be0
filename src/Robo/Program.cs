/*
 * This is the command-line entry point. It sets per-monitor DPI awareness, takes out the global
 * debug flag, and sends the first remaining argument to a command handler along with the rest.
 * Exit codes are 1 for a missing or unknown command and 4 for any exception thrown by a handler.
 * Usage and help text go to stderr, while version output goes to stdout.
 */
using System.Runtime.InteropServices;
using Robo.Commands;

namespace Robo;

static class Program
{
    public static void Main(string[] rawArgs)
    {
        // This runs before anything else, so later cursor, window-rect and SendInput coordinates
        // are in physical pixels on monitors of any scale. The return value is ignored, so a
        // failure here does not stop the program.
        NativeMethods.SetProcessDpiAwarenessContext(NativeMethods.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        // Windows Forms takes the same per-monitor mode from the DpiAwareness key in App.config.

        var args = rawArgs.ToList();

        // Check for global flags like --debug or -d
        if (args.Remove("--debug") || args.Remove("-d"))
        {
            // List.Remove drops the first match wherever it is, so the flag also works after the
            // command. For example, `robo keys x --debug` turns on debug and passes only `x` to
            // keys.
            DebugEnabled = true;
        }

        // This check runs after the flags are removed, so `robo --debug` alone also prints usage
        // and exits with 1.
        if (args.Count == 0)
        {
            ShowUsage();
            // Environment.Exit ends the process here, so args[0] below is never read from an empty
            // list.
            Environment.Exit(1);
        }

        string command = args[0];
        string[] commandArgs = args.Skip(1).ToArray();

        try
        {
            // Command names are matched exactly and are case-sensitive. Every handler except
            // move-app gets the remaining arguments as they are and checks them itself.
            switch (command)
            {
                case "healthcheck":
                    Healthcheck.Handle();
                    break;
                case "keys":
                    Keys.Handle(commandArgs);
                    break;
                case "paste":
                    Clipboard.HandlePaste(commandArgs);
                    break;
                case "copy":
                    Clipboard.HandleCopy(commandArgs);
                    break;
                case "browser-tab":
                    BrowserTab.Handle(commandArgs);
                    break;
                case "browser-default":
                    BrowserDefault.Handle(commandArgs);
                    break;
                case "move-mouse":
                    MoveMouse.Handle(commandArgs);
                    break;
                case "move-app":
                    // move-app receives a single direction string. Its arity is checked here, and
                    // any arguments after the first are ignored.
                    if (commandArgs.Length == 0)
                    {
                        Console.Error.WriteLine("Usage: robo move-app <left|right|up|down>");
                        Environment.Exit(1);
                    }
                    MoveApp.Handle(commandArgs[0]);
                    break;
                case "settings":
                    Settings.Handle(commandArgs);
                    break;
                case "version":
                case "--version":
                case "-v":
                    // This goes to stdout, unlike usage and help, so scripts can capture it.
                    Console.WriteLine(RoboVersion.Full);
                    Console.WriteLine("Copyright © 2025-2026 fenvanex");
                    break;
                case "help":
                case "-h":
                case "--help":
                    ShowHelp();
                    break;
                // An unknown command is handled like a missing one: usage is printed and the exit
                // code is 1.
                default:
                    ShowUsage();
                    Environment.Exit(1);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Every exception from a handler ends up here. Only the message is printed unless
            // debug is on, in which case the stack trace follows on stderr.
            Console.Error.WriteLine("Error: " + ex.Message);
            if (DebugEnabled)
            {
                Console.Error.WriteLine(ex.StackTrace);
            }
            Environment.Exit(4);
        }
    }

    /// <summary>
    /// Only Main sets this, and only before the dispatch, so it stays fixed while a command runs.
    /// It is public so other code can read it.
    /// </summary>
    public static bool DebugEnabled { get; private set; }

    /// <summary>
    /// Writes the version banner and then the command reference to stderr. Inside the verbatim
    /// string, "" produces one literal quote.
    /// </summary>
    static void ShowUsage()
    {
        Console.Error.WriteLine(RoboVersion.Full);

        Console.Error.WriteLine(@"
Commands:
  healthcheck      Test helper permissions and basic event capabilities
  keys            Type strings with special key syntax
  paste           Print system clipboard contents to stdout (Unix pbpaste-like)
  copy            Read stdin and put it on the system clipboard (pbcopy-like)
  browser-tab     Switch to browser tab or create new one
  browser-default Manage default web browser
  move-mouse      Move mouse to window or screen
  move-app        Move and resize focused window
  settings        Manage configuration settings
  version         Show version information
  help            Show detailed help and all available key names

Usage:
  robo [--debug] <command> [args]

Global Flags:
  --debug, -d    Print debug output to stderr

Commands:
  robo healthcheck
    Test whether robo can read the foreground window, read its rectangle,
    and resolve basic SendInput key mappings.

  robo keys ""<string>""
    Type strings with special key syntax
    Plain text is typed as-is
    Special keys and modifiers use {curly braces}

    Examples:
      robo keys ""Hello World{enter}""
      robo keys ""{ctrl+c}{pause 100}{ctrl+v}""
      robo keys ""Test {leftbrace}curly{rightbrace} braces""

    Clipboard Commands:
      {grab}                      - Copy clipboard to Robo buffer
      {put}                       - Paste Robo buffer to clipboard
      {paste}                     - Type the Robo buffer contents
      {insert before <text>}      - Add text to start of buffer
      {insert after <text>}       - Add text to end of buffer
      {trim before <text>}        - Trim up to and including text
      {trim after <text>}         - Trim from and including text

  robo paste
    Print the system clipboard's text contents to stdout. No trailing
    newline (matches pbpaste behaviour).

  robo copy
    Read all of stdin and set the system clipboard's text contents.
    Mirrors pbcopy.

  robo browser-tab <browser> <urlPattern> <titlePattern> <url>
    Switch to browser tab or create new one
    Browser: ""Google Chrome"", ""Microsoft Edge"", ""Firefox""
    Title Pattern: Use || to match multiple patterns
    Note: Safari/Orion are macOS-only

  robo browser-default <list|current|set|toggle>
    Manage default web browser (opens Windows Settings for set/toggle)
    list: Show available browsers as JSON
    current: Show current default browser ProgIds
    set <index>: Set default by index (opens ms-settings:defaultapps)
    set --bundle <progId>: Set default by ProgId
    toggle --a <progId> --b <progId>: Toggle between two browsers

  robo move-mouse [app|screen] [screenNumber] [home|center]
    Move mouse to window or screen

  robo move-app <left|right|up|down>
    Move and resize focused window (cycles through positions)

  robo settings [name] [value]
    Manage configuration settings
    No args: show all | One arg: show value | Two args: set value
    --remove <name>: remove a setting

  robo version    Show version information
  robo help       Show this help
");
    }

    /// <summary>
    /// Help is the full usage text followed by the key-name and transform reference, and both are
    /// written to stderr.
    /// </summary>
    static void ShowHelp()
    {
        ShowUsage();

        Console.Error.WriteLine(@"Available Key Names (use inside {braces}):

Modifiers:
  cmd, command       Ctrl (cross-platform alias — same as ctrl on Windows so a
                     keys chain like `{cmd+c}` copies on both macOS and Windows)
  ctrl, control      Ctrl
  alt, option        Alt
  shift              Shift
  win, lwin, super   Windows key (VK_LWIN) — use when you explicitly need Win,
                     e.g. `{win+r}` for the Run dialog

Letters: a-z
Numbers: 0-9
Function Keys: f1-f20

Special Keys:
  enter, return, tab, space, escape, esc, delete, backspace
  forwarddelete, left, right, up, down
  home, end, pageup, pagedown

Punctuation:
  minus, equal, leftbracket, rightbracket
  semicolon, quote, apostrophe, singlequote
  backslash, comma, slash, period, grave

Special Characters (for typing literal characters):
  leftbrace      - types {
  rightbrace     - types }
  doublequote    - types ""
  singlequote    - types '

Keypad:
  keypad0-9, keypaddecimal, keypadmultiply, keypadplus
  keypaddivide, keypadminus, keypadequals, keypadenter, keypadclear

Media:
  volumeup, volumedown, mute

Commands:
  {pause N}               - Pause for N milliseconds

Clipboard Manipulation:
  {grab}                  - Copy clipboard to Robo buffer
  {put}                   - Paste Robo buffer to clipboard
  {paste}                 - Type the Robo buffer as keyboard input
  {insert before <text>}  - Add text to start of buffer
  {insert after <text>}   - Add text to end of buffer
  {trim before <text>}    - Trim everything before and including text
  {trim after <text>}     - Trim everything after and including text

Buffer Transforms (applied to the Robo buffer in place):
  {auto}                  - Detect content kind and apply the best-fit transform
  {rot13}                 - ROT-13 (letters; reciprocal)
  {rot18}                 - ROT-13 letters + ROT-5 digits (reciprocal)
  {uppercase} / {lowercase} / {trim}
  {trim lines}            - Trim every line
  {sort lines} / {unique lines} / {sort unique lines}
  {json beautify} / {json minify}
  {xml beautify}
  {html escape} / {html unescape}
  {url encode} / {url decode}
  {base64 encode} / {base64 decode}
  {remove query}          - Strip everything from ? onward
  {to lf} / {to crlf}      - Convert line endings (never chosen by {auto})
  {ascii}                 - Extract printable ASCII / UTF-8 runs from binary
                            noise (min length 6, 80% alpha-ish; newline-joined)

  Example: {ctrl+a}{ctrl+c}{pause 100}{grab}{rot13}{put}{ctrl+v}

Modifier Combinations:
  {ctrl+c}               - Ctrl+C
  {ctrl+alt+delete}      - Ctrl+Alt+Delete
  {shift+enter}          - Shift+Enter

Windows Notes:
  - cmd/command maps to the Windows key (VK_LWIN)
  - Most macOS cmd+key shortcuts become ctrl+key on Windows
  - browser-default set/toggle opens ms-settings:defaultapps
    (Windows 10 1703+ blocks silent default browser changes)
  - browser-tab matches tabs by window title only (Ctrl+Tab cycling); the
    urlPattern argument is accepted for macOS command-line compatibility but
    is not used on Windows
");
    }
}
