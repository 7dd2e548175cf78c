/*
 * Holds the app's process-wide static state: cached server data sets, the auth token, menu and
 * design settings, and helpers shared across pages. ReloadCars fills CarList from the server at
 * most once unless forced. UpdateColorScheme turns gMenutype, or the stored Renlevex dark-theme
 * flag, into one of three palettes written into Tools color fields, so it has to run after
 * gMenutype is set and before pages read those colors. The search helpers form one chain:
 * SearchAction tests the typed text against fixed Russian keywords through CheckSearchAdd, which
 * calls SearchAdd to build or reuse one of three animated suggestion chips in an AbsoluteLayout,
 * and SearchHide removes the slots left unused. Lookups by key or id (CellPosition, OfficeFromId,
 * CellFromSender) scan the cached structures linearly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Common;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.Media;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Mobile;

namespace Brinovo
{
public partial class App : Application
    {
        public static Dictionary<string, object> Car = null;
        /// <summary>
        /// Null means the list has not been loaded yet; ReloadCars treats any non-null value, even
        /// an empty list, as a valid cache.
        /// </summary>
        public static List<Dictionary<string, object>> CarList = null;
        public static List<Dictionary<string, object>> GroupDescriptionList = null;
        public static List<Dictionary<string, object>> PriceList = null;
        public static List<Dictionary<string, object>> AddressList = null;
        public static List<Dictionary<string, object>> DeliveryList = null;
        public static List<Dictionary<string, object>> PointsList = null;
        public static List<Dictionary<string, object>> OfficeList = null;
        public static List<Dictionary<string, object>> wList = null;
        public static List<Dictionary<string, object>> menu = null;
        public static List<Dictionary<string, object>> CountryList = null;
        public static List<Dictionary<string, object>> TransListCar = null;
        public static List<Dictionary<string, object>> TransListDetail = null;
        public static List<Dictionary<string, object>> ColorsList = null;
        public static string gLog = "";
        public static bool gWriteToLog = false;
        public static Dictionary<string, object> BasketDic = null;
        public static Dictionary<string, object> UserDic = null;
        public static Dictionary<string, object> LaximoDic = null;
        public static Dictionary<string, object> ElCatsDic = null;
        public static string gPartno = null;
        public static bool reloadAnalogs = false;
        public static bool ReloadSearchResult = true;
        public static string PushError = null;
        public static int AuthRegim { get; set; }
        public static Page pagerotate;
        public static string Pushtoken;
        public static object AndroidMainActivity = null;
        public static object AndroidBundle;
        // имена MAUI-версии для Tools
        public static string urlroot2 { get { return Common.Tools.urlroot2; } }
        public static void ToEvent(string st, Dictionary<string, string> dic) { Common.Tools.ToEvent(st, dic); }
        static Action gAuthAfter = null;
        static ContentPage gAuthPage = null;
        static AbsoluteLayout gAuthMain = null;
        public static bool gUpdateProfil;
        public static string AuthorizeUri;
        public static int ErrorCode;
        static Action gMainMenuAction;
        public static double Process;
        public static List<Dictionary<string, object>> gWarningList = null;
        public static int gWarningPos = 0;
        public static Action<string> SpeechCommit;
        public static List<string> SpeechCommitList;
        public static DateTime gRegisteredTime;
        public static List<LPClass> gLongPressList;
        public static Action<List<Dictionary<string, object>>> OnRequestPermission;

        // состояние приложения
        public static string Maintoken = null;  // токен авторизации (Properties["token"])
        public static bool isAuth = false;
        /// <summary>
        /// UpdateColorScheme pairs values 1 and 4 (dark), 2 and 5 (blue), 3 and 6 (white), and
        /// picks the tab scheme for values above 3.
        /// </summary>
        public static int gMenutype = 0;        // 1..6, Properties["menutype"]
        public static int gMenuScheme = 0;      // 1 - список, 2 - вкладки
        public static int PageToStart = 0;      // раздел меню для открытия после старта
        public static int UpdateMainMenu = 0;   // 1 - обновить меню, 2 - после авторизации
        public static int[] gOrder = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };  // порядок пунктов menu
        public static bool FirstNewDesign = false;
        public static bool ColorStatusBar = false;
        public static int BadgeCount = 0;
        public static bool PushtokenNeedSend = false;
        static bool gPreloadCar, gPreloadOffice, gPreloadUser, gPreloadBasket, gPreloadPush, gPreloadLaximo;
        static bool gMainActionStart = false;
        static bool gMainMenuInited = false;
        static bool glocationstart = false;
        public static bool StopSleep = false;
        public static int BottomTabBar = 0;     // высота нижнего меню
        public static string gFinishUrl = "oob://autoparts";  // redirect_uri авторизации
        public static string gFinishPayUrl = "oob://autoparts/profile/balance";  // конец оплаты
        public static string gFinishPayUrl2 = "http://www.autoparts.example/profile/balance/?methodtype=1";
        public static string gLaximoUrl = Tools.ServerUrl("https://ws.laximo.example/ec.Kito.WebCatalog/services/Catalog.CatalogHttpSoap11Endpoint");  // SOAP каталога Laximo
        public static bool fYandexMap = false;
        public static string StartColor = "FFFFFF";
        public static string Cash = "руб.";
        public static bool SwitchDesign = true; // можно переключить дизайн, пока сервер его не задал
        public static bool UpdateCarList = false;
        public static string LaximoBrand = "";
        public static string ElCatsBrand = "";
        public static bool gNeedReview = false;
        public static bool gPayServiceEnabled = false;

        /// <summary>
        /// Scans every section s and row r of grid.Root and returns the first cell whose
        /// Tools.CellKey equals key, as 1-based positions: the third row of the first section gives
        /// CellPos(1, 3). Returns null when no cell matches; with duplicate keys the earliest one
        /// wins.
        /// </summary>
        public static CellPos CellPosition(RTableView grid, string key)
        {
            for (int s = 0; s < grid.Root.Count; s++)
                for (int r = 0; r < grid.Root[s].Count; r++)
                    if (Tools.CellKey(grid.Root[s][r]) == key) return new CellPos(s + 1, r + 1);
            return null;
        }

        /// <summary>
        /// Unless force is set, an already loaded CarList makes this call ac at once, with no
        /// request and no waiting indicator. Otherwise it requests Car/1/99 with Maintoken and
        /// calls ac or er when the request finishes. Both callbacks are invoked without a null
        /// check, so callers pass both. pg is optional and only drives the waiting indicator and
        /// the error alert.
        /// </summary>
        public static void ReloadCars(ContentPage pg, Action ac, Action er, bool force)
        {
            if (!force && CarList != null) {
                ac(); return;
            }
            if (pg != null) Tools.Waiting(pg, true);
            Utils.GetUrlContent(Tools.urlroot2 + "Car/1/99", st =>
            {
                if (pg != null) Tools.Waiting(pg, false);
                var rows = Utils.DictFromString(st);
                // Items holds the serialized row set. A missing key leaves CarList as it was, and
                // the next line turns a still-null list into an empty one, so the cache counts as
                // loaded afterwards.
                if (rows.ContainsKey("Items")) CarList = Utils.DatasetFromString(Tools.DicValueString(rows, "Items"));
                if (CarList == null) CarList = new List<Dictionary<string, object>>();
                ac();
            }, st =>
            {
                // Without a page the failure is silent apart from er.
                if (pg != null)
                {
                    Tools.Waiting(pg, false);
                    pg.DisplayAlert("Ошибка", "Ошибка загрузки списка автомобилей. Повторите операцию еще раз.", "ОК");
                }
                er();
            }, Maintoken);
        }
        /// <summary>
        /// Compares the Id field as a string against id, row by row. Returns null when OfficeList
        /// is not loaded yet or nothing matches, and the first row on duplicates.
        /// </summary>
        public static Dictionary<string, object> OfficeFromId(string id)
        {
            if (OfficeList == null) return null;
            foreach (var row in OfficeList)
                if (Tools.DicValueString(row, "Id") == id) return row;
            return null;
        }
        /// <summary>
        /// Returns an empty string instead of null for an unknown id, so the result can go straight
        /// into a label.
        /// </summary>
        public static string OfficeNameFromId(string id)
        {
            var row = OfficeFromId(id);
            if (row == null) return "";
            return Tools.DicValueString(row, "OfficeName");
        }

        public static object AndroidCrossActivity = null;

        public static string gSearchString;
        public static Action<object, object> OnPayActivityResult = null;

        /// <summary>
        /// Example: gMenutype 5 in a non-Renlevex build gives gMenuScheme 2, RenlevexTheme(false)
        /// and the blue palette. For a value outside 1..6, such as the startup default 0, no
        /// palette block runs, so the Tools colors and ColorStatusBar keep their previous values.
        /// </summary>
        public static void UpdateColorScheme()
        {
            gMenuScheme = 1;
            if (gMenutype > 3) gMenuScheme = 2;
            // Renlevex builds take the dark or light choice from the stored RenlevexDarkTheme
            // property, which defaults to false. Other builds are dark only for menu types 1 and
            // 4.
            if (Tools.isRenlevex)
            {
                TornevioTools.RenlevexTheme((bool)Tools.ApplicationProperty("RenlevexDarkTheme", false));
            }
            else
            {
                TornevioTools.RenlevexTheme(gMenutype == 1 || gMenutype == 4);
            }
            int mt = gMenutype;

            // In Renlevex builds the palette also follows that property: dark maps to palette 1,
            // light to palette 3, whatever gMenutype holds.
            if (Tools.isRenlevex)
            {
                if ((bool)Tools.ApplicationProperty("RenlevexDarkTheme", false)) mt = 1; else mt = 3;
            }

            // Dark palette: a colored status bar, the g_ scheme prefix and the Dark pay scheme.
            if (mt == 1 || mt == 4)
            {
                ColorStatusBar = true;
                Tools.ColorBackground = "1C1C1E";
                Tools.ColorBackgroundDarker = "0E0E0F";
                Tools.ColorFix = "";
                Tools.ColorScheme = "g_";
                Tools.ColorCaption = "FFFFFF";
                Tools.ColorScrl = "1C1C1E";
                Tools.ColorCell = "1C1C1E";
                Tools.ColorText = "FFFFFF";
                Tools.ColorGrayText = "80FFFFFF";
                Tools.ColorRight = "CA8119";
                Tools.ColorGridHeader = "2b2b2e";
                Tools.ColorSplit = "2b2b2e";
                Tools.ColorAlert = "C91919";
                Tools.ColorButton = "39393F";
                Tools.ColorButtonText = "FFFFFF";
                Tools.ColorBigButton = "CA8119";
                Tools.ColorDiscount = "1c2b1a";
                Tools.ColorCupon = "2c2431";
                Tools.ColorDiscountEmpty = "39393b";
                Tools.ColorPayScheme = "Dark";
                Tools.ColorChat1 = "183140";
                Tools.ColorChat2 = "39393b";
                Tools.ColorSearchLine = "FFFFFF";
                Tools.ColorPopup = "36363A";
                Tools.ColorPopupText = "FFFFFF";
                Tools.ColorActive = "3A3936";
            }
            // Blue palette: a blue background behind white cells, with an empty scheme prefix.
            if (mt == 2 || mt == 5)
            {
                ColorStatusBar = true;
                Tools.ColorBackground = "0F4995";
                Tools.ColorBackgroundDarker = "0E3E7C";
                Tools.ColorFix = "";
                Tools.ColorScheme = "";
                Tools.ColorCaption = "FFFFFF";
                Tools.ColorScrl = "FFFFFF";
                Tools.ColorCell = "FFFFFF";
                Tools.ColorText = "000000";
                Tools.ColorGrayText = "AAAAAA";
                Tools.ColorRight = "0060A3";
                Tools.ColorGridHeader = "FAFAFA";
                Tools.ColorSplit = "CCCCCC";
                Tools.ColorAlert = "A30000";
                Tools.ColorButton = "E3E3E3";
                Tools.ColorButtonText = "000000";
                Tools.ColorBigButton = "0F4995";
                Tools.ColorDiscount = "dcf2e5";
                Tools.ColorCupon = "E1D1EA";
                Tools.ColorDiscountEmpty = "DDDDDD";
                Tools.ColorChat1 = "CDECFB";
                Tools.ColorChat2 = "F6F6F6";
                Tools.ColorPayScheme = "Light";
                Tools.ColorSearchLine = "FFFFFF";
                Tools.ColorPopup = "FFFFFF";
                Tools.ColorPopupText = "000000";
                Tools.ColorActive = "FFF2E2";
            }
            // White palette: the only one that leaves the status bar uncolored, and it uses the b_
            // prefix for both ColorFix and ColorScheme.
            if (mt == 3 || mt == 6)
            {
                ColorStatusBar = false;
                Tools.ColorBackground = "FFFFFF";
                Tools.ColorBackgroundDarker = "AAAAAA";
                Tools.ColorFix = "b_";
                Tools.ColorScheme = "b_";
                Tools.ColorCaption = "000000"; Tools.ColorGrayText = "AAAAAA";
                Tools.ColorScrl = "FFFFFF";
                Tools.ColorCell = "FFFFFF";
                Tools.ColorText = "000000";
                Tools.ColorRight = "0060A3";
                Tools.ColorGridHeader = "FAFAFA";
                Tools.ColorSplit = "CCCCCC";
                Tools.ColorAlert = "A30000";
                Tools.ColorButton = "E3E3E3";
                Tools.ColorButtonText = "000000";
                Tools.ColorBigButton = "0060A3";
                Tools.ColorDiscount = "dcf2e5";
                Tools.ColorCupon = "E1D1EA";
                Tools.ColorDiscountEmpty = "DDDDDD";
                Tools.ColorPayScheme = "Light";
                Tools.ColorChat1 = "CDECFB";
                Tools.ColorChat2 = "F6F6F6";
                Tools.ColorSearchLine = "F6F6F6";
                Tools.ColorPopup = "FFFFFF";
                Tools.ColorPopupText = "000000";
                Tools.ColorActive = "FFF2E2";
            }
        }
        /// <summary>
        /// The chip slides up by (pos - 1) * 55 + EntryHeight, which is the offset SearchAdd starts
        /// new chips from, and fades over 250 ms. For pos 3 that is 110 + EntryHeight.
        /// </summary>
        public static void SearchHide(AbsoluteLayout ma, int pos)
        {
            var className = ("searchcomplete" + pos);
            var ch = ((AbsoluteLayout)Common.Utils.FindByClassName(ma, className));
            if (ch != null)
            {
                ch.TranslateTo(0, -(pos - 1) * 55 - Tools.EntryHeight, 250);
                ch.FadeTo(0, 250);
                // The chip is looked up again after 300 ms because it may already have been
                // removed or rebuilt by then. Returning false runs the timer only once.
                Device.StartTimer(TimeSpan.FromMilliseconds(300), () => { var x = Common.Utils.FindByClassName(ma, className); if (x != null) ma.Children.Remove(x); return false; });
            }
        }
        /// <summary>
        /// Each slot pos owns one chip with ClassId searchcomplete{pos}. An existing chip is
        /// rebuilt in place, and a new one is created and animated in.
        /// </summary>
        public static void SearchAdd(AbsoluteLayout ma, double top, int pos, string key, string tx, Action<string> act)
        {
            string cid = "searchcomplete" + pos;
            string ico = MenuImageFromKey(key);
            var s = (AbsoluteLayout)(Common.Utils.FindByClassName(ma, cid));
            string curkey = ""; bool t = false;
            if (s != null) { curkey = Tools.CellKey(s); t = true; }
            // If the slot already shows this key, nothing is rebuilt, so repeated keystrokes do
            // not re-animate the same suggestion.
            if (curkey == key) return;
            if (s == null) { s = new AbsoluteLayout(); s.ClassId = cid; }
            s.Children.Clear();
            var osize = Common.PlatformApp.StringSize(tx, "Bold", Tools.FontSmall);
            // The text width is capped at 190, so the pill is at most 260 wide: 50 for the icon
            // area plus 20 of padding.
            if (osize.Width > 190) osize.Width = 190;
            // The hidden label carries the key inside the chip next to the visible parts.
            var k = new Label(); k.Text = key; k.IsVisible = false;
            s.Children.Add(k);
            var ofone = new Frame();
            ofone.BackgroundColor = Color.FromHex(Tools.ColorButton); ofone.BorderColor = Color.FromHex(Tools.ColorButton);
            // A corner radius of half the 50-point height gives the frame a pill shape.
            ofone.CornerRadius = 25; ofone.HasShadow = false;
            AbsoluteLayout.SetLayoutBounds(ofone, new Rectangle(0, 0, osize.Width + 70, 50));
            s.Children.Add(ofone);
            var oo = new Image();
            oo.Source = ico;
            AbsoluteLayout.SetLayoutBounds(oo, new Rectangle(7, 7, 35, 35));
            s.Children.Add(oo);
            var lbl = new Common.LPLabel();
            lbl.Text = tx;
            lbl.TextColor = Color.FromHex(Tools.ColorButtonText);
            lbl.FontSize = Tools.FontSmall;
            lbl.FontAttributes = FontAttributes.Bold;
            lbl.VerticalTextAlignment = TextAlignment.Center;
            AbsoluteLayout.SetLayoutBounds(lbl, new Rectangle(50, 0, osize.Width, 50));
            s.Children.Add(lbl);
            // A transparent button over the whole pill takes the taps for the icon and label below
            // it.
            var ob = new Button();
            ob.BackgroundColor = Color.FromHex("00000000");
            ob.ClassId = "SearchCompleteBtn";
            AbsoluteLayout.SetLayoutBounds(ob, new Rectangle(0, 0, osize.Width + 70, 50));
            ob.Clicked += (o, e) =>
            {
                // The current search text is read when the chip is tapped, not when it is built,
                // and stored before act runs.
                gSearchString = ((Common.REntry)Common.Utils.FindByClassName((AbsoluteLayout)Common.Utils.FindByClassName(ma, "searchpan"), "edit")).Text;
                act(key);
            };
            s.Children.Add(ob);

            // Only new chips start invisible and shifted up. Reused chips stay visible and just
            // change content and position.
            if (!t)
            {
                s.Opacity = 0; s.TranslationY = -(pos - 1) * 55 - Tools.EntryHeight;
            }
            var ss = Common.Utils.FindByClassName(ma, "searchpan");
            var fr = Common.Utils.FindByClassName(ss, "frame");
            if (fr == null) fr = Common.Utils.FindByClassName(ss, "edit");
            // x lines up with the search panel's frame child, or its edit child if there is no
            // frame. Slots sit 60 apart, at top, top + 60 and top + 120.
            AbsoluteLayout.SetLayoutBounds(s, new Rectangle(fr.X, top + ((pos - 1) * 60), osize.Width + 75, 55));
            if (!t) ma.Children.Add(s);
            if (!t) { s.TranslateTo(0, 0, 250); s.FadeTo(1, 250); }
        }
        /// <summary>
        /// Returns 0 when all three slots are taken or the word does not start with testword, 1 for
        /// a prefix match and 3 for an exact match. Example: "мас" against "масло" gives 1, and
        /// "масло" gives 3, which ends SearchAction's chain. Any match increments pos through ref
        /// and fills that slot.
        /// </summary>
        public static int CheckSearchAdd(string testword, string word, AbsoluteLayout ma, double top, ref int pos, string key, string tx, Action<string> act)
        {
            if (pos == 3) return 0;
            int res = 0;
            // Guards Substring: a query longer than the keyword can never be its prefix.
            if (testword.Length > word.Length) return 0;
            if (testword == word.Substring(0, testword.Length)) res = 1;
            if (testword == word) res = 2;
            if (res > 0)
            {
                pos++;
                SearchAdd(ma, top, pos, key, tx, act);
                if (res == 2) res = 3;
            }
            return res;
        }
        /// <summary>
        /// action 0 hides all three slots. Otherwise suggestions are shown only for queries longer
        /// than 2 characters. Example: "заказ" fails against the first five keywords, matches заказ
        /// exactly in slot 1 and stops the chain, and slots 2 and 3 are then hidden.
        /// </summary>
        public static void SearchAction(AbsoluteLayout ma, int action, string st, double top, Action<string> act)
        {
            double H = Tools.EntryHeight;
            if (action == 0)
            {
                SearchHide(ma, 1);
                SearchHide(ma, 2);
                SearchHide(ma, 3);
                return;
            }
            int p = 0; int res;
            if (st.Length > 2)
            {
                // Russian text is lowercased and tested in a fixed keyword order, so earlier
                // keywords take the lower slots.
                if (Utils.IsRussian(st))
                {
                    st = st.ToLower();
                    res = CheckSearchAdd(st, "баланс", ma, top, ref p, "sect11", "Посмотреть мой баланс", act);
                    if (res < 3) res = CheckSearchAdd(st, "блокнот", ma, top, ref p, "sect6", "Открыть блокнот", act);
                    if (res < 3) res = CheckSearchAdd(st, "масло", ma, top, ref p, "sect10", "Каталог масла и жидкости", act);
                    if (res < 3) res = CheckSearchAdd(st, "менеджер", ma, top, ref p, "менеджер", "Мой менеджер", act);
                    if (res < 3) res = CheckSearchAdd(st, "корзина", ma, top, ref p, "sect8", "Открыть корзину", act);
                    if (res < 3) res = CheckSearchAdd(st, "заказ", ma, top, ref p, "sect7", "Показать мои заказы", act);
                    if (res < 3) res = CheckSearchAdd(st, "офис", ma, top, ref p, "мой офис", "Посмотреть или поменять офис", act);
                    if (res < 3) res = CheckSearchAdd(st, "автомобиль", ma, top, ref p, "newcar", "Добавить транспортное средство", act);
                    if (res < 3) res = CheckSearchAdd(st, "машина", ma, top, ref p, "newcar", "Добавить транспортное средство", act);
                    if (res < 3) res = CheckSearchAdd(st, "мотоцикл", ma, top, ref p, "newcar", "Добавить транспортное средство", act);
                    if (res < 3) res = CheckSearchAdd(st, "сообщения", ma, top, ref p, "сообщения", "Посмотреть последние сообщения", act);
                    if (res < 3) res = CheckSearchAdd(st, "новости", ma, top, ref p, "новости", "Посмотреть новости компании", act);
                    // When the chain ends without an exact match, two catalog suggestions follow
                    // any prefix matches already placed.
                    if (res < 3)
                    {
                        p++; SearchAdd(ma, top, p, "sect9", "Искать в каталоге заменителей", act);
                        p++; SearchAdd(ma, top, p, "sect4", "Помочь подобрать артикул", act);
                    }
                }
                else
                {
                    // Any non-Russian input, such as a part number, gets a single price-lookup
                    // chip in slot 1.
                    p++; SearchAdd(ma, top, p, "sect1", "Узнать цену артикула", act);
                }
            }
            // Hides slots beyond those filled this time, so chips from a previous longer result
            // disappear. Input of 2 characters or fewer leaves p at 0 and hides all three.
            if (p < 1) SearchHide(ma, 1);
            if (p < 2) SearchHide(ma, 2);
            if (p < 3) SearchHide(ma, 3);
        }
        /// <summary>
        /// Walks up the Parent chain from the sender until it reaches the enclosing Cell. Every
        /// step casts to View, so the sender has to sit inside a cell.
        /// </summary>
        public static Cell CellFromSender(object sender)
        {
            while (!(sender is Cell)) sender = ((View)sender).Parent;
            return (Cell)sender;
        }
        /// <summary>
        /// Returns the same edit entry inside the search panel whose text the chip click handler
        /// copies into gSearchString.
        /// </summary>
        public static Entry SearchLineEdit(AbsoluteLayout mn)
        {
            return ((Entry)Common.Utils.FindByClassName(Common.Utils.FindByClassName(mn, "searchpan"), "edit"));
        }
    }
    // строка с долгим нажатием (gLongPressList): кто, удалить, другое действие
    public class LPClass
    {
        public object sender;
        public EventHandler del;
        public Action<object, string> other;
        public string othercaption;
    }
}
