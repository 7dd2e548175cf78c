/*
 * Sets up shared Tools state, such as the server root, the platform flags and a design flag kept
 * in the application Properties, then picks the first page. A non-empty stored "Passkey" opens a
 * Pass page; otherwise CloseWindow shows the start animation. CloseWindow is the central
 * navigation routine: special root strings replace MainPage outright, and other calls pop the
 * modal or navigation stack, recursing through modals to reach the root. TopMenuInit overlays an
 * icon grid on the page's root AbsoluteLayout, and a tap on an icon stores a section number in
 * PageToStart before closing to root. The other helpers add popups, buttons and pushed pages to
 * that same root layout, and the popups remove themselves from it when done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Common;
using Xamarin.Forms.Internals;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System.IO.Compression;

namespace Brinovo
{
    public partial class App : Application
    {
        /// <summary>
        /// The Tools flags must be set before anything reads them, because the keyboard callback
        /// below checks Tools.isIOS and Tools.isRenlevex.
        /// </summary>
        public App()
        {
            Common.Tools.urlroot2 = Tools.ServerUrl("https://api.parts-shop.example/Mobile/v232/");
            Common.Tools.isAndroid = Xamarin.Forms.Device.RuntimePlatform == "Android";
            Common.Tools.isIOS = Xamarin.Forms.Device.RuntimePlatform == "iOS";

            gWriteToLog = false;

            // gRegisteredTime starts at 1 January 2000, a fixed date well in the past.
            gRegisteredTime = new DateTime(2000, 1, 1);

            Tools.ToLogString("************* App start " + PlatformApp.GetVersion() + " ***********", true);

            MainMenuInit();

            ACenter.Prepare();

            // The design flag persists across launches in Application.Properties. On a first run
            // the key is missing, so true is stored and saved, and FirstNewDesign is raised, only
            // in this branch.
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("RenlevexDesign"))
                Tools.isRenlevex = Tools.ToBoolean(Xamarin.Forms.Application.Current.Properties["RenlevexDesign"].ToString());
            else
            {
                Xamarin.Forms.Application.Current.Properties["RenlevexDesign"] = true;
                Xamarin.Forms.Application.Current.SavePropertiesAsync();
                Tools.isRenlevex = true;
                FirstNewDesign = true;
            }

            // The callback receives b and passes it on as the keyboard state. It acts only on iOS.
            // With isRenlevex the page content itself is the target layout; otherwise the target
            // is the descendant with ClassId "main", and nothing happens if that is not found.
            PlatformApp.InitKeyboardService(
                new Action<bool>((b) =>
                {
                    if (Tools.isIOS)
                    {
                        ContentPage pg = (ContentPage)Tools.CurrentPage();
                        if (pg != null)
                        {
                            if (Tools.isRenlevex)
                            {
                                // When b is true the call is deferred by 500 ms through a one-shot
                                // timer, since returning false stops the timer. When b is false it
                                // runs at once.
                                if (b)
                                    Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                        {
                                            Tools.PopupMessageKeyboardShow((AbsoluteLayout)pg.Content, b);
                                            return false;
                                        });
                                else
                                    Tools.PopupMessageKeyboardShow((AbsoluteLayout)pg.Content, b);
                            }
                            else
                            {
                                AbsoluteLayout main = (AbsoluteLayout)pg.Content;
                                main = (AbsoluteLayout)Utils.FindByClassName(main, "main");
                                if (main != null)
                                    Tools.PopupMessageKeyboardShow(main, b);
                            }
                        }
                    }
                }));

            // A saved non-empty Passkey makes the password page (mode 1) the root. Otherwise
            // CloseWindow's "animation" branch replaces MainPage, so pg may be null here.
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("Passkey") && Xamarin.Forms.Application.Current.Properties["Passkey"].ToString() != "")
            {
                PlatformApp.OutputDebugString("&&&& PASS SLEEP");
                Pass p = new Pass();
                p.Prepare(1, null);
                MainPage = new NavigationPage(p);
            }
            else
                CloseWindow(null, "animation", false);
            Tools.ToLogString("PushTest: "+PlatformApp.PushReady(), false);

        }

        // Клик по одному из изображений в системной кнопке меню
        static void TopMenuClick(Page page, AbsoluteLayout main, AbsoluteLayout topmenulayer, View sen)
        {
            // The overlay fades over 250 ms and is removed after 300 ms, so the fade finishes
            // first. A ClassId such as "sect5" sets PageToStart to 5. Ids of four characters or
            // fewer, or without the "sect" prefix (for example "start"), leave PageToStart
            // unchanged before the window closes to root.
            topmenulayer.FadeTo(0, 250);
            Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
            {
                main.Children.Remove(topmenulayer);
                string s = sen.ClassId;
                if (s.Length > 4 && s.Substring(0, 4) == "sect")
                {
                    PageToStart = Tools.ToInt(s.Substring(4));
                }
                CloseWindow(page, "root", true);
                return false;
            });
        }

        // Инициализация системной кнопки меню
        static public void TopMenuInit(AbsoluteLayout main, Page page, Label caption, bool appear = false)
        {
            // Menu scheme 2 gets no top menu, and a call with appear set to true adds nothing.
            // Only the initial call builds the strip and the button.
            if (gMenuScheme == 2)
                return;
            if (!appear)
            {
                int width = Tools.Width, height = Tools.Height;

                // Полоска наверху экрана
                Image img = new Image { Source = Tools.ColorFix  + "cap_back.png" , Aspect = Aspect.AspectFit, Rotation = 270 };
                // The 20x20 handle is centred horizontally. For width 360, x = (360 - 20) / 2 =
                // 170.
                AbsoluteLayout.SetLayoutBounds(img,
                        new Rectangle((width - 20) / 2, Tools.TopWindow + 30, 20, 20));
                main.Children.Add(img);

                // Кнопка для вызова системного меню
                Button but = new Button();
                // mainmenu - обработка, показ меню
                but.Clicked += (object sender, EventArgs e) =>
                    {
                        // Each click builds a fresh overlay that covers the whole screen with a
                        // translucent dark background. Tapping the overlay outside the tiles fades
                        // it out and removes it, with no selection made.
                        AbsoluteLayout topmenulayer = new AbsoluteLayout { ClassId = "topmenulayer", Opacity = 0, BackgroundColor = Color.FromRgba(0, 0, 0, 50) };

                        TapGestureRecognizer tap4close = new TapGestureRecognizer();
                        tap4close.Tapped += (sender3, e3) =>
                            {
                                // Закрыть без выбора
                                topmenulayer.FadeTo(0, 250);
                                Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                                    {
                                        main.Children.Remove(topmenulayer);
                                        return false;
                                    });
                            };
                        topmenulayer.GestureRecognizers.Add(tap4close);

                        AbsoluteLayout.SetLayoutBounds(topmenulayer,
                            new Rectangle(0, 0, width, height));

                        // Белый контейнер
                        AbsoluteLayout topmenu = new AbsoluteLayout { BackgroundColor = Color.FromHex(Tools.ColorBackground) };
                        AbsoluteLayout.SetLayoutBounds(topmenu,
                            new Rectangle(0, 0, width, Tools.TopGrid));
                        Label lab = new LPLabel { Text = caption.Text, FontSize = caption.FontSize, TextColor = Color.FromHex(Tools.ColorCaption), HorizontalTextAlignment = TextAlignment.Center };
                        AlignCaption(null, lab, null);
                        topmenu.Children.Add(lab);

                        // Ручка
                        Image imgmenu = new Image { Source = Tools.ColorFix + "cap_back.png", Aspect = Aspect.AspectFit, Rotation = 90 };
                        AbsoluteLayout.SetLayoutBounds(imgmenu,
                                new Rectangle((width - 20) / 2, Tools.TopWindow + 30, 20, 20));
                        topmenu.Children.Add(imgmenu);

                        topmenulayer.Children.Add(topmenu);

                        // Желтый контейнер
                        AbsoluteLayout startmenu = new AbsoluteLayout { BackgroundColor = Color.FromHex(Tools.ColorBackground) };

                        // The fixed order is filtered to valid indexes. For menu.Count 10 it
                        // becomes 0,3,7,1,9,8,2,4,6,5, so each menu entry appears once in that
                        // sequence.
                        int[] order = new int[] { 0, 3, 11, 7, 1, 9, 8, 2, 10, 12, 13, 15, 16, 4, 17, 6, 14, 5, 18, 19 }.Where(i => i < menu.Count).ToArray(); // только пункты этого меню
                        // column starts at 0 so that the first increment in the loop places the
                        // first tile at column 1, row 1.
                        int column = 0, row = 1;
                        // The grid has four columns. For width 360 each cell is 90 wide, a row is
                        // 108 high (including the caption) and the icon is 54 square.
                        double width4 = width / 4d; 
                        double width4lab = width4 * 1.2;
                        double iconSize = width4 * 0.6;
                        // Клик по закладке
                        TapGestureRecognizer tap = new TapGestureRecognizer();
                        tap.Tapped += (object sen, EventArgs ev) =>
                        {
                            // Закрыть предыдущую страницу, перейти на новую
                            TopMenuClick(page, main, topmenulayer, (View)sen);
                        };
                        // Iteration 0 is the fixed start tile. Iterations 1 to menu.Count take
                        // menu[order[it1-1]], so menu.Count + 1 tiles are drawn in total.
                        for (int it1 = 0; it1 <= menu.Count; it1++)
                        {
                            column++;
                            // After four columns the position wraps to the next row. For example,
                            // at it1 = 4 the column becomes 5, so the tile goes to column 1 of row
                            // 2.
                            if (column > 4)
                            {
                                column = 1;
                                row++;
                            }
                            // Android uses the "cap_" icon prefix and other platforms use "mnu_",
                            // both behind Tools.ColorFix.
                            string imageresource = Xamarin.Forms.Device.RuntimePlatform == "Android" ? Tools.ColorFix + "cap_start.png" : Tools.ColorFix + "mnu_start0.png";
                            string clid = "start";
                            string descr = "главное меню";
                            if (it1 > 0)
                            {
                                imageresource = Xamarin.Forms.Device.RuntimePlatform == "Android" ? Tools.ColorFix+"cap_" + Tools.DicValueString(menu[order[it1-1]], "image") : Tools.ColorFix+"mnu_" + Tools.DicValueString(menu[order[it1 - 1]], "image");
                                clid = Tools.DicValueString(menu[order[it1-1]], "key");
                                descr = Tools.DicValueString(menu[order[it1-1]], "caption").ToLower();
                            }
                            // The icon is centred in its cell, 0.2 cell below the row top. For
                            // column 2, row 1 with a 90-wide cell: x = 90 + (90 - 54) / 2 = 108, y
                            // = TopGrid + 18.
                            AbsoluteLayout.SetLayoutBounds(Utils.AddImage(startmenu, clid, imageresource, 1, (object sen, EventArgs ev) =>
                            {
                                TopMenuClick(page, main, topmenulayer, (View)sen);
                            }), new Rectangle(width4 * (column - 1) + (width4 - iconSize) / 2, Tools.TopGrid + width4lab * (row - 1) + width4 * 0.2, iconSize, iconSize));

                            // The caption gets the same ClassId as its icon, so TopMenuClick reads
                            // the same section from either. It sits just under the icon with 5 px
                            // side margins.
                            Label pick = Utils.AddLabel(startmenu, clid, Tools.ColorCaption, Tools.FontSmall2);
                            pick.Text = descr;
                            pick.GestureRecognizers.Add(tap);
                            AbsoluteLayout.SetLayoutBounds(pick,
                                new Rectangle(width4 * (column - 1) + 5, Tools.TopGrid + width4lab * (row - 1) + iconSize + width4 * 0.2, width4 - 10, width4lab - iconSize));
                            pick.HorizontalTextAlignment = TextAlignment.Center;
                            pick.VerticalTextAlignment = TextAlignment.Start;
                        }
                        // The panel height spans every row used. With 11 tiles there are three
                        // rows, so the height is TopGrid + 3 × 108 + 18 for width 360.
                        AbsoluteLayout.SetLayoutBounds(startmenu,
                            new Rectangle(0, 0, Tools.Width, Tools.TopGrid + width4lab * row + width4*0.2));

                        topmenulayer.Children.Add(startmenu);

                        // Появление частей
                        main.Children.Add(topmenulayer);
                        topmenulayer.FadeTo(1, 250);
                    };
                but.BackgroundColor = Color.Transparent;

                // The invisible button covers the top strip except 50 px at each side. Those edges
                // match the 40-wide slots that AlignCaption gives the back image (x 10) and the
                // add image (Width - 50).
                AbsoluteLayout.SetLayoutBounds(but, new Rectangle(50, 0, width - 100, Tools.TopGrid));
                main.Children.Add(but);
            }
        }

        // Выравнивание заголовка в соответствии с положением кнопки в главном меню
        public static void AlignCaption(Image back, Label cap, Image add = null)
        {
            // The back and add images get fixed 40x40 slots at the left and right of the caption
            // row.
            if (back != null)
                AbsoluteLayout.SetLayoutBounds(back, new Rectangle(10, Tools.TopWindow, 40, 40));
            if (cap != null)
            {
                cap.FontSize = Tools.FontMedium;
                cap.VerticalTextAlignment = TextAlignment.Center;
                // The text is measured at width 1000. If it is taller than 40, the box grows and
                // moves up by half the excess, so its centre stays at TopWindow + 20. A height of
                // 56 gives y = TopWindow - 8.
                Size size = PlatformApp.StringSize(cap.Text, "", cap.FontSize, 1000);
                if (size.Height > 40)
                    AbsoluteLayout.SetLayoutBounds(cap, new Rectangle(50, Tools.TopWindow + (40 - size.Height) / 2, Tools.Width - 100, size.Height));
                else
                    AbsoluteLayout.SetLayoutBounds(cap, new Rectangle(50, Tools.TopWindow, Tools.Width - 100, 40));
            }
            if (add != null)
                AbsoluteLayout.SetLayoutBounds(add, new Rectangle(Tools.Width - 50, Tools.TopWindow, 40, 40));

            // cap's Parent is read here whether or not cap is null. A sibling with ClassId
            // "captionback" is stretched to the full width and TopGrid height.
            View cb = Utils.FindByClassName((View)cap.Parent, "captionback");
            if (cb != null)
                AbsoluteLayout.SetLayoutBounds(cb, new Rectangle(0, 0, Tools.Width, Tools.TopGrid));
        }

        static public void LocationStart()
        {
            // The flag makes the location handler subscribe only once, however many times this is
            // called.
            if (glocationstart) return;
            glocationstart = true;
            PlatformApp.GetService().locationObtained += (sender, e) =>
            {
                double lat = e.lat, lng = e.lng;
                // Commas become dots, so a culture-formatted value such as "55,75" is stored as
                // "55.75".
                Tools.gLatitude = lat.ToString().Replace(",", ".");
                Tools.gLongitude = lng.ToString().Replace(",", ".");
            };
            PlatformApp.LocationObtain();
        }

        /// <summary>
        /// The routine is async void, so callers cannot await it. The "animation", "start" and
        /// "start_tornevio" modes replace MainPage and return without using pg. The other modes pop
        /// from pg's navigation.
        /// </summary>
        static public async void CloseWindow(Page pg, string root = "", bool animate = true)
        {
            if (root == "animation")
            {
                Current.MainPage = new NavigationPage(new StartAnimation(1));
                return;
            }
            if (root == "start")
            {
                // The start page is picked only inside the callback of CheckNewVersion. With
                // isRenlevex it is TornevioStart; otherwise scheme 1 builds StartPage1 and scheme
                // 2 builds Search in mode 18 with Car. Any other scheme leaves MainPage as it is.
                TornevioNews.CheckNewVersion((ContentPage)Tools.CurrentPage(),
                    () =>
                    {
                    if (Tools.isRenlevex)
                    {
                        TornevioStart st = new TornevioStart();
                        Current.MainPage = new NavigationPage(st);
                    }
                    else
                    {
                        if (gMenuScheme == 1)
                        {
                            StartPage1 st = new StartPage1();
                            st.Prepare();
                            Current.MainPage = new NavigationPage(st);
                        }
                        if (gMenuScheme == 2)
                        {
                            Search st = new Search();
                            st.Prepare(18, Car, null);
                            Current.MainPage = new NavigationPage(st);

                        }
                    }
                });
                return;
            }
            if (root == "start_tornevio")
            {
                TornevioStart stl = new TornevioStart();
                Current.MainPage = new NavigationPage(stl);
                return;
            }

            // The page is disabled before popping, so further taps on it do nothing while the
            // asynchronous pop runs.
            pg.IsEnabled = false;

            int i = pg.Navigation.NavigationStack.Count;
            // When a modal is open, the page that will be on top after the pop is recorded first:
            // the modal below it, or else the top of the navigation stack. With "root", the
            // routine recurses on that page, so two modals over a three-page stack unwind modal,
            // modal, then PopToRoot.
            if (pg.Navigation.ModalStack.Count > 0)
            {
                Page lastpg = null;
                if (pg.Navigation.ModalStack.Count > 1)
                    lastpg = pg.Navigation.ModalStack[pg.Navigation.ModalStack.Count - 2];
                else
                    if (pg.Navigation.NavigationStack.Count > 0)
                    lastpg = pg.Navigation.NavigationStack[pg.Navigation.NavigationStack.Count - 1];

                await pg.Navigation.PopModalAsync(animate);

                if (root == "root" && lastpg != null)
                    CloseWindow(lastpg, "root", animate);
            }
            else
            { 
                // не последняя
                if (root == "root")
                { if (i > 1)
                        await pg.Navigation.PopToRootAsync(animate);
                    else
                    {
                        if (pg is StartPage1)
                            ((StartPage1)pg).OnAppear();
                    }
                }
                else
                    await pg.Navigation.PopAsync(animate);
            }
        }

        // Проверка, не нужно ли ввести пароль
        static public async Task<bool> CheckAuthorize(AbsoluteLayout main, ContentPage pg, Action after = null, bool old = false)
        {
            Common.Tools.ToLogString("CheckAuthorize Start", false);
            // A last HTTP status of 401, zero or negative means a password is needed. The method
            // returns true in that case and false otherwise.
            if (Utils.LastHttpStatus == 401 || Utils.LastHttpStatus <= 0)
            {
                // Нужно ввести пароль
                bool bFind = false;
                // An existing Pass in the modal stack is reactivated, and the loop stops at the
                // first one found. This avoids stacking a second password page.
                foreach (Page pgmodal in Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack)
                {
                    if (pgmodal is Pass)
                    {
                        ((Pass)pgmodal).AppearAfterSpeep(true);
                        bFind = true;
                        break;
                    }
                }
                if (!bFind)
                {
                    // Mode 4 is used here, and after is handed on to the Pass page.
                    Pass pass = new Pass();
                    pass.Prepare(4, null, after);
                    await pg.Navigation.PushModalAsync(pass);
                }
                return true;
            }
            return false;
        }

        public static void ImageButton(Layout<View> parent, string key, string caption, double fontsize, Rectangle rc, EventHandler ac, bool show = true)
        {
            // The corner radius is half the height, which gives a pill shape: a 50-high button
            // gets radius 25. The ClassIds prefixed with key tell the frame and label of each
            // button apart.
            Frame fr = new Frame { ClassId = "ImageButtonFrame_" + key, BackgroundColor = Color.FromHex(Tools.ColorBigButton), BorderColor = Color.FromHex(Tools.ColorBigButton), HasShadow = false, CornerRadius = (float)(rc.Height / 2), IsVisible = show };

            AbsoluteLayout.SetLayoutBounds(fr, rc);
            parent.Children.Add(fr);

            // Only the label carries the tap recognizer. It is added after the frame over the same
            // rectangle, so taps on the button area reach it.
            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += ac;

            LPLabel lab = new LPLabel { ClassId = "ImageButtonLabel_" + key, FontSize = fontsize, Text = caption, TextColor = Color.White, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, IsVisible = show };
            lab.GestureRecognizers.Add(tap);
            AbsoluteLayout.SetLayoutBounds(lab, rc);
            parent.Children.Add(lab);
        }

        // Снимок экрана (на Android - с прокруткой в начало)
        private static byte[] MScreenShot(AbsoluteLayout main)
        {
            byte[] shot = null;
            // On Android, a scroll view with ClassId "scrl" is scrolled to the top without
            // animation before the capture and then returned to its saved ScrollY. Any exception
            // along the way returns null. Without such a view, or on other platforms, the screen
            // is captured directly.
            if (Tools.isAndroid)
            {
                RScrollView scrl = (RScrollView)Utils.FindByClassName(main, "scrl");
                if (scrl != null)
                {
                    try
                    {
                        double y = scrl.ScrollY;
                        scrl.ScrollToAsync(0, 0, false);
                        shot = PlatformApp.ScreenShot();
                        scrl.ScrollToAsync(0, y, false);
                    }
                    catch
                    {
                        return null;
                    }
                }
                else
                    shot = PlatformApp.ScreenShot();
            }
            else
                shot = PlatformApp.ScreenShot();
            return shot;
        }

        public static void WarningShow(AbsoluteLayout main, Action<string> fin)
        {
            // gWarningPos is 1-based. A position past the end of the list shows nothing.
            if (gWarningList.Count < gWarningPos)
                return;

            Dictionary<string, object> d = new Dictionary<string, object>();
            d["caption"] = Tools.DicValueString(gWarningList[gWarningPos - 1], "caption");
            d["image"] = "mnu_message.png";
            d["cancel"] = "ОК";
            // Next appears only when there is a later warning, and Back only after the first. With
            // three warnings at position 2, both appear.
            d["nextbutton"] = (gWarningList.Count > 1 && gWarningPos < gWarningList.Count);
            d["backbutton"] = (gWarningPos > 1);
            d["text"] = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "text", Tools.DicValueString(gWarningList[gWarningPos - 1], "detail") } } };

            // NEXT and BACK move the position and show the popup again recursively. Any other
            // result ends the chain by passing it to fin.
            Tools.PopupMessage(main, d,
                (string st) =>
                {
                    if (st == "NEXT")
                        gWarningPos++;
                    if (st == "BACK")
                        gWarningPos--;
                    if (st == "NEXT" || st == "BACK")
                        WarningShow(main, fin);
                    else
                        fin(st);
                });
        }

        public static void SpeechCancel(string st)
        {
            // Only regime 2 is cancelled: the popup is hidden, the regime returns to 1 and the
            // platform speech is stopped.
            if (Tools.SpeechRegim == 2)
            {
                Tools.SpeechPopup(false);
                Tools.SpeechRegim = 1;
                PlatformApp.SpeechCancel();
            }
        }

        public static void CarSelectNext(int flag, ContentPage pg, Dictionary<string, object> d)
        {
            // Each flag opens its own page and passes a screenshot of the current screen. The
            // Search branches write their caption into the caller's dictionary d before Prepare.
            // Flags without a branch do nothing.
            if (flag == 1) // подбор по vin next
            {
                QVin q = new QVin();
                q.Prepare(1, d, PlatformApp.ScreenShot());
                pg.Navigation.PushAsync(q);
            }
            if (flag == 3)
            {
                Search sr = new Search();
                d["caption"] = "Аксессуары";
                sr.Prepare(6, d, null, PlatformApp.ScreenShot());
                pg.Navigation.PushAsync(sr);
            }
            if (flag == 4)
            {
                Search sr = new Search();
                d["caption"] = "Запчасти для ТО";
                sr.Prepare(8, d, null, PlatformApp.ScreenShot());
                pg.Navigation.PushAsync(sr);
            }
            if (flag == 5)
            {
                Search sr = new Search();
                d["caption"] = "Блокнот";
                sr.Prepare(9, d, null, PlatformApp.ScreenShot());
                pg.Navigation.PushAsync(sr);
            }
            if (flag == 7)
            {
                Search sr = new Search();
                d["caption"] = "Каталог";
                sr.Prepare(10, d, null, PlatformApp.ScreenShot());
                pg.Navigation.PushAsync(sr);
            }
            if (flag == 9)
            {
                Search sr = new Search();
                d["caption"] = "Масла и жидкости";
                sr.Prepare(13, d, null, PlatformApp.ScreenShot());
                pg.Navigation.PushAsync(sr);
            }
            if (flag == 12)
            {
                // Flag 12 does not push a page; it opens the "каталоги" sub-page inside the
                // current page's root layout.
                AbsoluteLayout main = (AbsoluteLayout)pg.Content;
                StartSubPage(pg, main, "каталоги");
            }
        }

        // Выбор даты в календаре
        public static void PopupCalendar(ContentPage pg, string curdate, string mindate, string maxdate, Action<DateTime> ac)
        {
            // The popup starts at Opacity 0 on a full-screen dim layer and fades in once it is
            // attached.
            AbsoluteLayout popup = new AbsoluteLayout { ClassId = "popupcal", Opacity = 0, BackgroundColor = Color.FromRgba(0, 0, 0, 60) };
            Frame fr = new Frame();
            AbsoluteLayout.SetLayoutBounds(popup, new Rectangle(0, 0, Tools.Width, Tools.Height));

            // The frame is Width - 40 wide and 60 taller than wide, centred on screen. For width
            // 360 it is 320x380 at x 20.
            int width = Tools.Width - 40, height = 60 + width;
            Rectangle rcall = new Rectangle((Tools.Width - width) / 2, (Tools.Height - height) / 2, width, height);
            AbsoluteLayout.SetLayoutBounds(fr, rcall);
            fr.BackgroundColor = Color.White;
            fr.HasShadow = true;
            popup.Children.Add(fr);

            AbsoluteLayout main = (AbsoluteLayout)pg.Content;

            // The calendar is square, inset 3 px inside the frame, and filled with the current,
            // minimum and maximum dates.
            Common.Calendar cal = new Calendar(width - 6, width - 6);
            cal.SetDate(curdate, mindate, maxdate);
            // The popup is removed before ac runs, so ac sees the page without it.
            cal.OnSelect += (DateTime dt) =>
                {
                    main.Children.Remove(popup);
                    ac(dt);
                };
            AbsoluteLayout.SetLayoutBounds(cal, new Rectangle(rcall.X+3, rcall.Y+3, width-6, width-6));
            popup.Children.Add(cal);

            Button but = new Button();
            but.BackgroundColor = Color.Transparent;
            but.Text = "Отменить";
            but.TextColor = Color.FromHex(Tools.ColorRight);
            but.FontSize = Tools.FontMedium;
            // The 200x50 cancel button is centred in the bottom 60 px of the frame. It removes the
            // popup without calling ac.
            AbsoluteLayout.SetLayoutBounds(but, new Rectangle(rcall.Left + (width-200) / 2, rcall.Top+height-60, 200, 50));
            but.Clicked += (object sender, EventArgs e) =>
                {
                    main.Children.Remove(popup);
                };
            popup.Children.Add(but);

            // The popup is added last, so it draws above the page's existing children.
            main.Children.Add(popup);
            popup.FadeTo(1, 250);
        }
    }
}
