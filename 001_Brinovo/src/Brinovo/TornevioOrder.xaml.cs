/*
 * Shows the user's orders as a scrolling list fetched page by page, 20 rows at a time, first from
 * the active-orders endpoint and then from the history endpoint. On the first OnAppearing the page
 * loads client balances, then calls AppearAfterSpeep, which calls DownLoad. DownLoad posts the
 * request, and OnGetOrders appends the returned rows to ordersList. FillOrder redraws them grouped
 * by order, adding totals and a pay button through TryAddPay. The filter popup writes its fields
 * into gDic and builds gFilter for the next DownLoad. Scrolling to the last row loads the next
 * page, using the nextregim and nextpage values that OnGetOrders stores in gDic.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TornevioOrder : ContentPage
    {
        /// <summary>
        /// Mode value passed to the constructor and kept as it was given.
        /// </summary>
        int gflag;
        /// <summary>
        /// Shared state of the page. It holds the filter fields (filterOfficeId/Name,
        /// filterCarId/Name, filterActions/Name, filterOrder, filterDescr, filterDateFrom/To) and
        /// the paging fields (curpage, curregim, nextregim, nextpage, rowcount, lastresult).
        /// </summary>
        Dictionary<string, object> gDic;
        /// <summary>
        /// Flat list of order item rows in server order. Consecutive rows that share an OrderId
        /// make up one order in FillOrder.
        /// </summary>
        List<Dictionary<string, object>> ordersList;
        /// <summary>
        /// Per-office balance rows from the Balance request. TryAddPay matches them by OfficeId and
        /// reads DebtDifference; the list is empty when the server returned a message.
        /// </summary>
        List<Dictionary<string, object>> gBalance;
        /// <summary>
        /// Null until the office combo is first focused. After that it holds active and history
        /// offices merged by OfficeId and is reused on later focuses.
        /// </summary>
        List<Dictionary<string, object>> gOfficeList;
        /// <summary>
        /// Null until the status combo is first focused. Each row also carries a "checked" flag
        /// that StatusPopup toggles and the combo's clear button resets.
        /// </summary>
        List<Dictionary<string, object>> gStatusList;
        /// <summary>
        /// Filter sent as "Filters" with every DownLoad. It stays null until the Фильтровать button
        /// builds it.
        /// </summary>
        Dictionary<string, object> gFilter;
        /// <summary>
        /// gStart is true until the first OnAppearing, so the balance is loaded only once per page
        /// instance.
        /// </summary>
        bool gStart, gDownloadNext;
        /// <summary>
        /// Time of the last scroll-triggered load. Its default value is far in the past, so the
        /// first scroll passes the 3-second gap check.
        /// </summary>
        DateTime gLastSend;

        /// <summary>
        /// Opens a checklist built from gStatusList and calls fin after the Выбрать button stores
        /// the selection in gDic. The caller must have loaded gStatusList first.
        /// </summary>
        void StatusPopup(Action fin)
        {
            // Returns at once when the popup check for the name "status" is true. FilterPopup does
            // the same check with "filter".
            if (Common.Tools.TornevioPopupCheck(main, "status"))
                return;
            // An empty list gives a warning and no popup. fin is not called, so the combo keeps
            // its old text.
            if (gStatusList.Count == 0)
            {
                Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Статус", "Список статусов пуст.", "OK");
                return;
            }

            var tornevio = new Common.TornevioPopup("status", main, "Статус");

            // Instruction cell shown above the status rows.
            tornevio.MainScroll.ChildAdd(new Common.TornevioCell("empty", new Dictionary<string, object>() { { "caption", "Отметьте интересующие вас статусы и нажмите на кнопку 'Выбрать'" }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "rightmargin", 20 } }), 10);
            // One checkable cell per status, keyed by the status row serialized to JSON.
            foreach (var d in gStatusList)
            {
                // lec is declared before it is assigned so the tap handler can refer to its own
                // cell when redrawing.
                Common.TornevioCell lec = null;
                lec = new Common.TornevioCell(Common.Utils.JsonFromObject(d), new Dictionary<string, object>() { { "caption", Common.Tools.DicValueString(d, "ActionName") }, { "captionstyle", "Bold" }, { "checked", Common.Tools.DicValueBoolean(d, "checked") }, { "height", 40 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "rightmargin", 20 } }, false, (s1, o, s2) =>
                {
                    // Only the CHECK event toggles. The flag is written into the status dictionary
                    // itself, so the ticks survive closing and reopening the popup.
                    if (s1 == "CHECK")
                    {
                        d["checked"] = !Common.Tools.DicValueBoolean(d, "checked");
                        // Redraws the cell with the same settings and the new checked value.
                        lec.UpdateContent(new Dictionary<string, object>() { { "caption", Common.Tools.DicValueString(d, "ActionName") }, { "captionstyle", "Bold" }, { "checked", Common.Tools.DicValueBoolean(d, "checked") }, { "height", 40 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "rightmargin", 20 } });
                    }
                });
                tornevio.MainScroll.ChildAdd(lec, 10);
            }
            tornevio.MainScroll.ChildAddSpace();
            // On Выбрать, closes the popup and collects the checked statuses in list order.
            tornevio.MainScroll.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Blue, "Выбрать", Common.Tools.Width - 40, new EventHandler((o1, e1) =>
            {
                tornevio.Close();
                // s2 collects the display names joined by "; " and s3 the ids joined by ";".
                // Example: statuses A (id 3) and C (id 7) checked give s2 "A; C" and s3 "3;7". The
                // Фильтровать button later splits s3 into ["3","7"].
                String s2 = "", s3 = "";
                foreach (var dic in gStatusList)
                {
                    if (Common.Tools.DicValueBoolean(dic, "checked"))
                    {
                        // The separator is added only before the second and later entries, so
                        // there is no leading or trailing separator.
                        if (s2 != "")
                        {
                            s2 += "; ";
                            s3 += ";";
                        }
                        s2 += Common.Tools.DicValueString(dic, "ActionName");
                        s3 += Common.Tools.DicValueString(dic, "ActionId");
                    }
                }
                // With nothing checked both values are empty, and the filter then omits ActionIDs.
                gDic["filterActionsName"] = s2;
                gDic["filterActions"] = s3;
                // fin runs after gDic is updated, so the combo shows the new joined names.
                fin();
            })), 20);
            tornevio.MainScroll.ChildAddSpace();
            tornevio.Show();
        }

        /// <summary>
        /// Builds the filter form: three combos (office, car, status), two text fields and two date
        /// fields, each bound to a gDic key. Edits write to gDic at once, but gFilter is rebuilt
        /// only by the Фильтровать button. Closing the popup any other way keeps the typed values
        /// for the next opening without changing the current list.
        /// </summary>
        void FilterPopup()
        {
            if (Common.Tools.TornevioPopupCheck(main, "filter"))
                return;
            var tornevio = new Common.TornevioPopup("filter", main, "Фильтр");

            // Office combo. The Focused event opens the office list; the Button event clears the
            // choice.
            tornevio.MainScroll.ChildAdd(new Common.TornevioEdit(Common.TornevioEditType.ComboWithClose, "Офис", Common.Tools.DicValueString(gDic, "filterOfficeName"), Common.Tools.Width - 40, (i, s, e) =>
            {
                if (s == "Focused")
                {
                    // The timer runs once after 500 ms, because the callback returns false. It
                    // hides the keyboard before showing the list.
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        Common.PlatformApp.HideKeyboard();
                        // The first focus fetches active offices, then history offices, and
                        // appends a history office only when its OfficeId is not already present.
                        // Example: active [1,2] and history [2,5] give [1,2,5].
                        if (gOfficeList == null)
                        {
                            // The waiting indicator is turned off only in the second callback; on
                            // a failed request Error turns it off.
                            Common.Tools.Waiting(this, true);
                            var url = Common.Tools.urlroot2 + "/Order/Active/Filter/Office";
                            Common.Utils.GetUrlContent(url, (st1) =>
                              {
                                  gOfficeList = Common.Utils.DatasetFromString(st1);
                                  url = Common.Tools.urlroot2 + "/Order/History/Filter/Office";
                                  Common.Utils.GetUrlContent(url, (st2) =>
                                  {
                                      Common.Tools.Waiting(this, false);
                                      var l = Common.Utils.DatasetFromString(st2);
                                      foreach (var d in l)
                                      {
                                          bool fnd = false;
                                          foreach (var v in gOfficeList)
                                          {
                                              if (Common.Tools.DicValueString(v, "OfficeId") == Common.Tools.DicValueString(d, "OfficeId"))
                                              {
                                                  fnd = true;
                                                  break;
                                              }
                                          }
                                          if (fnd == false)
                                              gOfficeList.Add(d);
                                      }
                                      // When both sources are empty, a warning is shown instead of
                                      // the list.
                                      if (gOfficeList.Count == 0)
                                      {
                                          Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Офис", "Список офисов пуст.", "OK");
                                          return;
                                      }
                                      // Choosing an office stores its id and name in gDic and
                                      // shows the name in the combo.
                                      TornevioTools.TornevioPopupList(this, "Офис", gOfficeList, "OfficeId", "OfficeName", Common.Tools.DicValueString(gDic, "filterOfficeName"), (d3) =>
                                      {
                                          gDic["filterOfficeId"] = Common.Tools.DicValueString(d3, "Id");
                                          gDic["filterOfficeName"] = Common.Tools.DicValueString(d3, "OfficeName");
                                          e.SetValue(1, Common.Tools.DicValueString(d3, "OfficeName"));
                                      });
                                  }, Error, App.Maintoken);
                              }, Error, App.Maintoken);
                        }
                        else
                        {
                            // The cached list is reused without new requests.
                            if (gOfficeList.Count == 0)
                            {
                                Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Офис", "Список офисов пуст.", "OK");
                                return false;
                            }
                            TornevioTools.TornevioPopupList(this, "Офис", gOfficeList, "OfficeId", "OfficeName", Common.Tools.DicValueString(gDic, "filterOfficeId"), (d3) =>
                            {
                                gDic["filterOfficeId"] = Common.Tools.DicValueString(d3, "Id");
                                gDic["filterOfficeName"] = Common.Tools.DicValueString(d3, "OfficeName");
                                e.SetValue(1, Common.Tools.DicValueString(d3, "OfficeName"));
                            });
                        }
                        return false;
                    });
                }
                // The clear button empties both office keys and the combo text.
                if (s == "Button")
                {
                    gDic["filterOfficeId"] = "";
                    gDic["filterOfficeName"] = "";
                    e.SetValue(1, "");
                }
            }, true, "", "", "", "", ""), 20);
            // Car combo. Nothing is cached; every focus opens the car selection card, and the
            // chosen CarId and Title are stored.
            tornevio.MainScroll.ChildAdd(new Common.TornevioEdit(Common.TornevioEditType.ComboWithClose, "Транспорт", Common.Tools.DicValueString(gDic, "filterCarName"), Common.Tools.Width - 40, (i, s, e) =>
            {
                if (s == "Focused")
                {
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        Common.PlatformApp.HideKeyboard();
                        TornevioTools.SelectCarCard(this, (d) =>
                        {
                            gDic["filterCarId"] = Common.Tools.DicValueString(d, "CarId");
                            gDic["filterCarName"] = Common.Tools.DicValueString(d, "Title");
                            e.SetValue(1, Common.Tools.DicValueString(d, "Title"));
                        });
                        return false;
                    });
                }
                // Clears the car id, name and combo text.
                if (s == "Button")
                {
                    gDic["filterCarId"] = "";
                    gDic["filterCarName"] = "";
                    e.SetValue(1, "");
                }
            }), 20);
            // Status combo. It loads and merges statuses the same way as offices, keyed by
            // ActionId, and then opens StatusPopup.
            tornevio.MainScroll.ChildAdd(new Common.TornevioEdit(Common.TornevioEditType.ComboWithClose, "Статус", Common.Tools.DicValueString(gDic, "filterActionsName"), Common.Tools.Width - 40, (i, s, e) =>
            {
                if (s == "Focused")
                {
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        Common.PlatformApp.HideKeyboard();
                        if (gStatusList == null)
                        {
                            Common.Tools.Waiting(this, true);
                            var url = Common.Tools.urlroot2 + "/Order/Active/Filter/Action";
                            Common.Utils.GetUrlContent(url, (st1) =>
                              {
                                  gStatusList = Common.Utils.DatasetFromString(st1);
                                  url = Common.Tools.urlroot2 + "/Order/History/Filter/Action";
                                  Common.Utils.GetUrlContent(url, (st2) =>
                                  {
                                      Common.Tools.Waiting(this, false);
                                      var l = Common.Utils.DatasetFromString(st2);
                                      foreach (var d in l)
                                      {
                                          bool fnd = false;
                                          foreach (var v in gStatusList)
                                          {
                                              if (Common.Tools.DicValueString(v, "ActionId") == Common.Tools.DicValueString(d, "ActionId"))
                                              {
                                                  fnd = true;
                                                  break;
                                              }
                                          }
                                          if (fnd == false)
                                              gStatusList.Add(d);
                                      }
                                      // After Выбрать, the combo shows the joined status names
                                      // stored by StatusPopup.
                                      StatusPopup(() =>
                                      {
                                          e.SetValue(1, Common.Tools.DicValueString(gDic, "filterActionsName"));
                                      });
                                  }, Error, App.Maintoken);
                              }, Error, App.Maintoken);
                        }
                        else
                        {
                            StatusPopup(() =>
                            {
                                e.SetValue(1, Common.Tools.DicValueString(gDic, "filterActionsName"));
                            });
                        }
                        return false;
                    });
                }
                // Clearing also unchecks every loaded status, so the next StatusPopup starts with
                // no ticks.
                if (s == "Button")
                {
                    gDic["filterActionsName"] = "";
                    gDic["filterActions"] = "";
                    if (gStatusList != null)
                    {
                        foreach (var dic in gStatusList)
                        {
                            dic["checked"] = false;
                        }
                    }
                    e.SetValue(1, "");
                }
            }), 20);
            // Order number field. Each TextChanged copies the text into gDic.
            tornevio.MainScroll.ChildAdd(new Common.TornevioEdit(Common.TornevioEditType.EditWithClose, "", Common.Tools.DicValueString(gDic, "filterOrder"), Common.Tools.Width - 40, (i, s, e) =>
            {
                if (s == "TextChanged")
                    gDic["filterOrder"] = e.Edit1.Text;
                if (s == "Button")
                {
                    gDic["filterOrder"] = "";
                    e.SetValue(1, "");
                }
            }, true, "", "", "", "", "") { Edit1 = { Placeholder = "Номер заказа" } }, 20);
            // Free-text field for firm, part number or name, stored under filterDescr.
            tornevio.MainScroll.ChildAdd(new Common.TornevioEdit(Common.TornevioEditType.EditWithClose, "", Common.Tools.DicValueString(gDic, "filterDescr"), Common.Tools.Width - 40, (i, s, e) =>
            {
                if (s == "TextChanged")
                    gDic["filterDescr"] = e.Edit1.Text;
                if (s == "Button")
                {
                    gDic["filterDescr"] = "";
                    e.SetValue(1, "");
                }
            }, true, "", "", "", "", "") { Edit1 = { Placeholder = "Фирма\\Артикул\\Наименование" } }, 20);
            // Start date field with a date mask. The raw text is stored and converted by
            // ToDateTime only when the filter is applied.
            tornevio.MainScroll.ChildAdd(new Common.TornevioEdit(Common.TornevioEditType.EditWithClose, "Дата с", Common.Tools.DicValueString(gDic, "filterDateFrom"), Common.Tools.Width - 40, (i, s, e) =>
            {
                if (s == "TextChanged")
                    gDic["filterDateFrom"] = e.Edit1.Text;
                if (s == "Button")
                {
                    gDic["filterDateFrom"] = "";
                    e.SetValue(1, "");
                }
            }, true, "", "", "", "", "") { EditMask = Common.TornevioEditMask.Date, Edit1 = { Placeholder = "dd.mm.yyyy" } }, 20);
            // End date field, handled the same way as the start date.
            tornevio.MainScroll.ChildAdd(new Common.TornevioEdit(Common.TornevioEditType.EditWithClose, "Дата по", Common.Tools.DicValueString(gDic, "filterDateTo"), Common.Tools.Width - 40, (i, s, e) =>
            {
                if (s == "TextChanged")
                    gDic["filterDateTo"] = e.Edit1.Text;
                if (s == "Button")
                {
                    gDic["filterDateTo"] = "";
                    e.SetValue(1, "");
                }
            }, true, "", "", "", "", "") { EditMask = Common.TornevioEditMask.Date, Edit1 = { Placeholder = "dd.mm.yyyy" } }, 20);
            tornevio.MainScroll.ChildAddSpace();
            // Builds a new gFilter each time, adding only non-empty fields, so a cleared field
            // drops out of the request.
            tornevio.MainScroll.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Blue, "Фильтровать", Common.Tools.Width - 40, (o2, e2) =>
            {
                tornevio.Close();
                gFilter = new Dictionary<string, object>();
                if (Common.Tools.DicValueString(gDic, "filterCarId") != "")
                    gFilter["CarId"] = Common.Tools.DicValueString(gDic, "filterCarId");
                if (Common.Tools.DicValueString(gDic, "filterOrder") != "")
                    gFilter["OrderId"] = Common.Tools.DicValueString(gDic, "filterOrder");
                if (Common.Tools.DicValueString(gDic, "filterDescr") != "")
                    gFilter["Description"] = Common.Tools.DicValueString(gDic, "filterDescr");
                if (Common.Tools.DicValueString(gDic, "filterActions") != "")
                    gFilter["ActionIDs"] = Common.Tools.DicValueString(gDic, "filterActions").Split(';').ToList();
                if (Common.Tools.DicValueString(gDic, "filterOfficeId") != "")
                    gFilter["OfficeId"] = Common.Tools.DicValueString(gDic, "filterOfficeId");
                // Dates are always sent as a pair. Only a start date sends the end as now; only an
                // end date sends 1 January 1998 as the start; both are sent as entered.
                if (Common.Tools.DicValueString(gDic, "filterDateFrom") != "")
                {
                    gFilter["OrderStartDate"] = Common.Tools.ToDateTime(Common.Tools.DicValueString(gDic, "filterDateFrom"));
                    if (Common.Tools.DicValueString(gDic, "filterDateTo") == "")
                        gFilter["OrderEndDate"] = DateTime.Now;
                }
                if (Common.Tools.DicValueString(gDic, "filterDateTo") != "")
                {
                    if (Common.Tools.DicValueString(gDic, "filterDateFrom") == "")
                        gFilter["OrderStartDate"] = new DateTime(1998, 1, 1);
                    gFilter["OrderEndDate"] = Common.Tools.ToDateTime(Common.Tools.DicValueString(gDic, "filterDateTo"));
                }
                // Restarts from the first active page. DownLoad(1, 1) clears ordersList before the
                // request.
                DownLoad(1, 1);
            }), 20);
            tornevio.MainScroll.ChildAddSpace();
            tornevio.Show();
        }

        /// <summary>
        /// Copies the passed dictionary, so the filter and paging writes to gDic never reach the
        /// caller's object. A null argument gives an empty state.
        /// </summary>
        public TornevioOrder(int flag, Dictionary<string, object> dic)
        {
            // Set before anything else so the first OnAppearing fetches the balance.
            gStart = true;
            InitializeComponent();
            ordersList = new List<Dictionary<string, object>>();
            gflag = flag;
            if (dic != null)
                gDic = new Dictionary<string, object>(dic);
            else
                gDic = new Dictionary<string, object>();
            NavigationPage.SetHasNavigationBar(this, false);
            On<iOS>().SetModalPresentationStyle(UIModalPresentationStyle.FullScreen);
            scrlG.BackgroundColor = Color.FromHex(Common.Tools.ColorRenlevexBackground);

            // "Фильтры" cell in the right half of the header. A tap opens FilterPopup.
            var butFilter = new Common.TornevioCell("filterButton", new Dictionary<string, object>() { { "right", "Фильтры" }, { "rightcolor", Common.Tools.ColorRenlevexText }, { "rightstyle", "bold" }, { "nextimage", Common.Tools.ColorRenlevexScheme + "renlevex_detail.png" }, { "height", 30 }, { "rightmargin", Common.Tools.Width / 2 } }, true, (s1, o1, s2) => { FilterPopup(); });
            main.Children.Add(butFilter);
            BackgroundColor = Color.FromHex(Common.Tools.ColorRenlevexBackground);
            TornevioTools.BottomMenu(main, "order");
            TornevioTools.TornevioCaption(main, "ЗАКАЗЫ");
            // On every size change, places the filter cell in the top right half below TopGrid.
            // The list fills the space down to the bottom tab bar and bottom window inset.
            SizeChanged += (sender, e) =>
            {
                double top = Common.Tools.TopGrid;
                AbsoluteLayout.SetLayoutBounds(butFilter, new Rectangle(Common.Tools.Width / 2, top, Common.Tools.Width / 2, butFilter.HeightRequest)); ;
                // Adds a 5-unit gap between the filter cell and the list.
                top += butFilter.HeightRequest + 5;
                AbsoluteLayout.SetLayoutBounds(scrlG, new Rectangle(0, top, Common.Tools.Width, Common.Tools.Height - App.BottomTabBar - top - Common.Tools.BottomWindow));
            };
            // Infinite scroll. When the last visible row is the last row, the next page is
            // requested only if nextregim is above 0, the previous fill drew rows, and more than 3
            // seconds have passed since the last such request.
            scrlG.Scrolled += (o, e) =>
            {
                if (scrlG.LastVisibleRow + 1 >= scrlG.RowCount)
                {
                    if (Common.Tools.DicValueInt(gDic, "nextregim") > 0)
                    {
                        var ss = (DateTime.Now - gLastSend).TotalSeconds;
                        if (ss > 3 && Common.Tools.DicValueBoolean(gDic, "lastresult"))
                        {
                            gLastSend = DateTime.Now;
                            gDownloadNext = true;
                            Common.PlatformApp.OutputDebugString("downloadNext");
                            DownLoad(Common.Tools.DicValueInt(gDic, "nextregim"), Common.Tools.DicValueInt(gDic, "nextpage"));
                        }
                    }
                }
            };
        }
        /// <summary>
        /// Redraws ordersList from the 1-based index startfrom to the end, clearing the grid first
        /// when startfrom is 1. A change of OrderId closes the previous order (bonus line, total,
        /// optional pay button, separator) and starts a header for the next one. Returns true when
        /// at least one item row was drawn.
        /// </summary>
        bool FillOrder(int startfrom)
        {
            bool result = false;
            if (startfrom == 1)
                scrlG.ChildClear(false);
            // Per-order accumulators. officeid comes from the office lookup, sumorder is the sum
            // of parsed prices, payyn is set by flag 8, and bonussum is the sum of BonusValue.
            var oldorderid = "";
            var officeid = "";
            var sumorder = 0.0;
            var payyn = false;
            var bonussum = 0.0;
            // The index is 1-based, so the row is read at i - 1.
            for (int i = startfrom; i <= ordersList.Count; i++)
            {
                var d = ordersList[i - 1];
                var dt1 = Common.Tools.ToInt(Common.Tools.DicValueString(d, "OrderFlags"));
                if (oldorderid != Common.Tools.DicValueString(d, "OrderId"))
                {
                    // Closing lines are drawn only when an earlier order exists, not before the
                    // first header.
                    if (oldorderid != "")
                    {
                        // The bonus is shown as a negative amount. Example: sumorder 1500 and
                        // bonussum 200 give a bonus line of -200.00 and a total of 1300.00.
                        if (bonussum > 0)
                            scrlG.ChildAdd(new Common.TornevioCell("order1", new Dictionary<string, object>() { { "caption", "Оплата бонусами" }, { "captionstyle", "Bold" }, { "right", (-bonussum).ToString("# ### ##0.00") + " " + App.Cash }, { "rightcolor", Common.Tools.ColorRenlevexText }, { "rightstyle", "BigBold" }, { "height", 30 }, { "rightmargin", 20 }, { "leftmargin", 20 } }), 0);
                        scrlG.ChildAdd(new Common.TornevioCell("order1", new Dictionary<string, object>() { { "caption", "Сумма заказа" }, { "captionstyle", "Bold" }, { "right", (sumorder - bonussum).ToString("# ### ##0.00") + " " + App.Cash }, { "rightcolor", Common.Tools.ColorRenlevexBlue }, { "rightstyle", "BigBold" }, { "rightmargin", 20 }, { "leftmargin", 20 } }), 0);
                        // The pay button is offered for the order total after bonuses when any of
                        // its items had flag 8.
                        if (payyn)
                            TryAddPay(officeid, sumorder - bonussum);
                        // Resets the accumulators so the next order starts from zero.
                        payyn = false;
                        bonussum = 0;
                        scrlG.ChildAddSpace();
                        scrlG.ChildAddSeparator(0);
                        sumorder = 0.0;
                    }
                    scrlG.ChildAddSpace();
                    var dic = new Dictionary<string, object>();
                    // Header with the order number and date as HTML. On iOS it is replaced by a
                    // simpler markup with captiontexttype "mhtml".
                    dic.Add("caption", "<p><span style=\"font-family:Arial; color:#" + Common.Tools.ColorRenlevexText + "; font-size: " + Common.Tools.lFontSmall.ToString() + "\"><b>Заказ </b></span>" + "<span style=\"font-family:Arial; color:#" + Common.Tools.ColorRenlevexBlue + "\"><b>" + Common.Tools.DicValueString(d, "OrderId") + "</b></span>" + "<span style=\"font-family:Arial; color:#" + Common.Tools.ColorRenlevexText + "; font-size: " + Common.Tools.lFontSmall.ToString() + "\"> от " + Common.Tools.DicValueDateTime(d, "OrderDate").ToString("dd.MM.yyyy") + "</span></p>");
                    dic.Add("captiontexttype", "html");
                    dic.Add("height", 20);
                    dic.Add("backgroundcolor", Common.Tools.ColorRenlevexBackground);
                    dic.Add("border", 0);
                    dic.Add("leftmargin", 20);
                    dic.Add("rightmargin", 20);
                    if (Common.Tools.isIOS)
                    {
                        dic["caption"] = "<b>Заказ <color=" + Common.Tools.ColorRenlevexBlue + ">" + Common.Tools.DicValueString(d, "OrderId") + "</b></color> от " + Common.Tools.DicValueDateTime(d, "OrderDate").ToString("dd.MM.yyyy");
                        dic["captiontexttype"] = "mhtml";
                    }
                    scrlG.ChildAdd(new Common.TornevioCell("order1", dic), 0);
                    // The office line and officeid are set only when OfficeID resolves to a known
                    // office. Tapping the line opens the office card.
                    var dic1 = App.OfficeFromId(Common.Tools.DicValueString(d, "OfficeID"));
                    if (dic1 != null)
                    {
                        scrlG.ChildAdd(new Common.TornevioCell("order2", new Dictionary<string, object>() { { "caption", "Обработал " + Common.Tools.DicValueString(dic1, "OfficeName") }, { "height", 20 }, { "backgroundcolor", Common.Tools.ColorRenlevexBackground }, { "Image", Common.Tools.ColorRenlevexScheme + "renlevex_mappoint.png" }, { "imagesize", 20 }, { "border", 0 }, { "leftmargin", 20 }, { "rightmargin", 20 } }, false, (s1, o1, e1) =>
                        {
                            TornevioTools.OfficeCard(this, dic1, null, true, "Сделать офис основным");
                        }), 0);
                        officeid = Common.Tools.DicValueString(dic1, "Id");
                    }
                    oldorderid = Common.Tools.DicValueString(d, "OrderId");
                }
                // Bit value 8 of OrderFlags marks the order as payable.
                if ((dt1 & 8) != 0)
                    payyn = true;
                if (Common.Tools.DicValueString(d, "Price") != "")
                {
                    var s = Common.Tools.DicValueString(d, "Price");
                    var so = "";
                    for (int j = 1; j <= s.Length; j++)
                    {
                        if (Common.Utils.CharIsNumber(s[j - 1]) || ((s[j - 1] == '.' || s[j - 1] == ',') && j < s.Length && Common.Utils.CharIsNumber(s[j])))
                            so += s[j - 1].ToString();
                    }
                    sumorder += Common.Tools.ToDouble(so);
                }
                // Bonus is summed per item, whether or not a price was present.
                bonussum += Common.Tools.DicValueDouble(d, "BonusValue");
                // Tap handler shared by the item's cells. It rereads OrderFlags; any nonzero value
                // opens an action popup, and zero opens the product popup.
                var act = new Action<String, Object, String>((s1, o1, s2) =>
                {
                    var d1 = Common.Tools.ToInt(Common.Tools.DicValueString(d, "OrderFlags"));
                    if (d1 > 0)
                    {
                        var pop = new Common.TornevioPopup("ItemPopup", main, Common.Tools.DicValueString(d, "CatalogName") + " " + Common.Tools.DicValueString(d, "PartNumber"));
                        pop.MainScroll.ChildAddSpace(10);
                        // Bit value 1 enables a request to remove this item from the order.
                        if ((d1 & 1) != 0)
                        {
                            pop.MainScroll.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Gray, "Запрос на снятие", Common.Tools.Width - 40, (o3, e3) =>
                            {
                                Common.Tools.MessageDialog(Common.MessageDialogType.Question, "Отмена позиции в заказе", "Вы действительно хотите отправить запрос на снятие этой позиции?", "Нет", "Да", (b) =>
                                {
                                    if (b)
                                    {
                                        // PUT body {ItemId: RowID, Cancel: true}. After the reply,
                                        // any server message is shown, ordersList is cleared and
                                        // the list reloads through AppearAfterSpeep.
                                        var dic4 = new Dictionary<string, object>();
                                        dic4["ItemId"] = Common.Tools.DicValueString(d, "RowID");
                                        dic4["Cancel"] = true;
                                        pop.Close();
                                        var json = Common.Utils.JsonFromObject(dic4);
                                        var url = Common.Tools.urlroot2 + "Order";
                                        Common.Tools.Waiting(this, true);
                                        Common.Utils.PutUrlContent(url, (st3) =>
                                        {
                                            Common.Tools.Waiting(this, false);
                                            var s = App.Message(st3);
                                            if (s != "")
                                                Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Отмена позиции в заказе", s, "OK");
                                            ordersList.Clear();
                                            AppearAfterSpeep();
                                        }, Error, json, App.Maintoken);
                                    }
                                });
                            }), 20);
                        }
                        pop.MainScroll.ChildAddSpace(10);
                        // Bit value 2 enables confirming changes to the order.
                        if ((d1 & 2) != 0)
                        {
                            pop.MainScroll.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Gray, "Подтверждение", Common.Tools.Width - 40, (o3, e3) =>
                            {
                                Common.Tools.MessageDialog(Common.MessageDialogType.Question, "Изменения в заказе", "Вы действительно подтверждаете изменения в заказе?", "Нет", "Да", (b) =>
                                {
                                    if (b)
                                    {
                                        // PUT body {ItemId: RowID, DelayOrderConfirm: true}. The
                                        // reload runs once after a 1-second timer; DownLoad(1, 1)
                                        // inside it clears the list.
                                        var dic4 = new Dictionary<string, object>();
                                        dic4["ItemId"] = Common.Tools.DicValueString(d, "RowID");
                                        dic4["DelayOrderConfirm"] = true;
                                        pop.Close();
                                        var json = Common.Utils.JsonFromObject(dic4);
                                        var url = Common.Tools.urlroot2 + "Order";
                                        Common.Tools.Waiting(this, true);
                                        Common.Utils.PutUrlContent(url, (st3) =>
                                        {
                                            Common.Tools.Waiting(this, false);
                                            var s = App.Message(st3);
                                            if (s != "")
                                                Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Изменения в заказе", s, "OK");
                                            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                                            {
                                                AppearAfterSpeep();
                                                return false;
                                            });
                                        }, Error, json, App.Maintoken);
                                    }
                                });
                            }), 20);
                            pop.MainScroll.ChildAddSpace(10);
                        }
                        // Always present: closes the popup and opens the price page for this item.
                        pop.MainScroll.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Blue, "Перейти к товару", Common.Tools.Width - 40, (o3, e3) =>
                        {
                            pop.Close();
                            Navigation.PushAsync(new TornevioPrice(1, d));
                        }), 20);
                        pop.MainScroll.ChildAddSpace();
                        pop.Show();
                    }
                    else
                        TornevioTools.ProductPopup(this, d, true, false, false);
                });
                // Each item is drawn inside a frame with a status strip (Action text in its
                // Color), a name cell, an optional delivery date cell and a price-and-count cell.
                scrlG.FrameStart();
                scrlG.FrameStatus(Common.Tools.DicValueString(d, "Action"), Common.Tools.DicValueString(d, "Color"));
                scrlG.ChildAdd(new Common.TornevioCell(Common.Utils.JsonFromObject(d), new Dictionary<string, object>() { { "caption", Common.Tools.DicValueString(d, "CatalogName") + " " + Common.Tools.DicValueString(d, "PartNumber") }, { "captionstyle", "Bold" }, { "detail", Common.Tools.DicValueString(d, "Description") }, { "rightmargin", 40 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "detail2", Common.Tools.DicValueString(d, "ActionComments") }, { "detail2color", Common.Tools.ColorRenlevexBlue } }, false, act), 0);
                // The delivery line appears only when ExpectedDelivery is non-empty. iOS gets the
                // "mhtml" variant.
                if (Common.Tools.DicValueString(d, "ExpectedDelivery") != "")
                {
                    var dic = new Dictionary<string, object>();
                    dic.Add("caption", "<p><span style=\"font-family:Arial; color:#" + Common.Tools.ColorRenlevexText + "; font-size: " + Common.Tools.lFontSmall.ToString() + "\">Ориентировочная дата поставки </span><span style=\"font-family:Arial; color:#" + Common.Tools.ColorRenlevexBlue + "\">" + Common.Tools.DicValueString(d, "ExpectedDelivery") + "</span></p>");
                    dic.Add("captiontexttype", "html");
                    dic.Add("height", 30);
                    dic.Add("rightmargin", 40);
                    dic.Add("backgroundcolor", Common.Tools.ColorRenlevexFrame);
                    if (Common.Tools.isIOS)
                    {
                        dic["caption"] = "Ориентировочная дата поставки <color=" + Common.Tools.ColorRenlevexBlue + ">" + Common.Tools.DicValueString(d, "ExpectedDelivery") + "</color>";
                        dic["captiontexttype"] = "mhtml";
                    }
                    scrlG.ChildAdd(new Common.TornevioCell("orderdate", dic, false, act), 0);
                }
                scrlG.ChildAdd(new Common.TornevioCell(Common.Utils.JsonFromObject(d), new Dictionary<string, object>() { { "caption", Common.Tools.DicValueString(d, "Price") }, { "captionstyle", "BigBold" }, { "right", Common.Tools.DicValueString(d, "Count") + " шт." }, { "rightcolor", Common.Tools.ColorRenlevexText }, { "height", 35 }, { "rightmargin", 40 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame } }, false, act), 0);
                scrlG.FrameEnd();
                // Marks that at least one item row was drawn.
                result = true;
            }
            // The last order has no following OrderId change, so its closing lines are added here.
            // Its total and pay button appear only when sumorder is above 0.
            if (bonussum > 0)
                scrlG.ChildAdd(new Common.TornevioCell("order1", new Dictionary<string, object>() { { "caption", "Оплата бонусами" }, { "captionstyle", "Bold" }, { "right", (-bonussum).ToString("# ### ##0.00") + " " + App.Cash }, { "rightcolor", Common.Tools.ColorRenlevexText }, { "rightstyle", "BigBold" }, { "height", 30 }, { "rightmargin", 20 }, { "leftmargin", 20 } }), 0);
            if (sumorder > 0)
            {
                scrlG.ChildAdd(new Common.TornevioCell("order1", new Dictionary<string, object>() { { "caption", "Сумма заказа" }, { "captionstyle", "Bold" }, { "right", (sumorder - bonussum).ToString("# ### ##0.00") + " " + App.Cash }, { "rightcolor", Common.Tools.ColorRenlevexBlue }, { "rightstyle", "BigBold" }, { "rightmargin", 20 }, { "leftmargin", 20 } }), 0);
                if (payyn)
                    TryAddPay(officeid, sumorder - bonussum);
                scrlG.ChildAddSpace();
            }
            // Finishes the grid after all rows are added.
            scrlG.ChildFinish();
            return result;
        }
        /// <summary>
        /// Looks for the first balance row whose OfficeId matches and stops after it. A pay button
        /// is added only when that row's DebtDifference is above 0.
        /// </summary>
        void TryAddPay(String OfficeId, Double sum)
        {
            // With an empty balance list, for example after a balance message, no pay button is
            // drawn.
            if (gBalance.Count == 0) return;
            foreach (var d in gBalance)
            {
                if (Common.Tools.DicValueString(d, "OfficeId") != OfficeId)
                    continue;
                if (Common.Tools.DicValueDouble(d, "DebtDifference") > 0)
                {
                    scrlG.ChildAddSpace(10);

                    // Reads the time of the last payment for this office, defaulting to 1 January
                    // 2000. Within 180 seconds of it, a disabled button and a wait note are shown
                    // instead.
                    var dat = (DateTime)App.GetKey("LastPaymentDate" + OfficeId, new DateTime(2000, 1, 1));
                    var dat1 = (DateTime.Now - dat).TotalSeconds;
                    if (dat1 < 180)
                    {
                        scrlG.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Disabled, "Оплатить заказ", Common.Tools.Width - 20, (o, e) =>
                        {
                        }), 10);
                        var s = "несколько секунд";
                        // Chooses the wait text from the elapsed seconds: up to 60 gives "пару
                        // минут", 61–120 gives "минуту", above 120 gives "несколько секунд".
                        // Example: 90 s gives "минуту".
                        if (dat1 > 60 && dat1 <= 120)
                            s = "минуту";
                        if (dat1 <= 60)
                            s = "пару минут";
                        scrlG.ChildAdd(new Common.TornevioCell("tp", new Dictionary<string, object>() { { "caption", "Идет обработка предыдущей попытки платежа. Повтор оплаты возможен через " + s + ". " }, { "rightmargin", 20 } }), 10);
                    }
                    else
                        scrlG.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Blue, "Оплатить заказ", Common.Tools.Width - 20, (o, e) =>
                        {
                            // Opens the payment card with the office, balances and order sum. On
                            // completion it stamps LastPaymentDate for the office, clears the
                            // list, sets gNeedReview and reloads.
                            TornevioTools.PayCard(this, OfficeId, gBalance, sum, () =>
                            {
                                App.SetKey("LastPaymentDate" + OfficeId, DateTime.Now);
                                ordersList.Clear();
                                App.gNeedReview = true;
                                AppearAfterSpeep();
                            });
                        }), 10);
                }
                break;
            }
        }
        /// <summary>
        /// Sets the status bar style on every appearance. Only the first appearance loads the
        /// balance, and the orders are loaded after gBalance is set so TryAddPay can read it.
        /// </summary>
        protected override void OnAppearing()
        {
            Common.PlatformApp.StatusBarStyle(Common.Tools.ColorThemeDark);
            if (gStart)
            {
                gStart = false;
                Common.Tools.Waiting(this, true);
                Common.Utils.GetUrlContent(Common.Tools.urlroot2 + "Balance", (st) =>
                {
                    var d = Common.Utils.DictFromString(st);
                    // A server message leaves gBalance empty but still loads the orders.
                    if (Common.Tools.DicValueString(d, "Message") != "")
                    {
                        Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Баланс клиента", Common.Tools.DicValueString(d, "Message"), "OK");
                        gBalance = new List<Dictionary<string, object>>();
                        AppearAfterSpeep();
                        return;
                    }
                    gBalance = Common.Utils.DatasetFromString(Common.Tools.DicValueString(d, "Items"));
                    AppearAfterSpeep();
                }, Error, App.Maintoken);
            }
        }

        /// <summary>
        /// Reloads from the first active page. When gNeedReview is set, it shows a thank-you dialog
        /// once and clears the flag.
        /// </summary>
        public void AppearAfterSpeep()
        {
            DownLoad(1, 1);
            if (App.gNeedReview)
            {
                App.gNeedReview = false;
                // The FirstOrder property is absent until the first thank-you. Its absence picks
                // the first-order wording, and it is then saved.
                var firstOrder = !Application.Current.Properties.ContainsKey("FirstOrder");
                if (firstOrder)
                {
                    Application.Current.Properties["FirstOrder"] = "YES";
                    Application.Current.SavePropertiesAsync();
                }
                // On iOS the dialog is shown every time, and the review controller opens from its
                // callback.
                if (Common.Tools.isIOS)
                {
                    var s = "Уважаемый пользователь, команда Partsmart.example благодарит Вас за заказ. Мы рады что Вы с нами!";
                    if (firstOrder)
                        s = "Уважаемый пользователь, команда Partsmart.example благодарит Вас за заказ. Спасибо что выбрали наш интернет-магазин!";
                    Common.Tools.MessageDialog(Common.MessageDialogType.Info, "Оформление заказа", s, "ОК", "", (b) =>
                    {
                        Common.PlatformApp.ReviewController();
                    });
                }
                // On Android the prompt is skipped once a "Market-" key for this app version, with
                // dots replaced by dashes, has been stored.
                if (Common.Tools.isAndroid)
                {
                    var ver = Common.PlatformApp.GetVersion().Replace('.', '-');
                    if (!Application.Current.Properties.ContainsKey("Market-" + ver))
                    {
                        var s = "Уважаемый пользователь, команда Partsmart.example благодарит Вас за заказ. Мы рады что Вы с нами! Мы будем очень признательны, если Вы поставите нашему приложению хорошую оценку.";
                        if (firstOrder)
                            s = "Уважаемый пользователь, команда Partsmart.example благодарит Вас за заказ. Мы будем очень признательны, если Вы поставите нашему приложению хорошую оценку.";
                        Common.Tools.MessageDialog(Common.MessageDialogType.Info, "Оформление заказа", s, "Поставить оценку", "Не сейчас", (b) =>
                        {
                            // Only a false result from the dialog stores the key and opens the
                            // review controller. A true result saves nothing, so the prompt can
                            // return after a later order.
                            if (!b)
                            {
                                Application.Current.Properties["Market-" + ver] = "YES";
                                Application.Current.SavePropertiesAsync();
                                Common.PlatformApp.ReviewController();
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Regim 1 posts to the active orders and regim 2 to the history, both with a page size of
        /// 20. curpage and curregim are stored for OnGetOrders to read.
        /// </summary>
        void DownLoad(int regim, int page)
        {
            Common.PlatformApp.OutputDebugString("OutputDebugString rtegim=" + regim + " page=" + page);
            var url = Common.Tools.urlroot2 + "Order/" + page.ToString() + "/" + (20).ToString();
            if (regim == 2)
                url = Common.Tools.urlroot2 + "Order/History/" + page.ToString() + "/" + (20).ToString();
            gDic["curpage"] = page;
            gDic["curregim"] = regim;
            var dic = new Dictionary<string, object>();
            dic["pageNumber"] = page;
            dic["pageSize"] = 20;
            // The current gFilter goes with every page, including the history pages.
            if (gFilter != null)
                dic["Filters"] = gFilter;
            // Only the first active page clears the list. Later pages and all history pages append
            // to it.
            if (regim == 1 && page == 1)
                ordersList.Clear();
            Common.Tools.Waiting(this, true);
            Common.Utils.PostUrlContent(url, OnGetOrders, Error, Common.Utils.JsonFromObject(dic), App.Maintoken);
        }

        /// <summary>
        /// Shared failure handler for every request. It hides the waiting indicator and shows an
        /// error only when CheckAuthorize returns false.
        /// </summary>
        async void Error(String message)
        {
            Common.Tools.Waiting(this, false);
            if (await App.CheckAuthorize(main, this))
                return;
            Common.Tools.MessageDialog(Common.MessageDialogType.Error, "Ошибка", App.Message(message), "OK");
        }
        /// <summary>
        /// Replaces the grid with a note that the list is empty and the filters may need changing.
        /// </summary>
        void EmptyOrders()
        {
            scrlG.ChildClear();
            scrlG.ChildAdd(new Common.TornevioCell("", new Dictionary<string, object>() { { "caption", "Список заказов пуст. Возможно стоит перенастроить фильтры." }, { "captionalign", "center" }, { "backgroundcolor", Common.Tools.ColorRenlevexBackground } }), 0);
        }
        /// <summary>
        /// Handles one page of results and chooses what loads next. nextregim 0 stops scroll
        /// loading.
        /// </summary>
        void OnGetOrders(String st)
        {
            Common.Tools.Waiting(this, false);
            // An empty reply on the first active page shows the empty view; any other empty reply
            // stops paging.
            if (st == null || st == "")
            {
                if (Common.Tools.DicValueInt(gDic, "curpage") == 1 && Common.Tools.DicValueInt(gDic, "curregim") == 1)
                    EmptyOrders();
                else
                    gDic["nextregim"] = 0;
                return;
            }
            var dic = Common.Utils.DictFromString(st, "OrderDate");
            // A server message shows an error and the empty view.
            if (Common.Tools.DicValueString(dic, "message") != "")
            {
                Error(Common.Tools.DicValueString(dic, "message"));
                EmptyOrders();
                return;
            }
            var ll = Common.Utils.DatasetFromString(Common.Tools.DicValueString(dic, "Items"));
            // No items on an active page switches to the first history page. In the history, the
            // empty view is shown only if nothing was collected.
            if (ll.Count == 0)
            {
                if (Common.Tools.DicValueString(gDic, "curregim") == "1")
                    DownLoad(2, 1);
                else if (ordersList.Count == 0)
                    EmptyOrders();
                return;
            }
            // Each row is copied, and only rows with an OrderDate are kept.
            foreach (var d in ll)
            {
                var d1 = new Dictionary<string, object>(d);
                if (Common.Tools.DicValueString(d, "OrderDate") != "")
                    ordersList.Add(d1);
            }
            // Fewer than 10 rows after an active page: draws what there is and fetches the first
            // history page at once, so a short active list is followed by the history.
            if (ordersList.Count < 10 && Common.Tools.DicValueString(gDic, "curregim") == "1")
            {
                gDic["lastresult"] = FillOrder(1);
                DownLoad(2, 1);
                return;
            }
            gDic["lastresult"] = FillOrder(1);
            // The total row count comes from each first page, active or history.
            if (Common.Tools.ToInt(Common.Tools.DicValueString(gDic, "curpage")) == 1)
                gDic["rowcount"] = Common.Tools.ToInt(Common.Tools.DicValueString(dic, "RowsCount"));
            // More rows remain when rowcount exceeds curpage times 20. Example: rowcount 45 gives
            // pages 2 and 3; on page 3, 45 is not above 60, so the history page 1 is next.
            if (Common.Tools.ToInt(Common.Tools.DicValueString(gDic, "rowcount")) > ((int)gDic["curpage"]) * 20)
            {
                gDic["nextregim"] = gDic["curregim"];
                gDic["nextpage"] = ((int)gDic["curpage"]) + 1;
            }
            else
            {
                // Once the active pages run out, paging moves to the first history page. When the
                // history runs out, paging stops.
                if (((int)gDic["curregim"]) == 1)
                {
                    gDic["nextregim"] = 2;
                    gDic["nextpage"] = 1;
                }
                else
                {
                    gDic["nextregim"] = 0;
                }
            }
            gDownloadNext = false;
        }

        /// <summary>
        /// Opens the filter popup, the same as the filter cell's tap handler.
        /// </summary>
        private void OnFilterButton(String s1, Object o1, String s2)
        {
            FilterPopup();
        }
        /// <summary>
        /// Same next-page logic as the scroll handler set in the constructor: the last row must be
        /// visible, nextregim above 0, the last fill non-empty, and more than 3 seconds since the
        /// last request.
        /// </summary>
        private void OnScrolled(Object o, ScrolledEventArgs e)
        {
            if (scrlG.LastVisibleRow + 1 >= scrlG.RowCount)
            {
                if (Common.Tools.DicValueInt(gDic, "nextregim") > 0)
                {
                    var ss = (DateTime.Now - gLastSend).TotalSeconds;
                    if (ss > 3 && Common.Tools.DicValueBoolean(gDic, "lastresult"))
                    {
                        gLastSend = DateTime.Now;
                        gDownloadNext = true;
                        Common.PlatformApp.OutputDebugString("downloadNext");
                        DownLoad(Common.Tools.DicValueInt(gDic, "nextregim"), Common.Tools.DicValueInt(gDic, "nextpage"));
                    }
                }
            }
        }
    }
}
