using BlendIt.Core;

namespace BlendIt.Tests;

/// <summary>
/// Small in-memory rasters and layers, served to Render by path as the editor's cache serves them.
/// </summary>
internal static class Fixtures
{
    /// <summary>
    /// A raster whose every pixel takes its 0–1 colour from pick(x, y).
    /// </summary>
    public static Raster Make(int width, int height, Func<int, int, Rgb> pick)
    {
        var raster = Raster.Empty(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var c = pick(x, y); int p = (y * width + x) * 3;
                raster.Pixels[p] = Raster.Quantum(c.R * 65535); raster.Pixels[p + 1] = Raster.Quantum(c.G * 65535); raster.Pixels[p + 2] = Raster.Quantum(c.B * 65535);
            }
        return raster;
    }

    public static Raster Solid(double value) => Make(64, 64, (_, _) => new(value, value, value));

    public static Layer Layer(string path, Blend mode = Blend.Normal, double opacity = 1) => new() { Path = path, Name = path, Mode = mode, Opacity = opacity };

    /// <summary>
    /// Renders on a 64×64 canvas, loading each layer's raster from sources.
    /// </summary>
    public static Raster Render(Dictionary<string, Raster> sources, Layer[] layers, AutoBlendOptions? auto = null) =>
        Compositor.Render(layers, 64, 64, 64, path => sources[path], autoBlend: auto);

    /// <summary>
    /// Channel c of pixel (x, y) as a 0–1 value.
    /// </summary>
    public static double At(Raster raster, int x, int y, int c = 0) => raster.Pixels[(y * raster.Width + x) * 3 + c] / 65535.0;
}

internal sealed class Recorder<T> : IProgress<T>
{
    public List<T> Items { get; } = [];
    public void Report(T value) => Items.Add(value);
}
