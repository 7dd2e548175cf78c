/*
 * A map page that either lists offices as pins (flag 2) or lets the user pick a delivery point
 * inside priced zones (flag 1), and reports the choice back through a callback. Prepare must run
 * before the page appears. It stores the settings dictionary, the callback and the flag, then
 * builds one map backend. Map taps, pin taps and list-row taps all go through OnMapClick, which
 * shows a popup and, on confirmation, calls the callback and closes the modal page. In flag 2 the
 * commit button slides between the map and a distance-sorted table of the same offices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Brinovo;
using Common;
using Plugin.Media;
using Xamarin.Forms.GoogleMaps;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Map : ContentPage
    {
        /// <summary>
        /// Shallow copy of the dictionary passed to Prepare. The "Data" list inside it is still the
        /// caller's list instance, so sorting it or adding "distance" keys changes the caller's
        /// data too.
        /// </summary>
        private Dictionary<string, object> gMapDic;
        /// <summary>
        /// Receives the result: an office key, a JSON copy of an office, or the raw
        /// reverse-geocoding response, depending on the mode and the button pressed.
        /// </summary>
        private Action<string> gMapAction;
        /// <summary>
        /// Mode chosen in Prepare: 1 means a free point pick with delivery polygons, 2 means office
        /// pins plus the list view.
        /// </summary>
        private int gflag;
        /// <summary>
        /// The single movable marker for flag 1. It is created on the first tap and moved on later
        /// taps, so there is never more than one.
        /// </summary>
        private Pin gpin;
        /// <summary>
        /// Polygon rows from the server, kept in the same order as mp.Polygons so that a polygon
        /// index also finds its Price.
        /// </summary>
        private List<Dictionary<string, object>> gPoly;
        /// <summary>
        /// Makes sure the embedded web page is loaded only on the first OnAppearing.
        /// </summary>
        private bool starting = true;
        /// <summary>
        /// Web-based map used when App.fYandexMap is set; it exists only if Prepare created it.
        /// </summary>
        private RWebView yaWeb;
        /// <summary>
        /// The navigation bar is hidden and iOS shows the page full screen. Every size change
        /// re-runs Resize.
        /// </summary>
        public Map()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<Xamarin.Forms.PlatformConfiguration.iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);

            SizeChanged += (sender, e) =>
            {
                Resize();
            };
        }
        /// <summary>
        /// The map fills the area below the top bar. tableG sits one full width to the right, off
        /// screen. OnMenuClick slides both left by Width to bring the table into view.
        /// </summary>
        private void Resize()
        {
            App.SwipeResize(this);

            App.AlignCaption(back, caption, commit);

            map.WidthRequest = Width;
            map.HeightRequest = Height - Tools.TopGrid;
            AbsoluteLayout.SetLayoutBounds(map, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid));
            AbsoluteLayout.SetLayoutBounds(tableG, new Rectangle(Width, Tools.TopGrid, Width, Height - Tools.TopGrid));
            // The first child of the map container is whichever map view Prepare or MapInit added.
            // It is sized to match the container.
            AbsoluteLayout.SetLayoutBounds(map.Children[0], new Rectangle(0, 0, Width, Height - Tools.TopGrid));
            if (App.fYandexMap)
            {
                AbsoluteLayout.SetLayoutBounds(yaWeb, new Rectangle(0, 0, Width, Height - Tools.TopGrid));
            }
        }

        /// <summary>
        /// Called before the page is shown. dic is copied rather than kept, so later writes such as
        /// "Start" or "distance" on the top level do not reach the caller's dictionary; the nested
        /// lists are still shared. pshot is handed to the swipe-back preview.
        /// </summary>
        public void Prepare(int flag, string cap, Dictionary<string, object> dic, Action<string> ac, byte[] pshot)
        {
            tableG.RowDeviderHide = true;
            tableG.HeaderHide = true;
            tableG.FooterHide = true;

            App.UpdateColor(main, "cap_back.png", "cap_list.png");

            App.SwipePrepare(swipeback, pshot);

            if (dic != null) gMapDic = new Dictionary<string, object>(dic);

            // With no opening position given, the map opens on the current device coordinates.
            if (Tools.DicValueString(gMapDic, "LatitudeOpen") == "")
            {
                gMapDic["LatitudeOpen"] = Tools.gLatitude;
                gMapDic["LongitudeOpen"] = Tools.gLongitude;
            }

            gMapAction = ac;
            caption.Text = cap;
            gflag = flag;
            commit.IsVisible = false;
            // Only office mode gets the list toggle button.
            if (gflag == 2) commit.IsVisible = true;

            if (App.fYandexMap)
            {
                yaWeb = new RWebView();
                // A navigation to any URL containing App.gFinishUrl is cancelled and not loaded.
                // Instead, the page's getSelection() script is run.
                yaWeb.Navigating += async (sender, e) =>
                {
                    if (e.Url.Contains(App.gFinishUrl))
                    {
                        e.Cancel = true;
                        await yaWeb.EvaluateJavaScriptAsync("getSelection();");
                    }
                };

                map.Children.Add(yaWeb);
            }
            else if (Tools.isHuawei) MapInitHuawei();
            else MapInit();
        }
        /// <summary>
        /// The platform service draws the map for the Tools.isHuawei case. Every event except the
        /// "MAPREADY" action is treated as a selection and sent to OnMapClick.
        /// </summary>
        private void MapInitHuawei()
        {
            DependencyService.Get<Platform>().MapAdd(gflag, map, (dic) =>
            {
                if (Tools.DicValueString(dic, "action") != "MAPREADY")
                {
                    OnMapClick(dic);
                }
            }, gMapDic);
        }
        /// <summary>
        /// Builds a Google Maps view centred on LatitudeOpen/LongitudeOpen, falling back to the
        /// device position. The view shows about a 0.3-mile radius.
        /// </summary>
        private void MapInit()
        {
            double Latitude = Tools.ToDouble(Tools.gLatitude);
            double Longitude = Tools.ToDouble(Tools.gLongitude);
            if (gMapDic != null && Tools.DicValueString(gMapDic,"LatitudeOpen") != "" && Tools.DicValueString(gMapDic, "LongitudeOpen") != "")
            {
                Latitude = Tools.ToDouble(Tools.DicValueString(gMapDic, "LatitudeOpen"));
                Longitude = Tools.ToDouble(Tools.DicValueString(gMapDic, "LongitudeOpen"));
            }

            Xamarin.Forms.GoogleMaps.Map mp = new Xamarin.Forms.GoogleMaps.Map();
            mp.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(Latitude, Longitude), Xamarin.Forms.GoogleMaps.Distance.FromMiles(0.3)), false);
            mp.MyLocationEnabled = true;
            mp.MapType = MapType.Street;
            map.Children.Add(mp);

            // gMapDic names the field keys: "Latitude", "Longitude", "ListField" and "Type" hold
            // the names of the columns to read from each office row, not the values themselves.
            if (gflag == 2)
            {
                List<Dictionary<string, object>> Offices = (List<Dictionary<string, object>>)gMapDic["Data"];
                for (int i = 1; i <= Offices.Count; i++)
                {
                    string olatitude = Tools.DicValueString(Offices[i - 1], Tools.DicValueString(gMapDic,"Latitude"));
                    string olongitude = Tools.DicValueString(Offices[i - 1], Tools.DicValueString(gMapDic, "Longitude"));
                    // Offices with either coordinate empty get no pin, but they still appear in
                    // the list view.
                    if (olatitude != "" && olongitude != "")
                    {
                        Pin pin = new Pin();
                        Latitude = Tools.ToDouble(olatitude);
                        Longitude = Tools.ToDouble(olongitude);
                        pin.Position = new Position(Latitude, Longitude);
                        pin.Label = Tools.DicValueString(Offices[i - 1], Tools.DicValueString(gMapDic,"ListField"));
                        // The pin keeps its own copy of the office row, so a pin tap sends that
                        // row to OnMapClick.
                        pin.Tag = new Dictionary<string, object>(Offices[i - 1]);

                        // Type values "1", "2" and "3" each get their own marker colour. Any other
                        // value keeps the default marker.
                        if (Offices[i - 1][gMapDic["Type"].ToString()].ToString() == "1") pin.Icon = BitmapDescriptorFactory.DefaultMarker(Color.FromHex("E74C3C"));
                        if (Offices[i - 1][gMapDic["Type"].ToString()].ToString() == "2") pin.Icon = BitmapDescriptorFactory.DefaultMarker(Color.FromHex("2980B9"));
                        if (Offices[i - 1][gMapDic["Type"].ToString()].ToString() == "3") pin.Icon = BitmapDescriptorFactory.DefaultMarker(Color.FromHex("27AE60"));
                        
                        mp.Pins.Add(pin);
                    }
                }
                mp.PinClicked += (sender, e) =>
                {
                    OnMapClick((Dictionary<string, object>)e.Pin.Tag);
                };
            }
            if (gflag == 1)
            {
                // Loads the delivery zones for OfficeId and DeliveryId. Each row's "Points" field
                // is itself a dataset of Latitude/Longitude rows and becomes one polygon.
                Utils.GetUrlContent(Tools.urlroot2 + "Delivery/Polygons/" + Tools.DicValueString(gMapDic, "OfficeId") + "/" + Tools.DicValueString(gMapDic, "DeliveryId"), (st) =>
                {
                    gPoly = Utils.DatasetFromString(st, "", "");
                    int j = 0;
                    foreach (Dictionary<string, object> polydic in gPoly)
                    {
                        j++;
                        // Colours are reused in a cycle. With three entries in Tools.MyColor, the
                        // fourth polygon gets MyColor[0] again.
                        if (j > Tools.MyColor.Length) j = 1;
                        List<Dictionary<string, object>> points = Utils.DatasetFromString(Tools.DicValueString(polydic, "Points"), "", "");    
                        
                        var polygon = new Xamarin.Forms.GoogleMaps.Polygon();
                        foreach (Dictionary<string, object> ppoint in points)
                        {
                            polygon.Positions.Add(new Position(Tools.ToDouble(Tools.DicValueString(ppoint, "Latitude")), Tools.ToDouble(Tools.DicValueString(ppoint, "Longitude"))));
                        }
                        // The leading two hex digits are an alpha byte, so the fill (0x22) is more
                        // transparent than the outline (0x40).
                        polygon.FillColor = Color.FromHex("22" + Tools.MyColor[j - 1]);
                        polygon.StrokeColor = Color.FromHex("40" + Tools.MyColor[j - 1]);
                        mp.Polygons.Add(polygon);
                    }

                }, Error, App.Maintoken);

                mp.MapClicked += (sender, e) =>
                {
                    if (gpin == null)
                    {
                        gpin = new Pin();
                        gpin.Position = e.Point;
                        gpin.Label = "";
                        mp.Pins.Add(gpin);
                    }
                    else gpin.Position = e.Point;
                    string price = "";
                    // The first polygon that contains the tap sets the price. A tap outside every
                    // zone sends an empty price, and OnMapClick then shows the plain address
                    // popup.
                    for (int i=1;i<=mp.Polygons.Count;i++)
                    {
                        if (PointInPolygon(mp.Polygons[i - 1].Positions.ToArray(), e.Point))
                        {
                            price = Tools.DicValueString(gPoly[i-1],"Price");
                            break;
                        }
                    }
                    OnMapClick(new Dictionary<string, object> { { "latitude", e.Point.Latitude.ToString() }, { "longitude", e.Point.Longitude.ToString() }, {"price", price } });
                };
            }
        }
        /// <summary>
        /// Failure handler shared by the network calls. It hides the busy indicator and shows the
        /// message only if the authorization check did not already handle the error.
        /// </summary>
        private async void Error(string message)
        {
            Tools.Waiting(this, false);

            if (await App.CheckAuthorize(main, this, null, false)) return;

            App.MessageDialog(this, "Ошибка", App.Message(message));
        }
        /// <summary>
        /// Shows the popup for a selection. Flag 2 expects an office row; flag 1 expects the
        /// "latitude"/"longitude"/"price" dictionary built in the map tap handler.
        /// </summary>
        private void OnMapClick(Dictionary<string, object> dic)
        {
            if (gflag == 2)
            {
                string ok = "Выбрать";
                // A non-empty "readonly" setting passes an empty ok label, which leaves no
                // "Выбрать" to match in the callback.
                if (Tools.DicValueString(gMapDic, "readonly") != "") ok = "";
                List<Dictionary<string, object>> txt = new List<Dictionary<string, object>>();
                if (Tools.DicValueString(dic, "Address") != "") txt.Add(new Dictionary<string, object>() { { "image", "address.png" }, { "text", Tools.DicValueString(dic, "Address") } });
                if (Tools.DicValueString(dic, "WorkTime") != "") txt.Add(new Dictionary<string, object>() { { "image", "time.png" }, { "text", Tools.DicValueString(dic, "WorkTime") } });
                if (Tools.DicValueString(dic, "Description") != "") txt.Add(new Dictionary<string, object>() { { "image", "other.png" }, { "text", Tools.DicValueString(dic, "Description") } });
                // A priced office adds a bold price line and changes the ok label. The checks run
                // in order, so IsLowPricePoint or IsPersonalOffer override IsBrinovoPoint with
                // "Купить".
                if (Tools.DicValueString(dic, "Price") != "")
                {
                    txt.Add(new Dictionary<string, object>() { { "image", "price.png" }, { "text", Tools.DicValueString(dic, "Price") }, { "style", "Bold" }, { "color", Tools.ColorRight } });

                    if (Tools.ToBoolean(Tools.DicValueString(dic, "IsBrinovoPoint"))) ok = "В корзину";
                    if (Tools.ToBoolean(Tools.DicValueString(dic, "IsLowPricePoint"))) ok = "Купить";
                    if (Tools.ToBoolean(Tools.DicValueString(dic, "IsPersonalOffer"))) ok = "Купить";
                }

                string image = "pp_brinovo.png";
                if (Tools.DicValueString(dic, "ImageUrl") != "") image = Tools.DicValueString(dic, "ImageUrl");
                Tools.PopupMessage(main, new Dictionary<string, object> { { "caption", Tools.DicValueString(dic, "OfficeName") }, { "image", image }, { "rating", Tools.DicValueString(dic, "Rating") }, { "text", txt }, { "ok", ok }, { "cancel", "Закрыть" } }, (btn) =>
                {
                    // "Выбрать" returns only the office's KeyField value. The purchase labels
                    // return the whole row serialized as JSON.
                    if (btn == "Выбрать")
                    {
                        string thisPoint = Tools.DicValueString(dic, Tools.DicValueString(gMapDic, "KeyField"));
                        gMapAction.Invoke(thisPoint);
                        Navigation.PopModalAsync();
                    }
                    if (btn == "В корзину" || btn == "Купить")
                    {
                        string p = Utils.JsonFromObject(dic,false);
                        gMapAction.Invoke(p);
                        Navigation.PopModalAsync();
                    }
                });
            }
            if (gflag == 1)
            {
                string latitude = Tools.DicValueString(dic, "latitude");
                string longitude = Tools.DicValueString(dic, "longitude");
                string price = Tools.DicValueString(dic, "price");
                // Reverse-geocodes the point; note that longitude is passed before latitude. Only
                // the first returned address is shown, and an empty result shows no popup.
                App.MapAddress(longitude, latitude, (st) =>
                {
                    List<Dictionary<string, object>> addrs = Utils.DatasetFromString(st, "", "");
                    if (addrs.Count == 0) return;
                    string ok = "Выбрать";
                    if (Tools.DicValueString(gMapDic,"readonly") != "") ok = "";

                    // A point inside a zone gets a delivery popup with address and price. Any
                    // other point gets a plain address popup.
                    if (price != "")
                    {
                        List<Dictionary<string, object>> txt = new List<Dictionary<string, object>>();
                        txt.Add(new Dictionary<string, object>() { { "image", "pp_address.png" }, { "text", Tools.DicValueString(addrs[0], "adrs") } });
                        txt.Add(new Dictionary<string, object>() { { "image", "price.png" }, { "text", price } });
                        dic = new Dictionary<string, object> { { "caption", "Доставка" }, { "image", "pop_order.png" }, { "text", txt }, { "ok", ok }, { "cancel", "Закрыть" } };
                    }
                    else
                    {
                        List<Dictionary<string, object>> txt = new List<Dictionary<string, object>>();
                        txt.Add(new Dictionary<string, object>() { { "text", Tools.DicValueString(addrs[0], "adrs") } });
                        dic = new Dictionary<string, object> { { "caption", "Адрес" }, { "image", "pp_address.png" }, { "text", txt }, { "ok", ok }, { "cancel", "Закрыть" } };
                    }

                    Tools.PopupMessage(main, dic, 
                    (btn) =>
                    {
                       if (btn == "Выбрать")
                       {
                           // The callback receives the raw geocoding response st, not just the
                           // first address.
                           gMapAction.Invoke(st);
                           Navigation.PopModalAsync();
                       }
                    });
                }, Error);
            }
        }
        /// <summary>
        /// A completed swipe-back gesture closes the page.
        /// </summary>
        private void OnSwipe(object sender, PanUpdatedEventArgs e)
        {
            App.OnSwipe(this, sender, e, new EventHandler((sender2, e2) =>
            {
                App.CloseWindow(this, "", false);
            }));
        }
        /// <summary>
        /// Ray-casting test: each edge that straddles the point's longitude and crosses below its
        /// latitude flips the result. For square (0,0),(0,2),(2,2),(2,0) and point (1,1), the edge
        /// from (0,0) to (0,2) crosses at latitude 0 &lt; 1 and flips once. The edge from (2,2) to
        /// (2,0) crosses at 2, which is not &lt; 1, so the result is true. An empty array returns
        /// false.
        /// </summary>
        public static bool PointInPolygon(Position[] polygon, Position testPoint)
        {
            bool result = false;

            // j trails i by one vertex and starts at the last vertex, so the closing edge from the
            // last vertex back to the first is also tested.
            int j = polygon.Count() - 1;
            for (int i = 0; i < polygon.Count(); i++)
            {
                if (polygon[i].Longitude < testPoint.Longitude && polygon[j].Longitude >= testPoint.Longitude || polygon[j].Longitude < testPoint.Longitude && polygon[i].Longitude >= testPoint.Longitude)
                {
                    if (polygon[i].Latitude + (testPoint.Longitude - polygon[i].Longitude) / (polygon[j].Longitude - polygon[i].Longitude) * (polygon[j].Latitude - polygon[i].Latitude) < testPoint.Latitude)
                    {
                        result = !result;
                    }
                }
                j = i;
            }
            return result;
        }

        /// <summary>
        /// Haversine great-circle distance in kilometres. x is latitude and y is longitude. The
        /// result is formatted to one decimal, so 1.234 becomes "1.2".
        /// </summary>
        internal static string Distance(string x1, string y1, string x2, string y2)
        {
            double R = 6371; // радиус Земли

            double dLat = (Tools.ToDouble(x2) - Tools.ToDouble(x1)) / 180 * Math.PI;
            double dLon = (Tools.ToDouble(y2) - Tools.ToDouble(y1)) / 180 * Math.PI;
            double lat1 = Tools.ToDouble(x1) / 180 * Math.PI;
            double lat2 = Tools.ToDouble(x2) / 180 * Math.PI;

            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Sin(dLon / 2) * Math.Sin(dLon / 2) * Math.Cos(lat1) * Math.Cos(lat2);
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            double d = R * c;
            return d.ToString("#.0");
        }
        /// <summary>
        /// back disables the page and closes it. commit toggles between the map and the list, and
        /// map.TranslationX shows which of the two is currently visible.
        /// </summary>
        public void OnMenuClick(object sender, EventArgs e)
        {
            if (sender == back)
            {
                IsEnabled = false;
                Navigation.PopModalAsync();
            }
            if (sender == commit)
            {
                if (map.TranslationX == 0)
                {
                    App.UpdateColor(main, "cap_back.png", "cap_map.png");
                    map.TranslateTo(-Width, 0, 250, Easing.CubicInOut);
                    tableG.TranslateTo(-Width, 0, 250, Easing.CubicInOut);

                    // The table is built only once. Later toggles only slide the existing views.
                    if (tableG.Root.Count == 0)
                    {
                        Tools.Waiting(this, true);
                        // Builds the list on a one-shot timer (returning false stops it) 300 ms
                        // after the slide starts, with the busy indicator shown.
                        Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                        {
                        List<Dictionary<string, object>> Offices = (List<Dictionary<string, object>>)gMapDic["Data"];
                            if (Tools.gLatitude != null && Tools.gLongitude != null)
                            {
                                for (int i = 1; i <= Offices.Count; i++)
                                {
                                    // Decimal commas are turned into points before the distance
                                    // calculation.
                                    string olatitude = Tools.DicValueString(Offices[i - 1], Tools.DicValueString(gMapDic, "Latitude")).Replace(",", ".");
                                    string olongitude = Tools.DicValueString(Offices[i - 1], Tools.DicValueString(gMapDic, "Longitude")).Replace(",", ".");
                                    if (olatitude!="" && olongitude!="")
                                    {
                                        Offices[i - 1]["distance"] = Distance(Tools.gLatitude, Tools.gLongitude, olatitude, olongitude);
                                    }
                                }
                                // Distances exist only when the device position is known. Without
                                // it, the list keeps the order given in "Data".
                                Offices.Sort(delegate (Dictionary<string, object> a, Dictionary<string, object> b)
                                {
                                    double da = Tools.ToDouble(Tools.DicValueString(a, "distance"));
                                    double db = Tools.ToDouble(Tools.DicValueString(b, "distance"));
                                    if (da > db) return 1;
                                    else if (da < db) return -1;
                                    else return 0;
                                });
                            }
                            string key = Tools.DicValueString(gMapDic, "KeyField");
                            string caption = Tools.DicValueString(gMapDic, "ListField");
                            TableSection ts = new TableSection();
                            for (int i = 1; i <= Offices.Count; i++)
                            {
                                string image = "pp_brinovo.png";
                                if (Tools.DicValueString(Offices[i - 1], "ImageUrl") != "") image = Tools.DicValueString(Offices[i - 1], "ImageUrl");

                                string right = Tools.DicValueString(Offices[i - 1], "distance");
                                if (right != "") right += " км";
                                // Priced offices show the price on the right with the distance
                                // under it. Other offices show only the distance, in grey.
                                if (Tools.DicValueString(Offices[i - 1], "Price") != "")
                                {
                                    ts.Add(App.NewCell(1, Tools.DicValueString(Offices[i - 1], key), new Dictionary<string, object> { { "image", image }, { "caption", Tools.DicValueString(Offices[i - 1], caption) }, { "detail", Tools.DicValueString(Offices[i - 1], "Address") }, { "right", Tools.DicValueString(Offices[i - 1], "Price") }, { "rightdetail", right }, { "splitter", true } }, true, true, OnTableClick));
                                }
                                else
                                {
                                    ts.Add(App.NewCell(1, Tools.DicValueString(Offices[i - 1], key), new Dictionary<string, object> { { "image", image }, { "caption", Tools.DicValueString(Offices[i - 1], caption) }, { "detail", Tools.DicValueString(Offices[i - 1], "Address") }, { "right", right }, { "rightcolor", "AAAAAA" }, { "splitter", true } }, true, true, OnTableClick));
                                }
                            }
                            tableG.Root.Add(ts);

                            Tools.Waiting(this, false);

                            return false;
                        });
                    }
                }
                else
                {
                    App.UpdateColor(main, "cap_back.png", "cap_list.png");
                    map.TranslateTo(0, 0, 250, Easing.CubicInOut);
                    tableG.TranslateTo(0, 0, 250, Easing.CubicInOut);
                }
            }
        }
        /// <summary>
        /// Finds the tapped row's office by its KeyField value, because the list order may have
        /// been changed by sorting. It then opens the same popup as a pin tap.
        /// </summary>
        private void OnTableClick(object sender, EventArgs e)
        {
            string key = Tools.CellKey(sender);
            string KeyField = Tools.DicValueString(gMapDic,"KeyField");
            List<Dictionary<string, object>> Offices = (List<Dictionary<string, object>>)gMapDic["Data"];
            for (int i = 1; i <= Offices.Count; i++)
            {
                if (Tools.DicValueString(Offices[i - 1], KeyField) == key)
                {
                    Dictionary<string, object> dic = new Dictionary<string, object>(Offices[i - 1]);
                    OnMapClick(dic);
                    break;
                }
            }
        }
        protected override void OnAppearing()
        {
            // The web map page is loaded only on the first appearance, not when the page reappears
            // after a popup or a pushed page.
            if (starting)
            {
                starting = false;
                if (App.fYandexMap) yaWeb.Navigate("https://www.parts.example/Hint/MobileSelectOffice.aspx", "http://ymapapp.parts.example");
            }

            IsEnabled = true;
            PlatformApp.StatusBarStyle(App.ColorStatusBar);
            // The help hint on the list button is shown once; HelpCheckSave records it so it does
            // not appear again.
            if (commit.IsVisible && !Tools.HelpCheck("MAPTABLE"))
            {
                Tools.HelpCheckSave("MAPTABLE");
                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                {
                    App.HelpHand(commit, main);
                    return false;
                });
            }

            // "Start" set to "Table" opens the list 500 ms after the page appears. The value is
            // cleared first so this happens only once.
            if (gMapDic != null && Tools.DicValueString(gMapDic,"Start") == "Table")
            {
                gMapDic["Start"] = "";
                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                {
                    OnMenuClick(commit, null);
                    return false;
                });
            }

            // When "OfficeIdOpen" names an office, its popup opens automatically. Because this
            // value is never cleared, the check runs again on every appearance.
            if (Tools.DicValueString(gMapDic,"OfficeIdOpen")!="")
            {
                string KeyValue = Tools.DicValueString(gMapDic, "OfficeIdOpen");
                string KeyField = Tools.DicValueString(gMapDic, "KeyField");
                List<Dictionary<string, object>> Offices = (List<Dictionary<string, object>>)gMapDic["Data"];
                for (int i = 1; i <= Offices.Count; i++)
                {
                    if (Tools.DicValueString(Offices[i - 1], KeyField) == KeyValue)
                    {
                        Dictionary<string, object> dic = new Dictionary<string, object>(Offices[i - 1]);
                        OnMapClick(dic);
                        break;
                    }
                }
            }
        }
    }
}
