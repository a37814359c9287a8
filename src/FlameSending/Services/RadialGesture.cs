using System;
using System.Collections.Generic;
using FlameSending.Voice;

namespace FlameSending.Services;

/// <summary>
/// Decides whether a low-level key event may open the radial palette. It sits between
/// the real hook callback (untrusted) and the app's behaviour, which is why it can be
/// exercised with fabricated key codes instead of moving a mouse across the desktop.
/// </summary>
public sealed class RadialGesture
{
    readonly HashSet<uint> down = new();
    readonly HashSet<uint> consumed = new();
    uint? held;

    public Func<string> Trigger { get; set; } = () => "Ctrl";
    public Func<bool> Allowed { get; set; } = () => false;
    public Func<uint> Modifiers { get; set; } = Hotkey.CurrentModifiers;

    public Action? Begin;
    public Action? Release;
    public Action? Cancelled;

    public bool Pending => held is not null;

    /// <summary>
    /// True when the event belongs to the palette and must not reach anything else.
    /// The gesture does not own the hook; the caller passes this result through instead.
    /// </summary>
    public bool Handle(uint key, bool up, bool injected)
    {
        // Synthetic input never opens or closes the palette.
        if (injected) return false;

        if (up)
        {
            down.Remove(key);
            var wasConsumed = consumed.Remove(key);
            if (held == key)
            {
                held = null;
                Release?.Invoke();
            }
            // A release is swallowed only if its press was, so no app sees an unmatched key-up.
            return wasConsumed;
        }

        // Repeats repeat the first decision.
        if (!down.Add(key))       // auto-repeat while physically held
            return consumed.Contains(key);

        // Pressing another key while the trigger is held turns the gesture into a chord and aborts
        // it.
        if (held is not null && held != key)
        {
            Cancel();
            return false;
        }

        if (!VoiceHotkey.TryParse(Trigger(), out var spec) || VoiceHotkey.Reserved(spec) || !spec.Matches(key, Modifiers()))
            return false;
        if (!Allowed())
            return false;

        // Only modifiers may already be down; any other held key means the trigger is part of a
        // chord.
        foreach (var other in down)
        {
            if (other != key && VoiceHotkey.ModifierBit(other) == 0)
                return false;          // some other non-modifier key is involved
        }

        held = key;
        Begin?.Invoke();
        // Begin may call Cancel, which clears held.
        if (held != key) return false;     // the callback gave up, so behave exactly as before
        // A modifier-only trigger is never swallowed, so the modifier still reaches other windows.
        if (spec.ModifierOnly) return false;
        consumed.Add(key);
        return true;
    }

    public void Cancel()
    {
        // Cancelled fires at most once per Begin.
        if (held is null) return;
        held = null;
        Cancelled?.Invoke();
    }

    /// <summary>Called when the hook restarts or the hotkey changes, so stale state never leaks across.</summary>
    public void Reset()
    {
        Cancel();
        down.Clear();
        consumed.Clear();
    }
}
