/*
 * Connects the editor's controls to a delayed refresh, runs background removal on a worker thread,
 * and copies the UI into a ProjectSettings snapshot. Edits to the wired sliders, combos and text
 * boxes go through SettingsChanged, which marks the project dirty and restarts _refreshTimer. When
 * that timer ticks, it either reprocesses the cloud workspace or rebuilds the scene. Mask changes
 * go through InvalidateDepth instead, which discards the depth model and scene so the user must
 * approve and generate again. The _ready and _loading flags keep these handlers quiet during setup
 * and project loading.
 */
using System.IO;
using System.Windows.Controls;

namespace TalmeLor;

public partial class MainWindow
{
    /// <summary>
    /// Recomputed on every access. It points to a per-user file under LocalApplicationData, which
    /// is offered for restore once the window loads.
    /// </summary>
    private string RecoveryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalmeLor", "recovery.k3dproj");

    private void InitializeEditor()
    {
        // SettingsChanged returns early while _ready is false, so setting it here makes every
        // handler attached below live.
        _ready = true;
        InitializeStudio();
        InitializePortraitStudio();
        // With snapping, FineDepth moves in 0.5 steps, name and message size and depth move in 0.1
        // steps, and the rest move in whole units. For example, PhotoContrast moves 1 at a time,
        // and because Settings divides it by 100, one tick is 0.01 of contrast.
        foreach (var slider in new[] { FineDepthSlider, PortraitWidthSlider, PortraitHeightSlider, NameSizeSlider, MessageSizeSlider, NameDepthSlider, MessageDepthSlider, PhotoContrastSlider, PhotoBrightnessSlider })
        { slider.IsSnapToTickEnabled = true; slider.TickFrequency = slider == FineDepthSlider ? .5 : (slider == NameDepthSlider || slider == MessageDepthSlider || slider == NameSizeSlider || slider == MessageSizeSlider) ? .1 : 1; slider.AutoToolTipPlacement = System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft; slider.AutoToolTipPrecision = 1; slider.ValueChanged += (_, _) => SettingsChanged(); }
        foreach (var combo in new[] { CrystalSizeCombo, LayoutCombo, NameFontCombo, MessageFontCombo, NamePositionCombo, MessagePositionCombo })
            combo.SelectionChanged += (_, _) => SettingsChanged();
        DetailCombo.SelectionChanged += (_, _) => SettingsChanged();
        // Refits the camera only after a scene exists, so resizing before the first build does
        // nothing.
        ViewportHost.SizeChanged += (_, _) => { if (_ready && _scene != null) UpdateCamera(); };
        NameTextBox.TextChanged += (_, _) => SettingsChanged();
        MessageTextBox.TextChanged += (_, _) => SettingsChanged();
        // This is a debounce. SettingsChanged restarts the timer on each edit, and the tick stops
        // it, so a burst of edits causes one rebuild.
        _refreshTimer.Tick += async (_, _) =>
        {
            _refreshTimer.Stop();
            // Test mode always takes the local RebuildScene path, even when the cloud workspace is
            // ready.
            if (_cloudWorkspaceReady && !App.TestMode) await ReprocessCloudAsync(); else RebuildScene();
        };
        _saveTimer.Tick += (_, _) => AutoSave();
        _saveTimer.Start();
        Closing += OnClosing;
        Loaded += (_, _) =>
        {
            if (App.TestMode)
            {
                var args = Environment.GetCommandLineArgs();
                // The argument after --self-test names the output folder. When --self-test is the
                // last argument, results go to test-output beside the executable.
                int index = Array.IndexOf(args, "--self-test");
                RunSelfTest(index + 1 < args.Length ? args[index + 1] :
                    Path.Combine(AppContext.BaseDirectory, "test-output"));
                return;
            }
            // The user is asked before loading. Any load failure is reported through TryAction
            // instead of ending the Loaded handler.
            if (File.Exists(RecoveryPath) &&
                System.Windows.MessageBox.Show("A recovery copy is available. Restore it?", "Keepsakes3d", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
                TryAction(() => LoadProject(RecoveryPath, true));
        };
        StatusText.Text = "Ready — load a photo, or try the sample portrait.";
    }

    /// <summary>
    /// Catches any exception from the action, shows its message in a warning box and sets a generic
    /// status. The exception is not rethrown, so the window keeps running.
    /// </summary>
    private void TryAction(Action action)
    {
        try { action(); }
        catch (Exception ex)
        {
            StatusText.Text = "Could not complete that action.";
            System.Windows.MessageBox.Show(ex.Message, "Keepsakes3d", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private async Task LoadPhotoAsync(string path)
    {
        // If LoadImage throws, background removal is skipped and the error appears only in the
        // status bar.
        try { LoadImage(path); await RemoveBackgroundAsync(); }
        catch (Exception error) { StatusText.Text = "Could not load photo: " + error.Message; }
    }

    private async void AutoRemoveBackground_Click(object sender, System.Windows.RoutedEventArgs e) => await RemoveBackgroundAsync();

    private async Task RemoveBackgroundAsync()
    {
        // Returns without any message while another operation holds _busy, so repeated clicks are
        // ignored.
        if (_busy) return;
        if (_originalPixels == null || _mask == null)
        {
            StatusText.Text = "Load a photo before using AI Remove Background."; return;
        }
        RefreshCloudAiStatus();
        ShowPhotoMode();
        // Stops any queued refresh before the mask is replaced, then blocks the workspace until
        // the finally block clears it.
        _refreshTimer.Stop(); _busy = true; SetWorkspaceBusy(true);
        StatusText.Text = "AI Remove Background — processing locally…";
        try
        {
            // Copies the buffer reference and size into locals so the worker lambda does not read
            // window fields from another thread. The pixel array itself is shared.
            var pixels=_originalPixels; int w=_pixelWidth,h=_pixelHeight;
            // An out parameter cannot be returned from the lambda, so the mask and the note are
            // packed into a tuple: Item1 is the mask and Item2 is the note.
            var result=await Task.Run(()=>{string note;return (BackgroundModel.RemoveSelected(pixels,w,h,out note),note);});
            // PushUndo must run before _mask is replaced so that undo restores the previous
            // cutout. InvalidateDepth then drops the depth generated for the old mask.
            PushUndo(); _mask=result.Item1; InvalidateDepth(); RenderMaskedImage();
            HighlightStep(CleanupStepButton);
            StatusText.Text=result.Item2+". Cutout ready — review and Approve Cutout.";
        }
        catch (Exception ex) { StatusText.Text="AI cleanup unavailable: "+ex.Message+". Use plain background removal or the brushes."; }
        finally { _busy = false; SetWorkspaceBusy(false); }
    }

    /// <summary>
    /// A Stack enumerates newest first, so Take(20) keeps the 20 newest masks. Reverse makes the
    /// re-push go oldest first, which leaves the newest on top. With 25 entries, the 5 oldest are
    /// dropped.
    /// </summary>
    private void TrimUndo()
    {
        var keep = _undoMasks.Take(20).Reverse().ToArray();
        _undoMasks.Clear();
        foreach (var old in keep) _undoMasks.Push(old);
    }

    private void InvalidateDepth()
    {
        // Skipped while a project is loading, so loaded state is not wiped by the restore itself.
        if (_loading) return;
        _depthModel = null; _scene = null; _approved = false; _dirty = true;
        Viewport.Children.Clear(); ShowPhotoMode(); SceneInfo.Text = "Cutout or detail changed. Approve and generate again before exporting.";
        CloudInvalidate();
    }

    private void SettingsChanged()
    {
        // Edits made before initialization finishes, or during a project load, neither mark the
        // project dirty nor schedule a refresh.
        if (!_ready || _loading) return;
        _dirty=true; _refreshTimer.Stop();
        if (_cloudWorkspaceReady)
        {
            MarkCloudPending();
            // The condition `?.IsChecked != false` is true when the checkbox is null,
            // unchecked-null, or checked. If the user has unchecked auto reprocess, or a slider is
            // being dragged, the edit stays pending until a manual reprocess.
            if (!_cloudSliderDragging && (_cloudAutoReprocess?.IsChecked != false || App.TestMode))
                _refreshTimer.Start();
            return;
        }
        _refreshTimer.Start();
    }

    /// <summary>
    /// Builds a new snapshot on each call. ToneBrush is cloned so that later brush strokes do not
    /// change a snapshot that was already taken. Fonts fall back to Segoe UI when no string is
    /// selected. Contrast and brightness are divided by 100, so a slider value of 120 becomes 1.2.
    /// PointSpacing is 0 unless manual spacing is checked, and FlatPhoto is true only when portrait
    /// mode index 1 is selected.
    /// </summary>
    private ProjectSettings Settings() =>
        new()
        {
            Crystal = CrystalSizeCombo.SelectedIndex, Layout = LayoutCombo.SelectedIndex,
            Name = NameTextBox.Text, Message = MessageTextBox.Text,
            CustomCrystal = CustomCrystalCheck.IsChecked == true,
            CustomWidth = CrystalWidthSlider.Value, CustomHeight = CrystalHeightSlider.Value,
            CustomDepth = CrystalDepthSlider.Value, FillPortrait = FillPortraitCheck.IsChecked == true,
            NameFont = NameFontCombo.SelectedItem as string ?? "Segoe UI",
            MessageFont = MessageFontCombo.SelectedItem as string ?? "Segoe UI",
            NameSize = NameSizeSlider.Value, NameBold = _nameBold.IsChecked == true, NameItalic = _nameItalic.IsChecked == true,
            MessageBold = _messageBold.IsChecked == true, MessageItalic = _messageItalic.IsChecked == true,
            MessageSize = MessageSizeSlider.Value, NameDepth = NameDepthSlider.Value,
            MessageDepth = MessageDepthSlider.Value, NamePosition = NamePositionCombo.SelectedIndex,
            MessagePosition = MessagePositionCombo.SelectedIndex,
            Width = PortraitWidthSlider.Value, Height = PortraitHeightSlider.Value,
            Depth = FineDepthSlider.Value, PhotoDetailMm = _photoReliefSlider.Value,
            PreserveDepthDetail = _preserveDepthDetail.IsChecked == true,
            EngravingPeakTone = _engravingPeakTone.Value, EngravingGamma = _engravingGamma.Value,
            FlatPhoto = _portraitMode.SelectedIndex == 1,
            ToneBrush = _faceSettings.ToneBrush == null ? null : (float[])_faceSettings.ToneBrush.Clone(),
            FaceToneEnabled = _faceSettings.FaceToneEnabled, FaceX=_faceSettings.FaceX, FaceY=_faceSettings.FaceY,
            FaceWidth=_faceSettings.FaceWidth, FaceHeight=_faceSettings.FaceHeight, FaceContrast=_faceSettings.FaceContrast,
            FaceRotation=_faceSettings.FaceRotation, FaceFeather=_faceSettings.FaceFeather, FaceAspect=_faceSettings.FaceAspect,
            FaceWhiteness=_faceSettings.FaceWhiteness, FaceSoftContrast=_faceSettings.FaceSoftContrast,
            FaceShadows=_faceSettings.FaceShadows, FaceHighlights=_faceSettings.FaceHighlights,
            PortraitLayers = (int)_layersSlider.Value, LayerSpacing = _layerSpacingSlider.Value,
            LayerTone = _layerToneSlider.Value, StaggerLayers = _staggerLayers.IsChecked == true,
            OffsetX = _offsetX, OffsetY = _offsetY,
            Detail = DetailCombo.SelectedIndex, Backend = _backend, ExportFormat = _exportFormat,
            PhotoContrast = PhotoContrastSlider.Value / 100.0, PhotoBrightness = PhotoBrightnessSlider.Value / 100.0,
            PhotoGamma=GammaSlider.Value,BlackPoint=BlackSlider.Value,WhitePoint=WhiteSlider.Value,
            Sharpness=SharpSlider.Value,LocalContrast=LocalContrastSlider.Value,HighlightProtection=HighlightSlider.Value,
            RepairDepthSpikes=RepairSpikesCheck.IsChecked==true,SoftenDepthRidges=SoftenRidgesCheck.IsChecked==true,
            DepthGamma=DepthGammaSlider.Value,DepthFar=DepthFarSlider.Value,DepthNear=DepthNearSlider.Value,
            DepthCurve=DepthCurveSlider.Value,PointPattern=PointPatternCombo.SelectedIndex,ToneCutoff=ToneCutoffSlider.Value,
            PointSpacing=ManualSpacingCheck.IsChecked==true?SpacingSlider.Value:0,
            DepthSmoothing=(int)SmoothSlider.Value,InvertDepth=InvertDepthCheck.IsChecked==true,
            OffsetZ=PositionZSlider.Value,
            MachineProfile=MachineProfileCombo.SelectedIndex,
            ExportOrientation=ExportOrientationCombo.SelectedIndex
        };
}
