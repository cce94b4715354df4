/*
 * Handles the studio window's interactive plumbing. Slider drags and editing pause the debounced
 * refresh timer and restart it on release. View buttons set camera angles, and the text editor
 * builds a second set of controls that are two-way bound to the existing ones. The colour theme is
 * loaded from an embedded XAML resource. Two test routines drive the UI, read back settings
 * through Settings(), and save PNG snapshots to an output folder, restoring the earlier tab or
 * settings state afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalmeLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared palette for the controls built in code below, such as the text editor inputs,
    /// checkboxes and preview border.
    /// </summary>
    private static readonly Brush CloudInk = new SolidColorBrush(Color.FromRgb(225, 234, 246));
    private static readonly Brush CloudMuted = new SolidColorBrush(Color.FromRgb(147, 164, 187));
    private static readonly Brush CloudPanel = new SolidColorBrush(Color.FromRgb(23, 30, 40));
    private static readonly Brush CloudBack = new SolidColorBrush(Color.FromRgb(11, 17, 25));
    private static readonly Brush CloudAccent = new SolidColorBrush(Color.FromRgb(94, 116, 230));

    /// <summary>
    /// Only drags whose source CloudIsSliderThumb accepts count. Stopping the refresh timer keeps a
    /// reprocess from starting while the value is still moving.
    /// </summary>
    private void CloudSlider_DragStarted(object sender, DragStartedEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        if (!CloudIsSliderThumb(source)) return;
        _cloudSliderDragging = true;
        _refreshTimer.Stop();
    }
    /// <summary>
    /// Stop then Start resets the timer's interval, so the reprocess waits a full tick after
    /// release. Nothing is scheduled unless a change is pending and auto-reprocess is checked.
    /// </summary>
    private void CloudSlider_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        if (!CloudIsSliderThumb(source)) return;
        _cloudSliderDragging = false;
        if (_cloudPending && _cloudAutoReprocess?.IsChecked == true) { _refreshTimer.Stop(); _refreshTimer.Start(); }
    }
    /// <summary>
    /// While _busy is set, key input is marked handled so it goes no further.
    /// </summary>
    private void WorkspaceBusyHandler(object sender, KeyEventArgs e) { if (_busy) e.Handled = true; }
    private void License_Click(object sender, RoutedEventArgs e)
    {
        var window = new LicenseWindow { Owner = this };
        window.ShowDialog();
        // Runs after the modal dialog closes, so the label reflects whatever the dialog changed.
        RefreshLicenseLabel();
    }
    /// <summary>
    /// Photo mode is shown first so the shared erase and restore handlers act on the photo view.
    /// </summary>
    private void CloudErase_Click(object sender, RoutedEventArgs e) { ShowPhotoMode(); Erase_Click(this, e); }
    private void CloudRestore_Click(object sender, RoutedEventArgs e) { ShowPhotoMode(); Restore_Click(this, e); }
    /// <summary>
    /// The tone flag is set before CloudShowModel so the model is drawn in the chosen style.
    /// </summary>
    private void Model_Click(object sender, RoutedEventArgs e) { _crystalTonePreview = false; CloudShowModel(true); }
    private void CrystalTone_Click(object sender, RoutedEventArgs e) { _crystalTonePreview = true; CloudShowModel(true); StatusText.Text = "Crystal tone preview uses soft brightness accumulation. Illustration only; it is not a calibrated engraving prediction."; }
    private void Original_Click(object sender, RoutedEventArgs e) { CloudShowModel(false); }
    private void CloudFrontView_Click(object sender, RoutedEventArgs e) { CloudSetView(0, 0); }
    private void CloudSideView_Click(object sender, RoutedEventArgs e) { CloudSetView(90, 0); }
    private void CloudThreeQuarterView_Click(object sender, RoutedEventArgs e) { CloudSetView(28, 12); }
    /// <summary>
    /// Close view resets zoom to 1.0 and turns on portrait focus. The model is shown only when
    /// PointsCheck is checked.
    /// </summary>
    private void CloudCloseView_Click(object sender, RoutedEventArgs e) { _portraitFocus = true; _zoom = 1.0; CloudShowModel(PointsCheck.IsChecked == true); }
    private async void CloudReprocess_Click(object sender, RoutedEventArgs e) { await ReprocessCloudAsync(); }
    /// <summary>
    /// Toggling auto-reprocess with a change pending restarts the debounce.
    /// </summary>
    private void CloudAutoReprocess_Changed(object sender, RoutedEventArgs e) { if (_cloudPending) { _refreshTimer.Stop(); _refreshTimer.Start(); } }
    /// <summary>
    /// Editing a value cancels any scheduled reprocess until the edit is done.
    /// </summary>
    private void CloudEditing_Started(object sender, RoutedEventArgs e) { _refreshTimer.Stop(); }
    /// <summary>
    /// Turns face tone off and clears its brush, then refreshes the face status and flags the
    /// settings as changed.
    /// </summary>
    private void CloudFaceTone_Click(object sender, RoutedEventArgs e) { _faceSettings.FaceToneEnabled = false; _faceSettings.ToneBrush = null; UpdateFaceStatus(); SettingsChanged(); }
    private void CloudCurve_SizeChanged(object sender, SizeChangedEventArgs e) { DrawCloudCurve(); }
    private void ResetPhotoTuning_Click(object sender, RoutedEventArgs e) { ResetPhotoTuning(); }
    private void PhotoGammaSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { SettingsChanged(); }
    /// <summary>
    /// The preset sets relief to 0.3 and reprocesses at once instead of waiting for the timer.
    /// </summary>
    private async void PhotoReliefPreset_Click(object sender, RoutedEventArgs e)
    {
        _photoReliefSlider.Value = 0.3;
        await ReprocessCloudAsync();
    }

    private void PhotoTuningSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { SettingsChanged(); }
    private void PhotoBackground_Changed(object sender, RoutedEventArgs e) { SettingsChanged(); }
    private void PhotoFilters_Changed(object sender, RoutedEventArgs e) { SettingsChanged(); }
    /// <summary>
    /// Nothing to redraw until a scene has been built.
    /// </summary>
    private void Preview_ImageSettled(object sender, RoutedPropertyChangedEventArgs<double> e) { if (_scene != null) { UpdateCamera(); DrawFourViews(); } }

    /// <summary>
    /// _cloudSyncingView is set while code moves the sliders itself; the guard stops that from
    /// writing back into _yaw and updating the camera a second time.
    /// </summary>
    private void CloudYaw_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_cloudSyncingView) return;
        _yaw = _cloudYaw.Value;
        UpdateCamera();
    }

    private void CloudPitch_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_cloudSyncingView) return;
        _pitch = _cloudPitch.Value;
        UpdateCamera();
    }

    /// <summary>
    /// Adds a label and a snapping slider, plus the number box from AddNumber. LargeChange is ten
    /// steps, so a step of 0.1 pages by 1.0.
    /// </summary>
    private Slider AddSlider(StackPanel panel, string label, double min, double max, double value,
        double step, int digits)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 3) });
        var slider = new Slider
        {
            Minimum = min, Maximum = max, Value = value, TickFrequency = step,
            SmallChange = step, LargeChange = step * 10, IsSnapToTickEnabled = true,
            Margin = new Thickness(0, 4, 0, 8)
        };
        panel.Children.Add(slider);
        AddNumber(slider, digits);
        // The handler is attached after Value is set in the initializer, so building the slider
        // does not report a settings change.
        slider.ValueChanged += (_, _) => SettingsChanged();
        return slider;
    }

    /// <summary>
    /// Custom dimensions and the preset size combo are mutually exclusive: exactly one of them is
    /// enabled, depending on the checkbox.
    /// </summary>
    private void UpdateCustomCrystal()
    {
        foreach (var slider in new[] { CrystalWidthSlider, CrystalHeightSlider, CrystalDepthSlider })
            slider.IsEnabled = CustomCrystalCheck.IsChecked == true;
        CrystalSizeCombo.IsEnabled = CustomCrystalCheck.IsChecked != true;
        SettingsChanged();
    }

    private void OpenOnlinePhoto()
    {
        // Both timers are paused while the modal online photo dialog is open.
        _refreshTimer.Stop(); _saveTimer.Stop();
        try
        {
            // The current photo is offered to the dialog only when both pixels and mask exist;
            // otherwise it gets null.
            var current = _originalPixels == null || _mask == null
                ? null
                : new PhotoFrame(_originalPixels, _mask, _pixelWidth, _pixelHeight);
            var online = new OnlinePhotoWindow(current) { Owner = this };
            if (online.ShowDialog() == true && online.Result != null) ApplyOnlinePhoto(online.Result);
        }
        finally
        {
            // The finally block always resumes autosave. Refresh resumes only if a change is
            // pending, a depth model exists and auto-reprocess is on.
            _saveTimer.Start();
            if (_cloudPending && _depthModel != null && _cloudAutoReprocess?.IsChecked == true)
                _refreshTimer.Start();
        }
    }

    private void LoadStudioTheme()
    {
        // A missing resource throws instead of leaving the window unstyled.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TalmeLor.StudioTheme")
            ?? throw new InvalidDataException("The studio color theme is missing.");
        var dictionary = (ResourceDictionary)XamlReader.Load(stream);
        MainRoot.Resources.MergedDictionaries.Add(dictionary);
    }

    private async Task CaptureStudioTheme(string output)
    {
        // Awaiting an empty action at Render priority lets pending layout and rendering finish
        // before the snapshot.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        Snapshot(this, "theme-empty-workspace.png");

        // The dropdown must be open for its popup content to exist and be laid out before it can
        // be captured.
        _portraitMode.IsDropDownOpen = true;
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        var popup = _portraitMode.Template.FindName("PART_Popup", _portraitMode) as Popup;
        if (popup?.Child is FrameworkElement menu) Snapshot(menu, "theme-portrait-menu.png");
        _portraitMode.IsDropDownOpen = false;

        // Both tab selections are saved first and restored at the end, so the capture leaves the
        // user's tabs unchanged.
        int previous = _studioTabs.SelectedIndex, legacy = InspectorTabs.SelectedIndex;
        _studioTabs.SelectedIndex = 3; InspectorTabs.SelectedIndex = 0;
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        Snapshot(this, "theme-all-tools.png");
        InspectorTabs.SelectedIndex = legacy;
        _studioTabs.SelectedIndex = previous;

        // Sizes are clamped to at least 1 because RenderTargetBitmap rejects a zero width or
        // height, as with an element that is not laid out.
        void Snapshot(FrameworkElement element, string name)
        {
            element.UpdateLayout();
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)element.ActualWidth),
                Math.Max(1, (int)element.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);
            PortraitStudio.SavePng(Path.Combine(output, name), bitmap);
        }
    }

    /// <summary>
    /// Builds a second editor for one text line. Every input binds two-way to an existing control,
    /// so those controls stay the store that Settings() reads, and edits in either place stay in
    /// step.
    /// </summary>
    private void AddTextLine(Panel panel, string title, TextBox source, ComboBox fonts,
        Slider size, ComboBox position, CheckBox bold, CheckBox italic, TextBlock originalPreview,
        out TextBox number)
    {
        CloudHeading(panel, title);
        // The "NAME" title allows 80 characters and any other title allows 120. The new box copies
        // the limit.
        source.MaxLength = title == "NAME" ? 80 : 120;
        var textInput = new TextBox { MaxLength = source.MaxLength, Background = CloudBack, Foreground = CloudInk,
            BorderBrush = CloudMuted, Padding = new Thickness(7), Margin = new Thickness(0, 0, 0, 7) };
        textInput.SetBinding(TextBox.TextProperty, new Binding("Text") { Source = source,
            Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        AutomationProperties.SetName(textInput, title == "NAME" ? "Name text" : "Message text");
        panel.Children.Add(textInput);
        var font = new ComboBox { ItemsSource = fonts.ItemsSource, Margin = new Thickness(0, 0, 0, 6),
            MaxDropDownHeight = 260 };
        font.SetBinding(ComboBox.SelectedItemProperty, new Binding("SelectedItem") { Source = fonts,
            Mode = BindingMode.TwoWay });
        panel.Children.Add(font);
        var styleRow = new StackPanel { Orientation = Orientation.Horizontal };
        bold.Content = "Bold"; bold.FontWeight = FontWeights.Bold;
        italic.Content = "Italic"; italic.FontStyle = FontStyles.Italic;
        foreach (var style in new[] { bold, italic })
        {
            style.Foreground = CloudInk;
            style.Margin = new Thickness(0, 6, 20, 6);
            styleRow.Children.Add(style);
            style.Checked += (_, _) => { UpdateTextStyles(); SettingsChanged(); };
            style.Unchecked += (_, _) => { UpdateTextStyles(); SettingsChanged(); };
        }
        panel.Children.Add(styleRow);
        CloudSlider(panel, title == "NAME" ? "Name height (mm)" : "Message height (mm)", size, "0.0");
        // This relies on CloudSlider having just added a DockPanel as the second-to-last child
        // that holds exactly one TextBox. Single throws if that layout changes, so CloudSlider
        // must be called immediately before this.
        number = ((DockPanel)panel.Children[panel.Children.Count - 2])
            .Children.OfType<TextBox>().Single();
        var positionRow = new DockPanel { Margin = new Thickness(0, 6, 0, 8) };
        // Index 0 is below the portrait and 1 is above, matching the bound position combo's
        // SelectedIndex.
        var positionCombo = new ComboBox { ItemsSource = new[] { "Below portrait", "Above portrait" }, Width = 160 };
        positionCombo.SetBinding(Selector.SelectedIndexProperty, new Binding("SelectedIndex") { Source = position,
            Mode = BindingMode.TwoWay });
        DockPanel.SetDock(positionCombo, Dock.Right);
        positionRow.Children.Add(positionCombo);
        positionRow.Children.Add(CloudText("Position", 12));
        panel.Children.Add(positionRow);

        // Font properties are bound to the original preview, so style changes made by
        // UpdateTextStyles on NamePreview or MessagePreview show here too.
        var preview = new TextBlock { FontSize = 22, Foreground = CloudInk, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(7), MaxHeight = 90 };
        preview.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = source });
        preview.SetBinding(TextBlock.FontFamilyProperty, new Binding("FontFamily") { Source = originalPreview });
        preview.SetBinding(TextBlock.FontWeightProperty, new Binding("FontWeight") { Source = originalPreview });
        preview.SetBinding(TextBlock.FontStyleProperty, new Binding("FontStyle") { Source = originalPreview });
        panel.Children.Add(new Border { Background = CloudBack, CornerRadius = new CornerRadius(4),
            Child = preview, Margin = new Thickness(0, 0, 0, 8) });
    }

    /// <summary>
    /// The null checks allow this to run before the previews have been created.
    /// </summary>
    private void UpdateTextStyles()
    {
        if (NamePreview != null)
        {
            NamePreview.FontWeight = _nameBold.IsChecked == true ? FontWeights.Bold : FontWeights.Normal;
            NamePreview.FontStyle = _nameItalic.IsChecked == true ? FontStyles.Italic : FontStyles.Normal;
        }
        if (MessagePreview != null)
        {
            MessagePreview.FontWeight = _messageBold.IsChecked == true ? FontWeights.Bold : FontWeights.Normal;
            MessagePreview.FontStyle = _messageItalic.IsChecked == true ? FontStyles.Italic : FontStyles.Normal;
        }
    }

    private void UpdateTextModeNote()
    {
        if (_textModeNote == null) return;
        // Photo mode (index 1) takes priority. Otherwise a portrait-only layout (index 0) warns
        // that text is left out.
        _textModeNote.Text = _portraitMode.SelectedIndex == 1
            ? "Flat grayscale photo mode omits added lettering. Switch to 3D portrait relief to include text."
            : LayoutCombo.SelectedIndex == 0
                ? "Portrait only is selected. Choose a layout with text to include lettering in the export."
                : "Styles apply to the 3D preview, exported lettering and saved project.";
    }

    private async Task TextControlsSmokeTest(string output, Action<bool, string> check)
    {
        // Settings are captured first and reapplied at the end so the test leaves the editor as it
        // found it.
        var saved = Settings();
        LayoutCombo.SelectedIndex = 2;
        NameTextBox.Text = "Eleanor";
        MessageTextBox.Text = "Always loved";
        _nameBold.IsChecked = true; _messageItalic.IsChecked = true;
        // The sizes are formatted in the current culture so the decimal separator matches what the
        // binding parses. UpdateSource pushes the typed text at once, as if the user had committed
        // it.
        _nameSizeNumber.SetCurrentValue(TextBox.TextProperty, 5.5.ToString(CultureInfo.CurrentCulture));
        _nameSizeNumber.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        _messageSizeNumber.SetCurrentValue(TextBox.TextProperty, 3.2.ToString(CultureInfo.CurrentCulture));
        _messageSizeNumber.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        // Typing 5.5 and 3.2 must reach NameSize and MessageSize separately.
        check(Settings().NameSize == 5.5 && Settings().MessageSize == 3.2,
            "Text tab accepts independent typed decimal sizes");
        check(Settings().NameBold && !Settings().NameItalic && !Settings().MessageBold && Settings().MessageItalic,
            "Name and message style controls remain independent");
        check(NamePreview.FontWeight == FontWeights.Bold && MessagePreview.FontStyle == FontStyles.Italic,
            "Existing and new text previews receive selected styles");
        // The style and size edits must have gone through SettingsChanged and marked the preview
        // as pending.
        check(_cloudPending, "Text changes mark the 3D preview as needing reprocess");
        await ReprocessCloudAsync();
        check(_scene.Text.Vertices.Count > 0 && !_cloudPending, "Styled text builds into the 3D scene");
        var project = Path.Combine(output, "styled-text-ui.k3dproj");
        // The save uses the current pixels, mask and depth model, which exist after the reprocess
        // above.
        ProjectFile.Save(project, new ProjectData(_originalPixels!, _mask!, _pixelWidth, _pixelHeight,
            Settings(), _depthModel!));
        // Both styles are cleared before loading, so the check below shows that ApplySettings
        // restored them from the file.
        _nameBold.IsChecked = false; _messageItalic.IsChecked = false;
        ApplySettings(ProjectFile.Load(project).Settings);
        check(_nameBold.IsChecked == true && _messageItalic.IsChecked == true && NameSizeSlider.Value == 5.5,
            "Saved text sizes and styles return to editor controls");
        await ReprocessCloudAsync();
        _textTab.IsSelected = true;
        // Selecting the text tab and waiting for Render lets it lay out before the full-window
        // snapshot.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        UpdateLayout();
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth, (int)ActualHeight,
            96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(this);
        PortraitStudio.SavePng(Path.Combine(output, "text-controls-workspace.png"), bitmap);
        ((TabControl)_textTab.Parent).SelectedIndex = 0;
        ApplySettings(saved);
        // Reprocessing after restoring rebuilds the scene from the user's original settings.
        await ReprocessCloudAsync();
    }
}
