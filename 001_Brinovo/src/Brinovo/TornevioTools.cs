/*
 * Static helpers that build pop-up lists, a coupon entry dialog, tappable icons, a single-map page
 * and the bottom tab menu. They read colours, icons and the shared hosts from Tools:
 * TornevioAppPopup holds pop-ups and gridmenu holds the menu. Most of them report back through
 * caller-supplied callbacks, not return values; only TapImage and SingleMainMap return the view or
 * page they built. Server calls and map events arrive asynchronously, so the work that matters
 * happens in lambdas after the method has already returned.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Media.Abstractions;
using Plugin.Media;
using Xamarin.Forms.GoogleMaps;
using Common;

namespace Brinovo
{
    partial class TornevioTools
    {
        /// <summary>
        /// Shows cl as a scrolling pop-up list with one 40-unit cell per dictionary, and passes the
        /// tapped dictionary to ac. The cell title comes from the capfield key, while the red first
        /// letter and the subdetails come from the "caption" key and the grey detail from "detail".
        /// </summary>
        public static void CodingCoil(List<Dictionary<string, object>>cl, string capfield, 
            Action <Dictionary<string, object>>ac){
            // All captions are collected first so that each cell's subdetails can be computed
            // against the whole list by the two-argument CodingCoil call below.
            List<string> slst = new List<string>();
            foreach (Dictionary<string, object> dd in cl)
            {
                slst.Add(Tools.DicValueString(dd, "caption"));
            }

            // The frame is put into the shared pop-up layer, so the list shows above whatever page
            // is current.
            TornevioPopup lpp = new TornevioPopup(0, 0, 50, 20, true);
            Tools.TornevioAppPopup.Children.Add(lpp.Frame);
            // The scroll range allows one 40-unit row per entry; for example, 5 entries give 200.
            lpp.ScrollMax = cl.Count * 40;

            foreach (Dictionary<string, object> d in cl)
            {
                string fl = "";
                // A blank or whitespace-only caption leaves fl empty, which also keeps
                // Substring(0, 1) from running on an empty string, where it would throw.
                if (Tools.DicValueString(d, "caption").Trim() != "")
                {
                    fl = Tools.DicValueString(d, "caption").Trim().Substring(0, 1);
                }
                string det = Tools.DicValueString(d, "detail");
                List<Dictionary<string, object>> sl = new List<Dictionary<string, object>>();
                // The empty list built on the previous line is replaced at once; sl holds whatever
                // the overload returns for this caption checked against every caption.
                sl = CodingCoil(slst, Tools.DicValueString(d, "caption"));
                // The Tapped lambda captures d, fl, det and sl from this iteration, and foreach
                // gives a fresh variable each time, so every cell redraws and reports its own
                // entry.
                lpp.AddCell(0, lpp.AddHeight, 50, 40).CellContent(new Dictionary<string, object>() {
                    { "caption", Tools.DicValueString(d, capfield) },
                    { "captioncolor", Tools.ColorRenlevexBlue },
                    { "leftmargin", 20 },
                    { "rightmargin", 20 },
                    { "firstletter", fl },
                    { "firstlettercolor", "cd362d" },
                    { "backgroundcolor", Tools.ColorRenlevexFrame },
                    { "detail", det },
                    { "detailcolor", Tools.ColorRenlevexGrayText },
                    { "subdetails", sl }}).Tapped += (s1, o, e1) =>
                {
                    ((TornevioCell)o).UpdateContent(new Dictionary<string, object>() {
                        { "caption", Tools.DicValueString(d, capfield) },
                        { "captioncolor", Tools.ColorRenlevexBlue },
                        { "leftmargin", 20 },
                        { "rightmargin", 20 },
                        { "firstletter", fl },
                        { "firstlettercolor", "cd362d" },
                        { "backgroundcolor", Tools.ColorRenlevexFrame },
                        { "detail", det },
                        { "detailcolor", Tools.ColorRenlevexGrayText },
                        { "subdetails", sl } });
                    // Returning false makes the timer fire once; after 200 ms the pop-up is closed
                    // and only then does ac receive the tapped entry.
                    Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
                    {
                        lpp.Close();
                        ac(d);
                        return false;
                    });
                };
            };

        }

        /// <summary>
        /// Asks for a discount coupon code for officeid and posts it to the server. Once a reply
        /// arrives, the pop-up closes and finish runs; on a request error the pop-up stays open and
        /// finish is not called.
        /// </summary>
        internal static void CouponAdd(string officeid, ContentPage page, Action finish){
            // cup holds the latest field text; TextChanged updates it and the button handler sends
            // it.
            string cup = "";
            // btn is captured by the TextChanged handler before the button exists; the AddButton
            // call below assigns it, and the handler reads it only when the text changes.
            TornevioButton btn = null;
            TornevioPopup pop = new TornevioPopup(30, 200, 40, 20, true);
            Tools.TornevioAppPopup.Children.Add(pop.Frame);
            pop.SetContent(new Dictionary<string, object>() { { "html", 
                    "Если у Вас есть купон на скидку, то введите код в поле и нажмите ДОБАВИТЬ<br><br>" } });
            pop.SizeContent();

            Xamarin.Forms.View v;
            TornevioEdit ed = pop.AddEdit(0, 0, 40, 20, "Код", false, false, null, Keyboard.Default, out v);
            pop.AdditionalView(v);
            // The edit passes itself as the third argument, and when it is present its text
            // becomes cup. The button turns blue while cup is non-empty and goes back to disabled
            // when the field is cleared.
            ed.Edit1.TextChanged += (i, s, e1) => {
                if (e1 != null)
                {
                    cup = e1.Edit1.Text;
                }
                if (cup != "" && cup != null)
                {
                    btn.SetType(TornevioButtonType.Blue);
                }
                else
                {
                    btn.SetType(TornevioButtonType.Disabled);
                }
            };
            // The button starts disabled because the field starts empty. Pressing it sends
            // OfficeId and the typed code as JSON with App.Maintoken.
            btn = pop.AddButton("ДОБАВИТЬ", TornevioButtonType.Disabled, true, (o2,e2) => {
                string url = Tools.urlroot2 + "Basket/Discount/Coupons/Add";
                string content = Common.Utils.JsonFromObject(new Dictionary<string, object>(){
                { "OfficeId", officeid },
                { "Code", cup } }, false);
                // The waiting indicator is switched off in both the success and the error
                // callback, so the page never stays blocked after the request ends.
                Tools.Waiting(page, true);

                Utils.PostUrlContent(url, (st) => {
                    Tools.Waiting(page, false);
                    // The reply is parsed into a dictionary, and a non-empty Message is shown as a
                    // warning. The pop-up still closes and finish still runs, so a reply carrying
                    // a message also ends the dialog.
                    Dictionary<string, object> d = Utils.DictFromString(st, "", "");
                    if (Tools.DicValueString(d, "Message") != ""){
                        Tools.MessageDialog(MessageDialogType.Warning, "Добавление купона", Tools.DicValueString(d, "Message"), "OK", "", null);
                    }
                    pop.Close();
                    finish();
                }, (e) => {
                    // Here the error text e is shown, the pop-up stays open and finish is skipped.
                    Tools.Waiting(page, false);
                    Tools.MessageDialog(MessageDialogType.Error, "Ошибка", e, "OK", "", null);
                }, content, App.Maintoken);
            });
        }

        /// <summary>
        /// Builds an image for a named icon and, on a single tap, calls act with classid. Names are
        /// matched against the Tools.DicIcons keys ignoring case and surrounding spaces; null,
        /// empty, the text "null" and unknown names all show the "error" icon.
        /// </summary>
        public static Image TapImage(string icon, string classid, Action<string> act, Thickness th, double size){
            Image im = new Image();
            im.ClassId = classid;
            // Null is turned into "" so the ToLower calls below cannot throw, and the literal text
            // "null" in any case is treated the same way.
            if (icon == null) icon = "";
            if (icon != "" && icon != null)
            {
                if (icon.ToLower().Trim() == "null") icon = "";
            }
            // The loop does not stop at the first match; if two keys normalise to the same text,
            // the last one sets the source.
            foreach (var item in Tools.DicIcons)
            {
                if (item.Key.ToLower().Trim() == icon.ToLower().Trim())
                {
                    im.Source = Tools.IcoSemantic[item.Value];
                }
            }
            if (im.Source == null){
                im.Source = Tools.IcoSemantic["error"];
            }
            // A second fallback, for a source that exists but whose string form is empty.
            if (im.Source.ToString() == "")
            {
                im.Source = Tools.IcoSemantic["error"];
            }
            im.Aspect = Aspect.AspectFit;
            im.Margin = th;
            // size is applied as a render scale on top of the laid-out size, not as a width or
            // height request.
            im.Scale = size;
            TapGestureRecognizer t = new TapGestureRecognizer();
            t.NumberOfTapsRequired = 1;
            // ClassId is read from the tapped image at tap time, so changing im.ClassId later
            // changes what act receives.
            t.Tapped += (o, e) => {
                act(((Image)o).ClassId);
            };
            im.GestureRecognizers.Add(t);
            return im;
        }

        /// <summary>
        /// Builds a MainPage with an OSM tile map centred on lat/lon. With flag 1 it drops one pin
        /// labelled caption. With flag 2 it draws the poligons and turns each map tap into
        /// userClick with the tapped point and the Price of the first polygon that contains it.
        /// </summary>
        public static MainPage SingleMainMap(double lat, double lon, string caption, int flag, 
            List<Dictionary<string, object>>poligons, Action<double, double, string> userClick){
            MainPage p = new MainPage();
            p.BackgroundColor = Color.FromHex(Common.Tools.ColorRenlevexBg);
            TornevioMap map = p.map;

            // The polygons are always handed to the page as JSON with flag 2, whatever flag the
            // caller passed.
            p.PoligonsShow(new Dictionary<string, object>(){
                { "flag", 2 },
                { "hint", "" },
                { "poligons", Utils.JsonFromObject(poligons, false) }});
            p.Content(new Dictionary<string, object>(){
                { "mapprovider", "osm" },
                { "tileurl", "http://tiles.example/TILE/{z}/{x}/{y}.png" },
                { "latitude", lat },
                { "longitude", lon },
                { "caption", caption },
                { "flag", flag }});
            // The callback handles the MAPREADY event and returns. Any other event is treated as a
            // user tap, but only when flag is 2.
            map.Callback = (d) => {
                if (Tools.DicValueString(d, "action") == "MAPREADY"){
                    // A latitude of exactly 0 is taken as "no position given". Both lat and lon
                    // are then replaced by the app's global coordinates, lon even if it was
                    // non-zero.
                    if (lat == 0){
                        lat = Common.Tools.ToDouble(App.gLatitude);
                        lon = Common.Tools.ToDouble(App.gLongitude);
                    }
                    if (flag == 1)
                    {
                        map.PinAdd(1, lat, lon, caption, new Dictionary<string, object>());
                    }
                    // Polygons are drawn only when flag is 2 and the global latitude string is
                    // non-empty.
                    if (flag == 2 && App.gLatitude != "")
                    {
                        // ppp2 is incremented before use and indexes MyColor at ppp2 - 1. With a
                        // 4-entry MyColor, polygons get indices 0, 1, 2; the fourth raises ppp2 to
                        // 4, which resets it to 1, so it uses 0 again.
                        int ppp2 = 0;
                        foreach (Dictionary<string, object> di in poligons)
                        {
                            ppp2 += 1;
                            if (ppp2 >= Common.Tools.MyColor.Length){
                                ppp2 = 1;}
                            List<Dictionary<string, object>> ldi = Utils.DatasetFromString(Tools.DicValueString(di, "Points"), "", "");
                            // FromHex reads eight digits as alpha first, so the same base colour
                            // is given alpha 0x22 and 0x40 for two levels of transparency.
                            map.PoligonAdd(ldi, Color.FromHex("22" + Common.Tools.MyColor[ppp2 - 1]), Color.FromHex("40" + Common.Tools.MyColor[ppp2 - 1]));
                        }
                    }

                    // Centring runs once, 500 ms after the map reports ready.
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                        map.Center(lat, lon, 1);
                        return false;
                    });
                    return;
                }
                if (flag == 2){
                    // The tap overwrites the captured lat/lon, so later code in this closure sees
                    // the last tapped point.
                    lat = Common.Tools.DicValueDouble(d, "Latitude");
                    lon = Common.Tools.DicValueDouble(d, "Longitude");
                    map.MoveCursor(lat, lon);
                    string st = "";
                    // The first polygon that contains the point wins; st stays "" if the tap falls
                    // outside all of them.
                    foreach (Dictionary<string, object> di in poligons){
                        List<Dictionary<string, object>> ldi = Utils.DatasetFromString(Tools.DicValueString(di, "Points"), "", "");
                        if (map.PointInPolygon(ldi, lat, lon)){
                            st = Tools.DicValueString(di, "Price");
                            break;}
                    }
                    userClick(lat, lon, st);
                }
            };
            return p;
        }

        /// <summary>
        /// Rebuilds the bottom menu inside Tools.gridmenu as five equal tabs. active names the
        /// current tab: its badge shows "1" and tapping it does nothing, while any other tab
        /// replaces the app's root page.
        /// </summary>
        public static void Menu(string active){
            Color cl1 = Color.FromHex(Common.Tools.ColorRenlevexFrame);
            Thickness th1 = new Thickness(5, 5, 5, 5);
            // ac is still null while the circles are built. Their lambdas capture the variable,
            // not its value, so taps reach the handler that is assigned at the end of the method.
            EventHandler ac = null;
            // The host is cleared first, so calling Menu again replaces the bar instead of
            // stacking a second one.
            Tools.gridmenu.Children.Clear();
            Grid gr = new Grid();
            gr.BackgroundColor = cl1;
            // There are two fixed rows: the 60-unit row holds the grey divider BoxView and the
            // 20-unit row holds the five-column tab grid.
            gr.RowDefinitions.Add(new RowDefinition(){ Height = new GridLength(60, GridUnitType.Absolute) });
            gr.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(20, GridUnitType.Absolute) });
            Tools.gridmenu.Children.Add(gr);

            gr.Children.Add(new BoxView() { Color = Color.FromHex(Common.Tools.ColorRenlevexGray),
                HeightRequest = 1,HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Fill }, 0, 0);

            Grid gr1 = new Grid();
            gr1.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            gr1.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            gr1.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            gr1.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            gr1.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            gr.Children.Add(gr1, 0, 1 );

            StackLayout sl1 = new StackLayout() { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.CenterAndExpand};
            // Each circle calls ac with a new Button whose ClassId is the tab tag, because ac
            // reads the tag from a Button sender. The tags are main, garazh, basket, order and
            // profil.
            sl1.Children.Add(new Common.TornevioCircle(150, Common.Tools.ColorRenlevexRed, th1, "fa-home", "main", () => { ac(new Button() { ClassId = "main" }, EventArgs.Empty); }).TornevioFrame);
            // This badge label shows "1" only for the active tab and is empty otherwise.
            sl1.Children.Add(new Label() { HorizontalTextAlignment = TextAlignment.Center,
                Text = active == "main" ? "1" : "",
                BackgroundColor = Color.FromHex(Common.Tools.ColorRenlevexGrayText),
                TextColor = Color.White, 
                FontAttributes = FontAttributes.Bold, 
                FontSize = 7 });
            sl1.Children.Add(new Label() { HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 9, TextColor = Color.FromHex(Common.Tools.ColorRenlevexGrayText),
                Text = "Главная" } );
            gr1.Children.Add(sl1, 0, 0);

            StackLayout sl2 = new StackLayout() { Orientation = StackOrientation.Vertical, 
                VerticalOptions = LayoutOptions.CenterAndExpand, BackgroundColor = Color.Transparent };
            sl2.Children.Add(new Common.TornevioCircle(150, Common.Tools.ColorRenlevexRed, th1, "fa-car", "garazh", () => { ac(new Button() { ClassId = "garazh" }, EventArgs.Empty); }).TornevioFrame);
            sl2.Children.Add(new Label()
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Text = active == "garazh" ? "1" : "",
                BackgroundColor = Color.FromHex(Common.Tools.ColorRenlevexGrayText),
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold,
                FontSize = 7
            });     
            sl2.Children.Add(new Label() { HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 9, TextColor = Color.FromHex(Common.Tools.ColorRenlevexGrayText),
                Text = "Гараж" });            
            gr1.Children.Add(sl2, 1, 0);

            StackLayout sl3 = new StackLayout() { Orientation = StackOrientation.Vertical, 
                VerticalOptions = LayoutOptions.CenterAndExpand, BackgroundColor = Color.Transparent };
            sl3.Children.Add(new Common.TornevioCircle(150, Common.Tools.ColorRenlevexRed, th1, "fa-shopping-basket", "basket", () => { ac(new Button() { ClassId = "basket" }, EventArgs.Empty); }).TornevioFrame);
            sl3.Children.Add(new Label()
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Text = active == "basket" ? "1" : "",
                BackgroundColor = Color.FromHex(Common.Tools.ColorRenlevexGrayText),
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold,
                FontSize = 7
            });
            sl3.Children.Add(new Label() { HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 9, TextColor = Color.FromHex(Common.Tools.ColorRenlevexGrayText),
                Text = "Корзина" });
            gr1.Children.Add(sl3, 2, 0);

            StackLayout sl5 = new StackLayout() { Orientation = StackOrientation.Vertical, 
                VerticalOptions = LayoutOptions.CenterAndExpand, BackgroundColor = Color.Transparent };
            sl5.Children.Add(new Common.TornevioCircle(150, Common.Tools.ColorRenlevexRed, th1, "fa-history", "order", () => { ac(new Button() { ClassId = "order" }, EventArgs.Empty); }).TornevioFrame);
            sl5.Children.Add(new Label()
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Text = active == "order" ? "1" : "",
                BackgroundColor = Color.FromHex(Common.Tools.ColorRenlevexGrayText),
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold,
                FontSize = 7
            });
            sl5.Children.Add(new Label() { HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 9, TextColor = Color.FromHex(Common.Tools.ColorRenlevexGrayText),
                Text = "Заказы" });
            // The column index, not the variable name, sets the tab order: sl5 (order) sits in
            // column 3 and sl4 (profil) in column 4.
            gr1.Children.Add(sl5, 3, 0);

            StackLayout sl4 = new StackLayout() { Orientation = StackOrientation.Vertical, 
                VerticalOptions = LayoutOptions.CenterAndExpand, BackgroundColor = Color.Transparent };
            sl4.Children.Add(new Common.TornevioCircle(150, Common.Tools.ColorRenlevexRed, th1, "fa-user", "profil", () => { ac(new Button() { ClassId = "profil" }, EventArgs.Empty); }).TornevioFrame);
            sl4.Children.Add(new Label()
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Text = active == "profil" ? "1" : "",
                BackgroundColor = Color.FromHex(Common.Tools.ColorRenlevexGrayText),
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold,
                FontSize = 7
            });
            sl4.Children.Add(new Label() { HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 9, TextColor = Color.FromHex(Common.Tools.ColorRenlevexGrayText),
                Text = "Профиль" });
            gr1.Children.Add(sl4, 4, 0);

            // The sender is cast to Button; only the Buttons created in the circle lambdas reach
            // this handler.
            ac = (sender, e) => {
                string tag = ((Button)sender).ClassId;
                if (tag == active){
                    return;}
                if (tag == "main"){
                    TornevioStart l = new TornevioStart();
                    // Each branch replaces MainPage with a new NavigationPage, discarding the
                    // current navigation stack. Every page except the start page is built with 1
                    // and null.
                    App.Current.MainPage = new NavigationPage(l);}
                if (tag == "garazh"){
                    TornevioGarazh l = new TornevioGarazh(1, null);
                    App.Current.MainPage = new NavigationPage(l);}
                if (tag == "basket"){
                    TornevioBasket l = new TornevioBasket(1, null);
                    App.Current.MainPage = new NavigationPage(l);}
                if (tag == "order"){
                    TornevioOrder l = new TornevioOrder(1, null);
                    App.Current.MainPage = new NavigationPage(l);}
                if (tag == "profil"){
                    TornevioProfil l = new TornevioProfil(1, null);
                    App.Current.MainPage = new NavigationPage(l);}
            };
        }
    }
}
