/*
 * Builds the popups and header controls for one screen area: paying an office balance, a product
 * action menu, adding and loading discount coupons, a page caption with tappable images, and a map
 * popup with a marker or polygons. Each popup is a TornevioPopup filled in display order through
 * MainScroll.ChildAdd and ChildAddSpace and then shown. Selection state lives in local variables
 * captured by cell and button delegates. Server calls go through Utils.PostUrlContent or
 * GetUrlContent with App.Maintoken, and the caller's callback (fin, finish, ac) runs only from
 * their success path. ProductPopup uses the shared class members gDic and gProductDic: it stores
 * the row in gDic, lets ReloadProduct fill gProductDic, and then calls itself again.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Common;

namespace Brinovo
{
    partial class TornevioTools
    {
        /// <summary>
        /// Оплата заказа (параллельно поиску)
        /// </summary>
        public static void PayCard(ContentPage page, string OfficeId, List<Dictionary<string, object>> balanceList, double sum, Action fin)
        {
            // When TornevioPopupCheck reports true for the "paycard" id on the page's layer,
            // nothing is built and the method returns at once.
            if (Tools.TornevioPopupCheck(page.Content as AbsoluteLayout, "paycard"))
            {
                return;
            }
            // These g-variables hold the current choice (amount, method id, type, comment, title).
            // The radio cell delegates and the pay button all capture them, so a tap on a cell
            // changes what the button later posts.
            double gsum = 0;
            string gPaymentId = "";
            string gComment = null, gTitle = null;
            int gPaymentType = 0;
            AbsoluteLayout bodyLayer = page.Content as AbsoluteLayout;
            int i;
            TornevioCell cell;
            Dictionary<string, object> d;
            // d starts empty so that, if no balance row matches OfficeId, ContractId reads as ""
            // and the error branch below runs instead of building the popup.
            d = new Dictionary<string, object>();
            // The first balance row whose OfficeId matches is used. It is copied into a new
            // dictionary, so later reads do not go through the caller's row object.
            foreach (Dictionary<string, object> dic in balanceList)
            {
                if (Tools.DicValueString(dic, "OfficeId") == OfficeId)
                {
                    d = new Dictionary<string, object>(dic);
                    break;
                }
            }
            string gContractId = Tools.DicValueString(d, "ContractId");
            // Without a contract id there is nothing to pay against, so only an error dialog is
            // shown and no popup is created.
            if (gContractId == "")
            {
                Tools.MessageDialog(MessageDialogType.Error, "Оплата заказа", "Не удалось найти баланс для указанного офиса.", "OK", "", null);
                return;
            }

            TornevioPopup pop = new TornevioPopup("paycard", bodyLayer, "Пополнение счета", Tools.ColorRenlevexFrame, true, true, false);

            Tools.ToEvent("Tornevio_OrderPay");
            // PaymentMethods is stored inside the balance row as a serialized dataset string and
            // is parsed here into one dictionary per method.
            List<Dictionary<string, object>> l = Utils.DatasetFromString(Tools.DicValueString(d, "PaymentMethods"), "", "");
            i = 0;
            foreach (Dictionary<string, object> dd in l)
            {
                int ptype = Tools.DicValueInt(dd, "PaymentType");
                // Only payment types 2, 3 and 6 get a cell. Type 3 and type 6 are handled after
                // the server reply. Type 2 with a Comment only shows that comment.
                if (ptype == 2 || ptype == 3 || ptype == 6)
                {
                    i++;
                    // The first qualifying method is preselected: its fields seed the g-variables
                    // and its cell is created with radio on. If no method qualifies, gPaymentId
                    // stays "" and gPaymentType stays 0.
                    if (i == 1)
                    {
                        gPaymentId = Tools.DicValueString(dd, "PaymentId");
                        gPaymentType = Tools.DicValueInt(dd, "PaymentType");
                        gComment = Tools.DicValueString(dd, "Comment");
                        gTitle = Tools.DicValueString(dd, "PaymentName");

                    }
                    // The cell's ClassId is the method serialized as JSON. The tap handler parses
                    // it back to read PaymentId and the other fields, so no separate lookup table
                    // is needed.
                    cell = new TornevioCell(Utils.JsonFromObject(dd, false), new Dictionary<string, object>() { 
                        { "caption", Tools.DicValueString(dd, "PaymentName") },
                        { "captionstyle", "bold" },
                        { "backgroundcolor", Tools.ColorRenlevexFrame },
                        { "radio", i == 1 },
                        { "rightmargin", "40" },
                        { "height", 35 }
                    }, false, delegate (string s1, object o1, string s2)
                    {
                        // Tap handler: restores the tapped method from its ClassId and makes it
                        // the current selection.
                        Dictionary<string, object> d1 = Utils.DictFromString((o1 as TornevioCell).ClassId);
                        gPaymentId = Tools.DicValueString(d1, "PaymentId");
                        gPaymentType = Tools.DicValueInt(d1, "PaymentType");
                        gComment = Tools.DicValueString(d1, "Comment");
                        gTitle = Tools.DicValueString(d1, "PaymentName");

                        // Makes the choice exclusive. Every cell except "sum1", "sum2" and "info"
                        // gets radio set to true only when its ClassId equals the tapped cell's
                        // ClassId, and is redrawn through UpdateContent.
                        foreach (View v in pop.MainScroll.gMainLayer.Children)
                        {
                            if (v is TornevioCell)
                            {
                                if ((v as TornevioCell).ClassId != "sum1" && (v as TornevioCell).ClassId != "sum2" && (v as TornevioCell).ClassId != "info")
                                {
                                    (v as TornevioCell).Content["radio"] = (v as TornevioCell).ClassId == (o1 as TornevioCell).ClassId;
                                    (v as TornevioCell).UpdateContent((v as TornevioCell).Content);
                                }
                            }
                        }
                    });
                    pop.MainScroll.ChildAdd(cell, 20);
                }
            }

            TornevioCell ss = null;

            // A zero sum is replaced by the balance's DebtDifference. For example, sum 0 with
            // DebtDifference 1500 becomes 1500. The two amounts then match, and the amount choice
            // below is skipped.
            if (sum == 0)
            {
                sum = Tools.DicValueDouble(d, "DebtDifference");
            }
            gsum = sum;

            // When the passed sum differs from DebtDifference, two radio cells appear. "sum1"
            // (preselected) uses the passed sum, and "sum2" uses DebtDifference.
            if (sum != Tools.DicValueDouble(d, "DebtDifference"))
            {
                pop.MainScroll.ChildAddSpace(10);
                pop.MainScroll.ChildAddSeparator(20);
                pop.MainScroll.ChildAddSpace(10);

                for (int ii = 1; ii <= 2; ii++)
                {
                    string scap = "Выбранный заказ";
                    if (ii == 2)
                    {
                        scap = "Вся задолженность по заказам";
                    }

                    // The handler writes to ss, which is only assigned after this loop. This is
                    // fine because the handler runs on a tap, and taps happen only after the popup
                    // is shown.
                    cell = new TornevioCell("sum" + ii, new Dictionary<string, object>() { 
                        { "caption", scap },
                        { "captionstyle", "bold" },
                        { "backgroundcolor", Tools.ColorRenlevexFrame },
                        { "radio", ii == 1 },
                        { "rightmargin", "40" },
                        { "height", 35 }
                    }, false, delegate (string s1, object o1, string s2)
                    {
                        foreach (View v in pop.MainScroll.gMainLayer.Children)
                        {
                            if (v is TornevioCell)
                            {
                                if ((v as TornevioCell).ClassId == "sum1" || (v as TornevioCell).ClassId == "sum2")
                                {
                                    (v as TornevioCell).Content["radio"] = (v as TornevioCell).ClassId == (o1 as TornevioCell).ClassId;
                                    (v as TornevioCell).UpdateContent((v as TornevioCell).Content);
                                }
                            }
                        }

                        // The chosen option sets both the info cell's right text and gsum, so the
                        // displayed amount and the posted Amount stay the same. The format puts a
                        // space before the last three digits, so 1500 shows as "1 500".
                        if ((o1 as TornevioCell).ClassId == "sum1")
                        {
                            ss.Content["right"] = sum.ToString("# ##0") + " " + App.Cash;
                            gsum = sum;
                        }
                        if ((o1 as TornevioCell).ClassId == "sum2")
                        {
                            ss.Content["right"] = Tools.DicValueDouble(d, "DebtDifference").ToString("# ##0") + " " + App.Cash;
                            gsum = Tools.DicValueDouble(d, "DebtDifference");
                        }

                        ss.UpdateContent(ss.Content);
                    });
                    pop.MainScroll.ChildAdd(cell, 20);
                }
            }

            // The "info" cell shows the amount to pay. It starts with sum, which is the passed
            // value or DebtDifference after the zero check above.
            ss = new TornevioCell("info", new Dictionary<string, object>() { 
                        { "caption", "К оплате" },
                        { "captionstyle", "bold" },
                        { "backgroundcolor", Tools.ColorRenlevexFrame },
                        { "right", sum.ToString("# ##0") + " " + App.Cash },
                        { "rightstyle", "BigBold" },
                        { "rightcolor", Tools.ColorRenlevexBlue },
                        { "rightmargin", "40" },
                    }, false, null);
            pop.MainScroll.ChildAdd(ss, 20);

            pop.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Оплатить", Tools.Width - 40, delegate (object o, EventArgs e)
            {
                // A type 2 method with a non-null comment only shows its comment in a dialog. No
                // request is sent.
                if (gPaymentType == 2 && gComment != null)
                {
                    Tools.MessageDialog(MessageDialogType.Info, gTitle, gComment, "OK", "", null);
                    return;
                }

                // The request body holds the contract from the matched balance row, the selected
                // PaymentId and gsum as Amount.
                Dictionary<string, object> d2 = new Dictionary<string, object>();
                d2["ContractId"] = gContractId;
                d2["PaymentId"] = gPaymentId;
                d2["Amount"] = gsum;
                // The waiting indicator is switched on before the post and switched off first
                // thing in the success callback.
                Tools.Waiting(page, true);

                Utils.PostUrlContent(Tools.urlroot2 + "Balance/Payment/Url", delegate (string st) {
                    Tools.Waiting(page, false);
                    Dictionary<string, object> res = Utils.DictFromString(st);

                    // A non-empty Message in the reply is treated as a failure and passed to
                    // Error. Otherwise RedirectUrl is used.
                    if (Tools.DicValueString(res, "Message") != "")
                    {
                        Error(Tools.DicValueString(res, "Message"));
                        return;
                    }
                    else
                    {
                        string url = Tools.DicValueString(res, "RedirectUrl");
                        // Type 3 closes the popup and opens the URL in an in-app TornevioWeb page.
                        // That page's callback logs the success event and calls fin. Any other
                        // type reaching here leaves the popup open.
                        if (gPaymentType == 3)
                        {
                            pop.Close();
                            page.Navigation.PushAsync(new TornevioWeb(1, "Оплата", url, delegate { Tools.ToEvent("Tornevio_OrderPayOk"); fin(); }));
                        }
                        // Type 6 closes the popup, rewrites the URL scheme and hands the URL to
                        // the platform. It then calls fin immediately, without waiting for any
                        // result.
                        if (gPaymentType == 6)
                        {
                            // ссылка
                            pop.Close();
                            url = ReplaceScheme(url);
                            PlatformApp.OpenUrl(url);
                            fin();
                        }
                    }
                }, Error, Utils.JsonFromObject(d2), App.Maintoken);
            }), 20);
            pop.MainScroll.ChildAddSpace();
            pop.Show();
        }

        static string ReplaceScheme(string url)
        {
            string[] url1 = url.Split(':');
            // A URL without any ':' splits into one part and is returned as is.
            if (url1.Length > 1)
            {
                if (url1[0].ToLower() != "https" && url1[0].ToLower() != "http")
                {
                    url = url.Replace(url1[0] + ":/", "https:/");
                    return url;
                }
                else
                {
                    return url;
                }
            }
            else
            {
                return url;
            }
        }

        /// <summary>
        /// Попап с описанием товара
        /// </summary>
        /// <param name="addtonote">Добавить в блокнот</param>
        /// <param name="delete">Удалить</param>
        public static void ProductPopup(ContentPage page, Dictionary<string, object> d, bool addtonote, bool delete = false, bool analogs = false, Action<string> fin = null)
        {
            // If PartNumber or ProductId is missing, the row is stored in gDic and ReloadProduct
            // is asked to load the product. The callback fills the missing fields from gProductDic
            // and calls ProductPopup again.
            if (Tools.DicValueString(d, "PartNumber") == "" || Tools.DicValueString(d, "ProductId") == "")
            {

                gDic = new Dictionary<string, object>(d);
                ReloadProduct(page, Tools.DicValueString(d, "ProductId"), Tools.DicValueString(d, "PartNumber"), Tools.DicValueString(d, "CaId"), false, delegate () {
                    // d is the caller's dictionary, so these assignments change it in place, and
                    // the caller sees the filled PartNumber and ProductId.
                    d["PartNumber"] = Tools.DicValueString(gProductDic, "PartNumber");
                    if (Tools.DicValueString(d, "ProductId") == "")
                    {
                        d["ProductId"] = Tools.DicValueString(gProductDic, "ProductId");
                    }

                    // An empty PartNumber becomes a single space. This makes the value non-empty
                    // for the check above when the method calls itself.
                    if (Tools.DicValueString(d, "PartNumber") == "")
                    {
                        d["PartNumber"] = " ";
                    }

                    ProductPopup(page, d, addtonote, delete, analogs, fin);
                });
                return;
            }

            // The popup title comes from d's "caption". The first cell shows the part number and
            // catalog name, and its ClassId carries the whole row as JSON.
            TornevioPopup pop = new TornevioPopup("catalogrow", page.Content as AbsoluteLayout, Tools.DicValueString(d, "caption"), Tools.ColorRenlevexFrame, true, true, false);

            pop.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(d, false), new Dictionary<string, object>() {
                                    { "caption", Tools.DicValueString(d, "PartNumber") },
                                    { "captioncolor", Tools.ColorRenlevexBlue },
                                    { "captionstyle", "bold" },
                                    { "detail", Tools.DicValueString(d, "CatalogName") },
                                    { "detailcolor", Tools.ColorRenlevexText },
                                    { "backgroundcolor", Tools.ColorRenlevexFrame },
                                    { "rightmargin", 20 },
                       }, false, null), 10);


            pop.MainScroll.ChildAddSpace();

            // Buttons are added in a fixed order: notebook, delete, card, VIN check, extra info,
            // go to product. Each one closes this popup before doing its action.
            if (addtonote)
            {
                pop.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Добавить в блокнот", Tools.Width - 40, delegate (object o, EventArgs e) {
                    pop.Close();
                    NewNoteCard(page, delegate { }, Tools.DicValueString(d, "PartNumber"), Tools.DicValueString(d, "ProductId"));
                }), 20);
                pop.MainScroll.ChildAddSpace(10);
            }

            if (delete)
            {
                pop.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Удалить", Tools.Width - 40, delegate (object o, EventArgs e) {
                    pop.Close();
                    if (fin != null)
                    {
                        // fin receives an action code, "DELETE" here and "CARD" after the product
                        // card finishes, so one callback can tell the two outcomes apart.
                        fin("DELETE");
                    }
                }), 20);
                pop.MainScroll.ChildAddSpace(10);
            }

            pop.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Карточка товара", Tools.Width - 40, delegate (object o, EventArgs e) {
                pop.Close();
                ProductCard(page, d, analogs, delegate { if (fin != null) { fin("CARD"); }; });
            }), 20);
            pop.MainScroll.ChildAddSpace(10);

            // The VIN check is offered only for rows flagged IsOriginal that have a part number.
            if (Tools.DicValueBoolean(d, "IsOriginal") && Tools.DicValueString(d, "PartNumber") != "")
            {
                pop.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Подходит ли к VIN?", Tools.Width - 40, delegate (object o, EventArgs e) {
                    pop.Close();
                    CheckForVin(page, Tools.DicValueString(d, "PartNumber"));
                }), 20);
                pop.MainScroll.ChildAddSpace(10);
            }

            // Extra info opens a second popup that shows dopinfo with dopinfo2 and dopinfo3 as
            // detail lines, titled with dopcaption.
            if (Tools.DicValueString(d, "dopinfo") != "")
            {
                pop.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Доп. информация", Tools.Width - 40, delegate (object o, EventArgs e) {
                    pop.Close();
                    TornevioPopup pop2 = new TornevioPopup("dopcard", page.Content as AbsoluteLayout, Tools.DicValueString(d, "dopcaption"), Tools.ColorRenlevexFrame, true, true, false);
                    pop2.MainScroll.ChildAdd(new TornevioCell("empty", new Dictionary<string, object>() {
                                    { "caption", Tools.DicValueString(d, "dopinfo") },
                                    { "detail", Tools.DicValueString(d, "dopinfo2") },
                                    { "detailcolor", Tools.ColorRenlevexText },
                                    { "detail2", Tools.DicValueString(d, "dopinfo3") },
                                    { "detail2color", Tools.ColorRenlevexText },
                                    { "rightmargin", 40 }
                       }, false, null), 10);

                    pop2.MainScroll.ChildAddSpace();
                    pop2.Show();
                }), 20);
                pop.MainScroll.ChildAddSpace(10);
            }

            pop.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Перейти к товару", Tools.Width - 40, delegate (object o, EventArgs e) {
                pop.Close();
                // With isRenlevex set, a TornevioPrice page opens with the product identifiers.
                // Otherwise a SearchResult is prepared with those identifiers and a screenshot,
                // then pushed, and an event is logged.
                if (Tools.isRenlevex)
                {
                    TornevioPrice lpc = new TornevioPrice(1, new Dictionary<string, object>() {
                                    { "PartNumber", Tools.DicValueString(d, "PartNumber") },
                                    { "ProductId", Tools.DicValueString(d, "ProductId") },
                                    { "SourceId", Tools.DicValueString(d, "SourceId") },
                                    { "LaxCat", Tools.DicValueString(d, "LaxCat") }
                    });
                    page.Navigation.PushAsync(lpc);
                }
                else
                {
                    SearchResult sr = new SearchResult();
                    sr.Prepare(Tools.DicValueString(d, "PartNumber"), Tools.DicValueString(d, "ProductId"), null, null, Tools.DicValueString(d, "LaxCat"),
                        Tools.DicValueString(d, "SourceId"), PlatformApp.ScreenShot());
                    page.Navigation.PushAsync(sr);
                    Tools.ToEvent("Tornevio_UCatPrice");
                }

            }), 20);
            pop.MainScroll.ChildAddSpace();

            pop.Show();
        }
        /// <summary>
        /// процедура добавления купона
        /// </summary>
        public static void CuponCardAdd(ContentPage page, string officeid, Action finish)
        {

            AbsoluteLayout bodyLayer = page.Content as AbsoluteLayout;
            TornevioPopup pop = new TornevioPopup("CuponCardAdd", bodyLayer, "Добавить купон", Tools.ColorRenlevexFrame, true, true);

            // cup holds the last text typed. btn is declared before the edit so the edit's change
            // callback can refer to it. It is assigned below, before pop.Show, so it exists by the
            // time the user can type.
            string cup = "";
            TornevioButton btn = null;

            TornevioEdit cd = new TornevioEdit(TornevioEditType.Edit, "", "", Tools.Width - 40, delegate (int i, string s, TornevioEdit e1)
            {
                // When the callback gets no edit, cup keeps its previous value and only the button
                // state is recomputed.
                if (e1 != null)
                {
                    cup = e1.Edit1.Text;
                }
                // The add button is enabled (Blue) only while the code is non-empty. Null or ""
                // switches it to Disabled.
                if (cup != "" && cup != null)
                {
                    btn.SetType(TornevioButtonType.Blue);
                }
                else
                {
                    btn.SetType(TornevioButtonType.Disabled);
                }
            });
            cd.Edit1.Placeholder = "новый промокод";
            cd.Edit1.PlaceholderColor = Color.FromHex(Tools.ColorRenlevexGrayText);
            cd.EditMask = TornevioEditMask.Upper;
            pop.MainScroll.ChildAdd(cd, 20);

            pop.MainScroll.ChildAddSpace(10);

            btn = new TornevioButton(TornevioButtonType.Disabled, "Добавить", Tools.Width - 40, delegate (object o, EventArgs e)
            {
                string url = Tools.urlroot2 + "Basket/Discount/Coupons/Add";
                string postdata = Utils.JsonFromObject(new Dictionary<string, object>
                            {
                                { "OfficeId", officeid },
                                { "Code", cup }
                            });


                Tools.Waiting(page, true);
                // On success, a non-empty Message is shown as a warning, but the popup still
                // closes and finish runs either way. On failure, the popup stays open and only an
                // error dialog appears.
                Utils.PostUrlContent(url, delegate (string st)
                {
                    Tools.Waiting(page, false);
                    Dictionary<string, object> dic2 = Utils.DictFromString(st);
                    if (Tools.DicValueString(dic2, "Message") != "")
                    {
                        Tools.MessageDialog(MessageDialogType.Warning, "Добавление купона", Tools.DicValueString(dic2, "Message"), "OK", "", null);
                    }
                    pop.Close();
                    finish();

                }, delegate (string st)
                {
                    Tools.Waiting(page, false);
                    Tools.MessageDialog(MessageDialogType.Error, "Ошибка", st, "OK", "", null);
                }, postdata, App.Maintoken);

            });
            pop.MainScroll.ChildAdd(btn, 20);
            pop.MainScroll.ChildAddSpace(Tools.Height);
            pop.Show();
        }

        /// <summary>
        /// Загружает список скидок и купонов
        /// </summary>
        public static void CuponReload(string officeid, Action<List<Dictionary<string, object>>> ac)
        {

        // A new list is built on each call. Discount rows are added first and coupon rows after
        // them.
        List<Dictionary<string, object>> gCuponList = new List<Dictionary<string, object>>();

        // Two-step load. The discount list is fetched first, and only if IsCouponEnabled is true
        // are the coupons fetched and appended. ac is called once with the combined list. If the
        // coupon reply carries a Message, ac is not called at all.
        Utils.GetUrlContent(Tools.urlroot2 + "Basket/Discount/" + officeid, delegate (string st)
        {
            Dictionary<string, object> dcup = Utils.DictFromString(st);
            foreach (Dictionary<string, object> d2 in Utils.DatasetFromString(Tools.DicValueString(dcup, "Items"), "", ""))
            {
                // The validity text gets its prefix only when present, so rows without validTo
                // keep detail2 empty.
                string validTo = Tools.DicValueString(d2, "validTo");
                if (validTo != "")
                {
                    validTo = "Будет действовать " + validTo;
                }

                // Discount rows use DiscountId as their Id, with DiscountType "Discount". They are
                // shown with an orange background and white text, and DiscountPercent is on the
                // right.
                Dictionary<string, object> d3 = new Dictionary<string, object>() {
                                { "Id", Tools.DicValueString(d2, "DiscountId") },
                                { "DiscountId", Tools.DicValueString(d2, "DiscountId") },
                                { "DiscountType", "Discount"},
                                { "caption", "Скидка " + Tools.DicValueString(d2, "DiscountName") },
                                { "captionstyle", "Bold" },
                                { "detail", Tools.DicValueString(d2, "Conditions") },
                                { "detail2", validTo },
                                { "right", Tools.DicValueString(d2, "DiscountPercent") },
                                { "rightcolor", "FFFFFF" },
                                { "rightstyle", "exlarge_bold" },
                                { "fon", "FFAA00" },
                                { "fonradius", 20 },
                                { "rightdot", Tools.ColorRenlevexScheme + "renlevex_dot.png" },
                                { "backgroundcolor", Tools.ColorRenlevexFrame },
                                { "checked", false },
                                { "captioncolor", "FFFFFF" },
                                { "detailcolor", "AAFFFFFF" },
                                { "detail2color", "AAFFFFFF" },
                                { "rightmargin", 40 },
                                { "specialscheme", "s_" }
                            };
                gCuponList.Add(d3);
            }

            // The flag comes back as a string and is converted with ToBoolean before the coupon
            // request is decided.
            if (Tools.ToBoolean(Tools.DicValueString(dcup, "IsCouponEnabled")))
            {
                Utils.GetUrlContent(Tools.urlroot2 + "Basket/Discount/Coupons/" + officeid, delegate (string st2)
                {
                    Dictionary<string, object> dcup2 = Utils.DictFromString(st2);
                    if (Tools.DicValueString(dcup2, "Message") != "")
                    {
                        Error(Tools.DicValueString(dcup2, "Message"));
                        return;
                    }
                    foreach (Dictionary<string, object> d2 in Utils.DatasetFromString(Tools.DicValueString(dcup2, "Items"), "", ""))
                    {
                        string validTo = Tools.DicValueString(d2, "validTo");
                        if (validTo != "")
                        {
                            validTo = "Будет действовать " + validTo;
                        }
                        d2["IsCoupon"] = true;

                        // Coupon rows use DiscountId joined to Code as their Id, so several codes
                        // under one discount stay distinct: discount "7" with code "ABC" gives
                        // "7_ABC". The code is also shown as detail3 and offered for the
                        // clipboard.
                        Dictionary<string, object> d3 = new Dictionary<string, object>() {
                                { "Id", Tools.DicValueString(d2, "DiscountId") + "_" + Tools.DicValueString(d2, "Code") },
                                { "DiscountId", Tools.DicValueString(d2, "DiscountId") },
                                { "DiscountType", "Cupon"},
                                { "caption", "Купон " + Tools.DicValueString(d2, "DiscountName") },
                                { "captionstyle", "Bold" },
                                { "detail", Tools.DicValueString(d2, "Conditions") },
                                { "detail2", validTo },
                                { "detail3", Tools.DicValueString(d2, "Code") },
                                { "clipboard", Tools.DicValueString(d2, "Code") },
                                { "right", Tools.DicValueString(d2, "DiscountPercent") },
                                { "rightcolor", "FFFFFF" },
                                { "rightstyle", "exlarge_bold" },
                                { "fon", Tools.ColorRenlevexCupon },
                                { "fonradius", 20 },
                                { "rightdot", Tools.ColorRenlevexScheme + "renlevex_dot.png" },
                                { "backgroundcolor", Tools.ColorRenlevexFrame },
                                { "checked", false },
                                { "captioncolor", "FFFFFF" },
                                { "detailcolor", "AAFFFFFF" },
                                { "detail2color", "AAFFFFFF" },
                                { "detail3color", "AAFFFFFF" },
                                { "rightmargin", 40 },
                                { "specialscheme", "s_" }
                            };
                        gCuponList.Add(d3);
                    }
                    ac(gCuponList);
                }, Error, App.Maintoken);
            }
            else
            {
                ac(gCuponList);
            }
        }, Error, App.Maintoken);
        }

        /// <summary>
        /// Шапка с картинками и заголовком
        /// </summary>
        public static void TornevioCaption(AbsoluteLayout al, string cap, string leftimage = null, string rightimage = null, Action<string> act = null)
        {
            // One recognizer is shared by both images. A tap passes the tapped image's ClassId,
            // "left" or "right", to act. act must therefore be non-null whenever an image is
            // given, because the handler calls it directly.
            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();

            tapGestureRecognizer.Tapped += delegate (object o, EventArgs e)
            {
                act((o as Image).ClassId);
            };

            if (leftimage != null)
            {
                // An existing child with ClassId "left" is reused if found, so calling this again
                // changes the image instead of making a new control.
                Image im = Utils.FindByClassName(al, "left") as Image;
                if (im == null)
                {
                    im = new Image();
                }
                im.ClassId = "left";
                im.Source = leftimage;
                im.GestureRecognizers.Add(tapGestureRecognizer);
                // Each image is a 40 by 40 square at y = TopWindow. The left image sits at x 10
                // and the right one at Width - 50. For example, a width of 360 puts the right
                // image at x 310.
                AbsoluteLayout.SetLayoutBounds(im, new Rectangle(10, Tools.TopWindow, 40, 40));
                al.Children.Add(im);
            }

            if (rightimage != null)
            {
                Image im = Utils.FindByClassName(al, "right") as Image;
                if (im == null)
                {
                    im = new Image();
                }
                im.Source = rightimage;
                im.ClassId = "right";
                im.GestureRecognizers.Add(tapGestureRecognizer);
                AbsoluteLayout.SetLayoutBounds(im, new Rectangle(Tools.Width - 50, Tools.TopWindow, 40, 40));
                al.Children.Add(im);
            }

            // An empty caption skips the label. Otherwise a centered bold label fills the strip
            // between the images, from x 50 with width Width - 100.
            if (cap != "")
            {
                RLabel lb = Utils.FindByClassName(al, "caption") as RLabel;
                if (lb == null)
                {
                    lb = new RLabel();
                }
                lb.Text = cap;
                lb.FontSize = Tools.lFontSmall;
                lb.ClassId = "caption";
                lb.FontAttributes = FontAttributes.Bold;
                lb.HorizontalTextAlignment = TextAlignment.Center;
                lb.VerticalTextAlignment = TextAlignment.Center;
                lb.TextColor = Color.FromHex(Tools.ColorRenlevexText);
                AbsoluteLayout.SetLayoutBounds(lb, new Rectangle(50, Tools.TopWindow, Tools.Width - 100, 40));
                al.Children.Add(lb);
            }
        }

        /// <summary>
        /// флаг 1 - карта с маркером, 2 - карта с полигонами
        /// </summary>
        public static TornevioPopup MapCard(int flag, ContentPage page, string caption, double lat, double lon, Action<double, double, string> userClick  = null, 
            List<Dictionary<string, object>> poligons = null)
        {
            // The popup is shown with a screen-high spacer and its scroll is then hidden. The map
            // is placed in pop.Body over the scroll's bounds, so it takes the scroll's area.
            TornevioPopup pop = new TornevioPopup("mapCard", page.Content as AbsoluteLayout, caption, Tools.ColorRenlevexFrame, true, true);
            pop.MainScroll.ChildAddSpace(Tools.Height);
            pop.Show();

            pop.MainScroll.IsVisible = false;

            TornevioMap map = null;

            // Flag 1 shows a marker with caption as its title. Flag 2 draws the polygons, and each
            // tap looks up the Price of the polygon it falls in.
            map = new TornevioMap(page, delegate (Dictionary<string, object> d) {
                // The "MAPREADY" action draws the content and centers the map. Any other action is
                // treated as a tap carrying Latitude and Longitude.
                if (Tools.DicValueString(d, "action") == "MAPREADY")
                {
                    // A zero latitude means no position was given, so the stored device
                    // coordinates are used. Because lat and lon are captured, the later centering
                    // and taps see the new values.
                    if (lat == 0)
                    {
                        lat = Tools.ToDouble(Tools.gLatitude);
                        lon = Tools.ToDouble(Tools.gLongitude);
                    }
              

                    if (flag == 1)
                    {
                        map.PinAdd(1, lat, lon, caption, new Dictionary<string, object>());
                    }

                    // Polygons are drawn only when a stored latitude exists, and poligons must be
                    // non-null in this mode.
                    if (flag == 2 && Tools.gLatitude != "")
                    {
                        // Colors cycle through MyColor: with 3 colors and 5 polygons the indices
                        // are 0, 1, 2, 0, 1. Each color gets two ARGB forms, with hex alpha "22"
                        // and "40".
                        int i = 0;
                        foreach (Dictionary<string, object> dd in poligons)
                        {
                            i++;
                            if (i > Tools.MyColor.Length)
                            {
                                i = 1;
                            }
                            List<Dictionary<string, object>> l = Utils.DatasetFromString(Tools.DicValueString(dd, "Points"), "", "");
                            map.PoligonAdd(l, Color.FromHex("22" + Tools.MyColor[i - 1]), Color.FromHex("40" + Tools.MyColor[i - 1])); ;
                        }
                    }

                    // Centering waits 500 ms after the map is ready. Returning false makes the
                    // timer run only once.
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        map.Center(lat, lon, 1);
                        return false;
                    });
                    return;
                }

                // A tap in polygon mode moves the cursor and takes the Price of the first polygon
                // containing the point, or "" if none contains it. It then calls userClick, which
                // must be non-null in this mode.
                if (flag == 2)
                {
                    lat = Tools.DicValueDouble(d, "Latitude");
                    lon = Tools.DicValueDouble(d, "Longitude");
                    map.MoveCursor(lat, lon);

                    string price = "";
                    foreach (Dictionary<string, object> dd in poligons)
                    {
                        List<Dictionary<string, object>> l = Utils.DatasetFromString(Tools.DicValueString(dd, "Points"), "", "");
                        if (map.PointInPolygon(l, lat, lon))
                        {
                            price = Tools.DicValueString(dd, "Price");
                            break;
                        }
                    }
                    userClick(lat, lon, price);

                }
            }, lat, lon );

            pop.Body.Children.Add(map);
            AbsoluteLayout.SetLayoutBounds(map, pop.MainScroll.Bounds);
            // Resize passes the scroll's width and height to the map, matching the layout bounds
            // set just above.
            map.Resize(pop.MainScroll.Bounds.Width, pop.MainScroll.Bounds.Height);

            // The popup is returned so the caller can close it or read what the user chose through
            // userClick.
            return pop;
        }

    }
}
