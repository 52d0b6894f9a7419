/*
 * Checks the pure rules without any window. Settings turns key=value text into values and back,
 * and Combo parses, prints and matches unlock combinations. PawDetector decides from presses and
 * releases, each stamped with a millisecond time, whether a press is a paw.
 */
using NekoKeyLock;
using Xunit;

public class SettingsRules
{
    [Fact]
    public void SaveThenLoadGivesTheSameValues()
    {
        var s = new Settings { Unlock = "Ctrl+Shift+F5", Auto = false, Mouse = true, Startup = true, Sound = false, IdleMin = 15 };
        // Saving, loading and saving again gives the same text, and CRLF input loads the same as
        // LF.
        var t = Settings.Load(s.Save());
        Assert.Equal(s.Save(), t.Save());
        Assert.Equal(t.Save(), Settings.Load(s.Save().Replace("\n", "\r\n")).Save());
    }

    [Fact]
    public void OnlyAnExactOneIsTrueAndAMissingKeyKeepsTheDefault()
    {
        // Only the exact value 1 is true, so yes and true read as false. Absent Startup and Unlock
        // keep their defaults, and null text gives all defaults with Auto on.
        var s = Settings.Load("auto=yes\nmouse=1\nsound=true\n");
        Assert.False(s.Auto);
        Assert.True(s.Mouse);
        Assert.False(s.Sound);
        Assert.False(s.Startup);
        Assert.Equal("Ctrl+Alt+L", s.Unlock);
        Assert.True(Settings.Load(null).Auto);
    }

    [Fact]
    public void IdleIsClampedAndAnUnparsableValueGivesZero()
    {
        // Idle minutes are clamped into 0 to 240: 500 becomes 240 and -5 becomes 0.
        Assert.Equal(240, Settings.Load("idle=500").IdleMin);
        Assert.Equal(0, Settings.Load("idle=-5").IdleMin);
        Assert.Equal(0, Settings.Load("idle=abc").IdleMin);
    }

    [Fact]
    public void AnUnlockValueThatParseRefusesKeepsTheDefault()
    {
        // Ctrl+K has too few modifiers, so the default stays; spaces and order in the text are
        // ignored and the stored form is canonical.
        Assert.Equal("Ctrl+Alt+L", Settings.Load("unlock=Ctrl+K").Unlock);
        Assert.Equal("Ctrl+Shift+K", Settings.Load("unlock= shift + ctrl + k ").Unlock);
    }
}

public class ComboRules
{
    [Theory]
    [InlineData("Ctrl+Alt+L", 'L')]
    [InlineData("ctrl + alt + 7", '7')]
    [InlineData("Ctrl+Alt+F1", 112)]
    [InlineData("Ctrl+Alt+F12", 123)]
    [InlineData("Ctrl+Alt+Space", 0x20)]
    [InlineData("Ctrl+Alt+Enter", 0x0D)]
    [InlineData("Ctrl+Alt+Esc", 0x1B)]
    [InlineData("Ctrl+Alt+Pause", 0x13)]
    [InlineData("Ctrl+Alt+scrolllock", 0x91)]
    public void ParseReadsKeysAndNames(string text, int vk)
    {
        // Key is a virtual-key code: letters and digits use their character codes and names map to
        // fixed codes, so F1 is 112 and F12 is 123.
        Assert.Equal(vk, Combo.Parse(text).Key);
    }

    [Theory]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+L")]
    [InlineData("Ctrl+Alt+F13")]
    [InlineData(null)]
    public void ParseRefusesNoKeyOrTooFewModifiers(string text)
    {
        // Two modifiers and one key are required, and F13 lies outside the accepted function keys.
        Assert.Null(Combo.Parse(text));
    }

    [Fact]
    public void ToStringGivesTheCanonicalText()
    {
        // Modifiers print as Ctrl, Alt, Shift and then the key, whatever the input's order or
        // case.
        Assert.Equal("Ctrl+Alt+Shift+F12", Combo.Parse("shift+f12+alt+ctrl").ToString());
        Assert.Equal("Alt+Shift+ScrollLock", Combo.Parse("SCROLLLOCK+Shift+Alt").ToString());
    }

    [Fact]
    public void MatchWantsTheModifiersExactly()
    {
        var c = Combo.Parse("Ctrl+Alt+L");
        // Modifiers must match exactly: an extra flag set or one missing fails, as does a
        // different key.
        Assert.True(c.Match(true, true, false, 'L'));
        Assert.False(c.Match(true, true, true, 'L'));
        Assert.False(c.Match(true, false, false, 'L'));
        Assert.False(c.Match(true, true, false, 'K'));
    }
}

public class PawRules
{
    [Fact]
    public void FourKeysDownAtOnceArePaws()
    {
        var p = new PawDetector();
        // Four non-modifier keys held at once make the fourth press a paw, however far apart in
        // time.
        Assert.False(p.Feed(65, true, 0));
        Assert.False(p.Feed(66, true, 1000));
        Assert.False(p.Feed(67, true, 2000));
        Assert.True(p.Feed(68, true, 3000));
    }

    // A key pressed and released at once (a release is never a paw); the answer is the press's.
    static bool Tap(PawDetector p, int vk, long ms)
    {
        // A release must never report a paw.
        bool paw = p.Feed(vk, true, ms);
        Assert.False(p.Feed(vk, false, ms + 1));
        return paw;
    }

    [Fact]
    public void SevenDifferentKeysWithin250MsArePawsButOneKeyHammeredIsNot()
    {
        var p = new PawDetector();
        // Thirty taps of one key within 150 ms never count. Keys 66 to 71 tapped 40 ms apart from
        // 1000 ms, then 72 at 1240 ms, make seven different keys within 240 ms, which is a paw.
        for (int i = 0; i < 30; i++)
            Assert.False(Tap(p, 65, i * 5));
        for (int vk = 66; vk < 72; vk++)
            Assert.False(Tap(p, vk, 1000 + (vk - 66) * 40));
        Assert.True(p.Feed(72, true, 1240));

        // The same seven keys 50 ms apart span 300 ms, too slow to be a paw.
        var slow = new PawDetector();
        for (int vk = 66; vk < 73; vk++)
            Assert.False(Tap(slow, vk, (vk - 66) * 50));
    }

    [Fact]
    public void AKeyHeldTwoSecondsIsAPawUnlessHoldingItIsNormal()
    {
        var p = new PawDetector();
        // Repeated presses of one held key become a paw 2000 ms after the first, not at 1999;
        // Backspace (8) held for 3000 ms never does.
        Assert.False(p.Feed(65, true, 0));
        Assert.False(p.Feed(65, true, 1999));
        Assert.True(p.Feed(65, true, 2000));
        Assert.False(p.Feed(8, true, 0));
        Assert.False(p.Feed(8, true, 1500));
        Assert.False(p.Feed(8, true, 3000));
        // B's key-up was never seen (e.g. across a secure desktop switch): its next press is a new one.
        Assert.False(p.Feed(66, true, 0));
        // The press at 5000 ms is taken as a new press, not a 5000 ms hold.
        Assert.False(p.Feed(66, true, 5000));
    }

    [Fact]
    public void ModifiersNeverCount()
    {
        var p = new PawDetector();
        // Left and right Shift, Ctrl and Alt, the plain Shift, Ctrl and Alt, both Windows keys and
        // Caps Lock are ignored, even when held 5000 ms. Three letters held with them stay below
        // four.
        foreach (int vk in new[] { 160, 161, 162, 163, 164, 165, 16, 17, 18, 91, 92, 20 })
            Assert.False(p.Feed(vk, true, 0));
        Assert.False(p.Feed(162, true, 5000));
        Assert.False(p.Feed(65, true, 0));
        Assert.False(p.Feed(66, true, 0));
        Assert.False(p.Feed(67, true, 0));
    }

    [Fact]
    public void ResetForgetsHeldKeys()
    {
        var p = new PawDetector();
        p.Feed(65, true, 0);
        p.Feed(66, true, 1000);
        p.Feed(67, true, 2000);
        // Reset clears held keys, so D is the only held key and A at 3000 ms is a fresh press, not
        // a 3000 ms hold.
        p.Reset();
        Assert.False(p.Feed(68, true, 3000));
        Assert.False(p.Feed(65, true, 3000));
    }
}
