/*
 * Shows one product as a single-section table. The table holds a loading row that becomes the name
 * and description row, optional volume and picture rows, and collapsible groups for prices,
 * parameters, applicability and maker info. Each group opens from a header cell whose JSON key
 * carries "group" and "expanded". Prepare or a volume button calls ReloadProduct to reset the
 * cached dictionaries and rebuild the headers; OnAppearing then chains the requests: prices
 * (AnalogsOk), basket (BasketOk), product (ProductOk, which builds the top rows and starts the
 * applicability and supplier loads). Group rows are inserted right after their header at the
 * position GroupPos finds and cleared with GroupEmpty, so every header must keep a key with a
 * nonempty "group". Basket buttons on price rows add or delete items, then ChangeBasket patches
 * the shared App.PriceList and redraws the prices.
 */
using System;
using Xamarin.Essentials;
using Common;
using Newtonsoft.Json.Linq;
using ZXing;
using ZXing.Mobile;
using ZXing.QrCode.Internal;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Partno : ContentPage
    {

        /// <summary>
        /// Offer id of the price row whose basket button was tapped last; ChangeBasket uses it to
        /// find that offer in App.PriceList once the server answers.
        /// </summary>
        string basketProductId = null;
        /// <summary>
        /// SupplierDic, PartnoDic and ApplicDic are filled by SupplierOk, ProductOk and
        /// ApplicabilityOk; ReloadProduct sets all three back to null, and the Show methods draw
        /// nothing while theirs is null.
        /// </summary>
        Dictionary<string, Object> SupplierDic = null;
        Dictionary<string, Object> PartnoDic = null;
        Dictionary<string, Object> ApplicDic = null;
        /// <summary>
        /// Volume variants. They are read from "Volume" only while this is null, and ReloadProduct
        /// never clears it, so switching volume keeps the same buttons and only the highlight
        /// moves.
        /// </summary>
        List<Dictionary<string, Object>> gVolumeList = null;
        string ProductId = null;
        /// <summary>
        /// Catalog name copied from the matching price entry in ShowPrice and sent along by
        /// AddToNote.
        /// </summary>
        string gCatalogName = null;
        /// <summary>
        /// Set when the user agrees to pick a car before adding to the notepad; OnAppearing
        /// consumes it once and calls AddToNote if a car was chosen.
        /// </summary>
        bool needAddToNote = false;

        /// <summary>
        /// Stays null until the profile request in OnAppearing answers, so that request is repeated
        /// on each appearance until it succeeds once.
        /// </summary>
        string gofficeid = null;
        string gofficename = null;


        void OnSwipe(Object sender, PanUpdatedEventArgs e)
        {
            // Pan gestures go to App.OnSwipe with a callback that closes this page, so a completed
            // swipe-back gesture dismisses it.
            App.OnSwipe(this, sender, e, new EventHandler((s, ev) =>
            {
                App.CloseWindow(this, "", false);
            }));
        }

        public Partno()
        {
            InitializeComponent();
            // Hides the navigation bar and forces full-screen modal presentation on iOS; the
            // grid's header, footer and row dividers are hidden here and again in Resize.
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            this.On<iOS>().SetModalPresentationStyle(UIModalPresentationStyle.FullScreen);
            mainG.RowDeviderHide = true;
            mainG.HeaderHide = true;
            mainG.FooterHide = true;

            // Layout depends on the page width and height, so every size change reruns Resize.
            this.SizeChanged += (sender, args) =>
            {
                this.Resize();
            }; 
            needAddToNote = false;
        }

        void Resize()
        {
            // Places the basket icon, badge and overlay in the same 34-point square, 80 points
            // from the right edge just below Tools.TopWindow, and stretches the grid from
            // Tools.TopGrid to the bottom. Example: width 400 gives x = 320.
            App.SwipeResize(this);
            App.AlignCaption(back, caption, basketI);
            basketL.FontSize = Tools.FontSmall;
            AbsoluteLayout.SetLayoutBounds(basketL, new Rectangle(this.Width - 80, Tools.TopWindow + 2, 34, 34));
            AbsoluteLayout.SetLayoutBounds(basketO, new Rectangle(this.Width - 80, Tools.TopWindow + 2, 34, 34));
            mainG.RowDeviderHide = true;
            mainG.HeaderHide = true;
            mainG.FooterHide = true;
            AbsoluteLayout.SetLayoutBounds(mainG, new Rectangle(0, Tools.TopGrid, this.Width, this.Height - Tools.TopGrid));

            App.TopMenuInit(main, this, caption, false);
            App.UpdateColor(main,  "cap_back.png", "cap_basket.png");
            App.PrepareTab(this, main, null, back, mainG);
        }

        public void Prepare(string prdid, byte[] pshot)
        {
            // Must run before the page is shown. It rebuilds the table for prdid and hands the
            // screenshot to the swipe-back view. If no price list is cached, it sets
            // App.reloadAnalogs so that OnAppearing requests prices.
            ReloadProduct(prdid);
            App.SwipePrepare(swipeback, pshot);
            if (App.PriceList == null)
            {
                App.reloadAnalogs = true;
            }
        }

        async void Error(string message)
        {
            // Shared failure callback for every request on this page. It stops the spinner first;
            // if App.CheckAuthorize returns true, nothing more is shown, otherwise the server
            // message appears under an error title.
            Tools.Waiting(this, false);
            if (await App.CheckAuthorize(main, this, null, false))
            {
                return;
            }
            App.MessageDialog(this, "Ошибка", App.Message(message));
        }

        void ShowPrice()
        {
            // Rebuilds the price group from the cached App.PriceList. It clears the rows under the
            // header, then, for each entry whose ProductID equals ProductId, decodes its "Price"
            // JSON into offers and inserts one row per offer below the header.
            if (App.PriceList == null) return;
            GroupEmpty("groupprice");
            // GroupPos gives the header's 1-based position, which as a 0-based insert index is the
            // slot just below it; ipos grows after each insert to keep the offers in order.
            int ipos = GroupPos("groupprice");
            // Despite its name, true means at least one offer row was added.
            bool isempty = false;
            for (int i = 1; i <= App.PriceList.Count; i++)
            {
                if (Tools.DicValueString(App.PriceList[i - 1], "ProductID") == ProductId)
                {
                    gCatalogName = Tools.DicValueString(App.PriceList[i - 1], "CatalogName");
                    List<Dictionary<string, Object>> pricedic =
                        Utils.DatasetFromString(Tools.DicValueString(App.PriceList[i - 1], "Price"), "", "");

                    foreach (Dictionary<string, Object> dic2 in pricedic)
                    {
                        isempty = true;
                        String image = "basket.png";
                        // The basket icon shows whether this offer is already in the basket.
                        if (Tools.ToBoolean(Tools.DicValueString(dic2, "InBasket"))) image = "inbasket.png";
                        String detail = "";
                        if (Tools.DicValueString(dic2, "Type") == "0") detail = "Минимальная цена";
                        if (Tools.DicValueString(dic2, "Type") == "1") detail = "Минимальное время доставки";
                        // With a single offer a "cheapest" or "fastest" label says nothing, so it
                        // is dropped; this runs before the type 2 branch, which sets its own
                        // label.
                        if (pricedic.Count == 1) detail = "";
                        ViewCell cll = null;
                        // Type 2 is the row for offers in other offices. It shows the price with a
                        // home icon, and its button opens the map through OnOtherShopClick instead
                        // of touching the basket.
                        if (Tools.DicValueString(dic2, "Type") == "2")
                        {
                            detail = "В других офисах";
                            image = "home.png";
                            cll = App.NewCell(1, Utils.JsonFromObject(dic2, false),
                                new Dictionary<string, object>() {
                                    { "detail", detail },
                                    { "right", Tools.DicValueString(dic2, "Price") },
                                    { "rightstyle", "Bold" },
                                    { "rightbutton", image },
                                    { "rightbuttonsmall", "YES" },
                                    { "splitter", true }
                                    
                                }, true, true, null, null, null, OnOtherShopClick);
                        }
                        if (Tools.DicValueString(dic2, "Type") != "2")
                        {
                            // The key of every other row is the whole offer as JSON, which
                            // OnBasketClick parses back to read BasketProductId, InBasket and
                            // BasketItemId.
                            cll = App.NewCell(1, Utils.JsonFromObject(dic2, false), 
                                new Dictionary<string, object>() { 
                                    { "caption", Tools.DicValueString(dic2, "ExpectedDelivery") },
                                    { "right", Tools.DicValueString(dic2, "Price") }, 
                                    { "rightstyle", "Bold" },
                                    { "rightbutton", image },
                                    { "rightbuttonsmall", "YES" },
                                    { "detail", detail },
                                    { "splitter", true } 
                                }, true, true, null, null, null, OnBasketClick);
                        }
                        // When the group is the last one, ipos can equal the row count, and the
                        // row is appended instead of inserted.
                        if (ipos >= mainG.Root[0].Count)
                        {
                            mainG.Root[0].Add(cll);
                        }
                        else
                        {
                            mainG.Root[0].Insert(ipos, cll);
                        }
                        ipos++;
                    }
                }
            }

            // When no product matched or every price list was empty, a single non-tappable row
            // with a no-stock message takes the offers' place.
            if (!isempty)
            {
                ViewCell cll = App.NewCell(1, "empty", new Dictionary<string, object>() {
                        { "detail", "В данный момент такого товара в продаже нет." }
                }, false, true, null, null, null, null);
                if (ipos >= mainG.Root[0].Count)
                {
                    mainG.Root[0].Add(cll);
                }
                else
                {
                    mainG.Root[0].Insert(ipos, cll);
                }
            }
        }

        void AddToBasket(Dictionary<string, Object> rd)
        {
            // Adds one unit of the offer named by rd's BasketProductId; the map uses it for points
            // that carry IsBrinovoPoint. BasketAddOk then updates the icon and badge.
            Tools.Waiting(this, true);
            String body = Utils.JsonFromObject(new Dictionary<string, Object> { { "BasketProductId", Tools.DicValueString(rd, "BasketProductId") }, { "Count", 1 } }, false);
            Utils.PostUrlContent(Tools.urlroot2 + "Basket/AddPrice", BasketAddOk, Error, body, App.Maintoken);
        }


        void ShowContact(Dictionary<string, Object> rd)
        {
            // Requests the contacts of a personal offer with ids taken from the map point, and
            // shows them as key/value pairs in a popup titled with the point name and image.
            Tools.Waiting(this, true);
            String body = Utils.JsonFromObject(new Dictionary<string, Object> { { "ContactId", Tools.DicValueString(rd, "ContactId") }, { "ProductId", Tools.DicValueString(rd, "ProductId") }, { "RowId", Tools.DicValueString(rd, "RowId") }, { "PriceFlags", Tools.DicValueString(rd, "PriceFlags") } }, false);
            Utils.PostUrlContent(Tools.urlroot2 + "Price/Direct/Contacts", (st =>
            {
                Tools.Waiting(this, false);
                // An answer that is a JSON object is an error carrying a Message; a successful
                // answer is a list of contacts.
                if (Utils.JsonDicIs(st))
                {
                    Dictionary<string, Object> dic1 = Utils.DictFromString(st, "", "");
                    Error(Tools.DicValueString(dic1, "Message"));
                    return;
                }
                List<Dictionary<string, Object>> dt = Utils.DatasetFromString(st, "", "");
                List<Dictionary<string, Object>> li = new List<Dictionary<string, Object>>();
                foreach (Dictionary<string, Object> dic in dt)
                {
                    li.Add(new Dictionary<string, object>()
                    {
                        { "key", Tools.DicValueString(dic, "TypeName") },
                        { "value", Tools.DicValueString(dic, "Value") },
                    });
                }
                string image = Tools.DicValueString(rd, "ImageUrl");
                var popup = new Dictionary<string, Object>() {
                {"caption", Tools.DicValueString(rd, "PointName") },
                {"image", image },
                {"text", li  },
                {"cancel", "Закрыть" },
            };
                Tools.PopupMessage(main, popup, null);
            }), Error, body, App.Maintoken);
        }

        void OnOtherShopClick(Object sender, String type)
        {
            // Loads the offers for ProductId from other points of sale and flattens each point's
            // nested data into its row. It then marks each point's kind from PriceFlags and opens
            // a map page once location permission is granted; picking a point there chooses the
            // action by those flags.
            String body = Utils.JsonFromObject(new Dictionary<string, Object> { { "ProductId", ProductId } }, false);
            Tools.Waiting(this, true);
            Utils.PostUrlContent(Tools.urlroot2 + "Price/Direct", (st =>
            {
                Tools.Waiting(this, false);
                // An object answer means there is no list: its message, if any, is shown as an
                // error, and the map is not opened.
                if (Utils.JsonDicIs(st))
                {
                    Dictionary<string, Object> dic1 = Utils.DictFromString(st, "", "");
                    if (Tools.DicValueString(dic1, "message") != "")
                    {
                        Error(Tools.DicValueString(dic1, "message"));
                    }
                    return;
                }

                List<Dictionary<string, Object>> li = Utils.DatasetFromString(st, "", "");
                foreach (Dictionary<string, Object> dic in li)
                {
                    // Point arrives as nested JSON. Copying its fields to the top level lets the
                    // map read Latitude, Longitude and PointName straight from each row.
                    Dictionary<string, Object> pnt = Utils.DictFromString(Tools.DicValueString(dic, "Point"), "", "");
                    if (pnt != null)
                    {
                        dic["PointId"] = Tools.DicValueString(pnt, "Id");
                        dic["PointName"] = Tools.DicValueString(pnt, "Name");
                        dic["Address"] = Tools.DicValueString(pnt, "Address");
                        dic["Latitude"] = Tools.DicValueString(pnt, "Latitude");
                        dic["Longitude"] = Tools.DicValueString(pnt, "Longitude");
                        dic["WorkHours"] = Tools.DicValueString(pnt, "WorkHours");
                        dic["Rating"] = Tools.DicValueString(pnt, "Rating");

                        Dictionary<string, Object> ntwrk = Utils.DictFromString(Tools.DicValueString(pnt, "Network"), "", "");
                        if (ntwrk != null)
                        {
                            if (Tools.DicValueString(ntwrk, "LogoUrl") != "")
                            {
                                // The logo URL gets "http:" prepended, which turns a value such as
                                // "//host/logo.png" into a full link.
                                string image = "http:" + Tools.DicValueString(ntwrk, "LogoUrl");
                                dic["ImageUrl"] = image;
                            }
                        }
                    }
                    // PriceFlags is a bit set: 1 sets IsBrinovoPoint, 2 sets IsLowPricePoint and 4
                    // sets IsPersonalOffer. Example: 5 sets IsBrinovoPoint and IsPersonalOffer and
                    // leaves IsLowPricePoint false.
                    int ipc = Tools.ToInt(Tools.DicValueString(dic, "PriceFlags"));
                    dic["IsBrinovoPoint"] = ((ipc & 1) != 0) ? true : false;
                    dic["IsLowPricePoint"] = ((ipc & 2) != 0) ? true : false;
                    dic["IsPersonalOffer"] = ((ipc & 4) != 0) ? true : false;
                    dic["tp"] = 2;
                    if ((Boolean)dic["IsBrinovoPoint"])
                    {
                        dic["tp"] = 1;
                    }
                    if ((Boolean)dic["IsPersonalOffer"])
                    {
                        dic["tp"] = 3;
                    }
                    // Points without a network logo get a local icon: the home icon for personal
                    // offers, otherwise pp_brinovo.png.
                    String imgradio = "pp_brinovo.png";
                    if (Tools.ToBoolean(Tools.DicValueString(dic, "IsPersonalOffer")))
                    {
                        imgradio = "home.png";
                    }
                    if (Tools.DicValueString(dic, "ImageUrl") == "")
                    {
                        dic["ImageUrl"] = imgradio;
                    }
                    // Personal offers have no shop name, so a fixed private-seller label replaces
                    // PointName.
                    if ((ipc & 4) != 0)
                    {
                        dic["PointName"] = "Частное лицо";
                    }
                    // WorkHours is a list string. Its items are joined with commas and stripped of
                    // <li> tags into WorkTime. Example: items "<li>9-18</li>" and "<li>10-15</li>"
                    // give "9-18, 10-15".
                    if (Tools.DicValueString(dic, "WorkHours") != "")
                    {
                        String wt = "";
                        foreach (String ss in Utils.ListFromString(Tools.DicValueString(dic, "WorkHours")))
                        {
                            if (wt != "") wt += ", ";
                            wt += ss;
                        }
                        dic["WorkTime"] = wt.Replace("<li>", "").Replace("</li>", "");
                    }
                    dic["tp"] = 3;
                }
                // The map opens only with permission; otherwise an alert points the user to the
                // system settings.
                PlatformApp.MapPermission((bool result) =>
                {
                    if (result == true)
                    {
                        // Disabling the page blocks taps while the map is shown; OnAppearing sets
                        // IsEnabled back to true.
                        this.IsEnabled = false;
                        var map = new Map();
                        // Tells the map which row fields hold the id, the list caption, the
                        // coordinates and the marker type, and passes "Table" as its start mode.
                        var ki = new Dictionary<string, Object>
                        {
                            { "KeyField", "PointId"},
                            { "ListField", "PointName" },
                            { "Latitude", "Latitude" },
                            { "Longitude", "Longitude" },
                            { "Data", li },
                            { "Type", "tp" },
                            { "Start", "Table" },
                        };
                        // The callback gets the chosen point as JSON. The flags are tested one by
                        // one, so a point with several flags triggers each matching action.
                        map.Prepare(2, "В других офисах", ki, (st2 =>
                        {
                            Dictionary<string, Object> dic = Utils.DictFromString(st2, "", "");
                            if (Tools.ToBoolean(Tools.DicValueString(dic, "IsBrinovoPoint")))
                            {
                                AddToBasket(dic);
                            }
                            if (Tools.ToBoolean(Tools.DicValueString(dic, "IsLowPricePoint")))
                            {
                                PlatformApp.OpenUrl(Tools.DicValueString(dic, "OrderUrl"));
                            }
                            if (Tools.ToBoolean(Tools.DicValueString(dic, "IsPersonalOffer")))
                            {
                                ShowContact(dic);
                            }
                        }), PlatformApp.ScreenShot());
                        this.Navigation.PushModalAsync(map);
                    }
                    else
                    {
                        Tools.CurrentPage().DisplayAlert("Карта", "Не удалось получить разрешение на все права для показа карты. Проверьте разрешения в программе Настройка!", "OK");
                    }
                });
            }), Error, body, App.Maintoken);
        }

        void AddApplicItem(int pos, Dictionary<string, Object> key, Dictionary<string, Object> di, bool exp, int tp)
        {
            // Inserts one applicability row at pos. Level 1 producers and level 2 models get
            // OnApplicClick as their tap handler; level 3 engine rows get none. The indent is (tp
            // - 1) * 20, so 0, 20 and 40 for the three levels, and the plus or minus icon follows
            // exp.
            EventHandler tap = null;
            if (tp == 1 || tp == 2)
            {
                tap = OnApplicClick;
            }
            String add = "grid_add.png";
            if (exp) add = "grid_remove.png";
            di["leftmargin"] = (tp - 1) * 20;
            di["nextimage"] = add;
            di["splitter"] = true;
            ViewCell cll = App.NewCell(1, Utils.JsonFromObject(key, false), di, ((tp != 3) ? true : false), true, tap, null, null, null);
            // A position past the end appends, which happens when applicability is the last group.
            if (pos >= mainG.Root[0].Count)
            {
                mainG.Root[0].Add(cll);
            }
            else
            {
                mainG.Root[0].Insert(pos, cll);
            }
        }

        void ShowApplic()
        {
            // Adds one level 1 row per producer under the applicability header, and does nothing
            // until ApplicabilityOk has stored ApplicDic. Each row's key holds ProducerId with
            // expanded false, which OnApplicClick reads back.
            if (ApplicDic == null) return;
            int ipos = GroupPos("groupapplic");
            if (ApplicDic.ContainsKey("Producers"))
            {
                List<Dictionary<String, Object>> dt = Utils.DatasetFromString(Tools.DicValueString(ApplicDic, "Producers"), "", "");
                for (int i = 1; i <= dt.Count; i++)
                {
                    AddApplicItem(ipos,
                        new Dictionary<string, object>() { { "ProducerId", Tools.DicValueString(dt[i - 1], "ProducerId") }, { "expanded", false }, { "type", 1 }, { "prefix", "" } },
                        new Dictionary<string, object>() { { "caption", Tools.DicValueString(dt[i - 1], "ProducerName") } }, false, 1);
                    ipos++;
                }
            }
        }

        void ApplicabilityOk(string st)
        {
            // Only caches the answer; rows appear when the user expands the group.
            ApplicDic = Utils.DictFromString(st, "", "");
        }

        void ShowProduce()
        {
            // Shows the supplier description as one row under its header, only after SupplierOk
            // has filled SupplierDic.
            if (SupplierDic == null) return;
            int ipos = GroupPos("groupproduce");
            ViewCell cll = App.NewCell(1, "dt",
                        new Dictionary<string, object>(){
                                    { "caption", Tools.DicValueString(SupplierDic, "Description") }

                        }, false, true, null, null, null, null);

            if (ipos >= mainG.Root[0].Count)
            {
                mainG.Root[0].Add(cll);
            }
            else
            {
                mainG.Root[0].Insert(ipos, cll);
            }
        }

        void OnGroupClick(Object sender, EventArgs e)
        {
            // Toggles a group. The tapped header's key gives the group name and its current state;
            // collapsing removes the group's rows, and expanding calls that group's Show method.
            // The header is then replaced by a new cell whose key and icon carry the flipped
            // state, because that state lives only in the key.
            Dictionary<string, Object> dic = Utils.DictFromString(Tools.CellKey(sender), "", "");
            bool expanded = Tools.ToBoolean(Tools.DicValueString(dic, "expanded"));
            String grp = Tools.DicValueString(dic, "group");
            expanded = !expanded;
            // Read before any rows change. Rows are only added or removed below the header, so
            // ipos - 1 is still the header's 0-based index afterwards.
            int ipos = GroupPos(grp);
            if (!expanded)
            {
                GroupEmpty(grp);
            }
            else
            {
                if (grp == "groupprice")
                {
                    ShowPrice();
                }
                if (grp == "groupparam")
                {
                    ShowParam();
                }
                if (grp == "groupapplic")
                {
                    ShowApplic();
                }
                if (grp == "groupproduce")
                {
                    ShowProduce();
                }
            }

            mainG.Root[0].RemoveAt(ipos - 1);
            String img = "grid_add.png";
            if (expanded) img = "grid_remove.png";
            if (grp == "groupprice")
            {
                mainG.Root[0].Insert(ipos - 1, App.NewCell(1, Utils.JsonFromObject(new Dictionary<string, Object>()
                    { { "group", "groupprice" }, { "expanded", expanded } }, false),
                      new Dictionary<string, Object>()
                      { { "caption", "Цены" }, { "captionstyle", "Bold" }, { "nextimage", img } }, true, true, OnGroupClick, null));
            }
            if (grp == "groupparam")
            {
                mainG.Root[0].Insert(ipos - 1, App.NewCell(1, Utils.JsonFromObject(new Dictionary<string, Object>()
                    { { "group", "groupparam" }, { "expanded", expanded } }, false),
                      new Dictionary<string, Object>()
                      { { "caption", "Параметры" }, { "captionstyle", "Bold" }, { "nextimage", img } }, true, true, OnGroupClick, null));
            }
            if (grp == "groupapplic")
            {
                mainG.Root[0].Insert(ipos - 1, App.NewCell(1, Utils.JsonFromObject(new Dictionary<string, Object>()
                    { { "group", "groupapplic" }, { "expanded", expanded } }, false),
                      new Dictionary<string, Object>()
                      { { "caption", "Применимость" }, { "captionstyle", "Bold" }, { "nextimage", img } }, true, true, OnGroupClick, null));
            }
            if (grp == "groupproduce")
            {
                mainG.Root[0].Insert(ipos - 1, App.NewCell(1, Utils.JsonFromObject(new Dictionary<string, Object>()
                    { { "group", "groupproduce" }, { "expanded", expanded } }, false),
                      new Dictionary<string, Object>()
                      { { "caption", "О производителе" }, { "captionstyle", "Bold" }, { "nextimage", img } }, true, true, OnGroupClick, null));
            }
        }

        void ShowParam()
        {
            // Lists PartnoDic "Params" as caption and value rows. Without params, or before the
            // product has loaded, it inserts one row saying there is no more detailed description.
            bool isempty = false;
            int ipos = GroupPos("groupparam");
            if (PartnoDic != null && Tools.DicValue(PartnoDic, "Params") != null)
            {
                GroupEmpty("groupparam");
                List<Dictionary<String, Object>> dt = Utils.DatasetFromString(Tools.DicValueString(PartnoDic, "Params"), "", "");
                for (int i = 1; i <= dt.Count; i++)
                {
                    ViewCell cll = App.NewCell(1, i.ToString(),
                            new Dictionary<string, Object>(){
                                    { "caption", Tools.DicValueString(dt[i-1], "key") },
                                    { "right", Tools.DicValueString(dt[i-1], "value") }, { "splitter", true }
                            }, false, false, null, null, null, null);
                    isempty = true;

                    if (ipos >= mainG.Root[0].Count)
                    {
                        mainG.Root[0].Add(cll);
                    }
                    else
                    {
                        mainG.Root[0].Insert(ipos, cll);
                    }
                    ipos++;
                }
            }
            if (!isempty)
            {
                ViewCell cll = App.NewCell(1, "0",
                        new Dictionary<string, Object>(){
                                { "detail", "Более подробного описание для этого артикула нет" }
                        }, false, false, null, null, null, null);
                isempty = true;


                if (ipos >= mainG.Root[0].Count)
                {
                    mainG.Root[0].Add(cll);
                }
                else
                {
                    mainG.Root[0].Insert(ipos, cll);
                }
            }
        }

        ViewCell VolumeCell(List<Dictionary<String, Object>> varr)
        {
            // Builds a 50-high, horizontally scrolling row with a volume label and one button per
            // variant. Buttons are 45 wide on a 50 step after the label, so with a 60-wide label
            // they start at x 75, 125 and 175.
            ViewCell celll = new ViewCell();
            AbsoluteLayout vl = new AbsoluteLayout();
            vl.BackgroundColor = Color.FromHex(Tools.ColorCell);
            LPLabel capl = new LPLabel();
            capl.FontSize = Tools.FontSmall;
            capl.TextColor = Color.FromHex(Tools.ColorText);
            capl.Text = "Объем (л) ";
            Size si = PlatformApp.StringSize(capl.Text, "", capl.FontSize, 1000);
            AbsoluteLayout.SetLayoutBounds(capl, new Rectangle(10, (50 - si.Height) / 2, si.Width + 5, si.Height));
            vl.Children.Add(capl);
            int ipos = 0;
            foreach (Dictionary<String, Object> dic1 in varr)
            {
                ipos++;
                Button btn = new Button();
                btn.Text = Tools.DicValueString(dic1, "Volume");
                btn.ClassId = Tools.DicValueString(dic1, "ProductId");
                // The current product's button uses the full accent colour; the others get an "AA"
                // alpha prefix, which makes them partly transparent.
                if (ProductId == Tools.DicValueString(dic1, "ProductId"))
                {
                    btn.BackgroundColor = Color.FromHex(Tools.ColorRight);
                }
                else
                {
                    btn.BackgroundColor = Color.FromHex("AA" + Tools.ColorRight);
                }
                btn.TextColor = Color.White;
                // Each button holds its product id in ClassId. Tapping it rebuilds the page for
                // that product and forces OnAppearing to reload prices, basket and details.
                btn.Clicked += ((sender, ev) =>
                {
                    ReloadProduct(((Button)sender).ClassId);
                    App.reloadAnalogs = true;
                    this.OnAppearing();
                });
                AbsoluteLayout.SetLayoutBounds(btn, new Rectangle(si.Width + (ipos - 1) * 50 + 15, 5, 45, 40));
                vl.Children.Add(btn);
            }
            RScrollView srl = new RScrollView();
            srl.HideScrollBar = true;
            srl.BackgroundColor = Color.FromHex(Tools.ColorBackground);
            srl.Content = vl;
            srl.Orientation = ScrollOrientation.Horizontal;
            celll.View = srl;
            celll.Height = 50;

            return celll;
        }

        void BuildPartno()
        {
            // Fills the top of the table once product details arrive. It stores the part number in
            // App.gPartno and requests applicability or drops that header. It then replaces the
            // loading row with the name row and inserts the volume and picture rows below it.
            if (Tools.DicValueString(PartnoDic, "PartNumber") != "")
            {
                App.gPartno = Tools.DicValueString(PartnoDic, "PartNumber");
            }

            if (Tools.DicValueString(PartnoDic, "HasApplicability") != "" && Tools.ToBoolean(Tools.DicValueString(PartnoDic, "HasApplicability")))
            {
                // Fetched only when the product reports HasApplicability; ApplicabilityOk caches
                // the answer.
                Utils.GetUrlContent(Tools.urlroot2 + "Catalogs/Application/" + ProductId + "/1/99", ApplicabilityOk, Error, App.Maintoken);
            }
            else
            {
                int grp = GroupPos("groupapplic");
                // GroupPos is 1-based, so the header sits at index grp - 1; a result of 0 means
                // the header is already gone.
                if (grp > 0) mainG.Root[0].RemoveAt(grp - 1);
            }

            // Row 0 is the loading placeholder made by ReloadProduct; the new name row's button
            // calls OnAddToNote.
            mainG.Root[0].RemoveAt(0);
            mainG.Root[0].Insert(0, App.NewCell(1, "info",
                               new Dictionary<string, Object>()
                            { { "caption", Tools.DicValueString(PartnoDic, "Name") } ,
                            {"captionstyle", "BigBold"}, { "rightbutton", "mnu_start6.png" } ,
                            {"rightbuttonsmall", "YES"}, { "detail", Tools.DicValueString(PartnoDic, "Description") } }, true, true, null, null, null, OnAddToNote));

            // cnt is where the picture goes: directly under the name row, or under the volume row
            // when there is one.
            int cnt = 1;

            if (gVolumeList == null)
            {
                gVolumeList = Utils.DatasetFromString(Tools.DicValueString(PartnoDic, "Volume"), "", "");
            }
            if (gVolumeList != null && gVolumeList.Count > 0)
            {
                mainG.Root[0].Insert(1, VolumeCell(gVolumeList));
                cnt = 2;
            }
            // The first image URL wins, and thumbnails are used only when ImageUri gives none.
            // Both fields are parsed as JSON arrays.
            string pic = null;
            if (Tools.DicValueString(PartnoDic, "ImageUri") != "")
            {
                JArray images = JArray.Parse(Tools.DicValueString(PartnoDic, "ImageUri"));
                if (images.Count > 0)
                {
                    pic = images[0].ToString();
                }
            }
            if (pic == null && Tools.DicValueString(PartnoDic, "ThumbUri") != "")
            {
                JArray thumbs = JArray.Parse(Tools.DicValueString(PartnoDic, "ThumbUri"));
                if (thumbs.Count > 0)
                {
                    pic = thumbs[0].ToString();
                }
            }
            if (pic != null)
            {
                // Stored back into PartnoDic so that OnPicClick opens the same picture.
                PartnoDic["Pic"] = pic;
            }
            if (Tools.DicValueString(PartnoDic, "Pic") != "")
            {
                mainG.Root[0].Insert(cnt, Tools.ExCell("pic", 
                                 new Dictionary<string, object>() { { "mainimage", Tools.DicValueString(PartnoDic, "Pic") } },
                                 false, OnPicClick));
            }
        }

        void OnPicClick(Object sender, EventArgs e)
        {
            // Opens the product picture full-screen in a ZoomPage after Tools.CorrectUrl adjusts
            // the stored URL; with no picture it does nothing.
            string ss = Tools.DicValueString(PartnoDic, "Pic");
            if (ss == "") return;
            var na = new ZoomPage();
            ss = Tools.CorrectUrl(ss, true);
            na.Prepare(3, 
                Tools.DicValueString(PartnoDic, "Name"), ss, null, PlatformApp.ScreenShot());
            this.Navigation.PushModalAsync(na);
        }

        void AddToNote()
        {
            // Saves the part to the current car's notepad with a PUT and relies on App.Car being
            // set, which OnAddToNote ensures. On success it confirms and raises "NoteAddPartno"
            // for listeners.
            var url = Tools.urlroot2 + "Notepad";
            var body = Utils.JsonFromObject(new Dictionary<string, Object>{{ "PartNumber", App.gPartno }, 
                { "ProductId", ProductId },
                { "Description", Tools.DicValueString(PartnoDic, "Description") },
                { "Count", 1 },
                { "CarId", Tools.DicValueString(App.Car, "CarId") },
                { "CatalogName", gCatalogName},
                
            }, false);
            Utils.PutUrlContent(url, st =>
            {
                App.MessageDialog(this, "Добавление в блокнот", "Артикул добавлен в Ваш блокнот.");
                Tools.ToEvent("NoteAddPartno", null);
            }, Error, body, App.Maintoken);
        }

        public async void OnAddToNote(Object sender, String type)
        {
            // With no car selected, the user is asked whether to choose one. On yes, needAddToNote
            // is set and the car picker opens; its callback reruns OnAppearing, which adds the
            // part if a car was picked. With a car selected, the part is added straight away.
            if (App.Car == null)
            {
                if (await DisplayAlert("Добавление в блокнот", "Для каждого автомобиля существует свой блокнот. Поэтому, чтобы добавить артикул в блокнот необходимо указать автомобиль. Хотите сделать это сейчас?", "Да", "Нет"))
                {
                    needAddToNote = true;
                    App.CarSelectPopup(2, this, (car =>
                    {
                        if (Tools.ToBoolean(Tools.DicValueString(car, "needappear")))
                        {
                            this.OnAppearing();
                        }
                    }), PlatformApp.ScreenShot());
                }
            }
            else
            {
                AddToNote();
            }
        }

        void ProductOk(string message)
        {
            // Stores the product details and builds the top rows. If the supplier is still
            // unknown, it finds the first price entry for ProductId, fills a missing part number
            // from it and requests supplier info by its SupplierID.
            PartnoDic = Utils.DictFromString(message, "", "");
            BuildPartno();

            if (SupplierDic == null && App.PriceList != null)
            {
                foreach(Dictionary<string, Object> pr in App.PriceList) 
                {
                    if (Tools.DicValueString(pr, "ProductID") == ProductId) 
                    {
                        if (App.gPartno == "" || App.gPartno == null) 
                        {
                            App.gPartno = Tools.DicValueString(pr, "PartNumber");
                        }
                        if (Tools.DicValueString(pr, "SupplierID") != "")
                        {
                            // SupplierID goes into the URL path, so it is URL-encoded.
                            Utils.GetUrlContent(Tools.urlroot2 + "Catalog/Supplier/" + Utils.EncodeUrl(Tools.DicValueString(pr, "SupplierID")), 
                                SupplierOk, Error, App.Maintoken);
                        }
                        break;
                    }
                }
            }
        }

        void SupplierOk(string message)
        {
            SupplierDic = Utils.DictFromString(message, "", "");
        }

        int GroupPos(string grp)
        {
            // Returns the 1-based position of the row whose key has "group" equal to grp, or 0
            // when there is none. Example: with the rows info, prices header, two offers and
            // params header, GroupPos("groupparam") is 5, which as a 0-based insert index is the
            // slot under that header.
            int ipos = 0;
            for (int i = 1; i <= mainG.Root[0].Count; i++)
            {
                Dictionary<string, Object> dic = Utils.DictFromString(Tools.CellKey(mainG.Root[0][i - 1]), "", "");
                if (Tools.DicValueString(dic, "group") == grp)
                {
                    ipos = i;
                    break;
                }
            }
            return ipos;
        }

        void GroupEmpty(string grp)
        {
            // Removes every row between the group's header and the next row whose key has any
            // "group", or up to the end. Example: a header at 2 and the next header at 5 remove
            // positions 4 and 3, which are indices 3 and 2. Deleting from the bottom up keeps the
            // remaining indices valid.
            int ss = GroupPos(grp);
            int ee = mainG.Root[0].Count + 1;

            for (int i = ss + 1; i <= mainG.Root[0].Count; i++)
            {
                Dictionary<string, Object> dic = Utils.DictFromString(Tools.CellKey(mainG.Root[0][i - 1]), "", "");
                if (Tools.DicValueString(dic, "group") != "")
                {
                    ee = i;
                    break;
                }
            }
            for (int i = ee - 1; i >= ss + 1; i--)
            {
                mainG.Root[0].RemoveAt(i - 1);
            }
        }

        void ReloadProduct(string prdid)
        {
            // Switches the page to product prdid. It clears the cached details and rebuilds the
            // table with a loading row and the four group headers, prices open and the rest
            // closed. Because PartnoDic is now null, the OnAppearing chain fetches the details
            // again.
            ProductId = prdid;
            SupplierDic = null;
            PartnoDic = null;
            ApplicDic = null;

            mainG.Root.Clear();
            mainG.Root.Add(new TableSection());
            mainG.Root[0].Add(App.NewCell(1, Utils.JsonFromObject(new Dictionary<string, Object>()
                { { "group", "info" }, { "expanded", false } }, false),
                  new Dictionary<string, Object>()
                  { { "detail", "Идет загрузка описания товара ..." } }, true, true, null, null, null, null));
            mainG.Root[0].Add(App.NewCell(1, Utils.JsonFromObject(new Dictionary<string, Object>()
                { { "group", "groupprice" }, { "expanded", true } }, false),
                  new Dictionary<string, Object>()
                  { { "caption", "Цены" }, { "captionstyle", "Bold" }, { "nextimage", "grid_remove.png" } }, true, true, OnGroupClick, null));
            mainG.Root[0].Add(App.NewCell(1, Utils.JsonFromObject(new Dictionary<string, Object>()
                { { "group", "groupparam" }, { "expanded", false } }, false),
                  new Dictionary<string, Object>()
                  { { "caption", "Параметры" }, { "captionstyle", "Bold" }, { "nextimage", "grid_add.png" } }, true, true, OnGroupClick, null));
            mainG.Root[0].Add(App.NewCell(1, Utils.JsonFromObject(new Dictionary<string, Object>()
                { { "group", "groupapplic" }, { "expanded", false } }, false),
                  new Dictionary<string, Object>()
                  { { "caption", "Применимость" }, { "captionstyle", "Bold" }, { "nextimage", "grid_add.png" } }, true, true, OnGroupClick, null));
            mainG.Root[0].Add(App.NewCell(1, Utils.JsonFromObject(new Dictionary<string, Object>()
                { { "group", "groupproduce" }, { "expanded", false } }, false),
                  new Dictionary<string, Object>()
                  { { "caption", "О производителе" }, { "captionstyle", "Bold" }, { "nextimage", "grid_add.png" } }, true, true, OnGroupClick, null));
        }

        void AnalogsOk(string st)
        {
            // Receives the price answer, or null to reuse App.PriceList. Either way it redraws the
            // prices and then requests the basket, whose handler continues the loading chain.
            if (st != null)
            {
                Tools.Waiting(this, false);

                Dictionary<string, Object> dic = Utils.DictFromString(st, "", "");
                App.PriceList = Utils.DatasetFromString(Tools.DicValueString(dic, "Parts"), "", "");
            }
            ShowPrice();
            Utils.GetUrlContent(Tools.urlroot2 + "Basket", BasketOk, Error, App.Maintoken);
        }

        protected override void OnAppearing()
        {
            // Runs on every appearance. It re-enables the page and loads the user profile until it
            // succeeds once. After a 200 ms one-shot timer it refreshes the menu, reloads prices
            // if App.reloadAnalogs is set, and finishes a pending notepad add.
            this.IsEnabled = true;
            App.UpdateColorScheme();
            PlatformApp.StatusBarStyle(App.ColorStatusBar);

            if (gofficeid == null)
            {
                // The profile answer may carry a message for the user. Its OfficeId is kept, and
                // once that is non-null no further profile requests are sent.
                Utils.GetUrlContent(Tools.urlroot2 + "Profile/User/" + PlatformApp.GetVersion() + "/", st =>
                {
                    Dictionary<string, Object> dic = Utils.DictFromString(st, "", "");

                    if (Tools.DicValueString(dic, "Message") != "")
                    {
                        App.MessageDialog(Tools.CurrentPage(), "Важно",
                                Tools.DicValueString(dic, "Message"));
                    }
                    gofficeid = Tools.DicValueString(dic, "OfficeId");
                    gofficename = App.OfficeNameFromId(gofficeid);
                }, Error, App.Maintoken);
            }

            // Returning false from the timer callback makes it run only once.
            Device.StartTimer(TimeSpan.FromMilliseconds(200), (() =>
            {
                Tools.ToLogString("PartnoAppear", false);
                App.TopMenuInit(main, this, caption, true);


                if (App.reloadAnalogs)
                {
                    // Cleared first so that a later appearance does not send the same request
                    // again.
                    App.reloadAnalogs = false;

                    String url = Tools.urlroot2 + "Price";
                    var reqData = new Dictionary<string, Object>();
                    // Prices are looked up by ProductId when it is known, otherwise by the part
                    // number kept in App.gPartno.
                    if (ProductId != null && ProductId != "")
                    {
                        reqData["ProductId"] = ProductId;
                    }
                    else
                    {
                        reqData["PartNumber"] = App.gPartno;
                    }

                    String body = Utils.JsonFromObject(reqData, false);
                    // When neither id is available, a diagnostic event with the user data is sent,
                    // and the request still goes out.
                    if (Tools.DicValueString(reqData, "PartNumber") == "" && reqData.ContainsKey("PartNumber"))
                    {
                        if (App.UserDic != null)
                        {
                            Tools.ToEventBrinovo(new Dictionary<string, Object> {
                                { "Procedure", "Partno>OnAppearing" },
                                { "Problem", "Empty Partno" },
                                { "Content", Utils.JsonFromObject(App.UserDic, false) }
                            }, null);
                        }
                    }
                    Tools.Waiting(this, true);
                    Utils.PostUrlContent(url, AnalogsOk, Error, body, App.Maintoken);
                }
                else
                {
                    AnalogsOk(null);
                }

                if (needAddToNote)
                {
                    needAddToNote = false;
                    if (App.Car != null)
                    {
                        AddToNote();
                    }
                }
                return false;
            }));
        }

        public void OnApplicClick(Object sender, EventArgs e)
        {
            // ipos is the 0-based index of the tapped row.
            int ipos = mainG.Root[0].IndexOf(App.CellFromSender(sender));
            String key = Tools.CellKey(sender);
            var dic2 = Utils.DictFromString(key, "", "");
            bool expanded = Tools.ToBoolean(Tools.DicValueString(dic2, "expanded"));
            double tp = Tools.ToDouble(Tools.DicValueString(dic2, "type"));
            expanded = !expanded;
            // Collapsing deletes the rows below until a group header or a row of the same or a
            // higher level. Expanding loads models or engines and inserts them below. Either way,
            // the tapped row is then redrawn with the flipped state.
            if (!expanded)
            {
                int cnt = mainG.Root[0].Count;
                // The scan starts at the row below the tapped one (1-based ipos + 2). Engine rows
                // have no "type" in their key, so only headers and rows with type <= tp end the
                // range. Example: a producer at index 3, models at 4 and 5, an engine at 6 and the
                // next producer at 7 give cnt = 7, and indices 6, 5 and 4 are removed.
                for (int i = ipos + 2; i <= mainG.Root[0].Count; i++)
                {
                    Dictionary<string, Object> dic = Utils.DictFromString(Tools.CellKey(mainG.Root[0][i - 1]), "", "");
                    if (Tools.DicValueString(dic, "group") != "" || (Tools.DicValueString(dic, "type") != "" && Tools.ToDouble(Tools.DicValueString(dic, "type")) <= tp))
                    {
                        cnt = i - 1;
                        break;
                    }
                }

                for (int i = cnt; i >= ipos + 2; i--)
                {
                    mainG.Root[0].RemoveAt(i - 1);
                }
            }
            else
            {
                // Answer rows go just below the tapped row. The tapped row is redrawn at ipos
                // before the answer arrives, so this slot stays right.
                int ipos2 = ipos + 1;
                double tpe = Tools.ToDouble(Tools.DicValueString(dic2, "type"));
                if (tp == 1 && ApplicDic.ContainsKey("Models"))
                {
                    // Requests the models for this producer. Each model row keeps ProducerId and
                    // ModelName in its key for the engine request.
                    Utils.GetUrlContent(Tools.urlroot2 + "Catalogs/Application/" + ProductId + "/" + Tools.DicValueString(dic2, "ProducerId") + "/1/90", (st =>
                    {
                        Dictionary<string, Object> asd = Utils.DictFromString(st, "", "");
                        List<Dictionary<String, Object>> dt = Utils.DatasetFromString(Tools.DicValueString(asd, "Models"), "", "");
                        foreach (Dictionary<String, Object> dic in dt)
                        {
                            AddApplicItem(ipos2, new Dictionary<string, object>() {
                                { "ModelName", Tools.DicValueString(dic, "ModelName") },
                                { "ProducerId", Tools.DicValueString(dic2, "ProducerId") },
                                { "ProductId", ProductId },
                                { "type", 2 },
                                { "expanded", false }
                            }, new Dictionary<string, object>() {
                                { "caption", Tools.DicValueString(dic, "ModelName") }
                            }, false, 2);
                            ipos2++;
                        }
                    }), Error, App.Maintoken);
                }

                // Engines are posted by producer, model and product, page 1 of 90. Each becomes a
                // level 3 row with its description and release date, or a single no-data row when
                // the list is empty.
                if (tpe == 2 && ApplicDic.ContainsKey("Engines"))
                {
                    var url = Tools.urlroot2 + "Catalogs/Application/Engine";
                    var body = Utils.JsonFromObject(new Dictionary<string, Object>{{ "ProducerId", 
                        Tools.DicValueString(dic2, "ProducerId") }, 
                        { "ModelName", Tools.DicValueString(dic2, "ModelName") }, 
                        { "ProductId", ProductId }, { "PageNumber", 1 }, { "PageSize", 90 } }, false);
                    Utils.PostUrlContent(url, (st =>
                    {
                        Dictionary<string, Object> asd = Utils.DictFromString(st, "", "");
                        List<Dictionary<String, Object>> dt = Utils.DatasetFromString(Tools.DicValueString(asd, "Engines"), "", "");
                        foreach (Dictionary<String, Object> dic in dt)
                        {
                            List<Dictionary<String, Object>> lid2 = new List<Dictionary<string, object>>();
                            lid2.Add(new Dictionary<string, object>() {
                                { "key", "Дата производства" },
                                { "value", Tools.DicValueString(dic, "ReleaseDate") }
                            });

                            AddApplicItem(ipos2, new Dictionary<string, object>() {
                                { "EngineModel", Tools.DicValueString(dic, "EngineModel") }
                            }, new Dictionary<string, object>() {
                                { "caption", Tools.DicValueString(dic, "EngineModel") },
                                { "detail", Tools.DicValueString(dic, "Description") },
                                { "subdetail", lid2 }

                            }, false, 3);
                            ipos2++;
                        }
                        if (dt == null || dt.Count == 0)
                        {
                            AddApplicItem(ipos2, new Dictionary<string, object>() {}, 
                                    new Dictionary<string, object>() {
                                        { "detail",("Нет данных") } 
                                    }, false, 3);
                            ipos2++;
                        }
                    }), Error, body, App.Maintoken);
                }

            }

            // Chooses the ApplicDic list and its id and name fields for the tapped level; models
            // and engines use their name as the id.
            String snc = "Producers";
            String idn = "ProducerId";
            String nmn = "ProducerName";

            if (tp == 2)
            {
                snc = "Models";
                nmn = "ModelName";
                idn = "ModelName";
            }
            if (tp == 3)
            {
                snc = "Engines";
                nmn = "EngineModel";
                idn = "EngineModel";
            }
            // The list is present here because a row of this level is only created when ApplicDic
            // has it. If the tapped id is not in the list, the row keeps its old key and icon.
            List<Dictionary<String, Object>> prd = Utils.DatasetFromString(ApplicDic[snc].ToString(), "", "");
            string lid = Tools.DicValueString(dic2, idn);
            for (int i = 1; i <= prd.Count; i++)
            {
                if (Tools.DicValueString(prd[i - 1], idn) == lid)
                {
                    // Removed and reinserted at the same index so that the new expanded flag is
                    // stored in the key.
                    mainG.Root[0].RemoveAt(ipos);
                    AddApplicItem(ipos,
                            new Dictionary<string, Object>() {
                                { "ProductId", ProductId },
                                { "ProducerId", Tools.DicValueString(dic2, "ProducerId") },
                                { "ModelName", Tools.DicValueString(dic2, "ModelName") },
                                { "type", (int)tp },
                                { "expanded", expanded }
                            },
                            new Dictionary<string, Object>() {
                                { "caption", Tools.DicValueString(prd[i - 1], nmn) }
                            }, expanded, (int)tp);
                    break;
                }
            }
        }

        void BasketOk(String st)
        {
            // Caches the basket and updates the basket badge for the current menu scheme. While
            // PartnoDic is null it then starts the product-details request, the last link of the
            // loading chain.
            if (st != null)
            {
                App.BasketDic = Utils.DictFromString(st, "", "");
            }
            // Scheme 2 hides the top basket icon. Scheme 1 shows it with the summed item count, so
            // counts 2 and 3 show "5", and hides it when the sum is 0.
            if (App.gMenuScheme == 2)
            {
                App.PrepareTab(this, main, null, back, mainG);
                basketI.IsVisible = false;
                basketL.IsVisible = false;
                basketO.IsVisible = false;
            }
            if (App.gMenuScheme == 1)
            {
                int cnt = 0;
                foreach (Dictionary<string, Object> dic in App.BasketCount())
                {
                    cnt += Tools.ToInt(Tools.DicValueString(dic, "count"));
                }
                if (cnt == 0)
                {
                    basketI.IsVisible = false;
                    basketL.IsVisible = false;
                    basketO.IsVisible = false;
                }
                else
                {
                    basketL.IsVisible = true;
                    basketI.IsVisible = true;
                    basketO.IsVisible = true;
                    basketL.Text = cnt.ToString();
                }
            }

            if (ProductId != null && PartnoDic == null)
            {
                Utils.GetUrlContent(Tools.urlroot2 + "Catalog/Product/" + ProductId, ProductOk, Error, App.Maintoken);
            }
        }


        void ChangeBasket(bool to, String basketid)
        {
            // Marks the offer matching basketProductId in App.PriceList as in or out of the
            // basket. It writes the offer list back into that entry's "Price" JSON so later
            // redraws see the change, redraws the prices and refreshes the badge.
            Tools.Waiting(this, false);
            foreach (Dictionary<string, Object> pr in App.PriceList)
            {
                List<Dictionary<string, Object>> arr = Utils.DatasetFromString(Tools.DicValueString(pr, "Price"), "", "");
                foreach (Dictionary<string, Object> pri in arr)
                {
                    if (Tools.DicValueString(pri, "BasketProductId") == basketProductId)
                    {
                        if (to)
                        {
                            pri["InBasket"] = "true";
                            pri["BasketItemId"] = basketid;
                        }
                        else
                        {
                            pri["InBasket"] = "false";
                            Tools.RemoveDicValue(pri, "BasketItemId");
                        }
                        pr["Price"] = Utils.JsonFromObject(arr, true);
                        ShowPrice();
                        // Only the inner loop stops; the other price entries are still checked.
                        break;
                    }
                }
            }
            Utils.GetUrlContent(Tools.urlroot2 + "Basket", BasketOk, Error, App.Maintoken);
        }


        void BasketAddOk(String st)
        {
            // Sets the App flags that make the main menu and search results refresh, then marks
            // the offer with the new BasketItemId.
            Tools.QuickInfo(main, "qw_basket.png", "Добавлено в корзину");
            Dictionary<string, Object> dic = Utils.DictFromString(st, "", "");
            App.UpdateMainMenu = 1;
            App.ReloadSearchResult = true;
            ChangeBasket(true, Tools.DicValueString(dic, "BasketItemId"));
        }

        void BasketRemoveOk(String st)
        {
            // Flags search results for a refresh and marks the offer as removed from the basket.
            Dictionary<string, Object> dic = Utils.DictFromString(st, "", "");
            App.ReloadSearchResult = true;
            ChangeBasket(false, Tools.DicValueString(dic, "BasketItemId"));
        }

        public void OnBasketClick(Object sender, String type)
        {
            // The tapped row's key is its offer JSON. An offer in the basket with a BasketItemId
            // is deleted by item id, and one not in the basket is added with count 1. An offer in
            // the basket without an item id is left alone.
            Dictionary<string, Object> dic = Utils.DictFromString(Tools.CellKey(sender), "", "");
            basketProductId = Tools.DicValueString(dic, "BasketProductId");
            if (Tools.ToBoolean(Tools.DicValueString(dic, "InBasket")))
            {
                if (Tools.DicValueString(dic, "BasketItemId") != "")
                {
                    Tools.Waiting(this, true);
                    Dictionary<string, Object> asd = new Dictionary<string, Object>();
                    asd["ItemId"] = Tools.DicValueString(dic, "BasketItemId");
                    String body = Utils.JsonFromObject(asd, false);
                    Utils.DeleteUrlContent(Tools.urlroot2 + "Basket", BasketRemoveOk, Error, body, App.Maintoken);


                }
            }
            else
            {
                Tools.Waiting(this, true);
                String body = Utils.JsonFromObject(new Dictionary<string, Object> { { "BasketProductId", basketProductId }, { "Count", 1 } }, false);
                Utils.PostUrlContent(Tools.urlroot2 + "Basket/AddPrice", BasketAddOk, Error, body, App.Maintoken);
            }
        }

        public void OnMenuClick(Object sender, EventArgs e)
        {
            // Back closes the page; the basket icon, badge and overlay all open the TornevioBasket
            // page.
            if (sender == back)
            {
                App.CloseWindow(this, null, true);
            }
            if (sender == basketI || sender == basketL || sender == basketO)
            {
                var bk = new TornevioBasket(1, null);
                this.Navigation.PushAsync(bk);
            }
        }
    }
}
