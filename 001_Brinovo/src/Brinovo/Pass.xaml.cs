/*
 * Builds and runs a full-screen modal gate page with two kinds of content, chosen by the mode
 * number that Prepare stores before the page appears. Modes 1 to 3 show a five-digit PIN keypad:
 * modes 1 and 3 compare the entry with the stored "Passkey" or accept a biometric prompt, and mode
 * 2 asks for a new code twice and saves it. Mode 4 builds a phone-and-SMS login with sliding
 * panels, a WebView login that runs an OAuth implicit-token authorize flow, an offline retry
 * screen, and a registration questionnaire. OnAppearing dispatches to AppearAfterSpeep or Login
 * after a short delay. gDic carries the form values and gTimerGen stops stale one-second timers
 * once the page closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Common;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Pass : ContentPage
    {
        /// <summary>
        /// Page mode set by Prepare. 1 and 3 verify the stored Passkey, 2 sets a new one, 4 builds
        /// the phone/web login, and AppearAfterSpeep also returns early for 5.
        /// </summary>
        int gFlag;
        /// <summary>
        /// Step of the mode-4 phone login: 1 while the phone panel is shown, 2 once the code panel
        /// is shown. The Prepare timer updates the countdown only in step 1.
        /// </summary>
        int gFlag2;
        /// <summary>
        /// Generation counter for the mode-4 timer. Each timer captures the value it started with
        /// and stops itself as soon as the field no longer matches. Login success paths increment
        /// it before popping the page.
        /// </summary>
        int gTimerGen;
        /// <summary>
        /// Set once the page's UI has been built, so later appearances do not add a second keypad
        /// or login layout.
        /// </summary>
        bool init = false;
        /// <summary>
        /// Digits typed so far on the keypad, at most five. rPass keeps the first entry in mode 2
        /// until the second entry is compared with it.
        /// </summary>
        string gPass = "";
        string rPass = "";
        /// <summary>
        /// Status text under the input dots, created in AppearAfterSpeep. TouchOk and OnButtonClick
        /// write to it, so both need the keypad to exist already.
        /// </summary>
        Label label;
        /// <summary>
        /// Biometric icon in the bottom-left keypad cell. Its visibility decides whether
        /// AppearAfterSpeep raises the prompt on its own.
        /// </summary>
        Image touch;
        /// <summary>
        /// Container for the dots, keys and status label. Sleap slides it below the screen and a
        /// resume slides it back.
        /// </summary>
        AbsoluteLayout main2;
        /// <summary>
        /// Keeps the automatic biometric prompt on resume to a single time per page instance.
        /// </summary>
        bool touchshown = false;
        /// <summary>
        /// Working copy of the form values shared by the login and registration code: "tel" (digits
        /// only), "kod", "email", "fio1" to "fio3", and the country, region, city and office names
        /// with their ids.
        /// </summary>
        Dictionary<string, object> gDic;
        /// <summary>
        /// Time of the last SMS code request. It drives the wait countdown and is persisted as
        /// "authTime".
        /// </summary>
        DateTime authTime;
        /// <summary>
        /// Callback run after a successful login, just before the modal page is popped.
        /// </summary>
        Action gAfter;
        /// <summary>
        /// Colour settings reset by Prepare. ColorFix is the prefix for the keypad image file
        /// names, such as the filled and empty dot images.
        /// </summary>
        string ColorCaption;
        string ColorBackground;
        string ColorRight;
        string ColorFix;
        /// <summary>
        /// Passed to PlatformApp.StatusBarStyle each time the page appears.
        /// </summary>
        bool ColorStatusBar;

        /// <summary>
        /// Asks iOS for full-screen modal presentation, so the page cannot be swiped away as a
        /// sheet, and hides the navigation bar.
        /// </summary>
        public Pass()
        {
            InitializeComponent();
            this.On<Xamarin.Forms.PlatformConfiguration.iOS>().SetModalPresentationStyle(UIModalPresentationStyle.FullScreen);
            NavigationPage.SetHasNavigationBar(this, false);
        }
        /// <summary>
        /// Collapses the PIN screen: the logo group moves down to the vertical centre and the
        /// keypad slides below the screen. The layout values are computed the same way as in
        /// AppearAfterSpeep, so the logo offsets line up with where it was placed. Example with a
        /// 360×640 screen: k≈0.518 and ipsize=42, so top≈65 and ntop≈285, and the logo moves down
        /// by about 220.
        /// </summary>
        public void Sleap()
        {
            Tools.ToLogString("Sleep Pass Start");
            // Screens wider than 0.66 of their height (tablet-like) use 70% of the width for the
            // artwork instead of 90%.
            double w = Tools.Width * 0.9;
            if ((double)Tools.Width / Tools.Height > 0.66)
            {
                w = Tools.Width * 0.7;
            }
            // k scales the artwork, whose layout numbers are given for a width of 625 units.
            double k = w / 625;
            double ipsize = Tools.Width * 0.7 / 6;
            // top is where the logo plus ten key-heights and a 20-unit margin start when centred.
            // ntop centres the 135·k-tall logo on its own.
            double top = (Tools.Height - (135 * k + ipsize * 10 + 20)) / 2;
            double ntop = (Tools.Height - 135 * k) / 2;
            View up = Utils.FindByClassName(main, "up");
            View title = Utils.FindByClassName(main, "title");
            View title9 = Utils.FindByClassName(main, "title9");

            // The logo views exist only after AppearAfterSpeep has built the keypad. Before that
            // there is nothing to move.
            if(up==null)
            {
                Tools.ToLogString("Sleep Pass End up=null");
                return;
            }

            if(up !=null)
            {
                up.TranslateTo(0, ntop - top, 400, Easing.CubicInOut);
                title.TranslateTo(0, ntop - top, 400, Easing.CubicInOut);
                title9.TranslateTo(0, ntop - top, 400, Easing.CubicInOut);
            }
            if(main2!=null)
            {
                main2.TranslateTo(0, Tools.Height, 400, Easing.CubicInOut);
            }
            // Once the 400 ms animation time has passed, the end positions are set directly, so
            // the views sit at their targets even if an animation did not run to the end.
            Device.StartTimer(TimeSpan.FromMilliseconds(400), () =>
            {
                if (up != null)
                {
                    up.TranslationY = ntop - top;
                    title.TranslationY = ntop - top;
                    title9.TranslationY = ntop - top;
                }
                if (main2 != null)
                {
                    main2.TranslationY = Tools.Height;
                }
                Tools.ToLogString("Sleep Pass End OK Timer");
                // Returning false makes the timer fire only once.
                return false;
            });
            Tools.ToLogString("Sleep Pass End OK");
        }

        /// <summary>
        /// Must be called before the page is shown, because OnAppearing reads gFlag. Resets the
        /// colours and takes a copy of the caller's dictionary. For mode 4 it also restores the
        /// last phone number and code-request time from the application properties and starts the
        /// one-second countdown timer.
        /// </summary>
        public void Prepare(int flag, Dictionary<string, object> dic, Action after = null)
        {
            PlatformApp.OutputDebugString($"****PASS:{flag}");
            gFlag = flag;
            gAfter = after;
            ColorCaption = "000000";
            ColorBackground = "FFFFFF";
            ColorRight = "0060A3";
            ColorFix = "b_";
            ColorStatusBar = false;
            main.BackgroundColor = Color.FromHex(ColorBackground);
            if (dic != null)
            {
                // Copied, so values later written into gDic are not added to the caller's
                // dictionary.
                gDic = new Dictionary<string, object>(dic);
            }
            else
            {
                gDic = new Dictionary<string, object>();
            }

            // Default request time far in the past, so the countdown is already negative unless a
            // saved "authTime" replaces it.
            authTime = new DateTime(2020, 1, 1);
            if (gFlag==4)
            {
                if (Application.Current.Properties.ContainsKey("authTel"))
                {
                    gDic["tel"] = Application.Current.Properties["authTel"].ToString();
                }
                gFlag2 = 1;
                if (Application.Current.Properties.ContainsKey("authTime"))
                {
                    authTime = (DateTime)Application.Current.Properties["authTime"];
                }

                // Taking a new generation makes any timer from an earlier Prepare call stop at its
                // next tick.
                int gen = ++gTimerGen;
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    // A stale timer returns false and is removed.
                    if (gen != gTimerGen) return false;
                    //1-login 2-sms
                    if(gFlag2==1)
                    {
                        View v = Utils.FindByClassName(main, "ALM1");
                        View v2 = Utils.FindByClassName(v, "BTN1");
                        // Seconds left in a 180-second wait after the last code request. Example:
                        // a request made 30 s ago gives ttt=150, so the label shows 150 s and the
                        // "get code" button (BTN1) stays hidden.
                        double ttt = 60 * 3 - (DateTime.Now - authTime).TotalSeconds;
                        if (ttt > 0)
                        {
                            LPLabel lb = (LPLabel)Utils.FindByClassName(v, "smsWait");
                            if (lb != null)
                            {
                                lb.Text = "Следующий запрос кода \r\nвозможен через " + ttt.ToString("F0") + " сек.";
                                lb.IsVisible = true;
                            }
                            v2.IsVisible = false;
                        }
                        View v3 = Utils.FindByClassName(v, "smsWait");
                        // When the wait ends while its label is still shown, the label is hidden.
                        // If BTN1 is hidden too, Login rebuilds the whole layout, and the rebuilt
                        // BTN1 is visible because more than 60 s have passed.
                        if(ttt <=0 && v3!=null && v3.IsVisible)
                        {
                            v3.IsVisible = false;
                            if (!v2.IsVisible)
                            {
                                Login();
                            }
                        }
                    }
                    

                    // App.gRegisteredTime is set when registration succeeds. Between 90 s and 1000
                    // minutes after that, the code request for the current phone is sent once
                    // more. The registered time is then moved back to a past date so the request
                    // does not repeat. Its responses are ignored.
                    if ((DateTime.Now - App.gRegisteredTime).TotalSeconds>90)
                    {
                        if ((DateTime.Now - App.gRegisteredTime).TotalMinutes < 1000)
                        {
                            App.gRegisteredTime = new DateTime(2000, 1, 1);
                            string url = Tools.urlroot2 + "Login/Phone";
                            string post = Utils.JsonFromObject(new Dictionary<string, object>() { { "PhoneMobile",  "+7" + Tools.DicValueString(gDic, "tel") } });
                            Utils.PostUrlContent(url, (string ok) =>
                            {
                            }, (string err) =>
                            {
                            }, post);
                        }
                    }

                    // Returning true keeps the timer ticking until the generation check above
                    // stops it.
                    return true;
                });
            }
        }
        
        /// <summary>
        /// Handler given to App.TouchIdAsk. After 100 ms it clears the status text and fills all
        /// five dots. After one second it records SleepTime and closes the page the same way a
        /// correct PIN does. Mode 2 only gets the visual change.
        /// </summary>
        void TouchOk(object sender, EventArgs e)
        {
            Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
            {
                label.Text = "";
                for (int i = 1; i <= 5; i++)
                {
                    Utils.FindByClassName<Image>(main2, "sig" + i.ToString()).Source = ColorFix + "pass_fill.png";
                }
                return false;
            });
            Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
            {
                // SleepTime is what AppearAfterSpeep compares against to skip the gate for 30
                // seconds after the last successful unlock.
                App.Current.Properties["SleepTime"] = DateTime.Now;
                Application.Current.SavePropertiesAsync();
                if (gFlag == 3)
                {
                    Navigation.PopModalAsync(false);
                }
                if (gFlag == 1)
                {
                    App.CloseWindow(this, "animation", false);
                }
                return false;
            });
        }
        /// <summary>
        /// Shared handler for every keypad control, which are told apart by ClassId. "touch" opens
        /// the biometric prompt, "cancel" deletes a digit, and "btn0" to "btn9" append the digit
        /// after the prefix. After five digits the entry is checked according to gFlag.
        /// </summary>
        void OnButtonClick(object sender, EventArgs e)
        {
            string tag = "";
            if (sender is Button) tag = ((Button)sender).ClassId;
            if (sender is Image) tag = ((Image)sender).ClassId;
            label.Text = "";
            if (tag == "touch")
            {
                // The touch handler only raises the prompt. No digits are changed.
                App.TouchIdAsk(new EventHandler(TouchOk));
                return;
            }
            // Cancel with nothing typed closes the page in mode 2 only. In the other modes it does
            // nothing. Otherwise it drops the last digit, and the code falls through to redraw the
            // dots and turn the logo back.
            if (tag == "cancel")
            {
                if (gPass == "")
                {
                    if (gFlag == 2)
                    {
                        Navigation.PopModalAsync();
                    }
                    return;
                }
                if (gPass.Length > 1)
                {
                    gPass = gPass.Substring(0, gPass.Length - 1);
                }
                else
                {
                    gPass = "";
                }
            }
            // Digit buttons carry ClassId "btn" plus one digit, so the fourth character is the
            // digit. "cancel" starts with "can" and is not appended.
            if (tag.Substring(0, 3) == "btn")
            {
                gPass += tag.Substring(3, 1);
            }
            // Redraws the five dots: dot i is filled while i ≤ the number of digits typed. The
            // source is compared with the "File: name" text of a file image source, so unchanged
            // dots are not reassigned.
            for (int i = 1; i <= 5; i++)
            {
                Image im = Utils.FindByClassName<Image>(main2, "sig" + i.ToString());
                string s = "";
                if (i <= gPass.Length)
                {
                    s = ColorFix + "pass_fill.png";
                }
                else
                {
                    s = ColorFix + "pass_empty.png";
                }
                if (im.Source.ToString() != "File: " + s)
                {
                    im.Source = s;
                }
            }
            // The "up" logo image turns 30° forward on each digit and 30° back on cancel, snapped
            // to a multiple of 30. The ±360 adjustment keeps the angle between 0 and 720. Example:
            // at 350 a digit rotates to 330+30=360. At 30 a cancel first becomes 390, then rotates
            // to 390−30=360.
            Image img = (Image)Utils.FindByClassName(main, "up");
            if (tag == "cancel")
            {
                if (img.Rotation < 360)
                {
                    img.Rotation += 360;
                }
                PlatformApp.OutputDebugString(img.Rotation.ToString());
                img.RotateTo((int)(img.Rotation / 30) * 30 - 30, 300, null);
            }
            else
            {
                if (img.Rotation > 360)
                {
                    img.Rotation -= 360;
                }
                PlatformApp.OutputDebugString(img.Rotation.ToString());
                img.RotateTo((int)(img.Rotation / 30) * 30 + 30, 300, null);
            }
            // The check runs only on the fifth digit. The input is cleared afterwards unless the
            // page closes.
            if (gPass.Length == 5)
            {
                if (gFlag == 1 || gFlag == 3)
                {
                    // Modes 1 and 3 compare the entry with the stored Passkey. On a match
                    // SleepTime is updated and the page closes: mode 3 pops the modal without
                    // animation, mode 1 goes through App.CloseWindow.
                    if (Application.Current.Properties["Passkey"].ToString() == gPass)
                    {
                        App.Current.Properties["SleepTime"] = DateTime.Now;
                        Application.Current.SavePropertiesAsync();
                        if (gFlag == 3)
                        {
                            Navigation.PopModalAsync(false);
                        }
                        if (gFlag == 1)
                        {
                            App.CloseWindow(this, "animation", false);
                        }
                        return;
                    }
                    else
                    {
                        label.Text = "Неверный пароль!";
                    }
                }
                // Mode 2 needs the same code twice. The first entry is kept in rPass. A different
                // second entry clears rPass and starts over. A matching one saves Passkey, sets
                // App.gUpdateProfil and closes the page.
                if (gFlag == 2)
                {
                    if (rPass == "")
                    {
                        rPass = gPass;
                        label.Text = "Введите пароль еще раз";
                    }
                    else if (rPass != gPass)
                    {
                        label.Text = "Пароли не совпали!";
                        rPass = "";
                    }
                    else
                    {
                        App.gUpdateProfil = true;
                        Application.Current.Properties["Passkey"] = rPass;
                        Navigation.PopModalAsync();
                        return;
                    }
                }
                // The entry is cleared at once, but the dots are redrawn only after one second, so
                // the user still sees five filled dots while reading the result text.
                gPass = "";
                Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
                {
                    // Only the mismatch message is replaced with the default prompt here. The
                    // wrong-password and "enter again" texts stay until the next key press clears
                    // the label.
                    if (label.Text == "Пароли не совпали!")
                    {
                        label.Text = "Введите пароль";
                    }
                    for (int i = 1; i <= 5; i++)
                    {
                        Image im = Utils.FindByClassName<Image>(main2, "sig" + i.ToString());
                        string s = "";
                        if (i <= gPass.Length)
                        {
                            s = ColorFix + "pass_fill.png";
                        }
                        else
                        {
                            s = ColorFix + "pass_empty.png";
                        }
                        if (im.Source.ToString() != "File: " + s)
                        {
                            im.Source = s;
                        }
                    }

                    return false;
                });
            }
        }
        /// <summary>
        /// Switches mode 4 to the web login: the phone and code panels jump off to the right and
        /// the web panel ALM3 slides in. LastHttpStatus is set to 401 as part of the switch.
        /// </summary>
        public void Login2()
        {
            Utils.LastHttpStatus = 401;
            View v = Utils.FindByClassName(main, "ALM1");
            View v2 = Utils.FindByClassName(main, "ALM2");
            View v3 = Utils.FindByClassName(main, "ALM3");
            v.TranslationX = Tools.Width;
            v2.TranslationX = Tools.Width;
            v3.TranslateTo(0, 0, 250);
        }
        /// <summary>
        /// Hides the busy indicator and shows a warning, with the text passed through App.Message.
        /// </summary>
        void Error(string message)
        {
            Tools.Waiting(this, false);
            Tools.MessageDialog(MessageDialogType.Warning, "Ошибка", App.Message(message), "OK", "", null);
        }

        /// <summary>
        /// Rebuilds the whole mode-4 layout from scratch: theme, logo, then four stacked panels.
        /// ALM1 holds the phone entry, ALM2 the SMS code, ALM3 the web login and ALM4 the offline
        /// screen, and all but ALM1 start off-screen to the right. It is also called again by the
        /// countdown timer and the registration dialog, so handlers that run after a rebuild find
        /// controls again by ClassId.
        /// </summary>
        public void Login()
        {
            main.Children.Clear();
            // A width of 0 means the shared screen metrics have not been set yet, and they are
            // read from this page.
            if (Tools.Width == 0)
            {
                Tools.InitSystem(this);
            }
            if (Application.Current.Properties.ContainsKey("RenlevexDarkTheme"))
            {
                TornevioTools.RenlevexTheme(Tools.ToBoolean(Application.Current.Properties["RenlevexDarkTheme"].ToString()));
            }
            else
            {
                TornevioTools.RenlevexTheme(false);
            }
            main.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            init = true;
            double w = Tools.Width * 0.9;
            if ((double)Tools.Width / Tools.Height > 0.66)
            {
                w = Tools.Width * 0.7;
            }
            double k = w / 625;
            double ipsize = Tools.Width * 0.7 / 6;
            // Centres the logo plus 300 units of panel. Example at 360×640: k≈0.518, so
            // top=(640−(70+300))/2≈135.
            double top = (Tools.Height - (135 * k + 300)) / 2;
            string c = Tools.ColorScheme;
            if (Tools.isRenlevex)
            {
                c = Tools.ColorRenlevexScheme;
                if (c == "") c = "d_";
            }
            Image up = Utils.AddImage(main, "up", c + "start_pic3.png", 1);
            Image title = Utils.AddImage(main, "title", c + "start_pic2.png", 1);
            Image title9 = Utils.AddImage(main, "title9", c + "start_pic4.png", 1);
            AbsoluteLayout.SetLayoutBounds(title, new Rectangle(Tools.Width / 2 - 214 * k, top, 400 * k, 150 * k));
            AbsoluteLayout.SetLayoutBounds(up, new Rectangle(Tools.Width / 2 - 194 * k, top + 5 * k, 160 * k, 160 * k));
            AbsoluteLayout.SetLayoutBounds(title9, new Rectangle(Tools.Width / 2 - 157 * k, top + 41 * k, 85 * k, 85 * k));
            // The panels start one key-height below the logo.
            top = top + 135 * k + ipsize;

            //action 1-login 2-sms
            double yPos = 0;
            AbsoluteLayout alm1 = new AbsoluteLayout();
            AbsoluteLayout alm2 = new AbsoluteLayout();
            AbsoluteLayout alm3 = new AbsoluteLayout();
            AbsoluteLayout alm4 = new AbsoluteLayout();


            alm1.ClassId = "ALM1";
            string msg = "Для авторизации или регистрации укажите ваш телефон и нажмите на кнопку \"Получить код\"";
            TornevioCell cell1 = new TornevioCell("text3", new Dictionary<string, object>()
            {
                {"caption", msg},
                {"captionalign", "center" },
                { "captioncolor", Tools.ColorRenlevexText},
            });
            alm1.Children.Add(cell1, new Point(0, yPos));
            yPos += cell1.HeightRequest;
             
            TornevioEdit e4 = null;
            // The phone field's caption holds the +7 prefix. Its change callback keeps only the
            // digits in gDic["tel"], and the prefix is added again when posting.
            e4 = new TornevioEdit(TornevioEditType.Edit, "+7", Tools.PhoneMask(Tools.DicValueString(gDic, "tel")), Tools.Width - 20, (int i, string s, TornevioEdit e) =>
            {
                gDic["tel"] = Utils.JustSignes(e4.Edit1.Text, "01234567890");
            });
            e4.SetEditMask(TornevioEditMask.Phone);
            e4.Edit1.Placeholder = "номер телефона";
            e4.Edit1.HorizontalTextAlignment = TextAlignment.Center;
            e4.Edit1.FontAttributes = FontAttributes.Bold;
            alm1.Children.Add(e4, new Point(10, yPos));
            yPos += e4.HeightRequest + 10;

            // Button row width comes from the page's own width minus 20. Two buttons share it with
            // a 10-unit gap. Example: width 360 gives w4=340 and ww4=165 each.
            double w4 = base.Width - 20;
            double ww4 = (w4 - 10 ) / 2;
            double bw1 = ww4;

            TornevioButton btn1 = null;
            TornevioButton btn2 = null;
            Rectangle r3 = new Rectangle((Tools.Width - w4) / 2, yPos, w4, 40);
            // With no saved phone only "get code" is offered, and it takes the full row. With a
            // phone already known, "enter code" sits beside it.
            if (Tools.DicValueString(gDic, "tel") == "")
            {
                bw1 = w4;
            }
            // Requests an SMS code. It first checks that a phone is entered, swaps the buttons,
            // and saves the request time and phone so the wait survives a restart. The success
            // callback opens the code panel. The error callback branches on Utils.LastHttpStatus:
            // 400 shows the server message, 404 starts registration or asks the user to wait, and
            // 403 offers the web login.
            btn1 = new TornevioButton(TornevioButtonType.Blue, "Получить код", bw1, (object o, EventArgs e) =>
            {
                if (Tools.DicValueString(gDic, "tel") == "")
                {
                    Tools.MessageDialog(MessageDialogType.Warning, "Авторизация", "Вы не указали номер вашего телефона", "OK", "", null);
                    return;
                }
                btn1.IsVisible = false;
                btn2.IsVisible = true;
                authTime = DateTime.Now;
                Application.Current.Properties["authTime"] = authTime;
                Application.Current.Properties["authTel"] = gDic["tel"].ToString();
                Application.Current.SavePropertiesAsync();
                PlatformApp.HideKeyboard();
                Tools.Waiting(this, true);
                string url = Tools.urlroot2 + "Login/Phone";
                string post = Utils.JsonFromObject(new Dictionary<string, object>() { { "PhoneMobile", "+7" + Tools.DicValueString(gDic, "tel") } });
                Utils.PostUrlContent(url, (string ok) =>
                {
                    Tools.Waiting(this, false);
                    gFlag2 = 2;
                    alm1.TranslateTo(-Tools.Width, 0, 250);
                    alm2.TranslateTo(0, 0, 250);
                }, (string err) =>
                {
                    Tools.Waiting(this, false);
                    if (Utils.LastHttpStatus == 400)
                    {
                        Error(err);
                    }
                    if (Utils.LastHttpStatus == 404)
                    {
                        // The phone is unknown (404). If no registration has happened in the last
                        // 1000 minutes, registration is offered. Otherwise the account is presumed
                        // still being created, and the user is asked to retry shortly.
                        if ((DateTime.Now - App.gRegisteredTime).TotalMinutes > 1000)
                        {
                            Tools.MessageDialog(MessageDialogType.Question, "Авторизация", "Добро пожаловать в ShopCo. Для завершения регистрации пожалуйста заполните анкету", "Отменить", "Дальше", (bool b) =>
                            {
                                gFlag2 = 1;
                                authTime = new DateTime(2020, 1, 1);
                                Application.Current.Properties["authTime"] = authTime;
                                Application.Current.Properties["authTel"] = gDic["tel"].ToString();
                                Application.Current.SavePropertiesAsync();
                                Login();
                                if (b)
                                {
                                    RegisterPopup(() =>
                                    {
                                        // Login replaced every child of main, so the captured
                                        // panels and buttons are detached views. The new ones are
                                        // found by ClassId before moving on to the code step.
                                        alm1 = (AbsoluteLayout)Utils.FindByClassName(main, "ALM1");
                                        alm2 = (AbsoluteLayout)Utils.FindByClassName(main, "ALM2");
                                        btn1 = (TornevioButton)Utils.FindByClassName(alm1, "BTN1");
                                        btn2 = (TornevioButton)Utils.FindByClassName(alm1, "BTN2");
                                        btn1.IsVisible = false;
                                        btn2.IsVisible = true;
                                        authTime = DateTime.Now;
                                        Application.Current.Properties["authTime"] = authTime;
                                        Application.Current.Properties["authTel"] = gDic["tel"].ToString();
                                        Application.Current.SavePropertiesAsync();
                                        gFlag2 = 2;
                                        alm1.TranslateTo(-Tools.Width, 0, 250);
                                        alm2.TranslateTo(0, 0, 250);
                                    });
                                }
                            });
                        }
                        else
                        {
                            Error("Учетная запись еще не сформирована. Повторите попытку через минуту.");
                        }
                    }
                    if (Utils.LastHttpStatus == 403)
                    {
                        Tools.MessageDialog(MessageDialogType.Question, "Авторизация", "Этот номер телефона не может быть использован для авторизации. Вы можете авторизоваться по логину и паролью. Продолжить?", "Нет", "Да", (bool b) =>
                        {
                            if (b)
                            {
                                Login2();
                            }
                        });
                    }
                }, post, "");

            }) ;
            btn1.ClassId = "BTN1";
            alm1.Children.Add(btn1, new Point(r3.Left, yPos));
            // Opens the code panel without sending a new SMS, for a code that was already
            // received.
            btn2 = new TornevioButton(TornevioButtonType.Blue, "Ввести код", ww4, (object o, EventArgs e) =>
            {
                PlatformApp.HideKeyboard();
                alm1.TranslateTo(-Tools.Width, 0, 250);
                alm2.TranslateTo(0, 0, 250);
                gFlag2 = 2;

            });
            btn2.ClassId = "BTN2";
            alm1.Children.Add(btn2, new Point(r3.Left + ww4 + 10, yPos));
            btn2.IsVisible = Tools.DicValueString(gDic, "tel") != "";

            // A code requested within the last 60 s hides the request button at build time. From
            // then on the Prepare timer handles the wait with its own 180 s window.
            double ttt = 60 - (DateTime.Now - authTime).TotalSeconds;
            if (ttt > 0)
            {
                btn1.IsVisible = false;
            }


            // Countdown text, found later by its ClassId "smsWait". It is visible only while ttt
            // is positive.
            LPLabel lb = new LPLabel();
            lb.FontSize = Tools.FontSmall;
            lb.TextColor = Color.Gray;
            lb.ClassId = "smsWait";
            lb.Text = "Следующий запрос кода возможен через " + ttt.ToString("F0") + " сек.";
            lb.HorizontalTextAlignment = TextAlignment.Center;
            lb.VerticalTextAlignment = TextAlignment.Center;
            lb.IsVisible = ttt>0;
            AbsoluteLayout.SetLayoutBounds(lb, new Rectangle(10, yPos, ww4, 60));
            alm1.Children.Add(lb);
            yPos += 80;

            TornevioButton btn3 = new TornevioButton(TornevioButtonType.Dot, "Вход по логину и паролю", w4, (object o, EventArgs e) =>
            {
                Login2();

            });
            AbsoluteLayout.SetLayoutBounds(btn3, new Rectangle(10, yPos, w4, btn3.HeightRequest));
            alm1.Children.Add(btn3);
            yPos += btn3.HeightRequest;


            // The panel's height is the yPos total accumulated while stacking its children.
            AbsoluteLayout.SetLayoutBounds(alm1, new Rectangle(0, top, Tools.Width, yPos));
            main.Children.Add(alm1);

            //ALM2
            alm2.ClassId = "ALM2";
            yPos = 0;

            msg = "Вам отправлен код через SMS. Введите полученный код в поле ниже и нажмите на кнопку \"Дальше\"";
            TornevioCell cell2 = new TornevioCell("text4", new Dictionary<string, object>()
            {
                {"caption", msg},
                { "captionalign", "center"},
                { "captioncolor", Tools.ColorRenlevexText},
            });
            alm2.Children.Add(cell2, new Point(0, yPos));
            yPos += cell2.HeightRequest + 10;

            TornevioEdit e5 = null;
            // Code entry. Only digits are kept in gDic["kod"].
            e5 = new TornevioEdit(TornevioEditType.Edit, "", "", Tools.Width - 20, (int i, string s, TornevioEdit e) =>
            {
                gDic["kod"] = Utils.JustSignes(e.Edit1.Text, "01234567890");
            });
            e5.SetEditMask(TornevioEditMask.Number);
            e5.Edit1.Placeholder = "код";
            e5.Edit1.HorizontalTextAlignment = TextAlignment.Center;
            e5.Edit1.FontAttributes = FontAttributes.Bold;
            alm2.Children.Add(e5, new Point(10, yPos));
            yPos += e5.HeightRequest + 10;

            // Goes back to the phone panel and returns the timer to step 1.
            TornevioButton btn4 = new TornevioButton(TornevioButtonType.Blue, "Назад", ww4, (object o, EventArgs e) =>
            {
                PlatformApp.HideKeyboard();
                alm1.TranslateTo(0, 0, 250);
                alm2.TranslateTo(Tools.Width, 0, 250);
                gFlag2 = 1;
            });
            alm2.Children.Add(btn4, new Point(r3.Left, yPos));
            // Needs a code. It passes the full phone number and code to App.AuthToken. On success
            // it runs gAfter, bumps gTimerGen to stop the Prepare timer, and pops the page.
            TornevioButton btn5 = new TornevioButton(TornevioButtonType.Blue, "Дальше", ww4, async (object o, EventArgs e) =>
            {
                if (Tools.DicValueString(gDic, "kod") == "")
                {
                    Tools.MessageDialog(MessageDialogType.Warning, "Авторизация", "Вы не указали код", "OK", "", null);
                    return;
                }
                Tools.Waiting(this, true);

                if (await App.AuthToken(this, "+7" + Tools.DicValueString(gDic, "tel"), Tools.DicValueString(gDic, "kod")))
                {
                    Tools.Waiting(this, false);
                    if (gAfter != null)
                    {
                        gAfter();
                    }
                    gTimerGen++;
                    await Navigation.PopModalAsync();
                }
            });
            alm2.Children.Add(btn5, new Point(r3.Left + ww4 + 10, yPos));
            yPos += 40;
            AbsoluteLayout.SetLayoutBounds(alm2, new Rectangle(0, top, Tools.Width, yPos));
            // The code panel waits off-screen to the right until a code request succeeds.
            alm2.TranslationX = Tools.Width;

            main.Children.Add(alm2);

            //ALM3
            alm3.ClassId = "ALM3";
            alm3.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            // The web panel covers the whole screen. InitWebPage later widens its bounds and
            // starts loading at once.
            AbsoluteLayout.SetLayoutBounds(alm3, new Rectangle(0, 0, Tools.Width, Tools.Height));
            alm3.TranslationX = Tools.Width;
            main.Children.Add(alm3);
            InitWebPage(alm3);

            //ALM4
            alm4.ClassId = "ALM4";
            alm4.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            AbsoluteLayout.SetLayoutBounds(alm4, new Rectangle(0, 0, Tools.Width, Tools.Height));
            alm4.TranslationX = Tools.Width;
            main.Children.Add(alm4);
            // The offline panel is built last. Its retry button reloads gWeb, which InitWebPage
            // has already created by then.
            InitLockScreen(alm4);
        }

        /// <summary>
        /// Builds the offline screen: logo at the top, a connection-failure message, and a retry
        /// button centred in the space below. Retry slides the panel away and reloads the authorize
        /// URL in the web view.
        /// </summary>
        void InitLockScreen(AbsoluteLayout al)
        {
            double w = Tools.Width * 0.9;
            if (Tools.isPad)
            {
                w = Tools.Width * 0.7;
            }
            double k = w / 625;
            double top = 210 * k;
            string c = Tools.ColorScheme;
            if (Tools.isRenlevex)
            {
                c = Tools.ColorRenlevexScheme;
                if (c == "") c = "d_";
            }
            Image up = Utils.AddImage(al, "up", c + "start_pic3.png", 1);
            Image title = Utils.AddImage(al, "title", c + "start_pic2.png", 1);
            Image title9 = Utils.AddImage(al, "title9", c + "start_pic4.png", 1);
            AbsoluteLayout.SetLayoutBounds(title, new Rectangle(Tools.Width / 2 - 214 * k, top - 191 * k, 400 * k, 150 * k));
            AbsoluteLayout.SetLayoutBounds(up, new Rectangle(Tools.Width / 2 - 194 * k, top - 187 * k, 160 * k, 160 * k));
            AbsoluteLayout.SetLayoutBounds(title9, new Rectangle(Tools.Width / 2 - 157 * k, top - 150 * k, 85 * k, 85 * k));
            LPLabel lLabel = new LPLabel();
            lLabel.TextColor = Color.FromHex(Tools.ColorText);
            lLabel.FontSize = Tools.FontSmall;
            lLabel.Text = "Не удалось установить соединение с интернетом";
            lLabel.HorizontalTextAlignment = TextAlignment.Center;
            Size s = PlatformApp.StringSize(lLabel.Text, "", lLabel.FontSize, Tools.Width - 40);
            // Centres the measured message block plus 50 units for the button in the height left
            // below the logo.
            top = (Tools.Height - top - s.Height - 50) / 2;

            AbsoluteLayout.SetLayoutBounds(lLabel, new Rectangle(20, top, Tools.Width - 40, s.Height));
            al.Children.Add(lLabel);

            TornevioButton lbtn = new TornevioButton(TornevioButtonType.Blue, "Повторить", 150, (object o, EventArgs e) =>
            {
                View v = Utils.FindByClassName(main, "ALM4");
                v.TranslateTo(Tools.Width, 0, 250);
                gWeb.Source = gAuthorizeUri;
            });
            AbsoluteLayout.SetLayoutBounds(lbtn, new Rectangle((Tools.Width - lbtn.WidthRequest) / 2, top + s.Height + 10, lbtn.WidthRequest, lbtn.HeightRequest));
            al.Children.Add(lbtn);
        }

        /// <summary>
        /// Slides the offline screen over everything. It is called after a web navigation fails or
        /// times out.
        /// </summary>
        void LockScreen()
        {
            View v = Utils.FindByClassName(main, "ALM4");
            v.TranslateTo(0, 0, 250);
        }

        /// <summary>
        /// Web login state: the WebView, the full authorize URL built once in InitWebPage, and the
        /// random state value expected back on the redirect.
        /// </summary>
        WebView gWeb;
        string gAuthorizeUri;
        string gAuthState;

        /// <summary>
        /// Fills a buffer from the platform's cryptographic random generator and returns it as
        /// lowercase hex without separators, two characters per byte. For example, 16 bytes become
        /// 32 characters.
        /// </summary>
        static string RandomHex(int bytes)
        {
            byte[] buf = new byte[bytes];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buf);
            }
            return BitConverter.ToString(buf).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Runs an OAuth 2.0 implicit flow in a WebView. It builds the authorize URL with a
        /// platform-specific client id, token response type, fixed scope, App.gFinishUrl as
        /// redirect, and fresh random nonce and state. Navigating catches the remind and
        /// registration pages and the final redirect, where it checks state and stores the token.
        /// Navigated shows a header bar outside the auth host and switches to the offline screen on
        /// failure.
        /// </summary>
        void InitWebPage(AbsoluteLayout wwa)
        {

            gAuthorizeUri = Tools.ServerUrl("https://auth.shopco.example/connect/authorize?");
            Dictionary<string, string> dic = new Dictionary<string, string>();
            if (Tools.isIOS || Tools.isHuawei)
            {
                dic.Add("client_id", "YOUR_IOS_CLIENT_ID");
            }
            else
            {
                dic.Add("client_id", "YOUR_ANDROID_CLIENT_ID");
            }
            // With response_type token the access token comes back in the redirect URL itself, so
            // no code exchange follows.
            dic.Add("response_type", "token");
            dic.Add("scope", "read+write");
            dic.Add("redirect_uri", App.gFinishUrl);
            // The state value is kept for the redirect check. The nonce is sent but not compared
            // anywhere on this page.
            gAuthState = RandomHex(16);
            dic.Add("nonce", RandomHex(16));
            dic.Add("state", gAuthState);
            bool f = true;
            // Joins the parameters with "&" in insertion order. Scope is left unencoded: query
            // decoding reads the plus sign as a space, which separates the two scopes, whereas
            // encoding would send it as %2B.
            foreach (var s in dic)
            {
                if (f == false) gAuthorizeUri += "&";
                if (s.Key == "scope")
                {
                    gAuthorizeUri += s.Key + "=" + s.Value;
                }
                else
                {
                    gAuthorizeUri += s.Key + "=" + Utils.EncodeUrl(s.Value);
                }
                f = false;
            }
            wwa.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            Tools.ToLogString("CheckAuthorize URL=" + gAuthorizeUri);
            Tools.ToLogString("CheckAuthorize wwa=ok");
            double w = Tools.Width * 0.9;
            if (Tools.isPad)
            {
                w = Tools.Width * 0.7;
            }
            double k = w / 625;
            double top = 210 * k;
            if(Tools.isIOS)
            {
                top += 20;
            }
            string c = Tools.ColorScheme;
            if (Tools.isRenlevex)
            {
                c = Tools.ColorRenlevexScheme;
                if(c=="") c = "d_";
            }
            wwa.BackgroundColor = Color.FromHex(Tools.ColorBackground);
            // dt shifts the logo group so the 150·k-tall title image is centred vertically. Its
            // unshifted top is top−191·k, so its centre lands at Height/2.
            double dt = Tools.Height / 2 - (top - 191 * k) - 150 * k / 2;
            Image up = Utils.AddImage(wwa, "up", c + "start_pic3.png", 1);
            Image title = Utils.AddImage(wwa, "title", c + "start_pic2.png", 1);
            Image title9 = Utils.AddImage(wwa, "title9", c + "start_pic4.png", 1);
            AbsoluteLayout.SetLayoutBounds(title, new Rectangle(Tools.Width / 2 - 214 * k, top - 191 * k + dt, 400 * k, 150 * k));
            AbsoluteLayout.SetLayoutBounds(up, new Rectangle(Tools.Width / 2 - 194 * k, top - 187 * k + dt, 160 * k, 160 * k));
            AbsoluteLayout.SetLayoutBounds(title9, new Rectangle(Tools.Width / 2 - 157 * k, top - 150 * k + dt, 85 * k, 85 * k));
            AbsoluteLayout.SetLayoutBounds(wwa, new Rectangle(0, 0, Tools.Width * 2, Tools.Height));

            gWeb = new WebView();
            gWeb.ClassId = "AuthWebWW";
            gWeb.BackgroundColor = Color.FromHex(App.StartColor);
            gWeb.Navigated += (object sender, WebNavigatedEventArgs e) =>
            {
                Tools.Waiting(this, false);
                Tools.ToLogString("CheckAuthorize Navigated res=" + e.Result.ToString());
                AbsoluteLayout wwah = (AbsoluteLayout)Utils.FindByClassName(wwa, "AuthWebHeader");

                string url = "";
                if(e.Url!=null)
                {
                    url = e.Url;
                }
                // Compares the first 27 characters, the length of the host prefix literal. Shorter
                // URLs also count as off-host.
                int len = 27;
                if (len > url.Length) len = url.Length;

                if (len != 27 || url.Substring(0, len) != "https://auth.shopco.example")
                {
                    if (wwah==null)
                    {
                        // Built only once. Tapping its back arrow reloads the authorize URL, and
                        // the web view is moved down below the header.
                        wwah = new AbsoluteLayout();
                        wwah.ClassId = "AuthWebHeader";
                        wwah.BackgroundColor = Color.FromHex(Tools.ColorBackground);
                        TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                        tapGestureRecognizer.Tapped += (se, e2) =>
                        {
                            gWeb.Source = gAuthorizeUri;
                            Tools.Waiting(this, true);
                        };
                        Image imh2 = new Image();
                        imh2.GestureRecognizers.Add(tapGestureRecognizer);
                        imh2.Source = Tools.ColorFix + "cap_back.png";
                        AbsoluteLayout.SetLayoutBounds(imh2, new Rectangle(10, 0, 40, 40));
                        wwah.Children.Add(imh2);
                        LPLabel lh2 = new LPLabel();
                        lh2.Text = "Авторизация";
                        lh2.TextColor = Color.FromHex(Tools.ColorCaption);
                        lh2.FontSize = Tools.FontMedium;
                        lh2.VerticalTextAlignment = TextAlignment.Center;
                        lh2.HorizontalTextAlignment = TextAlignment.Center;
                        AbsoluteLayout.SetLayoutBounds(lh2, new Rectangle(50, 0, Tools.Width - 100, 40));
                        wwah.Children.Add(lh2);
                        Tools.ToLogString("CheckAuthorize wwa=ok finish");
                        AbsoluteLayout.SetLayoutBounds(gWeb, new Rectangle(0, Tools.TopGrid, Tools.Width, Tools.Height - Tools.TopGrid));
                        AbsoluteLayout.SetLayoutBounds(wwah, new Rectangle(0, Tools.TopWindow, Tools.Width, Tools.TopGrid - Tools.TopWindow));
                        wwa.Children.Add(wwah);
                    }
                }
                else
                {
                    // On the auth host the header is removed and the web view takes the whole
                    // screen.
                    if (wwah!=null)
                    {
                        wwa.Children.Remove(wwah);
                        AbsoluteLayout.SetLayoutBounds(gWeb, new Rectangle(0, 0, Tools.Width, Tools.Height));
                    }
                }

                // Timeout or failure with a non-empty URL switches to the offline screen after 200
                // ms, and the finish log line is skipped.
                if (e.Result == WebNavigationResult.Timeout || e.Result == WebNavigationResult.Failure)
                {
                 if(e.Url!="")
                    {
                        Tools.ToLogString("CheckAuthorize Navigated StartBlockScreen");
                        Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
                        {
                            LockScreen();
                            return false;
                        });
                        return;
                    }
                }
                Tools.ToLogString("CheckAuthorize Navigated Finish");
            };
            gWeb.Navigating += async (object s1, WebNavigatingEventArgs e1) =>
            {
                Tools.ToLogString("AuthNavigating >" + e1.Url?.Split('#', '?')[0]);
                if(UrlIs(e1.Url, App.gFinishUrl+"/Profile/Remind"))
                {
                    Tools.ToLogString("AuthNavigating Remind detected");
                    e1.Cancel = true;
                    Tools.MessageDialog(MessageDialogType.Warning, "Восстановление пароля", "Восстановить пароль Вы можете на нашем сайте.", "Не сейчас", "Перейти", (bool b) =>
                    {
                        if (b)
                        {
                            PlatformApp.OpenUrl("https://www.shopco.example/Profile/Remind.aspx");
                        }
                    });
                    return;
                }

                if (e1.Url.Contains("/Profile/Registration"))
                {
                    Tools.ToLogString("AuthNavigating Registration detected");
                    e1.Cancel = true;
                    RegisterPopup(() => { });
                    return;
                }
                if(UrlIs(e1.Url, App.gFinishUrl))
                {
                    Tools.ToLogString("AuthNavigating OK");

                    e1.Cancel = true;

                    Tools.Waiting(this, false);

                    IdentityModel.Client.AuthorizeResponse r1 = null;
                    try
                    {
                        // Parses the redirect URL with IdentityModel's AuthorizeResponse. A
                        // missing state, a different state, or a parse exception shows a numbered
                        // error and reloads the authorize page after 500 ms.
                        r1 = new IdentityModel.Client.AuthorizeResponse(e1.Url);
                        if (string.IsNullOrEmpty(gAuthState) || r1.Values["state"] != gAuthState)
                        {
                            Tools.MessageDialog(MessageDialogType.Warning, "Авторизация", "Не удалось авторизоваться (1)", "OK", "", null);
                            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                            {
                                gWeb.Source = gAuthorizeUri;
                                return false;
                            });
                            return;
                        }
                    }
                    catch
                    {
                        Tools.MessageDialog(MessageDialogType.Warning, "Авторизация", "Не удалось авторизоваться (3)", "OK", "", null);

                        Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                        {
                            gWeb.Source = gAuthorizeUri;
                            return false;
                        });
                        return;
                    }

                    // When both tokens are present the access token wins, because it is checked
                    // second.
                    string decodedTokens = "";
                    if (!string.IsNullOrWhiteSpace(r1.IdentityToken))
                    {
                        decodedTokens = r1.IdentityToken;
                    }

                    if (!string.IsNullOrWhiteSpace(r1.AccessToken))
                    {
                        decodedTokens = r1.AccessToken;
                    }
                    Tools.ToLogString("AuthNavigating token received=" + (decodedTokens != "").ToString());

                    // The token is kept in App and in the persisted "token" property before the
                    // page closes, and App.UpdateMainMenu is set to 2.
                    if (decodedTokens != "")
                    {
                        Utils.LastHttpStatus = 0;
                        App.isAuth = true;
                        App.Maintoken = decodedTokens;
                        App.Current.Properties["token"] = decodedTokens;
                        await Application.Current.SavePropertiesAsync();
                        App.UpdateMainMenu = 2;
                    }

                    // Closes after 200 ms and runs gAfter even when no token was found, bumping
                    // gTimerGen first.
                    Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
                    {
                        Tools.Waiting(this, false);
                        if (gAfter != null)
                        {
                            gAfter();
                        }
                        gTimerGen++;
                        Navigation.PopModalAsync();
                        return false;
                    });
                }
                Tools.ToLogString("AuthNavigating Finish");
            };
            // While the button is created the Renlevex theme is switched to light, and it is
            // switched back to dark afterwards if dark was active, so the button gets the
            // light-theme look.
            bool ldt = Tools.ColorThemeDark;
            if(ldt)
            {
                TornevioTools.RenlevexTheme(false);
            }
            // Returns to phone login: slides the web panel away, puts the phone panel back in
            // place, and reloads the authorize URL so the next visit starts fresh.
            TornevioButton lbtn = new TornevioButton(TornevioButtonType.Dot, "Вход по телефону", Tools.Width - 20, (object o, EventArgs e) =>
            {
                View v = Utils.FindByClassName(main, "ALM1");
                wwa.TranslateTo(Tools.Width, 0, 250);
                v.TranslationX = 0;
                gWeb.Source = gAuthorizeUri;
            });
            if (ldt)
            {
                TornevioTools.RenlevexTheme(true);
            }
            AbsoluteLayout.SetLayoutBounds(lbtn, new Rectangle(10, Tools.Height - 10 - lbtn.HeightRequest, lbtn.WidthRequest, lbtn.HeightRequest));
            wwa.Children.Add(lbtn);
            // The web view stops above the bottom button with a 20-unit margin.
            AbsoluteLayout.SetLayoutBounds(gWeb, new Rectangle(0, 0, Tools.Width, Tools.Height-20 - lbtn.HeightRequest));
            wwa.Children.Add(gWeb);
            Tools.ToLogString("CheckAuthorize Waiting");
            gWeb.Source = gAuthorizeUri;
            Tools.ToLogString("CheckAuthorize ww3 finish");
        }

        /// <summary>
        /// Case-insensitive prefix test. A URL shorter than the target is false. Example: a URL
        /// ending in "/PROFILE/REMIND?x=1" matches the target ending in "/Profile/Remind" when the
        /// starts are equal.
        /// </summary>
        static bool UrlIs(string url, string turl)
        {
            if (url.Length >= turl.Length && url.ToLower().Substring(0, turl.Length) == turl.ToLower())
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Shows the PIN gate for modes 1 to 3. On resume within 30 s of the last unlock it
        /// refreshes SleepTime and closes at once. Otherwise it may schedule the biometric prompt.
        /// The first call builds the keypad. A resume slides the keypad and logo back into place,
        /// and a first appearance in mode 3 starts collapsed through Sleap.
        /// </summary>
        public void AppearAfterSpeep(bool resume)
        {
            if (gFlag == 4 || gFlag == 5) return;

            if (Tools.Width == 0)
            {
                Tools.InitSystem(this);
            }
            if (resume && Application.Current.Properties.ContainsKey("SleepTime"))
            {
                DateTime dt = (DateTime)Application.Current.Properties["SleepTime"];
                if ((DateTime.Now - dt).TotalSeconds <= 30)
                {
                    App.Current.Properties["SleepTime"] = DateTime.Now;
                    Application.Current.SavePropertiesAsync();
                    // Only mode 2 closes with an animation here.
                    Navigation.PopModalAsync(gFlag == 2);
                    return;
                }
                if (touch != null && touch.IsVisible && !touchshown)
                {
                    touchshown = true;
                    Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
                    {
                        App.TouchIdAsk(new EventHandler(TouchOk));
                        return false;
                    });
                }
            }

            if (!init)
            {
                App.UpdateColorScheme();
                main.BackgroundColor = Color.FromHex(ColorBackground);
                init = true;
                #region pass
                double w = Tools.Width * 0.9;
                if ((double)Tools.Width / Tools.Height > 0.66)
                {
                    w = Tools.Width * 0.7;
                }
                double k = w / 625;
                double ipsize = Tools.Width * 0.7 / 6;
                double top = (Tools.Height - (135 * k + ipsize * 10 + 20)) / 2;
                string c = Tools.ColorScheme;
                if (Tools.isRenlevex)
                {
                    c = Tools.ColorRenlevexScheme;
                    if (c == "") c = "d_";
                }
                Image up = Utils.AddImage(main, "up", c + "start_pic3.png", 1);
                Image title = Utils.AddImage(main, "title", c + "start_pic2.png", 1);
                Image title9 = Utils.AddImage(main, "title9", c + "start_pic4.png", 1);
                AbsoluteLayout.SetLayoutBounds(title, new Rectangle(Tools.Width / 2 - 214 * k, top, 400 * k, 150 * k));
                AbsoluteLayout.SetLayoutBounds(up, new Rectangle(Tools.Width / 2 - 194 * k, top + 5 * k, 160 * k, 160 * k));
                AbsoluteLayout.SetLayoutBounds(title9, new Rectangle(Tools.Width / 2 - 157 * k, top + 41 * k, 85 * k, 85 * k));

                // Keys sit on a 3-column grid: x is the column 1 to 3 and y the row, with 1 to 3
                // for digits and 4 for touch, 0 and cancel. A key's centre is dx + ipsize·(2x−1)
                // across and dy + 135·k + 2y·ipsize down. Example at width 360: ipsize=42 and
                // dx=54, so the column centres are 96, 180 and 264, symmetric about 180.
                int x = 0;
                int y = 1;
                double dx = Tools.Width * 0.15;
                double dy = ipsize / 2 + 20;
                double m = ipsize * 1.6;
                main2 = new AbsoluteLayout();
                main.Children.Add(main2);
                // Letter groups shown under keys 1 to 9, indexed by i−1, so key 1 gets the empty
                // entry.
                List<string> sm = new List<string>();
                sm.Add("");
                sm.Add("АБВГ");
                sm.Add("ДЕЖЗ");
                sm.Add("ИЙКЛ");
                sm.Add("МНОП");
                sm.Add("РСТУ");
                sm.Add("ФХЦЧ");
                sm.Add("ШЩЪЫ");
                sm.Add("ЬЭЮЯ");
                for (int i = 1; i <= 9; i++)
                {
                    x++;
                    if (x > 3) { x = 1; y++; }
                    // The first five passes also place the five dots, each ipsize/4 wide and
                    // ipsize/2 apart. The row spans 9·ipsize/4 and is centred.
                    if (i <= 5)
                    {
                        AbsoluteLayout.SetLayoutBounds(Utils.AddImage(main2, "sig" + i.ToString(), ColorFix + "pass_empty.png", 1),
                            new Rectangle((Tools.Width - ipsize / 4 * 9) / 2 + (i - 1) * (ipsize / 2), 135 * k + ipsize - ipsize / 8, ipsize / 4, ipsize / 4));
                    }
                    Image im = Utils.AddImage(main2, "img" + i.ToString(), ColorFix + "pass_btn.png", 1);
                    im.Opacity = 0.6;
                    AbsoluteLayout.SetLayoutBounds(im,
                        new Rectangle(dx + ipsize * (x * 2 - 1) - m / 2, dy + 135 * k + ipsize * (y * 2) - m / 2, m, m));
                    LPLabel l1 = Utils.AddLabel(main2, "la1" + i.ToString(), ColorCaption, Tools.FontLarge * 1.3, FontAttributes.None);
                    l1.Text = i.ToString();
                    l1.VerticalTextAlignment = TextAlignment.End;
                    l1.HorizontalTextAlignment = TextAlignment.Center;
                    AbsoluteLayout.SetLayoutBounds(l1,
                        new Rectangle(dx + ipsize * (x * 2 - 1) - m / 2, dy + 135 * k + ipsize * (y * 2) - m / 2, m, m / 5 * 3));
                    LPLabel l2 = Utils.AddLabel(main2, "la2" + i.ToString(), ColorCaption, Tools.FontSmall2, FontAttributes.None);
                    l2.Text = sm[i - 1];
                    l2.VerticalTextAlignment = TextAlignment.Start;
                    l2.HorizontalTextAlignment = TextAlignment.Center;
                    AbsoluteLayout.SetLayoutBounds(l2,
                        new Rectangle(dx + ipsize * (x * 2 - 1) - m / 2, dy + 135 * k + ipsize * (y * 2) - m / 2 + m / 5 * 3, m, m / 5 * 2));

                    // A transparent button on top of each key catches the tap, and its ClassId
                    // carries the digit.
                    Button btn = new Button();
                    btn.ClassId = "btn" + i.ToString();
                    btn.BackgroundColor = Color.Transparent;
                    btn.FontSize = Tools.FontLarge * 1.2;
                    btn.Clicked += OnButtonClick;
                    AbsoluteLayout.SetLayoutBounds(btn,
                        new Rectangle(dx + ipsize * (x * 2 - 1) - m / 2, dy + 135 * k + ipsize * (y * 2) - m / 2, m, m));
                    main2.Children.Add(btn);
                }

                label = new LPLabel();
                label.Text = "Введите пароль";
                label.HorizontalTextAlignment = TextAlignment.Center;
                label.VerticalTextAlignment = TextAlignment.Center;
                label.FontSize = Tools.FontMedium;
                label.TextColor = Color.FromHex(ColorCaption);
                // The status label fills the gap from just below the dots to the top edge of the
                // first key row.
                AbsoluteLayout.SetLayoutBounds(label, new Rectangle(0, 135 * k + ipsize + (ipsize / 8), Tools.Width,
                    dy + 135 * k + ipsize * 2 - ipsize * 1.4 / 2 - (135 * k + ipsize + ipsize / 8)));
                main2.Children.Add(label);

                // The touch image is not a button, so a tap recognizer routes it to OnButtonClick,
                // which reads the image's ClassId "touch".
                TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += OnButtonClick;

                x = 1; y = 4;

                // A value of 2 from App.isTouchId selects the face icon. Any value above 0 makes
                // the icon visible in modes 1 and 3.
                if (App.isTouchId() == 2)
                {
                    touch = Utils.AddImage(main2, "touch", ColorFix + "pass_face.png", 1);
                }
                else
                {
                    touch = Utils.AddImage(main2, "touch", ColorFix + "pass_touch.png", 1);
                }
                if (gFlag == 1 || gFlag == 3)
                {
                    touch.IsVisible = App.isTouchId()>0;
                }
                else
                {
                    touch.IsVisible = false;
                }

                AbsoluteLayout.SetLayoutBounds(touch,
                    new Rectangle(dx + ipsize * (x * 2 - 1) - m / 2, dy + 135 * k + ipsize * (y * 2) - m / 2, m, m));
                touch.GestureRecognizers.Add(tapGestureRecognizer);


                x = 3; y = 4;
                Button btn1 = new Button();
                btn1.ClassId = "cancel";
                btn1.FontSize = Tools.FontSmall;
                btn1.TextColor = Color.FromHex(ColorCaption);
                btn1.BackgroundColor = Color.Transparent;
                btn1.Text = "Отменить";
                btn1.Clicked += OnButtonClick;
                main2.Children.Add(btn1);
                AbsoluteLayout.SetLayoutBounds(btn1,
                    new Rectangle(dx + ipsize * (x * 2 - 1) - ipsize * 3 / 2, dy + 135 * k + ipsize * (y * 2) - m / 2, ipsize * 3, m));

                x = 2; y = 4;
                Image im1 = Utils.AddImage(main2, "img0", ColorFix + "pass_btn.png", 1);
                im1.Opacity = 0.6;
                Button btn2 = new Button();
                btn2.ClassId = "btn0";
                btn2.Text = "0";
                btn2.FontSize = Tools.FontLarge * 1.2;
                btn2.TextColor = Color.FromHex(ColorCaption);
                btn2.BackgroundColor = Color.Transparent;
                btn2.Clicked += OnButtonClick;
                main2.Children.Add(btn2);
                AbsoluteLayout.SetLayoutBounds(im1,
                    new Rectangle(dx + ipsize * (x * 2 - 1) - m / 2, dy + 135 * k + ipsize * (y * 2) - m / 2, m, m));
                AbsoluteLayout.SetLayoutBounds(btn2,
                    new Rectangle(dx + ipsize * (x * 2 - 1) - m / 2, dy + 135 * k + ipsize * (y * 2) - m / 2, m, m));
                // The keypad container starts at the same top as the logo group and is tall enough
                // to include the fourth row.
                AbsoluteLayout.SetLayoutBounds(main2, 
                    new Rectangle(0, (Tools.Height - (135 * k + ipsize * 10 + 20)) / 2, Tools.Width, dy + 135 * k + ipsize * (y * 2) + m));


                // On first build only mode 1 raises the biometric prompt by itself, one second
                // later.
                if (touch!=null && touch.IsVisible && gFlag==1)
                {
                    touchshown = true;
                    Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
                    {
                        App.TouchIdAsk(new EventHandler(TouchOk));
                        return false;
                    });
                }
                #endregion

            }
            // Reverses Sleap: the keypad and logo animate back to zero offset, and the offsets are
            // set to zero again after 400 ms.
            if (resume)
            {
                main2.TranslateTo(0, 0, 400, Easing.CubicInOut);
                View up = Utils.FindByClassName(main, "up");
                View title = Utils.FindByClassName(main, "title");
                View title9 = Utils.FindByClassName(main, "title9");
                up.TranslateTo(0, 0, 400, Easing.CubicInOut);
                title.TranslateTo(0, 0, 400, Easing.CubicInOut);
                title9.TranslateTo(0, 0, 400, Easing.CubicInOut);
                Device.StartTimer(TimeSpan.FromMilliseconds(400), () =>
                {
                    main2.TranslationY = 0;
                    up.TranslationY = 0;
                    title.TranslationY = 0;
                    title9.TranslationY = 0;
                    return false;
                });
                return;
            }
            // Mode 3 starts collapsed, with the logo centred and the keypad hidden, until a resume
            // shows the keypad.
            if(gFlag==3)
            {
                Sleap();
            }
        }

        /// <summary>
        /// Waits 200 ms, then builds the UI for the current mode: the PIN gate for modes 1 to 3,
        /// and the login layout once for mode 4. A last HTTP status of 402 jumps straight to the
        /// web login.
        /// </summary>
        protected override void OnAppearing()
        {
            base.IsEnabled = true;
            PlatformApp.StatusBarStyle(ColorStatusBar);
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                if (gFlag == 1 || gFlag == 2 || gFlag == 3)
                {
                    AppearAfterSpeep(false);
                }
                if(gFlag==4)
                {
                    if(!init)
                    {
                        Login();
                    }
                    init = true;
                    if(Utils.LastHttpStatus==402)
                    {
                        Login2();
                    }
                }
                return false;
            });
        }
        /// <summary>
        /// Resolves a place name to an id and writes it into dic. Flag 1 matches the country name
        /// exactly in App.CountryList, 2 matches the region in ds, and 3 matches the city in ds
        /// ignoring case, reading the "CityId" field. With no match the id key is set to null and
        /// null is returned.
        /// </summary>
        string NewAddressCorrect(int flag, List<Dictionary<string,object>> ds, ref Dictionary<string, object> dic)
        {
            string res = null;
            if(flag==1)
            {
                string ss = Tools.DicValueString(dic, "country");
                foreach (var l in App.CountryList)
                {
                    if (l["Name"].ToString() == ss)
                    {
                        res = l["Id"].ToString();
                        break;
                    }
                }
                dic["countryid"]=res;
            }
            if (flag == 2)
            {
                string ss = Tools.DicValueString(dic, "region");
                foreach (var l in ds)
                {
                    if (l["Name"].ToString() == ss)
                    {
                        res = l["Id"].ToString();
                        break;
                    }
                }
                dic["regionid"] = res;

            }
            if (flag == 3)
            {
                string ss = Tools.DicValueString(dic, "city").ToLower();
                foreach (var l in ds)
                {
                    if (l["Name"].ToString().ToLower() == ss)
                    {
                        res = l["CityId"].ToString();
                        break;
                    }
                }
                dic["cityid"] = res;
            }
            return res;
        }

        /// <summary>
        /// Loads the country list once into App.CountryList, then looks up the current location,
        /// then opens the form. fin runs only after a successful registration.
        /// </summary>
        void RegisterPopup(Action fin)
        {
            if(App.CountryList==null)
            {
                Utils.GetUrlContent(Tools.urlroot2 + "Registration/Countries", (string st3) =>
                {
                    App.CountryList = Utils.DatasetFromString(st3, "", "");
                    RegisterPopupLocation((Dictionary<string, object> d) => RegisterPopupEx(d,fin));
                }, Error, App.Maintoken);
            }
            else
            {
                RegisterPopupLocation((Dictionary<string, object> d) => RegisterPopupEx(d, fin));
            }
        }
        /// <summary>
        /// With coordinates known, reverse-geocodes them through App.MapAddress and passes the
        /// first result's non-empty country, region and city on to fin. With no coordinates or no
        /// results it passes null. On a lookup error, Error is shown and fin is not called.
        /// </summary>
        void RegisterPopupLocation(Action<Dictionary<string, object>> fin)
        {

            if(Tools.gLatitude!=null && Tools.gLongitude!=null)
            {
                Tools.Waiting(this, true);
                App.MapAddress(Tools.gLongitude, Tools.gLatitude, (string st) =>
                {
                    Tools.Waiting(this, false);
                    var dd = Utils.DatasetFromString(st, "", "");
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    if(dd.Count>0)
                    {
                        if (Tools.DicValueString(dd[0], "country") != "") d["country"] = Tools.DicValueString(dd[0], "country");
                        if (Tools.DicValueString(dd[0], "region") != "") d["region"] = Tools.DicValueString(dd[0], "region");
                        if (Tools.DicValueString(dd[0], "city") != "") d["city"] = Tools.DicValueString(dd[0], "city");
                        // For this one city, the region is set to a fixed name whatever the
                        // geocoder returned.
                        if(Tools.DicValueString(d, "country")!="" && Tools.DicValueString(d, "city")== "Москва")
                        {
                            d["region"] = "Москва и область";
                        }
                        fin(d);
                    }
                    else
                    {
                        fin(null);
                    }

                }, Error);
            }
            else fin(null);
        }
        
        /// <summary>
        /// Opens the registration questionnaire unless one is already open. Address fields form a
        /// chain: CountryOk loads regions, RegionOk loads cities, CityOk fills the city. Each step
        /// resolves a missing id from the name first. Submit checks the fields in a fixed order and
        /// posts them to Registration/Create.
        /// </summary>
        void RegisterPopupEx(Dictionary<string, object> yadic, Action fin)
        {
            if (Tools.TornevioPopupCheck(main, "Register")) return;
            TornevioPopup pop = new TornevioPopup("Register", main, "Анкета пользователя", Tools.ColorRenlevexFrame, true, true, false);
            pop.MainScroll.ChildAdd(new TornevioCell("empty", new Dictionary<string, object>()
            {
                {"caption","На указанный телефоны мы вышлем логин и пароль для входа в мобильное приложение и на сайт. А по Email мы будем Вас оповещать об изменении состояния Вашего заказа."},
                {"rightmargin",40 }
            }), 20);

            TornevioEdit e4 = new TornevioEdit(TornevioEditType.Edit, "телефон +7", "", Tools.Width - 40, (int i, string s, TornevioEdit e) =>
            {
                gDic["tel"] = Utils.JustSignes(e.Edit1.Text, "01234567890");
            });
            e4.SetEditMask(TornevioEditMask.Phone);
            e4.Edit1.Placeholder = "(999) 999-99-99";
            e4.SetValue(1, Tools.DicValueString(gDic, "tel"));
            pop.MainScroll.ChildAdd(e4, 20);

            TornevioEdit e5 = new TornevioEdit(TornevioEditType.Edit, "EMail", "", Tools.Width - 40, (int i, string s, TornevioEdit e) =>
            {
                gDic["email"] = e.Edit1.Text;
            });
            e5.SetValue(1, Tools.DicValueString(gDic, "email"));
            pop.MainScroll.ChildAdd(e5, 20);

            pop.MainScroll.ChildAddSpace(20);
            pop.MainScroll.ChildAdd(new TornevioCell("empty", new Dictionary<string, object>()
            {
                {"caption","Эти данные необходимы для Вашей идентификации в случае возврата товара."},
                {"rightmargin",40 }
            }), 20);

            pop.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Edit, "фамилия", Tools.DicValueString(gDic, "fio1"), Tools.Width - 40, (int i, string s, TornevioEdit e) =>
            {
                gDic["fio1"] = e.Edit1.Text;
            }), 20);

            pop.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Edit, "имя", Tools.DicValueString(gDic, "fio2"), Tools.Width - 40, (int i, string s, TornevioEdit e) =>
            {
                gDic["fio2"] = e.Edit1.Text;
            }), 20);

            pop.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Edit, "отчество", Tools.DicValueString(gDic, "fio3"), Tools.Width - 40, (int i, string s, TornevioEdit e) =>
            {
                gDic["fio3"] = e.Edit1.Text;
            }), 20);
            pop.MainScroll.ChildAddSpace(20);

            TornevioEdit countryE = null;
            TornevioEdit regE = null;
            TornevioEdit cityE = null;
            List<Dictionary<string, object>> gCityList = null;
            List<Dictionary<string, object>> gRegionList = null;

            // A null argument reuses the city list already loaded. The city id is derived from the
            // name only when none is set yet.
            Action<string> CityOk = new Action<string>((string st) =>
            {
                if (st != null) gCityList = Utils.DatasetFromString(st);
                if (Tools.DicValueString(gDic, "cityid") == "")
                {
                    NewAddressCorrect(3, gCityList, ref gDic);
                }
                cityE.Edit1.Text = Tools.DicValueString(gDic, "city");
            });

            // A null argument reuses the region list. The cities for the region are fetched only
            // once a region id is known.
            Action<string> RegionOk = new Action<string>((string st) =>
            {
                if (st != null) gRegionList = Utils.DatasetFromString(st);
                string regionid = Tools.DicValueString(gDic, "regionid");
                if (regionid=="")
                {
                    regionid = NewAddressCorrect(2, gRegionList, ref gDic);
                }
                regE.Edit1.Text = Tools.DicValueString(gDic, "region");
                if (regionid != null && regionid != "")
                {
                    Utils.GetUrlContent(Tools.urlroot2 + "Registration/Cities/" + regionid, CityOk, Error, App.Maintoken);
                }
            });
            // The argument is ignored. The country id is resolved from the name if needed, and
            // then the regions for that country are fetched.
            Action<string> CountryOk = new Action<string>((string st) =>
            {
            string countryid = Tools.DicValueString(gDic, "countryid");
            if (countryid == "")
            {
                countryid = NewAddressCorrect(1, null, ref gDic);
            }
            countryE.Edit1.Text = Tools.DicValueString(gDic, "country");
                if (countryid != null && countryid != "")
                {
                    Utils.GetUrlContent(Tools.urlroot2 + "Registration/Regions/" + countryid, RegionOk, Error, App.Maintoken);
                }
            });
            
            // Focusing the field opens a picker 500 ms later, after the keyboard is hidden.
            // Picking a country clears region and city with their ids and lists, then restarts the
            // chain.
            countryE = new TornevioEdit(TornevioEditType.Edit, "страна", "", Tools.Width - 40, (int i, string s, TornevioEdit e) =>
            {
                if (s == "Focused")
                {
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        PlatformApp.HideKeyboard();
                        TornevioTools.TornevioPopupList(this, "Страна", App.CountryList, "Id", "Name", Tools.DicValueString(gDic, "CountryId"), (Dictionary<string, object> di) =>
                        {
                            gDic["country"] = Tools.DicValueString(di, "Name");
                            gDic["countryid"] = Tools.DicValueString(di, "Id");
                            gDic["region"] = "";
                            gDic["regionid"] = "";
                            regE.Edit1.Text = "";
                            cityE.Edit1.Text = "";
                            gRegionList = null;
                            gCityList = null;
                            gDic["city"] = "";
                            gDic["cityid"] = "";
                            CountryOk(null);
                        });
                        return false;
                        });
                }
            });
            regE = new TornevioEdit(TornevioEditType.Edit, "регион", "", Tools.Width - 40, (int i, string s, TornevioEdit e) =>
            {
                if (s == "Focused")
                {
                    // The region and city pickers do nothing until their list has been loaded by
                    // the chain.
                    if (gRegionList == null) return;
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        PlatformApp.HideKeyboard();
                        TornevioTools.TornevioPopupList(this, "Регион", gRegionList, "Id", "Name", Tools.DicValueString(gDic, "RegionId"), (Dictionary<string, object> di) =>
                        {
                            gDic["region"] = Tools.DicValueString(di, "Name");
                            gDic["regionid"] = Tools.DicValueString(di, "Id");
                            gDic["city"] = "";
                            gDic["cityid"] = "";
                            cityE.Edit1.Text = "";
                            RegionOk(null);
                        });
                        return false;
                    });
                }
            });
            cityE = new TornevioEdit(TornevioEditType.Edit, "город", "", Tools.Width - 40, (int i, string s, TornevioEdit e) =>
            {
                if (s == "Focused")
                {
                    if (gCityList == null) return;
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        PlatformApp.HideKeyboard();
                        TornevioTools.TornevioPopupList(this, "Город", gCityList, "Id", "Name", Tools.DicValueString(gDic, "CityId"), (Dictionary<string, object> di) =>
                        {
                            gDic["city"] = Tools.DicValueString(di, "Name");
                            gDic["cityid"] = Tools.DicValueString(di, "Id");
                            CityOk(null);
                        });
                        return false;
                    });
                }
            });
            pop.MainScroll.ChildAdd(new TornevioCell("empty", new Dictionary<string, object>()
            {
                {"caption","Чтобы предложить Вам самые оптимальные цены укажите город Вашего проживания и ближайший к Вам офис."},
                {"rightmargin",40 }
            }), 20);
            pop.MainScroll.ChildAdd(countryE, 20);
            pop.MainScroll.ChildAdd(regE, 20);
            pop.MainScroll.ChildAdd(cityE, 20);
            TornevioEdit officeE = new TornevioEdit(TornevioEditType.Edit, "офис", Tools.DicValueString(gDic, "office"), Tools.Width - 40, (int i, string s, TornevioEdit e) =>
            {
                // Choosing an office first needs map permission. The chosen office's caption and
                // id are stored and shown.
                if (s == "Focused")
                {
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        PlatformApp.HideKeyboard();
                        PlatformApp.MapPermission((bool result) =>
                        {
                            if (result == true)
                            {
                                TornevioTools.ChangeOfficeCard(3, this, null, (Dictionary<string, object> d) =>
                                {
                                    gDic["office"] = Tools.DicValueString(d, "Caption");
                                    gDic["officeid"] = Tools.DicValueString(d, "Id");
                                    e.Edit1.Text = Tools.DicValueString(d, "Caption");
                                });
                            }
                            else Tools.MessageDialog(MessageDialogType.Warning, "Карта", "Не удалось получить разрешение на все права для показа карты. Проверьте разрешения в программе Настройка!", "OK", "", null);
                        });

                        return false;
                    });
                }
            });
            pop.MainScroll.ChildAdd(officeE, 20);
            pop.MainScroll.ChildAddSpace(20);

            pop.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Отправить", Tools.Width - 40, (object o, EventArgs e) =>
             {
                 // Validation stops at the first missing field in the fixed order and shows only
                 // that message.
                 string s3 = "";
                 if (Tools.DicValueString(gDic, "tel")=="") s3 = "Вы не указали телефон";
                 if(s3== "" &&  Tools.DicValueString(gDic, "email") == "") s3 = "Вы не указали адрес электронной почты";
                 if (s3 == "" && Tools.DicValueString(gDic, "fio1") == "") s3 = "Вы не указали фамилию";
                 if (s3 == "" && Tools.DicValueString(gDic, "fio2") == "") s3 = "Вы не указали имя";
                 if (s3 == "" && Tools.DicValueString(gDic, "fio3") == "") s3 = "Вы не указали отчество";
                 if (s3 == "" && Tools.DicValueString(gDic, "countryid") == "") s3 = "Вы не указали страну";
                 if (s3 == "" && Tools.DicValueString(gDic, "regionid") == "") s3 = "Вы не указали регион";
                 if (s3 == "" && Tools.DicValueString(gDic, "cityid") == "") s3 = "Вы не указали город";
                 if (s3 == "" && Tools.DicValueString(gDic, "officeid") == "") s3 = "Вы не указали офис";
                 if(s3!="")
                {
                    Error(s3);
                    return;
                }
                 Dictionary<string, object> d = new Dictionary<string, object>();
                 d["Login"] = Tools.DicValueString(gDic, "email");
                 d["FirstName"] = Tools.DicValueString(gDic, "fio2");
                 d["LastName"] = Tools.DicValueString(gDic, "fio1");
                 d["FamilyName"] = Tools.DicValueString(gDic, "fio3");
                 // The phone is sent as digits only. The email is used both as the login and as
                 // the Email field.
                 d["MobilePhone"] = Utils.JustSignes(Tools.DicValueString(gDic, "tel"), "0123456789");
                 d["CountryId"] = Tools.DicValueString(gDic, "countryid");
                 d["RegionId"] = Tools.DicValueString(gDic, "regionid");
                 d["OfficeId"] = Tools.DicValueString(gDic, "officeid");
                 d["CityId"] = Tools.DicValueString(gDic, "cityid");
                 d["CityName"] = Tools.DicValueString(gDic, "city");
                 d["Email"] = Tools.DicValueString(gDic, "email");
                 string url = Tools.urlroot2 + "Registration/Create";
                 string post = Utils.JsonFromObject(d);
                 Tools.Waiting(this, true);
                 Utils.PostUrlContent(url, (string st2) =>
                    {
                        Tools.Waiting(this, false);
                        PlatformApp.HideKeyboard();
                        Tools.ToEvent("Tornevio_RegOk");
                        // Recording the registration time makes the mode-4 timer resend the code
                        // request after 90 s. Within 1000 minutes a 404 also gets the "try again"
                        // message instead of another registration offer.
                        App.gRegisteredTime = DateTime.Now;
                        Tools.MessageDialog(MessageDialogType.Info, "Настройка профиля", "Настройка учетной записи прошла успешно. На ваш телефон отправлено SMS с именем пользователя и паролем для доступа к сайту. Также отправлено сообщение с кодом авторизации.", "ОК", "", (bool b) =>
                         {
                             // The popup closes and fin runs only after the user dismisses the
                             // success message.
                             pop.Close();
                             fin();
                         });

                    }, (string st3) => {
                        Tools.Waiting(this, false);
                        Tools.ToLogString("RegError "+st3);
                        Tools.MessageDialog(MessageDialogType.Warning, "Настройка профиля", App.Message(st3), "Не сейчас", "Перейти на сайт", (bool b) =>
                         {
                             if (b) PlatformApp.OpenUrl("https://www.shopco.example");
                         });
                    }, post, App.Maintoken);
             }), 20);

            pop.MainScroll.ChildAddSpace(20);
            pop.Show();

            // Values from the location lookup are written into gDic after the popup is shown.
            // CountryOk then resolves the ids from these names and fills the fields through the
            // chain.
            if (yadic != null)
            {
                gDic["country"] = Tools.DicValueString(yadic, "country");
                gDic["region"] = Tools.DicValueString(yadic, "region");
                gDic["city"] = Tools.DicValueString(yadic, "city");
                CountryOk(null);

            }

        }


    }
}
