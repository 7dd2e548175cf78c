/*
 * Shows one catalogue screen for the current car, and the constructor's flag picks the mode:
 * replacement groups (1) and their parts (6), maintenance parts (2), accessory groups (3) and
 * items (5), oils and fluids (4), maintenance schedule (7) and one interval (8), or the original
 * catalogue (9 to 11), which is handed to TornevioLaximo or TornevioElcats. For flags 1 to 9 the
 * constructor loads the car list if needed and adds the car menu. ReloadCatalog then builds the
 * mode's URL and fetches JSON, and FillCatalog clears scrlG and calls one Fill method. Parsed rows
 * stay in gList and gList2, so expanding groups, typing a search or applying oil filters redraws
 * from memory without a new request. Tapping a row either pushes another TornevioCatalog with a
 * deeper flag and that row's dictionary, or opens a product popup.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Common;
using System.Linq;
using Xamarin.Essentials;

namespace Brinovo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TornevioCatalog : ContentPage
	{
        /// <summary>
        /// Mode selector passed to the constructor (1 to 11). ReloadCatalog, FillCatalog, the
        /// SizeChanged layout and the timers all branch on it.
        /// </summary>
        int gflag;
        /// <summary>
        /// Shallow copy of the dictionary the caller passed, or an empty dictionary. Deeper pages
        /// read keys such as GroupId, Title, Mileage, name and IsLaximo from it.
        /// </summary>
        Dictionary<string, object> gDic;
        /// <summary>
        /// Search box, created only in mode 1. Its callback writes the text into gFilter.
        /// </summary>
        Common.TornevioEdit searchG;
        /// <summary>
        /// Top-level rows of the last response. Fill methods add an "expanded" key to each row, and
        /// later redraws reuse the list when they are called with a null response.
        /// </summary>
        List<Dictionary<string, object>> gList;
        /// <summary>
        /// Rows of the second maintenance request (Catalogs/TO/Ex), shown by FillTO under the
        /// additional-catalogue heading.
        /// </summary>
        List<Dictionary<string, object>> gList2;
        int gXPos;
        int gYLast;
        /// <summary>
        /// Search text the user has typed. oFilter holds the text that was last rendered, and the
        /// mode-1 timer redraws only when the two differ.
        /// </summary>
        string gFilter;
        string oFilter;
        /// <summary>
        /// Category names (GroupName) chosen in the oil filter popup. When this is null or empty,
        /// FillOil shows every category.
        /// </summary>
        List<string> cFilter;
        /// <summary>
        /// Brand names (CatalogName) chosen in the oil filter popup. When this is null or empty,
        /// FillOil shows every brand.
        /// </summary>
        List<string> bFilter;
        /// <summary>
        /// The "Фильтры" row that opens OilFilterCard. It exists only in mode 4.
        /// </summary>
        TornevioCell filterG;
        /// <summary>
        /// True when the original catalogue is served by TornevioLaximo, false when TornevioElcats
        /// serves it. Flag 9 decides this in ReloadCatalog; flags 10 and 11 read it from the row's
        /// IsLaximo.
        /// </summary>
        bool gOriginLaximo = false;
        TornevioLaximo gLaximo;
        TornevioElcats gElcats;

        /// <summary>
        /// flag selects the mode. dic is the row that led here; it is copied, so adding keys never
        /// touches the caller's dictionary.
        /// </summary>
        public TornevioCatalog (int flag, Dictionary<string, object> dic = null)
		{
			InitializeComponent ();
            gflag = flag;
            if (dic != null) { gDic = new Dictionary<string, object>(dic); } else { gDic = new Dictionary<string, object>(); }
            // Hides the navigation bar, since the page draws its own caption. On iOS it also
            // presents modal pages full screen.
            NavigationPage.SetHasNavigationBar(this, false); Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<Xamarin.Forms.PlatformConfiguration.iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);
            scrlG.BackgroundColor = Color.FromHex(Common.Tools.ColorRenlevexBackground); this.BackgroundColor = Color.FromHex(Common.Tools.ColorRenlevexBackground);
            TornevioTools.BottomMenu(main, "", null);
            string sTitle = "";
            if (flag == 1) { sTitle = "КАТАЛОГ ЗАМЕНИТЕЛЕЙ"; }
            if (flag == 2) { sTitle = "ЗАПЧАСТИ ДЛЯ ТО"; }
            if (flag == 3) { sTitle = "АКСЕССУАРЫ"; }
            if (flag == 4) { sTitle = "МАСЛА И ЖИДКОСТИ"; }
            if (flag == 5) { sTitle = "АКСЕССУАРЫ"; }
            if (flag == 6) { sTitle = "КАТАЛОГ ЗАМЕНИТЕЛЕЙ"; }
            if (flag == 7) { sTitle = "КАЛЕНДАРЬ ТО"; }
            if (flag == 8) { sTitle = Tools.DicValueString(gDic, "name"); }
            if (flag == 9) //Оригинальный каталог
            {
                sTitle = "ОРИГИНАЛЬНЫЙ КАТАЛОГ";
                // Flag 9 creates both engines, because which one is used is only known after
                // ReloadCatalog reads OriginalCatApi from the car. Either engine's selection opens
                // a flag 10 page with the chosen row.
                gLaximo = new TornevioLaximo(delegate (Dictionary<string, object> d) { Navigation.PushAsync(new TornevioCatalog(10, d)); });
                gElcats = new TornevioElcats(delegate (Dictionary<string, object> d) { Navigation.PushAsync(new TornevioCatalog(10, d)); });
                // With no car in the garage, the car menu is added here and scrlG is placed below
                // the 50-point band it occupies.
                if (App.Car == null) { CarMenu(); AbsoluteLayout.SetLayoutBounds(scrlG, new Rectangle(0, Tools.TopGrid + 50, Width, Height - App.BottomTabBar - Tools.TopGrid - 50 - Tools.BottomWindow)); }
            }
            if (flag == 10) //Оригинальный каталог - группа
            {
                // Flag 10 is a group level of the original catalogue. The row's IsLaximo flag
                // decides which engine draws its elements.
                gOriginLaximo = Tools.DicValueBoolean(gDic, "IsLaximo");
                if (gOriginLaximo)
                {
                    sTitle = Tools.DicValueString(gDic, "name");
                    // Picking an element in a Laximo group goes one level deeper, to a flag 11
                    // parts page.
                    gLaximo = new TornevioLaximo(delegate (Dictionary<string, object> d) { Navigation.PushAsync(new TornevioCatalog(11, d)); });
                    gLaximo.ElementStart(this, scrlG, gDic);
                }
                else
                {
                    sTitle = Tools.DicValueString(gDic, "text");
                    // An empty code is turned into null before it is passed to ElementStart.
                    string sCode = Tools.DicValueString(gDic, "code"); if (sCode == "") { sCode = null; }
                    gElcats = new TornevioElcats(delegate (Dictionary<string, object> d) { Navigation.PushAsync(new TornevioCatalog(11, d)); });
                    gElcats.ElementStart(this, scrlG, gDic, sCode);
                }
            }
            if (flag == 11) //Оригинальный каталог - запчасти
            {
                gOriginLaximo = Tools.DicValueBoolean(gDic, "IsLaximo");
                if (gOriginLaximo)
                {
                    sTitle = Tools.DicValueString(gDic, "name");
                    // The Laximo parts page is the last level, so its selection callback does
                    // nothing.
                    gLaximo = new TornevioLaximo(delegate (Dictionary<string, object> d) { });
                    gLaximo.ImageStart(this, scrlG, gDic);
                }
                else
                {
                    sTitle = Tools.DicValueString(gDic, "description");
                    // On the Elcats parts page, a selection opens a flag 10 group page for the
                    // chosen row.
                    gElcats = new TornevioElcats(delegate (Dictionary<string, object> d) { Navigation.PushAsync(new TornevioCatalog(10, d)); });
                    gElcats.ImageStart(this, scrlG, gDic);
                }
            }
            // The left caption button drops both engine references before popping, so the flag 9
            // timer's null checks stop forwarding OnTimer. The right button opens TornevioSearch.
            TornevioTools.TornevioCaption(main, sTitle, Tools.ColorRenlevexScheme + "renlevex_popup_back.png", Tools.ColorRenlevexScheme + "renlevex_search.png", delegate (string s) { if (s == "left") { gLaximo = null; gElcats = null; Navigation.PopAsync(); } if (s == "right") { Navigation.PushAsync(new TornevioSearch(1, null)); } });
            if (gflag == 1)
            {
                // "Button" is the close-button event and clears the text. On every event the
                // current text is copied into gFilter, and the mode-1 timer applies it later, not
                // this callback.
                searchG = new Common.TornevioEdit(Common.TornevioEditType.EditWithClose, null, null, Tools.Width - 20, delegate (int i, string s, Common.TornevioEdit o) { if (s == "Button") { o.Edit1.Text = ""; } gFilter = o.Edit1.Text; });
                searchG.Edit1.Placeholder = "Название детали";
                main.Children.Add(searchG);
            }
            if (gflag == 4)
            {
                // Mode 4 shows a bold "Фильтры" row with a detail arrow. Tapping it opens
                // OilFilterCard.
                filterG = new TornevioCell("", new Dictionary<string, object> { { "right", "Фильтры" }, { "rightcolor", Common.Tools.ColorRenlevexText }, { "rightstyle", "bold" }, { "nextimage", Common.Tools.ColorRenlevexScheme + "renlevex_detail.png" }, { "rightmargin", 10 }, { "height", 30 } }, true, delegate (string s1, object o1, string s2) { OilFilterCard(); });
                main.Children.Add(filterG);
            }
            if (flag == 1 || flag == 2 || flag == 3 || flag == 4 || flag == 5 || flag == 6 || flag == 7 || flag == 8 || flag == 9)
            {
                // The car menu and the first load need App.CarList. When the list is missing, it
                // is reloaded, the current car is picked from it, and only then are the menu and
                // catalogue built. A failed car reload is ignored.
                if (App.CarList == null) { TornevioTools.ReloadCars(delegate { App.CurrentCar(App.CarList); CarMenu(); ReloadCatalog(delegate (string st, string st2) { FillCatalog(st, st2); }); }, delegate (string st) { }); } else { CarMenu(); ReloadCatalog(delegate (string st, string st2) { FillCatalog(st, st2); }); }
            }
            // Lays out scrlG under the caption (TopGrid plus 50), the bottom tab bar and the
            // bottom window. Modes 1 and 4 also fit their search box or filter row, plus a 5-point
            // gap, above the scroll area.
            this.SizeChanged += delegate {
                if (gflag == 1) { AbsoluteLayout.SetLayoutBounds(searchG, new Rectangle(10, Tools.TopGrid + 50, searchG.WidthRequest, searchG.HeightRequest)); AbsoluteLayout.SetLayoutBounds(scrlG, new Rectangle(0, Tools.TopGrid + 50 + searchG.HeightRequest + 5, Width, Height - App.BottomTabBar - Tools.TopGrid - (50 + searchG.HeightRequest + 5) - Tools.BottomWindow)); }
                if (gflag == 4) { AbsoluteLayout.SetLayoutBounds(filterG, new Rectangle(10, Tools.TopGrid + 50, filterG.WidthRequest, filterG.HeightRequest)); AbsoluteLayout.SetLayoutBounds(scrlG, new Rectangle(0, Tools.TopGrid + 50 + filterG.HeightRequest + 5, Width, Height - App.BottomTabBar - Tools.TopGrid - (50 + filterG.HeightRequest + 5) - Tools.BottomWindow)); }
                if (gflag == 2 || gflag == 3 || gflag == 5 || gflag == 6 || gflag == 7 || gflag == 8) { AbsoluteLayout.SetLayoutBounds(scrlG, new Rectangle(0, Tools.TopGrid + 50, Width, Height - App.BottomTabBar - Tools.TopGrid - 50 - Tools.BottomWindow)); }
                // Flags 10 and 11 have no car menu, so their scroll area starts right at TopGrid.
                if (gflag == 10 || gflag == 11) { AbsoluteLayout.SetLayoutBounds(scrlG, new Rectangle(0, Tools.TopGrid, Width, Height - App.BottomTabBar - Tools.TopGrid - Tools.BottomWindow)); }
            };
            gFilter = null; oFilter = null;
            // Polls once a second, for as long as the page runs, instead of redrawing on every
            // keystroke. While no car is selected nothing happens. When the search text changes
            // from non-empty to empty, every group is collapsed, because FillGlobal forces
            // matching groups open during a search. Example: typing "фильтр" opens the groups that
            // hold it, and clearing the box closes them again.
            if (gflag == 1) { Device.StartTimer(TimeSpan.FromSeconds(1), delegate { if (App.Car == null) { return true; } if (gFilter != oFilter) { if (oFilter != "" && oFilter != null) { if ((gFilter == "" || gFilter == null)) { foreach (Dictionary<string, object> d in gList) { d["expanded"] = false; } } } FillGlobal(null, gFilter); } oFilter = gFilter; return true; }); }
            // Flag 9 forwards a one-second tick to whichever original-catalogue engine is active.
            if (gflag == 9) { Device.StartTimer(TimeSpan.FromSeconds(1), delegate { if (gOriginLaximo) { if (gLaximo != null) { gLaximo.OnTimer(); } } else { if (gElcats != null) { gElcats.OnTimer(); } } return true; }); }
		}
        /// <summary>
        /// Adds the car picker at the top of the page. Choosing a car reloads the catalogue. In
        /// flag 9, an entry in ARMINPUT mode instead makes Laximo search by the entered VIN.
        /// </summary>
        private void CarMenu()
        {
            TornevioCarMenu lcm = new TornevioCarMenu(this, delegate (Dictionary<string, object> d) { if (gflag == 9 && Tools.DicValueString(d, "MODE") == "ARMINPUT") { gLaximo.VehicleFindEx(this, scrlG, Tools.DicValueString(d, "Vin")); } else { ReloadCatalog(delegate (string st, string st2) { FillCatalog(st, st2); }); } }, true);
            main.Children.Add(lcm);
            AbsoluteLayout.SetLayoutBounds(lcm, new Rectangle(0, Tools.TopGrid, Tools.Width, lcm.HeightRequest));
            // Init is called only after the menu is in the layout and has its bounds.
            lcm.Init();
        }
        /// <summary>
        /// Builds the request URL for the current mode and the current car's CarId, fetches it, and
        /// passes the raw JSON to fin. With no car, it calls fin(null, null) at once so FillCatalog
        /// shows the "no car" message. Failures go to Error.
        /// </summary>
        private void ReloadCatalog(Action<string, string> fin)
        {
            if (App.Car == null) { fin?.Invoke(null, null); return; }
            string url = "";
            if (gflag == 1) { url = Tools.urlroot2 + "Catalogs/Global/Groups/" + Tools.DicValueString(App.Car, "CarId"); }
            if (gflag == 2) { url = Tools.urlroot2 + "Catalogs/TO/" + Tools.DicValueString(App.Car, "CarId"); }
            if (gflag == 3) { url = Tools.urlroot2 + "Catalogs/Accessory/" + Tools.DicValueString(App.Car, "CarId"); }
            if (gflag == 4) { url = Tools.urlroot2 + "Catalogs/Oil/" + Tools.DicValueString(App.Car, "CarId"); }
            // Accessory items for one group, with the trailing "/1/99" added to the path.
            if (gflag == 5) { url = Tools.urlroot2 + "Catalogs/Accessory/" + Tools.DicValueString(App.Car, "CarId") + "/" + Tools.DicValueString(gDic, "GroupId") + "/1/99"; }
            if (gflag == 6) { url = Tools.urlroot2 + "Catalogs/Global/Groups/" + Tools.DicValueString(App.Car, "CarId") + "/" + Tools.DicValueString(gDic, "GroupId"); }
            if (gflag == 7) { url = Tools.urlroot2 + "Catalogs/TO/Interval/" + Tools.DicValueString(App.Car, "CarId"); }
            // One maintenance interval, addressed by the Mileage of the schedule row that opened
            // this page.
            if (gflag == 8) { url = Tools.urlroot2 + "Catalogs/TO/Interval/" + Tools.DicValueString(App.Car, "CarId") + "/" + Tools.DicValueString(gDic, "Mileage"); }
            if (gflag == 9)
            {
                gOriginLaximo = false;
                // Cars flagged OriginalCatApi use the Elcats groups tree, requested by producer
                // and URL-encoded VIN. Other cars use Laximo, which needs no request here:
                // fin(null, null) lets FillCatalog call gLaximo.CatalogStart.
                if (Tools.DicValueBoolean(App.Car, "OriginalCatApi"))
                {
                    url = Tools.ServerUrl("http://api.elcats.ru/api/GroupsTree/") + Tools.DicValueString(App.Car, "ProducerId") + "/" + Utils.EncodeUrl(Tools.DicValueString(App.Car, "Vin"));
                } else
                {
                    gOriginLaximo = true; fin?.Invoke(null, null); return;
                }
            }
            Tools.Waiting(this, true);
            Utils.GetUrlContent(url, delegate (string st) {
                Tools.Waiting(this, false);
                // Maintenance parts need a second list. In this mode fin runs twice: first right
                // away with (st, null), then with (st, st2) when Catalogs/TO/Ex returns. Each run
                // redraws scrlG from scratch.
                if (gflag == 2)
                {
                    url = Tools.urlroot2 + "Catalogs/TO/Ex/" + Tools.DicValueString(App.Car, "CarId");
                    Tools.Waiting(this, true);
                    Utils.GetUrlContent(url, delegate (string st2) { Tools.Waiting(this, false); fin?.Invoke(st, st2); }, Error, App.Maintoken);
                }
                fin?.Invoke(st, null);
            }, Error, App.Maintoken);
        }
        /// <summary>
        /// Receives the response or responses, clears the scroll view and dispatches to the Fill
        /// method for gflag. ChildFinish closes the batch of added children.
        /// </summary>
        private void FillCatalog(string st, string st2)
        {
            scrlG.ChildClear(true);
            // RenlevexDoubleCard, which defaults to true, chooses two cards per row. wf and ww
            // become the width and height arguments of the Fill methods. Example with width 360:
            // in double mode both are 180, and mode 5 gets 270 for ww; in single mode they are 360
            // and 120.
            bool dubl = (bool)Tools.ApplicationProperty("RenlevexDoubleCard", true);
            int wf = Tools.Width; int ww = Tools.Width / 3;
            if (dubl) { wf = Tools.Width / 2; ww = Tools.Width / 2; if (gflag == 5) { ww = Tools.Width / 2 + Tools.Width / 4; } }
            // Without a car only an explanatory cell is shown.
            if (App.Car == null) { scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object> { { "caption", "Просмотр каталога возможен только для автомобиля в гараже. Необходимо завести как минимум один автомобиль в гараж." } }, false), 0); return; }
            if (gflag == 1) { FillGlobal(st, null); }
            if (gflag == 2) { FillTO(st, st2, wf, ww, dubl); }
            if (gflag == 3) { FillAcessory(st); }
            if (gflag == 4) { FillOil(st); }
            if (gflag == 5) { FillAcessory2(st, wf, ww, dubl); }
            if (gflag == 6) { FillGlobal2(st, wf, ww, dubl); }
            if (gflag == 7) { FillTOCalendar(st); }
            if (gflag == 8) { FillTOCalendar2(st); }
            if (gflag == 9)
            {
                if (gOriginLaximo) { gLaximo.CatalogStart(this, scrlG); } else { gElcats.CatalogStart(this, scrlG, st); }
            }
            scrlG.ChildFinish();
        }
        
        /// <summary>
        /// Lists the schedule intervals from the response's Items. Each row opens a flag 8 page
        /// that gets the row itself, whose name becomes that page's title and whose Mileage goes
        /// into its URL.
        /// </summary>
        private void FillTOCalendar(string st)
        {
            Dictionary<string, object> sd = Utils.DictFromString(st, "", ""); List<Dictionary<string, object>> l = Utils.DatasetFromString(Tools.DicValueString(sd, "Items"), "", "");
            scrlG.ChildClear(true);
            foreach (Dictionary<string, object> d1 in l)
            {
                scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d1), new Dictionary<string, object> { { "caption", Tools.DicValueString(d1, "Name") }, { "height", 40 }, { "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" }, { "rightmargin", 20 } }, true, delegate { Navigation.PushAsync(new TornevioCatalog(8, d1)); }), 10);
            }
            if (l.Count == 0) { scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object> { { "caption", "Для этого автомобился, к сожалению, у нас нет графика ТО" }, { "captionalign", "center" }, { "rightmargin", 20 } }, false), 10); }
        }
        /// <summary>
        /// Draws one interval as operations, then works, then part groups, then parts. Each
        /// operation is a bold heading, with 20 points of space before every heading but the first.
        /// Each work is a framed block that starts with its HTML-stripped name.
        /// </summary>
        private void FillTOCalendar2(string st)
        {
            scrlG.ChildClear(true);
            Dictionary<string, object> sd = Utils.DictFromString(st, "", "");
            List<Dictionary<string, object>> l = Utils.DatasetFromString(Tools.DicValueString(sd, "Operations"), "", "");
            int cntall = 0;
            foreach (Dictionary<string,object> d1 in l)
            {
                cntall += 1;
                if (cntall > 1) { scrlG.ChildAddSpace(20); }
                scrlG.ChildAddLabel(Tools.DicValueString(d1, "OperationName"), "BigBold", Tools.ColorRenlevexText, TextAlignment.Start);
                List<Dictionary<string, object>> l2 = Utils.DatasetFromString(Tools.DicValueString(d1, "Works"), "", "");
                foreach (Dictionary<string, object> d2 in l2)
                {
                    List<Dictionary<string, object>> l3 = Utils.DatasetFromString(Tools.DicValueString(d2, "PartGroups"), "", ""); string s = "";
                    scrlG.FrameStart();
                    scrlG.ChildAdd(new TornevioCell("work", new Dictionary<string, object> { { "caption", Tools.NoHtml(Tools.DicValueString(d2, "WorkName")) }, { "captionstyle", "Bold" }, { "backgroundcolor", Tools.ColorRenlevexFrame }, { "rightmargin", 40 } }, false), 0);
                    // Counts parts across every part group of one work, so a separator comes
                    // before each part except the first in the frame.
                    int lpos = 0;
                    foreach (Dictionary<string, object> d3 in l3)
                    {
                        List<Dictionary<string, object>> l4 = Utils.DatasetFromString(Tools.DicValueString(d3, "Parts"), "", "");
                        // A named part group adds a "Понадобится <GroupName>" line to each of its
                        // parts.
                        s = ""; if (Tools.DicValueString(d3, "GroupName") != "") { s = "Понадобится " + Tools.DicValueString(d3, "GroupName"); }
                        foreach (Dictionary<string, object> d4 in l4)
                        {
                            lpos += 1;
                            if (lpos > 1) { scrlG.ChildAddSeparator(10); }
                            string s2 = "Оригинальный";
                            string scolor = Tools.ColorRenlevexText;
                            // PartType sets the third detail line and its colour: 1 is
                            // "Оригинальный" in green, 2 "Рекомендуем" in blue, 3 "Бюджетный
                            // вариант", 4 "В каталоге по спецификациям". Any other value keeps
                            // "Оригинальный" in the normal text colour.
                            if (Tools.DicValueString(d4, "PartType") == "1") { scolor = Tools.ColorRenlevexGreen; }
                            if (Tools.DicValueString(d4, "PartType") == "2") { s2 = "Рекомендуем"; scolor = Tools.ColorRenlevexBlue; }
                            if (Tools.DicValueString(d4, "PartType") == "3") { s2 = "Бюджетный вариант"; }
                            if (Tools.DicValueString(d4, "PartType") == "4") { s2 = "В каталоге по спецификациям"; }
                            // ProductId is overwritten with ProductIdEnc before the row is
                            // serialized, so the popup gets that identifier.
                            d4["ProductId"] = Tools.DicValueString(d4, "ProductIdEnc");
                            scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d4), new Dictionary<string, object> { { "caption", Tools.DicValueString(d4, "CatalogName") }, { "captionstyle", "bold" }, { "detail", Tools.DicValueString(d4, "PartDescription") }, { "detail2", s }, { "detail3", s2 }, { "detailcolor", Tools.ColorRenlevexText }, { "detail2color", Tools.ColorRenlevexText }, { "detail3color", scolor }, { "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" }, { "rightmargin", 40 }, { "backgroundcolor", Tools.ColorRenlevexFrame } }, true, delegate { TornevioTools.ProductPopup(this, d4, true, false, false, null); }), 0);                            
                        }
                    }
                    scrlG.FrameEnd();
                }
            }
        }
        /// <summary>
        /// Renders the main and additional maintenance lists. A null response keeps the list
        /// already in memory, which lets the second call from ReloadCatalog update only gList2.
        /// </summary>
        private void FillTO(string st, string st2, double iw, double ih, bool dubl)
        {
            gXPos = 0;
            if (st != null)
            {
                gList = Utils.DatasetFromString(st, "", "");
            }
            if (st2 != null)
            {
                gList2 = Utils.DatasetFromString(st2, "", "");
            }
            StackOrientation so = StackOrientation.Horizontal;
            // Single mode stacks full-width cards with a horizontal layout inside. Double mode
            // uses vertical cards placed two per AbsoluteLayout row.
            if (dubl) { so = StackOrientation.Vertical; }
            int co = 2; AbsoluteLayout lo = null;
            if (gList != null && gList.Count > 0)
            {
                // co starts at 2 so the first card opens a new row.
                gXPos = 0; scrlG.ChildAdd(new TornevioCell("cap", new Dictionary<string, object> { { "caption", "Основной каталог" }, { "captionstyle", "BigBold" } }, false), 0); co = 2;
                foreach (Dictionary<string,object> d in gList)
                {
                    TornevioCatalogCell c = new TornevioCatalogCell(Utils.JsonFromObject(d), new Dictionary<string, object> { { "caption", Tools.DicValueString(d, "PartNumber") }, { "captionstyle", "bold" }, { "detail", Tools.DicValueString(d, "Description") }, { "right", Tools.DicValueString(d, "Count") + " шт." }, { "rightstyle", "Bold" } }, so, iw, ih, delegate (string s) { TornevioTools.ProductPopup(this, d, true, false, false, null); });
                    if (!dubl) { scrlG.ChildAdd(c, 0); }
                    else
                    {
                        co += 1;
                        if (co > 2) { co = 1; if (lo != null) { scrlG.ChildAdd(lo, 0); } lo = new AbsoluteLayout(); }
                        // Row height comes from the row's first card alone.
                        if (co == 1) { lo.Children.Add(c, new Point(0, 0)); lo.WidthRequest = Tools.Width; lo.HeightRequest = c.HeightRequest; }
                        else { lo.Children.Add(c, new Point(c.WidthRequest, 0)); }
                    }
                }
                if (dubl) { scrlG.ChildAdd(lo, 0); }
            }
            if (gList2 != null && gList2.Count > 0)
            {
                // lo and co are reset so the additional list never shares a row with the last main
                // card.
                gXPos = 0; scrlG.ChildAdd(new TornevioCell("cap", new Dictionary<string, object> { { "caption", "Дополнительный каталог" }, { "captionstyle", "BigBold" } }, false), 0); lo = null; co = 2;
                foreach (Dictionary<string, object> d in gList2)
                {
                    // The additional list shows Count2 as it comes, while the main list appends "
                    // шт." to Count.
                    TornevioCatalogCell c = new TornevioCatalogCell(Utils.JsonFromObject(d), new Dictionary<string, object> { { "caption", Tools.DicValueString(d, "PartNumber") }, { "captionstyle", "bold" }, { "detail", Tools.DicValueString(d, "Description") }, { "right", Tools.DicValueString(d, "Count2") }, { "rightstyle", "Bold" } }, so, iw, ih, delegate (string s) { TornevioTools.ProductPopup(this, d, true, false, false, null); });
                    if (!dubl) { scrlG.ChildAdd(c, 0); }
                    else
                    {
                        co += 1;
                        if (co > 2) { co = 1; if (lo != null) { scrlG.ChildAdd(lo, 0); } lo = new AbsoluteLayout(); }
                        if (co == 1) { lo.Children.Add(c, new Point(0, 0)); lo.WidthRequest = Tools.Width; lo.HeightRequest = c.HeightRequest; }
                        else { lo.Children.Add(c, new Point(c.WidthRequest, 0)); }
                    }
                }
                if (dubl) { scrlG.ChildAdd(lo, 0); }
            }
            if ((gList == null || gList.Count == 0) && (gList2 == null || gList2.Count == 0)) { scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object> { { "caption", "Для этого автомобился, к сожалению, у нас нет каталога ТО" }, { "captionalign", "center" }, { "rightmargin", 20 } }, false), 10); }
        }
        /// <summary>
        /// Draws the accessory groups as an expandable tree. A new response expands every group.
        /// Tapping a header flips its flag and redraws with a null response, so the tree comes from
        /// gList without a request.
        /// </summary>
        private void FillAcessory(string st)
        {
            scrlG.ChildClear(true);
            if (st != null)
            {
                gList = Utils.DatasetFromString(st, "", "");
                foreach (Dictionary<string,object> d in gList) { d["expanded"] = true; }
            }
            foreach (Dictionary<string,object> d in gList)
            {
                string simage = Tools.ColorRenlevexScheme + "renlevex_plus.png"; if (Tools.ToBoolean(Tools.DicValueString(d, "expanded"))) { simage = Tools.ColorRenlevexScheme + "renlevex_minus.png"; }
                scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d), new Dictionary<string, object> { { "caption", Tools.DicValueString(d, "Name") }, { "image", simage }, { "height", 40 } }, false, delegate { d["expanded"] = !Tools.DicValueBoolean(d, "expanded"); FillAcessory(null); }), 0);
                if (Tools.ToBoolean(Tools.DicValueString(d, "expanded")))
                {
                    // Children come from each group's Items string, which is parsed again on every
                    // redraw.
                    List<Dictionary<string, object>> l = Utils.DatasetFromString(Tools.DicValueString(d, "Items"), "", "");
                    foreach (Dictionary<string, object> d2 in l)
                    {
                        // An accessory item opens a flag 5 page with its Title and GroupId.
                        scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d2), new Dictionary<string, object> { { "leftmargin", 35 }, { "caption", Tools.DicValueString(d2, "Name") }, { "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" }, { "height", 40 } }, true, delegate { Navigation.PushAsync(new TornevioCatalog(5, new Dictionary<string, object> { { "Title", Tools.DicValueString(d2, "Name") }, { "GroupId", Tools.DicValueString(d2, "GroupId") } })); }), 0);
                    }
                }
            }
            if (gList.Count == 0) { scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object> { { "caption", "Для выбранного автомобился, к сожалению, у нас нет каталога аксессуаров" }, { "captionalign", "center" }, { "rightmargin", 20 } }, false), 10); }
        }
        /// <summary>
        /// Lists the products of one accessory group under the Title taken from gDic. Products
        /// without ImageUrl show the local photo_gray.png placeholder.
        /// </summary>
        private void FillAcessory2(string st, double iw, double ih, bool dubl)
        {
            if (st != null)
            {
                Dictionary<string, object> sd = Utils.DictFromString(st, "", ""); gList = Utils.DatasetFromString(Tools.DicValueString(sd, "Items"), "", "");
            }
            if (gList != null && gList.Count > 0)
            {
                scrlG.ChildAdd(new TornevioCell("cap", new Dictionary<string, object> { { "caption", Tools.DicValueString(gDic, "Title") }, { "captionstyle", "BigBold" } }, false), 0);
                foreach (Dictionary<string, object> d in gList)
                {
                    string image = Tools.DicValueString(d, "ImageUrl"); if (image == "") { image = "photo_gray.png"; }
                    scrlG.FrameStart();
                    scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d), new Dictionary<string, object> { { "caption", Tools.DicValueString(d, "FirmName") + " " + Tools.DicValueString(d, "PartNumber") }, { "captionstyle", "bold" }, { "detail", Tools.DicValueString(d, "Description") }, { "detailcolor", Tools.ColorRenlevexText }, { "detail2", Tools.DicValueString(d, "Description2") }, { "detail2color", Tools.ColorRenlevexText }, { "detail3", Tools.DicValueString(d, "Comments") }, { "detail3color", Tools.ColorRenlevexText }, { "imagevalign", "start" }, { "rightmargin", 40 }, { "image", Tools.CorrectUrl(image, true) }, { "imagesize", "1/4" }, { "backgroundcolor", Tools.ColorRenlevexFrame } }, false, delegate { TornevioTools.ProductPopup(this, d, true, false, false, null); }), 0);
                    scrlG.FrameEnd();
                }
            }
        }
        /// <summary>
        /// Draws the replacement groups as an expandable tree filtered by the gFilter field. A new
        /// response resets every group to collapsed, shows any server Message as a warning, and
        /// takes the rows from Items.
        /// </summary>
        private void FillGlobal(string st, string filter)
        {
            scrlG.ChildClear(true);
            if (st != null)
            {
                Dictionary<string, object> sd = Utils.DictFromString(st, "", "");
                if (Tools.DicValueString(sd, "Message") != "") { Tools.MessageDialog(MessageDialogType.Warning, "Каталог заменителей", Tools.DicValueString(sd, "Message"), "OK"); }
                gList = Utils.DatasetFromString(Tools.DicValueString(sd, "Items"), "", "");
                foreach (Dictionary<string, object> d in gList) { d["expanded"] = false; }
            }
            if (gList != null)
            {
                foreach (Dictionary<string, object> d in gList)
                {
                    string simage = Tools.ColorRenlevexScheme + "renlevex_plus.png"; if (Tools.ToBoolean(Tools.DicValueString(d, "expanded"))) { simage = Tools.ColorRenlevexScheme + "renlevex_minus.png"; }
                    // A group is listed when there is no filter, or when its Name or its raw Nodes
                    // text contains the filter, ignoring case. Because Nodes is the serialized
                    // child list, text anywhere in it counts as a match.
                    if ((gFilter == null || gFilter == "" || Tools.DicValueString(d, "Name").ToLower().Contains(gFilter.ToLower()) || Tools.DicValueString(d, "Nodes").ToLower().Contains(gFilter.ToLower())))
                    {
                        // A group matched through its children is forced open, so the matching
                        // children show. Example: with the filter "фильтр", a group holding a
                        // "Масляный фильтр" node is expanded and only that node is listed.
                        if (gFilter != null && gFilter != "" && Tools.DicValueString(d, "Nodes").ToLower().Contains(gFilter.ToLower())) { d["expanded"] = true; }
                        scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d), new Dictionary<string, object> { { "caption", Tools.DicValueString(d, "Name") }, { "image", simage }, { "height", 40 } }, false, delegate { d["expanded"] = !Tools.DicValueBoolean(d, "expanded"); FillGlobal(null, gFilter); }), 0);
                    }
                    if (Tools.ToBoolean(Tools.DicValueString(d, "expanded")))
                    {
                        List<Dictionary<string, object>> l = Utils.DatasetFromString(Tools.DicValueString(d, "Nodes"), "", "");
                        foreach (Dictionary<string, object> d2 in l)
                        {
                            // Under an expanded group, only children whose Name contains the
                            // filter are listed.
                            if ((gFilter == null || gFilter == "" || Tools.DicValueString(d2, "Name").ToLower().Contains(gFilter.ToLower())))
                            {
                                // A replacement group opens a flag 6 page with its Title and
                                // GroupId.
                                scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d2), new Dictionary<string, object> { { "leftmargin", 35 }, { "caption", Tools.DicValueString(d2, "Name") }, { "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" }, { "height", 40 } }, true, delegate { Navigation.PushAsync(new TornevioCatalog(6, new Dictionary<string, object> { { "Title", Tools.DicValueString(d2, "Name") }, { "GroupId", Tools.DicValueString(d2, "GroupId") } })); }), 0);
                            }
                        }
                    }

                }
            }
            if (gList == null || gList.Count == 0) { scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object> { { "caption", "Для выбранного автомобился, к сожалению, у нас нет указанного каталога" }, { "captionalign", "center" }, { "rightmargin", 20 } }, false), 10); }
        }
        /// <summary>
        /// A cell's ClassId is the JSON of its product row, so any row of a product card rebuilds
        /// that product and opens its popup.
        /// </summary>
        void OnGlobal2Click(string s, object o, string s2)
        {
            Dictionary<string, object> d = Utils.DictFromString((o as TornevioCell).ClassId, "", "");
            TornevioTools.ProductPopup(this, d, true, false, false, null);
        }
        /// <summary>
        /// Lists replacement parts for one group. Unlike FillGlobal, the rows are parsed from the
        /// whole response, not from Items. Each part is a frame with a header cell followed by
        /// key/value rows from Criteria and then Info.
        /// </summary>
        private void FillGlobal2(string st, double iw, double ih, bool dubl)
        {
            if (st != null)
            {
                Dictionary<string, object> sd = Utils.DictFromString(st, "", "");
                if (Tools.DicValueString(sd, "Message") != "") { Tools.MessageDialog(MessageDialogType.Warning, "Каталог заменителей", Tools.DicValueString(sd, "Message"), "OK"); }
                gList = Utils.DatasetFromString(st, "", "");
            }
            if (gList != null && gList.Count > 0)
            {
                foreach (Dictionary<string, object> d in gList)
                {
                    scrlG.FrameStart();

                    scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d), new Dictionary<string, object> { { "caption", Tools.DicValueString(d, "CatalogName") + " " + Tools.DicValueString(d, "PartNumber") }, { "captionstyle", "bold" }, { "detail", Tools.DicValueString(d, "Description") }, { "detailcolor", Tools.ColorRenlevexText }, { "height", 30 }, { "rightmargin", 40 }, { "backgroundcolor", Tools.ColorRenlevexFrame } }, false, OnGlobal2Click), 0);
                    if (Tools.DicValueString(d, "Criteria") != "")
                    {
                        List<Dictionary<string, object>> l = Utils.DatasetFromString(Tools.DicValueString(d, "Criteria"), "", "");
                        foreach (Dictionary<string, object> d2 in l)
                        {
                            // An empty value is replaced with a single space before it is used as
                            // the right-hand text.
                            string detail = Tools.DicValueString(d2, "value").Trim(); if (detail == "") { detail = " "; }
                            scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d), new Dictionary<string, object> { { "caption", Tools.DicValueString(d2, "key").Trim() }, { "captioncolor", Tools.ColorRenlevexGrayText }, { "right", detail }, { "rightcolor", Tools.ColorRenlevexText }, { "height", 30 }, { "rightmargin", 40 }, { "backgroundcolor", Tools.ColorRenlevexFrame } }, false, OnGlobal2Click), 0);
                        }
                    }
                    if (Tools.DicValueString(d, "Info") != "")
                    {
                        List<Dictionary<string, object>> l = Utils.DatasetFromString(Tools.DicValueString(d, "Info"), "", "");
                        foreach (Dictionary<string, object> d2 in l)
                        {
                            string detail = Tools.DicValueString(d2, "value").Trim(); if (detail == "") { detail = " "; }
                            scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d), new Dictionary<string, object> { { "caption", Tools.DicValueString(d2, "key").Trim() }, { "captioncolor", Tools.ColorRenlevexGrayText }, { "right", detail }, { "rightcolor", Tools.ColorRenlevexText }, { "height", 30 }, { "rightmargin", 40 }, { "backgroundcolor", Tools.ColorRenlevexFrame } }, false, OnGlobal2Click), 0);
                        }
                    }
                    scrlG.FrameEnd();
                }
            }
        }
        /// <summary>
        /// Opens an oil product. It first fetches the product to read its Volume list, so that one
        /// specific packaging is shown. The popup opens directly when the tapped ProductId is in
        /// that list, when the list has exactly one entry (whose ProductId is used), or when the
        /// product has no Volume field.
        /// </summary>
        void OnOilClick(string s, object o, string s2)
        {
            Dictionary<string, object> d = Utils.DictFromString((o as TornevioCell).ClassId, "", "");
            Tools.Waiting(this, true);
            Utils.GetUrlContent(Tools.urlroot2 + "Catalog/Product/" + Tools.DicValueString(d, "ProductId"), delegate (string stp) {
                Tools.Waiting(this, false);
                Dictionary<string, object> dic = Utils.DictFromString(stp, "", "");
                if (Tools.DicValueString(dic, "Volume") != "")
                {
                    List<Dictionary<string, object>> l = Utils.DatasetFromString(Tools.DicValueString(dic, "Volume"), "", "");
                    if (l.Count > 0)
                    {
                        bool inVolume = false; foreach (Dictionary<string, object> ds in l) { if (Tools.DicValueString(ds, "ProductId") == Tools.DicValueString(d, "ProductId")) { inVolume = true; break; } }
                        if (inVolume) { TornevioTools.ProductPopup(this, d, true, false, false, null); return; }
                        if (l.Count == 1) { d["ProductId"] = Tools.DicValueString(l[0], "ProductId"); TornevioTools.ProductPopup(this, d, true, false, false, null); return; }
                        // With several volumes and no match, a radio list lets the user pick one.
                        // The first entry is preselected, and every cell shares radiogroup 1, so
                        // ChildSelectRadio keeps only one selected.
                        TornevioPopup gvol = new TornevioPopup("volumeCard", main, "Выбор объема", Tools.ColorRenlevexFrame, true, true, false);
                        int ccnt = 0;
                        foreach (Dictionary<string, object> d2 in l)
                        {
                            ccnt += 1; d2["caption"] = Tools.DicValueString(d2, "Volume"); d2["radio"] = (ccnt == 1); d2["backgroundcolor"] = Tools.ColorRenlevexFrame; d2["height"] = 40; d2["rightmargin"] = 20; d2["radiogroup"] = 1;
                            gvol.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(d2), d2, false, delegate (string s3, object o3, string s4) { gvol.MainScroll.ChildSelectRadio(o3); }), 0);
                        }
                        gvol.MainScroll.ChildAddSpace(10);
                        gvol.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Выбрать", Tools.Width - 20, delegate (object o2, EventArgs e2) {
                            string sv = "";
                            // Takes the ProductId of the first radio cell marked selected. It then
                            // closes the picker and opens the popup with that id and the fetched
                            // PartNumber.
                            foreach (View v in gvol.MainScroll.gMainLayer.Children) { if (v is TornevioCell && Tools.DicValueBoolean((v as TornevioCell).Content, "radio")) { sv = Tools.DicValueString((v as TornevioCell).Content, "ProductId"); break; } }
                            if (sv != "") { gvol.Close(); d["ProductId"] = sv; d["PartNumber"] = Tools.DicValueString(dic, "PartNumber"); TornevioTools.ProductPopup(this, d, true, false, false, null); }
                        }), 10);
                        gvol.MainScroll.ChildAddSpace(20);
                        gvol.Show();
                        return;
                    }
                }
                else { TornevioTools.ProductPopup(this, d, true, false, false, null); return; }
            }, Error, App.Maintoken);
        }
        /// <summary>
        /// Draws the oils and fluids list, applying the category filter, the brand filter and
        /// gDic's GroupId. A new response shows any Message as a warning and is parsed as a whole
        /// into gList. A null response redraws from the cached list, which is how OilFilterCard
        /// refreshes it.
        /// </summary>
        private void FillOil(string st)
        {
            scrlG.ChildClear(true);
            if (st != null)
            {
                Dictionary<string, object> sd = Utils.DictFromString(st, "", "");
                if (Tools.DicValueString(sd, "Message") != "") { Tools.MessageDialog(MessageDialogType.Warning, "Масла и жидкости", Tools.DicValueString(sd, "Message"), "OK"); }
                gList = Utils.DatasetFromString(st, "", "");
            }
            if (gList != null && gList.Count > 0)
            {
                // With a GroupId in gDic, only rows whose UCatGroupId equals it are shown, and
                // group headings are left out. Without it, every category gets its own bold
                // heading.
                string sgrp = ""; if (gDic != null) { sgrp = Tools.DicValueString(gDic, "GroupId"); }
                foreach (Dictionary<string,object> d in gList)
                {
                    if (cFilter != null && cFilter.Count > 0) { if (cFilter.IndexOf(Tools.DicValueString(d, "GroupName")) < 0) { continue; } }
                    if (sgrp != "") { if (Tools.DicValueString(d, "UCatGroupId") != sgrp) { continue; } }
                    if (sgrp == "") { scrlG.ChildAdd(new TornevioCell("cap", new Dictionary<string, object> { { "caption", Tools.DicValueString(d, "GroupName") }, { "captionstyle", "BigBold" } }, false), 0); }
                    List<Dictionary<string, object>> l = Utils.DatasetFromString(Tools.DicValueString(d, "Items"), "", "");
                    foreach (Dictionary<string, object> d2 in l)
                    {
                        if (bFilter != null && bFilter.Count > 0) { if (bFilter.IndexOf(Tools.DicValueString(d2, "CatalogName")) < 0) { continue; } }
                        scrlG.FrameStart(); AbsoluteLayout lay = new AbsoluteLayout();
                        // Rating appears to be on a 0 to 100 scale and is shown as stars out of 5.
                        // Example: 84 / 100 * 5 gives "4.2".
                        if (Tools.DicValueInt(d2, "Rating") > 0)
                        {
                            TornevioCell lc1 = new TornevioCell(Utils.JsonFromObject(d), new Dictionary<string, object> { { "caption", (Tools.DicValueDouble(d2, "Rating") / 100 * 5).ToString("0.0") }, { "image", "renlevex_star_f.png" }, { "height", 30 }, { "rightmargin", 40 }, { "backgroundcolor", Tools.ColorRenlevexFrame } }, false);
                            lay.Children.Add(lc1, new Point(0, 0)); lay.HeightRequest = lc1.HeightRequest;
                        }
                        // PartNumber is copied from ProductMarking before serializing, so the
                        // cell's JSON carries a PartNumber for the popup.
                        d2["PartNumber"] = Tools.DicValueString(d2, "ProductMarking");
                        TornevioCell lc2 = new TornevioCell(Utils.JsonFromObject(d2), new Dictionary<string, object> { { "caption", Tools.DicValueString(d2, "CatalogName") + " " + Tools.DicValueString(d2, "ProductMarking") }, { "captionstyle", "bold" }, { "detail", Tools.DicValueString(d2, "Description") }, { "detailcolor", Tools.ColorRenlevexText }, { "height", 30 }, { "rightmargin", 110 }, { "backgroundcolor", Tools.ColorRenlevexFrame } }, false, OnOilClick);
                        // The name cell sits 70 points to the right, next to the rating. The row
                        // takes the taller of the two heights.
                        lay.Children.Add(lc2, new Point(70, 0)); if (lay.HeightRequest < lc2.HeightRequest) { lay.HeightRequest = lc2.HeightRequest; }
                        scrlG.ChildAdd(lay, 0);
                        AbsoluteLayout lay2 = new AbsoluteLayout();
                        // The second row has the 70-point product image on the left and the spec
                        // rows stacked at x 70. The image cell and every spec cell open the
                        // product through OnOilClick.
                        TornevioCell lc3 = new TornevioCell(Utils.JsonFromObject(d2), new Dictionary<string, object> { { "caption", "  " }, { "image", Tools.CorrectUrl(Tools.DicValueString(d2, "ImageUrl"), true) }, { "imagesize", 70 }, { "rightmargin", 110 }, { "backgroundcolor", Tools.ColorRenlevexFrame } }, false, OnOilClick);
                        lay2.Children.Add(lc3, new Point(0, 0)); lay2.HeightRequest = lc3.HeightRequest;
                        List<Dictionary<string, object>> l2 = new List<Dictionary<string, object>>();
                        if (Tools.DicValueDouble(d2, "Volume") > 0) { l2.Add(new Dictionary<string, object> { { "key", "Необходимый объем" }, { "value", Tools.DicValueString(d2, "Volume") + " л." } }); }
                        l2.Add(new Dictionary<string, object> { { "key", "Класс" }, { "value", Tools.DicValueString(d2, "Grade") } });
                        l2.Add(new Dictionary<string, object> { { "key", "Условия эксплуатации" }, { "value", Tools.DicValueString(d2, "WorkMode") } });
                        Dictionary<string, object> dint = Utils.DictFromString(Tools.DicValueString(d2, "Interval"), "", "");
                        // The km and month parts of Interval are joined with no separator and
                        // trimmed. The row is added only if the result is not empty.
                        string sint = ""; if (Tools.DicValueString(dint, "km") != "") { sint = Tools.DicValueString(dint, "km"); } if (Tools.DicValueString(dint, "month") != "") { sint += Tools.DicValueString(dint, "month"); } sint = sint.Trim();
                        if (sint != "") { l2.Add(new Dictionary<string, object> { { "key", "Интервал замены" }, { "value", sint } }); }
                        double top = 0;
                        foreach (Dictionary<string, object> d3 in l2)
                        {
                            TornevioCell lcb = new TornevioCell(Utils.JsonFromObject(d2), new Dictionary<string, object> { { "caption", Tools.DicValueString(d3, "key") }, { "captioncolor", Tools.ColorRenlevexGrayText }, { "right", Tools.DicValueString(d3, "value") }, { "rightcolor", Tools.ColorRenlevexText }, { "height", 25 }, { "rightmargin", 110 }, { "backgroundcolor", Tools.ColorRenlevexFrame } }, false, OnOilClick);
                            lay2.Children.Add(lcb, new Point(70, top)); top += lcb.HeightRequest;
                        }
                        // Row height is the larger of the image height and the stacked spec rows.
                        // Example: four 25-point rows give top 100, which wins over a shorter
                        // image cell.
                        if (lay2.HeightRequest < top) { lay2.HeightRequest = top; }
                        scrlG.ChildAdd(lay2, 0);
                        scrlG.FrameEnd();
                    }
                }
            }
        }
        /// <summary>
        /// Builds the filter popup from the cached oil list. Categories (GroupName) and brands
        /// (CatalogName) are collected without duplicates, in first-seen order. Cells already in
        /// cFilter or bFilter start checked. The category section appears only when gDic has no
        /// "groupid".
        /// </summary>
        private void OilFilterCard()
        {
            if (App.Car == null || gList == null) { return; }
            List<string> cats = new List<string>();
            List<string> brends = new List<string>();
            foreach (Dictionary<string,object> d in gList)
            {
                if (cats.IndexOf(Tools.DicValueString(d, "GroupName")) < 0) { cats.Add(Tools.DicValueString(d, "GroupName")); }
                List<Dictionary<string, object>> l = Utils.DatasetFromString(Tools.DicValueString(d, "Items"), "", "");
                foreach (Dictionary<string,object> d2 in l)
                {
                    if (brends.IndexOf(Tools.DicValueString(d2, "CatalogName")) < 0) { brends.Add(Tools.DicValueString(d2, "CatalogName")); }
                }
            }
            TornevioPopup lpp = new TornevioPopup("filtercard", main, "Фильтры", Tools.ColorRenlevexFrame, true, true, false);
            if (gDic == null || Tools.DicValueString(gDic, "groupid") == "")
            {
                lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object> { { "caption", "Категории" }, { "captionstyle", "Bold" }, { "backgroundcolor", Tools.ColorRenlevexFrame }, { "rightmargin", 40 } }, false), 10);
                foreach (string s in cats)
                {
                    bool selected = false; if (cFilter != null) { selected = (cFilter.IndexOf(s) >= 0); }
                    // Tapping a category or brand flips its "checked" value and redraws the cell.
                    // The ClassId "cat" or "brend" tells the two kinds apart when they are
                    // collected.
                    lpp.MainScroll.ChildAdd(new TornevioCell("cat", new Dictionary<string, object> { { "caption", s }, { "checked", selected }, { "backgroundcolor", Tools.ColorRenlevexFrame }, { "rightmargin", 40 }, { "height", 30 } }, false, delegate (string s1, object o1, string s2) { (o1 as TornevioCell).Content["checked"] = !Tools.DicValueBoolean((o1 as TornevioCell).Content, "checked"); (o1 as TornevioCell).UpdateContent((o1 as TornevioCell).Content); }), 10);
                }
            }
            lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object> { { "caption", "Бренды" }, { "captionstyle", "Bold" }, { "backgroundcolor", Tools.ColorRenlevexFrame }, { "rightmargin", 40 } }, false), 10);
            foreach (string s in brends)
            {
                bool selected = false; if (bFilter != null) { selected = (bFilter.IndexOf(s) >= 0); }
                lpp.MainScroll.ChildAdd(new TornevioCell("brend", new Dictionary<string, object> { { "caption", s }, { "checked", selected }, { "backgroundcolor", Tools.ColorRenlevexFrame }, { "height", 30 }, { "rightmargin", 40 } }, false, delegate (string s1, object o1, string s2) {  (o1 as TornevioCell).Content["checked"] = !Tools.DicValueBoolean((o1 as TornevioCell).Content, "checked"); (o1 as TornevioCell).UpdateContent((o1 as TornevioCell).Content); }), 10);
            }
            lpp.MainScroll.ChildAddSpace(20);
            // Rebuilds both filters from scratch out of the checked cells, then closes the popup.
            // If nothing is checked, a list stays empty, and FillOil treats that as no filter.
            lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Показать", Tools.Width - 40, delegate (object o, EventArgs e) {
                cFilter = new List<string>();
                bFilter = new List<string>();
                foreach (View v in lpp.MainScroll.gMainLayer.Children) {
                    if (v is TornevioCell) {
                        if ((v as TornevioCell).ClassId == "cat" && Tools.DicValueBoolean((v as TornevioCell).Content, "checked")) { cFilter.Add(Tools.DicValueString((v as TornevioCell).Content, "caption")); }
                        if ((v as TornevioCell).ClassId == "brend" && Tools.DicValueBoolean((v as TornevioCell).Content, "checked")) { bFilter.Add(Tools.DicValueString((v as TornevioCell).Content, "caption")); }
                    }
                }
                // The redraw runs once, 500 ms later (the timer returns false), with the waiting
                // indicator shown. FillOil(null) reuses gList instead of downloading again.
                lpp.Close(); Tools.Waiting(this, true); Device.StartTimer(TimeSpan.FromMilliseconds(500), delegate { FillOil(null); Tools.Waiting(this, false); return false; });
            }), 20);
            lpp.MainScroll.ChildAddSpace(20);
            lpp.Show();
        }
        /// <summary>
        /// Shared failure handler for every request on this page. It hides the waiting indicator
        /// and shows the error only when App.CheckAuthorize returns false.
        /// </summary>
        private async void Error(string message) { Tools.Waiting(this, false); if (await App.CheckAuthorize(main, this)) { return; } Tools.MessageDialog(MessageDialogType.Error, "Ошибка", App.Message(message), "OK"); }

        /// <summary>
        /// Sets the status bar style to match the dark theme whenever the page appears.
        /// </summary>
        protected override void OnAppearing()
        {
            PlatformApp.StatusBarStyle(Tools.ColorThemeDark);
        }

    }
}
