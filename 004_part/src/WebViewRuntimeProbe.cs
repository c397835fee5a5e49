/// <summary>
/// Runs the runtime lookup once and maps its outcome to an exit code, closing any handles the
/// selection holds right away.
/// </summary>
internal static class WebViewRuntimeProbe
{
    /// <returns>0 = selected folder proved, 2 = not installed, 1 = rejected.</returns>
    private static int Main()
    {
        try
        {
            using (WebViewRuntimeLocator.Find()) { return 0; }
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            return 2;
        }
        catch
        {
            // Any other failure, such as a rejected WEBVIEW2_ override or candidate folder, exits
            // with 1.
            return 1;
        }
    }
}
