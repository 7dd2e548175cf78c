/*
 * Lets the user pick a delivery address or pickup point, or a country, region or city, and hands
 * the chosen id and name back through the callback given to Prepare. Prepare must run first. It
 * stores the mode (gflag), a private copy of the settings dictionary and the callback. Resize
 * reads these on every size change to lay out the page and start the HTTP requests for its mode.
 * Each success handler stores its dataset, either in App or in LocalList, and calls
 * RefreshAddress, which rebuilds the table from whichever lists are loaded, filtered by the search
 * text kept in gDic. Row taps either post, put or delete on the server and then return through the
 * callback, or, in the country, region and city modes, return the key and name at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Common.Utils;
using static Common.PlatformApp;
using static Common.Tools;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddressSelect : ContentPage
    {
        /// <summary>
        /// Mode set by Prepare. 1 and 2 show saved addresses and pickup points according to the
        /// "type" entry, 3 countries, 4 regions, 5 cities.
        /// </summary>
        int gflag;
        /// <summary>
        /// Private copy of the caller's settings. It also holds the current "search" text and the
        /// "closewindow" flag set after an address is added.
        /// </summary>
        Dictionary<string, object> gDic;
        /// <summary>
        /// Key of the row a pending request acts on. RemoveOk deletes the row with this key, and
        /// SelectAddressOk passes it to the callback.
        /// </summary>
        string gKey;
        /// <summary>
        /// Caller's callback, given the selected key and, in the lookup modes, its name.
        /// </summary>
        Action<string, string> gSelectAddress;
        /// <summary>
        /// Regions (mode 4) or cities (mode 5) for this page only; unlike countries they are not
        /// cached in App.
        /// </summary>
        List<Dictionary<string, object>> LocalList;
        /// <summary>
        /// Height returned by App.SearchLine; it is added to the table's top offset.
        /// </summary>
        int searchheight;

        /// <summary>
        /// The grid hides its header, footer and row dividers. All layout waits for SizeChanged,
        /// because Width and Height are only known then.
        /// </summary>
        public AddressSelect()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            addressG.RowDeviderHide = true;
            addressG.HeaderHide = true;
            addressG.FooterHide = true;
            // Resize runs on every size change, so the layout, captions and the requests it starts
            // are redone each time the page is resized.
            SizeChanged += delegate {
                Resize();
            };
        }
        private void Resize()
        {
            DependencyService.Get<Common.Platform>();
            App.AlignCaption(back, caption, add);
            App.SwipeResize(this);
            // Provisional bounds. They are set again below once the search bar height and the
            // bottom strip's visibility are known.
            AbsoluteLayout.SetLayoutBounds(addressG, new Rectangle(0, TopGrid, Width, Height - 50 - TopGrid - Common.Tools.BottomWindow));
            AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, Height - 50, Width, 50 + BottomWindow));

            // Replaces the caption that Prepare took from the dictionary with a fixed title.
            caption.Text = "Выбор адреса";
            App.ImageButton(main2, "btn", "Указать на карте", FontMedium, new Rectangle(10, 5, Width - 20, 40), OnMapClick, true);

            String Url = null;
            bool SearchBar = false;
            // Countries are prefetched in modes 1 and 2 as well when no cached list exists, but
            // CountryOk redraws only in mode 3.
            if (App.CountryList == null)
            {
                if (gflag == 1 || gflag == 2)
                {
                    Url = urlroot2 + "Registration/Countries";
                    GetUrlContent(Url, CountryOk, Error, App.Maintoken);
                }
            }
            String placehold = "Строка для поиска";
            int h = TopGrid;
            int bottom = 0;
            if (gflag == 1 || gflag == 2)
            {
                // The URL ends with the office and delivery ids, e.g. OfficeId "7" and DeliveryID
                // "3" give "Delivery/UserAddress/7/3".
                Url = urlroot2 + "Delivery/UserAddress/" + DicValueString(gDic, "OfficeId") + "/" + DicValueString(gDic, "DeliveryID");

                // Type 0 (own addresses) shows the add button and hides the map strip. Types 1 and
                // 2 hide the add button, show the map strip and get the search bar.
                add.IsVisible = DicValueString(gDic, "type") == "0";
                main2.IsVisible = !add.IsVisible;
                SearchBar = DicValueString(gDic, "type") == "1" || DicValueString(gDic, "type") == "2";
            }
            if (gflag == 1 || gflag == 2)
            {
                // The busy indicator is cleared again by AddressOk or Error.
                Tools.Waiting(this, true);
                GetUrlContent(Url, AddressOk, Error, App.Maintoken);
            }
            // The lookup modes hide both the map strip and the add button and always show the
            // search bar.
            if (gflag == 3 || gflag == 4 || gflag == 5)
            {
                main2.IsVisible = false;
                SearchBar = true;
                add.IsVisible = false;
                if (gflag == 3)
                {
                    placehold = "Страна";
                    // A cached country list is drawn at once; otherwise CountryOk draws it when
                    // the request returns.
                    if (App.CountryList == null)
                    {
                        Url = urlroot2 + "Registration/Countries";
                        GetUrlContent(Url, CountryOk, Error, App.Maintoken);
                    }
                    else
                        RefreshAddress();
                }
                if (gflag == 4)
                {
                    placehold = "Регион";
                    // Regions are requested by countryid and cities by regionid. Both land in
                    // LocalList through LocalOk.
                    Url = urlroot2 + "Registration/Regions/" + DicValueString(gDic, "countryid");
                    GetUrlContent(Url, LocalOk, Error, App.Maintoken);
                }
                if (gflag == 5)
                {
                    placehold = "Город";
                    Url = urlroot2 + "Registration/Cities/" + DicValueString(gDic, "regionid");
                    GetUrlContent(Url, LocalOk, Error, App.Maintoken);
                }
            }
            // The search line is given the saved search text, so the filter survives a re-layout.
            if (SearchBar)
                searchheight = App.SearchLine(main, new Dictionary<string, object>
                {
                    {"cancelbutton",true},
                    {"cancelcolor",ColorCaption},
                    {"searchtextcolor",ColorCaption},
                    {"backgroundcolor",ColorBackground},
                    {"leftimage",ColorScheme + "text_search.png"},
                    {"top",TopGrid},
                    {"placeholder",placehold},
                    {"value",DicValueString(gDic, "search")}
                }, OnSearchChanged, OnSearchClick);
            if (main2.IsVisible)
                bottom = 50;
            if (SearchBar)
                h += searchheight;
            // The table starts below the caption and search bar and stops above the strip. E.g.
            // TopGrid 60, searchheight 44, Height 800, strip shown and BottomWindow 0 give top 104
            // and height 800 - 104 - 50 = 646.
            AbsoluteLayout.SetLayoutBounds(addressG, new Rectangle(0, h, Width, Height - h - bottom - BottomWindow));
            // Pickup points are requested only in mode 1 with a search bar, and only when none are
            // cached. In mode 2 the points section appears only if PointsList was already loaded.
            if (gflag == 1 && SearchBar)
            {
                if (App.PointsList == null)
                {
                    Url = urlroot2 + "Delivery/Points";
                    GetUrlContent(Url, PointsOk, Error, App.Maintoken);
                }
            }
        }

        /// <summary>
        /// Подготовка перед показом окна
        /// </summary>
        public void Prepare(int flag, Dictionary<string, object> dic, Action<String, String> sa, byte[] pshot)
        {
            caption.Text = DicValueString(dic, "caption");
            App.UpdateColor(main, "cap_back.png", "cap_add.png");
            App.SwipePrepare(swipeback, pshot);
            gflag = flag;
            // Must be called before the page is shown, since Resize reads gflag and gDic. The
            // dictionary is copied, so the search text and closewindow flag written later stay out
            // of the caller's dictionary.
            gDic = new Dictionary<string, object>(dic);
            gSelectAddress = sa;
        }

        /// <summary>
        /// Свайп - меняем положение окна и скрываем
        /// </summary>
        private void OnSwipe(object sender, PanUpdatedEventArgs e)
        {
            // Closing by swipe does not call the selection callback.
            App.OnSwipe(this, sender, e, delegate { App.CloseWindow(this, "", false); });
        }
        private void RemoveOk(String st)
        {
            // Searches only the first table section, which holds the saved addresses for type 0 or
            // 2. It removes the first cell whose key equals gKey; the break ends the loop right
            // after the removal.
            foreach (Cell c in addressG.Root[0])
                if (CellKey(c) == gKey)
                {
                    addressG.Root[0].Remove(c);
                    break;
                }
        }

        /// <summary>
        /// Смена положения ПВЗ
        /// </summary>
        private void OnMapChange(String st)
        {
            // Sends the same request as OnPointClick, but for the point chosen on the map.
            // Clearing gKey makes PointAddOk report a null key.
            Dictionary<string, object> toSend = new Dictionary<string, object>();
            toSend["PointId"] = st;
            toSend["OfficeId"] = DicValueString(gDic, "OfficeId");
            gKey = null;
            String strtosend = JsonFromObject(toSend);
            PostUrlContent(urlroot2 + "Delivery/UserAddress", PointAddOk, Error, strtosend, App.Maintoken);
        }

        /// <summary>
        /// Клик по карте - показываем окно с картой
        /// </summary>
        public void OnMapClick(object sender, EventArgs e)
        {
            MapPermission(delegate (Boolean result)
            {
                if (result)
                {
                    // The map plots the cached points, so it cannot open without them.
                    if (App.PointsList == null)
                    {
                        Error("Не удалось загрузить список пунктов выдачи для карты");
                        return;
                    }

                    // The page stays disabled until OnAppearing re-enables it after the map
                    // closes.
                    IsEnabled = false;
                    Map m = new Map();

                    // Local dictionary, separate from the field of the same name. It tells Map
                    // which fields of each point hold the key, name, coordinates, address and
                    // type; "tp" is the marker that PointsOk sets to "1".
                    Dictionary<string, object> gDic = new Dictionary<string, object>();
                    gDic.Add("KeyField", "PointId");
                    gDic.Add("ListField", "PointName");
                    gDic.Add("Latitude", "Latitude");
                    gDic.Add("Longitude", "Longitude");
                    gDic.Add("Address", "About");
                    gDic.Add("Data", App.PointsList);
                    gDic.Add("Type", "tp");
                    m.Prepare(2, "Пункты выдачи", gDic, OnMapChange, PlatformApp.ScreenShot());
                    // Переход в режим показа модального окна для выбора из карты
                    Navigation.PushModalAsync(m);
                }
                else
                    CurrentPage().DisplayAlert("Карта", "Не удалось получить разрешение на все права для показа карты. Проверьте разрешения в программе Настройка!", "OK");
            });
        }

        public void OnRowDelete(object sender, EventArgs e)
        {
            // Swipe menu items carry the key differently from cell taps, hence the two lookups.
            String key = "";
            if (sender is MenuItem)
                key = App.MenuCellKey(sender, true);
            else
                key = CellKey(sender);

            string Url = urlroot2 + "Delivery/UserAddress";

            Dictionary<string, object> toSend = new Dictionary<string, object>();
            toSend["AddressId"] = key;
            // Remembered so RemoveOk can find the row once the server confirms the delete.
            gKey = key;
            String strtosend = JsonFromObject(toSend);
            DeleteUrlContent(Url, RemoveOk, Error, strtosend, App.Maintoken);
        }

        public async void OnDeleteAskClick(object sender, EventArgs e)
        {
            // Rows without coordinates are tapped through here. Selection is refused and deletion
            // is offered instead; declining leaves the list unchanged.
            if (!(await DisplayAlert("Адрес без GPS координат", "Чтобы использовать этот адрес нужно завново его добавить в список используя карту. Эту строчку следует удалить. Сделать это сейчас?", "Да", "Нет")))
                return;
            OnRowDelete(sender, e);
        }
        /// <summary>
        /// Case-insensitive substring match of the search text against the caption or the detail;
        /// an empty search accepts every row. E.g. search "park" matches caption "Park Ave 5" but
        /// not "Main St".
        /// </summary>
        bool IsFilterOk(String cap, String detail)
        {
            if (DicValueString(gDic, "search") == "")
                return true;
            string s = DicValueString(gDic, "search").ToLower();
            if (cap.ToLower().Contains(s) || detail.ToLower().Contains(s))
                return true;
            return false;
        }
        private void RefreshAddress()
        {
            OutputDebugString("*** RefreshAddress Begin");
            // The table is rebuilt from scratch, so this can be called whenever a dataset or the
            // search text changes.
            addressG.Root.Clear();
            if (gflag == 1 || gflag == 2)
            {
                String caption = "";
                if (DicValueString(gDic, "type") == "0")
                    caption = "Ваши адреса";
                if (DicValueString(gDic, "type") == "2")
                    caption = "Ранее выбранные адреса";
                // Saved addresses appear for types 0 and 2, and pickup points for 1 and 2, so type
                // 2 shows both sections.
                if (DicValueString(gDic, "type") == "0" || DicValueString(gDic, "type") == "2")
                    if (App.AddressList != null)
                    {
                        TableSection s = new TableSection();
                        s.Add(HeaderCell(caption));
                        // One-based loop; each item is read at i - 1, so every address is visited.
                        for (int i = 1; i <= App.AddressList.Count; i++)
                        {
                            String detail = DicValueString(App.AddressList[i - 1], "Comments");
                            String red = "";
                            // Addresses flagged IsNeedAddressCoordinates get a warning line in the
                            // alert color. Their tap handler offers deletion instead of selection.
                            if (ToBoolean(DicValueString(App.AddressList[i - 1], "IsNeedAddressCoordinates")))
                                red = "Для этого адреса не указаны координаты на карте";
                            if (IsFilterOk(DicValueString(App.AddressList[i - 1], "Address"), detail))
                                if (red != "")
                                    s.Add(App.NewCell(1, DicValueString(App.AddressList[i - 1], "UserAddressId"),
                                         new Dictionary<string, object> { { "caption", DicValueString(App.AddressList[i - 1], "Address") }, { "detail", detail }, { "detail2", red }, { "detail2color", ColorAlert }, { "splitter", true } },
                                         true, true, OnDeleteAskClick, OnRowDelete, null, null));
                                else
                                    s.Add(App.NewCell(1, DicValueString(App.AddressList[i - 1], "UserAddressId"),
                                         new Dictionary<string, object> { { "caption", DicValueString(App.AddressList[i - 1], "Address") }, { "detail", detail }, { "splitter", true } },
                                         true, true, OnAddressClick, OnRowDelete, null, null));
                        }
                        addressG.Root.Add(s);
                    }
                if (DicValueString(gDic, "type") == "1" || DicValueString(gDic, "type") == "2")
                    if (App.PointsList != null)
                    {
                        TableSection s = new TableSection();
                        s.Add(HeaderCell("Пункты выдачи"));
                        for (int i = 1; i <= App.PointsList.Count; i++)
                        {
                            String worktime = DicValueString(App.PointsList[i - 1], "WorkTimeString");
                            String pointName = DicValueString(App.PointsList[i - 1], "PointName");
                            // The filter checks the address and the bare point name, before the
                            // working time is appended to it.
                            if (IsFilterOk(DicValueString(App.PointsList[i - 1], "Address"), pointName))
                            {
                                Dictionary<string, object> dic = new Dictionary<string, object>();
                                dic["caption"] = DicValueString(App.PointsList[i - 1], "Address");
                                dic["Image"] = DicValueString(App.PointsList[i - 1], "ImageUrl");
                                if (worktime != "")
                                    pointName = pointName + ", время работы: " + worktime;
                                if (pointName != "")
                                    dic["detail"] = pointName;
                                dic["splitter"] = true;
                                s.Add(App.NewCell(1, DicValueString(App.PointsList[i - 1], "PointId"), dic, true, true, OnPointClick, null, null, null));
                            }
                        }
                        addressG.Root.Add(s);
                    }
            }
            if (gflag == 3 && App.CountryList != null)
            {
                TableSection s = new TableSection();
                s.Add(HeaderCell("Страны"));
                // Countries are keyed by their Id field.
                for (int i = 1; i <= App.CountryList.Count; i++)
                    if (IsFilterOk(DicValueString(App.CountryList[i - 1], "Name"), ""))
                        s.Add(App.NewCell(1, DicValueString(App.CountryList[i - 1], "Id"),
                            new Dictionary<string, object> { { "caption", DicValueString(App.CountryList[i - 1], "Name") }, { "splitter", true } },
                            true, true, OnCountryClick, null, null, null));
                addressG.Root.Add(s);
            }
            if (gflag == 4 && LocalList != null)
            {
                TableSection s = new TableSection();
                s.Add(HeaderCell("Регионы"));
                // Regions use the country tap handler too; it looks the name up according to the
                // current mode.
                for (int i = 1; i <= LocalList.Count; i++)
                    if (IsFilterOk(DicValueString(LocalList[i - 1], "Name"), ""))
                        s.Add(App.NewCell(1, DicValueString(LocalList[i - 1], "Id"),
                            new Dictionary<string, object> { { "caption", DicValueString(LocalList[i - 1], "Name") }, { "splitter", true } },
                            true, true, OnCountryClick, null, null, null));
                addressG.Root.Add(s);
            }
            if (gflag == 5 && LocalList != null)
            {
                TableSection s = new TableSection();
                s.Add(HeaderCell("Города"));
                for (int i = 1; i <= LocalList.Count; i++)
                    if (IsFilterOk(DicValueString(LocalList[i - 1], "Name"), ""))
                        s.Add(App.NewCell(1, DicValueString(LocalList[i - 1], "CityId"),
                            new Dictionary<string, object> { { "caption", DicValueString(LocalList[i - 1], "Name") }, { "splitter", true } },
                            true, true, OnCountryClick, null, null, null));
                addressG.Root.Add(s);
            }
            OutputDebugString("*** RefreshAddress End");
        }
        private void OnCountryClick(object sender, EventArgs e)
        {
            String ID = CellKey(sender);
            String name = "";
            // The name stays empty when no item has the tapped key.
            if (gflag == 3)
                foreach (Dictionary<string, object> dic in App.CountryList)
                    if (DicValueString(dic, "Id") == ID)
                    {
                        name = DicValueString(dic, "Name");
                        break;
                    }
            if (gflag == 4)
                foreach (Dictionary<string, object> dic in LocalList)
                    if (DicValueString(dic, "Id") == ID)
                    {
                        name = DicValueString(dic, "Name");
                        break;
                    }
            if (gflag == 5)
                foreach (Dictionary<string, object> dic in LocalList)
                    if (DicValueString(dic, "CityId") == ID)
                    {
                        name = DicValueString(dic, "Name");
                        break;
                    }
            // Returns the key and name to the caller and closes this modal page.
            gSelectAddress(ID, name);
            Navigation.PopModalAsync();
        }
        private void AddressOk(String st)
        {
            Tools.Waiting(this, false);
            // The parsed answer goes into an App-wide list, so later openings can reuse it.
            App.AddressList = Utils.DatasetFromString(st);
            RefreshAddress();
        }
        private void PointsOk(String st)
        {
            Tools.Waiting(this, false);
            App.PointsList = Utils.DatasetFromString(st);
            // Чтобы правильно опередлять время работы
            foreach (Dictionary<string, object> dic in App.PointsList)
            {
                dic["WorkTime"] = DicValueString(dic, "WorkTimeString");
                // Logo paths get ImageScheme prepended, giving the image shown in each point row.
                if (DicValueString(dic, "NetworkLogoUri") != "")
                    dic["ImageUrl"] = ImageScheme + DicValueString(dic, "NetworkLogoUri");
                dic["tp"] = "1"; // Признак ПВЗ
            }
            RefreshAddress();
        }
        private async void Error(String st)
        {
            Tools.Waiting(this, false);
            // When CheckAuthorize returns true, the error was handled as an authorization case and
            // no message is shown.
            if (await App.CheckAuthorize(main, this))
                return;
            App.MessageDialog(this, "Ошибка", App.Message(st));
        }
        private void CountryOk(String st)
        {
            App.CountryList = Utils.DatasetFromString(st);
            // In modes 1 and 2 the countries are only cached, not drawn.
            if (gflag == 3)
                RefreshAddress();
        }
        private void LocalOk(String st)
        {
            LocalList = Utils.DatasetFromString(st);
            RefreshAddress();
        }
        private void OnSearchChanged(String st)
        {
            // Stored in gDic so that Resize hands the text back to the search line.
            gDic["search"] = st;
            RefreshAddress();
        }
        private void OnSearchClick(String st)
        {
            RefreshAddress();
        }
        public void SelectAddressOk(String ok)
        {
            // Runs after the PUT that selects the address; gKey holds the address id set by
            // OnAddressClick.
            gSelectAddress(gKey, "");
            Navigation.PopAsync();
        }
        public void PointAddOk(String st)
        {
            // gKey was cleared before the post, so the callback receives a null key.
            gSelectAddress(gKey, "");
            Navigation.PopAsync();
        }
        public void OnPointClick(object sender, EventArgs e)
        {
            String key = CellKey(sender);
            Dictionary<string, object> toSend = new Dictionary<string, object>();
            toSend["PointId"] = key;
            toSend["OfficeId"] = DicValueString(gDic, "OfficeId");
            gKey = null; // Иначе релоад произойдет
            String strtosend = JsonFromObject(toSend);
            PostUrlContent(urlroot2 + "Delivery/UserAddress", PointAddOk, Error, strtosend, App.Maintoken);
        }
        public void OnAddressClick(object sender, EventArgs e)
        {
            String key = CellKey(sender);
            Dictionary<string, object> toSend = new Dictionary<string, object>();
            toSend["AddressId"] = key;
            // Kept so SelectAddressOk can pass it to the callback.
            gKey = key;
            String strtosend = JsonFromObject(toSend);
            PutUrlContent(urlroot2 + "Delivery/UserAddress", SelectAddressOk, Error, strtosend, App.Maintoken);
        }

        /// <summary>
        /// Callback from AddressAdd. It reports a null key and marks the page for closing, which
        /// OnAppearing carries out once this page shows again.
        /// </summary>
        public void OnAddressAdd(String st)
        {
            gSelectAddress(null, "");
            gDic["closewindow"] = true;
        }
        /// <summary>
        /// Обработка кнопок
        /// </summary>
        public void OnButtonClick(object sender, EventArgs e)
        {
            if (sender == back)
            {
                // Disabled so further taps are ignored while the page closes.
                IsEnabled = false;
                App.CloseWindow(this, "", true);
                return;
            }
            if (sender == add)
            {
                // The add page receives this page's settings dictionary, including mode-specific
                // entries such as OfficeId.
                AddressAdd aa = new AddressAdd();
                aa.Prepare(gDic, OnAddressAdd, PlatformApp.ScreenShot());
                Navigation.PushModalAsync(aa);
                return;
            }
        }
        protected override void OnAppearing()
        {
            // Re-enables the page that was disabled before opening the map.
            IsEnabled = true;
            if (ToBoolean(DicValueString(gDic, "closewindow")))
                Device.StartTimer(TimeSpan.FromMilliseconds(500), () => { Navigation.PopAsync(); return false; });
        }
    }
}
