/*
 * Shows VIN part-lookup requests for one car in one of two modes chosen by Prepare: mode 1 loads
 * the car's active and completed requests from the server and lists them by date, and mode 2
 * builds a new request. In mode 2, parts come back from a Search page through the OnNewQuery
 * callback into gList, and OnCommit posts them with the car id. The "+" button in mode 1 pushes a
 * second instance of this page in mode 2 that shares the same car dictionary. Prepare must run
 * before the page appears, because gflag and gCarDic drive Resize, RefreshTable and OnAppearing.
 * Cell keys pack request fields into '|'-separated strings, which the tap handlers split apart
 * again.
 */
using Common;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QVin : ContentPage
    {
        /// <summary>
        /// Car the requests belong to; CarId is used in every server call and Title, Year, Vin and
        /// ImageLargeUri fill the header cell.
        /// </summary>
        Dictionary<string, object> gCarDic;
        /// <summary>
        /// gList holds the parts of the request being built (mode 2); gOList holds completed
        /// requests and gAList active ones, both replaced on each load by OnQueriesOk.
        /// </summary>
        List<Dictionary<string, object>> gList, gOList, gAList;
        /// <summary>
        /// Holds the QueryId of a pending cancel so OnCancelOk can find the row; RefreshTable
        /// recreates it empty on every redraw.
        /// </summary>
        Dictionary<string, object> tempDic;
        /// <summary>
        /// Maps a cancellable cell's key to its QueryId, because a key that was replaced by a URL
        /// no longer starts with the id.
        /// </summary>
        Dictionary<string, string> gUrlQuery = new Dictionary<string, string>();
        /// <summary>
        /// 1 means the request list window and 2 means the new-request window; no other value is
        /// handled.
        /// </summary>
        int gflag;
        /// <summary>
        /// Set only in mode 2 so that the first appearance with no parts opens the part search
        /// once.
        /// </summary>
        bool firststart = false;

        /// <summary>
        /// Sets up a full-screen modal style on iOS, hides the grid's dividers, header and footer
        /// and the navigation bar, and re-lays out the page on every size change.
        /// </summary>
        public QVin()
        {
            InitializeComponent();

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<iOS>(), UIModalPresentationStyle.FullScreen);

            searchG.RowDeviderHide = true;
            searchG.HeaderHide = true;
            searchG.FooterHide = true;

            NavigationPage.SetHasNavigationBar(this, false);
            SizeChanged += (sender, e) => {
                Resize();
            };
        }

        /// <summary>
        /// Lays out the grid between the top bar and the bottom inset, and docks a 50-unit panel
        /// (plus the bottom inset) holding the send button, which is inset by 10 on each side and
        /// is 40 high.
        /// </summary>
        void Resize()
        {
            App.SwipeResize(this);

            App.AlignCaption(back, caption, add);

            AbsoluteLayout.SetLayoutBounds(searchG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - Tools.BottomWindow));

            AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, Height - 50 - Tools.BottomWindow, Width, 50 + Tools.BottomWindow));

            App.ImageButton(main2, "btn", "Отправить запрос", Tools.FontMedium, new Rectangle(10, 5, Width - 20, 40), OnCommit, true);

            // Only the list window gets the top menu and tab setup; the new-request window relies
            // on its bottom button instead.
            if (gflag == 1) //начальное окно
            {
                App.TopMenuInit(main, this, caption, true);
                App.PrepareTab(this, main, null, back, searchG);
            }
        }

        /// <summary>
        /// Takes the mode, the car and a screenshot for the swipe-back effect. Mode 1 shows "+" and
        /// hides the send panel; any other mode hides "+" and shows the panel. The car dictionary
        /// is copied, so later key changes here do not touch the caller's instance.
        /// </summary>
        public void Prepare(int flag, Dictionary<string, object> dic, byte[] pshot)
        {
            ClassId = "sect4";

            gflag = flag;

            App.SwipePrepare(swipeback, pshot);

            App.UpdateColor(main, "cap_back.png", "cap_add.png");

            if (gflag == 1) //начальное окно
            {
                add.IsVisible = true;
                caption.Text = "Подбор артикула";
                main2.IsVisible = false;
            }
            else
            {
                firststart = true;
                add.IsVisible = false;
                caption.Text = "Новый запрос";
                main2.IsVisible = true;
            }

            gCarDic = new Dictionary<string, object>(dic);
        }

        /// <summary>
        /// A swipe-back gesture closes the page through App.OnSwipe's completion callback.
        /// </summary>
        void OnSwipe(object sender, PanUpdatedEventArgs e)
        {
            App.OnSwipe(this, sender, e, delegate (object sender2, EventArgs e2)
            {
                App.CloseWindow(this, "", false);
            });
        }

        /// <summary>
        /// Shared failure path for every request: it hides the wait indicator and re-enables the
        /// page. The message dialog is shown only when App.CheckAuthorize returns false.
        /// </summary>
        async void Error(string message)
        {
            Tools.Waiting(this, false);

            IsEnabled = true;

            if (await App.CheckAuthorize(main, this, null, false))
            { }
            else
                App.MessageDialog(this, "Ошибка", App.Message(message));
        }

        /// <summary>
        /// Callback from the Search page. A non-empty Message is reported as an error. Otherwise
        /// each entry of Items is turned into a dictionary through a JSON round trip, tagged with
        /// the outer checkvariants value and appended to gList, which is created on first use. It
        /// does not redraw the table itself.
        /// </summary>
        void OnNewQuery(Dictionary<string, object> dic)
        {
            string str = Tools.DicValueString(dic, "Message");
            if (str != "")
            {
                Error(str);
                return;
            }

            object o = Tools.DicValue(dic, "Items");
            if (o != null)
            {
                List<Dictionary<string, object>> dsq = Utils.DatasetFromString(Utils.JsonFromObject(o, true), "", "");
                if (gList == null)
                {
                    gList = new List<Dictionary<string, object>>();
                }

                foreach (Dictionary<string, object> q in dsq)
                {
                    q["checkvariants"] = Tools.DicValueString(dic, "checkvariants");
                    gList.Add(q);
                }
            }
        }

        /// <summary>
        /// Re-enables the page, treats a non-empty Message as an error, otherwise raises the
        /// "VinQuery" event and closes the window after 200 ms; returning false makes the timer
        /// fire once.
        /// </summary>
        void OnCommitOk(string st)
        {
            IsEnabled = true;

            Dictionary<string, object> resdic = Utils.DictFromString(st, "", "");
            string str = Tools.DicValueString(resdic, "Message");
            if (str != "")
            {
                Error(str);
                return;
            }

            Tools.ToEvent("VinQuery", null);

            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                App.CloseWindow(this, "", true);
                return false;
            });
        }

        /// <summary>
        /// Refuses to send an empty request. The page stays disabled until OnCommitOk or Error
        /// runs. The body is {"CarId": ..., "Parts": [...]}, where Parts holds each gList entry's
        /// "value" in list order.
        /// </summary>
        public void OnCommit(object sender, EventArgs e)
        {
            if (gList == null || gList.Count == 0)
            {
                Error("Вы не добавили ни одного вопроса в запрос!");
                return;
            }

            IsEnabled = false;

            string path = Tools.urlroot2 + "Vin";

            Dictionary<string, object> indic = new Dictionary<string, object>();
            indic["CarId"] = Tools.DicValueString(gCarDic, "CarId");

            List<string> l = new List<string>();
            foreach (Dictionary<string, object> dic in gList)
            {
                l.Add(Tools.DicValueString(dic, "value"));
            }
            indic["Parts"] = l;

            string inp = Utils.JsonFromObject(indic, false);

            Utils.PostUrlContent(path, OnCommitOk, Error, inp, App.Maintoken);
        }

        /// <summary>
        /// Clears qvinvalue on the shared car dictionary so the search opens with no preset value,
        /// then opens Search in mode 3 with OnNewQuery as its result callback.
        /// </summary>
        public void OnAdd(object sender, EventArgs e)
        {
            if (gCarDic != null)
            {
                gCarDic["qvinvalue"] = "";
            }

            Search sw = new Search();
            sw.Prepare(3, gCarDic, OnNewQuery, PlatformApp.ScreenShot());

            Navigation.PushModalAsync(sw);
        }

        /// <summary>
        /// Removes the first part whose value equals the tapped cell's key. The break is required
        /// because removing from gList inside foreach would throw on the next iteration.
        /// </summary>
        public void OnDelRow(object sender, EventArgs e)
        {
            string k = App.MenuCellKey(sender, true);
            foreach (Dictionary<string, object> dic in gList)
            {
                if (Tools.DicValueString(dic, "value") == k)
                {
                    gList.Remove(dic);
                    break;
                }
            }

            RefreshTable();
        }

        /// <summary>
        /// Runs after the server accepts a cancel. It drops the completed request whose QueryId
        /// matches the one stored in tempDic by OnDelRow2 and redraws. The break avoids continuing
        /// a foreach over a list that was just changed.
        /// </summary>
        void OnCancelOk(string st)
        {
            if (gOList != null && gOList.Count > 0)
            {
                foreach (Dictionary<string, object> dic in gOList)
                {
                    if (Tools.DicValueString(dic, "QueryId") == Tools.DicValueString(tempDic, "QueryId"))
                    {
                        gOList.Remove(dic);
                        break;
                    }
                }
            }

            RefreshTable();
        }

        /// <summary>
        /// Resolves the tapped key to a QueryId: through gUrlQuery when the key is a URL, or as the
        /// first '|' field of a key of the form QueryId|ProductId|PartNumber|QueryRowId|Count. It
        /// then sends a DELETE to Vin with that id.
        /// </summary>
        public void OnDelRow2(object sender, EventArgs e)
        {
            string k = App.MenuCellKey(sender, true);
            if (gUrlQuery.ContainsKey(k))
                k = gUrlQuery[k];
            string[] arr = k.Split('|');

            tempDic["QueryId"] = arr[0];

            Dictionary<string, object> indic = new Dictionary<string, object>();
            indic["QueryId"] = arr[0];
            string inp = Utils.JsonFromObject(indic, false);

            Utils.DeleteUrlContent(Tools.urlroot2 + "Vin", OnCancelOk, Error, inp, App.Maintoken);
        }

        /// <summary>
        /// Trims the part number and rejects the case where the part number is empty, productid is
        /// null and barcode is empty. Otherwise it pushes a SearchResult page for the given values.
        /// </summary>
        void SelectPartno(string partno, string productid, string barcode)
        {
            if (partno != null)
            {
                partno = partno.Trim();
            }

            if ((partno == null || partno == "") && productid == null && (barcode == null || barcode == ""))
            {
                Error("Вы не указали артикул");
                return;
            }

            SearchResult sr = new SearchResult();
            sr.Prepare(partno, productid, null, barcode, null, null, PlatformApp.ScreenShot());

            Navigation.PushAsync(sr);
        }

        /// <summary>
        /// Splits the row key built in AddQCell2: index 1 is ProductId and index 2 is PartNumber.
        /// The search opens only when a product id exists, after clearing App.PriceList.
        /// </summary>
        void OnRowSee(object sender, EventArgs e)
        {
            string[] arr = Tools.CellKey(sender).Split('|');
            App.gPartno = arr[2];
            string productid = arr[1];
            string barcode = arr[4];

            if (productid != "")
            {
                App.PriceList = null;
                SelectPartno(App.gPartno, productid, null);
            }
        }

        /// <summary>
        /// After a comment is posted, it hides the wait indicator and reloads the car's requests so
        /// the list shows the new state.
        /// </summary>
        void OnSendMessageOk(string st)
        {
            Tools.Waiting(this, false);
            Utils.GetUrlContent(Tools.urlroot2 + "Vin/" + Tools.DicValueString(gCarDic, "CarId"), OnQueriesOk, Error, App.Maintoken);
        }
        /// <summary>
        /// Called by the Detail form: fields[1] is the "comment" edit cell built in OnCommentAdd.
        /// From the '|' key it takes index 0 as QueryId and index 3 as QueryRowId, and posts them
        /// with the text to Vin/Query.
        /// </summary>
        void OnCommitComment(Dictionary<string, object> dic)
        {
            string str = Tools.DicValueString(((List<Dictionary<string, object>>)dic["fields"])[1], "value");

            string[] arr = Tools.DicValueString(dic, "key").Split('|');

            string path = Tools.urlroot2 + "Vin/Query";

            Dictionary<string, object> idic = new Dictionary<string, object>();
            idic["QueryId"] = arr[0];
            idic["QueryRowId"] = arr[3];
            idic["Message"] = str;

            string inp = Utils.JsonFromObject(idic,false);

            Tools.Waiting(this, true);

            Utils.PostUrlContent(path, OnSendMessageOk, Error, inp, App.Maintoken);
        }

        /// <summary>
        /// Builds a two-field form, a caption cell and a required comment cell, passes the tapped
        /// row's key through dic["key"], and opens it as a modal Detail page whose submit goes to
        /// OnCommitComment.
        /// </summary>
        void OnCommentAdd(object sender, EventArgs e)
        {
            string key = Tools.CellKey(sender);

            Detail anDetail = new Detail();

            Dictionary<string, object> dic = new Dictionary<string, object>();

            List<Dictionary<string, object>> dscomment = new List<Dictionary<string, object>>();
            dscomment.Add(new Dictionary<string, object> { { "flag", 1 }, { "key", "text" }, { "tp", "newcell" }, { "caption", "В строке ниже напишите Ваш комментарий" } });
            dscomment.Add(new Dictionary<string, object> { { "flag", 1 }, { "key", "comment" }, { "tp", "editcell" }, { "rusfield", "Комментарий" }, { "placeholder", "Комментарий" }, { "required", true } });

            dic["commit"] = "Отправить комментарий";
            dic["fields"] = dscomment;
            dic["key"] = key;

            anDetail.Prepare("Комментарий", dic, OnCommitComment, PlatformApp.ScreenShot());

            Navigation.PushModalAsync(anDetail);
        }

        /// <summary>
        /// Adds one answer row, and adds a question header first when the Question differs from the
        /// previous row's. For example, rows with questions A, A, B give header A, row, row, header
        /// B, row. When an active request has the same QueryId, its Question and QueryUri are
        /// copied in as Question2 and Url2. Later checks override earlier ones: interaction opens a
        /// comment form, else a ProductId opens the part search, but a Uri and then Url2 replace
        /// both the key and the handler with OnOpenUrl.
        /// </summary>
        void AddQCell2(ref string oldquestion, Dictionary<string,object> d, TableSection s, bool isCancel, string statusname)
        {
            string queryid = Tools.DicValueString(d, "QueryId");

            if (gAList!=null)
            {
                foreach (Dictionary<string, object> dic in gAList)
                {
                    if (Tools.DicValueString(dic, "QueryId")==queryid)
                    {
                        d["Question2"] = Tools.DicValueString(dic, "Question");
                        d["Url2"] = Tools.DicValueString(dic, "QueryUri");
                    }
                }
            }

            string buf = "";
            if (oldquestion!=Tools.DicValueString(d, "Question"))
            {
                oldquestion = Tools.DicValueString(d, "Question");
                s.Add(App.NewCell(1, "question", new Dictionary<string, object> { { "caption", oldquestion }, { "chat1", Tools.ColorChat1 } }, false, true, null));
            }
            Dictionary<string, object> dics = new Dictionary<string, object>();
            buf = Tools.DicValueString(d, "QueryId") + "|" + Tools.DicValueString(d, "ProductId") + "|"+ Tools.DicValueString(d, "PartNumber") + "|" + Tools.DicValueString(d, "QueryRowId")+"|"+ Tools.DicValueString(d, "Count");
            string cat = (Tools.DicValueString(d, "CatalogName") + " " + Tools.DicValueString(d, "PartNumber")).Trim();
            dics["caption"] = cat;
            dics["captionstyle"] = "bold";
            if (Tools.DicValueString(d, "Answer") != "")
            {
                dics["detail"] = Tools.DicValueString(d, "Answer");
                dics["detailcolor"] = Tools.ColorText;
            }
            dics["chat2"] = Tools.ColorChat2;
            dics["status"] = statusname;
            dics["statusbackground"] = Tools.DicValueString(d, "Color");

            bool isline = false;
            EventHandler isev = null;
            if (Tools.ToBoolean(Tools.DicValueString(d, "IsInteractionNeeded")))
            {
                isline = true;
                isev = OnCommentAdd;
            }
            else if (Tools.DicValueString(d, "ProductId") != "")
            {
                isline = true;
                isev = OnRowSee;
            }
            if (Tools.DicValueString(d, "Uri") != "")
            {
                isline = true;
                buf = Tools.DicValueString(d, "Uri");
                isev = OnOpenUrl;
            }

            if (Tools.DicValueString(d, "Url2") != "")
            {
                isline = true;
                buf = Tools.DicValueString(d, "Url2");
                isev = OnOpenUrl;
            }

            if (Tools.DicValueString(d, "Question2") != "")
            {
                dics["detail"] = Tools.DicValueString(d, "Question2");
                dics["detailcolor"] = "AA0000";
            }

            Cell acell = null;
            // Cancellable rows get a delete action, and their possibly URL-valued key is recorded
            // so OnDelRow2 can recover the QueryId.
            if (isCancel)
            {
                gUrlQuery[buf] = queryid;
                acell = App.NewCell(1, buf, dics, isline, true, isev,OnDelRow2,null);
            }
            else
                acell = App.NewCell(1, buf, dics, isline, true, isev);

            s.Add(acell);
        }
        /// <summary>
        /// Mode 1 renders a single-row request. Mode 2 renders each entry of Items, taking
        /// IsCancelable and StatusName from the parent request. oldquestion starts empty on each
        /// call, so question headers are only merged within one request.
        /// </summary>
        void AddQCell(int flag, Dictionary<string,object> dic, TableSection s)
        {
            string queryid = Tools.DicValueString(dic, "QueryId");

            string oldquestion = "";

            if (flag == 1)
                AddQCell2(ref oldquestion, dic, s, Tools.ToBoolean(Tools.DicValueString(dic, "IsCancelable")), Tools.DicValueString(dic, "StatusName"));

            if (flag == 2) //Пришел варинт запроса на разные позиции. перебираем Items
            {
                List<Dictionary<string, object>> ds = Utils.DatasetFromString(Utils.JsonFromObject(Tools.DicValue(dic, "Items"), true), "", "");
                foreach (Dictionary<string, object> d in ds)
                {
                    AddQCell2(ref oldquestion, d, s, Tools.ToBoolean(Tools.DicValueString(dic, "IsCancelable")), Tools.DicValueString(dic, "StatusName"));
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole table from state. In mode 1 the grid is 65 units shorter when
        /// App.gMenuScheme is 2. In mode 2 it is 50 units shorter to leave room for the send panel.
        /// Section 0 is always the car.
        /// </summary>
        void RefreshTable()
        {
            int dh = 0;
            if (App.gMenuScheme == 2)
            {
                dh = 65;
            }

            //Grid
            if (gflag == 1) //начальное окно
            {
                AbsoluteLayout.SetLayoutBounds(searchG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - Tools.BottomWindow-dh));
            }
            if (gflag == 2) //создание новое запроса
            {
                AbsoluteLayout.SetLayoutBounds(searchG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - 50 - Tools.BottomWindow));
            }

            searchG.Root.Clear();

            // Reset here, so a cancel started by OnDelRow2 always writes into a fresh dictionary.
            tempDic = new Dictionary<string, object>();

            //формируем группу 1
            TableSection s = new TableSection();
            if (Tools.isAndroid)
                s.Add(Tools.EmptyCell(1));
            s.Add(App.NewCell(5, "car", new Dictionary<string, object> { { "caption", Tools.DicValueString(gCarDic, "Title") }, { "detail", Tools.DicValueString(gCarDic, "Year") + "\n" + Tools.DicValueString(gCarDic, "Vin") }, { "image", Tools.CorrectUrl(Tools.DicValueString(gCarDic, "ImageLargeUri"),true) } }, true, true, OnCarChange));

            searchG.Root.Add(s);

            // New-request section: one cell per part, keyed by its value and deletable. When
            // checkvariants is set, the cell also gets an extra button, with a shorter label on
            // iOS, that searches for analogues.
            if (gflag == 2) //Создание нового запроса
            {
                s = new TableSection();
                s.Add(Tools.HeaderCell("Новый запрос"));

                string but = "Добавить аналогичный";
                if (Tools.isIOS)
                    but = "Доб. аналог.";

                if (gList!=null && gList.Count>0)
                {
                    foreach (Dictionary<string, object> dic in gList)
                    {
                        if (Tools.DicValueString(dic, "checkvariants")!="")
                            s.Add(App.NewCell(1, Tools.DicValueString(dic, "value"), new Dictionary<string, object> { { "caption", Tools.DicValueString(dic, "key") }, {"othercaption",but }, {"splitter",true } }, false, true, null, OnDelRow,null,OnOtherClick));
                        else
                            s.Add(App.NewCell(1, Tools.DicValueString(dic, "value"), new Dictionary<string, object> { { "caption", Tools.DicValueString(dic, "key") }, { "splitter", true } }, false, true, null, OnDelRow));
                    }
                }

                s.Add(App.NewCell(1, "new", new Dictionary<string, object> { { "detail", "Добавить деталь" }, {"image", "text_add.png" } }, true, true, OnAdd));
                searchG.Root.Add(s);
            }

            // A new date section starts whenever a request's date differs from the previous one.
            // For example, dates 01, 01, 02 give two sections, but 01, 02, 01 gives three.
            // Requests with Items go through the multi-row path.
            if (gflag == 1) //начальное окно
            {
                //формируем группу 2
                string curblockdate = "";
                s = null;
                if (gOList != null && gOList.Count > 0)
                {
                    foreach (Dictionary<string, object> dic in gOList)
                    {
                        if (curblockdate != Convert.ToDateTime(Tools.DicValueString(dic, "QueryDate")).ToString("dd.MM.yyyy"))
                        {
                            if (s != null)
                            {
                                searchG.Root.Add(s);
                            }
                            curblockdate = Convert.ToDateTime(Tools.DicValueString(dic, "QueryDate")).ToString("dd.MM.yyyy");
                            s = new TableSection();
                            s.Add(Tools.HeaderCell("Запрос от " + curblockdate));
                        }
                        if (Tools.DicValue(dic, "Items") ==null)
                            AddQCell(1, dic, s);
                        else
                            AddQCell(2, dic, s);
                    }
                }
                // The last open section is only added here, because sections are otherwise added
                // when the next date begins.
                if (s != null) //добавляем последнюю группу
                {
                    searchG.Root.Add(s);
                }

                // With no completed requests, one placeholder section is shown that points to the
                // "+" button.
                if (gOList == null || gOList.Count == 0)
                {
                    s = new TableSection("Старые запросы");
                    s.Add(App.NewCell(1, "FREE", new Dictionary<string, object> { { "detail", "Вы еще ничего не искали для этого автомобиля. Для создания нового запроса нажмите на кнопку + в верхней правой части экрана." } }, false, true, null));
                    searchG.Root.Add(s);
                }
            }
        }

        /// <summary>
        /// Opens Search for analogues of the tapped part. It uses a copy of the car dictionary so
        /// that setting qvinvalue to the part's checkvariants does not change gCarDic. New results
        /// come back through OnNewQuery.
        /// </summary>
        void OnOtherClick(object sender, string type)
        {
            string k = App.MenuCellKey(sender, true);

            Dictionary<string, object> dcar;
            if (gCarDic != null)
            {
                dcar = new Dictionary<string, object>(gCarDic);
            }
            else
            {
                dcar = new Dictionary<string, object>();
            }

            foreach (Dictionary<string, object> dic in gList)
            {
                if (Tools.DicValueString(dic, "value") == k)
                {
                    dcar["qvinvalue"] = Tools.DicValueString(dic, "checkvariants");
                    Search sw = new Search();
                    sw.Prepare(3, dcar, OnNewQuery, PlatformApp.ScreenShot());
                    Navigation.PushModalAsync(sw, false);
                    break;
                }
            }
        }

        /// <summary>
        /// The popup callback replaces the car with a copy of the chosen one, and when needappear
        /// is true it reruns OnAppearing to reload data for the new car.
        /// </summary>
        void OnCarChange(object sender, EventArgs e)
        {
            Action<Dictionary<string, object>> ac1 = cs =>
            {
                gCarDic = new Dictionary<string, object>(cs);
                if (Tools.ToBoolean(Tools.DicValueString(cs, "needappear")))
                {
                    OnAppearing();
                }
            };

            App.CarSelectPopup(2, this, ac1, PlatformApp.ScreenShot());
        }

        /// <summary>
        /// The cell key here is the URL that AddQCell2 put in place of the row key; it is corrected
        /// and opened in a Web page.
        /// </summary>
        public void OnOpenUrl(object sender, EventArgs e)
        {
            string key = Tools.CellKey(sender);
            key = Tools.CorrectUrl(key, false);

            Web s = new Web();
            s.Prepare(1, "Запрос по VIN", key, null, PlatformApp.ScreenShot());

            Navigation.PushAsync(s);
        }

        /// <summary>
        /// Replaces both request lists from the server's Active and Complete arrays; a missing
        /// array leaves its list null. It then redraws. A pending global search string opens the
        /// new-request page as if "+" had been tapped.
        /// </summary>
        void OnQueriesOk(string st)
        {
            gOList = null;
            gAList = null;

            Dictionary<string, object> dic = Utils.DictFromString(st, "", "");
            object o = Tools.DicValue(dic, "Active");
            if (o != null)
            {
                gAList = Utils.DatasetFromString(Utils.JsonFromObject(o,true), "", "");
            }

            o = Tools.DicValue(dic, "Complete");
            if (o != null)
            {
                gOList = Utils.DatasetFromString(Utils.JsonFromObject(o,true), "","");
            }

            RefreshTable();

            if (App.gSearchString != null && App.gSearchString!="")
            {
                OnMenuClick(add, null);
            }
        }

        /// <summary>
        /// Re-enables the page and applies colors. The 200 ms timer runs once because it returns
        /// false. Speech support is probed only while SpeechRegim is 0, and the result sets it to 1
        /// or 3.
        /// </summary>
        protected override void OnAppearing()
        {
            IsEnabled = true;

            App.UpdateColorScheme();

            PlatformApp.StatusBarStyle(App.ColorStatusBar);

            //Попробовать инициировать голосовой поиск на пустой строке
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                if (Tools.SpeechRegim == 0)
                {
                    PlatformApp.SpeechTry((res) =>
                    {
                        if (res)
                            Tools.SpeechRegim = 1;
                        else
                            Tools.SpeechRegim = 3;
                    });
                }

                Tools.ToLogString("QVinAppear" + gflag.ToString(), false);

                // Mode 1 fetches the car's requests again on every appearance, and the table is
                // drawn in OnQueriesOk. Mode 2 redraws from local state.
                if (gflag == 1) //начальное окно
                {
                    App.TopMenuInit(main, this, caption, false);

                    Utils.GetUrlContent(Tools.urlroot2 + "Vin/" + Tools.DicValueString(gCarDic, "CarId"), OnQueriesOk, Error, App.Maintoken);
                }
                else
                {
                    RefreshTable();
                }

                //подсказка - свайп
                if (!Tools.HelpCheck("SWIPEHELP"))
                {
                    Tools.HelpCheckSave("SWIPEHELP");
                    App.HelpSwipe(this);
                }

                // Section 1 holding exactly two cells means a header plus the "add part" cell with
                // no parts yet. On the first appearance only, this opens the part search right
                // away.
                if (gflag == 2 && searchG.Root.Count > 1 && searchG.Root[1].Count == 2 && firststart)
                {
                    firststart = false;
                    OnAdd(null, null);
                }

                return false;
            });
        }

        /// <summary>
        /// Voice command handler that returns true when it acts. The close words are matched as
        /// substrings of the phrase, while "new" and "add" must be whole entries of words. "Add"
        /// opens a new request in mode 1 or the part search in mode 2.
        /// </summary>
        public bool SpeechCheck(string st, List<String> words)
        {
            if (st.IndexOf("закрыть") >= 0 || st.IndexOf("закрой") >= 0 || st.IndexOf("вернись") >= 0)
            {
                OnMenuClick(back, null);
                return true;
            }

            if (words.IndexOf("новый")>=0 || words.IndexOf("добавить") >= 0) //создать новый запрос
            {
                if (gflag == 1) //начальное окно
                {
                    OnMenuClick(add, null);
                    return true;
                }
                if (gflag == 2) //создание новое запроса
                {
                    OnAdd(null, null);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Back disables the page before popping to block further taps. "+" pushes a new instance
        /// in mode 2 for the same car dictionary.
        /// </summary>
        public void OnMenuClick(object sender, EventArgs e)
        {
            if (sender == back)
            {
                IsEnabled = false;
                Navigation.PopAsync();
            }

            if (sender == add)
            {
                QVin sw = new QVin();
                sw.Prepare(2, gCarDic, PlatformApp.ScreenShot());

                Navigation.PushAsync(sw);
            }
        }
    }
}
