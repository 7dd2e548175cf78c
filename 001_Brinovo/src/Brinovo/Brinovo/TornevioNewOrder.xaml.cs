/*
 * Builds the new-order screen for one office and submits the order. ReloadOrder fetches the basket
 * order and the delivery options. It then loads the addresses of the selected delivery through
 * ReloadAddress and ReloadAddress2, and refreshes coupons when CheckCupon finds any on the items.
 * It ends in UpdateOrder, which clears and redraws the scroll view from gOrder and gDic. Popups
 * for coupons, bonuses, delivery, addresses and comments write their choices into gDic, then call
 * UpdateOrder for a local redraw or ReloadOrder for a server round trip. gPopup is shared by the
 * coupon popup and the delivery-variants popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TornevioNewOrder : ContentPage
    {
        /// <summary>
        /// Page-wide state bag. It starts as a copy of the constructor argument and collects the
        /// office id, the chosen delivery and address ids, point names, bonus, comment, car id,
        /// insurance, date and the permission flags parsed from the order. Most methods read and
        /// write it by string key, so a key written in one method is the input of another.
        /// </summary>
        private Dictionary<string, object> gDic;
        /// <summary>
        /// Last parsed response of the Basket/Order request. UpdateOrder reads items, totals,
        /// delivery price, token, flags and the bonus limit from it. It is replaced on every
        /// ReloadOrder.
        /// </summary>
        private Dictionary<string, object> gOrder;
        /// <summary>
        /// Car chosen in the check-car menu, or null when none is chosen. It survives redraws and
        /// changes only through the SelectCarCard callback.
        /// </summary>
        private Dictionary<string, object> gCheckCar;
        /// <summary>
        /// Delivery options parsed from Delivery/Available. RebuildDeliveryCard iterates it, so the
        /// delivery popup depends on an earlier ReloadOrder that received a list rather than an
        /// object.
        /// </summary>
        private List<Dictionary<string, object>> gDeliveryList;
        /// <summary>
        /// Saved addresses for the current delivery. ReloadAddress2 rebuilds it, and it is shown as
        /// the menu for type "0" deliveries.
        /// </summary>
        private List<Dictionary<string, object>> gAddressList;
        /// <summary>
        /// Pickup points from Delivery/Points. ReloadAddress loads them only for type "2"
        /// deliveries, and ReloadAddress2 and RebuildDeliveryCard search them by PointId.
        /// </summary>
        private List<Dictionary<string, object>> gPointsList;
        /// <summary>
        /// Coupons returned by TornevioTools.CuponReload. Each entry also gets a "checked" key
        /// while it is drawn.
        /// </summary>
        private List<Dictionary<string, object>> gCuponList;
        /// <summary>
        /// Regions and cities for the new-address form. Null means they are not loaded for the
        /// current country or region, and the region and city pickers ignore focus until they are
        /// set.
        /// </summary>
        private List<Dictionary<string, object>> gRegionList;
        private List<Dictionary<string, object>> gCityList;
        /// <summary>
        /// True until the first OnAppearing, so the order loads once per page instance and not
        /// again when the page reappears.
        /// </summary>
        private bool gStarting;
        /// <summary>
        /// Popup currently drawn by CuponCardShow or RebuildDeliveryCard. Both redraw into it, so
        /// it must hold the matching popup whenever they are called.
        /// </summary>
        private Common.TornevioPopup gPopup;
        /// <summary>
        /// Menu of addresses or pickup points inside the delivery popup, replaced on each
        /// RebuildDeliveryCard.
        /// </summary>
        private Common.TornevioMenu gDeliveryMenu;
        /// <summary>
        /// Coupon ids tied to the order. CheckCupon fills it with item DiscountIds, UpdateOrder
        /// swaps coupon DiscountIds for their Ids, and the coupon picker edits it in place.
        /// UpdateOrder reads its Count, so CheckCupon must have run before the first redraw.
        /// </summary>
        private List<string> gCuponListInUse;

        /// <summary>
        /// Takes the office dictionary, which may be null. The page works on a new dictionary
        /// holding its entries, so keys written later do not reach the caller's dictionary.
        /// </summary>
        public TornevioNewOrder(Dictionary<string, object> dic)
        {
            // Set before anything else so the first OnAppearing performs the initial load.
            gStarting = true;
            InitializeComponent();
            if (dic != null)
            {
                gDic = new Dictionary<string, object>(dic);
            }
            else
            {
                gDic = new Dictionary<string, object>();
            }
            // The car-check flag starts off; UpdateOrder later sets it from the order flags.
            gDic["selectcarchecked"] = false;
            // The office id comes from the argument's "Id" key and is used in every request URL
            // and payload below.
            gDic["OfficeId"] = Common.Tools.DicValueString(gDic, "Id");
            NavigationPage.SetHasNavigationBar(this, false);
            // Requests full-screen modal presentation on iOS; the navigation bar is hidden because
            // the caption drawn below carries its own back action.
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<Xamarin.Forms.PlatformConfiguration.iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);
            scrlG.BackgroundColor = Color.FromHex(Common.Tools.ColorRenlevexBackground);
            BackgroundColor = Color.FromHex(Common.Tools.ColorRenlevexBackground);
            TornevioTools.BottomMenu(main, "", null);
            // The caption's back image pops this page off the navigation stack.
            TornevioTools.TornevioCaption(main, "НОВЫЙ ЗАКАЗ", Common.Tools.ColorRenlevexScheme + "renlevex_popup_back.png", null, (url) =>
            {
                Navigation.PopAsync();
            });
            SizeChanged += delegate
            {
                // Keeps the scroll view between the top grid and the bottom bars on every resize.
                // With Height 800, BottomTabBar 50, TopGrid 80 and BottomWindow 20, the scroll
                // view starts at y 80 and is 650 high.
                AbsoluteLayout.SetLayoutBounds(scrlG, new Rectangle(0, Common.Tools.TopGrid, Width, Height - App.BottomTabBar - Common.Tools.TopGrid - Common.Tools.BottomWindow));
            };
        }

        /// <summary>
        /// The status bar style is reapplied on each appearance, but the order loads only the first
        /// time. Later refreshes come from ReloadOrder calls made by the page's own popups.
        /// </summary>
        protected override void OnAppearing()
        {
            Common.PlatformApp.StatusBarStyle(Common.Tools.ColorThemeDark);
            if (!gStarting)
            {
                return;
            }
            gStarting = false;
            ReloadOrder();
        }

        /// <summary>
        /// Rebuilds gCuponListInUse from scratch from the order items and reports whether any item
        /// carries a discount. Items without a DiscountId are skipped and repeats are added once.
        /// Two items with DiscountId "5" and one with "9" give the list ["5","9"] and return true.
        /// An empty Items value gives an empty list and false.
        /// </summary>
        private bool CheckCupon()
        {
            gCuponListInUse = new List<string>();
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            if (Common.Tools.DicValueString(gOrder, "Items") != "")
            {
                items = Common.Utils.DatasetFromString(Common.Tools.DicValueString(gOrder, "Items"), "", "");
            }
            foreach (Dictionary<string,object> item in items)
            {
                if (Common.Tools.DicValueString(item, "DiscountId") != "")
                {
                    // IndexOf keeps the list free of duplicates.
                    if (gCuponListInUse.IndexOf(Common.Tools.DicValueString(item, "DiscountId")) < 0)
                    {
                        gCuponListInUse.Add(Common.Tools.DicValueString(item, "DiscountId"));
                    }
                }
            }
            return gCuponListInUse.Count > 0;
        }

        /// <summary>
        /// Starts the full refresh chain: order, then delivery options, then the addresses of the
        /// selected delivery, then coupons, then UpdateOrder. Each step runs in the previous
        /// request's success callback. A failed request goes to Error instead of the next step.
        /// </summary>
        private void ReloadOrder()
        {
            Common.Tools.Waiting(this, true);
            // Shows the waiting indicator for the whole chain. The branches below hide it either
            // directly, through ReloadAddress or through Error.
            string url = Common.Tools.urlroot2 + "Basket/Order/" + Common.Tools.DicValueString(gDic, "OfficeId");
            // The display fields of the delivery are blanked before the requests, so UpdateOrder
            // shows no names from a previous delivery. The DeliveryID key itself is not cleared
            // here.
            gDic["DeliveryName"] = "";
            gDic["DeliveryAddress"] = "";
            gDic["DeliveryWorkTime"] = "";
            gDic["DeliveryPointName"] = "";
            Common.Utils.GetUrlContent(url, (st) =>
            {
                // A message in the order response is shown, but the chain continues, so the rest
                // of the page still loads.
                gOrder = Common.Utils.DictFromString(st, "", "");
                if (Common.Tools.DicValueString(gOrder, "Message") != "")
                {
                    Error(Common.Tools.DicValueString(gOrder, "Message"));
                }
                // The url variable is reused for the second request; the first request's callback
                // has already run when it is reassigned.
                url = Common.Tools.urlroot2 + "Delivery/Available/" + Common.Tools.DicValueString(gDic, "OfficeId");
                Common.Utils.GetUrlContent(url, (st2) =>
                {
                    // A response starting with '{' is an object rather than the expected list, so
                    // no delivery list is parsed. The page still checks coupons and redraws with
                    // whatever gDeliveryList and delivery keys it already had.
                    if (st2 != "" && st2[0] == '{')
                    {
                        // The message shown in this branch comes from App.BasketDic rather than
                        // from st2.
                        if (Common.Tools.DicValueString(App.BasketDic, "Message") != "")
                        {
                            Error(Common.Tools.DicValueString(App.BasketDic, "Message"));
                        }
                        if (CheckCupon())
                        {
                            TornevioTools.CuponReload(Common.Tools.DicValueString(gDic, "OfficeId"), (li) =>
                            {
                                gCuponList = new List<Dictionary<string, object>>(li);
                                UpdateOrder();
                            });
                        }
                        else
                        {
                            UpdateOrder();
                        }
                        return;
                    }
                    // Each option is parsed into gDeliveryList, which RebuildDeliveryCard later
                    // draws.
                    gDeliveryList = Common.Utils.DatasetFromString(st2, "", "");
                    foreach (Dictionary<string, object> d in gDeliveryList)
                    {
                        // The first option flagged IsSelected becomes the current delivery. Its
                        // address reads as not specified until ReloadAddress2 finds a selected
                        // saved address. With no flagged option, the delivery keys keep their
                        // earlier values.
                        if (Common.Tools.ToBoolean(Common.Tools.DicValueString(d, "IsSelected")))
                        {
                            gDic["DeliveryID"] = Common.Tools.DicValueString(d, "DeliveryID");
                            gDic["DeliveryType"] = Common.Tools.DicValueString(d, "Type");
                            gDic["DeliveryName"] = Common.Tools.DicValueString(d, "DeliveryName");
                            gDic["DeliveryAddress"] = "Адрес не указан";
                            break;
                        }
                    }
                    // When a delivery id is known, its addresses load before the redraw.
                    // ReloadAddress hides the waiting indicator itself before calling back.
                    if (Common.Tools.DicValueString(gDic, "DeliveryID") != "")
                    {
                        ReloadAddress(Common.Tools.DicValueString(gDic, "DeliveryType"), Common.Tools.DicValueString(gDic, "DeliveryID"), () =>
                        {
                            if (CheckCupon())
                            {
                                TornevioTools.CuponReload(Common.Tools.DicValueString(gDic, "OfficeId"), (li) =>
                                {
                                    gCuponList = new List<Dictionary<string, object>>(li);
                                    UpdateOrder();
                                });
                            }
                            else
                            {
                                UpdateOrder();
                            }
                        });
                    }
                    else
                    {
                        // There is no delivery to resolve, so the waiting indicator is hidden here
                        // before the coupon check and redraw.
                        Common.Tools.Waiting(this, false);
                        if (CheckCupon())
                        {
                            TornevioTools.CuponReload(Common.Tools.DicValueString(gDic, "OfficeId"), (li) =>
                            {
                                gCuponList = new List<Dictionary<string, object>>(li);
                                UpdateOrder();
                            });
                        }
                        else
                        {
                            UpdateOrder();
                        }
                    }
                }, Error, App.Maintoken);
            }, Error, App.Maintoken);
        }

        /// <summary>
        /// Shows the bonus popup. count is the maximum the order allows, and bonus is the amount
        /// currently applied. fin receives the chosen amount, capped at count. A call while
        /// TornevioPopupCheck reports a "Bonuce" popup does nothing.
        /// </summary>
        private void BonusUsePopup(double count, double bonus, Action<double> fin)
        {
            if (Common.Tools.TornevioPopupCheck(main, "Bonuce"))
            {
                return;
            }
            Common.TornevioPopup pop = new Common.TornevioPopup("Bonuce", main, "Использование бонусов", Common.Tools.ColorRenlevexFrame, true, true);
            Common.RScrollView scr = pop.MainScroll;
            string st;
            st = "Укажите количество бонусов, которые вы хотите потратить (максимум " + count.ToString() + " " + App.Cash + ")";
            Dictionary<string, object> arg = new Dictionary<string, object>() { { "caption", st }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "rightmargin", 40 } };
            scr.ChildAdd(new Common.TornevioCell("", arg), 20);
            // When nothing is applied yet, the field is prefilled with the maximum. With bonus 0
            // and count 300, the field shows "300", and 300 is applied if the user does not edit
            // it.
            string bs = bonus.ToString();
            if (bs == "0")
            {
                bs = count.ToString();
                bonus = count;
            }
            // Each edit callback re-parses the text into the captured bonus, so Apply uses the
            // last typed value.
            Common.TornevioEdit ed = new Common.TornevioEdit(Common.TornevioEditType.Edit, "", bs, Common.Tools.Width - 40, (i1, s1, e1) =>
            {
                bonus = Common.Tools.ToDouble(e1.Edit1.Text);
            });
            ed.SetEditMask(Common.TornevioEditMask.Number);
            pop.MainScroll.ChildAdd(ed, 20);
            pop.MainScroll.ChildAddSpace(Common.Tools.Height / 2);
            pop.MainScroll.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Blue, "Применить", Common.Tools.Width - 40, (o, e) =>
            {
                pop.Close();
                // Amounts above the limit are cut down: typing 800 with count 500 passes 500 to
                // fin. Lower values pass through unchanged.
                if (bonus > count)
                {
                    bonus = count;
                }
                fin(bonus);
            }), 20);
            pop.MainScroll.ChildAddSpace(20);
            pop.Show();
        }

        /// <summary>
        /// Redraws the whole page from gOrder and gDic. It runs after every reload and after each
        /// local choice (bonus, car, comment), so anything held only in cells is lost on the next
        /// call; lasting state lives in gDic or the g fields. Nothing is drawn when the order has
        /// no Items.
        /// </summary>
        private void UpdateOrder()
        {
            // Clears every previously drawn row, so each call starts from an empty scroll view.
            scrlG.ChildClear();
            Dictionary<string, object> office = Common.Utils.DictFromString(Common.Tools.DicValueString(gOrder, "Office"), "", "");
            string rub = "";
            // Local copy of the applied bonus. The bonus button, the sum row and the order payload
            // all capture this variable. The bonus popup writes both it and gDic before redrawing.
            double bonus = Common.Tools.DicValueDouble(gDic, "Bonus");
            if (Common.Tools.DicValueString(gOrder, "Items") != "")
            {
                List<Dictionary<string, object>> ds = Common.Utils.DatasetFromString(Common.Tools.DicValueString(gOrder, "Items"), "", "");
                scrlG.FrameStart(null, false);
                scrlG.ChildAddLabel("Состав заказа", "BigBold", Common.Tools.ColorRenlevexText, TextAlignment.Start, null, null);
                scrlG.ChildAddSpace(10);
                // discount sums the per-item difference between base and final totals. n counts
                // drawn items so that no separator follows the last one.
                double discount = 0;
                int n = 0;
                foreach (Dictionary<string, object> d in ds)
                {
                    n++;
                    scrlG.ChildAdd(new Common.TornevioCell(Common.Utils.JsonFromObject(office, false), new Dictionary<string, object>() { { "caption", Common.Tools.DicValueString(d, "CatalogName") + " " + Common.Tools.DicValueString(d, "PartNumber") }, { "captionstyle", "Bold" }, { "captioncolor", Common.Tools.ColorRenlevexText }, { "detail", Common.Tools.DicValueString(d, "Description") }, { "detailcolor", Common.Tools.ColorRenlevexGrayText }, { "right", Common.Tools.DicValueString(d, "Count") + " шт." }, { "rightcolor", Common.Tools.ColorRenlevexGrayText }, { "rightmargin", 40 }, { "rightvalign", "end" }, { "height", 40 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame } }));
                    string basetotal = Common.Tools.DicValueString(d, "Total");
                    if (Common.Tools.ToDouble(Common.Utils.JustSignes(Common.Tools.DicValueString(d, "BaseTotal"), "01234567890.,")) > 0)
                    {
                        basetotal = Common.Tools.DicValueString(d, "BaseTotal");
                        discount += Common.Tools.ToDouble(Common.Utils.JustSignes(Common.Tools.DicValueString(d, "BaseTotal"), "01234567890.,")) - Common.Tools.ToDouble(Common.Utils.JustSignes(Common.Tools.DicValueString(d, "Total"), "01234567890.,"));
                    }
                    scrlG.ChildAdd(new Common.TornevioCell(Common.Utils.JsonFromObject(office, false), new Dictionary<string, object>() { { "right", basetotal }, { "rightstyle", "BigBold" }, { "rightcolor", Common.Tools.ColorRenlevexText }, { "leftmargin", 30 }, { "rightmargin", 40 }, { "height", 40 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame } }));
                    // The currency suffix is taken once, from the first item: the last
                    // space-separated token of its Total, so "1 000 р." yields "р.". It is
                    // appended to the bonus, discount and sum rows.
                    if (rub == "")
                    {
                        string[] rubs = Common.Tools.DicValueString(d, "Total").Split(' ');
                        if (rubs.Length > 0)
                        {
                            rub = rubs[rubs.Length - 1];
                        }
                    }
                    // Separators go between item rows only.
                    if (n < ds.Count)
                    {
                        scrlG.ChildAddSeparator(0);
                    }
                }
                // Only coupons tied to the order are listed. A non-empty in-use list means
                // ReloadOrder called CuponReload before this redraw, which set gCuponList.
                if (gCuponListInUse.Count > 0)
                {
                    foreach (Dictionary<string, object> di in gCuponList)
                    {
                        // A coupon matches by its DiscountId or by its Id. Matches of type "Cupon"
                        // have their DiscountId replaced by their Id in the in-use list, so the
                        // coupon picker, which compares Ids, shows them checked. The loop iterates
                        // gCuponList, not the list it edits.
                        if (gCuponListInUse.IndexOf(Common.Tools.DicValueString(di, "DiscountId")) >= 0 || gCuponListInUse.IndexOf(Common.Tools.DicValueString(di, "Id")) >= 0)
                        {
                            if (Common.Tools.DicValueString(di, "DiscountType") == "Cupon")
                            {
                                gCuponListInUse.Remove(Common.Tools.DicValueString(di, "DiscountId"));
                                gCuponListInUse.Add(Common.Tools.DicValueString(di, "Id"));
                            }
                            scrlG.ChildAddSpace(10);
                            di["checked"] = true;
                            scrlG.ChildAdd(new Common.TornevioCell(Common.Utils.JsonFromObject(di, false), di, false, (s1, o, s2) =>
                            {
                                // Any event from an applied-coupon cell sends DELETE to the coupon
                                // apply endpoint with only the office id, then reloads the whole
                                // order.
                                string url = Common.Tools.urlroot2 + "Basket/Discount/Coupons/Apply";
                                Dictionary<string, object> dic = new Dictionary<string, object>() { { "OfficeId", Common.Tools.DicValueString(gDic, "OfficeId") } };
                                Common.Utils.DeleteUrlContent(url, (st) =>
                                {
                                    Dictionary<string, object> d = Common.Utils.DictFromString(st, "", "");
                                    if (Common.Tools.DicValueString(d, "Message") != "")
                                    {
                                        Error(Common.Tools.DicValueString(App.BasketDic, "Message"));
                                    }
                                    ReloadOrder();
                                }, Error, Common.Utils.JsonFromObject(dic, false), App.Maintoken);
                            }));
                        }
                    }
                }
                // The bonus row appears only when a bonus is applied and shows it as a negative
                // amount with the currency suffix.
                if (bonus > 0)
                {
                    scrlG.ChildAdd(new Common.TornevioCell("dprice", new Dictionary<string, object>() { { "caption", "Бонусы" }, { "captionstyle", "Bold" }, { "right", (-bonus).ToString("# ##0") + " " + rub }, { "rightcolor", Common.Tools.ColorRenlevexText }, { "rightstyle", "Bigbold" }, { "height", 30 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "rightmargin", 40 } }));
                }
                // Delivery price and discount share one block, added only if either is present, so
                // the space after it appears once.
                if (Common.Tools.DicValueString(gOrder, "DeliveryPrice") != "" || discount > 0)
                {
                    if (Common.Tools.DicValueString(gOrder, "DeliveryPrice") != "")
                    {
                        scrlG.ChildAdd(new Common.TornevioCell("dprice", new Dictionary<string, object>() { { "caption", "Стоимость доставки" }, { "captionstyle", "Bold" }, { "right", Common.Tools.DicValueString(gOrder, "DeliveryPrice") }, { "rightcolor", Common.Tools.ColorRenlevexText }, { "rightstyle", "BigBold" }, { "height", 30 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "rightmargin", 40 } }));
                    }
                    if (discount > 0)
                    {
                        scrlG.ChildAdd(new Common.TornevioCell("disc", new Dictionary<string, object>() { { "caption", "Скидка" }, { "captionstyle", "Bold" }, { "right", (-discount).ToString("# ##0") + " " + rub }, { "rightcolor", Common.Tools.ColorRenlevexAlert }, { "rightstyle", "BigBold" }, { "height", 30 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "rightmargin", 40 } }));
                    }
                    scrlG.ChildAddSpace(10);
                }
                scrlG.ChildAddSeparator(10);
                // The sum shown is TotalWithDelivery minus the applied bonus; the discount
                // computed above is displayed but not subtracted. For example, 5000 with a 300
                // bonus shows 4700 followed by the currency suffix.
                scrlG.ChildAdd(new Common.TornevioCell("total", new Dictionary<string, object>() { { "caption", "Сумма заказа" }, { "captionstyle", "Bold" }, { "right", (Common.Tools.ToDouble(Common.Utils.JustSignes(Common.Tools.DicValueString(gOrder, "TotalWithDelivery"), "01234567890.,")) - bonus).ToString("# ##0") + " " + rub }, { "rightstyle", "BigBold" }, { "rightcolor", Common.Tools.ColorRenlevexBlue }, { "rightmargin", 40 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame } }));
                scrlG.ChildAddSpace(10);
                //coupon
                scrlG.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.DotPopup, "Применить скидочный купон", Common.Tools.Width - 60, (o, e) =>
                {
                    // The coupon list is fetched again before the picker opens. The in-use list is
                    // passed by reference, so the picker edits it directly.
                    Common.Tools.Waiting(this, true);
                    TornevioTools.CuponReload(Common.Tools.DicValueString(gDic, "OfficeId"), (li) =>
                    {
                        Common.Tools.Waiting(this, false);
                        gCuponList = new List<Dictionary<string, object>>(li);
                        CuponCardShow(true, gCuponListInUse);
                    });
                }), 10);
                scrlG.ChildAddSpace(10);
                // The bonus button appears only when the order allows a bonus discount;
                // MaxBonusDiscount is the cap passed to the popup.
                if (Common.Tools.DicValueDouble(gOrder, "MaxBonusDiscount") > 0)
                {
                    scrlG.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.DotPopup, "Использовать бонусы", Common.Tools.Width - 60, (o, e) =>
                    {
                        BonusUsePopup(Common.Tools.DicValueDouble(gOrder, "MaxBonusDiscount"), bonus, (double b) =>
                        {
                            // The chosen amount is also stored in gDic, because the redraw reads
                            // gDic back into a new local bonus.
                            bonus = b;
                            gDic["Bonus"] = bonus;
                            UpdateOrder();
                        });
                    }), 10);
                    scrlG.ChildAddSpace(10);
                }
                scrlG.FrameEnd();
                //delivery
                scrlG.FrameStart(null, false);
                scrlG.ChildAddLabel("Доставка", "BigBold", Common.Tools.ColorRenlevexText, TextAlignment.Start, null, null);
                // The order token is copied into gDic so the submit handler can send it.
                gDic["Token"] = Common.Tools.DicValueString(gOrder, "Token");
                Dictionary<string, object> deliverydate = Common.Utils.DictFromString(Common.Tools.DicValueString(gOrder, "DeliveryDate"), "", "");
                // An empty value under the "token" key is reported as an event naming the
                // procedure and the order URL; drawing continues regardless.
                if (Common.Tools.DicValueString(gOrder, "token") == "")
                {
                    Common.Tools.ToEventBrinovo(new Dictionary<string, object>() { { "Procedure", "OnBasketOk" }, { "Problem", "Empty token" }, { "url", "Basket/Order/" + Common.Tools.DicValueString(gDic, "OfficeId") } });
                }
                // OrderFlags is a bit set: 1 allows ordering, 2 requires a car check, 4 allows
                // delivery insurance, 8 shows the car selector, and 16 allows a delivery date.
                // OrderFlags 13 (1+4+8) enables ordering, insurance and the car selector and
                // leaves the other two off.
                int flags = Common.Tools.ToInt(Common.Tools.DicValueString(gOrder, "OrderFlags"));
                gDic["canorder"] = ((flags & 1) != 0);
                gDic["selectcarchecked"] = ((flags & 2) != 0);
                gDic["caninsuredelivery"] = ((flags & 4) != 0);
                gDic["selectcarenabled"] = ((flags & 8) != 0);
                gDic["cansetdeliverydate"] = ((flags & 16) != 0);
                gDic["deliverydatemin"] = Common.Tools.DicValueString(deliverydate, "Min");
                gDic["deliverydatemax"] = Common.Tools.DicValueString(deliverydate, "Max");
                // Insurance is reset to off on every redraw; the toggle below changes only its own
                // cell.
                gDic["DeliveryInsure"] = false;
                // When a car check is required and App.Car is set, the car fields are refreshed
                // from App.Car, but only if a car caption is already stored in gDic.
                if ((bool)gDic["selectcarchecked"])
                {
                    if (App.Car != null)
                    {
                        if (Common.Tools.DicValueString(gDic, "carCaption") != "")
                        {
                            gDic["carCaption"] = Common.Tools.DicValueString(App.Car, "Title");
                            gDic["carDetail"] = Common.Tools.DicValueString(App.Car, "Year") + "\n" + Common.Tools.DicValueString(App.Car, "Vin");
                            gDic["carImage"] = Common.Tools.CorrectUrl(Common.Tools.DicValueString(App.Car, "ImageLargeUri"), true);
                            gDic["carId"] = Common.Tools.DicValueString(App.Car, "CarId");
                        }
                    }
                }
                string cap = "Выбрать вариант доставки";
                scrlG.ChildAddSpace(10);
                // The delivery summary appears only once a delivery id is stored; without one,
                // only the choose-delivery button is drawn.
                if (Common.Tools.DicValueString(gDic, "DeliveryId") != "")
                {
                    string ddetail = Common.Tools.DicValueString(gDic, "DeliveryPointName");
                    string address = Common.Tools.DicValueString(gDic, "DeliveryAddress");
                    string clr = Common.Tools.ColorRenlevexText;
                    // With neither a point name nor an address, a grey placeholder replaces the
                    // detail.
                    if (ddetail == "" && address == "")
                    {
                        ddetail = "Адрес не указан";
                        clr = Common.Tools.ColorRenlevexGrayText;
                    }
                    scrlG.ChildAdd(new Common.TornevioCell("delivery", new Dictionary<string, object>() { { "caption", Common.Tools.DicValueString(gDic, "DeliveryName") }, { "captionstyle", "Bold" }, { "detail", ddetail }, { "detail2", address }, { "detailcolor", clr }, { "detail2color", clr }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "rightmargin", 40 } }));
                    if (Common.Tools.DicValueString(gDic, "DeliveryWorktime") != "")
                    {
                        scrlG.ChildAdd(new Common.TornevioCell("worktime", new Dictionary<string, object>() { { "caption", Common.Tools.DicValueString(gDic, "DeliveryWorktime") }, { "captioncolor", Common.Tools.ColorRenlevexText }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "image", Common.Tools.ColorRenlevexScheme + "renlevex_time.png" }, { "rightmargin", 40 } }));
                    }
                    scrlG.ChildAddSpace(10);
                    if (Common.Tools.DicValueString(gDic, "Latitude") != "")
                    {
                        scrlG.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.DotPopup, "Показать на карте", Common.Tools.Width - 40, (o, e) =>
                        {
                            Common.PlatformApp.MapPermission((result) =>
                            {
                                if (result)
                                {
                                    TornevioTools.MapCard(1, this, ddetail, Common.Tools.ToDouble(Common.Tools.DicValueString(gDic, "Latitude")), Common.Tools.ToDouble(Common.Tools.DicValueString(gDic, "Longitude")), null);
                                }
                                else
                                {
                                    Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Карта", "Не удалось получить разрешение на все права для показа карты. Проверьте разрешения в программе Настройка!", "OK", "", null);
                                }
                            });
                        }, Common.Tools.ColorRenlevexScheme + "renlevex_mappoint.png"), 10);
                        scrlG.ChildAddSpace(10);
                    }
                    // The button caption switches to "choose another" once a saved user address id
                    // is known.
                    if (Common.Tools.DicValueString(gDic, "DeliveryUserAddressId") != "")
                    {
                        cap = "Выбрать другой вариант доставки";
                    }
                }
                scrlG.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.DotPopup, cap, Common.Tools.Width - 60, (o, e) =>
                {
                    // With a delivery chosen, addresses are reloaded first so the popup shows
                    // current data. Both paths refuse to open a second "VarDelivery" popup and
                    // store the new popup in gPopup before RebuildDeliveryCard draws into it.
                    if (Common.Tools.DicValueString(gDic, "DeliveryId") != "")
                    {
                        ReloadAddress(Common.Tools.DicValueString(gDic, "DeliveryType"), Common.Tools.DicValueString(gDic, "DeliveryID"), () =>
                        {
                            if (Common.Tools.TornevioPopupCheck(main, "VarDelivery"))
                            {
                                return;
                            }
                            gPopup = new Common.TornevioPopup("VarDelivery", main, "Варианты доставки", Common.Tools.ColorRenlevexFrame, false, true);
                            RebuildDeliveryCard();
                            gPopup.Show();
                        });
                    }
                    else
                    {
                        if (Common.Tools.TornevioPopupCheck(main, "VarDelivery"))
                        {
                            return;
                        }
                        gPopup = new Common.TornevioPopup("VarDelivery", main, "Варианты доставки", Common.Tools.ColorRenlevexFrame, false, true);
                        RebuildDeliveryCard();
                        gPopup.Show();
                    }
                }), 10);
                scrlG.ChildAddSpace(10);
                scrlG.FrameEnd();
                //Check car
                if (Common.Tools.DicValueBoolean(gDic, "selectcarenabled"))
                {
                    scrlG.ChildAddSpace(10);
                    scrlG.ChildAddLabel("Проверка для ТС", "Bold", Common.Tools.ColorRenlevexText, TextAlignment.Center, null, null);
                    List<Dictionary<string, object>> cars = new List<Dictionary<string, object>>();
                    // The car selector is a one-item menu showing the chosen car or a placeholder;
                    // tapping it opens SelectCarCard.
                    if (gCheckCar == null)
                    {
                        cars.Add(new Dictionary<string, object>() { { "caption", "Не выбрано" }, { "type", "MenuActive" }, { "rightimage", Common.Tools.ColorRenlevexScheme + "renlevex_dropdown.png" } });
                    }
                    else
                    {
                        cars.Add(new Dictionary<string, object>() { { "caption", Common.Tools.DicValueString(gCheckCar, "Title") }, { "type", "MenuActive" }, { "image", Common.Tools.CorrectUrl(Common.Tools.DicValueString(gCheckCar, "ImageLargeUri"), true) }, { "rightimage", Common.Tools.ColorRenlevexScheme + "renlevex_dropdown.png" } });
                    }
                    Common.TornevioMenu m = new Common.TornevioMenu(cars, (d5) =>
                    {
                        TornevioTools.SelectCarCard(this, (d6) =>
                        {
                            // A returned car becomes the check car, and its CarId becomes the
                            // DeliveryCarId sent with the order; null clears both. Either way the
                            // page redraws.
                            if (d6 != null)
                            {
                                gCheckCar = new Dictionary<string, object>(d6);
                                gDic["DeliveryCarId"] = Common.Tools.DicValueString(gCheckCar, "CarId");
                            }
                            else
                            {
                                gCheckCar = null;
                                gDic["DeliveryCarId"] = "";
                            }
                            UpdateOrder();
                        }, gCheckCar != null, false);
                    });
                    m.CenterContent();
                    scrlG.ChildAdd(m);
                }
                // The extra-data block is drawn only when the flags allow insurance or a date
                // choice.
                if (Common.Tools.DicValueBoolean(gDic, "caninsuredelivery") || Common.Tools.DicValueBoolean(gDic, "cansetdeliverydate"))
                {
                    scrlG.FrameStart(null, false);
                    scrlG.ChildAddLabel("Дополнительные данные", "BigBold", Common.Tools.ColorRenlevexText, TextAlignment.Start, null, null);
                    scrlG.ChildAddSpace(5);
                    if (Common.Tools.DicValueBoolean(gDic, "caninsuredelivery"))
                    {
                        scrlG.ChildAdd(new Common.TornevioCell("INSURE", new Dictionary<string, object>() { { "caption", "Застраховать груз" }, { "checked", Common.Tools.DicValueBoolean(gDic, "DeliveryInsure") }, { "height", 40 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "rightmargin", 40 } }, false, (s1, o, s2) =>
                        {
                            // Flips the insurance flag and redraws only this cell, because a full
                            // redraw would reset the flag to false.
                            gDic["DeliveryInsure"] = !Common.Tools.DicValueBoolean(gDic, "DeliveryInsure");
                            ((Common.TornevioCell)o).UpdateContent(new Dictionary<string, object>() { { "caption", "Застраховать груз" }, { "checked", Common.Tools.DicValueBoolean(gDic, "DeliveryInsure") }, { "height", 40 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "rightmargin", 40 } });
                        }));
                    }
                    if (Common.Tools.DicValueBoolean(gDic, "cansetdeliverydate"))
                    {
                        // The date cell shows the user's date or, before one is chosen, the first
                        // ten characters of the minimum date. These Substring calls need min and
                        // max strings of at least ten characters.
                        string day = Common.Tools.DicValueString(gDic, "DeliveryUserDate");
                        if (day == "")
                        {
                            day = Common.Tools.DicValueString(gDic, "deliverydatemin").Substring(0, 10);
                        }
                        scrlG.ChildAdd(new Common.TornevioCell("DELIVERYDATE", new Dictionary<string, object>() { { "caption", "Дата доставки" }, { "right", day }, { "rightstyle", "Bold" }, { "rightcolor", Common.Tools.ColorRenlevexBlue }, { "rightmargin", 40 }, { "height", 40 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame } }, false, (s1, o, s2) =>
                        {
                            // The calendar opens on the stored date and is limited to the first
                            // ten characters of the min and max values.
                            App.PopupCalendar(this, Common.Tools.DicValueString(gDic, "DeliveryUserDate"), Common.Tools.DicValueString(gDic, "deliverydatemin").Substring(0, 10), Common.Tools.DicValueString(gDic, "deliverydatemax").Substring(0, 10), (dat) =>
                            {
                                // The picked date is stored as dd.MM.yyyy, and the submit handler
                                // converts it back with ToDateTime. The cell is updated in place
                                // instead of redrawing the page.
                                gDic["DeliveryUserDate"] = dat.ToString("dd.MM.yyyy");
                                string newDay = Common.Tools.DicValueString(gDic, "DeliveryUserDate");
                                if (newDay == "")
                                {
                                    newDay = Common.Tools.DicValueString(gDic, "deliverydatemin").Substring(0, 10);
                                }
                                ((Common.TornevioCell)o).UpdateContent(new Dictionary<string, object>() { { "caption", "Дата доставки" }, { "right", newDay }, { "rightstyle", "Bold" }, { "rightcolor", Common.Tools.ColorRenlevexBlue }, { "rightmargin", 40 }, { "height", 40 } });
                            });
                        }));
                    }
                    scrlG.FrameEnd();
                }
                //comment
                string cmt = "Добавить комментарий к заказу";
                // A saved comment is shown above the button, and the button caption changes from
                // add to edit.
                if (Common.Tools.DicValueString(gDic, "OrderComment") != "")
                {
                    scrlG.ChildAdd(new Common.TornevioCell("comment", new Dictionary<string, object>() { { "caption", Common.Tools.DicValueString(gDic, "OrderComment") }, { "rightmargin", 20 } }, false, null), 10);
                    cmt = "Изменить комментарий к заказу";
                }
                else
                {
                    scrlG.ChildAddSpace(10);
                }
                scrlG.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Dot, cmt, Common.Tools.Width - 40, (o7, e7) =>
                {
                    Common.TornevioPopup ppcomment = new Common.TornevioPopup("commentpopup", main, "Комментарий к заказу", Common.Tools.ColorRenlevexFrame, true, true);
                    ppcomment.MainScroll.ChildAdd(new Common.TornevioCell("cmt", new Dictionary<string, object>() { { "caption", "Укажите комментарий к заказу" }, { "rightmargin", 20 }, { "height", 30 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame } }), 10);
                    ppcomment.MainScroll.ChildAdd(new Common.TornevioEdit(Common.TornevioEditType.Edit, "", Common.Tools.DicValueString(gDic, "OrderComment"), Common.Tools.Width - 20, (i8, s8, e8) =>
                    {
                        // Typed text is kept under the "commentpopup" key on each change and
                        // copied to OrderComment only by Save. Closing the popup any other way
                        // leaves the saved comment as it was.
                        if (s8 == "TextChanged")
                        {
                            gDic["commentpopup"] = e8.Edit1.Text;
                        }
                    }), 10);
                    ppcomment.MainScroll.ChildAddSpace(Common.Tools.Height / 2);
                    ppcomment.MainScroll.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Blue, "Сохранить", Common.Tools.Width - 20, (o9, e9) =>
                    {
                        // After saving, the page redraws so the new comment row and button caption
                        // appear.
                        gDic["OrderComment"] = Common.Tools.DicValueString(gDic, "commentpopup");
                        ppcomment.Close();
                        UpdateOrder();
                    }), 10);
                    ppcomment.MainScroll.ChildAddSpace(20);
                    ppcomment.Show();
                }), 20);
                scrlG.ChildAddSpace(20);
                // Tapping the agreement cell passes a fixed help page address to
                // PlatformApp.OpenUrl.
                scrlG.ChildAdd(new Common.TornevioCell("", new Dictionary<string, object>() { { "caption", "Нажимая кнопку \"Оформить заказ\" Вы подтверждаете, что согласны со всеми пунктами договора" }, { "detail", "cм. договор" }, { "detailcolor", Common.Tools.ColorRenlevexBlue }, { "rightmargin", 40 }, { "nextimage",  Common.Tools.ColorRenlevexScheme + "renlevex_detail.png"} }, true, (s1, o, s2) =>
                {
                    Common.PlatformApp.OpenUrl("https://www.autoparts.example/HelpLite/?Id=155");
                }), 20);
                //Make order
                if (Common.Tools.DicValueBoolean(gOrder, "CanOrder"))
                {
                    // Whether ordering is allowed comes from the order's CanOrder key; otherwise a
                    // disabled button with an empty handler is drawn in its place.
                    scrlG.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Blue, "Оформить заказ", Common.Tools.Width - 40, (o7, e7) =>
                    {
                        // Checks before posting: a car must be chosen when a car check is
                        // required, and a saved address id must be present. Each failure shows a
                        // message through Error and sends nothing.
                        if (Common.Tools.ToBoolean(Common.Tools.DicValueString(gDic, "selectcarchecked")) && Common.Tools.DicValueString(gDic, "DeliveryCarId") == "")
                        {
                            Error("Необходимо указать автомобиль для проверки соответствия содержимого заказа.");
                            return;
                        }
                        if (Common.Tools.DicValueString(gDic, "DeliveryUserAddressId") == "")
                        {
                            Error("Необходимо указать место получения заказа.");
                            return;
                        }
                        string url = Common.Tools.urlroot2 + "Order";
                        Dictionary<string, object> d = new Dictionary<string, object>();
                        d["AddressId"] = Common.Tools.DicValueString(gDic, "DeliveryUserAddressId");
                        d["DeliveryId"] = Common.Tools.DicValueString(gDic, "DeliveryId");
                        // Car, insurance and date are added to the payload only when they apply.
                        // Address, delivery, comment, token, office and bonus are always sent.
                        if (Common.Tools.DicValueString(gDic, "DeliveryCarId") != "")
                        {
                            d["CarId"] = Common.Tools.DicValueString(gDic, "DeliveryCarId");
                        }
                        d["Comments"] = Common.Tools.DicValueString(gDic, "OrderComment");
                        if (Common.Tools.DicValueBoolean(gDic, "caninsuredelivery"))
                        {
                            d["InsureDelivery"] = Common.Tools.DicValueBoolean(gDic, "DeliveryInsure");
                        }
                        if (Common.Tools.DicValueString(gDic, "DeliveryUserDate") != "")
                        {
                            d["DeliveryDate"] = Common.Tools.ToDateTime(Common.Tools.DicValueString(gDic, "DeliveryUserDate"));
                        }
                        d["Token"] = Common.Tools.DicValueString(gDic, "Token");
                        d["OfficeId"] = Common.Tools.DicValueString(gDic, "OfficeId");
                        // bonus is the local captured in this redraw, the same amount subtracted
                        // in the sum row.
                        d["Bonus"] = bonus;
                        Common.Tools.ToLogString("MakeOrderClick");
                        string s = Common.Utils.JsonFromObject(d, false);
                        // The shared error code is cleared before the request.
                        App.ErrorCode = 0;
                        Common.Tools.Waiting(this, true);
                        Common.Utils.PostUrlContent(url, (st) =>
                        {
                            Common.Tools.Waiting(this, false);
                            // App.Message turns the response into error text. Any non-empty text
                            // is shown as a warning, and the success handling is skipped.
                            string errmsg = App.Message(st);
                            if (errmsg != "")
                            {
                                Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Оформление заказа", errmsg, "OK", "", null);
                            }
                            else
                            {
                                Dictionary<string, object> order = Common.Utils.DictFromString(st, "", "");
                                string msg = "Заказ " + Common.Tools.DicValueString(order, "OrderID") + " успешно создан. ";
                                // Each reserve has an expiry date, and the earliest one sets the
                                // pay-by text. Starting from DateTime.MaxValue, reserves expiring
                                // at 18:00 and 12:00 leave 12:00, with fractions of a second
                                // dropped. With no reserves, the message carries only the order
                                // number.
                                List<Dictionary<string, object>> reserv = Common.Utils.DatasetFromString(Common.Tools.DicValueString(order, "Reserves"), "", "");
                                string mm = "";
                                DateTime etime = DateTime.MaxValue;
                                foreach (Dictionary<string, object> r in reserv)
                                {
                                    DateTime ed = Common.Tools.DicValueDate(r, "ExpiredDate");
                                    if (ed.CompareTo(etime) < 0)
                                    {
                                        etime = new DateTime(ed.Year, ed.Month, ed.Day, ed.Hour, ed.Minute, ed.Second);
                                        mm = "Заказ необходимо оплатить до " + etime.ToString("dd.MM.yyyy HH:mm") + ".";
                                    }
                                }
                                msg += mm;
                                Common.Tools.ToEvent("Tornevio_OrderAddOk");
                                // After the user closes the success dialog, the basket is reloaded
                                // and the app's main page is replaced by a new navigation page
                                // holding TornevioOrder, which drops this page and its stack.
                                Common.Tools.MessageDialog(Common.MessageDialogType.Info, "Оформление заказа", msg, "OK", "", (b) =>
                                {
                                    App.ReloadBasket(() =>
                                    {
                                        TornevioOrder f = new TornevioOrder(1, null);
                                        Application.Current.MainPage = new NavigationPage(f);
                                    });
                                });
                            }
                        }, async (st) =>
                        {
                            Common.Tools.Waiting(this, false);
                            // A failure first goes through the authorization check; the error is
                            // shown only when CheckAuthorize returns false.
                            if (!await App.CheckAuthorize(main, this, null, false))
                            {
                                Error(App.Message(st));
                            }
                        }, s, App.Maintoken);
                    }), 20);
                }
                else
                {
                    scrlG.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Disabled, "Оформить заказ", Common.Tools.Width - 40, (o7, e7) =>
                    {
                    }), 20);
                }
                scrlG.ChildAddSpace(20);
            }
        }

        /// <summary>
        /// Draws the coupon picker into gPopup. When show is true, a new popup is created and
        /// opened; when false, the existing one is redrawn and realigned, as after each tap or
        /// added coupon. cList is the list the picker edits; when opened from the order page, it is
        /// gCuponListInUse itself.
        /// </summary>
        private void CuponCardShow(bool show, List<string> cList)
        {
            if (show)
            {
                gPopup = new Common.TornevioPopup("CuponCard", main, "Применить скидочный купон", Common.Tools.ColorRenlevexFrame, true, true);
            }
            gPopup.MainScroll.ChildClear();
            foreach (Dictionary<string, object> di in gCuponList)
            {
                Action<Dictionary<string, object>> OnCuponClick = (di2) =>
                {
                    // Single selection: tapping the selected coupon (cList[0]) clears the choice,
                    // and tapping another replaces it. With cList ["a"], tapping "a" gives [] and
                    // tapping "b" gives ["b"]. The picker then redraws.
                    if (cList.Count > 0 && Common.Tools.DicValueString(di2, "Id") == cList[0])
                    {
                        cList.Clear();
                    }
                    else
                    {
                        cList.Clear();
                        cList.Add(Common.Tools.DicValueString(di2, "Id"));
                    }
                    CuponCardShow(false, cList);
                };
                // The checked state is read from gCuponListInUse, which reflects taps because
                // cList is that same list when the picker is opened from the order page.
                di["checked"] = gCuponListInUse.IndexOf(Common.Tools.DicValueString(di, "Id")) >= 0;
                gPopup.MainScroll.ChildAdd(new Common.TornevioCell(Common.Utils.JsonFromObject(di, false), di, false, (s1, o1, e1) =>
                {
                    // The row tap and the check mark run the same toggle.
                    if (s1 == "CLICK")
                    {
                        OnCuponClick(di);
                    }
                    if (s1 == "CHECK")
                    {
                        OnCuponClick(di);
                    }
                }), 20);
                gPopup.MainScroll.ChildAddSpace(10);
            }
            gPopup.MainScroll.ChildAddSpace(10);
            // After a new coupon is added, the coupon list is fetched again and the picker is
            // redrawn with the current selection kept.
            gPopup.MainScroll.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.DotPopup, "Добавить купон", Common.Tools.Width - 40, (o3, e3) =>
            {
                TornevioTools.CuponCardAdd(this, Common.Tools.DicValueString(gDic, "OfficeId"), () =>
                {
                    TornevioTools.CuponReload(Common.Tools.DicValueString(gDic, "OfficeId"), (li) =>
                    {
                        gCuponList = new List<Dictionary<string, object>>(li);
                        CuponCardShow(false, cList);
                    });
                });
            }), 20);
            gPopup.MainScroll.ChildAddSpace(10);
            gPopup.MainScroll.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Blue, "Сохранить", Common.Tools.Width - 40, (o, e2) =>
            {
                string url = Common.Tools.urlroot2 + "Basket/Discount/Coupons/Apply";
                Dictionary<string, object> dic = new Dictionary<string, object>();
                dic["OfficeId"] = Common.Tools.DicValueString(gDic, "OfficeId");
                // Save applies or removes. With a selected id, the part before the first '_' is
                // sent as DiscountId by POST, so "12_3" sends "12". The in-use list then becomes a
                // copy of cList and the order reloads.
                if (cList.Count > 0)
                {
                    string[] ids = cList[0].Split('_');
                    dic["DiscountId"] = ids[0];
                    Common.Tools.Waiting(this, true);
                    Common.Utils.PostUrlContent(url, (st) =>
                    {
                        Common.Tools.Waiting(this, false);
                        gPopup.Close();
                        gCuponListInUse = new List<string>(cList);
                        ReloadOrder();
                    }, Error, Common.Utils.JsonFromObject(dic, false), App.Maintoken);
                    return;
                }
                Common.Tools.Waiting(this, true);
                // With nothing selected, a DELETE carrying only the office id removes the applied
                // coupon before the order reloads.
                Common.Utils.DeleteUrlContent(url, (st) =>
                {
                    Common.Tools.Waiting(this, false);
                    gPopup.Close();
                    ReloadOrder();
                }, Error, Common.Utils.JsonFromObject(dic, false), App.Maintoken);
            }), 20);
            gPopup.MainScroll.ChildAddSpace(10);
            // A new popup is shown; an existing one only needs realigning after its contents
            // changed.
            if (show)
            {
                gPopup.Show();
                return;
            }
            gPopup.Realigh();
        }

        /// <summary>
        /// Failure handler for the requests. It hides the waiting indicator and shows the message
        /// only when CheckAuthorize returns false, so the authorization check takes the place of
        /// the error dialog.
        /// </summary>
        private async void Error(string message)
        {
            Common.Tools.Waiting(this, false);
            if (await App.CheckAuthorize(main, this, null, false))
            {
                return;
            }
            Common.Tools.MessageDialog(Common.MessageDialogType.Error, "Ошибка", App.Message(message), "OK", null, null);
        }

        /// <summary>
        /// Shows the new-address form prefilled from dic, a geocoding result read under keys such
        /// as country, region, city, street, house, index, pos and price. Country, region and city
        /// are resolved to ids through a chain of lookups. Save checks city, street and house,
        /// posts the address, closes the form and calls fin.
        /// </summary>
        private void NewAddressCard(Dictionary<string, object> dic, Action fin)
        {
            // The three edits are declared before the callbacks because each callback sets fields
            // of the others.
            Common.TornevioEdit countryE = null;
            Common.TornevioEdit regE = null;
            Common.TornevioEdit cityE = null;
            // Last step of the cascade: a non-null st is a fresh city list, while null reuses
            // gCityList. A missing city id is looked up by name, then the city field shows the
            // stored city name.
            Action<string> CityOk = (st) =>
            {
                if (st != null)
                {
                    gCityList = Common.Utils.DatasetFromString(st, "", "");
                }
                if (Common.Tools.DicValueString(dic, "cityid") == "")
                {
                    NewAddressCorrect(3, gCityList, ref dic);
                }
                cityE.Edit1.Text = Common.Tools.DicValueString(dic, "city");
                return;
            };
            // Middle step: stores a fresh region list when one is given, resolves a missing region
            // id by name, fills the field, then requests that region's cities. A region that
            // cannot be resolved stops the cascade here.
            Action<string> RegionOk = (st) =>
            {
                if (st != null)
                {
                    gRegionList = Common.Utils.DatasetFromString(st, "", "");
                }
                string id = Common.Tools.DicValueString(dic, "regionid");
                if (id == "")
                {
                    id = NewAddressCorrect(2, gRegionList, ref dic);
                }
                regE.Edit1.Text = Common.Tools.DicValueString(dic, "region");
                if (id != null && id != "")
                {
                    Common.Utils.GetUrlContent(Common.Tools.urlroot2 + "Registration/Cities/" + id, CityOk, Error, App.Maintoken);
                }
            };
            // First step: resolves a missing country id by name in App.CountryList, fills the
            // field and requests that country's regions. Its argument is not used.
            Action<string> CountryOk = (st) =>
            {
                string id = Common.Tools.DicValueString(dic, "countryid");
                if (id == "")
                {
                    id = NewAddressCorrect(1, null, ref dic);
                }
                countryE.Edit1.Text = Common.Tools.DicValueString(dic, "country");
                if (id != null && id != "")
                {
                    Common.Utils.GetUrlContent(Common.Tools.urlroot2 + "Registration/Regions/" + id, RegionOk, Error, App.Maintoken);
                }
            };
            // Focus opens a picker after a 500 ms delay, with the keyboard hidden; returning false
            // makes the timer fire only once. Choosing a country clears region and city, drops
            // both cached lists and restarts the cascade.
            countryE = new Common.TornevioEdit(Common.TornevioEditType.Edit, "страна", "", Common.Tools.Width - 40, (i, s, e) =>
            {
                if (s == "Focused")
                {
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        Common.PlatformApp.HideKeyboard();
                        TornevioTools.TornevioPopupList(this, "Страна", App.CountryList, "Id", "Name", Common.Tools.DicValueString(dic, "CountryId"), (di) =>
                        {
                            dic["country"] = Common.Tools.DicValueString(di, "Name");
                            dic["countryId"] = Common.Tools.DicValueString(di, "Id");
                            dic["region"] = "";
                            dic["regionid"] = "";
                            regE.Edit1.Text = "";
                            cityE.Edit1.Text = "";
                            gRegionList = null;
                            gCityList = null;
                            dic["city"] = "";
                            dic["cityid"] = "";
                            CountryOk(null);
                        });
                        return false;
                    });
                }
            });
            regE = new Common.TornevioEdit(Common.TornevioEditType.Edit, "регион", "", Common.Tools.Width - 40, (i, s, e) =>
            {
                if (s == "Focused")
                {
                    // The region picker does nothing until a region list has loaded. Choosing a
                    // region clears the city and reloads cities through RegionOk.
                    if (gRegionList == null)
                    {
                        return;
                    }
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        Common.PlatformApp.HideKeyboard();
                        TornevioTools.TornevioPopupList(this, "Регион", gRegionList, "Id", "Name", Common.Tools.DicValueString(dic, "RegionId"), (di) =>
                        {
                            dic["region"] = Common.Tools.DicValueString(di, "Name");
                            dic["regionid"] = Common.Tools.DicValueString(di, "Id");
                            dic["city"] = "";
                            dic["cityid"] = "";
                            cityE.Edit1.Text = "";
                            RegionOk(null);
                        });
                        return false;
                    });
                }
            });
            cityE = new Common.TornevioEdit(Common.TornevioEditType.Edit, "город", "", Common.Tools.Width - 40, (i, s, e) =>
            {
                if (s == "Focused")
                {
                    // Same guard for cities. Choosing one stores its name and id, and CityOk with
                    // null only refreshes the field.
                    if (gCityList == null)
                    {
                        return;
                    }
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        Common.PlatformApp.HideKeyboard();
                        TornevioTools.TornevioPopupList(this, "Город", gCityList, "Id", "Name", Common.Tools.DicValueString(dic, "CityId"), (di) =>
                        {
                            dic["city"] = Common.Tools.DicValueString(di, "Name");
                            dic["cityid"] = Common.Tools.DicValueString(di, "Id");
                            CityOk(null);
                        });
                        return false;
                    });
                }
            });
            Common.TornevioEdit streetE = new Common.TornevioEdit(Common.TornevioEditType.Edit, "улица", Common.Tools.DicValueString(dic, "street"), Common.Tools.Width - 40, (i, s, e) =>
            {

            });
            // The house edit has a second part for the building, and the next edit holds corpus
            // and flat in its two parts.
            Common.TornevioEdit houseE = new Common.TornevioEdit(Common.TornevioEditType.Edit, "дом", Common.Tools.DicValueString(dic, "house"), Common.Tools.Width - 40, (i, s, e) =>
            {

            }, true, "", "стр", "", "", "");
            Common.TornevioEdit flatE = new Common.TornevioEdit(Common.TornevioEditType.Edit, "корп", "", Common.Tools.Width - 40, (i, s, e) =>
            {

            }, true, "", "кв", "", "", "");
            Common.TornevioEdit indexE = new Common.TornevioEdit(Common.TornevioEditType.Edit, "индекс", Common.Tools.DicValueString(dic, "index"), Common.Tools.Width - 40, (i, s, e) =>
            {

            });
            indexE.Edit1.Keyboard = Keyboard.Numeric;
            Common.TornevioEdit commentE = new Common.TornevioEdit(Common.TornevioEditType.Edit, "комментарий", "", Common.Tools.Width - 40, (i, s, e) =>
            {

            });
            // pos holds two space-separated numbers, longitude first: "A B" stores lon A and lat
            // B. With fewer than two tokens, the coordinates stay unset and are left out of the
            // payload.
            if (Common.Tools.DicValueString(dic, "pos").Split(' ').Count() > 1)
            {
                dic["lon"] = Common.Tools.DicValueString(dic, "pos").Split(' ')[0];
                dic["lat"] = Common.Tools.DicValueString(dic, "pos").Split(' ')[1];
            }
            // The Moscow oblast region name, or the city of Moscow, is rewritten to the combined
            // label, so NewAddressCorrect, which matches region names exactly, compares that
            // label.
            if (Common.Tools.DicValueString(dic, "region").ToLower() == "московская область")
            {
                dic["region"] = "Москва и область";
            }
            // The cascade starts only when geocoding supplied a country; otherwise the user picks
            // one.
            if (Common.Tools.DicValueString(dic, "country") != "")
            {
                if (Common.Tools.DicValueString(dic, "city").ToLower() == "москва")
                {
                    dic["region"] = "Москва и область";
                }
                CountryOk(null);
            }
            Common.TornevioPopup tornevio = new Common.TornevioPopup("newAddress", main, "Новый адрес", Common.Tools.ColorRenlevexFrame, true, true);
            tornevio.MainScroll.ChildAdd(countryE, 20);
            tornevio.MainScroll.ChildAdd(regE, 20);
            tornevio.MainScroll.ChildAdd(cityE, 20);
            tornevio.MainScroll.ChildAdd(streetE, 20);
            tornevio.MainScroll.ChildAdd(houseE, 20);
            tornevio.MainScroll.ChildAdd(flatE, 20);
            tornevio.MainScroll.ChildAdd(indexE, 20);
            tornevio.MainScroll.ChildAdd(commentE, 20);
            // The delivery price is read from the lower-case "price" key of dic and shown as is.
            string price = Common.Tools.DicValueString(dic, "price");
            tornevio.MainScroll.ChildAdd(new Common.TornevioCell("price", new Dictionary<string, object>() { { "caption", "Цена доставки" }, { "right", price }, { "rightcolor", Common.Tools.ColorRenlevexText }, { "rightstyle", "BigBold" }, { "rightmargin", 40 } }), 20);
            tornevio.MainScroll.ChildAddSpace(10);
            tornevio.MainScroll.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Blue, "Сохранить адрес", Common.Tools.Width - 40, (o, e) =>
            {
                string url = Common.Tools.urlroot2 + "Delivery/UserAddress";
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["PostCode"] = indexE.Edit1.Text;
                d["Street"] = streetE.Edit1.Text;
                d["House"] = houseE.Edit1.Text;
                // Building, corpus, flat and comment are sent only when non-empty.
                if (houseE.Edit2.Text != "" && houseE.Edit2.Text != null) d["Building"] = houseE.Edit2.Text;
                if (flatE.Edit1.Text != "" && flatE.Edit1.Text != null) d["Corpus"] = flatE.Edit1.Text;
                if (flatE.Edit2.Text != "" && flatE.Edit2.Text != null) d["Flat"] = flatE.Edit2.Text;
                if (commentE.Edit1.Text != "" && commentE.Edit1.Text != null) d["Comment"] = commentE.Edit1.Text;
                d["CityId"] = Common.Tools.DicValueString(dic, "cityid");
                if (Common.Tools.DicValueString(dic, "lat") != "")
                {
                    d["Latitude"] = Common.Tools.DicValueString(dic, "lat");
                }
                if (Common.Tools.DicValueString(dic, "lon") != "")
                {
                    d["Longitude"] = Common.Tools.DicValueString(dic, "lon");
                }
                // The office id in this payload comes from App.UserDic, converted to int, not from
                // gDic.
                d["OfficeId"] = Common.Tools.ToInt(Common.Tools.DicValueString(App.UserDic, "OfficeId"));
                // Required fields are checked in the order city, street, house. The first missing
                // one is reported, and the request is not sent.
                if (Common.Tools.DicValueString(d, "CityId") == "")
                {
                    Error("Город не указан");
                    IsEnabled = true;
                    return;
                }
                if (Common.Tools.DicValueString(d, "Street") == "")
                {
                    Error("Улица не указана");
                    IsEnabled = true;
                    return;
                }
                if (Common.Tools.DicValueString(d, "House") == "")
                {
                    Error("Дом не указан");
                    IsEnabled = true;
                    return;
                }
                string s1 = Common.Utils.JsonFromObject(d, false);
                Common.Tools.Waiting(this, true);
                // On success the form closes before fin runs, so fin can reload and redraw the
                // delivery popup underneath.
                Common.Utils.PostUrlContent(url, (st) =>
                {
                    Common.Tools.Waiting(this, false);
                    tornevio.Close();
                    fin();
                }, Error, s1, App.Maintoken);
            }), 20);
            tornevio.MainScroll.ChildAddSpace(10);
            tornevio.Show();
        }

        /// <summary>
        /// Resolves a name in dic to an id and writes it back. flag 1 searches App.CountryList by
        /// exact country name, and flag 2 searches ds by exact region name. flag 3 searches ds by
        /// city name ignoring case and takes CityId. With no match, null is written and returned,
        /// and callers then skip the next request.
        /// </summary>
        private string NewAddressCorrect(int flag, List<Dictionary<string, object>> ds, ref Dictionary<string, object> dic)
        {
            string id = null;
            if (flag == 1)
            {
                string country = Common.Tools.DicValueString(dic, "country");
                foreach (Dictionary<string, object> d in App.CountryList)
                {
                    // Entries are read with the indexer, so each must have a Name key and the id
                    // key of its kind.
                    if (d["Name"].ToString() == country)
                    {
                        id = d["Id"].ToString();
                        break;
                    }
                }
                dic["countryid"] = id;
            }
            if (flag == 2)
            {
                string region = Common.Tools.DicValueString(dic, "region");
                foreach (Dictionary<string, object> d in ds)
                {
                    if (d["Name"].ToString() == region)
                    {
                        id = d["Id"].ToString();
                        break;
                    }
                }
                dic["regionid"] = id;
            }
            if (flag == 3)
            {
                // Both sides are lower-cased, so "Abc" in dic matches "abc" in the list.
                string city = Common.Tools.DicValueString(dic, "city").ToLower();
                foreach (Dictionary<string, object> d in ds)
                {
                    if (d["Name"].ToString().ToLower() == city)
                    {
                        id = d["CityId"].ToString();
                        break;
                    }
                }
                dic["cityid"] = id;
            }
            return id;
        }

        /// <summary>
        /// Loads the saved addresses of delivery id for the current office and calls ac once they
        /// are parsed. An object response is read as a message. If it holds one, the message is
        /// shown; in either case ac is not called.
        /// </summary>
        private void ReloadAddress(string type, string id, Action ac)
        {
            Common.Utils.GetUrlContent(Common.Tools.urlroot2 + "Delivery/UserAddress/" + Common.Tools.DicValueString(gDic, "OfficeId") + "/" + id, (st3) =>
            {
                if (st3 != "" && st3[0] == '{')
                {
                    Dictionary<string, object> d = Common.Utils.DictFromString(st3, "", "");
                    if (Common.Tools.DicValueString(d, "Message") != "")
                    {
                        Error(Common.Tools.DicValueString(d, "Message"));
                        return;
                    }
                }
                else
                {
                    // For type "2", the pickup points are fetched first, because ReloadAddress2
                    // looks the selected point up in them.
                    if (type == "2")
                    {
                        Dictionary<string, object> di = Common.Utils.DictFromString(st3, "", "");
                        Common.Utils.GetUrlContent(Common.Tools.urlroot2 + "Delivery/Points", (st4) =>
                        {
                            gPointsList = Common.Utils.DatasetFromString(st4, "", "");
                            ReloadAddress2(type, st3);
                            Common.Tools.Waiting(this, false);
                            ac();
                        }, Error, App.Maintoken);
                    }
                    else
                    {
                        ReloadAddress2(type, st3);
                        Common.Tools.Waiting(this, false);
                        ac();
                    }
                }
            }, Error, App.Maintoken);
        }

        /// <summary>
        /// Parses the address list into gAddressList and derives the current selection. Address ids
        /// are cleared first, so a list without a selected entry leaves none chosen. Each entry
        /// gets a caption and a map-point icon for the menu.
        /// </summary>
        private void ReloadAddress2(string type, string st3)
        {
            gDic["DeliveryAddress"] = "";
            gDic["DeliveryUserAddressId"] = "";
            gDic["DeliveryPointId"] = "";
            gAddressList = Common.Utils.DatasetFromString(st3, "", "");
            foreach (Dictionary<string, object> d in gAddressList)
            {
                d["caption"] = Common.Tools.DicValueString(d, "Address");
                d["image"] = Common.Tools.ColorRenlevexScheme + "renlevex_mappoint.png";
                // The selected entry supplies the address text, the user address id and the point
                // id used below.
                if (Common.Tools.ToBoolean(Common.Tools.DicValueString(d, "IsSelected")))
                {
                    d["type"] = Common.Tools.DicValueString(d, "MenuActive");
                    gDic["DeliveryAddress"] = Common.Tools.DicValueString(d, "Address");
                    gDic["DeliveryUserAddressId"] = Common.Tools.DicValueString(d, "UserAddressId");
                    gDic["DeliveryPointId"] = Common.Tools.DicValueString(d, "PointId");
                }
            }
            // For office pickup (type "1"), the point name and hours come from the office; for
            // type "2", they come from the matching pickup point.
            if (type == "1")
            {
                Dictionary<string, object> office = App.OfficeFromId(Common.Tools.DicValueString(gDic, "OfficeId"));
                gDic["DeliveryPointName"] = Common.Tools.DicValueString(office, "OfficeName");
                gDic["DeliveryWorkTime"] = Common.Tools.DicValueString(office, "WorkTime");
            }
            if (type == "2")
            {
                foreach (Dictionary<string, object> d in gPointsList)
                {
                    if (Common.Tools.DicValueString(d, "PointId") == Common.Tools.DicValueString(gDic, "DeliveryPointId"))
                    {
                        gDic["DeliveryPointName"] = Common.Tools.DicValueString(d, "PointName");
                        gDic["DeliveryWorkTime"] = Common.Tools.DicValueString(d, "WorkTimeString");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Confirmation popup for a saved address. Delete removes it on the server and redraws the
        /// delivery popup with the reloaded list. Select runs ac, then closes.
        /// </summary>
        private void SelectAddress(Dictionary<string, object> d, Action ac)
        {
            Common.TornevioPopup lo = new Common.TornevioPopup("SelectAddress", main, "Выбор адреса", Common.Tools.ColorRenlevexFrame, true, true);
            lo.MainScroll.ChildAdd(new Common.TornevioCell("null", new Dictionary<string, object>() { { "caption", Common.Tools.DicValueString(d, "Address") }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "rightmargin", 20 } }), 10);
            lo.MainScroll.ChildAddSpace(10);
            lo.MainScroll.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.DotPopup, "Удалить адрес", Common.Tools.Width - 40, (o, e) =>
            {
                lo.Close();
                string url = Common.Tools.urlroot2 + "Delivery/UserAddress";
                Dictionary<string, object> dic = new Dictionary<string, object>() { { "AddressId", Common.Tools.DicValueString(d, "UserAddressId") } };
                string s = Common.Utils.JsonFromObject(dic, false);
                // After deletion, addresses reload for the delivery in gDic and
                // RebuildDeliveryCard draws into gPopup, which must still hold the delivery popup.
                Common.Utils.DeleteUrlContent(url, (st) =>
                {
                    ReloadAddress(Common.Tools.DicValueString(gDic, "DeliveryType"), Common.Tools.DicValueString(gDic, "DeliveryID"), () =>
                    {
                        RebuildDeliveryCard();
                        gPopup.Realigh();
                    });
                }, Error, s, App.Maintoken);
            }), 20);
            lo.MainScroll.ChildAddSpace(10);
            lo.MainScroll.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Blue, "Выбрать адрес", Common.Tools.Width - 40, (o, e) =>
            {
                ac();
                lo.Close();
            }), 20);
            lo.MainScroll.ChildAddSpace(10);
            lo.Show();
        }

        /// <summary>
        /// For pickup-point delivery: POSTs the point in DeliveryCardPointId to create a user
        /// address and stores the returned AddressId in DeliveryCardAddressId. fin runs even after
        /// a message, so the caller checks that the id is non-empty.
        /// </summary>
        private void SelectDelivery(Action fin)
        {
            string url = Common.Tools.urlroot2 + "Delivery/UserAddress";
            string dics = "";
            string type = "POST";
            Dictionary<string, object> dic = new Dictionary<string, object>()
            {
                { "PointId", Common.Tools.DicValueString(gDic, "DeliveryCardPointId") },
                { "OfficeId", Common.Tools.DicValueString(gDic, "OfficeId") }
            };
            dics = Common.Utils.JsonFromObject(dic, false);
            Common.Utils.PostUrlContent2(url, (st3) =>
            {
                Dictionary<string, object> d = Common.Utils.DictFromString(st3, "", "");
                if (Common.Tools.DicValueString(d, "Message") != "")
                {
                    Error(Common.Tools.DicValueString(d, "Message"));
                }
                gDic["DeliveryCardAddressId"] = Common.Tools.DicValueString(d, "AddressId");
                fin();
            }, Error, dics, App.Maintoken, type);
        }

        /// <summary>
        /// PUTs DeliveryCardAddressId as the active address, redraws the delivery popup, then calls
        /// fin. A message in the response is shown, but fin still runs.
        /// </summary>
        private void SetDelivery(Action fin)
        {
            string url = Common.Tools.urlroot2 + "Delivery/UserAddress";
            string dics = "";
            string type = "PUT";
            Dictionary<string, object> dic = new Dictionary<string, object>()
            {
                { "AddressId", Common.Tools.DicValueString(gDic, "DeliveryCardAddressId") }
            };
            dics = Common.Utils.JsonFromObject(dic, false);
            Common.Utils.PostUrlContent2(url, (st3) =>
            {
                Dictionary<string, object> d = Common.Utils.DictFromString(st3, "", "");
                if (Common.Tools.DicValueString(d, "Message") != "")
                {
                    Error(Common.Tools.DicValueString(d, "Message"));
                }
                RebuildDeliveryCard();
                fin();
            }, Error, dics, App.Maintoken, type);
        }

        /// <summary>
        /// Draws the delivery-variants popup into gPopup from gDeliveryList: one radio row per
        /// option and, under the selected option, its address choices. Type "0" lists saved
        /// addresses with an add button, type "1" shows the office, and type "2" shows a
        /// pickup-point selector. Each choice ends in a redraw of this popup or, once an address is
        /// set on the server, in closing it and calling ReloadOrder.
        /// </summary>
        private void RebuildDeliveryCard()
        {
            gPopup.MainScroll.ChildClear();
            int n = 0;
            // Selecting an option makes it current, forgets the point id and reloads its addresses
            // before redrawing; nothing is sent to the server as a choice at this point.
            Action<Dictionary<string, object>> OnSelectType = (d) =>
            {
                gDic["DeliveryID"] = Common.Tools.DicValueString(d, "DeliveryID");
                gDic["DeliveryPointId"] = "";
                gDic["DeliveryType"] = Common.Tools.DicValueString(d, "Type");
                ReloadAddress(Common.Tools.DicValueString(gDic, "DeliveryType"), Common.Tools.DicValueString(gDic, "DeliveryID"), () =>
                {
                    RebuildDeliveryCard();
                    gPopup.Realigh();
                });
            };
            // Applies an address choice by delivery type. Type 2 with a point creates a user
            // address for it; if that yields an id, the address is set active, the popup closes
            // and the order reloads, otherwise the popup redraws. Type 0 with a saved address sets
            // it active directly.
            Action<Dictionary<string, object>> OnSelectAddress = (d) =>
            {
                if (Common.Tools.DicValueInt(gDic, "DeliveryType") == 2 && d != null)
                {
                    gDic["DeliveryCardPointId"] = Common.Tools.DicValueString(d, "PointId");
                    gDic["DeliveryCardAddressId"] = "";
                    SelectDelivery(() =>
                    {
                        if (Common.Tools.DicValueString(gDic, "DeliveryCardAddressId") != "")
                        {
                            SetDelivery(() =>
                            {
                                gPopup.Close();
                                ReloadOrder();
                            });
                        }
                        else
                        {
                            RebuildDeliveryCard();
                        }
                    });
                }
                else if (Common.Tools.DicValueInt(gDic, "DeliveryType") == 0 && d != null)
                {
                    gDic["DeliveryCardAddressId"] = Common.Tools.DicValueString(d, "UserAddressId");
                    SetDelivery(() =>
                    {
                        gPopup.Close();
                        ReloadOrder();
                    });
                }
                else
                {
                    // Any other case, including the null sent by the bottom button, redraws the
                    // popup and reloads the order.
                    RebuildDeliveryCard();
                    ReloadOrder();
                }
            };
            foreach (Dictionary<string, object> d in gDeliveryList)
            {
                n++;
                // The radio mark follows DeliveryID in gDic. Both the row tap and the radio tap
                // select the option.
                gPopup.MainScroll.ChildAdd(new Common.TornevioCell(Common.Utils.JsonFromObject(d, false), new Dictionary<string, object>() { { "caption", Common.Tools.DicValueString(d, "DeliveryName") }, { "captionstyle", "Bold" }, { "radio", Common.Tools.DicValueString(d, "DeliveryID") == Common.Tools.DicValueString(gDic, "DeliveryID") }, { "height", 40 }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "rightmargin", 20 } }, false, (s1, o, e) =>
                {
                    if (s1 == "CLICK")
                    {
                        OnSelectType(d);
                    }
                    if (s1 == "CHECK")
                    {
                        OnSelectType(d);
                    }
                }), 10);
                if (Common.Tools.DicValueString(d, "DeliveryID") == Common.Tools.DicValueString(gDic, "DeliveryID"))
                {
                    if (Common.Tools.DicValueString(d, "Type") == "0")
                    {
                        // Tapping a saved address opens SelectAddress, whose select action applies
                        // the address through OnSelectAddress.
                        gDeliveryMenu = new Common.TornevioMenu(gAddressList, (d7) =>
                        {
                            SelectAddress(d7, () =>
                            {
                                OnSelectAddress(d7);
                            });
                        });
                        gPopup.MainScroll.ChildAdd(gDeliveryMenu, 10);
                        gPopup.MainScroll.ChildAddSpace(10);
                        gPopup.MainScroll.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.DotPopup, "Добавить новый адрес", Common.Tools.Width - 40, (o, e) =>
                        {
                            // Adding an address: fetch the delivery polygons, request map
                            // permission, let the user pick a point on the map, geocode it, then
                            // open the form. MapAddress receives the longitude before the
                            // latitude.
                            Common.Utils.GetUrlContent(Common.Tools.urlroot2 + "Delivery/Polygons/" + Common.Tools.DicValueString(gDic, "OfficeId") + "/" + Common.Tools.DicValueString(gDic, "DeliveryId"), (st2) =>
                            {
                                List<Dictionary<string, object>> poligons = Common.Utils.DatasetFromString(st2, "", "");
                                Common.TornevioPopup maplpp = null;
                                Common.PlatformApp.MapPermission((result) =>
                                {
                                    if (result)
                                    {
                                        maplpp = TornevioTools.MapCard(2, this, "Новый адрес", 0, 0, (lat, lon, price) =>
                                        {
                                            App.MapAddress(lon.ToString(), lat.ToString(), (st) =>
                                            {
                                                List<Dictionary<string, object>> ds = Common.Utils.DatasetFromString(st, "", "");
                                                // Only the first geocoding result is used, tagged
                                                // with the map price under "Price"; an empty result
                                                // does nothing.
                                                if (ds.Count > 0)
                                                {
                                                    ds[0]["Price"] = price;
                                                    // App.CountryList is loaded once before the form
                                                    // opens, because NewAddressCard's country lookup and
                                                    // picker read it.
                                                    if (App.CountryList != null)
                                                    {
                                                        NewAddressCard(ds[0], () =>
                                                        {
                                                            // After saving, the map popup closes and the
                                                            // delivery popup redraws with the reloaded
                                                            // addresses.
                                                            maplpp.Close();
                                                            ReloadAddress(Common.Tools.DicValueString(gDic, "DeliveryType"), Common.Tools.DicValueString(gDic, "DeliveryID"), () =>
                                                            {
                                                                RebuildDeliveryCard();
                                                            });
                                                        });
                                                    }
                                                    else
                                                    {
                                                        Common.Utils.GetUrlContent(Common.Tools.urlroot2 + "Registration/Countries", (st3) =>
                                                        {
                                                            App.CountryList = Common.Utils.DatasetFromString(st3, "", "");
                                                            NewAddressCard(ds[0], () =>
                                                            {
                                                                maplpp.Close();
                                                                ReloadAddress(Common.Tools.DicValueString(gDic, "DeliveryType"), Common.Tools.DicValueString(gDic, "DeliveryID"), () =>
                                                                {
                                                                    RebuildDeliveryCard();
                                                                });
                                                            });
                                                        }, Error, App.Maintoken);
                                                    }
                                                }
                                            }, Error);
                                        }, poligons);
                                    }
                                    else
                                    {
                                        Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Карта", "Не удалось получить разрешение на все права для показа карты. Проверьте разрешения в программе Настройка!", "OK", "", null);
                                    }
                                });
                            }, Error, App.Maintoken);
                        }), 20);
                        gPopup.MainScroll.ChildAddSpace(10);
                    }
                    if (Common.Tools.DicValueString(d, "Type") == "1")
                    {
                        // Office pickup shows the office name and address as a read-only cell.
                        Dictionary<string, object> office = App.OfficeFromId(Common.Tools.DicValueString(gDic, "OfficeId"));
                        gPopup.MainScroll.ChildAdd(new Common.TornevioCell("empty", new Dictionary<string, object>() { { "caption", Common.Tools.DicValueString(office, "OfficeName") }, { "captioncolor", Common.Tools.ColorRenlevexGrayText }, { "detail", Common.Tools.DicValueString(office, "Address") }, { "detailcolor", Common.Tools.ColorRenlevexGrayText }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "rightmargin", 40 } }), 20);
                        gPopup.MainScroll.ChildAddSpace(10);
                    }
                    if (Common.Tools.DicValueString(d, "Type") == "2")
                    {
                        // The point selector shows the current point, matched by DeliveryPointId,
                        // with its logo; with no match it shows a placeholder.
                        Dictionary<string, object> d4 = new Dictionary<string, object>(); d4["caption"] = "Не выбран";
                        foreach (Dictionary<string, object> d5 in gPointsList)
                        {
                            if (Common.Tools.DicValueString(d5, "PointId") == Common.Tools.DicValueString(gDic, "DeliveryPointId"))
                            {
                                d4 = new Dictionary<string, object>(d5);
                                d4["caption"] = Common.Tools.DicValueString(d5, "PointName");
                                d4["image"] = Common.Tools.CorrectUrl(Common.Tools.DicValueString(d5, "NetworkLogoUri"), true);
                                break;
                            }
                        }
                        d4["type"] = "MenuActive";
                        d4["rightimage"] = Common.Tools.ColorRenlevexScheme + "renlevex_dropdown.png";
                        List<Dictionary<string, object>> dss = new List<Dictionary<string, object>>();
                        dss.Add(d4);
                        gDeliveryMenu = new Common.TornevioMenu(dss, (d7) =>
                        {
                            Common.PlatformApp.MapPermission((result) =>
                            {
                                if (result)
                                {
                                    int f = 2;
                                    // ChangeOfficeCard in mode 2 starts at the current point and
                                    // passes the chosen point to OnSelectAddress.
                                    TornevioTools.ChangeOfficeCard(f, this, d4, (d6) =>
                                    {
                                        OnSelectAddress(d6);
                                    });
                                }
                                else
                                {
                                    Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Карта", "Не удалось получить разрешение на все права для показа карты. Проверьте разрешения в программе Настройка!", "OK", "", null);
                                }
                            });
                        });
                        // The menu is widened to at least the screen width before it is centered.
                        if (gDeliveryMenu.gMainLayer.WidthRequest < Common.Tools.Width)
                        {
                            gDeliveryMenu.gMainLayer.WidthRequest = Common.Tools.Width;
                        }
                        gDeliveryMenu.CenterContent();
                        gPopup.MainScroll.ChildAdd(gDeliveryMenu, 10);
                    }
                }
                // Separators go between options only.
                if (n < gDeliveryList.Count)
                {
                    gPopup.MainScroll.ChildAddSeparator(10);
                }
            }
            gPopup.MainScroll.ChildAddSpace(20);
            gPopup.MainScroll.ChildAdd(new Common.TornevioButton(Common.TornevioButtonType.Blue, "Выбрать", Common.Tools.Width - 40, (o, e) =>
            {
                // Confirm runs OnSelectAddress with null, which redraws and reloads the order,
                // then closes the popup.
                OnSelectAddress(null);
                gPopup.Close();
            }), 20);
            gPopup.MainScroll.ChildAddSpace(10);
        }
    }
}
