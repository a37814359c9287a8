/*
 * Delivers recognized text into the target window, then optionally presses Enter. It also
 * describes hotkey gestures. Browser targets go to BrowserDelivery. Other targets must pass the
 * permission, settings and safety checks, be verified, and then get a single paste. VoiceGesture
 * classifies a hotkey and compares it against incoming key events.
 */
using System.Runtime.InteropServices;
using FlameSending.Models;
using FlameSending.Services;

namespace FlameSending.Voice;

public static class VoiceDelivery
{
    /// <summary>
    /// Paste runs only if prepare returns true. Any exception from either step becomes false.
    /// </summary>
    public static async Task<bool> PasteOnceAsync(Func<Task<bool>> prepare, Func<Task<bool>> paste)
    {
        try
        {
            var ready = await prepare();
            if (!ready) return false;
            return await paste();
        }
        catch { return false; }
    }

    public static async Task<bool> TryInsertAsync(
        string text,
        VoiceSettings settings,
        VoiceTarget? target,
        TextInjectionService injection,
        Func<bool> permitted
    )
    {
        if (target?.Browser == true)
        {
            // Pending injected input is flushed before the browser path takes over. The permission
            // lambda is passed on rather than checked here.
            await injection.FlushAsync();
            return await BrowserDelivery.InsertAsync(text, target, () => settings.AutomaticallyInsert && permitted());
        }
        if (
            !(
                settings.AutomaticallyInsert
                && target is not null
                && TargetSafe()
            )
        )
            return false;
        if (!await target.VerifyAsync())
            return false;

        try
        {
            if (
                !await PasteOnceAsync(
                    () => Task.FromResult(TargetSafe()),
                    () =>
                        injection.SendAsync(
                            text,
                            new Settings { Mode = "Instant Paste" },
                            target.Window,
                            TargetSafe
                        )
                )
            )
                return false;

            if (settings.AutoEnter)
            {
                await injection.FlushAsync();
                // Safety is rechecked after the flush. If it fails, Enter is skipped but the
                // method still returns true, because the text was pasted.
                if (TargetSafe() && await target.VerifyAsync())
                    Native.SendInput(
                        2,
                        [Native.Key(0x0D, false), Native.Key(0x0D, true)],
                        Marshal.SizeOf<Native.INPUT>()
                    );
            }
            return true;
        }
        catch
        {
            return false;
        }

        // Reads permitted() and the target's fast check on each call, so each check point sees the
        // current state.
        bool TargetSafe() => permitted() && target?.FastSafe() == true;
    }
}

public readonly record struct VoiceGesture(uint Key, uint Modifiers)
{
    /// <summary>
    /// True for the generic, left and right Shift, Ctrl and Alt virtual keys, nine codes in all.
    /// </summary>
    public bool ModifierOnly => Key is Native.VK_SHIFT or Native.VK_CONTROL or Native.VK_MENU or Native.VK_LSHIFT or Native.VK_RSHIFT or Native.VK_LCONTROL or Native.VK_RCONTROL or Native.VK_LMENU or Native.VK_RMENU;

    /// <summary>
    /// A key counts as typing only with no modifiers: digits and letters, numpad keys, the OEM
    /// punctuation range, Backspace, Enter or Space.
    /// </summary>
    public bool TypingKey =>
        Modifiers == 0 && Key is
            >= 0x30 and <= 0x5A or >= 0x60 and <= 0x6F or >= 0xBA and <= 0xE2
            or 0x08 or 0x0D or 0x20;

    /// <summary>
    /// The bit ModifierBit returns for the gesture's own key is removed from the incoming
    /// modifiers. The rest must equal Modifiers exactly, so any extra modifier makes the match
    /// fail.
    /// </summary>
    public bool Matches(uint key, uint modifiers) =>
        VoiceHotkey.KeyMatches(Key, key) && (modifiers & ~VoiceHotkey.ModifierBit(Key)) == Modifiers;
}
