/*
 * Checks BlendMath's colour rules against worked values. Per-channel modes are tested through both
 * Channel and Apply, opacity mixing through Apply, and the whole-pixel modes (Hue, Saturation,
 * Color, Luminosity) through a luminance weighted 0.30, 0.59 and 0.11. Channel is also checked to
 * refuse those four modes. Each test builds its own colours, so no state is shared between tests.
 */
using BlendIt.Core;
using Xunit;

namespace BlendIt.Tests;

public class BlendMathTests
{
    /// <summary>
    /// Each row is base, source and expected result. For example, Multiply gives .5 × .6 = .3, and
    /// Screen gives 1 − .5 × .4 = .8. Additive's sum of 1.1 is held at 1. Overlay switches on the
    /// base (2 × .25 × .6 = .3), while HardLight switches on the source (2 × .6 × .25 = .3). The
    /// ColorBurn and ColorDodge rows with a source of 0 or 1 pin the divide-by-edge cases.
    /// </summary>
    [Theory]
    [InlineData(Blend.Normal, .2, .6, .6)]
    [InlineData(Blend.Darken, .2, .6, .2)]
    [InlineData(Blend.Lighten, .2, .6, .6)]
    [InlineData(Blend.Multiply, .5, .6, .3)]
    [InlineData(Blend.Screen, .5, .6, .8)]
    [InlineData(Blend.Additive, .5, .6, 1)]
    [InlineData(Blend.Difference, .2, .6, .4)]
    [InlineData(Blend.Exclusion, .5, .6, .5)]
    [InlineData(Blend.Overlay, .25, .6, .3)]
    [InlineData(Blend.Overlay, .75, .6, .8)]
    [InlineData(Blend.HardLight, .6, .25, .3)]
    [InlineData(Blend.HardLight, .6, .75, .8)]
    [InlineData(Blend.SoftLight, .5, .25, .375)]
    [InlineData(Blend.SoftLight, .125, .75, .234375)]
    [InlineData(Blend.SoftLight, .64, .75, .72)]
    [InlineData(Blend.ColorBurn, .75, .5, .5)]
    [InlineData(Blend.ColorBurn, .25, .5, 0)]
    [InlineData(Blend.ColorBurn, 1, 0, 1)]
    [InlineData(Blend.ColorBurn, .5, 0, 0)]
    [InlineData(Blend.ColorDodge, .25, .5, .5)]
    [InlineData(Blend.ColorDodge, .75, .5, 1)]
    [InlineData(Blend.ColorDodge, 0, 1, 0)]
    [InlineData(Blend.ColorDodge, .5, 1, 1)]
    public void SeparableModesBlendEachChannel(Blend mode, double b, double s, double expected)
    {
        // The third argument compares to ten decimal places, so floating-point residue does not
        // fail the test.
        Assert.Equal(expected, BlendMath.Channel(b, s, mode), 10);
        // Apply keeps each channel with its own: the red and blue inputs are swapped copies.
        var result = BlendMath.Apply(new(b, .5, s), new(s, .5, b), mode, 1);
        Assert.Equal(expected, result.R, 10);
        // The base's blue is s and the source's blue is b, so the blue channel must equal Channel
        // with the arguments swapped.
        Assert.Equal(BlendMath.Channel(s, b, mode), result.B, 10);
    }

    [Fact]
    public void OpacityMixesWithTheBaseAndAverageUsesHalfOfIt()
    {
        // Average at full opacity gives (.2 + .6) / 2 = .4. At half opacity it is .2 + .5 × (.4 −
        // .2) = .3.
        Assert.Equal(new Rgb(.4, .4, .4), Round(BlendMath.Apply(new(.2, .2, .2), new(.6, .6, .6), Blend.Average, 1)));
        Assert.Equal(new Rgb(.3, .3, .3), Round(BlendMath.Apply(new(.2, .2, .2), new(.6, .6, .6), Blend.Average, .5)));
        // Normal at a quarter opacity gives .2 + .25 × (.6 − .2) = .3, and Screen at zero opacity
        // returns the base unchanged.
        Assert.Equal(new Rgb(.3, .3, .3), Round(BlendMath.Apply(new(.2, .2, .2), new(.6, .6, .6), Blend.Normal, .25)));
        Assert.Equal(new Rgb(.2, .2, .2), Round(BlendMath.Apply(new(.2, .2, .2), new(.6, .6, .6), Blend.Screen, 0)));
    }

    /// <summary>
    /// Rounds to ten places so that comparing whole colours is not upset by floating-point residue.
    /// </summary>
    private static Rgb Round(Rgb c) => new(Math.Round(c.R, 10), Math.Round(c.G, 10), Math.Round(c.B, 10));
    private static double Lum(Rgb c) => .30 * c.R + .59 * c.G + .11 * c.B;

    [Fact]
    public void WholePixelModesKeepTheLuminanceTheyPromise()
    {
        // The base's luminance is .06 + .236 + .066 = .362, which Hue, Saturation and Color must
        // all keep.
        var b = new Rgb(.2, .4, .6); var s = new Rgb(.9, .7, .3);
        var hue = BlendMath.Apply(b, s, Blend.Hue, 1);
        var saturation = BlendMath.Apply(b, s, Blend.Saturation, 1);
        var color = BlendMath.Apply(b, s, Blend.Color, 1);
        foreach (var c in new[] { hue, saturation, color }) Assert.Equal(Lum(b), Lum(c), 10);
        // Hue and Color follow the source's order of channels, Saturation the base's.
        Assert.True(hue.R > hue.G && hue.G > hue.B && color.R > color.G && color.G > color.B);
        Assert.True(saturation.B > saturation.G && saturation.G > saturation.R);
        // Hue gives the base's spread (0.4), Saturation the source's (0.6).
        Assert.Equal(.4, hue.R - hue.B, 10);
        Assert.Equal(.6, saturation.B - saturation.R, 10);
        // Luminosity keeps the source's luminance instead.
        Assert.Equal(Lum(s), Lum(BlendMath.Apply(b, s, Blend.Luminosity, 1)), 10);
        // A bright target pushes the blue channel past 1; clipping keeps the luminance.
        var bright = BlendMath.Apply(b, new(1, .9, .6), Blend.Luminosity, 1);
        Assert.Equal(Lum(new(1, .9, .6)), Lum(bright), 10);
        Assert.Equal(1, bright.B, 10);
        // A dark target pushes red below 0.
        var dark = BlendMath.Apply(new(.1, .4, .9), new(.05, .05, .05), Blend.Luminosity, 1);
        Assert.Equal(.05, Lum(dark), 10);
        Assert.Equal(0, dark.R, 10);
        // A grey source has no hue, so Hue leaves a grey of the base's luminance.
        var grey = BlendMath.Apply(b, new(.5, .5, .5), Blend.Hue, 1);
        Assert.Equal(Round(new(Lum(b), Lum(b), Lum(b))), Round(grey));
    }

    [Fact]
    public void ChannelRefusesTheWholePixelModes()
    {
        // All four whole-pixel modes must throw, because Channel sees only one channel.
        foreach (var mode in new[] { Blend.Hue, Blend.Saturation, Blend.Color, Blend.Luminosity })
            Assert.Throws<ArgumentException>(() => BlendMath.Channel(.5, .5, mode));
    }
}
