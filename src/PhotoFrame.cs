namespace TalmeLor;

/// <summary>An immutable source-photo replacement. Its pixels and mask are one unit,
/// so neither can be swapped without the other.</summary>
public sealed class PhotoFrame
{
    public byte[] Pixels { get; }
    public byte[] Mask { get; }
    public int Width { get; }
    public int Height { get; }
    public long Bytes => Pixels.LongLength + Mask.LongLength;

    public PhotoFrame(byte[] pixels, byte[] mask, int width, int height)
    {
        // Pixels need 4 bytes each, so 4 for each of width times height, and the mask needs one
        // byte per pixel. The long product stops large sizes from overflowing int.
        if (width < 2 || height < 2 || (long)width * height * 4 != pixels.Length || (long)width * height != mask.Length)
            throw new ArgumentException("Invalid photo dimensions or mask.");
        Pixels = pixels; Mask = mask; Width = width; Height = height;
    }

    /// <summary>
    /// Both arrays are cloned, so a copy shares no buffers with the source.
    /// </summary>
    public PhotoFrame Copy() => new((byte[])Pixels.Clone(), (byte[])Mask.Clone(), Width, Height);
}
