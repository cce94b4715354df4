namespace TalmeLor;

/// <summary>Start values that match the ProjectSettings defaults (no AI backend yet, STL export).</summary>
public static class AppDefaults
{
    public const string DefaultBackend = "";
    public const string DefaultExportFormat = ".stl";
}
