/*
 * Builds a WPF window that blends several exposures into one image. The constructor creates every
 * control in code, wires the events and turns the manifest's inputs into an observable list of
 * layers whose top row is the base. Edits to selected layers go through Apply or Move, which
 * refresh the controls once and queue a debounced preview. Previews render thumbnails on a worker
 * thread, and only the newest result is shown. Saving renders every layer at full resolution from
 * the source files, writes the image, then records its path in the manifest's receipt file before
 * closing. A one-slot semaphore keeps preview and save renders from overlapping, and the busy flag
 * locks editing while a save runs.
 */
namespace BlendIt.Windows;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using BlendIt.Core;
using Microsoft.Win32;

public sealed partial class Editor : Window
{
    /// <summary>
    /// Custom drag-and-drop format; its payload is a comma-joined list of layer Guids, and DragOver
    /// accepts only data that carries this format.
    /// </summary>
    private const string DragFormat = "BlendIt.LayerIds";
    private readonly InputManifest manifest;
    /// <summary>
    /// Pixel size of the first input, read once in the constructor; it feeds the canvas shape
    /// calculation and the default long edge.
    /// </summary>
    private readonly int sourceWidth;
    private readonly int sourceHeight;
    /// <summary>
    /// Starts at a 3:2 ratio until UpdateCanvas receives the first real size from layout.
    /// </summary>
    private int canvasWidth = 3;
    private int canvasHeight = 2;
    private readonly ComboBox canvasShape;
    private readonly ObservableCollection<Layer> layers;
    private readonly ListBox list;
    private readonly System.Windows.Controls.Image image;
    private readonly TextBlock status;
    private readonly TextBlock selectionLabel;
    private readonly TextBlock count;
    private readonly CheckBox previewSelectedOnly;
    private readonly CheckBox softenEdges;
    private readonly CheckBox matchColors;
    private readonly Slider edgeSoftness;
    private readonly TextBlock edgeSoftnessLabel;
    private readonly TextBlock saveScope;
    private readonly TextBox path;
    private readonly TextBox longEdge;
    private readonly ComboBox format;
    private readonly ComboBox mode;
    private readonly ProgressBar progress;
    private readonly Button save;
    private readonly Button cancel;
    private readonly Button makeBase;
    private readonly Button up;
    private readonly Button down;
    private readonly Button reset;
    private readonly CheckBox flipX;
    private readonly CheckBox flipY;
    /// <summary>
    /// Slider and label for each setting name, filled by AddSlider; UpdateControls walks it to show
    /// the current values.
    /// </summary>
    private readonly Dictionary<string, (Slider Slider, TextBlock Label)> sliders = [];
    /// <summary>
    /// Controls that work only with exactly one selected layer: the flip boxes and every slider
    /// except Opacity.
    /// </summary>
    private readonly List<System.Windows.Controls.Control> singleControls = [];
    /// <summary>
    /// Controls that SetBusy switches off while a save runs.
    /// </summary>
    private readonly List<System.Windows.Controls.Control> editingControls = [];
    /// <summary>
    /// One-slot gate shared by Preview and Save, so only one render runs at a time; Save waits here
    /// for a running preview to release it.
    /// </summary>
    private readonly SemaphoreSlim renderGate = new(1, 1);
    /// <summary>
    /// Debounce timer: QueuePreview restarts it on each edit, so a burst of slider moves causes a
    /// single render 160 ms after the last one.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer previewTimer = new() { Interval = TimeSpan.FromMilliseconds(160) };
    /// <summary>
    /// Cancelled when the window closes; preview token sources are linked to it, and thumbnail
    /// loading checks it between files.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Token source of the preview render now running, kept so that a newer edit or a save can
    /// cancel it.
    /// </summary>
    private CancellationTokenSource? previewCancellation;
    /// <summary>
    /// Preview thumbnails keyed by input path, ignoring case; empty until LoadSources replaces it,
    /// and Preview looks each layer up here instead of reading the file.
    /// </summary>
    private Dictionary<string, Raster> cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The edge softness slider runs from 1 to 50 and is passed on as a fraction, so the default 20
    /// becomes 0.2.
    /// </summary>
    private AutoBlendOptions AutoOptions => new(
        softenEdges.IsChecked == true,
        matchColors.IsChecked == true,
        edgeSoftness.Value / 100d);

    /// <summary>
    /// Re-entrancy guard: while set, values written by code into controls and layer property
    /// changes do not feed back into layer edits or previews.
    /// </summary>
    private bool updating;
    /// <summary>
    /// True while a save runs; it blocks edits, previews and closing.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set once thumbnails are ready; previews and saving stay off until then.
    /// </summary>
    private bool loaded;
    private bool closed;
    /// <summary>
    /// Incremented for each queued preview; a finished render is shown only if no newer request has
    /// arrived.
    /// </summary>
    private int revision;
    /// <summary>
    /// Full output path; its folder, name and extension change separately through Choose Folder,
    /// the format box and the save dialog.
    /// </summary>
    private string destination;
    /// <summary>
    /// Pointer position where a framing drag began on the image; originalX and originalY hold the
    /// layer's position at that moment.
    /// </summary>
    private Point? framingStart;
    private Point? dragStart;
    private double originalX;
    private double originalY;
    /// <summary>
    /// Ids of the layers picked up by a handle press, held until the pointer moves far enough to
    /// start a drag.
    /// </summary>
    private string[]? dragged;

    /// <summary>
    /// Expects manifest.Inputs and manifest.Names to be parallel arrays with at least one entry;
    /// the first input's size is read here synchronously, and thumbnails load only after the window
    /// is shown.
    /// </summary>
    public Editor(InputManifest manifest)
    {
        this.manifest = manifest;
        (sourceWidth, sourceHeight) = ImageIO.Size(manifest.Inputs[0]);
        // UpdateCanvas casts the selected index straight to CanvasShape, so the item order must
        // match that enum's order.
        canvasShape = new()
        {
            ItemsSource = new[] { "Preview area", "Original photo", "Landscape 3:2", "Square", "Portrait 2:3" },
            SelectedIndex = 0,
            MinWidth = 130,
            Margin = new Thickness(6),
        };

        layers = [];
        list = new ListBox { SelectionMode = System.Windows.Controls.SelectionMode.Extended, Margin = new Thickness(8), MinWidth = 220 };
        image = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.Uniform };
        status = new TextBlock { Text = "Preparing exposures…", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 4, 12, 4) };
        selectionLabel = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
        count = new TextBlock { Margin = new Thickness(8) };
        previewSelectedOnly = new() { Content = "Preview selected layers only", IsChecked = true, Margin = new Thickness(12, 6, 12, 4) };
        softenEdges = new() { Content = "Soften overlapping edges", Margin = new Thickness(0, 6, 0, 6) };
        matchColors = new() { Content = "Match tones and colors", Margin = new Thickness(0, 6, 0, 6) };
        edgeSoftness = new() { Minimum = 1, Maximum = 50, Value = 20, Margin = new Thickness(0, 4, 0, 8) };
        edgeSoftnessLabel = new TextBlock { Text = "Edge softness · 20%" };
        saveScope = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12, 0, 12, 4),
            Foreground = System.Windows.Media.Brushes.DimGray,
        };
        path = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        longEdge = new() { Width = 72, Margin = new Thickness(6), VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        // Defaults to the source's long edge, capped at 7745; Save parses this text with the
        // invariant culture.
        longEdge.Text = Math.Min(7745, Math.Max(sourceWidth, sourceHeight)).ToString(CultureInfo.InvariantCulture);
        // Index 1 means JPEG in both the format handler and Save, so the item order matters.
        format = new ComboBox { ItemsSource = new[] { "16-bit TIFF", "JPEG · 95%" }, SelectedIndex = 0, MinWidth = 130, Margin = new Thickness(6) };
        mode = new ComboBox { MinWidth = 170, Margin = new Thickness(0, 0, 0, 12) };
        progress = new() { Minimum = 0, Maximum = 1, Height = 7, Margin = new Thickness(12, 0, 12, 8) };

        // Stays disabled until LoadSources finishes the thumbnails.
        save = new() { Content = "Save Composite…", IsDefault = true, IsEnabled = false };
        cancel = new() { Content = "Cancel" };
        makeBase = new() { Content = "Move to Top · Make Base" };
        up = new() { Content = "↑" };
        down = new() { Content = "↓" };
        reset = new() { Content = "Reset Layer" };
        flipX = new() { Content = "Flip H", Margin = new Thickness(4) };
        flipY = new() { Content = "Flip V", Margin = new Thickness(4) };

        // The default output sits beside the inputs as a TIFF, which matches the format box's
        // initial choice.
        destination = Path.Combine(manifest.Directory, "BlendIt-Composite.tif");
        for (int i = 0; i < manifest.Inputs.Length; i++)
        {
            // The first input becomes the base at full opacity in Normal mode, and each other
            // input starts as an Average overlay at 55%, the same defaults that Reset Layer
            // restores.
            var layer = new Layer
            {
                Path = manifest.Inputs[i],
                Name = manifest.Names[i],
                Mode = i == 0 ? Blend.Normal : Blend.Average,
                Opacity = i == 0 ? 1 : 0.55,
                IsBase = i == 0,
            };
            // Every layer property change reaches LayerChanged, including the visibility checkbox
            // in each row.
            layer.PropertyChanged += LayerChanged;
            layers.Add(layer);
        }

        Title = "BlendIt — Multiple Exposure Studio";
        Width = 1240;
        Height = 850;
        MinWidth = 1020;
        MinHeight = 700;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(247, 247, 248));
        Foreground = System.Windows.Media.Brushes.Black;

        var root = new System.Windows.Controls.DockPanel();
        Content = root;
        var titleRow = new TextBlock { Text = $"BlendIt     ·     {layers.Count} exposures", FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(18) };
        System.Windows.Controls.DockPanel.SetDock(titleRow, System.Windows.Controls.Dock.Top);
        root.Children.Add(titleRow);
        var footer = new System.Windows.Controls.StackPanel();
        System.Windows.Controls.DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(footer);
        footer.Children.Add(previewSelectedOnly);
        footer.Children.Add(status);
        footer.Children.Add(saveScope);
        footer.Children.Add(progress);

        var fileRow = new System.Windows.Controls.DockPanel { Margin = new Thickness(12, 2, 12, 4) };
        footer.Children.Add(fileRow);
        var choose = new Button { Content = "Choose Folder…" };
        System.Windows.Controls.DockPanel.SetDock(choose, System.Windows.Controls.Dock.Right);
        fileRow.Children.Add(choose);
        fileRow.Children.Add(new TextBlock { Text = "Save path: ", FontWeight = FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        fileRow.Children.Add(path);

        var actions = new System.Windows.Controls.DockPanel { Margin = new Thickness(12, 2, 12, 12) };
        footer.Children.Add(actions);
        var actionButtons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        System.Windows.Controls.DockPanel.SetDock(actionButtons, System.Windows.Controls.Dock.Right);
        actions.Children.Add(actionButtons);
        actionButtons.Children.Add(cancel);
        actionButtons.Children.Add(save);
        var toolbar = new System.Windows.Controls.WrapPanel();
        actions.Children.Add(toolbar);
        toolbar.Children.Add(new TextBlock { Text = "Canvas", VerticalAlignment = System.Windows.VerticalAlignment.Center });
        toolbar.Children.Add(canvasShape);
        toolbar.Children.Add(format);
        toolbar.Children.Add(new TextBlock { Text = "Long edge", VerticalAlignment = System.Windows.VerticalAlignment.Center });
        toolbar.Children.Add(longEdge);
        toolbar.Children.Add(new TextBlock { Text = "px", VerticalAlignment = System.Windows.VerticalAlignment.Center });

        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(245) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(285) });
        root.Children.Add(grid);

        var layerPanel = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.Grid.SetColumn(layerPanel, 0);
        grid.Children.Add(layerPanel);
        var header = new TextBlock { Text = "LAYERS · Top row = base\nShift-click for a range. Ctrl-click to add layers.\nDrag the ☰ handle to reorder.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12), Foreground = System.Windows.Media.Brushes.DimGray };
        System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
        layerPanel.Children.Add(header);
        var bottom = new System.Windows.Controls.StackPanel { Margin = new Thickness(8) };
        System.Windows.Controls.DockPanel.SetDock(bottom, System.Windows.Controls.Dock.Bottom);
        layerPanel.Children.Add(bottom);
        var selectionRow = new System.Windows.Controls.DockPanel();
        var selectAll = new Button { Content = "Select All" };
        System.Windows.Controls.DockPanel.SetDock(selectAll, System.Windows.Controls.Dock.Right);
        selectionRow.Children.Add(selectAll);
        selectionRow.Children.Add(count);
        bottom.Children.Add(selectionRow);
        bottom.Children.Add(makeBase);
        var layerButtons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        layerButtons.Children.Add(up); layerButtons.Children.Add(down); layerButtons.Children.Add(reset);
        bottom.Children.Add(layerButtons);
        // The ListBox shows the layer collection directly, so reordering layers reorders the rows
        // and row 0 is the base.
        list.ItemsSource = layers;
        list.ItemTemplate = LayerTemplate();
        System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(list, System.Windows.Controls.ScrollBarVisibility.Disabled);
        list.ItemContainerStyle = new System.Windows.Style(typeof(System.Windows.Controls.ListBoxItem))
        {
            Setters = { new System.Windows.Setter(System.Windows.Controls.Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch) },
        };
        layerPanel.Children.Add(list);

        var canvas = new System.Windows.Controls.Border { Background = System.Windows.Media.Brushes.Black, Margin = new Thickness(8), Child = image };
        System.Windows.Controls.Grid.SetColumn(canvas, 1);
        grid.Children.Add(canvas);
        // The canvas size follows both the size of the preview area and the chosen shape.
        canvas.SizeChanged += (_, _) => UpdateCanvas();
        canvasShape.SelectionChanged += (_, _) => UpdateCanvas();

        var controlsPanel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
        var control = new System.Windows.Controls.Border
        {
            Child = new System.Windows.Controls.ScrollViewer { Content = controlsPanel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto },
        };
        System.Windows.Controls.Grid.SetColumn(control, 2);
        grid.Children.Add(control);

        controlsPanel.Children.Add(new TextBlock { Text = "EXPOSURE SETTINGS", Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 0, 0, 14) });
        controlsPanel.Children.Add(selectionLabel);
        controlsPanel.Children.Add(new TextBlock { Text = "Blend mode" });
        controlsPanel.Children.Add(mode);
        // Slider ranges are in display units: percent for opacity and scale, degrees for rotation,
        // and percent of the canvas for position.
        AddSlider(controlsPanel, "Opacity", 0, 100);
        AddSlider(controlsPanel, "Scale", 10, 400);
        AddSlider(controlsPanel, "Rotation", -180, 180);
        AddSlider(controlsPanel, "Horizontal", -100, 100);
        AddSlider(controlsPanel, "Vertical", -100, 100);
        var flips = new System.Windows.Controls.WrapPanel();
        flips.Children.Add(flipX); flips.Children.Add(flipY);
        controlsPanel.Children.Add(flips);
        singleControls.AddRange([flipX, flipY]);
        controlsPanel.Children.Add(new TextBlock
        {
            Text = "The base renders Normal. Any blend mode can be applied to selected overlays. Positions are percentages of the canvas; positive values move right/down.\n\nsRGB output · 12,000 px / 60 MP maximum.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 0),
            Foreground = System.Windows.Media.Brushes.DimGray,
        });
        controlsPanel.Children.Add(new System.Windows.Controls.Separator { Margin = new Thickness(0, 16, 0, 8) });
        controlsPanel.Children.Add(new TextBlock { Text = "AUTO BLEND", Foreground = System.Windows.Media.Brushes.DimGray });
        controlsPanel.Children.Add(softenEdges);
        controlsPanel.Children.Add(matchColors);
        controlsPanel.Children.Add(edgeSoftnessLabel);
        controlsPanel.Children.Add(edgeSoftness);
        controlsPanel.Children.Add(new TextBlock
        {
            Text = "Softens all overlapping image boundaries, including the base. Larger softness gives a wider fade. Tone matching applies to overlays; manual settings stay editable.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = System.Windows.Media.Brushes.DimGray,
        });

        // Switching softening on or off also enables or disables the softness slider through
        // UpdateControls.
        softenEdges.Click += (_, _) =>
        {
            UpdateControls();
            QueuePreview();
        };
        matchColors.Click += (_, _) => QueuePreview();
        edgeSoftness.ValueChanged += (_, _) =>
        {
            edgeSoftnessLabel.Text = $"Edge softness · {edgeSoftness.Value:0}%";
            QueuePreview();
        };

        // Save and Cancel are left out because SetBusy sets them separately.
        editingControls.AddRange([
            list, mode, format, longEdge, choose, selectAll, makeBase, up, down, reset,
            flipX, flipY, previewSelectedOnly, canvasShape,
        ]);
        // Relies on the AddSlider calls above having filled sliders already.
        editingControls.AddRange(sliders.Values.Select(v => v.Slider));
        editingControls.AddRange([softenEdges, matchColors, edgeSoftness]);

        foreach (var button in new[] { save, cancel, choose, selectAll, makeBase, up, down, reset })
        {
            button.Padding = new Thickness(10, 6, 10, 6);
            button.Margin = new Thickness(3);
        }

        // Ignored while Move rebuilds the selection, because Move refreshes once itself.
        list.SelectionChanged += (_, _) =>
        {
            if (updating) return;
            UpdateControls();
            QueuePreview();
        };

        selectAll.Click += (_, _) => list.SelectAll();

        previewSelectedOnly.Click += (_, _) => QueuePreview();

        // A chosen mode is written to the selected overlays only, and the base keeps Normal; the
        // "Mixed" entry only reports disagreement and is never applied.
        mode.SelectionChanged += (_, _) =>
        {
            if (updating || busy || mode.SelectedItem is not string name) return;
            var choice = Enum.GetValues<Blend>().FirstOrDefault(m => BlendNames.Name(m) == name);
            if (name == "Mixed") return;
            Apply(l => { if (!l.IsBase) l.Mode = choice; });
        };

        flipX.Click += (_, _) => ApplySingle(l => l.FlipX = flipX.IsChecked == true);
        flipY.Click += (_, _) => ApplySingle(l => l.FlipY = flipY.IsChecked == true);
        // Moving the single selection to index 0 makes it the base, because Move reassigns IsBase
        // by position.
        makeBase.Click += (_, _) => { if (Selected.Count == 1) Move(new[] { Selected[0].Id }, 0); };
        up.Click += (_, _) => Step(-1);
        down.Click += (_, _) => Step(1);
        // Restores the constructor's defaults, chosen by whether the layer is the base at the
        // moment.
        reset.Click += (_, _) => ApplySingle(l =>
        {
            l.Mode = l.IsBase ? Blend.Normal : Blend.Average;
            l.Opacity = l.IsBase ? 1 : 0.55;
            l.Scale = 1;
            l.X = l.Y = l.Rotation = 0;
            l.FlipX = l.FlipY = false;
            l.Visible = true;
        });

        format.SelectionChanged += (_, _) =>
        {
            // Only the extension changes; the folder and the name stay.
            destination = Path.ChangeExtension(destination, format.SelectedIndex == 1 ? "jpg" : "tif");
            UpdatePath();
        };

        choose.Click += (_, _) =>
        {
            var picker = new OpenFolderDialog { Title = "Choose where to save the composite", InitialDirectory = Path.GetDirectoryName(destination) };
            if (picker.ShowDialog(this) == true)
            {
                // Keeps the current file name and swaps in the chosen folder.
                destination = Path.Combine(picker.FolderName, Path.GetFileName(destination));
                UpdatePath();
            }
        };

        save.Click += async (_, _) => await Save();
        cancel.Click += (_, _) => Close();
        // The timer is stopped first so that one tick gives one preview; further edits restart it.
        previewTimer.Tick += async (_, _) => { previewTimer.Stop(); await Preview(); };

        InstallReordering();
        InstallFraming();
        UpdatePath();
        // Every layer starts selected, so with "selected only" checked the first preview still
        // shows them all; the QueuePreview this triggers does nothing before loading.
        list.SelectAll();
        UpdateControls();

        // Thumbnails load only once the window is shown, so the window appears before decoding
        // starts.
        Loaded += async (_, _) => await LoadSources();
        // Closing is refused during a save, whether it comes from the title bar or from code.
        Closing += (_, e) => { if (busy) e.Cancel = true; };
        // After closing, pending loads and previews are cancelled, and the closed flag stops late
        // callbacks from touching controls.
        Closed += (_, _) =>
        {
            closed = true;
            lifetime.Cancel();
            previewCancellation?.Cancel();
            previewTimer.Stop();
        };
        // Escape closes like Cancel, except during a save.
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape && !busy) Close(); };
    }

    /// <summary>
    /// Builds each row: a drag handle docked right, a visibility checkbox docked left, and the name
    /// above the detail text in the remaining space. InstallReordering looks for the handle's
    /// "drag" tag to start a drag.
    /// </summary>
    private static DataTemplate LayerTemplate()
    {
        var item = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.DockPanel));
        item.SetValue(System.Windows.Controls.DockPanel.MarginProperty, new Thickness(2,7,2,7));
        var handle = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        handle.SetValue(System.Windows.Controls.TextBlock.TextProperty, "☰");
        handle.SetValue(System.Windows.FrameworkElement.TagProperty, "drag");
        handle.SetValue(System.Windows.Controls.DockPanel.DockProperty, System.Windows.Controls.Dock.Right);
        handle.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        item.AppendChild(handle);
        var check = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
        // Two-way, so ticking the box sets Layer.Visible, which goes through LayerChanged to a new
        // preview.
        check.SetBinding(System.Windows.Controls.CheckBox.IsCheckedProperty, new System.Windows.Data.Binding(nameof(Layer.Visible)) { Mode = System.Windows.Data.BindingMode.TwoWay });
        check.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(0, 0, 7, 0));
        check.SetValue(System.Windows.Controls.DockPanel.DockProperty, System.Windows.Controls.Dock.Left);
        item.AppendChild(check);
        var stack = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
        var name = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        name.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Layer.Name)));
        name.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis);
        stack.AppendChild(name);
        var detail = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        detail.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Layer.Detail)));
        detail.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 11.0);
        detail.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, System.Windows.Media.Brushes.Gray);
        stack.AppendChild(detail);
        item.AppendChild(stack);
        return new DataTemplate(typeof(Layer)) { VisualTree = item };
    }

    /// <summary>
    /// Sorted by list position rather than click order, so Selected[0] is the topmost selected row;
    /// each access builds a new list.
    /// </summary>
    private List<Layer> Selected =>
        list.SelectedItems.Cast<Layer>().OrderBy(l => layers.IndexOf(l)).ToList();

    /// <summary>
    /// Adds a labelled slider and registers it under name; the name picks both the layer property
    /// that is edited and the scale that Value uses.
    /// </summary>
    private void AddSlider(Panel panel, string name, double low, double high)
    {
        var label = new TextBlock { Margin = new Thickness(0, 6, 0, 2) };
        var slider = new Slider { Minimum = low, Maximum = high, Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(label);
        panel.Children.Add(slider);
        sliders[name] = (slider, label);
        // Opacity can be set for a whole selection; the other sliders edit one layer at a time.
        if (name != "Opacity") singleControls.Add(slider);

        slider.ValueChanged += (_, _) =>
        {
            // Skips the values that UpdateControls writes while displaying, and any change during
            // a save.
            if (updating || busy) return;
            double value = slider.Value;
            // Opacity 55 becomes 0.55 and Scale 150 becomes 1.5; rotation and positions pass
            // through unchanged. Any name not listed writes Y.
            Action<Layer> action = name switch
            {
                "Opacity" => l => l.Opacity = value / 100,
                "Scale" => l => l.Scale = value / 100,
                "Rotation" => l => l.Rotation = value,
                "Horizontal" => l => l.X = value,
                _ => l => l.Y = value,
            };
            if (name == "Opacity") Apply(action); else ApplySingle(action);
        };
    }

    /// <summary>
    /// Inverse of the slider mapping in AddSlider, giving the display value of a setting for one
    /// layer.
    /// </summary>
    private static double Value(Layer l, string key) => key switch
    {
        "Opacity" => l.Opacity * 100,
        "Scale" => l.Scale * 100,
        "Rotation" => l.Rotation,
        "Horizontal" => l.X,
        _ => l.Y,
    };

    /// <summary>
    /// Rebuilds every label, value and enabled state that depends on the selection or the busy
    /// flag. The updating flag keeps the values written into the mode box and sliders from being
    /// applied back to the layers.
    /// </summary>
    private void UpdateControls()
    {
        // Nested calls, such as one from a slider change fired while values are being set, return
        // at once.
        if (updating) return;
        updating = true;
        try
        {
            var selected = Selected;
            count.Text = $"{selected.Count} selected";
            selectionLabel.Text = selected.Count == 1 ? selected[0].Name : $"{selected.Count} layers selected";
            var visible = layers.Count(l => l.Visible);
            saveScope.Text = $"Save includes all {visible} visible layer{(visible == 1 ? "" : "s")}, regardless of selection.";
            edgeSoftness.IsEnabled = !busy && softenEdges.IsChecked == true;
            // Only overlays count; with only the base selected, the box reads Normal and is
            // disabled.
            var modes = selected.Where(l => !l.IsBase).Select(l => l.Mode).Distinct().ToArray();
            var mixed = modes.Length == 0 ? "Normal" : modes.Length == 1 ? BlendNames.Name(modes[0]) : "Mixed";
            // "Mixed" is offered only when the selected overlays disagree, so the box can show
            // that state without it being a real mode.
            mode.ItemsSource = (modes.Length > 1 ? new[] { "Mixed" } : Array.Empty<string>())
                .Concat(Enum.GetValues<Blend>().Select(BlendNames.Name)).ToArray();
            mode.SelectedItem = mixed;
            mode.IsEnabled = !busy && selected.Any(l => !l.IsBase);

            foreach (var (key, value) in sliders)
            {
                // True when the selected layers hold at least two distinct values; the slider then
                // sits at the topmost layer's value while the label reads Mixed.
                bool mixedValue = selected.Select(l => Value(l, key)).Distinct().Skip(1).Any();
                double first = selected.Count > 0 ? Value(selected[0], key) : 0;
                value.Slider.Value = first;
                value.Label.Text = key + "   " + (mixedValue ? "Mixed" : $"{first:0}" + (key == "Rotation" ? "°" : "%"));
                // Opacity stays usable for any non-empty selection; the other sliders need exactly
                // one layer.
                value.Slider.IsEnabled = !busy && selected.Count > 0 && (key == "Opacity" || selected.Count == 1);
            }
            flipX.IsChecked = selected.Count == 1 && selected[0].FlipX;
            flipY.IsChecked = selected.Count == 1 && selected[0].FlipY;
            foreach (var control in singleControls) control.IsEnabled = !busy && selected.Count == 1;
            // -1 when no layer or several layers are selected, which disables the ordering buttons
            // and Reset.
            int index = selected.Count == 1 ? layers.IndexOf(selected[0]) : -1;
            // With four layers, index 0 disables Up and Make Base, and index 3 disables Down.
            makeBase.IsEnabled = up.IsEnabled = !busy && index > 0;
            down.IsEnabled = !busy && index >= 0 && index < layers.Count - 1;
            reset.IsEnabled = !busy && index >= 0;
        }
        finally { updating = false; }
    }

    /// <summary>
    /// Handles edits made outside Apply and Move, such as the visibility checkbox. Changes to
    /// Detail and IsBase are ignored; Move sets IsBase while updating is on and refreshes
    /// afterwards itself.
    /// </summary>
    private void LayerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!updating && e.PropertyName is not nameof(Layer.Detail) and not nameof(Layer.IsBase))
        {
            UpdateControls();
            QueuePreview();
        }
    }

    /// <summary>
    /// Runs action on each selected layer with updating on, so the layers' change events do not
    /// refresh once per layer; one control refresh and one queued preview follow. The flag is
    /// cleared in finally, so a throwing action cannot leave the editor ignoring input.
    /// </summary>
    private void Apply(Action<Layer> action)
    {
        updating = true;
        try { foreach (var layer in Selected) action(layer); }
        finally { updating = false; }
        UpdateControls();
        QueuePreview();
    }

    private void ApplySingle(Action<Layer> action) { if (Selected.Count == 1) Apply(action); }

    /// <summary>
    /// Moves the single selected layer one row up (-1) or down (+1). Move counts its index in the
    /// list before removal, hence target + 1 when going down: for B in A B C D, Step(1) calls
    /// Move(B, 3) and gives A C B D.
    /// </summary>
    private void Step(int direction)
    {
        if (Selected.Count != 1) return;
        int index = layers.IndexOf(Selected[0]);
        int target = index + direction;
        if (target < 0 || target >= layers.Count) return;
        Move(new[] { Selected[0].Id }, direction > 0 ? target + 1 : target);
    }

    /// <summary>
    /// Removes the layers with the given ids and reinserts them as one block, in their current list
    /// order, at destinationIndex, which is counted in the list before removal. removedBefore
    /// corrects for moved layers above that point: moving A and B of A B C D to 3 removes two above
    /// it, so they go in at 1, giving C A B D. Unknown ids are ignored, and if none match nothing
    /// happens.
    /// </summary>
    private void Move(IEnumerable<Guid> ids, int destinationIndex)
    {
        var selected = ids.ToHashSet();
        var moving = layers.Where(l => selected.Contains(l.Id)).ToList();
        if (moving.Count == 0) return;
        int removedBefore = layers.Take(destinationIndex).Count(l => selected.Contains(l.Id));
        updating = true;
        try
        {
            foreach (var layer in moving) layers.Remove(layer);
            int insertAt = Math.Clamp(destinationIndex - removedBefore, 0, layers.Count);
            foreach (var layer in moving) layers.Insert(insertAt++, layer);
            // The base is always whichever layer ends up in row 0.
            for (int i = 0; i < layers.Count; i++) layers[i].IsBase = i == 0;
            // The moved layers become the selection, so they stay highlighted after a drag or a
            // step.
            list.SelectedItems.Clear();
            foreach (var layer in moving) list.SelectedItems.Add(layer);
        }
        finally { updating = false; }
        UpdateControls();
        QueuePreview();
    }

    /// <summary>
    /// Drag reordering starts only from a row's handle: the press records the selection, a move
    /// past 4 pixels starts the drag, and Drop chooses the insertion row.
    /// </summary>
    private void InstallReordering()
    {
        list.AllowDrop = true;
        list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is not System.Windows.Controls.TextBlock { Tag: "drag" } handle) return;
            if (FindParent<System.Windows.Controls.ListBoxItem>(handle)?.DataContext is not Layer layer) return;
            // Pressing the handle of an unselected row selects that row alone; pressing it on a
            // selected row keeps a multi-selection so the rows can be dragged together.
            if (!list.SelectedItems.Contains(layer)) list.SelectedItem = layer;
            dragStart = e.GetPosition(list);
            dragged = Selected.Select(l => l.Id.ToString()).ToArray();
            // Marked handled so the ListBox does not turn the press into a new single selection.
            e.Handled = true;
        };
        list.PreviewMouseMove += (_, e) =>
        {
            if (dragStart is not { } start || dragged is null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var position = e.GetPosition(list);
            // Movement under 4 pixels on both axes still counts as a click.
            if (Math.Abs(position.Y - start.Y) < 4 && Math.Abs(position.X - start.X) < 4) return;
            var data = new System.Windows.DataObject(DragFormat, string.Join(",", dragged));
            // Cleared before DoDragDrop, which runs its own loop until the drop ends, so moves
            // during the drag cannot start another drag.
            dragStart = null;
            System.Windows.DragDrop.DoDragDrop(list, data, System.Windows.DragDropEffects.Move);
            dragged = null;
        };
        // A press on the handle that is released without a drag is forgotten, so a later move
        // from another row cannot start a drag of the old layers.
        list.PreviewMouseLeftButtonUp += (_, _) => { dragStart = null; dragged = null; };
        list.DragOver += (_, e) =>
        {
            // Only this window's layer payload is accepted.
            e.Effects = e.Data.GetDataPresent(DragFormat) ? System.Windows.DragDropEffects.Move : System.Windows.DragDropEffects.None;
            e.Handled = true;
            var scroller = FindScroll(list);
            if (scroller != null)
            {
                var y = e.GetPosition(list).Y;
                // Within 30 pixels of the top or bottom edge, the list scrolls one line per
                // DragOver, so rows out of view can be reached.
                if (y < 30) scroller.LineUp();
                else if (y > list.ActualHeight - 30) scroller.LineDown();
            }
        };
        list.Drop += (_, e) =>
        {
            if (e.Data.GetData(DragFormat) is not string encoded) return;
            // Text that is not a Guid becomes Guid.Empty and then faces the same check as any
            // other id.
            var ids = encoded.Split(',').Select(s => Guid.TryParse(s, out var id) ? id : Guid.Empty).ToArray();
            // If any id names no current layer, the drop is ignored.
            if (ids.Any(id => layers.All(l => l.Id != id))) return;
            var target = FindParent<System.Windows.Controls.ListBoxItem>(e.OriginalSource as System.Windows.DependencyObject);
            // Dropping below the rows appends at the end; on a row, the lower half inserts after
            // it. On row 2, the upper half gives index 2 and the lower half gives 3.
            int destinationIndex = target?.DataContext is Layer layer ? layers.IndexOf(layer) : layers.Count;
            if (target != null && e.GetPosition(target).Y > target.ActualHeight / 2) destinationIndex++;
            Move(ids, Math.Min(destinationIndex, layers.Count));
            e.Handled = true;
        };
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns root itself or its first ScrollViewer
    /// descendant; here it finds the ListBox's inner scroller.
    /// </summary>
    private static System.Windows.Controls.ScrollViewer? FindScroll(DependencyObject root)
    {
        if (root is System.Windows.Controls.ScrollViewer viewer) return viewer;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            if (FindScroll(System.Windows.Media.VisualTreeHelper.GetChild(root, i)) is { } child) return child;
        return null;
    }

    /// <summary>
    /// Walks up the visual tree from child to the nearest ancestor of type T, or null when there is
    /// none.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null && child is not T) child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        return child as T;
    }

    /// <summary>
    /// Dragging on the preview moves the single selected layer. The position is recomputed from the
    /// drag start on every move, so rounding does not build up.
    /// </summary>
    private void InstallFraming()
    {
        image.MouseLeftButtonDown += (_, e) =>
        {
            if (busy || Selected.Count != 1) return;
            framingStart = e.GetPosition(image);
            originalX = Selected[0].X;
            originalY = Selected[0].Y;
            // Capture keeps move and release events coming when the pointer leaves the image.
            image.CaptureMouse();
        };
        image.MouseMove += (_, e) =>
        {
            if (framingStart is not { } start || Selected.Count != 1 || busy) return;
            var p = e.GetPosition(image);
            // Size of the canvas as drawn inside the image under Uniform stretch, the image box
            // limited by the canvas ratio: a 900×500 box with a 3:2 canvas gives w = min(900, 750)
            // = 750 and h = 500.
            double canvasAspect = (double)canvasWidth / canvasHeight;
            double w = Math.Min(image.ActualWidth, image.ActualHeight * canvasAspect);
            double h = w / canvasAspect;
            // Guards the division while the image has no size yet.
            if (w < 1 || h < 1) return;
            ApplySingle(l =>
            {
                // Pointer movement as a percentage of the drawn canvas: 75 px to the right over a
                // 750 px wide canvas adds 10. Results are clamped to the ±100 range of the
                // position sliders.
                l.X = Math.Clamp(originalX + (p.X - start.X) / w * 100, -100, 100);
                l.Y = Math.Clamp(originalY + (p.Y - start.Y) / h * 100, -100, 100);
            });
        };
        image.MouseLeftButtonUp += (_, _) => { framingStart = null; image.ReleaseMouseCapture(); };
    }

    /// <summary>
    /// Decodes every input on a worker thread and shrinks it to a thumbnail, then swaps the whole
    /// dictionary into cache, marks the editor loaded, enables Save and queues the first preview.
    /// Closing the window cancels between files and that cancellation is swallowed; other failures
    /// are shown only while the window is open.
    /// </summary>
    private async Task LoadSources()
    {
        try
        {
            // The thumbnail long edge shrinks as the layer count grows, capped at 1200: 4 layers
            // give sqrt(201326592 / 24) ≈ 2896, capped to 1200, while 30 layers give about 1057.
            int edge = Math.Min(1200, (int)Math.Sqrt(201_326_592.0 / (layers.Count * 6)));
            // Created on the UI thread, so reports from the worker are posted back there before
            // the status text changes.
            var updates = new Progress<string>(text => { if (!closed) status.Text = text; });
            var thumbnails = await Task.Run(() =>
            {
                // A local dictionary that shadows the field, so the field is assigned only once
                // the whole set is ready.
                var cache = new Dictionary<string, Raster>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < manifest.Inputs.Length; i++)
                {
                    lifetime.Token.ThrowIfCancellationRequested();
                    ((IProgress<string>)updates).Report($"Preparing preview {i + 1} of {manifest.Inputs.Length}…");
                    cache[manifest.Inputs[i]] = ImageIO.Read(manifest.Inputs[i]).Thumbnail(edge);
                }
                return cache;
            }, lifetime.Token);
            cache = thumbnails;
            loaded = true;
            save.IsEnabled = true;
            QueuePreview();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (!closed) ShowError(error); }
    }

    /// <summary>
    /// Debounces previews: each call bumps revision, cancels the render in progress and restarts
    /// the timer, whose tick runs Preview. Calls before loading, during a save or after closing do
    /// nothing.
    /// </summary>
    private void QueuePreview()
    {
        if (!loaded || busy || closed) return;
        revision++;
        previewCancellation?.Cancel();
        previewTimer.Stop();
        previewTimer.Start();
        status.Text = "Updating preview…";
    }

    /// <summary>
    /// Recomputes the canvas size from the source size, the chosen shape and the preview area's
    /// current size, and queues a preview only when the size changed. Skipped during a save, which
    /// keeps the size captured when it started.
    /// </summary>
    private void UpdateCanvas()
    {
        if (busy) return;
        var area = (FrameworkElement)image.Parent;
        var (width, height) = CanvasGeometry.Size(sourceWidth, sourceHeight, (CanvasShape)canvasShape.SelectedIndex,
            area.ActualWidth, area.ActualHeight);
        if (width == canvasWidth && height == canvasHeight) return;
        canvasWidth = width;
        canvasHeight = height;
        QueuePreview();
    }

    /// <summary>
    /// Renders a small preview of the current settings. Layer settings, auto-blend options and
    /// canvas size are read on the UI thread after the gate is entered; the render then runs on a
    /// worker with a token that a newer QueuePreview, a save or closing cancels.
    /// </summary>
    private async Task Preview()
    {
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        previewCancellation = cancellation;
        int request = revision;
        try
        {
            // Waits behind any running preview or save; cancellation while waiting skips the
            // render entirely.
            await renderGate.WaitAsync(cancellation.Token);
            try
            {
                // Capture receives the selected ids and the checkbox state, which together decide
                // which layers the preview includes.
                var settings = PreviewSelection.Capture(layers, Selected.Select(l => l.Id),
                    previewSelectedOnly.IsChecked == true);
                var autoBlend = AutoOptions;
                int width = canvasWidth;
                int height = canvasHeight;
                int included = settings.Count(l => l.Visible);
                string scope = previewSelectedOnly.IsChecked == true ? "selected" : "visible";
                // 1200 is the preview's long edge, and layers come from the cached thumbnails
                // rather than the source files.
                var rendered = await Task.Run(() => Compositor.Render(settings, width, height, 1200,
                    path => cache[path], token: cancellation.Token, autoBlend: autoBlend), cancellation.Token);
                // A result is dropped if the window closed, a save began or another preview was
                // queued meanwhile, so an older render cannot overwrite a newer one.
                if (!closed && !busy && request == revision)
                {
                    image.Source = ImageIO.Display(rendered);
                    status.Text = $"Preview · {included} {scope} layer{(included == 1 ? "" : "s")} · final output uses full resolution";
                }
            }
            finally { renderGate.Release(); }
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            if (!closed && !busy) status.Text = "Preview failed: " + error.Message;
        }
        // The finished source is released from the lifetime token. It is forgotten first if still
        // current, so a later Cancel never reaches a disposed source.
        finally { if (previewCancellation == cancellation) previewCancellation = null; cancellation.Dispose(); }
    }

    private void UpdatePath() { path.Text = destination; }

    /// <summary>
    /// Locks or unlocks editing for a save. busy is set before UpdateControls runs, so its
    /// per-selection checks see it too; Save also stays off until thumbnails exist.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        foreach (var control in editingControls) control.IsEnabled = !value;
        save.IsEnabled = !value && loaded;
        cancel.IsEnabled = !value;
        image.IsEnabled = !value;
        UpdateControls();
    }

    /// <summary>
    /// Checks the size, asks for a file, then renders every layer from the original files at full
    /// resolution on a worker and writes the image. On success it writes the output path to the
    /// manifest's receipt and closes; any failure unlocks the editor and reports which stage
    /// failed, with the destination.
    /// </summary>
    private async Task Save()
    {
        // Updated as the work proceeds, including from the worker, so the error message names the
        // step that failed.
        string stage = "Preparing output";
        try
        {
            // Only an integer is accepted; text such as "4000px" fails here with a message.
            if (!int.TryParse(longEdge.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int edge))
                throw new ArgumentException("Enter an integer output size in pixels.");
            // The returned size is discarded; any exception thrown for the requested size is
            // reported before the save dialog opens.
            Compositor.Dimensions(canvasWidth, canvasHeight, edge);
            bool jpeg = format.SelectedIndex == 1;
            var dialog = new SaveFileDialog
            {
                Title = "Save combined exposures",
                FileName = Path.GetFileName(destination),
                InitialDirectory = Path.GetDirectoryName(destination),
                Filter = jpeg ? "JPEG image|*.jpg" : "16-bit TIFF|*.tif",
                DefaultExt = jpeg ? ".jpg" : ".tif",
                AddExtension = true,
                OverwritePrompt = true,
            };
            // Cancelling the dialog returns without changing destination or entering the busy
            // state.
            if (dialog.ShowDialog(this) != true) return;
            destination = dialog.FileName;
            // An output matching an input, compared as full paths ignoring case, is refused so
            // that a source file cannot be overwritten.
            if (manifest.Inputs.Any(p => string.Equals(Path.GetFullPath(p), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Choose an output different from an input image.");
            UpdatePath();
            // Layer settings, canvas size and auto-blend options are captured on the UI thread
            // before the worker starts, so later changes cannot reach the render.
            var layerSnapshot = layers.Select(l => l.Snapshot()).ToArray();
            int width = canvasWidth;
            int height = canvasHeight;
            var autoBlend = AutoOptions;
            // Pending and running previews are stopped before busy is set; once busy is set,
            // QueuePreview does nothing.
            previewTimer.Stop();
            previewCancellation?.Cancel();
            SetBusy(true);
            progress.IsIndeterminate = false;
            progress.Value = 0;
            status.Text = "Preparing full-resolution canvas…";
            var renderProgress = new Progress<RenderUpdate>(p =>
            {
                // Reports that arrive after busy clears are ignored.
                if (!busy) return;
                progress.IsIndeterminate = false;
                // 3 of 8 layers gives 0.375 on the bar and 37% in the text through integer
                // division.
                progress.Value = (double)p.Completed / p.Total;
                status.Text = $"{p.Message} · {p.Completed * 100 / p.Total}% of layers";
            });
            // File writing reports no fraction, so the bar switches to indeterminate.
            var fileProgress = new Progress<string>(text => { if (busy) { progress.IsIndeterminate = true; status.Text = text; } });
            // Waits for a cancelled preview to leave the gate, so no preview render runs alongside
            // the full render.
            await renderGate.WaitAsync();
            try
            {
                await Task.Run(() =>
                {
                    stage = "Blending exposures";
                    // Layers are read from the source files with ImageIO.Read, and the long edge
                    // the user entered sets the output size.
                    var output = Compositor.Render(layerSnapshot, width, height, edge, ImageIO.Read, renderProgress, autoBlend: autoBlend, sourceSize: ImageIO.Size);
                    stage = "Writing the composite";
                    ImageIO.Save(output, destination, jpeg, s => ((IProgress<string>)fileProgress).Report(s));
                });
            }
            finally { renderGate.Release(); }
            stage = "Returning the saved file to Lightroom";
            status.Text = stage;
            // The path is written, as UTF-8 without a byte order mark, to a side file, which is
            // then moved over the receipt, replacing any existing one, so the receipt path only
            // ever receives a fully written file.
            var temporary = manifest.Receipt + ".partial";
            File.WriteAllText(temporary, destination, new UTF8Encoding(false));
            File.Move(temporary, manifest.Receipt, true);
            // busy must be cleared before Close, because the Closing handler refuses to close
            // while busy.
            SetBusy(false);
            Close();
        }
        catch (Exception error)
        {
            // Unlocks editing first so the user can change settings and try again.
            SetBusy(false);
            progress.IsIndeterminate = false;
            progress.Value = 0;
            status.Text = "Save failed — your source images are unchanged.";
            // Keeps the original error as the inner exception; the message adds the failed stage
            // and the destination.
            ShowError(new IOException(stage + " failed.\n\n" + error.Message + "\n\nDestination:\n" + destination, error));
        }
    }

    /// <summary>
    /// Shows the message both in the status line and in a modal box owned by this window.
    /// </summary>
    private void ShowError(Exception error)
    {
        status.Text = error.Message;
        MessageBox.Show(this, error.Message, "BlendIt", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
