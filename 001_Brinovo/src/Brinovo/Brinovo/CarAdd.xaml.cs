/*
 * Runs the screen for adding a vehicle. The user types or scans a VIN, or picks type, year, make,
 * model, modification and engine from cascading pickers, then enters horsepower and submits. All
 * form state lives in gDic, and UpdateTable rebuilds the whole table from it after each change. A
 * VIN lookup fills gDic directly when it finds a vehicle. Otherwise the page fetches constraint
 * groups into constList, which drive an autocomplete chain through LoadList and the On…Ok
 * callbacks, gated by the autocomplit flag. OnAddClick checks the required fields and posts them,
 * and OnAddOk reloads the car list and closes the page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.IO;

namespace Brinovo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CarAdd : ContentPage
    {
        /// <summary>
        /// Mode value handed in through Prepare.
        /// </summary>
        int gflag;
        /// <summary>
        /// Form state. Selected ids sit under "type", "year", "mark", "model", "modify", "dvig",
        /// plus "vin" and "power". Display text sits under the same key plus "caption". "Title" and
        /// "Image" feed the header cell, and "powerhelp" is the power placeholder. "MinYear",
        /// "MaxYear" and "VinRegExPattern" come from the server.
        /// </summary>
        System.Collections.Generic.Dictionary<string,object> gDic;
        /// <summary>
        /// Vehicle types from the Car/Create response. It stays null until OnCarTypeOk runs, and
        /// OnAppearing uses that null to decide whether to fetch.
        /// </summary>
        List<Dictionary<string, object>> typeList;
        /// <summary>
        /// Shared buffer for the latest list response (makes, models, modifications or engines).
        /// Each On…Ok callback overwrites it, so AskPopup always reads whatever was loaded last.
        /// </summary>
        List<Dictionary<string, object>> markList;
        /// <summary>
        /// Flattened constraint rows of {GroupId, OptionId, Value} built by VinOk. It stays null
        /// until a VIN lookup falls back to AutoCompleteParams, and while null the pickers show
        /// unfiltered lists.
        /// </summary>
        List<Dictionary<string, object>> constList;
        /// <summary>
        /// When true, the next list callback tries to pick a value automatically instead of opening
        /// a picker. Each callback clears it before working, so the chain only advances when a step
        /// sets it again.
        /// </summary>
        bool autocomplit;
        /// <summary>
        /// Set by OnTakeVin when a scan returns. OnAppearing consumes it to start the lookup once
        /// this page is visible again.
        /// </summary>
        bool vincomplete;

        /// <summary>
        /// Presents the page full-screen on iOS and hides the navigation bar and the table's row
        /// dividers, header and footer. It hooks layout to Resize and seeds the header with the
        /// default title and image.
        /// </summary>
        public CarAdd()
        {
            InitializeComponent();
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(this.On<Xamarin.Forms.PlatformConfiguration.iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);
            NavigationPage.SetHasNavigationBar(this, false);
            this.carG.RowDeviderHide=true;
            this.carG.HeaderHide=true;
            this.carG.FooterHide=true;
            // Width and Height are only meaningful once layout has run, so sizing is driven from
            // this event rather than done here.
            SizeChanged += (sender, e) =>
            {
                Resize();
            };
            App.SwipeResize(this);
            gDic = new Dictionary<string, object>();
            gDic["Title"] = "Новый автомобиль";
            gDic["Image"] = "cle_car.png";
            vincomplete = false;
        }

        /// <summary>
        /// Lays out a table band between the top grid and a 50-unit bottom bar, plus the bottom
        /// inset. For example, with Height 800, TopGrid 60 and BottomWindow 20, the table is 670
        /// high and the bar starts at y 730 with height 70. The add button is recreated inside
        /// main2 on each resize so it follows the new width.
        /// </summary>
        void Resize()
        {
            App.AlignCaption(back, caption);
            AbsoluteLayout.SetLayoutBounds(carG, new Rectangle(0, Common.Tools.TopGrid, Width, Height - Common.Tools.TopGrid - 50 - Common.Tools.BottomWindow));
            AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, Height - 50 - Common.Tools.BottomWindow, Width, 50 + Common.Tools.BottomWindow));
            App.ImageButton(main2, "btn", "Добавить автомобиль", Common.Tools.FontSmall, new Rectangle(10, 5, Width - 20, 40), OnAddClick, true);
        }

        /// <summary>
        /// Meant to be called before the page is shown. pshot is a screenshot that SwipePrepare
        /// places behind the page for the swipe-back gesture.
        /// </summary>
        public void Prepare(int flag, byte[] pshot)
        {
            gflag = flag;
            App.UpdateColor(main, "cap_back.png");
            App.SwipePrepare(swipeback, pshot);
        }

        /// <summary>
        /// When the shared swipe handler reports a completed swipe, the page closes without
        /// animation.
        /// </summary>
        void OnSwipe(object sender, PanUpdatedEventArgs e)
        {
            App.OnSwipe(this, sender, e, (sender2, e2)=>{
                App.CloseWindow(this, "", false);
            });
        }

        /// <summary>
        /// Checks the required fields in a fixed order, and the first one missing shows its message
        /// and stops. Power must also pass the digits-only check, so "150" is accepted while
        /// "150.5" is rejected.
        /// </summary>
        public void OnAddClick(object sender, EventArgs e)
        {
            if ((Common.Tools.DicValueString(gDic, "vin")) == "")
            {
                Error("Вы не указали VIN транспортного средства");
                return;
            }
            if ((Common.Tools.DicValueString(gDic, "type")) == "")
            {
                Error("Вы не указали тип транспортного средства");
                return;
            }
            if ((Common.Tools.DicValueString(gDic, "year")) == "")
            {
                Error("Вы не указали год выпуска транспортного средства");
                return;
            }
            if ((Common.Tools.DicValueString(gDic, "mark")) == "")
            {
                Error("Вы не указали марку транспортного средства");
                return;
            }
            if ((Common.Tools.DicValueString(gDic, "model")) == "")
            {
                Error("Вы не указали модель транспортного средства");
                return;
            }
            if ((Common.Tools.DicValueString(gDic, "power")) == "")
            {
                Error("Вы не указали мощность двигателя");
                return;
            }
            if (!Common.Utils.IsJustSignes(Common.Tools.DicValueString(gDic, "power"), "0123456789"))
            {
                Error("Поле \"Мощность двигателя\" должно содержать ЦЕЛОЕ ЧИСЛО лошадиных сил двигателя.");
                return;
            }
            // The request body uses the server's field names. Modification and engine are optional
            // and are left out when empty.
            string url = Common.Tools.urlroot2 + "Car/Create";
            Dictionary<string, object> ds = new Dictionary<string, object>();
            ds["CarType"] = gDic["type"];
            ds["Year"] = gDic["year"];
            ds["Vin"] = gDic["vin"];
            ds["HP"] = gDic["power"];
            ds["ProducerId"] = gDic["mark"];
            ds["ModelId"] = gDic["model"];
            if (Common.Tools.DicValueString(gDic, "modify") != "")
                ds["ModelTypeId"] = gDic["modify"];
            if (Common.Tools.DicValueString(gDic, "dvig") != "")
                ds["EngineId"] = Common.Tools.DicValueString(gDic, "dvig");
            string ss = Common.Utils.JsonFromObject(ds, false);
            // The page is disabled so it cannot be tapped again while the post is in flight.
            // OnAddOk or Error re-enables it.
            IsEnabled = false;
            Common.Utils.PostUrlContent(url, OnAddOk, Error, ss, App.Maintoken);
        }

        /// <summary>
        /// Persists the new CarId in application properties before reloading the car list. On a
        /// successful reload it selects the current car and flags the main menu for refresh. The
        /// page closes whether the reload succeeds or fails.
        /// </summary>
        async void OnAddOk(string st)
        {
            IsEnabled = true;
            Common.Tools.ToEvent("CarAddOk", null);
            App.UpdateCarList = true;
            Dictionary<string, object> r = Common.Utils.DictFromString(st);
            Application.Current.Properties["CarId"] = Common.Tools.DicValueString(r, "CarId");
            await Application.Current.SavePropertiesAsync();
            App.ReloadCars(this, ()=>
            {
                App.CurrentCar(App.CarList);
                App.UpdateMainMenu = 1;
                App.CloseWindow(this, "", true);
            }, ()=>
            {
                App.CloseWindow(this, "", true);
            }, true);
        }
        

        /// <summary>
        /// Asks for camera permission. If granted, it drops the keyboard and opens the Photo page
        /// in mode 1 with OnTakeVin as the result callback. If refused, it tells the user to check
        /// the app's permissions.
        /// </summary>
        public void OnPhotoClick(object sender, EventArgs e)
        {
            Common.PlatformApp.CamPermission((result)=>
            {
                if (result)
                {
                    Common.Tools.ToEvent("ScanVin", null);
                    App.EntryUnfocus();
                    Photo w = new Photo();
                    w.Prepare(1, OnTakeVin);
                    Navigation.PushModalAsync(w);
                }
                else
                {
					Common.Tools.CurrentPage().DisplayAlert("Камера", "Не удалось получить разрешение на работу с камерой. Проверьте разрешения в программе Настройка!", "OK");
                }
            });
        }

        /// <summary>
        /// Dispatches a picker key to its data source. Types and years are already local (typeList
        /// and YearInterval), so their handlers are called directly with null. The other keys fetch
        /// from the server, with the URL path built from the ids chosen upstream. For example, type
        /// "1", year "2015" and mark "42" produce Car/Models/1/2015/42.
        /// </summary>
        void LoadList(string key)
        {
            if (key == "type")
                OnTypeOk(null);
            if (key == "year")
                OnYearOk(null);
            if (key == "mark")
            {
                // Makes are filtered only by the selected vehicle type.
                string url = Common.Tools.urlroot2 + "Car/Producers/" + Common.Tools.DicValueString(gDic, "type");
                Common.Utils.GetUrlContent(url, OnMarkOk, Error, App.Maintoken);
            }
            if (key == "model")
            {
                // Models need type, year and make to be selected. UpdateTable only makes this row
                // tappable once a make is set.
                string url = Common.Tools.urlroot2 + "Car/Models/" + Common.Tools.DicValueString(gDic, "type")+"/"+ Common.Tools.DicValueString(gDic, "year")+"/"+ Common.Tools.DicValueString(gDic, "mark");
                Common.Utils.GetUrlContent(url, OnModelOk, Error, App.Maintoken);
            }
            if (key == "modify")
            {
                string url = Common.Tools.urlroot2 + "Car/ModelTypes/" + Common.Tools.DicValueString(gDic, "type") + "/" + Common.Tools.DicValueString(gDic, "year") + "/" + Common.Tools.DicValueString(gDic, "model");
                Common.Utils.GetUrlContent(url, OnModifyOk, Error, App.Maintoken);
            }
            if (key == "dvig")
            {
                // Engines are keyed by the selected modification, not by the model.
                string url = Common.Tools.urlroot2 + "Car/Engines/" + Common.Tools.DicValueString(gDic, "type") + "/" + Common.Tools.DicValueString(gDic, "year") + "/" + Common.Tools.DicValueString(gDic, "modify");
                Common.Utils.GetUrlContent(url, OnDvigOk, Error, App.Maintoken);
            }
        }

        /// <summary>
        /// Handles the AutoCompleteParams response. A non-empty "message" field is treated as an
        /// error. Otherwise each group's Items are flattened into rows tagged with the group's
        /// GroupId. For example, group "g1" with items {OptionId "1", Value "2"} and {OptionId
        /// "70", Value "42"} gives two rows, both with GroupId "g1". The autocomplete chain then
        /// starts from the type step.
        /// </summary>
        public void VinOk(string mes)
        {
            if (Common.Tools.DicValueString(Common.Utils.DictFromString(mes), "message") != "")
            {
                Error(mes);
                return;
            }
            List<Dictionary<string, object>> list = Common.Utils.DatasetFromString(mes);
            constList = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> r in list)
            {
                // Items is serialised back to JSON and parsed again to turn it into a list of
                // dictionaries.
                List<Dictionary<string, object>> l2 = Common.Utils.DatasetFromString(Common.Utils.JsonFromObject(r["Items"], true));
                foreach (Dictionary<string, object> x2 in l2)
                {
                    Dictionary<string, object> s = new Dictionary<string, object>();
                    s["GroupId"] = Common.Tools.DicValueString(r, "GroupId");
                    s["OptionId"] = Common.Tools.DicValueString(x2, "OptionId");
                    s["Value"] = Common.Tools.DicValueString(x2, "Value");
                    constList.Add(s);
                }
            }
            // VinOk is the only path that reaches OnTypeOk with autocomplit set, so constList is
            // always filled by the time OnTypeOk reads it.
            autocomplit = true;
            LoadList("type");
        }

        /// <summary>
        /// Shows the captured frame in a 300 by 300 box at y 100 over the main layout and stores
        /// the raw VIN. No lookup happens here. OnAppearing sees vincomplete, cleans the VIN and
        /// queries the server.
        /// </summary>
        public void OnTakeVin(string vin, byte[] b)
        {
            Common.Tools.ToEvent("ScanVinOk", null);
            if (b != null)
            {
                Image img = new Image();
                var stream = new MemoryStream(b);
                img.Source=ImageSource.FromStream(()=>{ return stream; });
                AbsoluteLayout.SetLayoutBounds(img, new Rectangle(0, 100, 300, 300));
                main.Children.Add(img);
            }
            gDic["vin"] = vin;
            vincomplete = true;
        }

        /// <summary>
        /// Only the back button is handled. The page is disabled before closing so the tap cannot
        /// repeat.
        /// </summary>
        public void OnButtonClick(object sender, EventArgs e)
        {
            if (sender == back)
            {
                IsEnabled = false;
                App.CloseWindow(this, "", true);
            }
        }

        /// <summary>
        /// Handles the Car/Vin lookup. With at least one row, the first row fills every field, and
        /// the type caption is looked up in typeList by Id. If no type matches, typecaption stays
        /// empty because ClearSerach ran before this request. With no rows, the page falls back to
        /// fetching constraint parameters.
        /// </summary>
        void VinCheckOk(string st)
        {
            if (Common.Tools.isIOS)
                Common.PlatformApp.HideKeyboard();
            List<Dictionary<string, object>> ds = Common.Utils.DatasetFromString(st);
            if (ds.Count > 0)
            {
                gDic["Title"] = Common.Tools.DicValueString(ds[0], "Title");
                gDic["Image"] = "https://img.autoparts.example/img.jpg?Key="+Common.Tools.DicValueString(ds[0], "ModelId") +"&MethodType=5";
                gDic["type"] = Common.Tools.DicValueString(ds[0], "CarType");
                foreach (Dictionary<string,object> d in typeList)
                {
                    if (Common.Tools.DicValueString(d,"Id")==Common.Tools.DicValueString(gDic, "type"))
                    {
                        gDic["typecaption"] = Common.Tools.DicValueString(d, "Name");
                        break;
                    }
                }
                gDic["year"] = Common.Tools.DicValueString(ds[0], "Year");
                gDic["yearcaption"] = Common.Tools.DicValueString(ds[0], "Year");
                gDic["mark"] = Common.Tools.DicValueString(ds[0], "ProducerId");
                gDic["markcaption"] = Common.Tools.DicValueString(ds[0], "ProducerName");
                gDic["model"] = Common.Tools.DicValueString(ds[0], "ModelId");
                gDic["modelcaption"] = Common.Tools.DicValueString(ds[0], "ModelName");
                gDic["modify"] = Common.Tools.DicValueString(ds[0], "ModelTypeId");
                gDic["modifycaption"] = Common.Tools.DicValueString(ds[0], "ModelTypeName");
                gDic["dvig"] = Common.Tools.DicValueString(ds[0], "EngineId");
                gDic["dvigcaption"] = Common.Tools.DicValueString(ds[0], "EngineName");
                // A HorsePower value that passes the digits-only check goes into the power field.
                // Any other text is kept as the power placeholder and the field is left empty.
                if (Common.Utils.IsJustSignes(Common.Tools.DicValueString(ds[0], "HorsePower").Trim(), "0123456789"))
                {
                    gDic["power"] = Common.Tools.DicValueString(ds[0], "HorsePower").Trim();
                    gDic["powerhelp"] = "";
                }
                else
                {
                    gDic["power"] = "";
                    gDic["powerhelp"] = Common.Tools.DicValueString(ds[0], "HorsePower");
                }
                UpdateTable();
                // After 500 ms, the code looks for an Entry inside the first cell of the second
                // table section and focuses it. It then hides the keyboard 300 ms later. Both
                // casts assume that cell is a ViewCell with an AbsoluteLayout view.
                Device.StartTimer(TimeSpan.FromMilliseconds(500.0), () => {
                    if ((carG.Root.Count > 1) && (carG.Root[1].Count > 0))
                    {
                        View z = Common.Utils.FindByClassName((AbsoluteLayout)((ViewCell)carG.Root[1][0]).View, "Entry");
                        if (z != null)
                            z.Focus();
                        Device.StartTimer(TimeSpan.FromMilliseconds(300.0), () => {
                            Common.PlatformApp.HideKeyboard();
                            return false;
                        });
                    }
                    return false;
                });
            }
            else
            {
                // The VIN is not known to the lookup, so constraint groups are fetched instead and
                // VinOk starts the autocomplete chain.
                string url = Common.Tools.urlroot2 + "Car/AutoCompleteParams/" + Common.Utils.EncodeUrl(Common.Tools.DicValueString(gDic, "vin"));
                Common.Utils.GetUrlContent(url, VinOk, Error, App.Maintoken);
            }
        }

        /// <summary>
        /// Fires when VIN entry is finished. The text is cleaned with CorrectVin, and an empty
        /// result is reported as an invalid VIN. Otherwise all selections are cleared and redrawn
        /// before the lookup, so stale choices do not survive a new VIN.
        /// </summary>
        void OnVinComplete(object sender, EventArgs e)
        {
            gDic["vin"] = CorrectVin(((Entry)sender).Text);
            if (Common.Tools.DicValueString(gDic, "vin") == "")
            {
                Error("Вы указали некорректный VIN");
                return;
            }
            ClearSerach();
            UpdateTable();
            string url = Common.Tools.urlroot2 + "Car/Vin/" + Common.Utils.EncodeUrl(Common.Tools.DicValueString(gDic, "vin"));
            Common.Utils.GetUrlContent(url, VinCheckOk, Error, App.Maintoken);
        }

        /// <summary>
        /// Starts the lookup automatically once the cleaned VIN is exactly 17 characters. Typing
        /// the 17th character triggers it, but text that cleans to 16 or 18 characters does not.
        /// </summary>
        void OnVinChanged(object sender, TextChangedEventArgs e)
        {
            gDic["vin"] = CorrectVin(((Entry)sender).Text);
            if (Common.Tools.DicValueString(gDic, "vin").Length == 17)
            {
                ClearSerach();
                UpdateTable();
                string url = Common.Tools.urlroot2 + "Car/Vin/" + Common.Utils.EncodeUrl(Common.Tools.DicValueString(gDic, "vin"));
                Common.Utils.GetUrlContent(url, VinCheckOk, Error, App.Maintoken);
            }
        }

        /// <summary>
        /// Stores the raw text. Its digits-only check happens later, in OnAddClick.
        /// </summary>
        void OnPowerChanged(object sender, TextChangedEventArgs e)
        {
            gDic["power"] = ((Entry)sender).Text;
        }

        /// <summary>
        /// Rebuilds the whole table from gDic in three sections: a header cell with title and
        /// image, the VIN entry, and the parameter rows. Type and year rows are always tappable.
        /// Make needs type and year, model needs make, modification needs model, and engine needs
        /// modification. A row whose prerequisites are missing uses "rightdetail" and gets no click
        /// handler.
        /// </summary>
        void UpdateTable()
        {
            // Without a model, the header falls back to the default title and image. This also
            // undoes a title set by an earlier VIN lookup once the selection is cleared.
            if ((Common.Tools.DicValueString(gDic, "model")) == "")
            {
                gDic["Title"] = "Новый автомобиль";
                gDic["Image"] = "cle_car.png";
            }
            carG.Root.Clear();
            AbsoluteLayout.SetLayoutBounds(carG, new Rectangle(0, Common.Tools.TopGrid, Width, Height - Common.Tools.TopGrid - 50 - Common.Tools.BottomWindow));
            TableSection g = new TableSection();
            // On Android, an empty spacer cell is placed at the top of the section.
            if (Common.Tools.isAndroid)
                g.Add(Common.Tools.EmptyCell(1));
            g.Add(App.NewCell(3, "Car", new Dictionary<string, object>() {
                {"caption", Common.Tools.DicValueString(gDic, "Title")},
                {"image", Common.Tools.DicValueString(gDic, "Image")}
            }));
            carG.Root.Add(g);
            g = new TableSection();
            g.Add(Common.Tools.HeaderCell("Параметры автомобиля"));
            // On Huawei devices, the VIN row has no camera icon and no photo handler.
            if (!Common.Tools.isHuawei)
            g.Add(Common.Tools.EditCell(1, "vin", new Dictionary<string, object>() {
                {"value", Common.Tools.DicValueString(gDic, "vin")},
                {"prefix", "VIN номер"},
                { "prefixstyle", "bold" },
                { "rightimage", "text_photo.png"},
                { "placeholder", "00000000000000000" },
                { "keyboard", "UPPER"},
                { "splitter", true},
                { "textcolor", Common.Tools.ColorRight },
                { "textstyle", "bigbold" }
            }, OnPhotoClick, OnVinChanged, OnVinComplete));
            else g.Add(Common.Tools.EditCell(1, "vin", new Dictionary<string, object>() {
                {"value", Common.Tools.DicValueString(gDic, "vin")},
                {"prefix", "VIN номер"},
                { "prefixstyle", "bold" },
                { "placeholder", "00000000000000000" },
                { "keyboard", "UPPER"},
                { "splitter", true},
                { "textcolor", Common.Tools.ColorRight },
                { "textstyle", "bigbold" }
            }, null, OnVinChanged, OnVinComplete));
            carG.Root.Add(g);
            g = new TableSection();
            if (Common.Tools.isAndroid)
                g.Add(Common.Tools.EmptyCell(1));
            if ((Common.Tools.DicValueString(gDic, "type")) == "")
            {
                g.Add(App.NewCell(1, "type", new Dictionary<string, object>() {
                    {"caption", "Тип ТС"},
                    {"right", "Выберите"},
                    {"splitter", true}
                }, true, false, OnRowClick, null, null, null));
            }
            else
            {
                g.Add(App.NewCell(1, "type", new Dictionary<string, object>() {
                    {"caption", "Тип ТС"},
                    {"right", Common.Tools.DicValueString(gDic, "typecaption")},
                    {"splitter", true}
                }, true, false, OnRowClick, null, null, null));
            }
            if ((Common.Tools.DicValueString(gDic, "year")) == "")
            {
                g.Add(App.NewCell(1, "year", new Dictionary<string, object>() {
                    {"caption", "Год выпуска"},
                    {"right", "Выберите"},
                    {"splitter", true}
                }, true, false, OnRowClick, null, null, null));
            }
            else
            {
                // The year row shows the stored year id. In the year picker the key and value are
                // the same text, so this matches yearcaption.
                g.Add(App.NewCell(1, "year", new Dictionary<string, object>() {
                    {"caption", "Год выпуска"},
                    {"right", Common.Tools.DicValueString(gDic, "year")},
                    {"splitter", true}
                }, true, false, OnRowClick, null, null, null));
            }
            if ((Common.Tools.DicValueString(gDic, "mark")) == "")
            {
                if ((Common.Tools.DicValueString(gDic, "type") != "") && (Common.Tools.DicValueString(gDic, "year") != ""))
                {
                    g.Add(App.NewCell(1, "mark", new Dictionary<string, object>() {
                        {"caption", "Марка"},
                        {"right", "Выберите"},
                        {"splitter", true}
                    }, true, false, OnRowClick, null, null, null));
                }
                else
                {
                    g.Add(App.NewCell(1, "mark", new Dictionary<string, object>() {
                        {"caption", "Марка"},
                        {"rightdetail", "Выберите"},
                        {"splitter", true}
                    }, true, false, null, null, null, null));
                }
            }
            else
            {
                g.Add(App.NewCell(1, "mark", new Dictionary<string, object>() {
                    {"caption", "Марка"},
                    {"right", Common.Tools.DicValueString(gDic, "markcaption")}
                }, true, false, OnRowClick, null, null, null));
            }
            if ((Common.Tools.DicValueString(gDic, "model")) == "")
            {
                if ((Common.Tools.DicValueString(gDic, "mark") != ""))
                {
                    g.Add(App.NewCell(1, "model", new Dictionary<string, object>() {
                        {"caption", "Модель"},
                        {"right", "Выберите"}
                    }, true, false, OnRowClick, null, null, null));
                }
                else
                {
                    g.Add(App.NewCell(1, "model", new Dictionary<string, object>() {
                        {"caption", "Модель"},
                        {"rightdetail", "Выберите"}
                    }, true, false, null, null, null, null));
                }
            }
            else
            {
                g.Add(App.NewCell(1, "model", new Dictionary<string, object>() {
                    {"caption", "Модель"},
                    {"right", Common.Tools.DicValueString(gDic, "modelcaption")},
                    {"splitter", true}
                }, true, false, OnRowClick, null, null, null));
            }
            if ((Common.Tools.DicValueString(gDic, "modify")) == "")
            {
                if ((Common.Tools.DicValueString(gDic, "model") != ""))
                {
                    g.Add(App.NewCell(1, "modify", new Dictionary<string, object>() {
                        {"caption", "Модификация"},
                        {"right", "Выберите"},
                        {"splitter", true}
                    }, true, false, OnRowClick, null, null, null));
                }
                else
                {
                    g.Add(App.NewCell(1, "modify", new Dictionary<string, object>() {
                        {"caption", "Модификация"},
                        {"rightdetail", "Выберите"},
                        {"splitter", true}
                    }, true, false, null, null, null, null));
                }
            }
            else
            {
                g.Add(App.NewCell(1, "modify", new Dictionary<string, object>() {
                    {"caption", "Модификация"},
                    {"right", Common.Tools.DicValueString(gDic, "modifycaption")},
                    {"splitter", true}
                }, true, false, OnRowClick, null, null, null));
            }
            if ((Common.Tools.DicValueString(gDic, "dvig")) == "")
            {
                if ((Common.Tools.DicValueString(gDic, "modify") != ""))
                {
                    g.Add(App.NewCell(1, "dvig", new Dictionary<string, object>() {
                        {"caption", "Модель двигателя"},
                        {"right", "Выберите"},
                        {"splitter", true}
                    }, true, false, OnRowClick, null, null, null));
                }
                else
                {
                    g.Add(App.NewCell(1, "dvig", new Dictionary<string, object>() {
                        {"caption", "Модель двигателя"},
                        {"rightdetail", "Выберите"},
                        {"splitter", true}
                    }, true, false, null, null, null, null));
                }
            }
            else
            {
                g.Add(App.NewCell(1, "dvig", new Dictionary<string, object>() {
                    {"caption", "Модель двигателя"},
                    {"right", Common.Tools.DicValueString(gDic, "dvigcaption")},
                    {"splitter", true}
                }, true, false, OnRowClick, null, null, null));
            }
            // The power field's placeholder shows powerhelp, which holds a horsepower value that
            // could not be used as a whole number.
            g.Add(Common.Tools.EditCell(1, "power", new Dictionary<string, object>() {
                {"value", Common.Tools.DicValueString(gDic, "power")},
                {"prefix", "Мощность двигателя (л.с.)"},
                {"textcolor", Common.Tools.ColorRight},
                { "textalign", "right" },
                { "placeholder", Common.Tools.DicValueString(gDic, "powerhelp")},
                { "keyboard", "number"},
                { "splitter", true}
            }, null, OnPowerChanged, null));
            carG.Root.Add(g);
        }

        /// <summary>
        /// Applies a picker selection. Choosing a level clears every downstream id and power, so a
        /// later level never refers to an old parent. Captions are not cleared, but UpdateTable
        /// shows "Выберите" whenever an id is empty.
        /// </summary>
        void OnPopupChange(string key, System.Collections.Generic.Dictionary<string,object> res)
        {
            if (key == "type")
            {
                gDic["type"] = Common.Tools.DicValueString(res, "Id");
                gDic["typecaption"] = Common.Tools.DicValueString(res, "Name");
                gDic["year"] = "";
                gDic["mark"] = "";
                gDic["model"] = "";
                gDic["modify"] = "";
                gDic["dvig"] = "";
                gDic["power"] = "";
            }
            if (key == "year")
            {
                gDic["year"] = Common.Tools.DicValueString(res, "key");
                gDic["yearcaption"] = Common.Tools.DicValueString(res, "value");
                gDic["mark"] = "";
                gDic["model"] = "";
                gDic["modify"] = "";
                gDic["dvig"] = "";
                gDic["power"] = "";
            }
            if (key == "mark")
            {
                gDic["mark"] = Common.Tools.DicValueString(res, "ProducerId");
                gDic["markcaption"] = Common.Tools.DicValueString(res, "Name");
                gDic["model"] = "";
                gDic["modify"] = "";
                gDic["dvig"] = "";
                gDic["power"] = "";
            }
            if (key == "model")
            {
                gDic["model"] = Common.Tools.DicValueString(res, "ModelId");
                gDic["modelcaption"] = Common.Tools.DicValueString(res, "Name");
                gDic["modify"] = "";
                gDic["dvig"] = "";
                gDic["power"] = "";
            }
            if (key == "modify")
            {
                gDic["modify"] = Common.Tools.DicValueString(res, "ModelTypeId");
                gDic["modifycaption"] = Common.Tools.DicValueString(res, "Name");
                gDic["dvig"] = "";
                gDic["power"] = "";
            }
            if (key == "dvig")
            {
                gDic["dvig"] = Common.Tools.DicValueString(res, "EngineId");
                gDic["dvigcaption"] = Common.Tools.DicValueString(res, "Name");
                gDic["power"] = "";
            }
            // Modification and engine rows carry HorsePower. A value that passes the digits-only
            // check fills power, and any other text becomes the placeholder.
            if ((key == "dvig") || (key=="modify"))
            {
                if (Common.Utils.IsJustSignes(Common.Tools.DicValueString(res, "HorsePower").Trim(), "0123456789"))
                {
                    gDic["power"] = Common.Tools.DicValueString(res, "HorsePower").Trim();
                    gDic["powerhelp"] = "";
                }
                else
                {
                    gDic["power"] = "";
                    gDic["powerhelp"] = Common.Tools.DicValueString(res, "HorsePower");
                }
            }
            UpdateTable();
            // After a type or year pick, autocomplit is set so the next step tries to fill itself
            // from constList rather than opening a picker. With constList null, that step simply
            // returns and waits for a tap.
            if (key == "type")
            {
                autocomplit = true;
                LoadList("year");
            }
            if (key == "year" && (Common.Tools.DicValueString(gDic, "type") != ""))
            {
                autocomplit = true;
                LoadList("mark");
            }
        }

        /// <summary>
        /// Works in two modes. With gr null, it returns every distinct GroupId in constList in
        /// first-seen order. With gr given, it removes each group that has a row for option oid
        /// with a value other than val, then returns the same list object changed in place. Groups
        /// with no row for oid survive. For example, rows g1(1,"2"), g2(1,"3") and g3(70,"5") with
        /// gr [g1,g2,g3], oid "1" and val "2" leave [g1,g3].
        /// </summary>
        List<string> Groups(List<string> gr, string oid, string val)
        {
            List<string> list = new List<string>();
            foreach (Dictionary<string, object> d in constList)
            {
                if (gr == null)
                {
                    if (list.IndexOf(Common.Tools.DicValueString(d, "GroupId")) < 0)
                    {
                        list.Add(Common.Tools.DicValueString(d, "GroupId"));
                    }
                }
                if ((gr != null) && (Common.Tools.DicValueString(d, "OptionId") == oid) && (Common.Tools.DicValueString(d, "Value") != val))
                {
                    gr.Remove(Common.Tools.DicValueString(d, "GroupId"));
                }
            }
            if (gr == null)
                return list;
            else return gr;
        }

        /// <summary>
        /// Collects the Value of every row for option oid whose group is in gr. Duplicates are
        /// kept, one per matching row. With the rows above, gr [g1,g2] and oid "1" give ["2","3"].
        /// gr must not be null.
        /// </summary>
        List<string> GroupValues(List<string> gr, string oid)
        {
            List<string> list = new List<string>();
            foreach (Dictionary<string, object> d in constList)
            {
                if ((gr.IndexOf(Common.Tools.DicValueString(d, "GroupId")) >= 0) && (Common.Tools.DicValueString(d, "OptionId") == oid))
                {
                    list.Add(Common.Tools.DicValueString(d, "Value"));
                }
            }
            return list;
        }

        /// <summary>
        /// Applies an automatically chosen modification and its horsepower. Here the placeholder
        /// text is trimmed, unlike in OnPopupChange. The table is only redrawn while autocomplit is
        /// still set.
        /// </summary>
        void OnModifyChange(Dictionary<string, object> res)
        {
            gDic["modify"] = Common.Tools.DicValueString(res, "ModelTypeId");
            gDic["modifycaption"] = Common.Tools.DicValueString(res, "Name");
            if (Common.Utils.IsJustSignes(Common.Tools.DicValueString(res, "HorsePower").Trim(), "0123456789"))
            {
                gDic["power"] = Common.Tools.DicValueString(res, "HorsePower").Trim();
                gDic["powerhelp"] = "";
            }
            else
            {                
                gDic["power"] = "";
                gDic["powerhelp"] = Common.Tools.DicValueString(res, "HorsePower").Trim();
            }
            if (autocomplit)
                UpdateTable();
        }

        /// <summary>
        /// Returns the year range as Point(first, last). With constList, groups are narrowed by the
        /// selected type. The first year is the smallest option "-1" value and the last is the
        /// largest option "-2" value. Either end falls back to 1980 or the current year when there
        /// are no values or fewer values than groups. Then MinYear can raise the lower end and
        /// MaxYear can lower the upper end.
        /// </summary>
        Point YearInterval()
        {
            int x = -1;
            int x2 = -1;
            if (this.constList != null)
            {
                List<string> li = Groups(null, null, null);
                if (Common.Tools.DicValueString(gDic, "type") != "")
                    li = Groups(li, "1", Common.Tools.DicValueString(gDic, "type"));
                List<string> l2 = GroupValues(li, "-1");
                if (l2 != null)
                {
                    foreach (string s in l2)
                    {
                        if ((x < 0) || (x > Common.Tools.ToInt(s)))
                        {
                            x = Common.Tools.ToInt(s);
                        }
                    }
                    // The count test means every surviving group must give a value. For example,
                    // two groups with only one "-1" value give 1980.
                    if ((x < 0) || (l2.Count < li.Count))
                        x = 1980;
                }
                l2 = GroupValues(li, "-2");
                if (l2 != null)
                {
                    foreach (string s in l2)
                    {
                        if ((x2 < 0) || (x2 < Common.Tools.ToInt(s)))
                        {
                            x2 = Common.Tools.ToInt(s);
                        }
                    }
                    if ((x2 < 0) || (l2.Count < li.Count))
                        x2 = System.DateTime.Now.Year;
                }
            }
            else
            {
                x = 1980;
                x2 = System.DateTime.Now.Year;
            }
            // MinYear only raises the lower bound. With a computed 2005 and MinYear "2000", the
            // bound stays 2005.
            if (Common.Tools.DicValueString(gDic, "MinYear") != "")
                if (x < Common.Tools.ToDouble(Common.Tools.DicValueString(gDic, "MinYear")))
                    x = (int)Common.Tools.ToDouble(Common.Tools.DicValueString(gDic, "MinYear"));
            if (Common.Tools.DicValueString(gDic, "MaxYear") != "")
                if (x2 > Common.Tools.ToDouble(Common.Tools.DicValueString(gDic, "MaxYear")))
                    x2 = (int)Common.Tools.ToDouble(Common.Tools.DicValueString(gDic, "MaxYear"));
            return new Point(x, x2);
        }

        /// <summary>
        /// Sets "selected" to true on every row whose keyfield equals key and false on the rest. It
        /// writes into the row dictionaries themselves, so the flags stay on typeList and markList
        /// rows between pickers.
        /// </summary>
        void SelectKey(ref List<Dictionary<string, object>> ds, string keyfield, string key)
        {
            foreach (Dictionary<string, object> d in ds)
            {
                if (Common.Tools.DicValueString(d, keyfield) == key)
                    d["selected"] = true;
                else
                    d["selected"] = false;
            }
        }
        
        /// <summary>
        /// Builds a picker description with KeyField, ListField, Data, Title, ActiveField and Key.
        /// App.PopupPicker later passes the key and the chosen row to OnPopupChange.
        /// </summary>
        void AskPopup(string tp)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            if (tp == "type")
            {
                List<Dictionary<string, object>> ds = typeList;
                // With constraints loaded, only types that appear in some constraint group are
                // offered. Unlike make and model, there is no fallback to the full list when none
                // match.
                if (this.constList != null)
                {
                    List<string> li = Groups(null, null, null);
                    List<string> l2 = GroupValues(li, "1");
                    ds = GroupValueNames(typeList, l2, "Id");
                }
                SelectKey(ref ds, "Id", Common.Tools.DicValueString(gDic, "type"));
                d["KeyField"] = "Id";
                d["ListField"] = "Name";
                d["Data"] = ds;
                d["Title"] = "Тип ТС";
            }
            if (tp == "year")
            {
                Point p = YearInterval();
                System.Collections.Generic.List<Dictionary<string, object>> ds = new List<Dictionary<string, object>>();
                // Adds one row per year, both ends included. A range of 1980 to 1982 gives three
                // rows, and a reversed range gives none.
                for (int i = (int)p.X; i <= (int)p.Y; i++)
                    ds.Add(new Dictionary<string, object>() { { "key", i.ToString() }, { "value", i.ToString()}, {"selected", false} });
                SelectKey(ref ds, "key", Common.Tools.DicValueString(gDic, "year"));
                d["KeyField"] = "key";
                d["ListField"] = "value";
                d["Data"] = ds;
                d["Title"] = "Год выпуска";
            }
            if (tp == "mark")
            {
                List<Dictionary<string, object>> ds = markList;
                if (this.constList != null)
                {
                    List<string> li = Groups(null, null, null);
                    li = Groups(li, "1", Common.Tools.DicValueString(gDic, "type"));
                    List<string> l2 = GroupValues(li, "70");
                    ds = GroupValueNames(markList, l2, "ProducerId");
                    // If the constraint filter leaves no makes, the full list is offered instead
                    // of an empty picker.
                    if (ds.Count == 0)
                        ds = markList;
                }
                SelectKey(ref ds, "ProducerId", Common.Tools.DicValueString(gDic, "mark"));
                d["KeyField"] = "ProducerId";
                d["ListField"] = "Name";
                d["Data"] = ds;
                d["Title"] = "Марка";
            }
            if (tp == "model")
            {
                // At this point markList holds the Car/Models response loaded by OnModelOk.
                List<Dictionary<string, object>> ds = markList;
                if (this.constList != null)
                {
                    List<string> li = Groups(null, null, null);
                    li = Groups(li, "1", Common.Tools.DicValueString(gDic, "type"));
                    li = Groups(li, "70", Common.Tools.DicValueString(gDic, "mark"));
                    List<string> l2 = GroupValues(li, "59");
                    ds = GroupValueNames(markList, l2, "ModelId");
                    if (ds.Count == 0)
                        ds = markList;
                }
                SelectKey(ref ds, "ModelId", Common.Tools.DicValueString(gDic, "model"));
                d["KeyField"] = "ModelId";
                d["ListField"] = "Name";
                d["Data"] = ds;
                d["Title"] = "Модель";
            }
            // Engines are offered exactly as fetched, with no constraint filtering.
            if (tp == "dvig")
            {
                SelectKey(ref markList, "EngineId", Common.Tools.DicValueString(gDic, "dvig"));
                d["KeyField"] = "EngineId";
                d["ListField"] = "Name";
                d["Data"] = markList;
                d["Title"] = "Тип двигателя";
            }
            // Each modification row gets a "subdetails" table of engine volume, horsepower, engine
            // model, fuel, drive and transmission. When a "split" list is stored, only the listed
            // ids get subdetails. Every row is still offered in the picker either way.
            if (tp == "modify")
            {
                List<Dictionary<string, object>> ds = markList;
                List<string> split = (List<string>)Common.Tools.DicValue(gDic, "split");
                foreach (System.Collections.Generic.Dictionary<string,object> dd in ds)
                {
                    if ((split==null) || (split.IndexOf(Common.Tools.DicValueString(dd, "ModelTypeId")) >= 0))
                    {
                    List<Dictionary<string, object>> sdd = new System.Collections.Generic.List<Dictionary<string, object>>();
                    sdd.Add(new System.Collections.Generic.Dictionary<string, object>() { { "key", "Объём двигателя" }, { "value", Common.Tools.DicValueString(dd, "Litres") }});
                    sdd.Add(new System.Collections.Generic.Dictionary<string, object>() { { "key", "Лошадиные силы " }, { "value", Common.Tools.DicValueString(dd, "HorsePower") }});
                    sdd.Add(new System.Collections.Generic.Dictionary<string, object>() { { "key", "Модель двигателя" }, { "value", Common.Tools.DicValueString(dd, "EngineModel") }});
                    sdd.Add(new System.Collections.Generic.Dictionary<string, object>() { { "key", "Тип топлива" }, { "value", Common.Tools.DicValueString(dd, "EngineType") } });
                    sdd.Add(new System.Collections.Generic.Dictionary<string, object>() { { "key", "Тип привода" }, { "value", Common.Tools.DicValueString(dd, "DriveType") } });
                    sdd.Add(new System.Collections.Generic.Dictionary<string, object>() { { "key", "Тип трансмиссии" }, { "value", Common.Tools.DicValueString(dd, "TransType") } });
                    dd["subdetails"] = sdd;
                    }
                }
                SelectKey(ref ds, "ModelTypeId", Common.Tools.DicValueString(gDic, "modify"));
                d["KeyField"] = "ModelTypeId";
                d["ListField"] = "Name";
                d["Data"] = ds;
                d["Title"] = "Модификация";
            }
            d["ActiveField"] = "selected";
            d["Key"] = tp;
            App.PopupPicker(this, d, OnPopupChange);
        }

        /// <summary>
        /// Shared failure callback for every request on this page. It re-enables the page and hides
        /// the spinner. If the authorisation check handles the failure, it stops there. A message
        /// starting with the 23-character "Не найдено ни одного ТС" prefix and running past it
        /// triggers the same AutoCompleteParams fallback as an empty VIN result. Any other message
        /// is shown in a dialog.
        /// </summary>
        async void Error(string st)
        {
            IsEnabled = true;
            Common.Tools.Waiting(this, false);
            if (await App.CheckAuthorize(main, this, null))
            {
                return;
            }
            st = App.Message(st);
            if (st.Length>23 && st.Substring(0,23)=="Не найдено ни одного ТС")
            {
                string url = Common.Tools.urlroot2 + "Car/AutoCompleteParams/" + Common.Utils.EncodeUrl(Common.Tools.DicValueString(gDic, "vin"));
                Common.Utils.GetUrlContent(url, VinOk, Error, App.Maintoken);
            }
            else
            {
				App.MessageDialog(this, "Ошибка", st);
            }
        }

        /// <summary>
        /// Keeps each row of sds whose key field equals any value in vs, in sds order, and each row
        /// only once. For example, typeList ids 1, 2 and 3 with vs ["2","2","3"] give the rows for
        /// 2 and 3.
        /// </summary>
        List<Dictionary<string,object>> GroupValueNames(List<Dictionary<string, object>> sds, List<string> vs, string key)
        {
            List<Dictionary<string, object>> res = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> sd in sds)
            {
                foreach (string v in vs)
                {
                    if (v == Common.Tools.DicValueString(sd, key))
                    {
                        res.Add(sd);
                        break;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Returns true when the list is non-empty and every entry equals the first. ["5","5"]
        /// gives true, ["5","6"] gives false, and an empty list gives false.
        /// </summary>
        bool GroupValuesSame(List<string> li)
        {
            if (li.Count == 0)
                return false;
            if (li.Count == 1)
                return true;
            for (int i = 2; i <= li.Count; i++)
            {
                if (li[i - 1] != li[0])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Without autocomplit, opens the type picker. Otherwise it auto-selects the type when the
        /// constraint groups allow exactly one. If YearInterval then collapses to a single year,
        /// that year is set as well. When all groups agree on one make and a year is set, the chain
        /// continues to the year step.
        /// </summary>
        void OnTypeOk(string st)
        {
            if (!autocomplit)
            {
                AskPopup("type");
                return;
            }
            autocomplit = false;
            List<string> li1 = Groups(null, null, null);
            List<string> li = GroupValues(li1, "1");
            List<Dictionary<string, object>> ds = GroupValueNames(typeList, li, "Id");
            if (ds.Count == 1)
            {
                gDic["type"] = ds[0]["Id"];
                gDic["typecaption"] = ds[0]["Name"];
                Point p = YearInterval();
                // A single-year range, such as 2015 to 2015, fixes the year without asking.
                if ((int)p.X == (int)p.Y)
                {
                    gDic["year"] = ((int)p.X).ToString();
                }
                UpdateTable();
                List<string> li2 = GroupValues(li1, "70");
                if (GroupValuesSame(li2))
                {
                    if (Common.Tools.DicValueString(gDic, "year") != "")
                    {
                        autocomplit = true;
                        OnYearOk(null);
                    }
                }
            }
        }

        /// <summary>
        /// Without autocomplit, opens the year picker. Otherwise it sets nothing itself and only
        /// decides whether to fetch makes. That happens when the groups allow a single type, a year
        /// is set, and every group names the same make.
        /// </summary>
        void OnYearOk(string st)
        {
            if (!autocomplit)
            {
                AskPopup("year");
                return;
            }
            autocomplit = false;
            if (this.constList == null)
                return;
            List<string> li1 = Groups(null, null, null);
            List<string> li = GroupValues(li1, "1");
            List<Dictionary<string, object>> ds = GroupValueNames(typeList, li, "Id");
            if (ds.Count == 1)
            {
                if (Common.Tools.DicValueString(gDic, "year") != "")
                {
                    List<string> li2 = GroupValues(li1, "70");
                    if (GroupValuesSame(li2))
                    {
                        if (Common.Tools.DicValueString(gDic, "year") != "")
                        {
                            autocomplit = true;
                            LoadList("mark");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Caches the make list, then either opens the picker or narrows the groups by type. If
        /// exactly one fetched make matches, it is selected and models are fetched, provided a year
        /// is set.
        /// </summary>
        void OnMarkOk(string st)
        {
            markList = Common.Utils.DatasetFromString(st);
            if (!autocomplit)
            {
                AskPopup("mark");
                return;
            }
            autocomplit = false;
            if (this.constList == null)
                return;
            List<string> li = Groups(null, null, null);
            li = Groups(li, "1", Common.Tools.DicValueString(gDic, "type"));
            List<string> li2 = GroupValues(li, "70");
            List<Dictionary<string, object>> ds = GroupValueNames(markList, li2, "ProducerId");
            if (ds.Count==1)
            {
                gDic["mark"] = ds[0]["ProducerId"];
                gDic["markcaption"] = ds[0]["Name"];
                UpdateTable();
                if (Common.Tools.DicValueString(gDic, "year") != "")
                {
                    autocomplit = true;
                    LoadList("model");
                }
            }
        }

        /// <summary>
        /// Caches the model list. In auto mode, it narrows the groups by type and make and selects
        /// the model when exactly one matches. It then narrows by model and stores the modification
        /// ids (option "71") under "modifysplit". When those ids all agree, modifications are
        /// fetched.
        /// </summary>
        void OnModelOk(string st)
        {
            markList = Common.Utils.DatasetFromString(st);
            if (!autocomplit)
            {
                AskPopup("model");
                return;
            }
            autocomplit = false;
            if (this.constList == null)
                return;
            List<string> li = Groups(null, null, null);
            li = Groups(li, "1", Common.Tools.DicValueString(gDic, "type"));
            li = Groups(li, "70", Common.Tools.DicValueString(gDic, "mark"));
            List<string> li2 = GroupValues(li, "59");
            List<Dictionary<string, object>> ds = GroupValueNames(markList, li2, "ModelId");
            if (ds.Count == 1)
            {
                gDic["model"] = ds[0]["ModelId"];
                gDic["modelcaption"] = ds[0]["Name"];
                UpdateTable();
                if (Common.Tools.DicValueString(gDic, "year") != "")
                {
                    autocomplit = true;
                    li = Groups(li, "59", Common.Tools.DicValueString(gDic, "model"));
                    List<string> li2t = GroupValues(li, "71");
                    gDic["modifysplit"] = li2t;
                    if (GroupValuesSame(li2t))
                    {
                        LoadList("modify");
                    }
                }
                else gDic["modifysplit"] = null;
            }
        }

        /// <summary>
        /// Caches the modification list. In auto mode, it applies a modification only when exactly
        /// one matches the groups narrowed by type, make and model. autocomplit is not cleared
        /// here, so OnModifyChange also redraws the table.
        /// </summary>
        void OnModifyOk(string st)
        {
            markList = Common.Utils.DatasetFromString(st);
            if (!autocomplit)
            {
                AskPopup("modify");
                return;
            }
            List<string> li = Groups(null, null, null);
            li = Groups(li, "1", Common.Tools.DicValueString(gDic, "type"));
            li = Groups(li, "70", Common.Tools.DicValueString(gDic, "mark"));
            li = Groups(li, "59", Common.Tools.DicValueString(gDic, "model"));
            List<string> li2 = GroupValues(li, "71");
            List<Dictionary<string, object>> ds = GroupValueNames(markList, li2, "ModelTypeId");
            if (ds.Count == 1)
            {
                OnModifyChange(ds[0]);
            }
        }

        /// <summary>
        /// Engine lists never auto-select. The picker always opens.
        /// </summary>
        void OnDvigOk(string st)
        {
            markList = Common.Utils.DatasetFromString(st);
            AskPopup("dvig");
        }

        /// <summary>
        /// A tap on a row cancels automatic selection and loads that row's list. The keyboard is
        /// hidden 200 ms later.
        /// </summary>
        void OnRowClick(object sender, EventArgs e)
        {
            autocomplit = false;
            string s = Common.Tools.CellKey(sender);
            Device.StartTimer(TimeSpan.FromMilliseconds(200.0), () => {
                Common.PlatformApp.HideKeyboard();
                return false;
            });
            LoadList(s);
        }

        /// <summary>
        /// Handles the Car/Create response: a CarType array, MinYear and VinRegExPattern. Rows with
        /// an empty Name are dropped, and every remaining row starts unselected. MaxYear is stored
        /// as null.
        /// </summary>
        void OnCarTypeOk(string st)
        {
            Common.Tools.Waiting(this, false);
            Dictionary<string, object> tds = Common.Utils.DictFromString(st);
            typeList = Common.Utils.DatasetFromString(Common.Utils.JsonFromObject(tds["CarType"], true));
            // Walks from the end so RemoveAt does not shift rows still to be visited. Removing
            // index 2 of 4 leaves indices 0 and 1 where they were.
            for (int i = typeList.Count; i >= 1; i--)
            {
                typeList[i - 1]["selected"] = false;
                if (Common.Tools.DicValueString(typeList[i - 1], "Name") == "")
                    typeList.RemoveAt(i - 1);
            }
            gDic["MinYear"] = Common.Tools.DicValueString(tds, "MinYear");
            gDic["MaxYear"] = null;
            gDic["VinRegExPattern"] = Common.Tools.DicValueString(tds, "VinRegExPattern");
        }

        /// <summary>
        /// Resets all selection ids, their captions, and power. vin, Title, Image and powerhelp
        /// stay as they are. The next UpdateTable restores the default header because model is now
        /// empty.
        /// </summary>
        void ClearSerach()
        {
            gDic["type"] = "";
            gDic["typecaption"] = "";
            gDic["year"] = "";
            gDic["yearcaption"] = "";
            gDic["mark"] = "";
            gDic["markcaption"] = "";
            gDic["model"] = "";
            gDic["modelcaption"] = "";
            gDic["modify"] = "";
            gDic["modifycaption"] = "";
            gDic["dvig"] = "";
            gDic["dvigcaption"] = "";
            gDic["power"] = "";
        }

        /// <summary>
        /// Keeps only characters whose upper-case form is a digit or a Latin letter A to Z, in
        /// their original case. Spaces, punctuation and other alphabets are dropped. For example,
        /// "ab-12 c" becomes "ab12c".
        /// </summary>
        string CorrectVin(string st)
        {
            string res = "";
            string resOld = "01234567890ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            foreach (char c in st)
            {
                foreach (char c2 in resOld)
                    if (c.ToString().ToUpper() == c2.ToString())
                    {
                        res += c.ToString();
                        break;
                    }
            }
            return res;
        }

        /// <summary>
        /// Runs each time the page appears, including when the camera page closes. Work is delayed
        /// 200 ms, then the type list is fetched once and the table redrawn. A pending scanned VIN
        /// is cleaned and looked up.
        /// </summary>
        protected override void OnAppearing()
        {
            IsEnabled = true;
            App.UpdateColorScheme();
            Common.PlatformApp.StatusBarStyle(App.ColorStatusBar);
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                Common.Tools.ToLogString("CarAddAppear");
                // The type request is asynchronous, so the UpdateTable below runs before typeList
                // arrives.
                if (typeList == null)
                {
                    Common.Tools.Waiting(this, true);
                    Common.Utils.GetUrlContent(Common.Tools.urlroot2 + "Car/Create", OnCarTypeOk, Error, App.Maintoken);
                }
                UpdateTable();
                if (vincomplete)
                {
                    vincomplete = false;
                    ClearSerach();
                    // A scan that cleans to an empty VIN starts no lookup and shows no error.
                    gDic["vin"] = CorrectVin(Common.Tools.DicValueString(gDic, "vin"));
                    if (Common.Tools.DicValueString(gDic, "vin") != "")
                    {
                        string url = Common.Tools.urlroot2 + "Car/Vin/" + Common.Utils.EncodeUrl(Common.Tools.DicValueString(gDic, "vin"));
                        Common.Utils.GetUrlContent(url, VinCheckOk, Error, App.Maintoken);
                    }
                }

                return false;
            });
        }

        /// <summary>
        /// Handler with an empty body.
        /// </summary>
        public void EnterClick(object sender, EventArgs e)
        {
        }
    }
}
