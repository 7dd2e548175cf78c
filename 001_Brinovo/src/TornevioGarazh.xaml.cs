/*
 * Builds the garage screen for the current car. ReloadData runs four loads side by side: the car
 * list, coupons, the maintenance interval and notepad entries. When all four finish, FillCar
 * rebuilds the scroll view from the page fields and from App.Car, showing sections for car
 * details, part search, maintenance parts, the maintenance calendar, coupons, the notepad and car
 * removal. Choosing another car, saving mileage or deleting the car forces the interval and notes
 * to reload and then calls FillCar again. The notepad popup is redrawn by UpdateNote from
 * gNoteList, whose entries also carry a client-side "checked" flag.
 */
using Common;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using static Common.Tools;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TornevioGarazh : ContentPage
    {
        private int gflag;
        private Dictionary<string, object> gDic;
        /// <summary>
        /// Parsed interval response for App.Car, or null when there is no car or the request
        /// failed. FillCar skips the whole calendar section while this is null.
        /// </summary>
        private Dictionary<string, object> gToInterval;
        /// <summary>
        /// Null means the notes must be fetched again. ReloadData and FillCar both call ReloadNote
        /// when they find it null. Several handlers set it to null after a note is added.
        /// </summary>
        private List<Dictionary<string, object>> gNoteList;
        /// <summary>
        /// FillCar reads Count without a null check, so ReloadData must have filled this list
        /// before the first FillCar.
        /// </summary>
        private List<Dictionary<string, object>> gCuponList = null;
        /// <summary>
        /// Created once by CarMenu after the first load completes. RemoveBlock calls Init on it
        /// again after the garage changes.
        /// </summary>
        private TornevioCarMenu gTornevioCarMenu;

        /// <summary>
        /// Hides the waiting indicator first so a failed request never leaves it on screen.
        /// App.CheckAuthorize gets the first chance to handle the failure, and when it returns true
        /// no dialog is shown.
        /// </summary>
        private async void Error(string message)
        {
            Tools.Waiting(this, false);
            if (await App.CheckAuthorize(main, this))
                return;
            Tools.MessageDialog(MessageDialogType.Error, "Ошибка", App.Message(message));
        }

        /// <summary>
        /// Calls fin with the interval dictionary for App.Car. It calls fin with null when there is
        /// no car, when loading the car list fails, or when the request fails.
        /// </summary>
        private void ReloadToInterval(Action<Dictionary<string, object>> fin)
        {
            string url;

            if (App.Car == null)
            {
                if (App.CarList == null)
                {
                    // гараж еще загружается: календарь - его автомобиля, после загрузки
                    TornevioTools.ReloadCars(() =>
                    {
                        // After the car list arrives, a current car is chosen and the method calls
                        // itself once more. That second pass takes the request branch, because
                        // App.Car is now set.
                        App.CurrentCar(App.CarList);
                        if (App.Car != null)
                            ReloadToInterval(fin);
                        else
                            fin(null);
                    }, (string st) =>
                    {
                        fin(null);
                    });
                    return;
                }
                // The car list is loaded but no current car could be chosen, for example an empty
                // garage, so there is nothing to request.
                fin(null);
                return;
            }
            url = urlroot2 + "Catalogs/TO/Interval/" + DicValueString(App.Car, "CarId");
            Utils.GetUrlContent(url,
                (string st) =>
                {
                    Dictionary<string, object> d;

                    // The whole response body is handed on as a dictionary. FillCar later reads
                    // keys such as Items, ActualMileage and LastToDate from it.
                    d = Utils.DictFromString(st);
                    fin(d);
                }, (string st) =>
                    {
                        fin(null);
                    }, App.Maintoken);
        }

        /// <summary>
        /// Replaces gNoteList with the notepad entries of the current car. When fin runs, gNoteList
        /// is a list (possibly empty) on every path, never null.
        /// </summary>
        private void ReloadNote(Action fin)
        {
            string url;

            if (DicValueString(App.Car, "CarId") == "")
            {
                gNoteList = new List<Dictionary<string, object>>();
                fin();
                return;
            }

            url = urlroot2 + "Notepad/" + DicValueString(App.Car, "CarId") + "/1/99";
            Utils.GetUrlContent(url,
                (string st) =>
                {
                    var d = Utils.DictFromString(st);
                    // A response without Items is treated as an empty notepad rather than an
                    // error.
                    if (d.ContainsKey("Items"))
                        gNoteList = Utils.DatasetFromString(Utils.JsonFromObject(d["Items"]));
                    else
                        gNoteList = new List<Dictionary<string, object>>();
                    fin();
                }, (string st) =>
                {
                    // Even on failure the list is set to empty and fin is called. This lets a
                    // caller waiting on fin, such as ReloadData's counter, still reach completion.
                    Error(st);
                    gNoteList = new List<Dictionary<string, object>>();
                    fin();
                }, App.Maintoken);
        }

        /// <summary>
        /// Each of the four branches either starts a load, when its data is missing or its force
        /// flag is set, or counts itself as done at once. Example: ReloadData(false, false, true,
        /// true) with cars and coupons already loaded raises fincount to 2 synchronously. The
        /// interval and notes callbacks raise it to 3 and 4 later, and the fourth increment runs
        /// fin.
        /// </summary>
        private void ReloadData(bool forcecar, bool forcecupon, bool forceinterval, bool forcenote, Action fin)
        {
            int fincount = 0;

            Tools.Waiting(this, true);
            // Called after every increment, so fin runs only on the call that makes the count
            // exactly 4. A branch that never reports leaves the waiting indicator visible and fin
            // uncalled.
            Action CheckFin = () =>
                {
                    if (fincount == 4)
                    {
                        Tools.Waiting(this, false);
                        fin();
                    }
                };

            // When the car list is null, this branch reloads it even if forcecar is false.
            // RemoveBlock relies on that after clearing App.CarList.
            if (App.CarList == null | forcecar)
                TornevioTools.ReloadCars(() =>
                {
                    App.CurrentCar(App.CarList);
                    // A fresh car list may change the current car, so the notes are marked for
                    // reload rather than kept.
                    gNoteList = null;
                    fincount++;
                    CheckFin();
                }, (string st) =>
                {
                    Error("Ошибка загрузки списка автомобилей.");
                    fincount++;
                    CheckFin();
                });
            else
            {
                // A cached list with no current car still gets one chosen, so the later branches
                // and FillCar see App.Car when possible.
                if (App.Car == null)
                    App.CurrentCar(App.CarList);
                fincount++;
                CheckFin();
            }

            // Coupons are requested for the user's office id. The result is copied into a new
            // list, so the page holds its own list object.
            if (gCuponList == null | forcecupon)
                TornevioTools.CuponReload(DicValueString(App.UserDic, "OfficeId"), (List<Dictionary<string, object>> cl) =>
                {
                    gCuponList = new List<Dictionary<string, object>>(cl);
                    fincount++;
                    CheckFin();
                });
            else
            {
                fincount++;
                CheckFin();
            }

            if (gToInterval == null | forceinterval)
            {
                ReloadToInterval((Dictionary<string, object> to) =>
                {
                    // A null result stays null, which hides the calendar section; otherwise the
                    // dictionary is copied.
                    gToInterval = to == null ? null : new Dictionary<string, object>(to);
                    fincount++;
                    CheckFin();
                });
            }
            else
            {
                fincount++;
                CheckFin();
            }

            if (gNoteList == null | forcenote)
                ReloadNote(() =>
                {
                    fincount++;
                    CheckFin();
                });
            else
            {
                fincount++;
                CheckFin();
            }
        }
        
        /// <summary>
        /// Overlays the car selector below the top grid. Picking a car forces the interval and
        /// notes to reload, because both depend on the car id, and then rebuilds the page.
        /// </summary>
        private void CarMenu()
        {
            gTornevioCarMenu = new TornevioCarMenu(this, (Dictionary<string, object> d) =>
            {
                ReloadData(false, false, true, true, () =>
                {
                    FillCar();
                });
            });
            main.Children.Add(gTornevioCarMenu);
            // Spans the full screen width at TopGrid, with the height the menu requested for
            // itself.
            AbsoluteLayout.SetLayoutBounds(gTornevioCarMenu, new Rectangle(0, TopGrid, Tools.Width, gTornevioCarMenu.HeightRequest));
            gTornevioCarMenu.Init();
        }
        
        /// <summary>
        /// The dictionary argument is copied, so later changes by the caller do not reach gDic. The
        /// car menu is built only in the ReloadData completion, after the car list exists.
        /// </summary>
        public TornevioGarazh(int flag, Dictionary<string, object> dic)
        {
            InitializeComponent();

            gflag = flag;
            if (dic != null)
                gDic = new Dictionary<string, object>(dic);
            else
                gDic = new Dictionary<string, object>();
            
            NavigationPage.SetHasNavigationBar(this, false);
            // On iOS the page is presented full screen when shown modally.
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetModalPresentationStyle(Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);
            scrlG.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            
            TornevioTools.BottomMenu(main, "garazh");
            // Only the "right" caption action is handled; it opens the search page in mode 1.
            TornevioTools.TornevioCaption(main, "ГАРАЖ", null, ColorRenlevexScheme + "renlevex_capsearch.png", (string cap) =>
            {
                if (cap == "right")
                    Navigation.PushAsync(new TornevioSearch(1, null));
            });
            // Interval and notes are forced even on first load. Cars and coupons load only if they
            // are not cached yet.
            ReloadData(false, false, true, true, () =>
            {
                CarMenu();
                FillCar();
            });
            SizeChanged += (object sender, EventArgs e) =>
            {
                // The scroll view starts 50 below the top grid, and the same 50 is subtracted from
                // its height. Its bottom edge therefore stays at Height − BottomTabBar −
                // BottomWindow. Example: Height 800, TopGrid 40, BottomTabBar 60, BottomWindow 0
                // gives top 90 and height 650.
                AbsoluteLayout.SetLayoutBounds(scrlG, new Rectangle(0, TopGrid + 50, Width, Height - App.BottomTabBar - Tools.TopGrid - 50 - BottomWindow));
            };
        }

        /// <summary>
        /// Needs gNoteList to be non-null. With entries it offers to open the notepad popup; with
        /// none it offers to add the first entry.
        /// </summary>
        private void NoteBlock()
        {
            scrlG.FrameStart();
            
            scrlG.ChildAddLabel("Блокнот", "MiddleBold", ColorRenlevexText);
            if (gNoteList.Count > 0)
            {
                scrlG.ChildAdd(new TornevioCell("info", new Dictionary<string, object>() {
                        { "caption", "Есть недавние записи для вашего автомобиля." },
                        { "captioncolor", Tools.ColorRenlevexText },
                        { "rightmargin", "40" },
                        { "backgroundcolor", ColorRenlevexFrame },
                        { "height", 30 }
                }));
                scrlG.ChildAddSpace(10);
                scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Открыть блокнот", Tools.Width - 40, (object o, EventArgs e) =>
                    {
                        // Returns early when TornevioPopupCheck reports true for the "Notebook"
                        // key, before a new popup is created.
                        if (Tools.TornevioPopupCheck(main, "Notebook"))
                            return;

                        var tornevio = new TornevioPopup("Notebook", main, "Блокнот");
                        // The popup content is built before Show, so it opens already filled.
                        UpdateNote(tornevio);
                        tornevio.Show();
                    }));
            }
            else
            {
                scrlG.ChildAdd(new TornevioCell("info", new Dictionary<string, object>() {
                        { "caption", "Быстрый доступ к нужным деталям и другим товарам" },
                        { "captioncolor", ColorRenlevexText },
                        { "rightmargin", "60" },
                        { "backgroundcolor", ColorRenlevexFrame }
                }));
                scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Добавить запись", Tools.Width - 40, (object o, EventArgs e) =>
                    {
                        // After a note is added the list is nulled, so the FillCar that follows
                        // fetches the notes again and switches to the non-empty layout.
                        TornevioTools.NewNoteCard(this, () =>
                            {
                                gNoteList = null;
                                FillCar();
                            });
                    }));
            }
            scrlG.FrameEnd();
        }

        /// <summary>
        /// Joins two values on separate lines when both are present, otherwise returns whichever
        /// one is non-empty, trimmed. Example: ("A", "B") gives "A\r\nB", ("", "B") gives "B", and
        /// ("", "") gives "".
        /// </summary>
        private string CompToValue(string vl1, string vl2)
        {
            string vl = vl1;

            if (vl != "" && vl2 != "")
                vl += "\r\n" + vl2;
            else if (vl == "")
                vl = vl2;

            return vl.Trim();
        }

        /// <summary>
        /// Clears the scroll view and rebuilds every section in a fixed order. The car sections
        /// appear only with a current car. The calendar appears only when the interval has Items.
        /// Coupons always appear. The notepad and removal blocks come last and may be appended
        /// after an asynchronous note fetch.
        /// </summary>
        private void FillCar()
        {
            scrlG.ChildClear(true);
            if (App.Car != null)
            {
                scrlG.FrameStart();
                scrlG.ChildAddLabel("Характеристики", "MiddleBold", ColorRenlevexText);
                scrlG.ChildAdd(new TornevioCell("detail", new Dictionary<string, object>
                {
                    { "caption", "VIN (кузов №) "+DicValueString(App.Car, "Vin") },
                    { "captioncolor", ColorRenlevexText },
                    { "rightmargin", "40" },
                    { "height", 30 },
                    { "nextimage", ColorRenlevexScheme+"renlevex_detail.png" },
                    { "backgroundcolor", Tools.ColorRenlevexFrame }
                }, true, (string s1, object o1, string s2 ) =>
                {
                    // Returns early when TornevioPopupCheck reports true for "CarDetail", so no
                    // second detail card is opened.
                    if (Tools.TornevioPopupCheck(main, "CarDetail"))
                        return;
                        
                    TornevioTools.CarCard(App.Car, null, this);
                }));
                scrlG.FrameEnd();
                
                scrlG.FrameStart();
                scrlG.ChildAddLabel("Подбор автозапчастей", "MiddleBold", ColorRenlevexText);
                scrlG.ChildAdd(new TornevioCell("info", new Dictionary<string, object>
                {
                    { "caption", "Поможем подобраться запчасти на этот автомобиль." },
                    { "captioncolor", ColorRenlevexText },
                    { "rightmargin", "40" },
                    { "backgroundcolor", ColorRenlevexFrame }
                }));
                scrlG.ChildAddSpace(10);
                scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Подобрать", Tools.Width - 40, (object o, EventArgs e) =>
                {
                    // The search page is opened in mode 2 here, unlike the caption button, which
                    // uses mode 1.
                    Navigation.PushAsync(new TornevioSearch(2, null));
                }));
                scrlG.FrameEnd();

                scrlG.FrameStart();
                scrlG.ChildAddLabel("Запчасти для ТО", "MiddleBold", ColorRenlevexText);
                scrlG.ChildAdd(new TornevioCell("info", new Dictionary<string, object>
                {
                    { "caption", "Покажем запчасти для ТО на этот автомобиль." },
                    { "captioncolor", ColorRenlevexText },
                    { "rightmargin", "40" },
                    { "backgroundcolor", ColorRenlevexFrame },
                    { "height", 30 }
                }));
                scrlG.ChildAddSpace(10);
                scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Показать", Tools.Width - 40, (object o, EventArgs e) =>
                {
                    var d = new TornevioCatalog(2, null);
                    Navigation.PushAsync(d);
                }));
                scrlG.FrameEnd();
            }

            // Items is read as a string and parsed into a list. The calendar shows only when that
            // list has at least one row.
            if (gToInterval != null && Utils.DatasetFromString(DicValueString(gToInterval, "Items")).Count > 0)
            {
                scrlG.FrameStart();
                scrlG.ChildAddLabel("Календарь ТО", "MiddleBold", ColorRenlevexText);
                scrlG.ChildAddSpace(10);
                scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object>
                {
                    { "caption", "Актуальный пробег" },
                    { "captioncolor", Tools.ColorRenlevexGrayText },
                    { "leftvalign", "start" },
                    { "rightvalign", "start" },
                    { "right", CompToValue(DicValueString(gToInterval, "ActualMileage"), DicValueString(gToInterval, "BlogDate")) },
                    { "rightcolor", ColorRenlevexText },
                    { "rightmargin", 40 },
                    { "height", 20 },
                    { "backgroundcolor", ColorRenlevexFrame }
                }));
                scrlG.ChildAddSpace(10);
                scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object>
                {
                    { "caption", "Последнее ТО" },
                    { "captioncolor", Tools.ColorRenlevexGrayText },
                    { "leftvalign", "start" },
                    { "rightvalign", "start" },
                    { "right", CompToValue(DicValueString(gToInterval, "LastToMileage"), DicValueString(gToInterval, "LastToDate")) },
                    { "rightcolor", ColorRenlevexText },
                    { "rightmargin", 40 },
                    { "height", 30 },
                    { "backgroundcolor", ColorRenlevexFrame }
                }));
                scrlG.ChildAddSpace(10);
                scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object>
                {
                    { "caption", "Следующее ТО" },
                    { "captioncolor", Tools.ColorRenlevexGrayText },
                    { "leftvalign", "start" },
                    { "rightvalign", "start" },
                    { "right", CompToValue(DicValueString(gToInterval, "ExpectedToMileage"), DicValueString(gToInterval, "ExpectedToDate")) },
                    { "rightcolor", ColorRenlevexText },
                    { "rightmargin", 40 },
                    { "height", 30 },
                    { "backgroundcolor", ColorRenlevexFrame }
                }));
                scrlG.ChildAddSpace(10);
                scrlG.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "Редактировать пробег", Tools.Width - 40, (object o, EventArgs e) =>
                    {
                        EditMileage();
                    }));
                scrlG.ChildAddSpace(10);
                scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Показать календарь", Tools.Width - 40, (object o, EventArgs e) =>
                    {
                        CalendarToCard();
                    }));
                scrlG.FrameEnd();
            }

            scrlG.FrameStart();
            scrlG.ChildAddLabel("Персональные предложения", "MiddleBold", ColorRenlevexText);
            // With no coupons an explanatory cell is shown; otherwise only spacing precedes the
            // coupon cells.
            if (gCuponList.Count == 0)
                scrlG.ChildAdd(new TornevioCell("info", new Dictionary<string, object>
                {
                    { "caption", "Если у Вас есть промокод, добавьте его здесь и мы напомним о нем при оформлении нового заказа." },
                    { "captioncolor", ColorRenlevexText },
                    { "rightmargin", "40" },
                    { "backgroundcolor", ColorRenlevexFrame }
                }));
            else
                scrlG.ChildAddSpace(10);

            foreach (Dictionary<string, object> cdic in gCuponList)
            {
                // Writes an empty "checked" into each coupon dictionary held in gCuponList itself,
                // before the cell is built from that same dictionary.
                cdic["checked"] = "";
                scrlG.ChildAdd(new TornevioCell("cupon", cdic));
                scrlG.ChildAddSpace(10);
            }

            string caption = "Добавить промокод";
            if (gCuponList.Count > 0)
                caption = "Добавить новый промокод";
            scrlG.ChildAddSpace(10);
            scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Gray, caption, Tools.Width - 40, (object o, EventArgs e) =>
            {
                // After a coupon is added, the coupon list is fetched again and the whole page is
                // rebuilt, rather than the new coupon being inserted locally.
                TornevioTools.CuponCardAdd(this, DicValueString(App.UserDic, "OfficeId"), () =>
                    {
                        TornevioTools.CuponReload(DicValueString(App.UserDic, "OfficeId"), (List<Dictionary<string, object>> li) =>
                        {
                            gCuponList = new List<Dictionary<string, object>>(li);
                            FillCar();
                        });
                    });
            }));
            scrlG.FrameEnd();
            
            // Блокнот
            if (App.Car != null)
            {
                // When notes are null the block is added only after the fetch returns. Because the
                // view was already cleared and filled above, it still lands at the bottom of the
                // page.
                if (gNoteList == null)
                    ReloadNote(() =>
                    {
                        NoteBlock();
                        scrlG.ChildAddSpace(10);
                        RemoveBlock();
                        scrlG.ChildAddSpace(20);
                    });
                else
                {
                    NoteBlock();
                    scrlG.ChildAddSpace(10);
                    RemoveBlock();
                    scrlG.ChildAddSpace(20);
                }
            }
        }

        /// <summary>
        /// Adds a delete button guarded by a confirmation dialog. On success the cached cars and
        /// current car are cleared, the page reloads and picks a new current car, and the car menu
        /// is reinitialised.
        /// </summary>
        private void RemoveBlock()
        {
            scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Dot, "Удалить из гаража", Tools.Width - 40, (object o, EventArgs e) =>
            {
                MessageDialog(MessageDialogType.Question, "Удаление автомобиля", "Вы действительно хотите удалить этот автомобиль из Вашего гаража?", "Нет", "Да", (bool b) =>
                    {
                        if (!b)
                            return;
                        
                        var d = new Dictionary<string, object>();
                        // The server identifies the car to delete by the CarId sent in the JSON
                        // body of the DELETE request.
                        d["CarId"] = DicValueString(App.Car, "CarId");
                        var url = urlroot2+"Car";
                        var data = Utils.JsonFromObject(d);
                        Utils.DeleteUrlContent(url, (string st) =>
                            {
                                App.CarList = null;
                                App.Car = null;
                                App.CarList = null;
                                // With App.CarList now null, ReloadData reloads the cars despite
                                // forcecar being false. It then selects a current car from the
                                // remaining ones, if any.
                                ReloadData(false, false, true, true, () =>
                                {
                                    gTornevioCarMenu.Init();
                                    FillCar();
                                });
                            }, (string st) =>
                            {
                                Error(st);
                            }, data, App.Maintoken);

                    });
            }), 20);
            scrlG.ChildAddSpace(20);
        }

        /// <summary>
        /// Opens a popup asking for the current mileage. Save stays disabled until the field holds
        /// a positive number, and on success the interval and notes are reloaded.
        /// </summary>
        private void EditMileage()
        {
            int mil = 0;

            var tornevio = new TornevioPopup("editMil", main, "Пробег автомобиля", Tools.ColorRenlevexFrame);
            tornevio.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object>
            {
                { "caption", "Укажите текущий пробег вашего автомобиля. Эта информация поможет нам вовремя предупредить вас о ближайшем ТО." },
                { "backgroundcolor", Tools.ColorRenlevexFrame }
            }), 10);
            // Declared before the edit field so the field's change callback can capture it. It is
            // assigned below, before the popup is shown.
            TornevioButton btn = null;
            TornevioEdit medit = new TornevioEdit(TornevioEditType.Edit, "Пробег в км.", "", Tools.Width-40,
                                               (int kod, string vl, TornevioEdit l) =>
                                               {
                                                   // Recomputed on every change. Example: typing
                                                   // "12500" sets mil to 12500 and turns the button
                                                   // blue, while "0" keeps it disabled.
                                                   mil = ToInt(l.Edit1.Text);
                                                   if (mil > 0)
                                                        btn.SetType(TornevioButtonType.Blue);
                                                   else
                                                        btn.SetType(TornevioButtonType.Disabled);
                                               }, true);
            medit.Edit1.Keyboard = Keyboard.Numeric;
            tornevio.MainScroll.ChildAdd(medit, 20);
            tornevio.MainScroll.ChildAddSpace(20);
            btn = new TornevioButton(TornevioButtonType.Disabled, "Сохранить", Tools.Width-40, (object o, EventArgs e) =>
                {
                    string url = urlroot2 + "Catalogs/TO/Interval";
                    Dictionary<string, object> d = new Dictionary<string, object>();

                    d["CarId"] = DicValueString(App.Car, "CarId");
                    // Sends the last value computed by the edit callback, not a fresh read of the
                    // field.
                    d["Mileage"] = mil;

                    Tools.Waiting(this, true);
                    Utils.PostUrlContent(url,
                        (string st) =>
                        {
                            Tools.Waiting(this, false);
                            // The popup closes only on success. On failure it stays open and Error
                            // shows the message.
                            tornevio.Close();
                            ReloadData(false, false, true, true, () =>
                                {
                                    FillCar();
                                });
                        }, (string st) =>
                        {
                            Error(st);
                        },
                        Utils.JsonFromObject(d), App.Maintoken);

                });
            tornevio.MainScroll.ChildAdd(btn, 20);
            tornevio.MainScroll.ChildAddSpace(20);
            tornevio.Show();
        }

        private void CalendarToCard()
        {
            // Hands the cached interval dictionary to the catalog page in mode 7, without fetching
            // it again.
            Navigation.PushAsync(new TornevioCatalog(7, gToInterval));
        }

        /// <summary>
        /// Rebuilds the popup from gNoteList: an add button, a delete-selected row shown only when
        /// an entry is checked, then one cell per entry with separators between. Every change calls
        /// this method again and realigns the popup.
        /// </summary>
        private void UpdateNote(TornevioPopup exp)
        {
            // Must be computed before the cells are rebuilt, because it decides whether the
            // delete-selected row appears.
            bool hasselect = false;
            foreach (var d in gNoteList)
                if (ToBoolean(DicValueString(d, "checked")))
                    hasselect = true;

            exp.MainScroll.ChildClear(true);
            exp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "Добавить запись в блокнот", Tools.Width - 40, (object o1, EventArgs e1) =>
                {
                    TornevioTools.NewNoteCard(this, () =>
                    {
                        // Repeats ReloadNote's fetch inline so the open popup can be redrawn in
                        // place with the new entry.
                        gNoteList = null;
                        string url = urlroot2 + "Notepad/" + DicValueString(App.Car, "CarId") + "/1/99";
                        Tools.Waiting(this, true);
                        Utils.GetUrlContent(url,
                            (string st) =>
                            {
                                Tools.Waiting(this, false);
                                var d = Utils.DictFromString(st);
                                if (d.ContainsKey("Items"))
                                    gNoteList = Utils.DatasetFromString(Utils.JsonFromObject(d["Items"]));
                                else
                                    gNoteList = new List<Dictionary<string, object>>();
                                UpdateNote(exp);
                                exp.Realigh();
                            },
                            (string st) =>
                            {
                                Error(st);
                            }, App.Maintoken);
                    });
                }), 20);
            if (hasselect)
                exp.MainScroll.ChildAdd(new TornevioCell("deleteall", new Dictionary<string, object>() {
                        { "rightbutton", Tools.ColorRenlevexScheme+"renlevex_delete.png" },
                        { "backgroundcolor", Tools.ColorRenlevexFrame }
                }, false, (string s1, object o, string s2) =>
                {
                    if (s1 == "RIGHTBUTTON")
                        Tools.MessageDialog(MessageDialogType.Question, "Удаление", "Вы действительно хотите удалить из блокнота выбранные записи?", "Нет", "Да", (bool b) =>
                            {
                                if (!b)
                                    return;

                                // Walks backward so RemoveAt never shifts an entry that has not
                                // been visited yet. Example: with three entries where the first
                                // and third are checked, c=3 removes index 2, c=2 skips, and c=1
                                // removes index 0.
                                for (int c = gNoteList.Count; c >= 1; c--)
                                    if (ToBoolean(DicValueString(gNoteList[c-1], "checked")))
                                    {
                                        var url = urlroot2+"Notepad";
                                        var data = Utils.JsonFromObject(new Dictionary<string, object> { ["ItemId"] = Tools.DicValueString(gNoteList[c-1], "Id") });
                                        // The delete request is not awaited. The entry is removed
                                        // locally right away, whatever the server answers, and a
                                        // failure only shows an error.
                                        Utils.DeleteUrlContent(url,
                                            (string st) =>
                                            {
                                            }, (string st) =>
                                            {
                                                Error(st);
                                            }, data, App.Maintoken);
                                        gNoteList.RemoveAt(c-1);
                                    }
                                UpdateNote(exp);
                                exp.Realigh();
                            });
                }));

            // Counts cells so a separator goes only between entries. Example: three entries get
            // separators after the first and second only.
            int k = 0;
            foreach (var d in gNoteList)
            {
                // Entries fetched from the server have no flag yet, so they start unchecked.
                if (DicValueString(d, "checked") == "")
                    d["checked"] = false;
                k++;
                // The cell's id is the entry serialised to JSON, including its current checked
                // value. The tap handler uses it as the key to find the entry again.
                exp.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(d), new Dictionary<string, object>()
                    {
                        { "caption", DicValueString(d, "CatalogName") + " " + DicValueString(d, "PartNumber") },
                        { "captionstyle", "bold" },
                        { "detail", DicValueString(d, "Description") },
                        { "detail2", DicValueString(d, "Comments") },
                        { "detail3", DicValueString(d, "Count") + " шт." },
                        { "detail3style", "bold" },
                        { "detail3color", Tools.ColorRenlevexText },
                        { "checked", DicValueString(d, "checked") },
                        { "imagevalign", "start" },
                        { "backgroundcolor", Tools.ColorRenlevexFrame }
                    }, false, (string s1, object o1, string s2) =>
                    {
                        var cell = (TornevioCell)o1;
                        var key = cell.ClassId;

                        // A checkbox tap flips the flag on the entry whose JSON matches the cell
                        // id. The popup is then redrawn, so the delete-selected row appears or
                        // disappears.
                        if (s1 == "CHECK")
                        {
                            foreach (var fd in gNoteList)
                                if (Utils.JsonFromObject(fd) == key)
                                {
                                    fd["checked"] = !ToBoolean(DicValueString(d, "checked"));
                                    break;
                                }
                            UpdateNote(exp);
                            exp.Realigh();
                            return;
                        }
                        // Any other tap opens the product popup. Before that it writes a "caption"
                        // key into the entry itself, taken from its Description.
                        d["caption"] = Tools.DicValueString(d, "Description");
                        TornevioTools.ProductPopup(this, d, false, true, true, (string s) =>
                            {
                                // A delete from the product popup sends the request without
                                // waiting and drops the entry from the list immediately.
                                if (s == "DELETE")
                                {
                                    var url = urlroot2+"Notepad";
                                    var data = Utils.JsonFromObject(new Dictionary<string, object> { ["ItemId"] = Tools.DicValueString(d, "Id") });
                                    Utils.DeleteUrlContent(url,
                                        (string st) =>
                                        {
                                        }, (string st) =>
                                        {
                                            Error(st);
                                        }, data, App.Maintoken);
                                    gNoteList.Remove(d);
                                    UpdateNote(exp);
                                    exp.Realigh();
                                }
                            });
                    }));
                if (k < gNoteList.Count)
                    exp.MainScroll.ChildAddSeparator(10);
            }

            exp.MainScroll.ChildAddSpace(20);
        }

        protected override void OnAppearing()
        {
            // The status bar style is set each time the page appears, including when returning
            // from pages pushed from here.
            PlatformApp.StatusBarStyle(ColorThemeDark);
        }
    }
}
