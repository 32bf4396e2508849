/*
 * Checks the rules under the overlay's settings: colour strings round-trip with alpha kept, a
 * clone shares no state with its original, excluded keys are stored once, and keys get keycap
 * names.
 */
using KeystrokeVisualizer.Config;
using KeystrokeVisualizer.Input;

namespace KeystrokeVisualizer.Tests;

public class RulesTests
{
    [Fact]
    public void ToHexAndTheColourReadersAgreeWithAlphaKept()
    {
        // ARGB 0x12, 0x34, 0x56, 0x78 packs to 0x12345678, which ToHex writes as eight hex digits
        // after the hash.
        var color = Color.FromArgb(0x12, 0x34, 0x56, 0x78);
        var settings = new AppSettings { BackgroundColor = AppSettings.ToHex(color) };

        Assert.Equal("#12345678", settings.BackgroundColor);
        Assert.Equal(color.ToArgb(), settings.BackgroundColorValue.ToArgb());
    }

    [Fact]
    public void CloneIsIndependentOfTheOriginal()
    {
        var original = new AppSettings();
        var clone = original.Clone();

        // CopyFrom gives the clone a list of its own, so adding to the original's list leaves the
        // clone's empty.
        original.ExcludedKeys.Add("Tab");
        original.MaxKeysShown = 9;

        Assert.Empty(clone.ExcludedKeys);
        Assert.Equal(new AppSettings().MaxKeysShown, clone.MaxKeysShown);
    }

    [Fact]
    public void SetExcludedKeysStoresAKeyOnce()
    {
        var settings = new AppSettings();
        // Distinct keeps the first Tab and drops the second, so Tab, D1 remain in that order.
        settings.SetExcludedKeys(new[] { Keys.Tab, Keys.D1, Keys.Tab });

        Assert.Equal(new[] { Keys.Tab, Keys.D1 }, settings.ExcludedKeyValues.ToArray());
    }

    [Theory]
    [InlineData(Keys.D1, "1")]
    [InlineData(Keys.Return, "Enter")]
    [InlineData(Keys.OemPeriod, ".")]
    [InlineData(Keys.F5, "F5")]
    public void DescribeNamesKeysReadably(Keys key, string name) =>
        Assert.Equal(name, KeyNames.Describe(key));
}
