using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using KeepsakeColor = System.Windows.Media.Color;
using Microsoft.Win32;

namespace TalmeLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Hidden slider that holds the photo relief value between 1.6 and 22. It starts at 8.8.
    /// </summary>
    private readonly Slider _photoReliefSlider = new() { Minimum = 1.6, Maximum = 22, Value = 8.8, Visibility = Visibility.Collapsed };
    private bool _cloudWorkspaceReady, _cloudSyncingView, _cloudPending, _cloudSliderDragging;
    private TextBlock _cloudAiStatus;
    private Button _cloudAiButton;
    private CheckBox _cloudAutoReprocess, _cloudCrisp;
    private TextBlock _cloudCount, _cloudState;
    private Slider _cloudExposure;
    private Slider _cloudYaw, _cloudPitch;
    private Canvas _cloudCurve;
    private ProjectSettings _cloudBuiltSettings;
    private CloudPoint[] _cloudPoints;

    private bool _ready, _busy, _approved, _dirty, _loading;
    private string _view = "Photo", _backend = AppPaths.DefaultBackend, _exportFormat = AppPaths.DefaultExportFormat;
    private string? _projectPath;
    private double _offsetX, _offsetY, _yaw, _pitch, _zoom = 0.8;
    private Point? _dragStart;
    private bool _movePortrait, _portraitFocus = true;
    private SceneData? _scene;
    /// <summary>
    /// Refresh requests closer together than 70 ms are gathered into one redraw on the UI thread.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromMilliseconds(70) };
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private string? _currentImagePath;
    private byte[]? _originalPixels, _mask;
    private int _pixelWidth, _pixelHeight, _stride;
    /// <summary>
    /// Each entry is a full copy of the mask taken before an edit. Undo moves entries onto the redo
    /// stack.
    /// </summary>
    private readonly Stack<byte[]> _undoMasks = new();
    private readonly Stack<byte[]> _redoMasks = new();
    private BrushMode _brushMode = BrushMode.None;
    private bool _isPainting;
    private byte[]? _strokeStartMask;
    private DepthMeshResult? _depthModel;
    private BitmapSource? _photoMaskedPreview;
    private Slider DepthGammaSlider = new(), DepthFarSlider = new(), DepthNearSlider = new(), DepthCurveSlider = new(), ToneCutoffSlider = new();
    private ComboBox PointPatternCombo = new();
    private ProjectSettings? _beforeAutoTune;
    private Slider GammaSlider = new(), BlackSlider = new(), WhiteSlider = new(), SharpSlider = new();
    private Slider SpacingSlider = new(), SmoothSlider = new(), PositionXSlider = new(), PositionYSlider = new(), PositionZSlider = new();
    private CheckBox ManualSpacingCheck = new(), InvertDepthCheck = new();
    private ComboBox MachineProfileCombo = new(), ExportOrientationCombo = new();
    private TextBlock MachineHelp = new();
    private CheckBox CustomCrystalCheck = new();
    private CheckBox FillPortraitCheck = new();
    private Slider CrystalWidthSlider = new(), CrystalHeightSlider = new(), CrystalDepthSlider = new();
    private Slider LocalContrastSlider = new(), HighlightSlider = new();
    private CheckBox RepairSpikesCheck = new(), SoftenRidgesCheck = new();
    private readonly ComboBox _portraitMode = new()
    { Items = { "Bust", "Half body", "Full body" }, Visibility = Visibility.Collapsed };
    private TextBlock _exportFacing = new();
    private Button _photoEditorButton = new(), _undoPhotoButton = new();
    private TextBlock _licenseStatus = new();
    private ProjectData? _photoUndoProject;
    private bool _crystalTonePreview;
    private ProjectSettings? _faceSettings;
    private TextBlock _faceStatus = new();
    /// <summary>
    /// Layer count is pinned to 1 because both Minimum and Maximum are 1. Spacing and tone are 0
    /// unless set in code.
    /// </summary>
    private readonly Slider _layersSlider = new() { Minimum = 1, Maximum = 1, Value = 1, Visibility = Visibility.Collapsed },
        _layerSpacingSlider = new() { Minimum = 0, Maximum = 640, Value = 0, Visibility = Visibility.Collapsed },
        _layerToneSlider = new() { Minimum = 0, Maximum = 1, Value = 0, Visibility = Visibility.Collapsed };
    private readonly CheckBox _staggerLayers = new() { Visibility = Visibility.Collapsed };
    private TextBlock _depthQualityStatus = new();
    private FrameworkElement? _qualityToneAnchor;
    private readonly CheckBox _preserveDepthDetail = new() { Visibility = Visibility.Collapsed };
    private readonly Slider _engravingPeakTone = new() { Minimum = 0.25, Maximum = 1, Value = 1, Visibility = Visibility.Collapsed },
        _engravingGamma = new() { Minimum = 0.5, Maximum = 2, Value = 1, Visibility = Visibility.Collapsed };
    private readonly CheckBox _nameBold = new() { Visibility = Visibility.Collapsed },
        _nameItalic = new() { Visibility = Visibility.Collapsed },
        _messageBold = new() { Visibility = Visibility.Collapsed },
        _messageItalic = new() { Visibility = Visibility.Collapsed };
    private TabItem? _textTab;
    private TextBox _nameSizeNumber = new();
    private TextBox _messageSizeNumber = new();
    private TextBlock _textModeNote = new();
    private TabControl _studioTabs = new();
    private readonly List<Image> _quadImages = new();

    /// <summary>
    /// Exports the grayscale test bundle. Export rights are checked before any dialog opens, so an
    /// unlicensed user never picks a file.
    /// </summary>
    private void ExportCalibration(object sender, RoutedEventArgs e)
    {
        // RequireExport receives the window, and a false result ends the handler with nothing
        // written and the status text unchanged.
        if (!LicenseService.RequireExport(this)) return;
        var dialog = new SaveFileDialog
        {
            Filter = "ComMarker grayscale test bundle|*.zip",
            DefaultExt = ".zip",
            FileName = "TalmeLor-Grayscale-Test.zip"
        };
        // ShowDialog returns a nullable bool, so both cancel (false) and a null result count as
        // not confirmed. Only an explicit true goes on to write.
        if (dialog.ShowDialog(this) != true) return;
        // Writing runs inside TryAction, so the status message is set only after Write returns
        // without throwing. A failed write leaves the earlier status text in place.
        TryAction(() =>
        {
            // The bundle is written to the path the user chose. The dialog's default extension
            // makes a bare name end in .zip.
            GrayscaleCalibration.Write(dialog.FileName);
            // The message tells the user to extract the bundle before importing its OBJ. It also
            // states that laser settings were not changed, since this export only writes files.
            StatusText.Text = "Grayscale test exported. Extract all files, import its OBJ, and record your results. Laser settings were not changed.";
        });
    }
}
