/*
 * Covers Hotkey parsing and the mapping of a pointer position to a radial sector. Parse must
 * produce equal values for every accepted spelling of one combination and must refuse malformed
 * text. Sector takes an offset from the centre, a radius of 90 and a sector count.
 */
using FlameSending.Services;
using Xunit;

namespace FlameSending.Tests;

public class HotkeyTests
{
    /// <summary>
    /// Each row pairs two spellings that must parse to the same value: modifier order and case,
    /// "control" for Ctrl, D1 for 1, and key aliases such as Return, Next and Oem2.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Alt+K", "alt + control + k")]
    [InlineData("Ctrl+Alt+Shift+Win+D1", "Win+Shift+Alt+Ctrl+1")]
    [InlineData("Enter", "Return")]
    [InlineData("Ctrl+PageDown", "Ctrl+Next")]
    [InlineData("Shift+OemQuestion", "Shift+Oem2")]
    public void SpellingsOfOneCombinationAreEqual(string a, string b) => Assert.Equal(Hotkey.Parse(a), Hotkey.Parse(b));

    [Fact]
    public void NamesTheAppWritesParse()
    {
        // Hotkey holds a virtual-key code and a modifier mask. The numpad 1 key and the top-row 1
        // key get different codes, which the last assertion relies on.
        Assert.Equal(new Hotkey(0x61, 0), Hotkey.Parse("NumPad1"));
        Assert.Equal(new Hotkey(0x70, 0), Hotkey.Parse("F1"));
        Assert.Equal(new Hotkey(0x4B, Native.MOD_CONTROL | Native.MOD_ALT), Hotkey.Parse("Ctrl+Alt+K"));
        // VoiceHotkey.Format writes a modifier-only gesture as its key after the other modifiers.
        Assert.Equal(new Hotkey(0x10, Native.MOD_CONTROL), Hotkey.Parse("Ctrl+Shift"));
        Assert.NotEqual(Hotkey.Parse("NumPad1"), Hotkey.Parse("1"));
    }

    /// <summary>
    /// The refused forms are null, empty, a trailing plus, a repeated modifier, a modifier after
    /// the key, a generic and a side-specific Alt together, an unknown key name and an out-of-range
    /// function key.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("Ctrl+")]
    [InlineData("Ctrl+Ctrl+K")]
    [InlineData("K+Ctrl")]
    [InlineData("Shift+Shift")]
    [InlineData("Alt+LeftAlt")]
    [InlineData("Ctrl+Banana")]
    [InlineData("F25")]
    public void BadSpellingsAreRefused(string? text)
    {
        Assert.False(Hotkey.TryParse(text, out _));
        // The two methods must agree: TryParse returns false exactly where Parse throws
        // FormatException.
        if (text is not null) Assert.Throws<FormatException>(() => Hotkey.Parse(text));
    }
}

public class RadialGeometryTests
{
    /// <summary>
    /// Screen y grows downward, so (0,-50) is straight up and gives sector 0. Sectors are centred
    /// on their direction: with 8 sectors, (-20,-60) is about 18° left of the top and stays in 0,
    /// while (-40,-60) is about 34° left and falls in 7. A point too near the centre, such as
    /// (5,5), or beyond radius 90, such as (100,0), gives -1.
    /// </summary>
    [Theory]
    [InlineData(0, -50, 8, 0)]
    [InlineData(50, 0, 4, 1)]
    [InlineData(0, 50, 4, 2)]
    [InlineData(-50, 0, 4, 3)]
    [InlineData(-20, -60, 8, 0)]
    [InlineData(-40, -60, 8, 7)]
    [InlineData(60, 30, 12, 4)]
    [InlineData(5, 5, 8, -1)]
    [InlineData(100, 0, 8, -1)]
    public void SectorsRunClockwiseFromTheTop(double x, double y, int sectors, int expected) =>
        Assert.Equal(expected, FlameSending.Views.RadialGeometry.Sector(x, y, 90, sectors));
}
