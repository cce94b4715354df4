/*
 * Checks that FlatPhoto.Settings returns a copy set up for a flat photo. The flag is on, layout
 * and portrait layers are reset, and depth passes are turned off. Tone and style choices carry
 * over, and the caller's settings object keeps all its original values.
 */
using TalmeLor;
using Xunit;

namespace TalmeLor.Tests;

public class FlatPhotoTests
{
    [Fact]
    public void SettingsDropLetteringAndDepthPassesOnACopy()
    {
        var caller = new ProjectSettings { Name = "Amy", Layout = 2, NameBold = true, PortraitLayers = 3, SoftenDepthRidges = true, DepthSmoothing = 2, InvertDepth = true, DepthCurve = .5, EngravingPeakTone = .8 };
        var flat = FlatPhoto.Settings(caller);
        Assert.True(flat.FlatPhoto);
        Assert.Equal(0, flat.Layout);
        Assert.Equal(1, flat.PortraitLayers);
        Assert.False(flat.SoftenDepthRidges || flat.InvertDepth);
        Assert.Equal(0, flat.DepthSmoothing);
        Assert.Equal(0, flat.DepthCurve);
        // Tone and style preferences are kept; the caller's object is not touched.
        Assert.Equal(.8, flat.EngravingPeakTone);
        Assert.True(flat.NameBold);
        Assert.False(caller.FlatPhoto);
        Assert.Equal(2, caller.Layout);
        Assert.Equal(3, caller.PortraitLayers);
        Assert.True(caller.SoftenDepthRidges && caller.InvertDepth);
        Assert.Equal(2, caller.DepthSmoothing);
    }
}
