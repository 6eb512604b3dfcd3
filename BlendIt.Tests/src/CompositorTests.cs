using BlendIt.Core;
using Xunit;
using static BlendIt.Tests.Fixtures;

namespace BlendIt.Tests;

public class CompositorTests
{
    [Fact]
    public void RenderDrawsTheBaseNormalAndBlendsEachVisibleLayerWithItsModeAndOpacity()
    {
        var sources = new Dictionary<string, Raster> { ["base"] = Solid(.4), ["half"] = Solid(.5), ["white"] = Solid(1) };
        var layers = new[]
        {
            // Multiply on the empty canvas would give black, and partial opacity would mix in the
            // black, so the base must be drawn Normal at full strength.
            Layer("base", Blend.Multiply, .55),
            Layer("half", Blend.Multiply, .5),
            new Layer { Path = "white", Name = "hidden", Mode = Blend.Difference, Opacity = 1, Visible = false },
            Layer("white", Blend.Difference, 0),
        };
        var progress = new Recorder<RenderUpdate>();
        var result = Compositor.Render(layers, 64, 64, 64, path => sources[path], progress);
        double half = Fixtures.At(sources["half"], 0, 0), expected = .4 * .5 + .4 * half * .5;
        Assert.All(result.Pixels, p => Assert.Equal(expected, p / 65535.0, 4));
        Assert.Equal((4, 4), (progress.Items[^1].Completed, progress.Items[^1].Total));
        Assert.Equal(0, progress.Items[0].Completed);
    }

    [Fact]
    public void RenderRefusesTooFewLayersInvalidSettingsAndACancelledToken()
    {
        var sources = new Dictionary<string, Raster> { ["a"] = Solid(.5) };
        Assert.Throws<ArgumentException>(() => Render(sources, [Layer("a")]));
        Assert.Throws<ArgumentException>(() => Render(sources, [Layer("a"), Layer("a", Blend.Screen, 1.5)]));
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() => Compositor.Render([Layer("a"), Layer("a")], 64, 64, 64, path => sources[path], token: cancelled.Token));
    }

    [Fact]
    public void LightenAtFullOpacityKeepsTheBrighterComponent()
    {
        // A direct, unscaled Lighten layer at full opacity takes the row-copy path.
        var sources = new Dictionary<string, Raster>
        {
            ["left"] = Make(64, 64, (x, _) => x < 32 ? new(.8, .1, .5) : new(.2, .2, .2)),
            ["right"] = Make(64, 64, (x, _) => x < 32 ? new(.3, .6, .5) : new(.7, .1, .9)),
        };
        var result = Render(sources, [Layer("left"), Layer("right", Blend.Lighten)]);
        Assert.Equal([.8, .6, .5], Enumerable.Range(0, 3).Select(c => Math.Round(Fixtures.At(result, 10, 10, c), 3)));
        Assert.Equal([.7, .2, .9], Enumerable.Range(0, 3).Select(c => Math.Round(Fixtures.At(result, 50, 10, c), 3)));
    }

    [Fact]
    public void DimensionsKeepTheCanvasAspectWithinTheEdgeAndPixelLimits()
    {
        Assert.Equal((1500, 1000), Compositor.Dimensions(3000, 2000, 1500));
        Assert.Equal((64, 64), Compositor.Dimensions(1, 1, 64));
        Assert.Equal((12000, 4000), Compositor.Dimensions(3, 1, 12000));
        Assert.Equal((7745, 7745), Compositor.Dimensions(1, 1, 7745));
        foreach (var (w, h, edge) in new[] { (3000, 2000, 63), (3000, 2000, 12001), (0, 2000, 1500), (1, 1, 7746) })
            Assert.Throws<ArgumentException>(() => Compositor.Dimensions(w, h, edge));
    }

    /// <summary>
    /// Renders a source (by default red on the left half, blue on the right) as the only drawn layer.
    /// </summary>
    private static Raster Place(Action<Layer> set, Raster? source = null)
    {
        var sources = new Dictionary<string, Raster> { ["halves"] = source ?? Make(64, 64, (x, _) => x < 32 ? new(1, 0, 0) : new(0, 0, 1)) };
        var layer = Layer("halves"); set(layer);
        return Render(sources, [layer, new Layer { Path = "halves", Name = "hidden", Visible = false }]);
    }

    /// <summary>
    /// "R", "B" or "-" (black) at a pixel of a placed render.
    /// </summary>
    private static string Colour(Raster r, int x, int y) => Fixtures.At(r, x, y, 0) > .9 ? "R" : Fixtures.At(r, x, y, 2) > .9 ? "B" : Fixtures.At(r, x, y, 0) + Fixtures.At(r, x, y, 2) < .01 ? "-" : "?";

    [Fact]
    public void PlacementMovesScalesRotatesAndFlipsTheSourceOnTheCanvas()
    {
        string Row(Raster r, int y) => string.Concat(new[] { 4, 20, 44, 60 }.Select(x => Colour(r, x, y)));
        string Column(Raster r, int x) => string.Concat(new[] { 4, 20, 44, 60 }.Select(y => Colour(r, x, y)));
        Assert.Equal("RRBB", Row(Place(_ => { }), 32));
        // X = 50 puts the centre on the right edge, so the red left half fills the right half.
        Assert.Equal("--RR", Row(Place(l => l.X = 50), 32));
        Assert.Equal("BB--", Row(Place(l => l.X = -50), 32));
        // Y = -50 puts the centre on the top edge.
        Assert.Equal("RR--", Column(Place(l => l.Y = -50), 16));
        Assert.Equal("BBRR", Row(Place(l => l.FlipX = true), 32));
        var tall = Make(64, 64, (_, y) => y < 32 ? new(1, 0, 0) : new(0, 0, 1));
        Assert.Equal("BBRR", Column(Place(l => l.FlipY = true, tall), 32));
        Assert.Equal("RRBB", Column(Place(l => l.FlipX = true, tall), 32));
        Assert.Equal("-RB-", Row(Place(l => l.Scale = .5), 32));
        Assert.Equal("RRBB", Column(Place(l => l.Rotation = 90), 32));
        Assert.Equal("BBRR", Row(Place(l => l.Rotation = 180), 32));
        // A 2:1 source is contained in the square canvas: full width, rows 16 to 47.
        var wide = Place(_ => { }, Make(128, 64, (x, _) => x < 64 ? new(1, 0, 0) : new(0, 0, 1)));
        Assert.Equal("-RR-", Column(wide, 4));
    }

    [Fact]
    public void SoftenEdgesRemovesTheHardSeamAtALayersEdge()
    {
        var sources = new Dictionary<string, Raster> { ["base"] = Solid(.4), ["upper"] = Solid(.55) };
        Layer[] Stack() { var b = Layer("base"); b.Scale = .75; return [b, Layer("upper", Blend.Screen)]; }
        // The scaled base ends between columns 7 and 8; Screen over it is brighter than over black.
        double Step(Raster r) => Math.Abs(Fixtures.At(r, 8, 32) - Fixtures.At(r, 7, 32));
        Assert.True(Step(Render(sources, Stack())) > .1);
        var soft = Render(sources, Stack(), new AutoBlendOptions(SoftenEdges: true));
        Assert.True(Step(soft) < .04);
        // A ramp under a pixel wide leaves the seam hard.
        Assert.True(Step(Render(sources, Stack(), new AutoBlendOptions(true, false, .01))) > .1);
        // Away from every edge nothing changes.
        Assert.Equal(Fixtures.At(Render(sources, Stack()), 32, 32), Fixtures.At(soft, 32, 32), 3);
    }

    [Fact]
    public void MatchColorsPullsAnOverlayToTheCanvasTones()
    {
        var sources = new Dictionary<string, Raster>
        {
            ["base"] = Make(64, 64, (x, y) => (x + y) % 2 == 0 ? new(.25, .25, .25) : new(.35, .35, .35)),
            ["upper"] = Make(64, 64, (x, y) => (x + y) % 2 == 0 ? new(.5, .5, .5) : new(.7, .7, .7)),
        };
        var layers = new[] { Layer("base"), Layer("upper") };
        Assert.Equal(.7, Fixtures.At(Render(sources, layers), 1, 0), 3);
        // Gain 0.5 and bias 0 map the overlay's 0.5 and 0.7 onto the base's 0.25 and 0.35.
        var matched = Render(sources, layers, new AutoBlendOptions(MatchColors: true));
        Assert.Equal(.25, Fixtures.At(matched, 0, 0), 3);
        Assert.Equal(.35, Fixtures.At(matched, 1, 0), 3);
    }

    [Fact]
    public void MatchColorsNeedsThirtyTwoSamplesAndBoundsTheBias()
    {
        // Only the lit base pixels are usable samples; black ones are skipped as clipped.
        double Matched(int lit)
        {
            var sources = new Dictionary<string, Raster> { ["base"] = Make(64, 64, (x, y) => y * 64 + x < lit ? new(.3, .3, .3) : new(0, 0, 0)), ["upper"] = Solid(.6) };
            return Fixtures.At(Render(sources, [Layer("base"), Layer("upper")], new AutoBlendOptions(MatchColors: true)), 63, 63);
        }
        Assert.Equal(.6, Matched(31), 3);
        // The flat overlay keeps gain 1; the bias of -0.3 is held at -0.25.
        Assert.Equal(.35, Matched(32), 3);
    }

    [Fact]
    public void EdgeSoftnessOutsideOneToFiftyPercentIsRefused()
    {
        var sources = new Dictionary<string, Raster> { ["a"] = Solid(.5) };
        foreach (var softness in new[] { .009, .501, double.NaN })
            Assert.Throws<ArgumentException>(() => Render(sources, [Layer("a"), Layer("a")], new AutoBlendOptions(true, false, softness)));
        foreach (var softness in new[] { .01, .5 })
            Render(sources, [Layer("a"), Layer("a")], new AutoBlendOptions(true, false, softness));
    }

    [Fact]
    public void PreviewSelectionHidesUnselectedLayersInTheSnapshotsOnly()
    {
        var layers = new[] { Layer("a"), Layer("b"), Layer("c"), Layer("d") };
        layers[1].Visible = false;
        var selected = layers.Take(2).Select(l => l.Id);
        var isolated = PreviewSelection.Capture(layers, selected, true);
        Assert.Equal([true, false, false, false], isolated.Select(l => l.Visible));
        Assert.Equal(layers.Select(l => l.Id), isolated.Select(l => l.Id));
        Assert.Equal([true, false, true, true], layers.Select(l => l.Visible));
        Assert.Equal([true, false, true, true], PreviewSelection.Capture(layers, selected, false).Select(l => l.Visible));
        Assert.DoesNotContain(isolated, layers.Contains);
    }
}
