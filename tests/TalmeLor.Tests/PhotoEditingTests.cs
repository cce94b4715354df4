/*
 * Checks photo editing on small PhotoFrames. Apply with neutral adjustments copies the photo,
 * while grayscale and exposure change colour but not alpha or mask. PhotoHistory supports undo and
 * redo, and a new commit cuts off redo. Thumbnail shrinks by area average, and several tests
 * confirm the source buffers stay unchanged or unshared.
 */
using TalmeLor;
using Xunit;

namespace TalmeLor.Tests;

public class PhotoEditingTests
{
    // A 6×4 photo with varied colours and a mask that differs from alpha.
    static PhotoFrame Photo()
    {
        var pixels = new byte[6 * 4 * 4]; var mask = new byte[6 * 4];
        for (int i = 0; i < mask.Length; i++)
        {
            // Every third pixel has alpha 128, and channel values stay within 0–255 up to i=23;
            // the largest is 20+23·7=181.
            pixels[i * 4] = (byte)(20 + i * 7); pixels[i * 4 + 1] = (byte)(120 - i * 3); pixels[i * 4 + 2] = (byte)(60 + i * 5); pixels[i * 4 + 3] = (byte)(i % 3 == 0 ? 128 : 255);
            mask[i] = (byte)(i * 10);
        }
        return new PhotoFrame(pixels, mask, 6, 4);
    }

    [Fact]
    public void NeutralAdjustmentsReturnIdenticalPixelsInNewBuffers()
    {
        var photo = Photo(); var before = photo.Copy();
        var result = PhotoEditing.Apply(photo, new PhotoAdjustments());
        Assert.Equal(photo.Pixels, result.Pixels); Assert.Equal(photo.Mask, result.Mask);
        Assert.NotSame(photo.Pixels, result.Pixels); Assert.NotSame(photo.Mask, result.Mask);
        Assert.Equal(before.Pixels, photo.Pixels);
    }

    [Fact]
    public void GrayscaleAndExposureChangeColourButKeepAlphaAndMask()
    {
        var photo = Photo(); var before = photo.Copy();
        var gray = PhotoEditing.Apply(photo, new PhotoAdjustments(Contrast: .3, Saturation: .5, Warmth: .4, Sharpen: .8, Grayscale: true));
        var bright = PhotoEditing.Apply(photo, new PhotoAdjustments(Exposure: 1));
        for (int i = 0; i < photo.Mask.Length; i++)
        {
            Assert.Equal(gray.Pixels[i * 4], gray.Pixels[i * 4 + 1]); Assert.Equal(gray.Pixels[i * 4], gray.Pixels[i * 4 + 2]);
            // Exposure 1 must raise every colour channel, and since no channel starts above 181,
            // none begins saturated.
            for (int k = 0; k < 3; k++) Assert.True(bright.Pixels[i * 4 + k] > photo.Pixels[i * 4 + k]);
            Assert.Equal(photo.Pixels[i * 4 + 3], gray.Pixels[i * 4 + 3]); Assert.Equal(photo.Pixels[i * 4 + 3], bright.Pixels[i * 4 + 3]);
        }
        Assert.Equal(photo.Mask, gray.Mask); Assert.Equal(photo.Mask, bright.Mask);
        Assert.Equal(before.Pixels, photo.Pixels);
    }

    [Fact]
    public void HistoryUndoesAndRedoesAndANewCommitDropsRedo()
    {
        var a = Photo(); var b = PhotoUpscaling.Upscale(a, 2); var c = a.Copy();
        var history = new PhotoHistory(a);
        Assert.False(history.Undo());
        history.Commit(b);
        Assert.True(history.Undo()); Assert.Same(a, history.Current);
        Assert.True(history.Redo()); Assert.Same(b, history.Current);
        // Committing c after an undo drops b from the redo side, so Redo fails and c stays
        // current.
        history.Undo(); history.Commit(c);
        Assert.False(history.Redo()); Assert.Same(c, history.Current);
        // One undo from c returns to a, because b was dropped.
        history.Undo(); Assert.Same(a, history.Current);
    }

    [Fact]
    public void ThumbnailShrinksByAreaAverageWithoutSharingBuffers()
    {
        // 40×24: left half opaque blue-ish (B=200), right half transparent with white colour.
        var pixels = new byte[40 * 24 * 4]; var mask = new byte[40 * 24];
        for (int i = 0; i < mask.Length; i++)
        {
            bool left = i % 40 < 20;
            pixels[i * 4] = (byte)(left ? 200 : 255); pixels[i * 4 + 1] = (byte)(left ? 0 : 255); pixels[i * 4 + 2] = (byte)(left ? 0 : 255); pixels[i * 4 + 3] = (byte)(left ? 255 : 0);
            mask[i] = (byte)(left ? 255 : 0);
        }
        var source = new PhotoFrame(pixels, mask, 40, 24);
        // Width 5 from 40 is a factor of 8, so the height of 24 becomes 3 and each thumbnail pixel
        // averages an 8×8 block.
        var small = PhotoEditing.Thumbnail(source, 5);
        Assert.Equal((5, 3), (small.Width, small.Height));
        // Column 2 straddles the edge: half covered, but its colour is the opaque side's only.
        int edge = 1 * 5 + 2;
        Assert.InRange(small.Pixels[edge * 4 + 3], 126, 129); Assert.InRange(small.Mask[edge], 126, 129);
        // Transparent pixels add no colour, so blue stays 200 rather than moving toward the white
        // side.
        Assert.Equal(new byte[] { 200, 0, 0 }, small.Pixels[(edge * 4)..(edge * 4 + 3)]);

        // A target wider than the source keeps the original size but still returns copied buffers.
        var same = PhotoEditing.Thumbnail(source, 100);
        Assert.Equal((40, 24), (same.Width, same.Height)); Assert.Equal(pixels, same.Pixels);
        Assert.NotSame(pixels, same.Pixels); Assert.NotSame(mask, same.Mask);
    }
}
