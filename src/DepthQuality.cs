/*
 * Chooses the depth-grid size for a photo: High Detail caps the long edge at the model output size
 * and at most 1036, Draft at 160 and others at 384. The photo is never enlarged, and each side has
 * a floor.
 */
using System;

namespace TalmeLor;

internal static class DepthQuality
{
    internal const int MaxEdge = 1036;
    internal static (int Width, int Height) GridSize(int photoWidth, int photoHeight, int modelWidth, int modelHeight, string detail)
    {
        if (photoWidth < 2 || photoHeight < 2 || modelWidth < 2 || modelHeight < 2) throw new ArgumentException("Invalid depth image dimensions.");
        bool high = detail == "High Detail";
        int maxEdge = high ? Math.Min(MaxEdge, Math.Max(modelWidth, modelHeight)) : detail == "Draft" ? 160 : 384;
        double scale = Math.Min(1, maxEdge / (double)Math.Max(photoWidth, photoHeight));
        // The floor of 2 lets High Detail follow very narrow photos; the other modes keep at least
        // 20.
        int minimum = high ? 2 : 20;
        return (Math.Max(minimum, (int)Math.Round(photoWidth * scale)), Math.Max(minimum, (int)Math.Round(photoHeight * scale)));
    }
}
