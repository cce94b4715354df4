/*
 * Self-tests the cloud workspace against the live window and draws its tone-curve preview. The
 * smoke test drives real controls and reports each expectation through the check callback with a
 * description. It changes gamma, exposure and the view, then restores them.
 */
using Microsoft.Win32;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace TalmeLor;

public partial class MainWindow
{
    /// <summary>
    /// The test needs a built cloud scene, because `_scene!` is dereferenced. It must be awaited,
    /// since it reprocesses partway through.
    /// </summary>
    private async Task CloudWorkspaceSmokeTest(Action<bool, string> check)
    {
        // Busy mode should block hit-testing while leaving the root enabled, so controls do not
        // switch to their disabled style.
        SetWorkspaceBusy(true);
        check(MainRoot.IsEnabled && !MainRoot.IsHitTestVisible && _cloudAiButton.IsEnabled,
            "Processing blocks mouse edits without flashing every control's disabled style");
        SetWorkspaceBusy(false);
        _cloudAiButton.ApplyTemplate();
        check(_cloudAiButton.Template.FindName("ButtonSurface", _cloudAiButton) is Border,
            "AI background remover uses the stable, per-button template");
        check(MainRoot.IsAncestorOf(_cloudAiButton) && _cloudAiButton.Content.ToString() == "AI Remove Background",
            "AI background remover is clearly labeled and in the live workspace");

        var panel = new StackPanel();
        // Uses a throwaway slider. The test expects the mirror that CloudSlider builds to take
        // SmallChange 0.05 from this TickFrequency.
        var gamma = new Slider { Minimum = .4, Maximum = 2.5, Value = 1, TickFrequency = .05 };
        var mirror = CloudSlider(panel, "Gamma", gamma, "0.00");
        check(mirror.SmallChange == .05 && mirror.IsSnapToTickEnabled && !mirror.IsMoveToPointEnabled,
            "Sliders use predictable small increments rather than jump-to-click values");
        var entry = ((DockPanel)panel.Children[0]).Children.OfType<TextBox>().Single();
        // The value is formatted with the current culture so that the decimal separator matches
        // what the binding parses. UpdateSource pushes the text through the binding at once
        // instead of waiting for focus to be lost.
        entry.SetCurrentValue(TextBox.TextProperty, 1.25.ToString(System.Globalization.CultureInfo.CurrentCulture));
        entry.GetBindingExpression(TextBox.TextProperty)!.UpdateSource();
        check(Math.Abs(gamma.Value - 1.25) < .001 && Math.Abs(mirror.Value - 1.25) < .001,
            "Typed numeric values update the original setting and linked slider");

        // Simulates a drag. While the flag is set, SettingsChanged marks the edit pending but does
        // not start the timer.
        _cloudSliderDragging = true;
        GammaSlider.Value = 1.10;
        check(!_refreshTimer.IsEnabled,
            "Dragging a slider cannot start automatic reprocessing");
        _cloudSliderDragging = false;
        GammaSlider.Value = 1;
        // Stopping the timer and rebuilding makes the scene match gamma 1 before the identity
        // checks below.
        _refreshTimer.Stop(); RebuildScene();

        check(_cloudWorkspaceReady &&
              ReferenceEquals(Content, MainRoot) &&
              MainRoot.IsAncestorOf(ViewportHost) &&
              InspectorTabs.Parent is TabItem it &&
              ReferenceEquals(it.Content, InspectorTabs),
            "Cloud workspace hosts the live preview and full inspector");
        check(PointsCheck.IsChecked == true &&
              _cloudPoints.Length == _scene!.Points.Count,
            "Point mode is the default and badge counts the complete scene");
        // Keeps references so that the check after a pending edit can confirm the same scene
        // object is still displayed.
        var oldScene = _scene; var oldBuilt = _cloudBuiltSettings;
        // The timer is stopped right away so that auto reprocess cannot commit the edit before the
        // check runs.
        GammaSlider.Value = 1.2; _refreshTimer.Stop();
        check(_cloudPending && ReferenceEquals(oldScene, _scene) && PreviewSettings().PhotoGamma == oldBuilt.PhotoGamma,
            "Pending tone edits preserve the displayed scene until reprocess");
        CloudSetView(28, 12);
        check(_cloudPending && ReferenceEquals(oldScene, _scene),
            "View rotation does not silently reprocess pending edits");
        await ReprocessCloudAsync();
        check(!_cloudPending && _cloudBuiltSettings.PhotoGamma == 1.2 && _scene!.Texture.Image.IsFrozen,
            "Background reprocess commits tone changes and a transferable photo texture");

        // Exposure is display-only, so points and serialized settings are compared before and
        // after it changes.
        var savedPoints = _scene!.Points.ToArray();
        var savedConfig = JsonSerializer.Serialize(Settings());
        _cloudExposure.Value = 2;
        check(savedPoints.SequenceEqual(_scene.Points) && savedConfig == JsonSerializer.Serialize(Settings()),
            "Display brightness leaves scene points and saved export settings unchanged");
        _cloudExposure.Value = 1.4;
        GammaSlider.Value = 1; _refreshTimer.Stop(); RebuildScene(); CloudSetView(0, 0);
    }

    /// <summary>
    /// Returns before layout, while ActualWidth is below 1. It draws quarter gridlines and a faint
    /// identity diagonal, then samples the combined photo and portrait tone mapping 101 times. Y is
    /// flipped because canvas Y grows downward: an output of 0 lands at the bottom and 1 at the
    /// top.
    /// </summary>
    private void DrawCloudCurve()
    {
        if (_cloudCurve == null || _cloudCurve.ActualWidth < 1) return;
        _cloudCurve.Children.Clear();
        double w = _cloudCurve.ActualWidth, h = _cloudCurve.ActualHeight;
        for (int i = 1; i <= 3; i++)
        {
            _cloudCurve.Children.Add(new Line { X1 = i*w/4, X2=i*w/4, Y1=0, Y2=h, Stroke=CloudPanel });
            _cloudCurve.Children.Add(new Line { X1=0, X2=w, Y1=i*h/4, Y2=i*h/4, Stroke=CloudPanel });
        }
        _cloudCurve.Children.Add(new Line { X1=0,Y1=h,X2=w,Y2=0,Stroke=CloudMuted,Opacity=.35 });
        var line = new Polyline { Stroke=CloudAccent,StrokeThickness=2 };
        var curve = Settings();
        for (int i = 0; i <= 100; i++)
        {
            double value = PortraitToneQuality.Map(PhotoToneCurve.Map(i / 100.0, curve), curve);
            line.Points.Add(new Point(i * w / 100, h * (1 - value)));
        }
        _cloudCurve.Children.Add(line);
    }
}
