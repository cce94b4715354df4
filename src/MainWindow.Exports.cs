using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace TalmeLor;

public partial class MainWindow
{
    private void ExportComMarkerBundle(object sender, RoutedEventArgs e)
    {
        if (!LicenseService.RequireExport(this)) return;
        if (_depthModel == null) { StatusText.Text = "Approve and generate depth before exporting."; return; }
        // The refresh timer is stopped before the rebuild, so no queued tick fires while the save
        // dialog is open.
        _refreshTimer.Stop(); RebuildScene();
        // A failed rebuild leaves _scene null, and the export stops before any dialog appears.
        if (_scene == null) return;
        var dialog = new SaveFileDialog { Filter = "ComMarker Photo OBJ bundle|*.zip", DefaultExt = ".zip", FileName = "TalmeLor-ComMarker.zip" };
        // ShowDialog returns false or null on cancel, and either one ends the export.
        if (dialog.ShowDialog(this) != true) return;
        // ComMarkerBundle writes the scene as given, so it is oriented here first.
        TryAction(() => { var s = Settings(); ComMarkerBundle.Write(dialog.FileName, ExportProfiles.Orient(_scene!, s.ExportOrientation), s); _exportFormat = ".obj"; _dirty = true; StatusText.Text = "ComMarker bundle exported. Extract all files, then import TalmeLor.obj with Texture Image enabled."; });
    }

    private void ExportBandingComparison(object sender, RoutedEventArgs e)
    {
        if (!LicenseService.RequireExport(this)) return;
        if (_depthModel == null) { StatusText.Text = "Approve and generate depth before exporting."; return; }
        _refreshTimer.Stop(); RebuildScene();
        if (_scene == null) return;
        var dialog = new SaveFileDialog { Filter = "Banding comparison ZIP|*.zip", DefaultExt = ".zip", FileName = "TalmeLor-Banding-Comparison.zip" };
        if (dialog.ShowDialog(this) != true) return;
        // BandingComparison orients both variants itself; the export format stays as it was,
        // since this is a diagnostic.
        TryAction(() => { BandingComparison.Write(dialog.FileName, _scene!, Settings()); StatusText.Text = "Banding comparison exported (A current surface, B flat reference). Extract the ZIP and import both with identical settings."; });
    }

    private void ExportPointCloudStlTest(object sender, RoutedEventArgs e)
    {
        if (!LicenseService.RequireExport(this)) return;
        if (_depthModel == null) { StatusText.Text = "Approve and generate depth before exporting."; return; }
        _refreshTimer.Stop(); RebuildScene();
        if (_scene == null) return;
        // This is checked before the dialog, so an empty point set never reaches the save prompt
        // or an empty bundle.
        if (_scene.Points.Count == 0) { StatusText.Text = "No generated points to export."; return; }
        var dialog = new SaveFileDialog { Filter = "Point-cloud STL test bundle|*.zip", DefaultExt = ".zip", FileName = "Keepsakes3d-point-test.zip" };
        if (dialog.ShowDialog(this) != true) return;
        // The status line reports the point count of the scene as built, not of the oriented copy
        // that is written.
        TryAction(() => { var s = Settings(); PointCloudStl.WriteBundle(dialog.FileName, ExportProfiles.Orient(_scene!, s.ExportOrientation), s); StatusText.Text = $"Point-cloud STL test exported ({_scene!.Points.Count:N0} points). Extract the ZIP and verify count and size before engraving."; });
    }

    /// <summary>The PLY / XYZ / DXF dialog of the shared export path.</summary>
    private void ExportPortraitPoints(object sender, RoutedEventArgs e) => Export(".ply");

    /// <summary>
    /// Shows the tuned Photo OBJ texture and its figures. Nothing is written, so no licence is
    /// needed.
    /// </summary>
    private void OpenExportInspection(object sender, RoutedEventArgs e)
    {
        if (_depthModel == null) { StatusText.Text = "Approve and generate depth before inspecting the export."; return; }
        _refreshTimer.Stop(); RebuildScene();
        if (_scene == null) return;
        TryAction(() =>
        {
            var s = Settings();
            var info = ExportInspectionInfo.Create(_scene!, s, _depthModel);
            // Figures that can be missing print with two decimals, or as "n/a" when null.
            string mm(double? v) => v is double d ? d.ToString("0.00") : "n/a";
            var b = info.Bounds;
            var lines = new[]
            {
                $"Texture: {info.TextureWidth} × {info.TextureHeight} px (PNG atlas adds 16 columns)",
                $"Source photo: {info.SourceWidth} × {info.SourceHeight} px",
                $"Depth map: {info.DepthWidth} × {info.DepthHeight}",
                $"Surface grid: {info.SurfaceWidth} × {info.SurfaceHeight}",
                $"Portrait: {info.PortraitVertices:N0} vertices, {info.PortraitTriangles:N0} triangles",
                $"Text: {info.TextVertices:N0} vertices, {info.TextTriangles:N0} triangles",
                $"Texture density: {mm(info.PixelsPerMmX)} px/mm across, {mm(info.PixelsPerMmY)} px/mm down",
                b.IsEmpty ? "Export bounds: empty" : $"Export bounds: {b.SizeX:0.00} × {b.SizeY:0.00} × {b.SizeZ:0.00} mm from ({b.X:0.00}, {b.Y:0.00}, {b.Z:0.00})",
                ExportProfiles.FacingNote(s.ExportOrientation)
            };
            // The text is docked at the top. The scroll viewer is added last, and by default a
            // DockPanel's last child fills the remaining space.
            var panel = new DockPanel { Background = CloudBack };
            var text = new StackPanel { Margin = new Thickness(12) };
            foreach (var line in lines) text.Children.Add(new TextBlock { Text = line, Foreground = CloudInk, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });
            DockPanel.SetDock(text, Dock.Top); panel.Children.Add(text);
            // Stretch.None shows the texture at its own pixel size so its density can be judged,
            // and the scroll bars pan across large textures. A scene without a texture throws
            // here, inside TryAction.
            panel.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Image { Source = _scene!.Texture!.Image, Stretch = Stretch.None } });
            // The window is modeless and owned by the main window, so it stays above it and closes
            // with it.
            new Window { Title = "Photo OBJ texture inspection", Owner = this, Width = 900, Height = 700, Background = CloudBack, Content = panel }.Show();
        });
    }

    /// <summary>
    /// Runs every self-test in one pass, writes self-test-results.txt into the output folder with
    /// a PASS or FAIL line per check and a closing count, then exits with 0 only when nothing
    /// failed. A suite that throws counts as one failure and the run goes on.
    /// </summary>
    private async void RunSelfTest(string output)
    {
        // CreateDirectory also succeeds when the folder already exists.
        Directory.CreateDirectory(output);
        // Both timers are stopped so no queued refresh or autosave tick runs between or during the
        // suites.
        _refreshTimer.Stop(); _saveTimer.Stop();
        int passed = 0, failed = 0;
        // AutoFlush writes each line at once, so the file keeps every result logged before a
        // crash.
        using var log = new StreamWriter(Path.Combine(output, "self-test-results.txt")) { AutoFlush = true };
        void check(bool ok, string name) { if (ok) passed++; else failed++; log.WriteLine((ok ? "PASS " : "FAIL ") + name); }
        async Task suite(string name, Func<Task> run)
        {
            // The await is inside the try, so exceptions from asynchronous suites are caught as
            // well as synchronous ones.
            try { await run(); }
            catch (Exception ex) { check(false, $"{name} threw {ex.GetType().Name}: {ex.Message}"); }
        }
        // This wraps a synchronous suite. run() executes before the Task is returned, so its
        // exceptions surface inside the try in suite.
        Task sync(Action run) { run(); return Task.CompletedTask; }

        // The suites run strictly one after another, and each is awaited before the next starts.
        await suite("CaptureStudioTheme", () => CaptureStudioTheme(output));
        await suite("LicenseEntitlementTests", () => sync(() => LicenseEntitlementTests.Run(check, output)));
        await suite("MachineCompatibilityTests", () => sync(() => MachineCompatibilityTests.Run(check, output)));
        await suite("ExportReportTests", () => sync(() => ExportReportTests.Run(check, output)));
        await suite("PhotoBandingTests", () => sync(() => PhotoBandingTests.Run(check, output)));
        await suite("PhotoDepthDetailTests", () => sync(() => PhotoDepthDetailTests.Run(check, output)));
        await suite("CalibrationBrushTests", () => sync(() => CalibrationBrushTests.Run(check, output)));
        await suite("DepthQualityTests", () => sync(() => DepthQualityTests.Run(check, output)));
        await suite("DepthRidgeGridTests", () => sync(() => DepthRidgeGridTests.Run(check, output)));
        await suite("FaceRefinementTests", () => sync(() => FaceRefinementTests.Run(check, output)));
        await suite("PortraitToneQualityTests", () => sync(() => PortraitToneQualityTests.Run(check, output)));
        await suite("PhotoQualityTests", () => sync(() => PhotoQualityTests.Run(check)));
        await suite("PhotoUpscalingTests", () => sync(() => PhotoUpscalingTests.Run(check, output)));
        await suite("PortraitEnhancementTests", () => sync(() => PortraitEnhancementTests.Run(check, output)));
        await suite("PortraitStudioTests", () => sync(() => PortraitStudioTests.Run(check, output)));
        await suite("QualityProjectTests", () => sync(() => QualityProjectTests.Run(check, output)));
        await suite("TextStyleTests", () => sync(() => TextStyleTests.Run(check, output)));
        // This loads the sample portrait and rebuilds the scene, so every suite after it runs
        // against the demo state.
        await suite("TextureExportTests", () => sync(() => { LoadDemo(); RebuildScene(); TextureExportTests.Run(_scene!, output, check); }));
        await suite("CloudWorkspaceSmokeTest", () => CloudWorkspaceSmokeTest(check));
        await suite("TextControlsSmokeTest", () => TextControlsSmokeTest(output, check));
        // The window gets clones of the pixels and mask, so the smoke test cannot change the main
        // window's buffers. If no image is loaded, the null-forgiving access throws and is logged
        // as a failure of this suite.
        await suite("OnlinePhotoWindow.SmokeTest", () => OnlinePhotoWindow.SmokeTest(output, new PhotoFrame((byte[])_originalPixels!.Clone(), (byte[])_mask!.Clone(), _pixelWidth, _pixelHeight), check));
        await suite("DepthEditorSmokeTest", () => DepthEditorSmokeTest(output, check));

        log.WriteLine($"{passed} passed, {failed} failed");
        // The tests leave the project marked dirty, and this clears the flag before shutting down.
        _dirty = false;
        // Exit code 0 means no check failed, and 1 means at least one did.
        Application.Current.Shutdown(failed == 0 ? 0 : 1);
    }
}
