/*
 * A statistics page for the current car with six categories, picked from a top menu: summary, fuel
 * costs, fuel prices, monthly mileage, repair costs and car washes. Each menu pick or car change
 * sets gflag and calls ReloadData, which builds the category URL and fetches the response text.
 * UpdatePage then clears the scroll area, rebuilds the period cell and passes the text to the
 * matching UpdateFlagN renderer. The period stays in gDic across reloads. The summary response
 * fills that period, and the period popup changes it and reloads with a date range.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Xamarin.Forms.Xaml;
using Common;
using Tools = Common.Tools;
using Utils = Common.Utils;
using Microsoft.Maui.Graphics;

namespace Brinovo;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class TornevioSpendStatistic : ContentPage
{
	/// <summary>
	/// Holds the DateTime values "dFrom" and "dTo" for the shown period; the summary load sets
	/// them, and the period popup's editors change them.
	/// </summary>
	Dictionary<string, object> gDic ;
	/// <summary>
	/// Current category, 1 to 6, in the same order as the top menu items; both ReloadData and
	/// UpdatePage branch on it, so they must agree for each value.
	/// </summary>
	int gflag = 1;
	TornevioCarMenu gTornevioCarMenu;
	Common.TornevioMenu topMenu;
	/// <summary>
	/// The period cell now on the page, kept so UpdatePage can remove it before adding a new one;
	/// null when none is shown.
	/// </summary>
	TornevioCell gDateCell;
	public TornevioSpendStatistic()
	{
		InitializeComponent();
        gDic = new Dictionary<string, object>();
        // Asks iOS to present this page full screen when it is shown modally, and hides the
        // navigation bar, since the caption drawn below has its own back button.
        Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<Microsoft.Maui.Controls.PlatformConfiguration.iOS>(), Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);
        NavigationPage.SetHasNavigationBar(this, false);

		scrlG.BackgroundColor = Color.FromArgb(Common.Tools.ColorRenlevexBackground);
		this.BackgroundColor = Color.FromArgb(Common.Tools.ColorRenlevexBackground);
        TornevioTools.BottomMenu(main, null, null);
        // The caption callback gets a side name; only "left", the back image, is handled, and it
        // pops this page.
        TornevioTools.TornevioCaption(main, "СТАТИСТИКА", Common.Tools.ColorRenlevexScheme+ "renlevex_popup_back.png", null, (cap) =>
        {
            if (cap == "left")
            {
                Navigation.PopAsync();
            }
        });

        // Whenever the page is resized, the scroll area gets the height left after the top grid,
        // the 150 units for the menus and the period cell, the bottom tab bar and the bottom
        // window inset.
        this.SizeChanged += (sender, e) =>
        {
            Common.Utils.SetLayoutBounds(scrlG, new Rect(0, Common.Tools.TopGrid + 150, this.Width, (this.Height - App.BottomTabBar - Common.Tools.TopGrid - 150)- Common.Tools.BottomWindow));

        };


        // The menu callback maps the picked caption to gflag. A caption that matches none of the
        // six leaves gflag as it was. The reload that follows passes no dates, so the server gets
        // no startDate or endDate.
        topMenu = new Common.TornevioMenu(null, (d) =>
        {
            string cap = Common.Utils.DicValueString(d, "caption");
            if (cap == "Сводная статистика")
            {
                gflag = 1;
            }
            if (cap == "Расходы на топливо")
            {
                gflag = 2;
            }
            if (cap == "Цены на топливо")
            {
                gflag = 3;
            }
            if (cap == "Ежемесячный пробег")
            {
                gflag = 4;
            }
            if (cap == "Расходы на ремонт")
            {
                gflag = 5;
            }
            if (cap == "Автомойки")
            {
                gflag = 6;
            }
            ReloadData((st) =>
            {
                UpdatePage(st);
            });

        });
        // The first item is given the "MenuActive" type, which matches gflag = 1 set before the
        // first load.
        topMenu.AddItem(new Dictionary<string, object>() { { "type", "MenuActive" }, { "caption", "Сводная статистика" } });
        topMenu.AddItem(new Dictionary<string, object>() { { "caption", "Расходы на топливо" } });
        topMenu.AddItem(new Dictionary<string, object>() { { "caption", "Цены на топливо" } });
        topMenu.AddItem(new Dictionary<string, object>() { { "caption", "Ежемесячный пробег" } });
        topMenu.AddItem(new Dictionary<string, object>() { { "caption", "Расходы на ремонт" } });
        topMenu.AddItem(new Dictionary<string, object>() { { "caption", "Автомойки" } });

        main.Children.Add(topMenu);


        // A change in the car menu reloads the current category. ReloadData reads App.Car's CarId
        // at call time, so the request goes to whichever car is stored there by then.
        gTornevioCarMenu = new TornevioCarMenu(this, (d) =>
        {
            ReloadData((st) =>
            {
                UpdatePage(st);
            });
        });

        main.Children.Add(gTornevioCarMenu);

        // The top menu sits just under the top grid, and the car menu sits directly under the top
        // menu, so the car menu's Y offset depends on the top menu's height.
        AbsoluteLayout.SetLayoutBounds(topMenu, new Rect(0, Common.Tools.TopGrid, Common.Tools.Width, topMenu.HeightRequest));
        AbsoluteLayout.SetLayoutBounds(gTornevioCarMenu, new Rect(0, Common.Tools.TopGrid+topMenu.HeightRequest, Common.Tools.Width, gTornevioCarMenu.HeightRequest));
        // Init runs only after the car menu is placed. The first load starts after it, with the
        // summary category.
        gTornevioCarMenu.Init();


        gflag = 1;
        ReloadData((st) =>
        {
            UpdatePage(st);
        });

    }


    /// <summary>
    /// A shared failure handler for all requests. It acts on whatever page is current, not on this
    /// instance. It first hides the waiting indicator. If CheckAuthorize returns true, no error
    /// dialog is shown; otherwise the message goes through App.Message.
    /// </summary>
    static async void Error(string e)
    {
        var page = (ContentPage)Common.Tools.CurrentPage();
        Common.Tools.Waiting(page, false);
        if (await App.CheckAuthorize((AbsoluteLayout)page.Content, page, null, false)) { return; }
        Common.Tools.MessageDialog(Common.MessageDialogType.Error, "Ошибка", App.Message(e), "OK");
    }

    /// <summary>
    /// Builds the statistics URL from App.urlroot2, the car's CarId and a path segment picked by
    /// gflag. It fetches the text with App.Maintoken and passes the raw response string to fin. On
    /// failure, Error gets the message instead and fin is not called.
    /// </summary>
    void ReloadData(Action<string> fin, string fromdate="", string todate="")
    {
        string url = "";
        if (gflag == 1)
        {
            url = App.urlroot2 + "Blog/Statistics/" + Utils.DicValueString(App.Car, "CarId") + "/Summary";
        }
        if (gflag == 2)
        {
            url= App.urlroot2 + "Blog/Statistics/" + Utils.DicValueString(App.Car, "CarId") + "/FuelExpences";
        }
        if (gflag == 3)
        {
            url = App.urlroot2 + "Blog/Statistics/" + Utils.DicValueString(App.Car, "CarId") + "/FuelPrice";
        }
        if (gflag == 4)
        {
            url = App.urlroot2 + "Blog/Statistics/" + Utils.DicValueString(App.Car, "CarId") + "/Mileage";
        }
        if (gflag == 5)
        {
            url = App.urlroot2 + "Blog/Statistics/" + Utils.DicValueString(App.Car, "CarId") + "/Repair";
        }
        if (gflag == 6)
        {
            url = App.urlroot2 + "Blog/Statistics/" + Utils.DicValueString(App.Car, "CarId") + "/Wash";
        }
        // A date range is added only when fromdate is non-empty, and todate is appended without a
        // check. The period popup passes both in yyyy-MM-dd form.
        if (fromdate != "")
        {
            url = url + "?startDate="+fromdate +"&endDate="+todate;
        }
            Utils.GetUrlContent(url, (st) =>
        {
            fin(st);
        }, Error, App.Maintoken);
    }

    /// <summary>
    /// Rebuilds the whole view from one response. It clears the scroll area, drops the old period
    /// cell and reads the period from summary data. It adds a new period cell, except for mileage,
    /// then hands off to the renderer for gflag.
    /// </summary>
    void UpdatePage(string st)
    {
        scrlG.ChildClear(true);
        if (gDateCell != null)
        {
            main.Children.Remove(gDateCell);
            gDateCell = null;
        }
        List<Dictionary<string, object>> ds = new List<Dictionary<string, object>>();
        // Only the summary response carries the period. Rows with ucstatid 3 and 4 give the start
        // and end dates, and each later match of the same id overwrites the earlier one. Other
        // categories keep the last period stored in gDic.
        if (gflag==1)
        {
            ds = Utils.DatasetFromString(Utils.DicValueString(Utils.DictFromString(st), "Items"));
            foreach (Dictionary<string, object> d in ds)
            {
                if (Utils.DicValueInt(d, "ucstatid") == 3)
                {
                    gDic["dFrom"] = Convert.ToDateTime(Utils.DicValueString(d, "value"));
                }
                if (Utils.DicValueInt(d, "ucstatid") == 4)
                {
                    gDic["dTo"] = Convert.ToDateTime(Utils.DicValueString(d, "value"));
                }
            }
        }


        // Mileage (gflag 4) gets no period cell, so its previous cell removed above is not
        // replaced.
        if (gflag != 4)
        { 
            // The cell shows the period as dd.MM.yyyy values. Tapping it opens a popup to edit
            // both dates.
            TornevioCell c = new TornevioCell("", new Dictionary<string, object>() { { "caption", "c " + Utils.DicValueDate(gDic, "dFrom").ToString("dd.MM.yyyy") + " по " + Utils.DicValueDate(gDic, "dTo").ToString("dd.MM.yyyy") }, { "captionstyle", "bold" }, { "nextimage", Common.Tools.ColorRenlevexScheme + "renlevex_detail.png" } }, true, (s1, o1, s2) =>
            {
                // If a popup with key "seldate" is already reported by the check, the tap is
                // ignored, so a second copy is not stacked on top.
                if (Common.Tools.TornevioPopupCheck(main, "seldate"))
                {
                    return;
                }
                TornevioPopup pop = new TornevioPopup("seldate", main, "Период", Tools.ColorRenlevexFrame, true, true, false);
                // Each date editor writes into gDic only when its text passes IsValidDate. Invalid
                // input leaves the earlier date, which the Set button then sends.
                pop.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Date, "Начальная дата", Utils.DicValueDate(gDic, "dFrom").ToString("dd.MM.yyyy"), Tools.PopupWidth() - 40, (i1, a, e1) =>
                {
                    if (Utils.IsValidDate(e1.Edit1.Text))
                    {
                        gDic["dFrom"] = Utils.ToDateTime(e1.Edit1.Text);
                    }
                }), 20);
                pop.MainScroll.ChildAddSpace(10);
                pop.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Date, "Конечная дата", Utils.DicValueDate(gDic, "dTo").ToString("dd.MM.yyyy"), Tools.PopupWidth() - 40, (i1, c, e1) =>
                {
                    if (Utils.IsValidDate(e1.Edit1.Text))
                    {
                        gDic["dTo"] = Utils.ToDateTime(e1.Edit1.Text);
                    }
                }), 20);
                pop.MainScroll.ChildAddSpace(20);
                // The Set button reloads the current category with both stored dates formatted as
                // yyyy-MM-dd, then closes the popup. The reload result replaces the page contents
                // through UpdatePage.
                pop.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Установить", Tools.PopupWidth() - 40, (o, e) =>
                {
                    ReloadData((l) =>
                    {
                        UpdatePage(l);
                    },Utils.DicValueDate(gDic, "dFrom").ToString("yyyy-MM-dd"), Utils.DicValueDate(gDic, "dTo").ToString("yyyy-MM-dd"));
                    pop.Close();

                }), 20);

                // Adds trailing space of nearly a full screen height below the button inside the
                // popup's scroll.
                pop.MainScroll.ChildAddSpace(Tools.Height - 100);

                pop.Show();

            });
            main.Children.Add(c);
            gDateCell = c;
            // The period cell sits 100 units below the top grid, under both menus. The scroll area
            // is moved to start 150 units down, below the cell.
            AbsoluteLayout.SetLayoutBounds(c, new Rect(0, Common.Tools.TopGrid + 100, Common.Tools.Width, c.HeightRequest));
            AbsoluteLayout.SetLayoutBounds(scrlG, new Rect(0, Common.Tools.TopGrid + 150, Common.Tools.Width, Common.Tools.Height - Common.Tools.TopGrid - 150- App.BottomTabBar));

        }

        // Only the summary renderer takes the already parsed dataset. The others parse their own
        // key from the raw string.
        if (gflag==1)
        {
            UpdateFlag1(ds);
        }
        if (gflag==2)
        {
            UpdateFlag2(st);
        }
        if (gflag == 3)
        {
            UpdateFlag3(st);
        }
        if (gflag == 4)
        {
            UpdateFlag4(st);
        }
        if (gflag == 5)
        {
            UpdateFlag5(st);
        }
        if (gflag == 6)
        {
            UpdateFlag6(st);
        }


    }

    /// <summary>
    /// Merges rows into period totals. flag 1 keys by month "MM.yyyy", flag 2 by quarter "Q.yyyy"
    /// and flag 3 by year. Only neighbouring rows with the same key merge, so rows must arrive
    /// sorted by date, or one period gives several bars. Example: two March rows of 100 and 50 and
    /// one April row of 30 give YValue 150 for "03.yyyy" and then 30 for "04.yyyy". The output
    /// keeps the input order.
    /// </summary>
    List<Dictionary<string, object>> GroupDataSet(int flag, List<Dictionary<string, object>> ds, string datefield, string valuefield, string vesfield="")
    {
        string currdate = "";
        // 1 - month
        // 2 - quarter
        // 3 - year
        string frm = "MM.yyyy";
        if (flag==3)
        {
            frm = "yyyy";
        }

        double summa = 0;
        double SummaVes = 0;
        List<Dictionary<string, object>> results = new List<Dictionary<string, object>>(); 

        // Empty input returns an empty list. Without this check, the final add below would emit
        // one bar with an empty XValue.
        if (ds.Count == 0)
        {
            return results;
        }
        foreach(Dictionary<string, object> d in ds)
        {
            string xdate = Convert.ToDateTime(Utils.DicValueString(d, datefield)).ToString(frm);
            // For quarters, the month number picks the prefix. Month 5, for example, falls in 4 to
            // 6 and gives "2." plus the year.
            if (flag == 2)
            {
                int m = Convert.ToInt16(Convert.ToDateTime(Utils.DicValueString(d, datefield)).ToString("MM"));
                if (m >= 1 && m <= 3) { xdate = "1." + Convert.ToDateTime(Utils.DicValueString(d, datefield)).ToString("yyyy"); }
                if (m >= 4 && m <= 6) { xdate = "2." + Convert.ToDateTime(Utils.DicValueString(d, datefield)).ToString("yyyy"); }
                if (m >= 7 && m <= 9) { xdate = "3." + Convert.ToDateTime(Utils.DicValueString(d, datefield)).ToString("yyyy"); }
                if (m >= 10 && m <= 12) { xdate = "4." + Convert.ToDateTime(Utils.DicValueString(d, datefield)).ToString("yyyy"); }
            }
            // A key change closes the running group. The first row is skipped here because
            // currdate is still empty.
            if (currdate != xdate && currdate != "")
            {
                if (vesfield == "")
                {
                    results.Add(new Dictionary<string, object> { { "YValue", summa }, { "XValue", currdate } });
                }
                else
                {
                    // With a weight field, a group's value is the weighted mean
                    // sum(value*weight)/sum(weight). Example: prices of 50 with a weight of 1000
                    // and 60 with a weight of 500 give (50000+30000)/1500 ≈ 53.33.
                    results.Add(new Dictionary<string, object> { { "YValue", summa/SummaVes }, { "XValue", currdate } });
                }
                summa = 0;
                SummaVes = 0;
            }
            if (vesfield != "")
            {
                summa = summa+Utils.DicValueDouble(d, valuefield)* Utils.DicValueDouble(d, vesfield);
                SummaVes = SummaVes + Utils.DicValueDouble(d, vesfield);
            }
            else
            {
                summa = summa + Utils.DicValueDouble(d, valuefield);
            }
            currdate = xdate;
        }
        // The last group is never closed inside the loop, so it is added here.
        if (vesfield == "")
        {
            results.Add(new Dictionary<string, object> { { "YValue", summa }, { "XValue", currdate } });
        }
        else
        {
            results.Add(new Dictionary<string, object> { { "YValue", summa / SummaVes }, { "XValue", currdate } });
        }
        return results;
    }

    /// <summary>
    /// Draws the summary as a list of rows inside one frame, with a donut chart after it. The row
    /// with ucstatid 5 is the base for every percentage. It is left out of the list and chart and
    /// shown only as the closing total.
    /// </summary>
    void UpdateFlag1(List<Dictionary<string, object>> ds)
    {

        scrlG.FrameStart();
        double ves = 0;
        Common.TornevioChart chart;
        foreach (Dictionary<string, object> d in ds)
        {
            // The first pass finds the total, so the second pass can compute shares; if no id 5
            // row exists, ves stays 0 and no percentages are shown.
            if (Utils.DicValueInt(d, "ucstatid")==5)
            {
                ves = Utils.DicValueDouble(d, "value");
            }
        }

        chart = new TornevioChart(TornevioChartType.Donut, Tools.ColorRenlevexBackground, Tools.Width - 40, Tools.Width - 40);

        int i = 0;
        foreach (Dictionary<string, object> d in ds)
        {
            int sid = Utils.DicValueInt(d, "ucstatid");
            string caption = "";
            string step = "";

            // These ids are money amounts shown with App.Cash. Their share is Y / ves * 100, so
            // 2500 out of 10000 shows "25.0%".
            if (sid == 5 || sid == 6 || sid == 7 || sid == 8 || sid==15 || sid==16)
            {
                double Y = Utils.DicValueDouble(d, "value");
                caption = Y.ToString("# ##0") +" "+App.Cash;
                if (ves > 0)
                {
                    step = (Y / ves* 100).ToString("# ##0.0") + "%";
                }
            }

            // Id 1 is shown as a plain number with no currency. It is listed but not charted, and
            // a gap of 10 follows it.
            if (sid == 1)
            {
                caption = Utils.DicValueDouble(d, "value").ToString("# ##0");
            }

            
            string color = "";
            // The colour index grows only for rows that also go into the chart. That way the n-th
            // charted row's icon and the n-th donut slice get the same NextColor value.
            if (caption != "" && sid != 5 && sid != 1)
            {
                i++;
                color = Common.Tools.NextColor(i-1);
            }
            // Rows whose caption stayed empty, meaning ids outside the handled set, are neither
            // listed nor charted.
            if (caption != "" && sid != 5)
            {
                scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object>() { { "caption", Utils.DicValueString(d, "ucstatname") }, { "captionstyle", "" }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "right", caption }, { "rightcolor", Common.Tools.ColorRenlevexText }, { "rightstyle", "bigBold" }, { "height", 30 }, {"rightmargin", 40 },{ "iconcolor", color } }), 0);
                if (sid != 1)
                {
                    chart.AddValue(Utils.DicValueDouble(d, "value"), step, color, Common.Tools.ColorRenlevexGrayText);
                }

            }   

            if (sid == 1)
            {
                scrlG.ChildAddSpace(10);
            }
        }
        scrlG.ChildAddSpace(10);
        // The total row shows ves, the id 5 value, or 0 when that row was absent.
        scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object>() { { "caption", "Сумма расходов"}, { "captionstyle", "bold" }, { "right", ves.ToString("# ##0") + " " + App.Cash }, { "rightcolor", Common.Tools.ColorRenlevexBlue }, { "rightstyle", "bigBold" }, { "rightmargin", 40 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame } }), 0);

   
        // The frame is closed before the chart is added, so the donut sits below the framed list,
        // not inside it.
        scrlG.FrameEnd();
        scrlG.ChildAdd(chart, 20);
        chart.Repaint();

    }

    /// <summary>
    /// Fuel costs: a bar chart of monthly sums of TotalCost from the "FuelExpence" list. A framed
    /// pair of cells follows for each fill-up, with the date and cost, then mileage and price per
    /// litre.
    /// </summary>
    void UpdateFlag2(string st)
    {
        List<Dictionary<string, object>> ds = new List<Dictionary<string, object>>();
        ds = Utils.DatasetFromString(Utils.DicValueString(Utils.DictFromString(st), "FuelExpence"));
        Common.TornevioChart chart = new TornevioChart(TornevioChartType.Bar, Tools.ColorRenlevexBackground, Tools.Width - 40, Tools.Width - 40);

        foreach (Dictionary<string, object> d in GroupDataSet(1, ds, "EvDate", "TotalCost"))
        {
            chart.AddValue(Utils.DicValueDouble(d, "YValue"), Utils.DicValueDouble(d, "YValue").ToString("# ##0"), "0000FF", "0000FF", Utils.DicValueString(d,"XValue"), Common.Tools.ColorRenlevexGrayText);
        }

        scrlG.ChildAdd(chart, 20);
        chart.Repaint();


        // Runs once after 500 ms, because the callback returns false. It scrolls the chart to its
        // end, where the newest month lies when rows come sorted by date.
        Tools.StartTimer(TimeSpan.FromMilliseconds(500), () =>
        {
            chart.ScrollToEnd();
            return false; // True = Repeat again, False = Stop the timer
        });

        // The list uses the raw rows, not the grouped ones, so each fill-up gets its own frame.
        foreach (Dictionary<string, object> d in ds)
        {
            scrlG.FrameStart();
            scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object>() { { "caption", Convert.ToDateTime(Utils.DicValueString(d, "EvDate")).ToString("dd.MM.yyyy") }, { "captionstyle", "bold" }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "right", Utils.DicValueDouble(d, "TotalCost").ToString("# ##0")+" "+App.Cash }, { "rightcolor", Common.Tools.ColorRenlevexText }, { "rightstyle", "bigBold" }, { "height", 30 }, { "rightmargin", 40 } }), 0);
            scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object>() { { "detailcolor", Common.Tools.ColorRenlevexGrayText }, { "detail", "Пробег (км): "+Utils.DicValueDouble(d, "Mileage").ToString("# ##0")+"\r\nЦена за литр: "+Utils.DicValueDouble(d, "PriceByLiter").ToString("# ##0.00")+" "+App.Cash }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "height", 30 }, { "rightmargin", 40 } }), 0);

            scrlG.FrameEnd();

        }
    }

    /// <summary>
    /// Fuel prices: monthly bars of the average price per litre, weighted by TotalCost, so larger
    /// fill-ups count more. After the chart comes one frame per fill-up with the price, mileage and
    /// amount paid.
    /// </summary>
    void UpdateFlag3(string st)
    {
        List<Dictionary<string, object>> ds = new List<Dictionary<string, object>>();
        ds = Utils.DatasetFromString(Utils.DicValueString(Utils.DictFromString(st), "FuelPrice"));
        Common.TornevioChart chart = new TornevioChart(TornevioChartType.Bar, Tools.ColorRenlevexBackground, Tools.Width - 40, Tools.Width - 40);

        foreach (Dictionary<string, object> d in GroupDataSet(1, ds, "EvDate", "PriceByLiter", "TotalCost"))
        {
            chart.AddValue(Utils.DicValueDouble(d, "YValue"), Utils.DicValueDouble(d, "YValue").ToString("# ##0.00"), "0000FF", "0000FF", Utils.DicValueString(d, "XValue"), Common.Tools.ColorRenlevexGrayText);
        }

        scrlG.ChildAdd(chart, 20);
        chart.Repaint();


        Tools.StartTimer(TimeSpan.FromMilliseconds(500), () =>
        {
            chart.ScrollToEnd();
            return false; // True = Repeat again, False = Stop the timer
        });
            foreach (Dictionary<string, object> d in ds)
        {
            scrlG.FrameStart();
            scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object>() { { "caption", Convert.ToDateTime(Utils.DicValueString(d, "EvDate")).ToString("dd.MM.yyyy") }, { "captionstyle", "bold" }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "right", Utils.DicValueDouble(d, "PriceByLiter").ToString("# ##0.00") + " " + App.Cash }, { "rightcolor", Common.Tools.ColorRenlevexText }, { "rightstyle", "bigBold" }, { "height", 30 }, { "rightmargin", 40 } }), 0);
            scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object>() { { "detailcolor", Common.Tools.ColorRenlevexGrayText }, { "detail", "Пробег (км): " + Utils.DicValueDouble(d, "Mileage").ToString("# ##0") + "\r\nСумма оплаты: " + Utils.DicValueDouble(d, "TotalCost").ToString("# ##00") + " " + App.Cash }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "height", 30 }, { "rightmargin", 40 } }), 0);

            scrlG.FrameEnd();

        }
    }

    /// <summary>
    /// Mileage: monthly bars of "monthmileage", keyed by each row's "smonth" date. There is no list
    /// and no period cell.
    /// </summary>
    void UpdateFlag4(string st)
    {
        List<Dictionary<string, object>> ds = new List<Dictionary<string, object>>();
        ds = Utils.DatasetFromString(Utils.DicValueString(Utils.DictFromString(st), "Mileage"));
        Common.TornevioChart chart = new TornevioChart(TornevioChartType.Bar, Tools.ColorRenlevexBackground, Tools.Width - 40, Tools.Width - 40);

        foreach (Dictionary<string, object> d in GroupDataSet(1, ds, "smonth", "monthmileage"))
        {
            chart.AddValue(Utils.DicValueDouble(d, "YValue"), Utils.DicValueDouble(d, "YValue").ToString("# ##0"), "0000FF", "0000FF", Utils.DicValueString(d, "XValue"), Common.Tools.ColorRenlevexGrayText);
        }

        scrlG.ChildAdd(chart, 20);
        chart.Repaint();

        Tools.StartTimer(TimeSpan.FromMilliseconds(500), () =>
        {
            chart.ScrollToEnd();
            return false; // True = Repeat again, False = Stop the timer
        });

    }

    /// <summary>
    /// Repairs: the server already groups these by quarter, so there is no GroupDataSet call. Each
    /// row gets YValue and XValue ("Quarter.Year") written into it in place before it is charted.
    /// </summary>
    void UpdateFlag5(string st)
    {
        List<Dictionary<string, object>> ds = new List<Dictionary<string, object>>();
        ds = Utils.DatasetFromString(Utils.DicValueString(Utils.DictFromString(st), "Repair"));
        Common.TornevioChart chart = new TornevioChart(TornevioChartType.Bar, Tools.ColorRenlevexBackground, Tools.Width - 40, Tools.Width - 40);

        foreach (Dictionary<string, object> d in ds)
        {
            d["YValue"] =  Utils.DicValueDouble(d, "TotalCost");
            d["XValue"] = Utils.DicValueString(d, "Quarter")+"."+Utils.DicValueString(d, "Year");
            chart.AddValue(Utils.DicValueDouble(d, "YValue"), Utils.DicValueDouble(d, "YValue").ToString("# ##0"), "0000FF", "0000FF", Utils.DicValueString(d, "XValue"), Common.Tools.ColorRenlevexGrayText);
        }

        scrlG.ChildAdd(chart, 20);
        chart.Repaint();

        Tools.StartTimer(TimeSpan.FromMilliseconds(500), () =>
        {
            chart.ScrollToEnd();
            return false; // True = Repeat again, False = Stop the timer
        });

    }

    /// <summary>
    /// Car washes: monthly bars of summed TotalCost from the "Wash" list, built the same way as the
    /// fuel cost chart but with no list below it.
    /// </summary>
    void UpdateFlag6(string st)
    {
        List<Dictionary<string, object>> ds = new List<Dictionary<string, object>>();
        ds = Utils.DatasetFromString(Utils.DicValueString(Utils.DictFromString(st), "Wash"));
        Common.TornevioChart chart = new TornevioChart(TornevioChartType.Bar, Tools.ColorRenlevexBackground, Tools.Width - 40, Tools.Width - 40);

        foreach (Dictionary<string, object> d in GroupDataSet(1, ds, "EvDate", "TotalCost"))
        {
            chart.AddValue(Utils.DicValueDouble(d, "YValue"), Utils.DicValueDouble(d, "YValue").ToString("# ##0"), "0000FF", "0000FF", Utils.DicValueString(d, "XValue"), Common.Tools.ColorRenlevexGrayText);
        }

        scrlG.ChildAdd(chart, 20);
        chart.Repaint();

        Tools.StartTimer(TimeSpan.FromMilliseconds(500), () =>
        {
            chart.ScrollToEnd();
            return false; // True = Repeat again, False = Stop the timer
        });

    }    
}
