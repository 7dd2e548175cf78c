/*
 * Shows a start screen whose three images are scaled to the screen width. Depending on the flag,
 * it also adds a thin progress bar and a status label. OnAppearing waits 200 ms, runs one-time
 * setup, starts the animation and asks App.MainMenuAppear to call back into AnimateToClose. A
 * repeating timer swings the "up" image and grows the bar from App.Process until gisclosing is
 * set. AnimateToClose slides the images back into place, sets Common.Tools.animationcompleted and
 * closes the page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartAnimation : ContentPage
    {
        /// <summary>
        /// Mode passed in by the caller: 1 adds the progress bar and status label, and 2 also
        /// starts AnimateToClose on its own two-second timer.
        /// </summary>
        private int gflag;
        /// <summary>
        /// Guards the one-time setup, because OnAppearing can run again each time the page
        /// reappears.
        /// </summary>
        private bool inited;
        /// <summary>
        /// Set by AnimateToClose so that the repeating tick in StartAnim stops at its next run.
        /// </summary>
        private bool gisclosing;
        /// <summary>
        /// Stays null unless gflag is 1, which is why every use elsewhere checks for null.
        /// </summary>
        private AbsoluteLayout process;
        /// <summary>
        /// Full track bounds for the bar; the drawn width is a percentage of procrect.Width.
        /// </summary>
        private Rectangle procrect;

        public StartAnimation(int flag)
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<Xamarin.Forms.PlatformConfiguration.iOS>(), UIModalPresentationStyle.FullScreen);
            gflag = flag;
        }
        
        protected override void OnAppearing()
        {
            Common.Tools.ToLogString("StartAnimation Appear");
            // The callback returns false, so it fires once, 200 ms after appearing.
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                if (inited == false)
                {
                    inited = true;
                    Common.Tools.ToLogString("StartAnimation Init");
                    Common.Tools.InitSystem(this);
                    App.UpdateColorScheme();
                    App.UpdateColor(main);
                    Common.Tools.ToLogString("StartAnimation Init2");
                    App.CheckVersion();
                    // A callback result of 1 means the pay service is enabled; any other value
                    // disables it.
                    Common.PlatformApp.PayServiceCheck((res) => {
                        App.gPayServiceEnabled = res == 1;
                    });
                    Common.PlatformApp.StatusBarStyle(App.ColorStatusBar);

                    StartAnim();
                    Common.Tools.ToLogString("StartAnimation Init ok");
                }
                Common.Tools.ToLogString("MainMenuAppear");
                // Runs on every appearance, even when setup was skipped, and its completion
                // callback starts the closing animation.
                App.MainMenuAppear(this, main, () =>
                {
                    Common.Tools.ToLogString("MainMenuAppear OK");
                    AnimateToClose();
                });
                return false;
            });
        }

        private void AnimateToClose()
        {
            gisclosing = true;
            if (gflag == 1)
            {
                // The width comes from App.Process as a percentage; if procrect.Width is 240 and
                // App.Process is 50, w is 120. It never shrinks below the bar's current width.
                var w = procrect.Width / 100 * App.Process;
                if (w < process.Width)
                {
                    w = process.Width;
                }
                AbsoluteLayout.SetLayoutBounds(process, new Rectangle(procrect.X, procrect.Y, w, procrect.Height));
            }
            var up = Common.Utils.FindByClassName(main, "up");
            // After 500 ms, swings "up" once more, then slides the three images and the bar from
            // their centred offset back to zero over 1000 ms.
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                if (up.Rotation == 60)
                {
                    up.RotateTo(0, 200);
                }
                else
                {
                    up.RotateTo(60, 200);
                }
                var title = Common.Utils.FindByClassName(main, "title");
                var title9 = Common.Utils.FindByClassName(main, "title9");
                title.TranslateTo(0, 0, 1000, Easing.CubicInOut);
                up.TranslateTo(0, 0, 1000, Easing.CubicInOut);
                title9.TranslateTo(0, 0, 1000, Easing.CubicInOut);
                process?.TranslateTo(0, 0, 1000, Easing.CubicInOut);
                // Once the slide time has passed, forces the translations to exactly zero and then
                // turns "up" to 30 degrees.
                Device.StartTimer(TimeSpan.FromMilliseconds(1000), () => {
                    title.TranslationY = 0;
                    up.TranslationY = 0;
                    title9.TranslationY = 0;
                    if (process != null)
                        process.TranslationY = 0;
                    up.RotateTo(30, 200);
                    Device.StartTimer(TimeSpan.FromMilliseconds(350), () => {
                        // The flag is set before CloseWindow is called.
                        Common.Tools.animationcompleted = true;
                        App.CloseWindow(this, "start", true);
                        return false;
                    });
                    return false;
                });
                return false;
            });
        }

        private void StartAnim()
        {
            var w = Common.Tools.Width * 0.9;
            if (Common.Tools.isPad)
            {
                w = Common.Tools.Width * 0.7;
            }
            // k scales a 625-unit layout to the screen. For a Width of 400 on a phone, w is 360, k
            // is 0.576 and top is about 121, or 141 on iOS.
            double k = w / 625;
            double top = 210 * k;
            if (Common.Tools.isIOS)
                top += 20;
            // The images are given class names so that AnimateToClose can find them again with
            // FindByClassName. The ColorScheme prefix picks the image set.
            var up = Common.Utils.AddImage(main, "up", Common.Tools.ColorScheme + "start_pic3.png", 1);
            var title = Common.Utils.AddImage(main, "title", Common.Tools.ColorScheme + "start_pic2.png", 1);
            var title9 = Common.Utils.AddImage(main, "title9", Common.Tools.ColorScheme + "start_pic4.png", 1);
 
            App.UpdateColorScheme();
            main.BackgroundColor = Color.FromHex(Common.Tools.ColorBackground);

            AbsoluteLayout.SetLayoutBounds(title, new Rectangle(Common.Tools.Width / 2 - 214 * k, top - 191 * k, 400 * k, 150 * k));
            AbsoluteLayout.SetLayoutBounds(up, new Rectangle(Common.Tools.Width / 2 - 194 * k, top - 187 * k, 160 * k, 160 * k));
            AbsoluteLayout.SetLayoutBounds(title9, new Rectangle(Common.Tools.Width / 2 - 157 * k, top - 150 * k, 85 * k, 85 * k));
            if (gflag == 1)
            {
                process = new AbsoluteLayout();
                process.BackgroundColor = Color.FromHex(Common.Tools.ColorRight);
                procrect = new Rectangle(Common.Tools.Width / 2 - 64 * k, top - 41 * k, 240 * k, 2);
                // The bar starts 3 units wide and procrect.Height (2) units tall.
                AbsoluteLayout.SetLayoutBounds(process, new Rectangle(procrect.X, procrect.Y, 3, procrect.Height));
                main.Children.Add(process);
                App.Process = 0;
            }

            // This offset moves the title's centre to the vertical middle of the screen. The other
            // elements take the same offset so the group moves together.
            title.TranslationY = (Common.Tools.Height / 2 - (top - 191 * k)) - (150 * k) / 2;
            up.TranslationY = title.TranslationY;
            title9.TranslationY = title.TranslationY;
            if (process != null)
                process.TranslationY = title.TranslationY;

            // Ticks every second and returns true to repeat. It returns false, and so ends, once
            // gisclosing is set. The view changes are posted to the main thread.
            Device.StartTimer(TimeSpan.FromMilliseconds(1000), () => {
                if (gisclosing == true)
                    return false;
                Device.BeginInvokeOnMainThread(() => {
                    if (up.Rotation == 60)
                    {
                        up.RotateTo(0, 200);
                    } else
                    {
                        up.RotateTo(60, 200);
                    }
                    if (process == null)
                        return;
                    // If the percentage gives less than the current width, the bar still grows by
                    // 3. It is capped 5 units short of the track: with Process at 100 and a width
                    // of 240, it stops at 235.
                    var w = procrect.Width / 100 * App.Process;
                    if (w < process.Width)
                    {
                        w = process.Width + 3;
                    }
                    if (w >= procrect.Width - 5)
                    {
                        w = procrect.Width - 5;
                    }
                    AbsoluteLayout.SetLayoutBounds(process, new Rectangle(procrect.X, procrect.Y, w, procrect.Height));
                });
                return true;
            });

            if (gflag == 1)
            {
                var status = new Common.LPLabel();
                status.FontSize = Common.Tools.FontSmall;
                status.TextColor = Color.FromHex(Common.Tools.ColorCaption);
                status.Text = "Идет загрузка данных ...";
                status.HorizontalTextAlignment = TextAlignment.Center;
                status.VerticalTextAlignment = TextAlignment.Center;
                // A 40-unit strip across the bottom of the screen, 10 units in from each side,
                // placed above Common.Tools.BottomWindow.
                AbsoluteLayout.SetLayoutBounds(status, new Rectangle(10, Common.Tools.Height - 40 - Common.Tools.BottomWindow, Common.Tools.Width - 20, 40));
                main.Children.Add(status);
            }

            if (gflag == 2)
            {
                // Flag 2 starts the closing sequence 2 s after the animation begins, in addition
                // to the MainMenuAppear callback.
                Device.StartTimer(TimeSpan.FromMilliseconds(2000), () => {
                    AnimateToClose();
                    return false;
                });
            }
        }
    }
}
