/*
 * Shows the price offers for one part, found by product id, barcode or part number, as a table
 * that is grouped by product group and filled 20 parts at a time. A caller runs Prepare before the
 * page appears. OnAppearing then fills App.GroupDescriptionList if it is missing and calls
 * LoadAnalogs, whose reply goes either to GroupOk, which lets the user pick among several
 * catalogs, or to SearchOk, which rebuilds App.PriceList and renders it through NextPage. Each
 * offer cell keeps its whole data as JSON in its key. A basket tap stores the cell's section and
 * row in gDic, so ChangeBasket can rebuild that one cell when the server answers and then refresh
 * the header badge through BasketOk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchResult : ContentPage
    {
        /// <summary>
        /// Lookup inputs saved by Prepare and read by LoadAnalogs. GroupOk may overwrite gProductId
        /// when exactly one catalog remains after filtering.
        /// </summary>
        string gProductId, gCatalogId, gBarcode, gSourceId, gLaxCat;
        /// <summary>
        /// Set on first appearance and again by SearchOk. Once it is set, OnAppearing only reloads
        /// when App.ReloadSearchResult is raised or App.PriceList has been cleared, which
        /// OnRowClick does.
        /// </summary>
        bool inited = false;
        /// <summary>
        /// Holds BasketProductId, Section and Row of the last basket tap, so ChangeBasket can find
        /// and check the cell after the asynchronous reply arrives. It is created in Prepare, so
        /// OnBasketClick relies on Prepare having been called.
        /// </summary>
        Dictionary<string, object> gDic;
        public SearchResult()
        {
            InitializeComponent();
            // Hides the navigation bar and asks iOS to show the page full screen when it is
            // presented modally.
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<Xamarin.Forms.PlatformConfiguration.iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);

            // The table draws no row dividers, header or footer. Its sections are built later by
            // NextPage, GroupOk and ChangeBasket.
            searchG.RowDeviderHide = true;
            searchG.HeaderHide = true;
            searchG.FooterHide = true;

            // All positioning uses the page's Width and Height, so the whole header and grid
            // layout runs again on every size change.
            SizeChanged += (object sender, EventArgs e) =>
            {
                Resize();
            };
            Common.Tools.gLayout = main;

        }

        /// <summary>
        /// Adds the basket icon, the warning overlay and the count label to the header under the
        /// class ids "right", "basketO" and "basketL". BasketOk and OnMenuClick look these up by
        /// the same ids. All three start hidden; BasketOk shows them once the basket total is
        /// known.
        /// </summary>
        private void Resize()
        {
            App.SwipeResize(this);
            var menu1 = Common.Utils.AddImage(main, "basketO", "warning.png", 1, OnMenuClick);
            var menu = Common.Utils.AddImage(main, "right", "cap_basket.png", 1, OnMenuClick);
            var menu2 = Common.Utils.AddLabel(main, "basketL", "FFFFFF", Common.Tools.FontSmall, FontAttributes.None);

            App.UpdateColor(main, "cap_back.png", "cap_basket.png");

            // The count label gets its own tap handler, so tapping the number opens the basket the
            // same way as tapping the icon.
            var tapR = new TapGestureRecognizer();
            tapR.Tapped += OnMenuClick;
            menu2.GestureRecognizers.Add(tapR);
            menu2.HorizontalTextAlignment = TextAlignment.Center;
            menu2.VerticalTextAlignment = TextAlignment.Center;


            menu1.IsVisible = false;
            menu2.IsVisible = false;
            menu.IsVisible = false;
            menu2.FontSize = Common.Tools.FontSmall;
            App.AlignCaption(back, caption, menu);
            // The label and the overlay share one 34 by 34 box placed 80 points from the right
            // edge, so the count is drawn on top of the overlay image.
            AbsoluteLayout.SetLayoutBounds(menu2, new Rectangle(Width - 80, Common.Tools.TopWindow + 2, 34, 34));
            AbsoluteLayout.SetLayoutBounds(menu1, new Rectangle(Width - 80, Common.Tools.TopWindow + 2, 34, 34));
            // The grid fills everything below Common.Tools.TopGrid. For example, a page 800 high
            // with TopGrid 100 gives a grid 700 high.
            AbsoluteLayout.SetLayoutBounds(searchG, new Rectangle(0, Common.Tools.TopGrid, Width, Height - Common.Tools.TopGrid));

            App.TopMenuInit(main, this, caption, false);
            App.PrepareTab(this, main, null, null, searchG);
        }

        /// <summary>
        /// Must run before the page is shown. The caption shows the barcode when one is given,
        /// otherwise the part number; if both are empty the caption text is left as it was.
        /// App.gPartno is set even to null or empty, and LoadAnalogs falls back on it.
        /// </summary>
        public void Prepare(string partno, string productid, string catalogid, string barcode, string laxcat, string sourceid, byte[] pshot)
        {
            // Clears the shared reload flags, so a flag left by an earlier result page does not
            // trigger an extra load on this one.
            App.ReloadSearchResult = false;
            gDic = new Dictionary<string, object>();
            // Passes the caller's screenshot to the swipe-back setup.
            App.SwipePrepare(swipeback, pshot);

            gSourceId = sourceid;
            gLaxCat = laxcat;
            if (partno != null && partno != "")
            {
                caption.Text = partno;
            }
            App.gPartno = partno;
            gProductId = productid;

            gCatalogId = catalogid;
            if (barcode != null && barcode != "")
            {
                caption.Text = barcode;
            }
            gBarcode = barcode;
            App.reloadAnalogs = false;
        }


        /// <summary>
        /// Shared failure callback for every request on the page. It hides the waiting indicator
        /// and shows the message after passing it through App.Message.
        /// </summary>
        private void Error(string message)
        {
            Common.Tools.Waiting(this, false);
            App.MessageDialog(this, "Ошибка", App.Message(message));
        }
        /// <summary>
        /// Scans App.GroupDescriptionList in order and returns the Name of the first entry whose
        /// GroupId matches. If none matches, it returns a fixed default caption. The list is filled
        /// by GroupDescriptionOk before the first LoadAnalogs.
        /// </summary>
        private static string GroupNameFromId(string id)
        {
            string name = "Без названия";
            for (int i = 1; i <= App.GroupDescriptionList.Count; i++)
            {
                if (Common.Tools.DicValueString(App.GroupDescriptionList[i - 1], "GroupId") == id)
                {
                    name = Common.Tools.DicValueString(App.GroupDescriptionList[i - 1], "Name");
                    break;
                }
            }
            return name;
        }
        /// <summary>
        /// Builds one offer row from a flattened offer dictionary and serializes the whole
        /// dictionary as the cell key. Handlers and ChangeBasket can then read every field
        /// (Section, Row, InBasket, BasketItemId) back from the cell itself.
        /// </summary>
        private ViewCell CreateCell(Dictionary<string, object> pri)
        {
            string s = "";
            // Expected delivery is shown on the right, except for type 2 rows, which clear it
            // below.
            string t = Common.Tools.DicValueString(pri, "ExpectedDelivery");

            if (Common.Tools.DicValueString(pri, "Type") == "0")
                s = "Минимальная цена";
            if (Common.Tools.DicValueString(pri, "Type") == "1")
                s = "Минимальное время доставки";
            if (Common.Tools.DicValueString(pri, "Type") == "2")
            {
                s = "В других офисах";
                t = "";
            }
            List<Dictionary<string, object>> subdetails = new List<Dictionary<string, object>>();
            // A subtitle line is added only when NextPage set "tp" to a non-empty value, which
            // happens when a part has more than one offer. Its text comes from Type. For example,
            // Type "1" with two offers shows the Type 1 caption.
            if (Common.Tools.DicValueString(pri, "tp") != "")
            {
                subdetails.Add(new Dictionary<string, object>()
                {
                    {"key", s },
                    {"value", " " }
                });
            }

            string rating = Common.Tools.DicValueString(pri, "AbsoluteRating");
            // A rating of zero is shown as blank.
            if (rating == "0")
                rating = "";


            // The right button icon reflects InBasket, and original parts get a different next
            // arrow.
            string rbutton = "basket.png";
            if (Common.Tools.ToBoolean(Common.Tools.DicValueString(pri, "InBasket")))
                rbutton = "inbasket.png";
            var nextimage = "next.png";
            if (Common.Tools.ToBoolean(Common.Tools.DicValueString(pri, "IsOriginal")))
                nextimage = "next3.png";

            // Type 2 rows get the home icon and send right-button taps to OnOtherShopClick instead
            // of OnBasketClick. Apart from that, both branches build the same cell.
            if (Common.Tools.DicValueString(pri, "Type") == "2")
            {
                rbutton = "home.png";

                return App.NewCell(1, Common.Utils.JsonFromObject(pri), new Dictionary<string, object>()
              {
                  { "caption", Common.Tools.DicValueString(pri, "CatalogName")+" "+Common.Tools.DicValueString(pri, "PartNumber")},
                  { "detail", Common.Tools.DicValueString(pri, "Description")},
                  { "right", Common.Tools.DicValueString(pri, "Price")},
                  { "rating", rating},
                  {"rightdetail", t},
                  {"subdetails", subdetails},
                  { "clipboard", Common.Tools.DicValueString(pri, "PartNumber")},
                  { "rightbutton", rbutton},
                  { "rightbuttonsmall", "YES"},
                  { "splitter", true},
                  { "nextimage", nextimage }

              }, true, true, OnRowClick, null, null, OnOtherShopClick);
            }
            return App.NewCell(1, Common.Utils.JsonFromObject(pri), new Dictionary<string, object>()
            {
                  { "caption", Common.Tools.DicValueString(pri, "CatalogName")+" "+Common.Tools.DicValueString(pri, "PartNumber")},
                  { "detail", Common.Tools.DicValueString(pri, "Description")},
                  { "right", Common.Tools.DicValueString(pri, "Price")},
                  { "rating", rating},
                  {"rightdetail", t},
                  {"subdetails", subdetails},
                  { "clipboard", Common.Tools.DicValueString(pri, "PartNumber")},
                  { "rightbutton", rbutton},
                  { "rightbuttonsmall", "YES"},
                  { "splitter", true},
                  { "nextimage", nextimage }
            }, true, true, OnRowClick, null, null, OnBasketClick);
        }
        /// <summary>
        /// Renders entries (page-1)*20+1 through page*20 of App.PriceList, counted from 1. With 45
        /// entries, page 2 covers 21 to 40, and page 3 covers 41 to 45 and adds no more-link. An
        /// entry that carries ProductGroupName opens a new section, and every other entry appends
        /// to the last section. This relies on the first entry having a group name, which SearchOk
        /// guarantees.
        /// </summary>
        void NextPage(int page)
        {
            if (page < 1) return;
            int numPerPage = 20;

            int to = page * numPerPage;
            if (to > App.PriceList.Count)
                to = App.PriceList.Count;
            for (int i = ((page - 1) * numPerPage) + 1; i <= to; i++)
            {
                if (Common.Tools.DicValueString(App.PriceList[i - 1], "ProductGroupName") != "")
                {
                    TableSection sm = new TableSection();
                    sm.Add(Common.Tools.HeaderCell(Common.Tools.DicValueString(App.PriceList[i - 1], "ProductGroupName")));
                    searchG.Root.Add(sm);
                }

                TableSection s1 = searchG.Root[searchG.Root.Count - 1];
                // A part's Price field holds a list of offers, and each offer becomes a row of its
                // own.
                var pData = Common.Utils.DatasetFromString(Common.Tools.DicValueString(App.PriceList[i - 1], "Price"));

                foreach (Dictionary<string, object> pri in pData)
                {
                    // Copies part-level fields into each offer, so the cell key is complete
                    // without looking back into App.PriceList.
                    pri["ProductId"] = Common.Tools.DicValueString(App.PriceList[i - 1], "ProductId");
                    pri["Description"] = Common.Tools.DicValueString(App.PriceList[i - 1], "Description");
                    pri["PartNumber"] = Common.Tools.DicValueString(App.PriceList[i - 1], "PartNumber");
                    pri["AbsoluteRating"] = Common.Tools.DicValueString(App.PriceList[i - 1], "AbsoluteRating");
                    pri["CatalogName"] = Common.Tools.DicValueString(App.PriceList[i - 1], "CatalogName");
                    pri["PartNumber"] = Common.Tools.DicValueString(App.PriceList[i - 1], "PartNumber");
                    pri["IsOriginal"] = Common.Tools.DicValueString(App.PriceList[i - 1], "IsOriginal");

                    // Records where the row lands. Row is the count before the Add, which equals
                    // the index the new cell gets. OnBasketClick copies both values into gDic for
                    // ChangeBasket.
                    pri["Section"] = searchG.Root.Count - 1;
                    pri["Row"] = s1.Count();

                    string s = "";
                    if (Common.Tools.DicValueString(pri, "Type") == "0")
                        s = "Минимальная цена";
                    if (Common.Tools.DicValueString(pri, "Type") == "1")
                        s = "Минимальное время доставки";
                    if (Common.Tools.DicValueString(pri, "Type") == "2")
                    {
                        s = "В других офисах";
                    }

                    // A part with a single offer gets no subtitle, because an empty tp makes
                    // CreateCell skip subdetails.
                    if (pData.Count == 1) s = "";

                    pri["tp"] = s;
                    s1.Add(CreateCell(pri));
                }
            }


            // While entries remain, a type 9 cell whose key is the next page number is appended to
            // the last section. OnNextPage removes that cell and renders the page.
            if (to < App.PriceList.Count)
            {
                searchG.Root[searchG.Root.Count - 1].Add(
                    App.NewCell(9, (page + 1).ToString(), new Dictionary<string, object>(), false, false, OnNextPage, null, null, null));
            }
            // The placeholder section appears only when nothing was rendered, which happens when
            // App.PriceList is empty on page 1.
            if (searchG.Root.Count == 0)
            {
                TableSection empty = new TableSection();
                empty.Add(Common.Tools.HeaderCell("Результат поиска"));
                empty.Add(App.NewCell(1, "empty", new Dictionary<string, object>()
                {
                    { "detail", "Этого товара в продаже сейчас нет" }
                }, false, true, null, null, null, null));
                searchG.Root.Add(empty);
            }
        }
        /// <summary>
        /// Posts the tapped row's ProductId to Price/Direct. The reply is either an error
        /// dictionary or a list of offers at points. The offers are flattened into the shape Map
        /// reads and shown on a modal map once the map permission is granted.
        /// </summary>
        private void OnOtherShopClick(object sender, string type)
        {

            Dictionary<string, object> rd = Common.Utils.DictFromString(Common.Tools.CellKey(sender));
            string senddata = Common.Utils.JsonFromObject(new Dictionary<string, object>()
                {
                    { "ProductId", Common.Tools.DicValueString(rd, "ProductId")}
                });
            Common.Tools.Waiting(this, true);
            Common.Utils.PostUrlContent(Common.Tools.urlroot2 + "Price/Direct", (string st) =>
              {
                  Common.Tools.Waiting(this, false);
                  // A dictionary reply is treated as an error. It is shown only when it has a
                  // message; otherwise the handler simply returns.
                  if (Common.Utils.JsonDicIs(st))  // это пришла ошибка
                  {
                      var dd = Common.Utils.DictFromString(st);
                      if (Common.Tools.DicValueString(dd, "message") != "")
                      {
                          Error(Common.Tools.DicValueString(dd, "message"));
                      }
                      return;
                  }

                  var li = Common.Utils.DatasetFromString(st);
                  foreach (var mc in li)
                  {

                      // Copies the fields of the nested Point object to the top level, because the
                      // map reads id, name and coordinates by the flat field names given in p.
                      var spoint = Common.Utils.DictFromString(Common.Tools.DicValueString(mc, "Point"));
                      if (spoint != null)
                      {
                          mc["PointId"] = Common.Tools.DicValueString(spoint, "Id");
                          mc["PointName"] = Common.Tools.DicValueString(spoint, "Name");
                          mc["Address"] = Common.Tools.DicValueString(spoint, "Address");
                          mc["Latitude"] = Common.Tools.DicValueString(spoint, "Latitude");
                          mc["Longitude"] = Common.Tools.DicValueString(spoint, "Longitude");
                          mc["WorkHours"] = Common.Tools.DicValueString(spoint, "WorkHours");
                          mc["Rating"] = Common.Tools.DicValueString(spoint, "Rating");
                          var network = Common.Utils.DictFromString(Common.Tools.DicValueString(spoint, "Network"));
                          if (network != null)
                              if (Common.Tools.DicValueString(network, "LogoUrl") != "")
                                  mc["ImageUrl"] = "http:" + Common.Tools.DicValueString(network, "LogoUrl");


                      }

                      // PriceFlags bit 1 marks a Brinovo point, bit 2 a low-price point and bit 4
                      // a personal offer. For example, flags 5 sets IsBrinovoPoint and
                      // IsPersonalOffer and leaves IsLowPricePoint false.
                      int i = Common.Tools.ToInt(Common.Tools.DicValueString(mc, "PriceFlags"));
                      mc["IsBrinovoPoint"] = (i & 1) != 0;
                      mc["IsLowPricePoint"] = (i & 2) != 0;
                      mc["IsPersonalOffer"] = (i & 4) != 0;
                      mc["tp"] = 2;

                      if ((bool)mc["IsBrinovoPoint"]) mc["tp"] = 1;
                      if ((bool)mc["IsPersonalOffer"]) mc["tp"] = 3;



                      // When no network logo was found, personal offers fall back to the home icon
                      // and other offers to the Brinovo icon.
                      string defimage = "pp_brinovo.png";
                      if (Common.Tools.ToBoolean(Common.Tools.DicValueString(mc, "IsPersonalOffer")))
                          defimage = "home.png";

                      if (Common.Tools.DicValueString(mc, "ImageUrl") == "")
                          mc["ImageUrl"] = defimage;

                      // When the personal-offer bit is set, the point name is replaced by a fixed
                      // caption.
                      if ((i & 4) != 0)
                          mc["PointName"] = "Частное лицо";

                      if (Common.Tools.DicValueString(mc, "WorkHours") != "")
                      {
                          string worktime = "";
                          // WorkHours holds a serialized list, which is joined with ", " after
                          // stripping li tags. For example, "<li>9-18</li>" and "<li>10-15</li>"
                          // become "9-18, 10-15".
                          foreach (string whs in Common.Utils.ListFromString(Common.Tools.DicValueString(mc, "WorkHours")))
                          {
                              if (worktime != "") worktime += ", ";
                              worktime += whs;
                          }
                          mc["WorkTime"] = worktime.Replace("<li>", "").Replace("</li>", "");
                      }
                      mc["tp"] = 3;

                  }

                  // The map opens only when the permission callback reports success; otherwise an
                  // alert asks the user to check the app settings.
                  Common.PlatformApp.MapPermission((bool result) =>
                  {
                      if (result)
                      {

                          // Disables the page while the map is on top. OnAppearing enables it
                          // again when the page returns.
                          IsEnabled = false;
                          Map mp = new Map();
                          Dictionary<string, object> p = new Dictionary<string, object>();
                          p["KeyField"] = "PointId";
                          p["ListField"] = "PointName";
                          p["Latitude"] = "Latitude";
                          p["Longitude"] = "Longitude";
                          p["Data"] = li;
                          p["Type"] = "tp";
                          // The callback receives the chosen point's JSON, and its flags pick the
                          // action: add to basket, open OrderUrl, or show the contacts. If several
                          // flags are set, several actions run.
                          mp.Prepare(2, "В других офисах", p, (string st2) =>
                         {
                             var dds = Common.Utils.DictFromString(st2);
                             bool isexist = Common.Tools.ToBoolean(Common.Tools.DicValueString(dds, "IsBrinovoPoint"));
                             if (isexist)
                             {
                                 AddToBasket(dds);
                             }
                             if (Common.Tools.ToBoolean(Common.Tools.DicValueString(dds, "IsLowPricePoint")))
                             {
                                 Common.PlatformApp.OpenUrl(Common.Tools.DicValueString(dds, "OrderUrl"));
                             }
                             if (Common.Tools.ToBoolean(Common.Tools.DicValueString(dds, "IsPersonalOffer")))
                             {
                                 ShowContact(dds);
                             }
                         }, Common.PlatformApp.ScreenShot());
                          Navigation.PushModalAsync(mp);
                      }
                      else
                      {
                          Common.Tools.CurrentPage().DisplayAlert("Карта", "Не удалось получить разрешение на все права для показа карты. Проверьте разрешения в программе Настройка!", "OK");
                      }
                  });

              }, (string st) =>
              {
                  Error(st);
              }, senddata, App.Maintoken);

        }
        /// <summary>
        /// Adds one unit of the offer's BasketProductId. On success BasketAddOk calls ChangeBasket,
        /// which changes a cell only when the row stored in gDic still holds the same
        /// BasketProductId.
        /// </summary>
        private void AddToBasket(Dictionary<string, object> rd)
        {
            Common.Tools.Waiting(this, true);


            string senddata = Common.Utils.JsonFromObject(new Dictionary<string, object>()
                {
                    { "BasketProductId", Common.Tools.DicValueString(rd, "BasketProductId")},
                    { "Count", 1}
                });
            Common.Utils.PostUrlContent(Common.Tools.urlroot2 + "Basket/AddPrice", BasketAddOk, Error, senddata, App.Maintoken);
        }
        /// <summary>
        /// Posts the offer's contact, product, row and flag values to Price/Direct/Contacts. The
        /// returned list becomes TypeName/Value lines in a popup titled with the point name and
        /// showing its image.
        /// </summary>
        private void ShowContact(Dictionary<string, object> rd)
        {
            Common.Tools.Waiting(this, true);
            string senddata = Common.Utils.JsonFromObject(new Dictionary<string, object>()
                {
                    { "ContactId", Common.Tools.DicValueString(rd, "ContactId")},
                    { "ProductId", Common.Tools.DicValueString(rd, "ProductId")},
                    { "RowId", Common.Tools.DicValueString(rd, "RowId")},
                    { "PriceFlags", Common.Tools.DicValueString(rd, "PriceFlags")}
                });
            Common.Utils.PostUrlContent(Common.Tools.urlroot2 + "Price/Direct/Contacts", (string st) =>
            {
                Common.Tools.Waiting(this, false);
                // On this endpoint the error text is read from "Message", whereas OnOtherShopClick
                // reads "message".
                if (Common.Utils.JsonDicIs(st))  // это пришла ошибка
                {
                    var dd = Common.Utils.DictFromString(st);
                    Error(Common.Tools.DicValueString(dd, "Message"));
                    return;
                }

                var li = Common.Utils.DatasetFromString(st);
                var list = new List<Dictionary<string, object>>();
                foreach (var mc in li)
                {
                    list.Add(new Dictionary<string, object>()
                    {
                        { "key", Common.Tools.DicValueString(mc, "TypeName")},
                        { "value", Common.Tools.DicValueString(mc, "Value")}
                    });
                }

                string image = Common.Tools.DicValueString(rd, "ImageUrl");
                Dictionary<string, object> p = new Dictionary<string, object>()
                {
                    { "caption", Common.Tools.DicValueString(rd, "PointName") },
                    { "image", image },
                    { "text", list },
                    { "cancel", "Закрыть" }
                };
                Common.Tools.PopupMessage(main, p);

            }, Error, senddata, App.Maintoken);
        }


        /// <summary>
        /// Toggles the tapped offer in the basket. If it is already in the basket and has a
        /// BasketItemId, the item is deleted through DELETE Basket. If it is in the basket without
        /// an item id, nothing happens. Otherwise one unit is posted to Basket/AddPrice. The row's
        /// position goes into gDic before any request is sent.
        /// </summary>
        public void OnBasketClick(object sender, string type)
        {
            Dictionary<string, object> rd = Common.Utils.DictFromString(Common.Tools.CellKey(sender));

            string basketproductid = Common.Tools.DicValueString(rd, "BasketProductId");
            gDic["BasketProductId"] = Common.Tools.DicValueString(rd, "BasketProductId");
            gDic["Section"] = Common.Tools.DicValueString(rd, "Section");
            gDic["Row"] = Common.Tools.DicValueString(rd, "Row");

            if (Common.Tools.ToBoolean(Common.Tools.DicValueString(rd, "InBasket")))
            {
                if (Common.Tools.DicValueString(rd, "BasketItemId") != "")
                {
                    Common.Tools.Waiting(this, true);
                    Dictionary<string, object> senddic = new Dictionary<string, object>();
                    senddic["ItemId"] = Common.Tools.DicValueString(rd, "BasketItemId");
                    Common.Utils.DeleteUrlContent(Common.Tools.urlroot2 + "Basket", (string st) =>
                    {
                        BasketRemoveOk(st);
                    }, (string st) =>
                    {
                        Error(st);
                    }, Common.Utils.JsonFromObject(senddic), App.Maintoken);

                }
                return;
            }
            Common.Tools.Waiting(this, true);
            string senddata = Common.Utils.JsonFromObject(new Dictionary<string, object>()
                {
                    { "BasketProductId", basketproductid},
                    { "Count", 1}
                });
            Common.Utils.PostUrlContent(Common.Tools.urlroot2 + "Basket/AddPrice", (string st) =>
            {
                BasketAddOk(st);
            }, (string st) =>
            {
                Error(st);
            }, senddata, App.Maintoken);

        }
        /// <summary>
        /// Confirms the add, raises App.UpdateMainMenu, and passes the new BasketItemId from the
        /// reply to ChangeBasket.
        /// </summary>
        private void BasketAddOk(string st)
        {
            Common.Tools.Waiting(this, false);
            Common.Tools.QuickInfo(main, "qw_basket.png", "Добавлено в корзину");
            var dd = Common.Utils.DictFromString(st);
            App.UpdateMainMenu = 1;
            ChangeBasket(true, Common.Tools.DicValueString(dd, "BasketItemId"));
        }
        private void BasketRemoveOk(string st)
        {
            Common.Tools.Waiting(this, false);
            var dd = Common.Utils.DictFromString(st);
            ChangeBasket(false, Common.Tools.DicValueString(dd, "BasketItemId"));

        }
        /// <summary>
        /// Rebuilds the cell at gDic's Section and Row with the new basket state. It leaves the
        /// grid alone if that position no longer exists, for example after a reload, or if it now
        /// holds a different BasketProductId. Either way it then fetches the basket again for the
        /// header badge.
        /// </summary>
        private void ChangeBasket(bool to, string basketid)
        {
            int section = Common.Tools.ToInt(Common.Tools.DicValueString(gDic, "Section"));
            int row = Common.Tools.ToInt(Common.Tools.DicValueString(gDic, "Row"));

            if (searchG.Root.Count <= section || searchG.Root[section].Count <= row)  //Изменения не требуется
                return;
            Dictionary<string, object> rd = Common.Utils.DictFromString(Common.Tools.CellKey(searchG.Root[section][row]));
            if (Common.Tools.DicValueString(rd, "BasketProductId") != Common.Tools.DicValueString(gDic, "BasketProductId"))
                return;

            if (to)
            {
                rd["InBasket"] = "true";
                rd["BasketItemId"] = basketid;
            }
            else
            {
                rd["InBasket"] = "false";
                Common.Tools.RemoveDicValue(rd, "BasketItemId");
            }
            // The cell is built from its dictionary when it is created, so it is replaced rather
            // than edited. Removing and reinserting at the same index keeps the order; if the
            // removed row was the section's only cell, Add puts the new one at index 0.
            searchG.Root[section].RemoveAt(row);
            var cell = CreateCell(rd);
            if (searchG.Root[section].Count == 0)
                searchG.Root[section].Add(cell);
            else
                searchG.Root[section].Insert(row, cell);

            Common.Utils.GetUrlContent(Common.Tools.urlroot2 + "Basket", (string st) => BasketOk(st), Error, App.Maintoken);
        }
        /// <summary>
        /// Stores a non-null reply in App.BasketDic and sums "count" over App.BasketCount(). For
        /// example, counts 2 and 3 show "5" on the badge, and a total of 0 hides all three header
        /// items. Menu scheme 2 always hides them and prepares the tab with the back button.
        /// </summary>
        private void BasketOk(string st)
        {
            if (st != null)
                App.BasketDic = Common.Utils.DictFromString(st);
            var a = Common.Utils.FindByClassName(main, "right");
            Label labelLabel = (Label)Common.Utils.FindByClassName(main, "basketL");
            var o = Common.Utils.FindByClassName(main, "basketO");
            if (App.gMenuScheme == 2)
            {
                App.PrepareTab(this, main, null, back, searchG);
                a.IsVisible = false;
                labelLabel.IsVisible = false;
                o.IsVisible = false;
                return;
            }
            int i = 0;
            foreach (var dict in App.BasketCount())
            {
                i += Common.Tools.ToInt(Common.Tools.DicValueString(dict, "count"));
            }

            if (i == 0)
            {
                a.IsVisible = false;
                labelLabel.IsVisible = false;
                o.IsVisible = false;
            }
            else
            {
                labelLabel.IsVisible = true;
                a.IsVisible = true;
                o.IsVisible = true;
                labelLabel.Text = i.ToString();
            }
        }
        /// <summary>
        /// The tapped cell's key is the next page number. The last cell of the last section, which
        /// is that more-cell, is removed before NextPage renders the page, and any exception from
        /// rendering is discarded.
        /// </summary>
        private void OnNextPage(object sender, EventArgs e)
        {
            string name = Common.Tools.CellKey(sender);
            searchG.Root[searchG.Root.Count - 1].Remove(searchG.Root[searchG.Root.Count - 1][searchG.Root[searchG.Root.Count - 1].Count() - 1]);
            try
            {
                NextPage(Common.Tools.ToInt(name));
            }
            catch
            {
            }

        }
        /// <summary>
        /// Rebuilds App.PriceList from the Parts list so that parts of the same product group sit
        /// together, in the order each group first appears. The first kept part of each group
        /// carries ProductGroupName, which NextPage uses to open a section. For example, parts
        /// p1(A), p2(B), p3(A) become p1 (named A), p3, p2 (named B). Parts whose Price string has
        /// 5 characters or fewer are dropped.
        /// </summary>
        private void SearchOk(string message)
        {
            inited = true;
            Common.Tools.Waiting(this, false);
            searchG.Root.Clear();
            var dd = Common.Utils.DictFromString(message);
            var parts = Common.Utils.DatasetFromString(Common.Tools.DicValueString(dd, "Parts"));

            var groups = new List<Dictionary<string, object>>();

            for (int i = 1; i <= parts.Count; i++)
            {
                bool isexist = false;
                string st = Common.Tools.DicValueString(parts[i - 1], "ProductGroupID");
                foreach (var g in groups)
                {
                    if (Common.Tools.DicValueString(g, "id") == st)
                    {
                        isexist = true;
                        break;
                    }
                }
                if (!isexist)
                {
                    var vv = new Dictionary<string, object>();
                    vv["id"] = Common.Tools.DicValueString(parts[i - 1], "ProductGroupID");
                    vv["name"] = GroupNameFromId(Common.Tools.DicValueString(parts[i - 1], "ProductGroupID"));
                    groups.Add(vv);
                }
            }

            // App.PriceList is shared state that is cleared in place. NextPage reads it, and
            // OnRowClick nulls it.
            if (App.PriceList == null)
                App.PriceList = new List<Dictionary<string, object>>();
            App.PriceList.Clear();
            bool first = false;
            foreach (var g in groups)
            {
                first = true;
                for (int i = 1; i <= parts.Count; i++)
                {
                    if (Common.Tools.DicValueString(parts[i - 1], "ProductGroupID") != Common.Tools.DicValueString(g, "id"))
                        continue;
                    string price = Common.Tools.DicValueString(parts[i - 1], "Price");
                    if (price != "" && price.Length > 5)
                    {
                        // Copies the part into a new dictionary, so adding ProductGroupName does
                        // not change the parsed part.
                        Dictionary<string, object> dc = new Dictionary<string, object>(parts[i - 1]);
                        if (first)
                        {
                            dc["ProductGroupName"] = Common.Tools.DicValueString(g, "name");
                            first = false;
                        }
                        App.PriceList.Add(dc);
                    }
                }
            }
            NextPage(1);
        }
        /// <summary>
        /// A completed swipe-back gesture closes the page through App.CloseWindow.
        /// </summary>
        void OnSwipe(object sender, PanUpdatedEventArgs e)
        {
            App.OnSwipe(this, sender, e, (object sender2, EventArgs e2) =>
            {
                App.CloseWindow(this, "", false);
            });
        }
        /// <summary>
        /// The back control pops the page. Header views with class id "right", "basketL" or
        /// "basketO" open the basket page.
        /// </summary>
        public void OnMenuClick(object sender, EventArgs e)
        {
            if (sender == back)
            {
                Navigation.PopAsync();
                return;
            }


            string tp = "";
            if (sender is View)
                tp = ((View)sender).ClassId;
            if (tp == "right" || tp == "basketL" || tp == "basketO")
            {
                TornevioBasket bb = new TornevioBasket(1, null);
                Navigation.PushAsync(bb);
            }

        }
        /// <summary>
        /// Handles a reply listing several matching catalogs. When gCatalogId is set, only entries
        /// with that Id are kept. With one entry left, its ProductId is used; with none or one, the
        /// result is loaded or shown empty instead of asking. Otherwise the user picks from cells
        /// keyed "PartNumber|ProductId".
        /// </summary>
        private void GroupOk(string st)
        {
            Common.Tools.Waiting(this, false);
            var pData = Common.Utils.DatasetFromString(st);


            if (gCatalogId != null && gCatalogId != "")
            {
                // Iterates backwards, so RemoveAt does not shift entries that have not been
                // checked yet.
                for (int i = pData.Count; i >= 1; i--)
                {
                    if (Common.Tools.DicValueString(pData[i - 1], "Id") != gCatalogId)
                    {
                        pData.RemoveAt(i - 1);
                    }
                }
            }
            if (pData.Count == 1)
                gProductId = Common.Tools.DicValueString(pData[0], "ProductId");

            if (pData.Count <= 1) // Не надо выводить группы
            {
                // With no entry left and no product id from Prepare, an empty Parts list goes to
                // SearchOk so the placeholder section is shown.
                if (gProductId != null)
                {
                    LoadAnalogs();
                }
                else
                    SearchOk("{\"Parts\":[]}");
                return;
            }

            searchG.Root.Clear();
            TableSection section = new TableSection();
            section.Add(Common.Tools.HeaderCell("Уточните Ваш выбор"));
            foreach (Dictionary<string, object> pri in pData)
            {
                section.Add(App.NewCell(1, Common.Tools.DicValueString(pri, "PartNumber") + "|" + Common.Tools.DicValueString(pri, "ProductId"), new Dictionary<string, object>()
              {
                  { "caption", Common.Tools.DicValueString(pri, "Name")+" "+Common.Tools.DicValueString(pri, "PartNumber")},
                  { "detail", Common.Tools.DicValueString(pri, "Description")},
                  { "splitter", true}
              }, true, true, OnRow2Click));
            }
            searchG.Root.Add(section);

        }

        /// <summary>
        /// Splits the key into part number and product id and opens a new result page for that
        /// pair. LaxCat and SourceId are carried over; catalog and barcode are not.
        /// </summary>
        public void OnRow2Click(object sender, EventArgs e)
        {
            string[] sar = Common.Tools.CellKey(sender).Split('|');
            SearchResult sr = new SearchResult();
            sr.Prepare(sar[0], sar[1], null, null, gLaxCat, gSourceId, Common.PlatformApp.ScreenShot());
            Navigation.PushAsync(sr);
        }
        /// <summary>
        /// Sends exactly one lookup key, chosen in the order ProductId, then BarCode, then
        /// App.gPartno, plus SourceId and LaxCat when they are set. A reply with Catalogs goes to
        /// GroupOk and any other reply to SearchOk. After either, the basket is fetched to update
        /// the badge.
        /// </summary>
        private void LoadAnalogs()
        {
            Dictionary<string, object> senddic = new Dictionary<string, object>();
            if (gProductId != null && gProductId != "")
            {
                senddic["ProductId"] = gProductId;
            }
            else if (gBarcode != null && gBarcode != "")
            {
                senddic["BarCode"] = gBarcode;
            }
            else
                senddic["PartNumber"] = App.gPartno;
            // When the fallback part number is empty and a user is known, the user dictionary is
            // reported through ToEventBrinovo. The request is still sent.
            if (Common.Tools.DicValueString(senddic, "PartNumber") == "" && senddic.ContainsKey("PartNumber") && App.UserDic != null)
            {
                Common.Tools.ToEventBrinovo(new Dictionary<string, object>()
                    {
                        { "Procedure", "Searchresult>LoadAnalogs" },
                        { "Problem", "Empty Partno" },
                        { "Content", Common.Utils.JsonFromObject(App.UserDic) },


                    }, null);
            }
            if (gSourceId != null && gSourceId != "")
                senddic["SourceId"] = gSourceId;
            if (gLaxCat != null && gLaxCat != "")
                senddic["LaxCat"] = gLaxCat;
            string urlst = Common.Tools.urlroot2 + "Price";
            string senddata = Common.Utils.JsonFromObject(senddic);
            Common.Tools.Waiting(this, true);
            Common.Utils.PostUrlContent(urlst, (string st) =>
            {
                Common.Tools.Waiting(this, false);
                var dd = Common.Utils.DictFromString(st);
                if (Common.Tools.DicValueString(dd, "Catalogs") != "")
                    GroupOk(Common.Tools.DicValueString(dd, "Catalogs"));
                else
                    SearchOk(st);
                urlst = Common.Tools.urlroot2 + "Basket";

                Common.Utils.GetUrlContent(urlst, BasketOk, Error, App.Maintoken);
            }, (string st) =>
            {
                Error(st);
            }, senddata, App.Maintoken);
        }

        /// <summary>
        /// Stores the group list before calling LoadAnalogs, so GroupNameFromId has data when
        /// SearchOk runs.
        /// </summary>
        private void GroupDescriptionOk(string st)
        {
            App.GroupDescriptionList = Common.Utils.DatasetFromString(st);
            LoadAnalogs();
        }
        /// <summary>
        /// The first appearance sets the status bar and, after 200 ms, initialises the top menu and
        /// loads group names if missing before LoadAnalogs. Later appearances reload only on the
        /// flags checked below. Each timer callback returns false, so it runs once.
        /// </summary>
        protected override void OnAppearing()
        {
            IsEnabled = true;
            if (inited) // После перезагрузки активити
            {
                Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
                {
                    if (App.ReloadSearchResult || App.PriceList == null)
                    {
                        App.ReloadSearchResult = false;
                        LoadAnalogs();
                    }
                    return false;
                });
                return;
            }

            inited = true;
            Common.PlatformApp.StatusBarStyle(App.ColorStatusBar);

            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                Common.Tools.ToLogString("SearchResultAppear", false);
                App.TopMenuInit(main, this, caption, true);

                if (App.GroupDescriptionList == null)
                {
                    Common.Utils.GetUrlContent(Common.Tools.urlroot2 + "Catalog/Groups", GroupDescriptionOk, Error, App.Maintoken);
                    return false;
                }
                LoadAnalogs();
                return false;
            });
        }
        public void EnterClick(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Clears App.PriceList, so OnAppearing reloads the results when the user comes back. A
        /// non-original part opens its description page directly. An original part gets a two-item
        /// menu whose choice is matched by its caption text.
        /// </summary>
        private void OnRowClick(object sender, EventArgs e)
        {
            string key = Common.Tools.CellKey(sender);
            var dic = Common.Utils.DictFromString(key);
            App.PriceList = null;

            if (!Common.Tools.ToBoolean(Common.Tools.DicValueString(dic, "IsOriginal")))
            {
                Partno pr = new Partno();
                pr.Prepare(Common.Tools.DicValueString(dic, "ProductId"), Common.PlatformApp.ScreenShot());
                Navigation.PushAsync(pr);
                return;
            }

            List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
            li.Add(new Dictionary<string, object>()
                            {
                                { "caption", "Показать описание" },
                                { "image", "pop_info.png" }
                            });
            li.Add(new Dictionary<string, object>()
                            {
                                { "caption", "Подойдет ли к VIN?" },
                                { "image", "pop_applic.png" }
                            });

            Common.Tools.PopupMenu(main, li, (string mu) =>
            {
                if (mu == "Показать описание")
                {
                    Partno pr = new Partno();
                    pr.Prepare(Common.Tools.DicValueString(dic, "ProductId"), Common.PlatformApp.ScreenShot());
                    Navigation.PushAsync(pr);
                }
                if (mu == "Подойдет ли к VIN?")
                {
                    // After the user picks a car, its VIN and the row's part number are passed to
                    // CheckOEMForVin.
                    App.CarSelectPopup(2, this, (Dictionary<string, object> cs) =>
                    {
                        Laximo lxm = new Laximo();
                        lxm.CheckOEMForVin(Common.Tools.DicValueString(dic, "PartNumber"), Common.Tools.DicValueString(cs, "VIN"));
                    }, Common.PlatformApp.ScreenShot());
                }
            });
        }
    }
}
