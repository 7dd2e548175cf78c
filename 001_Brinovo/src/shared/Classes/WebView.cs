/*
 * A WebView subclass that hands content-height queries and navigation to assignable delegates;
 * GetContentHeight calls OnGetContentHeight first, then returns whatever contentheight holds.
 */
using Microsoft.Maui.Controls;
using System;

namespace Common
{
    public class SWebView : WebView
    {
        public int contentheight;
        public Action OnGetContentHeight;

        public bool Zoom;

        public Action<string, string> OnNavigate;


        public int GetContentHeight()
        {
            OnGetContentHeight();
            return this.contentheight;

        }

        public void Navigate(string url, string referer)
        {
            OnNavigate(url, referer);
        }

    }

}
