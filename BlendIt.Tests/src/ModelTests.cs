/*
 * Tests the model types. It covers CanvasGeometry sizes; input manifests read with
 * System.Text.Json and checked by Validate; Raster thumbnails, crops, bilinear sampling and
 * 8/16-bit conversion; and Layer range checks, detail text, change notices and snapshots. The
 * culture test changes CurrentCulture and restores it in a finally block.
 */
using System.Globalization;
using System.Text.Json;
using BlendIt.Core;
using Xunit;

namespace BlendIt.Tests;

public class ModelTests
{
    [Fact]
    public void CanvasShapesGiveTheirAspectOrThePreviewAreaTimesOneHundred()
    {
        // Original keeps the image's pixel size, while the named shapes give small aspect pairs.
        Assert.Equal((4000, 3000), CanvasGeometry.Size(4000, 3000, CanvasShape.Original, 8, 6));
        Assert.Equal((3, 2), CanvasGeometry.Size(4000, 3000, CanvasShape.Landscape, 8, 6));
        Assert.Equal((1, 1), CanvasGeometry.Size(4000, 3000, CanvasShape.Square, 8, 6));
        Assert.Equal((2, 3), CanvasGeometry.Size(4000, 3000, CanvasShape.Portrait, 8, 6));
        // Preview multiplies the preview area by 100, so 4.5 × 3.0 becomes 450 × 300.
        Assert.Equal((450, 300), CanvasGeometry.Size(4000, 3000, CanvasShape.Preview, 4.5, 3.0));
        // A zero preview side gives the same 3:2 as Landscape.
        Assert.Equal((3, 2), CanvasGeometry.Size(4000, 3000, CanvasShape.Preview, 0, 3.0));
        Assert.Equal((3, 2), CanvasGeometry.Size(4000, 3000, CanvasShape.Preview, 4.5, 0));
    }

    /// <summary>
    /// Reads a manifest as Program.Main does: System.Text.Json with case-insensitive names.
    /// </summary>
    private static InputManifest Read(string json) =>
        JsonSerializer.Deserialize<InputManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    /// <summary>
    /// JSON-encodes a full temp path, so any backslashes are escaped inside the raw-string
    /// manifests.
    /// </summary>
    private static string Full(string name) => JsonSerializer.Serialize(Path.Combine(Path.GetTempPath(), name));

    [Fact]
    public void AGoodLightroomManifestIsReadAndPasses()
    {
        // The mixed-case keys check that property names are matched without regard to case.
        var manifest = Read($$"""{"inputs":[{{Full("a.tif")}},{{Full("b.tif")}}],"NAMES":["a","b"],"Receipt":{{Full("receipt.txt")}},"directory":{{Full("out")}}}""");
        manifest.Validate();
        Assert.Equal(["a", "b"], manifest.Names);
        Assert.Equal(Path.Combine(Path.GetTempPath(), "receipt.txt"), manifest.Receipt);
    }

    [Fact]
    public void ManifestsWithTooFewInputsMismatchedNamesOrRelativePathsAreRefused()
    {
        // Each manifest below breaks one rule: a single input, a name count that does not match
        // the inputs, no names, a relative input, a relative receipt, or a relative directory.
        string a = Full("a.tif"), b = Full("b.tif"), receipt = Full("r.txt"), directory = Full("out");
        foreach (var json in new[]
        {
            $$"""{"Inputs":[{{a}}],"Names":["a"],"Receipt":{{receipt}},"Directory":{{directory}}}""",
            $$"""{"Inputs":[{{a}},{{b}}],"Names":["a"],"Receipt":{{receipt}},"Directory":{{directory}}}""",
            $$"""{"Inputs":[{{a}},{{b}}],"Receipt":{{receipt}},"Directory":{{directory}}}""",
            $$"""{"Inputs":[{{a}},"b.tif"],"Names":["a","b"],"Receipt":{{receipt}},"Directory":{{directory}}}""",
            $$"""{"Inputs":[{{a}},{{b}}],"Names":["a","b"],"Receipt":"r.txt","Directory":{{directory}}}""",
            $$"""{"Inputs":[{{a}},{{b}}],"Names":["a","b"],"Receipt":{{receipt}},"Directory":"out"}""",
        })
            Assert.Throws<ArgumentException>(() => Read(json).Validate());
    }

    /// <summary>
    /// Red rises with x and green with y, so every pixel's channels identify its position.
    /// </summary>
    private static Raster Ramp(int width, int height) => Fixtures.Make(width, height, (x, y) => new(x / (double)width, y / (double)height, 0));

    [Fact]
    public void ThumbnailsNeverEnlargeAndKeepTheAspect()
    {
        var raster = Ramp(400, 200);
        // Asking for the raster's own width returns the same instance rather than a copy.
        Assert.Same(raster, raster.Thumbnail(400));
        var small = raster.Thumbnail(100);
        // The scale is 4, so output 10 maps to (10 + .5) × 4 − .5 = 41.5.
        Assert.Equal((100, 50), (small.Width, small.Height));
        // Pixel centres line up: output (10, 20) samples source (41.5, 81.5).
        Assert.Equal(raster.Sample(41.5, 81.5, 0), small.Pixels[(20 * 100 + 10) * 3], 0);
    }

    [Fact]
    public void CropTakesTheZoomedWindowAroundTheCentreInsideTheImage()
    {
        var raster = Ramp(100, 50);
        // Zoom 2 halves each side of the 100 × 50 image, and the window starts at 50 − 25 = 25
        // across.
        var crop = raster.Crop(false, 2, .5, .5);
        Assert.Equal((50, 25), (crop.Width, crop.Height));
        // The window starts at column 25 and row 12 (12.5 rounds to even).
        Assert.Equal(raster.Pixels[(12 * 100 + 25) * 3 + 1], crop.Pixels[1]);
        // Both the red and green channels must come from the same source pixel.
        Assert.Equal(raster.Pixels[(12 * 100 + 25) * 3], crop.Pixels[0]);
        // A square crop uses the shorter side; a centre past the edge is clamped inside.
        var corner = raster.Crop(true, 1, 1, 1);
        Assert.Equal((50, 50), (corner.Width, corner.Height));
        // With the centre clamped, the 50-wide window sits at the right edge, so its first pixel
        // is source pixel (50, 0).
        Assert.Equal(raster.Pixels[50 * 3], corner.Pixels[0]);
        // Zoom must lie within 1 to 10; NaN is refused too.
        foreach (var zoom in new[] { .99, 10.01, double.NaN })
            Assert.Throws<ArgumentOutOfRangeException>(() => raster.Crop(false, zoom, .5, .5));
    }

    [Fact]
    public void SampleInterpolatesBilinearlyAndClampsToTheEdges()
    {
        // The 4 × 2 raster's red values run 0 to 300 on the top row and 1000 to 1300 on the
        // bottom.
        var raster = new Raster(4, 2, [0, 0, 0, 100, 0, 0, 200, 0, 0, 300, 0, 0, 1000, 0, 0, 1100, 0, 0, 1200, 0, 0, 1300, 0, 0]);
        Assert.Equal(225, raster.Sample(2.25, 0, 0), 9);
        // Halfway between 225 on the top row and 1225 on the bottom gives 725.
        Assert.Equal(725, raster.Sample(2.25, .5, 0), 9);
        // Coordinates outside the raster clamp to the nearest corner pixel.
        Assert.Equal(0, raster.Sample(-5, -5, 0));
        Assert.Equal(1300, raster.Sample(9, 9, 0));
    }

    [Fact]
    public void EightAndSixteenBitConversionsRoundTripAndQuantumClamps()
    {
        byte[] bytes = [0, 1, 128, 254, 255, 7];
        var raster = Raster.FromRgb24(2, 1, bytes);
        // Each byte is multiplied by 257, so 7 becomes 1799.
        Assert.Equal([0, 257, 32896, 65278, 65535, 1799], raster.Pixels);
        Assert.Equal(bytes, raster.ToRgb24Bytes());
        // 16-bit values round to the nearest byte: 128 / 257 gives 0 and 129 / 257 gives 1.
        Assert.Equal([0, 1, 255], new Raster(1, 1, [128, 129, 65535]).ToRgb24Bytes());
        // A 2 × 2 raster needs 12 bytes, but only six are given.
        Assert.Throws<ArgumentException>(() => Raster.FromRgb24(2, 2, bytes));
        // Quantum clamps to 0..65535 and rounds to the nearest integer.
        Assert.Equal(new ushort[] { 0, 65535, 3, 0 }, new[] { -3, 70000, 2.6, .4 }.Select(Raster.Quantum));
    }

    [Fact]
    public void LayerValidateRefusesOutOfRangeAndNonFiniteSettings()
    {
        // Every value here sits exactly on a limit and must be accepted.
        new Layer { Path = "p", Name = "n", Opacity = 1, Scale = 4, Rotation = -180, X = 100, Y = -100 }.Validate();
        foreach (var set in new Action<Layer>[]
        {
            l => l.Opacity = 1.01, l => l.Opacity = -.01, l => l.Scale = .09, l => l.Scale = 4.01, l => l.Rotation = 180.5,
            l => l.X = -100.5, l => l.Y = 101, l => l.Y = double.NaN, l => l.Scale = double.PositiveInfinity, l => l.Mode = (Blend)99,
        })
        {
            // Each case starts from a fresh layer so that only one setting is out of range.
            var layer = new Layer { Path = "p", Name = "n" }; set(layer);
            Assert.Throws<ArgumentException>(layer.Validate);
        }
    }

    [Fact]
    public void DetailNamesTheBaseOrTheModeWithACulturePercent()
    {
        var previous = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
            var layer = new Layer { Path = "p", Name = "n", Mode = Blend.ColorBurn };
            // An unset opacity shows as 55%.
            Assert.Equal("Color Burn · 55%", layer.Detail);
            layer.Mode = Blend.Screen;
            Assert.Equal("Screen · 55%", layer.Detail);
            layer.IsBase = true;
            // A base layer shows Normal whatever its mode.
            Assert.Equal("Base · Normal", layer.Detail);
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR");
            layer.IsBase = false;
            // French percent formatting differs from en-US, so the detail must follow the current
            // culture.
            Assert.Equal("Screen · " + .55.ToString("P0", CultureInfo.GetCultureInfo("fr-FR")), layer.Detail);
            Assert.NotEqual("Screen · 55%", layer.Detail);
        }
        finally { CultureInfo.CurrentCulture = previous; }
        Assert.Equal("Color Dodge", BlendNames.Name(Blend.ColorDodge));
        Assert.Equal("Soft Light", BlendNames.Name(Blend.SoftLight));
        Assert.Equal("Hard Light", BlendNames.Name(Blend.HardLight));
        Assert.Equal("Luminosity", BlendNames.Name(Blend.Luminosity));
    }

    [Fact]
    public void EachChangeAnnouncesThePropertyAndDetail()
    {
        var layer = new Layer { Path = "p", Name = "n" };
        var names = new List<string?>();
        layer.PropertyChanged += (_, e) => names.Add(e.PropertyName);
        layer.Opacity = .3; layer.FlipY = true; layer.IsBase = true;
        // Each setter announces its own property and then Detail, even FlipY.
        Assert.Equal(["Opacity", "Detail", "FlipY", "Detail", "IsBase", "Detail"], names);
    }

    [Fact]
    public void SnapshotKeepsItsValuesWhenTheOriginalChanges()
    {
        var layer = new Layer { Path = "p", Name = "n", Mode = Blend.Hue, Opacity = .7, Scale = 2, Rotation = 15, X = 5, Y = -5, FlipX = true, Visible = false };
        var copy = layer.Snapshot();
        layer.Opacity = .1; layer.Mode = Blend.Darken; layer.X = 60; layer.Visible = true; layer.FlipX = false;
        // The copy keeps the original's Id together with every earlier setting.
        Assert.Equal((layer.Id, Blend.Hue, .7, 2.0, 15.0, 5.0, -5.0, true, false), (copy.Id, copy.Mode, copy.Opacity, copy.Scale, copy.Rotation, copy.X, copy.Y, copy.FlipX, copy.Visible));
    }
}
