/*
 * Part of the main window class. It declares the window's state: flags and controls for the cloud
 * workspace, the view transform, photo pixel and mask buffers with undo and redo stacks, and many
 * settings sliders and checkboxes. The one method exports a grayscale test bundle. It checks the
 * licence, asks for a .zip path, writes the bundle with GrayscaleCalibration.Write and then
 * reports the result in the status bar.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Win32;

namespace TalmeLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the photo detail relief in mm, 0 to 0.6; the cloud workspace shows it through a mirror.
    /// </summary>
    private readonly Slider _photoReliefSlider;
    /// <summary>
    /// Cloud workspace flags, all false until set elsewhere.
    /// </summary>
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

    /// <summary>
    /// Window-wide flags, all false at construction.
    /// </summary>
    private bool _ready, _busy, _approved, _dirty, _loading;
    private string _view, _backend, _exportFormat;
    private string? _projectPath;
    private double _offsetX, _offsetY, _yaw, _pitch, _zoom;
    private Point? _dragStart;
    /// <summary>
    /// _portraitFocus is the only flag here that starts true.
    /// </summary>
    private bool _movePortrait, _portraitFocus = true;
    private SceneData? _scene;
    /// <summary>
    /// Refresh requests closer together than its interval are gathered into one redraw on the UI
    /// thread; the cloud workspace sets that interval to 700 ms.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    private readonly DispatcherTimer _saveTimer;
    private string? _currentImagePath;
    /// <summary>
    /// _originalPixels and _mask are null until an image is loaded, together with the width, height
    /// and stride that describe their layout.
    /// </summary>
    private byte[]? _originalPixels, _mask;
    private int _pixelWidth, _pixelHeight, _stride;
    /// <summary>
    /// Undo and redo hold whole mask snapshots as byte arrays, so each step costs one full mask
    /// copy.
    /// </summary>
    private readonly Stack<byte[]> _undoMasks;
    private readonly Stack<byte[]> _redoMasks;
    /// <summary>
    /// No brush is active until the user picks one.
    /// </summary>
    private BrushMode _brushMode = BrushMode.None;
    private bool _isPainting;
    private byte[]? _strokeStartMask;
    private DepthMeshResult? _depthModel;
    private BitmapSource? _photoMaskedPreview;
    /// <summary>
    /// These controls start as new, unattached instances, so code that reads them before they are
    /// placed in the layout finds a control and not null.
    /// </summary>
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
    private readonly ComboBox _portraitMode;
    private TextBlock _exportFacing = new();
    private Button _photoEditorButton = new(), _undoPhotoButton = new();
    private TextBlock _licenseStatus = new();
    private ProjectData? _photoUndoProject;
    private bool _crystalTonePreview;
    private ProjectSettings? _faceSettings;
    private TextBlock _faceStatus = new();
    private readonly Slider _layersSlider, _layerSpacingSlider, _layerToneSlider;
    private readonly CheckBox _staggerLayers;
    private TextBlock _depthQualityStatus = new();
    private readonly CheckBox _preserveDepthDetail;
    private readonly Slider _engravingPeakTone, _engravingGamma;
    private readonly CheckBox _nameBold, _nameItalic, _messageBold, _messageItalic;
    private TabItem? _textTab;
    private TextBox _nameSizeNumber = new();
    private TextBox _messageSizeNumber = new();
    private TextBlock _textModeNote = new();
    private TabControl _studioTabs = new();
    private readonly List<Image> _quadImages;

    private void ExportCalibration(object sender, RoutedEventArgs e)
    {
        // A false result from the licence check ends the export before any dialog opens.
        if (!LicenseService.RequireExport(this)) return;
        var dialog = new SaveFileDialog
        {
            Filter = "ComMarker grayscale test bundle|*.zip",
            DefaultExt = ".zip",
            FileName = "TalmeLor-Grayscale-Test.zip"
        };
        // ShowDialog returns bool?, so both false and null count as a cancel and nothing is
        // written.
        if (dialog.ShowDialog(this) != true) return;
        TryAction(() =>
        {
            GrayscaleCalibration.Write(dialog.FileName);
            // The status line is set only after Write returns, so if Write throws, this message is
            // never shown.
            StatusText.Text = "Grayscale test exported. Extract all files, import its OBJ, and record your results. Laser settings were not changed.";
        });
    }
}
