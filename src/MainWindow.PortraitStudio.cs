/*
 * Drives the portrait workflow in the main window. Step buttons highlight themselves, switch the
 * inspector tab and show the photo or crystal view. A depth preview is drawn from the processed
 * depth, and export shortcuts route to shared export code. InitializePortraitStudio builds the
 * Auto Tune, depth-shaping, point-pattern and preparation-image controls in code, puts them into
 * existing panels and assigns the slider fields that AutoTunePortrait and the reset handler later
 * write to. Batch updates set _loading around their slider writes, then call SettingsChanged once.
 * Auto Tune keeps a Settings() snapshot in _beforeAutoTune, which the undo button restores one
 * time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace TalmeLor;

public partial class MainWindow : Window
{
    private void LayoutCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Does nothing until both preview elements exist.
        if (NamePreview == null || MessagePreview == null) return;
        // Index 0 hides both previews and 1 shows only the name. Any other index, including -1 for
        // no selection, shows both.
        switch (LayoutCombo.SelectedIndex)
        {
            case 0: NamePreview.Visibility = Visibility.Collapsed; MessagePreview.Visibility = Visibility.Collapsed; break;
            case 1: NamePreview.Visibility = Visibility.Visible; MessagePreview.Visibility = Visibility.Collapsed; break;
            default: NamePreview.Visibility = Visibility.Visible; MessagePreview.Visibility = Visibility.Visible; break;
        }
    }

    private void PortraitDepthCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Maps the preset to a fine depth value: index 0 gives 3, index 2 gives 12, and every
        // other index, including 1 and -1, gives 6.
        if (FineDepthSlider != null)
            FineDepthSlider.Value = PortraitDepthCombo.SelectedIndex == 0 ? 3 : PortraitDepthCombo.SelectedIndex == 2 ? 12 : 6;
    }

    private async void Generate3D_Click(object sender, RoutedEventArgs e)
    {
        await GenerateAsync();
    }

    private void ShowDepthPreview()
    {
        if (_depthModel == null) return;
        // Uses the cached scene when there is one. Otherwise it builds a temporary scene from the
        // current Settings() without storing it in _scene.
        var processed = (_scene ?? SceneBuilder.Build(_depthModel, Settings())).ProcessedDepth;
        // Four bytes per pixel in Bgra32 order, so the blue, green, red and alpha of pixel i sit
        // at i*4 through i*4+3.
        var pixels = new byte[processed.Width * processed.Height * 4];
        for (var i = 0; i < processed.Depth.Length; i++)
        {
            // Depth is scaled to a gray level and the cast truncates, so 0.5 becomes 127 and 1.0
            // becomes 255. Values outside 0..1 would not be clamped by this line.
            var v = (byte)(processed.Depth[i] * 255f);
            pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = v;
            // The cutout mask byte becomes alpha, so pixels with mask 0 are fully transparent in
            // the preview.
            pixels[i * 4 + 3] = processed.Mask[i];
        }
        // Stride and rectangle come from _depthModel while the buffer uses the processed size, so
        // the two sizes must match for WritePixels to accept the buffer.
        var stride = _depthModel.Width * 4;
        var image = new WriteableBitmap(_depthModel.Width, _depthModel.Height, 96, 96, PixelFormats.Bgra32, null);
        image.WritePixels(new Int32Rect(0, 0, _depthModel.Width, _depthModel.Height), pixels, stride, 0);
        // Freezing makes the bitmap read-only, which WPF requires before the image can be shared
        // across threads.
        image.Freeze();
        PhotoPreview.Source = image;
    }

    private void ShowPhoto_Click(object sender, RoutedEventArgs e)
    {
        ShowPhotoMode();
        HighlightStep(CleanupStepButton);
    }

    private void ShowDepth_Click(object sender, RoutedEventArgs e)
    {
        // Without a depth model there is nothing to render, so the user is told to generate first.
        if (_depthModel == null)
        {
            StatusText.Text = "Generate the 3D portrait first.";
            return;
        }
        ShowPhotoMode();
        // Records that the depth view is active before rendering it.
        _view = "depth";
        TryAction(ShowDepthPreview);
    }

    /// <summary>
    /// Width and depth are fixed at 44. The third value is read live from the fine depth slider.
    /// </summary>
    private (double Width, double Depth, double MaximumBrightness) CurrentModelDimensions() =>
        (44, 44, FineDepthSlider.Value);

    private void ExportObj_Click(object sender, RoutedEventArgs e) => Export(".obj");

    private void ExportStl_Click(object sender, RoutedEventArgs e) => Export(".stl");

    private void PhotoStep_Click(object sender, RoutedEventArgs e)
    {
        HighlightStep(PhotoStepButton);
        ShowPhotoMode();
    }

    private void CleanupStep_Click(object sender, RoutedEventArgs e)
    {
        HighlightStep(CleanupStepButton);
        ShowPhotoMode();
    }

    private void ThreeDStep_Click(object sender, RoutedEventArgs e)
    {
        HighlightStep(ThreeDStepButton);
        InspectorTabs.SelectedIndex = 0;
        ShowCrystal();
    }

    private void TextStep_Click(object sender, RoutedEventArgs e)
    {
        HighlightStep(TextStepButton);
        InspectorTabs.SelectedIndex = 2;
        if (_textTab != null)
            _textTab.IsSelected = true;
        ShowCrystal();
        NameTextBox.Focus();
    }

    private void CrystalStep_Click(object sender, RoutedEventArgs e)
    {
        HighlightStep(CrystalStepButton);
        InspectorTabs.SelectedIndex = 1;
        ShowCrystal();
        CrystalSizeCombo.Focus();
    }

    private void ExportStep_Click(object sender, RoutedEventArgs e)
    {
        HighlightStep(ExportStepButton);
        InspectorTabs.SelectedIndex = 3;
        ShowCrystal();
        StatusText.Text = "Choose an export on the right, or Prepare for Omni X for STL plus a setup note.";
    }

    private void PrepareOmni_Click(object sender, RoutedEventArgs e)
    {
        // Stops before any selection changes when the export license check fails.
        if (!LicenseService.RequireExport(this)) return;
        // The orientation index is saved and written back after the first machine profile is
        // selected, so the profile change cannot leave a different orientation in place.
        var selected = ExportOrientationCombo.SelectedIndex;
        MachineProfileCombo.SelectedIndex = 0;
        ExportOrientationCombo.SelectedIndex = selected;
        InspectorTabs.SelectedIndex = 3;
        ExportForMachine_Click(sender, e);
    }

    private void HighlightStep(Button active)
    {
        // Clears the styling on all six step buttons before accenting the active one. Passing a
        // button outside this set would leave two buttons accented.
        foreach (var button in new[] { PhotoStepButton, CleanupStepButton, ThreeDStepButton, TextStepButton, CrystalStepButton, ExportStepButton })
        {
            button.Background = Brushes.White; button.Foreground = Brushes.Black; button.FontWeight = FontWeights.Normal;
        }
        // AccentBrush must exist as a resource, otherwise FindResource throws.
        active.Background = (Brush)FindResource("AccentBrush");
        active.Foreground = Brushes.White;
        active.FontWeight = FontWeights.SemiBold;
    }

    /// <summary>
    /// Everything is inserted at index 0 or appended, so a second call would duplicate every panel
    /// and reassign the slider fields to new controls.
    /// </summary>
    private void InitializePortraitStudio()
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Portrait Studio", FontSize = 17, FontWeight = FontWeights.SemiBold });
        var auto = new Button { Content = "Auto Tune This Photo", FontWeight = FontWeights.SemiBold, Background = (Brush)FindResource("AccentBrush"), Foreground = Brushes.White };
        auto.Click += (_, _) => TryAction(AutoTunePortrait);
        panel.Children.Add(auto);
        var undo = new Button { Content = "Undo Last Auto Tune" };
        undo.Click += (_, _) =>
        {
            // Undo works only once per Auto Tune, because the snapshot is cleared after it is
            // restored.
            if (_beforeAutoTune == null)
            {
                StatusText.Text = "No Auto Tune to undo for this photo.";
                return;
            }
            ApplySettings(_beforeAutoTune);
            _beforeAutoTune = null;
            SettingsChanged();
            StatusText.Text = "Settings from before Auto Tune restored.";
        };
        panel.Children.Add(undo);
        panel.Children.Add(new TextBlock
        {
            Text = "Balances the selected subject’s tones and gently refines depth. Review the photo and side profile after tuning.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.SlateGray,
            Margin = new Thickness(0, 6, 0, 10)
        });
        AdvancedTonePanel.Children.Insert(0, panel);

        var depth = new StackPanel();
        depth.Children.Add(new TextBlock { Text = "Depth shaping", FontWeight = FontWeights.SemiBold, FontSize = 17 });
        // Control is a local function declared further down. Each call adds a label and a
        // tick-snapped slider with a two-decimal number display that calls SettingsChanged on
        // every change. For example, the midtones slider moves in 0.05 steps between 0.4 and 2.5.
        DepthGammaSlider = Control(depth, "Depth midtones", 0.4, 2.5, 1, 0.05);
        DepthFarSlider = Control(depth, "Far depth clip", 0, 0.4, 0, 0.01);
        DepthNearSlider = Control(depth, "Near depth clip", 0.6, 1, 1, 0.01);
        DepthCurveSlider = Control(depth, "Depth curve: flatten ← 0 → emphasize", -1, 1, 0, 0.05);
        depth.Children.Add(new TextBlock
        {
            Text = "Changes the relief shape without changing photo brightness. Original AI depth is preserved.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.SlateGray
        });
        var reset = new Button { Content = "Reset Depth Shaping" };
        reset.Click += (_, _) =>
        {
            // The four slider writes are grouped under _loading, then followed by a single
            // SettingsChanged call.
            _loading = true;
            // These values match the slider defaults set when the sliders were created, so reset
            // returns to the initial state.
            DepthGammaSlider.Value = 1;
            DepthFarSlider.Value = 0;
            DepthNearSlider.Value = 1;
            DepthCurveSlider.Value = 0;
            _loading = false;
            SettingsChanged();
        };
        depth.Children.Add(reset);
        ShapeTuningPanel.Children.Insert(0, depth);

        var pattern = new StackPanel();
        pattern.Children.Add(new TextBlock { Text = "Point pattern", FontWeight = FontWeights.SemiBold });
        // Starts on the first pattern. Auto Tune also returns the selection to index 0.
        PointPatternCombo = new ComboBox { ItemsSource = PortraitStudio.Patterns, SelectedIndex = 0 };
        PointPatternCombo.SelectionChanged += (_, _) => SettingsChanged();
        Slider Control(StackPanel panel, string title, double min, double max, double value, double step)
        {
            panel.Children.Add(new TextBlock { Text = title, Margin = new Thickness(0, 8, 0, 3) });
            var slider = new Slider { Minimum = min, Maximum = max, Value = value, TickFrequency = step, IsSnapToTickEnabled = true };
            panel.Children.Add(slider);
            AddNumber(slider, 2);
            slider.ValueChanged += (_, _) => SettingsChanged();
            return slider;
        }
        pattern.Children.Add(PointPatternCombo);
        ToneCutoffSlider = Control(pattern, "Remove tones below", 0, 0.4, 0, 0.01);
        pattern.Children.Add(new TextBlock
        {
            Text = "Patterns affect Photo points and PLY/XYZ/DXF exports. ComMarker creates its own points from the Photo OBJ texture.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.SlateGray,
            Margin = new Thickness(0, 6, 0, 10)
        });
        PointTuningPanel.Children.Insert(0, pattern);

        var prep = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
        prep.Children.Add(new TextBlock { Text = "Preparation images", FontSize = 17, FontWeight = FontWeights.SemiBold });
        // Each loop pass gets its own kind variable, so each button's lambda exports its own image
        // type.
        foreach (var kind in new[] { "Depth map (16-bit)", "Cutout mask", "Tuned photo texture" })
        {
            var button = new Button { Content = "Save " + kind + " PNG" };
            // The label string is also the key ExportPreparationImage branches on, so these
            // strings must match the comparisons there exactly.
            button.Click += (_, _) => TryAction(() => ExportPreparationImage(kind));
            prep.Children.Add(button);
        }
        prep.Children.Add(new TextBlock
        {
            Text = "Depth: white is nearest, black is farthest. Save the mask alongside it to distinguish background from far depth.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.SlateGray
        });
        MachineExportPanel.Children.Add(prep);
    }

    private void AutoTunePortrait()
    {
        // Auto Tune needs both the original pixels and a cutout mask, because the tone analysis
        // uses the mask to select the subject.
        if (_originalPixels == null || _mask == null)
        {
            StatusText.Text = "Load a photo and review the cutout first.";
            return;
        }
        var tone = PortraitStudio.AutoTone(_originalPixels, _mask);
        // The snapshot is taken before any slider changes, so undo restores the user's own values.
        _beforeAutoTune = Settings();
        _loading = true;
        BlackSlider.Value = tone.PhotoBlackLift;
        WhiteSlider.Value = tone.PhotoHighlightBrilliance;
        GammaSlider.Value = tone.PhotoGamma;
        // Everything after the three computed tone values is a fixed preset that overwrites the
        // user's sharpening, smoothing, depth-shaping, detail and pattern choices.
        PhotoContrastSlider.Value = 100;
        PhotoBrightnessSlider.Value = 100;
        SharpSlider.Value = 0.2;
        LocalContrastSlider.Value = 0.25;
        HighlightSlider.Value = 0.5;
        RepairSpikesCheck.IsChecked = true;
        SoftenRidgesCheck.IsChecked = true;
        SmoothSlider.Value = 1;
        // The null-forgiving operators rely on InitializePortraitStudio having already created
        // these controls.
        DepthGammaSlider!.Value = 1;
        DepthFarSlider!.Value = 0;
        DepthNearSlider!.Value = 1;
        DepthCurveSlider!.Value = 0;
        DetailCombo.SelectedIndex = 2;
        ToneCutoffSlider!.Value = 0;
        PointPatternCombo!.SelectedIndex = 0;
        _loading = false;
        SettingsChanged();
        StatusText.Text = "Auto Tune used this subject’s tonal range. Inspect the front and side; use Undo Last Auto Tune to compare.";
    }

    private void ExportPreparationImage(string kind)
    {
        // The license check comes before any image work or file dialog.
        if (!LicenseService.RequireExport(this)) return;
        BitmapSource image;
        if (kind == "Cutout mask")
        {
            if (_mask == null) { StatusText.Text = "Load a photo first."; return; }
            // Gray8 stores one byte per pixel, so the stride equals the pixel width and _mask must
            // hold width times height bytes.
            image = BitmapSource.Create(_pixelWidth, _pixelHeight, 96, 96, PixelFormats.Gray8, null, _mask, _pixelWidth);
        }
        else
        {
            // Rebuilds the scene first. If _scene is still null afterwards, no portrait has been
            // generated.
            RebuildScene();
            if (_scene == null) { StatusText.Text = "Generate a 3D portrait first."; return; }
            // Any kind other than the depth map or the mask falls through to the tuned photo
            // texture.
            image = kind == "Depth map (16-bit)"
                ? PortraitStudio.DepthImage(_scene.ProcessedDepth)
                : _scene.Texture.Image;
        }
        var dialog = new SaveFileDialog
        {
            Filter = "PNG image|*.png",
            FileName = kind == "Depth map (16-bit)" ? "Portrait-depth.png" :
                       kind == "Cutout mask" ? "Portrait-mask.png" : "Portrait-texture.png"
        };
        // ShowDialog returns a nullable bool, and only an explicit true means the user picked a
        // file.
        if (dialog.ShowDialog() == true)
        {
            PortraitStudio.SavePng(dialog.FileName, image);
            StatusText.Text = "Saved " + kind + ".";
        }
    }
}
