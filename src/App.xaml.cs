using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace TalmeLor;

public partial class App : Application
{
    /// <summary>
    /// True when the command line holds --self-test, the same rule the main window's Loaded handler
    /// uses to run the self-test; known before the main window is built.
    /// </summary>
    public static bool TestMode { get; } = Array.IndexOf(Environment.GetCommandLineArgs(), "--self-test") >= 0;

    /// <summary>
    /// With --owner-key &lt;private key file&gt; the owner's key manager opens instead of the main window.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Bindings convert typed numbers with the element Language, en-US unless set; the number
        // boxes (and their self-tests) take values in the user's culture.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
        var owner = Array.IndexOf(e.Args, "--owner-key");
        if (owner >= 0 && owner + 1 < e.Args.Length) new OwnerLicenseWindow(e.Args[owner + 1]).Show();
        else StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        base.OnStartup(e);
    }
}
