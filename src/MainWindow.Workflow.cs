using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Win32;

namespace TalmeLor;

public partial class MainWindow
{
    // ---- Depth and scene ----

    private async Task GenerateAsync()
    {
        if (_busy) return;
        if (_originalPixels == null || _mask == null) { StatusText.Text = "Load a photo first."; return; }
        if (!_approved) { StatusText.Text = "Approve the cutout before generating depth."; return; }
        if (!_mask.Any(v => v >= 128)) { StatusText.Text = "Load a photo and keep some of the portrait first."; return; }
        // These are the only detail names the depth grid and the built-in generator recognise.
        string detail = DetailCombo.SelectedIndex switch { 0 => "Draft", 2 => "High Detail", _ => "Standard" };
        // The built-in relief takes the depth preset (0, .5 or 1) and the fine depth as 0..1.
        double portrait = PortraitDepthCombo.SelectedIndex / 2.0;
        double fine = (FineDepthSlider.Value - FineDepthSlider.Minimum) / (FineDepthSlider.Maximum - FineDepthSlider.Minimum);
        var pixels = _originalPixels; var mask = _mask; int width = _pixelWidth, height = _pixelHeight;
        _refreshTimer.Stop(); _busy = true; SetWorkspaceBusy(true);
        StatusText.Text = "Generating depth locally…"; _cloudState.Text = "Generating depth…";
        (DepthMeshResult Model, string Backend) result;
        try { result = await Task.Run(() => (AiDepthEstimator.Estimate(pixels, mask, width, height, detail, portrait, fine, out var backend), backend)); }
        catch (Exception ex) { StatusText.Text = _cloudState.Text = "Could not generate depth: " + ex.Message; return; }
        finally { _busy = false; SetWorkspaceBusy(false); }
        // AddPhotoTone writes into the new model, so it runs right after the model is set.
        _depthModel = result.Model; AddPhotoTone();
        _backend = result.Backend; _scene = null; _dirty = true;
        CloudInvalidate(); HighlightStep(ThreeDStepButton);
        await ReprocessCloudAsync();
        // A failed build leaves its own message in the status bar.
        if (_scene != null) StatusText.Text = "Depth generated with " + result.Backend + ". Tune, then Export.";
    }

    /// <summary>
    /// Builds the scene from the current settings on the UI thread. It never throws: a failure
    /// leaves _scene null, which the exports check, and puts the message in the status bar.
    /// </summary>
    private void RebuildScene()
    {
        _refreshTimer.Stop();
        if (_depthModel == null) { _scene = null; return; }
        var settings = Settings();
        try
        {
            _scene = SceneBuilder.Build(_depthModel, settings);
            CloudSceneReady(settings);
            SceneInfo.Text = _scene.Summary;
            DrawScene();
        }
        catch (Exception ex)
        {
            _scene = null; Viewport.Children.Clear(); PointPreview.Source = null;
            CloudSceneFailed(ex.Message);
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>Shows the 3D view in its current mode, building the scene first when there is none.</summary>
    private void ShowCrystal() => CloudShowModel(PointsCheck.IsChecked == true);

    private void ShowPhotoMode()
    {
        _view = "photo";
        PhotoScroll.Visibility = Visibility.Visible;
        ViewportHost.Visibility = Visibility.Collapsed; QuadHost.Visibility = Visibility.Collapsed;
        DropHint.Visibility = _originalPixels == null ? Visibility.Visible : Visibility.Collapsed;
        // The depth preview replaces the photo's source, so the masked photo is put back.
        if (_photoMaskedPreview != null) PhotoPreview.Source = _photoMaskedPreview;
    }

    /// <summary>
    /// Redraws the current scene without rebuilding it: points are drawn by UpdateCamera, the photo
    /// surface is the textured front of the relief plus the lettering.
    /// </summary>
    private void DrawScene()
    {
        if (_scene == null || _view != "3d") return;
        Viewport.Children.Clear();
        if (PointsCheck.IsChecked == true)
        {
            Viewport.Visibility = Visibility.Collapsed; PointPreview.Visibility = Visibility.Visible;
        }
        else
        {
            PointPreview.Source = null; PointPreview.Visibility = Visibility.Collapsed; Viewport.Visibility = Visibility.Visible;
            var texture = _scene.Texture!;
            // The UVs are OBJ-style with V up; WPF puts Y=0 at the top of the image.
            var surface = new MeshGeometry3D
            {
                Positions = new Point3DCollection(_scene.Portrait.Vertices),
                TriangleIndices = new Int32Collection(texture.FrontIndices),
                TextureCoordinates = new PointCollection(texture.UV.Select(p => new Point(p.X, 1 - p.Y)))
            };
            var photo = new DiffuseMaterial(new ImageBrush(texture.Image) { ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 1, 1) });
            var lettering = new DiffuseMaterial(CloudInk);
            var group = new Model3DGroup();
            group.Children.Add(new AmbientLight(Color.FromRgb(128, 128, 128)));
            group.Children.Add(new DirectionalLight(Color.FromRgb(150, 150, 150), new Vector3D(-.3, -.4, -1)));
            group.Children.Add(new GeometryModel3D(surface, photo) { BackMaterial = photo });
            group.Children.Add(new GeometryModel3D(_scene.Text.ToWpf(), lettering) { BackMaterial = lettering });
            Viewport.Children.Add(new ModelVisual3D { Content = group });
        }
        UpdateCamera();
        if (FourViewsCheck.IsChecked == true) DrawFourViews();
    }

    /// <summary>
    /// Applies yaw, pitch and zoom to the view: the point image is rendered again, or the surface
    /// camera is moved. PreviewSettings keeps the crystal size matched to the displayed cloud.
    /// </summary>
    private void UpdateCamera()
    {
        if (_scene == null || _view != "3d" || ViewportHost.Visibility != Visibility.Visible) return;
        SyncCloudViewControls();
        var settings = PreviewSettings();
        double aspect = Math.Max(1, ViewportHost.ActualWidth) / Math.Max(1, ViewportHost.ActualHeight);
        // Fit and close view frame the portrait; the preset views frame the whole crystal, as the
        // four views do.
        var target = _portraitFocus ? _scene.PortraitCenter : new Point3D();
        double view = _portraitFocus
            ? Math.Max(_scene.PortraitWidth, _scene.PortraitHeight * aspect) * 1.15
            : Math.Max(Math.Max(settings.CrystalWidth, settings.CrystalDepth) + 12, (settings.CrystalHeight + 12) * aspect);
        view /= _zoom;
        if (PointsCheck.IsChecked == true) { PointPreview.Source = RenderCloudDots(view, target); return; }
        // The same rotation as the cloud raster, so the surface and the points line up.
        double yaw = _yaw * Math.PI / 180, pitch = _pitch * Math.PI / 180;
        var direction = new Vector3D(Math.Sin(yaw) * Math.Cos(pitch), Math.Sin(pitch), Math.Cos(yaw) * Math.Cos(pitch));
        var up = new Vector3D(-Math.Sin(yaw) * Math.Sin(pitch), Math.Cos(pitch), -Math.Cos(yaw) * Math.Sin(pitch));
        Viewport.Camera = new OrthographicCamera(target + direction * 400, -direction, up, view);
    }

    // ---- Settings and projects ----

    /// <summary>
    /// The inverse of Settings(): every control is set from s without any rebuild. Callers do
    /// their own follow-up.
    /// </summary>
    private void ApplySettings(ProjectSettings s)
    {
        var was = _loading; _loading = true;
        try
        {
            CrystalSizeCombo.SelectedIndex = s.Crystal; LayoutCombo.SelectedIndex = s.Layout;
            NameTextBox.Text = s.Name; MessageTextBox.Text = s.Message;
            CustomCrystalCheck.IsChecked = s.CustomCrystal;
            CrystalWidthSlider.Value = s.CustomWidth; CrystalHeightSlider.Value = s.CustomHeight; CrystalDepthSlider.Value = s.CustomDepth;
            UpdateCustomCrystal();
            FillPortraitCheck.IsChecked = s.FillPortrait;
            // A font that is not installed here keeps the current choice.
            if (NameFontCombo.Items.Contains(s.NameFont)) NameFontCombo.SelectedItem = s.NameFont;
            if (MessageFontCombo.Items.Contains(s.MessageFont)) MessageFontCombo.SelectedItem = s.MessageFont;
            NameSizeSlider.Value = s.NameSize; _nameBold.IsChecked = s.NameBold; _nameItalic.IsChecked = s.NameItalic;
            _messageBold.IsChecked = s.MessageBold; _messageItalic.IsChecked = s.MessageItalic;
            MessageSizeSlider.Value = s.MessageSize; NameDepthSlider.Value = s.NameDepth; MessageDepthSlider.Value = s.MessageDepth;
            NamePositionCombo.SelectedIndex = s.NamePosition; MessagePositionCombo.SelectedIndex = s.MessagePosition;
            PortraitWidthSlider.Value = s.Width; PortraitHeightSlider.Value = s.Height;
            FineDepthSlider.Value = s.Depth; _photoReliefSlider.Value = s.PhotoDetailMm;
            _preserveDepthDetail.IsChecked = s.PreserveDepthDetail;
            _engravingPeakTone.Value = s.EngravingPeakTone; _engravingGamma.Value = s.EngravingGamma;
            _portraitMode.SelectedIndex = s.FlatPhoto ? 1 : 0;
            _faceSettings = PortraitEnhancements.Clone(s);
            _layersSlider.Value = s.PortraitLayers; _layerSpacingSlider.Value = s.LayerSpacing;
            _layerToneSlider.Value = s.LayerTone; _staggerLayers.IsChecked = s.StaggerLayers;
            // The sliders' handlers copy their value into the offsets; the exact values are set
            // after them.
            PositionXSlider.Value = s.OffsetX; PositionYSlider.Value = s.OffsetY;
            _offsetX = s.OffsetX; _offsetY = s.OffsetY;
            DetailCombo.SelectedIndex = s.Detail; _backend = s.Backend; _exportFormat = s.ExportFormat;
            PhotoContrastSlider.Value = s.PhotoContrast * 100; PhotoBrightnessSlider.Value = s.PhotoBrightness * 100;
            GammaSlider.Value = s.PhotoGamma; BlackSlider.Value = s.BlackPoint; WhiteSlider.Value = s.WhitePoint;
            SharpSlider.Value = s.Sharpness; LocalContrastSlider.Value = s.LocalContrast; HighlightSlider.Value = s.HighlightProtection;
            RepairSpikesCheck.IsChecked = s.RepairDepthSpikes; SoftenRidgesCheck.IsChecked = s.SoftenDepthRidges;
            DepthGammaSlider.Value = s.DepthGamma; DepthFarSlider.Value = s.DepthFar; DepthNearSlider.Value = s.DepthNear;
            DepthCurveSlider.Value = s.DepthCurve; PointPatternCombo.SelectedIndex = s.PointPattern; ToneCutoffSlider.Value = s.ToneCutoff;
            // A spacing of 0 means automatic spacing, and the slider keeps its last custom value.
            ManualSpacingCheck.IsChecked = s.PointSpacing > 0;
            if (s.PointSpacing > 0) SpacingSlider.Value = s.PointSpacing;
            SmoothSlider.Value = s.DepthSmoothing; InvertDepthCheck.IsChecked = s.InvertDepth; PositionZSlider.Value = s.OffsetZ;
            // The profile goes first because choosing a profile may reset the orientation.
            MachineProfileCombo.SelectedIndex = s.MachineProfile;
            ExportOrientationCombo.SelectedIndex = s.ExportOrientation;
        }
        finally { _loading = was; }
        UpdateTextStyles(); UpdateTextModeNote(); UpdateFaceStatus(); DrawCloudCurve();
    }

    private ProjectData CaptureProject() =>
        _originalPixels == null || _mask == null
            ? throw new InvalidOperationException("Load a photo first.")
            : new ProjectData(_originalPixels, _mask, _pixelWidth, _pixelHeight, Settings(), _depthModel);

    /// <summary>
    /// Puts a saved or remembered project into the editor: photo, cutout, depth and settings. Used
    /// by LoadProject and by Undo photo change.
    /// </summary>
    private void ApplyProjectData(ProjectData data)
    {
        ClearPhotoUndo(); CloudInvalidate(); _refreshTimer.Stop();
        _originalPixels = data.Pixels; _mask = data.Mask; _pixelWidth = data.Width; _pixelHeight = data.Height; _stride = _pixelWidth * 4;
        _undoMasks.Clear(); _redoMasks.Clear(); _beforeAutoTune = null; _currentImagePath = null;
        // A loaded depth model needs its photo fields again before any build.
        _depthModel = data.Depth; AddPhotoTone();
        ApplySettings(data.Settings);
        _scene = null; _approved = _depthModel != null; Viewport.Children.Clear();
        RenderMaskedImage();
        if (_depthModel != null) { HighlightStep(ThreeDStepButton); ShowCrystal(); }
        else { HighlightStep(CleanupStepButton); ShowPhotoMode(); }
    }

    /// <summary>
    /// A recovery copy is never made the save target, and it stays unsaved work.
    /// </summary>
    private void LoadProject(string path, bool recovery)
    {
        ApplyProjectData(ProjectFile.Load(path));
        _projectPath = recovery ? null : path; _dirty = recovery;
        StatusText.Text = recovery ? "Recovery copy restored — save it as a project to keep it." : "Opened " + Path.GetFileName(path);
    }

    private void SaveProject_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_originalPixels == null || _mask == null) { StatusText.Text = "Load a photo before saving a project."; return; }
        var dialog = new SaveFileDialog
        {
            Filter = "Keepsakes3d project|*.k3dproj", DefaultExt = ".k3dproj",
            FileName = _projectPath != null ? Path.GetFileName(_projectPath) : "My-Keepsake.k3dproj"
        };
        if (dialog.ShowDialog(this) != true) return;
        TryAction(() =>
        {
            ProjectFile.Save(dialog.FileName, CaptureProject());
            _projectPath = dialog.FileName; _dirty = false;
            // The work is saved, so an older recovery copy must not be offered at the next start.
            if (File.Exists(RecoveryPath)) File.Delete(RecoveryPath);
            StatusText.Text = "Project saved: " + Path.GetFileName(dialog.FileName);
        });
    }

    private void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var dialog = new OpenFileDialog { Filter = "Keepsakes3d project|*.k3dproj|All files|*.*" };
        if (dialog.ShowDialog(this) == true && ConfirmDiscard()) TryAction(() => LoadProject(dialog.FileName, false));
    }

    /// <summary>
    /// Writes unsaved work to the recovery file. It never runs in test mode and never throws, since
    /// the save timer calls it.
    /// </summary>
    private void AutoSave()
    {
        if (!_dirty || _busy || _originalPixels == null || _mask == null || App.TestMode) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecoveryPath)!);
            ProjectFile.Save(RecoveryPath, CaptureProject());
        }
        catch (Exception ex) { StatusText.Text = "Autosave failed: " + ex.Message; }
    }

    /// <summary>May the current unsaved work be replaced? Test mode never asks.</summary>
    private bool ConfirmDiscard() =>
        !_dirty || _originalPixels == null || App.TestMode ||
        MessageBox.Show(this, "Discard unsaved changes to this keepsake?", "Keepsakes3d", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    /// <summary>Puts the eight photo tone sliders back to their defaults with one rebuild.</summary>
    private void ResetPhotoTuning()
    {
        var defaults = new ProjectSettings();
        var was = _loading; _loading = true;
        try
        {
            PhotoBrightnessSlider.Value = defaults.PhotoBrightness * 100; PhotoContrastSlider.Value = defaults.PhotoContrast * 100;
            GammaSlider.Value = defaults.PhotoGamma; BlackSlider.Value = defaults.BlackPoint; WhiteSlider.Value = defaults.WhitePoint;
            HighlightSlider.Value = defaults.HighlightProtection; SharpSlider.Value = defaults.Sharpness; LocalContrastSlider.Value = defaults.LocalContrast;
        }
        finally { _loading = was; }
        SettingsChanged();
        StatusText.Text = "Photo tone reset.";
    }

    // ---- Photo, face and licence ----

    private void ClearPhotoUndo() { _photoUndoProject = null; _undoPhotoButton.IsEnabled = false; }

    private void ApplyOnlinePhoto(PhotoFrame frame) =>
        ApplyPhotoFrame(frame, "AI photo applied. Review the cutout, Approve, then Generate depth. Undo photo change restores the previous photo.");

    /// <summary>
    /// Replaces the photo and its cutout with a new frame, keeping the previous project for Undo
    /// photo change. Depth must be generated again.
    /// </summary>
    private void ApplyPhotoFrame(PhotoFrame frame, string status)
    {
        var previous = _originalPixels == null || _mask == null ? null : CaptureProject();
        _originalPixels = frame.Pixels; _mask = frame.Mask; _pixelWidth = frame.Width; _pixelHeight = frame.Height; _stride = _pixelWidth * 4;
        _undoMasks.Clear(); _redoMasks.Clear(); _beforeAutoTune = null; _currentImagePath = null;
        // The face selection and tone brushes belonged to the previous photo.
        _faceSettings!.FaceToneEnabled = false; _faceSettings.ToneBrush = null; UpdateFaceStatus();
        InvalidateDepth(); RenderMaskedImage(); HighlightStep(CleanupStepButton);
        _photoUndoProject = previous; _undoPhotoButton.IsEnabled = previous != null;
        StatusText.Text = status;
    }

    private void OpenOnlinePhotoStudio(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        TryAction(OpenOnlinePhoto);
    }

    private void PhotoEditor_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_originalPixels == null || _mask == null) { StatusText.Text = "Load a photo before opening the photo editor."; return; }
        // The editor gets its own copy, so a result can never share buffers with the undo snapshot.
        var current = new PhotoFrame(_originalPixels, _mask, _pixelWidth, _pixelHeight).Copy();
        WhileModal(() =>
        {
            var editor = new PhotoEditorWindow(current) { Owner = this };
            if (editor.ShowDialog() == true && editor.Result != null)
                ApplyPhotoFrame(editor.Result, "Photo edit applied. Review the cutout, Approve, then Generate depth. Undo photo change restores the previous photo.");
        });
    }

    private void FaceTone_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_originalPixels == null || _mask == null) { StatusText.Text = "Load a photo first."; return; }
        WhileModal(() =>
        {
            var window = new FaceToneWindow(_originalPixels, _mask, _pixelWidth, _pixelHeight, Settings()) { Owner = this };
            if (window.ShowDialog() != true) return;
            // Settings() reads only the face fields and the tone brush from this copy.
            _faceSettings = PortraitEnhancements.Clone(window.Result);
            UpdateFaceStatus(); SettingsChanged();
            StatusText.Text = "Face adjustment updated.";
        });
    }

    /// <summary>
    /// Runs a modal dialog with autosave and reprocess paused, as OpenOnlinePhoto does.
    /// </summary>
    private void WhileModal(Action action)
    {
        _refreshTimer.Stop(); _saveTimer.Stop();
        try { TryAction(action); }
        finally
        {
            _saveTimer.Start();
            if (_cloudPending && _depthModel != null && _cloudAutoReprocess?.IsChecked == true) _refreshTimer.Start();
        }
    }

    private void UpdateFaceStatus()
    {
        var face = _faceSettings!;
        if (!face.FaceToneEnabled && face.ToneBrush == null) { _faceStatus.Text = "Face adjustment off. Hair stays unchanged outside the selection."; return; }
        _faceStatus.Text = (face.FaceToneEnabled
                ? $"Face adjustment on • contrast {face.FaceContrast:0.00}, shadows {face.FaceShadows:0.00}, highlights {face.FaceHighlights:0.00}. Hair outside the oval is unchanged."
                : "Face oval off.")
            + (face.ToneBrush != null ? " Local tone brushes applied." : "");
    }

    private void RefreshLicenseLabel() => _licenseStatus.Text = LicenseService.Status;
}
