/*
 * Builds the MAUI application for this Android target. It installs a crash hook, registers fonts,
 * fingerprint, Google Maps and FBase services, and maps STouchPanel to its touch renderer. It then
 * appends handler-mapper changes for editors, entries, scroll views and web views. All
 * registration has to happen before builder.Build().
 */
#pragma warning disable BDWS10001
#pragma warning disable BDWS0101
using Brinovo.Droid.Renderers;

using Microsoft.Extensions.DependencyInjection;
using Maui.GoogleMaps.Hosting;

using Microsoft.Maui.Handlers;
using Common;

using Plugin.Fingerprint.Abstractions;
using Plugin.Fingerprint;

namespace Brinovo;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        // Unhandled exceptions go to dump.txt through FBase.CrashSave as HTML-style text: the
        // message in bold, then the stack trace with CRLF line breaks turned into <br>.
        AppDomain.CurrentDomain.UnhandledException += (sender, error) =>
        {
            Common.FBase.CrashSave("<b>" + ((Exception)error.ExceptionObject).Message + "</b><br>" + ((Exception)error.ExceptionObject).StackTrace.Replace("\r\n", "<br>"), "dump.txt");
        };

        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                // The calibri files are registered under the OpenSans aliases, so styles that ask
                // for OpenSansRegular or OpenSansSemibold get these files.
                fonts.AddFont("calibri.ttf", "OpenSansRegular");
                fonts.AddFont("calibrib.ttf", "OpenSansSemibold");
            });

        builder.Services.AddSingleton<IFingerprint>(CrossFingerprint.Current);
        builder.UseGoogleMaps();

        // The builder is passed by ref, so FBase.Register can reassign it before the handlers
        // below are added.
        FBase.Register(ref builder);

        builder.ConfigureMauiHandlers(handlers =>
        {
            // STouchPanel is drawn by the compatibility renderer that turns native touches into
            // panel callbacks.
            handlers.AddHandler(typeof(STouchPanel), typeof(STouchPanelRenderer));
        });

        EditorHandler.Mapper.AppendToMapping("Editor", (handler, view) =>
        {
            // Clearing both the background and its tint removes the default Android EditText
            // underline.
            handler.PlatformView.SetBackgroundColor(Android.Graphics.Color.Transparent);
            handler.PlatformView.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.Transparent);
        });

        EntryHandler.Mapper.AppendToMapping("SEntry", (handler, view) =>
        {
            handler.PlatformView.SetBackgroundColor(Android.Graphics.Color.Transparent);
        });

        ScrollViewHandler.Mapper.AppendToMapping("SScrollView", (handler, view) =>
        {
            if (view is SScrollView scroll)
            {
                // MAUI scroll bars are always hidden on SScrollView; HideScrollBar also turns off
                // the native bars on the view and on its first child.
                scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Never;
                scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Never;
                if (scroll.HideScrollBar)
                {
                    handler.PlatformView.ScrollBarSize = 0;
                    handler.PlatformView.HorizontalScrollBarEnabled = false;
                    handler.PlatformView.VerticalScrollBarEnabled = false;
                    handler.PlatformView.HorizontalFadingEdgeEnabled = true;
                    if (handler.PlatformView.ChildCount > 0)
                    {
                        handler.PlatformView.GetChildAt(0).HorizontalScrollBarEnabled = false;
                        handler.PlatformView.GetChildAt(0).VerticalScrollBarEnabled = false;
                    }
                }
            }
        });

        WebViewHandler.Mapper.AppendToMapping("SWebView", (handler, view) =>
        {
            var webView = (SWebView)view;
            webView.OnGetContentHeight += () =>
            {
                // The height is read on demand: raising OnGetContentHeight copies the native
                // ContentHeight into webView.contentheight.
                webView.contentheight = handler.PlatformView.ContentHeight;
            };
            webView.OnNavigate += (url, referer) =>
            {
                // Navigation uses the native LoadUrl so that a Referer header can be sent with the
                // request.
                var headers = new Dictionary<string, string>();
                headers.Add("Referer", referer);
                handler.PlatformView.LoadUrl(url, headers);
            };
            if (webView.Zoom)
            {
                handler.PlatformView.Settings.SetSupportZoom(true);
                handler.PlatformView.Settings.BuiltInZoomControls = true;
                // Pinch zoom is enabled, the on-screen zoom buttons are hidden, and the page
                // starts at 100 percent scale.
                handler.PlatformView.Settings.DisplayZoomControls = false;
                handler.PlatformView.SetInitialScale(100);
            }
        });

        return builder.Build();
    }
}
