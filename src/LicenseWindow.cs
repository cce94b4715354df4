/*
 * Builds two WPF license dialogs. The customer window shows license status, starts a one-time
 * trial, shows and copies this computer's machine code, and activates a pasted or loaded key. The
 * owner window signs a customer key from a private key file and checks it against the app's public
 * key before saving it. Both windows call ApplyLicenseColors so their buttons and text boxes share
 * one dark palette. All checking and storage goes through LicenseService and LicenseCore; each
 * click handler writes its result or exception message to a status line. The customer window
 * closes with DialogResult true only after a trial becomes active or an activated key covers this
 * build.
 */
using System.IO;
using System.Windows; using System.Windows.Controls; using System.Windows.Media;
namespace TalmeLor;

public sealed class LicenseWindow : Window
{
    /// <summary>
    /// Every control is created in code and appended to one StackPanel inside a ScrollViewer, so
    /// the order of the Add calls is the order on screen. The status TextBlock is captured by each
    /// click handler and is the only place results and errors are reported.
    /// </summary>
    public LicenseWindow()
    {
        Title = "Keepsakes3d — Version & License"; Width = 690; Height = 710; MinWidth = 500; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ApplyLicenseColors(this);
        var panel = new StackPanel { Margin = new Thickness(24) };
        var scroller = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroller;
        panel.Children.Add(new TextBlock { Text = "Keepsakes3d • v0.33.1", FontSize = 24, FontWeight = FontWeights.Bold });
        var status = new TextBlock { Text = LicenseService.Status, Margin = new Thickness(0, 10, 0, 10), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(status);
        panel.Children.Add(new TextBlock { Text = "$99 launch offer for the first 100 customers; standard $200. One-time purchase. One year of updates included from license issue. No subscription. Keep using every entitled version permanently. After that year, newer releases are optional; there is no automatic renewal.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Start a 24-hour trial to test photo and 3D exports. The clock starts when you click Start trial and continues while the app is closed. Your projects remain editable and saveable after the trial ends.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 6) });
        var startTrial = new Button { Content = "Start 24-hour trial", Padding = new Thickness(12, 8, 12, 8), HorizontalAlignment = HorizontalAlignment.Left };
        // Re-evaluated for each Current Version & License dialog.
        var trialAtOpen = LicenseService.TrialStatus();
        // The trial button is enabled only when no trial has ever started and no license is
        // stored. A running or expired trial, or any current license, leaves it disabled for the
        // life of this dialog.
        startTrial.IsEnabled = trialAtOpen.State == TrialState.NotStarted && LicenseService.Current() is null;
        panel.Children.Add(startTrial);
        startTrial.Click += (_, _) =>
        {
            var trial = LicenseService.StartTrial();
            status.Text = LicenseService.Status;
            // A finished trial or an already-active license never returns to the first-use button.
            startTrial.IsEnabled = trial.State == TrialState.NotStarted;
            // Setting DialogResult closes the window and makes ShowDialog return true, so the
            // caller sees success only when the trial is actually running.
            if (trial.State == TrialState.Active) DialogResult = true;
        };
        panel.Children.Add(new TextBlock { Text = "Optional online AI uses your own OpenAI API key. OpenAI bills your API account directly; Keepsakes3d adds no AI subscription or usage charge. API billing is separate from ChatGPT plans.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });

        panel.Children.Add(new TextBlock { Text = "This computer's machine code", Margin = new Thickness(0, 18, 0, 5), FontWeight = FontWeights.SemiBold });
        // An empty string means no machine code could be read. The box then shows an explanation
        // instead, and the copy button is disabled so that text is never copied as a code.
        string machine = LicenseService.MachineCodeSafe();
        var machineBox = new TextBox { Text = machine.Length == 0 ? "Machine code unavailable. Your portable owner key can still activate." : machine, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(8) };
        panel.Children.Add(machineBox);
        var copy = new Button { Content = "Copy Machine Code", Margin = new Thickness(0, 6, 0, 12), Padding = new Thickness(8), IsEnabled = machine.Length > 0 };
        panel.Children.Add(copy);
        // Clipboard.SetText can throw while the clipboard is held elsewhere, so the message goes
        // to the status line instead of escaping the handler.
        copy.Click += (_, _) => { try { Clipboard.SetText(machine); status.Text = "Machine code copied."; } catch (Exception ex) { status.Text = ex.Message; } };
        panel.Children.Add(new TextBlock { Text = "Paste license key, or choose your .key file", FontWeight = FontWeights.SemiBold });
        // MaxLength limits typing and pasting only. Text loaded from a file is bounded instead by
        // the 12000-byte size check in the load handler.
        var input = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0,5,0,8), MaxLength = 12000 };
        panel.Children.Add(input);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(row);
        var load = new Button { Content = "Load Key File…", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 8, 0) };
        row.Children.Add(load);
        var activate = new Button { Content = "Activate", Padding = new Thickness(18, 8, 18, 8) };
        row.Children.Add(activate);
        load.Click += (_, _) =>
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "License key|*.key;*.txt|All files|*.*" };
                if (dialog.ShowDialog(this) == true)
                {
                    // The size is checked in bytes before reading, so an oversized file is never
                    // read. The exception thrown here lands in the catch below and appears on the
                    // status line.
                    if (new FileInfo(dialog.FileName).Length > 12000)
                        throw new InvalidDataException("This file is too large to be a license key.");
                    input.Text = File.ReadAllText(dialog.FileName);
                }
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        activate.Click += (_, _) =>
        {
            try
            {
                // A false result means the key was rejected and the dialog stays open for another
                // try. Any exception from Activate is reported by the catch below.
                if (!LicenseService.Activate(input.Text))
                {
                    status.Text = "Key was not accepted. Check the full key and that it belongs to this computer.";
                    return;
                }
                status.Text = LicenseService.Status;
                // A key can be valid yet not cover this build. AllowsBuild is given the stored
                // license and this release's ReleaseUtc, and only when it allows the build does
                // the dialog close with success. Otherwise the key stays activated, the
                // explanatory message is shown and the window remains open.
                bool buildActive = LicenseService.Current() is { } active && LicenseCore.AllowsBuild(active, AppVersion.ReleaseUtc);
                MessageBox.Show(this, buildActive
                    ? "Activation saved. This version will keep working offline. Included updates do not renew automatically."
                    : "Your key is valid, but this release was published after its included update period. Keep using an entitled earlier version or contact support about an optional update purchase.",
                    "Keepsakes3d");
                if (buildActive) DialogResult = true;
            }
            catch (Exception ex) { status.Text = "Activation could not be saved: " + ex.Message; }
        };
    }



    /// <summary>
    /// Gives the window a dark background and light text. It registers implicit styles keyed by
    /// type for Button and TextBox, so every button and text box in that window picks up the field
    /// color, text color and border without setting them one by one. TextBlocks are not styled and
    /// inherit Foreground from the window.
    /// </summary>
    internal static void ApplyLicenseColors(Window window)
    {
        var window_background = new SolidColorBrush(Color.FromRgb(24,31,41));
        var field = new SolidColorBrush(Color.FromRgb(34,46,62));
        var text = new SolidColorBrush(Color.FromRgb(229,237,247));
        window.Background = window_background; window.Foreground = text;
        window.FontFamily = new FontFamily("Segoe UI");
        // A new Style is built per type because a Style has a single TargetType; storing it under
        // the type key is what makes it implicit.
        foreach (var type in new[]{typeof(Button), typeof(TextBox)}) { var style = new Style(type); style.Setters.Add(new Setter(Control.BackgroundProperty, field)); style.Setters.Add(new Setter(Control.ForegroundProperty, text)); style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(73,87,106)))); window.Resources[type] = style; }
    }
}

/// <summary>
/// Signs a customer license with the private key file at privateKeyPath. The file is read on every
/// click, so a missing or unreadable file is reported on the status line rather than when the
/// window opens.
/// </summary>
public sealed class OwnerLicenseWindow : Window
{
    public OwnerLicenseWindow(string privateKeyPath)
    {
        Title = "Keepsakes3d — Owner Key Manager"; Width = 660; Height = 540; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        LicenseWindow.ApplyLicenseColors(this);
        var panel = new StackPanel { Margin = new Thickness(24) }; Content = panel;
        panel.Children.Add(new TextBlock { Text = "Create a Customer License", FontSize = 23, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = "$99 launch offer for the first 100 customers; standard $200. One-time purchase. One year of updates included from the time you issue the key (UTC). No subscription. Every entitled release remains usable permanently. Keys are bound to the customer's machine. Keep the private signing key and owner activation keys out of all customer/trial packages.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,12,0,16) });
        panel.Children.Add(new TextBlock { Text = "Customer name" }); var customer = new TextBox { Margin = new Thickness(0,5,0,12), Padding = new Thickness(6), MaxLength = 150 }; panel.Children.Add(customer);
        panel.Children.Add(new TextBlock { Text = "Machine code copied from the customer's Version & License screen" }); var machine = new TextBox { Margin = new Thickness(0,5,0,12), Padding = new Thickness(6), MaxLength = 64 }; panel.Children.Add(machine);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,12,0,0) };
        var generate = new Button { Content = "Generate and Save License Key…", Padding = new Thickness(12) };
        panel.Children.Add(generate); panel.Children.Add(status);
        generate.Click += (_, _) =>
        {
            try
            {
                string key = File.ReadAllText(privateKeyPath);
                var customerName = customer.Text;
                var machineCode = machine.Text;
                var includeUpdates = false;
                DateTimeOffset? noUpdateEnd = null;
                string signed = LicenseCore.Sign(key, customerName, machineCode,
                    includeUpdates, noUpdateEnd);
                // Verifying the new key against the app's built-in public key and the same machine
                // code catches a private key that does not match this app before anything is
                // written to disk.
                if (!LicenseCore.Verify(signed, LicenseService.PublicKey, machine.Text, out var claims))
                    throw new InvalidDataException("The private key does not match this app's license verifier.");
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "License key|*.key", FileName = "TalmeLor-customer.key", DefaultExt = ".key" };
                // If the save dialog is cancelled, nothing is written and the signed key is
                // discarded.
                if (dialog.ShowDialog(this) == true)
                {
                    File.WriteAllText(dialog.FileName, signed);
                    // This second Verify only recovers the claims for the status message. The same
                    // key already passed the check above.
                    LicenseCore.Verify(signed, LicenseService.PublicKey, machine.Text, out var validated);
                    status.Text = "Key saved. Updates included through " + validated.UpdatesUntilUtc!.Value.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'") + ". Entitled versions remain usable permanently. Give only this customer .key file to the buyer.";
                }
            }
            catch (Exception ex) { status.Text = "Could not create key: " + ex.Message; }
        };
    }
}
