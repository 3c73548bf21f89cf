using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using Tuner.Services;

namespace Tuner.Views;

/// <summary>
///     The About box: the version, the runtime and the Windows build, with links out to the service.
/// </summary>
public partial class AboutWindow : Window
{
    private const string SubscribeUrl = "https://radio-service.example/subscribe.html?plan=broadcast";

    public AboutWindow()
    {
        InitializeComponent();

        VersionText.Text = "Version " + UpdateService.CurrentVersion;
        BuildText.Text = $".NET {Environment.Version}  ·  {WindowsRelease()}";
    }

    /// <summary>Windows 11 still reports Windows NT 10, so the build number is the honest answer.</summary>
    private static string WindowsRelease()
    {
        var v = Environment.OSVersion.Version;
        // Build 22000 and later counts as 11. Build 22631 gives "Windows 11 (build 22631)", and
        // 19045 gives "Windows 10 (build 19045)".
        var release = v.Major > 10 || (v.Major == 10 && v.Build >= 22000) ? "11" : "10";
        return $"Windows {release} (build {v.Build})";
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // The window has no title bar, so dragging anywhere moves it. DragMove throws unless the
        // left button is down.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void OnNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Marked handled so the link is opened only through the shared opener.
        e.Handled = true;
        OpenInBrowser(e.Uri.AbsoluteUri);
    }

    private void OnCreateFrequency(object sender, RoutedEventArgs e) => OpenInBrowser(SubscribeUrl);

    /// <summary>Through the shared opener.</summary>
    private static void OpenInBrowser(string url) => Browser.Open(url, "about");

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
