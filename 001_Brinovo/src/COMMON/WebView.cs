/*
 * WebView subclass with a two-way bindable Zoom flag and two methods that hand their work to
 * assignable callbacks.
 */
using System;
using Xamarin.Forms;

namespace Common
{
    public class RWebView : WebView
    {
        public static readonly BindableProperty ZoomProperty =
            BindableProperty.Create("Zoom", typeof(bool), typeof(RWebView), default(bool), BindingMode.TwoWay);
        public bool Zoom
        {
            get { return (bool)GetValue(ZoomProperty); }
            set { SetValue(ZoomProperty, value); }
        }

        public int contentheight = 0;
        public Action OnGetContentHeight;
        /// <summary>
        /// Returns contentheight as left by the OnGetContentHeight callback, which is 0 unless
        /// something sets it. An unassigned callback throws NullReferenceException here, and the
        /// same holds for Navigate.
        /// </summary>
        public int GetContentHeight()
        {
            OnGetContentHeight();
            return contentheight;
        }

        public Action<string, string> OnNavigate;
        public void Navigate(string url, string referer)
        {
            OnNavigate(url, referer);
        }
    }
}
