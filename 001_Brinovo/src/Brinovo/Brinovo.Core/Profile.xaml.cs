/*
 * Runs one page class as eight different profile screens, chosen by the mode number passed to
 * Prepare: account menu (1), manager card (2), office card (3), vehicle fields (4), registration
 * form (5), editing email, phone or home region (6), price level (7) and news (8). Prepare must
 * run before the page is shown: it stores the mode, copies the caller's dictionary into gDic and
 * hooks SizeChanged to Resize, which sets captions and header buttons. OnAppearing starts a 200 ms
 * one-shot timer that issues the mode's server request, and the success callbacks rebuild the
 * profilG table from the response. gDic is the editable form state: OnChange and the picker
 * callbacks write into it, and RegisterFinish and OwnFinish read it to build the JSON they post.
 * For the registration form, location is resolved in a chain: CurrentLocation, then YandexOk,
 * CountryOk, RegionOk, CityOk, and finally RefreshRegions.
 */
using Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Profile : ContentPage
    {
        /// <summary>
        /// Response dictionary from the server: the user profile in mode 1 or the manager record in
        /// mode 2. GetUser and RefreshManager read it, and OnProfilClick checks its Email and Phone
        /// fields before opening mail or dialling.
        /// </summary>
        Dictionary<String, Object> UserDic;
        /// <summary>
        /// Mode number set by Prepare. It stays 0 until Prepare runs, and 0 matches none of the
        /// mode branches, so Resize and OnAppearing then load and label nothing.
        /// </summary>
        int gflag = 0;
        /// <summary>
        /// Counts taps on the Login cell in OnProfilClick. The fifth tap sends a test push request
        /// and resets the count to 0.
        /// </summary>
        int logclick = 0;
        /// <summary>
        /// Copy of the dictionary given to Prepare, used as the form state. Because the entries are
        /// copied into a new Dictionary, adding or replacing keys here does not change the caller's
        /// dictionary. Keys in use include country/region/city with matching *id keys, tel, email,
        /// name1–3, officeid, regim, waitcode and smscode.
        /// </summary>
        Dictionary<String, Object> gDic;
        /// <summary>
        /// First-show flag. Resize and OnMapChange set it to true, and the end of the OnAppearing
        /// timer clears it. It limits the mode 3 office reload and the mode 5 location lookup to
        /// the first appearance after a resize or an office change, instead of every return to the
        /// page.
        /// </summary>
        bool starting;
        /// <summary>
        /// Office rows loaded lazily from the server; the map reads their Id, OfficeName, Latitude,
        /// Longitude and Address fields. Before each map opening every row gets a "tp" value, which
        /// the map reads as the type field.
        /// </summary>
        List<Dictionary<String, Object>> OfficeList;
        /// <summary>
        /// JSON body of the last registration request. It is kept so the error callback can attach
        /// the exact payload to the "RegError" event.
        /// </summary>
        String regcontent;

        /// <summary>
        /// Builds the XAML tree, hides the navigation bar and asks iOS for full-screen modal
        /// presentation. It also hides the table's row dividers, header and footer. The bottom
        /// button bar main2 starts hidden, and only Resize in modes 5 and 6 makes it visible.
        /// </summary>
        public Profile()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(
                On<Xamarin.Forms.PlatformConfiguration.iOS>(),
                Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);

            profilG.RowDeviderHide = true;
            profilG.HeaderHide = true;
            profilG.FooterHide = true;
            main2.IsVisible = false;
            // Stores this page's root layout in a static field on Tools, so the page constructed
            // most recently is the one Tools refers to.
            Tools.gLayout = main;
        }

        /// <summary>
        /// Runs on every SizeChanged, so it also runs on rotation. It places the table between the
        /// top bar and the bottom inset, rebuilds the bottom button, then sets the caption text,
        /// the header images and exbtn visibility for the current mode. Modes 5 and 6 shrink the
        /// table by 50 units to leave room for the button bar.
        /// </summary>
        private void Resize()
        {
            App.SwipeResize(this);
            App.AlignCaption(back, caption, exbtn);
            AbsoluteLayout.SetLayoutBounds(profilG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - Tools.BottomWindow));
            // The bar is pinned to the bottom edge with height 50 plus the bottom inset. For
            // example, page height 800 and BottomWindow 34 give y = 716 and height 84; the 40-unit
            // button inside sits at y = 5.
            AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, Height - 50 - Tools.BottomWindow, Width, 50 + Tools.BottomWindow));
            // The button is recreated on every resize with OnRegisterClick as its handler. Later
            // code sets the button text through main2.Children[1] cast to Label, so that child
            // position has to hold the label this call creates.
            App.ImageButton(main2, "btn", "Отправить данные", Tools.FontMedium, new Rectangle(10, 5, Width - 20, 40), OnRegisterClick, true);

            if (gflag == 1)
            {
                // Flags the profile as stale, so the OnAppearing timer fetches Profile/User again
                // for the mode 1 page.
                App.gUpdateProfil = true;

                App.PrepareTab(this, main, "profil", back, profilG);
            }
            if (gflag == 2 || gflag == 3 || gflag == 8) App.PrepareTab(this, main, null, back, profilG);

            // Marks the next OnAppearing as a first show, which re-enables the one-time loads
            // gated by this flag.
            starting = true;
            // Sets the default header images and hides the exit button; the mode branches below
            // override both where needed.
            App.UpdateColor(main, "cap_back.png", "cap_ok.png");
            exbtn.IsVisible = false;
            if (gflag == 1)
            {
                App.UpdateColor(main, "cap_back.png", "cap_exit.png");
                exbtn.IsVisible = true;
                caption.Text = "Личный кабинет";
            }
            if (gflag == 2)
            {
                caption.Text = "Ваш менеджер";
            }
            if (gflag == 3)
            {
                caption.Text = "Офис";
                exbtn.IsVisible = true;
                App.UpdateColor(main, "cap_back.png", "cap_change.png");
            }
            if (gflag == 4)
            {
                caption.Text = Tools.DicValueString(gDic, "Title");
            }
            if (gflag == 5)
            {
                // Starts location tracking for the registration form. CurrentLocation later reads
                // the Tools.gLatitude and Tools.gLongitude values to prefill the address.
                App.LocationStart();

                caption.Text = "Анкета";
                AbsoluteLayout.SetLayoutBounds(profilG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - 50 - Tools.BottomWindow));
                main2.IsVisible = true;
            }
            if (gflag == 6)
            {
                App.UpdateColor(main, "cap_close.png", "cap_ok.png");

                caption.Text = "Личные данные";
                AbsoluteLayout.SetLayoutBounds(profilG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - 50 - Tools.BottomWindow));
                main2.IsVisible = true;
                // The button text depends on the edit kind. Tel and Region need a second SMS-code
                // step, so their first button reads "Continue", while Email is done in one request
                // and reads "Change". OwnFinish later changes it to "Confirm".
                if (Tools.DicValueString(gDic, "regim") == "Tel" || Tools.DicValueString(gDic, "regim") == "Region")
                {
                    ((Label)main2.Children[1]).Text = "Продолжить";
                }
                if (Tools.DicValueString(gDic, "regim") == "Email")
                {
                    ((Label)main2.Children[1]).Text = "Изменить";
                }
            }
            if (gflag == 7)
            {
                caption.Text = "Уровень цен";
            }
            if (gflag == 8)
            {
                caption.Text = "Новости";
                App.UpdateColor(main, "cap_back.png", null);
            }

            // Initialises the top menu for the tab-like modes (1, 2, 3 and 8). OnAppearing calls
            // the same method again for modes 1–3 with true as the last argument.
            if (gflag == 1 || gflag == 2 || gflag == 3 || gflag == 8) App.TopMenuInit(main, this, caption, false);
        }

        /// <summary>
        /// Must be called once before the page is pushed. It stores the mode, copies dic (if given)
        /// into gDic and hooks Resize to SizeChanged. In mode 1 it tags the page with ClassId
        /// "sect3". When App.gMenuScheme is 2 in mode 1, it passes null instead of the screenshot
        /// to the swipe setup.
        /// </summary>
        public void Prepare(int flag, Dictionary<String, Object> dic, Byte[] pshot)
        {
            if (flag == 1) ClassId = "sect3";

            gflag = flag;

            if (dic != null) gDic = new Dictionary<String, Object>(dic);

            if (App.gMenuScheme == 2 && gflag == 1) pshot = null;

            App.SwipePrepare(swipeback, pshot);

            this.SizeChanged += (sender, e) =>
            {
                Resize();
            };
        }

        /// <summary>
        /// Forwards pan gestures to App.OnSwipe. The callback closes this window when App.OnSwipe
        /// invokes it.
        /// </summary>
        private void OnSwipe(object sender, PanUpdatedEventArgs e)
        {
            App.OnSwipe(this, sender, e, (s, m) => { App.CloseWindow(this, "", false); });
        }

        /// <summary>
        /// Maps between names and ids in gDic, with flag choosing the direction. Flag 1 resolves
        /// the country name through App.CountryList and also fills countrycode and phonelength.
        /// Flags 2 and 3 resolve region and city names against the list ds. Flags 4 and 5 do the
        /// reverse: they look up the stored regionid or cityid and write back the display name.
        /// Flags 1–3 return null when no name matches. Flags 4 and 5 return the stored id even when
        /// no row matches.
        /// </summary>
        private String CorrectRegion(int flag, List<Dictionary<String, Object>> ds)
        {
            String res = null;
            if (flag == 1 && App.CountryList != null)
            {
                String st = Tools.DicValueString(gDic, "country");
                foreach (Dictionary<String, Object> dct in App.CountryList)
                {
                    if (dct["Name"].ToString() == st)
                    {
                        res = dct["Id"].ToString();
                        // The country row's Code field holds its own JSON text, which is parsed
                        // into a dictionary with Code and Length. Code later becomes the "+code"
                        // phone prefix, and Length is the digit count Utils.TestPhone checks.
                        var j = Utils.DictFromString(Tools.DicValueString(dct, "Code"), "", "");
                        gDic["countrycode"] = Tools.DicValueString(j, "Code");
                        gDic["phonelength"] = Tools.DicValueString(j, "Length");
                        break;
                    }
                }
                // Written even when no name matched, so a failed lookup replaces any earlier
                // country id with null rather than leaving a stale one.
                gDic["countryid"] = res;
            }
            if (flag == 2)
            {
                String st = Tools.DicValueString(gDic, "region");
                foreach (Dictionary<String, Object> dct in ds)
                {
                    if (dct["Name"].ToString() == st)
                    {
                        res = dct["Id"].ToString();
                        break;
                    }
                }
                gDic["regionid"] = res;
            }
            if (flag == 3)
            {
                String st = Tools.DicValueString(gDic, "city");
                foreach (Dictionary<String, Object> dct in ds)
                {
                    if (dct["Name"].ToString() == st)
                    {
                        // City rows carry their id in CityId, unlike country and region rows,
                        // which use Id.
                        res = dct["CityId"].ToString();
                        break;
                    }
                }
                gDic["cityid"] = res;
            }



            // Reverse lookup used in mode 6. The id comes from the server profile and only the
            // display name is filled in, e.g. regionid "12" and a row {Id "12", Name "X"} set
            // region to "X" and return "12".
            if (flag == 4)
            {
                res = Tools.DicValueString(gDic, "regionid");
                foreach (Dictionary<String, Object> dct in ds)
                {
                    if (dct["Id"].ToString() == res)
                    {
                        gDic["region"] = dct["Name"].ToString();
                        break;
                    }
                }
            }
            if (flag == 5)
            {
                res = Tools.DicValueString(gDic, "cityid");
                foreach (Dictionary<String, Object> dct in ds)
                {
                    if (dct["CityId"].ToString() == res)
                    {
                        gDic["city"] = dct["Name"].ToString();
                        break;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Last step of the location chain. It parses the city list, then either resolves the typed
        /// city name to cityid (mode 5) or fills the city name from cityid (mode 6), and redraws
        /// the table.
        /// </summary>
        private void CityOk(String st)
        {
            List<Dictionary<String, Object>> dsc = Utils.DatasetFromString(st, "", "");
            if (gflag == 5) CorrectRegion(3, dsc);
            if (gflag == 6) CorrectRegion(5, dsc);
            RefreshRegions();
        }

        /// <summary>
        /// Redraws whichever form the current mode shows: the registration table in mode 5 or the
        /// edit section in mode 6. Other modes are left unchanged.
        /// </summary>
        private void RefreshRegions()
        {
            if (gflag == 5) RefreshRegister();
            if (gflag == 6) RefreshOwn();
        }

        /// <summary>
        /// Handles the region list for the chosen country. Mode 5 resolves the region name to an
        /// id. Mode 6 only resolves when a regionid is already stored, and then gets that id back.
        /// Cities are then fetched for the region, except in mode 6 when there is no stored cityid.
        /// Every path ends in a redraw, either directly here or through CityOk.
        /// </summary>
        private void RegionOk(String st)
        {
            List<Dictionary<String, Object>> dsc = Utils.DatasetFromString(st, "", "");

            String res = null;
            if (gflag == 5) res = CorrectRegion(2, dsc);
            if (gflag == 6 && Tools.DicValueString(gDic, "regionid") != "") res = CorrectRegion(4, dsc);

            if (res != null)
            {
                if (gflag == 5 || (gflag == 6 && Tools.DicValueString(gDic, "cityid") != ""))
                {
                    String url2 = Tools.urlroot2 + "Registration/Cities/" + res;
                    Utils.GetUrlContent(url2, CityOk, Error, App.Maintoken);
                }
                else RefreshRegions();
            }
            else RefreshRegions();
        }

        /// <summary>
        /// Start of the address chain. The response text is ignored, because the country list is
        /// already in App.CountryList. If the country name in gDic resolves to an id, the regions
        /// for that id are requested; otherwise the table is redrawn as it is.
        /// </summary>
        private void CountryOk(String st)
        {
            String res = CorrectRegion(1, null);
            if (res != null)
            {
                String url2 = Tools.urlroot2 + "Registration/Regions/" + res;
                Utils.GetUrlContent(url2, RegionOk, Error, App.Maintoken);
            } else RefreshRegions();
        }

        /// <summary>
        /// Receives the address for the current coordinates. It copies only non-empty country,
        /// region and city values from the first row, so an empty field keeps what the user already
        /// has. It then starts the country→region→city id chain and redraws immediately, so names
        /// show before the ids arrive. An empty result leaves the form untouched.
        /// </summary>
        private void YandexOk(String st)
        {
            Tools.Waiting(this, false);
            List<Dictionary<String, Object>> dsc = Utils.DatasetFromString(st, "", "");
            if (dsc.Count > 0)
            {
                if (Tools.DicValueString(dsc[0], "country") != "") gDic["country"] = Tools.DicValueString(dsc[0], "country");
                if (Tools.DicValueString(dsc[0], "region") != "") gDic["region"] = Tools.DicValueString(dsc[0], "region");
                if (Tools.DicValueString(dsc[0], "city") != "") gDic["city"] = Tools.DicValueString(dsc[0], "city");
                if (Tools.DicValueString(gDic, "country") != "")
                {
                    // Sets the combined region name when the city is "Москва", so the region-name
                    // lookup in CorrectRegion(2) compares against that text instead of the region
                    // returned for the coordinates.
                    if (Tools.DicValueString(gDic, "city") == "Москва")
                    {
                        gDic["region"] = "Москва и область";
                    }
                    CountryOk(null);
                }
                RefreshRegister();
            }
        }

        /// <summary>
        /// The parameter hides the field of the same name. The lookup runs only when both
        /// coordinates are known and the caller passes true. Otherwise nothing happens and the
        /// waiting indicator is not shown.
        /// </summary>
        private void CurrentLocation(Boolean starting)
        {
            if (Tools.gLatitude != null && Tools.gLongitude != null && starting)
            {
                Tools.Waiting(this, true);
                App.MapAddress(Tools.gLongitude, Tools.gLatitude, YandexOk, Error);
            }
        }

        /// <summary>
        /// Builds the single section of the mode 6 edit page from regim and waitcode. An empty
        /// waitcode is the entry step with editable cells. Once the server accepts the new value,
        /// OwnFinish sets waitcode to "true", and this method then shows the values read-only plus
        /// an SMS code field. The whole table is replaced each time.
        /// </summary>
        private void RefreshOwn()
        {
            TableSection section = null;

            if (Tools.DicValueString(gDic, "regim") == "Email")
            {
                section = new TableSection();
                section.Add(Tools.HeaderCell("Электронная почта"));
                section.Add(App.NewCell(1, "text", new Dictionary<String, Object>
                {
                    {"caption", "Укажите адрес электронной почты и для подтверждения нажмите кнопку Изменить." },
                }));
                section.Add(Tools.EditCell(1, "email",
                    new Dictionary<String, Object>
                    {
                        {"value", Tools.DicValueString(gDic, "email") },
                        {"placeholder", "EMail" },
                        {"keyboard", "email" },
                        {"splitter", true },
                        {"textcolor", Tools.ColorRight }
                    },
                    null, OnChange));
            }

            if (Tools.DicValueString(gDic, "regim") == "Tel")
            {
                if (Tools.DicValueString(gDic, "waitcode") == "")
                {
                    // Resolves the country name again before drawing, so countryid, countrycode
                    // and phonelength are current. For example, a country whose Code JSON has Code
                    // "7" makes the phone prefix "+7".
                    CorrectRegion(1, null);
                    section = new TableSection();
                    section.Add(Tools.HeaderCell("Мобильный телефон"));
                    section.Add(App.NewCell(1, "text", new Dictionary<String, Object>
                    {
                        {"caption", "Укажите номер мобильного телефона нажмите на кнопку Продолжить." },
                    }));

                    // Tapping the country cell opens the country picker. CountrySelectOk then
                    // clears region and city, so a phone or region entry never keeps a country it
                    // no longer belongs to.
                    section.Add(App.NewCell(1, Tools.DicValueString(gDic, "countryid"),
                        new Dictionary<String, Object>
                        {
                             {"caption", "Страна"},
                             {"right", Tools.DicValueString(gDic, "country") },
                        }, true, false, OnCountrySelect, null));

                    section.Add(Tools.EditCell(1, "tel",
                        new Dictionary<String, Object>
                        {
                            {"prefix", "+" + Tools.DicValueString(gDic, "countrycode") },
                            {"value", Tools.DicValueString(gDic, "tel") },
                            {"placeholder", "Номер мобильного телефона" },
                            {"keyboard", "number" },
                            { "splitter", true },
                            {"textcolor", Tools.ColorRight }
                        },
                        null, OnChange));
                }
                else
                {
                    section = new TableSection();
                    section.Add(Tools.HeaderCell("Мобильный телефон"));
                    section.Add(App.NewCell(1, "text", new Dictionary<String, Object>
                    {
                        {"caption", "Для подтверждения телефона укажите код, который должен прийти вам на указанный телефон." },
                    }));
                    section.Add(App.NewCell(1, Tools.DicValueString(gDic, "countryid"),
                        new Dictionary<String, Object>
                        {
                             {"caption", "Страна"},
                             {"right", Tools.DicValueString(gDic, "country") },
                             {"splitter", true },
                        }));

                    section.Add(App.NewCell(1, "tel",
                        new Dictionary<String, Object>
                        {
                             {"caption", "Мобильный телефон"},
                             {"right", Tools.DicValueString(gDic, "tel") },
                             {"splitter", true },
                             {"textcolor", Tools.ColorRight }
                        }));

                    // The code typed here reaches gDic["smscode"] through OnChange, and OwnFinish
                    // sends it to the validation endpoint.
                    section.Add(Tools.EditCell(1, "smscode",
                        new Dictionary<String, Object>
                        {
                            {"prefix", "Код из SMS" },
                            {"keyboard", "number" },
                            {"splitter", true },
                            {"textcolor", Tools.ColorRight }
                        },
                        null, OnChange));
                }
            }

            if (Tools.DicValueString(gDic, "regim") == "Region")
            {
                if (Tools.DicValueString(gDic, "waitcode") == "")
                {
                    // The region form resolves the country from its name, but the country cell
                    // below has no handler and an empty arrow image, so only region and city can
                    // be changed here.
                    CorrectRegion(1, null);
                    section = new TableSection();
                    section.Add(Tools.HeaderCell("Домашний регион"));
                    section.Add(App.NewCell(1, "descr3", new Dictionary<String, Object>
                    {
                        {"caption", "Чтобы предложить Вам самые оптимальные цены укажите город Вашего проживания." },
                    }));

                    section.Add(App.NewCell(1, Tools.DicValueString(gDic, "countryid"),
                        new Dictionary<String, Object>
                        {
                             {"caption", "Страна"},
                             {"right", Tools.DicValueString(gDic, "country") },
                             {"nextimage", "empty" },
                             { "splitter", true },
                        }));

                    // The region cell is tappable and opens OnRegionSelect. That picker refuses to
                    // open while countryid is empty.
                    section.Add(App.NewCell(1, Tools.DicValueString(gDic, "regionid"),
                        new Dictionary<String, Object>
                        {
                             {"caption", "Регион"},
                             {"right", Tools.DicValueString(gDic, "region") },
                             { "splitter", true },
                        }, true, true, OnRegionSelect, null));

                    section.Add(App.NewCell(1, Tools.DicValueString(gDic, "cityid"),
                        new Dictionary<String, Object>
                        {
                             {"caption", "Город"},
                             {"right", Tools.DicValueString(gDic, "city") },
                             { "splitter", true },
                        },
                        true, true, OnCitySelect, null));
                }
                else
                {
                    section = new TableSection();
                    section.Add(Tools.HeaderCell("Домашний регион"));
                    section.Add(App.NewCell(1, "text", new Dictionary<String, Object>
                    {
                        {"caption", "Для подтверждения смены региона укажите код, который должен прийти вам на телефон." },
                    }));
                    section.Add(App.NewCell(1, Tools.DicValueString(gDic, "countryid"),
                        new Dictionary<String, Object>
                        {
                             {"caption", "Страна"},
                             {"right", Tools.DicValueString(gDic, "country") },
                             { "splitter", true },
                        }));
                    section.Add(App.NewCell(1, Tools.DicValueString(gDic, "regionid"),
                        new Dictionary<String, Object>
                        {
                             {"caption", "Регион"},
                             {"right", Tools.DicValueString(gDic, "region") },
                             { "splitter", true },
                        }));
                    section.Add(App.NewCell(1, Tools.DicValueString(gDic, "cityid"),
                        new Dictionary<String, Object>
                        {
                             {"caption", "Город"},
                             {"right", Tools.DicValueString(gDic, "city") },
                             { "splitter", true },
                        }));
                    section.Add(Tools.EditCell(1, "smscode",
                        new Dictionary<String, Object>
                        {
                            {"prefix", "Код из SMS" },
                            {"keyboard", "number" },
                            {"splitter", true },
                            {"textcolor", Tools.ColorRight }
                        },
                        null, OnChange));
                }
            }

            // Clears and refills the table, so each redraw replaces the previous step's cells
            // instead of adding to them.
            profilG.Root.Clear();
            profilG.Root.Add(section);
        }

        /// <summary>
        /// Adds a fixed list of five price levels with their conditions and highlights the one
        /// equal to gDic["pricelevel"]. For example, "VIP" gets ColorActive and the rest get
        /// ColorCell. The cells have no tap handler, so this screen is display-only. It appends a
        /// section without clearing the table first.
        /// </summary>
        private void RefreshPriceLevel()
        {
            TableSection section = new TableSection();
            section.Add(Tools.HeaderCell("Уровень цен"));
            foreach (Dictionary<String, Object> dct in new List<Dictionary<String, Object>>
            {
                new Dictionary<String, Object>{{"pricelevel", "Розница"}, {"pricedescript", "Оформление заказа в офисе"} },
                new Dictionary<String, Object>{{"pricelevel", "Интернет"}, {"pricedescript", "Оформление заказа на сайте"} },
                new Dictionary<String, Object>{{"pricelevel", "VIP"}, {"pricedescript", "от 50 тыс. руб."} },
                new Dictionary<String, Object>{{"pricelevel", "Опт"}, {"pricedescript", "от 100 тыс. руб."} },
                new Dictionary<String, Object>{{"pricelevel", "Крупный Опт"}, {"pricedescript", "от 200 тыс. руб."} },
            })
            {
                String clr = Tools.ColorCell;
                if (Tools.DicValueString(gDic, "pricelevel") == Tools.DicValueString(dct, "pricelevel")) clr = Tools.ColorActive;
                section.Add(App.NewCell(1, Tools.DicValueString(dct, "pricelevel"),
                        new Dictionary<String, Object>
                        {
                             {"caption", Tools.DicValueString(dct, "pricelevel") },
                             {"detail", Tools.DicValueString(dct, "pricedescript") },
                             {"backgroundcolor", clr },
                        }));

            }

            profilG.Root.Add(section);
        }

        /// <summary>
        /// Adds one cell per news row, keyed by its UriLite. A cell is tappable only when UriLite
        /// is non-empty, so items without a link cannot open OnNewsClick.
        /// </summary>
        private void AddNews(TableSection s, List<Dictionary<String, Object>> ds)
        {
            foreach (Dictionary<String, Object> dct in ds)
            {
                s.Add(App.NewCell(1, Tools.DicValueString(dct, "UriLite"),
                        new Dictionary<String, Object>
                        {
                            {"caption", Tools.DicValueString(dct, "Title") },
                            {"detail", Tools.DicValueString(dct, "AddedDate") },
                            {"image", "news.png" },
                            {"splitter", true },
                        },
                        Tools.DicValueString(dct, "UriLite") != "", true, OnNewsClick));
            }
        }
        /// <summary>
        /// The cell key is the news link. It is passed through Tools.CorrectUrl and opened in a Web
        /// page pushed onto the navigation stack, not modally.
        /// </summary>
        private void OnNewsClick(Object sender, EventArgs e)
        {
            String key = Tools.CellKey(sender);
            Web Wform = new Web();
            Wform.Prepare(1, "Новости", Tools.CorrectUrl(key, false), null, PlatformApp.ScreenShot());
            Navigation.PushAsync(Wform);
        }

        /// <summary>
        /// Creates two header sections, office news at index 0 and company news at index 1, then
        /// fires both requests without waiting between them. When the office list is missing or
        /// empty, section 0 is removed, which moves the company section to index 0. The second
        /// callback checks Root.Count for that case, e.g. after a removal Count is 1, so it fills
        /// Root[0]. Only the second callback hides the waiting indicator.
        /// </summary>
        private void RefreshNews()
        {
            if (profilG.Root.Count > 0) return; // Дополнительные вызовы при старте
            profilG.Root.Add(new TableSection());
            profilG.Root[0].Add(Tools.HeaderCell("Новости офиса " + App.OfficeNameFromId(Tools.DicValueString(App.UserDic, "OfficeId"))));

            profilG.Root.Add(new TableSection());
            profilG.Root[1].Add(Tools.HeaderCell("Новости компании Detalon"));

            // The office news URL is built from the DomainId and OfficeId of App.UserDic. The
            // company URL below drops the OfficeId part.
            String url2 = Tools.urlroot2 + "Document/" + Tools.DicValueString(App.UserDic, "DomainId") + "/" + Tools.DicValueString(App.UserDic, "OfficeId");

            Tools.Waiting(this, true);
            
            Utils.GetUrlContent(url2, st3 =>
            {
                Dictionary<String, Object> dci = Utils.DictFromString(st3, "", "");
                if (Tools.DicValueString(dci, "Items") != "")
                {
                    List<Dictionary<String, Object>> dsc = Utils.DatasetFromString(Tools.DicValueString(dci, "Items"), "AddedDate", "");
                    if (dsc.Count == 0)
                    {
                        profilG.Root.Remove(profilG.Root[0]);
                        return;
                    }
                    AddNews(profilG.Root[0], dsc);
                }
                else profilG.Root.Remove(profilG.Root[0]);
            }, Error, App.Maintoken);

            url2 = Tools.urlroot2 + "Document/" + Tools.DicValueString(App.UserDic, "DomainId");

            Utils.GetUrlContent(url2, st3 =>
            {
                Tools.Waiting(this, false);
                Dictionary<String, Object> dci = Utils.DictFromString(st3, "", "");
                if (Tools.DicValueString(dci, "Items") != "")
                {
                    List<Dictionary<String, Object>> dsc = Utils.DatasetFromString(Tools.DicValueString(dci, "Items"), "AddedDate", "");
                    TableSection ss = profilG.Root[0];
                    if (profilG.Root.Count > 1) ss = profilG.Root[1];
                    AddNews(ss, dsc);
                }
            }, Error, App.Maintoken);
        }

        /// <summary>
        /// Re-enables the page, which OpenMap disables, and refreshes colours and the status bar.
        /// The mode-specific work runs in a single-shot 200 ms timer, which also re-enables main
        /// after sub-pages disabled it. Returning from a modal page runs this again, which is how
        /// picker results reach the table.
        /// </summary>
        protected override void OnAppearing()
        {
            IsEnabled = true;

            App.UpdateColorScheme();

            PlatformApp.StatusBarStyle(App.ColorStatusBar);


            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                main.IsEnabled = true;
                Tools.ToLogString("ProfileAppear" + gflag.ToString());

                if (gflag == 1)
                {
                    App.PrepareTab(this, main, "profil", back, profilG);
                    App.UpdateColor(main, "cap_back.png", "cap_exit.png");

                    // The profile is refetched only while gUpdateProfil is set; OnProfileOk clears
                    // it. Set by Resize in mode 1 and by OnRegisterClick in mode 6.
                    if (App.gUpdateProfil)
                    {
                        Tools.Waiting(this, true);
                        Utils.GetUrlContent(Tools.urlroot2 + "Profile/User/" + PlatformApp.GetVersion() + "/",
                                    OnProfileOk, Error, App.Maintoken);
                    }
                }
                if (gflag == 2)
                {
                    Tools.Waiting(this, true);
                    Utils.GetUrlContent(Tools.urlroot2 + "Profile/Manager/" + Tools.DicValueString(App.UserDic, "OfficeId"),
                                   OnManagerOk, Error, App.Maintoken);
                }
                // The office card is reloaded only on a first show. Coming back from the map does
                // not refetch unless OnMapChange set starting again.
                if (gflag == 3 && starting)
                {
                    Tools.Waiting(this, true);
                    Utils.GetUrlContent(Tools.urlroot2 + "Office/" + Tools.DicValueString(gDic, "OfficeId"),
                        OnOfficeOk, Error, App.Maintoken);
                }
                if (gflag == 4)
                {
                    Tools.Waiting(this, true);
                    Utils.GetUrlContent(Tools.urlroot2 + "Car/Fields/" + Tools.DicValueString(gDic, "CarId"),
                        OnCarOk, Error, App.Maintoken);
                }
                if (gflag == 5)
                {
                    // Draws the empty registration form first. The first call builds all sections,
                    // and later chain steps only rebuild the office section.
                    RefreshRegister();
                    if (App.CountryList == null)
                    {
                        // The country list is loaded once into the static App.CountryList, and
                        // every later page reuses it. After the first load, the location lookup
                        // runs whatever the starting flag is.
                        Utils.GetUrlContent(Tools.urlroot2 + "Registration/Countries",
                        st =>
                        {
                            App.CountryList = Utils.DatasetFromString(st, "", "");
                            CurrentLocation(true);
                        }, Error);
                    }
                    else
                    {
                        CurrentLocation(starting);
                    }
                }
                if (gflag == 6)
                {
                    // Tel and Region edits need the country list before drawing. For Region with a
                    // known country name, the country→region→city chain fills the names and then
                    // redraws. Email edits and Tel edits with the list already loaded draw
                    // straight away.
                    if (Tools.DicValueString(gDic, "regim") == "Tel" || Tools.DicValueString(gDic, "regim") == "Region")
                    {
                        if (App.CountryList == null)
                        {
                            Utils.GetUrlContent(Tools.urlroot2 + "Registration/Countries",
                            st =>
                            {
                                App.CountryList = Utils.DatasetFromString(st, "", "");
                                if (Tools.DicValueString(gDic, "regim") == "Tel") RefreshOwn();
                                if (Tools.DicValueString(gDic, "regim") == "Region") CountryOk(null);
                            }, Error);
                        }
                        else
                        {
                            if (Tools.DicValueString(gDic, "regim") == "Region" &&
                                Tools.DicValueString(gDic, "country") != "") CountryOk(null);
                            else RefreshOwn();
                        }
                    }
                    else RefreshOwn();
                }
                if (gflag == 7) RefreshPriceLevel();
                if (gflag == 8) RefreshNews();
                if (gflag == 1 || gflag == 2 || gflag == 3) App.TopMenuInit(main, this, caption, true);
                // Cleared after the mode work, so the next appearance counts as a return to the
                // page.
                starting = false;

                // The swipe hint is shown at most once, since the "SWIPEHELP" flag is saved before
                // it is shown. It is not shown on the registration form or on the mode 1 page
                // under menu scheme 2.
                if (gflag != 5 && !(App.gMenuScheme == 2 && gflag == 1)  && !Tools.HelpCheck("SWIPEHELP"))
                {
                    Tools.HelpCheckSave("SWIPEHELP");
                    App.HelpSwipe(this);
                }
                          
             // Returning false stops the timer after this single run.
             return false;
            });
        }

        /// <summary>
        /// Checks the required fields in a fixed order and reports only the first empty one. For
        /// example, with tel set but email empty the user sees only the missing-email message. It
        /// then posts the registration JSON. On success it shows a popup and closes the modal page;
        /// on failure it offers to open the website.
        /// </summary>
        private void RegisterFinish()
        {
            String er = "";

            if (Tools.DicValueString(gDic, "tel") == "") er = "Вы не указали телефон";
            if (er == "" && Tools.DicValueString(gDic, "email") == "") er = "Вы не указали адрес электронной почты";
            if (er == "" && Tools.DicValueString(gDic, "name1") == "") er = "Вы не указали фамилию";
            if (er == "" && Tools.DicValueString(gDic, "name2") == "") er = "Вы не указали имя";
            if (er == "" && Tools.DicValueString(gDic, "name3") == "") er = "Вы не указали отчество";
            if (er == "" && Tools.DicValueString(gDic, "countryid") == "") er = "Вы не указали страну";
            if (er == "" && Tools.DicValueString(gDic, "regionid") == "") er = "Вы не указали регион";
            if (er == "" && Tools.DicValueString(gDic, "cityid") == "") er = "Вы не указали город";
            if (er == "" && Tools.DicValueString(gDic, "officeid") == "") er = "Вы не указали офис";

            if (er != "")
            {
                Error(er);
                return;
            }

            Dictionary<String, Object> dj = new Dictionary<String, Object>();

            // The email address is sent both as the login and as the contact email. name1 is the
            // last name, name2 the first name and name3 the patronymic, matching the field
            // prefixes on the form.
            dj["Login"] = gDic["email"];
            dj["FirstName"] = gDic["name2"];
            dj["LastName"] = gDic["name1"];
            dj["FamilyName"] = gDic["name3"];
            dj["MobilePhone"] = gDic["tel"];
            dj["CountryId"] = gDic["countryid"];
            dj["RegionId"] = gDic["regionid"];
            dj["OfficeId"] = gDic["officeid"];
            dj["CityId"] = gDic["cityid"];
            dj["CityName"] = gDic["city"];
            dj["Email"] = gDic["email"];

            var url2 = Tools.urlroot2 + "Registration/Create";
            
            String json = Utils.JsonFromObject(dj, false);
            regcontent = json;
            Tools.Waiting(this, true);
            Utils.PostUrlContent(url2, st2 =>
            {
                Tools.Waiting(this, false);
                PlatformApp.HideKeyboard();
                Tools.ToEvent("RegOk", null);
                // Records the time of a successful registration in App.gRegisteredTime.
                App.gRegisteredTime = DateTime.Now;
                Tools.PopupMessage(main, "Настройка профиля", "Настройка учетной записи прошла успешно. На ваш телефон отправлено SMS с именем пользователя и паролем для доступа к сайту. Также отправлено сообщение с кодом авторизации.", "pop_thankyou.png", (st1) =>
                {
                    Navigation.PopModalAsync();
                });
            }, async st3 =>
            {
                Tools.Waiting(this, false);
                // Logs the server message together with the request body kept in regcontent.
                Tools.ToEvent("RegError", new Dictionary<string, string> { { "message", st3 }, { "content", regcontent } });
                Tools.ToLogString("RegError " + st3);
                if (await DisplayAlert("Ошибка", App.Message(st3), "Перейти на сайт", "Не сейчас"))
                {
                    PlatformApp.OpenUrl("https://www.detalon.example");
                }
            }, json, App.Maintoken);
        }

        /// <summary>
        /// Finishes the mode 6 edit for the current regim. Email is one POST, after which the page
        /// closes. Tel and Region take two taps: the first sends the new value and moves to the
        /// code step, the second sends the SMS code. Each step checks its input first and returns
        /// before any request when the check fails.
        /// </summary>
        private void OwnFinish()
        {
            if (Tools.DicValueString(gDic, "regim") == "Email")
            {
                if (!Utils.TestEmail(Tools.DicValueString(gDic, "email")))
                {
                    App.MessageDialog(this, "Изменение EMail", "Вы указали некорректый адрес электронной почты");
                    return;
                }
                Dictionary<String, Object> dj = new Dictionary<String, Object>();
                dj.Add("Email", Tools.DicValueString(gDic, "email"));
                String url2 = Tools.urlroot2 + "Profile/Contact";
                String json = Utils.JsonFromObject(dj, false);
                Tools.Waiting(this, true);
                Utils.PostUrlContent(url2, async st =>
                {
                    Tools.Waiting(this, false);
                    await DisplayAlert("Изменение EMail", "На почту " + Tools.DicValueString(gDic, "email") + " отправлено письмо для подтверждения.", "ОК");

                    await Navigation.PopModalAsync();
                }, Error, json, App.Maintoken);
            }

            if (Tools.DicValueString(gDic, "regim") == "Tel")
            {
                if (Tools.DicValueString(gDic, "waitcode") == "")
                {
                    // Checks the number against the country's phone length from CorrectRegion(1).
                    // The message asks for the number without the country code, because the code
                    // is shown as a separate prefix.
                    if (!Utils.TestPhone(Tools.DicValueString(gDic, "tel"), Tools.ToInt(Tools.DicValueString(gDic, "phonelength"))))
                    {
                        App.MessageDialog(this, "Изменение телефона", "Вы указали некорректый номер телефона. Телефон должен указываться без кода страны!");
                        return;
                    }
                    Dictionary<String, Object> dj = new Dictionary<String, Object>();
                    dj.Add("PhoneNumber", Tools.DicValueString(gDic, "tel"));
                    // The country id is sent as an integer, so the JSON holds a number instead of
                    // a string.
                    dj.Add("CountryId", Tools.ToInt(Tools.DicValueString(gDic, "countryid")));
                    String url2 = Tools.urlroot2 + "Profile/Contact";
                    String json = Utils.JsonFromObject(dj, false);
                    Tools.Waiting(this, true);
                    Utils.PostUrlContent(url2, st =>
                    {
                        Tools.Waiting(this, false);
                        // Switches to the code step. RefreshOwn redraws with read-only values and
                        // the code field, and the button label becomes "Confirm".
                        gDic["waitcode"] = "true";
                        RefreshOwn();
                        ((Label)main2.Children[1]).Text = "Подтвердить";
                    }, Error, json, App.Maintoken);
                }
                else
                {
                    if (Tools.DicValueString(gDic, "smscode") == "")
                    {
                        App.MessageDialog(this, "Изменение телефона", "Вы не указали код для подтверждения.");
                        return;
                    }
                    String url2 = Tools.urlroot2 + "/Profile/Validate/Phone";
                    String json = Utils.JsonFromObject(new Dictionary<String, Object>
                    {
                        { "Code", Tools.DicValueString(gDic, "smscode")}
                    }, false);
                    Tools.Waiting(this, true);
                    Utils.PutUrlContent(url2, st =>
                    {
                        Tools.Waiting(this, false);
                        Dictionary<String, Object> dc = Utils.DictFromString(st, "", "");
                        // A non-empty Message in the response is treated as a rejected code. The
                        // dialog shows it and the page stays open for another try.
                        if (Tools.DicValueString(dc, "Message") != "")
                        {
                            App.MessageDialog(this, "Изменение телефона", Tools.DicValueString(dc, "Message"));
                            return;
                        }
                        App.MessageDialog(this, "Изменение телефона", "Мобильный телефон изменен");
                        Navigation.PopModalAsync();
                    }, Error, json, App.Maintoken);
                }
            }

            if (Tools.DicValueString(gDic, "regim") == "Region")
            {
                if (Tools.DicValueString(gDic, "waitcode") == "")
                {
                    // A city must be chosen. The city and region ids are sent as integers together
                    // with the city name.
                    if (Tools.DicValueString(gDic, "cityid") == "")
                    {
                        App.MessageDialog(this, "Изменение региона", "Город не указан");
                        return;
                    }
                    var json = Utils.JsonFromObject(new Dictionary<String, Object>
                    {
                        {"CityName", Tools.DicValueString(gDic, "city") },
                        {"CityId", Tools.ToInt(Tools.DicValueString(gDic, "cityid")) },
                        {"RegionId", Tools.ToInt(Tools.DicValueString(gDic, "regionid")) }
                    }, false);
                    var url2 = Tools.urlroot2+ "Profile/City";
                    Tools.Waiting(this, true);
                    Utils.PostUrlContent(url2, st =>
                    {
                        Tools.Waiting(this, false);
                        gDic["waitcode"] = "true";
                        RefreshOwn();
                        ((Label)main2.Children[1]).Text = "Подтвердить";
                    }, Error, json, App.Maintoken);
                    // Returns so the same tap does not go on to the code check below, which would
                    // report an empty code.
                    return;
                }
                if (Tools.DicValueString(gDic, "smscode") == "")
                {
                    App.MessageDialog(this, "Изменение региона", "Вы не указали код для подтверждения.");
                    return;
                }
                String url3 = Tools.urlroot2 + "/Profile/Validate/City";
                String json1 = Utils.JsonFromObject(new Dictionary<String, Object>
                {
                    { "Code", Tools.DicValueString(gDic, "smscode")}
                }, false);
                Tools.Waiting(this, true);
                // Unlike the phone step, this success callback does not inspect the response body:
                // any success reply shows the confirmation and closes the page.
                Utils.PutUrlContent(url3, st =>
                {
                    Tools.Waiting(this, false);
                    App.MessageDialog(this, "Изменение региона", "Домашний регион изменен. Изменения войдут в силу через минут.");
                    Navigation.PopModalAsync();
                }, Error, json1, App.Maintoken);
            }
        }

        /// <summary>
        /// Handler for the bottom button that Resize creates. Only modes 5 and 6 show that button.
        /// </summary>
        private void OnRegisterClick(Object sender, EventArgs e)
        {
            // Регистрация
            if (gflag == 5) RegisterFinish();
            // Изменение данных
            if (gflag == 6)
            {
                // Sets the shared App flag first, so the mode 1 account page refetches the profile
                // when it appears again after this edit.
                App.gUpdateProfil = true;

                OwnFinish();
            }
        }

        /// <summary>
        /// Copies an edited entry into gDic under the cell key. For tel, the text is filtered
        /// through Utils.JustSignes with a digit set and stored, and the entry is then rewritten
        /// with Tools.PhoneMask of the stored value, so gDic holds the bare number and the screen
        /// shows the masked form.
        /// </summary>
        private void OnChange(Object sender, EventArgs e)
        {
            String ky = Tools.CellKey(sender);
            if (ky == "tel")
            {
                gDic[ky] = Utils.JustSignes(((REntry)sender).Text, "01234567890");
                ((REntry)sender).Text = Tools.PhoneMask(Tools.DicValueString(gDic, ky), false);
            }
            else gDic[ky] = ((REntry)sender).Text;
        }

        /// <summary>
        /// Callback from the map with the chosen office id. In mode 3 it posts the change. If
        /// App.Message turns the reply into non-empty text, that text is shown and the office
        /// currently set on the server is read back. Both paths set starting and call OnAppearing
        /// to reload the office card. In the registration form it looks the id up in OfficeList,
        /// stores id and name, and redraws the office section.
        /// </summary>
        private void OnMapChange(String st)
        {
            if (gflag == 3)
            {
                String url = Tools.urlroot2 + "Profile/Office";
                var json = Utils.JsonFromObject(new Dictionary<String, Object>
                {
                    {"OfficeId", st }
                }, false);

                Utils.PostUrlContent(url, st2 =>
                {
                    st2 = App.Message(st2);
                    if (st2 != "")
                    {
                        App.MessageDialog(this, "Смена офиса", st2);
                        url = Tools.urlroot2 + "Profile/Office";
                        Utils.GetUrlContent(url, st3 =>
                        {
                            Dictionary<String, Object> dci = Utils.DictFromString(st3, "", "");
                            gDic["OfficeId"] = Tools.DicValueString(dci, "SelectedOfficeId");
                            // Clears the cached App.DeliveryList after the office change.
                            App.DeliveryList = null;
                            starting = true;
                            OnAppearing();
                        }, Error, App.Maintoken);
                    }
                    else
                    {
                        gDic["OfficeId"] = st;
                        App.MessageDialog(this, "Смена офиса", "Через пару минут активным станет выбранный вами офис.");
                        starting = true;
                        OnAppearing();
                    }
                }, Error, json, App.Maintoken);

                return;
            }
            // Outside mode 3 the map only opens after OfficeList is loaded, so the list is
            // populated here. An id not found in it changes nothing.
            foreach (Dictionary<String, Object> dct in OfficeList)
            {
                if (Tools.DicValueString(dct, "Id") == st)
                {
                    gDic["officeid"] = st;
                    gDic["officecaption"] = Tools.DicValueString(dct, "OfficeName");
                    RefreshRegister();
                    return;
                }
            }            
        }

        /// <summary>
        /// Asks for map permission first. If granted, the page is disabled until OnAppearing
        /// re-enables it, and a Map page opens with a description of OfficeList's field names. When
        /// an office is already chosen, its coordinates are passed so the map opens on it. With
        /// view set to true the map is read-only.
        /// </summary>
        private void OpenMap(Boolean view)
        {
            PlatformApp.MapPermission(result =>
            {
                if (result)
                {
                    IsEnabled = false;

                    Map Rform = new Map();
                    Dictionary<String, Object> gs = new Dictionary<String, Object>();
                    gs["KeyField"] = "Id";
                    gs["ListField"] = "OfficeName";
                    gs["Latitude"] = "Latitude";
                    gs["Longitude"] = "Longitude";
                    gs["Address"] = "Address";
                    gs["Data"] = OfficeList;
                    gs["Type"] = "tp"; // Тип офиса
                    if (Tools.DicValueString(gDic, "officeid") != "")
                    {
                        foreach (Dictionary<String, Object> dsc in OfficeList)
                        {
                            if (Tools.DicValueString(dsc, "Id") == Tools.DicValueString(gDic, "officeid"))
                            {
                                gs["LatitudeOpen"] = Tools.DicValueString(dsc, "Latitude");
                                gs["LongitudeOpen"] = Tools.DicValueString(dsc, "Longitude");
                                break;
                            }
                        }
                    }
                    if (view) gs["readonly"] = "true";
                    Rform.Prepare(2, "Офис", gs, OnMapChange, PlatformApp.ScreenShot());
                    Navigation.PushModalAsync(Rform);
                }
                else
                {
                    Tools.CurrentPage().DisplayAlert("Карта", "Не удалось получить разрешение на все права для показа карты. Проверьте разрешения в программе Настройка!", "OK");
                }
            });
        }

        /// <summary>
        /// Turns the office list response into rows. The Items value is re-serialised to JSON and
        /// parsed back with Utils.DatasetFromString. A Message is reported through Error, but
        /// loading continues. All rows are tagged type "1", and the map opens read-only in mode 3
        /// and editable otherwise.
        /// </summary>
        private void OnOfficeListOk(String st)
        {
            Tools.Waiting(this, false);
            Dictionary<String, Object> dci = Utils.DictFromString(st, "", "");

            if (Tools.DicValueString(dci, "Message") != "") Error(Tools.DicValueString(dci, "Message"));

            if (Tools.DicValue(dci, "Items") != null)
            {
                OfficeList = Utils.DatasetFromString(Utils.JsonFromObject(Tools.DicValue(dci, "Items"), true), "", "");
            }
            if (OfficeList != null)
            {
                foreach (Dictionary<String, Object> dsc in OfficeList)
                {
                    dsc["tp"] = "1";
                }
                OpenMap(gflag == 3);
            }
        }

        /// <summary>
        /// Office cell on the registration form. The list is fetched once with an empty token,
        /// since the user has no login yet. Later taps reuse it and reset every row's type to "1"
        /// before opening the editable map.
        /// </summary>
        public void OnOfficeClick(Object sender, EventArgs e)
        {
            if (OfficeList == null)
            {
                Tools.Waiting(this, true);
                Utils.GetUrlContent(Tools.urlroot2 + "Office",
                    OnOfficeListOk, Error, "");
                return;
            }
            foreach(Dictionary<String, Object> dsc in OfficeList)
            {
                dsc["tp"] = "1";
            }
            OpenMap(false);
        }

        /// <summary>
        /// Picking a country clears region and city, and picking a region clears city, so no stale
        /// child id survives a parent change. None of these callbacks redraw anything; OnAppearing
        /// rebuilds the table when this page shows again after the picker closes.
        /// </summary>
        private void CountrySelectOk(String key, String nm)
        {
            gDic["countryid"] = key;
            gDic["country"] = nm;
            gDic["regionid"] = "";
            gDic["region"] = "";
            gDic["cityid"] = "";
            gDic["city"] = "";
        }

        private void RegionSelectOk(String key, String nm)
        {
            gDic["regionid"] = key;
            gDic["region"] = nm;
            gDic["cityid"] = "";
            gDic["city"] = "";
        }

        private void CitySelectOk(String key, String nm)
        {
            gDic["cityid"] = key;
            gDic["city"] = nm;
        }

        /// <summary>
        /// Opens the address picker in country mode (3) and reports the choice to CountrySelectOk.
        /// </summary>
        public void OnCountrySelect(Object sender, EventArgs e)
        {
            AddressSelect Aform = new AddressSelect();
            Dictionary<String, Object> di = new Dictionary<String, Object>() { { "caption", "Выбор страны" } };

            Aform.Prepare(3, di, CountrySelectOk, PlatformApp.ScreenShot());
            Navigation.PushModalAsync(Aform);
        }

        /// <summary>
        /// The region picker (mode 4) needs the country id. With no country chosen it reports an
        /// error and does not open.
        /// </summary>
        public void OnRegionSelect(Object sender, EventArgs e)
        {
            AddressSelect Aform = new AddressSelect();
            Dictionary<String, Object> di = new Dictionary<String, Object>
            {
                {"caption", "Выбор региона" },
                {"countryid",  Tools.DicValueString(gDic, "countryid") }
            };

            if (Tools.DicValueString(di, "countryid") == "")
            {
                Error("Вы не выбрали страну");
                return;
            }

            Aform.Prepare(4, di, RegionSelectOk, PlatformApp.ScreenShot());
            Navigation.PushModalAsync(Aform);
        }

        /// <summary>
        /// The city picker (mode 5) needs the region id and reports an error when it is missing.
        /// </summary>
        public void OnCitySelect(Object sender, EventArgs e)
        {
            AddressSelect Aform = new AddressSelect();
            Dictionary<String, Object> di = new Dictionary<String, Object>
            {
                {"caption", "Выбор города" },
                {"regionid",  Tools.DicValueString(gDic, "regionid") }
            };

            if (Tools.DicValueString(di, "regionid") == "")
            {
                Error("Вы не выбрали регион");
                return;
            }

            Aform.Prepare(5, di, CitySelectOk, PlatformApp.ScreenShot());
            Navigation.PushModalAsync(Aform);
        }

        /// <summary>
        /// The first call, with an empty table, builds every section of the registration form.
        /// Later calls rebuild only the office section, so the text entries above keep their
        /// content and are not recreated while the user is typing.
        /// </summary>
        private void RefreshRegister()
        {
            TableSection section;
            if (profilG.Root.Count == 0)
            {
                section = new TableSection();
                // On Android an empty spacer cell comes before the header card.
                if (Tools.isAndroid) section.Add(Tools.EmptyCell(1));

                section.Add(App.NewCell(3, "Register",
                    new Dictionary<String, Object>
                    {
                             {"caption", "Анкета пользователя в системе Detalon"},
                             {"image", "cle_register.png"},
                    }, false, false));
                profilG.Root.Add(section);

                // With parentflag "pass" the phone/email section is left out, so the later section
                // indexes shift down by one.
                if (Tools.DicValueString(gDic, "parentflag") != "pass")
                {
                    section = new TableSection();
                    section.Add(Tools.HeaderCell("Ваш телефон и EMail"));
                    section.Add(App.NewCell(1, "descr1", new Dictionary<String, Object>
                    {
                        {"caption", "На указанный телефоны мы вышлем логин и пароль для входа в мобильное приложение и на сайт. А по Email мы будем Вас оповещать об изменении состояния Вашего заказа." },
                    }));
                    section.Add(Tools.EditCell(1, "tel",
                        new Dictionary<String, Object>
                        {
                            {"value", Tools.PhoneMask(Tools.DicValueString(gDic, "tel"), false)}, {"prefix", "Мобильный телефон  +7"}, {"keyboard", "phone"},
                            {"placeholder", "(999)999-99-99"},
                            {"textcolor", Tools.ColorRight },
                            {"splitter", true },
                        }, null, OnChange));
                    section.Add(Tools.EditCell(1, "email",
                        new Dictionary<String, Object>
                        {
                            {"value", Tools.DicValueString(gDic, "email")}, {"prefix", "Адрес электронной почты"}, {"placeholder", "name@mail.ru"},
                            {"keyboard", "email"},
                            {"textcolor", Tools.ColorRight }
                        }, null, OnChange));
                    profilG.Root.Add(section);
                }


                section = new TableSection();
                section.Add(Tools.HeaderCell("Ваше ФИО"));
                section.Add(App.NewCell(1, "descr2", new Dictionary<String, Object>
                {
                    {"caption", "Эти данные необходимы для Вашей идентификации в случае возврата товара." },
                }));
                section.Add(Tools.EditCell(1, "name1",
                            new Dictionary<String, Object>
                            {
                                {"value", Tools.DicValueString(gDic, "name1")}, {"prefix", "Фамилия"}, {"placeholder", "Иванов"},
                                {"textcolor", Tools.ColorRight },
                                {"splitter", true }
                            }, null, OnChange));
                section.Add(Tools.EditCell(1, "name2",
                            new Dictionary<String, Object>
                            {
                                {"value", Tools.DicValueString(gDic, "name2")}, {"prefix", "Имя"}, {"placeholder", "Иван"},
                                {"textcolor", Tools.ColorRight },
                                {"splitter", true }
                            }, null, OnChange));
                section.Add(Tools.EditCell(1, "name3",
                            new Dictionary<String, Object>
                            {
                                {"value", Tools.DicValueString(gDic, "name3")}, {"prefix", "Отчество"}, {"placeholder", "Иванович"},
                                {"textcolor", Tools.ColorRight }
                            }, null, OnChange));
                profilG.Root.Add(section);

                section = new TableSection();
                section.Add(Tools.HeaderCell("Ваш офис обслуживания"));
                section.Add(App.NewCell(1, "descr3", new Dictionary<String, Object>
                {
                    {"caption", "Чтобы предложить Вам самые оптимальные цены укажите город Вашего проживания и ближайший к Вам офис." },
                }));

                section.Add(App.NewCell(1, Tools.DicValueString(gDic, "countryid"),
                        new Dictionary<String, Object>
                        {
                             {"caption", "Страна"},
                             {"right", Tools.DicValueString(gDic, "country") },
                             {"splitter", true },
                        }, true, false, OnCountrySelect, null));

                section.Add(App.NewCell(1, Tools.DicValueString(gDic, "regionid"),
                    new Dictionary<String, Object>
                    {
                             {"caption", "Регион"},
                             {"right", Tools.DicValueString(gDic, "region") },
                             {"splitter", true },
                    }, true, false, OnRegionSelect, null));

                section.Add(App.NewCell(1, Tools.DicValueString(gDic, "cityid"),
                    new Dictionary<String, Object>
                    {
                             {"caption", "Город"},
                             {"right", Tools.DicValueString(gDic, "city") },
                             {"splitter", true },
                    }, true, false, OnCitySelect, null));

                section.Add(App.NewCell(1, "office", new
                    Dictionary<String, Object>
                    {
                        {"caption", "Офис" },
                        {"right", Tools.DicValueString(gDic, "officecaption") },
                    }, true, true, OnOfficeClick));
                profilG.Root.Add(section);
                return;
            }
            // Finds the office section: header 0, phone/email 1, names 2, office 3. When "pass"
            // left out the phone/email section, the office section sits at index 2.
            int p = 3;
            if (Tools.DicValueString(gDic, "parentflag") == "pass") p = 2;
            profilG.Root[p].Clear();
            profilG.Root[p].Add(Tools.HeaderCell("Ваш офис обслуживания"));
            profilG.Root[p].Add(App.NewCell(1, "descr3", new Dictionary<String, Object>
            {
                {"caption", "Чтобы предложить Вам самые оптимальные цены укажите город Вашего проживания и ближайший к Вам офис." },
            }));

            profilG.Root[p].Add(App.NewCell(1, Tools.DicValueString(gDic, "countryid"),
                    new Dictionary<String, Object>
                    {
                             {"caption", "Страна"},
                             {"right", Tools.DicValueString(gDic, "country") },
                            {"splitter", true },
                    }, true, false, OnCountrySelect, null));

            profilG.Root[p].Add(App.NewCell(1, Tools.DicValueString(gDic, "regionid"),
                new Dictionary<String, Object>
                {
                             {"caption", "Регион"},
                             {"right", Tools.DicValueString(gDic, "region") },
                            {"splitter", true },
                }, true, false, OnRegionSelect, null));

            profilG.Root[p].Add(App.NewCell(1, Tools.DicValueString(gDic, "cityid"),
                new Dictionary<String, Object>
                {
                             {"caption", "Город"},
                             {"right", Tools.DicValueString(gDic, "city") },
                            {"splitter", true },
                }, true, false, OnCitySelect, null));

            profilG.Root[p].Add(App.NewCell(1, "office", new
                Dictionary<String, Object>
                {
                        {"caption", "Офис" },
                        {"right", Tools.DicValueString(gDic, "officecaption") },
                }, true, true, OnOfficeClick));
        }

        /// <summary>
        /// Builds the vehicle card from the title and image in gDic, then lists the Items from the
        /// response. Utils.DatasetFromKeyString turns them into rows with id and name. Each row
        /// shows the id as the caption and the name on the right, and the name can be copied.
        /// </summary>
        private void OnCarOk(String st)
        {
            Tools.Waiting(this, false);
            List<Dictionary<String, Object>> ds = Utils.DatasetFromKeyString(
                Utils.JsonFromObject(Utils.DictFromString(st, "", "")["Items"], true));

            profilG.Root.Clear();

            var section = new TableSection();
            if (Tools.isAndroid) section.Add(Tools.EmptyCell(1));

            section.Add(App.NewCell(3, "Car",
                new Dictionary<String, Object>
                {
                             {"caption", Tools.DicValueString(gDic, "Title")},
                             {"image", Tools.CorrectUrl(Tools.DicValueString(gDic, "ImageLargeUri"), true)},
                }, false, false));
            profilG.Root.Add(section);

            section = new TableSection();
            section.Add(Tools.HeaderCell("Характеристики"));
            foreach (Dictionary<String, Object> dct in ds)
            {
                section.Add(App.NewCell(1, "nm",
                    new Dictionary<String, Object>
                    {
                             {"caption", Tools.DicValueString(dct, "id")},
                             {"right", Tools.DicValueString(dct, "name")},
                             {"clipboard", Tools.DicValueString(dct, "name")},
                    }));
            }
            profilG.Root.Add(section);
        }

        /// <summary>
        /// The tapped address cell's key is the office Id. Storing it in officeid lets OpenMap
        /// centre the map on that office, which opens read-only here.
        /// </summary>
        private void OnOfficeAddressClick(Object sender, EventArgs e)
        {
            String key = Tools.CellKey(sender);
            gDic["officeid"] = key;

            if (OfficeList == null)
            {
                Tools.Waiting(this, true);
                Utils.GetUrlContent(Tools.urlroot2 + "Office",
                    OnOfficeListOk, Error, "");
                return;
            }
            foreach (Dictionary<String, Object> dsc in OfficeList)
            {
                dsc["tp"] = "1";
            }
            OpenMap(true);
        }

        /// <summary>
        /// Builds the office card from the Office/{id} response. The header image is the first
        /// photo's Path, or cle_office.png when there are no photos. The address is tappable and
        /// opens the map. After it come phone cells with messenger labels, fax cells, the working
        /// hours and an optional remarks section. The table is cleared first.
        /// </summary>
        private void OnOfficeOk(String st)
        {
            Tools.Waiting(this, false);
            Dictionary<String, Object> dct = Utils.DictFromString(st, "", "");

            String im = "cle_office.png";
            if (Tools.DicValueString(dct, "Photos") != "")
            {
                List<Dictionary<String, Object>> ds = Utils.DatasetFromString(Tools.DicValueString(dct, "Photos"));
                if (ds.Count > 0) im = Tools.CorrectUrl(Tools.DicValueString(ds[0], "Path"), true);
            }

            profilG.Root.Clear();

            TableSection section = new TableSection();

            if (Tools.isAndroid) section.Add(Tools.EmptyCell(1));

            section.Add(App.NewCell(3, "Office",
                new Dictionary<String, Object>
                {
                             {"caption", Tools.DicValueString(dct, "OfficeName")},
                             {"detail", Tools.DicValueString(dct, "CityName")},
                             {"image", im},
                }, false, false));

            if (Tools.DicValueString(dct, "Address") != "")
            {
                section.Add(App.NewCell(1, Tools.DicValueString(dct, "Id"),
                    new Dictionary<String, Object>
                    {
                             {"caption", Tools.DicValueString(dct, "Address")},
                    }, true, true, OnOfficeAddressClick));
            }

            profilG.Root.Add(section);

            section = new TableSection();
            section.Add(Tools.HeaderCell("Контакты"));
            if (Tools.DicValueString(dct, "Phones") != "")
            {
                foreach (Dictionary<String, Object> d in Utils.DatasetFromString(Tools.DicValueString(dct,
                    "Phones")))
                {
                    String ph = Tools.DicValueString(d, "Phone");

                    // MessengerFlags is a bit set. Bit 2 adds one messenger name and bit 4 adds
                    // the other, joined with ", ". For example, 6 shows both names, while 0 or 1
                    // leaves the detail empty.
                    int ds = Tools.ToInt(Tools.DicValueString(d, "MessengerFlags"));
                    String ms = "";
                    if ((ds & 2) != 0) ms = "Viber";
                    if ((ds & 4) != 0)
                    {
                        if (ms != "") ms = ms + ", ";
                        ms = ms + "Whatsapp";
                    }

                    if (Tools.isAndroid)
                    {
                        section.Add(App.NewCell(1, ph,
                            new Dictionary<String, Object>
                            {
                                {"caption", "Телефон"}, {"right", ph}, { "clipboard", ph },
                                {"detail", ms }
                            },
                            true, false, OnTelClick));
                    }
                    else
                    {
                        section.Add(App.NewCell(1, ph,
                            new Dictionary<String, Object>
                            {
                                {"caption", "Телефон"}, {"right", ph}, {"clipboard", ph},
                                { "detail", ms }
                            },
                            true, false, OnTelClick));
                    }
                }
            }
            if (Tools.DicValueString(dct, "Faxes") != "")
            {
                // The Faxes value is cast to a Newtonsoft JArray, and each element's text becomes
                // the cell key, the shown value and the clipboard text. These cells have no
                // handler, unlike the phone cells that dial.
                foreach (Object o in (Newtonsoft.Json.Linq.JArray)dct["Faxes"])
                {
                    section.Add(App.NewCell(1, o.ToString(),
                        new Dictionary<String, Object>
                        {
                            {"caption", "Факс"}, {"right", o.ToString()}, {"clipboard", o.ToString()}
                        },
                        false, false, null));
                }
            }

            profilG.Root.Add(section);

            section = new TableSection();
            section.Add(Tools.HeaderCell("Время работы"));
            section.Add(App.NewCell(1, "nm",
                            new Dictionary<String, Object>
                            {
                                {"caption", Tools.DicValueString(dct, "WorkTime")},
                            }));

            profilG.Root.Add(section);

            if (Tools.DicValueString(dct, "Remarks") != "")
            {
                section = new TableSection();
                section.Add(Tools.HeaderCell("Комментарий"));
                section.Add(App.NewCell(1, "nm",
                                new Dictionary<String, Object>
                                {
                                {"caption", Tools.DicValueString(dct, "Remarks")},
                                }));

                profilG.Root.Add(section);
            }

        }

        /// <summary>
        /// Shared failure callback for the requests. It hides the waiting indicator. Outside the
        /// registration form it first awaits App.CheckAuthorize, and when that returns true the
        /// error dialog is not shown. In mode 5 the dialog is always shown.
        /// </summary>
        private async void Error(String message)
        {
            Tools.Waiting(this, false);
            bool ret = gflag != 5;

            if (ret) ret = await App.CheckAuthorize(main, this, null, false);

            if (ret) return;

            App.MessageDialog(this, "Ошибка", App.Message(message));
        }

        /// <summary>
        /// An empty response becomes an empty dictionary. GetUser("Name") then returns its
        /// fallback, and RefreshManager shows the "no manager assigned yet" text.
        /// </summary>
        private void OnManagerOk(String message)
        {
            Tools.Waiting(this, false);
            if (!String.IsNullOrEmpty(message))
            {
                UserDic = Utils.DictFromString(message, "", "");
            }
            else
            {
                UserDic = new Dictionary<String, Object>();
            }
            RefreshManager();
        }

        /// <summary>
        /// Any Message in the profile response is shown as a notice on the current page. The
        /// profile is still drawn, and gUpdateProfil is cleared so the next appearance skips the
        /// fetch.
        /// </summary>
        private void OnProfileOk(String message)
        {
            Tools.Waiting(this, false);
            UserDic = Utils.DictFromString(message, "", "");
            if (Tools.DicValueString(UserDic, "Message") != "")
            {
                App.MessageDialog(Tools.CurrentPage(), "Важно", Tools.DicValueString(UserDic, "Message"));
            }
            App.gUpdateProfil = false;
            RefreshProfile();
        }

        /// <summary>
        /// Returns the fallback when there is no profile or the field is empty. For example,
        /// GetUser("Login", "-") gives "-" until the profile has loaded.
        /// </summary>
        private String GetUser(String key, String ifempty)
        {
            if (UserDic == null || Tools.DicValueString(UserDic, key) == "") return ifempty;
            return Tools.DicValueString(UserDic, key);
        }

        /// <summary>
        /// Builds the login-protection cell. A non-empty "Passkey" property counts as enabled.
        /// App.isTouchId() returning 1 or 2 switches the caption and icon to the biometric
        /// variants, and any other value keeps the password-only text. The cell's key "Touch" is
        /// handled by OnProfilClick.
        /// </summary>
        private Cell CreateLockCell()
        {
            Boolean fg = false;
            if (Application.Current.Properties.ContainsKey("Passkey"))
            {
                fg = Application.Current.Properties["Passkey"].ToString() != "";
            }

            String rr = "отключен";
            if (fg) rr = "включен";

            int r = App.isTouchId();

            Dictionary<String, Object> di = new Dictionary<String, Object>();
            di["caption"] = "Вход по паролю";
            di["image"] = "mnu_pass.png";
            if (r == 1)
            {
                di["caption"] = "Вход по паролю или Touch ID";
                di["image"] = "mnu_touchid.png";
            }
            if (r == 2)
            {
                di["caption"] = "Вход по паролю или Face ID";
                di["image"] = "mnu_faceid.png";
            }
            di["right"] = rr;
            di["splitter"] = true;

            return App.NewCell(1, "Touch", di, false, false, OnProfilClick);
        }

        /// <summary>
        /// A missing or zero "carselectregim" is treated as 2. The value 2 shows "диалог" and any
        /// other value shows "гараж", so a stored 1 shows "гараж".
        /// </summary>
        private Cell CreateCarCell()
        {
            int v = 0;
            if (Application.Current.Properties.ContainsKey("carselectregim"))
            {
                v = Tools.ToInt(Application.Current.Properties["carselectregim"].ToString());
            }
            if (v == 0) v = 2;

            String rr = "гараж";
            if (v == 2) rr = "диалог";

            return App.NewCell(1, "CarMenu",
                new Dictionary<String, Object>
                {
                             { "caption", "Режим выбора транспортного средства"},
                             { "image", "mnu_car.png"},
                             { "right", rr},
                             { "splitter", true }
                }, false, false, OnProfilClick);
        }

        /// <summary>
        /// Rebuilds the account menu from UserDic. The first section holds identity and contact
        /// rows, the second the navigation rows. OnProfilClick replaces cells by position in the
        /// second section, so the car cell must stay 7th and the lock cell 8th, each one place
        /// later on Android.
        /// </summary>
        private void RefreshProfile()
        {
            profilG.Root.Clear();

            TableSection section = new TableSection();

            if (Tools.isAndroid) section.Add(Tools.EmptyCell(1));

            section.Add(App.NewCell(3, "User",
                new Dictionary<String, Object>
                {
                             {"caption", GetUser("DisplayName", "-")},
                             {"image", "cle_profil.png"},
                }, false, false, (sender, e)=> {
                    // Tapping the header card hands log.tmp to PlatformApp.FileLoad when that file
                    // exists.
                    if (PlatformApp.FileExists("Document", "log.tmp")) PlatformApp.FileLoad("Document", "log.tmp");
                }));
            section.Add(App.NewCell(1, "Login",
                new Dictionary<String, Object>
                {
                             { "caption", "Login на сайте" },
                             { "right", GetUser("Login", "-")},
                             { "nextimage", "empty" },
                             { "splitter", true }
                }, false, true));
            String em = "";
            // A pending email or phone change is shown as detail text under the confirmed value.
            if (GetUser("EmailNew", "") != "") em = "Ожидается подтверждение почты " + GetUser("EmailNew", "");
            section.Add(App.NewCell(1, "Email",
                new Dictionary<String, Object>
                {
                             { "caption", "Email" },
                             { "detail",em },
                             { "right", GetUser("Email", "-") },
                             { "splitter", true }
                }, true, true, OnProfilClick));
            em = "";
            if (GetUser("PhoneMobileNew", "") != "") em = "Ожидается подтверждение телефона " + GetUser("PhoneMobileNew", "");
            section.Add(App.NewCell(1, "Tel",
                new Dictionary<String, Object>
                {
                             { "caption", "Мобильный телефон" },
                             { "detail",em },
                             { "right", GetUser("PhoneMobile", "-") },
                             { "splitter", true }
                }, true, true, OnProfilClick));
            section.Add(App.NewCell(1, "Region",
                new Dictionary<String, Object>
                {
                             { "caption", "Домашний регион" },
                             { "right", GetUser("UserCity","-") },
                             { "splitter", true }
                }, true, true, OnProfilClick));
            section.Add(App.NewCell(1, "PriceLevel",
                new Dictionary<String, Object>
                {
                             { "caption", "Уровень цен" },
                             { "right", GetUser("PriceLevel","-") }
                }, true, true, OnProfilClick));
            profilG.Root.Add(section);

            String msg = "";
            List<Dictionary<String, Object>> ms = App.LoadMessages();
            // The saved-message count is used as badge text. It stays empty when there are none,
            // so no badge is drawn; the same text is also passed to the news cell.
            if (ms.Count != 0) msg = ms.Count.ToString();

            section = new TableSection();
            if (Device.RuntimePlatform == "Android") section.Add(Tools.EmptyCell(1));
            section.Add(App.NewCell(1, "Balance",
                new Dictionary<String, Object>
                {
                             { "caption", "Баланс" },
                             { "image", "mnu_balance.png" },
                             { "splitter", true }
                }, true, false, OnProfilClick));
            section.Add(App.NewCell(1, "Office",
                new Dictionary<String, Object>
                {
                             { "caption", "Офис обслуживания" },
                             { "image", "mnu_office.png" },
                             { "splitter", true }
                }, true, false, OnProfilClick));
            section.Add(App.NewCell(1, "Manager",
                new Dictionary<String, Object>
                {
                             { "caption", "Ваш менеджер" },
                             { "image", "mnu_manager.png" },
                             { "splitter", true }
                }, true, false, OnProfilClick));
            section.Add(App.NewCell(1, "Garage",
                new Dictionary<String, Object>
                {
                             { "caption", "Гараж" },
                             { "image", "mnu_garage.png" },
                             { "splitter", true }
                }, true, false, OnProfilClick));
            section.Add(App.NewCell(1, "Messages",
                new Dictionary<String, Object>
                {
                             { "caption", "Последние сообщения" },
                             { "image", "mnu_message.png" },
                             { "warning", msg },
                             { "splitter", true }
                }, true, false, OnProfilClick));
                section.Add(App.NewCell(1, "Document",
                    new Dictionary<String, Object>
                    {
                             { "caption", "Новости" },
                             { "image", "mnu_news.png" },
                             { "document", msg},
                             { "splitter", true }
                }, true, false, OnProfilClick));
            section.Add(App.NewCell(1, "Design",
                new Dictionary<String, Object>
                {
                             { "caption", "Внешний вид" },
                             { "image", "mnu_design.png" },
                             { "splitter", true }
                }, true, false, OnProfilClick));
            section.Add(CreateCarCell());
            section.Add(CreateLockCell());
            // The optional design-switch cell is added after the lock cell, so the fixed positions
            // of the car and lock cells do not change.
            if (App.SwitchDesign)
            {
                section.Add(App.NewCell(1, "Renlevex",
                    new Dictionary<String, Object>
                    {
                             { "caption", "Новый дизайн приложения" },
                             { "image", "mnu_renlevex.png" },
                }, true, true, OnProfilClick));
            }
            section.Add(App.NewCell(1, "Remove",
                    new Dictionary<String, Object>
                    {
                             { "caption", "Удалить профиль" },
                             { "image", "mnu_removeprofile.png" },
                }, true, true, OnProfilClick));
            section.Add(App.NewCell(1, "version",
                    new Dictionary<String, Object>
                    {
                             { "caption", "Что нового в программе (версия " + PlatformApp.GetVersion()+ ")" },
                             { "image", "mnu_about.png" },
                }, true, true, OnProfilClick));
            profilG.Root.Add(section);
        }

        /// <summary>
        /// Builds the manager card. The name and photo fall back to a generic caption and icon.
        /// With a name present, copyable Email and Phone cells follow; OnProfilClick opens mail or
        /// dials for them in modes 2 and 3. An address and working-hours section comes next.
        /// Without a name, the card holds only the explanation that no manager is assigned yet.
        /// </summary>
        private void RefreshManager()
        {
            profilG.Root.Clear();

            TableSection section = new TableSection();

            if (Tools.isAndroid) section.Add(Tools.EmptyCell(1));

            section.Add(App.NewCell(3, "Manager",
                new Dictionary<String, Object>
                {
                             {"caption", GetUser("Name", "Ваш менеджер")},
                             {"image", GetUser("ImageUri", "mnu_manager.png")},
                }, false, false));
            if (GetUser("Name", "") != "")
            {
                if (Tools.DicValueString(UserDic, "Email") != "")
                {
                    section.Add(App.NewCell(1, "Email",
                        new Dictionary<String, Object>
                        {
                                     {"caption", "Email"},
                                     {"right", Tools.DicValueString(UserDic, "Email")},
                                     {"clipboard", Tools.DicValueString(UserDic, "Email")},
                                     { "splitter", true },
                        }, true, false, OnProfilClick));
                }
                if (Tools.DicValueString(UserDic, "Phone") != "")
                {
                    section.Add(App.NewCell(1, "Tel",
                        new Dictionary<String, Object>
                        {
                                     {"caption", "Телефон"},
                                     {"right", Tools.DicValueString(UserDic, "Phone")},
                                     {"clipboard", Tools.DicValueString(UserDic, "Phone")},
                                     { "splitter", true },
                        }, true, false, OnProfilClick));
                }

                // The contact section is added here and the address section at the end. In the
                // no-manager branch only the final Add runs, so the table has just one section.
                profilG.Root.Add(section);

                section = new TableSection();
                section.Add(Tools.HeaderCell("Адрес и время работы"));
                if (Tools.DicValueString(UserDic, "Address") != "")
                {
                    section.Add(App.NewCell(1, "Address",
                        new Dictionary<String, Object>
                        {
                                     {"caption", Tools.DicValueString(UserDic, "Address") },
                                     { "splitter", true },
                        }));
                }
                if (Tools.DicValueString(UserDic, "WorkTime") != "")
                {
                    section.Add(App.NewCell(1, "WorkTime",
                        new Dictionary<String, Object>
                        {
                                     {"caption", Tools.DicValueString(UserDic, "WorkTime") },
                                     { "splitter", true },
                        }));
                }
            }
            else
            {
                section.Add(App.NewCell(1, "Empty",
                        new Dictionary<String, Object>
                        {
                                     {"detail", "В этом офисе пока нет ваших заказов, поэтому не назначен менеджер. После первого заказа вам будет назначен персональный менеджер , который будет курировать ваши заказы" },
                        }, false, true));
            }


            profilG.Root.Add(section);
        }

        /// <summary>
        /// Logs out. It removes the saved token and vehicle id, persists the properties, clears the
        /// auth flag, cookies, car and basket, and then closes this window with animation after 3
        /// seconds. The waiting indicator stays up until then.
        /// </summary>
        private async void ProfileBrinovo()
        {
            Tools.Waiting(this, true);

            Application.Current.Properties.Remove("token");
            if (Application.Current.Properties.ContainsKey("CarId"))
            {
                Application.Current.Properties.Remove("CarId");
            }

            await Application.Current.SavePropertiesAsync();
            App.isAuth = false;
            PlatformApp.InternetClearCookies();
            App.Car = null;
            App.BasketDic = null;


            Device.StartTimer(TimeSpan.FromSeconds(3), () =>
            {
                App.CloseWindow(this, "animation", false);
                Tools.Waiting(this, false);
                return false;
            });
        }

        /// <summary>
        /// Handles the header buttons. Back closes modes 4–7 with PopModalAsync and the other modes
        /// with PopAsync. The right-hand button logs out in mode 1, after confirmation, and opens
        /// the office chooser in mode 3.
        /// </summary>
        public async void OnMenuClick(Object sender, EventArgs e)
        {
            if (sender == back)
            {
                IsEnabled = false;
                PlatformApp.HideKeyboard();
                if (gflag == 4 || gflag == 5 || gflag == 6 || gflag == 7) await Navigation.PopModalAsync();
                else await Navigation.PopAsync();
            }
            if (sender == exbtn)
            {
                PlatformApp.HideKeyboard();
                if (gflag == 1)
                {
                    if (await DisplayAlert("Выход", "Вы действительно хотите выйти из вашей учетной записи?", "Да", "Нет"))
                    {
                        ProfileBrinovo();
                    }
                }
                if (gflag == 3)
                {
                    // Builds the office list for the chooser. When "All" is present, it replaces
                    // OfficeList with rows tagged type "2", and the "User" offices are appended as
                    // type "1". The map opens editable, and a choice goes to the mode 3 branch of
                    // OnMapChange.
                    Utils.GetUrlContent(Tools.urlroot2 + "Profile/Office",
                        st =>
                        {
                            Dictionary<String, Object> dci = Utils.DictFromString(st, "", "");
                            if (Tools.DicValue(dci, "All") != null) // Полная замена списка
                            {
                                OfficeList = Utils.DatasetFromString(Utils.JsonFromObject(Tools.DicValue(dci,
                                    "All"), true), "", "");
                                foreach (Dictionary<String, Object> dsc in OfficeList)
                                {
                                    dsc["tp"] = "2";
                                }
                            }
                            if (Tools.DicValue(dci, "User") != null)
                            {
                                if (OfficeList == null) OfficeList = new List<Dictionary<String, Object>>();
                                foreach (Dictionary<String, Object> dsc in Utils.DatasetFromString(Utils.JsonFromObject(Tools.DicValue(dci, "User"),
                                    true), "", ""))
                                {
                                    dsc["tp"] = "1";
                                    OfficeList.Add(dsc);
                                }
                            }
                            if (OfficeList != null)
                            {
                                OpenMap(false);
                            }
                        }, Error, App.Maintoken);
                }
            }
        }

        /// <summary>
        /// Keeps only "+" and digits before building the tel: URI, so a number such as "+7 (900)
        /// 000-00-00" is dialled as "+79000000000".
        /// </summary>
        private void Dial(String tel)
        {
            tel = Utils.JustSignes(tel, "+0123456789");
            try
            {
                Xamarin.Essentials.Launcher.TryOpenAsync("tel:" + tel);
            }
            catch
            {
                Error("Не удалось открыть программу для совершения звонка.");
            }
        }

        /// <summary>
        /// The phone cell's key is the phone number itself.
        /// </summary>
        private void OnTelClick(Object sender, EventArgs e)
        {
            String ky = Tools.CellKey(sender);
            Dial(ky);
        }

        /// <summary>
        /// Handles taps on the menu and card cells, keyed by cell key. Some keys act only in
        /// certain modes: Email, Tel and Region open the mode 6 editor only in mode 1, and mail or
        /// dial only in modes 2 and 3.
        /// </summary>
        private void OnProfilClick(Object sender, EventArgs e)
        {
            String ky = Tools.CellKey(sender);
            if (gflag == 1)
            {
                // Opens a mode 6 editor preset for the chosen field. Tel and Region preset the
                // country name "Россия", which CorrectRegion(1) turns into an id. Region also
                // passes the current region and city ids, so the names can be filled by reverse
                // lookup.
                if (ky == "Email" || ky == "Tel" || ky == "Region")
                {
                    Dictionary<String, Object> dc = new Dictionary<String, Object>();
                    dc["regim"] = ky;
                    if (ky == "Email") dc["email"] = GetUser("EmailNew", "");
                    if (ky == "Tel")
                    {
                        dc["country"] = "Россия";
                        dc["tel"] = GetUser("PhoneMobileNew", "");
                    }
                    if (ky == "Region")
                    {
                        dc["country"] = "Россия";
                        dc["regionid"] = GetUser("RegionId", "");
                        dc["cityid"] = GetUser("CityId", "");
                    }
                    main.IsEnabled = false;
                    Profile Pform = new Profile();
                    Pform.Prepare(6, dc, PlatformApp.ScreenShot());
                    Navigation.PushModalAsync(Pform);
                }
            }
            // Opens the price level screen (mode 7) with the user's current level, so the matching
            // row is highlighted.
            if (ky == "PriceLevel")
            {
                main.IsEnabled = false;
                Dictionary<String, Object> dc = new Dictionary<String, Object>();
                dc["pricelevel"] = GetUser("PriceLevel", "-");
                Profile Pform = new Profile();
                Pform.Prepare(7, dc, PlatformApp.ScreenShot());
                Navigation.PushModalAsync(Pform);
            }
            if (ky == "Login")
            {
                logclick++;
                // On the fifth tap a test notification is posted with the fixed token "USE" and
                // the counter restarts. Taps 1 to 4 do nothing visible.
                if (logclick > 4)
                {
                    String url = Tools.urlroot2 + "Profile.svc/json/SendNotification";
                    var json = Utils.JsonFromObject(new Dictionary<String, Object>
                    {
                        {"message", "Это тестовое Push сообщение!" }
                    }, false);
                    logclick = 0;
                    Utils.PostUrlContent(url, str =>
                    {
                        App.MessageDialog(this, "Push", "Тестовый пуш отправлен.");
                    }, Error, json, "USE");
                }
            }
            if (ky == "Touch")
            {
                // Toggles password login. A set passkey is cleared here; otherwise the Pass page
                // opens in mode 2.
                if (Application.Current.Properties.ContainsKey("Passkey") && Application.Current.Properties["Passkey"].ToString() != "")
                {
                    Application.Current.Properties["Passkey"] = "";
                    Application.Current.SavePropertiesAsync();
                }
                else
                {
                    Pass Wform = new Pass();
                    Wform.Prepare(2, null, null);
                    Navigation.PushModalAsync(Wform);
                }
                int sh = 0;
                if (Tools.isAndroid) sh = 1;
                // Replaces the lock cell in place. It is 9th in the menu section, index 8, or
                // index 9 on Android, where a spacer cell comes first.
                profilG.Root[1].RemoveAt(8 + sh);
                profilG.Root[1].Insert(8 + sh, CreateLockCell());
            }
            // Switches the vehicle selection mode between 2 and 1, with a missing value counting
            // as 2. Switching to 2 is refused when the garage has 9 or more cars. If the car list
            // has not been loaded, the check runs in the ReloadCars callback, which also stores
            // the value and redraws the cell, while execution here goes on to the code below.
            if (ky == "CarMenu")
            {
                int v = 0;

                if (Application.Current.Properties.ContainsKey("carselectregim"))
                {
                    v = Tools.ToInt(Application.Current.Properties["carselectregim"].ToString());
                }
                if (v == 0) v = 2;

                if (v == 2)
                {
                    v = 1;
                }
                else
                {
                    v = 2;
                }

                if (v == 2)
                {
                    if (App.CarList == null)
                    {
                        App.ReloadCars(this, () =>
                        {
                            if (App.CarList.Count >= 9)
                            {
                                DisplayAlert("Выбор автомобиля", "Для такого большого количества автомобилей в вашем гараже другой режим выбора транспортных средств в программе не предусмотрен!", "OK");
                                return;
                            }
                            Application.Current.Properties["carselectregim"] = 2;
                            Application.Current.SavePropertiesAsync();
                            int sp = 0;
                            if (Tools.isAndroid) sp = 1;
                            profilG.Root[1].RemoveAt(7 + sp);
                            profilG.Root[1].Insert(7 + sp, CreateCarCell());
                        },
                        () =>
                        {
                        }, false);
                    } else if (App.CarList.Count >= 9)
                    {
                        DisplayAlert("Выбор автомобиля", "Для такого большого количества автомобилей в вашем гараже другой режим выбора транспортных средств в программе не предусмотрен!", "OK");
                        return;
                    }
                }

                Application.Current.Properties["carselectregim"] = v;
                Application.Current.SavePropertiesAsync();
                int sk = 0;
                if (Tools.isAndroid) sk = 1;
                // The car cell sits just before the lock cell, at index 7, or 8 on Android.
                profilG.Root[1].RemoveAt(7 + sk);
                profilG.Root[1].Insert(7 + sk, CreateCarCell());

            }
            // Email
            if (ky == "Email" && Tools.DicValueString(UserDic, "Email") != "")
            {
                // Mail and dial actions apply only on the manager and office cards. In mode 1 the
                // same keys open the editor above.
                if (gflag == 2 || gflag == 3)
                {
                    try
                    {
                        Xamarin.Essentials.Launcher.TryOpenAsync("mailto:" + Tools.DicValueString(UserDic, "Email"));
                    }
                    catch
                    {
                        Error("Не удалось открыть программу для отправки письма. Скорее всего у вас на устройстве не настроена электронная почта.");
                    }
                }
            }
            if (ky == "Tel" && Tools.DicValueString(UserDic, "Phone") != "")
            {
                if (gflag == 2 || gflag == 3) Dial(Tools.DicValueString(UserDic, "Phone"));
            }
            // Each menu row opens its sub-page through App.StartSubPage with the section name. The
            // page is disabled first, and the OnAppearing timer re-enables it when the user comes
            // back.
            if (ky == "Balance")
            {
                main.IsEnabled = false;
                App.StartSubPage(this, main, "баланс");
            }
            if (ky == "Office")
            {
                main.IsEnabled = false;
                App.StartSubPage(this, main, "мой офис");
            }
            if (ky == "Manager")
            {
                main.IsEnabled = false;
                App.StartSubPage(this, main, "менеджер");
            }
            if (ky == "Garage")
            {
                main.IsEnabled = false;
                App.StartSubPage(this, main, "гараж");
            }
            if (ky == "Design")
            {
                main.IsEnabled = false;
                App.StartSubPage(this, main, "дизайн");
            }
            if (ky == "Document")
            {
                main.IsEnabled = false;
                App.StartSubPage(this, main, "новости");
            }
            if (ky == "Messages")
            {
                main.IsEnabled = false;
                App.StartSubPage(this, main, "сообщения");
            }
            if (ky == "Renlevex")
            {
                main.IsEnabled = false;
                App.MainMenuClick(this, main, "Renlevex", "");
            }
            if (ky == "version")
            {
                main.IsEnabled = false;
                App.MainMenuClick(this, main, "version", "row");
            }
            if (ky == "Remove")
            {
                // Profile removal is delegated to TornevioTools.ProfileRemove, and the callback
                // logs out with ProfileBrinovo.
                TornevioTools.ProfileRemove(main, ()=> {
                    ProfileBrinovo();
                });
            }
        }
    }
}
