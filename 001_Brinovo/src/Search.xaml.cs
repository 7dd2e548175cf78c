/*
 * A single content page serves about twenty screens, and the integer mode given to Prepare picks
 * which one runs: part-number and barcode search with history, free-text part requests with
 * variant choosers, checkbox choosers and filters, accessory, maintenance, replacement-part and
 * oil catalogs, notes, messages, maintenance schedule and mileage, tab landing menus, discounts
 * and coupons. Prepare sets up the search line, caption, buttons and swipe background, and
 * OnAppearing later sizes the grid and loads or builds the table for the mode. Server replies go
 * to per-mode callbacks (ListOK, the Regim…Ok methods and lambdas), which rebuild searchG.Root.
 * Row taps reach OnRowClick and related handlers, which branch on the same mode. gDic, cList,
 * needrebuild and gAction carry state between these steps, and child Search pages report back
 * through callbacks that write into the parent's gDic or call its methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms; 
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

namespace Brinovo
{ 
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Search : ContentPage
    {
        /// <summary>
        /// gflag is the mode set by Prepare, and most handlers branch on it. ListOK also switches
        /// it between 1 and 2, so mode 2 means part-number search with loaded history and mode 1
        /// the same screen with none. searchregim is 1 while the search line takes part numbers and
        /// 2 while it takes barcodes. OnSearchClick toggles it, and SelectPartno and
        /// OnSearchChanged read it.
        /// </summary>
        int gflag; int searchregim = 1;
        /// <summary>
        /// cList holds the last item list loaded for the current mode, and its row shape depends on
        /// the mode: history rows with PartNumber, suggestion rows with Text and Value, tree nodes
        /// with GroupId and Nodes, oil groups with Items, and so on. Handlers find tapped rows in
        /// it by comparing cell keys with row fields.
        /// </summary>
        List<Dictionary<string, object>> cList;
        /// <summary>
        /// gFilterList holds the oil-screen filter rows, with GroupId 1 for categories and 2 for
        /// brands. UpdateGrid13 builds it on first use, and the mode-14 child page's callback
        /// replaces it. gType is compared with the car type in mode 3 to decide whether suggestions
        /// must be reloaded.
        /// </summary>
        List<Dictionary<string, object>> gFilterList; int gType;
        /// <summary>
        /// gDic is the page's working dictionary: a copy of the caller's dictionary plus page-owned
        /// keys such as search, checkvariants, curpage, rowcount, searchbarcode, web, code,
        /// RowText, NoteDelPos, mileage and mileagename.
        /// </summary>
        Dictionary<string, object> gDic;
        /// <summary>
        /// gAction is the callback passed to Prepare and is used to hand a result back to the
        /// opener (modes 3, 4, 5, 14 and 15). Several modes are prepared with a null callback and
        /// never invoke it.
        /// </summary>
        Action<Dictionary<string, object>> gAction;
        /// <summary>
        /// needrebuild is set by Prepare and by a car change, and most load callbacks clear it.
        /// Modes guarded by it in OnAppearing therefore load only once, instead of on every return
        /// to the page.
        /// </summary>
        Boolean needrebuild;
        /// <summary>
        /// gsearchheight is the height returned by App.SearchLine plus one. OnAppearing adds it to
        /// the grid's top offset, and it stays 0 for modes without a search line.
        /// </summary>
        int gsearchheight;

        /// <summary>
        /// Only the static layout is set up here. The mode is unknown until Prepare runs, so the
        /// bottom bar and the add button start hidden and Prepare shows them for the modes that use
        /// them.
        /// </summary>
        public Search()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<Xamarin.Forms.PlatformConfiguration.iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);
            // main2 is the bottom action bar. Resize and OnAppearing read its visibility to decide
            // how much height to take from the grid.
            main2.IsVisible = false;
            add.IsVisible = false;
            // SizeChanged can fire several times, for example on rotation. Resize recomputes every
            // bound from the current Width and Height, so repeated calls give the same layout.
            SizeChanged += (sender, e) =>
            {
                Resize();
            };
        }

        /// <summary>
        /// Recomputes the header, grid and bottom-bar geometry. It also recreates the bottom button
        /// on each call and then relabels it for the modes whose action is not adding to a request.
        /// </summary>
        private void Resize()
        {
            App.SwipeResize(this);
            App.AlignCaption(back, caption, add);
            // With the bottom bar shown, the grid ends above the platform's bottom inset
            // (Tools.BottomWindow). Otherwise it reaches the page bottom.
            if (main2.IsVisible)
            {
                AbsoluteLayout.SetLayoutBounds(searchG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - Tools.BottomWindow));
            }
            else
            {
                AbsoluteLayout.SetLayoutBounds(searchG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid));
            }
            if (main2.IsVisible)
            {
                // The bar is 50 units tall plus the bottom inset and is pinned to the bottom edge.
                // For a page 800 high with a 34 inset, it starts at y = 716 and is 84 tall.
                AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, Height - 50 - Tools.BottomWindow, Width, 50 + Tools.BottomWindow));
            }
            // The button is rebuilt with the default add-to-request label and OnAddClick as its
            // action. The checks below overwrite the text of main2.Children[1], which the code
            // treats as the button's label, for modes 20 (add coupon), 14 (filter) and 16
            // (change).
            App.ImageButton(main2, "btn", "Добавить в запрос", Tools.FontMedium, new Rectangle(10, 5, Width - 20, 40), OnAddClick, true);
            if (gflag == 20)
            {
                ((Label)main2.Children[1]).Text = "Добавить купон";
            }
            if (gflag == 14)
            {
                ((Label)main2.Children[1]).Text = "Фильтровать";
            }
            if (gflag == 16)
            {
                ((Label)main2.Children[1]).Text = "Изменить";
            }
        }

        /// <summary>
        /// Must be called before the page is pushed. It stores the mode and callback, copies dic,
        /// and builds the mode's search line, caption and icons. The data load itself waits for
        /// OnAppearing. pshot is a screenshot used as the swipe-back background.
        /// </summary>
        public void Prepare(int flag, Dictionary<string, object> dic, Action<Dictionary<string, object>> ac, byte[] pshot = null)
        {
            // Row dividers, header and footer of the grid are hidden for every mode. Modes that
            // need section titles add their own header cells.
            searchG.RowDeviderHide = true;
            searchG.HeaderHide = true;
            searchG.FooterHide = true;
            gsearchheight = 0;
            gflag = flag;
            // Modes 1, 2, 3 and 10 share one search line with a cancel button and a go button. The
            // branches below add the mode's placeholder, icons and initial value before
            // App.SearchLine builds it.
            if (gflag == 1 || gflag == 2 || gflag == 3 || gflag == 10)
            {
                Dictionary<string, object> searchdic = new Dictionary<string, object> {
                    { "cancelbutton", true },
                    { "cancelcolor", Tools.ColorCaption },
                    { "searchtextcolor", Tools.ColorCaption },
                    { "backgroundcolor", Tools.ColorBackground },
                    { "searchbutton", "text_go.png" },
                    { "top", Tools.TopGrid }
                };
                // Part-number modes: the left button toggles part-number and barcode input (see
                // OnSearchClick). The right scan button starts hidden and appears only in barcode
                // mode.
                if (gflag == 1 || gflag == 2)
                {
                    searchdic["placeholder"] = "Артикул";
                    searchdic["leftbutton"] = Tools.ColorScheme+"text_articul.png";
                    searchdic["rightbutton"] = "text_scan.png";
                    searchdic["rightbuttonvisible"] = false;
                }
                // Free-text mode 3 starts with the global search string as its value and puts a
                // speech button on the right.
                if (gflag == 3)
                {
                    searchdic["placeholder"] = "Например: тормозные колодки";
                    searchdic["rightbutton"] = "text_speech.png";
                    searchdic["leftimage"] = Tools.ColorScheme + "text_search.png";
                    searchdic["value"] = App.gSearchString;
                }
                if (gflag == 10)
                {
                    searchdic["leftimage"] = Tools.ColorScheme + "text_search.png";
                    searchdic["placeholder"] = "Например: кондиционер";
                    searchdic["value"] = App.gSearchString;
                }
                    // SearchLine returns the height it used. Text edits go to OnSearchChanged and
                    // button presses to OnSearchClick, both of which branch on gflag.
                    gsearchheight = App.SearchLine(main, searchdic, OnSearchChanged, OnSearchClick)+1;
            }
            // ClassId gets one of the section keys ("sect1", "sect2" and so on) that Regim17Update
            // and Regim18Update also use for their menu rows. Modes without a branch here keep the
            // default ClassId.
            if (flag == 1)
            {
                ClassId = "sect1";
            }
            if (flag == 6 || flag == 7)
            {
                ClassId = "sect5";
            }
            if (flag == 8)
            {
                ClassId = "sect2";
            }
            if (flag == 9)
            {
                ClassId = "sect6";
            }
            if (flag == 10 || flag == 11)
            {
                ClassId = "sect9";
            }
            if (flag == 13)
            {
                ClassId = "sect10";
            }

            // The bottom bar appears for modes 4, 14, 16 and 20, whose main action runs through
            // OnAddClick: confirm the checked items, apply filters, save mileage, add a coupon.
            main2.IsVisible = (gflag == 4 || gflag == 14 || gflag == 16 || gflag == 20);
            // Default header icons (back and add). Later branches for specific modes replace the
            // add icon or remove it.
            App.UpdateColor(main, "cap_back.png", "cap_add.png");
            // Under menu scheme 2, modes 17 and 18 get no screenshot, so SwipePrepare receives
            // null for them.
            if (App.gMenuScheme==2)
            {
                if (gflag == 17 || gflag == 18)
                {
                    pshot = null;
                }
            }
            App.SwipePrepare(swipeback, pshot);
            // Each Prepare starts in part-number input, matching the part-number placeholder set
            // above.
            searchregim = 1;
            gAction = ac;
            // The top menu is first initialised with false. OnAppearing initialises it again with
            // true for modes 1 to 11 only, so modes 12 and 13 keep this first setup.
            if (gflag == 1 || gflag == 2 || gflag == 6 || gflag == 7 || gflag == 8 || gflag == 9 || gflag == 10 || gflag == 11 || gflag == 12 || gflag == 13)
            {
                App.TopMenuInit(main, this, caption,false);             
            }
            gDic = new Dictionary<string, object>();
            // The constructor copy is shallow. Keys written to gDic do not reach the caller's
            // dictionary, but list values such as Data stay the same objects, so toggling checked
            // flags in mode 4 or 14 changes the caller's rows as well.
            if (dic != null)
            {
                gDic = new Dictionary<string, object>(dic); //Копируем полностью, чтобы был разный адрес.            
            }
            // checkvariants records the text last sent by CheckVariants. OnPostVar copies it into
            // the result handed to gAction, and it is cleared here so a fresh page reports
            // nothing.
            gDic["checkvariants"] = "";
            // The global search string becomes the page's initial search text. ListOK then either
            // runs it at once as a part-number search (modes 1 and 2) or uses it to filter the
            // suggestion list (mode 3).
            if (App.gSearchString != null)
            {
                gDic["search"] = App.gSearchString;               
            }
            // Forces the first OnAppearing to load data for the modes that check needrebuild.
            needrebuild = true;
            // The header add button is shown for modes 8, 9, 12, 13, 14, 15 and 19. OnMenuClick
            // gives it a different meaning in each, and the icons set below match those meanings.
            add.IsVisible = (gflag == 8 || gflag == 9 || gflag == 12 || gflag == 13 || gflag == 14 || gflag == 15  || gflag==19);
            if (gflag == 8)
            {
                App.UpdateColor(main, "cap_back.png", "cap_calendar.png");
            }
            if (gflag == 12)
            {
                App.UpdateColor(main, "cap_back.png", "cap_recicle.png");
            }
            if (gflag == 13)
            {
                App.UpdateColor(main, "cap_back.png", "cap_filter.png");
            }
            if (gflag == 14)
            {
                App.UpdateColor(main, "cap_back.png", "cap_filter2.png");
            }
            if (gflag == 15)
            {
                caption.Text = "График ТО";
                App.UpdateColor(main, "cap_back.png", "cap_calendar2.png");
            }
            // Mileage entry (mode 16) shows a close icon and no add icon. Its save action comes
            // from the bottom bar and from completing the edit cell.
            if (gflag == 16)
            {
                caption.Text = "Пробег автомобиля";
                App.UpdateColor(main, "cap_close.png", null);
            }

            // List modes 1–2 and 6–13 are placed inside the tabbed shell. OnAppearing repeats this
            // call for the same set on every appearance.
            if (gflag == 1 || gflag == 2 || gflag == 6 || gflag == 7 || gflag == 8 ||
                   gflag == 9 || gflag == 10 || gflag == 11 || gflag == 12 || gflag == 13)
            {
                App.PrepareTab(this, main, null, null, searchG);
            }
          
            // Modes 17 and 18 are the tab landing screens. Their search line has no text-change
            // handler, and every button or result goes to OnGSearchClick.
            if (gflag == 17)
            {
                searchG.HeaderHide = true;
                caption.Text = "Каталоги";
                App.UpdateColor(main, null, null);
                App.PrepareTab(this, main, "catalog", back, searchG);
                gsearchheight = App.SearchLine(main, new Dictionary<string, object> {
                    { "cancelbutton", true },
                    { "globalsearch", true},
                    { "cancelcolor", Tools.ColorCaption },
                    { "searchtextcolor", Tools.ColorCaption },
                    { "backgroundcolor", Tools.ColorBackground },
                    {"leftimage", Tools.ColorScheme + "text_search.png" },
                    { "placeholder", "Артикул, название запчасти и т.д." },
                    { "top", Tools.TopGrid }},null, OnGSearchClick)+1;
            }
            if (gflag == 18)
            {
                searchG.HeaderHide = true;
                caption.Text = "Поиск";
                App.UpdateColor(main, null, null);
                App.PrepareTab(this, main, "search", back, searchG);
                gsearchheight = App.SearchLine(main, new Dictionary<string, object> {
                    { "cancelbutton", true },
                    { "globalsearch", true},
                    { "cancelcolor", Tools.ColorCaption },
                    { "searchtextcolor", Tools.ColorCaption },
                    { "backgroundcolor", Tools.ColorBackground },
                    {"leftimage", Tools.ColorScheme + "text_search.png" },
                    { "placeholder", "Артикул, название запчасти и т.д." },
                    { "top", Tools.TopGrid }},null, OnGSearchClick)+1;
            }
            // Mode 19 lists discounts and coupons, and its add button opens mode 20 (OnMenuClick).
            if (gflag == 19)
            {
                caption.Text = "Скидки и купоны";
                App.UpdateColor(main, "cap_back.png", "cap_add.png");
            }
            // Mode 20 is the add-coupon form. It uses a close icon, and its bottom-bar button
            // posts the code.
            if (gflag == 20)
            {
                caption.Text = "Добавление купона";
                App.UpdateColor(main, "cap_close.png", null);
            }
        }



        /// <summary>
        /// Handles a recognised phrase (st) and its word list, and returns true when the phrase was
        /// consumed. Close words go back in any mode. Mode 3 treats search words as OnAddClick,
        /// delete or cancel words as clearing the entry, and any other phrase as new entry text
        /// (returns false). Mode 4 confirms a single row or picks a row by spoken ordinal.
        /// </summary>
        public bool SpeechCheck(string st, List<string> words)
        {
            // These three tests match substrings of the whole phrase, so longer word forms
            // containing them also count. The tests below on the word list need exact word
            // matches.
            if (st.IndexOf("закрыть") >= 0 || st.IndexOf("закрой") >= 0 || st.IndexOf("вернись") >= 0)
            {
                OnMenuClick(back, null);
                return true;
            }
            if (gflag == 3)
            {
                Entry editor = App.SearchLineEdit(main);
                // A search or find word alone runs the request. The add word counts only when the
                // request word is also present.
                if (words.IndexOf("искать") >= 0 || words.IndexOf("ищи") >= 0 || words.IndexOf("найти") >= 0 || words.IndexOf("найди") >= 0 ||
                    (words.IndexOf("добавить") >= 0 && words.IndexOf("запрос") >= 0))
                {
                    OnAddClick(null, null);
                    return true;
                }
                else if (st.IndexOf("удали")>=0 ||  words.IndexOf("начало") >= 0 || words.IndexOf("удаляй") >= 0 || words.IndexOf("отмени") >= 0 || words.IndexOf("отменить") >= 0 || words.IndexOf("очистить") >= 0)
                {
                    if (editor != null)
                    {
                        editor.Text = "";
                    }
                    return true;
                }
                else
                {
                    // Unrecognised speech becomes the entry text, and false tells the caller the
                    // phrase was not treated as a command.
                    if (editor != null)
                    {
                        editor.Text = st;
                    }
                    return false;
                }
            }
            if (gflag == 4)
            {
                if (words.IndexOf("да") >= 0 || words.IndexOf("отметь") >= 0 ||words.IndexOf("отметить") >= 0 || words.IndexOf("найди") >= 0 ||
                    (words.IndexOf("добавить") >= 0 && words.IndexOf("запрос") >= 0) )
                {
                    // A yes or check word confirms only when the first section holds exactly one
                    // row, so there is no doubt which row to toggle.
                    if (searchG.Root.Count > 0 && searchG.Root[0].Count == 1)
                    {
                        OnRowClick(searchG.Root[0][0], null);
                        return true;
                    }
                }

                // Each ordinal test overwrites num, so when several ordinals are spoken the
                // highest one wins; "first and third" gives 3. Digits 1–6 are accepted as words
                // too.
                int num = 0;
                if (words.IndexOf("первый") >= 0 || words.IndexOf("первая") >= 0 || words.IndexOf("один") >= 0 || words.IndexOf("1") >= 0)
                {
                    num = 1;
                }
                if (words.IndexOf("второй") >= 0 || words.IndexOf("вторая") >= 0 || words.IndexOf("два") >= 0 || words.IndexOf("2") >= 0)
                {
                    num = 2;
                }
                if (words.IndexOf("третий") >= 0 || words.IndexOf("третья") >= 0 || words.IndexOf("три") >= 0 || words.IndexOf("3") >= 0)
                {
                    num = 3;
                }
                if (words.IndexOf("четвертый") >= 0 || words.IndexOf("четвертая") >= 0 || words.IndexOf("четыре") >= 0 || words.IndexOf("4") >= 0)
                {
                    num = 4;
                }
                if (words.IndexOf("пятый") >= 0 || words.IndexOf("пятая") >= 0 || words.IndexOf("пять") >= 0 || words.IndexOf("5") >= 0)
                {
                    num = 5;
                }
                if (words.IndexOf("шестой") >= 0 || words.IndexOf("шестая") >= 0 || words.IndexOf("шесть") >= 0 || words.IndexOf("6") >= 0)
                {
                    num = 6;
                }
                // The ordinal counts rows across up to three sections. With 2 rows in section 0
                // and 4 in section 1, "third" misses section 0, becomes 3 − 2 = 1 and selects
                // Root[1][0]. Header or spacer cells in a section count as rows.
                if (num > 0)
                {
                    if (searchG.Root.Count > 0 && searchG.Root[0].Count>0 && num <= searchG.Root[0].Count)
                    {
                        OnRowClick(searchG.Root[0][num - 1], null);
                        return true;
                    }
                    if (searchG.Root.Count > 0)
                    {
                        num -= searchG.Root[0].Count;
                    }
                    if (searchG.Root.Count > 1 && searchG.Root[1].Count > 0 && num <= searchG.Root[1].Count)
                    {
                        OnRowClick(searchG.Root[1][num - 1], null);
                        return true;
                    }
                    if (searchG.Root.Count > 1)
                    {
                        num -= searchG.Root[1].Count;
                    }
                    if (searchG.Root.Count > 2 && searchG.Root[2].Count > 0 && num <= searchG.Root[2].Count)
                    {
                        OnRowClick(searchG.Root[2][num - 1], null);
                        return true;
                    }
                }
                // A bare add word with no matched ordinal runs OnAddClick but still falls through
                // to return false.
                if (words.IndexOf("добавить") >= 0)
                {
                    OnAddClick(null, null);
                }

            }
            return false;
        }

        /// <summary>
        /// Caches the catalog group descriptions on App. OnAppearing requests them only while the
        /// cached list is null, so after one successful load later appearances skip the request.
        /// </summary>
        void GroupDescriptionOk(string message)
        {
            App.GroupDescriptionList = Utils.DatasetFromString(message, "","");
        }


        /// <summary>
        /// Passes pan gestures to the shared swipe handling, which runs the close callback once the
        /// swipe-back completes.
        /// </summary>
        void OnSwipe(object sender, PanUpdatedEventArgs e)
        {
            App.OnSwipe(this, sender, e, (sender2, e2) =>
            {
                App.CloseWindow(this, "");
            });
        }

        /// <summary>
        /// Main action for the bottom bar, also called with null arguments from speech commands and
        /// from the search button. The action depends on the mode: send a free-text request (3),
        /// return checked items (4, 14), save mileage (16), or add a coupon (20).
        /// </summary>
        public void OnAddClick(object sender, System.EventArgs e)
        {
            if (gflag == 3)
            {
                App.SpeechCancel("отменить");
                // An empty description is rejected before any request. Otherwise CheckVariants
                // posts the text, and the reply continues in OnVariantsOk.
                if (Tools.DicValueString(gDic, "search") =="")
                {
                    Error("Вы не описали деталь, которую хотите подобрать");
                    return;
                }
                CheckVariants(Tools.DicValueString(gDic, "search"));
            }

            // Modes 4 and 14 require at least one checked row. The same Data list, not a copy, is
            // handed to gAction in a new dictionary, and then the modal page is popped.
            if (gflag == 4 || gflag==14)
            {
                Dictionary<string, object> dic = new Dictionary<string, object>();
                bool bs = false;
                foreach (Dictionary<string, object> d in (List<Dictionary<string, object>>)gDic["Data"])
                {
                    if (Tools.ToBoolean(Tools.DicValueString(d, "checked")))
                    {
                        bs = true;
                        break;                     
                    }                 
                }
                if (!bs)
                {
                    App.MessageDialog(this,"Добавление в запрос", "Вы не отметили ни один пункт!");
                    return;
                }
                // The callback receives the very list the rows were toggled in. Mode 13's callback
                // copies it into a new gFilterList before redrawing.
                dic["Data"] = gDic["Data"];
                gAction(dic);
                Navigation.PopModalAsync();
            }

            if (gflag == 16)
            {
                Regim16Save(sender, e);
            }
            // The coupon code comes from the edit cell's change handler in Regim20Update. An empty
            // code returns without any message.
            if (gflag == 20)
            {
                if (Tools.DicValueString(gDic, "code") == "")
                {
                    return;
                }
                string url = Tools.urlroot2 + "Basket/Discount/Coupons/Add";
                string content = Utils.JsonFromObject(new Dictionary<string, object>
                {
                    { "OfficeId", Tools.DicValueString(gDic,"OfficeId")},
                    { "Code", Tools.DicValueString(gDic,"code")},

                },false);
                // A reply with a non-empty Message is shown as an error and the page stays open.
                // Otherwise the form pops back to the mode-19 list, which reloads in its
                // OnAppearing.
                Tools.Waiting(this, true);
                Utils.PostUrlContent(url, (st) =>
                {
                    Tools.Waiting(this, false);
                    Dictionary<string, object> mdic = Utils.DictFromString(st, "", "");
                    if (Tools.DicValueString(mdic, "Message") != "")
                    {
                        Error(Tools.DicValueString(mdic, "Message"));
                        return;
                    }
                    Navigation.PopAsync();
                }, Error, content, App.Maintoken);
            }
        }
        /// <summary>
        /// Handles the header buttons. Back disables the page to block repeated taps (OnAppearing
        /// enables it again). Modes 3, 4, 5 and 14 are dismissed modally and the rest with
        /// PopAsync. The add button's meaning depends on the mode.
        /// </summary>
        public async void OnMenuClick(object sender, System.EventArgs e)
        {
            if (sender == back)
            {
                IsEnabled = false;
                App.SpeechCancel("отменить");
                if (gflag == 3 || gflag == 4 || gflag == 5 || gflag == 14)
                {                 
                    await Navigation.PopModalAsync();
                }
                else
                {
                    await Navigation.PopAsync();
                }
            }
            // Maintenance list (mode 8): opens the mode-15 schedule as a child. Its callback gets
            // null from the child's add button, which clears the chosen mileage, or a schedule row
            // whose Mileage and Name select an interval. Regim8Update then reloads.
            if (sender == add && gflag == 8)
            {
                Search s = new Search();
                s.Prepare(15,gDic, (dic) =>
                {
                    if (dic == null)
                    {
                        gDic["mileage"] = "";
                        gDic["mileagename"] = "";
                    }
                    else
                    {
                        gDic["mileage"] = Tools.DicValueString(dic, "Mileage");
                        gDic["mileagename"] = Tools.DicValueString(dic, "Name");
                    }
                    Regim8Update();
                }
                , Common.PlatformApp.ScreenShot());
                await Navigation.PushAsync(s);
            }
            // Notes (mode 9): opens the note editor for App.Car. Mode 9 reloads on every
            // appearance, so a new note shows on return.
            if (sender == add && gflag == 9)
            {
                NoteDialog n = new NoteDialog();
                n.Prepare(App.Car, PlatformApp.ScreenShot());
                await Navigation.PushAsync(n);
            }
            // Messages (mode 12): after confirmation, the in-memory list and the saved messages
            // file are removed and the first section is replaced by one empty-state cell. The
            // badge and menu flags are reset so other screens refresh.
            if (sender == add && gflag == 12)
            {
                if (await DisplayAlert("Удаление сообщений", "Вы действительно хотите удалить все сообщения из списка?", "Да", "Нет"))
                {
                    ((List<Dictionary<string, object>>)gDic["data"]).Clear();
                    if (Common.PlatformApp.FileExists("Document", "messages.jsn")){
                        Common.PlatformApp.FileRemove("Document", "messages.jsn");
                    }
                    searchG.Root[0].Clear();
                    searchG.Root[0].Add(App.NewCell(1, "empty", new Dictionary<string, object> { { "detail", "У вас нет непрочитанных сообщений" },{"detailalign", "center" } }, false, true, null, null,null, null));
                    App.gUpdateProfil = true;
                    App.WarningToMenu();
                    App.UpdateMainMenu = 1;
                    App.BadgeCount = 0;
                }
            }
            // Oil catalog (mode 13): opens a multi-select chooser (Type "2") over gFilterList. The
            // callback stores a copy of the returned rows and redraws the grid once on a 300 ms
            // timer; returning false stops the timer repeating.
            if (sender == add && gflag == 13)
            {
                Dictionary<string, object> dic = new Dictionary<string, object> ();
                dic["Caption"] = "Фильтры";
                dic["Data"]= gFilterList;
                dic["Type"] = "2";
                Search s = new Search();
                s.Prepare(14, dic, (fdic) =>
                {
                    gFilterList = new List<Dictionary<string, object>>((List<Dictionary<string, object>>)fdic["Data"]);
                    Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                    {
                        UpdateGrid13();
                        return false;
                    });

                }
                , Common.PlatformApp.ScreenShot());
                await Navigation.PushModalAsync(s);                
            }

            // In the filter chooser (mode 14), the add button clears every checkbox and refreshes
            // the rows in place.
            if (sender == add && gflag == 14)
            {
                foreach (var d in (List<Dictionary<string, object>>)gDic["Data"])
                {
                    d["checked"] = "false";
                }
                Fill4Table(false);
            }
            // In the schedule (mode 15), the add button reports null to the opener, which clears
            // the mileage filter in mode 8, and then closes.
            if (sender == add && gflag == 15)
            {
                gAction(null);
                await Navigation.PopAsync();
            }
            // Discounts (mode 19): opens the add-coupon form with this page's gDic, which supplies
            // OfficeId. No callback is needed because mode 19 reloads on every appearance.
            if (sender == add && gflag == 19)
            {
                Search s = new Search();
                s.Prepare(20, gDic, null, Common.PlatformApp.ScreenShot());
                await Navigation.PushAsync(s);
            }

        }

        public void OnTextChanged(object sender, System.EventArgs e) {

            if (gflag == 2 && cList != null)
            {
                foreach (var d in cList)
                {
                    if (Tools.DicValueString(d, "PartNumber").IndexOf((Tools.DicValueString(gDic, "search")), StringComparison.CurrentCultureIgnoreCase)>0)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the search result page for a part number, product id or barcode. Part numbers are
        /// trimmed first. The request is rejected only when the part number and barcode are null or
        /// empty and productid is null, so an empty-string productid still passes. The error names
        /// a barcode in barcode input and a part number otherwise.
        /// </summary>
        void SelectPartno(string partno, string productid, string barcode)
        {
            if (partno != null)
            {
                partno = partno.Trim();
            }
            if ((partno == null || partno=="") && productid == null && (barcode==null || barcode == ""))
            {
                if (searchregim == 2)
                {
                    Error("Вы не указали штрихкод");
                    return;
                }
                Error("Вы не указали артикул");
                return;
            }
            SearchResult sr = new SearchResult();
            sr.Prepare(partno, productid, null, barcode,null,null, PlatformApp.ScreenShot());
            Navigation.PushAsync(sr);
        }

        /// <summary>
        /// Success path of the Vin/Create request. The parsed reply, tagged with the text last
        /// checked, goes to gAction, and the page closes the same way it was opened (modally for
        /// modes 3–5).
        /// </summary>
        void OnPostVar(String st)
        {
            Tools.Waiting(this, false);
            Dictionary<string, object> dic = Utils.DictFromString(st, "", "");
            dic["checkvariants"] =Tools.DicValueString(gDic, "checkvariants");
            gAction(dic);
            App.SpeechCancel("отменить");
            if (gflag == 3 || gflag == 4 || gflag == 5)
            {
                Navigation.PopModalAsync();
            }
            else
            {
                Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Runs on the mode-3 page as the mode-4 chooser's callback. The Values of rows whose
        /// checked flag is "true" become the Parts list, and an empty selection is refused. The
        /// reply continues in OnPostVar on this same page.
        /// </summary>
        public void OnFinishVar(Dictionary<string, object> dic)
        {
            List<Dictionary<string, object>> data= (List<Dictionary<string, object>>)dic["Data"];
            List<string> list = new List<string> ();
            foreach (var d in data)
            {
                if (Tools.DicValueString(d, "checked")=="true")
                {
                    list.Add(Tools.DicValueString(d, "Value"));
                }
            }
            if (list.Count == 0)
            {
                Error("Запрос не должен быть пустым");
                return;
            }
            Dictionary<string, object> mdic = new Dictionary<string, object>();
            mdic["Parts"] = list;

            string url = Tools.urlroot2 + "Vin/Create";
            string content = Utils.JsonFromObject(mdic, false);
            Tools.Waiting(this, true);
            Utils.PostUrlContent(url, OnPostVar, Error, content, App.Maintoken);           
        }

        /// <summary>
        /// Reply to CheckVariants. If the server offers Items, a mode-4 chooser opens with
        /// OnFinishVar as its callback. Otherwise, if a DefaultValue is present, its Value is
        /// posted at once as a one-part request. If neither is present, only the busy indicator is
        /// hidden.
        /// </summary>
        void OnVariantsOk(String st)
        {
            Tools.Waiting(this, false);
            Dictionary<string, object> dic = Utils.DictFromString(st, "", "");
            if (Tools.DicValueString(dic, "Items") != "")
            {
                List<Dictionary<string, object>> data = Utils.DatasetFromString(Tools.DicValueString(dic, "Items"), "", "");
                if (data.Count > 0)
                {
                    Dictionary<string, object> newdic = new Dictionary<string, object>();
                    // The chooser caption is the suggestion text remembered by OnRowClick, falling
                    // back to a generic prompt. ListType becomes Type, which OnRowClick uses to
                    // choose multi-select ("2") or one-per-group ("1").
                    newdic["Caption"] = Tools.DicValueString(gDic,"RowText");
                    if (Tools.DicValueString(newdic, "Caption") == "")
                    {
                        newdic["Caption"] = "Уточните выбор";
                    }
                    newdic["Data"] = data;
                    newdic["Type"] = Tools.DicValueString(dic, "ListType"); ;

                    Search s = new Search();
                    s.Prepare(4, newdic, OnFinishVar, Common.PlatformApp.ScreenShot());
                    // The modal chooser is pushed once from a 500 ms timer instead of directly
                    // inside the network callback.
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        Navigation.PushModalAsync(s);
                        return false;
                    });
                    return;
                }
            }
            // checkvariants is cleared before this post, so the result OnPostVar hands on carries
            // an empty checked text on this path.
            Object obj = Tools.DicValue(dic, "DefaultValue");
            if (obj != null)
            {
                gDic["checkvariants"] = "";
                // DefaultValue arrives as an untyped object. A JSON round trip turns it into a
                // dictionary so its Value can be read.
                Dictionary<string, object> mdic = Utils.DictFromString(Utils.JsonFromObject(obj, false), "", "");
                List<string> list = new List<string>();
                list.Add(Tools.DicValueString(mdic,"Value"));
                Dictionary<string, object> ldic = new Dictionary<string, object>();
                ldic["Parts"] = list;

                string url = Tools.urlroot2 + "Vin/Create";
                string content = Utils.JsonFromObject(ldic, false);

                Utils.PostUrlContent(url, OnPostVar, Error, content, App.Maintoken);
            }
        }

        /// <summary>
        /// Posts the request text with the car type from gDic and the CarId of App.Car, and shows
        /// the busy indicator. The text is saved in checkvariants before sending so OnPostVar can
        /// return it.
        /// </summary>
        private void CheckVariants(string st)
        {
            string url = Tools.urlroot2 + "Vin/Create/Variants";

            Dictionary<string, object> mdic = new Dictionary<string, object>();
            mdic["CarType"] = Tools.DicValueString(gDic, "CarType");
            mdic["RequestValue"] = st;
            mdic["CarId"] = Tools.DicValueString(App.Car, "CarId");
            gDic["checkvariants"] = st;
            string content = Utils.JsonFromObject(mdic, false);
            Tools.Waiting(this, true);

            Utils.PostUrlContent(url,OnVariantsOk, Error, content, App.Maintoken);
        }

        /// <summary>
        /// Single entry for row taps. The cell key format depends on the mode that built the row,
        /// and each branch below decodes its own format.
        /// </summary>
        void OnRowClick(object sender, System.EventArgs e)
        {
            string key = Tools.CellKey(sender);
            // History rows (modes 1, 2) use the whole row serialised as JSON as their key.
            if (gflag == 1 || gflag == 2)
            {
                var dic = Utils.DictFromString(key, "", "");
                SelectPartno(Tools.DicValueString(dic, "PartNumber"), Tools.DicValueString(dic, "ProductID"), null);
    		}
            // Modes 7, 8 and 11 use "PartNumber|ProductId". Interval parts from Regim8MilOk use
            // "|ProductIdEnc", so the part number is empty and SelectPartno relies on the product
            // id.
            if (gflag == 7 || gflag == 8 || gflag==11)
            {
                string[] words = key.Split('|');
                SelectPartno(words[0], words[1],null);
            }
            // Notes rows carry four fields, "PartNumber|CatalogId|ProductId|Count", and the
            // product menu opens only when all four are present.
            if (gflag == 9)
            {
                string[] words = key.Split('|');
                if (words.Count() > 3)
                {
                    OrderList.MenuForProduct(this, main, new Dictionary<string, object> {
                        { "partnumber", words[0] },
                        { "catalogid", words[1] },
                        { "productid", words[2] },
                        { "count", words[3] }
                    }, Error);
                } 
            }
            // The tapped suggestion's Text is kept as RowText for the variant chooser's caption
            // before its Value is checked for variants.
            if (gflag == 3)
            {
                foreach (var d in cList)
                {
                    if (Tools.DicValueString(d, "Value") == key)
                    {
                        gDic["RowText"] = Tools.DicValueString(d, "Text");
                        break;
                    }
                }
                CheckVariants(key);
            }
            // Mode 4 and 14 checkbox toggling. The first loop finds the tapped row's GroupId, and
            // the second flips its checked flag. Under Type "1", every other row of that GroupId
            // is unchecked. Example: rows x, y, z of group A with y checked; tapping x gives x
            // true, y and z false.
            if (gflag == 4 || gflag==14)
            {
                List<Dictionary<string, object>> l = (List<Dictionary<string, object>>)gDic["Data"];
                string grid = "";
                foreach (var d in l)
                {
                    if (Tools.DicValueString(d, "Value") == key)
                    {
                        grid = Tools.DicValueString(d, "GroupId");
                        break;
                    }
                }
                foreach (var d in l)
                {
                    if (Tools.DicValueString(d, "Value") == key)
                    {
                        if (Tools.DicValueString(d, "checked") == "true")
                        {
                            d["checked"] = "false";
                        }
                        else
                        {
                            d["checked"] = "true";
                        }
                        if ((Tools.DicValueString(gDic, "Type")) == "2")
                        {
                            break; //мультивыбор
                        }
                        else
                        {
                            continue; //С групповыми оценками просматриваем весь лист и быключаем выбор
                        }
                    }
                    //если выбор одиночный, выключаем смежные показатели
                    if (Tools.DicValueString(gDic, "Type") == "1" && grid == Tools.DicValueString(d, "GroupId"))
                    {
                        d["checked"] = "false";
                    }
                }
                // With false, Fill4Table swaps each cell in place instead of rebuilding sections,
                // so the table keeps its layout after every toggle.
                Fill4Table(false);
            }
            // Mode 5 returns the whole model-type row whose ModelTypeId matches the key, then
            // closes the modal page.
            if (gflag == 5)
            {
                foreach (var d in cList)
                {
                    if (Tools.DicValueString(d, "ModelTypeId") == key)
                    {
    					gAction(d);
    					Navigation.PopModalAsync();
    					break;
                    }
                }
            }
            // Accessory categories use "GroupId|Name". Both parts are written into this page's
            // gDic, which the mode-7 child copies for its URL and caption.
            if (gflag == 6)
            {
                string[] keys = key.Split('|');
                Search s = new Search();
                gDic["GroupId"] = keys[0];
                gDic["caption"] = keys[1];
                s.Prepare(7, gDic, null, Common.PlatformApp.ScreenShot());
                Navigation.PushAsync(s);
            }
            // Oil rows use their full item JSON as key. Product details are fetched while the page
            // is disabled. If they list volumes, the user picks one from the distinct values and
            // its ProductId is used. Otherwise the row's own ProductID is searched.
            if (gflag == 13)
            {
                IsEnabled = false;
                var dic = Utils.DictFromString(key, "", "");
                string url = Tools.urlroot2+"Catalog/Product/" + Tools.DicValueString(dic, "ProductID");
                Tools.Waiting(this, true);
                Utils.GetUrlContent(url, async (st) =>
                {
                    IsEnabled = true;
                    Tools.Waiting(this, false);
                    Dictionary<string, object> dic2 = Utils.DictFromString(st, "", "");
                    if (Tools.DicValueString(dic2, "Message") != "")
                    {
                        Error(Tools.DicValueString(dic2, "Message"));
                        return;
                    }
                    List<Dictionary<string, object>> gli = Utils.DatasetFromString(Tools.DicValueString(dic2, "Volume"), "", "");
                    if (gli != null && gli.Count>0)
                    {
                        List<string> gl = new List<string>();

                        foreach (var d in gli)
                        {
                            if (gl.IndexOf(Tools.DicValueString(d, "Volume")) < 0)
                            {
                                gl.Add(Tools.DicValueString(d, "Volume"));
                            }
                        }
                        // The cancel label returns at once. Any other answer that matches no
                        // Volume leaves productid at the row's original ProductID.
                        string exit = await DisplayActionSheet("Укажите необходимый объем", "Отменить", null, gl.ToArray());
                        if (exit ==  "Отменить")
                        {
                            return;
                        }
                        string productid = Tools.DicValueString(dic, "ProductID");
                        foreach (var d in gli)
                        {
                            if (Tools.DicValueString(d, "Volume") == exit)
                            {
                                productid = Tools.DicValueString(d, "ProductId");
                                break;
                            }
                        }
                        SelectPartno(Tools.DicValueString(dic, "PartNumber"), productid, null);
                    }
                    else
                    {
                        SelectPartno(Tools.DicValueString(dic, "PartNumber"), Tools.DicValueString(dic, "ProductID"), null);
                    }

                }, Error, App.Maintoken);
            }
            // Discount list taps. A coupon row (DiscountId with IsCoupon, set by Regim19Update) is
            // applied. Otherwise, if the dictionary this page was opened with has DiscountId and
            // IsCoupon, a DELETE is sent to the apply endpoint for the office. Any other tap just
            // closes the page.
            if (gflag == 19)
            {
                Dictionary<string, object> d = Utils.DictFromString(key, "", "");
                if (Tools.DicValueString(d, "DiscountId") != "" && Tools.ToBoolean(Tools.DicValueString(d, "IsCoupon")))
                {
                    /* Применить купон */
                    string url = Tools.urlroot2 + "Basket/Discount/Coupons/Apply";
                    string content = Utils.JsonFromObject(new Dictionary<string, object>
                    {
                        { "OfficeId", Tools.DicValueString(gDic,"OfficeId")},
                        { "DiscountId", Tools.DicValueString(d,"DiscountId")},
                    },false);
                    Tools.Waiting(this, true);

                    Utils.PostUrlContent(url, (st) =>
                    {
                        Tools.Waiting(this, false);
                        Dictionary<string, object> mdic = Utils.DictFromString(st, "", "");
                        if (Tools.DicValueString(mdic, "Message") != "")
                        {
                            Error(Tools.DicValueString(mdic, "Message"));
                            return;
                        }
                        Navigation.PopAsync();
                        }, Error, content, App.Maintoken);
                    return;
                }
                if (Tools.DicValueString(gDic, "DiscountId") != "" && Tools.ToBoolean(Tools.DicValueString(gDic, "IsCoupon")))
                {
                    string url = Tools.urlroot2 + "Basket/Discount/Coupons/Apply";
                    string content = Utils.JsonFromObject(new Dictionary<string, object>
                    {
                        { "OfficeId", Tools.DicValueString(gDic,"OfficeId")}
                    },false);
                    Tools.Waiting(this, true);

                    Utils.DeleteUrlContent(url, (st) =>
                    {
                        Tools.Waiting(this, false);
                        Dictionary<string, object> mdic = Utils.DictFromString(st, "", "");
                        if (Tools.DicValueString(mdic, "Message") != "")
                        {
                            Error(Tools.DicValueString(mdic, "Message"));
                            return;
                        }
                        Navigation.PopAsync();
                    }, Error, content, App.Maintoken);
                    return;
                }
                Navigation.PopAsync();
            }
        }


        /// <summary>
        /// Shared error callback for every request here. It hides the busy indicator, lets
        /// App.CheckAuthorize handle the error when it returns true, and otherwise shows the
        /// translated message.
        /// </summary>
        async void Error(string message)
        {
            Tools.Waiting(this, false);          
            if (await App.CheckAuthorize(main, this,null))
            {
                return;
            }
            App.MessageDialog(this,"Ошибка", App.Message(message));                 
        }

        /// <summary>
        /// Receives the name of the search-line button pressed ("leftbutton", "rightbutton",
        /// "searchbutton", "commit" and others). It branches on that name together with the mode.
        /// </summary>
        void OnSearchClick(String btn)
        {
            // Replacement-part catalog search. Regim10Ok always builds two sections, so Root[1]
            // exists whenever Root is non-empty. Its title switches between catalog and search
            // result, and the tree is refiltered from cList.
            if (gflag == 10)
            {
                if (searchG.Root.Count > 0)
                {
                    searchG.Root[1].Clear();
                    if (Tools.DicValueString(gDic, "search") == "")
                    {
                        searchG.Root[1].Add(Tools.HeaderCell("Каталог"));
                    }
                    else
                    {
                        searchG.Root[1].Add(Tools.HeaderCell("Результат поиска"));
                    }
                }
                UpdateRegim10(Tools.DicValueString(gDic, "search"), cList, 0, "");
                return;
            }
            // The left button toggles part-number and barcode input, except on Huawei devices. The
            // current state is read from the placeholder text. Barcode input shows the scan
            // button, and part-number input refills the first section with the unfiltered history.
            if ((gflag==1 || gflag == 2) &&  btn == "leftbutton" && !Tools.isHuawei)
            {
                View editorbox= Utils.FindByClassName(main, "searchpan");
                Entry editor = (Entry)Utils.FindByClassName(editorbox, "edit");
                Image leftbutton= (Image)Utils.FindByClassName(editorbox, "leftbutton");
                Image rightbutton = (Image)Utils.FindByClassName(editorbox, "rightbutton");
                if (editor.Placeholder == "Артикул")
                {
                    editor.Placeholder = "Штрихкод";
                    leftbutton.Source = Tools.ColorScheme + "text_barcode.png";
                    rightbutton.IsVisible = true;
                    searchregim = 2;
                    return;
                }
                if (editor.Placeholder == "Штрихкод")
                {
                    editor.Placeholder = "Артикул";
                    leftbutton.Source = Tools.ColorScheme + "text_articul.png";
                    rightbutton.IsVisible = false;
                    searchregim = 1;
                    updateFilter(searchG.Root[0],"");
                    return;
                }
            }

            // The scan button asks for camera permission and opens the scanner over a custom
            // overlay. A refusal shows an alert pointing to the settings.
            if ((gflag == 1 || gflag == 2) && btn == "rightbutton")
            {
                PlatformApp.CamPermission((camres) =>
                {
                    if (camres)
                    {
                        Tools.ToEvent("Barcode", null);

                        AbsoluteLayout m2 = new AbsoluteLayout();
                        m2.HorizontalOptions = LayoutOptions.FillAndExpand;
                        m2.VerticalOptions = LayoutOptions.FillAndExpand;

                        TapGestureRecognizer tp = new TapGestureRecognizer();
                        tp.Tapped += (se, ev) =>
                        {
                            App.SpeechCancel("отменить");
                            Navigation.PopModalAsync();
                        };

                        Image im = new Image();
                        im.Source = "vin_line2.png";
                        // The guide image is a Width-sized square centred vertically, and the
                        // cancel label sits in the lower right. On a 400×800 page the image is at
                        // y = 200, 400 by 400, and the label at x = 250, y = 690, 150 by 100.
                        AbsoluteLayout.SetLayoutBounds(im, new Rectangle(0, (Height - Width) / 2, Width, Width));
                        m2.Children.Add(im);

                        Common.LPLabel mlb = new Common.LPLabel();
                        mlb.FontSize = Tools.FontMedium;
                        mlb.TextColor = Color.White;
                        mlb.Text = "ОТМЕНИТЬ";
                        mlb.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center;
                        mlb.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center;
                        mlb.GestureRecognizers.Add(tp);
                        AbsoluteLayout.SetLayoutBounds(mlb, new Rectangle(Width / 2 + 50, Height - 110, Width / 2 - 50, 100));
                        m2.Children.Add(mlb);

                        ZXingScannerPage scan = new ZXingScannerPage(null, m2);
                        // The scan result is applied on the main thread: it fills the entry, saves
                        // searchbarcode and closes the scanner. The barcode is then acted on by
                        // OnAppearing when this page shows again.
                        scan.OnScanResult += (result) =>
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                App.SpeechCancel("отменить");
                                App.SearchLineEdit(main).Text = result.Text;
                                gDic["searchbarcode"] = result.Text;
                                await Navigation.PopModalAsync();
                            });
                        };
                        Navigation.PushModalAsync(scan);
                    }
                    else
                    {
                        Tools.CurrentPage().DisplayAlert("Камера", "Не удалось получить разрешение на работу с камерой. Проверьте разрешения в программе Настройка!", "OK");
                    }
                });
                return;
            }
				
            // The go button or keyboard commit searches the typed text as a part number or as a
            // barcode, depending on searchregim.
            if ((gflag==1 || gflag == 2) && (btn == "searchbutton" || btn == "commit"))
            {
                if (searchregim == 1)
                {
                    SelectPartno(Tools.DicValueString(gDic, "search"), null,null);
                }
                if (searchregim == 2)
                {
                    SelectPartno(null, null, Tools.DicValueString(gDic, "search"));
                }
            }
            if (gflag == 3 && (btn == "searchbutton" || btn == "commit"))
            {
                OnAddClick(null, null);
            }

            // Speech button in mode 3: pressing it while speech is active (SpeechRegim 2) cancels.
            // Otherwise speech starts with an "off" icon, and the result restores the icon and
            // runs OnAddClick when it is exactly one of the command words.
            if (gflag == 3 && btn=="rightbutton")
            {
                if (Tools.SpeechRegim == 2)
                {
                    Tools.OnSpeech("Отменить", false);
                    return;
                }
                View editorbox = Utils.FindByClassName(main, "searchpan");
                Image rightbutton = (Image)Utils.FindByClassName(editorbox, "rightbutton");
                Tools.SpeechPopup(true);
                rightbutton.Source = "text_speechoff.png";
                Tools.SpeechStart(main, (st) =>
                {
                    rightbutton.Source = "text_speech.png";
                    if (st == "добавить" || st == "искать" || st == "ищи" || st == "найти" || st == "найди")
                    {  
                        OnAddClick(null, null);
                    }
                });

            }
        }

        /// <summary>
        /// Keeps gDic["search"] current for every mode. Modes 1–3 rebuild the first section from
        /// cList with the new text, and in barcode input that section is only cleared.
        /// </summary>
        void OnSearchChanged(string st)
        {
            gDic["search"] = st;
            if (gflag == 1 || gflag == 2 || gflag == 3)
            {
                if (searchG.Root.Count > 0)
                {
                    searchG.Root[0].Clear();
                    if (searchregim == 1)
                    {
                        updateFilter(searchG.Root[0], Tools.DicValueString(gDic, "search"));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the string with every lowercase or uppercase yo (Unicode 1105 and 1025) replaced
        /// by lowercase ie, so "ёлка" and "елка" compare equal. Null stays null.
        /// </summary>
        private string replaceE(string st)
        {
            if (st == null)
            {
                return null;
            }
            string nw = "";
            foreach (char chr in st)
            {
                if (chr == (char)1105 || chr == (char)1025)
                {
                    nw = nw + "е";
                }
                else
                {
                    nw = nw + chr.ToString();
                }
            }
            return nw;

        }

        /// <summary>
        /// Appends cList rows matching filter to section s. Mode 2 matches PartNumber
        /// case-insensitively and shows history rows with their search date. Mode 3 matches the
        /// yo-normalised Text and stops after 30 rows. Mode 1 adds nothing.
        /// </summary>
        private void updateFilter(TableSection s, string filter)
        {
            int rrw = 0;
            string key=null;
            filter = replaceE(filter);
            foreach (var d in cList)
            {
                string val = null;
                if (gflag == 2)
                {
                    val = Tools.DicValueString(d, "PartNumber");
                    key = Utils.JsonFromObject(d, false);

                    // An empty or null filter keeps every history row, and any other filter drops
                    // rows whose part number does not contain it.
                    if (filter != null && filter.Length > 0 && val.IndexOf((filter), StringComparison.CurrentCultureIgnoreCase) < 0)
                    {
                        continue;
                    }
                    List < Dictionary<string, object> > subdetails = new List<Dictionary<string, object>>();
                    subdetails.Add(new Dictionary<string, object>() {  { "key", "Дата поиска" },  { "value",Tools.DicValueDate(d,"RequestDate").ToString("dd.MM.yyyy HH:mm") } });
                    s.Add(App.NewCell(1, key, new Dictionary<string, object> { { "caption", val },
                { "captionstyle", "Bold" }, { "detail", Tools.DicValueString(d, "CatalogName") },
                { "subdetails", subdetails },
                { "clipboard", val},
                { "splitter", true}, },
                        true, true, OnRowClick));
                }
                if (gflag == 3)
                {
                    val = replaceE(Tools.DicValueString(d, "Text"));
                    key = Tools.DicValueString(d, "Value");
                    if (filter == null || filter.Length == 0 || val.IndexOf((filter), StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        rrw = rrw + 1;
                        // rrw counts matches, so the 31st match ends the loop and at most 30
                        // suggestions are listed.
                        if (rrw > 30)
                        {
                            break;
                        }
                        s.Add(App.NewCell(1, key, new Dictionary<string, object> { { "caption", Tools.DicValueString(d, "Text") },
                { "detail", Tools.DicValueString(d, "GroupName") },
                { "splitter", true }, }, true, false, OnRowClick));
                    }
                }              
            }
            if (gflag == 2)
            {
                if (filter == null || filter == "")
                {
                    // The load-more cell is added only for unfiltered history, and only while the
                    // server's total exceeds what is loaded. With rowcount 45, 20 rows loaded and
                    // curpage 1, the cell's key is "2".
                    if (Tools.ToInt(Tools.DicValueString(gDic, "rowcount")) > cList.Count)
                    {
                        s.Add(App.NewCell(9, (Tools.ToInt(Tools.DicValueString(gDic, "curpage"))+1).ToString(), new Dictionary<string, object> { }, false, false, OnLoadNext));
                    }
                }
            }
        }

        /// <summary>
        /// The load-more cell is the last cell of the last section. It is removed before its page
        /// number is fetched, and ListOK appends the new rows and redraws.
        /// </summary>
        void OnLoadNext(object sender, System.EventArgs e)
        {
            if (searchG.Root.Count > 0)
            {
                searchG.Root[searchG.Root.Count - 1].Remove(searchG.Root[searchG.Root.Count - 1][searchG.Root[searchG.Root.Count - 1].Count - 1]);
            }
            string key = Tools.CellKey(sender);
            DownLoad(Tools.ToInt(key));
        }

        /// <summary>
        /// Rebuilds the table as one section, with a header when cap is given or an Android spacer
        /// cell otherwise. The previous top row is read before clearing and scrolled back to
        /// afterwards, so loading another page keeps the user's place.
        /// </summary>
        void FillFromList(string cap, string filter)
        {
            Point p = new Point(0, 0);
            if (searchG.Root.Count > 0)
            {
				p = searchG.TopRow ();
            }
            searchG.Root.Clear();
            TableSection s;
            if (cap != "")
            {
                s = new TableSection();
                s.Add(Tools.HeaderCell(cap));              
            }
            else
            {
                s = new TableSection();
                if (Tools.isAndroid)
                {
                    s.Add(Tools.EmptyCell(1));
                }
            }
            updateFilter(s, filter);
            searchG.Root.Add(s);
            if (searchG.Root.Count > 0)
            {
                if (searchG.Root[0].Count > 0)
                {
                searchG.ScrollTo((int)p.X,(int)p.Y);
                }
            }
        }

        /// <summary>
        /// True when any cList row has exactly this PartNumber, with case and whitespace
        /// significant.
        /// </summary>
        private Boolean FindInCList(string st)
        {
            Boolean ch = false;
            foreach (var d in cList)
            {
                if (Tools.DicValueString(d, "PartNumber") == st)
                {
                    ch = true;
                    break;
                }
            }
            return ch;
        }

        /// <summary>
        /// Reply for the history pages (modes 1, 2) and the mode-3 suggestions. History pages are
        /// appended to cList and the total is read from page 1 only, while suggestions replace
        /// cList. The list is then drawn, and one-time help hints may be shown.
        /// </summary>
        void ListOK(String message)
        {
            Tools.Waiting(this, false);
            needrebuild = false;
            Dictionary<string, object> dic = Utils.DictFromString(message, "", "");

            if (cList == null)
            {
				cList = new List<Dictionary<string, object>>();
            }
            if (dic.ContainsKey("Items")) {
                if (gflag == 1 || gflag == 2)
                {
                    foreach (var d in Utils.DatasetFromString(Tools.DicValueString(dic, "Items"), "", ""))
                    {
                        cList.Add(d);
                    }
                    if (Tools.ToInt(Tools.DicValueString(gDic, "curpage")) == 1)
                    {
                        gDic["rowcount"] = Tools.DicValueString(dic, "RowsCount");
                    }
				}
                else
                {
                    cList = Utils.DatasetFromString(Tools.DicValueString(dic, "Items"), "", "");
                }
			}
			// The mode follows the data: mode 2 with no history falls back to 1, and mode 1 with
			// history becomes 2, so later handlers can rely on mode 2 meaning rows exist.
			if (gflag == 2) {
				if (cList == null || cList.Count==0) {
					gflag = 1;
				}
			}
			if (gflag == 1 && cList != null && cList.Count > 0) {
				gflag = 2;
			}
            if (gflag == 1 || gflag == 2 || gflag == 3)
            {
                if (gflag == 1 || gflag == 2)
                {
                    FillFromList("Вы искали ранее",null);
                }
                // The suggestion list is filtered by the current search text, and the global
                // search string is dropped once it has been applied.
                if (gflag == 3)
                {
                    FillFromList("", Tools.DicValueString(gDic, "search"));
                    App.gSearchString = null;
                    // A request value passed in qvinvalue is checked for variants once the list is
                    // ready, then cleared so it does not repeat.
                    if (Tools.DicValueString(gDic, "qvinvalue") != "")
                    {
                        CheckVariants(Tools.DicValueString(gDic, "qvinvalue"));
                        gDic["qvinvalue"] = "";
                    }
                }
            }
            // A page opened with a global search string goes straight to results for it. The
            // string is cleared first so the search does not repeat on return, and the early
            // return skips the help hints.
            if (gflag == 1 || gflag == 2)
            {
                if (App.gSearchString != null && App.gSearchString != "")
                {
                    App.gSearchString = null;
                    SelectPartno(Tools.DicValueString(gDic, "search"), null,null);
                    return;
                }
            }
            
            // The swipe hint is shown once, and only after the barcode hint has been shown. It is
            // not shown on the mode-17 and mode-18 tab screens under menu scheme 2.
            if (Tools.HelpCheck("SEARCHBARCODE") && !Tools.HelpCheck("SWIPEHELP"))
            {
                if (
                        (gflag!=17 && gflag!=18) ||
                        App.gMenuScheme != 2
                    )
                {
                    Tools.HelpCheckSave("SWIPEHELP");
                    App.HelpSwipe(this);
                }
            }
            // On the first history load, a pointer hint marks the left toggle button, and the flag
            // is saved so the hint never repeats.
            if (gflag == 1 || gflag == 2)
            {
                if (!Tools.HelpCheck("SEARCHBARCODE"))
                {
                    Tools.HelpCheckSave("SEARCHBARCODE");
                    View editorbox = Utils.FindByClassName(main, "searchpan");
                    if (editorbox != null)
                    {
                        View ln1 = Utils.FindByClassName(editorbox, "leftbutton");
                        if (ln1 != null)
                        {
                            App.HelpHand(ln1, main);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Redraws the mode-3 suggestion list filtered by the stored search text.
        /// </summary>
        public void OnChange(object sender, System.EventArgs e)
        {
            if (gflag == 3)
            {
                FillFromList("", Tools.DicValueString(gDic, "search"));
            }
        }

        /// <summary>
        /// Opens the car picker. The chosen car replaces gDic, keeping the caption and clearing
        /// mileage, and needrebuild is set. The page reloads right away only when the picker sets
        /// needappear; otherwise the reload waits for the next appearance.
        /// </summary>
        void OnCarChange(object sender, System.EventArgs e)
        {
            App.CarSelectPopup(2, this, (cs) =>
            {
                needrebuild = true;
                gDic = new Dictionary<string, object>(cs); //Копируем полностью, чтобы был разный адрес.
                gDic["caption"] = caption.Text;
                gDic["mileage"] = "";
                if (Tools.ToBoolean(Tools.DicValueString(cs, "needappear")))
                {
                    OnAppearing();
                }
                ;
            }, Common.PlatformApp.ScreenShot());
        }

        /// <summary>
        /// Shows a row's Description2 and Comments joined with ". ". "Steel" and "Front" give
        /// "Steel. Front", and either part alone is shown unchanged. The key format matches
        /// Regim7Ok's "PartNumber|ProductId".
        /// </summary>
        void OnDetailClick(object sender, System.EventArgs e)
        {
            string key = Tools.CellKey(sender);
            foreach (var d in cList)
            {
                if (Tools.DicValueString(d, "PartNumber") + "|" + Tools.DicValueString(d, "ProductId") == key)
                {
                    string detail = Tools.DicValueString(d, "Description2");
                    if (Tools.DicValueString(d, "Comments") != "")
                    {
                        if (detail != "")
                        {
                            detail += ". " + Tools.DicValueString(d, "Comments");
                        }
                        else
                        {
                            detail = Tools.DicValueString(d, "Comments");
                        }
                    }
                    App.MessageDialog(this, "Подробности", detail);
                    break;
                }
            }
        }

        /// <summary>
        /// Draws gDic's Data as checkbox rows, starting a new section each time GroupId changes
        /// between neighbouring rows. With recreate, all sections are rebuilt. Without it, each
        /// cell is replaced at its old index, which relies on the sections matching those built
        /// earlier from the same rows.
        /// </summary>
        private void Fill4Table(Boolean recreate)
        {
            caption.Text = Tools.DicValueString(gDic, "Caption");
            searchG.IsVisible = true;
            List<Dictionary<string, object>> l = (List<Dictionary<string, object>>)gDic["Data"];
            string grid = "";
            if (recreate)
            {
                searchG.Root.Clear();
            }
            TableSection s = null;
            int section=0;
            int pos = 0;
            foreach (var d in l)
            {
                if (Tools.DicValueString(d, "GroupId") != grid || s == null)
                {
                    grid = Tools.DicValueString(d, "GroupId");
                    if (recreate)
                    {
                        if (s != null)
                        {
                            searchG.Root.Add(s);
                        }
                        if (Tools.DicValueString(d, "GroupName") != "")
                        {
                            s = new TableSection();
                            s.Add(Tools.HeaderCell(Tools.DicValueString(d, "GroupName")));                          
                        }
                        else
                        {
                            s = new TableSection();
                            if (Tools.isAndroid)
                            {
                                s.Add(Tools.EmptyCell(1));
                            }
                        }
                    }
                    else
                    {
                        // In refresh mode, section counts the groups seen so far and picks the
                        // matching existing section. pos restarts after a header cell when the
                        // section has one.
                        ++section;
                        s = searchG.Root[section-1];
                        pos = 0;
                        if (s.Count>0 && Tools.CellKey(s[0]) == "header")
                        {
                            pos = 1;
                        }
                    }
                 }
                // Rows without a checked value get "false", so the toggle logic in OnRowClick only
                // ever sees "true" or "false".
                if ( Tools.DicValueString(d, "checked") == "")
                {
                    d["checked"] = "false";
                }

                ++pos;
                ViewCell viewCell = App.NewCell(1, Tools.DicValueString(d, "Value"), new Dictionary<string, object> {
                    { "caption", Tools.DicValueString(d, "text") },
                    { "checked", Tools.DicValueString(d, "checked") }
                }, false, true, OnRowClick);
                if (recreate)
                {
                    s.Add(viewCell);
				}
                else
                {
                    // pos is the row's one-based position. After a header, the first row has pos 2
                    // and replaces index 1, and a cell past the end is appended instead of
                    // inserted.
                    s.RemoveAt(pos-1);
                    if (pos == s.Count + 1)
                    {
                        s.Add(viewCell);
                    }
                    else
                    {
                        s.Insert(pos-1, viewCell);
                    }
                }
            }

            if (s != null && recreate)
            {
                searchG.Root.Add(s);
            }
        }

        /// <summary>
        /// Reply for mode 5: lists model types with engine and drivetrain details. When the caller
        /// passed a split list, only model types whose ModelTypeId appears in it are shown.
        /// </summary>
        private void Regim5OK(String st)
        {
            Tools.Waiting(this, false);
            TableSection s = new TableSection();
            if (Tools.isAndroid)
            {
                s.Add(Tools.EmptyCell(1));
            }
            cList = Utils.DatasetFromString(st, "", "");
            List<string> split = (List<string>)Tools.DicValue(gDic, "split");
            foreach (var d in cList)
            {
                if (split==null || split.IndexOf(Tools.DicValueString(d, "ModelTypeId"))>=0)
                {
                    List<Dictionary<string, object>> subdetails = new List<Dictionary<string, object>>();
                    subdetails.Add(new Dictionary<string, object>() { { "key", "Объём двигателя" }, { "value", Tools.DicValueString(d, "Litres") } });
                    subdetails.Add(new Dictionary<string, object>() { { "key", "Лошадиные силы " }, { "value", Tools.DicValueString(d, "HorsePower") } });
                    subdetails.Add(new Dictionary<string, object>() { { "key", "Модель двигателя" }, { "value", Tools.DicValueString(d, "EngineModel") } });
                    subdetails.Add(new Dictionary<string, object>() { { "key", "Тип топлива" }, { "value", Tools.DicValueString(d, "EngineType") } });
                    subdetails.Add(new Dictionary<string, object>() { { "key", "Тип привода" }, { "value", Tools.DicValueString(d, "DriveType") } });
                    subdetails.Add(new Dictionary<string, object>() { { "key", "Тип трансмиссии" }, { "value", Tools.DicValueString(d, "TransType") } });
                    s.Add(App.NewCell(1, Tools.DicValueString(d, "ModelTypeId"), new Dictionary<string, object> {
                        { "caption", Tools.DicValueString(d, "Name") },
                        { "subdetails", subdetails } }, true, true, OnRowClick));
                }
            }
            searchG.Root.Add(s);
        }

        /// <summary>
        /// Reply for accessory categories: a car card that opens the car picker, then one section
        /// per category with a row per group showing its item count.
        /// </summary>
        private void Regim6Ok(String st)
        {
            Tools.Waiting(this, false);
            needrebuild = false;
            searchG.Root.Clear();
            TableSection s = new TableSection();
            if (Tools.isAndroid)
            {
                s.Add(Tools.EmptyCell(1));
            }
            s.Add(App.NewCell(5, "car", new Dictionary<string, object> { { "caption", Tools.DicValueString(gDic, "Title") }, { "detail", Tools.DicValueString(gDic, "Year") + "\n" + Tools.DicValueString(gDic, "Vin") }, { "image", Tools.CorrectUrl(Tools.DicValueString(gDic, "ImageLargeUri"), true) } }, true, true, OnCarChange));
            searchG.Root.Add(s);
            cList = Utils.DatasetFromString(st, "", "");
            foreach (var d in cList)
            {
                s = new TableSection();
                s.Add(Tools.HeaderCell(Tools.DicValueString(d, "Name")));              
                // A category's Items value is turned into a row list by a JSON round trip.
                List<Dictionary<string, object>> items = Utils.DatasetFromString(Utils.JsonFromObject(d["Items"], true), "", "");
                if (items != null)
                {
                    foreach (var nd in items)
                    {
                        s.Add(App.NewCell(1, Tools.DicValueString(nd, "GroupId") + "|" + Tools.DicValueString(nd, "Name"), new Dictionary<string, object> {
                            { "caption", Tools.DicValueString(nd, "Name") },
                            { "right", Tools.DicValueString(nd, "Count") },
                            { "splitter", true }
                        }, true, true, OnRowClick));
                    }
                }
                searchG.Root.Add(s);
            }
        }

        /// <summary>
        /// Reply for one accessory group: product rows keyed "PartNumber|ProductId", with a grey
        /// placeholder image when ImageUrl is empty.
        /// </summary>
        private void Regim7Ok(String st)
        {
            needrebuild = false;
            Dictionary<string, object> dic = Utils.DictFromString(st, "", "");
            cList = Utils.DatasetFromString(Utils.JsonFromObject(dic["Items"], true), "", "");
            searchG.Root.Clear();
            TableSection s = new TableSection();
            if (Tools.isAndroid)
            {
                s.Add(Tools.EmptyCell(1));
            }
            foreach (var d in cList)
            {
                string detail = Tools.DicValueString(d, "Description2");
                if (Tools.DicValueString(d, "Comments") != "")
                {
                    if (detail != "")
                    {
                        detail += ". " + Tools.DicValueString(d, "Comments");
                    }
                    else
                    {
                        detail = Tools.DicValueString(d, "Comments");
                    }
                }
                string img = Tools.DicValueString(d, "ImageUrl");
                if (img == "")
                {
                    img = "photo_gray.png";
                }

                s.Add(App.NewCell(5, Tools.DicValueString(d, "PartNumber") + "|" + Tools.DicValueString(d, "ProductId"), new Dictionary<string, object> {
                    { "caption", Tools.DicValueString(d, "Description") },
                    { "detail", Tools.DicValueString(d, "Description2") },
                    { "detail2", Tools.DicValueString(d, "Comments") },
                    { "image", img },
                    { "splitter", true }
                }, true, true, OnRowClick));
            }
            searchG.Root.Add(s);
        }

        /// <summary>
        /// Reply for the maintenance parts list: a car card, then the parts with counts or an
        /// empty-state row. When parts exist, an extra catalog is fetched and added as a third
        /// section only if it returns rows.
        /// </summary>
        private void Regim8Ok(String st)
        {
            Tools.Waiting(this, false);
            needrebuild = false;
            cList = Utils.DatasetFromString(st, "", "");
            searchG.Root.Clear();
            TableSection s = new TableSection();
            if (Tools.isAndroid)
            {
                s.Add(Tools.EmptyCell(1));
            }
            s.Add(App.NewCell(5, "car", new Dictionary<string, object> { { "caption", Tools.DicValueString(gDic, "Title") }, { "detail", Tools.DicValueString(gDic, "Year") + "\n" + Tools.DicValueString(gDic, "Vin") }, { "image", Tools.CorrectUrl(Tools.DicValueString(gDic, "ImageLargeUri"), true) } }, true, true, OnCarChange));
            searchG.Root.Add(s);
            s = new TableSection();
            if (Tools.isAndroid)
            {
                s.Add(Tools.EmptyCell(1));
            }
            foreach (var d in cList)
            {
                s.Add(App.NewCell(1, Tools.DicValueString(d, "PartNumber") + "|" + Tools.DicValueString(d, "ProductId"), new Dictionary<string, object> {
                    { "caption", Tools.DicValueString(d, "Description") },
                    { "right", Tools.DicValueString(d, "Count") + " шт." },
                    { "detail2color", "3399ff" },
                    { "detail2", Tools.DicValueString(d, "Comments") },
                    { "splitter", true }
                }, true, true, OnRowClick));

            }
            if ((cList == null || cList.Count == 0))
            {
                s.Add(App.NewCell(1, "empty", new Dictionary<string, object> { { "detail", "Для вашего автомобиля мы не смогли автоматически подобрать запчасти для ТО." } }, false, true, null));
            }
            searchG.Root.Add(s);
            if (cList!=null && cList.Count > 0)
            {
                string url = Tools.urlroot2 + "Catalogs/TO/Ex/" + Tools.DicValueString(gDic, "CarId");

                Tools.Waiting(this, true);
                // The lambda reuses the captured section variable for the extra-catalog section,
                // which is added to the table only when data has rows.
                Utils.GetUrlContent(url, (st2) =>
                {
                    Tools.Waiting(this, false);
                    s = new TableSection();
                    s.Add(Tools.HeaderCell("Дополнительный каталог"));
                    List<Dictionary<string, object>> data = Utils.DatasetFromString(st2, "", "");
                    foreach (var d in data)
                    {
                        s.Add(App.NewCell(1, Tools.DicValueString(d, "PartNumber") + "|" + Tools.DicValueString(d, "ProductId"), new Dictionary<string, object> {
                            { "caption", Tools.DicValueString(d, "Description") },
                            { "right", Tools.DicValueString(d, "Count") + " шт." },
                            { "detail2color", "3399ff" },
                            { "detail2", Tools.DicValueString(d, "Comments") }
                        }, true, true, OnRowClick));
                    }
                    if (data.Count > 0)
                    {
                        searchG.Root.Add(s);
                    }
                }, Error, App.Maintoken);
            }
            // On first view, a pointer hint marks the schedule button after 500 ms, and the saved
            // flag stops it from repeating.
            if (!Tools.HelpCheck("TOSCHEDULE"))
            {
                Tools.HelpCheckSave("TOSCHEDULE");
                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                {
                    App.HelpHand(add, main);
                    return false;
                });
            }
        }

        /// <summary>
        /// With no mileage chosen, the general maintenance list loads. With one, the interval list
        /// for that mileage loads and the caption shows the interval name.
        /// </summary>
        private void Regim8Update()
        {
            if (Tools.DicValueString(gDic, "mileage") == "")
            {
                caption.Text = "Запчасти для ТО";
                string url = Tools.urlroot2 + "Catalogs/TO/" + Tools.DicValueString(gDic, "CarId");
                Tools.Waiting(this, true);
                Utils.GetUrlContent(url, Regim8Ok, Error, App.Maintoken);
            }
            else
            {
                caption.Text = Tools.DicValueString(gDic, "mileagename");
                string url = Tools.urlroot2 + "Catalogs/TO/Interval/" + Tools.DicValueString(gDic, "CarId") + "/" + Tools.DicValueString(gDic, "mileage");
                Tools.Waiting(this, true);
                Utils.GetUrlContent(url, Regim8MilOk, Error, App.Maintoken);

            }
        }

        /// <summary>
        /// Turns the few fixed markup fragments used in work names into plain text: "&lt;br&gt;"
        /// becomes CRLF, the fixed font tag and "&lt;/b&gt;" are removed, and the result is
        /// trimmed. Other tags are left as they are.
        /// </summary>
        private string NoHtml(string st)
        {
            return st.Replace("<br>", "\r\n").Replace("<font size=\"-1\" color=\"maroon\">", "").Replace("</b>", "").Trim();
        }

        /// <summary>
        /// Reply for a mileage interval: after the car card, one section per operation. Each work
        /// is a plain caption row followed by its parts, indented, with an icon and a type label
        /// from PartType: 2, 3 and 4 have their own labels, and any other value is labelled
        /// original.
        /// </summary>
        private void Regim8MilOk(String st)
        {
            Tools.Waiting(this, false);
            Dictionary<string, object> dic = Utils.DictFromString(st, "", "");
            List<Dictionary<string, object>> Operations = Utils.DatasetFromString(Tools.DicValueString(dic, "Operations"), "", "");
            searchG.Root.Clear();
            TableSection s = new TableSection();
            if (Tools.isAndroid)
            {
                s.Add(Tools.EmptyCell(1));
            }
            s.Add(App.NewCell(5, "car", new Dictionary<string, object> { { "caption", Tools.DicValueString(gDic, "Title") }, { "detail", Tools.DicValueString(gDic, "Year") + "\n" + Tools.DicValueString(gDic, "Vin") }, { "image", Tools.CorrectUrl(Tools.DicValueString(gDic, "ImageLargeUri"), true) } }, true, true, OnCarChange));
            searchG.Root.Add(s);

            foreach (var o in Operations)
            {
                s = new TableSection();
                s.Add(Tools.HeaderCell(Tools.DicValueString(o, "OperationName")));
                foreach (var d in Utils.DatasetFromString(Tools.DicValueString(o, "Works"), "", ""))
                {
                    List<Dictionary<string, object>> Groups1 = Utils.DatasetFromString(Tools.DicValueString(d, "PartGroups"), "", "");
                    s.Add(App.NewCell(1, "work", new Dictionary<string, object> {
                        { "caption", NoHtml(Tools.DicValueString(d, "WorkName"))}
                    }, false, true, null));
                    foreach (var p in Groups1)
                    {
                        List<Dictionary<string, object>> Parts = Utils.DatasetFromString(Tools.DicValueString(p, "Parts"), "", "");
                        // One subdetails list is built per part group and shared by all of that
                        // group's part rows.
                        List<Dictionary<string, object>> subdetails = new List<Dictionary<string, object>>();
                        subdetails.Add(new Dictionary<string, object>() { { "key", "Понадобится" }, { "value", Tools.DicValueString(p, "GroupName") } });
                        foreach (var pc in Parts)
                        {
                            string img = "to_type" + Tools.DicValueString(pc, "PartType") + ".png";
                            string type = "Оригинальный";
                            if (Tools.DicValueString(pc, "PartType") == "2")
                            {
                                type = "Рекомендуем";
                            }
                            if (Tools.DicValueString(pc, "PartType") == "3")
                            {
                                type = "Бюджетный вариант";
                            }
                            if (Tools.DicValueString(pc, "PartType") == "4")
                            {
                                type = "В каталоге по спецификациям";
                            }
                            s.Add(App.NewCell(1, "|" + Tools.DicValueString(pc, "ProductIdEnc"), new Dictionary<string, object> {
                                { "caption", Tools.DicValueString(pc, "CatalogName") },
                                { "leftmargin", "20" },
                                { "image", img },
                                { "detail", Tools.DicValueString(pc, "PartDescription") },
                                { "subdetails", subdetails },
                                { "detail2", type },
                                {"detail2color", "A0A0A0" }
                            }, true, true, OnRowClick));
                        }
                    }
                }
                searchG.Root.Add(s);
            }
        }

        /// <summary>
        /// Reply for notes: a car card, then the saved entries, or the empty-state section when
        /// Items is missing or empty. Rows carry their note Id as delkey, and OnNoteDel handles the
        /// delete gesture.
        /// </summary>
        private void Regim9Ok(String st)
        {
            Tools.Waiting(this, false);
            needrebuild = false;
            Dictionary<string, object> dic = Utils.DictFromString(st, "", "");
            if (dic.ContainsKey("Items"))
            {
                cList = Utils.DatasetFromString(Utils.JsonFromObject(dic["Items"], true), "", "");
            }
            else
            {
                cList = new List<Dictionary<string, object>>();
            }
            searchG.Root.Clear();
            TableSection s = new TableSection();
            if (Tools.isAndroid)
            {
                s.Add(Tools.EmptyCell(1));
            }
            s.Add(App.NewCell(5, "car", new Dictionary<string, object> { { "caption", Tools.DicValueString(gDic, "Title") }, { "detail", Tools.DicValueString(gDic, "Year") + "\n" + Tools.DicValueString(gDic, "Vin") }, { "image", Tools.CorrectUrl(Tools.DicValueString(gDic, "ImageLargeUri"), true) } }, true, true, OnCarChange));
            searchG.Root.Add(s);
            if (cList == null || cList.Count == 0)
            {
                AddEmptyCell();
                return;
            }
            s = new TableSection();
            s.Add(Tools.HeaderCell("Записи для этого автомобиля"));           
            foreach (var d in cList)
            {                
                s.Add(App.NewCell(1, Tools.DicValueString(d, "PartNumber") + "|" + Tools.DicValueString(d, "CatalogId") + "|" + Tools.DicValueString(d, "ProductId") + "|" + Tools.DicValueString(d, "Count"), new Dictionary<string, object> {
                    { "caption", Tools.DicValueString(d, "CatalogName") + " " + Tools.DicValueString(d, "PartNumber") },
                    { "detail", Tools.DicValueString(d, "Description") },
                    { "detail2", Tools.DicValueString(d, "Comments") },
                    { "detail2color", "339966"},
                    { "right", Tools.DicValueString(d, "Count") + " шт." },
                    { "delkey", Tools.DicValueString(d, "Id") },
                    { "clipboard", Tools.DicValueString(d, "PartNumber") },
                    { "splitter", true },
                    { "nextimage", "next3.png" }
                }, true, true, OnRowClick, OnNoteDel));
            }
            searchG.Root.Add(s);
        }

        /// <summary>
        /// Removes the deleted note from cList and from the table. NoteDelPos is one-based in
        /// cList, and the table section starts with a header, so note 2 is cList[1] and Root[1][2].
        /// When only the header remains, the section is swapped for the empty-state section.
        /// </summary>
        private void NoteDelOk(String st)
        {
            Tools.Waiting(this, false);
            cList.RemoveAt((int)gDic["NoteDelPos"]-1);
            searchG.Root[1].RemoveAt((int)gDic["NoteDelPos"]);
            if (searchG.Root[1].Count == 1)
            {
                searchG.Root.RemoveAt(1);
                AddEmptyCell();
            }
        }

        /// <summary>
        /// Finds the note whose Id matches the gesture's key, sends the delete request and records
        /// its one-based position for NoteDelOk.
        /// </summary>
        void OnNoteDel(object sender, System.EventArgs e)
        {
            string key = App.MenuCellKey(sender, true);
            int pos = 0;
            foreach (var d in cList)
            {
                pos++;
                if (Tools.DicValueString(d, "Id") == key)
                {
                    string url = Tools.urlroot2 + "Notepad";
                    string content = Utils.JsonFromObject(new Dictionary<string, object> { ["ItemId"] = key }, false);
                    Tools.Waiting(this, true);
                    Utils.DeleteUrlContent(url, NoteDelOk, Error, content, App.Maintoken);
                    gDic["NoteDelPos"] = pos;
                    break;
                }
            }
        }

        /// <summary>
        /// Depth-first search returning true when any node in list or below it has a Name
        /// containing filter, ignoring case. A null list gives false.
        /// </summary>
        bool Regim10CC(string filter, List<Dictionary<string, object>> list)
        {
            if (list == null)
            {
                return false;
            }
            foreach (var item in list)
            {
                if (Tools.DicValueString(item, "Name").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
                List<Dictionary<string, object>> nodes = null;
                if (Tools.DicValueString(item, "Nodes") != "")
                {
                    nodes = Utils.DatasetFromString(Utils.JsonFromObject(item["Nodes"], true), "", "");
                }
                if (Regim10CC(filter, nodes))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Appends tree rows for list to Root[1]. An empty filter lists only this level. With a
        /// filter, an item is kept when its name or a descendant's name matches, and the recursion
        /// adds matching children under it. Keys hold the path of GroupIds joined by "|", the level
        /// and the expanded state.
        /// </summary>
        void UpdateRegim10(string filter, List<Dictionary<string, object>> list, int lev, string parentkey)
        {
            if (filter == "")
            {
                filter = null;
            }
            if (list == null)
            {
                return;
            }
            foreach (var item in list)
            {
                bool brn = false;
                List<Dictionary<string, object>> nodes = null;
                if (Tools.DicValueString(item, "Nodes") != "")
                {
                    nodes = Utils.DatasetFromString(Utils.JsonFromObject(item["Nodes"], true), "", "");
                    if (nodes.Count > 0)
                    {
                        brn = true;
                    }
                }
                bool expflag = false;
                if (filter != null)
                {
                    expflag = Regim10CC(filter, nodes);
                }
                // Example: filter "filter", with node 10 "Engine" holding leaf 25 "Oil filter".
                // Engine is shown expanded with key "10" at level 1, and Oil filter follows with
                // key "10|25", level 2, indented 20.
                if (filter == null || Tools.DicValueString(item, "Name").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || expflag)
                {
                    Cell viewCell = null;
                    string addimg = "grid_add.png"; bool exp = false;
                    if (expflag)
                    {
                        addimg = "grid_remove.png";
                        exp = true;
                    }
                    // Nodes with children open and close in place through OnTreeClick. Leaf nodes
                    // open a mode-11 product list through OnTreeFolderClick.
                    if (brn)
                    {
                        viewCell = App.NewCell(1, Utils.JsonFromObject(new Dictionary<string, object> { { "key", parentkey + Tools.DicValueString(item, "GroupId") }, { "expand", exp }, { "level", lev + 1 }, { "caption", Tools.DicValueString(item, "Name") } }, false), new Dictionary<string, object> {
                            { "caption", Tools.DicValueString(item, "Name") },
                            { "nextimage", addimg },
                            { "leftmargin", lev * 20 },
                            { "splitter", true }
                        }, true, true, OnTreeClick);
                    }
                    else
                    {
                        viewCell = App.NewCell(1, Utils.JsonFromObject(new Dictionary<string, object> { { "key", parentkey + Tools.DicValueString(item, "GroupId") }, { "expand", false }, { "level", lev + 1 }, { "caption", Tools.DicValueString(item, "Name") } }, false), new Dictionary<string, object> {
                            { "caption", Tools.DicValueString(item, "Name") },
                            { "leftmargin", lev * 20 },
                            { "splitter", true }
                        }, true, true, OnTreeFolderClick);
                    }
                    searchG.Root[1].Add(viewCell);
                    if (filter != null)
                    {
                        if (nodes != null)
                        {
                            UpdateRegim10(filter, nodes, lev + 1, parentkey + Tools.DicValueString(item, "GroupId") + "|");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reply for the replacement-part catalog: section 0 holds the car card and section 1 the
        /// tree. A waiting global search string is used once as the filter and then cleared. An
        /// empty tree gets an explanatory row.
        /// </summary>
        private void Regim10Ok(String st)
        {
            needrebuild = false;
            Tools.Waiting(this, false);
            Dictionary<string, object> dic = Utils.DictFromString(st, "", "");
            searchG.Root.Clear();
            TableSection s = new TableSection();
            if (Tools.isAndroid)
            {
                s.Add(Tools.EmptyCell(1));
            }
            s.Add(App.NewCell(5, "car", new Dictionary<string, object> { { "caption", Tools.DicValueString(gDic, "Title") }, { "detail", Tools.DicValueString(gDic, "Year") + "\n" + Tools.DicValueString(gDic, "Vin") }, { "image", Tools.CorrectUrl(Tools.DicValueString(gDic, "ImageLargeUri"), true) } }, true, true, OnCarChange));
            searchG.Root.Add(s);

            s = new TableSection();
            searchG.Root.Add(s);
            if (Tools.DicValueString(dic, "Items") != "")
            {
                cList = Utils.DatasetFromString(Utils.JsonFromObject(dic["Items"], true), "", "");
                searchG.Root[1].Clear();
                searchG.Root[1].Add(Tools.HeaderCell("Каталог"));

                string filter = null;
                if (App.gSearchString != null)
                {
                    filter = App.gSearchString;
                    App.gSearchString = null;
                }
                UpdateRegim10(filter, cList, 0, "");
            }
            if (searchG.Root[1].Count == 0)
            {
                searchG.Root[1].Add(App.NewCell(1, "empty", new Dictionary<string, object> { { "detail", "Для выбранного автомобиля каталог заменителей отсутствует" } }, false, true, null));
            }
        }

        /// <summary>
        /// Reply for one catalog group: product rows whose Criteria and Info pairs become trimmed
        /// key/value details. An empty value is shown as a single space.
        /// </summary>
        private void Regim11Ok(String st)
        {
            Tools.Waiting(this, false);
            needrebuild = false;
            cList = Utils.DatasetFromString(st, "", "");
            searchG.Root.Clear();
            TableSection s = new TableSection();
            if (Tools.isAndroid)
            {
                s.Add(Tools.EmptyCell(1));
            }
            foreach (var d in cList)
            {
                List<Dictionary<string, object>> sdetails = new List<Dictionary<string, object>>();
                if (Tools.DicValueString(d, "Criteria") != "")
                {
                    foreach (var c in Utils.DatasetFromString(Tools.DicValueString(d, "Criteria"), "", ""))
                    {
                        string wval = Tools.DicValueString(c, "value").Trim();
                        if (wval == "")
                        {
                            wval = " ";
                        }
                        sdetails.Add(new Dictionary<string, object> { { "key", Tools.DicValueString(c, "key").Trim() }, { "value", wval } });
                    }
                }
                if (Tools.DicValueString(d, "Info") != "")
                {
                    foreach (var c in Utils.DatasetFromString(Tools.DicValueString(d, "Info"), "", ""))
                    {
                        string wval = Tools.DicValueString(c, "value").Trim();
                        if (wval == "")
                        {
                            wval = " ";
                        }
                        sdetails.Add(new Dictionary<string, object> { { "key", Tools.DicValueString(c, "key").Trim() }, { "value", wval } });
                    }
                }
                s.Add(App.NewCell(1, Tools.DicValueString(d, "PartNumber") + "|" + Tools.DicValueString(d, "ProductId"), new Dictionary<string, object> {
                    { "caption", Tools.DicValueString(d, "CatalogName") },
                    { "detail", Tools.DicValueString(d, "Description") },
                    { "subdetailkeycolor", "AAAAAA" },
                    { "subdetailvaluecolor", Tools.ColorRight },
                    { "subdetails", sdetails },
                    { "splitter", true },
                }, true, true, OnRowClick));
            }
            searchG.Root.Add(s);
        }

        /// <summary>
        /// Builds the messages list from gDic["data"]. Each message dictionary gets a splitter flag
        /// and is used as its own cell options. Rows with a url open it on tap, and every row can
        /// be deleted through OnDelMessage.
        /// </summary>
        void Regim12FillTable()
        {
            searchG.Root.Clear();
            TableSection s = new TableSection();
            if (Tools.isAndroid)
            {
                s.Add(Tools.EmptyCell(1));
            }
            var dic = (List<Dictionary<string, object>>)gDic["data"];
            foreach (var d in dic)
            {
                d["splitter"] = true;
                if (Tools.DicValueString(d, "url") != "")
                {
                    s.Add(App.NewCell(1, Utils.JsonFromObject(d, false), d, true, true, (sender, e) =>
                    {
                        PlatformApp.OpenUrl(Tools.DicValueString(Utils.DictFromString(Tools.CellKey(sender), "", ""), "url"));
                    }, OnDelMessage));
                }
                else
                {
                    s.Add(App.NewCell(1, Utils.JsonFromObject(d, false), d, false, true, null, OnDelMessage));
                }
            }
            if (dic.Count == 0)
            {
                s.Add(App.NewCell(1, "empty", new Dictionary<string, object> { { "detail", "У вас нет непрочитанных сообщений" },{"detailalign", "center" } }, false, true, null));
            }
            searchG.Root.Add(s);
        }

        /// <summary>
        /// The gesture key is the message row's JSON. Every saved message with the same text and
        /// date string is dropped, and the file is rewritten, or removed when nothing is left. The
        /// badge count becomes the number of remaining messages.
        /// </summary>
        void OnDelMessage(object sender, System.EventArgs e)
        {
            string key = App.MenuCellKey(sender, true);

            Dictionary<string, object> dic = Utils.DictFromString(key, "","");
            String Message = Tools.DicValueString(dic, "caption");
            String Date = Tools.DicValueString(dic, "detail");
            List<Dictionary<string, object>> dlist = App.LoadMessages();
            List<Dictionary<string, object>> newlist = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> d in dlist)
            {
                if (Tools.DicValueString(d, "Message") == Message && Tools.DicValueString(d, "SendedDateString") == Date)
                {

                }
                else
                {
                    newlist.Add(d);
                }
            }
            App.BadgeCount = newlist.Count;
            if (newlist.Count > 0)
            {
                Common.PlatformApp.FileSave("messages.jsn", Utils.JsonFromObject(newlist, true));
            }
            else
            {
                Common.PlatformApp.FileRemove("Document", "messages.jsn");
            }
            App.gUpdateProfil = true;

            

            // The matching cell is removed from the first section. If nothing or only the Android
            // spacer remains, the empty-state row is added.
            foreach (var item in searchG.Root[0])
            {
                if (Tools.CellKey(item) == key)
                {
                    searchG.Root[0].Remove(item);
                    if (searchG.Root[0].Count == 0 || (Tools.isAndroid && searchG.Root[0].Count == 1))
                    {
                        searchG.Root[0].Add(App.NewCell(1, "empty", new Dictionary<string, object> { { "detail", "У вас нет непрочитанных сообщений" }, { "detailalign", "center" } }, false, true, null));
                    }
                    break;
                }
            }
            App.UpdateMainMenu = 1;
            App.WarningToMenu();
        }

        /// <summary>
        /// Draws the oil catalog: a car card, then one section per group from cList, with
        /// categories and brands limited by the checked entries of gFilterList. The first call
        /// builds gFilterList from the data with nothing checked, so everything is shown.
        /// </summary>
        void UpdateGrid13()
        {
            searchG.Root.Clear();

            TableSection s = new TableSection();
            if (Tools.isAndroid)
            {
                s.Add(Tools.EmptyCell(1));
            }
            s.Add(App.NewCell(5, "car", new Dictionary<string, object> { { "caption", Tools.DicValueString(gDic, "Title") }, { "detail", Tools.DicValueString(gDic, "Year") + "\n" + Tools.DicValueString(gDic, "Vin") }, { "image", Tools.CorrectUrl(Tools.DicValueString(gDic, "ImageLargeUri"), true) } }, true, true, OnCarChange));
            searchG.Root.Add(s);
                    
            List<string> filtergroup = new List<string>();
            List<string> filterbrand = new List<string>();
            int section = 0;
            if (gFilterList == null)
            {
                gFilterList = new List<Dictionary<string, object>>();
                List<string> brand = new List<string>();
                foreach (var d in cList)
                {
                    // Each data group adds a category entry (GroupId 1). Distinct brand names,
                    // sorted, are added after all groups as brand entries (GroupId 2).
                    gFilterList.Add(new Dictionary<string, object> {
                        { "GroupId", 1},
                        { "GroupName", "Категория"},
                        { "text", Tools.DicValueString(d, "GroupName")},
                        { "value", Tools.DicValueString(d, "GroupName")},
                        { "checked", false }
                    });
                    List<Dictionary<string, object>> items = Utils.DatasetFromString(Tools.DicValueString(d, "Items"), "", "");
                    foreach (var nd in items)
                    {
                        string w = Tools.DicValueString(nd, "CatalogName");
                        if (brand.IndexOf(w) < 0)
                        {
                            brand.Add(w);
                        }
                    }
                }
                brand.Sort();
                foreach (string w in brand)
                {
                    gFilterList.Add(new Dictionary<string, object> {
                        { "GroupId", 2},
                        { "GroupName", "Бренды"},
                        { "text", w},
                        { "value", w},
                        { "checked", false }
                    });
                }
            }
            else
            {
                foreach (var d in gFilterList)
                {
                    if (Tools.ToBoolean(d["checked"].ToString()))
                    {
                        if (Tools.ToInt(d["GroupId"].ToString()) == 1)
                        {
                            filtergroup.Add(d["text"].ToString());
                        }
                        if (Tools.ToInt(d["GroupId"].ToString()) == 2)
                        {
                            filterbrand.Add(d["text"].ToString());
                        }
                    }
                }
            }

            // section counts every cList group, shown or not, so it is the one-based cList index
            // that OnLoadNextOil reads back.
            foreach (var d in cList)
            {
                section++;
                if ((filtergroup.Count <= 0 || filtergroup.IndexOf(Tools.DicValueString(d, "GroupName")) >= 0))
                {
                    TableSection os = new TableSection();
                    os.Add(Tools.HeaderCell(Tools.DicValueString(d, "GroupName")));
                    List<Dictionary<string, object>> items = Utils.DatasetFromString(Tools.DicValueString(d, "Items"), "", "");
                    int rw = 0;
                    foreach (var p in items)
                    {
                        if (filterbrand.Count<=0 || filterbrand.IndexOf(Tools.DicValueString(p, "CatalogName")) >= 0)
                        {
                            ++rw;
                            // Each group shows at most 10 matching items. The 11th match is
                            // replaced by a load-more cell holding the group index, pos 11 and the
                            // section's coming index in Root.
                            if (rw > 10)
                            {
                                os.Add(App.NewCell(9, Utils.JsonFromObject(new Dictionary<string, object> { { "groupid", section }, { "pos", rw }, { "section", searchG.Root.Count } }, false), new Dictionary<string, object> { }, false, false, OnLoadNextOil));
                                break;
                            }
                            AddOilLine(os, p);
                        }
                    }
                    if (os.Count > 0)
                    {
                        searchG.Root.Add(os);
                    }
                }
            }
        }

        private void Regim13Ok(String st)
        {
            Tools.Waiting(this, false);
            needrebuild = false;
            cList = Utils.DatasetFromString(st, "", "");
            UpdateGrid13();
        }

        /// <summary>
        /// Appends one oil product cell to os. The details include a volume only when it is
        /// positive, the grade, the work mode and the interval, where km and month are joined with
        /// no separator and trimmed. A zero rating is hidden.
        /// </summary>
        void AddOilLine(TableSection os, Dictionary<string, object> p)
        {
            List<Dictionary<string, object>> subdetails = new List<Dictionary<string, object>>();
            if (Tools.ToDouble(Tools.DicValueString(p, "Volume")) > 0)
            {
                subdetails.Add(new Dictionary<string, object>() { { "key", "Необходимый объем" }, { "value", Tools.DicValueString(p, "Volume") + " л." } });
            }
            subdetails.Add(new Dictionary<string, object>() { { "key", "Класс" }, { "value", Tools.DicValueString(p, "Grade") } });
            subdetails.Add(new Dictionary<string, object>() { { "key", "Условия эксплуатации" }, { "value", Tools.DicValueString(p, "WorkMode") } });
            Dictionary<string, object> dic = Utils.DictFromString(Tools.DicValueString(p, "Interval"), "", "");
            string st = "";
            if (Tools.DicValueString(dic, "km") != "")
            {
                st = Tools.DicValueString(dic, "km");
            }
            if (Tools.DicValueString(dic, "month") != "")
            {
                st += Tools.DicValueString(dic, "month");
            }
            st = st.Trim();
            if (st != "")
            {
                subdetails.Add(new Dictionary<string, object>() { { "key", "Интервал замены" }, { "value", st } });
            }
            string img = Tools.CorrectUrl(Tools.DicValueString(p, "ImageUrl"), true);
            if (img == "" || img == null)
            {
                img = "photo_gray.png";
            }
            // PartNumber is written into the item before it is serialised as the key, so
            // OnRowClick in mode 13 finds the marking under PartNumber.
            p["PartNumber"] = Tools.DicValueString(p, "ProductMarking");
            string rt = Tools.DicValueString(p, "Rating");
            if (Tools.ToDouble(rt)==0)
            {
                rt = "";
            }
            os.Add(App.NewCell(5, Utils.JsonFromObject(p, false), new Dictionary<string, object> {
                        { "caption", Tools.DicValueString(p, "CatalogName") + " " + Tools.DicValueString(p, "ProductMarking") },
                        { "detail", Tools.DicValueString(p, "BlockDetails") },
                        { "subdetails", subdetails },
                        { "Rating", rt },
                        { "image", img },
                        { "splitter", true }
                    }, true, true, OnRowClick));
        }

        /// <summary>
        /// Continues a group's list from a load-more cell. The brand filter is rebuilt, the group
        /// and section are found from the key, the cell is removed, and the matching items are
        /// counted again from the start.
        /// </summary>
        void OnLoadNextOil(object sender, System.EventArgs e)
        {
            Dictionary<string, object> dic = Utils.DictFromString(Tools.CellKey(sender), "", "");
            List<string> filterbrand = new List<string>();
            foreach (var d in gFilterList)
            {
                if (Tools.ToBoolean(d["checked"].ToString()) && Tools.ToInt(d["GroupId"].ToString()) == 2)
                {
                    filterbrand.Add(d["text"].ToString());
                }
            }
                           
            Dictionary<string, object> d1 = cList[Tools.ToInt(dic["groupid"].ToString()) - 1];
            TableSection os = searchG.Root[Tools.ToInt(dic["section"].ToString())];
            os.RemoveAt(os.Count - 1);
            int rw = Tools.ToInt(dic["pos"].ToString());
            List<Dictionary<string, object>> items = Utils.DatasetFromString(Tools.DicValueString(d1, "Items"), "", "");
            int pos = 0;
            foreach (var p in items)
            {
                if (filterbrand.Count <= 0 || filterbrand.IndexOf(Tools.DicValueString(p, "CatalogName")) >= 0)
                {
                    ++pos;
                    // Matches before pos are skipped, and matches pos through pos + 29 are added.
                    // For pos 11, items 11 to 40 are added, and the 41st match becomes a new
                    // load-more cell with pos 41.
                    if (pos < rw)
                    {
                        continue;
                    }
                    if (pos > rw + 29)
                    {
                        os.Add(App.NewCell(9, Utils.JsonFromObject(new Dictionary<string, object> { { "groupid", dic["groupid"] }, { "pos", pos }, { "section", dic["section"] } }, false), new Dictionary<string, object> { }, false, false, OnLoadNextOil));
                        break;
                    }
                    AddOilLine(os, p);
                }
            }
        }

        /// <summary>
        /// Joins two values with CRLF when both are non-empty, and otherwise returns the one that
        /// is non-empty. ("a", "b") gives "a\r\nb", ("", "b") gives "b", ("a", "") gives "a".
        /// </summary>
        string compval(string vl1, string vl2)
        {
            string w = vl1;
            if (w != "" && vl2 != "")
            {
                w += "\r\n" + vl2;
            }
            else if (w == "")
            {
                w = vl2;
            }
            return w;
        }

        /// <summary>
        /// Reply for the maintenance schedule: a car card with current, last and next service
        /// values that opens mileage entry on tap, then the intervals. A message in the reply shows
        /// an error and a failure row instead.
        /// </summary>
        private void Regim15Ok(String st)
        {
            Tools.Waiting(this, false);
            searchG.Root.Clear();
            Dictionary<string, object> dic = Utils.DictFromString(st, "", "");

            List<Dictionary<string, object>> subdetails = new List<Dictionary<string, object>>();
            subdetails.Add(new Dictionary<string, object>() { { "key", "Актуальный пробег" }, { "value", compval(Tools.DicValueString(dic, "ActualMileage"), Tools.DicValueString(dic, "BlogDate")) } });
            subdetails.Add(new Dictionary<string, object>() { { "key", "Последнее ТО" }, { "value", compval(Tools.DicValueString(dic, "LastToMileage"), Tools.DicValueString(dic, "LastToDate")) } });
            subdetails.Add(new Dictionary<string, object>() { { "key", "Следующее ТО" }, { "value", compval(Tools.DicValueString(dic, "ExpectedToMileage"), Tools.DicValueString(dic, "ExpectedToDate")) } });
            TableSection s = new TableSection();
            if (Tools.isAndroid)
            {
                s.Add(Tools.EmptyCell(1));
            }
            s.Add(App.NewCell(5, "car", new Dictionary<string, object> { { "caption", Tools.DicValueString(gDic, "Title") },
                { "detail", Tools.DicValueString(gDic, "Year") + "\n" + Tools.DicValueString(gDic, "Vin") },
                { "image", Tools.CorrectUrl(Tools.DicValueString(gDic, "ImageLargeUri"), true) }, { "subdetails", subdetails } },
                true, true, (sender, e) =>
                {
                    Search ms = new Search();
                    ms.Prepare(16, gDic, (mdic) =>
                    {

                    }, Common.PlatformApp.ScreenShot());
                    Navigation.PushAsync(ms);
                }));
            searchG.Root.Add(s);
 
 
            s = new TableSection();
            if (Tools.isAndroid)
            {
                s.Add(Tools.EmptyCell(1));
            }
            if (Tools.DicValueString(dic, "message") != "")
            {
                Error(Tools.DicValueString(dic, "message"));
                s.Add(App.NewCell(1, "empty", new Dictionary<string, object> { { "detail", "Не удалось загрузить данные по ТО для этого автомобиля" },{ "detailalign", "center" }  }, false, true, null));
                searchG.Root.Add(s);
                return;
            }
            foreach (var d in Utils.DatasetFromString(Tools.DicValueString(dic, "Items"), "", ""))
            {
                string bcolor = "";
                // The interval marked Selected by the server is highlighted with the third colour
                // of Tools.MyColor.
                if (Tools.ToBoolean(Tools.DicValueString(d, "Selected")))
                {
                    bcolor = Tools.MyColor[2];
                }
                // Tapping an interval passes its row dictionary to gAction (in mode 8 its Mileage
                // and Name select the interval) and closes the page.
                s.Add(App.NewCell(1, Utils.JsonFromObject(d, false), new Dictionary<string, object> {
                    { "caption", Tools.DicValueString(d, "Name") }, { "backgroundcolor", bcolor }, { "splitter", true } }, true, true, (sender, e) =>
                 {
                     string key = Tools.CellKey(sender);
                     gAction(Utils.DictFromString(key, "", ""));
                     Navigation.PopAsync();
                 }));
            }
            // The empty notice is added when no interval row exists; on Android the spacer cell
            // counts as one row.
            if ((s.Count == 0 && Tools.isIOS) || (s.Count==1 && Tools.isAndroid))
            {
                s.Add(App.NewCell(1, "empty", new Dictionary<string, object> { { "detail", "К сожалению, для вашего автомобиля у нас нет графика ТО" }}, false, true, null));
            }
            searchG.Root.Add(s);
        }

        /// <summary>
        /// Builds the mileage form: a car card, then a header, an explanation and a numeric edit
        /// cell keyed "mileage". Completing the edit calls Regim16Save.
        /// </summary>
        void Regim16Update()
        {
            searchG.Root.Clear();
            TableSection s = new TableSection();
            if (Tools.isAndroid)
            {
                s.Add(Tools.EmptyCell(1));
            }
            s.Add(App.NewCell(5, "car", new Dictionary<string, object> { { "caption", Tools.DicValueString(gDic, "Title") },
                { "detail", Tools.DicValueString(gDic, "Year") + "\n" + Tools.DicValueString(gDic, "Vin") },
                { "image", Tools.CorrectUrl(Tools.DicValueString(gDic, "ImageLargeUri"), true) }},
                true, true, OnCarChange));
            searchG.Root.Add(s);        

            s = new TableSection();
            s.Add(Tools.HeaderCell("Пробег автомобиля"));
            s.Add(App.NewCell(1, "comment", new Dictionary<string, object> {
                    { "caption", "Укажите текущий пробег вашего автомобиля. Эта информация поможет нам вовремя вас предупреждать о ближайшем ТО" }
                }, false, true, null));
            s.Add(Tools.EditCell(1, "mileage", new Dictionary<string, object> { { "placeholder", "Пробег в км." }, { "keyboard", "number" }, { "splitter", true }, { "textcolor", Tools.ColorRight } }, null, null, Regim16Save));
            searchG.Root.Add(s);
        }

        /// <summary>
        /// Reads the mileage from section 1 of the grid. An empty value or one that converts to 0
        /// is refused. The integer value is posted with CarId, and the page closes on success
        /// without looking at the reply.
        /// </summary>
        void Regim16Save(object sender, System.EventArgs e)
        {
            string st = Tools.EditCellValue(searchG, 1, "mileage");
            if (st == null || Tools.ToDouble(st) == 0)
            {
                Error("Вы не указали пробег автомобиля");
                return;
            }
            Tools.Waiting(this, true);
            string url = Tools.urlroot2 + "Catalogs/TO/Interval";
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["CarId"] = Tools.DicValueString(gDic, "CarId");
            dic["Mileage"] = Tools.ToInt(st);
            Tools.Waiting(this, true);
            Utils.PostUrlContent(url, (st2) =>
            {
                Tools.Waiting(this, false);
                Navigation.PopAsync();
            }, Error, Utils.JsonFromObject(dic, false), App.Maintoken);

        }

        /// <summary>
        /// Reply of the universal catalogs request, kept for the page's lifetime so later
        /// appearances of mode 17 skip the request.
        /// </summary>
        Dictionary<string, object> gLCatsGroupDic;
        /// <summary>
        /// Top-level nodes parsed from gLCatsGroupDic's Nodes on the first draw.
        /// </summary>
        List<Dictionary<string, object>> gUCatsList;
        /// <summary>
        /// sectionIds of folders the user has expanded, so expansion survives redraws of the
        /// catalog section.
        /// </summary>
        List<string> gUCatExpanded;

        /// <summary>
        /// Adds a folder row for d, indented 30 per level. Its tap flips the folder in
        /// gUCatExpanded and redraws the last section. When expanded, children with a GroupId
        /// become rows that open that group's page. Children without one are added as nested
        /// folders only when they have Nodes of their own, and the rest are skipped.
        /// </summary>
        void Regim17FillUCatNodes(TableSection sec, Dictionary<string, object> d, int level)
        {
            string addimg = "grid_add.png";
            bool exp = gUCatExpanded.IndexOf(Tools.DicValueString(d, "sectionId")) >= 0;
            if (exp)
            {
                addimg = "grid_remove.png";
            }
            sec.Add(Tools.ExCell(Utils.JsonFromObject(d, false),
                                    new Dictionary<string, object>
                                    {
                                    { "caption", Tools.DicValueString(d, "sectionname") },
                                    { "image", "folder.png" },
                                    { "nextimage", addimg },
                                    { "height", 40 },
                                    { "leftmargin", level * 30 },
                                    },
                                    true, (sender, e) =>
                                    {
                                        // exp is captured by this row's tap handler. Each redraw
                                        // rebuilds the handlers from gUCatExpanded, so the
                                        // captured value matches the list when tapped.
                                        exp = !exp;
                                        if (exp)
                                        {
                                            gUCatExpanded.Add(Tools.DicValueString(d, "sectionId"));
                                        }
                                        else
                                        {
                                            gUCatExpanded.Remove(Tools.DicValueString(d, "sectionId"));
                                        }
                                        // The catalog tree is always the last section
                                        // (Regim17Update adds it last), so only that section is
                                        // refilled.
                                        Regim17FillUCat(searchG.Root[searchG.Root.Count - 1]);
                                    }));
            if (exp)
            {
                ++level;
                List<Dictionary<string, object>> items = Utils.DatasetFromString(Tools.DicValueString(d, "Nodes"), "", "");
                if (items.Count > 0)
                {
                    foreach (var nd in items)
                    {
                        if (Tools.DicValueString(nd, "GroupId") != "")
                        {
                            sec.Add(Tools.ExCell(Utils.JsonFromObject(nd, false),
                                new Dictionary<string, object>
                                {
                                { "caption", Tools.DicValueString(nd, "sectionname") },
                                { "image", "list.png" },
                                { "height", 40 },
                                { "leftmargin", level * 30 },
                                },
                                true, (sender, e) =>
                                {
                                    TornevioUcat l = new TornevioUcat(Tools.DicValueString(nd, "GroupId"), Tools.DicValueString(nd, "sectionname"));
                                    Navigation.PushAsync(l);
                                }));
                        }
                        else
                        {
                            if (Utils.DatasetFromString(Tools.DicValueString(nd, "Nodes"), "", "").Count > 0)
                            {
                                Regim17FillUCatNodes(sec, nd, level);
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Clears sec and refills it from the top-level nodes. The nodes are parsed and the
        /// expansion list is created only on the first call, so later calls keep what the user
        /// expanded.
        /// </summary>
        void Regim17FillUCat(TableSection sec)
        {
            sec.Clear();
            if (gUCatsList == null)
            {
                gUCatsList = Utils.DatasetFromString(Tools.DicValueString(gLCatsGroupDic, "Nodes"), "", "");
                gUCatExpanded = new List<string>();
            }
            foreach (var item in gUCatsList)
            {
                Regim17FillUCatNodes(sec, item, 0);
            }
        }

        /// <summary>
        /// Builds the catalogs landing screen: an optional car card, fixed menu rows that open
        /// sections through App.MainMenuClick, and the universal catalogs tree as the last section.
        /// The first menu row appears only when the login value in App's dictionary is non-empty.
        /// </summary>
        void Regim17Update()
        {
            searchG.Root.Clear();
            if (Tools.DicValueString(gDic, "Title") != "")
            {
                TableSection s2 = new TableSection();
                s2.Add(App.NewCell(5, "car", new Dictionary<string, object> { { "caption", Tools.DicValueString(gDic, "Title") },
                { "detail", Tools.DicValueString(gDic, "Year") + "\n" + Tools.DicValueString(gDic, "Vin") },
                { "image", Tools.CorrectUrl(Tools.DicValueString(gDic, "ImageLargeUri"), true) }},
                true, true, OnCarChange));
                searchG.Root.Add(s2);
            }
            List<Dictionary<string, object>> nl = new List<Dictionary<string, object>>();
            if (Tools.DicValueString(App.LaximoDic, "login") != "")
            {
                nl.Add(new Dictionary<string, object> { { "key", "sect12" }, { "caption", "Каталог оригинальных запчастей" }, { "detail", "Каталоги оригинальных запчастей для большинства марок автомобилей" }, { "image", "mnu_start12.png" }, { "splitter", true } });
            }
            nl.Add(new Dictionary<string, object> { { "key", "sect9" }, { "caption", "Каталог заменителей" }, { "detail", "Каталог автозапчастей для Вашего автомобиля" }, { "image", "mnu_start9.png" }, { "splitter", true } });
            nl.Add(new Dictionary<string, object> { { "key", "sect2" }, { "caption", "Запчасти для ТО" }, { "detail", "У моего автомобиля скоро ТО, хочу купить необходимые запчасти" }, { "image", "mnu_start2.png" }, { "splitter", true } });
            nl.Add(new Dictionary<string, object> { { "key", "sect5" }, { "caption", "Аксессуары" }, { "detail", "Хочу немножко обустроить мой автомобиль" }, { "image", "mnu_start5.png" }, { "splitter", true } });
            nl.Add(new Dictionary<string, object> { { "key", "sect10" }, { "caption", "Масла и жидкости" }, { "detail", "Рекомендуемые ГСМ материалы для Вашего автомобиля" }, { "image", "mnu_start10.png" }, { "splitter", true } });

            TableSection s = new TableSection();
            if (Tools.isAndroid && Tools.DicValueString(gDic, "Title") != "")
            {
                s.Add(Tools.EmptyCell(1));
            }
            foreach (var d in nl)
            {
                s.Add(App.NewCell(1, Tools.DicValueString(d, "key"), d, true, true, (sender, e) =>
                {
                    App.gSearchString = null;
                    App.MainMenuClick(this, main, Tools.DicValueString(d, "key"), "row");
                }));
            }
            searchG.Root.Add(s);

            TableSection os = new TableSection();
            searchG.Root.Add(os);

            Regim17FillUCat(os);
        }

        /// <summary>
        /// Search-line callback for the tab screens. The named buttons are ignored. Any other key
        /// disables the page, resets the search action and opens the matching sub-page through
        /// App.StartSubPage after 500 ms.
        /// </summary>
        public void OnGSearchClick(string key)
        {
            if (key == "leftbutton" || key == "rightbutton" || key == "complete" || key == "searchbutton" || key == "cancel")
            {
                return;
            }
            IsEnabled = false;
            App.SearchAction(main, 0, null, 0, null);
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                App.StartSubPage(this, main, key);
                return false;
            });
        }

        /// <summary>
        /// Builds the search landing screen: an optional car card and three fixed rows. The first
        /// row shows the warning count of the "sect4" menu item and opens in warning mode when that
        /// count is above zero.
        /// </summary>
        private void Regim18Update()
        {
            searchG.Root.Clear();
            if (Tools.DicValueString(gDic, "Title") != "")
            {
                TableSection s2 = new TableSection();
                s2.Add(App.NewCell(5, "car", new Dictionary<string, object> { { "caption", Tools.DicValueString(gDic, "Title") },
                { "detail", Tools.DicValueString(gDic, "Year") + "\n" + Tools.DicValueString(gDic, "Vin") },
                { "image", Tools.CorrectUrl(Tools.DicValueString(gDic, "ImageLargeUri"), true) }},
                true, true, OnCarChange));
                searchG.Root.Add(s2);
            }

            string warning = "";
            foreach (var item in App.menu)
            {
                if (Tools.DicValueString(item, "key") == "sect4")
                {
                    warning = Tools.DicValueString(item, "warningcount");
                }
            }
            List<Dictionary<string, object>> nl = new List<Dictionary<string, object>>();
            nl.Add(new Dictionary<string, object> { { "key", "sect4" }, { "caption", "Помочь подобрать артикул" }, { "captionstyle", "Bold" }, { "detail", "Вам помогут найти нужную запчасть наши менеджеры" }, { "image", "mnu_start4.png" }, { "warning", warning }, { "splitter", true } });
            nl.Add(new Dictionary<string, object> { { "key", "sect1" }, { "caption", "Узнать цену артикула" }, { "detail", "Я знаю артикул товара, хочу узнать сколько стоит этот товар" }, { "image", "mnu_start1.png" }, { "splitter", true } });
            nl.Add(new Dictionary<string, object> { { "key", "sect6" }, { "caption", "Блокнот" }, { "detail", "Список запчастей, которые мне часто требуются" }, { "image", "mnu_start6.png" } });

            TableSection s = new TableSection();
            if (Tools.isAndroid && Tools.DicValueString(gDic, "Title") != "")
            {
                s.Add(Tools.EmptyCell(1));
            }
            foreach (var d in nl)
            {
                s.Add(App.NewCell(1, Tools.DicValueString(d, "key"), d, true, true, (sender, e) =>
                {
                    App.gSearchString = null;
                    if (Tools.ToInt(Tools.DicValueString(d, "warning")) > 0)
                    {
                        App.MainMenuClick(this, main, Tools.DicValueString(d, "key"), "warning");
                    }
                    else
                    {
                        App.MainMenuClick(this, main, Tools.DicValueString(d, "key"), "row");
                    }
                }));
            }
            searchG.Root.Add(s);
        }

        /// <summary>
        /// Puts help text at the top of the first section: two rows when discounts or coupons are
        /// listed, and one empty-list note otherwise. Regim19Update adds that section before
        /// calling it.
        /// </summary>
        private void Regim19InsertHelp()
        {
            if (searchG.Root[0].Count > 0)
            {
                searchG.Root[0].Insert(0, App.NewCell(1, "help", new Dictionary<string, object> { { "caption", "Ниже показаны доступные вам скидки и скидочные купоны, которые могут быть применены к товарам в корзине. Для добавления купона воспользуйтесь кнопкой + в правом верхнем углу программы.\r\n" }}, false, true, null));
                searchG.Root[0].Insert(1, App.NewCell(1, "help", new Dictionary<string, object> { { "caption", "Вы можете поделиться купоном с вашими знакомыми скопировав его код долгим нажатием на сроке купона" } }, false, true, null));
            }
            else
            {
                searchG.Root[0].Insert(0, App.NewCell(1, "help", new Dictionary<string, object> { { "detail", "Список доступных скидок и купонов пуст. Для добавления купона воспользуйтесь кнопкой + в правом верхнем углу программы " } }, false, true, null));
            }
        }

        /// <summary>
        /// Loads office discounts into one section, then, when coupons are enabled, appends the
        /// office's coupons to the same section. Coupons are marked IsCoupon so OnRowClick applies
        /// them. Help rows are inserted after the coupons, after a coupon error, or right away when
        /// coupons are off.
        /// </summary>
        void Regim19Update()
        {
            searchG.Root.Clear();
 
            Utils.GetUrlContent(Tools.urlroot2 + "Basket/Discount/"+ Tools.DicValueString(gDic, "OfficeId"), (st) =>
            {
                Dictionary<string, object> dic = Utils.DictFromString(st, "", "");
               List<Dictionary<string, object>> data = Utils.DatasetFromString(Tools.DicValueString(dic, "Items"), "", "");
                TableSection s = new TableSection();

                foreach (var d in data)
                {
                    string wms = Tools.DicValueString(d, "validTo");
                    if (wms!="") {
                        wms = "Будет действовать "+ wms;
                    }
                    s.Add(App.NewCell(1, Utils.JsonFromObject(d, false),
                        new Dictionary<string, object>
                    {
                        { "caption", "Скидка " + Tools.DicValueString(d, "DiscountName")},
                        { "captionstyle", "Bold" },
                        { "image", "discount.png" },
                        { "detail", Tools.DicValueString(d, "Conditions")},
                        { "detail2", wms},
                        { "right", Tools.DicValueString(d, "DiscountPercent")},
                        { "rightcolor", "27ae60" },
                        { "rightstyle", "Bold" },
                        { "fon", Tools.ColorDiscount }
                    }, 
                        true, true, OnRowClick));
                }
                searchG.Root.Add(s);
                if (Tools.ToBoolean(Tools.DicValueString(dic, "IsCouponEnabled")))
                {

                    Utils.GetUrlContent(Tools.urlroot2 + "Basket/Discount/Coupons/" + Tools.DicValueString(gDic, "OfficeId"), (st2) =>
                    {
                        Dictionary<string, object> dic2 = Utils.DictFromString(st2, "","");
                        if (Tools.DicValueString(dic2, "Message") != "")
                        {
                            Regim19InsertHelp();
                            Error(Tools.DicValueString(dic2, "Message"));
                            return;
                        }
                        data = Utils.DatasetFromString(Tools.DicValueString(dic2, "Items"), "","");

                        foreach (var d in data)
                        {
                            string wms2 = Tools.DicValueString(d, "validTo");
                            if (wms2 != "")
                            {
                                wms2 = "Будет действовать " + wms2;
                            }
                            d["IsCoupon"] = true;
                            s.Add(App.NewCell(1, Utils.JsonFromObject(d, false),
                                new Dictionary<string, object>
                            {
                                { "caption", "Купон " + Tools.DicValueString(d, "DiscountName")},
                                { "captionstyle", "Bold" },
                                { "image", "cupon.png" },
                                { "detail", Tools.DicValueString(d, "Conditions")},
                                { "detail2", wms2},
                                { "clipboard", Tools.DicValueString(d, "Code") },
                                { "right", Tools.DicValueString(d, "DiscountPercent")},
                                { "rightcolor", "9b59b6" },
                                { "rightstyle", "Bold" },
                                { "fon", Tools.ColorCupon}
                            },
                                true, true, OnRowClick));
                        }
                        Regim19InsertHelp();
                    }, Error, App.Maintoken);
                }
                else
                {
                    Regim19InsertHelp();
                }

            }, Error, App.Maintoken);
        }

        /// <summary>
        /// Builds the coupon form. Each edit writes the text into gDic["code"], which OnAddClick
        /// posts.
        /// </summary>
        void Regim20Update()
        {
            searchG.Root.Clear();
            TableSection s = new TableSection();

            s.Add(Tools.HeaderCell("Добавление купона"));
            s.Add(App.NewCell(1, "text", new Dictionary<string, object> {
                { "caption", "Ниже укажите номер купона, который вы получили по электронной почте или каким-либо другим способом" }
            },false, true, null));

            s.Add(Tools.EditCell(1, "code",
                new Dictionary<string, object>
                {
                {"textstyle", "Bold" },
                {"placeholder", "Номер купона" },
                {"textcolor", Tools.ColorRight }
                }, null, (sender, e) => {
                    gDic["code"] = ((REntry)sender).Text;
                }));
            searchG.Root.Add(s);
        }

        /// <summary>
        /// Adds a section that tells the user no notes exist for this car and that the add button
        /// creates one.
        /// </summary>
        void AddEmptyCell()
        {            
            TableSection s = new TableSection();
            s.Add(Tools.HeaderCell("Записей нет"));
            s.Add(App.NewCell(1, "empty", new Dictionary<string, object> { { "detail", "Для этого автомобиля Вы еще не добавили ни одной записи. Для создания новой записи нажмите на кнопку + в верхней правой части экрана." } }, false, true, null));
            searchG.Root.Add(s);
        }

        /// <summary>
        /// Leaf tap in the replacement-part tree: opens a mode-11 product list for the last GroupId
        /// of the node's path, with the node's name as caption.
        /// </summary>
        void OnTreeFolderClick(object sender, System.EventArgs e)
        {
            string key = Tools.CellKey(sender);           
            Search s = new Search();
            Dictionary<string, object> pdic = Utils.DictFromString(key, "", "");
            string[] words = Tools.DicValueString(pdic, "key").Split('|');
            s.Prepare(11, new Dictionary<string, object> { { "CarId", Tools.DicValueString(gDic, "CarId") }, 
                    { "GroupId", words[words.Count() - 1] }, { "caption", Tools.DicValueString(pdic, "caption") } }, null, Common.PlatformApp.ScreenShot());
            Navigation.PushAsync(s);
        }

        /// <summary>
        /// Opens or closes a tree branch in place. The tapped cell is replaced by one with the
        /// opposite expand state and icon. Closing removes the following rows until a row at the
        /// same or a higher level. Opening inserts the node's children right after it at level + 1.
        /// </summary>
        void OnTreeClick(object sender, System.EventArgs e)
        {
            string key = Tools.CellKey(sender);
            Dictionary<string, object> pdic = Utils.DictFromString(key, "", "");
            key = Tools.DicValueString(pdic, "key");
            string capt = Tools.DicValueString(pdic,"caption");
            int level = Tools.ToInt(Tools.DicValueString(pdic, "level"));
            bool exp = Tools.ToBoolean(Tools.DicValueString(pdic, "expand"));

            exp = !exp;
            // pos is the tapped cell's index in Root[1]. The replacement cell and the inserted
            // children are placed relative to it.
            int pos = searchG.Root[1].IndexOf(App.CellFromSender(sender));
            string[] words = key.Split('|');
            // Walks the key path one GroupId at a time from the top of cList, replacing nodes with
            // each matched node's children, so nodes ends up as the children of the tapped branch.
            List<Dictionary<string, object>> nodes = new List<Dictionary<string, object>>(cList);
            for (int i = 1; i <= words.Count(); i++)
            {
                foreach (var item in nodes)
                {
                    if (Tools.DicValueString(item, "GroupId") == words[i-1])
                    {
                        nodes = new List<Dictionary<string, object>>(cList);
                        if (Tools.DicValueString(item, "Nodes") != "")
                        {
                            nodes = Utils.DatasetFromString(Utils.JsonFromObject(item["Nodes"], true), "", "");
                        }
                        else
                        {
                            nodes = null;
                        }
                        break;
                    }
                }
            }
            searchG.Root[1].RemoveAt(pos);
            string addimg = "grid_add.png";
            if (exp)
            {
                addimg = "grid_remove.png";
            }
            Cell viewCell = App.NewCell(1, Utils.JsonFromObject(new Dictionary<string, object> { { "key", key }, { "expand", exp }, { "level", level }, { "caption", capt } }, false), new Dictionary<string, object> {
                            { "caption", capt },
                            { "nextimage", addimg },
                            { "leftmargin", (level-1) * 20 },
                            { "splitter", true }
                        }, true, true, OnTreeClick);
            if (pos >= searchG.Root[1].Count)
            {
                searchG.Root[1].Add(viewCell);
            }
            else
            {
                searchG.Root[1].Insert(pos, viewCell);
            }
            if (!exp)
            {
                int pf = pos + 1;
                int pl = searchG.Root[1].Count + 1;
                // pf is the tapped row's one-based position. The scan finds the next row whose
                // level is not deeper, and the rows strictly between are removed from the bottom
                // up. With A(1), B(2), C(3), D(1), closing A removes B and C.
                for (int m = pf + 1; m <= searchG.Root[1].Count; m++)
                {
                    int lev = Tools.ToInt(Tools.DicValueString(Utils.DictFromString(Tools.CellKey(searchG.Root[1][m - 1]), "", ""), "level"));
                    if (level >= lev)
                    {
                        pl = m;
                        break;
                    }
                }
                for (int m = pl - 1; m >= pf + 1; m--)
                {
                    searchG.Root[1].RemoveAt(m - 1);
                }
            }
            else
            {
                // Children get the extended path key, level + 1 and an indent of level × 20.
                // Branches start closed with the add icon, and leaves open product lists.
                if (nodes.Count > 0)
                {
                    for (int i = 1; i <= nodes.Count; i++)
                    {
                        bool brn = false;
                        if (Tools.DicValueString(nodes[i - 1], "Nodes") != "" && Utils.DatasetFromString(Utils.JsonFromObject(nodes[i - 1]["Nodes"], true), "", "").Count>0)
                        {
                            brn = true;
                        }

                        if (brn)
                        {
                            viewCell = App.NewCell(1, Utils.JsonFromObject(new Dictionary<string, object> { { "key", key + "|" + Tools.DicValueString(nodes[i - 1], "GroupId") }, { "expand", false }, { "level", level + 1 }, { "caption", Tools.DicValueString(nodes[i - 1], "Name") } }, false),
                            new Dictionary<string, object> {
                                { "caption", Tools.DicValueString(nodes[i - 1], "Name") },
                                { "leftmargin",level * 20 },
                                { "nextimage", "grid_add.png" },
                                { "splitter", true }
                            }, true, true, OnTreeClick);
                        }
                        else
                        {
                            viewCell = App.NewCell(1, Utils.JsonFromObject(new Dictionary<string, object> { { "key", key + "|" + Tools.DicValueString(nodes[i - 1], "GroupId") }, { "expand", false }, { "level", level + 1 }, { "caption", Tools.DicValueString(nodes[i - 1], "Name") } }, false), new Dictionary<string, object> {
                            { "caption", Tools.DicValueString(nodes[i - 1], "Name") },
                            { "leftmargin",level * 20 },
                            { "splitter", true }
                            }, true, true, OnTreeFolderClick);
                        }
                        pos++;
                        if (pos >= searchG.Root[1].Count)
                        {
                            searchG.Root[1].Add(viewCell);
                        }
                        else
                        {
                            searchG.Root[1].Insert(pos, viewCell);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fetches history page "page" with 20 rows per page. curpage is recorded so ListOK reads
        /// the total only from page 1 and updateFilter can number the next page.
        /// </summary>
        void DownLoad(int page)
        {
            gDic["curpage"] = page;
            string url = Tools.urlroot2+"Statistics/History/" + page + "/20";
            Tools.Waiting(this, true);
            Utils.GetUrlContent(url, ListOK, Error, App.Maintoken);
        }

		/// <summary>
		/// Runs on every appearance. It re-enables the page and restores colours at once, then does
		/// the mode's work once on a 200 ms timer: handle a scanned barcode, set the grid bounds
		/// and load or draw the mode's data.
		/// </summary>
		protected override void OnAppearing()
		{
            IsEnabled = true;
			App.UpdateColorScheme();
            Common.PlatformApp.StatusBarStyle(App.ColorStatusBar);
            Tools.gLayout = main;
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                // A pending scan result takes priority and skips the normal reload. A URL opens
                // the web page, a product barcode runs a barcode search, text longer than 20
                // characters opens the web page in its other mode, and anything else gets a
                // message. The value is cleared so it is handled only once.
                if (Tools.DicValueString(gDic, "searchbarcode") != "")
                {
                    if (Utils.IsUrl(Tools.DicValueString(gDic, "searchbarcode")))
                    {
                        Tools.ToEvent("BarcodeOkWeb", null);
                        Web w = new Web();
                        w.Prepare(3, "Информация", Tools.DicValueString(gDic, "searchbarcode"), null, Common.PlatformApp.ScreenShot());
                        Navigation.PushModalAsync(w);
                    }
                    else if (Utils.IsBarcode(Tools.DicValueString(gDic, "searchbarcode")))
                    {
                        Tools.ToEvent("BarcodeOkCode", null);
                        SelectPartno(null, null, Tools.DicValueString(gDic, "searchbarcode"));
                    }
                    else if (Tools.DicValueString(gDic, "searchbarcode").Length > 20)
                    {
                        Web w = new Web();
                        w.Prepare(4, "Информация", Tools.DicValueString(gDic, "searchbarcode"), null, Common.PlatformApp.ScreenShot());
                        Navigation.PushModalAsync(w);
                    }
                    else
                    {
                        App.MessageDialog(this, "Штрихкод", "Строка, зашифрованная в этом штрихкоде не является штрихкодом товара");
                    }
                    gDic["searchbarcode"] = "";
                    return false;
                }
                // A non-empty web flag is cleared and skips this one reload.
                if (Tools.DicValueString(gDic, "web") != "")                
                {
                    gDic["web"] = "";
                    return false;
                }


                Tools.ToLogString("FORMASearchAppear" + gflag, false);
                if (gflag == 1 || gflag == 2 || gflag == 6 || gflag == 7 || gflag == 8 ||
                        gflag == 9 || gflag == 10 || gflag == 11)
                {
                    App.TopMenuInit(main, this, caption, true);
                }
                if (gflag == 1 || gflag == 2 || gflag == 6 || gflag == 7 || gflag == 8 ||
                        gflag == 9 || gflag == 10 || gflag == 11 || gflag == 12 || gflag == 13)
                {
                    App.PrepareTab(this, main, null, null, searchG);

                }
                if (gflag == 17 )
                {
                    App.PrepareTab(this, main, "catalog", back, searchG);

                }
                if (gflag == 18)
                {
                    App.PrepareTab(this, main, "search", back, searchG);
                }

                if (App.GroupDescriptionList == null)
                {
                    Utils.GetUrlContent(Tools.urlroot2+"Catalog/Groups", GroupDescriptionOk, Error, App.Maintoken);
                }

                // The grid starts below the header and the search line and stops above the bottom
                // bar and, under menu scheme 2, the 65-unit tab bar. For Height 800, TopGrid 64,
                // gsearchheight 45, no bottom bar and mode 1 in scheme 2, the top is 109 and the
                // height 800 − 109 − 65 = 626.
                double vtop=Tools.TopGrid;
                double vbottom = 0;
                if (main2.IsVisible)
                {
                    AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, Height - 50 - Tools.BottomWindow, Width, 50 + Tools.BottomWindow));
                    vbottom = 50;
                }
               
                vtop =vtop+ gsearchheight;
                int topb = 0;
                if (gflag == 1 || gflag == 2 || gflag == 6 || gflag == 7 || gflag == 8 ||
                    gflag == 9 || gflag == 10 || gflag == 11 || gflag == 12 || gflag == 13 || gflag == 17 || gflag == 18)
                {
                    if (App.gMenuScheme == 2)
                    {
                        topb = 65;                        
                    }
                }
                double bottomInset = 0;
                if (main2.IsVisible) {
                    bottomInset = Tools.BottomWindow;
                }                
                AbsoluteLayout.SetLayoutBounds(searchG, new Rectangle(0, vtop, Width, Height - vbottom - vtop- topb-bottomInset));

                // History loads from page 1 only while needrebuild is set, which ListOK clears, so
                // returning from results does not reload it.
                if (gflag == 1 || gflag == 2)
                {
                    if (needrebuild)
                    {
                        DownLoad(1);
                    }
                }

                if (gflag == 3)
                {
                    // Suggestions reload when none are loaded or the car type differs from gType.
                    // Otherwise only a pending qvinvalue is checked for variants.
                    if (cList == null || gType != Tools.ToInt(Tools.DicValueString(gDic, "CarType")))
                    {
                        string url = Tools.urlroot2 + "Vin/Create/Auto/" + Tools.DicValueString(gDic, "CarType");

                        Tools.Waiting(this, true);
                        Utils.GetUrlContent(url, ListOK, Error, App.Maintoken);

                    }
                    else
                    {
                        if (Tools.DicValueString(gDic, "qvinvalue") != "")
                        {
                            CheckVariants(Tools.DicValueString(gDic, "qvinvalue"));
                            gDic["qvinvalue"] = "";
                        }
                    }
                }
                // Chooser modes rebuild their sections from the shared Data list on every
                // appearance.
                if (gflag == 4 || gflag==14)
                {
                    Fill4Table(true);
                }
                // Mode 5 loads from a URL supplied by the caller in gDic and does not check
                // needrebuild.
                if (gflag == 5)
                {
                    searchG.IsVisible = true;
                    caption.Text = Tools.DicValueString(gDic, "caption");

                    string url = Tools.DicValueString(gDic, "url");
                    Tools.Waiting(this, true);
                    Utils.GetUrlContent(url, Regim5OK, Error, App.Maintoken);
                }
                if (gflag == 6 && needrebuild)
                {
                    caption.Text = Tools.DicValueString(gDic, "caption");
                    searchG.IsVisible = true;
                    string url = Tools.urlroot2 + "Catalogs/Accessory/" + Tools.DicValueString(gDic, "CarId");
                    Tools.Waiting(this, true);
                    Utils.GetUrlContent(url, Regim6Ok, Error, App.Maintoken);
                }
                if (gflag == 7 && needrebuild)
                {
                    caption.Text = Tools.DicValueString(gDic, "caption");
                    searchG.IsVisible = true;
                    Utils.GetUrlContent(
                        Tools.urlroot2 + "Catalogs/Accessory/" + Tools.DicValueString(gDic, "CarId") + "/" + Tools.DicValueString(gDic, "GroupId") + "/1/99",
                        Regim7Ok, Error, App.Maintoken);
                }
                if (gflag == 8 && needrebuild)
                {
                    Regim8Update();
                }
                // Notes reload on every appearance, so entries added in the note dialog show on
                // return.
                if (gflag == 9)
                {
                    caption.Text = Tools.DicValueString(gDic, "caption");
                    string url = Tools.urlroot2 + "Notepad/" + Tools.DicValueString(gDic, "CarId") + "/1/99";
                    Tools.Waiting(this, true);
                    Utils.GetUrlContent(url, Regim9Ok, Error, App.Maintoken);
                }
                if (gflag == 10 && needrebuild)
                {
                    caption.Text = Tools.DicValueString(gDic, "caption");
                    string url = Tools.urlroot2 + "Catalogs/Global/Groups/" + Tools.DicValueString(gDic, "CarId");
                    Tools.Waiting(this, true);
                    Utils.GetUrlContent(url, Regim10Ok, Error, App.Maintoken);
                }
                if (gflag == 11 && needrebuild)
                {
                    caption.Text = Tools.DicValueString(gDic, "caption");
                    string url = Tools.urlroot2 + "Catalogs/Global/Groups/" + Tools.DicValueString(gDic, "CarId") + "/" + Tools.DicValueString(gDic, "GroupId");
                    Tools.Waiting(this, true);
                    Utils.GetUrlContent(url, Regim11Ok, Error, App.Maintoken);
                }
                if (gflag == 12 && needrebuild)
                {
                    caption.Text = Tools.DicValueString(gDic, "caption");
                    Regim12FillTable();
                }
                if (gflag == 13 && needrebuild)
                {
                    caption.Text = Tools.DicValueString(gDic, "caption");

                    string url = Tools.urlroot2 + "Catalogs/Oil/" + Tools.DicValueString(gDic, "CarId");
                    Tools.Waiting(this, true);
                    Utils.GetUrlContent(url, Regim13Ok, Error, App.Maintoken);
                }
                if (gflag == 15 && needrebuild)
                {
                    string url = Tools.urlroot2 + "Catalogs/TO/Interval/" + Tools.DicValueString(gDic, "CarId");
                    Tools.Waiting(this, true);
                    Utils.GetUrlContent(url, Regim15Ok, Error, App.Maintoken);
                }
                if (gflag == 16)
                {
                    Regim16Update();
                }
                // gDic is replaced by a copy of the current car on every appearance, so the car
                // card follows car changes made elsewhere. The catalogs reply is fetched once and
                // then reused.
                if (gflag == 17)
                {
                    if (App.Car != null)
                    {
                        gDic = new Dictionary<string, object>(App.Car);
                    }
                    if (gLCatsGroupDic == null)
                    {
                        Utils.GetUrlContent(Tools.urlroot2 + "Catalogs/UCat/", (st) =>
                          {
                              gLCatsGroupDic = Utils.DictFromString(st, "", "");
                              Regim17Update();
                          }, Error, App.Maintoken);
                    }
                    else 
                    { 
                        Regim17Update(); 
                    }
                }
                if (gflag == 18)
                {
                    if (App.Car != null)
                    {
                        gDic = new Dictionary<string, object>(App.Car);
                    }
                    Regim18Update();
                }
                // Discounts reload on every appearance so a coupon added in mode 20 appears, and
                // the coupon form is rebuilt empty each time.
                if (gflag == 19)
                {
                    Regim19Update();
                }
                if (gflag == 20)
                {
                    Regim20Update();
                }
                return false;
            });
        }
    }
}
