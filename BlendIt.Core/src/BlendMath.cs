/*
 * Pixel math for layer compositing, on RGB values normally in 0..1. BlendMath.Apply takes a
 * per-channel formula from Channel, or builds a hue, saturation or luminosity mix from Lum, SetSat
 * and SetLum. It then mixes that result over the backdrop by opacity and clamps it. LayerTransform
 * maps an output pixel back into a layer's source image. AutoBlend uses that mapping to build
 * feathered edge weights and a gain and bias that pull a layer's colors toward the canvas.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BlendIt.Core;

/// <summary>
/// The operators work on each component and never clamp, so intermediate values may leave 0..1
/// until Apply clamps them.
/// </summary>
public readonly record struct Rgb(double R, double G, double B)
{
    public static Rgb operator +(Rgb a, Rgb b) => new(a.R + b.R, a.G + b.G, a.B + b.B);
    public static Rgb operator -(Rgb a, Rgb b) => new(a.R - b.R, a.G - b.G, a.B - b.B);
    public static Rgb operator *(Rgb a, double s) => new(a.R * s, a.G * s, a.B * s);
}

public static class BlendMath
{
    /// <summary>
    /// b is the backdrop and s the incoming layer. Average returns s here and differs from Normal
    /// only because Apply halves its opacity. Modes that mix channels throw here, since Apply
    /// handles them. Example ColorBurn with b=.5 and s=.8: 1 - .5/.8 = .375. ColorDodge with b=.3
    /// and s=.5: .3/.5 = .6. Overlay picks its branch from the backdrop, HardLight from the source.
    /// </summary>
    public static double Channel(double b, double s, Blend mode) => mode switch
    {
        Blend.Normal or Blend.Average => s,
        Blend.Darken => Math.Min(b, s),
        Blend.Multiply => b * s,
        Blend.ColorBurn => b >= 1 ? 1 : s <= 0 ? 0 : 1 - Math.Min(1, (1 - b) / s),
        Blend.Lighten => Math.Max(b, s),
        Blend.Screen => b + s - b * s,
        Blend.Additive => Math.Min(1, b + s),
        Blend.ColorDodge => b <= 0 ? 0 : s >= 1 ? 1 : Math.Min(1, b / (1 - s)),
        Blend.Overlay => b <= .5 ? 2 * b * s : 1 - 2 * (1 - b) * (1 - s),
        Blend.HardLight => s <= .5 ? 2 * b * s : 1 - 2 * (1 - b) * (1 - s),
        Blend.SoftLight => s <= .5 ? b - (1 - 2 * s) * b * (1 - b) : b + (2 * s - 1) * ((b <= .25 ? ((16 * b - 12) * b + 4) * b : Math.Sqrt(b)) - b),
        Blend.Difference => Math.Abs(b - s),
        Blend.Exclusion => b + s - 2 * b * s,
        _ => throw new ArgumentException("This blend mode requires RGB channels.")
    };
    private static double Clamp(double x) => Math.Clamp(x, 0, 1);
    private static double Lum(Rgb c) => .30 * c.R + .59 * c.G + .11 * c.B;
    private static double Sat(Rgb c) => Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B));
    /// <summary>
    /// Pulls every channel toward the luminance by one shared factor, so the lowest channel is not
    /// below 0 and the highest not above 1, while Lum stays unchanged.
    /// </summary>
    private static Rgb Clip(Rgb c)
    {
        var l = Lum(c); var n = Math.Min(c.R, Math.Min(c.G, c.B)); var x = Math.Max(c.R, Math.Max(c.G, c.B));
        if (n < 0) c = new(l + (c.R - l) * l / (l - n), l + (c.G - l) * l / (l - n), l + (c.B - l) * l / (l - n));
        if (x > 1) c = new(l + (c.R - l) * (1 - l) / (x - l), l + (c.G - l) * (1 - l) / (x - l), l + (c.B - l) * (1 - l) / (x - l));
        return c;
    }
    /// <summary>
    /// Adds the same offset to every channel to reach luminance l, then Clip brings any channel
    /// that went out of range back in.
    /// </summary>
    private static Rgb SetLum(Rgb c, double l) { var d = l - Lum(c); return Clip(new(c.R + d, c.G + d, c.B + d)); }
    private static Rgb SetSat(Rgb c, double s)
    {
        var mn = Math.Min(c.R, Math.Min(c.G, c.B)); var mx = Math.Max(c.R, Math.Max(c.G, c.B));
        // The lowest channel becomes 0, the highest becomes s and the middle channel scales in
        // proportion. A gray input gives black, which SetLum then raises to gray at the target
        // luminance.
        return mx <= mn ? new(0, 0, 0) : new((c.R - mn) * s / (mx - mn), (c.G - mn) * s / (mx - mn), (c.B - mn) * s / (mx - mn));
    }
    public static Rgb Apply(Rgb b, Rgb s, Blend mode, double opacity)
    {
        var raw = mode switch
        {
            Blend.Hue => SetLum(SetSat(s, Sat(b)), Lum(b)),
            Blend.Saturation => SetLum(SetSat(b, Sat(s)), Lum(b)),
            Blend.Color => SetLum(s, Lum(b)),
            Blend.Luminosity => SetLum(b, Lum(s)),
            _ => new Rgb(Channel(b.R, s.R, mode), Channel(b.G, s.G, mode), Channel(b.B, s.B, mode))
        };
        // With Average at opacity 1, a is .5, so the result is (b + s) / 2.
        var a = opacity * (mode == Blend.Average ? 0.5 : 1);
        var c = b * (1 - a) + raw * a;
        return new Rgb(Clamp(c.R), Clamp(c.G), Clamp(c.B));
    }
}

public readonly struct LayerTransform
{
    private readonly double fit;
    private readonly double c, s;
    private readonly double cx, cy;
    private readonly bool flipX, flipY;
    private readonly int sw, sh;

    public LayerTransform(Layer layer, int w, int h, int sourceWidth, int sourceHeight)
    {
        sw = sourceWidth; sh = sourceHeight;
        // Fits the whole source inside the canvas, then applies the layer's Scale. Example: a
        // 400x200 source on a 200x100 canvas at Scale 1 gives min(.5, .5) = .5.
        fit = Math.Min(w / (double)sw, h / (double)sh) * layer.Scale;
        var angle = layer.Rotation * Math.PI / 180;
        c = Math.Cos(angle); s = Math.Sin(angle);
        // The layer center in canvas pixels. X and Y are percent of canvas size, so X = 100 puts
        // the center one full width right of the middle.
        cx = w * (.5 + layer.X / 100); cy = h * (.5 + layer.Y / 100);
        flipX = layer.FlipX; flipY = layer.FlipY;
    }

    public bool Map(int x, int y, out double sx, out double sy)
    {
        var dx = x + .5 - cx; var dy = y + .5 - cy;
        // Rotates pixel-center offsets by the inverse of the layer angle, which undoes the layer
        // rotation.
        var rx = c * dx + s * dy; var ry = -s * dx + c * dy;
        if (flipX) rx = -rx;
        if (flipY) ry = -ry;
        // Converts back to source index coordinates, where pixel k spans k-.5..k+.5. The result is
        // true only for points inside the source, edges included.
        sx = rx / fit + sw / 2.0 - .5; sy = ry / fit + sh / 2.0 - .5;
        return sx >= -.5 && sy >= -.5 && sx <= sw - .5 && sy <= sh - .5;
    }
}

public sealed record AutoBlendOptions(bool SoftenEdges = false, bool MatchColors = false, double EdgeSoftness = 0.20);

public readonly record struct ColorMatch(Rgb Gain, Rgb Bias)
{
    public static ColorMatch Identity => new(new(1, 1, 1), new(0, 0, 0));
    public Rgb Apply(Rgb c) => new(Math.Clamp(c.R * Gain.R + Bias.R, 0, 1), Math.Clamp(c.G * Gain.G + Bias.G, 0, 1), Math.Clamp(c.B * Gain.B + Bias.B, 0, 1));
}

public static class AutoBlend
{
    /// <summary>
    /// Smoothstep that rises from 0 at the nearest source border to 1 at softness × the shorter
    /// side. Example: 1000x800 at .2 gives a 160 px ramp, so 80 px in yields .5 and 40 px in about
    /// .16.
    /// </summary>
    public static double Feather(double sx, double sy, int width, int height, double softness = .20)
    {
        var distance = Math.Min(Math.Min(sx + .5, width - .5 - sx), Math.Min(sy + .5, height - .5 - sy));
        double t = Math.Clamp(distance / (Math.Min(width, height) * softness), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// For each canvas pixel, keeps the highest feather × opacity over the visible layers that
    /// cover it. Render compares each layer against this maximum. A size callback avoids loading a
    /// raster only to read its dimensions.
    /// </summary>
    public static float[] EdgeWeights(IReadOnlyList<Layer> layers, int w, int h, Func<string, Raster> load, Func<string, (int Width, int Height)>? size, double softness, CancellationToken token)
    {
        float[] result = new float[w * h];
        foreach (var layer in layers)
        {
            layer.Validate();
            if (!layer.Visible || layer.Opacity <= 0) continue;
            token.ThrowIfCancellationRequested();
            (int W, int H) dims;
            if (size is not null) dims = size(layer.Path);
            else { var raster = load(layer.Path); dims = (raster.Width, raster.Height); }
            var t = new LayerTransform(layer, w, h, dims.W, dims.H);
            Parallel.For(0, h, new ParallelOptions { CancellationToken = token }, y => { for (int x = 0; x < w; x++) if (t.Map(x, y, out var sx, out var sy)) { int i = y * w + x; result[i] = Math.Max(result[i], (float)(Feather(sx, sy, dims.W, dims.H, softness) * layer.Opacity)); } });
        }
        return result;
    }

    /// <summary>
    /// Per channel, fits a gain and bias that carry the source's mean and spread onto the canvas
    /// already drawn, using only pixels that earlier layers covered. About a 64x64 grid is sampled.
    /// </summary>
    public static ColorMatch Match(Raster source, float[] canvas, bool[] covered, int w, int h, LayerTransform transform, CancellationToken token)
    {
        double[] sa = new double[3], sc = new double[3], qa = new double[3], qc = new double[3]; int count = 0;
        int step = Math.Max(1, h / 64);
        for (int y = 0; y < h; y += step)
        {
            token.ThrowIfCancellationRequested();
            for (int x = 0; x < w; x += Math.Max(1, w / 64))
            {
                int i = y * w + x;
                if (!covered[i] || !transform.Map(x, y, out var sx, out var sy)) continue;
                double[] a = [source.Sample(sx, sy, 0) / 65535, source.Sample(sx, sy, 1) / 65535, source.Sample(sx, sy, 2) / 65535];
                double[] b = [canvas[i * 3], canvas[i * 3 + 1], canvas[i * 3 + 2]];
                // Drops samples that are near black in every channel or near white in every
                // channel, on either side.
                if (a.Max() < .005 || a.Min() > .995 || b.Max() < .005 || b.Min() > .995) continue;
                for (int c = 0; c < 3; c++) { sa[c] += a[c]; sc[c] += b[c]; qa[c] += a[c] * a[c]; qc[c] += b[c] * b[c]; }
                count++;
            }
        }
        if (count < 32) return ColorMatch.Identity;
        double[] gain = new double[3], bias = new double[3];
        for (int c = 0; c < 3; c++)
        {
            double ma = sa[c] / count, mb = sc[c] / count;
            double va = Math.Sqrt(Math.Max(0, qa[c] / count - ma * ma)), vb = Math.Sqrt(Math.Max(0, qc[c] / count - mb * mb));
            // Gain is the standard deviation of the canvas divided by that of the source. Example:
            // source mean .4 with sd .1 and canvas mean .5 with sd .15 give gain 1.5 and bias -.1.
            gain[c] = va < .02 ? 1 : Math.Clamp(vb / va, .5, 2);
            bias[c] = Math.Clamp(mb - ma * gain[c], -.25, .25);
        }
        return new(new(gain[0], gain[1], gain[2]), new(bias[0], bias[1], bias[2]));
    }
}
