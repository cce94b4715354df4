using System.Windows;

namespace TalmeLor;

public partial class App : Application
{
    /// <summary>
    /// True when the command line holds --self-test, the same rule the main window's Loaded handler
    /// uses to run the self-test; known before the main window is built.
    /// </summary>
    public static bool TestMode { get; } = Array.IndexOf(Environment.GetCommandLineArgs(), "--self-test") >= 0;
}
