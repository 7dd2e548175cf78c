/*
 * Runs the checkout page for one office. On appearing, it loads the basket's order data, turns the
 * basket's flag bits and delivery-date range into entries of the shared orderDic, loads the
 * delivery methods if none are cached, and builds the table of items, pickup place, car check,
 * extras and comment. Delivery, address and car picks, the insurance toggle and the date choice
 * all write into orderDic, then either rebuild the whole grid or swap one cell found by its key.
 * OnOrderClick checks orderDic, serializes it into a request body and posts it; on success it
 * pushes a Balance page, and on failure it may open a Profile page, depending on bits in
 * App.ErrorCode. Prepare must run before the page appears, because every request URL contains the
 * office id it stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

using Common;
using Xamarin.Essentials;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Order : ContentPage
    {
        /// <summary>
        /// Holds all order state: delivery id, selected address id, car fields, comment, the
        /// insurance text "ДА" or "НЕТ", the chosen date, and boolean flags decoded from the
        /// basket. RefreshGrid and OnOrderClick cast several of these flags straight to Boolean, so
        /// OnBasketOk must fill them before either runs.
        /// </summary>
        Dictionary<String, Object> orderDic;
        /// <summary>
        /// Office id set by Prepare; it is part of every request URL and is sent as OfficeId with
        /// the order.
        /// </summary>
        String gofficeid;

        /// <summary>
        /// orderDic starts empty here and is filled only when the basket response reaches
        /// OnBasketOk.
        /// </summary>
        public Order()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);
            orderG.RowDeviderHide = true;
            orderG.HeaderHide = true;
            orderG.FooterHide = true;
            caption.Text = "Оформление заказа";
            // Layout is recomputed on every size change, so all bounds below follow the current
            // page size.
            SizeChanged += (sender, e) => { Resize(); };
            orderDic = new Dictionary<String, Object>();
        }

        void Resize()
        {
            App.SwipeResize(this);
            App.AlignCaption(back, caption, null);
            App.TopMenuInit(main, this, caption, false);
            App.UpdateColor(main, "cap_back.png", null);

            // The contract notice cell is built first because its HeightRequest drives every bound
            // below. The bottom panel is 50 + BottomWindow + notice height, and the grid gets the
            // space between TopGrid and that panel. Tapping the notice opens the contract page
            // through PlatformApp.OpenUrl.
            TornevioCell offdoc = new TornevioCell("",
                new Dictionary<String, Object>
                {
                    { "caption", "Нажимая кнопку \"Отправить заказ\" Вы подтверждаете, что согласны со всеми пунктами договора" },
                    { "detail", "см. договор" },
                    { "detailstyle", "underline" },
                    { "detailcolor", Tools.ColorRight }
                }, false, (s, o, ss) => { PlatformApp.OpenUrl("https://www.parts-store.example/HelpLite/?Id=155"); });
            main2.Children.Add(offdoc);
            AbsoluteLayout.SetLayoutBounds(offdoc, new Rectangle(0, 0, Tools.Width, offdoc.HeightRequest));

            // For example, with Height 800, BottomWindow 20 and a notice 60 high, the panel starts
            // at 800 - 50 - 60 - 20 = 670 and is 130 high.
            AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, Height - 50 - offdoc.HeightRequest - Tools.BottomWindow, Width, 50 + Tools.BottomWindow + offdoc.HeightRequest));
            AbsoluteLayout.SetLayoutBounds(orderG, new Rectangle(0, Tools.TopGrid, Width, Height - 50 - Tools.TopGrid - Tools.BottomWindow - offdoc.HeightRequest));
            main2.HeightRequest = 50 + Tools.BottomWindow + offdoc.HeightRequest;
            // The send button sits 5 below the notice, 40 high, inset 10 on each side, and fires
            // OnOrderClick.
            App.ImageButton(main2, "btn", "Отправить заказ", Tools.FontMedium, new Rectangle(10, 5 + offdoc.HeightRequest, Width - 20, 40), OnOrderClick, true);
        }

        /// <summary>
        /// Must be called before the page is shown. Clearing the cached DeliveryList makes
        /// OnBasketOk fetch the delivery methods afresh for this office instead of reusing another
        /// office's list.
        /// </summary>
        public void Prepare(String officeid, byte[] pshot)
        {
            gofficeid = officeid;
            App.SwipePrepare(swipeback, pshot);
            App.DeliveryList = null;
        }

        /// <summary>
        /// Stores the addresses returned for the chosen delivery method and rebuilds the grid.
        /// CreateAddressCell then shows whichever entry carries IsSelected.
        /// </summary>
        void OnAddressOk(String st)
        {
            PlatformApp.OutputDebugString(st);
            App.AddressList = Utils.DatasetFromString(st);
            RefreshGrid();
        }

        /// <summary>
        /// Called by the delivery picker, and by OnDeliveryOk with orderDic itself as del, which
        /// works because orderDic holds a DeliveryID entry. It records the id, re-marks the list
        /// and requests the user's addresses for that method. The grid is rebuilt only later, in
        /// OnAddressOk.
        /// </summary>
        public void OnDeliveryChange(String parkey, Dictionary<String, Object> del)
        {
            orderDic["DeliveryID"] = Tools.DicValueString(del, "DeliveryID");
            // Every entry's IsSelected is recomputed by comparing its id with the new one, so the
            // picker and CreateAddressCell both see the new choice.
            foreach (Dictionary<String, Object> d in App.DeliveryList)
                d["IsSelected"] = (Tools.DicValueString(d, "DeliveryId") == Tools.DicValueString(del, "DeliveryID"));
            String url = Tools.urlroot2 + "Delivery/UserAddress/" + gofficeid + "/" + Tools.DicValueString(del, "DeliveryID");
            PlatformApp.OutputDebugString(url);
            Utils.GetUrlContent(url, OnAddressOk, Error, App.Maintoken);
        }

        /// <summary>
        /// Always fetches the available methods again before opening the picker. The picker keys on
        /// DeliveryID, lists DeliveryName, marks the current choice through IsSelected, and hands
        /// the pick to OnDeliveryChange.
        /// </summary>
        public void OnDeliveryClick(Object sender, EventArgs e)
        {
            Utils.GetUrlContent(Tools.urlroot2 + "Delivery/Available/" + gofficeid, (st) =>
            {
                App.DeliveryList = Utils.DatasetFromString(st);
                Dictionary<String, Object> parms = new Dictionary<String, Object>
                    {
                        { "KeyField", "DeliveryID" },
                        { "ListField", "DeliveryName" },
                        { "ActiveField", "IsSelected" },
                        { "Data", App.DeliveryList },
                        { "Key", "DEVTYPE" },
                        { "Title", "Выбор способа доставки" },
                    };
                App.PopupPicker(this, parms, OnDeliveryChange);
            }, Error, App.Maintoken);
        }

        /// <summary>
        /// Builds one of the two pickup-section cells from its key and returns null for any other
        /// key. As a side effect it writes DeliveryID and addressId into orderDic, so each rebuild
        /// re-syncs orderDic with the cached lists.
        /// </summary>
        public ViewCell CreateAddressCell(String key)
        {
            if (key == "TYPECELL")
            {
                // Before any delivery list is loaded, the cell shows a generic caption and only
                // opens the picker.
                if (App.DeliveryList != null)
                {
                    String caption = "не выбрано";
                    foreach (Dictionary<String, Object> d1 in App.DeliveryList)
                        if ((Boolean)d1["IsSelected"])
                        {
                            caption = Tools.DicValueString(d1, "DeliveryName");
                            orderDic["DeliveryID"] = Tools.DicValueString(d1, "DeliveryId");
                            break;
                        }
                    // When no method is flagged as selected, the cached addresses are dropped. The
                    // address cell built right after then shows the prompt and leaves addressId
                    // empty.
                    if (caption == "не выбрано")
                        App.AddressList = null;
                    return App.NewCell(1, key, new Dictionary<String, Object>
                        {
                            { "caption", caption },
                            { "splitter", true }
                        }, true, true, OnDeliveryClick);
                } else
                    return App.NewCell(1, key, new Dictionary<String, Object>
                        {
                            { "caption", "Способ доставки" },
                            { "splitter", true }
                        }, true, true, OnDeliveryClick);
            }
            if (key == "ADDRESSCELL")
            {
                // Reset first, so addressId stays empty unless a selected address is found;
                // OnOrderClick refuses to send while it is empty.
                orderDic["addressId"] = "";
                if (App.AddressList != null)
                {
                    foreach (Dictionary<String, Object> d1 in App.AddressList)
                        if ((Boolean)d1["IsSelected"])
                        {
                            orderDic["addressId"] = Tools.DicValueString(d1, "UserAddressId");
                            return App.NewCell(1, key, new Dictionary<String, Object>
                            {
                                { "caption", Tools.DicValueString(d1, "Address") },
                                { "splitter", true }
                            }, true, true, OnAddressClick);
                        }
                }
                return App.NewCell(1, key, new Dictionary<String, Object>
                    {
                        { "detail", "Укажите адрес" },
                        { "splitter", true }
                    }, true, true, OnAddressClick);
            }
            return null;
        }

        /// <summary>
        /// Shared failure handler for requests. It stops the spinner, and if App.CheckAuthorize
        /// returns true it skips the dialog; otherwise it shows the text mapped through
        /// App.Message.
        /// </summary>
        async void Error(String message)
        {
            Tools.Waiting(this, false);
            if (await App.CheckAuthorize(main, this))
                return;
            App.MessageDialog(this, "Ошибка", App.Message(message));
        }


        /// <summary>
        /// Handles the first load of delivery methods. If the server already marks one as selected,
        /// control goes on to OnDeliveryChange to load its addresses; otherwise the grid is built
        /// at once.
        /// </summary>
        void OnDeliveryOk(String st)
        {
            App.DeliveryList = Utils.DatasetFromString(st);
            foreach (Dictionary<String, Object> d1 in App.DeliveryList)
                if (d1.ContainsKey("IsSelected") && (d1["IsSelected"] != null) && (Boolean)d1["IsSelected"])
                {
                    orderDic["DeliveryID"] = Tools.DicValueString(d1, "DeliveryID");
                    break;
                }
            if (Tools.DicValueString(orderDic, "DeliveryID") != "")
                OnDeliveryChange("1", orderDic);
            else
                RefreshGrid();
        }

        /// <summary>
        /// Pan gestures go to the shared swipe handler; a completed swipe closes this window.
        /// </summary>
        void OnSwipe(System.Object sender, PanUpdatedEventArgs e)
        {
            App.OnSwipe(this, sender, e, (s, e2) => { App.CloseWindow(this, "", false); });
        }

        /// <summary>
        /// Logs the success, hands the raw response to a Balance page in mode 2 with a screenshot
        /// of this page, and pushes it.
        /// </summary>
        public void OnOrderOk(String st)
        {
            Tools.ToLogString("MakeOrderOK", false);
            Tools.ToEvent("OrderAdd", null);
            Balance b = new Balance();
            b.Prepare(2, st, PlatformApp.ScreenShot());

            Navigation.PushAsync(b);
        }

        /// <summary>
        /// Validates before building the body. For example, if basket flag 2 set selectcarchecked
        /// and no car is chosen, the order stops with an error; an empty addressId stops it the
        /// same way.
        /// </summary>
        public void OnOrderClick(Object sender, EventArgs e)
        {
            if (Tools.ToBoolean(Tools.DicValueString(orderDic, "selectcarchecked")) && (Tools.DicValueString(orderDic, "carId") == ""))
            {
                Error("Необходимо указать автомобиль для проверки соответствия содержимого заказа.");
                return;
            }
            if (Tools.DicValueString(orderDic, "addressId") == "")
            {
                Error("Необходимо указать место получения заказа.");
                return;
            }
            String url = Tools.urlroot2 + "Order";
            Dictionary<String, Object> parm = new Dictionary<String, Object>
                {
                    { "AddressId", Tools.DicValueString(orderDic, "addressId") },
                    { "DeliveryId", Tools.DicValueString(orderDic, "DeliveryID")  }
                };
            // CarId is always present in the body, set to null when no car is chosen.
            if (Tools.DicValueString(orderDic, "carId") != "")
                parm["CarId"] = Tools.DicValueString(orderDic, "carId");
            else
                parm["CarId"] = null;
            parm["Comments"] = Tools.DicValueString(orderDic, "comment");
            // InsureDelivery is sent only when the basket allowed insurance; it is true only for
            // the exact text "ДА".
            if ((Boolean)orderDic["caninsuredelivery"])
            {
                parm["InsureDelivery"] = false;
                if (Tools.DicValueString(orderDic, "insure") == "ДА")
                    parm["InsureDelivery"] = true;
            }
            // DeliveryDate is sent only after the user picked a date in OnDateClick, which stores
            // it as dd.MM.yyyy.
            if (Tools.DicValueString(orderDic, "userdate") != "")
            {
                parm["DeliveryDate"] = Tools.ToDateTime(Tools.DicValueString(orderDic, "userdate"));
            }
            // The token comes from the basket response read in OnBasketOk.
            parm["Token"] = Tools.DicValueString(orderDic, "token");
            parm["OfficeId"] = gofficeid;
            Tools.ToLogString("MakeOrderClick", false);
            String body = Utils.JsonFromObject(parm);
            // Reset before posting, so the failure handler below reads only bits set after this
            // call.
            App.ErrorCode = 0;
            // On failure the handler shows the error, then checks App.ErrorCode bits in a fixed
            // order: 64 opens Profile in phone mode, 32768 does nothing more, and 1048576 opens
            // Profile in email mode. Only the first matching branch runs; for example, a code with
            // both 64 and 1048576 set opens the phone form.
            Utils.PostUrlContent(url, OnOrderOk, async (st) =>
            {
                Tools.Waiting(this, false);
                if (await App.CheckAuthorize(main, this))
                    return;
                await DisplayAlert("Ошибка", App.Message(st), "OK");
                if (App.ErrorCode != 0)
                {
                    if ((App.ErrorCode & 64) != 0)
                    {
                        Dictionary<String, Object> parm2 = new Dictionary<String, Object>
                        {
                            { "regim", "Tel" },
                            { "country", "Россия" }
                        };
                        Profile profile = new Profile();
                        profile.Prepare(6, parm2, PlatformApp.ScreenShot());
                        await Navigation.PushModalAsync(profile);
                    }
                    else if ((App.ErrorCode & 32768) != 0)
                    {
                        return;
                    }
                    else if ((App.ErrorCode & 1048576) != 0)
                    {
                        Dictionary<String, Object> parm2 = new Dictionary<String, Object>
                        {
                            { "regim", "Email" }
                        };
                        Profile profile = new Profile();
                        profile.Prepare(6, parm2, PlatformApp.ScreenShot());
                        await Navigation.PushModalAsync(profile);
                    }
                }
            }, body, App.Maintoken);
        }

        /// <summary>
        /// Only the back control is handled. The page is disabled before closing to block repeated
        /// taps; OnAppearing enables it again.
        /// </summary>
        public void OnMenuClick(object sender, EventArgs e)
        {
            if (sender == back)
            {
                IsEnabled = false;
                App.CloseWindow(this, null, true);
            }
        }

        /// <summary>
        /// Builds a custom car row. It has a hidden label holding the key, a 40x40 image, the
        /// title, and the year and VIN in half-size text at y 20 and 30. A clear icon at the right
        /// edge calls OnClearCar, and tapping the row opens the car picker. iOS shifts content
        /// right by 5, and Android adds a 0.5-high divider at y 44.
        /// </summary>
        public ViewCell CreateCarCell(String key, String caption, String year, String vin, String image)
        {
            AbsoluteLayout l = new AbsoluteLayout();
            l.BackgroundColor = Color.White;
            Platform app = DependencyService.Get<Platform>();
            Int32 scale = 0;
            if (Device.RuntimePlatform == "iOS")
                scale = 5;
            Label ll = new Label();
            ll.Text = key;
            ll.IsVisible = false;
            l.Children.Add(ll);
            float leftwidth = 0;
            float rightmargin = 30;
            Image img = new Image();
            img.Source = image;
            AbsoluteLayout.SetLayoutBounds(img, new Rectangle(10 + scale, 0, 40, 40));
            l.Children.Add(img);
            LPLabel name = new LPLabel();
            name.Text = caption;
            name.TextColor = Color.FromHex(Tools.ColorText);
            name.FontSize = Tools.FontSmall;
            name.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            // Label width example: with Tools.Width 400 it is 400 - 10 - 30 - 0 - 50 = 310.
            AbsoluteLayout.SetLayoutBounds(name, new Rectangle(10 + scale + 50, 0, Tools.Width - 10 - rightmargin-leftwidth-50, 20));
            l.Children.Add(name);
            LPLabel cap2 = new LPLabel();
            cap2.Text = year;
            cap2.TextColor = Color.Gray;
            cap2.FontSize = Tools.FontSmall / 2;
            cap2.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Start;
            AbsoluteLayout.SetLayoutBounds(cap2, new Rectangle(10 + scale + 50, 20, Tools.Width - 10 - rightmargin - leftwidth - 50, 10));
            l.Children.Add(cap2);
            LPLabel cap3 = new LPLabel();
            cap3.Text = vin;
            cap3.TextColor = Color.Gray;
            cap3.FontSize = Tools.FontSmall / 2;
            cap3.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Start;
            AbsoluteLayout.SetLayoutBounds(cap3, new Rectangle(10 + scale + 50, 30, Tools.Width - 10 - rightmargin - leftwidth - 50, 10));
            l.Children.Add(cap3);
            TapGestureRecognizer rightclick = new TapGestureRecognizer();
            rightclick.Tapped += (s, e) => { OnClearCar(s, "RIGHTCLICK"); };
            Image btn = new Image();
            btn.Source = "clear.png";
            btn.GestureRecognizers.Add(rightclick);
            AbsoluteLayout.SetLayoutBounds(btn, new Rectangle(Tools.Width - 40, 0, 40, 40));
            l.Children.Add(btn);
            if (Tools.isAndroid)
            {
                Label label = new Label();
                label.BackgroundColor = Color.LightGray;
                AbsoluteLayout.SetLayoutBounds(label, new Rectangle(0, 44, Tools.Width, 0.5f));
                l.Children.Add(label);
            }

            ViewCell cell = new ViewCell { View = l };
            cell.Tapped += OnCheckTSClick;
            return cell;
        }

        /// <summary>
        /// Clears and rebuilds every section from App.BasketDic and orderDic, in order: purchases,
        /// pickup place, optional car check, optional extras, comment. OnSelectAddress relies on
        /// the pickup section being second and on its address cell following the header.
        /// </summary>
        void RefreshGrid()
        {
            PlatformApp.OutputDebugString("*****RefreshGrid Begin");
            // The basket message, if any, pops up on every rebuild.
            if (Tools.DicValueString(App.BasketDic, "Message") != "")
                Tools.PopupMessage(main, "", Tools.DicValueString(App.BasketDic, "Message"), "pop_warning.png", (st) =>
                {
                });
            orderG.Root.Clear();
            AbsoluteLayout.SetLayoutBounds(orderG, new Rectangle(0, Tools.TopGrid, Tools.Width, Tools.Height - Tools.TopGrid - main2.HeightRequest));
            List<Dictionary<String, Object>> prodlist = Utils.DatasetFromString(Tools.DicValueString(App.BasketDic, "Items"));
            TableSection section = new TableSection();
            section.Add(Tools.HeaderCell("Список покупок"));
            // The loop counts from 1, so each item is read at i - 1.
            for (int i = 1; i <= prodlist.Count; i++)
                section.Add(App.NewCell(1, Tools.DicValueString(prodlist[i-1], "ID"), new Dictionary<String, Object>
                    {
                        { "caption", Tools.DicValueString(prodlist[i-1], "CatalogName") +" "+ Tools.DicValueString(prodlist[i-1], "PartNumber") },
                        { "detail", Tools.DicValueString(prodlist[i-1], "Description") },
                        { "right", Tools.DicValueString(prodlist[i-1], "Total") },
                        { "rightstyle", "Bold" },
                        { "rightdetail", Tools.DicValueString(prodlist[i-1], "Count") + " шт." },
                        { "rightdetailstyle", "Bold" },
                        { "splitter", true }
                    }, false, true));
            // A delivery row appears only when the price text is non-empty and its number, after
            // Utils.JustSignes keeps digits, commas and dots, is above zero. A price of "0.00",
            // for example, adds no row.
            if ((Tools.DicValueString(App.BasketDic, "DeliveryPrice") != "") && (Tools.ToDouble(Utils.JustSignes(Tools.DicValueString(App.BasketDic, "DeliveryPrice"), ",.0123456789")) > 0))
                section.Add(App.NewCell(1, "delivery", new Dictionary<String, Object>
                    {
                        { "caption", "Доставка" },
                        { "right", Tools.DicValueString(App.BasketDic, "DeliveryPrice") },
                        { "rightstyle", "Bold" },
                        { "splitter", true }
                    }, false, true));

            section.Add(App.NewCell(1, "total", new Dictionary<String, Object>
                    {
                        { "caption", "Итого" },
                        { "captionstyle", "Bold" },
                        { "right", Tools.DicValueString(App.BasketDic, "TotalWithDelivery") },
                        { "rightstyle", "BoldBig" },
                        { "splitter", true }
                    }, false, true));
            orderG.Root.Add(section);

            TableSection section1 = new TableSection();
            section1.Add(Tools.HeaderCell("Место получения"));
            section1.Add(CreateAddressCell("TYPECELL"));
            section1.Add(CreateAddressCell("ADDRESSCELL"));
            orderG.Root.Add(section1);
            
            // The car section appears only when basket flag 8 set selectcarenabled. A filled
            // caption shows the car with a clear button; otherwise a prompt is shown.
            if ((Boolean)orderDic["selectcarenabled"])
            {
                TableSection section3 = new TableSection();
                section3.Add(Tools.HeaderCell("Проверить для ТС"));
                if (Tools.DicValueString(orderDic, "carCaption") != "")
                    section3.Add(App.NewCell(1, "CHECKTSCELL", new Dictionary<String, Object>
                    {
                        { "caption", Tools.DicValueString(orderDic, "carCaption") },
                        { "detail", Tools.DicValueString(orderDic, "carDetail") },
                        { "image", Tools.DicValueString(orderDic, "carImage") },
                        { "rightbutton", "clear.png" },
                        { "splitter", true }
                    }, true, true, OnCheckTSClick, null, null, OnClearCar));
                else
                    section3.Add(App.NewCell(1, "CHECKTSCELL", new Dictionary<String, Object>
                    {
                        { "detail", "Проверить заказ" },
                        { "splitter", true }
                    }, true, true, OnCheckTSClick));
                orderG.Root.Add(section3);
            }

            // The extras section appears when either flag 4 (insurance) or flag 16 (delivery date)
            // was set.
            if ((Boolean)orderDic["caninsuredelivery"] || (Boolean)orderDic["cansetdeliverydate"])
            {
                TableSection section2 = new TableSection();
                section2.Add(Tools.HeaderCell("Дополнительные данные"));
                if ((Boolean)orderDic["caninsuredelivery"])
                    section2.Add(App.NewCell(1, "INSURE", new Dictionary<String, Object>
                    {
                        { "caption", "Застраховать груз" },
                        { "right", Tools.DicValueString(orderDic, "insure") },
                        { "rightstyle", "Bold" },
                        { "splitter", true }
                    }, false, true, OnInsureClick));
                if ((Boolean)orderDic["cansetdeliverydate"])
                {
                    String userdate = Tools.DicValueString(orderDic, "userdate");
                    // Until the user picks a date, the first ten characters of deliverydatemin are
                    // shown.
                    if (userdate == "")
                        userdate = Tools.DicValueString(orderDic, "deliverydatemin").Substring(0, 10);
                    section2.Add(App.NewCell(1, "DELIVERYDATE", new Dictionary<String, Object>
                    {
                        { "caption", "Дата доставки" },
                        { "right", userdate },
                        { "rightstyle", "Bold" },
                        { "splitter", true }
                    }, true, true, OnDateClick));
                }
                orderG.Root.Add(section2);
            }

            TableSection section4 = new TableSection();
            section4.Add(Tools.HeaderCell("Комментарий к заказу"));
            section4.Add(Tools.EditCell(1, "COMMENT", new Dictionary<String, Object>
            {
                { "value", Tools.DicValueString(orderDic, "comment") },
                { "splitter", true }
            }, null, OnCommentChange, null));
            orderG.Root.Add(section4);

            PlatformApp.OutputDebugString("*****RefreshGrid End");
        }

        /// <summary>
        /// Toggles the insurance text between "НЕТ" and "ДА" and swaps the INSURE cell in place.
        /// App.CellPosition gives 1-based section and row, hence the - 1. If the cell is not found,
        /// nothing changes.
        /// </summary>
        void OnInsureClick(Object sender, EventArgs e)
        {
            CellPos pos = App.CellPosition(orderG, "INSURE");
            if (pos != null)
            {
                if (Tools.DicValueString(orderDic, "insure") == "НЕТ")
                    orderDic["insure"] = "ДА";
                else
                    orderDic["insure"] = "НЕТ";
                orderG.Root[pos.section - 1].RemoveAt(pos.row - 1);
                ViewCell vc = App.NewCell(1, "INSURE", new Dictionary<String, Object>
                    {
                        { "caption", "Застраховать груз" },
                        { "right", Tools.DicValueString(orderDic, "insure") },
                        { "rightstyle", "Bold" },
                        { "splitter", true }
                    }, false, true, OnInsureClick);
                // After removal, an index equal to the count means the old cell was last, so the
                // new one is appended instead of inserted.
                if (pos.row - 1 < orderG.Root[pos.section - 1].Count)
                    orderG.Root[pos.section - 1].Insert(pos.row - 1, vc);
                else
                    orderG.Root[pos.section - 1].Add(vc);
            }
        }

        /// <summary>
        /// Opens a calendar limited to the min and max delivery dates and starting from the current
        /// choice. The picked date is stored as dd.MM.yyyy, and the DELIVERYDATE cell is replaced
        /// at its old position.
        /// </summary>
        void OnDateClick(Object sender, EventArgs e)
        {
            App.PopupCalendar(this, Tools.DicValueString(orderDic, "userdate"), Tools.DicValueString(orderDic, "deliverydatemin").Substring(0, 10), Tools.DicValueString(orderDic, "deliverydatemax").Substring(0, 10), (dat) =>
            {
                orderDic["userdate"] = dat.ToString("dd.MM.yyyy");
                String userdate = Tools.DicValueString(orderDic, "userdate");
                if (userdate == "")
                    userdate = Tools.DicValueString(orderDic, "deliverydatemin").Substring(0, 10);
                ViewCell vc = App.NewCell(1, "DELIVERYDATE", new Dictionary<String, Object>
                    {
                        { "caption", "Дата доставки" },
                        { "right", userdate },
                        { "rightstyle", "Bold" },
                        { "splitter", true }
                    }, true, true, OnDateClick);
                CellPos pos = App.CellPosition(orderG, "DELIVERYDATE");
                orderG.Root[pos.section - 1].RemoveAt(pos.row - 1);
                if (pos.row - 1 < orderG.Root[pos.section - 1].Count)
                    orderG.Root[pos.section - 1].Insert(pos.row - 1, vc);
                else
                    orderG.Root[pos.section - 1].Add(vc);
            });
        }

        /// <summary>
        /// Saved on every keystroke; RefreshGrid reads it back, so rebuilding the grid keeps the
        /// typed comment.
        /// </summary>
        void OnCommentChange(Object sender, TextChangedEventArgs e)
        {
            orderDic["comment"] = ((Entry)sender).Text;
        }

        /// <summary>
        /// Removes the caption and id, then rebuilds. RefreshGrid checks only carCaption, so the
        /// row goes back to the prompt, and OnOrderClick sees an empty carId.
        /// </summary>
        public void OnClearCar(Object sender, String type)
        {
            Tools.RemoveDicValue(orderDic, "carCaption");
            Tools.RemoveDicValue(orderDic, "carId");
            RefreshGrid();
        }
        /// <summary>
        /// Copies the picked car into orderDic. The CHECKTSCELL section is redrawn here only when
        /// the car carries a true needappear; otherwise the grid shows the change after the next
        /// rebuild.
        /// </summary>
        public void OnSelectCar(Dictionary<String, Object> car)
        {
            orderDic["carCaption"] = Tools.DicValueString(car, "Title");
            orderDic["carDetail"] = Tools.DicValueString(car, "Year") + "\n" + Tools.DicValueString(car, "Vin");
            orderDic["carImage"] = Tools.CorrectUrl(Tools.DicValueString(car, "ImageLargeUri"), true);
            orderDic["carId"] = Tools.DicValueString(car, "CarId");
            if (Tools.ToBoolean(Tools.DicValueString(car, "needappear")))
            {
                ViewCell vc = null;
                if (Tools.DicValueString(orderDic, "carCaption") != "")
                    vc = App.NewCell(1, "CHECKTSCELL", new Dictionary<String, Object>
                    {
                        { "caption", Tools.DicValueString(orderDic, "carCaption") },
                        { "detail", Tools.DicValueString(orderDic, "carDetail") },
                        { "image", Tools.DicValueString(orderDic, "carImage") },
                        { "rightbutton", "clear.png" },
                        { "splitter", true }
                    }, true, true, OnCheckTSClick, null, null, OnClearCar);
                else
                    vc = App.NewCell(1, "CHECKTSCELL", new Dictionary<String, Object>
                    {
                        { "detail", "Проверить заказ" },
                        { "splitter", true }
                    }, true, true, OnCheckTSClick);
                CellPos pos = App.CellPosition(orderG, "CHECKTSCELL");
                // The whole car section is emptied and refilled with its header and the new cell,
                // so no stale row remains.
                orderG.Root[pos.section - 1].Clear();
                orderG.Root[pos.section - 1].Add(Tools.HeaderCell("Проверить для ТС"));
                orderG.Root[pos.section - 1].Add(vc);
            }
        }

        /// <summary>
        /// Opens the car picker in mode 2 and routes the choice to OnSelectCar.
        /// </summary>
        public void OnCheckTSClick(Object sender, EventArgs e)
        {
            App.CarSelectPopup(2, this, OnSelectCar, PlatformApp.ScreenShot());
        }

        /// <summary>
        /// Callback from AddressSelect. A non-null key marks that address as selected and replaces
        /// row 1 of section 1, the slot right after the pickup header. A null key reloads the
        /// address list from the server for the current method.
        /// </summary>
        void OnSelectAddress(String key, String nm)
        {
            if (key != null)
            {
                foreach (Dictionary<String, Object> d in App.AddressList)
                    d["IsSelected"] = (Tools.DicValueString(d, "UserAddressId") == key);
                orderG.Root[1][1] = CreateAddressCell("ADDRESSCELL");
                return;
            }
            String url = Tools.urlroot2 + "Delivery/UserAddress/" + gofficeid + "/" + Tools.DicValueString(orderDic, "DeliveryID");
            Utils.GetUrlContent(url, OnAddressOk, Error, App.Maintoken);
        }

        /// <summary>
        /// Opens the address picker for the current delivery method. The type passed along comes
        /// from the DeliveryList entry whose DeliveryId matches; for example, Type "2" becomes 2.0
        /// and then 2. It stays 0 when no entry matches.
        /// </summary>
        public void OnAddressClick(Object sender, EventArgs e)
        {
            AddressSelect addressselect = new AddressSelect();
            Dictionary<String, Object> parm = new Dictionary<String, Object>
            {
                { "caption", "Выбор адреса" },
                { "DeliveryID", Tools.DicValueString(orderDic, "DeliveryID") },
                { "OfficeId", gofficeid },
                { "type", 0 }
            };
            foreach (Dictionary<String, Object> d in App.DeliveryList)
                if (Tools.DicValueString(d, "DeliveryId") == Tools.DicValueString(orderDic, "DeliveryID"))
                {
                    parm["type"] = (int)Tools.ToDouble(Tools.DicValueString(d, "Type"));
                    break;
                }
            addressselect.Prepare(1, parm, OnSelectAddress, PlatformApp.ScreenShot());
            Navigation.PushAsync(addressselect);
        }

        public void OnVyvozClick(Object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Reads the basket response and sets up orderDic. The last purchase's delivery id becomes
        /// the default, and OrderFlags bits set the boolean flags. For example, flags 13 = 1 + 4 +
        /// 8 enables canorder, caninsuredelivery and selectcarenabled, and leaves selectcarchecked
        /// and cansetdeliverydate false.
        /// </summary>
        void OnBasketOk(String st)
        {
            Tools.Waiting(this, false);

            App.BasketDic = Utils.DictFromString(st);

            if (Tools.DicValueString(App.BasketDic, "LastBuyItem") != "")
            {
                // LastBuyItem is serialized back to JSON and parsed again to get it as a
                // dictionary.
                Dictionary<String, Object> last = Utils.DictFromString(Utils.JsonFromObject(App.BasketDic["LastBuyItem"]));
                orderDic["DeliveryID"] = Tools.DicValueString(last, "DeliveryID");
            }
            orderDic["token"] = Tools.DicValueString(App.BasketDic, "Token");
            Dictionary<String, Object> datdic = Utils.DictFromString(Tools.DicValueString(App.BasketDic, "DeliveryDate"));
            // An empty token is reported as an event, but loading continues.
            if (Tools.DicValueString(orderDic, "token") == "")
                Tools.ToEventBrinovo(new Dictionary<string, object>
                {
                    { "Procedure", "OnBasketOk" },
                    { "Problem", "Empty token" },
                    { "url", "Basket/Order/" + gofficeid }
                });
            Int32 flags = Tools.ToInt(Tools.DicValueString(App.BasketDic, "OrderFlags"));
            orderDic["canorder"] = ((flags & 1) != 0);
            orderDic["selectcarchecked"] = ((flags & 2) != 0);
            orderDic["caninsuredelivery"] = ((flags & 4) != 0);
            orderDic["selectcarenabled"] = ((flags & 8) != 0);
            orderDic["cansetdeliverydate"] = ((flags & 16) != 0);
            orderDic["deliverydatemin"] = Tools.DicValueString(datdic, "Min");
            orderDic["deliverydatemax"] = Tools.DicValueString(datdic, "Max");
            // Insurance starts at "НЕТ" on every basket load.
            orderDic["insure"] = "НЕТ";
            // The app's current car is used as the default only when a car check is required and
            // no car has been chosen yet.
            if ((Boolean)orderDic["selectcarchecked"] && (App.Car != null) && Tools.DicValueString(orderDic, "carCaption") == "")
            {
                orderDic["carCaption"] = Tools.DicValueString(App.Car, "Title");
                orderDic["carDetail"] = Tools.DicValueString(App.Car, "Year") + "\n" + Tools.DicValueString(App.Car, "Vin");
                orderDic["carImage"] = Tools.CorrectUrl(Tools.DicValueString(App.Car, "ImageLargeUri"), true);
                orderDic["carId"] = Tools.DicValueString(App.Car, "CarId");
            }
            // Delivery methods are fetched only when none are cached; since Prepare clears the
            // cache, the first appearance always fetches them.
            if (App.DeliveryList == null)
                Utils.GetUrlContent(Tools.urlroot2 + "Delivery/Available/" + gofficeid, OnDeliveryOk, Error, App.Maintoken);
            else
                RefreshGrid();
        }

        /// <summary>
        /// Re-enables the page, which the back button had disabled, and sets the status bar. A
        /// one-shot 200 ms timer (its callback returns false) then loads the basket behind a
        /// spinner; if that fails, the error is shown and the page is popped.
        /// </summary>
        protected override void OnAppearing()
        {
            IsEnabled = true;
            PlatformApp.StatusBarStyle(App.ColorStatusBar);
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                Tools.ToLogString("OrderAppear", false);
                App.TopMenuInit(main, this, caption, true);
                
                Tools.Waiting(this, true);
                Utils.GetUrlContent(Tools.urlroot2 + "Basket/Order/" + gofficeid, OnBasketOk, (st) => { Error(st); Navigation.PopAsync(); }, App.Maintoken);
                return false;
            });
        }
    }
}
