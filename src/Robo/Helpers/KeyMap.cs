/*
 * Lookup tables that turn key names and single characters into Windows virtual-key codes. The
 * string-keyed tables ignore case, so "Enter" and "ENTER" match. Several names share one code, and
 * macOS-style names such as cmd and option resolve to Ctrl and Alt. ShiftedChars maps a shifted
 * US-layout character to the Keys name of its base key, for example '@' to "2" and then to 0x32.
 * That base key is pressed together with Shift. ExtendedKeys marks codes that need the
 * extended-key flag.
 */
using System.Collections.Generic;

namespace Robo.Helpers;

/// <summary>
/// Keys covers letters, digits, F1 to F20, navigation keys, punctuation, keypad and volume keys.
/// Punctuation is listed both by name and by its unshifted character, and aliases such as return
/// and enter share a code. ExtendedKeys is matched by code, so any name that resolves to one of its
/// codes, such as home or forwarddelete, gets the flag.
/// </summary>
internal static class KeyMap
{
    // Windows virtual-key codes
    internal static readonly Dictionary<string, ushort> Keys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["a"] = 0x41, ["b"] = 0x42, ["c"] = 0x43, ["d"] = 0x44, ["e"] = 0x45, ["f"] = 0x46,
        ["g"] = 0x47, ["h"] = 0x48, ["i"] = 0x49, ["j"] = 0x4A, ["k"] = 0x4B, ["l"] = 0x4C,
        ["m"] = 0x4D, ["n"] = 0x4E, ["o"] = 0x4F, ["p"] = 0x50, ["q"] = 0x51, ["r"] = 0x52,
        ["s"] = 0x53, ["t"] = 0x54, ["u"] = 0x55, ["v"] = 0x56, ["w"] = 0x57, ["x"] = 0x58,
        ["y"] = 0x59, ["z"] = 0x5A,
        ["0"] = 0x30, ["1"] = 0x31, ["2"] = 0x32, ["3"] = 0x33, ["4"] = 0x34, ["5"] = 0x35,
        ["6"] = 0x36, ["7"] = 0x37, ["8"] = 0x38, ["9"] = 0x39,
        ["f1"] = 0x70, ["f2"] = 0x71, ["f3"] = 0x72, ["f4"] = 0x73, ["f5"] = 0x74, ["f6"] = 0x75,
        ["f7"] = 0x76, ["f8"] = 0x77, ["f9"] = 0x78, ["f10"] = 0x79, ["f11"] = 0x7A, ["f12"] = 0x7B,
        ["f13"] = 0x7C, ["f14"] = 0x7D, ["f15"] = 0x7E, ["f16"] = 0x7F, ["f17"] = 0x80,
        ["f18"] = 0x81, ["f19"] = 0x82, ["f20"] = 0x83,
        ["return"] = 0x0D, ["enter"] = 0x0D, ["tab"] = 0x09, ["space"] = 0x20,
        ["delete"] = 0x08, ["backspace"] = 0x08, ["escape"] = 0x1B, ["esc"] = 0x1B,
        ["forwarddelete"] = 0x2E,
        ["left"] = 0x25, ["right"] = 0x27, ["up"] = 0x26, ["down"] = 0x28,
        ["home"] = 0x24, ["end"] = 0x23, ["pageup"] = 0x21, ["pagedown"] = 0x22,
        ["minus"] = 0xBD, ["equal"] = 0xBB, ["leftbracket"] = 0xDB, ["rightbracket"] = 0xDD,
        ["backslash"] = 0xDC, ["semicolon"] = 0xBA,
        ["quote"] = 0xDE, ["apostrophe"] = 0xDE, ["singlequote"] = 0xDE, ["doublequote"] = 0xDE,
        ["comma"] = 0xBC, ["period"] = 0xBE, ["slash"] = 0xBF, ["grave"] = 0xC0,
        ["leftbrace"] = 0xDB, ["rightbrace"] = 0xDD,
        // Unshifted punctuation under its own character, so the typist finds plain text
        ["-"] = 0xBD, ["="] = 0xBB, ["["] = 0xDB, ["]"] = 0xDD, ["\\"] = 0xDC, [";"] = 0xBA,
        ["'"] = 0xDE, [","] = 0xBC, ["."] = 0xBE, ["/"] = 0xBF, ["`"] = 0xC0,
        ["keypad0"] = 0x60, ["keypad1"] = 0x61, ["keypad2"] = 0x62, ["keypad3"] = 0x63, ["keypad4"] = 0x64,
        ["keypad5"] = 0x65, ["keypad6"] = 0x66, ["keypad7"] = 0x67, ["keypad8"] = 0x68, ["keypad9"] = 0x69,
        ["keypaddecimal"] = 0x6E, ["keypadmultiply"] = 0x6A, ["keypadplus"] = 0x6B,
        ["keypaddivide"] = 0x6F, ["keypadminus"] = 0x6D, ["keypadenter"] = 0x0D,
        ["keypadequals"] = 0x0C, ["keypadclear"] = 0x0C,
        ["volumeup"] = 0xAF, ["volumedown"] = 0xAE, ["mute"] = 0xAD,
    };

    /// <summary>
    /// The names cmd and command share the Ctrl code, and option shares the Alt code, so shortcuts
    /// written with Mac names press Ctrl or Alt. All Windows-key aliases resolve to the left
    /// Windows key.
    /// </summary>
    internal static readonly Dictionary<string, ushort> Modifiers = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["cmd"] = 0x11, ["command"] = 0x11, ["ctrl"] = 0x11, ["control"] = 0x11,
        ["alt"] = 0x12, ["option"] = 0x12, ["shift"] = 0x10,
        ["win"] = 0x5B, ["lwin"] = 0x5B, ["super"] = 0x5B,
    };

    /// <summary>
    /// These constants equal the codes that Modifiers gives for shift, ctrl, alt and win.
    /// </summary>
    internal const ushort VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_ALT = 0x12, VK_LWIN = 0x5B;

    // Virtual keys that need the extended-key flag
    internal static readonly HashSet<ushort> ExtendedKeys = new()
    {
        0x21, 0x22, 0x23, 0x24, // PageUp PageDown End Home
        0x25, 0x26, 0x27, 0x28, // Left Up Right Down
        0x2D, 0x2E, // Insert Delete
        0x5B, 0x5C, // LWin RWin
    };

    // Characters that require Shift on a US keyboard
    internal static readonly Dictionary<char, string> ShiftedChars = new()
    {
        ['!'] = "1", ['@'] = "2", ['#'] = "3", ['$'] = "4", ['%'] = "5",
        ['^'] = "6", ['&'] = "7", ['*'] = "8", ['('] = "9", [')'] = "0",
        ['_'] = "minus", ['+'] = "equal", ['{'] = "leftbracket", ['}'] = "rightbracket",
        ['|'] = "backslash", [':'] = "semicolon", ['"'] = "quote",
        ['<'] = "comma", ['>'] = "period", ['?'] = "slash", ['~'] = "grave",
    };
}
