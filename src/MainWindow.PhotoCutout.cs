/*
 * Runs the photo stage of the main window: it loads a photo (or builds a synthetic sample), lets
 * the user cut the subject out, and exports the finished model. The photo is held as a BGRA byte
 * buffer (_originalPixels), alongside a one-byte-per-pixel mask (_mask) where 0 hides a pixel and
 * higher values keep it. Background removal, brush strokes, undo and redo all edit only _mask.
 * Each edit then calls InvalidateDepth and RenderMaskedImage, which redraws the preview by copying
 * the mask into the alpha channel. Loading a photo clears _depthModel and _scene, so a new model
 * must be generated before Export, which rebuilds the scene before writing it.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TalmeLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// The fields and the detached sliders, check boxes and combo box are created before
    /// InitializeComponent, so any handler triggered while the XAML loads finds them already set.
    /// Calls that touch named XAML elements come afterwards.
    /// </summary>
    public MainWindow()
    {
        _photoReliefSlider = new Slider { Minimum = 0, Maximum = 0.6, Value = 0, TickFrequency = 0.01 };
        _cloudPoints = Array.Empty<CloudPoint>();
        // The view starts as "photo", which is the only view in which
        // PhotoPreview_MouseLeftButtonDown allows painting.
        _view = "photo"; _backend = AppDefaults.DefaultBackend; _exportFormat = AppDefaults.DefaultExportFormat; _zoom = 1;
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
        // Each undo or redo entry is a full copy of the mask, one byte per pixel; PushUndo keeps
        // at most 20 of them.
        _undoMasks = new Stack<byte[]>(); _redoMasks = new Stack<byte[]>();
        _quadImages = new List<Image>();
        _portraitMode = new ComboBox { ItemsSource = new[] { "3D portrait relief", "Flat grayscale photo" }, SelectedIndex = 0, Margin = new Thickness(0, 5, 0, 8) };
        _faceSettings = new ProjectSettings();
        _layersSlider = new Slider { Minimum = 1, Maximum = 6, Value = 1, TickFrequency = 1, IsSnapToTickEnabled = true };
        _layerSpacingSlider = new Slider { Minimum = 0.04, Maximum = 0.3, Value = 0.06, TickFrequency = 0.01 };
        _layerToneSlider = new Slider { Minimum = 0.5, Maximum = 2.5, Value = 1, TickFrequency = 0.05 };
        _staggerLayers = new CheckBox(); _preserveDepthDetail = new CheckBox();
        _engravingPeakTone = new Slider { Minimum = 0.55, Maximum = 1, Value = 1, TickFrequency = 0.01 };
        _engravingGamma = new Slider { Minimum = 0.5, Maximum = 2.5, Value = 1, TickFrequency = 0.05 };
        _nameBold = new CheckBox(); _nameItalic = new CheckBox(); _messageBold = new CheckBox(); _messageItalic = new CheckBox();
        InitializeComponent();
        LoadSystemFonts();
        HighlightStep(PhotoStepButton);
        // This runs after InitializeComponent, so EraseButton and RestoreButton exist and their
        // highlight is applied at startup.
        SetBrushMode(BrushMode.Erase);
        InitializeEditor();
        InitializePhotoEdition();
        InitializeCloudWorkspace();
    }

    /// <summary>
    /// Export needs the license check to pass and a generated _depthModel. The scene is rebuilt
    /// from current settings before the dialog opens, and a null scene cancels silently.
    /// </summary>
    private void Export(string extension)
    {
        if (!LicenseService.RequireExport(this)) return;
        if (_depthModel is null) { StatusText.Text = "Approve and generate the portrait before exporting."; return; }
        RebuildScene();
        if (_scene == null) return;
        // For ".ply" the shared point-file filter is used; any other extension builds its own
        // filter, e.g. ".stl" gives "STL model|*.stl".
        var dlg=new SaveFileDialog{Filter=extension==".ply"?ExportProfiles.PointFileFilter:extension.Substring(1).ToUpperInvariant()+ " model|*"+extension, DefaultExt=extension, FileName="TalmeLor"+extension};
        if(dlg.ShowDialog()!=true) return;
        // _exportFormat is taken from the file name actually saved, not from the extension
        // requested, and the export marks the project dirty.
        TryAction(() => { ExportProfiles.Write(dlg.FileName,_scene,Settings()); _exportFormat=System.IO.Path.GetExtension(dlg.FileName); _dirty=true; StatusText.Text="Exported portrait + 3D text: "+System.IO.Path.GetFileName(dlg.FileName)+(System.IO.Path.GetExtension(dlg.FileName).Equals(".obj",StringComparison.OrdinalIgnoreCase)?" — keep the OBJ, MTL and PNG files together.":""); });
    }
    private void Demo_Click(object sender, RoutedEventArgs e) { if (ConfirmDiscard()) TryAction(LoadDemo); }
    /// <summary>
    /// Builds a 240×300 grayscale test portrait and its mask in code, then generates depth from it
    /// directly, marking the cutout approved so the photo and cleanup steps are skipped.
    /// </summary>
    internal void LoadDemo()
    {
        ClearPhotoUndo();
        CloudInvalidate();
        // 4 bytes per pixel gives a stride of 960 and a 288,000-byte buffer.
        _pixelWidth = 240; _pixelHeight = 300; _stride = _pixelWidth * 4; _originalPixels = new byte[_stride * _pixelHeight];
        _faceSettings.FaceToneEnabled=false; _faceSettings.ToneBrush=null; UpdateFaceStatus();
        _mask = new byte[_pixelWidth * _pixelHeight];
        for (int y = 0; y < _pixelHeight; y++) for (int x = 0; x < _pixelWidth; x++)
        {
            int i = y*_pixelWidth + x; int o = i * 4;
            // Values below 1 fall inside an ellipse: the face is centred at (120,95) with radii
            // 58×77, and the shoulders at (120,280) with radii 102×117, partly below the bottom
            // edge.
            double face = Math.Pow((x-120)/58.0,2) + Math.Pow((y-95)/77.0,2);
            double shoulder = Math.Pow((x-120)/102.0,2) + Math.Pow((y-280)/117.0,2);
            bool keep = face < 1 || shoulder < 1;
            // Face brightness rises from 150 at the rim to 210 at the centre (face=0 gives
            // 150+60). Shoulders are a flat 90 and the background is 245.
            byte v = (byte)(face<1 ? 150+60*Math.Sqrt(1-face) : shoulder<1 ? 90 : 245);
            // Eyes are rows 85–91 over x 94–104 and 136–146; the mouth is rows 126–129 over x
            // 103–137. Both are painted dark even though the mask still keeps them.
            bool eyes = y > 84 && y < 92 && (Math.Abs(x-99)<6 || Math.Abs(x-141)<6);
            bool mouth = y > 125 && y < 130 && Math.Abs(x-120) < 18;
            if (eyes || mouth) v = 55;
            // Alpha is always 255, so the sample's cutout comes only from the mask: 255 inside
            // either ellipse, 0 outside.
            _originalPixels[o]=v; _originalPixels[o+1]=v; _originalPixels[o+2]=v; _originalPixels[o+3]=255; _mask[i]=(byte)(keep?255:0);
        }
        _beforeAutoTune=null; _undoMasks.Clear(); _redoMasks.Clear();
        // AddPhotoTone must follow Generate because it writes into the new model.
        _depthModel = DepthMeshGenerator.Generate(_originalPixels,_mask,_pixelWidth,_pixelHeight,"Standard",0.5,0.5); _scene = null; _approved = true; _backend="Built-in sample relief"; AddPhotoTone();
        ApplySettings(new ProjectSettings { Name = "Your keepsake", Message = "A moment, forever", Backend=_backend });
        // Clearing _projectPath and setting _dirty treats the sample as a new, unsaved project.
        _projectPath = null; _dirty=true;
        RenderMaskedImage(); ShowCrystal();
        StatusText.Text = "Sample portrait — load your own photo to use offline AI depth.";
    }
    /// <summary>
    /// Adds two luma tables to the depth model using Rec. 709 weights: PhotoLuma at full photo
    /// resolution, and Luma at the model's grid resolution. It does nothing if either the model or
    /// the photo is missing.
    /// </summary>
    private void AddPhotoTone()
    {
        if (_depthModel == null || _originalPixels == null) return;
        // PhotoMask receives the same array as _mask, not a copy.
        var model = _depthModel; model.Luma=new float[model.Width*model.Height]; model.PhotoWidth=_pixelWidth; model.PhotoHeight=_pixelHeight; model.PhotoMask=_mask; model.PhotoLuma=new float[_pixelWidth*_pixelHeight];
        // Pixels are stored B,G,R,A, so offset +2 is red and offset 0 is blue.
        for(int i=0;i<model.PhotoLuma.Length;i++){int o=i*4;model.PhotoLuma[i]=(0.2126f*_originalPixels[o+2]+0.7152f*_originalPixels[o+1]+0.0722f*_originalPixels[o])/255f;}
        for(int gy=0; gy<model.Height; gy++) for(int gx=0; gx<model.Width; gx++)
        {
            // Each grid cell samples the photo pixel under its centre; e.g. a 120-wide grid over a
            // 240-wide photo maps gx=0 to (0.5·240/120)=1. The Min calls keep rounding at the far
            // edge inside the image.
            int px = Math.Min(_pixelWidth-1,(int)((gx+0.5)*_pixelWidth/model.Width)); int py = Math.Min(_pixelHeight-1,(int)((gy+0.5)*_pixelHeight/model.Height));
            int o=(py*_pixelWidth+px)*4; model.Luma[gy*model.Width+gx]=(0.2126f*_originalPixels[o+2]+0.7152f*_originalPixels[o+1]+0.0722f*_originalPixels[o])/255f;
        }
    }
    private void LoadSystemFonts()
    {
        // Names are de-duplicated and sorted so the same list can feed both combos.
        var families = Fonts.SystemFontFamilies.Select(f=>f.Source).Distinct().OrderBy(x=>x).ToList();
        NameFontCombo.ItemsSource = families; MessageFontCombo.ItemsSource = families;
        // Prefers Segoe UI (case-insensitive) and otherwise the first family; with no fonts both
        // selections become null.
        var def = families.FirstOrDefault(f=>f.Equals("Segoe UI",StringComparison.OrdinalIgnoreCase)) ?? families.FirstOrDefault();
        NameFontCombo.SelectedItem = def; MessageFontCombo.SelectedItem = def;
    }

    /// <summary>
    /// Validates the file, decodes it to Bgra32 with its longest side at most 4096 pixels, and
    /// resets every piece of per-photo state. It throws on a missing file, an unsupported extension
    /// or an image under 2×2 pixels.
    /// </summary>
    private void LoadImage(string path)
    {
        ClearPhotoUndo();
        CloudInvalidate();
        if (!System.IO.File.Exists(path)) throw new System.IO.FileNotFoundException("The photo could not be found.", path);
        var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".jpg" or ".jpeg" or ".png" or ".bmp" or ".tif" or ".tiff")) throw new System.IO.InvalidDataException("Please choose a JPG, PNG, BMP, or TIFF image.");
        var bitmap = new System.Windows.Media.Imaging.BitmapImage(); bitmap.BeginInit();
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bitmap.UriSource = new Uri(path);
        using (var fileStream = System.IO.File.OpenRead(path))
        {
            // DelayCreation reads only the header, to learn the pixel size before the real decode.
            // OnLoad caching lets the file be released once decoding finishes.
            var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(fileStream,System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0];
            // Only the decode width is set, and the height follows the aspect ratio. For example,
            // an 8000×6000 photo gives a scale of 0.512 and a width of 4096; Max(2,…) stops a tiny
            // scale reaching 0 or 1.
            var scaleEstimate=Math.Min(1,4096.0/Math.Max(frame.PixelWidth,frame.PixelHeight)); bitmap.DecodePixelWidth=Math.Max(2,(int)(frame.PixelWidth*scaleEstimate));
        }
        bitmap.EndInit(); bitmap.Freeze(); System.Windows.Media.Imaging.BitmapSource source=bitmap.Format==PixelFormats.Bgra32?bitmap:new System.Windows.Media.Imaging.FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        // A second resize catches images that are still over 4096 after decoding, such as tall
        // portraits where limiting the width was not enough.
        if (Math.Max(source.PixelWidth, source.PixelHeight) > 4096) { double scale = 4096.0 / Math.Max(source.PixelWidth, source.PixelHeight); source = new System.Windows.Media.Imaging.TransformedBitmap(source, new ScaleTransform(scale, scale)); }
        if (source.PixelWidth<2 || source.PixelHeight<2) throw new System.IO.InvalidDataException("Please choose an image at least 2 pixels wide and high.");
        _pixelWidth = source.PixelWidth; _pixelHeight = source.PixelHeight; _stride = _pixelWidth * 4;
        _originalPixels = new byte[_stride * _pixelHeight]; _faceSettings.FaceToneEnabled=false; _faceSettings.ToneBrush=null; UpdateFaceStatus(); source.CopyPixels(_originalPixels, _stride, 0);
        // The initial mask is the image's own alpha channel, so opaque photos start fully kept and
        // transparent PNG areas start removed.
        _mask = Enumerable.Range(0, _pixelWidth * _pixelHeight).Select(i => _originalPixels[i * 4 + 3]).ToArray();
        _undoMasks.Clear(); _redoMasks.Clear(); _currentImagePath = path; _beforeAutoTune = null; DropHint.Visibility = Visibility.Collapsed;
        RenderMaskedImage(); _photoMaskedPreview = PhotoPreview.Source as System.Windows.Media.Imaging.BitmapSource;
        // Any previous depth model and scene no longer match the photo and must be generated
        // again.
        _depthModel = null; _scene = null;
        StatusText.Text = "Loaded: " + System.IO.Path.GetFileName(path);
        // Returns the workflow to the photo step, with approval cleared and the model position
        // reset.
        HighlightStep(PhotoStepButton); _offsetX = _offsetY = 0; _projectPath = null; _approved = false; PositionXSlider.Value = PositionYSlider.Value = PositionZSlider.Value = 0; ShowPhotoMode();
        _dirty = true;
    }

    /// <summary>
    /// Works on a copy, so _originalPixels keeps its real alpha; the mask value replaces each
    /// pixel's alpha in the preview only.
    /// </summary>
    private void RenderMaskedImage()
    {
        if (_originalPixels == null || _mask == null) return;
        var visiblePixels = (byte[])_originalPixels.Clone();
        for (int i = 0; i < _mask.Length; i++) visiblePixels[i * 4 + 3] = _mask[i];
        var writeable = new System.Windows.Media.Imaging.WriteableBitmap(_pixelWidth, _pixelHeight, 96, 96, PixelFormats.Bgra32, null);
        writeable.WritePixels(new Int32Rect(0, 0, _pixelWidth, _pixelHeight), visiblePixels, _stride, 0); writeable.Freeze(); PhotoPreview.Source = writeable; _photoMaskedPreview = writeable;
    }
    /// <summary>
    /// Removes the background by flood fill. The background colour is the per-channel average of
    /// the four corners, and every 4-connected region touching the border whose colour lies within
    /// the tolerance is hidden.
    /// </summary>
    private void PlainRemoveBackground_Click(object sender, RoutedEventArgs e)
    {
        if (_originalPixels == null || _mask == null) { MessageBox.Show("Load a photo first.", "Landalor"); return; }
        // The undo snapshot is taken before the fill, so one Undo reverts the whole removal.
        PushUndo();
        int threshold = (int)BackgroundToleranceSlider.Value;
        var (bgR, bgG, bgB) = (
            (int)new[] { GetRgb(0,0), GetRgb(_pixelWidth-1,0), GetRgb(0,_pixelHeight-1), GetRgb(_pixelWidth-1,_pixelHeight-1) }.Average(c=>c.r),
            (int)new[] { GetRgb(0,0), GetRgb(_pixelWidth-1,0), GetRgb(0,_pixelHeight-1), GetRgb(_pixelWidth-1,_pixelHeight-1) }.Average(c=>c.g),
            (int)new[] { GetRgb(0,0), GetRgb(_pixelWidth-1,0), GetRgb(0,_pixelHeight-1), GetRgb(_pixelWidth-1,_pixelHeight-1) }.Average(c=>c.b));
        bool[] visited = new bool[_pixelWidth * _pixelHeight];
        var queue = new Queue<int>();
        void TryQueue(int x, int y)
        {
            if (x < 0 || y < 0 || x >= _pixelWidth || y >= _pixelHeight) return;
            int idx = y * _pixelWidth + x; if (visited[idx]) return;
            // Euclidean RGB distance; e.g. with a background of (249,249,249), a pixel of
            // (240,240,240) is about 15.6 away and is removed only if the tolerance is at least
            // 16.
            var p = GetRgb(x, y); double distance = Math.Sqrt((p.r-bgR)*(p.r-bgR)+(p.g-bgG)*(p.g-bgG)+(p.b-bgB)*(p.b-bgB));
            // A pixel is marked visited only when accepted, so each pixel is queued at most once.
            // A rejected pixel may be tested again from another neighbour.
            if (distance <= threshold) { visited[idx]=true; queue.Enqueue(idx); }
        }
        // Every border pixel is a seed, so background areas that touch different edges are all
        // found.
        for (int x = 0; x < _pixelWidth; x++) { TryQueue(x, 0); TryQueue(x, _pixelHeight-1); }
        for (int y = 0; y < _pixelHeight; y++) { TryQueue(0, y); TryQueue(_pixelWidth-1, y); }
        while (queue.Count > 0)
        {
            // The fill only clears mask values; pixels it does not reach keep whatever value they
            // had.
            int idx = queue.Dequeue(); int x=idx % _pixelWidth, y=idx / _pixelWidth; _mask[idx]=0;
            TryQueue(x+1,y); TryQueue(x-1,y); TryQueue(x,y+1); TryQueue(x,y-1);
        }
        InvalidateDepth();
        RenderMaskedImage(); HighlightStep(CleanupStepButton);
        StatusText.Text = "Background removed. Use Erase / Restore to touch up, then Approve Cutout.";
    }
    /// <summary>
    /// Converts from the buffer's B,G,R order into an (r,g,b) tuple.
    /// </summary>
    private (byte r, byte g, byte b) GetRgb(int x, int y) { int o=y*_stride+x*4; return (_originalPixels![o+2],_originalPixels[o+1],_originalPixels[o]); }

    private void PushUndo()
    {
        if (_mask == null) return;
        _undoMasks.Push((byte[])_mask.Clone()); _redoMasks.Clear();
        // Stack enumeration starts at the newest entry, so Take(20) keeps the 20 newest. Reversing
        // them before re-pushing keeps the newest on top, which drops the oldest entry once there
        // are more than 20.
        while (_undoMasks.Count > 20) { var items = _undoMasks.Take(20).Reverse().ToArray(); _undoMasks.Clear(); foreach (var item in items) _undoMasks.Push(item); }
    }
    /// <summary>
    /// Undo and redo swap the current mask with the top of the opposite stack; the depth is
    /// invalidated because the model no longer matches the mask.
    /// </summary>
    private void Undo_Click(object sender, RoutedEventArgs e) { if (_mask == null || _undoMasks.Count == 0) return; _redoMasks.Push((byte[])_mask.Clone()); _mask = _undoMasks.Pop(); InvalidateDepth(); RenderMaskedImage(); StatusText.Text = "Undo"; }
    private void Redo_Click(object sender, RoutedEventArgs e) { if (_mask == null || _redoMasks.Count == 0) return; _undoMasks.Push((byte[])_mask.Clone()); _mask = _redoMasks.Pop(); InvalidateDepth(); RenderMaskedImage(); StatusText.Text = "Redo"; }
    private void Erase_Click(object sender, RoutedEventArgs e) { SetBrushMode(BrushMode.Erase); HighlightStep(CleanupStepButton); ShowPhotoMode(); }
    private void Restore_Click(object sender, RoutedEventArgs e) { SetBrushMode(BrushMode.Restore); HighlightStep(CleanupStepButton); }
    /// <summary>
    /// The mode is always stored, but button colours and status text change only once the buttons
    /// exist.
    /// </summary>
    private void SetBrushMode(BrushMode mode)
    {
        _brushMode = mode;
        if (EraseButton != null && RestoreButton != null)
        {
            EraseButton.Background = mode == BrushMode.Erase ? (Brush)FindResource("AccentBrush") : Brushes.White; EraseButton.Foreground = mode == BrushMode.Erase ? Brushes.White : Brushes.Black;
            RestoreButton.Background = mode == BrushMode.Restore ? (Brush)FindResource("AccentBrush") : Brushes.White; RestoreButton.Foreground = mode == BrushMode.Restore ? Brushes.White : Brushes.Black;
            StatusText.Text = mode == BrushMode.Erase ? "Erase brush selected" : "Restore brush selected";
        }
    }

    private void PhotoPreview_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_mask == null || PhotoPreview.Source == null || _view != "photo") return;
        _isPainting = true;
        // The mask is snapshotted at stroke start, so the whole drag becomes a single undo step.
        _strokeStartMask = (byte[])_mask.Clone();
        // Capturing the mouse makes the button-up event arrive even when it is released outside
        // the preview.
        PhotoPreview.CaptureMouse();
        PaintAt(e.GetPosition(PhotoPreview));
        e.Handled = true;
    }
    private void PhotoPreview_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_isPainting && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) PaintAt(e.GetPosition(PhotoPreview));
    }
    private void PhotoPreview_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_isPainting) return;
        _isPainting = false; PhotoPreview.ReleaseMouseCapture();
        // A click that changes nothing adds no undo entry and leaves the redo history intact.
        if (_strokeStartMask != null && _mask != null && !_strokeStartMask.SequenceEqual(_mask)) { _undoMasks.Push(_strokeStartMask); _redoMasks.Clear(); }
        _strokeStartMask=null;
        TrimUndo();
        // Depth is invalidated once per stroke rather than on every dab.
        InvalidateDepth(); StatusText.Text = _brushMode == BrushMode.Erase ? "Erase stroke applied" : "Restore stroke applied";
    }
    /// <summary>
    /// Maps a point on the preview to image pixels, assuming the image is uniformly fitted and
    /// centred. It then sets every mask pixel within the brush circle.
    /// </summary>
    private void PaintAt(System.Windows.Point pos)
    {
        if (_mask == null || PhotoPreview.Source == null) return;
        var surfaceWidth = PhotoPreview.ActualWidth; var surfaceHeight = PhotoPreview.ActualHeight;
        if (surfaceWidth <= 0 || surfaceHeight <= 0) return;
        // Example: a 600×600 control showing a 240×300 image gives scale 2 and a 480×600 image
        // offset 60 from the left, so a click at (180,300) hits pixel (60,150).
        double scale = Math.Min(surfaceWidth / _pixelWidth, surfaceHeight / _pixelHeight);
        double imageWidth = _pixelWidth*scale, imageHeight=_pixelHeight*scale;
        double offsetX=(surfaceWidth-imageWidth)/2.0, offsetY=(surfaceHeight-imageHeight)/2.0;
        double sx=pos.X-offsetX, sy=pos.Y-offsetY;
        if (sx<0||sy<0||sx>=imageWidth||sy>=imageHeight) return;
        int centerX=(int)(sx/scale), centerY=(int)(sy/scale);
        // The slider is a screen diameter, so it is halved and divided by the scale: size 40 at
        // scale 2 gives a radius of 10 image pixels, never less than 1.
        int radius=Math.Max(1,(int)(BrushSizeSlider.Value/Math.Max(scale,.01)/2));
        byte value=(byte)(_brushMode==BrushMode.Erase?0:255);
        int minY=Math.Max(0,centerY-radius), maxY=Math.Min(_pixelHeight-1,centerY+radius);
        int minX=Math.Max(0,centerX-radius), maxX=Math.Min(_pixelWidth-1,centerX+radius);
        int radiusSq=radius*radius;
        // Restore puts back the pixel's loaded alpha rather than 255, so areas that were
        // transparent in the file stay hidden.
        for(int y=minY;y<=maxY;y++) { int dy=y-centerY; for(int x=minX;x<=maxX;x++) if((x-centerX)*(x-centerX)+dy*dy<=radiusSq) _mask[y*_pixelWidth+x]=(byte)(value==0?0:_originalPixels![(y*_pixelWidth+x)*4+3]); }
        RenderMaskedImage();
    }
    /// <summary>
    /// Approval needs at least one mask value of 128 or more, the same cut-off that treats a pixel
    /// as kept.
    /// </summary>
    private void ApproveCutout_Click(object sender, RoutedEventArgs e) { if (_mask == null || !_mask.Any(v => v >= 128)) { MessageBox.Show("Load a photo and keep some of the portrait first."); return; } _approved = true; HighlightStep(ThreeDStepButton); StatusText.Text = "Cutout approved. Choose Low, Medium or High, then Generate 3D Portrait."; }

    private async void LoadPhoto_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Image files|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff|All files|*.*" };
        // The discard prompt is shown only after a file has been chosen.
        if (dlg.ShowDialog()==true && ConfirmDiscard()) await LoadPhotoAsync(dlg.FileName);
    }
    private void Preview_DragOver(object sender, DragEventArgs e) { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; }
    /// <summary>
    /// Drops are ignored while _busy is set, and only the first dropped file is loaded.
    /// </summary>
    private async void Preview_Drop(object sender, DragEventArgs e) { if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length>0 && !_busy && ConfirmDiscard()){ await LoadPhotoAsync(files[0]); } }
    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if (PreviewSurface!=null) PreviewSurface.LayoutTransform = new ScaleTransform(e.NewValue,e.NewValue); }
    private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e) { if (NamePreview != null) NamePreview.Text = NameTextBox.Text; }
    private void MessageTextBox_TextChanged(object sender, TextChangedEventArgs e) { if (MessagePreview != null) MessagePreview.Text = MessageTextBox.Text; }
    private void NameFontCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (NamePreview != null && NameFontCombo.SelectedItem is string family) NamePreview.FontFamily = new System.Windows.Media.FontFamily(family); }
    private void MessageFontCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (MessagePreview != null && MessageFontCombo.SelectedItem is string family) MessagePreview.FontFamily = new System.Windows.Media.FontFamily(family); }
    private void NameSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if (NamePreview != null) NamePreview.FontSize = e.NewValue; }
    private void MessageSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if (MessagePreview != null) MessagePreview.FontSize = e.NewValue; }

    /// <summary>
    /// The null check covers selection events that arrive before the outline and status elements
    /// exist. Index 0 gives a square outline and any other index a tall one.
    /// </summary>
    private void CrystalSizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CrystalOutline != null && StatusText != null)
        {
            if (CrystalSizeCombo.SelectedIndex == 0)
            {
                CrystalOutline.Width = 420;
                CrystalOutline.Height = 420;
                StatusText.Text = "Crystal preset: 50 × 50 × 50 mm";
            }
            else
            {
                CrystalOutline.Width = 300;
                CrystalOutline.Height = 600;
                StatusText.Text = "Crystal preset: 100 × 50 × 50 mm, 100 mm high";
            }
        }
    }
}
