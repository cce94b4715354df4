/*
 * Draws the scene from four fixed angles into four tiles, and exports the current scene in the
 * format picked in the machine profile list. DrawFourViews sizes every tile from the host and fits
 * each view's frame to the crystal. Each tile is drawn with the cloud workspace renderer when it
 * is ready and with the point rasterizer otherwise. Export rebuilds the scene first, so the file
 * reflects the current settings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Windows.Media.Media3D;
using System.Text.Json;

namespace TalmeLor;

public partial class MainWindow {
    private void DrawFourViews() {
        // Skips drawing until a scene exists, all four tile images are present and the quad host
        // is shown.
        if (_scene == null || _quadImages.Count != 4 || QuadHost.Visibility != Visibility.Visible) {
            return;
        }
        // Each tile gets half the host minus margins, clamped to at least 1 pixel; an 800×600 host
        // gives 394×262 tiles.
        var tileWidth = Math.Max(1, (int)(QuadHost.ActualWidth / 2.0 - 6));
        var tileHeight = Math.Max(1, (int)(QuadHost.ActualHeight / 2.0 - 38));
        var aspect = tileWidth / (double)tileHeight;
        (double yaw, double pitch)[] views = new[] {
            (0d, 0d), (90d, 0d), (0d, 90d), (22d, 12d)
        };
        for (var index = 0; index < 4; index++) {
            // The frame is the larger of the crystal footprint plus 12 and, scaled by aspect, its
            // vertical extent plus 12. The top view (index 2, pitch 90) looks down, so it uses
            // depth instead of height.
            var safeView = Math.Max(
                Math.Max(PreviewSettings().CrystalWidth, PreviewSettings().CrystalDepth) + 12,
                ((index == 2 ? PreviewSettings().CrystalDepth : PreviewSettings().CrystalHeight) + 12) * aspect);
            _quadImages[index].Source = _cloudWorkspaceReady
                ? CreateCloudBitmap(tileWidth, tileHeight, safeView, views[index].yaw, views[index].pitch, new Point3D())
                : PointRasterizer.Render(
                    _scene.Points,
                    tileWidth,
                    tileHeight,
                    safeView,
                    views[index].yaw,
                    views[index].pitch,
                    PortraitPoints.Spacing(PreviewSettings()),
                    _scene.TextPointCount);
        }
    }

    private void ExportForMachine_Click(object sender, RoutedEventArgs e) {
        if (!LicenseService.RequireExport(this)) return;
        if (_depthModel == null) { StatusText.Text = "Generate a portrait before exporting."; return; }
        // The scene is rebuilt from current settings and checked again, because the rebuild can
        // leave it null.
        RebuildScene();
        if (_scene == null) { return; }
        var index = MachineProfileCombo.SelectedIndex;
        var ext = ExportProfiles.ExtensionFor(index);
        var dialog = new SaveFileDialog {
            Filter = ext[1..].ToUpperInvariant() + " file|*" + ext,
            DefaultExt = ext,
            FileName = "TalmeLor" + ext
        };
        if (dialog.ShowDialog() == true) {
            TryAction(() => {
                ExportProfiles.Write(dialog.FileName, _scene, Settings());
                _exportFormat = ext;
                _dirty = true;
                StatusText.Text = "Exported for " + MachineProfileCombo.SelectedItem + " with a setup note. Verify the import in the machine software.";
            });
        }
    }
}
