namespace TalmeLor;

/// <summary>Immutable dense model output.</summary>
public sealed record ModelMap(float[] Values, int Width, int Height, string Backend);
