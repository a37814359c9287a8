/*
 * Matches keyboard events against a voice toggle gesture written as text, such as modifier names
 * and a key joined by '+'. It also formats such gestures and rejects ones that are reserved or
 * clash with other configured hotkeys. Handle receives each key down and up. It tracks which keys
 * are held and which downs it claimed, so repeats and the matching up get the same answer. A
 * gesture whose key is itself a modifier fires on release, and a non-modifier press in between
 * cancels it. While Capturing returns true, the next key is reported as text through Captured
 * instead of being matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FlameSending.Models;
using FlameSending.Services;
using static FlameSending.Services.Native;

namespace FlameSending.Voice;

public sealed class VoiceHotkey
{
    /// <summary>
    /// down holds the keys currently pressed, so auto-repeats can be told apart from new presses;
    /// consumed holds the keys whose down returned true.
    /// </summary>
    readonly HashSet<uint> down = new(), consumed = new();
    /// <summary>
    /// Modifier key that is pressed and waiting for its release to count as a tap.
    /// </summary>
    uint? modifierTap;
    public Func<uint> Modifiers = Hotkey.CurrentModifiers;
    public Func<bool>? Allowed, AllowTypingKeys;
    public Func<string>? GetKey;
    public Action<nint>? Pressed;
    public Func<bool>? Capturing;
    public Action<string>? Captured;

    /// <summary>
    /// Every part but the last must be a distinct modifier name. The last part may be a modifier
    /// (it becomes that modifier's generic key), a single digit, or a WPF Key name.
    /// </summary>
    public static bool TryParse(string value, out VoiceGesture gesture)
    {
        gesture = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var parts = value.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        uint mods = 0, key = 0;
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            var last = i == parts.Length - 1;
            var mod = part.ToLowerInvariant() switch { "ctrl" or "control" => MOD_CONTROL, "alt" => MOD_ALT, "shift" => MOD_SHIFT, "win" or "windows" => MOD_WIN, _ => 0u };
            if (!last)
            {
                if (mod == 0 || (mods & mod) != 0) return false;
                mods |= mod;
                continue;
            }

            if (mod != 0) key = mod switch { MOD_CONTROL => VK_CONTROL, MOD_ALT => VK_MENU, MOD_SHIFT => VK_SHIFT, _ => VK_LWIN };
            else if (part.Length == 1 && char.IsDigit(part[0])) key = part[0];
            else if (Enum.TryParse(part, true, out System.Windows.Input.Key parsed) && Enum.IsDefined(parsed)) key = (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(parsed);
            else return false;
        }
        // Rejects a key that repeats one of its own modifiers. For example, "Ctrl+Ctrl" gives mods
        // MOD_CONTROL and key VK_CONTROL, so it fails here.
        if (key is < 0x08 or > 0xFE or VK_PACKET or VK_PROCESSKEY || (mods & ModifierBit(key)) != 0) return false;
        gesture = new VoiceGesture(key, mods);
        return true;
    }
    public static uint ModifierBit(uint key) => key is VK_SHIFT or VK_LSHIFT or VK_RSHIFT ? MOD_SHIFT : key is VK_CONTROL or VK_LCONTROL or VK_RCONTROL ? MOD_CONTROL : key is VK_MENU or VK_LMENU or VK_RMENU ? MOD_ALT : key is VK_LWIN or VK_RWIN ? MOD_WIN : 0;
    /// <summary>
    /// The match is one-way: a generic configured key accepts its left and right keys, but
    /// VK_LSHIFT does not match VK_SHIFT. For that reason the radial check tests both orders.
    /// </summary>
    public static bool KeyMatches(uint configured, uint actual) => configured == actual || (configured == VK_SHIFT && actual is VK_LSHIFT or VK_RSHIFT) || (configured == VK_CONTROL && actual is VK_LCONTROL or VK_RCONTROL) || (configured == VK_MENU && actual is VK_LMENU or VK_RMENU);
    public static string Format(uint key, uint mods)
    {
        // Keeps a modifier key from also being listed as its own prefix, so Shift formats as
        // "Shift" rather than "Shift+Shift".
        mods &= ~ModifierBit(key);
        string name = key switch { VK_SHIFT => "Shift", VK_CONTROL => "Ctrl", VK_MENU => "Alt", >= '0' and <= '9' => ((char)key).ToString(), _ => System.Windows.Input.KeyInterop.KeyFromVirtualKey((int)key).ToString() };
        return $"{((mods & MOD_CONTROL) != 0 ? "Ctrl+" : "")}{((mods & MOD_ALT) != 0 ? "Alt+" : "")}{((mods & MOD_SHIFT) != 0 ? "Shift+" : "")}{((mods & MOD_WIN) != 0 ? "Win+" : "")}{name}";
    }
    public static bool Reserved(VoiceGesture g) => g.Key is VK_LWIN or VK_RWIN || (g.Modifiers & MOD_WIN) != 0 || (g.Modifiers == MOD_ALT && g.Key is VK_TAB or VK_ESCAPE or VK_SPACE or VK_F4) || (g.Modifiers == MOD_CONTROL && g.Key == VK_ESCAPE) || ((g.Modifiers & (MOD_CONTROL | MOD_ALT)) == (MOD_CONTROL | MOD_ALT) && g.Key is VK_DELETE) || (g.Modifiers == (MOD_CONTROL | MOD_SHIFT) && g.Key == VK_ESCAPE) || (g.Modifiers == 0 && g.Key is VK_TAB or VK_ESCAPE or 0x2C);
    public static bool ConflictsWith(VoiceGesture g, Hotkey other) => KeyMatches(g.Key, (uint)other.Key) && g.Modifiers == other.Modifiers;
    /// <summary>
    /// A gesture that fails to parse or is reserved also counts as a conflict. The radial trigger
    /// is compared only when that overlay is enabled and ignoreRadial is false.
    /// </summary>
    public static bool Conflicts(string key, Configuration c, bool ignoreRadial = false)
    {
        if (!TryParse(key, out var g) || Reserved(g)) return true;
        if (!ignoreRadial && c.Settings.RadialOverlay.Enabled && TryParse(c.Settings.RadialOverlay.Trigger, out var radial) && g.Modifiers == radial.Modifiers && (KeyMatches(g.Key, radial.Key) || KeyMatches(radial.Key, g.Key))) return true;
        return Hotkey.TryParse(c.Settings.MasterHotkey, out var master) && ConflictsWith(g, master) || c.Profiles.SelectMany(p => p.Shortcuts).Any(s => Hotkey.TryParse(s.Hotkey, out var other) && ConflictsWith(g, other));
    }
    public string LastDecision { get; private set; } = "waiting";
    public int PressCount { get; private set; }
    public bool Handle(uint vk, bool up, bool injected)
    {
        // Injected events never match and are never suppressed.
        if (injected) return false;
        if (up)
        {
            down.Remove(vk);
            // The up returns the same decision as its down, so a claimed key does not leak a lone
            // release.
            var suppressed = consumed.Remove(vk);
            if (modifierTap == vk)
            {
                modifierTap = null;
                if (Capturing?.Invoke() == true)
                {
                    Captured?.Invoke(Format(vk, Modifiers()));
                    return suppressed;
                }

                // Fires only when the configured gesture is modifier-only and still matches the
                // modifiers held at release.
                if (TryParse(GetKey?.Invoke() ?? "", out var pending) && pending.ModifierOnly && pending.Matches(vk, Modifiers())) Trigger();
            }
            return suppressed;
        }
        // Auto-repeat: the event is suppressed only if the first down was claimed.
        if (!down.Add(vk)) return consumed.Contains(vk);
        if (ModifierBit(vk) == 0) modifierTap = null;
        if (Capturing?.Invoke() == true)
        {
            // A modifier waits for release during capture, so a following key can capture a
            // combination instead.
            if (ModifierBit(vk) != 0)
            {
                modifierTap = vk;
                return false;
            }

            consumed.Add(vk);
            Captured?.Invoke(Format(vk, Modifiers()));
            return true;
        }
        if (!TryParse(GetKey?.Invoke() ?? "", out var g) || !g.Matches(vk, Modifiers())) return false;
        // The down passes through, and the gesture fires on release.
        if (g.ModifierOnly)
        {
            modifierTap = vk;
            return false;
        }

        if (g.TypingKey && AllowTypingKeys?.Invoke() != true)
        {
            LastDecision = "typing-key-not-confirmed";
            return false;
        }

        // A refused trigger leaves the key unclaimed, so it reaches the application.
        if (!Trigger()) return false;
        consumed.Add(vk);
        return true;
    }
    private bool Trigger()
    {
        // Counts refused attempts too. A null Allowed refuses.
        PressCount++;
        if (Allowed?.Invoke() != true)
        {
            LastDecision = "unavailable";
            return false;
        }
        LastDecision = "toggle";
        Pressed?.Invoke(GetForegroundWindow());
        return true;
    }
}
