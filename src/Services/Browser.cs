using System.Diagnostics;

namespace Tuner.Services;

/// <summary>
/// Opens web links in the default browser. <c>UseShellExecute = true</c> is required to hand off
/// to the default browser on .NET Core; the scheme check below is what keeps that hand-off safe,
/// since the values flow from elsewhere in the codebase.
/// </summary>
public static class Browser
{
    public static void Open(string url, string context)
    {
        // Open ONLY well-formed http(s) URLs: this keeps "file:"/other-scheme URLs from ever being
        // handed to ShellExecute.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return;
        }
        // Uri lowercases the scheme, so "HTTP:" input still matches these exact comparisons.
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            return;
        }
        try
        {
            // AbsoluteUri is the parsed, escaped form, so what is launched is exactly what passed
            // the checks.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log($"{context}: open link failed: {ex.Message}");
        }
    }
}
