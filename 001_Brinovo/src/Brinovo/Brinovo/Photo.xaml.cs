/*
 * Runs a camera capture screen through the platform service fetched from DependencyService. The
 * caller must call Prepare with a mode flag and a callback before the page appears, because
 * OnAppearing hands the layout and three handlers to VINInit, and OnReady and the tap handler read
 * that flag. In mode 1 the page shows guide and error frames, asks for a cropped capture, and
 * closes only after a 17-character text arrives. In mode 2 it hides the frames, captures the full
 * screen and returns just the image. Tapping the cancel label closes the modal without calling the
 * callback.
 */
using Common;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Collections.Generic;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Photo : ContentPage
    {
        Platform dservice;
        /// <summary>
        /// Set by Prepare and called once a capture is accepted, so a capture before Prepare would
        /// call null.
        /// </summary>
        Action<String, byte[]> gTakeVin = null;

        /// <summary>
        /// Starts true in the constructor and is cleared after the first accepted mode 1 result, so
        /// later results are ignored.
        /// </summary>
        bool waitingVin;
        /// <summary>
        /// Mode 1 means a cropped text capture and mode 2 a full-screen image; any other value
        /// makes taps and results do nothing.
        /// </summary>
        int gflag = 0;

        Image vinerrorI;

        public void OnReady(Boolean ok)
        {
            var onTakePictureTapGestureRecognizer = new TapGestureRecognizer();
            onTakePictureTapGestureRecognizer.Tapped += OnTakePicture;

            var onCancelTapGestureRecognizer = new TapGestureRecognizer();
            onCancelTapGestureRecognizer.Tapped += OnCancel;

            var vinlinerI = new Image() { Source = "vin_line.png" };
            // A square as wide as the screen, centred vertically: with Height 800 and Width 400
            // its top sits at 200.
            AbsoluteLayout.SetLayoutBounds(vinlinerI, new Rectangle(0, ((Tools.Height - Tools.Width) / 2), Tools.Width, Tools.Width));
            this.main.Children.Add(vinlinerI);

            vinerrorI = new Image() { Source = "vin_error.png" };
            AbsoluteLayout.SetLayoutBounds(vinerrorI, new Rectangle(0, ((Tools.Height - Tools.Width) / 2), Tools.Width, Tools.Width));
            // Starts transparent; OnTakePic fades it in when a mode 1 text is rejected.
            vinerrorI.Opacity = 0;
            this.main.Children.Add(vinerrorI);

            if (gflag == 2)
            {
                vinlinerI.IsVisible = false;
                vinerrorI.IsVisible = false;
            }

            var takePicI = new Image() { Source = "vin_take.png" };
            takePicI.GestureRecognizers.Add(onTakePictureTapGestureRecognizer);

            
            // An 80x80 button centred horizontally, with its top 100 units above the bottom edge.
            AbsoluteLayout.SetLayoutBounds(takePicI, new Rectangle((Tools.Width - 80)/ 2, Tools.Height -100, 80, 80));
            this.main.Children.Add(takePicI);

            var cancelLabel = new LPLabel()
            {
                FontSize = Tools.FontMedium,
                TextColor = Color.White,
                Text = "ОТМЕНИТЬ",
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            cancelLabel.GestureRecognizers.Add(onCancelTapGestureRecognizer);

            // Places the cancel label in the right half, starting 50 units past the centre.
            AbsoluteLayout.SetLayoutBounds(cancelLabel, new Rectangle((Tools.Width/2) + 50, Tools.Height - (50 +60), Tools.Width/2 - 50,  100));
            this.main.Children.Add(cancelLabel);
        }

        private void OnTakePicture(object sender, EventArgs e)
        {
            if (gflag == 1)
            {
                dservice.VINTakePic(new Rectangle(0, 50, 750, 100), new Size(750, 200));
            }

            if (gflag == 2)
            {
                dservice.VINTakePic(new Rectangle(0, 0, Common.Tools.Width, Common.Tools.Height), new Size(0, 0));
            }
        }

        private void OnCancel(object sender, EventArgs e)
        {

            this.Navigation.PopModalAsync();
        }

        public string OnCheckVin(List<string> l)
        {
            var validChars = "ABCDEFGHJIKQLMNPRSTOUVWXYZ0123456789abcdefghjklmnpiorstuvwxyz";                 
            var result = "";
            foreach (var vin in l)
            {
                var svin = vin.Trim();
                var valid = true;
                
                if (svin.Length == 17)
                {
                    // Clears leftovers from an earlier candidate that broke off partway.
                    result = "";
                    for (int i = 1; i <= 17; i++)
                    {
                        var s = svin.Substring(i-1, 1);
                        if (validChars.IndexOf(s) < 0)
                        {
                            valid = false;
                            break;
                        }
                        if ( s=="O" || s== "o" || s == "Q" )
                            s = "0";
                        if (s == "i" || s== "I" )
                            s = "1";
                        result += s.ToUpper();
                    }

                    if (valid)
                        return result;
                }
            }


            return "";
        }


        public void OnTakePic(String vin, byte[] img)
        {
            if (gflag == 1)
            {
                if (waitingVin)
                {
 
                    // A missing or wrong-length text shows the error frame for about two seconds;
                    // waitingVin stays true, so the next capture is still accepted.
                    if (vin == null || vin.Length != 17)
                    {
                        _ = vinerrorI.FadeTo(1, 250);

                        Device.StartTimer(TimeSpan.FromMilliseconds(2000), () =>
                        {
                            vinerrorI.FadeTo(0, 250);
                            // Returning false stops the timer after its single run.
                            return false;
                        });
                    }
                    else
                    {
                        waitingVin = false;
                        gTakeVin(vin, img);
                        this.Navigation.PopModalAsync();

                    }
                }
            }


            if (gflag == 2)
            {
                // Mode 2 passes null for the text and ignores waitingVin.
                gTakeVin(null, img);
                this.Navigation.PopModalAsync();
            }

        }


        public Photo()
        {
            InitializeComponent();
            dservice = DependencyService.Get<Common.Platform>();
            waitingVin = true;
        }

        public void Prepare(int flag, Action<String, byte[]> tv)
        {
            gTakeVin = tv;
            gflag = flag;
        }

        protected override void OnAppearing()
        {
            // Runs on every appearance and passes the handlers that build the overlay, check
            // candidates and receive results.
            dservice.VINInit(main, OnReady, OnCheckVin, OnTakePic);
        }
    }
}
