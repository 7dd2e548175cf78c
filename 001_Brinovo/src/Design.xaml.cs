/*
 * Shows six background images side by side in a paged horizontal scroll so the user can pick a
 * main-menu design by tapping one. The tapped image's ClassId (1 to 6) is saved under the
 * "menutype" application property and copied into App state, and then the page closes. Resize runs
 * on every size change and keeps the scroll area below the top grid. OnAppearing builds the images
 * and scrolls back to the saved choice.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brinovo {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Design : ContentPage {
        public Design() {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<Xamarin.Forms.PlatformConfiguration.iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);
            // Layout depends on the page's width and height, which are only known once sizing
            // happens, so the bounds are recomputed on every size change.
            this.SizeChanged += (sender, e) => {
                this.Resize();
            };
            App.SwipeResize(this);
            scroll.InitPaging();
        }

        void Resize() {
            App.AlignCaption(back, caption);
            AbsoluteLayout.SetLayoutBounds(scroll, new Rectangle(
                0,
                Common.Tools.TopGrid,
                this.Width,
                this.Height - Common.Tools.TopGrid
                ));
            App.TopMenuInit(main, this, caption, false);
        }

        public void Prepare(int flag, byte[] pshot) {
            App.UpdateColor(main, "cap_back.png");
            App.SwipePrepare(swipeback, pshot);
        }

        void OnSwipe(object sender, PanUpdatedEventArgs e) {
            App.OnSwipe(this, sender, e, (sender2, e2) => {
                App.CloseWindow(this, "");
            });
        }

        public void OnButtonClick(object sender, EventArgs e) {
            if (sender == back) {
                this.IsEnabled = false;
                Navigation.PopAsync();
            }
        }

        protected override void OnAppearing() {
            this.IsEnabled = true;
            Common.PlatformApp.StatusBarStyle(App.ColorStatusBar);

            //Fill main menu
            var TGR = new TapGestureRecognizer();
            TGR.Tapped += (sender, e) => {
                // ClassId holds the image's 1-based index, so tapping the third image stores "3"
                // and sets gMenutype to 3.
                Application.Current.Properties["menutype"] = ((Image)sender).ClassId;
                Application.Current.SavePropertiesAsync();
                App.gMenutype = Common.Tools.ToInt(((Image)sender).ClassId);
                App.UpdateColorScheme();
                App.UpdateMainMenu = 1;
                App.CloseWindow(this, "animation");
            };
            for(int i = 1; i <= 6; i++) {
                var img = new Image {
                    Source = "back_" + i.ToString() + ".png",
                };
                // Each image is exactly one page wide and starts at (i-1) times the page width, so
                // on a 400-wide page the fourth image starts at x=1200.
                AbsoluteLayout.SetLayoutBounds(img, new Rectangle((i-1)*this.Width, 0, this.Width, this.Height - Common.Tools.TopGrid));
                img.ClassId = i.ToString();
                img.GestureRecognizers.Add(TGR);
                scrollcontext.Children.Add(img);
            }

            if(Application.Current.Properties.ContainsKey("menutype")) {
                // The scroll is queued on the main thread to run after OnAppearing returns. A
                // saved "3" scrolls to 2 × Width with no animation.
                Device.BeginInvokeOnMainThread(() => {
                    string menutype = Application.Current.Properties["menutype"].ToString();
                    scroll.ScrollToAsync((Common.Tools.ToInt(menutype)-1)*this.Width, 0, false);
                });
            }
        }
    }
}
