/*
 * Stand-in for Microsoft.Web.WebView2.WinForms.WebView2: a control whose page is shown in a
 * Chromium window placed over it (see Core.cs). Disposing it closes that window; disposing the
 * first control of an environment ends Chromium.
 */
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is not null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        CoreWebView2 = await environment.CreateViewAsync(ScreenBounds, SynchronizationContext.Current);
        SizeChanged += (_, _) => CoreWebView2.Place(ScreenBounds);
        if (FindForm() is { } form) form.Move += (_, _) => CoreWebView2.Place(ScreenBounds);
    }

    private Rectangle ScreenBounds => RectangleToScreen(ClientRectangle);

    protected override void Dispose(bool disposing)
    {
        if (disposing && CoreWebView2 is not null) { CoreWebView2.Close(); CoreWebView2 = null!; }
        base.Dispose(disposing);
    }
}
