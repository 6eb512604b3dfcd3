/*
 * Holds one exposure's placement and blend settings and raises change notifications for each of
 * them. Render reads these fields, and Validate limits their ranges. Snapshot gives an independent
 * copy.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BlendIt.Core;

public sealed class Layer : INotifyPropertyChanged
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Path { get; init; }
    public required string Name { get; init; }
    private Blend mode = Blend.Screen;
    public Blend Mode { get => mode; set { mode = value; Notify(); } }
    private double opacity = 0.55;
    public double Opacity { get => opacity; set { opacity = value; Notify(); } }
    private double scale = 1;
    public double Scale { get => scale; set { scale = value; Notify(); } }
    private double rotation;
    public double Rotation { get => rotation; set { rotation = value; Notify(); } }
    private double x;
    public double X { get => x; set { x = value; Notify(); } }
    private double y;
    public double Y { get => y; set { y = value; Notify(); } }
    private bool visible = true;
    public bool Visible { get => visible; set { visible = value; Notify(); } }
    private bool flipX;
    public bool FlipX { get => flipX; set { flipX = value; Notify(); } }
    private bool flipY;
    public bool FlipY { get => flipY; set { flipY = value; Notify(); } }
    private bool isBase;
    public bool IsBase { get => isBase; set { isBase = value; Notify(); } }
    /// <summary>
    /// Label text; only IsBase changes it, while Render decides the base by list position.
    /// </summary>
    public string Detail => IsBase ? "Base · Normal" : $"{BlendNames.Name(Mode)} · {Opacity:P0}";

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Every setter raises its own name plus Detail, even when the value did not change.
    /// </summary>
    private void Notify([CallerMemberName] string? name = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Detail))); }

    /// <summary>
    /// Keeps the same Id; the new instance starts with no PropertyChanged subscribers.
    /// </summary>
    public Layer Snapshot() => new() { Id = Id, Path = Path, Name = Name, Mode = Mode, Opacity = Opacity, Scale = Scale, Rotation = Rotation, X = X, Y = Y, Visible = Visible, FlipX = FlipX, FlipY = FlipY, IsBase = IsBase };

    public void Validate()
    {
        static bool In(double v, double low, double high) => double.IsFinite(v) && v >= low && v <= high;
        // Rejects non-finite values, undefined modes and settings out of range. Example: Scale 5
        // or X -120 throws.
        if (!Enum.IsDefined(Mode) || !In(Opacity, 0, 1) || !In(Scale, .1, 4) || !In(Rotation, -180, 180) || !In(X, -100, 100) || !In(Y, -100, 100)) throw new ArgumentException("Invalid settings for " + Name);
    }
}

public static class BlendNames
{
    /// <summary>
    /// Adds spaces to four two-word mode names; all others use the enum identifier.
    /// </summary>
    public static string Name(Blend mode) => mode switch { Blend.ColorBurn => "Color Burn", Blend.ColorDodge => "Color Dodge", Blend.SoftLight => "Soft Light", Blend.HardLight => "Hard Light", _ => mode.ToString() };
}
