/*
 * Runs DepthMeshGenerator.Generate on a 40×30 grey photo whose masked subject is a disc. It checks
 * that the model keeps the size and mask, that every depth stays in 0–1, and that unmasked depth
 * is exactly 0. It also checks that the disc gets some real relief.
 */
using TalmeLor;
using Xunit;

namespace TalmeLor.Tests;

public class DepthMeshGeneratorTests
{
    [Fact]
    public void GenerateKeepsDepthInsideTheMaskAndInRange()
    {
        // A 40×30 photo with a bright disc as the subject; only the disc is masked in.
        const int w = 40, h = 30;
        var bgra = new byte[w * h * 4]; var mask = new byte[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // The disc has radius 10 and is centred at (20, 15), so its squared distance from
                // the centre is under 100.
                int i = y * w + x; bool inside = (x - 20) * (x - 20) + (y - 15) * (y - 15) < 100;
                mask[i] = inside ? (byte)255 : (byte)0;
                byte v = (byte)(inside ? 200 - 2 * x : 30);
                bgra[i * 4] = bgra[i * 4 + 1] = bgra[i * 4 + 2] = v; bgra[i * 4 + 3] = 255;
            }

        var model = DepthMeshGenerator.Generate(bgra, mask, w, h, "Standard", 6, 6);

        Assert.Equal(w, model.Width); Assert.Equal(h, model.Height);
        Assert.Equal(mask, model.Mask);
        for (int i = 0; i < model.Depth.Length; i++)
        {
            Assert.InRange(model.Depth[i], 0f, 1f);
            if (mask[i] == 0) Assert.Equal(0f, model.Depth[i]);
        }
        Assert.Contains(model.Depth, d => d > 0.1f);
    }
}
