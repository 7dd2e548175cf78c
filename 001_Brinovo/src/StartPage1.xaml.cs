/*
 * Builds and drives a start page with header images, a search line and a scrollable menu built
 * from App.menu in App.gOrder order, ending with a version row. Prepare creates the scroll view
 * and its content layout, so it must run before RebuildMenu, which clears and refills that layout.
 * Menu taps, search and recognised speech phrases all go through App.MainMenuClick or
 * App.StartSubPage. Scrolling turns the "up" header image in 30-degree steps. OnAppearing
 * re-enables the page, rebuilds the menu when App.UpdateMainMenu is set, and after a short delay
 * may open a pending section.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using NavigationPage = Xamarin.Forms.NavigationPage;

namespace Brinovo
{
    using Tools = Common.Tools;
    using Utils = Common.Utils;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartPage1 : ContentPage
    {
        /// <summary>
        /// Content of the scroll view, created in Prepare; it stays null until then, so RebuildMenu
        /// fails if it runs first.
        /// </summary>
        AbsoluteLayout scrlcont;
        Common.RScrollView scrl;
        Action<string, string> gbtnclick;
        /// <summary>
        /// Scroll offset at the end of the last rotation step; the next step starts only after the
        /// offset moves more than 30 away from it.
        /// </summary>
        double lscrollY = 0;
        /// <summary>
        /// Angle reached by the last rotation step, used as the base for the next one.
        /// </summary>
        double lastRotation = 0;
        /// <summary>
        /// Height of the version row, measured when that row is created and reused when an existing
        /// row is found.
        /// </summary>
        double vheight = 0;
        /// <summary>
        /// Top of the first menu row below the optional car row, stored on each rebuild.
        /// </summary>
        double gtop = 0;
        public Boolean isdrawing = false;
        /// <summary>
        /// Set while a 200 ms rotation step runs, so scroll events in that window are ignored.
        /// </summary>
        Boolean isscrolled = false;
        Boolean animation = false;

        /// <summary>
        /// Hides the navigation bar and shows the page full screen when presented modally on iOS.
        /// </summary>
        public StartPage1()
        {
            InitializeComponent();
			NavigationPage.SetHasNavigationBar(this, false);
            On<iOS>().SetModalPresentationStyle(UIModalPresentationStyle.FullScreen);
		}
        /// <summary>
        /// Refreshes the app colour scheme first so ColorBackground holds the current scheme's
        /// value.
        /// </summary>
        void UpdateBackgroundColor(AbsoluteLayout main)
        {
            App.UpdateColorScheme();
            main.BackgroundColor = Color.FromHex(Tools.ColorBackground);
        }

        /// <summary>
        /// Matches a recognised phrase against commands and returns true if one was handled. Phrase
        /// tests look for a substring in st, while word tests need an exact element in words. The
        /// first match wins, so "мои заказы" reaches sect7 before the broader "заказ" branch
        /// further down.
        /// </summary>
        public Boolean SpeechCheck(string st, List<string> words)
        {
            if (st.IndexOf("запчасти для") >= 0)
            {
                App.MainMenuClick(this, main, "sect2", "row");
                return true;
            }
            if (st.IndexOf("личный кабинет") >= 0)
            {
                App.MainMenuClick(this, main, "sect3", "row");
                return true;
            }
            if (st.IndexOf("подобрать артикул") >= 0)
            {
                App.MainMenuClick(this, main, "sect4", "row");
                return true;
            }
            if (st.IndexOf("аксессуары") >= 0)
            {
                App.MainMenuClick(this, main, "sect5", "row");
                return true;
            }
            if (words.IndexOf("блокнот") >= 0)
            {
                App.MainMenuClick(this, main, "sect6", "row");
                return true;
            }
            if (st.IndexOf("мои заказы") >= 0)
            {
                App.MainMenuClick(this, main, "sect7", "row");
                return true;
            }
            if (st.IndexOf("корзина") >= 0)
            {
                App.MainMenuClick(this, main, "sect8", "row");
                return true;
            }
            if (st.IndexOf("каталог заменителей") >= 0)
            {
                App.MainMenuClick(this, main, "sect9", "row");
                return true;
            }
            if ((words.IndexOf("масла") >= 0) || (words.IndexOf("жидкости") >= 0))
            {
                App.MainMenuClick(this, main, "sect10", "row");
                return true;
            }
            if (words.IndexOf("баланс") >= 0)
            {
                App.StartSubPage(this, main, "баланс");
                return true;
            }
            if (st.IndexOf("мой офис") >= 0)
            {
                App.StartSubPage(this, main, "мой офис");
                return true;
            }
            if (words.IndexOf("менеджер") >= 0)
            {
                App.StartSubPage(this, main, "менеджер");
                return true;
            }
            if (words.IndexOf("гараж") >= 0)
            {
                App.StartSubPage(this, main, "гараж");
                return true;
            }
            if (words.IndexOf("дизайн") >= 0)
            {
                App.StartSubPage(this, main, "дизайн");
                return true;
            }
            if (words.IndexOf("новости") >= 0)
            {
                App.StartSubPage(this, main, "новости");
                return true;
            }
            if (words.IndexOf("сообщения") >= 0)
            {
                App.StartSubPage(this, main, "сообщения");
                return true;
            }
            // Adding a vehicle needs both an add or new word and one of the vehicle stems.
            if ((st.IndexOf("добав") >= 0) || (words.IndexOf("новый") >= 0))
            {
                if ((st.IndexOf("машин") >= 0) || (st.IndexOf("автомоб") >= 0) || (st.IndexOf("мотоц") >= 0))
                {
                    App.StartSubPage(this, main, "newcar");
                    return true;
                }
            }
            // Reached only when no earlier command matched.
            if (st.IndexOf("заказ") >= 0)
            {
                if ((words.IndexOf("посмотреть") >= 0) || (words.IndexOf("покажи") >= 0) || (st.IndexOf("делал") >= 0))
                {
                    App.MainMenuClick(this, main, "sect7", "row");
                    return true;
                }
                if ((words.IndexOf("новый") >= 0) || (words.IndexOf("сделать") >= 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Disables the page against repeated taps until OnAppearing re-enables it. It runs the
        /// search action, then after 500 ms opens a sub page keyed by the search text. Returning
        /// false makes the timer fire once.
        /// </summary>
        public void OnSearchClick(string key)
        {
            this.IsEnabled = false;
            App.SearchAction(main, 0, null, 0, null);
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                App.StartSubPage(this, main, key);
                return false;
            });
        }

        /// <summary>
        /// Clears the global search string and opens the tapped section. Entries with a positive
        /// warningcount open in "warning" mode instead of "row", except sect8 and sect3. The menu
        /// is rebuilt only when MainMenuClick returns true.
        /// </summary>
        void OnMenuClick(object sender, EventArgs e)
        {
            App.gSearchString = "";
            string key = Tools.CellKey(sender);
            int ct = 0;
            var item = App.MenuByKey(key);
            if (item != null)
                ct = Tools.ToInt(Tools.DicValueString(item, "warningcount"));
            if ((ct > 0) && (key != "sect8") && (key != "sect3"))
            {
                if (App.MainMenuClick(this, main, key, "warning"))
                    this.RebuildMenu();
                return;
            }
            // sect12 needs a non-empty login in App.LaximoDic; without one an alert is shown and
            // nothing opens.
            if (key == "sect12")
            {
                if (Tools.DicValueString(App.LaximoDic, "login") == "")
                {
                    this.DisplayAlert("Оригинальный каталог", "Сервис временно недоступен", "ОК");
                    return;
                }
            }
            if (App.MainMenuClick(this, main, key, "row"))
                RebuildMenu();
        }

        /// <summary>
        /// Scales the header from a 625-unit design width. For a 400-wide phone, width is 360, k is
        /// 0.576 and top is about 121, or 141 on iOS. The search line is placed at top, and the
        /// height it returns moves top down. The scroll view then fills the rest of the screen.
        /// </summary>
        public void Prepare()
        {
            // Uses 90% of the screen width, or 70% on a pad.
            double width = Tools.Width * 0.90;

            if (Tools.isPad)
                width = Tools.Width * 0.70;

            double k = width / 625;
            double top = k * 210;

            if (Tools.isIOS)
                top += 20;

            UpdateBackgroundColor(main);
            var image = Utils.AddImage(main, "up", Tools.ColorScheme + "start_pic3.png", 1);
            var image2 = Utils.AddImage(main, "title", Tools.ColorScheme + "start_pic2.png", 1);
            var image9 = Utils.AddImage(main, "title9", Tools.ColorScheme + "start_pic4.png", 1);

            AbsoluteLayout.SetLayoutBounds(image2, new Rectangle(Tools.Width / 2 - 214 * k, top - 191 * k, 400 * k, 150 * k));

            AbsoluteLayout.SetLayoutBounds(image, new Rectangle(Tools.Width / 2 - 194 * k, top - 187 * k, 160 * k, 160 * k));

            AbsoluteLayout.SetLayoutBounds(image9, new Rectangle(Tools.Width / 2 - 157 * k, top - 150 * k, 85 * k, 85 * k));

            var k1 = App.SearchLine(main, new Dictionary<string, object>() { { "cancelbutton", true }, { "globalsearch", true }, { "cancelcolor", Tools.ColorCaption }, { "searchtextcolor", Tools.ColorCaption }, { "backgroundcolor", Tools.ColorBackground }, { "leftimage", Tools.ColorScheme+"text_search.png" }, { "top", top }, { "placeholder", "Артикул, название запчасти и т.д." } }, null, OnSearchClick);
            top += k1;

            this.scrlcont = new AbsoluteLayout();

            this.scrlcont.BackgroundColor = Color.FromHex(Tools.ColorScrl);

            this.scrl = new Common.RScrollView();
            this.scrl.ClassId = "scrl";
            this.scrl.HideScrollBar = true;
            this.scrl.Content = this.scrlcont;
            this.scrl.BackgroundColor = Color.FromHex(Tools.ColorScrl);
            // When the offset has moved more than 30 since the last step and no step is running,
            // the new angle is lastRotation plus the scroll distance, cut to a multiple of 30. For
            // example, from 0 with ScrollY going 0 to 75 it gives 75, then (int)2.5 = 2, then 60.
            // The cast truncates toward zero, so negative angles round up.
            this.scrl.Scrolled += (object sender, ScrolledEventArgs e) =>
            {
                if ((Math.Abs(this.lscrollY - this.scrl.ScrollY) > 30) && (!this.isscrolled))
                {
                    double rotation = lastRotation - (this.lscrollY - this.scrl.ScrollY);
                    rotation = (int)((double)(rotation / 30)) * 30;
                    this.isscrolled = true;
                    var image3 = Utils.FindByClassName(main, "up");
                    if (image3 != null)
                        image3.RotateTo(rotation, 200);
                    // Saves the angle and offset after 200 ms, matching the animation length, and
                    // only then allows the next step.
                    Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
                    {
                        this.isscrolled = false;
                        this.lastRotation = rotation;
                        this.lscrollY = this.scrl.ScrollY;
                        return false;
                    });
                }
            };
            
            this.scrl.IsClippedToBounds = true;
            AbsoluteLayout.SetLayoutBounds(this.scrl, new Rectangle(0, top, Tools.Width, Tools.Height - top));
            this.main.Children.Add(this.scrl);
         
            this.RebuildMenu();
        }

        /// <summary>
        /// Lays out the optional car row, each menu row and the version row top to bottom inside
        /// scrlcont, and resets App.UpdateMainMenu so OnAppearing does not rebuild again.
        /// </summary>
        public void RebuildMenu()
        {
            App.UpdateBasketCount();
            Tools.ToLogString("RebuildMainMenu Begin");

            App.UpdateMainMenu = 0;
            double ltop = 0;

            double ww = 0;
            Rectangle r;

            this.scrlcont.Children.Clear();

            // The car row appears only when App.Car is set, with a 5-unit gap below it.
            if (App.Car != null)
            {
                var vc = App.NewCellSource(5, "car", new Dictionary<string, object>() { { "caption", Tools.DicValueString(App.Car, "Title") }, { "detail", Tools.DicValueString(App.Car, "Year") + "\n" + Tools.DicValueString(App.Car, "Vin") }, { "image", Tools.CorrectUrl(Tools.DicValueString(App.Car, "ImageLargeUri")) } }, true, true, this.OnMenuClick, null, null, null, out ww);
                r = new Rectangle(0, ltop, Tools.Width, ww);
                AbsoluteLayout.SetLayoutBounds(vc, r);
                this.scrlcont.Children.Add(vc);
                ltop += ww + 5;
            }

            this.gtop = ltop;

            // j runs from 1 to menu.Count, and gOrder holds 1-based menu indexes, so j1 is
            // 0-based. For example, gOrder[0] = 3 puts App.menu[2] first. gOrder needs at least
            // menu.Count entries.
            for (var j = 1; j <= App.menu.Count; j++)
            {
                int j1 = App.gOrder[j - 1] - 1;

                int ct = Tools.ToInt(Tools.DicValueString(App.menu[j1], "warningcount"));

                var vv = Utils.FindByClassName(this.scrlcont, "mnu" + j.ToString());

                // A found row is kept only if the warning count it was built with equals the
                // current warningcount; otherwise it is removed and rebuilt.
                if ((vv != null) && (Tools.ToInt(Tools.DicValueString(App.menu[j1], "warning")) != ct))
                {
                    this.scrlcont.Children.Remove(vv);
                    vv = null;
                }

                if (vv == null)
                {
                    vv = App.NewCellSource(1, Tools.DicValueString(App.menu[j1], "key"), new Dictionary<string, object>() { { "caption", Tools.DicValueString(App.menu[j1], "caption") }, { "detail", Tools.DicValueString(App.menu[j1], "detail") }, { "image", Tools.DicValueString(App.menu[j1], "image") }, { "warning", ct }, { "splitter", true } }, true, true, this.OnMenuClick, null, null, null, out ww);
                    this.scrlcont.Children.Add(vv);
                    // Stores the new row's height and warning count in the menu entry, so a reused
                    // row can be placed without measuring it again.
                    App.menu[j1]["height"] = ww;
                    App.menu[j1]["warning"] = ct;
                }
                else
                {
                    ww = Tools.ToInt(Tools.DicValueString(App.menu[j1], "height"));
                }

                r = new Rectangle(0, ltop, Tools.Width, ww);
                AbsoluteLayout.SetLayoutBounds(vv, r);
                // Rows are stacked with a 1-unit gap.
                ltop += ww + 1;
            }

            // The version row's class name follows the last menu row's number, menu.Count + 1.
            var vver = Utils.FindByClassName(this.scrlcont, "mnu" + (App.menu.Count+1).ToString());
            if (vver == null)
            {
                vver = App.NewCellSource(1, "version", new Dictionary<string, object>() { { "detail", "Версия " + Common.PlatformApp.GetVersion() }, { "detailalign", "center" } }, false, true, this.OnMenuClick, null, null, null, out ww);
                this.vheight = ww;
                this.scrlcont.Children.Add(vver);
            }

            r = new Rectangle(0, ltop, Tools.Width, this.vheight);
            AbsoluteLayout.SetLayoutBounds(vver, r);
            ltop += this.vheight;

            Tools.ToLogString("RebuildMainMenu End");
        }

        /// <summary>
        /// Public entry that runs the same logic as OnAppearing from outside the page.
        /// </summary>
        public void OnAppear()
        {
            OnAppearing();
        }

        protected override void OnAppearing()
        {
            // Re-enables the page after OnSearchClick disabled it.
            this.IsEnabled = true;

            Common.PlatformApp.StatusBarStyle(App.ColorStatusBar);

            if (App.UpdateMainMenu > 0)
                this.RebuildMenu();

            // After 200 ms, colours are updated. If the "newversion" help flag is not yet saved,
            // sect100 opens once, the flag is saved and PageToStart waits for a later appearance.
            // Otherwise a positive PageToStart opens that section and is reset to 0, so it opens
            // only once.
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                App.UpdateColor(main);

                if (!Tools.HelpCheck("newversion"))
                {
                    App.MainMenuClick(this, main, "sect100", "row");
                    Tools.HelpCheckSave("newversion");
                    return false;
                }

                if (App.PageToStart > 0)
                {
                    App.MainMenuClick(this, main, "sect" + (App.PageToStart).ToString(), "row");
                    App.PageToStart = 0;
                }

                return false;
            });
        }
    }
}
