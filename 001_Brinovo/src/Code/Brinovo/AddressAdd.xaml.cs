/*
 * Runs a modal page for entering a new delivery address. The address parts live in gDicAddress and
 * are shown in the addressG table, which has five sections: country/region/city, street, house,
 * postcode and comment. When Prepare finds known device coordinates, it turns them into address
 * parts and starts a chain: the country name is matched against App.CountryList, then the regions
 * of that country are fetched and matched, then the cities of that region are fetched and matched,
 * and each match replaces its row. The picker pages and the Map page write their results back
 * through callbacks. OnAddClick reads the edited texts back through UpdateData, checks the
 * required fields, posts the address as JSON, reports "OK" to the caller and closes the page.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Common;

using System.Collections.Generic;
using System.Linq;

namespace Brinovo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AddressAdd : ContentPage
	{

        /// <summary>
        /// Callback from Prepare; it gets "OK" once the server has accepted the new address.
        /// </summary>
        private Action<string> gAction;

        /// <summary>
        /// The address being edited, keyed by lower-case field names (country, countryid, region,
        /// city, street, dom, str, corpus, kv, index, comment, lat, long). OnAppearing rebuilds the
        /// table from it, and UpdateData refills it from the table.
        /// </summary>
        private Dictionary<string, Object> gDicAddress = null;

        /// <summary>
        /// Copy of the dictionary given to Prepare. It is only passed on to the Map page.
        /// </summary>
        private Dictionary<string, Object> gDic = null;
    
        public AddressAdd()
        {
            InitializeComponent();
            
            // The page draws its own caption bar (back, caption, map), so the system navigation
            // bar is hidden.
            NavigationPage.SetHasNavigationBar(this, false);
            
            addressG.RowDeviderHide = true;
            addressG.HeaderHide = true;
            addressG.FooterHide = true;

            gDicAddress = new Dictionary<string, Object>();

            // Layout depends on the page size, so it is redone on every size change rather than
            // once in the constructor.
            SizeChanged += delegate (object sender, EventArgs e) { Resize(); };
            
        }

        private void Resize()
        {
            App.SwipeResize(this);

            App.AlignCaption(back, caption, map);

            // The table fills the space between the top bar and a 50-unit bottom strip, and also
            // leaves room for the bottom window inset.
            AbsoluteLayout.SetLayoutBounds(addressG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - 50 - Tools.BottomWindow));

            AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, Height - 50, Width, 50 + Tools.BottomWindow));

            addressG.RowDeviderHide = true;
            addressG.HeaderHide = true;
            addressG.FooterHide = true;

            caption.Text = "Новый адрес";

            // The bottom strip holds the add button, inset 10 units on each side and 5 from the
            // top, with a height of 40.
            App.ImageButton(main2, "btn", "Добавить адрес", Tools.FontMedium, new Rectangle(10, 5, Width - 20, 40), OnAddClick, true);

        }

        public void Prepare(Dictionary<string, Object> dic, Action<string> ac, byte[] pshot)
        {
            // A new dictionary is built from dic, so later changes the caller makes to dic do not
            // reach this page. When dic is null, gDic keeps its earlier value.
            if (dic != null) gDic = new Dictionary<string, Object>(dic);

            App.UpdateColor(main, "cap_back.png", "cap_map.png");
            App.SwipePrepare(swipeback, pshot);

            gAction = ac;

            // The lookup runs only when both coordinates are known. Note that MapAddress takes
            // longitude first.
            if (Tools.gLatitude != null && Tools.gLongitude != null)
            {
                App.MapAddress(Tools.gLongitude, Tools.gLatitude, (x) =>
                {
                    YandexPrepare(x);
                }, Error);
            }

        }

        /// <summary>
        /// Looks up the id for the name already stored in gDicAddress, stores it and redraws the
        /// matching row. Flag 1 matches the country against App.CountryList and ignores ds. Flag 2
        /// matches the region against ds. Flag 3 matches the city against ds without regard to case
        /// and reads "CityId" instead of "Id". When nothing matches, null is stored and returned,
        /// and the callers then stop the chain.
        /// </summary>
        private string CorrectRegion(int flag, List<Dictionary<string, Object>> ds)
        {
            string sid = null;

            if (flag == 1)
            {
                string name = Tools.DicValueString(gDicAddress, "country");

                foreach (Dictionary<string, Object> aa in App.CountryList)
                {
                    if (aa["Name"].ToString() == name)
                    {
                        sid = aa["Id"].ToString();
                        break;
                    }
                }

                gDicAddress["countryid"] = sid;
                RefreshAddress(1);
            }

            if (flag == 2)
            {
                string name = Tools.DicValueString(gDicAddress, "region");

                foreach (Dictionary<string, Object> aa in ds)
                {
                    if (aa["Name"].ToString() == name)
                    {
                        sid = aa["Id"].ToString();
                        break;
                    }
                }

                gDicAddress["regionid"] = sid;
                RefreshAddress(2);
            }

            if (flag == 3)
            {
                string name = Tools.DicValueString(gDicAddress, "city").ToLower();

                foreach (Dictionary<string, Object> aa in ds)
                {
                    if (aa["Name"].ToString().ToLower() == name)
                    {
                        sid = aa["CityId"].ToString();
                        break;
                    }
                }

                gDicAddress["cityid"] = sid;
                RefreshAddress(3);
            }

            return (sid);

        }

        /// <summary>
        /// Last step of the lookup chain: the reply from the city request is parsed and the city id
        /// is resolved.
        /// </summary>
        private void CityOk(string st)
        {
            List<Dictionary<string, Object>> ds = Utils.DatasetFromString(st, "", "");

            CorrectRegion(3, ds);
        }

        /// <summary>
        /// Second step: the region id is resolved from the fetched list, and only when one is found
        /// are the cities of that region requested.
        /// </summary>
        private void RegionOk(string st)
        {
            List<Dictionary<string, Object>> ds = Utils.DatasetFromString(st, "", "");

            string sregion = CorrectRegion(2, ds);

            if (sregion != null)
            {
                Utils.GetUrlContent(Tools.urlroot2 + "Registration/Cities/" + sregion, (x) => { CityOk(x); }, Error, App.Maintoken);
            }
        }

        /// <summary>
        /// Runs on first display and again whenever a picker or the Map page closes. It re-enables
        /// the page those pages disabled and rebuilds the whole table from gDicAddress. This is why
        /// every opener calls UpdateData first, so typed text survives the rebuild.
        /// </summary>
        protected override void OnAppearing()
        {

            Tools.ToLogString("AddersAddAppear",false);

            IsEnabled = true;

            RefreshAddress(0);

        }

        /// <summary>
        /// First step of the chain. st is not used, because the country list is already held in
        /// App.CountryList.
        /// </summary>
        private void CountryOk(string st)
        {
            string sid21 = CorrectRegion(1, null);
            if (sid21 != null)
            {
                Utils.GetUrlContent(Tools.urlroot2 + "Registration/Regions/" + sid21, (x) => { RegionOk(x); }, Error, App.Maintoken);
            }

        }


        /// <summary>
        /// Used for the automatic lookup from device coordinates. It fills the fields the same way
        /// as the map callback does, but then drops lat/long, so the automatic position is never
        /// sent with the address. A point picked on the map keeps its coordinates.
        /// </summary>
        private void YandexPrepare(string st)
        {
            YandexOk(st);

            if (gDicAddress.ContainsKey("long")) gDicAddress.Remove("long");
            if (gDicAddress.ContainsKey("lat")) gDicAddress.Remove("lat");

        }

        /// <summary>
        /// Only the first record of the lookup result is used. An empty result changes nothing.
        /// </summary>
        private void YandexOk(string st)
        {
            List<Dictionary<string, Object>> ds = Utils.DatasetFromString(st, "", "");

            if (ds.Count > 0)
            {
                // "pos" holds two space-separated numbers, longitude first. For example, "37.6
                // 55.7" gives long "37.6" and lat "55.7". When there are fewer than two parts, the
                // coordinates are left unchanged.
                string[] coords = Tools.DicValueString(ds[0], "pos").Split(' ');

                gDicAddress["country"] = Tools.DicValueString(ds[0], "country");

                gDicAddress["region"] = Tools.DicValueString(ds[0], "region");
                gDicAddress["city"] = Tools.DicValueString(ds[0], "city");

                gDicAddress["index"] = Tools.DicValueString(ds[0], "index");

                gDicAddress["street"] = Tools.DicValueString(ds[0], "street");

                gDicAddress["dom"] = Tools.DicValueString(ds[0], "house");

                if (coords.Count() > 1)
                {

                    gDicAddress["long"] = coords[0];
                    gDicAddress["lat"] = coords[1];

                }

                // The region name of the surrounding oblast, and below it the city name, are both
                // replaced by one combined region name. The region match in CorrectRegion is
                // exact, so this name has to equal the one in the server's region list.
                if (Tools.DicValueString(gDicAddress, "region").ToLower() == "московская область")
                {

                    gDicAddress["region"] = "Москва и область";

                }

                // The lookup chain starts only when a country was found. Without a country there
                // is no id to request regions for.
                if (Tools.DicValueString(gDicAddress, "country") != "")
                {
                    if (Tools.DicValueString(gDicAddress, "city").ToLower() == "москва")
                    {

                        gDicAddress["region"] = "Москва и область";

                    }

                    CountryOk(null);
                }
                
            }


        }


        public void OnMenuClick(object sender, System.EventArgs e)
        {

            // The page is disabled before the modal pop, so no further taps get through while it
            // closes.
            if (sender == back)
            {
                IsEnabled = false;
                Navigation.PopModalAsync();
            }

            else if (sender == map)
            {

                // Saves the typed values before leaving, because OnAppearing rebuilds the table
                // when the map closes.
                UpdateData();

                PlatformApp.MapPermission(x =>
                {

                    if (x)
                    {

                        IsEnabled = false;
                        Map page = new Map();
                        // The map's result goes straight to YandexOk. Unlike the automatic lookup,
                        // it keeps the picked coordinates.
                        page.Prepare(1, "Адрес доставки", gDic, (z) => { YandexOk(z); }, PlatformApp.ScreenShot());
                        Navigation.PushModalAsync(page);

                    }
                    else
                    {
                        Tools.CurrentPage().DisplayAlert("Карта", "Не удалось получить разрешение на все права для показа карты. Проверьте разрешения в программе Настройка!", "OK");
                    }

                });

               
            }

        }

        /// <summary>
        /// Flag 0 rebuilds every section. Flags 1 to 3 replace only the country, region or city row
        /// in section 0. When the table is still empty, a non-zero flag falls through to the full
        /// rebuild.
        /// </summary>
        private void RefreshAddress(int flag)
        {

            if (flag > 0 && addressG.Root.Count > 0)
            {

                if (flag == 1)
                {
                    addressG.Root[0].RemoveAt(0);
                    addressG.Root[0].Insert(0, App.NewCell(1, Tools.DicValueString(gDicAddress, "countryid"), new Dictionary<string, Object> { { "caption", "Страна" }, { "right", Tools.DicValueString(gDicAddress, "country") }, { "splitter", true } }, true, false, OnCountrySelect, null, null, null));
                }

                if (flag == 2)
                {
                    addressG.Root[0].RemoveAt(1);
                    addressG.Root[0].Insert(1, App.NewCell(1, Tools.DicValueString(gDicAddress, "regionid"), new Dictionary<string, Object> { { "caption", "Регион" }, { "right", Tools.DicValueString(gDicAddress, "region") }, { "splitter", true } }, true, false, OnRegionSelect, null, null, null));
                }

                if (flag == 3)
                {
                    addressG.Root[0].RemoveAt(2);
                    // The city is the last of the three rows, so after RemoveAt(2) an Add puts the
                    // new row back at index 2.
                    addressG.Root[0].Add(App.NewCell(1, Tools.DicValueString(gDicAddress, "cityid"), new Dictionary<string, Object> { { "caption", "Город" }, { "right", Tools.DicValueString(gDicAddress, "city") }, { "splitter", true } }, true, false, OnCitySelect, null, null, null));
                }

            }
            else
            {

                addressG.Root.Clear();

                TableSection ts = new TableSection();
                ts.Add(App.NewCell(1, Tools.DicValueString(gDicAddress, "countryid"), new Dictionary<string, Object> { { "caption", "Страна" }, { "right", Tools.DicValueString(gDicAddress, "country") }, { "splitter", true } }, true, false, OnCountrySelect, null, null, null));

                ts.Add(App.NewCell(1, Tools.DicValueString(gDicAddress, "regionid"), new Dictionary<string, Object> { { "caption", "Регион" }, { "right", Tools.DicValueString(gDicAddress, "region") }, { "splitter", true } }, true, false, OnRegionSelect, null, null, null));

                ts.Add(App.NewCell(1, Tools.DicValueString(gDicAddress, "cityid"), new Dictionary<string, Object> { { "caption", "Город" }, { "right", Tools.DicValueString(gDicAddress, "city") }, { "splitter", true } }, true, false, OnCitySelect, null, null, null));

                addressG.Root.Add(ts);



                ts = new TableSection();
                ts.Add(Tools.ExCell("caption", new Dictionary<string, Object> { { "caption", "УЛИЦА" } },false));
                ts.Add(Tools.EditCell(1, "street", new Dictionary<string, Object> { { "value", Tools.DicValueString(gDicAddress, "street") }, { "splitter", true }, {"textcolor",Tools.ColorRight } }));
                addressG.Root.Add(ts);

                Platform platform = DependencyService.Get<Platform>(DependencyFetchTarget.GlobalInstance);

                // Builds a single caption line for the four house fields (house, building, corpus,
                // flat). Before each following label it pads with spaces until the measured width
                // passes i quarters of the usable width, with at most 1000 spaces per step. For
                // example, at Width 340 a quarter is 80, so the building label starts just past
                // 80, the corpus label past 160 and the flat label past 240.
                string cc = "ДОМ";
                for (int i = 1; i <= 3; i++)
                {
                    for (int j = 1; j <= 1000; j++)
                    {
                        if (platform.StringSize(cc, "", Tools.FontSmall, 10000).Width > (Width - 20) / 4 * i) break;
                        cc = cc + " ";
                    }

                    if (i == 1) cc = cc + "СТР";
                    if (i == 2) cc = cc + "КОРПУС";
                    if (i == 3) cc = cc + "КВ";

                }

                ts = new TableSection();
                ts.Add(Tools.ExCell("caption", new Dictionary<string, Object> { { "caption", cc } },false));
                // Edit cell type 2 holds four entries, read back by UpdateData through GV(2,
                // 0..3).
                ts.Add(Tools.EditCell(2, "house", new Dictionary<string, Object> { { "value1", Tools.DicValueString(gDicAddress, "dom") }, { "value2", Tools.DicValueString(gDicAddress, "str") }, { "value3", Tools.DicValueString(gDicAddress, "corpus") }, { "value4", Tools.DicValueString(gDicAddress, "kv") }, { "splitter", true }, { "textcolor", Tools.ColorRight } }));
                addressG.Root.Add(ts);

                ts = new TableSection();
                ts.Add(Tools.ExCell("caption", new Dictionary<string, Object> { { "caption", "ИНДЕКС" } },false));
                ts.Add(Tools.EditCell(1, "index", new Dictionary<string, Object> { { "value", Tools.DicValueString(gDicAddress, "index") }, { "splitter", true }, { "textcolor", Tools.ColorRight } }));
                addressG.Root.Add(ts);

                ts = new TableSection();
                ts.Add(Tools.ExCell("caption", new Dictionary<string, Object> { { "caption", "КОММЕНТАРИЙ К АДРЕСУ" } }, false));
                ts.Add(Tools.EditCell(1, "comment", new Dictionary<string, Object> { { "value", Tools.DicValueString(gDicAddress, "comment") }, { "splitter", true }, { "textcolor", Tools.ColorRight } }));
                addressG.Root.Add(ts);
            }

        }

        /// <summary>
        /// A swipe on the page closes it through App.CloseWindow. The swipeback background was set
        /// up in Prepare from the screenshot.
        /// </summary>
        private void OnSwipe(object sender, PanUpdatedEventArgs e)
        {
            App.OnSwipe(this, sender,e, (x, y) =>
            {
                App.CloseWindow(this, "", false);
            });
        }

        /// <summary>
        /// Handles both server failures and local validation messages. The waiting indicator is
        /// hidden first. When CheckAuthorize returns true, no dialog is shown.
        /// </summary>
        private async void Error(string st)
        {
            Tools.Waiting(this, false);

            if (await App.CheckAuthorize(main, this, null, false)) return;

            App.MessageDialog(this, "Ошибка", App.Message(st));
        }


        /// <summary>
        /// Returns the text of entry p inside row 1 (the edit row below the caption row) of section
        /// r. This depends on the section layout of the full rebuild: 1 street, 2 house, 3
        /// postcode, 4 comment. A different layout makes the casts fail.
        /// </summary>
        private string GV(int r, int p)
        {
            return((Entry)((AbsoluteLayout)((ViewCell)addressG.Root[r][1]).View).Children[p]).Text;
        }

        /// <summary>
        /// Copies only the free-text entries. Country, region and city come from the lookup chain
        /// or the pickers, not from entries.
        /// </summary>
        private void UpdateData()
        {
            gDicAddress["index"] = GV(3,0);
            gDicAddress["street"] = GV(1, 0);
            gDicAddress["dom"] = GV(2, 0);
            gDicAddress["str"] = GV(2, 1);
            gDicAddress["corpus"] = GV(2, 2);
            gDicAddress["kv"] = GV(2, 3);
            gDicAddress["comment"] = GV(4, 0);
        }

        public void OnAddClick(object sender, System.EventArgs e)
        {
            // The page stays disabled while the request is in flight, to block repeated submits.
            // Each failure path enables it again, and success closes the page.
            IsEnabled = false;

            string sUrl = Tools.urlroot2 + "Delivery/UserAddress";

            UpdateData();

            Dictionary<string, Object> dic = new Dictionary<string, Object>();

            dic["PostCode"] = Tools.DicValueString(gDicAddress, "index");
            dic["Street"] = Tools.DicValueString(gDicAddress, "street");
            dic["House"] = Tools.DicValueString(gDicAddress, "dom");

            // Optional parts are sent only when they are non-empty. Street, house, postcode and
            // city id are always sent, even when empty.
            if (Tools.DicValueString(gDicAddress, "str") != "") dic["Building"] = Tools.DicValueString(gDicAddress, "str");
            if (Tools.DicValueString(gDicAddress, "corpus") != "") dic["Corpus"] = Tools.DicValueString(gDicAddress, "corpus");
            if (Tools.DicValueString(gDicAddress, "kv") != "") dic["Flat"] = Tools.DicValueString(gDicAddress, "kv");
            if (Tools.DicValueString(gDicAddress,"comment")!="") dic["Comment"] = Tools.DicValueString(gDicAddress, "comment");

            dic["CityId"] = Tools.DicValueString(gDicAddress, "cityid");

            // lat/long are present only after a point was picked on the map, because the automatic
            // lookup removes them.
            if (Tools.DicValueString(gDicAddress,"lat") != "") dic["Latitude"] = Tools.DicValueString(gDicAddress, "lat");
            if (Tools.DicValueString(gDicAddress, "long") != "") dic["Longitude"] = Tools.DicValueString(gDicAddress, "long");

            dic["OfficeId"] = Tools.ToInt(Tools.DicValueString(App.UserDic, "OfficeId"));

            // The checks run in the order city, street, house, and only the first missing one is
            // reported.
            if (Tools.DicValueString(dic, "CityId") == "")
            {
                Error("Город не указан");
                IsEnabled = true;
                return;
            }

            if (Tools.DicValueString(dic, "Street") == "")
            {
                Error("Улица не указана");
                IsEnabled = true;
                return;
            }

            if (Tools.DicValueString(dic, "House") == "")
            {
                Error("Дом не указан");
                IsEnabled = true;
                return;
            }

            string ss = Utils.JsonFromObject(dic,false);

            Utils.PostUrlContent(sUrl, (x) => { OnAddressAddOk(x); }, (y) => { IsEnabled = true; Error(y); }, ss, App.Maintoken);

        }

        /// <summary>
        /// The caller is notified before the page is popped, and the server reply is not read.
        /// </summary>
        private void OnAddressAddOk(string st)
        {

            gAction.Invoke("OK");

            Navigation.PopModalAsync();

        }

        /// <summary>
        /// The picker callbacks only update gDicAddress. The visible rows change when OnAppearing
        /// rebuilds the table after the picker closes.
        /// </summary>
        private void CountrySelectOk(string key, string nm)
        {
            gDicAddress["countryid"] = key;
            gDicAddress["country"] = nm;
        }

        private void RegionSelectOk(string key, string nm)
        {
            gDicAddress["regionid"] = key;
            gDicAddress["region"] = nm;
        }

        private void CitySelectOk(string key, string nm)
        {
            gDicAddress["cityid"] = key;
            gDicAddress["city"] = nm;
        }



        public void OnCountrySelect(object sender, System.EventArgs e)
        {

            UpdateData();

            AddressSelect page = new AddressSelect();
            // Each picker is opened with its own mode number and caption. The region and city
            // pickers also get the parent id that limits their list.
            page.Prepare(3, new Dictionary<string, Object> { { "caption", "Выбор страны" } }, (x, y) => { CountrySelectOk(x, y); }, PlatformApp.ScreenShot());
            Navigation.PushModalAsync(page);

        }

        public void OnRegionSelect(object sender, System.EventArgs e)
        {

            UpdateData();

            // A region can be picked only after a country id is set, whether by lookup or by the
            // country picker.
            if (Tools.DicValueString(gDicAddress, "countryid") == "")
            {
                Error("Вы не выбрали страну");
                return;
            }

            AddressSelect page = new AddressSelect();
            page.Prepare(4, new Dictionary<string, Object> { { "caption", "Выбор региона" }, { "countryid", Tools.DicValueString(gDicAddress, "countryid") } }, (x, y) => { RegionSelectOk(x, y); }, PlatformApp.ScreenShot());
            Navigation.PushModalAsync(page);

        }

        public void OnCitySelect(object sender, System.EventArgs e)
        {
            UpdateData();

            // Likewise, a city can be picked only once a region id is known, because the city
            // picker is filtered by regionid.
            if (Tools.DicValueString(gDicAddress, "regionid") == "")
            {
                Error("Вы не выбрали регион");
                return;
            }

            AddressSelect page = new AddressSelect();
            page.Prepare(5, new Dictionary<string, Object> { { "caption", "Выбор города" }, { "regionid", Tools.DicValueString(gDicAddress, "regionid") } }, (x, y) => { CitySelectOk(x, y); }, PlatformApp.ScreenShot());
            Navigation.PushModalAsync(page);
        }




    }
}
