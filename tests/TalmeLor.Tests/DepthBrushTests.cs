/*
 * Checks the depth brush session against small models built by Model. A raise stroke changes only
 * masked pixels and is kept in the session's Edits layer, while Preview combines it with model
 * depth that is never written. Undo clears the stroke and Redo restores the exact values. A smooth
 * stroke pulls one spike toward its flat neighbours without touching the model.
 */
using TalmeLor;
using Xunit;

namespace TalmeLor.Tests;

public class DepthBrushTests
{
    // A w×h model at depth 0.5; only the columns left of maskedWidth are in the cutout.
    static DepthMeshResult Model(int w, int h, int maskedWidth)
    {
        var mask = new byte[w * h];
        // i % w is the column, so with w=20 and maskedWidth=10, columns 0–9 get 255 and columns
        // 10–19 get 0.
        for (int i = 0; i < mask.Length; i++) mask[i] = i % w < maskedWidth ? (byte)255 : (byte)0;
        return new DepthMeshResult { Width = w, Height = h, Depth = Enumerable.Repeat(.5f, w * h).ToArray(), Mask = mask, PreviewBgra = new byte[w * h * 4] };
    }

    [Fact]
    public void RaiseStampRaisesOnlyMaskedDepthAndUndoRestoresIt()
    {
        var model = Model(20, 20, 10);
        var session = new DepthBrushSession(model, model.BrushEdits);
        session.BeginStroke(); session.Stamp(10, 10, 6, 1, DepthBrush.Raise); session.EndStroke();

        var raised = session.Preview();
        // Index 10*20+9 is row 10, column 9: one pixel left of the stamp centre (10, 10) and in
        // the last masked column.
        Assert.True(raised.Depth[10 * 20 + 9] > .5f);
        for (int i = 0; i < model.Mask.Length; i++)
            if (model.Mask[i] == 0) { Assert.Equal(0f, session.Edits[i]); Assert.Equal(.5f, raised.Depth[i]); }
        // The model itself is never written.
        Assert.All(model.Depth, d => Assert.Equal(.5f, d));
        Assert.Null(model.BrushEdits);

        var stroke = (float[])session.Edits.Clone();
        session.Undo();
        Assert.All(session.Edits, e => Assert.Equal(0f, e));
        Assert.All(session.Preview().Depth, d => Assert.Equal(.5f, d));
        session.Redo();
        Assert.Equal(stroke, session.Edits);
    }

    [Fact]
    public void SmoothPullsASpikeTowardItsNeighbours()
    {
        var model = Model(15, 15, 15);
        int c = 7 * 15 + 7; model.Depth[c] = 1;
        var session = new DepthBrushSession(model, null);
        session.BeginStroke(); session.Stamp(7, 7, 4, 1, DepthBrush.Smooth); session.EndStroke();

        var depth = session.Preview().Depth[c];
        Assert.InRange(depth, .5f, .9f);
        Assert.Equal(1f, model.Depth[c]);
    }
}
