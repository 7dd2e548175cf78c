/*
 * WebView with a bindable Zoom flag (default false). GetContentHeight invokes OnGetContentHeight,
 * which must be set and must store the height in contentheight before it returns.
 */
using Xamarin.Forms;

namespace Brinovo
{
	public class RWebView : WebView
	{
        public static readonly BindableProperty ZoomProperty =
            BindableProperty.Create("Zoom", typeof(bool), typeof(RWebView), false);

        public bool Zoom
        {
            get { return (bool)GetValue(ZoomProperty); }
            set { SetValue(ZoomProperty, value); }
        }

        public int contentheight;
        public System.Action OnGetContentHeight;

        public int GetContentHeight()
        {
            OnGetContentHeight.Invoke();
            return contentheight;
        }

	}
}
