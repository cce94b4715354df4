/*
 * Groups pixel and mask buffers, image size, settings and an optional depth result.
 */
namespace TalmeLor;

/// <summary>
/// Record equality compares the byte arrays by reference, not contents; Depth defaults to null.
/// </summary>
public sealed record ProjectData(
    byte[] Pixels, byte[] Mask, int Width, int Height, ProjectSettings Settings,
    DepthMeshResult? Depth = null);
