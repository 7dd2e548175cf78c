/*
 * Drives an in-app browser for an original parts catalog. It identifies the vehicle by VIN, or
 * through a brand and parameter wizard when the VIN search returns nothing. It then shows a
 * filterable category tree, lists units and their parts, and displays a unit diagram with tappable
 * hotspots that can be panned and pinch-zoomed. Every remote call goes through SendRequest, which
 * wraps a pipe-separated command string in a SOAP envelope, posts it with SendSoapContent, and
 * parses the response into lists of string-keyed dictionaries in its success callback. State is
 * shared through fields: gPage and gScrl are set by CatalogStart, ElementStart or ImageStart.
 * gList holds either the category rows or the unit's parts. gQuickCatalog picks which id fields
 * the tree code reads. gFilter is written by the search box and applied only when OnTimer is
 * called. A chosen category leaf, unit or part is enriched and handed to the constructor's
 * callback.
 */
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;


namespace Brinovo
{
    // Работа с системой Лаксимо #Laximo
    class TornevioLaximo
    {
        /// <summary>
        /// Page of the screen currently driven by this instance; assigned by CatalogStart,
        /// ElementStart and ImageStart and later read by OnTimer, ElementReload and the diagram
        /// popups.
        /// </summary>
        public ContentPage gPage;
        /// <summary>
        /// Holds the category rows after CatalogFill, or the unit's parts (each with a "map" list)
        /// after ImageStart; OnTimer does nothing while it is null.
        /// </summary>
        List<Dictionary<string, object>> gList; // у каждой страницы свой список
        /// <summary>
        /// Table view that receives the category tree or unit cells; ImageStart hides it while the
        /// diagram is shown.
        /// </summary>
        TornevioTableView gScrl;

        // Текущий автомобиль в выбранном каталоге
        Dictionary<string, object> gLexCar;

        // Словарь с текущим параметрами - например каталог, точка в каталоге и т.д.
        Dictionary<string, object> gDic;
        /// <summary>
        /// True selects the quick-group tree (quickgroupid / parentquickgroupid and
        /// QuickListCategories); false selects the full category tree (categoryid /
        /// parentcategoryid and ListCategories). The filter button flips it, and a failed quick
        /// request sets it to false.
        /// </summary>
        bool gQuickCatalog;
        /// <summary>
        /// gFilter is the current search box text; oFilter is the value OnTimer last acted on, so a
        /// redraw happens only when the two differ.
        /// </summary>
        string gFilter, oFilter;
        /// <summary>
        /// Receives the dictionary of whatever the user picked (category leaf, unit or part),
        /// always with "IsLaximo" set to true and catalog fields copied in.
        /// </summary>
        Action<Dictionary<string, object>> gAction;

        // Работа с графикой - это показ и навигация по деталям
        AbsoluteLayout gpad;
        /// <summary>
        /// Diagram image; its X, Y, Width, Height and Scale are the basis for every hotspot
        /// position computed in ImageUpdateMap.
        /// </summary>
        Image gimage;
        /// <summary>
        /// Pixel size of the full-size diagram taken from the downloaded bytes; hotspot coordinates
        /// from the image map are in this pixel space.
        /// </summary>
        Size gMapSize;
        /// <summary>
        /// Image position captured when a pan starts; pan offsets (TotalX/TotalY) are added to this
        /// point, not to the moving position.
        /// </summary>
        Point gpoint;
        /// <summary>
        /// Code of the hotspot last tapped, so the next tap can first return it to its normal
        /// colour.
        /// </summary>
        string gActivePoint;
        /// <summary>
        /// Set by a hotspot tap and by pan start; the first Running pan event reads and clears it
        /// to decide whether the gesture may scroll.
        /// </summary>
        bool gwastouchetd;
        /// <summary>
        /// Decides for the whole current pan gesture whether Running events move the image.
        /// </summary>
        bool gcanscroll;

        /// <summary>
        /// Only stores the selection callback; nothing is requested until one of the Start methods
        /// is called.
        /// </summary>
        public TornevioLaximo(Action<Dictionary<string, object>> fin)
        {
            gAction = fin;
        }

        /// <summary>
        /// Common error callback for all requests: the message text is discarded and only the
        /// waiting indicator on the current page is turned off, so the user sees no error text from
        /// these paths.
        /// </summary>
        static void Error(string st)
        {
            Page page = Tools.CurrentPage();
            if (page != null)
                Tools.Waiting((ContentPage) page, false);
        }

        /// <summary>
        /// Called from outside on a timer; this is the only place where a changed search text leads
        /// to a redraw of the tree.
        /// </summary>
        public void OnTimer()
        {
            if (gList == null)
                return;
            // An empty box is treated the same as no filter, so clearing the text and never typing
            // compare equal against oFilter.
            if (gFilter != null && gFilter.Length == 0)
                gFilter = null;
            if (gFilter != oFilter)
            {
                // Moving from no filter to a filter expands every parent row so matches deep in
                // the tree become visible; moving back to no filter collapses them all. Changing
                // from one non-empty filter to another keeps the current expansion.
                if (gFilter != null && oFilter == null)
                foreach (Dictionary<string, object> l in gList)
                    if (Tools.DicValueBoolean(l, "childrens"))
                        l["expanded"] = true;
                if (gFilter == null && oFilter != null)
                foreach (Dictionary<string, object> l in gList)
                    if (Tools.DicValueBoolean(l, "childrens"))
                        l["expanded"] = false;
                // Redraws into the stored gPage/gScrl, so CatalogStart must have run before the
                // timer fires with a list present.
                CatalogUpdate(gPage, gScrl, gFilter);
            }
            oFilter = gFilter;
        }

        // --- Интерфейсные части

        // Показ карточки автомобиля, определяется по Lcv-коду (l)
        public void ShowCarCard(ContentPage page, TornevioTableView scrl, Dictionary<string, object> l, Action fin)
        {
            // Vehicle rows come from FindVehicle or FindVehicleByWizard2 parsed with attribute
            // lists; a row without "attributes" skips the card and goes straight to fin.
            List<Dictionary<string, object>> attr = (List<Dictionary<string, object>>) Tools.DicValue(l, "attributes");
            if (attr != null)
            {
                // Card popup titled with the vehicle name; its rows list every attribute of the
                // vehicle.
                TornevioPopup tornevio = new TornevioPopup("carCard", (AbsoluteLayout) page.Content, Tools.DicValueString(l, "name"), Tools.ColorRenlevexFrame, false, true, false);
                // One row per attribute: name with its first letter raised on the left, value
                // cleaned by CorrectLaximo on the right.
                foreach (Dictionary<string, object> l2 in attr)
                    tornevio.MainScroll.ChildAdd(new TornevioCell("",
                        new Dictionary<string, object> { { "caption", Tools.FirstUpChar(Tools.DicValueString(l2, "name")) }, { "right", CorrectLaximo(Tools.DicValueString(l2, "value"))}, { "leftvalign", "start" }, {"backgroundcolor", Tools.ColorRenlevexFrame }, { "height", 30 }, { "rightmargin", 20 } }, false, null), 10);
                tornevio.MainScroll.ChildAddSpace(10);
                // The select button closes the card and runs fin, which in the callers loads the
                // catalog tree for gLexCar.
                tornevio.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Выбрать", Tools.Width-20, new EventHandler((object o, EventArgs e) => { tornevio.Close(); fin(); }), null, null, false), 10);
                tornevio.MainScroll.ChildAddSpace(10);
                // The manual-VIN button restarts identification: after a VIN is entered,
                // VehicleFind runs again and its results go back through VehicleShow.
                tornevio.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "Ввести VIN вручную", Tools.Width - 20, new EventHandler((object o, EventArgs e) => {
                    tornevio.Close(); TornevioTools.InputVinPopup(page, (s) => VehicleFind(s, (li) => VehicleShow(page, scrl, li), Error)); }), null, null, false), 10);
                tornevio.MainScroll.ChildAddSpace(20);
                tornevio.Show();
            }
            else
                fin();
        }

        // Показ машин исходя из vin (Показывает карточки для всех машин, если запрос был по VIN)
        public void VehicleFindEx(ContentPage page, TornevioTableView scrl, string vin)
        {
            // Public entry for a VIN typed elsewhere; results are shown through the same 0 / 1 /
            // many branching as the automatic search.
            VehicleFind(vin, (li) => VehicleShow(page, scrl, li), Error);
        }

        // Показ выбора машины из li
        public void VehicleShow(ContentPage page, TornevioTableView scrl, List<Dictionary<string, object>> li)
        {
            // No vehicle found: the brand wizard runs, and its final dictionary supplies "code"
            // (catalog) and "key" (wizard ssd) to Wizard2Find, whose results return here. If that
            // search also finds nothing, the wizard is offered again.
            if (li.Count == 0)
                ShowCatalogCarCard(page, (d) => Wizard2Find(Tools.DicValueString(d, "code"), Tools.DicValueString(d, "key"), (li3) => VehicleShow(page, scrl, li3), Error));
            else
            if (li.Count == 1)
            {
                // A copy is kept so later writes to gLexCar do not change the row in the result
                // list; CatalogFill reads catalog, vehicleid and ssd from it.
                gLexCar = new Dictionary<string, object>(li[0]);
                ShowCarCard(page, scrl, gLexCar, () => CatalogFill(page, scrl, gLexCar));
            }
            else
            {
                // Several vehicles: a selection popup with one cell per vehicle, each opening the
                // same card as the single-result path.
                TornevioPopup tornevio = new TornevioPopup("carSelect", (AbsoluteLayout) page.Content, "Выбор ТС", Tools.ColorRenlevexFrame, false, true, false);
                int i = 0;
                foreach (Dictionary<string, object> l in li)
                {
                    i++;
                    Dictionary<string, object> dic = new Dictionary<string, object>();
                    dic["caption"] = Tools.DicValueString(l, "name");
                    dic["backgroundcolor"] = Tools.ColorRenlevexFrame;
                    dic["imagevalign"] = "start";
                    dic["nextimage"] = Tools.ColorRenlevexScheme + "renlevex_detail.png"; ;
                    dic["rightmargin"] = 20;
                    // Up to three attributes are shown under the name. For j = 1, 2, 3 the keys
                    // are "detail", "detail2", "detail3", and j = 4 stops the loop.
                    List<Dictionary<string, object>> attr = (List<Dictionary<string, object>>)Tools.DicValue(l, "attributes");
                    if (attr != null)
                        for (int j = 1; j <= attr.Count; j++)
                        {
                            if (j >= 4)
                                break;
                            String detail = "detail";
                            if (j > 1)
                                detail += j.ToString();
                            dic[detail] = Tools.DicValueString(attr[j - 1], "name") + ": " + CorrectLaximo(Tools.DicValueString(attr[j - 1], "value"));
                            dic[detail + "color"] = Tools.ColorRenlevexGrayText;
                        }
                    // The cell id is the vehicle serialised as JSON; the tap handler works on the
                    // captured dictionary, not on that id.
                    tornevio.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(l, false), dic, true, (s1, o1, s2) =>
                    {
                        gLexCar = new Dictionary<string, object>(l);
                        tornevio.Close();
                        ShowCarCard(page, scrl, gLexCar, () => CatalogFill(page, scrl, gLexCar));
                    }), 10);
                    // The separator follows the cell just added, so separators appear after the
                    // second and later cells but not after the first.
                    if (i > 1)
                        tornevio.MainScroll.ChildAddSeparator(10);
                }
                tornevio.MainScroll.ChildAddSpace(10);
                // Same manual-VIN restart as on the single vehicle card.
                tornevio.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "Ввести VIN вручную", Tools.Width - 20, new EventHandler((object o, EventArgs e) => { tornevio.Close(); TornevioTools.InputVinPopup(page, (s) => VehicleFind(s, (li2) => VehicleShow(page, scrl, li2), Error)); }), null, null, false), 10);
                tornevio.MainScroll.ChildAddSpace(20);
                tornevio.Show();
            }
        }

        /// <summary>
        /// Entry point for the catalog screen: it resets all tree state, lays out the search box,
        /// mode button and table, shows a hint, then starts identification with the VIN of App.Car.
        /// </summary>
        public void CatalogStart(ContentPage page, TornevioTableView scrl)
        {
            gPage = page;
            gScrl = scrl;

            // Each start begins in quick-group mode; it drops to full categories only through the
            // button or a failed quick request.
            gQuickCatalog = true; 
            gList = null;
            gFilter = null;
            oFilter = null;
            gLexCar = null;

            // Кнопка фильтра
            AbsoluteLayout apad = (AbsoluteLayout)page.Content;
            // The mode button is looked up by ClassId and created only once per page. Its handler
            // keeps the page and table from the first call that created it.
            TornevioCell butFilter = (TornevioCell)Utils.FindByClassName(apad, "filterButton");
            if (butFilter == null)
            {
                butFilter = new TornevioCell("filterButton", new Dictionary<string, object> { { "right", "Тип каталога" }, { "rightcolor", Tools.ColorRenlevexText }, { "rightstyle", "bold" },
                { "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" }, { "rightmargin", 10 }, { "height", 30 } }, true, (string s1, object o1, string s2) =>
                {
                    // Flipping the mode reloads the tree for the current vehicle; CatalogFill
                    // handles a vehicle that lacks catalog or vehicleid by warning and searching
                    // again.
                    gQuickCatalog = !gQuickCatalog;
                    CatalogFill(page, scrl, gLexCar);
                });
                apad.Children.Add(butFilter);
            }

            // Ввод фильтра
            TornevioEdit editFilter = (TornevioEdit)Utils.FindByClassName(apad, "searchEdit");
            // The search box is always rebuilt, so its text starts empty and its callback belongs
            // to this start.
            if (editFilter != null)
                apad.Children.Remove(editFilter);
            editFilter = new TornevioEdit(TornevioEditType.EditWithClose, null, null, Tools.Width - 20, (int i, string s, TornevioEdit o) =>
            {
                // The close button sends "Button" and clears the text. In every case only gFilter
                // changes here; the tree redraws when OnTimer next sees the difference.
                if (s == "Button")
                    o.Edit1.Text = "";
                gFilter = o.Edit1.Text;
            });
            editFilter.ClassId = "searchEdit";
            editFilter.Edit1.Placeholder = "Название детали";
            apad.Children.Add(editFilter);

            // Расстановка
            double z = Tools.TopGrid + 50;
            AbsoluteLayout.SetLayoutBounds(editFilter, new Rectangle(10, z, editFilter.WidthRequest, editFilter.HeightRequest));
            z += editFilter.HeightRequest;
            AbsoluteLayout.SetLayoutBounds(butFilter, new Rectangle(10, z, butFilter.WidthRequest, butFilter.HeightRequest));
            z += butFilter.HeightRequest+5;
            AbsoluteLayout.SetLayoutBounds(scrl, new Rectangle(0, z, Tools.Width, Tools.Height-App.BottomTabBar-z));

            // Вывод, пока список не готов
            scrl.ChildClear();
            scrl.ChildAdd(new TornevioCell("",
                new Dictionary<string, object> { { "caption", "Для отображения оригинального каталога для выбранного автомобиля необходимы уточнения ..." }, { "captionalign", "center" } }, false, null), 0);
                
            // Заполнение
            VehicleFind(Tools.DicValueString(App.Car, "Vin"), (li) => VehicleShow(page, scrl, li), Error);

        }

        // Поиск машины, в случае необходимости уточнения - показ выбора машины
        void ShowCatalogCarCard(ContentPage page, Action<Dictionary<string, object>> fin)
        {
            // Brand step of the wizard: it lists all catalogs, and a tap moves to
            // ShowCatalogCarNext. The chain ends by calling fin with a dictionary holding code,
            // name and key.
            Tools.Waiting(page, true);
            // The success path turns the waiting indicator off; on failure Error does it.
            CatalogList((li) => 
            {
                Tools.Waiting(page, false);
                TornevioPopup tornevio = new TornevioPopup("catalogCar", (AbsoluteLayout)page.Content, "Марка автомобиля", Tools.ColorRenlevexFrame, true, true, false);
                foreach (Dictionary<string, object> l in li)
                     tornevio.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(l, false),
                        new Dictionary<string, object> { { "caption", Tools.DicValueString(l, "name") }, {  "captionstyle", "bold" },
                        {  "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" }, { "height", 40 }, { "backgroundcolor", Tools.ColorRenlevexFrame }, { "rightmargin", 20 } }, true, (s1, o1, s2) =>
                    {
                        tornevio.Close();
                        // The whole brand row is passed on so its "code" and "name" follow through
                        // the later wizard steps.
                        ShowCatalogCarNext(page, l, fin);
                    }), 10);
                tornevio.MainScroll.ChildAddSpace(20);
                tornevio.Show();
            }, Error);
        }

        // Одновременно запрос и компоновка вывода
        void ShowCatalogCarNext(ContentPage page, Dictionary<string, object> dic, Action<Dictionary<string, object>> fin)
        {
            Tools.Waiting(page, true);
            // Wizard2 parses with options enabled, so each parameter row can carry an "options"
            // list for CatalogCarPopup.
            Wizard2(Tools.DicValueString(dic, "code"), (li) =>
            {
                Tools.Waiting(page, false);
                TornevioPopup tornevio = new TornevioPopup("catalogNext", (AbsoluteLayout)page.Content, Tools.DicValueString(dic, "name"), Tools.ColorRenlevexFrame, true, true, false);
                foreach (Dictionary<string, object> l in li)
                {
                    // Parameters with no value after cleaning are shown as "-" so the right column
                    // is never blank.
                    string st = CorrectLaximo(Tools.DicValueString(l, "value"));
                    if (st == "")
                        st = "-";
                     tornevio.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(l, false),
                        new Dictionary<string, object> { { "caption", Tools.FirstUpChar(Tools.DicValueString(l, "name")) }, { "right", st }, { "rightcolor", Tools.ColorRenlevexBlue }, {  "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" }, { "rightmargin", 20 }, { "backgroundcolor", Tools.ColorRenlevexFrame } }, true, (s1, o1, s2) =>
                    {
                        // Picking a parameter (or its option) yields dm; brand code and name are
                        // added to it, and its "key" becomes the ssd for the next wizard step in
                        // ShowCatalogCarNext2.
                        CatalogCarPopup(page, l, (dm) =>
                        { 
                            tornevio.Close();
                            dm["code"] = Tools.DicValueString(dic, "code");
                            dm["name"] = Tools.DicValueString(dic, "name");
                            ShowCatalogCarNext2(page, dm, fin);
                        });
                    }), 10);
                }
                tornevio.MainScroll.ChildAddSpace(20);
                tornevio.Show();
            }, Error);
        }

        /// <summary>
        /// Repeats the next wizard step with the accumulated key. It shows the earlier steps and
        /// the current one, reopens itself after each choice, and offers selection once the service
        /// allows vehicle listing.
        /// </summary>
        void ShowCatalogCarNext2(ContentPage page, Dictionary<string, object> dic, Action<Dictionary<string, object>> fin)
        {
            Tools.Waiting(page, true);
            Wizard2Next(Tools.DicValueString(dic, "code"), Tools.DicValueString(dic, "key"), (li) =>
            {
                Tools.Waiting(page, false);
                bool allowlistvehicles = false;
                TornevioPopup tornevio = new TornevioPopup("carNext2", (AbsoluteLayout)page.Content, Tools.DicValueString(dic, "name"), Tools.ColorRenlevexFrame, true, true, false);
                foreach (Dictionary<string, object> l in li)
                {
                    string st = CorrectLaximo(Tools.DicValueString(l, "value"));
                    if (st == "")
                        st = "-";
                    string style = "";
                    // A row that already carries an ssd gets the close icon; tapping it passes the
                    // row itself (CatalogCarPopup returns it unchanged), so its own "key" drives
                    // the next request.
                    if (Tools.DicValueString(l, "ssd") != "")
                        style = Tools.ColorRenlevexScheme + "renlevex_close.png";
                    // Rows without a name are not shown but can still set allowlistvehicles below.
                    if (Tools.DicValueString(l, "name") != "")
                    {
                        // Only rows with options or an ssd are tappable; others are plain
                        // read-only cells.
                        if (Tools.DicValue(l, "options")!=null || style!="")
                        {
                            if (style=="")
                                style = Tools.ColorRenlevexScheme + "renlevex_detail.png";
                            tornevio.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(l, false),
                                new Dictionary<string, object> { { "caption", Tools.FirstUpChar(Tools.DicValueString(l, "name")) }, { "right", st }, { "rightcolor", Tools.ColorRenlevexBlue },
                                    { "rightmargin", 20 }, { "backgroundcolor", Tools.ColorRenlevexFrame }, { "nextimage", style }}, true, (s1, o1, s2) =>
                                {
                                    tornevio.Close();
                                    CatalogCarPopup(page, l, (dm) =>
                                    {
                                        tornevio.Close();
                                        dm["code"] = Tools.DicValueString(dic, "code");
                                        dm["name"] = Tools.DicValueString(dic, "name");
                                        // The next step is requested on a one-shot 500 ms timer;
                                        // returning false stops the timer after the first run.
                                        Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                        {
                                            ShowCatalogCarNext2(page, dm, fin);
                                            return false;
                                        });
                                    });
                                }), 10);
                        }
                        else
                            tornevio.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(l, false),
                                new Dictionary<string, object> { { "caption", Tools.FirstUpChar(Tools.DicValueString(l, "name")) }, { "right", st }, { "rightcolor", Tools.ColorRenlevexBlue }, { "rightmargin", 20 }, { "backgroundcolor", Tools.ColorRenlevexFrame }}, false, null), 10);
                    }
                    // Each row that has the attribute overwrites the flag. For example, rows with
                    // "true" then "false" leave it false; rows without the attribute leave it
                    // unchanged.
                    if (Tools.DicValueString(l, "allowlistvehicles") != "")
                        allowlistvehicles = Tools.DicValueBoolean(l, "allowlistvehicles");
                }
                if (allowlistvehicles)
                {
                    tornevio.MainScroll.ChildAddSpace(10);
                     // Selection hands the latest step dictionary (code, name, key) to fin, which
                     // in VehicleShow runs Wizard2Find with code and key.
                     tornevio.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Выбрать", Tools.Width-40, new EventHandler((object o, EventArgs e) => { tornevio.Close(); fin(dic); }), null, null, false), 20);
                }
                tornevio.MainScroll.ChildAddSpace(20);
                tornevio.Show();
            }, Error);
        }

        // Показ пользователю варианта выбора - если для марки только то можно выдать callback
        static void CatalogCarPopup(ContentPage page, Dictionary<string, object> dic, Action<Dictionary<string, object>> fin)
        {
            // With no ssd the row's options are offered and the chosen option goes to fin. A row
            // with neither ssd nor options returns without calling fin, so the tap does nothing.
            // With an ssd the row goes to fin unchanged.
            if (Tools.DicValueString(dic, "ssd") == "")
            {
                List<Dictionary<string, object>> opt = (List<Dictionary<string, object>>) Tools.DicValue(dic, "options");
                if (opt == null)
                    return;
                TornevioPopup tornevio = new TornevioPopup("carNextPopup", (AbsoluteLayout) page.Content, Tools.DicValueString(dic, "name"), Tools.ColorRenlevexFrame, true, true, false);
                foreach (Dictionary<string, object> l in opt)
                     tornevio.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(l, false),
                        new Dictionary<string, object> { { "caption", Tools.FirstUpChar(Tools.DicValueString(l, "value")) }, { "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" }, { "rightmargin", 20 }, { "backgroundcolor", Tools.ColorRenlevexFrame } }, true, (s1, o1, s2) =>
                    {
                        tornevio.Close();
                        fin(l);
                    }), 10);
                tornevio.Show();
            }
            else
                fin(dic);
         }

        // Заполнение дерева
        void CatalogFill(ContentPage page, TornevioTableView scrl, Dictionary<string, object> dic)
        {
            // The tree needs both the catalog code and the vehicle id; if either is empty the user
            // is warned, and after OK the VIN search and vehicle selection start again.
            if (Tools.DicValueString(dic, "catalog") == "" || Tools.DicValueString(dic, "vehicleid") == "")
            {
                Tools.MessageDialog(MessageDialogType.Warning, "Оригинальный каталог", "Необходимо уточнить данные по автомобилю.", "OK", "", (b) => { VehicleFind(Tools.DicValueString(App.Car, "Vin"), (li) => VehicleShow(page, scrl, li), Error); });
                return;
            }
            Tools.Waiting(page, true);
            // Quick mode takes the pre-order list from ExtractTree as it is. On any failure it
            // switches gQuickCatalog off and calls itself again, and that second call uses
            // ListCategories with the plain Error handler, so there is at most one fallback.
            if (gQuickCatalog)
                QuickListCategories(Tools.DicValueString(dic, "catalog"), Tools.DicValueString(dic, "vehicleid"), Tools.DicValueString(dic, "ssd"), (li) => {
                    Tools.Waiting(page, false);
                    gList = new List<Dictionary<string, object>>(li);
                    CatalogUpdate(page, scrl, gFilter); }, (st) => { Tools.Waiting(page, false); gQuickCatalog = false; CatalogFill(page, scrl, dic); } );
            else
                ListCategories(Tools.DicValueString(dic, "catalog"), Tools.DicValueString(dic, "vehicleid"), Tools.DicValueString(dic, "ssd"), (li) => {
                    Tools.Waiting(page, false);
                    // Full categories may arrive out of order; SortTree rebuilds gList
                    // parent-first, which CatalogFilter's backward walk relies on.
                    gList = new List<Dictionary<string, object>>();
                    SortTree(ref li, ref gList);
                    CatalogUpdate(page, scrl, gFilter); }, Error);
         }

        /// <summary>
        /// Full redraw: clears the table, marks "show" flags when a filter is set, then renders
        /// from the root id "0" at level 0.
        /// </summary>
        void CatalogUpdate(ContentPage page, TornevioTableView scrl, string filter)
        {
            scrl.ChildClear();
            if (filter != null && filter != "")
                CatalogFilter(filter);
            CatalogUpdateEx(page, scrl, filter, "0", 0, -1);
        }

        /// <summary>
        /// Recursive renderer. It draws the rows of gList whose parent field equals parent, with
        /// empty parent ids treated as children of "0". After each expanded parent it draws that
        /// parent's children at level + 1, so the output is depth-first. The level indents by 30
        /// per step.
        /// </summary>
        void CatalogUpdateEx(ContentPage page, TornevioTableView scrl, string filter, string parent, int level, int pos)
        {
            String parentfield = "categoryid", childfield = "parentcategoryid";
            if (gQuickCatalog)
            {
                parentfield = "quickgroupid";
                childfield = "parentquickgroupid";
            }
            // The lowered filter only decides whether the "show" flags set by CatalogFilter are
            // checked; the matching itself happens there.
            if (filter != null)
                filter = filter.ToLower();
            int i = 0;
            foreach (Dictionary<string, object> l in gList)
            {
                i++;
                // With a filter active, rows not marked shown are skipped, and so is their whole
                // subtree, because the recursion only descends from drawn parents.
                if (filter == null || filter == "" || Tools.ToBoolean(Tools.DicValueString(l, "show")))
                    if (Tools.DicValueString(l, childfield) == parent || (parent == "0" && Tools.DicValueString(l, childfield) == ""))
                    {
                        // Level is stored on the row as well as used for indentation.
                        l["level"] = level;
                        if (Tools.DicValueBoolean(l, "childrens"))
                        {
                            String picture = Tools.ColorRenlevexScheme + "renlevex_plus.png";
                            if (Tools.DicValueBoolean(l, "expanded"))
                                picture = Tools.ColorRenlevexScheme + "renlevex_minus.png"; ;
                            scrl.ChildAdd(new TornevioCell(Utils.JsonFromObject(l, false),
                                new Dictionary<string, object> { { "caption", Tools.DicValueString(l, "name") }, {  "image", picture }, { "rightmargin", level * 30 }, { "height", 40 } }, false, (s1, o1, s2) =>
                            {
                                // Toggling expands or collapses only this node, then redraws with
                                // the filter captured when the row was drawn.
                                l["expanded"] = !Tools.DicValueBoolean(l, "expanded");
                                CatalogUpdate(page, scrl, filter);
                            }), level * 30);
                            if (Tools.DicValueBoolean(l, "expanded"))
                                CatalogUpdateEx(page, scrl, filter, Tools.DicValueString(l, parentfield), level + 1, pos);
                        }
                        else
                            scrl.ChildAdd(new TornevioCell(Utils.JsonFromObject(l, false),
                                new Dictionary<string, object> { { "caption", Tools.DicValueString(l, "name") }, {  "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" }, { "rightmargin", level * 30 }, { "height", 40 } }, true, (s1, o1, s2) =>
                                {
                                    // A leaf tap hands its row to gAction with the fields
                                    // ElementReload expects: "quick", catalog and vehicleid from
                                    // gLexCar, and the vehicle ssd only in quick mode. The row's
                                    // own quickgroupid or categoryid stays as it came from the
                                    // service.
                                    l["quick"] = gQuickCatalog;
                                    l["catalog"] = Tools.DicValueString(gLexCar, "catalog");
                                    l["vehicleid"] = Tools.DicValueString(gLexCar, "vehicleid");
                                    if (gQuickCatalog)
                                        l["ssd"] = Tools.DicValueString(gLexCar, "ssd");
                                    l["IsLaximo"] = true;
                                    gAction(l); }), level * 30);
                    }

            }
        }

        /// <summary>
        /// Marks "show" on each row: true when its name contains the filter text
        /// (case-insensitive), or when it is the parent of a shown row. It walks from last to
        /// first, which works because parents precede their children after SortTree or ExtractTree.
        /// </summary>
        void CatalogFilter(string filter)
        {
            filter = filter.ToLower();
            String parentfield = "categoryid", childfield = "parentcategoryid";
            String lastid = "";
            if (gQuickCatalog)
            {
                parentfield = "quickgroupid";
                childfield = "parentquickgroupid";
            }
            for (int i = gList.Count; i >= 1; i--)
            {
                // Example: rows A(id 1, parent ""), B(id 2, parent 1), C(id 3, parent 2, name
                // "Pump") with filter "pump". C matches and sets lastid = 2, B's id equals 2 so B
                // is shown and lastid = 1, then A is shown and lastid becomes "".
                gList[i-1]["show"] = Tools.DicValueString(gList[i-1], "name").ToLower().Contains(filter);
                if (lastid != "")
                    if (Tools.DicValueString(gList[i-1], parentfield) == lastid)
                        gList[i-1]["show"] = true;
                if ((bool)gList[i-1]["show"])
                {
                    lastid = Tools.DicValueString(gList[i-1], childfield);
                    // Root markers "" and "0" reset lastid to "", so no row is forced visible by
                    // them.
                    if (lastid == "" || lastid == "0")
                        lastid = "";
                }
            }
        }

        // Запуск просмотра продукта
        public void ElementStart(ContentPage page, TornevioTableView scrl, Dictionary<string, object> dic)
        {
            // Unit list screen: the chosen tree leaf is copied into gDic so later writes do not
            // touch the tree row.
            gPage = page;
            gScrl = scrl;
            gDic = new Dictionary<string, object>(dic);
            ElementReload();
        }

        // Заполнение продуктов
        void ElementReload()
        {
            // "quick" was stored as a bool and is read back through its string form. Quick mode
            // loads units with their part lists; full mode loads units only.
            Tools.Waiting(gPage, true);
            if (Tools.ToBoolean(Tools.DicValueString(gDic, "quick")))
                QuickListUnits(Tools.DicValueString(gDic, "catalog"), Tools.DicValueString(gDic, "vehicleid"), Tools.DicValueString(gDic, "ssd"), Tools.DicValueString(gDic, "quickgroupid"), (li) =>
                {
                    Tools.Waiting(gPage, false);
                    foreach (Dictionary<string, object> l in li)
                    {
                        String ImageUrl = Tools.DicValueString(l, "largeimageurl");
                        // "%size%" in the image URL is replaced with 250 for the list thumbnail;
                        // the diagram screen asks for "source" instead.
                        ImageUrl = ImageUrl.Replace("%size%", "250");

                        // Tapping the header or image opens the diagram: the unit row gets
                        // catalog, activenum and a "hilitenum" list with the codeonimage of every
                        // "detail" child. These keys, plus unitid, ssd and largeimageurl, are the
                        // ones ImageStart reads from its dictionary.
                        System.Action ImageClick = () =>
                        {
                            l["catalog"] = Tools.DicValueString(gDic, "catalog");
                            l["activenum"] = Tools.DicValueString(gDic, "activenum");
                            List<string> li2 = new List<string>();
                            List<Dictionary<string, object>> lidet = (List<Dictionary<string, object>>)Tools.DicValue(l, "detail");
                            if (lidet != null)
                                foreach (Dictionary<string, object> l2 in lidet)
                                    if (Tools.DicValueString(l2, "nodename").ToLower() == "detail")
                                        li2.Add(Tools.DicValueString(l2, "codeonimage"));
                            l["hilitenum"] = li2;
                            l["IsLaximo"] = true;
                            gAction(l);
                        };

                        // FrameStart and FrameEnd enclose every cell of one unit so they render as
                        // one block.
                        gScrl.FrameStart(null);

                        gScrl.ChildAdd(new TornevioCell("im",
                            new Dictionary<string, object> { { "caption", Tools.DicValueString(l, "name") }, { "captionstyle", "BigBold" }, { "detail", CorrectLaximo(Tools.DicValueString(l, "note")) }, {  "height", 30 },
                            { "rightmargin", 40 }, {  "backgroundcolor", Tools.ColorRenlevexFrame }}, false, (s1, o1, s2) => { ImageClick(); }), 0);

                        gScrl.ChildAdd(new TornevioCell("im", new Dictionary<string, object> { { "mainimage", ImageUrl }, { "mainimagestyle", "midle" }, { "rightmargin", 40 }, { "backgroundcolor", Tools.ColorRenlevexFrame } }, false, (s1, o1, s2) => { ImageClick(); }), 0);

                        List<Dictionary<string, object>> lidet2 = (List<Dictionary<string, object>>)Tools.DicValue(l, "detail");
                        if (lidet2 != null)
                        {
                            // Counts only "detail" nodes so the separator goes between parts, not
                            // before the first one.
                            int i = 0;
                            foreach (Dictionary<string, object> d in lidet2)
                                if (Tools.DicValueString(d, "nodename").ToLower() == "detail")
                                {
                                    i++;
                                    if (i > 1)
                                        gScrl.ChildAddSeparator(10);

                                    Action click = () =>
                                    {
                                        // A part with an OEM number opens a popup offering the
                                        // diagram or the price page; a part without one goes
                                        // straight to the diagram with just its code highlighted.
                                        String oem = Tools.DicValueString(d, "oem");
                                        if (oem != "")
                                        {
                                            // Всплывашка с характеристиками
                                            TornevioPopup tornevio;
                                            tornevio = new TornevioPopup("elementCard", (AbsoluteLayout)gPage.Content, Tools.DicValueString(d, "name"), Tools.ColorRenlevexFrame, true, true, false);
                                            tornevio.MainScroll.ChildAddSpace(10);
                                            tornevio.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Показать на схеме", Tools.Width - 20, new EventHandler(
                                                (o, e) =>
                                                {
                                                    l["catalog"] = Tools.DicValueString(gDic, "catalog");
                                                    l["activenum"] = Tools.DicValueString(gDic, "activenum");
                                                    List<string> hilite = new List<string>();
                                                    hilite.Add(Tools.DicValueString(d, "codeonimage"));
                                                    l["hilitenum"] = hilite;
                                                    l["IsLaximo"] = true;
                                                    gAction(l);
                                                    tornevio.Close();
                                                }
                                            ), null, null, false), 10);
                                            tornevio.MainScroll.ChildAddSpace(10);
                                            tornevio.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Перейти к товару", Tools.Width - 20, new EventHandler(
                                                (o, e) =>
                                                {
                                                    tornevio.Close();
                                                    // The price page is opened with the OEM number and
                                                    // the catalog code.
                                                    TornevioPrice lpr = new TornevioPrice(1, new Dictionary<string, object> { { "PartNumber", oem }, { "LaxCat", Tools.DicValueString(gDic, "catalog") } });
                                                    gPage.Navigation.PushAsync(lpr);
                                                }
                                            ), null, null, false), 10);
                                            tornevio.MainScroll.ChildAddSpace(20);
                                            tornevio.Show();
                                        }
                                        else
                                        {
                                            l["catalog"] = Tools.DicValueString(gDic, "catalog");
                                            l["activenum"] = Tools.DicValueString(gDic, "activenum");
                                            l["hilitenum"] = new List<string> { Tools.DicValueString(d, "codeonimage") };
                                            l["IsLaximo"] = true;
                                            gAction(l);
                                        }
                                    };

                                    gScrl.ChildAdd(new TornevioCell("",
                                        new Dictionary<string, object> { { "caption", Tools.DicValueString(d, "name") }, {  "captionstyle", "bold" }, {  "backgroundcolor", Tools.ColorRenlevexFrame }, { "detail", Tools.DicValueString(d, "oem") }, { "detailcolor", Tools.ColorRenlevexBlue }, { "detailstyle", "bold" }, { "height", 30 }, {  "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" }, { "rightmargin", 40 }},
                                        true, (s3, o3, s4) => { click(); }), 0);
                                    // Each part gets one row per attribute and a last row with its
                                    // diagram code; tapping any of these rows runs the same click
                                    // action as the part header.
                                    List<Dictionary<string, object>> attr = (List<Dictionary<string, object>>)Tools.DicValue(d, "attributes");
                                    List<Dictionary<string, object>> li3 = new List<Dictionary<string, object>>();
                                    if (attr != null)
                                    {
                                        foreach (Dictionary<string, object> l2 in attr)
                                            li3.Add(new Dictionary<string, object>() { { "key", Tools.DicValueString(l2, "name") }, { "value", CorrectLaximo(Tools.DicValueString(l2, "value")) } });
                                    }
                                    li3.Add(new Dictionary<string, object>() { { "key", "Номер" }, { "value", Tools.DicValueString(d, "codeonimage") } });
                                    // The part counter is reused as a row counter; after this loop
                                    // it is at least 2, so the next part still gets a separator.
                                    i = 1;
                                    foreach (Dictionary<string, object> dm in li3)
                                    {
                                        i++;
                                        gScrl.ChildAdd(new TornevioCell("",
                                            new Dictionary<string, object> { { "caption", Tools.FirstUpChar(Tools.DicValueString(dm, "key")) }, { "captioncolor", Tools.ColorRenlevexGrayText }, { "backgroundcolor", Tools.ColorRenlevexFrame }, { "right", Tools.DicValueString(dm, "value") }, { "rightcolor", Tools.ColorRenlevexText }, { "height", 30 }, { "rightmargin", 40 }, { "leftvalign", "start" }}, false, (s3, o3, s4) => { click(); }), 0);
                                    }
                                }
                        }
                        gScrl.FrameEnd(null);
                    }
                }, Error);
            else
                ListUnits(Tools.DicValueString(gDic, "catalog"), Tools.DicValueString(gDic, "vehicleid"), Tools.DicValueString(gDic, "ssd"), Tools.DicValueString(gDic, "categoryid"), (li) =>
                {
                    Tools.Waiting(gPage, false);
                    foreach (Dictionary<string, object> l in li)
                    {
                        // In full mode units come from ListUnits, which never sets "detail", so
                        // hilitenum is an empty list and only the unit diagram opens.
                        System.Action ImageClick = () =>
                        {
                            l["catalog"] = Tools.DicValueString(gDic, "catalog");
                            l["activenum"] = Tools.DicValueString(gDic, "activenum");
                            List<string> li2 = new List<string>();
                            List<Dictionary<string, object>> lidet = (List<Dictionary<string, object>>)Tools.DicValue(l, "detail");
                            if (lidet != null)
                                foreach (Dictionary<string, object> l2 in lidet)
                                    if (Tools.DicValueString(l2, "nodename").ToLower() == "detail")
                                        li2.Add(Tools.DicValueString(l2, "codeonimage"));
                            l["hilitenum"] = li2;
                            l["IsLaximo"] = true;
                            gAction(l);
                        };

                        gScrl.FrameStart(null);

                        String ImageUrl = Tools.DicValueString(l, "largeimageurl");
                        ImageUrl = ImageUrl.Replace("%size%", "250");
                        gScrl.ChildAdd(new TornevioCell("im",
                            new Dictionary<string, object> { { "caption", Tools.DicValueString(l, "name") }, { "captionstyle", "BigBold" }, { "detail", CorrectLaximo(Tools.DicValueString(l, "note")) }, {  "height", 30 }, {  "backgroundcolor", Tools.ColorRenlevexFrame }, { "rightmargin", 40 }}, false, (s1, o1, s2) => { ImageClick(); }), 0);

                        gScrl.ChildAdd(new TornevioCell("im",
                            new Dictionary<string, object> { { "mainimage", ImageUrl }, { "mainimagestyle", "midle" }, {  "backgroundcolor", Tools.ColorRenlevexFrame } }, false, (s1, o1, s2) => { ImageClick(); }), 0);
                        gScrl.FrameEnd(null);
                    }
                }, Error);
         }

         // Запуск картинки
        public void ImageStart(ContentPage page, TornevioTableView scrl, Dictionary<string, object> dic)
        {
            // Diagram screen: the table is hidden, and a new image and a full-screen gesture pad
            // are added to the page. Parts are loaded into gList, hotspot rectangles are attached
            // to them, and then the image is downloaded and the hotspots are drawn.
            gPage = page;
            gScrl = scrl;
            gScrl.IsVisible = false;

            gDic = new Dictionary<string, object>(dic);
            gimage = new Image();
            gpad = new AbsoluteLayout();
            ((AbsoluteLayout)page.Content).Children.Add(gimage);
            ((AbsoluteLayout)page.Content).Children.Add(gpad);
            AbsoluteLayout.SetLayoutBounds(gimage, new Rectangle(0, Tools.TopGrid, Tools.Width, Tools.Height - Tools.TopGrid));
            AbsoluteLayout.SetLayoutBounds(gpad, new Rectangle(0, 0, Tools.Width, Tools.Height));
            ((AbsoluteLayout)page.Content).LowerChild(gpad);
            ((AbsoluteLayout)page.Content).LowerChild(gimage);
            // Gestures go on the pad, which covers the image and also holds the hotspot frames and
            // labels.
            ImageZoomInit();
            Tools.Waiting(page, true);
            ListDetailByUnit(Tools.DicValueString(gDic, "catalog"), Tools.DicValueString(gDic, "unitid"), Tools.DicValueString(gDic, "ssd"), (li) =>
            {
                Tools.Waiting(page, false);
                // Parts are parsed with attribute lists, so each keeps the "attributes" and "oem"
                // shown in the hotspot popup.
                gList = new List<Dictionary<string, object>>(li);
                ListImageMapByUnit(Tools.DicValueString(gDic, "catalog"), Tools.DicValueString(gDic, "unitid"), Tools.DicValueString(gDic, "ssd"), (li2) =>
                {
                    // Each part gets a "map" list of rectangles whose code equals its codeonimage;
                    // a part with no rectangle gets an empty list and no hotspot.
                    foreach (Dictionary<string, object> l in gList)
                    {
                        String st = Tools.DicValueString(l, "codeonimage");
                        List<Dictionary<string, object>> li3 = new List<Dictionary<string, object>>();
                        foreach (Dictionary<string, object> l2 in li2)
                            if (st == Tools.DicValueString(l2, "code"))
                                li3.Add(new Dictionary<string, object> { { "x1", Tools.DicValueString(l2, "x1") }, { "x2", Tools.DicValueString(l2, "x2") }, { "y1", Tools.DicValueString(l2, "y1") }, { "y2", Tools.DicValueString(l2, "y2") } });
                        l["map"] = li3;
                    }
                    // The first draw uses activenum and hilitenum from the caller. activenum is
                    // then cleared, so later redraws from gestures pass an empty code that matches
                    // no part; they leave the active colour where it was but still repaint hilited
                    // frames.
                    ImageUpdateMap(true, Tools.DicValueString(gDic, "activenum"), (List<string>)Tools.DicValue(gDic, "hilitenum"));
                    gDic["activenum"] = "";
                }, Error);
            }, Error);

        }

        /// <summary>
        /// With create set, it downloads the full-size image, records its pixel size and calls
        /// itself without create. Without create, it makes any missing frame/label pair for each
        /// part rectangle, colours it, and lays it over the image at the current pan and zoom.
        /// </summary>
        void ImageUpdateMap(bool create, string active, List<string> hilite)
        {
            // One tap recognizer is shared by all labels created in the same call.
            TapGestureRecognizer tgr = null;
            if (create)
            {
                Utils.GetBinaryUrlContent(Tools.DicValueString(gDic, "largeimageurl").Replace("%size%", "source"), (dat) =>
                {
                    // No data means no image and no hotspots; download errors go to Error.
                    if (dat == null)
                        return;
                    gMapSize = PlatformApp.ImageSizeFromData(dat);
                    gimage.Source = ImageSource.FromStream(() => new MemoryStream(dat));
                    ImageUpdateMap(false, active, hilite);
                }, Error);
            }
            else
            {
                int fs = -1;
                if (gList != null)
                    foreach (Dictionary<string, object> l in gList)
                    {
                        List<Dictionary<string, object>> li = (List<Dictionary<string, object>>)Tools.DicValue(l, "map");
                        if (li != null)
                        {
                            int i = 0;
                            foreach (Dictionary<string, object> child in li)
                            {
                                i++;
                                // ClassIds tie views to parts. For example, part code "12" with
                                // two rectangles gets "point12|1", "point12|2" for frames and
                                // "labelpoint12|1", "labelpoint12|2" for labels.
                                String s1 = "point" + Tools.DicValueString(l, "codeonimage") + "|" + i.ToString();
                                Frame fr = (Frame)Utils.FindByClassName(gpad, s1);
                                Label lbl = (Label)Utils.FindByClassName(gpad, "label" + s1);
                                if (fr == null)
                                {
                                    fr = new Frame();
                                    fr.HasShadow = false;
                                    fr.ClassId = s1;
                                    fr.BackgroundColor = Color.FromHex("1ABC9C");
                                    gpad.Children.Add(fr);
                                    lbl = new Label();
                                    lbl.ClassId = "label" + s1;
                                    lbl.Text = Tools.DicValueString(l, "codeonimage");
                                    lbl.FontSize = Tools.lFontSmall;
                                    lbl.TextColor = Color.White;
                                    lbl.VerticalTextAlignment = TextAlignment.Center;
                                    lbl.HorizontalTextAlignment = TextAlignment.Center;
                                    if (tgr == null)
                                    {
                                        tgr = new TapGestureRecognizer();
                                        tgr.Tapped += (sender, e) =>
                                        {
                                            // The flag is raised for 200 ms after a tap and then
                                            // dropped by a one-shot timer.
                                            gwastouchetd = true;
                                            Device.StartTimer(TimeSpan.FromMilliseconds(200), () => { gwastouchetd = false; return false; });
                                            String[] DataStr = ((Label)sender).ClassId.Split(new Char[] { '|' });
                                            // The text before "|" has the 10-character
                                            // "labelpoint" prefix removed. For example,
                                            // "labelpoint12|2" gives "12".
                                            String key = DataStr[0].Substring(10);
                                            // The previous hotspot is restored to its normal or
                                            // hilite colour before the new one is marked active.
                                            if (gActivePoint != null)
                                                ImagePointSelect(gActivePoint, false);
                                            ImagePointSelect(key, true);
                                            // The popup opens after a one-shot 200 ms delay and
                                            // shows the first part whose code matches.
                                            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
                                            {
                                                TornevioPopup tornevio;
                                                Dictionary<string, object> rdic = null;
                                                foreach (Dictionary<string, object> l2 in gList)
                                                {
                                                    // Debug output of each compared code pair.
                                                    PlatformApp.OutputDebugString(Tools.DicValueString(l2, "codeonimage") + "=" + key);
                                                    if (Tools.DicValueString(l2, "codeonimage") == key)
                                                    {
                                                        rdic = new Dictionary<string, object>(l2);
                                                        break;
                                                    }
                                                }
                                                if (rdic != null)
                                                {
                                                    tornevio = new TornevioPopup("imageItemCared", (AbsoluteLayout)gPage.Content, Tools.DicValueString(rdic, "name"), Tools.ColorRenlevexFrame, true, true, false);
                                                    tornevio.MainScroll.ChildAdd(new TornevioCell("cel",
                                                        new Dictionary<string, object> { { "backgroundcolor", Tools.ColorRenlevexFrame }, { "caption", Tools.DicValueString(rdic, "oem") }, { "captionstyle", "bold" }, {  "captioncolor", Tools.ColorRenlevexBlue }, {  "height", 30 }, {  "rightmargin", 20 }}, false, null), 10);
                                                    List<Dictionary<string, object>> attr = (List<Dictionary<string, object>>)Tools.DicValue(rdic, "attributes");
                                                    if (attr != null)
                                                        foreach (Dictionary<string, object> d in attr)
                                                            tornevio.MainScroll.ChildAdd(new TornevioCell("",
                                                                new Dictionary<string, object> { { "caption", Tools.FirstUpChar(Tools.DicValueString(d, "name")) }, { "captioncolor", Tools.ColorRenlevexGrayText }, { "backgroundcolor", Tools.ColorRenlevexFrame }, { "right", Tools.DicValueString(d, "value") }, { "rightcolor", Tools.ColorRenlevexText }, { "height", 30 }, { "rightmargin", 20 }, { "leftvalign", "start" }}, false, null), 10);
                                                    tornevio.MainScroll.ChildAddSpace(10);
                                                    // The product button opens the price page for this
                                                    // part's OEM number within the current catalog.
                                                    tornevio.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Перейти к товару", Tools.Width-40, new EventHandler((object o7, EventArgs e7) => {
                                                        tornevio.Close();
                                                        TornevioPrice lpr = new TornevioPrice(1, new Dictionary<string, object>{ {"PartNumber", Tools.DicValueString(rdic, "oem") }, { "LaxCat", Tools.DicValueString(gDic, "catalog") } });
                                                        gPage.Navigation.PushAsync(lpr); }), null, null, false), 20);
                                                    tornevio.MainScroll.ChildAddSpace(20);
                                                    tornevio.Show();
                                                }
                                                return false;
                                            });
                                        };
                                    }
                                    // Only labels receive taps; each label shares its frame's
                                    // rectangle and is added after it, so it sits on top.
                                    lbl.GestureRecognizers.Add(tgr);
                                    gpad.Children.Add(lbl);
                                }
                                // Hilited parts get the hilite colour; the active part's colour is
                                // applied after it, so it wins when a part is both.
                                if (hilite != null)
                                    if (hilite.IndexOf(Tools.DicValueString(l, "codeonimage")) >= 0)
                                    {
                                        fr.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBlue);
                                        lbl.TextColor = Color.White;
                                    }
                                if (Tools.DicValueString(l, "codeonimage") == active)
                                {
                                    fr.BackgroundColor = Color.FromHex("FFAC35");
                                    lbl.TextColor = Color.Black;
                                }
                                // z is the larger of the source/displayed width and height ratios,
                                // matching an image fitted inside its view. For example, a
                                // 1000x500 source in a 400x400 view at scale 1 gives z = 2.5, so
                                // the picture is 400x200, centred 100 lower.
                                double z = gMapSize.Width / (gimage.Width * gimage.Scale);
                                if (gMapSize.Height / (gimage.Height * gimage.Scale) > z)
                                    z = gMapSize.Height / (gimage.Height * gimage.Scale);
                                // The offsets account for Scale growing the view about its centre
                                // and for the letterbox around the fitted picture. Only X and Y of
                                // this rectangle are used.
                                Rectangle mainrect = new Rectangle(gimage.X + (gimage.Width - gimage.Width * gimage.Scale) / 2 + (gimage.Width * gimage.Scale - gMapSize.Width / z) / 2, gimage.Y + (gimage.Height - gimage.Height * gimage.Scale) / 2 + (gimage.Height * gimage.Scale - gMapSize.Height / z) / 2, gimage.Width * gimage.Scale, gimage.Height * gimage.Scale);
                                Rectangle subrect = new Rectangle(Tools.ToInt(Tools.DicValueString(child, "x1")), Tools.ToInt(Tools.DicValueString(child, "y1")), Tools.ToInt(Tools.DicValueString(child, "x2")) - Tools.ToInt(Tools.DicValueString(child, "x1")), Tools.ToInt(Tools.DicValueString(child, "y2")) - Tools.ToInt(Tools.DicValueString(child, "y1")));
                                // Source pixels are divided by z and shifted by the picture
                                // origin. Continuing the example, a map box x1 100, y1 100, x2
                                // 200, y2 150 becomes (X + 40, Y + 140, 40, 20).
                                Rectangle rect = new Rectangle(mainrect.X + subrect.X / z, mainrect.Y + subrect.Y / z, subrect.Width / z, subrect.Height / z);
                                AbsoluteLayout.SetLayoutBounds(fr, rect);
                                AbsoluteLayout.SetLayoutBounds(lbl, rect);
                                // The font size is taken once per call from the first hotspot's
                                // height less 4, capped at FontMedium, and then used for every
                                // label.
                                if (fs < 0)
                                {
                                    fs = FontSizeFromHeight(subrect.Height / z - 4);
                                    if (fs > Tools.FontMedium)
                                        fs = Tools.FontMedium;
                                }
                                lbl.FontSize = fs;
                            }
                        }
                    }
            }
        }

        // Работа с масштабированием
        void ImageZoomInit()
        {
            // Panning moves the image within bounds and redraws hotspots on each move; pinching
            // changes Scale between 1 and 5 and then re-clamps.
            PanGestureRecognizer pgr = new PanGestureRecognizer();
            pgr.PanUpdated += (object sender, PanUpdatedEventArgs e) =>
            {
                if (e.StatusType == GestureStatus.Started)
                {
                    // The starting position and both flags are reset at the start of every pan.
                    gpoint = new Point(gimage.X, gimage.Y);
                    gwastouchetd = true;
                    gcanscroll = true;
                    PlatformApp.OutputDebugString("********************");
                }
                if (e.StatusType == GestureStatus.Running)
                {
                    double tx = e.TotalX, ty = e.TotalY;
                    if (gwastouchetd)
                    {
                        PlatformApp.OutputDebugString("****-" + tx.ToString("F0") + "x" + ty.ToString("F0"));
                        gwastouchetd = false;
                        // If the first Running event is already more than 30 units away in either
                        // axis, the rest of this gesture does not scroll.
                        if (Math.Abs(tx) > 30 || Math.Abs(ty) > 30)
                        {
                            gcanscroll = false;
                            return;
                        }
                    }
                    if (!gcanscroll)
                        return;
                    // The four checks keep the scaled picture covering the area: left edge at most
                    // 0, right edge at least Tools.Width, top at most TopGrid, bottom at least
                    // Tools.Height. For example, Width 400 at scale 2 has its visual left at -200
                    // + gpoint.X, so a drag of +300 from 0 is cut to +200.
                    if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X + tx > 0)
                        tx = -((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X);
                    if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X + gimage.Width * gimage.Scale + tx < Tools.Width)
                        tx = Tools.Width - ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X + gimage.Width * gimage.Scale);
                    if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y + ty > Tools.TopGrid) 
                        ty = Tools.TopGrid - ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y);
                    if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y + gimage.Height * gimage.Scale + ty < Tools.Height)
                        ty = Tools.Height - ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y + gimage.Height * gimage.Scale);
                    AbsoluteLayout.SetLayoutBounds(gimage, new Rectangle(gpoint.X + tx, gpoint.Y + ty, gimage.Width, gimage.Height));
                    // Hotspots are recomputed after every move, so they stay on the picture.
                    ImageUpdateMap(false, Tools.DicValueString(gDic, "activenum"), (List<string>)Tools.DicValue(gDic, "hilitenum"));
                }
            };
            PinchGestureRecognizer pigr = new PinchGestureRecognizer();
            pigr.PinchUpdated += (object sender, PinchGestureUpdatedEventArgs e) =>
            {
                PlatformApp.OutputDebugString("e="+e.Scale.ToString());
                // The gesture's step factor is applied only if the result stays in [1, 5). For
                // example, 4.8 × 1.1 = 5.28 is refused, but the bounds are still re-checked.
                if (gimage.Scale * e.Scale >= 1 && gimage.Scale * e.Scale < 5)
                {
                    gimage.Scale *= e.Scale;
                }
                ImageCorrectScale();
            };
            gpad.GestureRecognizers.Add(pgr);
            gpad.GestureRecognizers.Add(pigr);
        }

        /// <summary>
        /// Applies the same four bounds as the pan handler to the current position, then redraws
        /// the hotspots.
        /// </summary>
        void ImageCorrectScale()
        {
            double l = gimage.X, h = gimage.Y;
            if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + l > 0)
                l = -((gimage.Width - gimage.Width * gimage.Scale) / 2);
            if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gimage.Width * gimage.Scale + l < Tools.Width)
                l = Tools.Width - ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gimage.Width * gimage.Scale);
            if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + h > Tools.TopGrid) 
                h = Tools.TopGrid - (gimage.Height - gimage.Height * gimage.Scale) / 2;
            if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gimage.Height * gimage.Scale + h < Tools.Height)
                h = Tools.Height - ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gimage.Height * gimage.Scale);
            AbsoluteLayout.SetLayoutBounds(gimage, new Rectangle(l, h, gimage.Width, gimage.Height));           
            ImageUpdateMap(false, Tools.DicValueString(gDic, "activenum"), (List<string>)Tools.DicValue(gDic, "hilitenum"));
        }

        /// <summary>
        /// Colours every frame and label of one part code. Only rectangle suffixes 1 to 9 are
        /// checked, so a tenth rectangle of a part keeps its colour.
        /// </summary>
        void ImagePointSelect(string key, bool active)
        {
            if (active)
                gActivePoint = key;
            foreach (View v in gpad.Children)
                for (int i = 1; i <= 9; i++)
                {
                    String st = "point" + key + "|" + i.ToString();
                    if (v.ClassId == st)
                        if (active)
                            ((Frame)v).BackgroundColor = Color.FromHex("FFAC35");
                        else
                        {
                            // On deselect a frame goes back to the hilite colour if its code is in
                            // hilitenum, otherwise to the default colour.
                            List<string> li = (List<string>)Tools.DicValue(gDic, "hilitenum");
                            if (li != null && li.IndexOf(key) >= 0)
                                 ((Frame)v).BackgroundColor = Color.FromHex(Tools.ColorRenlevexBlue);
                            else
                                ((Frame)v).BackgroundColor = Color.FromHex("1ABC9C");
                        }
                    if (v.ClassId == "label" + st)
                        if (active)
                            ((Label)v).TextColor = Color.Black;
                        else
                            ((Label)v).TextColor = Color.White;
                }
        }

        public void Realign()
        {
        }

        // Размер шрифта
        int FontSizeFromHeight(double height)
        {
            for (int i = 1; i <= 70; i++)
            {
                if (PlatformApp.StringSize("99", "", i, 1000).Height > height)
                {
                    if (i > 1)
                        return i - 1;
                    else
                        return 1;
                }
            }
            return 70;
        }

        // ------------------------------------ Запросы -----------------------------------------

        static string calculateHMAC(string request, string pass)
        {
            // MD5 of the request text followed by the password in UTF-8, written as lowercase hex:
            // 16 bytes become 32 characters, and a byte 0x0A is written as "0a".
            try
            {
                string passrequest = string.Format("{0}{1}", request, pass);
                var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                var requestBytes = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(passrequest));
                var result = new System.Text.StringBuilder();
                for (int i = 0; i < requestBytes.Length; i++)
                    result.Append(requestBytes[i].ToString("x2"));
                return result.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("Problem on HMAC calculating", ex);
            }
        }

        // Отправка запроса
        static async void SendSoapContent(string url, string cont, Action<string> ok, Action<string> err)
        {
            // Results come only through the callbacks, since async void cannot be awaited.
            // Anything thrown inside ok, including parse errors in the callers' handlers, lands in
            // the catch below and reaches err as the generic error text.
            DateTime start = DateTime.Now;
            StringContent httpContent = new StringContent(cont, System.Text.Encoding.UTF8, "text/xml");
            String content = null;
            try
            {
                // A new HttpClient is made for each request.
                HttpClient client = new HttpClient();
                client.BaseAddress = new Uri(url);
                var request = new HttpRequestMessage();
                request.Headers.Add("Accept", "*/*");
                request.Headers.Add("SOAPAction", "http://WebCatalog.Kito.ec");
                request.Method = HttpMethod.Post;
                request.Content = httpContent;
                request.RequestUri = new Uri(url);
                HttpResponseMessage response = await client.SendAsync(request);
                // The status code is saved and the body read before EnsureSuccessStatusCode, so a
                // failing response's body reaches Utils.HttpException for the error text.
                Utils.LastHttpStatus = (int)response.StatusCode;
                content = await response.Content.ReadAsStringAsync();
                response.EnsureSuccessStatusCode();
                Tools.ToLog(start, DateTime.Now, url + " content=" + cont, "SOAP Post ok: " + content);
                ok(content);
            }
            catch (Exception ex)
            {
                // HTTP failures are formatted by Utils.HttpException, cancellations are reported
                // as a timeout, and anything else gets a generic message; each case is logged with
                // the request.
                if (ex is HttpRequestException)
                {
                    String st = Utils.HttpException((HttpRequestException)ex, content, url, "POST", cont, start);
                    err(st);
                    return;
                }
                if (ex is TaskCanceledException)
                {
                    Tools.ToLog(start, DateTime.Now, url + " content=" + cont, "SOAP ERROR TIMEOUT");
                    if (err != null)
                        err("Операция прервана из-за таймаута. Возможно плохое соединение с интернетом.");
                    return;
                }
                Tools.ToLog(start, DateTime.Now, url + " content=" + cont, "SOAP ERROR UNKNOWN");
                err("Произошла ошибка при отправке запроса");
            }
        }

        // Выполнить запрос
        static void SendRequest(string body, Action<string> ok, Action<string> err)
        {
            // Commands are "Name:Key=Value|Key=Value" strings. The hash is taken over the raw
            // body, while body and login are XML-escaped before they go into the envelope. The
            // hash is hex, so it needs no escaping.
            string st = Tools.DicValueString(App.LaximoDic, "login");
            string pass = Tools.DicValueString(App.LaximoDic, "pass");
            string hmac = calculateHMAC(body, pass);
            String url = App.gLaximoUrl;
            // Escaping keeps characters such as & or < from breaking the envelope; "a&b" becomes
            // "a&amp;b".
            string xmlbody = System.Security.SecurityElement.Escape(body ?? "");
            string xmllogin = System.Security.SecurityElement.Escape(st ?? "");
            string content = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC= \"http://schemas.xmlsoap.org/soap/encoding/\"> <SOAP-ENV:Body><ns5692:QueryDataLogin xmlns:ns5692=\"http://WebCatalog.Kito.ec\"><request xsi:type=\"xsd:string\">" + xmlbody + "</request><login xsi:type=\"xsd:string\">" + xmllogin + "</login><hmac xsi:type=\"xsd:string\">" + hmac + "</hmac></ns5692:QueryDataLogin></SOAP-ENV:Body></SOAP-ENV:Envelope>";
            SendSoapContent(url, content, ok, err);
        }

        // Работа с нодой
        static XElement XmlGetNode(XElement par, string nm)
        {
            // Returns the first direct child with the given local name, ignoring its namespace, or
            // null.
            foreach (XElement e in par.Elements())
                if (e.Name.LocalName == nm)
                    return e;
            return null;
        }
        /// <summary>
        /// Walks Envelope, Body, QueryDataLoginResponse and return, and returns the text of return,
        /// which is itself an XML document. It returns null if any step is absent.
        /// </summary>
        static string SoapResponse(String st)
        {
            // Malformed XML makes XDocument.Load throw; inside a request callback that ends in
            // SendSoapContent's catch.
            XElement rootElement = XDocument.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(st))).Root;
            if (rootElement == null)
                return null;
            rootElement = XmlGetNode(rootElement, "Body");
            if (rootElement == null)
                return null;
            rootElement = XmlGetNode(rootElement, "QueryDataLoginResponse");
            if (rootElement == null)
                return null;
            rootElement = XmlGetNode(rootElement, "return");
            if (rootElement == null)
                return null;
            return rootElement.Value;
        }

        /// <summary>
        /// Parses the inner document and returns the root's child named after the command. If
        /// SoapResponse gave null, Encoding.GetBytes throws and the request reports the generic
        /// error.
        /// </summary>
        XElement MethodNode(string st, string method)
        {
            String res = SoapResponse(st);
            XElement rootElement = XDocument.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(res))).Root;
            if (rootElement == null)
                return null;
            return XmlGetNode(rootElement, method);
        }

        // Поиск автомобиля по vin
        public void VehicleFind(string vin, Action<List<Dictionary<string, object>>> ok, Action<String> err)
        {
            // IdentString accepts the VIN as typed; vehicles are parsed with their attribute lists
            // for the card and the selection list.
            SendRequest("FindVehicle:Locale=ru_RU|IdentString=" + vin + "|Localized=true", (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "FindVehicle", true, false, out root);
                ok(li);
            }, err);
        }

        // Выгрузить данные o
        Dictionary<string, object> ExtractDic(XElement xn, bool attrname, bool options, bool subdetail)
        {
            // Turns an element into a dictionary: "nodename" plus every XML attribute as a string.
            // With attrname, each child element becomes an entry in "attributes", recursively when
            // subdetail is set. With options, "options" is added only when an options child
            // exists.
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["nodename"] = xn.Name.LocalName;
            foreach (var a in xn.Attributes())
                dic[a.Name.LocalName] = a.Value;
            if (attrname)
            {
                List<Dictionary<string, object>> li2 = new List<Dictionary<string, object>>();
                // Every child element goes into "attributes", including an options element if
                // present.
                foreach (var att in xn.Elements())
                    if (subdetail)
                    {
                        Dictionary<string, object> d = ExtractDic(att, true, false, false);
                        li2.Add(d);
                    }
                    else
                    {
                        Dictionary<string, object> d = new Dictionary<string, object>();
                        d["nodename"] = att.Name.LocalName;
                        foreach (var a in att.Attributes())
                            d[a.Name.LocalName] = a.Value;
                        li2.Add(d);
                    }
                dic["attributes"] = li2;
            }
            if (options)
            {
                List<Dictionary<string, object>> li2 = new List<Dictionary<string, object>>();
                XElement options3 = XmlGetNode(xn, "options");
                if (options3 != null)
                {
                    foreach (var att3 in options3.Elements())
                    {
                        Dictionary<string, object> d3 = new Dictionary<string, object>();
                        foreach (var a3 in att3.Attributes())
                            d3[a3.Name.LocalName] = a3.Value;
                        li2.Add(d3);
                    }
                    dic["options"] = li2;
                }
            }
            return dic;
        }

        /// <summary>
        /// One dictionary per direct child of node, in document order.
        /// </summary>
        List<Dictionary<string, object>> ExtractList(XElement node, bool attrname, bool options)
        {
            List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
            foreach (XElement child in node.Elements())
            {
                Dictionary<string, object> dic = ExtractDic(child, attrname, options, false);
                li.Add(dic);
            }
            return li;
        }

        /// <summary>
        /// Flattens nested groups into a pre-order list, giving each row its parent's key value in
        /// parentfield. Nodes without a key or with quickgroupid empty or "0" are not added, but
        /// their children are still walked.
        /// </summary>
        void ExtractTreeItem(XElement node, string keyfield, string parentfield, string parent, ref List<Dictionary<string, object>> li)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            foreach (var a in node.Attributes())
                dic[a.Name.LocalName] = a.Value;
            // The method node itself has no key, so top-level groups get "" as parent, which
            // CatalogUpdateEx treats as the root "0".
            dic[parentfield] = parent;
            int n = node.Elements().Count();
            // A node with any child element counts as a parent and gets the expand toggle in the
            // tree.
            dic["childrens"] = n > 0;
            // Если проходит старую то принять решение, что это каталог и рекурсия не нужна 
            if (Tools.DicValueString(dic, keyfield) != "" && Tools.DicValueString(dic, "quickgroupid") != "" && Tools.DicValueString(dic, "quickgroupid") != "0")
                li.Add(dic);
            foreach (XElement child in node.Elements())
                ExtractTreeItem(child, keyfield, parentfield, Tools.DicValueString(dic, keyfield), ref li);
            return;
        }

        /// <summary>
        /// Called with a null node (no method node in the reply), the walk throws; in
        /// QuickListCategories that reaches SendSoapContent's catch and the err callback, which
        /// switches CatalogFill to full categories.
        /// </summary>
        List<Dictionary<string, object>> ExtractTree(XElement node, string keyfield, string parentfield)
        {
            List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
            ExtractTreeItem(node, keyfield, parentfield, "0", ref li);
            return li;
        }           

        /// <summary>
        /// root receives the method node's own attributes, for example applicability in
        /// FindApplicability, and the list holds its children. A reply without the method node
        /// gives an empty list and a null root.
        /// </summary>
        List<Dictionary<string, object>> ParceResult(string st, string method, bool attrname, bool options, out Dictionary<string, object> root)
        {
            List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
            XElement xe = MethodNode(st, method);
            root = null;
            if (xe == null)
                return li;
            root = ExtractDic(xe, false, false, false);
            li = ExtractList(xe, attrname, options);
            return li;
        }

        // Загладить проблемы - многопробелы и запятые 
        string CorrectLaximo(string st)
        {
            // Replaces "<<", ">>" and ";" with spaces, adds a space after commas and collapses
            // runs of spaces. For example, "x<<y>>;z,w" becomes "x y z, w".
            st = st.Replace("<<", " ");
            st = st.Replace(">>", " ");
            st = st.Replace(";", " ");
            st = st.Replace(",", ", ");
            String[] li = st.Split(new Char[] { ' ' });
            String a = "";
            foreach (string sa in li)
            {
                string b = sa.Trim();
                if (b != "")
                {
                    if (a != "")
                        a += " ";
                    a += b;
                }
            }
           return a;
        }

        /// <summary>
        /// Appends each item whose parent matches, then that item's descendants, scanning the whole
        /// list for every parent, so siblings keep their source order. Items with an empty id or
        /// "0" are not descended into.
        /// </summary>
        void SortTree_a(ref List<TreeItem> source, ref List<TreeItem> sorted, string parent)
        {
            for (int i = 1; i <= source.Count; i++)
                if (source[i - 1].parentid == parent || (parent == "0" && source[i - 1].parentid == ""))
                {
                    sorted.Add(source[i - 1]);
                    if (source[i - 1].childrens && source[i - 1].id != "" && source[i - 1].id != "0")
                        SortTree_a(ref source, ref sorted, source[i - 1].id);
                }
        }

        // Сортировка дерева, так как не всегда прямое
        void SortTree(ref List<Dictionary<string, object>> source, ref List<Dictionary<string, object>> sorted)
        {
            // Reorders rows parent-first by working on lightweight TreeItem copies that remember
            // each row's index (rpos), then copying the original dictionaries in that order. Rows
            // whose parent never appears are left out. For example, [C(parent 1), A(id 1, root)]
            // becomes [A, C].
            String idfield = "categoryid", parentid = "parentcategoryid";
            if (gQuickCatalog)
            {
                idfield = "quickgroupid";
                parentid = "parentquickgroupid";
            }
            List<TreeItem> li = new List<TreeItem>();
            List<TreeItem> sorted2 = new List<TreeItem>();
            int i = 0;
            foreach (Dictionary<string, object> l in source)
            {
                i++;
                TreeItem ti = new TreeItem();
                ti.id = Tools.DicValueString(l, idfield);
                ti.parentid = Tools.DicValueString(l, parentid);
                ti.rpos = i-1;
                ti.childrens = Tools.ToBoolean(Tools.DicValueString(l, "childrens"));
                li.Add(ti);
            }
            SortTree_a(ref li, ref sorted2, "0");
            foreach (TreeItem tri in sorted2)
                sorted.Add(source[tri.rpos]);
        }

        // Получить список каталогов (марок автомобилей)
        void CatalogList(Action<List<Dictionary<string, object>>> ok, Action<String> err)
        {
            // An empty ssd lists every catalog; rows are the brand entries used by the first
            // wizard popup.
            SendRequest("ListCatalogs:Locale=ru_RU|ssd=", (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> res = ParceResult(st, "ListCatalogs", false, false, out root);
                ok(res);
            }, err);
        }

        // Первый шаг мастера подбора автомобиля
        void Wizard2(string catid, Action<List<Dictionary<string, object>>> ok, Action<String> err)
        {
            // Options are parsed so each parameter row can offer its choices.
            SendRequest("GetWizard2:Locale=ru_RU|Catalog=" + catid + "|Localized=true", (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "GetWizard2", false, true, out root);
                ok(li);
            }, err);
        }

        // Следующий шаг мастера подбора (предыдущие и текущий шаги)
        void Wizard2Next(string catid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<String> err)
        {
            // The result is the previous steps (each with options) followed by the current step
            // node itself. A reply without the method node reports a processing error through err.
            SendRequest("GetWizardNextStep2:Locale=ru_RU|Catalog=" + catid + "|ssd=" + ssd, (st) =>
            {
                List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
                XElement node = MethodNode(st, "GetWizardNextStep2");
                if (node == null)
                {
                    err("Произошла ошибка при обработке ответа");
                    return;
                }
                XElement previousStep = XmlGetNode(node, "previousStep");
                if (previousStep != null)
                    li = ExtractList(previousStep, false, true);
                XElement currentStep = XmlGetNode(node, "currentStep");
                if (currentStep != null)
                {
                    Dictionary<string, object> d = ExtractDic(currentStep, false, true, false);
                    li.Add(d);
                }
                ok(li);
            }, err);
        }

        // Поиск автомобилей по параметрам мастера подбора
        void Wizard2Find(string catid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<String> err)
        {
            // Vehicles are parsed with attributes so VehicleShow can build cards from them.
            SendRequest("FindVehicleByWizard2:Locale=ru_RU|Catalog=" + catid + "|ssd=" + ssd + "|Localized=true", (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "FindVehicleByWizard2", true, false, out root);
                ok(li);
            }, err);
        }

        void ListCategories(string catid, string vehicleid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<String> err)
        {
            // CategoryId=-1 requests the whole category list in one reply; SortTree then orders
            // it.
            SendRequest("ListCategories:Locale=ru_RU|Catalog=" + catid + "|VehicleId=" + vehicleid + "|CategoryId=-1|ssd=" + ssd, (st) =>
             {
                 Dictionary<string, object> root;
                 List<Dictionary<string, object>> li = ParceResult(st, "ListCategories", false, false, out root);
                 ok(li);
             }, err);
        }

        void QuickListCategories(string catid, string vehicleid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<String> err)
        {
            SendRequest("ListQuickGroup:Locale=ru_RU|Catalog=" + catid + "|VehicleId=" + vehicleid + "|ssd=" + ssd, (st) =>
            {
                XElement node = MethodNode(st, "ListQuickGroups");
                List<Dictionary<string, object>> li = ExtractTree(node, "quickgroupid", "parentquickgroupid");
                ok(li);
            }, err);
        }

        void QuickListUnits(string catid, string vehicleid, string ssd, string quickgroupid, Action<List<Dictionary<string, object>>> ok, Action<String> err)
        {
            // The reply nests units one level below the method node's children. Each unit's child
            // elements become its "detail" list, and their children become nested "attributes".
            SendRequest("ListQuickDetail:Locale=ru_RU|Catalog=" + catid + "|VehicleId=" + vehicleid + "|QuickGroupId=" + quickgroupid + "|ssd=" + ssd + "|Localized=true", (st) =>
            {
                XElement node = MethodNode(st, "ListQuickDetail");
                List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
                if (node == null)
                {
                    ok(li);
                    return;
                }
                // Первый - preview
                foreach (XElement pre in node.Elements())
                    // Второй - unit
                    foreach (XElement child in pre.Elements())
                    {
                        Dictionary<string, object> dicchild = ExtractDic(child, false, false, false);
                        List<Dictionary<string, object>> li2 = new List<Dictionary<string, object>>();
                        foreach (XElement child2 in child.Elements())
                        {
                            Dictionary<string, object> d = ExtractDic(child2, true, false, true);
                            li2.Add(d);
                        }
                        dicchild["detail"] = li2;
                        li.Add(dicchild);
                    }
                ok(li);
            }, err);
        }

        void ListUnits(string catid, string vehicleid, string ssd, string categoryid, Action<List<Dictionary<string, object>>> ok, Action<String> err)
        {
            SendRequest("ListUnits:Locale=ru_RU|Catalog=" + catid + "|VehicleId=" + vehicleid + "|CategoryId=" + categoryid + "|ssd=" + ssd, (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "ListUnits", false, false, out root);
                ok(li);
            }, err);
        }

        void ListDetailByUnit(string catid, string unitid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<String> err)
        {
            // Parts are parsed with attribute lists for the diagram popup.
            SendRequest("ListDetailByUnit:Locale=ru_RU|Catalog=" + catid + "|UnitId=" + unitid + "|Localized=true|ssd=" + ssd, (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "ListDetailsByUnit", true, false, out root);
                ok(li);
            }, err);
        }

        void ListImageMapByUnit(string catid, string unitid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<String> err)
        {
            // Map rows carry code and the corner coordinates x1, y1, x2, y2 that ImageStart
            // matches to parts.
            SendRequest("ListImageMapByUnit:Catalog=" + catid + "|UnitId=" + unitid + "|ssd=" + ssd, (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "ListImageMapByUnit", false, false, out root);
                ok(li);
            }, err);
        }


        /// <summary>
        /// Used by CheckOEMForVin; it sends the VIN in its own field rather than the general
        /// IdentString that VehicleFind uses.
        /// </summary>
        void VinFind(string vin, Action<List<Dictionary<string, object>>> ok, Action<String> err)
        {
            SendRequest("FindVehicleByVIN:Locale=ru_RU|VIN=" + vin + "|Localized=true", (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "FindVehicleByVIN", true, false, out root);
                ok(li);
            }, err);
        }

        /// <summary>
        /// Asks whether an OEM part fits the vehicle in dat, whose "Catalog" and "ssd" are read,
        /// and reports a code: 0 for undetermined, 1 for FULLY, 2 for NONAPPLICABLE, 3 for PARTIAL.
        /// The parsed list is not used.
        /// </summary>
        public void FindApplicability(string oem, Dictionary<string,object> dat, Action<int> res, Action<String> err)
        {
            SendRequest("GetOEMPartApplicability:Locale=ru_RU|OEM=" + oem + "|Localized=true" + "|Catalog=" + Tools.DicValueString(dat, "Catalog") + "|ssd=" + Tools.DicValueString(dat, "ssd"), (st) =>
            {
                Dictionary<string, object> root;
                ParceResult(st, "GetOEMPartApplicability", true, false, out root);
                int res2 = 0;
                // A reply without the method node leaves root null, so the result stays 0.
                if (root != null)
                {
                    if (Tools.DicValueString(root, "applicability")=="FULLY")
                        res2 = 1;
                    if (Tools.DicValueString(root, "applicability") == "NONAPPLICABLE")
                        res2 = 2;
                    if (Tools.DicValueString(root, "applicability") == "PARTIAL")
                        res2 = 3;
                }
                res(res2);
            }, err);
        }

        /// <summary>
        /// Strips dots and dashes from the part number ("12.345-67" becomes "1234567"), identifies
        /// the vehicle by VIN, and shows one applicability message. The waiting indicator is turned
        /// off on every outcome.
        /// </summary>
        public void CheckOEMForVin(string oem, string vin)
        {
            oem = oem.Replace(".", "").Replace("-", "");
            Tools.Waiting((ContentPage)Tools.CurrentPage(), true);
            VinFind(vin, (ok) =>
            {
                // Applicability is only checked when the VIN yields exactly one vehicle; zero or
                // several show the identification warning.
                if (ok.Count != 1)
                {
                    Tools.Waiting((ContentPage)Tools.CurrentPage(), false);
                    Tools.MessageDialog(MessageDialogType.Warning, "Ошибка", "В оригинальном каталоге не удалось идентифицировать ваш автомобиль по VIN номеру", "OK", "", null);
                    return;
                }
                FindApplicability(oem, ok[0], (res) =>
                {
                    Tools.Waiting((ContentPage)Tools.CurrentPage(), false);
                    // One dialog per result code, with the non-confirming codes shown as warnings.
                    if (res==0)
                        Tools.MessageDialog(MessageDialogType.Warning, "Применимость", "Не удалось определить подходит ли данный артикул к указанному автомобилю", "OK", "", null);
                    if (res == 1)
                        Tools.MessageDialog(MessageDialogType.Info, "Применимость", "Данный артикул ПОДХОДИТ к указанному автомобилю", "OK", "", null);
                    if (res == 2)
                        Tools.MessageDialog(MessageDialogType.Warning, "Применимость", "Данный артикул НЕ ПОДХОДИТ к указанному автомобилю", "OK", "", null);
                    if (res == 3)
                        Tools.MessageDialog(MessageDialogType.Warning, "Применимость", "В автомобиле может присутствовать данный артикул, но наличие применимости НЕ ПОДТВЕРЖДЕНО", "OK", "", null);
                }, 
                
                (err) =>
                {
                    Tools.Waiting((ContentPage)Tools.CurrentPage(), false);
                    Tools.MessageDialog(MessageDialogType.Error, "Ошибка", App.Message(err), "OK", "", null);
                });
            }, 
            (err) =>
            {
                Tools.Waiting((ContentPage)Tools.CurrentPage(), false);
                Tools.MessageDialog(MessageDialogType.Error, "Ошибка", App.Message(err), "OK", "", null);
            });
        }
    }
}
