using static FlameSending.Services.Native;

namespace FlameSending.Services;

/// <summary>
/// A key combination: a Win32 virtual-key code and MOD_* flags. It parses the names the app
/// writes ("NumPad1", "F1", "Ctrl+Alt+K", the editor's WPF key names and VoiceHotkey.Format's
/// output), so two spellings of one combination compare equal.
/// </summary>
public readonly record struct Hotkey(int Key, uint Modifiers)
{
    static readonly Dictionary<string, int> Keys = BuildKeys();

    static Dictionary<string, int> BuildKeys()
    {
        var keys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Back"] = 0x08, ["Tab"] = 0x09, ["Clear"] = 0x0C, ["Return"] = 0x0D, ["Enter"] = 0x0D,
            ["Shift"] = 0x10, ["Ctrl"] = 0x11, ["Alt"] = 0x12, ["Pause"] = 0x13, ["Capital"] = 0x14, ["CapsLock"] = 0x14,
            ["Escape"] = 0x1B, ["Space"] = 0x20, ["Prior"] = 0x21, ["PageUp"] = 0x21, ["Next"] = 0x22, ["PageDown"] = 0x22,
            ["End"] = 0x23, ["Home"] = 0x24, ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28,
            ["Snapshot"] = 0x2C, ["PrintScreen"] = 0x2C, ["Insert"] = 0x2D, ["Delete"] = 0x2E,
            ["LWin"] = 0x5B, ["RWin"] = 0x5C, ["Apps"] = 0x5D,
            ["Multiply"] = 0x6A, ["Add"] = 0x6B, ["Separator"] = 0x6C, ["Subtract"] = 0x6D, ["Decimal"] = 0x6E, ["Divide"] = 0x6F,
            ["NumLock"] = 0x90, ["Scroll"] = 0x91, ["LeftShift"] = 0xA0, ["RightShift"] = 0xA1,
            ["LeftCtrl"] = 0xA2, ["RightCtrl"] = 0xA3, ["LeftAlt"] = 0xA4, ["RightAlt"] = 0xA5,
            ["OemSemicolon"] = 0xBA, ["Oem1"] = 0xBA, ["OemPlus"] = 0xBB, ["OemComma"] = 0xBC, ["OemMinus"] = 0xBD,
            ["OemPeriod"] = 0xBE, ["OemQuestion"] = 0xBF, ["Oem2"] = 0xBF, ["OemTilde"] = 0xC0, ["Oem3"] = 0xC0,
            ["OemOpenBrackets"] = 0xDB, ["Oem4"] = 0xDB, ["OemPipe"] = 0xDC, ["Oem5"] = 0xDC, ["OemCloseBrackets"] = 0xDD,
            ["Oem6"] = 0xDD, ["OemQuotes"] = 0xDE, ["Oem7"] = 0xDE, ["Oem8"] = 0xDF, ["OemBackslash"] = 0xE2, ["Oem102"] = 0xE2,
        };
        // Letters, top-row digits ("D1" from the editor, "1" from VoiceHotkey.Format), the numpad
        // digits and F1 to F24.
        for (var c = 'A'; c <= 'Z'; c++) keys[c.ToString()] = c;
        for (var i = 0; i <= 9; i++) { keys["D" + i] = keys[i.ToString()] = 0x30 + i; keys["NumPad" + i] = 0x60 + i; }
        for (var i = 1; i <= 24; i++) keys["F" + i] = 0x6F + i;
        return keys;
    }

    /// <summary>
    /// Modifiers come first and once each ("Ctrl", "Control", "Alt", "Shift", "Win", "Windows"),
    /// then one key name. A key may not repeat its own modifier, as in "Shift+Shift".
    /// </summary>
    public static bool TryParse(string? text, out Hotkey hotkey)
    {
        hotkey = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        uint modifiers = 0;
        foreach (var part in parts[..^1])
        {
            var modifier = part.ToLowerInvariant() switch { "ctrl" or "control" => MOD_CONTROL, "alt" => MOD_ALT, "shift" => MOD_SHIFT, "win" or "windows" => MOD_WIN, _ => 0u };
            if (modifier == 0 || (modifiers & modifier) != 0) return false;
            modifiers |= modifier;
        }
        if (!Keys.TryGetValue(parts[^1], out var key)) return false;
        var own = key switch { 0x10 or 0xA0 or 0xA1 => MOD_SHIFT, 0x11 or 0xA2 or 0xA3 => MOD_CONTROL, 0x12 or 0xA4 or 0xA5 => MOD_ALT, 0x5B or 0x5C => MOD_WIN, _ => 0u };
        if ((modifiers & own) != 0) return false;
        hotkey = new Hotkey(key, modifiers);
        return true;
    }

    public static Hotkey Parse(string text) => TryParse(text, out var hotkey) ? hotkey : throw new FormatException("Invalid hotkey.");

    /// <summary>The MOD_* flags of the modifier keys held down now.</summary>
    public static uint CurrentModifiers()
    {
        static bool Down(uint key) => (GetAsyncKeyState((int)key) & 0x8000) != 0;
        return (Down(VK_MENU) ? MOD_ALT : 0) | (Down(VK_CONTROL) ? MOD_CONTROL : 0) | (Down(VK_SHIFT) ? MOD_SHIFT : 0) |
            (Down(VK_LWIN) || Down(VK_RWIN) ? MOD_WIN : 0);
    }
}
