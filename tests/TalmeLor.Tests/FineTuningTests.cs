/*
 * Checks FineTuning.Depth's spike repair on a 9×9 two-level step. Spikes, whether interior or in a
 * corner, return to their neighbours' level while the step edge survives. The input array stays
 * unchanged and the mask array is shared. Neutral settings return equal depth in a new array.
 */
using TalmeLor;
using Xunit;

namespace TalmeLor.Tests;

public class FineTuningTests
{
    [Fact]
    public void SpikeRepairRemovesSpikesAndKeepsAStep()
    {
        // 9×9: columns 0–3 at .2, 4–8 at .8, with spikes at 38 (interior) and 0 (corner).
        var stepped = Enumerable.Range(0, 81).Select(i => i % 9 >= 4 ? .8f : .2f).ToArray();
        // Index 38 is row 4, column 2, inside the .2 half, and index 0 is the top-left corner.
        stepped[38] = 1f; stepped[0] = .95f;
        var source = stepped.ToArray();
        var model = new DepthMeshResult { Width = 9, Height = 9, Depth = stepped, Mask = Enumerable.Repeat((byte)255, 81).ToArray(), PreviewBgra = new byte[324] };
        var repaired = FineTuning.Depth(model, new ProjectSettings { RepairDepthSpikes = true });
        Assert.InRange(repaired.Depth[38], .199f, .201f);
        Assert.InRange(repaired.Depth[0], .199f, .201f);
        Assert.True(repaired.Depth[39] < .3 && repaired.Depth[40] > .7, "the step survives");
        Assert.Equal(source, stepped);
        Assert.Same(model.Mask, repaired.Mask);
        // Neutral settings return the depth unchanged, in a new array.
        var neutral = FineTuning.Depth(model, new ProjectSettings());
        Assert.Equal(source, neutral.Depth);
        Assert.NotSame(stepped, neutral.Depth);
    }
}
