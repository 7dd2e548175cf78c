/*
 * Shows a full-screen page around a custom web view that loads either a URL or an HTML fragment,
 * watches navigation to close itself or pass links to the device, and sizes the view around a
 * bottom button bar and the on-screen keyboard. Prepare must be called before the page appears,
 * since it stores the URL and mode flag that OnAppearing and Resize read. Prepare also attaches a
 * second Navigating handler, after the constructor's, that closes the page once a finish-payment
 * URL is reached. OnAppearing sets the source only on the first appearance.
 */
using System;
using System.Linq;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Web : ContentPage
    {
        String gurl;
        /// <summary>
        /// Mode chosen in Prepare: 1 adds the tab menu, 2 shows the bottom button bar and hides
        /// back, 3 enables zoom, 4 treats gurl as HTML body text, 5 shows print, 6 adds the top
        /// menu.
        /// </summary>
        int gflag;
        Common.RWebView webV;
        bool starting;
        void OnSwipe(object sender, PanUpdatedEventArgs e)
        {
            App.OnSwipe(this, sender, e, (object sender2, EventArgs e2) =>
            {
                App.CloseWindow(this, "", false);
            });
        }
        bool UrlStartFrom(String url, String part)
        {
            if (url == null) return false;
            if (url.Length < part.Length) return false;
            if (url.ToLower().Substring(0, part.Length) == part.ToLower()) return true;
            return false;
        }
        public Web()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<Xamarin.Forms.PlatformConfiguration.iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);

            webV = new Common.RWebView();
            // Matching app URLs pop to the root page without cancelling; later checks only run
            // when no earlier prefix matched.
            webV.Navigating += (sender, e) =>
            {
                if (e.Url == null) return;
                var url = e.Url.ToLower();
                if (UrlStartFrom(url, "http://www.autoparts.example/profile/balance/?methodtype=1"))
                {
                    this.Navigation.PopToRootAsync();
                    return;
                }
                if (UrlStartFrom(url, "oob://autoparts/profile/balance"))
                {
                    this.Navigation.PopToRootAsync();
                    return;
                }
                if (UrlStartFrom(url, "oob://"))
                {
                    this.Navigation.PopToRootAsync();
                    return;
                }
                if (UrlStartFrom(url, "http://www.autoparts.example/iwantcookie"))
                {
                    this.Navigation.PopToRootAsync();
                    return;
                }
                if (url.Length > 8 && url.Substring(0, 9) == "intent://")
                {
                    Common.PlatformApp.OpenUrl("https:/" + e.Url.Substring(8));
                    this.Navigation.PopToRootAsync();
                    e.Cancel = true;
                    return;
                }
                // about: pages are blocked and the page stays open.
                if (url.Length > 6 && url.Substring(0, 6) == "about:")
                {
                    e.Cancel = true;
                    return;
                }
                // Any other scheme, such as tel: or mailto:, goes to the device and the page
                // closes; URLs of 8 characters or fewer pass through unchecked.
                if (url.Length > 8 && url.Substring(0, 8) != "https://" && url.Substring(0, 7) != "http://")
                {
                    Common.PlatformApp.OpenUrl(e.Url);
                    this.Navigation.PopToRootAsync();
                    e.Cancel = true;
                }
            };
            main.Children.Add(webV);
            main2.IsVisible = false;
            SizeChanged += (sender, e) => { Resize(); };
            App.ImageButton(main2, "btn", "Войти в программу", Common.Tools.FontMedium, new Rectangle(10, 5, Common.Tools.Width - 20, 40), OnFinishClick, true);
        }

        void Resize()
        {
            // The button bar sits at the bottom, 50 high plus the bottom inset.
            AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, Height - 50 - Common.Tools.BottomWindow, Common.Tools.Width, 50 + Common.Tools.BottomWindow));
            App.AlignCaption(back, caption, print);
            App.SwipeResize(this);
            AbsoluteLayout.SetLayoutBounds(webV, new Rectangle(0, Common.Tools.TopGrid, Common.Tools.Width, Height-Common.Tools.TopGrid));
            // Each later rule overrides the full-height default: menu scheme 2 reserves 65 plus
            // the inset, and mode 2 reserves the 50-high button bar.
            if (gflag == 1 && App.gMenuScheme == 2) AbsoluteLayout.SetLayoutBounds(webV, new Rectangle(0, Common.Tools.TopGrid, Common.Tools.Width, Height - Common.Tools.TopGrid-65-Common.Tools.BottomWindow));
            if (gflag == 2) AbsoluteLayout.SetLayoutBounds(webV, new Rectangle(0, Common.Tools.TopGrid, Common.Tools.Width, Height - 50 - Common.Tools.TopGrid-Common.Tools.BottomWindow));
        }     

        public void Prepare(int flag, string cap, string url, Action after, byte[] pshot)
        {
            App.UpdateColor(main, "cap_back.png", "cap_send.png");
            App.SwipePrepare(swipeback, pshot);
            print.IsVisible = false;

            caption.Text = cap;
            gurl = url;
            gflag = flag;
            if (flag == 1)
            {
                App.TopMenuInit(main, this, caption, false);
                App.PrepareTab(this, main, null, back, null);
            }
            if (flag == 2)
            {
                main2.IsVisible = true;
                back.IsVisible = false;
            }
            if (flag == 3) webV.Zoom = true;
            if (flag == 5) print.IsVisible = true;
            if (flag == 6) App.TopMenuInit(main, this, caption, false);

            // Handlers are added on every Prepare call; with no keyboard service the view keeps
            // its Resize bounds.
            var ks = DependencyService.Get<Common.IKeyboardService>();
            if (ks != null)
		    {
			    ks.KeyboardIsShown += (object o, System.EventArgs e) =>
				{					
					var height = ks.KeyboardHeight();
					// A reported height of 0 falls back to half the page, so an 800-high page
					// assumes a 400 keyboard.
					if (height==0) height = (int)(Height / 2);
					AbsoluteLayout.SetLayoutBounds(webV, new Rectangle(0, Common.Tools.TopGrid, Width, Height-Common.Tools.TopGrid - height-Common.Tools.BottomWindow));
				};

			    ks.KeyboardIsHidden += (object o, System.EventArgs e) =>
				{
					AbsoluteLayout.SetLayoutBounds(webV, new Rectangle(0, Common.Tools.TopGrid, Width, Height - Common.Tools.TopGrid-Common.Tools.BottomWindow));
				};
		    }
            // Added after the constructor's handler, so it runs after it and must skip closing
            // when that handler has already popped this page.
            webV.Navigating += (sender, e) =>
            {
                // страницу мог уже закрыть первый обработчик
                if (Navigation.NavigationStack.Contains(this) && (UrlStartFrom(e.Url, App.gFinishPayUrl) || UrlStartFrom(e.Url, App.gFinishPayUrl2)))
                {
                    App.CloseWindow(this, "", true);
                }
            };
        }

        public void OnMenuClick(object sender, EventArgs e)
        {
            if (sender == back)
            {
                IsEnabled = false;
                App.CloseWindow(this, "", true);
            }
        }

        public void OnFinishClick(object sender, EventArgs e)
        {
            IsEnabled = false;
            App.CloseWindow(this, "", true);
        }

        /// <summary>
        /// Hides the waiting indicator and shows the error dialog only when the authorization check
        /// returns false.
        /// </summary>
        async void Error(String message)
        {
            Common.Tools.Waiting(this, false);
            if (await App.CheckAuthorize(main, this, null, false)) return;
            App.MessageDialog(this, "Ошибка", App.Message(message));
        }

        protected override void OnAppearing()
        {
            // Guards against reloading the source when the page reappears after a child page
            // closes.
            if (starting) return;
            starting = true;
            if (gflag == 4)
            {
                var htmlSource = new HtmlWebViewSource();
                // In mode 4 gurl is inserted as raw markup rather than loaded as an address.
                htmlSource.Html = "<html><body>" + gurl + "</body></html>";
                webV.Source = htmlSource;
            }
            else
            {
                webV.Source = gurl;
            }
        }
    }
}
