/*
 * Builds the App's page overlays: a grid-style top menu, car selection, dispatch for warning
 * buttons, handlers for list and pick popups, live search wiring and a long-press action menu for
 * rows. Each overlay is an AbsoluteLayout added to the page's root AbsoluteLayout (main) and
 * closed by removing it from main.Children, which is why most handlers receive both main and the
 * overlay. Results go back through caller-supplied Action callbacks, usually as dictionaries
 * parsed from a view's ClassId or cell key. The navigation handlers replace
 * Application.Current.MainPage with a NavigationPage rooted at a newly prepared page, passing
 * App.MScreenShot(main).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Common;
using Plugin.Media;
using Common;
using LPImage = Xamarin.Forms.Image;
using LPElement = Xamarin.Forms.View;

namespace Brinovo
{
    public partial class App : Application
    {
        #region PopupMenu
        public static void PopupMenu(ContentPage pg)
        {
            // The page content must be an AbsoluteLayout that holds a Label with class name
            // "caption"; otherwise the casts fail.
            AbsoluteLayout  main = ((AbsoluteLayout)pg.Content);
            Label caption = (Label)Common.Utils.FindByClassName(main, "caption");
            // The overlay starts fully transparent so the FadeTo at the end can fade it in.
            AbsoluteLayout topmenulayer = new AbsoluteLayout { ClassId = "topmenulayer", Opacity = 0, BackgroundColor = Color.FromRgba(0, 0, 0, 0.2)};
            TapGestureRecognizer tap3 = new TapGestureRecognizer();
            // Tapping the overlay fades it out over 250 ms, and only after a 300 ms timer is it
            // removed, so the fade finishes before the view disappears.
            tap3.Tapped += (sender3, e3) => { 
                topmenulayer.FadeTo(0, 250);
                Device.StartTimer(System.TimeSpan.FromMilliseconds(300), () => {
                    main.Children.Remove(topmenulayer);
                    // Returning false makes the timer fire only once.
                    return false;
                });
            };
            topmenulayer.GestureRecognizers.Add(tap3);

            AbsoluteLayout.SetLayoutBounds(topmenulayer, new Rectangle(0, 0, Tools.Width, Tools.Height));

            AbsoluteLayout panmenu = new AbsoluteLayout { BackgroundColor = Color.FromHex(Tools.ColorBackground) };
            AbsoluteLayout.SetLayoutBounds(panmenu, new Rectangle(0, 0, Tools.Width, Tools.TopGrid));

            // The panel repeats the page caption with the same text and font size, so the top of
            // the overlay matches the header it covers.
            LPLabel lb = new LPLabel { Text = caption.Text, FontSize = caption.FontSize, TextColor = Color.FromHex(Tools.ColorCaption), HorizontalTextAlignment = TextAlignment.Center };
            AlignCaption(null, lb, null);
            panmenu.Children.Add(lb);
            Image img = new Image { Source = Tools.ColorFix + "cap_back.png", Aspect = Aspect.AspectFit, Rotation = 90 };
            AbsoluteLayout.SetLayoutBounds(img, new Rectangle((Tools.Width - 20) / 2, Tools.TopWindow + 30, 20, 20));
            panmenu.Children.Add(img);
            topmenulayer.Children.Add(panmenu);

            // iw is the 1-based column (four per row) and ih is the 1-based row of the current
            // tile.
            int iw = 0;
            int ih = 1;
            // Each tile is a quarter of the screen wide and 1.2 times that tall, and the icon is
            // 60% of the width. For example, with Width 360: w=90, h=108, w2=54.
            double w = Tools.Width / 4d;
            double h = w * 1.2f;
            double w2 = w * 0.6f;
            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += (sen, ev) => { TopMenuClick(pg, main, topmenulayer, (View)sen); };
            // The loop runs menu.Count+1 times because index 0 is the fixed "start" tile; tiles
            // 1..menu.Count are taken from menu in the order given by gOrder, whose values are
            // 1-based menu indexes.
            for (int i = 0; i <= menu.Count; i++) {
                iw = iw + 1;
                // Wraps to the next row after four columns. Tracing it: i=0..3 fill columns 1..4
                // of row 1, and at i=4 iw becomes 5, so it resets to 1 and ih becomes 2.
                if (iw > 4) {
                    iw = 1;
                    ih = ih + 1;
                }
                string img1 = Tools.ColorFix +"mnu_start0.png";
                string key = "start";
                string s = "главное меню";
                if (i > 0) {
                    img1 = Common.Tools.DicValueString(menu[gOrder[i - 1] - 1], "image");
                    key = Common.Tools.DicValueString(menu[gOrder[i - 1] - 1], "key");
                    s = Common.Tools.DicValueString(menu[gOrder[i - 1] - 1], "caption").ToLower();
                }

                // Both the icon and its label use key as their class id, so TopMenuClick can
                // identify the tapped entry from either view.
                LPImage img2 = Common.Utils.AddImage(panmenu, key, img1, 1, (sen, ev) => { TopMenuClick(pg, main, topmenulayer, (View)sen); });
                // The icon is centred in its column. With w=90, w2=54 and iw=1, x=(90-54)/2=18,
                // and y=TopGrid+(ih-1)*108+18.
                AbsoluteLayout.SetLayoutBounds(img2, new Rectangle((w * (iw - 1)) + (w - w2) / 2, Tools.TopGrid + (h * (ih - 1)) + (w * 0.2), w2, w2));

                LPLabel lb2 = Common.Utils.AddLabel(panmenu, key, Tools.ColorCaption, Tools.FontSmall2);
                lb2.Text = s;
                lb2.GestureRecognizers.Add(tap);

                // The label sits below the icon, has 5 px side margins and is w-w2 tall (36 in the
                // example above).
                AbsoluteLayout.SetLayoutBounds(lb2, new Rectangle((w * (iw - 1)) + 5, Tools.TopGrid + (h * (ih - 1)) + w2 + (w * 0.2), w - 10, (w - w2)));
                lb2.HorizontalTextAlignment = TextAlignment.Center;
                lb2.VerticalTextAlignment = TextAlignment.Start;
            }

            // The panel is resized after the loop so its height covers exactly the ih rows that
            // were used, plus the top offset.
            AbsoluteLayout.SetLayoutBounds(panmenu, new Rectangle(0, 0, Tools.Width, Tools.TopGrid + (h * (ih)) + (w * 0.2)));

            main.Children.Add(topmenulayer);
            topmenulayer.FadeTo(1, 250);
        }
        #endregion

        public static async void RefreshSep(ContentPage pg, Action<Dictionary<string, object>> ac, int flag, byte[] shot)
        {
            // With an empty garage the user is asked to add a car. Either answer ends the method,
            // so the car popup is never shown.
            if (App.CarList == null || App.CarList.Count == 0) {
                bool isConfirm = await pg.DisplayAlert("Ваш автомобиль", "Для продолжения работы необходимо чтобы в Вашем гараже был хотя бы один автомобиль. Хотите добавить автомобиль сейчас?", "Да", "Нет");
                if (isConfirm == true) {
                    App.StartSubPage(pg, null, "newcar");
                }
                return;
            }

            if (App.CarList != null) {
                App.PopupMenuCar(pg, (cdic) => {
                    // "NEW" is a pseudo-entry in the car popup that leads to the new-car page
                    // instead of selecting a car.
                    if (Common.Tools.DicValueString(cdic, "CarId") == "NEW") {
                        App.StartSubPage(pg, null, "newcar");
                        return;
                    }

                    // A copy is stored, so changes to App.Car do not write back into the
                    // dictionary held by the popup.
                    App.Car = new Dictionary<string, object>(cdic);
                    Application.Current.Properties["CarId"] = Tools.DicValueString(cdic, "CarId");
                    // The saved CarId is persisted without awaiting the save; the callback and
                    // CarSelectNext run straight away.
                    Application.Current.SavePropertiesAsync();
                    if (ac != null) {
                        ac(cdic);
                    }

                    CarSelectNext(flag, pg, cdic);
                });
            }
            else {
                Application.Current.Properties["carselectregim"] = 1;
                await Application.Current.SavePropertiesAsync();
                pg.IsEnabled = false;

                CarSelect cs = new CarSelect();
                cs.Prepare(flag, null, ac, shot);
                await pg.Navigation.PushAsync(cs);
            }
        }

        #region NavigateMenu
        /// <summary>
        /// Routes a warning button by its ClassId. Each id matches at most one branch, and each
        /// branch either switches MainPage or calls MainMenuClick.
        /// </summary>
        private static void WarningClick(AbsoluteLayout main, Page pg, Dictionary<string, object> warn, object sender)
        {
            if (((Button)sender).ClassId == "catalog") {
                Search ss = new Search();
                ss.Prepare(17, App.Car, null, App.MScreenShot(main));
                Application.Current.MainPage = new NavigationPage(ss);
            }
            if (((Button)sender).ClassId == "order") {
                // A positive "order" value in the warning opens menu section "sect7" instead of
                // the plain order list.
                if (Tools.ToInt(Tools.DicValueString(warn, "order")) > 0) {
                    MainMenuClick((ContentPage)pg, main, "sect7", "warning");
                    return;
                }

                OrderList ol = new OrderList();
                ol.Prepare(0, App.MScreenShot(main));
                Application.Current.MainPage = new NavigationPage(ol);
            }
            if (((Button)sender).ClassId == "basket") {
                MainMenuClick((ContentPage)pg, main, "sect8", "row");
            }
            if (((Button)sender).ClassId == "profil") {
                pg.IsEnabled = false;
                Profile pr = new Profile();
                pr.Prepare(1, null, App.MScreenShot(main));
                Application.Current.MainPage = new NavigationPage(pr);
            }
            if (((Button)sender).ClassId == "search") {
                Search ss = new Search();
                ss.Prepare(18, App.Car, null, App.MScreenShot(main));
                Application.Current.MainPage = new NavigationPage(ss);
            }
        }
        #endregion

        #region Popups
        static void ClosePopup(AbsoluteLayout main, AbsoluteLayout ma)
        {
            main.Children.Remove(ma);
        }

        static void DateSelect(AbsoluteLayout main, AbsoluteLayout ma, Action<DateTime> ac, DateTime dt)
        {
            main.Children.Remove(ma);
            ac(dt);
        }

        /// <summary>
        /// Handles a tap in a single-choice list popup. It rebuilds the cell that is currently
        /// active as unchecked and rebuilds the tapped one (matched on KeyField) as checked, then
        /// reports the choice.
        /// </summary>
        static void ListSelectClick(Dictionary<string, object> dic, RTableView grd, Action<string, Dictionary<string, object>> ac, AbsoluteLayout main, AbsoluteLayout ma, object sender)
        {
            // Any non-empty "readonly" value turns the list into a view only, and taps are
            // ignored.
            if (Tools.DicValueString(dic, "readonly") != "") {
                return;
            }
            Dictionary<string, object> k = Common.Utils.DictFromString(Tools.CellKey(sender), "", "");
            string keyField = Tools.DicValueString(dic, "KeyField");
            for (int b = 1; b <= grd.Root[0].Count; b++) {
                Dictionary<string, object> c = Common.Utils.DictFromString(Tools.CellKey(grd.Root[0][b - 1]), "", "");
                // Only runs when the popup config names an ActiveField; the cell whose value for
                // that field parses as true is redrawn unchecked.
                if (dic.ContainsKey("ActiveField") && Tools.ToBoolean(Tools.DicValueString(c, Tools.DicValueString(dic, "ActiveField")))) {
                    ReplaceListCell(dic, grd.Root[0], b - 1, c, false);
                }
                if (Tools.DicValueString(k, keyField) == Tools.DicValueString(c, keyField)) {
                    ReplaceListCell(dic, grd.Root[0], b - 1, c, true);
                }
            }
            // The 300 ms delay keeps the popup on screen long enough to show the new check mark
            // before the callback runs and the popup is removed.
            Device.StartTimer(TimeSpan.FromMilliseconds(300), () => {
                ac(Tools.DicValueString(dic, "Key"), k);
                main.Children.Remove(ma);
                return false;
            });
        }

        /// <summary>
        /// Cells cannot be changed in place, so the cell at index is removed and a new one is built
        /// from the same data with the given checked state.
        /// </summary>
        static void ReplaceListCell(Dictionary<string, object> dic, TableSection section, int index, Dictionary<string, object> c, bool check)
        {
            section.RemoveAt(index);
            List<Dictionary<string, object>> sub = null;
            // Subdetails are included only when the row carries a non-empty "subdetails" string,
            // which is parsed into a dataset.
            if (Tools.DicValueString(c, "subdetails") != "") {
                sub = Common.Utils.DatasetFromString(Tools.DicValueString(c, "subdetails"), "", "");
            }
            ViewCell cell = NewCell(1, Common.Utils.JsonFromObject(c, false), new Dictionary<string, object>() {
                { "caption", Tools.DicValueString(c, Tools.DicValueString(dic, "ListField")) },
                { "checked", check },
                { "backgroundcolor", Tools.ColorPopup },
                { "captioncolor", Tools.ColorText },
                { "subdetails", sub }
            }, false, true, null, null, null, null);
            // After RemoveAt, an index equal to Count means the removed cell was the last one, so
            // the new cell is appended rather than inserted.
            if (index < section.Count) {
                section.Insert(index, cell);
            }
            else {
                section.Add(cell);
            }
        }

        static void CellPickClick(AbsoluteLayout main, AbsoluteLayout ma, Action<Dictionary<string, object>> ac, object sender)
        {
            Dictionary<string, object> pick = Common.Utils.DictFromString(Tools.CellKey(sender), "", "");
            // needappear is set on every pick before it goes to the callback; the callback runs
            // before the popup is removed.
            pick["needappear"] = true;
            ac(pick);
            main.Children.Remove(ma);
        }

        static void ButtonPickClick(AbsoluteLayout main, AbsoluteLayout ma, Action<Dictionary<string, object>> ac, object sender)
        {
            // A null callback makes the button only close the popup.
            if (ac != null) {
                Dictionary<string, object> pick = Common.Utils.DictFromString(((Button)sender).ClassId, "", "");
                pick["needappear"] = true;
                ac(pick);
            }
            main.Children.Remove(ma);
        }
        #endregion

        #region Context Menu

        static void SeachCnt(LPElement f, string key, Action<string> act)
        {
            // Climbs six parent levels from the element to reach the popup's AbsoluteLayout, so it
            // depends on that exact nesting.
            AbsoluteLayout ma = (AbsoluteLayout)f.Parent.Parent.Parent.Parent.Parent.Parent;
            Common.REntry re =(Common.REntry)Common.Utils.FindByClassName((AbsoluteLayout)Common.Utils.FindByClassName(ma, "searchpan"), "edit");
            // On every text change the current entry text is stored in App.gSearchString and act
            // is called with key, so the caller can filter again as the user types.
            re.TextChanged += (o, e) => {
                App.gSearchString = ((Common.REntry)Common.Utils.FindByClassName((AbsoluteLayout)Common.Utils.FindByClassName(ma, "searchpan"), "edit")).Text;
                act(key);
            };
        }

        /// <summary>
        /// The label's ClassId holds a serialised dictionary with the "clipboard" text and an
        /// optional "othercaption".
        /// </summary>
        public static async void LongTap(object sender, EventArgs args)
        {
            Dictionary<string, object> lt = Common.Utils.DictFromString(((LPLabel)sender).ClassId, "", "");

            // On iOS a long press only copies the clipboard text and shows the copied notice; no
            // action sheet is shown.
            if (Tools.isIOS) {
                PlatformApp.ClipboardSet(Tools.DicValueString(lt, "clipboard"));
                if (Tools.gLayout != null) {
                    Tools.QuickInfo(Tools.gLayout, "qw_copy.png", "Скопировано");
                }
                return;
            }

            var pg = Tools.CurrentPage();

            // Only the first entry registered for this exact sender is used. If none matches,
            // nothing happens.
            foreach (LPClass ltm in App.gLongPressList) {
                if (ltm.sender == sender) {
                    // Options are listed in this order: the custom action (if ltm.other is set),
                    // copy (if there is clipboard text), delete (if ltm.del is set).
                    List<string> lb = new List<string>();
                    if (ltm.other != null) {
                        lb.Add(Tools.DicValueString(lt, "othercaption"));
                    }
                    if (Tools.DicValueString(lt, "clipboard") != "") {
                        lb.Add("Копировать");
                    }
                    if (ltm.del != null) {
                        lb.Add("Удалить");
                    }

                    // When copy is the only option, it runs at once without asking.
                    if (Tools.DicValueString(lt, "clipboard") != "" && lb.Count == 1) {
                        PlatformApp.ClipboardSet(Tools.DicValueString(lt, "clipboard"));
                        if (Tools.gLayout != null){
                            Tools.QuickInfo(Tools.gLayout, "qw_copy.png", "Скопировано");
                        }
                        return;
                    }

                    AbsoluteLayout row = (AbsoluteLayout)((LPLabel)sender).Parent;
                    // The parent row is highlighted while the action sheet is open and set back to
                    // white once it closes.
                    row.BackgroundColor = Xamarin.Forms.Color.FromHex("b3ecff");
                    string action = await pg.DisplayActionSheet("Действие над строкой", "Отменить", null, lb.ToArray());
                    row.BackgroundColor = Color.White;

                    if (action != null && action != "Отменить") {
                        if (action == "Копировать") {
                            PlatformApp.ClipboardSet(Tools.DicValueString(lt, "clipboard"));
                            if (Tools.gLayout != null) {
                                Tools.QuickInfo(Tools.gLayout, "qw_copy.png", "Скопировано");
                            }
                        }
                        if (action == "Удалить") {
                            ltm.del(sender, null);
                        }
                        // The chosen text is compared with ltm.othercaption, while the option
                        // shown was taken from the label's "othercaption", so the custom action
                        // runs only when the two match.
                        if (action == ltm.othercaption) {
                            ltm.other(sender, null);
                        }
                    }
                    break;
                }
            }
        }
        #endregion
    }
}
