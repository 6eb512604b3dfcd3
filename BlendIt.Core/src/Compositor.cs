/*
 * Renders an ordered list of layers into one 16-bit RGB raster sized by its long edge. Dimensions
 * checks the size. Render keeps a float RGB canvas that starts black and blends each layer over it
 * in turn. It reports progress before and after each layer and converts the canvas to 16-bit at
 * the end. Automatic blending may precompute edge weights for all layers. It also records which
 * pixels are covered, so a later layer's color match sees only what earlier layers drew.
 */
using System.Threading;

namespace BlendIt.Core;

public static class Compositor
{
    public static (int Width, int Height) Dimensions(int canvasWidth, int canvasHeight, int longEdge)
    {
        if (canvasWidth <= 0 || canvasHeight <= 0 || longEdge is < 64 or > 12000) throw new ArgumentException("Output long edge must be 64–12,000 pixels.");
        // Example: a 6000x4000 canvas with long edge 3000 gives scale .5 and an output of
        // 3000x2000.
        double scale = longEdge / (double)Math.Max(canvasWidth, canvasHeight);
        int width = Math.Max(1, (int)Math.Round(canvasWidth * scale)), height = Math.Max(1, (int)Math.Round(canvasHeight * scale));
        if ((long)width * height > 60_000_000) throw new ArgumentException("Output exceeds 60 megapixels. Reduce the long edge.");
        return (width, height);
    }

    public static Raster Render(IReadOnlyList<Layer> layers, int canvasWidth, int canvasHeight, int longEdge, Func<string, Raster> load, IProgress<RenderUpdate>? progress = null, CancellationToken token = default, AutoBlendOptions? autoBlend = null, Func<string, (int Width, int Height)>? sourceSize = null)
    {
        if (layers.Count is < 2 or > 100) throw new ArgumentException("A composite needs at least two exposures.");
        var (w, h) = Dimensions(canvasWidth, canvasHeight, longEdge);
        // Interleaved RGB in 0..1. The checked multiply throws instead of wrapping on overflow.
        var pixels = new float[checked(w * h * 3)];
        autoBlend ??= new AutoBlendOptions();
        bool automatic = autoBlend.SoftenEdges || autoBlend.MatchColors;
        bool[]? covered = automatic ? new bool[w * h] : null;
        if (!double.IsFinite(autoBlend.EdgeSoftness) || autoBlend.EdgeSoftness is < 0.01 or > 0.50) throw new ArgumentException("Edge softness must be 1–50%.");
        progress?.Report(new(0, layers.Count, autoBlend.SoftenEdges ? "Calculating overlapping edges…" : "Preparing canvas…"));
        float[]? edgeWeights = autoBlend.SoftenEdges ? AutoBlend.EdgeWeights(layers, w, h, load, sourceSize, autoBlend.EdgeSoftness, token) : null;
        for (int index = 0; index < layers.Count; index++)
        {
            token.ThrowIfCancellationRequested(); var layer = layers[index]; layer.Validate();
            progress?.Report(new(index, layers.Count, $"Blending layer {index + 1} of {layers.Count}: {layer.Name}"));
            if (layer.Visible && layer.Opacity > 0)
            {
                // The first layer always uses Normal at full strength, whatever its mode or
                // opacity, but it still needs opacity above 0 to be drawn.
                var source = load(layer.Path); var mode = index == 0 ? Blend.Normal : layer.Mode;
                var transform = new LayerTransform(layer, w, h, source.Width, source.Height);
                var correction = index > 0 && autoBlend.MatchColors ? AutoBlend.Match(source, pixels, covered!, w, h, transform, token) : ColorMatch.Identity;
                // The source already matches the output pixel for pixel. Indices are then read
                // directly, and sx, sy equal x, y, which is what Map would return.
                bool direct = source.Width == w && source.Height == h && layer.Scale == 1 && layer.Rotation == 0 && layer.X == 0 && layer.Y == 0 && !layer.FlipX && !layer.FlipY;
                Parallel.For(0, h, new ParallelOptions { CancellationToken = token }, y =>
                {
                    // Shortcut for an unweighted Lighten at opacity 1: a per-channel max over the
                    // whole row, matching Apply. It cannot hit layer 0, which is forced to Normal.
                    if (!automatic && direct && mode == Blend.Lighten && layer.Opacity == 1) { int o = y * w * 3; for (int i = o + w * 3; o < i; o++) pixels[o] = Math.Max(pixels[o], source.Pixels[o] / 65535f); return; }
                    for (int x = 0; x < w; x++)
                    {
                        int p = (y * w + x) * 3;
                        Rgb raw; double sx = x, sy = y;
                        if (direct) raw = new(source.Pixels[p] / 65535.0, source.Pixels[p + 1] / 65535.0, source.Pixels[p + 2] / 65535.0);
                        else { if (!transform.Map(x, y, out sx, out sy)) continue; raw = new(source.Sample(sx, sy, 0) / 65535, source.Sample(sx, sy, 1) / 65535, source.Sample(sx, sy, 2) / 65535); }
                        if (index > 0 && autoBlend.MatchColors) raw = correction.Apply(raw);
                        double ownership = index == 0 ? 1 : layer.Opacity;
                        // Scales ownership by this layer's feather divided by the strongest weight
                        // at the pixel. Example: own .3 against a maximum of .6 halves it, and the
                        // strongest layer keeps its full opacity.
                        if (autoBlend.SoftenEdges) { double own = AutoBlend.Feather(sx, sy, source.Width, source.Height, autoBlend.EdgeSoftness), max = Math.Max(own, edgeWeights![y * w + x]); ownership *= max > 1e-6 ? own / max : 1; }
                        var b = new Rgb(pixels[p], pixels[p + 1], pixels[p + 2]); var result = BlendMath.Apply(b, raw, mode, ownership);
                        pixels[p] = (float)result.R; pixels[p + 1] = (float)result.G; pixels[p + 2] = (float)result.B;
                        // Marks the pixel for color matching of later layers.
                        if (covered is not null && ownership > 0) covered[y * w + x] = true;
                    }
                });
            }
            progress?.Report(new(index + 1, layers.Count, $"Blended layer {index + 1} of {layers.Count}"));
        }
        var output = Raster.Empty(w, h);
        Parallel.For(0, output.Pixels.Length, new ParallelOptions { CancellationToken = token }, i => output.Pixels[i] = Raster.Quantum(pixels[i] * 65535));
        return output;
    }
}
