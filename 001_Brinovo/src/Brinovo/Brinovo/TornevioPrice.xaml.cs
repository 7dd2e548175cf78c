/*
 * Loads a product's price offers from a server, groups them by product group, filters and sorts
 * them, and shows them in a scrolling list twenty parts at a time, loading more when the user
 * scrolls to the end. On the first appearance with flag 1, the page makes sure the colour and
 * group description lists are cached in App, then LoadPrice posts the request. The reply goes
 * either to GroupOk, which asks the user to pick one catalog entry, or to PriceOk, which builds
 * the groups, the catalog list and the price and delivery bounds and then renders page one through
 * PriceNextPage and DoFilter. The filter values and the next page number live in gDic, and the
 * sort key lives in gSort, which is saved under the PriceSort key. Basket buttons on the price
 * rows add or remove items through the server. Rows of Type "2" instead open a map-or-list popup
 * of other points.
 */
using Common;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using static Common.Utils;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TornevioPrice : ContentPage
    {
        /// <summary>
        /// Flag passed to the constructor; only the value 1 reads product identifiers from the
        /// dictionary and triggers loading in OnAppearing.
        /// </summary>
        int gflag;
        /// <summary>
        /// Number of parts in the last price reply; zero selects the "not on sale" label in
        /// PriceNextPage instead of the "nothing passed the filter" label.
        /// </summary>
        int gCount;
        /// <summary>
        /// Shallow copy of the caller's dictionary; besides the identifiers it later holds
        /// filterPriceFrom/To, filterDeliveryFrom/To, filterProducerName and nextpage, so these
        /// keys never reach the caller's dictionary.
        /// </summary>
        Dictionary<string, object> gDic;
        /// <summary>
        /// One bucket per entry of App.GroupDescriptionList, sorted by ascending id; each bucket
        /// collects the parts whose ProductGroupID matches, and this order decides the order of
        /// group sections in the list.
        /// </summary>
        List<Groups> gGroups;
        /// <summary>
        /// Price and delivery bounds over all price rows not of Type "2" in the last reply; they
        /// stay at -1 until the first such row is seen and serve as the slider limits in
        /// FilterPopup.
        /// </summary>
        private int gPriceMin;
        private int gPriceMax;
        private int gDeliveryMin;
        private int gDeliveryMax;
        /// <summary>
        /// Product identifiers; LoadPrice sends only the first non-empty one in the order
        /// ProductId, barcode, part number.
        /// </summary>
        private string gProductId;
        private string gBarcode;
        private string gPartno;
        /// <summary>
        /// When non-empty, GroupOk keeps only the catalog entry whose Id equals this value.
        /// </summary>
        private string gCatalogId;
        /// <summary>
        /// True until the first OnAppearing, so the server is queried once and not again each time
        /// the page reappears after a pushed page or popup.
        /// </summary>
        bool gStarting;
        /// <summary>
        /// Set once every filtered row has been rendered; it stops the scroll handler from asking
        /// for more pages, and PriceNextPage(1) clears it.
        /// </summary>
        bool gDownloadFinished;
        /// <summary>
        /// Time of the last scroll-triggered page load, used to keep at least three seconds between
        /// such loads.
        /// </summary>
        DateTime gLastSend;

        /// <summary>
        /// Sort key from -4 to 4 (never 0); the magnitude picks the field (1 name, 2 price, 3
        /// delivery, 4 rating) and the sign picks the direction, as OnSortPrice and the SortPopup
        /// entries show.
        /// </summary>
        int gSort;
        /// <summary>
        /// Group name of the last header label added to the list; a new header appears only when a
        /// row's group differs, and the value carries over between pages so a group split across
        /// pages gets one header.
        /// </summary>
        string gOldGroup;
        /// <summary>
        /// Distinct CatalogName values of the last reply, each as a {name, checked} dictionary; the
        /// checked flags are the producer filter that DoFilter reads.
        /// </summary>
        List<Dictionary<string, object>> gCatalogList;
        /// <summary>
        /// Parts that passed DoFilter, group by group in gGroups order and sorted within each
        /// group; PriceNextPage renders slices of this list.
        /// </summary>
        List<Dictionary<string, object>> gPriceListFiltered;
        TornevioButton gOther;
        /// <summary>
        /// Bucket for one product group: the group id and name from App.GroupDescriptionList, plus
        /// the part dictionaries assigned to it by AddToGroup.
        /// </summary>
        private class Groups {
            public int id;
            public string name;
            public List<Dictionary<string, object>> price;
        }
        public TornevioPrice(int flag, Dictionary<string, object> dic)
        {
            gStarting = true;
            // Default sort by price ascending; the saved PriceSort value read below replaces it,
            // with 2 as the fallback.
            gSort = 2;
            InitializeComponent();
            gflag = flag;
            if (dic != null)
            {
                gDic = new Dictionary<string, object>(dic);
            }
            else {
                gDic = new Dictionary<string, object>();
            }
            // For any other flag the identifier fields stay null, and OnAppearing loads nothing.
            if (flag == 1) {
                gProductId = Tools.DicValueString(gDic, "ProductId");
                gBarcode = Tools.DicValueString(gDic, "Barcode");
                gPartno = Tools.DicValueString(gDic, "PartNumber");
            }
            // Reads the value SortPopup saves under the same key, so the chosen sort order is kept
            // between visits.
            gSort = Tools.ToInt(App.GetKey("PriceSort", 2).ToString());
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            On<iOS>().SetModalPresentationStyle(UIModalPresentationStyle.FullScreen);
            scrlG.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            TornevioTools.BottomMenu(main, "", null);
            // The back image in the caption pops this page off the navigation stack.
            TornevioTools.TornevioCaption(main, "ОФИСЫ И ЦЕНЫ", Tools.ColorRenlevexScheme + "renlevex_popup_back.png", null, (string st) => {
                Navigation.PopAsync();
            });
            // Infinite scroll: when the last visible row reaches the row count, the next page is
            // rendered. For example, if a page was requested 2 seconds ago the scroll event is
            // ignored, and after more than 3 seconds it loads again, unless every row is already
            // shown.
            scrlG.Scrolled += delegate (object o,ScrolledEventArgs e) {
                if ((scrlG.LastVisibleRow + 1) >= scrlG.RowCount)
                {
                    if ((DateTime.Now - gLastSend).TotalSeconds > 3 && !gDownloadFinished)
                    {
                        gLastSend = DateTime.Now;
                        // The nextpage value is written by PriceNextPage as the page number plus
                        // one; PriceNextPage returns at once for values below 1.
                        PriceNextPage(Tools.ToInt(Tools.DicValueString(gDic, "nextpage")));
                    }
                }
            };
            // The sort button takes the left half of the row and the filter button the right half;
            // their positions are set in the SizeChanged handler below.
            TornevioCell qg = new TornevioCell("sortButton", new Dictionary<string, object> {
                { "caption", "Сортировка" },
                { "captioncolor", Tools.ColorRenlevexText },
                { "captionstyle", "bold" },
                { "image", Tools.ColorRenlevexScheme + "renlevex_sort.png" },
                { "rightmargin", Tools.Width/2 },
                { "height", 30 }
            }, false, delegate (string s1, object o1, string s2) {
                SortPopup();
            });
            TornevioCell qg2 = new TornevioCell("filterButton", new Dictionary<string, object> {
                { "right", "Фильтры" },
                { "rightcolor", Tools.ColorRenlevexText },
                { "rightstyle", "bold" },
                { "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" },
                { "height", 30 },
                { "rightmargin", Tools.Width/2 }
            }, true, delegate (string s1, object o1, string s2) {
                // Does not open a second filter popup while one named FilterPopup is reported as
                // already present in main.
                if (!Tools.TornevioPopupCheck(main, "FilterPopup")) {
                    FilterPopup();
                }
            });
            main.Children.Add(qg);
            main.Children.Add(qg2);
            // Lays out the page on every size change: both buttons sit at Tools.TopGrid, and the
            // list starts 5 units below them and ends above the bottom tab bar and the bottom
            // window area.
            SizeChanged += delegate (object sender, EventArgs e) {
                double top = Tools.TopGrid;
                AbsoluteLayout.SetLayoutBounds(qg, new Rectangle(0, top, Tools.Width / 2, qg.HeightRequest));
                AbsoluteLayout.SetLayoutBounds(qg2, new Rectangle(Tools.Width / 2, top, Tools.Width / 2, qg.HeightRequest));
                top += qg.HeightRequest + 5;
                // Example: with a height of 800, TopGrid 100 and a button height of 30, top
                // becomes 135; with BottomTabBar 60 and BottomWindow 20 the list height is 800 -
                // 60 - 135 - 20 = 585.
                AbsoluteLayout.SetLayoutBounds(scrlG, new Rectangle(0, top, Width, Height - App.BottomTabBar - top - Tools.BottomWindow));
            };
        }
        /// <summary>
        /// Shows the eight sort orders as radio cells. The choice is held in the local sSort and
        /// reaches gSort only when the confirm button is pressed, so closing the popup any other
        /// way leaves the current order unchanged.
        /// </summary>
        void SortPopup()
        {
            int sSort = gSort;
            TornevioPopup tornevio = new TornevioPopup("SortPopup", main, "Сортировка", Tools.ColorRenlevexFrame, true, true, false);
            foreach (Dictionary<string, object> d in new List<Dictionary<string, object>>() {
                new Dictionary<string, object>() { { "key", 1 }, { "name", "По наименованию, по возрастанию" } },
                new Dictionary<string, object>() { { "key",-1 }, { "name", "По наименованию, по убыванию" } },
                new Dictionary<string, object>() { { "key", 2 }, { "name", "По цене, по возрастанию" } },
                new Dictionary<string, object>() { { "key",-2 }, { "name", "По цене, по убыванию" } },
                new Dictionary<string, object>() { { "key", 3 }, { "name", "По сроку доставки, по возрастанию" } },
                new Dictionary<string, object>() { { "key",-3 }, { "name", "По сроку доставки, по убыванию" } },
                new Dictionary<string, object>() { { "key", 4 }, { "name", "По популярности, по возрастанию" } },
                new Dictionary<string, object>() { { "key",-4 }, { "name", "По популярности, по убыванию" } },
            })
            {
                // The radiogroup key is added before the dictionary is serialised into the cell
                // key, so every option cell's key carries it.
                d["radiogroup"] = 1;
                tornevio.MainScroll.ChildAdd(new TornevioCell(JsonFromObject(d), new Dictionary<string, object> {
                    { "caption", Tools.DicValueString(d, "name") },
                    { "captionstyle", "bold" },
                    { "radio", (sSort == Tools.DicValueInt(d,"key")) },
                    { "height", 40 },
                    { "radiogroup", 1 },
                    { "backgroundcolor", Tools.ColorRenlevexFrame }
                }, false, delegate (string s1, object o,string s2) {
                    // ChildSelectRadio calls back for the radio cells with b true for the one now
                    // selected; the captured d then supplies that option's key.
                    tornevio.MainScroll.ChildSelectRadio(o,delegate (TornevioCell l, bool b) {
                        if (b)
                        {
                            sSort = Tools.DicValueInt(d,"key");
                        }
                    });
                }), 10);
            }
            tornevio.MainScroll.ChildAddSpace(20);
            // Confirming closes the popup, saves the key for later visits and rebuilds from page
            // one, which filters again and sorts with the new gSort.
            tornevio.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Сортировать", Tools.Width - 40, delegate (object o1, EventArgs e1) {
                tornevio.Close();
                gSort = sSort;
                App.SetKey("PriceSort", gSort);
                PriceNextPage(1);
            }), 20);
            tornevio.MainScroll.ChildAddSpace(20);
            tornevio.Show();
        }
        /// <summary>
        /// Rebuilds the producer checklist from gCatalogList: a leading "all producers" row
        /// followed by one row per catalog. Tapping the leading row sets every catalog to the
        /// opposite of the current all-checked state and rebuilds the list through a recursive
        /// call. Tapping a catalog row toggles only that row and then updates the leading row's
        /// check mark.
        /// </summary>
        void UpdateCatalogPopup(RScrollView scrl)
        {
            // Starts true and is cleared in the loop below for any unchecked catalog; the closures
            // capture it, so the leading row always toggles from the state last computed.
            bool allchecked = true;
            scrl.ChildClear(true);
            TornevioCell allcheckedline = new TornevioCell("all", new Dictionary<string, object>
            {
                { "caption", "Все производители"},
                { "checked", true },
                { "height", 40 },
                { "rightmargin", 20 },
                { "backgroundcolor", Tools.ColorRenlevexFrame }
            }, false, delegate (string s4, object o4, string s5) {
                // Example: with two catalogs, one of them unchecked, allchecked is false, so one
                // tap checks both and the rebuilt list shows everything checked.
                allchecked = !allchecked;
                foreach (Dictionary<string, object> ct in gCatalogList)
                {
                    ct["checked"] = allchecked;
                }
                UpdateCatalogPopup(scrl);
            });
            scrl.ChildAdd(allcheckedline,10);
            foreach (Dictionary<string, object> ct in gCatalogList)
            {
                scrl.ChildAdd(new TornevioCell(Tools.DicValueString(ct, "name"), new Dictionary<string, object>
                {
                    {"caption",Tools.DicValueString(ct, "name") },
                    {"checked",Tools.DicValueBoolean(ct, "checked") },
                    {"height",40 },
                    {"rightmargin",20},
                    { "backgroundcolor", Tools.ColorRenlevexFrame }
                },false,delegate(string s4,object o4,string s5) {
                    // Both the model dictionary and the cell's own content are flipped, so the
                    // row's display changes without rebuilding the whole list.
                    ct["checked"] = !Tools.DicValueBoolean(ct, "checked");
                    ((TornevioCell)o4).Content["checked"] = !Tools.DicValueBoolean(((TornevioCell)o4).Content, "checked");
                    ((TornevioCell)o4).UpdateContent(((TornevioCell)o4).Content);
                    // res is true only if every catalog is checked; the leading row is redrawn
                    // only when that state actually changed.
                    bool res = true;
                    foreach (Dictionary<string, object> c in gCatalogList)
                    {
                        if (Tools.DicValueBoolean(c, "checked") == false)
                        {
                            res = false;
                            break;
                        }
                    }
                    if (res != allchecked)
                    {
                        allchecked = res;
                        allcheckedline.Content["checked"] = allchecked;
                        allcheckedline.UpdateContent(allcheckedline.Content);
                    }
                }),10);
                if (Tools.DicValueBoolean(ct, "checked") == false)
                {
                    allchecked = false;
                }
            }
            // The leading row is created checked and corrected here once the loop has found
            // whether any catalog is unchecked.
            allcheckedline.Content["checked"] = allchecked;
            allcheckedline.UpdateContent(allcheckedline.Content);
            scrl.ChildAddSpace(20);
        }
        /// <summary>
        /// Joins the names of the checked catalogs with commas in list order, for example "A,C"
        /// when A and C are checked and B is not. When every catalog is checked it returns an empty
        /// string, which stands for no producer restriction.
        /// </summary>
        string CatalogFilterText()
        {
            string st = ""; bool prov = true;
            foreach (Dictionary<string, object> ct in gCatalogList)
            {
                if (Tools.DicValueBoolean(ct, "checked"))
                {
                    if (st != "")
                    {
                        st = st + ",";
                    }
                    st = st + Tools.DicValueString(ct, "name");
                }
                else
                {
                    prov = false;
                }
            }
            if (prov)
            {
                st = "";
            }
            return (st);
        }
        /// <summary>
        /// Builds the filter popup: a producer combo, price and delivery range controls, and an
        /// apply button. Edits are kept in locals and written to gDic only when the apply button is
        /// pressed; cancelling instead resets the catalog check flags from the producer text
        /// already saved in gDic.
        /// </summary>
        void FilterPopup()
        {
            TornevioPopup tornevio = new TornevioPopup("FilterPopup", main, "Фильтры", Tools.ColorRenlevexFrame, true, true, false);
            string filterProducer = Tools.DicValueString(gDic, "filterProducerName");
            tornevio.MainScroll.ChildAdd(
                new TornevioEdit(TornevioEditType.ComboWithClose, "Производитель", filterProducer, Tools.Width - 40, 
                delegate (int i, string s, TornevioEdit e) {
                    // When the combo gains focus, a 500 ms one-shot timer (returning false stops
                    // it from repeating) opens the producer checklist, unless a popup named
                    // producer is already present.
                    if (s == "Focused")
                    {
                        Device.StartTimer(TimeSpan.FromMilliseconds(500),delegate() {
                            if (Tools.TornevioPopupCheck(main, "producer"))
                            {
                                return false;
                            }
                            TornevioPopup lep = new TornevioPopup("producer", main, "Производители", Tools.ColorRenlevexFrame, true, true, false);
                            UpdateCatalogPopup(lep.MainScroll);
                            // When the producer checklist is dismissed, the combo shows the new
                            // comma-joined selection, and that text is what the apply button
                            // saves.
                            lep.OnCancel = delegate () {
                                filterProducer = CatalogFilterText();
                                e.SetValue(1, filterProducer);
                            };
                            lep.Show();
                            return false;
                        });
                    }
                    // The combo's clear button checks every catalog and empties the producer text,
                    // which means no producer restriction.
                    if (s == "Button")
                    {
                        foreach (Dictionary<string, object> ct in gCatalogList)
                        {
                            ct["checked"] = true;
                        }
                        filterProducer = "";
                        e.SetValue(1, filterProducer);
                    }
                }), 20);
            // Current filter values; PriceOk seeds them with the full bounds of the reply, so
            // before any filtering they span every offer.
            int min = Tools.DicValueInt(gDic, "filterPriceFrom");
            int max = Tools.DicValueInt(gDic, "filterPriceTo");
            int dmin = Tools.DicValueInt(gDic, "filterDeliveryFrom");
            int dmax = Tools.DicValueInt(gDic, "filterDeliveryTo");
            // Range control limited to the reply's price bounds; its callback only updates the
            // locals, so nothing applies until the button is pressed.
            tornevio.MainScroll.ChildAdd(new TornevioDiapazon("цена от", "до", min, max, gPriceMin, gPriceMax, Tools.Width - 40, delegate (int f, int t) {
                min = f; max = t;
            }), 20);
            tornevio.MainScroll.ChildAdd(new TornevioDiapazon("доставка от", "до", dmin, dmax, gDeliveryMin, gDeliveryMax, Tools.Width - 40, delegate (int f, int t) {
                dmin = f; dmax = t;
            }), 20);
            tornevio.MainScroll.ChildAddSpace(20);
            // Applying stores the ranges and the producer text in gDic and rebuilds from page one.
            // DoFilter reads the catalog check flags directly, and the stored text is used to
            // restore those flags on a later cancel.
            tornevio.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Фильтровать", Tools.Width - 40, delegate (object o, EventArgs e) {
                tornevio.Close();
                gDic["filterPriceFrom"] = min;
                gDic["filterPriceTo"] = max;
                gDic["filterDeliveryFrom"] = dmin;
                gDic["filterDeliveryTo"] = dmax;
                gDic["filterProducerName"] = filterProducer;
                PriceNextPage(1);
            }), 20);
            tornevio.MainScroll.ChildAddSpace(20);
            // On cancel, a catalog stays checked only if its name appears in the saved
            // comma-separated producer text, which undoes changes made in the checklist since the
            // last apply.
            tornevio.OnCancel = delegate() {
                List<string> ll = Tools.DicValueString(gDic, "filterProducerName").Split(',').ToList();
                foreach (Dictionary<string, object> ct in gCatalogList)
                {
                    ct["checked"] = (ll.Count == 0) || (ll.IndexOf(Tools.DicValueString(ct, "name")) >= 0);
                }
            };
            tornevio.Show();
        }
        /// <summary>
        /// Runs fin once App.ColorsList is available, first fetching and caching the colour
        /// descriptions when needed. On a failed request only Error runs and fin is not called.
        /// </summary>
        void ReloadPriceColors(Action fin)
        {
            if (App.ColorsList != null) {
                fin();
            }
            else
            {
                GetUrlContent(Tools.urlroot2 + "Price/Description/Color", delegate (string st) {
                    App.ColorsList = DatasetFromString(st);
                    fin();
                }, Error, App.Maintoken);
            }
        }
        /// <summary>
        /// The status bar style is set on every appearance, but loading runs only on the first one
        /// and only for flag 1. The colours are loaded, then the group descriptions, then the
        /// price; the order matters because PriceOk iterates App.GroupDescriptionList and
        /// PriceNextPage iterates App.ColorsList.
        /// </summary>
        protected override void OnAppearing()
        {
            PlatformApp.StatusBarStyle(Tools.ColorThemeDark);
            if (!gStarting)  return;
            gStarting = false;
            if (gflag == 1) {
                ReloadPriceColors(delegate () {
                    if (App.GroupDescriptionList == null)
                    {
                        GetUrlContent(Tools.urlroot2 + "Catalog/Groups", delegate (string st) {
                            App.GroupDescriptionList = DatasetFromString(st);
                            LoadPrice();
                        }, Error, App.Maintoken);
                    }
                    else
                    {
                        LoadPrice();
                    }
                });
            }
        }
        /// <summary>
        /// Posts a price request with one identifier chosen by priority ProductId, BarCode,
        /// PartNumber, adding SourceId and LaxCat from gDic when they are non-empty. A reply
        /// carrying a non-empty Catalogs value means the identifier matched several entries and
        /// goes to GroupOk; any other reply is a price list for PriceOk.
        /// </summary>
        void LoadPrice()
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            if (gProductId != "") { 
                dic["ProductId"] = gProductId;
            }
            else if (gBarcode != "")
            {
                dic["BarCode"] = gBarcode;
            }
            else
            {
                dic["PartNumber"] = gPartno;
            }
            if (Tools.DicValueString(gDic, "SourceId") != "")
            {
                dic["SourceId"] = Tools.DicValueString(gDic, "SourceId");
            }
            if (Tools.DicValueString(gDic, "LaxCat") != "")
            {
                dic["LaxCat"] = Tools.DicValueString(gDic, "LaxCat");
            }
            string url = Tools.urlroot2 + "Price";
            string jsonrq = JsonFromObject(dic);
            // The wait indicator is hidden in the success callback and, on failure, by Error.
            Tools.Waiting(this, true);
            PostUrlContent(url, delegate (string st) {
                Tools.Waiting(this, false);
                Dictionary<string, object> diconefirst = DictFromString(st);
                if (Tools.DicValueString(diconefirst, "Catalogs") != "") {
                    GroupOk(Tools.DicValueString(diconefirst, "Catalogs"));
                }
                else {
                    PriceOk(st);
                }
            }, Error, jsonrq, App.Maintoken);
        }
        /// <summary>
        /// Narrows the catalog entries returned for an ambiguous identifier. With exactly one entry
        /// its ProductId is used for a new request. With none, an empty Parts list is rendered,
        /// unless a ProductId is already known, in which case the request is sent again. With
        /// several entries, a radio popup lets the user pick one.
        /// </summary>
        void GroupOk(string st)
        {
            List<Dictionary<string, object>> li = DatasetFromString(st);
            if ((gCatalogId != null) && (gCatalogId != ""))
            {
                // Walks the list backwards, so RemoveAt never shifts an index still to be visited.
                for (int n = li.Count; n >= 1; n--)
                {
                    if (Tools.DicValueString(li[n - 1], "Id") != gCatalogId)
                    {
                        li.RemoveAt(n - 1);
                    }
                }
            }
            if (li.Count == 1)
            {
                gProductId = Tools.DicValueString(li[0], "ProductId");
            }
            if (li.Count <= 1)
            {
                if (gProductId != "") {
                    LoadPrice();
                }
                else {
                    PriceOk("{\"Parts\":[]}");
                }
                return;
            }
            // If a selection popup is already open, this reply shows nothing more.
            if (Tools.TornevioPopupCheck(main, "CaseSelect")) {
                return;
            }
            TornevioPopup tornevio = new TornevioPopup("CaseSelect", main, "Уточните Ваш выбор", Tools.ColorRenlevexFrame, true, true, false);
            int num = 0;
            foreach (Dictionary<string, object> d in li)
            {
                num = num + 1;
                // The first entry is preselected and its identifiers stored at once, so confirming
                // without a tap loads that entry.
                d["radio"] = (num == 1);
                d["radiogroup"] = 1;
                if (num == 1)
                {
                    gProductId = Tools.DicValueString(d, "ProductId");
                    gPartno = Tools.DicValueString(d, "PartNumber");
                }
                tornevio.MainScroll.ChildAdd(new TornevioCell(JsonFromObject(d), new Dictionary<string, object>
                    {
                        { "caption",Tools.DicValueString(d, "Name") + " " + Tools.DicValueString(d, "PartNumber")},
                        { "detail", Tools.DicValueString(d, "Description")},
                        { "backgroundcolor", Tools.ColorRenlevexFrame},
                        { "radio", num == 1 },
                        {"imagevalign", "start"}
                    }, false, delegate (string s1, object o1, string s2) {
                        tornevio.MainScroll.ChildSelectRadio(o1,delegate(TornevioCell o2,bool b) {
                            if (b)
                            {
                                // The tapped cell's ClassId is parsed as the entry JSON that the
                                // cell was built from, which gives back its ProductId and
                                // PartNumber.
                                var dd = DictFromString(o2.ClassId);
                                gProductId = Tools.DicValueString(dd, "ProductId");
                                gPartno = Tools.DicValueString(dd, "PartNumber");
                            }
                        });
                    }),0
                );
            }
            tornevio.MainScroll.ChildAddSpace(40);
            // Confirming reloads the price; because gProductId is now set, LoadPrice sends
            // ProductId rather than the barcode or part number.
            tornevio.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Выбрать", Tools.Width - 40, delegate (object o3, EventArgs e3) {
                tornevio.Close();
                LoadPrice();
            }), 20);
            tornevio.MainScroll.ChildAddSpace(20);
            tornevio.Show();
        }
        /// <summary>
        /// Linear search of App.GroupDescriptionList for a matching GroupId; it returns the fixed
        /// "untitled" label when no entry matches.
        /// </summary>
        static string GroupNameFromId(string id)
        {
            string res = "Без названия";
            for (int i = 1; i <= App.GroupDescriptionList.Count; i++)
            {
                if (Tools.DicValueString(App.GroupDescriptionList[i - 1], "GroupId") == id) {
                    res = Tools.DicValueString(App.GroupDescriptionList[i - 1], "Name");
                    break;
                }
            }
            return (res);
        }
        /// <summary>
        /// Orders group buckets by ascending numeric id.
        /// </summary>
        private int OnSortGroup(Groups d1, Groups d2)
        {
            return d1.id.CompareTo(d2.id);
        }
        /// <summary>
        /// Orders catalogs by name using the culture-sensitive string CompareTo.
        /// </summary>
        private int OnSortCatalog(Dictionary<string, object> d1, Dictionary<string, object> d2)
        {
            return Tools.DicValueString(d1, "name").CompareTo(Tools.DicValueString(d2, "name"));
        }
        /// <summary>
        /// Compares two parts by gSort. Ascending price and delivery use the part's minimum, while
        /// descending uses its maximum. Example: part A at 100..500 and part B at 200..300 give A
        /// first for key 2 (100 &lt; 200) and also A first for key -2 (500 &gt; 300). Any other
        /// gSort value returns 0.
        /// </summary>
        private int OnSortPrice(Dictionary<string, object> d1, Dictionary<string, object> d2)
        {
            int a = 0;
            if (gSort == 1)
            {
                a = Tools.DicValueString(d1, "CatalogName").CompareTo(Tools.DicValueString(d2, "CatalogName"));
            }
            if (gSort == -1)
            {
                a = Tools.DicValueString(d1, "CatalogName").CompareTo(Tools.DicValueString(d2, "CatalogName")) * -1;
            }
            if (gSort == 2)
            {
                a = Tools.DicValueInt(d1, "minprice").CompareTo(Tools.DicValueInt(d2, "minprice"));
            }
            if (gSort == -2)
            {
                a = Tools.DicValueInt(d1, "maxprice").CompareTo(Tools.DicValueInt(d2, "maxprice")) * -1;
            }
            if (gSort == 3)
            {
                a = Tools.DicValueInt(d1, "mindelivery").CompareTo(Tools.DicValueInt(d2, "mindelivery"));
            }
            if (gSort == -3)
            {
                a = Tools.DicValueInt(d1, "maxdelivery").CompareTo(Tools.DicValueInt(d2, "maxdelivery")) * -1;
            }
            if (gSort == 4)
            {
                a = Tools.DicValueInt(d1, "AbsoluteRating").CompareTo(Tools.DicValueInt(d2, "AbsoluteRating"));
            }
            if (gSort == -4)
            {
                a = Tools.DicValueInt(d1, "AbsoluteRating").CompareTo(Tools.DicValueInt(d2, "AbsoluteRating")) * -1;
            }
            return (a);
        }
        /// <summary>
        /// Compares two price rows of one part for the price and delivery sorts. Rows of Type "2"
        /// get a sentinel of 1000000 when ascending and 0 when descending, so they sort last in
        /// both directions. Example: a row priced 500 against a Type "2" row gives 500 vs 1000000
        /// ascending and -(500 vs 0) = -1 descending, so the priced row comes first.
        /// </summary>
        private int OnSortSubPrice(Dictionary<string, object> d1, Dictionary<string, object> d2)
        {
            int a = 0;
            if (gSort == 2)
            {
                double v1 = 1000000; double v2 = 1000000;
                if (Tools.DicValueString(d1, "Type") != "2")
                {
                    v1 = Tools.DicValueInt(d1, "PriceRaw");
                }
                if (Tools.DicValueString(d2, "Type") != "2")
                {
                    v2 = Tools.DicValueInt(d2, "PriceRaw");
                }
                a = v1.CompareTo(v2);
            }
            if (gSort == -2)
            {
                double v1 = 0; double v2 = 0;
                if (Tools.DicValueString(d1, "Type") != "2")
                {
                    v1 = Tools.DicValueInt(d1, "PriceRaw");
                }
                if (Tools.DicValueString(d2, "Type") != "2")
                {
                    v2 = Tools.DicValueInt(d2, "PriceRaw");
                }
                a = v1.CompareTo(v2) * -1;
            }
            if (gSort == 3)
            {
                double v1 = 1000000; double v2 = 1000000;
                if (Tools.DicValueString(d1, "Type") != "2")
                {
                    // Delivery is measured as minutes from now until ExpectedDelivery2, so earlier
                    // dates give smaller values.
                    v1 = (Tools.DicValueDateTime(d1, "ExpectedDelivery2") - DateTime.Now).TotalMinutes;
                }
                if (Tools.DicValueString(d2, "Type") != "2")
                {
                    v2 = (Tools.DicValueDateTime(d2, "ExpectedDelivery2") - DateTime.Now).TotalMinutes;
                }

                a = v1.CompareTo(v2);
            }
            if (gSort == -3)
            {
                double v1 = 0; double v2 = 0;
                if (Tools.DicValueString(d1, "Type") != "2")
                {
                    v1 = (Tools.DicValueDateTime(d1, "ExpectedDelivery2") - DateTime.Now).TotalMinutes;
                }
                if (Tools.DicValueString(d2, "Type") != "2")
                {
                    v2 = (Tools.DicValueDateTime(d2, "ExpectedDelivery2") - DateTime.Now).TotalMinutes;
                }
                a = v1.CompareTo(v2) * -1;
            }
            return (a);
        }
        /// <summary>
        /// Appends the part to the bucket whose id equals its ProductGroupID and stamps the group
        /// name on it for the section headers. A part with no matching bucket is dropped and is
        /// never listed.
        /// </summary>
        void AddToGroup(Dictionary<string,object> d)
        {
            int id = Tools.DicValueInt(d, "ProductGroupID");
            int indexgr = -1;
            // indexgr is 1-based while searching; -1 means no bucket was found.
            for (int i = 1; i <= gGroups.Count; i++)
            {
                if (gGroups[i - 1].id == id) {
                    indexgr = i; break;
                }
            }
            if (indexgr < 0)
            {
                return;
            }
            d["ProductGroupName"] = gGroups[indexgr - 1].name;
            gGroups[indexgr - 1].price.Add(d);
        }
        /// <summary>
        /// Rebuilds all per-reply state from a price reply: empty group buckets from the cached
        /// descriptions, price and delivery bounds, and the distinct catalog list. Each part is
        /// then placed in its bucket. The filter values in gDic are reset to the full bounds, so
        /// any earlier filter is discarded, and page one is rendered.
        /// </summary>
        void PriceOk(string data)
        {
            Dictionary<string, object> dnext = DictFromString(data);
            List<Dictionary<string, object>> li = DatasetFromString(Tools.DicValueString(dnext, "Parts"));
            gGroups = new List<Groups>();
            gPriceMin = -1;
            gPriceMax = -1;
            gDeliveryMin = -1;
            gDeliveryMax = -1;
            gCatalogList = new List<Dictionary<string, object>>();
            List<string> catalogstrings = new List<string>();
            gGroups = new List<Groups>();
            foreach (Dictionary<string, object> d in App.GroupDescriptionList)
            {
                Groups gg = new Groups();
                gg.id = Tools.DicValueInt(d, "GroupId");
                gg.name = Tools.DicValueString(d, "Name");
                gg.price = new List<Dictionary<string, object>>();
                gGroups.Add(gg);
            }
            gGroups.Sort(new Comparison<Groups>(OnSortGroup));
            gCount = li.Count;
            for (int i = 1; i <= li.Count; i++) {
                // Each part's Price field is a JSON list of offer rows; only rows not of Type "2"
                // count toward the bounds.
                foreach (Dictionary<string, object> dps in DatasetFromString(Tools.DicValueString(li[i - 1], "Price")))
                {
                    if (Tools.DicValueString(dps, "Type") != "2")
                    {
                        // PriceRaw is truncated to an int for the bounds.
                        int vv = (int)Tools.DicValueDouble(dps, "PriceRaw");
                        int dd = Tools.DicValueInt(dps, "DeliveryDays");
                        // A negative gPriceMin marks that no row has been seen yet. Example:
                        // prices 300, 150, 420 with delivery days 2, 5, 1 give a price range of
                        // 150..420 and a delivery range of 1..5.
                        if (gPriceMin < 0)
                        {
                            gPriceMin = vv;
                            gPriceMax = vv;
                            gDeliveryMin = dd;
                            gDeliveryMax = dd;
                        }
                        else
                        {
                            if (gPriceMin > vv) { gPriceMin = vv; }
                            if (gPriceMax < vv) { gPriceMax = vv; }
                            if (gDeliveryMin > dd) { gDeliveryMin = dd; }
                            if (gDeliveryMax < dd) { gDeliveryMax = dd; }
                        }
                    }
                }
                string cat = Tools.DicValueString(li[i - 1], "CatalogName");
                // Each catalog name is added once, checked by default.
                if (catalogstrings.IndexOf(cat) < 0) {
                    catalogstrings.Add(cat);
                    gCatalogList.Add(new Dictionary<string, object>
                    {
                        {"name", cat },
                        {"checked", true }
                    });
                }
                AddToGroup(li[i - 1]);
            }
            // Seeding the filter with the full bounds lets every part pass the range test on the
            // first render.
            gDic["filterPriceFrom"] = gPriceMin;
            gDic["filterPriceTo"] = gPriceMax;
            gDic["filterDeliveryFrom"] = gDeliveryMin;
            gDic["filterDeliveryTo"] = gDeliveryMax;
            gCatalogList.Sort(new Comparison<Dictionary<string, object>>(OnSortCatalog));
            PriceNextPage(1);
        }
        /// <summary>
        /// Posts the offer's contact, product, row and flag identifiers. A JSON object reply is
        /// treated as an error and its Message is shown; a list reply becomes a popup with one
        /// "TypeName: Value" line per contact.
        /// </summary>
        void DirectPriceContactPopup(Dictionary<string, object> pri)
        {
            Tools.Waiting(this, true);
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["ContactId"] = Tools.DicValueString(pri, "ContactId");
            d["ProductId"] = Tools.DicValueString(pri, "ProductId");
            d["RowId"] = Tools.DicValueString(pri, "RowId");
            d["PriceFlags"] = Tools.DicValueString(pri, "PriceFlags");
            string json = JsonFromObject(d);
            PostUrlContent(Tools.urlroot2 + "Price/Direct/Contacts", delegate (string st) {
                Tools.Waiting(this, false);
                if (JsonDicIs(st)) {
                    Dictionary<string, object> dic = DictFromString(st);
                    Error(Tools.DicValueString(dic, "Message"));
                } else {
                    List<Dictionary<string, object>> li = DatasetFromString(st);
                    TornevioPopup lpp = new TornevioPopup("DirectPriceContactPopup", main, Tools.DicValueString(pri, "PointName"), Tools.ColorRenlevexFrame, true, true, false);
                    foreach (Dictionary<string,object> o in li) {
                        lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object> { 
                            {"caption",Tools.DicValueString(o, "TypeName") + ": " + Tools.DicValueString(o, "Value")},
                            { "backgroundcolor", Tools.ColorRenlevexFrame },
                            { "height", 30 },
                            {"rightmargin",40}
                        },
                         false, null), 10);
                    }
                    lpp.MainScroll.ChildAddSpace(20);
                    lpp.Show();
                }
            }, Error, json, App.Maintoken);
        }
        /// <summary>
        /// Picks the action for a tapped direct offer from the flags decoded in DirectPricePopup,
        /// checked in this order: the low-price flag opens OrderUrl externally, the personal-offer
        /// flag shows contacts, and an offer without the flag from bit value 1 does nothing. Only
        /// the remaining offers get a detail popup with a basket button. Example: PriceFlags 6 sets
        /// both later flags, and the URL wins.
        /// </summary>
        void DirectPriceSelectPopup(Dictionary<string, object> pri, Action fin)
        {
            if (Tools.DicValueBoolean(pri, "IsLowPricePoint"))
            {
                PlatformApp.OpenUrl(Tools.DicValueString(pri, "OrderUrl"));
                return;
            }
            if (Tools.DicValueBoolean(pri, "IsPersonalOffer"))
            {
                DirectPriceContactPopup(pri);
                return;
            }
            if (Tools.DicValueBoolean(pri, "IsBrinovoPoint") == false)
            {
                return;
            }
            TornevioPopup lpp = new TornevioPopup("DirectPriceSelectPopup", main, Tools.DicValueString(pri, "PointName"), Tools.ColorRenlevexFrame, true, true, false);
            lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object> {
                    {"caption",Tools.DicValueString(pri, "Description")},
                    { "backgroundcolor", Tools.ColorRenlevexFrame },
                    { "captionstyle", "Bold" },
                    {"detail",Tools.DicValueString(pri, "Address")},
                    {"rightmargin",20},
                    {"height",40},
                }, false, null), 10);
            lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object> {
                    {"caption",Tools.DicValueString(pri, "WorkTime") },
                    {"image",Tools.ColorRenlevexScheme + "renlevex_time.png"},
                    { "backgroundcolor", Tools.ColorRenlevexFrame },
                    {"rightmargin",20},
                    {"height",40},
                }, false, null), 10);
            lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object> {
                    {"caption","Цена"},
                    {"right",Tools.DicValueString(pri, "Price")},
                    {"rightstyle","BigBold"},
                    {"rightcolor",Tools.ColorRenlevexBlue},
                    { "backgroundcolor", Tools.ColorRenlevexFrame },
                    {"rightmargin",20},
                    {"height",40},
                }, false, null), 10);
            lpp.MainScroll.ChildAddSpace(20);
            // The popup is closed before fin runs; callers pass a fin that closes the points popup
            // and adds the offer to the basket.
            lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "В корзину", Tools.Width - 40, delegate (object o, EventArgs e) {
                    lpp.Close();
                    fin();
                }), 20);
            lpp.MainScroll.ChildAddSpace(20);
            lpp.Show();
        }
        /// <summary>
        /// Fetches the other points that sell the product. Each entry is flattened from its nested
        /// Point and Network objects and its flag bits are decoded. The entries then fill a popup
        /// with two tabs, Map and List. A JSON object reply is an error, and its message is shown
        /// only when non-empty.
        /// </summary>
        void DirectPricePopup(string cap, TornevioCell tornevio, Dictionary<string, object> pri) {
            string json = JsonFromObject(new Dictionary<string, object>
            {
                {"ProductId",Tools.DicValueString(pri,"ProductId") }
            });
            Tools.Waiting(this, true);
            PostUrlContent(Tools.urlroot2 + "Price/Direct", delegate (string st) {
                Tools.Waiting(this, false);
                if (JsonDicIs(st))
                {
                    Dictionary<string,object> dic = DictFromString(st);
                    if (Tools.DicValueString(dic,"message") != "")
                    {
                        Error(Tools.DicValueString(dic, "message"));
                    }
                    return;
                }
                List<Dictionary<string, object>> li = DatasetFromString(st);
                foreach (Dictionary<string, object> pp in li)
                {
                    Dictionary<string, object> p = DictFromString(Tools.DicValueString(pp, "Point"));
                    if (p != null)
                    {
                        pp["PointId"] = Tools.DicValueString(p, "Id");
                        pp["PointName"] = Tools.DicValueString(p, "Name");
                        pp["Address"] = Tools.DicValueString(p, "Address");
                        pp["Latitude"] = Tools.DicValueString(p, "Latitude");
                        pp["Longitude"] = Tools.DicValueString(p, "Longitude");
                        pp["WorkHours"] = Tools.DicValueString(p, "WorkHours");
                        pp["Rating"] = Tools.DicValueString(p, "Rating");
                        Dictionary<string, object> pf = DictFromString(Tools.DicValueString(p, "Network"));
                        if ((pf != null) && (Tools.DicValueString(pf, "LogoUrl") != ""))
                        {
                            // LogoUrl is prefixed with the http: scheme to form the image address.
                            pp["ImageUrl"] = "http:" + Tools.DicValueString(pf, "LogoUrl");
                        }
                    }
                    // PriceFlags bits: 1, 2 (low price) and 4 (personal offer). Example: flags 5
                    // sets the first and the third, but not the low-price flag.
                    int flags = Tools.ToInt(Tools.DicValueString(pp, "PriceFlags"));
                    pp["IsBrinovoPoint"] = (flags & 1) != 0;
                    pp["IsLowPricePoint"] = (flags & 2) != 0;
                    pp["IsPersonalOffer"] = (flags & 4) != 0;
                    pp["tp"] = 2;
                    if ((bool)pp["IsBrinovoPoint"])
                    {
                        pp["tp"] = 1;
                    }
                    if ((bool)pp["IsPersonalOffer"])
                    {
                        pp["tp"] = 3;
                    }
                    string img = "pp_brinovo.png";
                    // The bool stored just above is read back through its string form; personal
                    // offers get home.png, and the default image is used only when no logo was
                    // found.
                    if (Tools.ToBoolean(Tools.DicValueString(pp, "IsPersonalOffer")))
                    {
                        img = "home.png";
                    }
                    if (Tools.DicValueString(pp, "ImageUrl") == "")
                    {
                        pp["ImageUrl"] = img;
                    }
                    // Bit 1 << 2 is the same bit as the personal-offer flag; such points show a
                    // fixed private-person label instead of their name.
                    if ((flags & (1 << 2)) != 0)
                    {
                        pp["PointName"] = "Частное лицо";
                    }
                    if (Tools.DicValueString(pp, "WorkHours") != "")
                    {
                        string ts = "";
                        // WorkHours is parsed as a list of strings, joined with ", " and stripped
                        // of list-item tags. Example: ["<li>Mon 9-18</li>", "<li>Sat 10-16</li>"]
                        // becomes "Mon 9-18, Sat 10-16".
                        foreach (string s in ListFromString(Tools.DicValueString(pp, "WorkHours")))
                        {
                            if (ts != "")
                            {
                                ts = ts + ", ";
                            }
                            ts = ts + s;
                        }
                        pp["WorkTime"] = ts.Replace("<li>", "").Replace("</li>", "");
                    }
                    pp["tp"] = 3;
                }
                // Runs before the cells are built; each list cell shows the entry's distance
                // value.
                TornevioTools.UpdateDistance(ref li);
                // Set by the map's MAPREADY callback; pins are added only once the map is ready,
                // and the menu and map closures share this flag.
                bool mapready = false;
                List<Dictionary<string, object>> menu = new List<Dictionary<string, object>>();
                menu.Add(new Dictionary<string, object> { { "caption", "Карта" } });
                menu.Add(new Dictionary<string, object> { { "caption", "Список" }, { "type", "MenuActive" } });
                // The check comes after the request, so a reply that arrives while another points
                // popup is open is dropped.
                if (Tools.TornevioPopupCheck(main, "DirectPricePopup")) {
                    return;
                }
                TornevioPopup lpp = new TornevioPopup("DirectPricePopup", main, cap, Tools.ColorRenlevexFrame, true, true, false);
                TornevioMap map = null;
                // Tab switch handler. The map is created only on the first Map tap, added hidden
                // to the popup body over the list's bounds, and resized to match; later taps only
                // show it and refill its pins.
                lpp.SetTopMenu(new TornevioMenu(menu, delegate (Dictionary<string, object> d) {
                    if (Tools.DicValueString(d, "caption") == "Карта")
                    {
                        lpp.MainScroll.IsVisible = false;
                        if (map == null)
                        {
                            map = new TornevioMap(this, delegate (Dictionary<string, object> d2) {
                                // MAPREADY fills the pins only while the map is visible. Any other
                                // map action is taken as a selected point: its dictionary goes to
                                // DirectPriceSelectPopup, which can lead to the basket.
                                if (Tools.DicValueString(d2, "action") == "MAPREADY")
                                {
                                    mapready = true;
                                    if (map.IsVisible)
                                    {
                                        DirectPricePopupFill(lpp, null, map, li, tornevio);
                                    }
                                }
                                else
                                {
                                    DirectPriceSelectPopup(d2, delegate () {
                                        lpp.Close();
                                        AddToBasket(tornevio, d2);
                                    });
                                }
                            }, Tools.ToDouble(Tools.gLatitude), Tools.ToDouble(Tools.gLongitude));
                            map.IsVisible = false;
                            map.ClassId = "mapBody";
                            lpp.Body.Children.Add(map);
                            AbsoluteLayout.SetLayoutBounds(map, lpp.MainScroll.Bounds);
                            map.Resize(lpp.MainScroll.Bounds.Width, lpp.MainScroll.Bounds.Height);
                        }
                        map.IsVisible = true;
                        AbsoluteLayout.SetLayoutBounds(map, lpp.MainScroll.Bounds);
                        if (mapready)
                        {
                            DirectPricePopupFill(lpp, null, map, li, tornevio);
                        }
                    }
                    // Switching to the list hides the map and rebuilds the list cells from the
                    // same entries.
                    if (Tools.DicValueString(d, "caption") == "Список")
                    {
                        if (map != null)
                        {
                            map.IsVisible = false;
                        }
                        lpp.MainScroll.IsVisible = true;
                        DirectPricePopupFill(lpp, lpp.MainScroll, null, li , tornevio);
                    }
                }));
                // The popup opens on the list tab, which matches the active item set in the menu.
                DirectPricePopupFill(lpp, lpp.MainScroll, null, li, tornevio);
                lpp.MainScroll.ChildY = Tools.Height;
                lpp.Show();
            }, Error, json, App.Maintoken);
        }
        /// <summary>
        /// Renders the direct offers either as cells in scrl or as pins on map; the caller passes
        /// null for the other target. The list is cleared and rebuilt, with separators between
        /// cells. Pins are added only while the map is visible and only for entries with a
        /// Latitude.
        /// </summary>
        void DirectPricePopupFill(TornevioPopup lpp, RScrollView scrl, TornevioMap map, List<Dictionary<string, object>> li, TornevioCell tornevio)
        {
            if (scrl!=null)
            {
                scrl.ChildClear(true);
            }
            int num = 0;
            foreach (Dictionary<string, object> pri in li) {
                num = num + 1;
                if (scrl != null)
                {
                    if (num > 1)
                    {
                        scrl.ChildAddSeparator(10);
                    }
                    scrl.ChildAdd(new TornevioCell("", new Dictionary<string, object> {
                        {"caption",Tools.DicValueString(pri, "PointName")},
                        { "captionstyle", "Bold" },
                        {"detail",Tools.DicValueString(pri, "Address")},
                        {"detailcolor",Tools.ColorRenlevexText},
                        {"detail2",Tools.DicValueString(pri, "distance")},{"detailcolor2",Tools.ColorRenlevexText},
                        {"detail3",Tools.DicValueString(pri, "Price")},{"detail3color",Tools.ColorRenlevexBlue},
                        {"detail3style","Bold"},
                        { "backgroundcolor", Tools.ColorRenlevexFrame },
                        { "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" },
                        {"rightmargin",40}
                    }, true, delegate(string s1, object o, string s2) {
                        // Tapping a cell goes through DirectPriceSelectPopup. On confirm, the
                        // points popup closes and the offer is added to the basket, with the
                        // original price-row cell passed along so its basket icon can be updated.
                        DirectPriceSelectPopup(pri, delegate () {
                            lpp.Close();
                            AddToBasket(tornevio, pri);
                        });
                    }),10);
                }
                if (map != null)
                {
                    if (map.IsVisible && map.IsVisible && (Tools.DicValueString(pri, "Latitude") != ""))
                    {
                        int tp = 2;
                        string pname = Tools.DicValueString(pri, "PointName");
                        map.PinAdd(tp, Tools.DicValueDouble(pri, "Latitude"), Tools.DicValueDouble(pri, "Longitude"), pname, pri);
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds gPriceListFiltered from the group buckets. A part is kept when its catalog is
        /// checked (no checked catalog means no restriction) and when its price and delivery ranges
        /// overlap the filter ranges. Kept parts are sorted within each group by OnSortPrice.
        /// </summary>
        void DoFilter()
        {
            gPriceListFiltered = new List<Dictionary<string, object>>();
            List<string> catlist = new List<string>();
            foreach (Dictionary<string, object> c in gCatalogList)
            {
                if (Tools.DicValueBoolean(c, "checked")) catlist.Add(Tools.DicValueString(c, "name"));
            }
            double minp = Tools.DicValueDouble(gDic, "filterPriceFrom");
            double maxp = Tools.DicValueDouble(gDic, "filterPriceTo");
            int mind = Tools.DicValueInt(gDic, "filterDeliveryFrom");
            int maxd = Tools.DicValueInt(gDic, "filterDeliveryTo");
            int num = 0;
            foreach (Groups gr in gGroups)
            {
                PlatformApp.OutputDebugString(gr.name + " > " + gr.price.Count.ToString());
                num += gr.price.Count;
                List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
                foreach (Dictionary<string, object> dd in gr.price)
                {
                    if ((catlist.Count == 0) || (catlist.IndexOf(Tools.DicValueString(dd, "CatalogName")) >= 0))
                    {
                        List<Dictionary<string, object>> li2 = DatasetFromString(Tools.DicValueString(dd, "Price"));
                        double minpn = -1, maxpn = -1, mindn = -1, maxdn = -1;
                        // A part's min/max price and delivery are computed on the first pass and
                        // cached on the part dictionary; OnSortPrice reads the same cached keys.
                        if (dd.ContainsKey("minprice"))
                        {
                            minpn = Tools.DicValueDouble(dd, "minprice");
                            maxpn = Tools.DicValueDouble(dd, "maxprice");
                            mindn = Tools.DicValueInt(dd, "mindelivery");
                            maxdn = Tools.DicValueInt(dd, "maxdelivery");
                        }
                        else
                        {
                            foreach (Dictionary<string, object> p in li2)
                            {
                                if (Tools.DicValueString(p, "Type") != "2")
                                {
                                    double v = Tools.DicValueDouble(p, "PriceRaw");
                                    double d = Tools.DicValueInt(p, "DeliveryDays");
                                    if (minpn < 0)
                                    {
                                        minpn = v; maxpn = v; mindn = d; maxdn = d;
                                    }
                                    else
                                    {
                                        if (minpn > v) { minpn = v; }
                                        if (maxpn < v) { maxpn = v; }
                                        if (mindn > d) { mindn = d; }
                                        if (maxdn < d) { maxdn = d; }
                                    }
                                }
                            }
                            dd["minprice"] = minpn;
                            dd["maxprice"] = maxpn;
                            dd["mindelivery"] = mindn;
                            dd["maxdelivery"] = maxdn;
                        }
                        // Overlap test. Example: a filter of 100..300 and a part priced 250..600
                        // give 100 <= 600 and 300 >= 250, so the part passes if its delivery range
                        // also overlaps. A part whose rows are all of Type "2" keeps -1 bounds and
                        // passes only while both lower filter values are -1 or less.
                        if ((minp <= maxpn) && (maxp >= minpn) && (mind <= maxdn) && (maxd >= mindn))
                        {
                            li.Add(dd);
                        }
                    }
                }
                // Sorting happens per group, so group order from gGroups is kept and only the
                // parts inside each group move.
                li.Sort(new Comparison<Dictionary<string, object>>(OnSortPrice));
                foreach (Dictionary<string, object> d in li)
                {
                    gPriceListFiltered.Add(d);
                }
            }
        }
        /// <summary>
        /// Shows a legend of the highlight colours marked active while rows were rendered, one
        /// coloured cell per description. Nothing opens when no colour is active or when a help
        /// popup is already present.
        /// </summary>
        void HelpPopup()
        {
            if (Tools.TornevioPopupCheck(main, "help"))
            {
                return;
            }
            bool act = false;
            foreach (Dictionary<string,object> d in App.ColorsList)
            {
                if (Tools.DicValueBoolean(d, "active")) { act = true; break; }
            }
            if (!act) return;
            TornevioPopup tornevio = new TornevioPopup("help", main, "Подсказка", Tools.ColorRenlevexFrame, true, true, false);
            foreach (Dictionary<string,object> d in App.ColorsList)
            {
                if (Tools.DicValueBoolean(d, "active"))
                {
                    tornevio.MainScroll.ChildAdd(new TornevioCell("empty", new Dictionary<string, object>{
                        { "caption", Tools.DicValueString(d, "Description") },
                        { "backgroundcolor", Tools.ColorRenlevexFrame },
                        { "iconcolor", Tools.DicValueString(d, "MobileColor") },
                        { "imagesize", 20 },
                        {"rightmargin",40}
                    }, false, null), 20);
                }
            }
            tornevio.MainScroll.ChildAddSpace(20);
            tornevio.Show();
        }
        /// <summary>
        /// Renders one page of 20 parts with their offer rows. Page 1 clears the active colour
        /// marks, the finished flag, the list and the header tracking, and filters again. Example:
        /// with 45 filtered parts, page 3 renders parts 41..45, and because 45 &gt;= 45 further
        /// scroll loads stop.
        /// </summary>
        void PriceNextPage(int page)
        {
            if (page < 1) return;
            if (page == 1)
            {
                gDownloadFinished = false;
                foreach (Dictionary<string, object> d in App.ColorsList)
                {
                    d["active"] = false;
                }
            }
            int pagesize = 20;
            int maxnum = page * pagesize;
            // Filtering runs only for page 1; later pages slice the list built then.
            if (page == 1) { DoFilter(); gOldGroup = ""; }
            if (maxnum > gPriceListFiltered.Count) maxnum = gPriceListFiltered.Count;
            if (page == 1) {
                scrlG.ChildClear(true);
            }
            for (int i = (page - 1) * pagesize + 1; i <= maxnum; i++)
            {
                Dictionary<string, object> cdic = gPriceListFiltered[i - 1];
                // A group header is added only when the group name changes from the previous
                // rendered part, including across page boundaries.
                if ((Tools.DicValueString(cdic, "ProductGroupName") != "") && (gOldGroup != Tools.DicValueString(cdic, "ProductGroupName"))) {
                    scrlG.ChildAddLabel(Tools.DicValueString(cdic, "ProductGroupName"), "Bold", Tools.ColorRenlevexText);
                    gOldGroup = Tools.DicValueString(cdic, "ProductGroupName");
                }
                // FrameStart and FrameEnd wrap each part cell together with its offer rows.
                scrlG.FrameStart();
                scrlG.ChildAdd(new TornevioCell(JsonFromObject(cdic), new Dictionary<string, object>
                {
                    { "caption",Tools.DicValueString(cdic, "CatalogName") + " " +Tools.DicValueString(cdic, "PartNumber") },
                    { "detail", Tools.DicValueString(cdic, "Description") },
                    { "image", Tools.DicValueString(cdic, "Image") },
                    { "rightmargin", 40 },
                    { "backgroundcolor", Tools.ColorRenlevexFrame }
                }, false, delegate (string s1, object o, string s2) {
                    // Tapping a part opens its product card. When the card calls back, the basket
                    // is reloaded, the bottom menu is redrawn and the whole price is requested
                    // again, which also resets the filters through PriceOk.
                    TornevioTools.ProductCard(this, cdic, false, delegate () {
                        App.ReloadBasket(delegate () {
                            TornevioTools.BottomMenu(main, "", null);
                            LoadPrice();
                        });
                    });
                }),0);
                List<Dictionary<string, object>> li = DatasetFromString(Tools.DicValueString(cdic, "Price"));
                // Offer rows are reordered only for the price and delivery sorts; for name and
                // rating they keep the server's order.
                if ((gSort == 3) || (gSort == -3) || (gSort == 2) || (gSort == -2))
                {
                    li.Sort(new Comparison<Dictionary<string, object>>(OnSortSubPrice));
                }
                foreach (Dictionary<string, object> d in li)
                {
                    // Part fields are copied into every offer row so that the row's JSON key, read
                    // back in OnBasketClick and DirectPricePopup, carries the product identifiers.
                    // The rows are parsed fresh from the Price string on each render.
                    d["ProductId"] = Tools.DicValueString(cdic, "ProductId");
                    d["Description"] = Tools.DicValueString(cdic, "Description");
                    d["PartNumber"] = Tools.DicValueString(cdic, "PartNumber");
                    d["AbsoluteRating"] = Tools.DicValueString(cdic, "AbsoluteRating");
                    d["CatalogName"] = Tools.DicValueString(cdic, "CatalogName");
                    d["PartNumber"] = Tools.DicValueString(cdic, "PartNumber");
                    d["IsOriginal"] = Tools.DicValueString(cdic, "IsOriginal");
                    string img = "renlevex_basket_gray";
                    if (Tools.ToBoolean(Tools.DicValueString(d, "InBasket")))
                    {
                        img = "renlevex_basket_blue";
                    }
                    // The row's HighlightColor, or "EEEEEE" when empty, is looked up in
                    // App.ColorsList. The first match is marked active for the legend and its
                    // MobileColor becomes the icon colour; with no match, the raw value is used.
                    string hc = Tools.DicValueString(d, "HighlightColor");
                    if (hc == "") hc = "EEEEEE";
                    foreach (Dictionary<string,object> da in App.ColorsList)
                    {
                        if (Tools.DicValueString(da, "HighlightColor") == hc)
                        {
                            da["active"] = true;
                            hc = Tools.DicValueString(da, "MobileColor");
                            break;
                        }
                    }
                    string cap = Tools.DicValueString(d, "ExpectedDelivery");
                    // Type "2" rows show a fixed "in other shops" caption instead of a delivery
                    // date.
                    if (Tools.DicValueString(d, "Type") == "2") cap = "В других магазинах";
                    scrlG.ChildAdd(new TornevioCell(JsonFromObject(d), new Dictionary<string, object>{
                            { "caption", cap },
                            { "right", Tools.DicValueString(d, "Price") },
                            { "rightstyle", "BigBold" },
                            { "rightbutton", Tools.ColorRenlevexScheme + img + ".png"},
                            { "rightbuttonsize", 40 },
                            {"rightmargin",40},
                            {"rightcolor",Tools.ColorRenlevexText},
                            { "backgroundcolor", Tools.ColorRenlevexFrame },
                            { "iconcolor", hc},
                            {"imagesize",20}
                        }, false, delegate (string s1, object o1, string s2) {
                            // A plain tap on an offer row opens the colour legend, and the right
                            // button toggles the basket.
                            if (s1 == "CLICK")
                            {
                                HelpPopup();
                            }
                            if (s1 == "RIGHTBUTTON")
                            {
                                OnBasketClick((TornevioCell)o1);
                            }
                        }),0);
                }
                scrlG.FrameEnd();
            }
            // Either marks the list complete or records the next page number for the scroll
            // handler.
            if (maxnum >= gPriceListFiltered.Count) { gDownloadFinished = true; }
            else { gDic["nextpage"] = page + 1; }
            // Both labels appear after the rows, and only while there is nothing to show: no parts
            // at all, or none that passed the filter.
            if (gCount == 0) {
                scrlG.ChildAddLabel("Этого товара в продаже сейчас нет", "", Tools.ColorRenlevexGrayText, TextAlignment.Center);
            }
            else if (gPriceListFiltered.Count == 0) {
                scrlG.ChildAddLabel("Ни один товар не прошел через установленный вами фильтр", "", Tools.ColorRenlevexGrayText, TextAlignment.Center);
            }
            scrlG.ChildFinish();
        }
        /// <summary>
        /// Adds one unit of the offer to the basket. A non-empty Message is shown as a warning.
        /// Otherwise, when an item id comes back, the offer is marked as in the basket in the
        /// cell's key and icon; the basket is then reloaded and the bottom menu redrawn.
        /// </summary>
        void AddToBasket(TornevioCell tornevio, Dictionary<string, object> pri2)
        {
            string js = JsonFromObject(new Dictionary<string, object>() {
                { "BasketProductId",Tools.DicValueString(pri2, "BasketProductID") },
                { "Count",1 }
            });
            string url = Tools.urlroot2 + "Basket/AddPrice";
            Tools.Waiting(this, true);
            PostUrlContent(url, delegate (string st) {
                Tools.Waiting(this, false);
                Dictionary<string, object> dd = DictFromString(st);
                if (Tools.DicValueString(dd,"Message") != "")
                {
                    Tools.MessageDialog(MessageDialogType.Warning, "Добавление в корзину", Tools.DicValueString(dd, "Message"));
                }
                else
                {
                    if (Tools.DicValueString(dd, "BasketItemId") != "") {
                        pri2["InBasket"] = true;
                        pri2["BasketItemId"] = Tools.DicValueString(dd, "BasketItemId");
                        tornevio.Key = JsonFromObject(pri2);
                        tornevio.Content["rightbutton"] = Tools.ColorRenlevexScheme + "renlevex_basket_blue.png";
                        tornevio.UpdateContent(tornevio.Content);
                    }
                    App.ReloadBasket(delegate () {
                        TornevioTools.BottomMenu(main, "", null);
                    });
                }
            }, Error, js, App.Maintoken);
        }
        /// <summary>
        /// Toggles an offer row using the JSON in the cell's ClassId. An item already in the basket
        /// with a known item id is removed with a DELETE request, and an item in the basket without
        /// an id is left alone. An item not in the basket is added, except that Type 2 rows first
        /// ask for map permission and then open the other-points popup.
        /// </summary>
        void OnBasketClick(TornevioCell tornevio)
        {
            Dictionary<string,object> pri2 = DictFromString(tornevio.ClassId);
            if (Tools.DicValueBoolean(pri2, "InBasket"))
            {
                string itemid = Tools.DicValueString(pri2, "BasketItemId");
                if (itemid != "")
                {
                    string js = JsonFromObject(new Dictionary<string, object>() {
                        { "BasketId",itemid }
                    });
                    string url = Tools.urlroot2 + "Basket";
                    Tools.Waiting(this, true);
                    DeleteUrlContent(url, delegate (string st) {
                        Tools.Waiting(this, false);
                        Dictionary<string, object> dd = DictFromString(st);
                        if ((Tools.DicValueString(dd, "Message") != ""))
                        {
                            // A Message containing the "basket is empty" phrase counts as a
                            // successful removal; any other message is shown and stops the update.
                            if (Tools.DicValueString(dd, "Message").ToLower().Contains("корзина пуста") == false)
                            {
                                Tools.MessageDialog(MessageDialogType.Warning, "Удаление из корзины", Tools.DicValueString(dd, "Message"));
                                return;
                            }
                        }
                        // The reply becomes the cached basket, and the row is switched back to not
                        // in the basket with the gray icon.
                        App.BasketDic = DictFromString(st);
                        pri2["BasketItemId"] = "";
                        pri2["InBasket"] = false;
                        tornevio.Key = JsonFromObject(pri2);
                        tornevio.Content["rightbutton"] = Tools.ColorRenlevexScheme + "renlevex_basket_gray.png";
                        tornevio.UpdateContent(tornevio.Content);
                        TornevioTools.BottomMenu(main, "", null);
                    }, Error, js, App.Maintoken);
                }
            }
            else {
                int tp = Tools.DicValueInt(pri2, "Type");
                if (tp == 2) {
                    PlatformApp.MapPermission(delegate (bool result) {
                        if (result) {
                            DirectPricePopup("В ДРУГИХ ОФИСАХ", tornevio, pri2);
                        } else {
                            Tools.MessageDialog(MessageDialogType.Warning, "Карта", "Не удалось получить разрешение на все права для показа карты. Проверьте разрешения в программе Настройка!");
                        }   
                    });
                    return;
                }
                AddToBasket(tornevio, pri2);
            }
        }
        /// <summary>
        /// Failure callback for every request on this page. It hides the wait indicator; when
        /// App.CheckAuthorize returns true it shows nothing more, and otherwise it shows the
        /// message as passed through App.Message.
        /// </summary>
        async void Error(string message) {
            Tools.Waiting(this, false);
            if (await App.CheckAuthorize(main, this)) { return; }
            Tools.MessageDialog(MessageDialogType.Error, "Ошибка", App.Message(message));
        }
    }
}
