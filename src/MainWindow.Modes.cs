using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TalmeLor;

public partial class MainWindow {
    /// <summary>
    /// Swaps near-white backgrounds and dark-grey text in the preview surface and inspector tabs
    /// for studio theme resources. Resource references are used, so the colours follow later theme
    /// changes.
    /// </summary>
    private void ApplyLegacyDarkPanels() {
        // Only unnamed, empty borders are rethemed here; named or content-holding borders in the
        // preview surface keep their brush.
        foreach (var border in PreviewSurface.Children.OfType<Border>()
                     .Where(b => string.IsNullOrEmpty(b.Name) && b.Child == null && IsLegacyLightSurface(b.Background))) {
            border.SetResourceReference(Border.BackgroundProperty, "StudioSurface");
        }
        InspectorTabs.SetResourceReference(Control.BackgroundProperty, "StudioSurface");
        InspectorTabs.SetResourceReference(Control.ForegroundProperty, "StudioText");
        foreach (var element in LegacyInspectorElements(InspectorTabs)) {
            if (element is Control control) {
                // The exact control type is the key for a type-keyed Style; a type with no match
                // gets null and keeps its style.
                var styleType = control is TabControl ? typeof(TabControl)
                    : control is TabItem ? typeof(TabItem)
                    : control is ComboBox ? typeof(ComboBox)
                    : control is ComboBoxItem ? typeof(ComboBoxItem)
                    : control is CheckBox ? typeof(CheckBox)
                    : control is ScrollViewer ? typeof(ScrollViewer)
                    : control is TextBox ? typeof(TextBox)
                    : control is Button ? typeof(Button) : null;
                // A Style is assigned only when one keyed by that type can be found from the main
                // root.
                if (styleType != null && MainRoot.TryFindResource(styleType) is Style) {
                    control.SetResourceReference(FrameworkElement.StyleProperty, styleType);
                }
                // Bound backgrounds are left alone, so the binding is not replaced by a resource
                // reference.
                if (!System.Windows.Data.BindingOperations.IsDataBound(control, Control.BackgroundProperty)
                    && IsLegacyLightSurface(control.Background)) {
                    // Controls that take input get the input resource, and other controls get the
                    // surface resource.
                    var resource = control is Button || control is ComboBox || control is ComboBoxItem || control is TextBox
                        ? "StudioInput" : "StudioSurface";
                    control.SetResourceReference(Control.BackgroundProperty, resource);
                }
                RethemeLegacyText(control, Control.ForegroundProperty);
            }
            else if (element is TextBlock text) {
                RethemeLegacyText(text, TextBlock.ForegroundProperty);
            }
            else if (element is Border border && IsLegacyLightSurface(border.Background)) {
                border.SetResourceReference(Border.BackgroundProperty, "StudioSurface");
            }
            else if (element is Panel panel && IsLegacyLightSurface(panel.Background)) {
                panel.SetResourceReference(Panel.BackgroundProperty, "StudioSurface");
            }
        }
    }

    /// <summary>
    /// Walks the logical tree depth-first with an explicit stack and returns each FrameworkElement
    /// lazily. Non-FrameworkElement nodes are still walked for their children. The seen set stops a
    /// node reached twice from being returned twice.
    /// </summary>
    private static IEnumerable<FrameworkElement> LegacyInspectorElements(DependencyObject root) {
        var pending = new Stack<DependencyObject>();
        var seen = new HashSet<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0) {
            var item = pending.Pop();
            if (!seen.Add(item)) { continue; }
            // Children are copied to an array before they are pushed, so the enumeration is
            // finished before the caller acts on the element.
            foreach (var child in LogicalTreeHelper.GetChildren(item).OfType<DependencyObject>().ToArray()) {
                pending.Push(child);
            }
            if (item is FrameworkElement element) { yield return element; }
        }
    }

    /// <summary>
    /// True only for a solid brush that is near opaque (alpha at least 240) with every channel at
    /// least 210. #FFF0F0F0 matches; #FFC8C8C8 does not.
    /// </summary>
    private static bool IsLegacyLightSurface(System.Windows.Media.Brush? brush) {
        return brush is SolidColorBrush solid && solid.Color.A >= 240
            && solid.Color.R >= 210 && solid.Color.G >= 210 && solid.Color.B >= 210;
    }

    private static void RethemeLegacyText(FrameworkElement element, DependencyProperty property) {
        if (System.Windows.Data.BindingOperations.IsDataBound(element, property)) { return; }
        // Only solid, near-opaque foregrounds that are not data-bound are rethemed.
        if (element.GetValue(property) is not SolidColorBrush brush || brush.Color.A < 240) { return; }
        var color = brush.Color;
        var max = Math.Max(color.R, Math.Max(color.G, color.B));
        var min = Math.Min(color.R, Math.Min(color.G, color.B));
        // Targets dark, near-grey text, meaning a brightest channel up to 165 and a channel spread
        // up to 45. #FF666666 (max 102) becomes muted, #FF333333 (max 51) becomes the main text
        // colour, and pure blue (max 255) stays.
        if (max <= 165 && max - min <= 45) {
            element.SetResourceReference(property, max > 80 ? "StudioMuted" : "StudioText");
        }
    }

    /// <summary>
    /// Needs a non-null depth model. Builds a 96-dpi BGRA32 bitmap from the original pixels with a
    /// stride of 4 bytes per pixel, owned by this window.
    /// </summary>
    private DepthEditorWindow CreateDepthEditor() => new(
        _depthModel!,
        Settings(),
        System.Windows.Media.Imaging.BitmapSource.Create(
            _pixelWidth,
            _pixelHeight,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            _originalPixels,
            _pixelWidth * 4)) { Owner = this };

    private void DepthEditor_Click(object sender, RoutedEventArgs e) {
        if (_busy) { return; }
        if (_depthModel == null) {
            StatusText.Text = "Approve the cutout and generate depth before using depth brushes.";
            return;
        }
        TryAction(() => {
            // Both timers stop while the modal editor is open. The save timer is restarted in the
            // finally block, even if the dialog is cancelled or throws.
            _refreshTimer.Stop();
            _saveTimer.Stop();
            try {
                var editor = CreateDepthEditor();
                // Nothing changes unless the dialog returns true with a result.
                if (editor.ShowDialog() != true || editor.Result == null) { return; }
                ApplyDepthBrushEdits(editor.Result);
            }
            finally {
                _saveTimer.Start();
            }
        });
    }

    private void ApplyDepthBrushEdits(float[] edits) {
        // The edits are cloned and a new model is built, so later writes to the caller's array do
        // not reach the model.
        _depthModel = DepthEditing.Copy(_depthModel!, (float[])edits.Clone());
        // Clearing the scene makes ShowCrystal rebuild it from the new depth model.
        _scene = null;
        _dirty = true;
        ShowCrystal();
        AutoSave();
        StatusText.Text = "Depth brush edits applied to the preview and exports. Save your project to keep them. Regenerating AI depth replaces these edits.";
    }

    /// <summary>
    /// Drives the depth editor end to end and reports each expectation through check: edits stay on
    /// a copy, closing discards them, and applying replaces the model. It also confirms that edits
    /// survive a project save and load, and that loading another source clears them.
    /// </summary>
    private async Task DepthEditorSmokeTest(string output, Action<bool, string> check) {
        var before = _depthModel!;
        var original = (float[])before.Depth.Clone();
        var editor = CreateDepthEditor();
        editor.Show();
        // Waits for a render-priority dispatcher pass, so the editor is laid out before it is
        // stroked.
        await Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.Render);
        // Picks the masked pixel (mask at least 128) nearest the image centre by Manhattan
        // distance. For a width of 100 and a height of 80, index 4050 is x 50, y 40, at distance
        // 0. First throws if no pixel is masked.
        var center = Enumerable.Range(0, before.Mask.Length)
            .Where(i => before.Mask[i] >= 128)
            .OrderBy(i => Math.Abs(i % before.Width - before.Width / 2)
                + Math.Abs(i / before.Width - before.Height / 2))
            .First();
        editor.Session.BeginStroke();
        editor.Session.Stamp(center % before.Width, center / before.Width, 15, .8,
            DepthBrush.Raise);
        editor.Session.EndStroke();
        editor.RefreshAll();
        await Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.Render);
        editor.SaveScreenshot(Path.Combine(output, "depth-brushes.png"));
        check(editor.HasVisibleCloud(), "Depth editor shows a nonempty corrected point-cloud preview");
        // The original depth must be unchanged and the model must have no brush edits until Apply.
        check(original.AsSpan().SequenceEqual(before.Depth) && before.BrushEdits == null,
            "Depth editor works on a copy until Apply");
        var changed = (float[])editor.Session.Edits.Clone();
        editor.Close();
        // Closing without applying must leave Result null and keep the same model instance.
        check(editor.Result == null && ReferenceEquals(_depthModel, before),
            "Closing depth editor discards unapplied edits");
        ApplyDepthBrushEdits(changed);
        check(!ReferenceEquals(_depthModel, before)
            && _depthModel.BrushEdits!.AsSpan().SequenceEqual(changed) && _scene != null,
            "Applying brush edits replaces model and rebuilds main preview");
        var file = Path.Combine(output, "brush-ui-roundtrip.k3dproj");
        ProjectFile.Save(file, CaptureProject());
        check(ProjectFile.Load(file).Depth.BrushEdits!.AsSpan().SequenceEqual(changed),
            "Applied brush corrections survive project save/open");
        // Loading the demo replaces the source, which must drop the applied brush edits.
        LoadDemo();
        check(_depthModel.BrushEdits == null, "Loading another source clears old brush corrections");
    }
}
