/*
 * Builds a search screen with two modes: a catalog part-number history with typed suggestions, and
 * VIN-based part requests for the car chosen in the garage. The gflag field holds the mode. The
 * top tab menu and every SizeChanged call CatalogSearchReload or VinSearchReload, each of which
 * rebuilds the search field and layout through AddBase and then loads server data whose callbacks
 * fill the scroll views. Three layouts share the bounds below the search field (gLayout for
 * history, gLayoutNew for a draft VIN request, gLayoutPopup for suggestions), and the methods
 * switch between them by visibility. Both modes reuse the searchList and gMenuDate fields and
 * rebuild them whenever they reload.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using System.Collections.Generic;
using Common;
using System;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TornevioSearch : ContentPage
    {

        /// <summary>
        /// Current mode: 1 is catalog search, 2 is VIN search; other values leave both reload paths
        /// and both edit-callback branches idle.
        /// </summary>
        int gflag;
        /// <summary>
        /// Per-page state bag, copied from the constructor argument, that stores paging keys
        /// (curpage, curregim, rowcount) and the selected month tab under catalogsearchcurrect.
        /// </summary>
        Dictionary<string, object> gDic;
        /// <summary>
        /// In catalog mode holds history rows with an added "date" key; in VIN mode VinSearchFill
        /// replaces it with active and complete requests tagged with searchtype and searchdate.
        /// </summary>
        List<Dictionary<string, object>> searchList;
        List<Dictionary<string, object>> searchListPopup;
        /// <summary>
        /// Suggestion rows for VIN mode, cached together with searchVinPopupCarType so they are
        /// fetched again only when the car type changes.
        /// </summary>
        List<Dictionary<string, object>> searchVinPopup;
        string searchVinPopupCarType;
        /// <summary>
        /// Variant rows of the popup currently open from VinVariantsLoad; their "checked" flags are
        /// changed in place by taps.
        /// </summary>
        List<Dictionary<string, object>> variantsList;
        /// <summary>
        /// Draft request parts added through VinSearchNewAdd; null or empty means no draft, and the
        /// top menu then shows the history instead of the draft view.
        /// </summary>
        List<Dictionary<string, object>> vinSearchNewList;
        /// <summary>
        /// Month tabs in "MM.yyyy" form, in the order the server rows first produced them, so an
        /// index here matches an index in gMenuDate.
        /// </summary>
        List<string> searchTab;
        TornevioMenu topMenu;
        /// <summary>
        /// Second-level menu created by AddBase when a caption is given; it holds month tabs in
        /// catalog mode and day tabs in VIN mode.
        /// </summary>
        TornevioMenu gMenuDate;
        TornevioButton gbutton;
        /// <summary>
        /// Search field; AddBase removes the old instance from main and adds a new one on each
        /// reload.
        /// </summary>
        TornevioEdit topEdit;
        AbsoluteLayout gLayout;
        AbsoluteLayout gLayoutNew;
        RScrollView gLayoutPopup;
        /// <summary>
        /// Suggestion cell tapped last, kept so its caption colour can be reset when another cell
        /// is tapped.
        /// </summary>
        object oview;

        public TornevioSearch(int flag, Dictionary<string, object> dic = null)
        {
            // The XAML-generated initializer must run first so that the main layout exists before
            // children are added to it.
            InitializeComponent();

            searchList = new List<Dictionary<string, object>>();

            searchListPopup = new List<Dictionary<string, object>>();

            gflag = flag;

            // A copy is taken because this page writes paging keys into gDic, which would
            // otherwise change the caller's dictionary.
            if(dic!=null)
            {
                gDic = new Dictionary<string, object>(dic);
            }
            else
            {
                gDic = new Dictionary<string, object>();
            }

            // The page draws its own caption bar, so the navigation bar is hidden and on iOS the
            // page is shown full screen rather than as a sheet.
            NavigationPage.SetHasNavigationBar(this, false);
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetModalPresentationStyle(Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);

            main.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);

            // Tab handler: the caption text picks the mode, then catalog mode reloads its history,
            // while VIN mode shows the unsent draft if it has parts and the request history
            // otherwise.
            topMenu = new TornevioMenu(null, (Dictionary<string, object> d) =>
            {
                string st = Tools.DicValueString(d, "caption");

                if (st == "Поиск по каталогу")
                {
                    gflag = 1;
                }
                if (st == "Поиск артикула по VIN")
                {
                    gflag = 2;
                }

                if (gflag == 1)
                {
                    CatalogSearchReload();
                }
                if (gflag == 2)
                {

                    if (vinSearchNewList==null||vinSearchNewList.Count == 0)
                    {
                        VinSearchReload();
                    }
                    else
                    {
                        VinSearchNewUpdate();
                    }

                }
            });

            // The initial flag decides which of the two tabs is marked active; both tabs are
            // always added in the same order so the captions matched above stay the same.
            if (flag == 1)
            {
                topMenu.AddItem(new Dictionary<string, object>
                        {
                            {"type","MenuActive" },
                            {"caption","Поиск по каталогу" }
                        });
                topMenu.AddItem(new Dictionary<string, object>
                        {
                            { "caption","Поиск артикула по VIN" }
                        });
            }
            if (flag == 2)
            {
                topMenu.AddItem(new Dictionary<string, object>
                        {
                            {"caption","Поиск по каталогу" }
                        });
                topMenu.AddItem(new Dictionary<string, object>
                        {
                            {"type","MenuActive" },
                            { "caption","Поиск артикула по VIN" }
                        });
            }

            // Menu height measured once and captured by the SizeChanged handler; the content
            // layouts start 60 units below the menu to leave room for the search field.
            double hi = topMenu.HeightRequest;

            gLayout = new AbsoluteLayout();
            gLayoutNew = new AbsoluteLayout();
            gLayoutPopup = new RScrollView();

            main.Children.Add(topMenu);
            main.Children.Add(gLayout);
            main.Children.Add(gLayoutNew);
            main.Children.Add(gLayoutPopup);

            AbsoluteLayout.SetLayoutBounds(topMenu, new Rectangle(0, Tools.TopGrid, Tools.Width, hi));

            BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            gLayout.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            gLayoutNew.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            gLayoutPopup.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);

            TornevioTools.BottomMenu(main, null, null);
            TornevioTools.TornevioCaption(main, "ПОИСК", Tools.ColorRenlevexScheme + "renlevex_popup_back.png", null, (string s) =>
           {
               if (s == "left")
               {
                   Navigation.PopAsync();
               }
           });

            // Runs on every size change, so the current mode's data is downloaded and the layout
            // rebuilt again each time, not only on first show.
            SizeChanged += (object sender, EventArgs e) =>
            {
                // Example: Height 800, BottomTabBar 50, TopGrid 20 and menu height 40 give
                // 800-50-20-40-50-5 = 635 for both content layouts.
                gLayout.HeightRequest = this.Height - App.BottomTabBar - Tools.TopGrid - hi - App.BottomTabBar - 5;
                gLayoutNew.HeightRequest = this.Height - App.BottomTabBar - Tools.TopGrid - hi - App.BottomTabBar - 5;
                AbsoluteLayout.SetLayoutBounds(gLayout, new Rectangle(0, Tools.TopGrid + hi + 60, Tools.Width, gLayout.HeightRequest));
                AbsoluteLayout.SetLayoutBounds(gLayoutNew, new Rectangle(0, Tools.TopGrid + hi + 60, Tools.Width, gLayoutNew.HeightRequest));
                // The suggestion overlay takes the same bounds as the content layouts so that,
                // when visible, it covers them exactly.
                AbsoluteLayout.SetLayoutBounds(gLayoutPopup, new Rectangle(0, Tools.TopGrid + hi + 60, Tools.Width, gLayoutNew.HeightRequest));

                if (gflag == 1)
                {
                    CatalogSearchReload();
                }
                if (gflag == 2)
                {
                    VinSearchReload();
                }
            };

        }

        /// <summary>
        /// Shared failure callback for the network calls: it first clears the busy indicator, and
        /// if App.CheckAuthorize returns true it stops there without showing the message dialog.
        /// </summary>
        private async void Error(string message)
        {
            Tools.Waiting(this, false);
            if (await App.CheckAuthorize(main, this, null, false))
            {
                return;
            }
            // The raw message is passed through App.Message before it is shown in an error dialog
            // with a single OK button.
            Tools.MessageDialog(MessageDialogType.Error, "Ошибка", App.Message(message), "OK", "", null);
        }

        /// <summary>
        /// Rebuilds the search field and the top of a content layout, and returns the scroll view
        /// that callers fill. When car is true a car menu is placed at y 0 and finish runs once a
        /// car is chosen; a non-empty cap adds a caption label and a fresh gMenuDate below it. Each
        /// block moves the vertical offset c down, and the returned scroll takes the rest of the
        /// height.
        /// </summary>
        RScrollView AddBase(AbsoluteLayout al, bool car, string cap, Action finish)
        {
            string  bt = "Искать";

            if(topEdit!=null)
            {
                main.Children.Remove(topEdit);
            }


            // In VIN mode the field button adds parts to a draft instead of searching, so its
            // caption changes.
            if (gflag == 2)
            {
                bt = "Добавить";
            }

            // The callback receives "Button" for the right-hand button and any other string for
            // the remaining field events; mode is read from gflag at call time, not at creation.
            topEdit = new TornevioEdit(TornevioEditType.Edit, "", "", Tools.Width - 20, (int i, string s, TornevioEdit e) =>
            {
                if (gflag == 1)
                {
                    if (s == "Button")
                    {
                        // A catalog search needs at least three characters; shorter or null text
                        // shows a warning and nothing is opened.
                        if(topEdit.Edit1.Text == null || topEdit.Edit1.Text.Length < 3)
                        {
                            Tools.MessageDialog(MessageDialogType.Warning, "Ошибка", "Необходимо указать название или артикул запчасти", "ОК", "", null);
                            return;
                        }
                        Navigation.PushAsync(new TornevioPrice(1, new Dictionary<string, object>
                        {
                            {"PartNumber",topEdit.Edit1.Text }
                        }));
                    }
                    else
                    {
                        // Non-empty text shows the filtered suggestions and enables the button;
                        // empty text hides them and disables it.
                        if (e.Edit1.Text != null && e.Edit1.Text.Length > 0)
                        {
                            CatalogSearchListPopup(true,e.Edit1.Text);
                            topEdit.RightButton.SetType(TornevioButtonType.BlueSmall);

                        }
                        else
                        {
                            CatalogSearchListPopup(false, null);
                            topEdit.RightButton.SetType(TornevioButtonType.DisabledSmall);
                        }
                    }
                }

                if (gflag == 2)
                {
                    if (s == "Button")
                    {
                        // VIN requests are bound to the selected car, so without App.Car the user
                        // is told to add one first.
                        if (App.Car == null)
                        {
                            Tools.MessageDialog(MessageDialogType.Warning, "Поиск", "Сначала необходимо добавить автомобиль в гараж", "OK", "", null);
                            return;
                        }
                        if (topEdit.Edit1.Text == null || topEdit.Edit1.Text.Length < 3)
                        {
                            Tools.MessageDialog(MessageDialogType.Warning, "Поиск", "Необходимо указать название запчасти", "OK", "", null);
                            return;
                        }
   
                        // The typed text is passed both as the popup title and as the requested
                        // value.
                        VinVariantsLoad(topEdit.Edit1.Text, topEdit.Edit1.Text);
                        return;
                    }
                    // Suggestions for VIN mode depend on the car type, so without a car typing has
                    // no effect.
                    if (App.Car != null)
                    {
                        if (e.Edit1.Text != null && e.Edit1.Text.Length > 0)
                        {
                            VinSearchListPopup(true, e.Edit1.Text);
                            topEdit.RightButton.SetType(TornevioButtonType.BlueSmall);
                        }
                        else
                        {
                            VinSearchListPopup(false, null);
                            topEdit.RightButton.SetType(TornevioButtonType.DisabledSmall);
                        }
                    }
                    
                }
            },false , bt);
                
            // The button starts disabled because the new field is empty; typing enables it.
            topEdit.RightButton.SetType(TornevioButtonType.DisabledSmall);

            if (gflag == 1)
            {
                topEdit.Edit1.Placeholder = "Артикул товара ...";
            }
            else
            {
                topEdit.Edit1.Placeholder = "Название детали, аксессуара ...";
            }
            
            topEdit.Edit1.PlaceholderColor = Color.FromHex(Tools.ColorRenlevexGrayText);
            // The field sits just under the top menu, inside the 60-unit gap that SizeChanged
            // leaves above the content layouts.
            AbsoluteLayout.SetLayoutBounds(topEdit, new Rectangle(10, Tools.TopGrid + topMenu.HeightRequest, Tools.Width - 20, topEdit.HeightRequest));
            main.Children.Add(topEdit);

            int c = 0;

            // Selects the current car, shows the car menu at the top of the layout and calls
            // finish both when the menu reports a choice and right away if a car is already set.
            Action CarMenu = () =>
            {
                App.CurrentCar(App.CarList);
                TornevioCarMenu cm = new TornevioCarMenu(this, (d) =>
                {
                    if (App.Car != null)
                    {
                        finish();
                    }
                }, false);
                al.Children.Add(cm);
                AbsoluteLayout.SetLayoutBounds(cm, new Rectangle(0, 0, Tools.Width, cm.HeightRequest));
                cm.Init();
                if (App.Car != null)
                {
                    finish();
                }
            };

            if (car)
            {
                // When the car list is not loaded yet it is fetched first; a failed fetch is
                // ignored, so no car menu is shown.
                if (App.CarList == null)
                {
                    TornevioTools.ReloadCars(() =>
                    {
                        App.CurrentCar(App.CarList);
                        CarMenu();
                    }, (st) =>
                    {
                    }, false);
                }
                else
                {
                    CarMenu();
                }

                // The car menu is given a fixed 50 units of height regardless of its own
                // HeightRequest.
                c = c + 50;
            }

            // Only this block creates gMenuDate, so a call with a null caption keeps the previous
            // gMenuDate.
            if (cap != null && cap != "")
            {
                RLabel ev = new RLabel
                {
                    Text = cap,
                    ClassId = "topcaption",
                    FontSize = Tools.lFontSmall,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromHex(Tools.ColorRenlevexText),
                    VerticalTextAlignment = TextAlignment.Center,
                };
                al.Children.Add(ev);
                AbsoluteLayout.SetLayoutBounds(ev, new Rectangle(10, c, Tools.Width - 20, 30));

                c = c + 30;

                gMenuDate = new TornevioMenu(null, null);
                al.Children.Add(gMenuDate);
                AbsoluteLayout.SetLayoutBounds(gMenuDate, new Rectangle(0, c, Tools.Width, gMenuDate.HeightRequest));

                c = c + (int)gMenuDate.HeightRequest;
            }
            RScrollView scroll = new RScrollView
            {
                ClassId = "mainScroll"
            };
            al.Children.Add(scroll);
            // Example: with car menu (50), caption (30) and a 40-unit date menu, c is 120 and the
            // scroll gets the layout height minus 120.
            AbsoluteLayout.SetLayoutBounds(scroll, new Rectangle(0, c, Tools.Width, gLayoutNew.HeightRequest - c));

            return scroll;
        }

        /// <summary>
        /// Fills the suggestion overlay for mode flag (1 catalog history, 2 VIN suggestion list)
        /// with rows whose text, after Cyrillic yo folding, contains the query ignoring case; show
        /// false only hides the overlay.
        /// </summary>
        void SearchListPopup(int flag,bool show, string text=null)
        {
            gLayoutPopup.IsVisible = show;
            if (show)
            {
                searchListPopup.Clear();
                if (flag == 1)
                {

                    int c = 0;
                    string f = "";
                    string g = "";

                    // Old cells are removed before refilling, so each keystroke shows only matches
                    // for the current text.
                    gLayoutPopup.ChildClear(true);

                    foreach (Dictionary<string,object> d in searchList)
                    {
                        // Only the row text is folded with replaceE; the query is used as typed.
                        string pn = replaceE(Tools.DicValueString(d, "PartNumber"));
                        if (pn.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0)
                        {

                            c++;
                            // At most 30 matching cells are added; the 31st match ends the loop.
                            if (c > 30)
                            {
                                break;
                            }

                            string k = Tools.DicValueString(d, "PartNumber");
                            if (k.Length > 0)
                            {
                                // A first letter is shown only on the first row of each run of
                                // rows that start with the same character; g is reset to a space
                                // after every cell so later rows in the run show none.
                                if (f != k[0].ToString())
                                {
                                    f = k[0].ToString();
                                    g = k[0].ToString();
                                }
                            }
                            // These keys are written into the same dictionaries held in
                            // searchList, not into copies.
                            d["caption"] = k;
                            d["firstletter"] = g;
                            d["firstlettercolor"] = "cd362d";

                            // A tap colours this cell blue, resets the previous tapped cell to the
                            // text colour, then opens the price page for the row.
                            gLayoutPopup.ChildAdd(new TornevioCell(Utils.JsonFromObject(d, false), d, false, (string s1, object o1, string s2) =>
                            {
                                ((TornevioCell)o1).Content["captioncolor"] = Tools.ColorRenlevexBlue;
                                ((TornevioCell)o1).UpdateContent(((TornevioCell)o1).Content);
                                if (oview != null)
                                {
                                    ((TornevioCell)oview).Content["captioncolor"] = Tools.ColorRenlevexText;
                                    ((TornevioCell)oview).UpdateContent(((TornevioCell)oview).Content);
                                }
                                oview = o1;

                                Navigation.PushAsync(new TornevioPrice(1, d));
                            }),0);
                            g = " ";
                        }
                    }
                }
                if (flag == 2)
                {

                    int c = 0;

                    gLayoutPopup.ChildClear(true);

                    string f = "";
                    string g = " ";
                    // The VIN list starts with no highlighted cell, so the first tap does not try
                    // to recolour a cell from an earlier list.
                    oview = null;
                    foreach (Dictionary<string, object> d in searchVinPopup)
                    {
                        string pn = replaceE(Tools.DicValueString(d, "Text"));
                        if (pn.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0)
                        {
                            c++;
                            if (c > 30)
                            {
                                // Past 30 matches the method returns; the cells already added stay
                                // in the overlay.
                                return;
                            }

                            string h = Tools.DicValueString(d, "Text");
                            if (h.Length > 0)
                            {
                                if (f != h[0].ToString())
                                {
                                    f = h[0].ToString();
                                    g = h[0].ToString();
                                }
                            }
                            d["caption"] = h;
                            d["firstletter"] = g;
                            d["firstlettercolor"] = "cd362d";

                            gLayoutPopup.ChildAdd(new TornevioCell(Utils.JsonFromObject(d, false), d, false, (string s1, object o1, string s2) =>
                            {

                                ((TornevioCell)o1).Content["captioncolor"] = Tools.ColorRenlevexBlue;
                                ((TornevioCell)o1).UpdateContent(((TornevioCell)o1).Content);

                                if (oview != null)
                                {
                                    ((TornevioCell)oview).Content["captioncolor"] = Tools.ColorRenlevexText;
                                    ((TornevioCell)oview).UpdateContent(((TornevioCell)oview).Content);
                                }
                                oview = o1;

                                // A tapped suggestion is resolved to variants on the server, using
                                // its caption as the popup title and its "value" as the request
                                // value.
                                VinVariantsLoad(Tools.DicValueString(d, "caption"), Tools.DicValueString(d, "value"));
                            }),0);
                            g = " ";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the string with both Cyrillic yo letters (U+0451 and U+0401) replaced by a
        /// lowercase Cyrillic ie, so matching treats them alike; null stays null.
        /// </summary>
        private string replaceE(string st)
        {
            if (st == null)
            {
                return null;
            }

            string s = "";
            foreach (char d in st)
            {
                if(d==0x451 || d == 0x401)
                {
                    s = s + "е";
                }
                else
                {
                   s = s + d;
                }
            }
            return s;
        }

        #region CatalogSearch
        /// <summary>
        /// Shows the catalog history layout, hides the other two, rebuilds the field and month menu
        /// through AddBase and starts loading the first page from scratch.
        /// </summary>
        private void CatalogSearchReload()
        {
            gLayout.IsVisible = true;
            gLayoutNew.IsVisible = false;
            gLayoutPopup.IsVisible = false;

            gLayout.Children.Clear();

            RScrollView scrl = null;

            // Clearing the remembered month makes the first loaded month the one selected after
            // the data arrives.
            gDic["catalogsearchcurrect"] = "";

            scrl = AddBase(gLayout, false, "Искали ранее", null);

            // The month menu handler: an item carrying a "page" key is the load-more item and
            // fetches the next page; any other item is a month tab and refills the list for that
            // month.
            gMenuDate.OnClick = new Action<Dictionary<string, object>>((Dictionary<string, object> d) =>
            {
                string s = Tools.DicValueString(d, "caption");

                if (Tools.DicValueString(d, "page") != "")
                {
                    // The load-more item is taken off via RemoveItemAt(-1) and spacing is added
                    // before the next page is requested; the new page may add another load-more
                    // item.
                    gMenuDate.RemoveItemAt(-1);
                    gMenuDate.ChildAddSpace(-10);
                    CatalogSearchDownLoad(Tools.ToInt(Tools.DicValueString(d, "regim")), Tools.ToInt(Tools.DicValueString(d, "page")));
                    return;
                }
                // Remembering the caption lets CatalogSearchOnGetData reselect the same month
                // after later pages are added.
                gDic["catalogsearchcurrect"] = Tools.DicValueString(d, "caption");

                CatalogSearchFill(scrl, Tools.DicValueString(d, "caption"));
            });

            CatalogSearchDownLoad(1, 1);
        }

        /// <summary>
        /// Shows the history rows whose month matches dat, with each run of consecutive rows
        /// sharing a day in its own frame headed by that day.
        /// </summary>
        private void CatalogSearchFill(RScrollView scrl,string dat)
        {
            bool b = false;
            string maxdat = "";
            bool first = true;

            scrl.ChildClear(true);

            foreach (Dictionary<string,object> d in searchList)
            {
                // Dates are stored as "dd.MM.yyyy", so Substring(3,7) takes the "MM.yyyy" part,
                // the same form as the month tab captions.
                if(Tools.DicValueString(d, "date").Substring(3,7)==dat)
                {
                    // maxdat holds the previous row's date, including rows from other months, so a
                    // new frame starts whenever the day differs from the row just before.
                    if (maxdat != Tools.DicValueString(d, "date"))
                    {
                        // A frame is closed only if one was opened, tracked by b; the last frame
                        // is closed after the loop.
                        if (b)
                        {
                            scrl.FrameEnd();
                        }
                        scrl.FrameStart(null, false);
                        first = true;
                        scrl.ChildAddLabel(Tools.DicValueString(d, "date"), "", Tools.ColorRenlevexGrayText, TextAlignment.Start, null, null);
                    }
                    // Separators go between rows of the same frame, never before the first row
                    // after a header.
                    if (!first)
                    {
                        scrl.ChildAddSeparator(10);
                    }

                    scrl.ChildAdd(new TornevioCell(Utils.JsonFromObject(d, false), new Dictionary<string, object>
                    {
                        {"caption",Tools.DicValueString(d,"PartNumber") },
                        {"captionstyle","bold" },
                        {"captioncolor",Tools.ColorRenlevexBlue },
                        {"detail",Tools.DicValueString(d,"CatalogName") },
                        {"detailcolor",Tools.ColorRenlevexText },
                        {"backgroundcolor",Tools.ColorRenlevexFrame },
                        {"nextimage",Tools.ColorRenlevexScheme + "renlevex_detail.png" },
                        {"rightmargin",40 }
                    }, true, (string s1, object o, string e) =>
                    {
                        // A tap opens the product popup for the full history row, not the display
                        // dictionary built above.
                        TornevioTools.ProductPopup(this, d, true, false, false, null);
                    }),0);

                    first = false;
                    b = true;
                }
                maxdat = Tools.DicValueString(d, "date");
            }
            if (b)
            {
                scrl.FrameEnd();
            }
     
        }

        /// <summary>
        /// Requests one 20-row page: regim 1 uses the Statistics list and regim 2 the
        /// Statistics/History list. Calling with (1,1) starts over by discarding collected rows and
        /// month tabs; later pages append.
        /// </summary>
        private void CatalogSearchDownLoad(int regim, int page)
        {
            if(regim==1 && page==1)
            {
                searchList = new List<Dictionary<string, object>>();
                searchTab = new List<string>();
            }

            string v = Tools.urlroot2 + "Statistics/" + page.ToString() + "/20";

            if (regim == 2)
            {
                v = Tools.urlroot2 + "Statistics/History/" + page.ToString() + "/20";
            }

            // Page and regim are saved so CatalogSearchOnGetData can tell which request it is
            // answering.
            gDic["curpage"] = page;
            gDic["curregim"] = regim;

            // The busy indicator is cleared by CatalogSearchOnGetData on success or by Error on
            // failure.
            Tools.Waiting(this, true);
            Utils.GetUrlContent(v, CatalogSearchOnGetData, Error, App.Maintoken);
        }

        private void EmptySearch(RScrollView scrl)
        {
            scrl.ChildAdd(new TornevioCell("", new Dictionary<string, object>
            {
                {"caption","Список пуст. Вы еще ничего не искали." }
            }, false, null),0);
        }

        /// <summary>
        /// Handles one page of history: a server message goes to Error; otherwise rows with a
        /// parseable RequestDate are added to searchList, new months become tabs, and a load-more
        /// item is added when more rows remain.
        /// </summary>
        private void CatalogSearchOnGetData(string st)
        {
            Tools.Waiting(this, false);

            Dictionary<string, object> d = Utils.DictFromString(st, "RequestDate", "");
            if (Tools.DicValueString(d, "message") != "")
            {
                Error(Tools.DicValueString(d, "message"));
                return;
            }

            List<Dictionary<string, object>> l = Utils.DatasetFromString(Tools.DicValueString(d, "Items"), "", "");

            // If the first page of the regim 1 list is empty, the History list is loaded from its
            // first page instead.
            if(l.Count==0 && (Tools.DicValueString(gDic,"curpage") == "1") && (Tools.DicValueString(gDic, "curregim") == "1"))
            {
                CatalogSearchDownLoad(2, 1);
                return;
            }

            foreach (Dictionary<string, object> dd in l)
            {
                // A copy is stored so that the added "date" key does not change the parsed row.
                Dictionary<string, object> dc = new Dictionary<string, object>(dd);

                DateTime dt;
                // Rows without a parseable RequestDate are skipped completely.
                if (Tools.DicValueString(dd, "RequestDate") != "" && DateTime.TryParse(Tools.DicValueString(dd, "RequestDate"), out dt))
                {
                    // A month becomes a tab only once; months appear in the order the server rows
                    // bring them.
                    if (searchTab.IndexOf(dt.ToString("MM.yyyy")) < 0)
                    {
                        searchTab.Add(dt.ToString("MM.yyyy"));
                        gMenuDate.AddItem(new Dictionary<string, object>
                        {
                            {"caption",dt.ToString("MM.yyyy") }
                        });
                    }
                    dc["date"] = dt.ToString("dd.MM.yyyy");
                    searchList.Add(dc);
                }
            }

            // After each page the remembered month is selected again, or the first month when none
            // is remembered.
            if (searchTab.Count > 0)
            {
                if (Tools.DicValueString(gDic, "catalogsearchcurrect") == "")
                {
                    gMenuDate.SelectItemAt(0, true);
                }
                else
                {
                    gMenuDate.SelectItemAt(searchTab.IndexOf(Tools.DicValueString(gDic, "catalogsearchcurrect")), true); 
                }       
            }

            // The total row count is taken only from a page 1 response and kept for the later
            // pages of the same list.
            if (Tools.ToInt(Tools.DicValueString(gDic, "curpage")) == 1)
            {
                gDic["rowcount"] = Tools.ToInt(Tools.DicValueString(d, "RowsCount"));
            }


            // Example: 45 rows, page 2: 45 > 40 adds a load-more item for page 3; on page 3, 45 >
            // 60 is false so no further page item is added.
            if (Tools.ToInt(Tools.DicValueString(gDic, "rowcount")) > (int)gDic["curpage"] * 20)
            {

                gMenuDate.AddItem(new Dictionary<string, object>
                        {
                            {"caption","Еще ..." },
                            {"type","MenuDot" },
                            {"page",(int)gDic["curpage"]+1 },
                            {"regim",(int)gDic["curregim"] }
                        });
                return;
            }

            // When the regim 1 list is exhausted, one more load-more item switches to the History
            // list from page 1.
            if ((int)gDic["curregim"] == 1)
            {

                gMenuDate.AddItem(new Dictionary<string, object>
                        {
                            {"caption","Еще ..." },
                            {"type","MenuDot" },
                            {"page",1 },
                            {"regim",2 }
                        });
            }

        }

        /// <summary>
        /// Catalog-mode wrapper over SearchListPopup with flag 1.
        /// </summary>
        private void CatalogSearchListPopup(bool show, string text=null)
        {
            if (show)
            {
                SearchListPopup(1, true, text);
            }
            else
            {
                SearchListPopup(1, false);
            }
        }

        #endregion
        #region VinSearch
        /// <summary>
        /// Shows the VIN history layout, hides the other two and rebuilds it through AddBase with a
        /// car menu; the history request runs only once a car is selected.
        /// </summary>
        private void VinSearchReload()
        {
            gLayout.IsVisible = true;

            gLayout.Children.Clear();
            gLayoutNew.IsVisible = false;
            gLayoutPopup.IsVisible = false;

            // The field is replaced by AddBase right after this, and AddBase sets the same VIN
            // placeholder on the new one.
            if (topEdit != null)
            {
                topEdit.Edit1.Placeholder = "Название детали, аксессуара ...";
            }

            RScrollView scrl = null;

            scrl = AddBase(gLayout, true, "Подбирали ранее", () =>
            {
                if (App.Car != null)
                {
                    // Requests the car's VIN queries; the response holds separate Active and
                    // Complete lists, either of which may be absent and is then passed as null.
                    Utils.GetUrlContent(Tools.urlroot2 + "Vin/" + Tools.DicValueString(App.Car, "CarId"), (string st) =>
                    {
                        Dictionary<string, object> d = Utils.DictFromString(st, "", "");

                        object o1 = Tools.DicValue(d, "Active");
                        List<Dictionary<string, object>> alist = null;
                        if (o1 != null)
                        {
                            alist = Utils.DatasetFromString(Utils.JsonFromObject(o1, true), "", "");
                        }

                        object o2 = Tools.DicValue(d, "Complete");
                        List<Dictionary<string, object>> clist = null;
                        if (o2 != null)
                        {
                            clist = Utils.DatasetFromString(Utils.JsonFromObject(o2, true), "", "");
                        }

                        VinSearchFill(alist, clist, scrl);

                    }, Error, App.Maintoken);

                }
            });
        }

        /// <summary>
        /// Shows a detail popup for one VIN request row and reports through finish(true) when the
        /// caller should reload. A cancelable row shows its Question with a status cell and a
        /// cancel button; any other row shows its Answer with part, count and status. Extra buttons
        /// appear for rows needing a reply and for rows with a ProductId.
        /// </summary>
        private void VinSearchRowPopup(Dictionary<string, object> d, Action<bool> finish)
        {
            Dictionary<string, object> dc = null;

            string message = Tools.DicValueString(d, "Answer");

            if (Tools.DicValueBoolean(d, "IsCancelable")==true)
            {
                message = Tools.DicValueString(d, "Question");
                dc = new Dictionary<string, object>
                        {
                            { "caption", Tools.DicValueString(d, "StatusName") },
                            { "captioncolor", Tools.DicValueString(d, "Color") },
                            {"captionstyle","bold"},
                            { "backgroundcolor", Tools.ColorRenlevexFrame},
                            {"rightmargin", 20}
                        };

            }
            else
            {
                string cs = "";
                // The count line is left empty when the row has no Count.
                if (Tools.DicValueString(d, "Count") != "")
                {
                    cs = "Количество: " + Tools.DicValueString(d, "Count") + " шт.";
                }

                dc = new Dictionary<string, object>
                        {
                            { "detail2",
                                (Tools.DicValueString(d, "CatalogName")+" "+Tools.DicValueString(d, "PartNumber")).Trim()},
                            {"detail2style","bold" },
                            {"detail2color",Tools.ColorRenlevexBlue },
                            { "detail3", cs},

                            { "detail4", Tools.DicValueString(d, "StatusName")},
                            { "detail4color",Tools.DicValueString(d, "Color")},
                            {"detail4style","bold" },
                            { "backgroundcolor", Tools.ColorRenlevexFrame},
                            {"rightmargin", 20}

                        };
            }

            TornevioPopup pp = new TornevioPopup("vinrow", main, message, Tools.ColorRenlevexFrame, true, true, false);

            pp.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(d, false), dc, false, null), 10);

            if (Tools.DicValueBoolean(d, "IsCancelable") == true)
            {
                pp.MainScroll.ChildAddSpace(20);

                pp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Отменить запрос", Tools.Width - 40, (object o, EventArgs e) =>
                {
                    // Cancelling sends the QueryId of this row in the body of a DELETE to the Vin
                    // endpoint.
                    string json = Utils.JsonFromObject(new Dictionary<string, object>
                                                {
                                                    ["QueryId"] = Tools.DicValueString(d, "QueryId")
                                                }, false);

                    string url = Tools.urlroot2 + "Vin";

                    Tools.Waiting(this, true);
                    Common.Utils.DeleteUrlContent(url, (st) =>
                    {
                        Tools.Waiting(this, false);

                        Dictionary<string, object> dd = Utils.DictFromString(st, "", "");
                        // A message from the server is shown as a warning, but the popup still
                        // closes and finish(true) still triggers the reload.
                        if (Tools.DicValueString(dd, "Message") != "")
                        {
                            Tools.MessageDialog(MessageDialogType.Warning, "Отмена запроса", Tools.DicValueString(dd, "Message"), "OK", "", null);

                        }

                        pp.Close();
                        finish(true);
                    }, Error, json, App.Maintoken);


                }), 20);
            }

            // The reply button only closes the popup and asks the caller to reload; it sends
            // nothing itself.
            if (Tools.DicValueBoolean(d, "IsInteractionNeeded") == true)
            {
                pp.MainScroll.ChildAddSpace(20);
                pp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "Ответить", Tools.Width - 40, (object o, EventArgs e) =>
                {
                    pp.Close();
                    finish(true);
                }), 20);
            }

            // Rows linked to a product get two actions: add the part to a note card or open its
            // price page.
            if (Tools.DicValueString(d, "ProductId") != "")
            {
                pp.MainScroll.ChildAddSpace(20);

                pp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Добавить в блокнот", Tools.Width - 40, (object o, EventArgs e) =>
                {
                    pp.Close();

                    TornevioTools.NewNoteCard(
                                              this,
                                              () =>
                                              {
                                              },
                                              Tools.DicValueString(d, "PartNumber"),
                                              Tools.DicValueString(d, "ProductId")
                                         );
                }), 20);

                pp.MainScroll.ChildAddSpace(10);

                pp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Перейти к товару", Tools.Width - 40, (object o, EventArgs e) =>
                {
                    pp.Close();
                    TornevioPrice price = new TornevioPrice(1, new Dictionary<string, object>
                            {
                                {"PartNumber", Tools.DicValueString(d, "PartNumber")},
                                { "ProductId", Tools.DicValueString(d, "ProductId")}
                            });
                    Navigation.PushAsync(price);
                }), 20);
            }

            pp.MainScroll.ChildAddSpace(20);

            pp.Show();
        }

        /// <summary>
        /// Shows the VIN requests made on the day named by d["caption"], one frame per request. An
        /// active request is a single tappable cell; a complete request expands its Items into one
        /// cell each, separated by lines, with the parent's status copied into every item.
        /// </summary>
        private void VinSearchUpdate(RScrollView scrl, Dictionary<string, object> d)
        {
            scrl.ChildClear(true);

            // Matching is by the "dd.MM.yyyy" searchdate that VinSearchFill wrote into each row.
            foreach (Dictionary<string, object> dd in searchList)
            {
                if (Tools.DicValueString(dd, "searchdate") == Tools.DicValueString(d, "caption"))
                {
                    scrl.FrameStart(null, false);

                    if (Tools.DicValueString(dd, "searchtype") == "active")
                    {
                        scrl.ChildAdd(new TornevioCell(Utils.JsonFromObject(dd, false), new Dictionary<string, object>
                                {
                                    { "caption", Tools.DicValueString(dd, "Question")},
                                    {"captionstyle","bold" },
                                    { "detail", Tools.DicValueString(dd, "StatusName")},
                                    { "detailcolor",Tools.DicValueString(dd, "Color")},
                                    { "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" },
                                    { "rightmargin", 40 },
                                    { "backgroundcolor", Tools.ColorRenlevexFrame}
                                }, true, (string s1, object o, string e) =>
                                {
                                    // Closing the row popup with true rebuilds the whole VIN view
                                    // so the list reflects the change.
                                    VinSearchRowPopup(dd, (bool b) =>
                                        {
                                            if (b)
                                            {
                                                VinSearchReload();
                                            }
                                        });

                                }), 0);
                    }

                    if (Tools.DicValueString(dd, "searchtype") == "complete")
                    {
                        List<Dictionary<string, object>> l = Utils.DatasetFromString(Tools.DicValueString(dd, "Items"), "", "");
                        foreach (Dictionary<string, object> ddd in l)
                        {
                            string color = "";
                            // Items reporting failure get the alert colour on their answer text.
                            if (Tools.DicValueBoolean(ddd, "IsSuccess") == false)
                            {
                                color = Tools.ColorRenlevexAlert;
                            }
                            ddd["StatusName"] = Tools.DicValueString(dd, "StatusName");

                            ddd["IsCancelable"] = Tools.DicValueString(dd, "IsCancelable");

                            string next = Tools.ColorRenlevexScheme + "renlevex_detail.png";

                            // Items that can neither be cancelled nor opened as a product show no
                            // arrow and are passed as not tappable.
                            if (Tools.DicValueBoolean(ddd,"IsCancelable") == false && Tools.DicValueString(ddd, "ProductId") == "")
                            {
                                next = "";
                            }

                            string cs = "";

                            if (Tools.DicValueString(ddd, "Count") != "")
                            {
                                cs = "Количество: " + Tools.DicValueString(ddd, "Count") + " шт.";
                            }


                            scrl.ChildAdd(new TornevioCell(Utils.JsonFromObject(ddd, false), 
                            new Dictionary<string, object>
                                           {
                                               { "caption", Tools.DicValueString(ddd, "Question")},
                                                {"captionstyle","bold" },
                                               { "detail", Tools.DicValueString(ddd, "Answer")},
                                               { "detailcolor", color},
                                               { "detail2",
                                                (Tools.DicValueString(ddd, "CatalogName")+" "+Tools.DicValueString(ddd, "PartNumber")).Trim()},
                                               {"detail2style","bold" },
                                               {"detail2color",Tools.ColorRenlevexBlue },
                                               { "detail3", cs},

                                               { "detail4", Tools.DicValueString(ddd, "StatusName")},
                                               { "detail4color",Tools.DicValueString(ddd, "Color")},
                                               {"detail4style","bold" },
                                               { "nextimage", next},
                                               { "rightmargin", 40 },
                                               { "backgroundcolor", Tools.ColorRenlevexFrame}
                                           }, next != "", (s1, o, e) =>
                                           {

                                               // An item with a Uri opens that address first; the
                                               // popup follows unless the item has neither a cancel
                                               // option nor a product.
                                               if (Tools.DicValueString(ddd, "Uri") != "")
                                               {
                                                   PlatformApp.OpenUrl(Tools.DicValueString(ddd, "Uri"));
                                               }

                                               if (Tools.DicValueBoolean(ddd, "IsCancelable") == false && Tools.DicValueString(ddd, "ProductId") == "")
                                               {
                                                   return;
                                               }

                                               VinSearchRowPopup(ddd, (bool b) =>
                                                {
                                                    if (b)
                                                    {
                                                        VinSearchReload();
                                                    }
                                                });

                                           }), 0);

                            // No separator is added after the last item of a request.
                            if (l.IndexOf(ddd) < l.Count - 1)
                            {
                                scrl.ChildAddSeparator(10);
                            }
                        }
                    }
                    
                    scrl.FrameEnd();
                }
            }
        }

        /// <summary>
        /// Merges active and complete VIN requests into searchList, builds one day tab per distinct
        /// request day with the newest first and marked active, and shows the newest day. With no
        /// dated requests it hides the menu, scroll and caption and shows a fixed empty-list label
        /// instead.
        /// </summary>
        private void VinSearchFill(List<Dictionary<string, object>> alist, List<Dictionary<string, object>> clist, RScrollView scrl)
        {
            gMenuDate.IsVisible = true;
            scrl.IsVisible = true;
            // The caption and empty label are found by the ClassId values set by AddBase and by
            // this method, so a previous empty label is removed before refilling.
            View v = Utils.FindByClassName(gLayout, "topcaption");
            if (v != null)
            {
                v.IsVisible = true;
            }
            View v1 = Utils.FindByClassName(gLayout, "topempty");
            if (v1 != null)
            {
                gLayout.Children.Remove(v1);
            }

            // Replaces whatever searchList held, including catalog rows, with this car's requests.
            searchList = new List<Dictionary<string, object>>();
            List<DateTime> lalist = new List<DateTime>();

            if (alist != null)
            {
                foreach (Dictionary<string, object> d in alist)
                {
                    DateTime dt;
                    // Requests whose QueryDate does not parse are dropped and get no day tab.
                    if (DateTime.TryParse(Tools.DicValueString(d, "QueryDate"), out dt))
                    {
                        d["searchtype"] = "active";
                        d["searchdate"] = dt.ToString("dd.MM.yyyy");
                        searchList.Add(d);


                        // The time is cut off so that requests from the same day add only one tab.
                        dt = new DateTime(dt.Year, dt.Month, dt.Day);
                        if (lalist.IndexOf(dt) < 0)
                        {
                            lalist.Add(dt);
                        }
                    }
                }
            }

            if (clist != null)
            {
                foreach (Dictionary<string, object> d in clist)
                {
                    DateTime dt;
                    if (DateTime.TryParse(Tools.DicValueString(d, "QueryDate"), out dt))
                    {
                        d["searchtype"] = "complete";
                        d["searchdate"] = dt.ToString("dd.MM.yyyy");
                        searchList.Add(d);


                        dt = new DateTime(dt.Year, dt.Month, dt.Day);
                        if (lalist.IndexOf(dt) < 0)
                        {
                            lalist.Add(dt);
                        }
                    }
                }
            }

            lalist.Sort();

            gMenuDate.ChildClear(true);
            gMenuDate.ChildAddSpace(10);
            // Days are sorted ascending, so counting down adds the newest day first, and only that
            // item gets the MenuActive type.
            for (int i = lalist.Count; i >= 1; i--)
            {
                string type = "";
                if (i == lalist.Count)
                {
                    type = "MenuActive";
                }
                gMenuDate.AddItem(new Dictionary<string, object>
                {
                    {"caption",lalist[i-1].ToString("dd.MM.yyyy") },
                    {"type",type }
                });
            }

            // Each later tap on a day tab redraws the list for that day in the same scroll.
            gMenuDate.OnClick = new Action<Dictionary<string, object>>((Dictionary<string, object> d) =>
            {
                VinSearchUpdate(scrl, d);
            });

            if (lalist.Count > 0)
            {
                VinSearchUpdate(scrl, new Dictionary<string, object>
                {
                    {"caption",lalist[lalist.Count -1].ToString("dd.MM.yyyy") }
                });
            }

            if (lalist.Count == 0)
            {
                gMenuDate.IsVisible = false;
                scrl.IsVisible = false;
                View v11 = Utils.FindByClassName(gLayout, "topcaption");
                if (v11 != null)
                {
                    v11.IsVisible = false;
                }
                RLabel ev = new RLabel
                {
                    Text = "Для этого автомобиля еще не сделано ни одного запроса",
                    ClassId = "topempty",
                    FontSize = Tools.lFontSmall,
                    TextColor = Color.FromHex(Tools.ColorRenlevexGrayText),
                    VerticalTextAlignment = TextAlignment.Start
                };
                AbsoluteLayout.SetLayoutBounds(ev, new Rectangle(10, 60, Tools.Width - 20, 100));
                gLayout.Children.Add(ev);
            }
        }
        #endregion
        #region VinSearchNew
        /// <summary>
        /// Shows the draft VIN request in gLayoutNew: one cell per added part with a delete popup,
        /// a button that drops the whole draft, and a send button enabled only when the draft has
        /// parts. Sending posts the CarId and each part's "value" to Vin, then clears the draft and
        /// shows the history again.
        /// </summary>
        void VinSearchNewUpdate()
        {
            gLayout.IsVisible = false;
            gLayoutNew.IsVisible = true;

            gLayoutNew.Children.Clear();

            // The car menu's finish action is empty, so choosing a car here does not redraw the
            // draft.
            RScrollView scrl = AddBase(gLayoutNew, true, null, () =>
            {

            });

            scrl.FrameStart(null, false);

            scrl.ChildAddSpace(10);
            scrl.ChildAddLabel("Новый запрос", "BigBold", Tools.ColorRenlevexText, TextAlignment.Start, null, null);
            scrl.ChildAddSpace(10);

            foreach (Dictionary<string, object> d in vinSearchNewList)
            {

                scrl.ChildAdd(new TornevioCell(Tools.DicValueString(d, "Value"), new Dictionary<string, object>
                                                                                                    {
                                                                                                        {"caption",Tools.DicValueString(d,"key") },
                                                                                                        {"nextimage",Tools.ColorRenlevexScheme+"renlevex_detail.png"},
                                                                                                        { "backgroundcolor", Tools.ColorRenlevexFrame},
                                                                                                        {"rightmargin",40 }

                                                                                                    }, true, (string t, object o, string s) =>
                {

                    TornevioPopup pp = new TornevioPopup("item", main, Tools.DicValueString(d, "key"), Tools.ColorRenlevexFrame, true, true, false);
                    pp.MainScroll.ChildAddSpace(40);

                    pp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Удалить", Tools.Width - 40, (object o1, EventArgs e1) =>
                    {
                        // Deleting the last part hides the draft view and shows the history layout
                        // without reloading it.
                        vinSearchNewList.Remove(d);
                        pp.Close();
                        if (vinSearchNewList.Count > 0)
                        {
                            VinSearchNewUpdate();
                        }
                        else
                        {
                            gLayout.IsVisible = true;
                            gLayoutNew.IsVisible = false;
                        }
                    }), 20);
                    pp.MainScroll.ChildAddSpace(10);

                    pp.Show();

                }),0);
            }
            scrl.ChildAddSpace(10);

            scrl.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "Удалить запрос", Tools.Width - 40, async (object o, EventArgs e) =>
            {

                // The draft is cleared only when the dialog callback reports true; the history
                // layout is shown again as it was.
                Tools.MessageDialog(MessageDialogType.Question, "Новый запрос", "Вы действительно хотите отменить это запрос?", "Нет", "Да", (bool b) =>
                {
                    if (b)
                    {
                        vinSearchNewList.Clear();
                        gLayoutNew.IsVisible = false;
                        gLayout.IsVisible = true;
                    }
                });


            }), 0);

            scrl.FrameEnd();
            scrl.ChildAddSpace(10);

            TornevioButtonType bt = TornevioButtonType.Disabled;

            if (vinSearchNewList.Count > 0)
            {
                bt = TornevioButtonType.Blue;
            }

            // The button is created even when disabled; the send handler reads the draft list when
            // pressed.
            gbutton = new TornevioButton(bt, "Отправить запрос", Tools.Width - 20, (object o, EventArgs e) =>
            {
                string url = Tools.urlroot2 + "Vin";

                Dictionary<string, object> d = new Dictionary<string, object>();
                d["CarId"] = Tools.DicValueString(App.Car, "CarId");

                List<string> l = new List<string>();

                foreach (Dictionary<string, object> dd in vinSearchNewList)
                {
                    l.Add(Tools.DicValueString(dd, "value"));
                }

                d["Parts"] = l;

                string json = Utils.JsonFromObject(d, false);

                Utils.PostUrlContent(url, (string st4) =>
                {
                    Dictionary<string, object> l11 = Utils.DictFromString(st4, "", "");

                    string message = Tools.DicValueString(l11, "Message");
                    // A server message goes to Error and the draft is kept, so it can be sent
                    // again.
                    if (message != "")
                    {
                        Error(message);
                        return;
                    }

                    // A Tornevio_VinQuery event is raised before the view reloads, so other parts
                    // of the app can react to a new request.
                    Tools.ToEvent("Tornevio_VinQuery", null);

                    vinSearchNewList.Clear();
                    VinSearchReload();
                }, Error, json, App.Maintoken);

            });
            scrl.ChildAdd(gbutton, 10);
            scrl.ChildAddSpace(20);
        }

        /// <summary>
        /// VIN-mode wrapper over SearchListPopup with flag 2 that first makes sure the suggestion
        /// list for the current car type is loaded.
        /// </summary>
        void VinSearchListPopup(bool show, string text = null)
        {
            if (show)
            {
                //загружаем список вариантов
                string carType = Tools.DicValueString(App.Car, "CarType");
                // The list is fetched when nothing is cached yet or the selected car's type
                // differs from the type it was loaded for; otherwise the cache is used with no
                // request.
                if (searchVinPopup == null || searchVinPopupCarType != carType)
                {
                    string url = Tools.urlroot2 + "Vin/Create/Auto/" + carType;

                    Tools.Waiting(this, true);
                    Utils.GetUrlContent(url, (string st) =>
                    {
                        Tools.Waiting(this, false);

                        Dictionary<string, object> d = Utils.DictFromString(st, "", "");

                        searchVinPopup = Utils.DatasetFromString(Tools.DicValueString(d, "Items"), "", "");
                        searchVinPopupCarType = carType;

                        // Filtering runs only after the response arrives, with the text typed when
                        // the request started.
                        SearchListPopup(2, true, text);

                    }, Error, App.Maintoken);
                }
                else
                {
                    SearchListPopup(2, true, text);
                }
            }
            else
            {
                SearchListPopup(2, false);
            }
        }

        /// <summary>
        /// Rebuilds the variant popup from variantsList. type 1 shows radio items, allowing one
        /// choice per group; any other type shows check items. A header cell is added each time
        /// GroupID differs from the previous row, so one group's rows are expected to be
        /// consecutive.
        /// </summary>
        void VinVariantsPopupUpdate(TornevioPopup pp, int type)
        {
            pp.MainScroll.ChildClear(true);

            string gid = "";
            string chks = "checked";
            if (type == 1)
            {
                chks = "radio";
            }

            foreach (Dictionary<string, object> d in variantsList)
            {
                if (Tools.DicValueString(d, "GroupID") != gid)
                {
                    pp.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(d, false), new Dictionary<string, object>
                                            {
                                                {"caption",Tools.DicValueString(d,"GroupName")},
                                                {"captionstyle","bold" },
                                                { "rightmargin", 40},
                                                { "backgroundcolor", Tools.ColorRenlevexFrame},
                                                { "height", 40}

                                            }, false, null), 10);
                }

                pp.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(d, false), new Dictionary<string, object>
                                            {
                                                {"caption",Tools.DicValueString(d,"Text")},
                                                {chks ,Tools.DicValueBoolean(d,"checked") },
                                                { "rightmargin", 40},
                                                { "backgroundcolor", Tools.ColorRenlevexFrame},
                                                { "height", 40}
                                            }, false, (string s1, object o, string e) =>
                                            {
                                                if (type == 1)
                                                {
                                                    // In radio mode every row of the tapped row's group
                                                    // is unchecked before the tapped row is checked.
                                                    foreach (Dictionary<string, object> dd in variantsList)
                                                    {
                                                        if (Tools.DicValueString(dd, "GroupID") == Tools.DicValueString(d, "GroupID"))
                                                        {
                                                            dd["checked"] = false;
                                                        }
                                                    }
                                                }
                                                // A tap always checks the row and never unchecks it,
                                                // then the whole popup is rebuilt to show the new
                                                // state.
                                                d["checked"] = true;
                                                VinVariantsPopupUpdate(pp, type);
                                            }), 10);

                gid = Tools.DicValueString(d, "GroupID");
            }

            // The add button is enabled as soon as any row is checked.
            TornevioButtonType bt = TornevioButtonType.Disabled;

            foreach (Dictionary<string, object> d in variantsList)
            {
                if (Tools.DicValueBoolean(d, "checked"))
                {
                    bt = TornevioButtonType.Blue;
                    break;
                }
            }

            pp.MainScroll.ChildAddSpace(20);

            pp.MainScroll.ChildAdd(new TornevioButton(bt, "Добавить в запрос", Tools.Width - 20, (object o, EventArgs e) =>
            {

                List<string> l = new List<string>();

                foreach (Dictionary<string, object> d in variantsList)
                {
                    if (Tools.DicValueBoolean(d, "checked"))
                    {
                        l.Add(Tools.DicValueString(d, "value"));
                    }
                }

                // Checked values are sent to the draft only when there are any; the popup closes
                // either way.
                if (l.Count > 0)
                {
                    VinSearchNewAdd(l);
                }

                pp.Close();
            }), 10);
            pp.MainScroll.ChildAddSpace(20);
        }

        /// <summary>
        /// Asks the server which variants match val for the current car. A non-empty Items list
        /// opens a popup titled cap to choose from, with ListType deciding radio or check mode;
        /// otherwise a DefaultValue, if present, is added to the draft directly; with neither,
        /// nothing visible happens.
        /// </summary>
        void VinVariantsLoad(string cap, string val)
        {
            string url = Tools.urlroot2 + "Vin/Create/Variants";
            string json = Utils.JsonFromObject(new Dictionary<string, object>
            {
                ["CarType"] = Tools.DicValueString(App.Car, "CarType"),
                ["RequestValue"] = val,
                ["CarId"] = Tools.DicValueString(App.Car, "CarId")
            }, false);

            Tools.Waiting(this, true);
            Utils.PostUrlContent(url, (string st2) =>
            {
                Tools.Waiting(this, false);

                Dictionary<string, object> d = Utils.DictFromString(st2, "", "");

                if (Tools.DicValueString(d, "Items") != "")
                {
                    variantsList = Utils.DatasetFromString(Tools.DicValueString(d, "Items"), "", "");

                    if (variantsList.Count > 0)
                    {
                        TornevioPopup pp = new TornevioPopup("variants", main, cap, Tools.ColorRenlevexFrame, true, true, false);
                        VinVariantsPopupUpdate(pp, Tools.DicValueInt(d, "ListType"));
                        pp.Show();
                        return;
                    }
                }

                object o = Tools.DicValue(d, "DefaultValue");

                if (o != null)
                {
                    // DefaultValue is an object, so it is serialised and parsed again to read its
                    // "Value" key.
                    Dictionary<string, object> dd = Utils.DictFromString(Utils.JsonFromObject(o, false), "", "");

                    List<string> l = new List<string>();
                    l.Add(Tools.DicValueString(dd, "Value"));
                    VinSearchNewAdd(l);
                }

            }, Error, json, App.Maintoken);
        }

        /// <summary>
        /// Posts the chosen part values to Vin/Create and appends the returned Items to the draft
        /// list, creating the list if needed. A server message goes to Error and leaves the draft
        /// unchanged; on success the search field is cleared and the draft view is shown.
        /// </summary>
        void VinSearchNewAdd(List<string> l)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["Parts"] = l;

            string url = Tools.urlroot2 + "Vin/Create";
            string json = Utils.JsonFromObject(d, false);

            Tools.Waiting(this, true);
            Utils.PostUrlContent(url, (string st3) =>
            {
                Tools.Waiting(this, false);

                Dictionary<string, object> dd = Utils.DictFromString(st3, "", "");

                string message = Tools.DicValueString(dd, "Message");
                if (message != "")
                {
                    Error(message);
                    return;
                }

                object items = Tools.DicValue(dd, "Items");
                if (items != null)
                {
                    List<Dictionary<string, object>> ll = Utils.DatasetFromString(Utils.JsonFromObject(items, true), "", "");

                    if (vinSearchNewList == null)
                    {
                        vinSearchNewList = new List<Dictionary<string, object>>();
                    }
                    foreach (Dictionary<string, object> dit in ll)
                    {
                        vinSearchNewList.Add(dit);
                    }

                }

                topEdit.Edit1.Text = "";
                VinSearchNewUpdate();


            }, Error, json, App.Maintoken);
        }

        #endregion
        protected override void OnAppearing()
        {
            // Sets the status bar style each time the page appears, so it is restored after
            // returning from other pages.
            PlatformApp.StatusBarStyle(Tools.ColorThemeDark);

        }
    }
}
