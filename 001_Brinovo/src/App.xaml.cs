/*
 * Drives the app's main menu: it builds the menu entries, handles taps on them, computes their
 * badge counts and loads the startup data the menu needs. MainMenuAppear stores the callback that
 * shows the menu and checks the saved token, then DoStart loads one item per call: pushes, car,
 * offices, user, basket and catalog data. Each Preload method sets its g-flag and calls
 * PreloadMenuUpdate, which turns the six flags into a progress percent and runs the stored
 * callback once all are set. MainMenuClick turns a menu key into navigation, or into a list of
 * stored messages when a badge is tapped. Menu badges are kept as "warningcount" values inside the
 * shared menu dictionaries.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Plugin.Media;
using Plugin.Media.Abstractions;

using Newtonsoft.Json;
using Common;

using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace Brinovo
{
    public partial class App : Application
    {
        /// <summary>
        /// Handles a tap on a menu item. For tp "row" (or any tap on the basket key sect8) it opens
        /// the page for the key, after login and car checks where a section needs them. For tp
        /// "warning" it shows the stored messages that belong to that section. The key "Renlevex"
        /// switches the design and closes the window.
        /// </summary>
        public static bool MainMenuClick(ContentPage pg, AbsoluteLayout main, string key, string tp)
        {
            bool isWarning = false;

            // sect100 is not a real menu section; it is remapped so it opens the release-notes
            // page in mode 2 through the version branch below.
            if (key == "sect100")
            {
                key = "version2";
            }

            // sect8 always takes the navigation path, even when the tap came from its badge, so
            // the basket opens instead of a message list.
            if (tp == "row" || key == "sect8")
            {
                if (key.Length > 4 && key.Substring(0, 4) == "sect")
                {
                    // The digits after the "sect" prefix select the section; for example "sect10"
                    // gives pos 10.
                    int pos = Tools.ToInt(key.Substring(4));

                    if (pos == 1)
                    {
                        PlatformApp.InternetCheck();
                        // Disabling the page blocks further taps on it while the new page is
                        // pushed on top.
                        pg.IsEnabled = false;
                        Search w = new Search();
                        w.Prepare(1, null, null, MScreenShot(main));
                        pg.Navigation.PushAsync(w);
                    }

                    // These sections need a login. With no saved token the status is set to 401
                    // and CheckAuthorize takes over, and nothing is opened.
                    if (pos == 2 || pos == 4 || pos == 5 || pos == 6 || pos == 9 || pos == 10 || pos == 12)
                    {
                        if (!Application.Current.Properties.ContainsKey("token"))
                        {
                            Utils.LastHttpStatus = 401;
                            CheckAuthorize(main, pg, null);
                            return false;
                        }

                        // typemode is passed to the car picker, so the picker knows which section
                        // asked for it. For example, pos 10 gives 9 and pos 4 keeps the default 1.
                        int typemode = 1;

                        if (pos == 5) typemode = 3;
                        if (pos == 2) typemode = 4;
                        if (pos == 6) typemode = 5;
                        if (pos == 9) typemode = 7;
                        if (pos == 10) typemode = 9;
                        if (pos == 12) typemode = 12;

                        // With no car chosen yet, only the picker is shown. Its callback copies
                        // the chosen values into Car, asks for a menu refresh, and rebuilds
                        // StartPage1 when "needappear" is set. The callback does not open the
                        // section.
                        if (Car == null)
                        {
                            CarSelectPopup(typemode, pg, new Action<Dictionary<string, object>>((dic) =>
                            {
                                Car = new Dictionary<string, object>(dic);
                                if (UpdateMainMenu == 0) UpdateMainMenu = 1;

                                if (pg is StartPage1 && Tools.ToBoolean(Tools.DicValueString(dic, "needappear")))
                                {
                                    (pg as StartPage1).RebuildMenu();
                                }
                            }), MScreenShot(main));
                        }
                        else
                        {
                            if (pos == 2)
                            {
                                pg.IsEnabled = false;
                                Search w = new Search();
                                // The caption is written into the shared Car dictionary itself, so
                                // it stays there until another section overwrites it.
                                Car["caption"] = "Запчасти для ТО";
                                w.Prepare(8, Car, null, MScreenShot(main));
                                pg.Navigation.PushAsync(w);
                            }

                            if (pos == 4)
                            {
                                pg.IsEnabled = false;
                                QVin w = new QVin();
                                w.Prepare(1, Car, MScreenShot(main));
                                pg.Navigation.PushAsync(w);
                            }

                            if (pos == 5)
                            {
                                pg.IsEnabled = false;
                                Search w = new Search();
                                Car["caption"] = "Аксессуары";
                                w.Prepare(6, Car, null, MScreenShot(main));
                                pg.Navigation.PushAsync(w);
                            }

                            if (pos == 6)
                            {
                                pg.IsEnabled = false;
                                Search w = new Search();
                                Car["caption"] = "Блокнот";
                                w.Prepare(9, Car, null, MScreenShot(main));
                                pg.Navigation.PushAsync(w);
                            }

                            if (pos == 9)
                            {
                                Search w = new Search();
                                Car["caption"] = "Каталог";
                                w.Prepare(10, Car, null, MScreenShot(main));
                                pg.Navigation.PushAsync(w);
                            }

                            if (pos == 10)
                            {
                                Search w = new Search();
                                Car["caption"] = "Масла и жидкости";
                                w.Prepare(13, Car, null, MScreenShot(main));
                                pg.Navigation.PushAsync(w);
                            }

                            if (pos == 11)
                            {
                                Search w = new Search();
                                Car["caption"] = "Масла и жидкости";
                                w.Prepare(13, Car, null, MScreenShot(main));
                                pg.Navigation.PushAsync(w);
                            }

                            if (pos == 12)
                            {
                                // Original catalogs open as a sub page of the main menu instead of
                                // a pushed page.
                                StartSubPage(pg, main, "каталоги");
                                return false;
                            }
                        }



                        // Every section that needs a login stops here, so the checks for 7, 3, 8
                        // and 11 below only run for sections that need no login.
                        return false;
                    }

                    // Orders, profile, basket and balance open without the token and car checks
                    // above.
                    if (pos == 7)
                    {
                        pg.IsEnabled = false;
                        OrderList w = new OrderList(); 
                        w.Prepare(0, MScreenShot(main));
                        pg.Navigation.PushAsync(w);
                    }

                    if (pos == 3)
                    {
                        pg.IsEnabled = false;
                        Profile w = new Profile();
                        w.Prepare(1, null, MScreenShot(main));
                        pg.Navigation.PushAsync(w);
                    }

                    if (pos == 8)
                    {
                        pg.IsEnabled = false;
                        // The basket page receives its mode through the constructor, with no
                        // screenshot of the menu.
                        TornevioBasket w = new TornevioBasket(1, null);
                        pg.Navigation.PushAsync(w);
                    }

                    if (pos == 11)
                    {
                        pg.IsEnabled = false;
                        // The balance is shown as a sub page of the main menu.
                        StartSubPage(pg, main, "баланс");
                    }

                }

                // The "car" key always opens the picker in mode 2, even when a car is already
                // chosen, and replaces Car with the new choice.
                if (key == "car")
                {
                    CarSelectPopup(2, pg, new Action<Dictionary<string, object>>((dic) =>
                     {
                         Car = new Dictionary<string, object>(dic);
                         if (UpdateMainMenu == 0) UpdateMainMenu = 1;

                         if (pg is StartPage1 && Tools.ToBoolean(Tools.DicValueString(dic, "needappear")))
                         {
                             (pg as StartPage1).RebuildMenu();
                         }
                     }), MScreenShot(main));
                }

                // "version" opens the release-notes page in mode 6 and "version2" in mode 2. The
                // page address depends on the platform, and the page is pushed modally.
                if (key == "version" || key == "version2")
                {
                    int mode = 6;
                    if (key == "version2") mode = 2;

                    pg.IsEnabled = false;
                    Web w = new Web();
                    if (Tools.isIOS)
                        w.Prepare(mode, "Версия " + PlatformApp.GetVersion(), "https://www.autoparts.example/document/news/lite/5812", null, MScreenShot(main));
                    if (Tools.isAndroid)
                        w.Prepare(mode, "Версия " + PlatformApp.GetVersion(),"https://www.autoparts.example/document/news/lite/5852", null, MScreenShot(main));
                    pg.Navigation.PushModalAsync(w);
                }
                // A "row" tap never reaches the warning or design branches below.
                return false;
            }

            // A badge tap moves the stored messages whose tag belongs to this section into
            // gWarningList and rewrites the message file with the rest.
            if (tp == "warning")
            {
                if (key.Length > 4 && key.Substring(0, 4) == "sect")
                {
                    int pos = Tools.ToInt(key.Substring(4,1));

                    List<string> tags =  null;
                    // The matching menu entry gives its tag list and has its badge cleared. sect3
                    // is skipped, so tags stays null for it and no message matches.
                    foreach(Dictionary<string, object> dic in menu) if (Tools.DicValueString(dic, "key") == key && key!="sect3")
                   {
                        tags = (List<string>)Tools.DicValue(dic, "tag");
                        dic["warningcount"] = 0;
                        break;
                    }

                    // tags is the list stored in the menu entry, not a copy, so removing
                    // "undefined" also changes the menu.
                    if (tags != null) tags.Remove("undefined");

                    List<Dictionary<string,object>> msg = LoadMessages();

                    gWarningList = new List<Dictionary<string, object>>();
                    List<Dictionary<string, object>> newmsg = new List<Dictionary<string, object>>();

                    foreach (Dictionary<string, object> dicm in msg)
                    {
                        // A message's lower-cased "Tag" is looked up in the section's tags. A
                        // match becomes a list row with the text as caption and the send date as
                        // detail; any other message is kept for storage.
                        if (tags != null && tags.IndexOf(Tools.DicValueString(dicm, "Tag").ToLower()) > -1)
                        {
                            gWarningList.Add(new Dictionary<string, object>() {
                                { "caption", Tools.DicValueString(dicm, "Message") },
                                 { "detail", Tools.DicValueString (dicm, "SendedDateString")}
                            });
                        }
                        else
                        {
                            newmsg.Add(dicm);
                        }
                    }

                    // The badge number becomes the count of messages that were not shown.
                    BadgeCount = newmsg.Count;

                    // With messages left, the file is rewritten with them; with none left, it is
                    // deleted so no empty list stays on disk.
                    if (newmsg.Count > 0)
                    {
                        PlatformApp.FileSave("messages.jsn", Utils.JsonFromObject(newmsg, true));
                    }
                    else
                    {
                        PlatformApp.FileRemove("Document", "messages.jsn");
                    }

                    // Tells the profile page to refresh, since the set of stored messages has
                    // changed.
                    gUpdateProfil = true;

                    isWarning = true;
                    gWarningPos = 1;

                    // The list is shown only when at least one message matched. Confirming it
                    // calls this method again as a "row" tap, so the section itself opens after
                    // its messages have been read.
                    if (gWarningList.Count > 0)
                    {
                        WarningShow(main, new Action<string>(st =>
                        {
                            if (st == "ОК")
                            {
                                MainMenuClick(pg, main, key, "row");
                                UpdateMainMenu = 1;
                            }
                        }));
                    }
                    return false;
                }
            }

            if (key == "Renlevex")
            {
                // The design choice is saved in app properties so it holds after a restart, and
                // the Tools flag applies it at once.
                Application.Current.Properties["RenlevexDesign"] = true;
                Application.Current.SavePropertiesAsync();
                Tools.isRenlevex = true;
                CloseWindow(pg, "start_tornevio", true);
            }

            return isWarning;
        }

        /// <summary>
        /// Returns the image of the menu entry with this key. When there is no such entry, or its
        /// image is null, it uses fixed file names for a few keys outside the menu, and otherwise
        /// returns null.
        /// </summary>
        public static string MenuImageFromKey(string key)
        {
            Dictionary<string, object> dic = MenuByKey(key);
            string res = null;
            if (dic != null) res = Tools.DicValueString(dic, "image");

            if (res == null)
            {
                if (key == "менеджер") res = "mnu_manager.png";
                if (key == "мой офис") res = "mnu_office.png";
                if (key == "новости") res = "mnu_news.png";
                if (key == "сообщения") res = "mnu_messages.png";
                if (key == "newcar") res = "cle_car.png";
            }

            return res;
        }

        /// <summary>
        /// Rebuilds the menu as twelve entries, sect1 to sect12. Each entry holds a caption, a
        /// detail text, several image names and the start-page number. Entries that can carry
        /// message badges also hold a "tag" list, which WarningToMenu and the badge tap in
        /// MainMenuClick match against message tags. MenuByKey and the badge methods need this list
        /// to exist.
        /// </summary>
        public static void MainMenuInit()
        {
            menu = new List<Dictionary<string, object>>();
            menu.Add(new Dictionary<string, object>() { { "key", "sect1" }, { "caption", "Узнать цену артикула" }, { "detail", "Я знаю артикул товара, хочу узнать сколько стоит этот товар" }, { "image", "mnu_start1.png" }, { "sector", "start_btn1a.png" }, { "label", "start_lab1.png" }, { "menu", "ico_start1.png" }, { "pagetostart", "1" } });
            menu.Add(new Dictionary<string, object>() { { "key", "sect2" }, { "caption", "Запчасти для ТО" }, { "detail",  "У моего автомобиля скоро ТО, хочу купить необходимые запчасти" }, { "image", "mnu_start2.png" }, { "sector", "start_btn2a.png" }, { "label", "start_lab2.png" }, { "menu", "ico_start2.png" }, { "pagetostart", "2" } });
            menu.Add(new Dictionary<string, object>() { { "key", "sect3" }, { "caption", "Личный кабинет" }, { "detail", "Мой баланс, менеджер, контакты, личные настройки и т.д." }, { "image", "mnu_start3.png" }, { "sector", "start_btn3a.png" }, { "label", "start_lab3.png" }, { "menu", "ico_start3.png" }, { "pagetostart", "3" } });
            // Messages tagged "vin" count toward this entry's badge.
            menu.Add(new Dictionary<string, object>() { { "key", "sect4" }, { "caption", "Подобрать артикул" }, { "detail", "Мне нужна запчасть, но я не знаю ее артикул" }, { "image", "mnu_start4.png" }, { "sector", "start_btn4a.png" }, { "label", "start_lab4.png" }, { "menu", "ico_start4.png" }, { "tag", new List<string>() { "vin" } }, { "pagetostart", "4" } });
            menu.Add(new Dictionary<string, object>() { { "key", "sect5" }, { "caption", "Аксессуары" }, { "detail", "Хочу немножко обустроить мой автомобиль" }, { "image", "mnu_start5.png" }, { "sector", "start_btn5a.png" }, { "label", "start_lab5.png" }, { "menu", "ico_start5.png" }, { "pagetostart", "5" } });
            menu.Add(new Dictionary<string, object>() { { "key", "sect6" }, { "caption", "Блокнот" }, { "detail", "Список запчастей, которые мне часто требуются" }, { "image", "mnu_start6.png" }, { "sector", "start_btn6a.png" }, { "label", "start_lab6.png" }, { "menu", "ico_start6.png" }, { "pagetostart", "6" } });
            menu.Add(new Dictionary<string, object>() { { "key", "sect7" }, { "caption", "Мои заказы" }, { "detail", "Мои заказы, активные и уже исполненные" }, { "image", "mnu_start7.png" }, { "sector", "start_btn7a.png" }, { "label", "start_lab7.png" }, { "menu", "ico_start7.png" }, { "tag", new List<string>() { "order" } }, { "pagetostart", "7" } });
            menu.Add(new Dictionary<string, object>() { { "key", "sect8" }, { "caption", "Корзина" }, { "detail", "Список товаров в корзине" }, { "image", "mnu_start8.png" }, { "sector", "start_btn8a.png" }, { "label", "start_lab8.png" }, { "menu", "ico_start8.png" }, { "tag", new List<string>() { "basket" } }, { "pagetostart", "8" } });
            menu.Add(new Dictionary<string, object>() { { "key", "sect9" }, { "caption", "Каталог заменителей" }, { "detail", "Каталог автозапчастей для Вашего автомобиля" }, { "image", "mnu_start9.png" }, { "sector", "start_btn9a.png" }, { "label", "start_lab9.png" }, { "menu", "ico_start9.png" }, { "pagetostart", "9" } });
            menu.Add(new Dictionary<string, object>() { { "key", "sect10" }, { "caption", "Масла и жидкости" }, { "detail", "Рекомендуемые ГСМ материалы для Вашего автомобиля" }, { "image", "mnu_start10.png" }, { "sector", "start_btn10a.png" }, { "label", "start_lab10.png" }, { "menu", "ico_start10.png" }, { "pagetostart", "10" } });
            // The balance entry uses one image for all four image slots.
            menu.Add(new Dictionary<string, object>() { { "key", "sect11" }, { "caption", "Баланс" }, { "detail", "Ваш текущий баланс" }, { "image", "mnu_balance.png" }, { "sector", "mnu_balance.png" }, { "label", "mnu_balance.png" }, { "menu", "mnu_balance.png" }, { "tag", new List<string>() { "balance" } }, { "pagetostart", "11" } });
            menu.Add(new Dictionary<string, object>() { { "key", "sect12" }, { "caption", "Каталог оригинальных запчастей" }, { "detail", "Каталоги оригинальных запчастей для большинства марок автомобилей" }, { "image", "mnu_start12.png" }, { "sector", "start_btn12a.png" }, { "label", "start_lab12.png" }, { "menu", "ico_start12.png" }, { "pagetostart", "12" } });
        }

        /// <summary>
        /// Compares the app version with the one saved in properties and, when it differs, saves
        /// the new one and clears the "newversion" flag. The dots are replaced with dashes, so
        /// "2.1.0" is stored as "2-1-0".
        /// </summary>
        public static void CheckVersion()
        {
           string version = PlatformApp.GetVersion ().Replace ('.','-');

            string oldversion = "";
            if (Application.Current.Properties.ContainsKey("version")) oldversion = Application.Current.Properties["version"].ToString();

            if (oldversion != version)
            {
                // Only a first launch has neither a saved version nor the menu-scheme flag; such
                // installs are set to menu type 6. An update keeps whatever menu type it already
                // had.
                if (!Application.Current.Properties.ContainsKey("version") && !Application.Current.Properties.ContainsKey("newmenuscheme"))
                {
                    Application.Current.Properties["newmenuscheme"] = true;
                    Application.Current.Properties["menutype"] = "6";

                    gMenutype = 6;

                }
                Application.Current.Properties["version"] = version;

                if (Application.Current.Properties.ContainsKey("newversion"))
                {
                    Application.Current.Properties.Remove("newversion");
                }

                // Properties are saved only when the version changed, so launches with the same
                // version write nothing.
                Application.Current.SavePropertiesAsync();
            }
        }

        /// <summary>
        /// True when the auth layout currently holds a child view with ClassId "AuthWeb". False
        /// when there is no such child or gAuthMain is null.
        /// </summary>
        public static bool IsWebAuth()
        {
            bool res = false;
            if (gAuthMain != null)
            {
                foreach(View v in gAuthMain.Children)
                {
                    if (v.ClassId == "AuthWeb")
                    {
                        res = true;
                        break;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Finds an open Pass page. The modal stack is searched first, then the current page is
        /// checked; null when neither is a Pass.
        /// </summary>
        public static Pass PassView()
        {
            foreach (var vv in Application.Current.MainPage.Navigation.ModalStack)
            {
                if (vv is Brinovo.Pass) return (Pass)vv;
            }

            var p = Tools.CurrentPage();
            if (p is Brinovo.Pass) return (Pass)p;

            return null;
        }

        /// <summary>
        /// Turns the six g-flags into Process as a percent. For example, three finished loads give
        /// 3 / 6 * 100 = 50. Once all six are set, it runs the menu callback; gMainActionStart
        /// makes sure that happens only once per MainMenuAppear.
        /// </summary>
        static void PreloadMenuUpdate()
        {
            if (gMainActionStart) return;
            double ind = 6;

            double p1 = 0;
            if (gPreloadCar) p1++;
            if (gPreloadOffice) p1++;
            if (gPreloadUser) p1++;
            if (gPreloadBasket) p1++;
            if (gPreloadPush) p1++;
            if (gPreloadLaximo) p1++;

            Process = p1 / ind * 100;

            if (gPreloadCar && gPreloadOffice && gPreloadUser && gPreloadBasket && gPreloadPush && gPreloadLaximo)
            {
                gMainActionStart = true;
                gMainMenuAction.Invoke();
            }
        }

        /// <summary>
        /// Reloads the car list only when a car id is saved and no car is in memory yet. The first
        /// callback also picks the current car from CarList. Every path marks the step done,
        /// updates progress and calls fin, so DoStart can always move on.
        /// </summary>
        static void PreloadCar(Action fin)
        {
            if (Application.Current.Properties.ContainsKey("CarId") && Car==null)
            { 
                ReloadCars(null, () =>
                    {
                        CurrentCar(CarList);
                        if (Car!=null && UpdateMainMenu==0) UpdateMainMenu = 1;
                        gPreloadCar = true;
                        PreloadMenuUpdate();
                        fin.Invoke();
                    }, () =>
                    {
                        gPreloadCar = true;
                        PreloadMenuUpdate();
                        fin.Invoke();
                    }, false);
            }
            else
            {
                gPreloadCar = true;
                PreloadMenuUpdate();
                fin.Invoke();
            }
        }

        /// <summary>
        /// Restores the basket from the server into BasketDic, outside the startup sequence. fin
        /// runs only after a successful response; the error callback does nothing.
        /// </summary>
        public static void ReloadBasket(Action fin)
        {
            Utils.PostUrlContent(Tools.urlroot2 + "Basket/Restore", new Action<string>(st =>
            {
                BasketDic = Utils.DictFromString(st);
                fin.Invoke();
            }), new Action<string>(st =>
            {
            }), "", Maintoken);
        } 

        /// <summary>
        /// Same request as ReloadBasket, but both outcomes mark the step done and call fin. After a
        /// failure BasketDic keeps the null set by DoStart, which DoStart uses to try once more.
        /// </summary>
        static void PreloadBasket(Action fin)
        {
            Utils.PostUrlContent(Tools.urlroot2 + "Basket/Restore", new Action<string>(st =>
            {
                BasketDic = Utils.DictFromString(st);
                if (UpdateMainMenu == 0) UpdateMainMenu = 1;
                gPreloadBasket = true;
                PreloadMenuUpdate();
                fin.Invoke();
            }), new Action<string>(st =>
            {
                gPreloadBasket = true;
                PreloadMenuUpdate();
                fin.Invoke();
            }), "", Maintoken);
        }

        /// <summary>
        /// Loads the user profile; the app version is part of the request path. A non-empty
        /// "Message" from the server is shown as a dialog before ac runs. On error only an error
        /// dialog is shown and ac is not called.
        /// </summary>
        public static void ReloadUser(Action ac)
        {
            Utils.GetUrlContent(Tools.urlroot2 + "Profile/User/" + PlatformApp.GetVersion() + "/", new Action<string>(message =>
            {
                UserDic = Utils.DictFromString(message);
                if (Tools.DicValueString(UserDic, "Message") != "")
                {
                    MessageDialog(Tools.CurrentPage(), "Важно", Tools.DicValueString(UserDic, "Message"));
                }
                ac.Invoke();
            }), new Action<string>(st =>
            {
                MessageDialog(Tools.CurrentPage(), "Ошибка", st);
            }), Maintoken);
        }

        /// <summary>
        /// Startup version of ReloadUser. On failure it asks whether to retry. Yes starts a new
        /// request that passes on the same fin. No marks the step done and leaves UserDic null.
        /// </summary>
        static void PreloadUser(Action fin)
        {
            Utils.GetUrlContent(Tools.urlroot2 + "Profile/User/" + PlatformApp.GetVersion() + "/", new Action<string>(message =>
            {
                UserDic = Utils.DictFromString(message);
                if (Tools.DicValueString(UserDic, "Message") != "")
                {
                    MessageDialog(Tools.CurrentPage(), "Важно", Tools.DicValueString(UserDic, "Message"));
                }

                gPreloadUser = true;
                PreloadMenuUpdate();
                fin.Invoke();
            }), new Action<string>(st =>
            {
                Tools.MessageDialog(MessageDialogType.Question, "Ошибка загрузки данных", "Не удалось загрузить днные о пользователе. Повторить?", "Нет", "Да", new Action<bool>(b =>
                 {
                     if (b)
                     {
                         PreloadUser(() => { fin.Invoke(); });
                     }
                     else
                     {
                         gPreloadUser = true;
                         PreloadMenuUpdate();
                         fin.Invoke();
                     }
                 }));
            }), Maintoken);
        }

        /// <summary>
        /// Loads the catalog settings into LaximoDic. The body is decoded before parsing, with a
        /// key taken from an environment variable or, when that is not set, a fixed constant.
        /// "NOCASH" is passed where the other loads pass the token. A failed request still marks
        /// the step done.
        /// </summary>
        static void PreloadLaximo(Action fin)
        {
            Utils.GetUrlContent(Tools.urlroot2 + "Laximo.json", new Action<string>(message =>
            {
                // Ключ из настройки BRINOVO_CATALOG_KEY, без неё константа
                message = PlatformApp.DecodeMessage(Environment.GetEnvironmentVariable("BRINOVO_CATALOG_KEY") ?? "YOUR_CATALOG_DECODE_KEY", message);
                LaximoDic = Utils.DictFromString(message);
                gPreloadLaximo = true;
                PreloadMenuUpdate();
                fin.Invoke();
            }), new Action<string>(st =>
            {
                gPreloadLaximo = true;
                PreloadMenuUpdate();
                fin.Invoke();
            }), "NOCASH");
        }

        /// <summary>
        /// Loads the office list. OfficeList is set only when the response has a non-empty "Items"
        /// value, and otherwise keeps the null set by DoStart.
        /// </summary>
        static void PreloadOffice(Action fin)
        {
            Utils.GetUrlContent(Tools.urlroot2 + "Office", new Action<string>(st =>
            {
                Dictionary<string, object> dic = Utils.DictFromString(st);
                
                if (Tools.DicValueString(dic, "Items") != "")
                {
                    OfficeList = Utils.DatasetFromString(Tools.DicValueString(dic, "Items"));
                }

                gPreloadOffice = true;
                PreloadMenuUpdate();
                fin.Invoke();
            }), new Action<string>(st =>
            {
                gPreloadOffice = true;
                PreloadMenuUpdate();
                fin.Invoke();
            }), Maintoken);
        }

        /// <summary>
        /// Linear search of the menu by "key" that returns the entry itself, so changes to it
        /// change the menu; null when no entry matches.
        /// </summary>
        public static Dictionary<string, object> MenuByKey(string key)
        { 
            foreach (Dictionary<string, object> dic in menu)
            {
                if (Tools.DicValueString(dic, "key") == key) return dic;
            }
            return null;
        }

        /// <summary>
        /// Sets the basket badge to the sum of "count" over the BasketCount() entries. For example,
        /// entries with counts 2 and 3 give 5. It is reset to 0 first, so it stays 0 when BasketDic
        /// is null.
        /// </summary>
        public static void UpdateBasketCount()
        {
            Dictionary<string, object> dicbasket = App.MenuByKey("sect8");
            dicbasket["warningcount"] = 0;
            if (BasketDic != null)
            {
                foreach (Dictionary<string, object> dic in BasketCount())
                {
                    dicbasket["warningcount"] = (int)dicbasket["warningcount"] + Tools.ToInt(Tools.DicValueString(dic, "count"));
                }
            } 
        }

        /// <summary>
        /// Recomputes every badge from scratch. Badges are cleared, the basket badge is recomputed,
        /// and each stored message adds one to the first entry whose tag list contains its
        /// lower-cased "tag". Messages that match no entry are counted for sect3.
        /// </summary>
        public static void WarningToMenu()
        {
            Dictionary<string, object> dicus = null;

            foreach (Dictionary<string, object> dic in menu)
            {
                dic["warningcount"] = 0;
                if (Tools.DicValueString(dic, "key") == "sect3") dicus = dic;
            }

            UpdateBasketCount();

            List<Dictionary<string, object>> msg = LoadMessages();

            int unread = 0;

            foreach (Dictionary<string, object> dicm in msg)
            {


                string tag = Tools.DicValueString(dicm, "tag").ToLower();

                bool tagfind = false;

                foreach (Dictionary<string, object> dic in menu)
                {
                    List<string> tags = (List<string>)Tools.DicValue(dic, "tag");

                    if (tags != null)
                    {
                        foreach (string st in tags)
                        {
                            if (st == tag)
                            {
                                // The boxed value was set to int 0 above, so the cast always holds
                                // an int. For example, two "order" messages give sect7 a badge of
                                // 2.
                                dic["warningcount"] = (int)dic["warningcount"] + 1;
                                tagfind = true;
                                break;
                            }
                        }
                    }

                    // A message counts toward at most one entry, even when several entries share a
                    // tag.
                    if (tagfind) break;
                }

                if (!tagfind) unread++;
            }

            // The total of unmatched messages becomes the badge of the personal-account entry.
            dicus["warningcount"] = unread;
        }



        /// <summary>
        /// Adds a push-notification response to the stored messages when it is a JSON array, and
        /// raises the persisted unread count by the number of new items. gPreloadPush is set in
        /// every case, including when the response is not an array.
        /// </summary>
        private static void SavePushes(String st)
        {
            if (Utils.JsonArrayIs(st))
            {
                List<Dictionary<string, object>> dss = Utils.DatasetFromString(st);
                List<Dictionary<string, object>> messages = LoadMessages();

                // New messages go to the end, so trimming from index 0 keeps the newest 50. For
                // example, 48 stored plus 5 new gives 53, and the 3 oldest are dropped.
                foreach (Dictionary<string, object> dic in dss) messages.Add(dic);

                while (messages.Count > 50) messages.RemoveAt(0);

                string messagesjsn = Utils.JsonFromObject(messages, true);

                // The unread count is kept in a separate key, not taken from the file. For
                // example, 4 saved plus 3 new gives 7, which is saved again.
                BadgeCount = (int)App.GetKey("UnreadMessages", 0);
                BadgeCount += dss.Count;
                App.SetKey("UnreadMessages", BadgeCount);
                if (messages.Count>0) PlatformApp.FileSave("messages.jsn", messagesjsn);
                else if (PlatformApp.FileExists("Document", "messages.jsn")) PlatformApp.FileRemove("Document", "messages.jsn");
                gUpdateProfil = true;
                // The menu is refreshed only when new items arrived and no refresh is pending.
                if (dss.Count > 0 && UpdateMainMenu == 0) UpdateMainMenu = 1;
            }
            gPreloadPush = true;
        }

        /// <summary>
        /// Startup step for pushes: the response is saved, badges are recomputed and progress is
        /// updated. A failed request only marks the step done.
        /// </summary>
        static void PreloadPush(Action fin)
        {
            Utils.GetUrlContent(Tools.urlroot2 + "Profile/Notifications/Push", new Action<string>(st =>
            {
                SavePushes(st);
                WarningToMenu();
                PreloadMenuUpdate();
                fin.Invoke();
            }), new Action<string>(st =>
            {
                gPreloadPush = true;
                PreloadMenuUpdate();
                fin.Invoke();
            }), Maintoken);
        }

        /// <summary>
        /// Limits the extra basket request to one per run that starts with DoStart(true).
        /// </summary>
        private static bool gBasketRetried = false;

        /// <summary>
        /// Runs the startup loads one at a time. Each call starts the first unfinished step and
        /// returns, and that step's fin calls DoStart again, in the order pushes, car, offices,
        /// user, basket, one extra basket try, catalog. With init set, the car, office, user and
        /// basket flags are cleared so those load again; the push and catalog flags are left as
        /// they are.
        /// </summary>
        public static void DoStart(bool init = false)
        {
            if (init)
            {
                gPreloadCar = false;
                gPreloadUser = false;
                gPreloadOffice = false;
                gPreloadBasket = false;
                gBasketRetried = false;
            }

            if (!gPreloadPush)
            {
                PreloadPush(new Action(() =>
                {
                    DoStart();
                }));
                return;
            }

            if (!gPreloadCar)
            {
                // Each value is cleared before its load, so a failed load leaves null and not data
                // from an earlier session.
                Car = null;
                PreloadCar(new Action(() =>
                {
                    DoStart();
                }));
                return;
            }

            gPreloadCar = true;

            if (!gPreloadOffice)
            {
                OfficeList = null;
                PreloadOffice(new Action(() =>
                {
                    DoStart();
                }));
                return;
            }

            gPreloadOffice = true;

            if (!gPreloadUser)
            {
                UserDic = null;
                PreloadUser(new Action(() =>
                {
                    DoStart();
                }));
                return;
            }

            gPreloadUser = true;

            if (!gPreloadBasket)
            {
                BasketDic = null;
                PreloadBasket(new Action(() =>
                {
                    DoStart();
                }));
                return;
            }

            gPreloadBasket = true;

            // An empty basket after the first try gets exactly one more request before the
            // sequence goes on.
            if (BasketDic == null && !gBasketRetried)
            {
                gBasketRetried = true;
                PreloadBasket(new Action(() =>
                {
                    DoStart();
                }));
                return;
            }

            gPreloadBasket = true;

            if (!gPreloadLaximo)
            {
                LaximoDic = null;
                PreloadLaximo(new Action(() =>
                {
                    DoStart();
                }));
                return;
            }

            gPreloadLaximo = true;

            // Once every load is done, the push token is sent if it is waiting to be sent.
            if (PushtokenNeedSend)
            {
                SendPushToken();
            }

            // Runs the menu callback if all six flags are set by now.
            PreloadMenuUpdate();
        }

        /// <summary>
        /// Called when the main menu appears. It stores the callback to run when loading finishes
        /// and resets gMainActionStart so the callback can run again. Location tracking starts only
        /// on the first call. When already authorized, only the flag check runs.
        /// </summary>
        public static void MainMenuAppear(ContentPage pg, AbsoluteLayout main, Action ac)
        {
            gMainMenuAction = ac;
            gMainActionStart = false;
            if (!gMainMenuInited)
            {
                LocationStart();
                gMainMenuInited = true;
            }

            if (!isAuth)
            {
                if (Application.Current.Properties.ContainsKey("token"))
                {
                    Maintoken = Application.Current.Properties["token"].ToString();
                    // The status is cleared before the token-check request; the no-token path sets
                    // 401 before CheckAuthorize.
                    Utils.LastHttpStatus = 0;
                    // Fetching pushes with the saved token serves as the token check. On success
                    // SavePushes has already set gPreloadPush, so DoStart(true) skips the push
                    // step. On failure the login flow runs and then starts the loads.
                    Utils.GetUrlContent(Tools.urlroot2 + "Profile/Notifications/Push", new Action<string>(st =>
                    {
                        SavePushes(st);
                        DoStart(true);
                    }), new Action<string>(err =>
                    {
                        CheckAuthorize(main, pg, () =>
                        {
                            Tools.ToLogString("CheckAuthorize action start", false);
                            DoStart(true);
                        });
                    }), Maintoken);
                }
                else
                {
                    Utils.LastHttpStatus = 401;
                    CheckAuthorize(main, pg, () =>
                    {
                        Tools.ToLogString("CheckAuthorize action start", false);
                        DoStart(true);
                    });
                }
            } else PreloadMenuUpdate();
        }

    }
    
}
