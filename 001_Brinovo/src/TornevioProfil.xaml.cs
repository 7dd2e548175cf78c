/*
 * Drives a Xamarin.Forms profile page with three sections chosen from a top menu: personal data
 * (or a phone-and-SMS login form when not authorized), office and balance, and settings. The
 * constructor stores the starting section in gflag, copies the caller's dictionary into gDic,
 * builds the menu, and draws the section through FillProfile once the notification settings have
 * arrived. Each Fill method clears scrlG and rebuilds it from cached dictionaries or fresh server
 * replies, so redrawing is how any change becomes visible. Phone, email and SMS-code dialogs share
 * their values through gDic and the gbutton, gbutton2, gLebedit and gLabel fields, which their
 * edit callbacks read later. Requests go through Utils GET/POST/PUT/DELETE helpers with
 * App.Maintoken, and failures mostly land in Error.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading;
using System.Threading.Tasks;
using Common;
using iOS = Xamarin.Forms.PlatformConfiguration.iOS;
using iOSSpecific = Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Brinovo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TornevioProfil : ContentPage
    {

        /// <summary>
        /// Section picked by the constructor: 1 draws personal data, 2 office and balance, 3
        /// settings. FillProfile reads it to mark the active menu item and choose what to draw.
        /// Menu taps call the Fill methods directly and leave this value unchanged, so a later
        /// FillProfile returns to the section the page was opened with.
        /// </summary>
        int gflag = 0;

        /// <summary>
        /// Working values for the phone, email and code dialogs: AuthTel, AuthMail, AuthCode,
        /// CountryId, CountryName, CountryCode and PhoneLength are written by edit and picker
        /// callbacks and read back by AuthSendSMS and AuthRebuildSms. The dialogs pass data to the
        /// requests only through this dictionary, so a key written in one place must keep its name
        /// everywhere it is read.
        /// </summary>
        Dictionary<string, Object> gDic;
        /// <summary>
        /// Office dictionary fetched by FillBalance from Office/{OfficeId}; OfficePayment reads its
        /// Payments, OfficeNews its Id and FillBalance2 its name and photos. Setting it to null
        /// makes the next FillBalance repeat both the office and the balance requests.
        /// </summary>
        Dictionary<string, Object> OfficeDic;
        /// <summary>
        /// Reply of Profile/Notifications; its NotificationGroups string is parsed on each use by
        /// FillSettings and OrderInfo, and ReloadNotification replaces the whole dictionary.
        /// </summary>
        Dictionary<string, Object> NotificationDic;
        /// <summary>
        /// Items and Bonus lists of the Balance reply. Rows of BalanceList get an extra local
        /// "expanded" key that FillBalance2 reads to decide which offices are shown open; it lives
        /// only in this list, so setting the list to null after a payment or refund both reloads
        /// data and resets which rows are open.
        /// </summary>
        List<Dictionary<string, Object>> BalanceList;
        List<Dictionary<string, Object>> BonuceList;

        TornevioMenu gmnu;

        /// <summary>
        /// Button of whichever dialog was built last: the phone, email and login edits enable or
        /// disable it from their TextChanged callbacks, so it must be assigned before the user can
        /// type. gbutton2 is the confirm button inside the SMS code popup.
        /// </summary>
        TornevioButton gbutton;
        TornevioButton gbutton2;

        /// <summary>
        /// Countdown label inside the SMS code popup; while it is not null the one-second timer in
        /// the constructor rewrites its text, and setting it to null stops those updates.
        /// </summary>
        Label gLabel;

        /// <summary>
        /// Starts true and is set true after a successful SMS login; when false, the personal
        /// section shows the login form and FillProfile leaves the office and balance item out of
        /// the menu.
        /// </summary>
        bool isautorized = true;

        /// <summary>
        /// Mode of the SMS code popup: true in the login form, where the confirm button logs in
        /// through App.AuthToken and resends go to Login/Phone; false when changing the phone,
        /// where the code is validated through Profile/Validate/Phone and resends go to
        /// Profile/Contact.
        /// </summary>
        bool gSmsAuthRegim = false;
        /// <summary>
        /// Current SMS code popup; AuthRebuildSms fills its MainScroll, so it has to be created
        /// before each AuthRebuildSms call, including the ones the timer makes.
        /// </summary>
        TornevioPopup gAuthPopup;
        TornevioEdit gLebedit1;
        TornevioEdit gLebedit2;

        /// <summary>
        /// Action run after the code popup's work: in phone-change mode it closes the phone dialog,
        /// in login mode it reloads the user and redraws. It is also handed to AuthSendSMS as the
        /// success callback of the resend button.
        /// </summary>
        Action gSmsAction;

        /// <summary>
        /// Tap counter and window start for the version line in settings; five taps in a window
        /// send the local log file.
        /// </summary>
        int gLog;
        DateTime gLogStart = DateTime.Now;

        /// <summary>
        /// Shared failure callback of the requests. Waiting is switched off first so a failed
        /// request does not leave it on; App.CheckAuthorize then gets the first chance to handle
        /// the failure, and only when it returns false is the text, passed through App.Message,
        /// shown in an error dialog. It is async void because callers fire it from callbacks and do
        /// not wait for it.
        /// </summary>
        private async void Error(string message)
        {
            Tools.Waiting(this, false);

            if (await App.CheckAuthorize(main, this, null, false)) return;
            Tools.MessageDialog(MessageDialogType.Error, "Ошибка", App.Message(message), "OK", "", null);

        }

        /// <summary>
        /// Opens a popup for one notification item, found by id across all groups of
        /// NotificationDic, with one switch per enabled send type. Save posts the item Id and the
        /// Ids of every send type whose IsSelected is true to Profile/Notifications, then reloads
        /// NotificationDic and closes the popup. Leaves early when Tools.TornevioPopupCheck reports
        /// true for the name "OrderInfo".
        /// </summary>
        private void OrderInfo(string id)
        {
            if (Tools.TornevioPopupCheck(main, "OrderInfo")) return;
            // Starts empty, so an id that matches no item gives a popup whose caption is the empty
            // Name value.
            Dictionary<string, Object> dic = new Dictionary<string, object>();
            foreach (Dictionary<string, Object> d1 in Utils.DatasetFromString(Tools.DicValueString(NotificationDic, "NotificationGroups"), "", ""))
                foreach (Dictionary<string, Object> d2 in Utils.DatasetFromString(Tools.DicValueString(d1, "Items"), "", ""))
                {
                    // The break ends only the scan of the current group's Items; the outer loop
                    // still goes on to later groups.
                    if (Tools.DicValueString(d2, "Id") == id)
                    {
                        // A separate copy of the matched item, so the popup works on its own
                        // dictionary rather than on the parsed group row.
                        dic = new Dictionary<string, Object>(d2);
                        break;
                    }
                }

            string caption = Tools.DicValueString(dic, "Name");

            var exp1 = new TornevioPopup("OrderInfo", main, caption, null, true, true, false);
            List<Dictionary<string, Object>> sendlist = Utils.DatasetFromString(Tools.DicValueString(dic, "SendTypes"), "", "");
            int n = 0;
            foreach (Dictionary<string, Object> d2 in sendlist)
            {
                // Send type Id "1" is captioned Email, "2" SMS and "4" Push; any other Id gets an
                // empty caption.
                string p = "";
                if (Tools.DicValueString(d2, "Id") == "1") p = "Email";
                if (Tools.DicValueString(d2, "Id") == "2") p = "SMS";
                if (Tools.DicValueString(d2, "Id") == "4") p = "Push";

                // Only send types with IsEnabled true get a switch, but sendlist keeps them all,
                // so the Save loop below also includes the Ids of hidden entries whose IsSelected
                // is true.
                if ( Tools.DicValueBoolean(d2, "IsEnabled"))
                {
                    n++;
                    // n counts the switches shown so far, and a separator goes before each one
                    // after the first; three enabled types give two separators.
                    if (n > 1) exp1.MainScroll.ChildAddSeparator(10);

                    exp1.MainScroll.ChildAdd(new TornevioCell(Tools.DicValueString(d2, "Id"), new Dictionary<string, object>()
                    {
                        { "caption", p },
                        { "captionstyle", "Bold" },
                        { "switch", Tools.DicValueBoolean(d2, "IsSelected") },
                        { "rightmargin", 40 },
                        { "backgroundcolor", Tools.ColorRenlevexFrame }
                    }, false, (s1, o1, s2) =>
                    {
                        if (s1 == "SWITCH")
                        {
                            // Writes the switch state back into d2, an element of sendlist, so the
                            // Save handler reads the current states straight from that list
                            // without asking the cells.
                            d2["IsSelected"] = Tools.ToBoolean(s2);
                        }
                    }
                    ), 20);
                }
            }

            exp1.MainScroll.ChildAddSpace(30);

            exp1.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Сохранить", Tools.Width - 40, (o, e2) => {

                // Collects the Ids whose IsSelected is true; with Email and Push on and SMS off
                // the body becomes {"Id": item id, "Selected": ["1","4"]}.
                List<string> sendids = new List<string>();
                foreach (Dictionary<string, Object> d2 in sendlist)
                {
                    if (Tools.DicValueBoolean(d2, "IsSelected")) sendids.Add(Tools.DicValueString(d2, "Id"));
                }

                Dictionary<string, Object> dk = new Dictionary<string, Object>();
                dk["Id"] = Tools.DicValueString(dic, "Id");
                dk["Selected"] = sendids;

                string url = Tools.urlroot2 + "Profile/Notifications";
                string js = Utils.JsonFromObject(dk, false);

                Tools.Waiting(this, true);
                // On success ReloadNotification(null) refreshes NotificationDic without redrawing
                // the page, so a later OrderInfo shows the saved state; the popup is closed after
                // starting that reload.
                Utils.PostUrlContent(url, async (st) =>
                {
                    Tools.Waiting(this, false);
                    ReloadNotification(null);
                    exp1.Close();
                }, Error, js, App.Maintoken);

            }), 20);

            exp1.MainScroll.ChildAddSpace(20);

            exp1.Show();

        }


        /// <summary>
        /// Builds the new-phone dialog: a country picker, a phone edit whose prefix is the country
        /// code, and a "get code" button. The button calls AuthSendSMS in phone-change mode, and
        /// only on success opens the SMS code popup with gSmsAuthRegim false and gSmsAction set to
        /// close this dialog. Relies on App.CountryList being loaded, which PhoneClick ensures.
        /// </summary>
        private void EnterNewPhone()
        {
            var exp1 = new TornevioPopup("OrderInfo", main, "Введите новый телефон", null, true, true, false);
            exp1.MainScroll.ChildAddSpace(20);

            string CountryName = Tools.DicValueString(gDic, "CountryName");
            // With no country chosen yet the first entry of App.CountryList becomes the default.
            // Each country's Code field holds a serialized dictionary whose Code and Length go
            // into CountryCode and PhoneLength; the same parsing is repeated when another country
            // is picked.
            if (CountryName == "")
            {
                gDic["CountryId"] = Tools.DicValueString(App.CountryList[0], "Id");
                gDic["CountryName"] = Tools.DicValueString(App.CountryList[0], "Name");
                Dictionary<string, object> dd = Utils.DictFromString(Tools.DicValueString(App.CountryList[0], "Code"), "", "");
                gDic["CountryCode"] = Tools.DicValueString(dd, "Code");
                gDic["PhoneLength"] = Tools.DicValueString(dd, "Length");
                CountryName = Tools.DicValueString(App.CountryList[0], "Name");
            }
            gLebedit1 = new TornevioEdit(TornevioEditType.Combo, "Страна", CountryName, Tools.Width - 40, (i1, s1, e1) =>
            {
                if (s1 == "Focused")
                {
                    // Picking a country updates gDic, the combo text and the phone edit's "+code"
                    // prefix. The entry preselected in the list is the local CountryName captured
                    // when the dialog was built.
                    TornevioTools.TornevioPopupList(this, "Страна", App.CountryList, "Id", "Name", CountryName, (d) => {
                        gDic["CountryId"] = Tools.DicValueString(d, "Id");
                        gDic["CountryName"] = Tools.DicValueString(d, "Name");
                        gLebedit1.SetValue(1, Tools.DicValueString(gDic, "CountryName"));
                        Dictionary<string, object> dd = Utils.DictFromString(Tools.DicValueString(d, "Code"), "", "");
                        gDic["CountryCode"] = Tools.DicValueString(dd, "Code");
                        gDic["PhoneLength"] = Tools.DicValueString(dd, "Length");
                        gLebedit2.SetPrefix("+" + Tools.DicValueString(gDic, "CountryCode"));
                    },null);
                    
                }
            });
            exp1.MainScroll.ChildAdd(gLebedit1, 20);

            gLebedit2 = new TornevioEdit(TornevioEditType.Edit, "+" + Tools.DicValueString(gDic, "CountryCode"), "", Tools.Width - 40, (i1, s1, e1) =>
            {
                if (s1 == "TextChanged")
                {
                    // The mask result is assigned only when it differs, because setting Text
                    // raises TextChanged again; the second pass finds the text already masked and
                    // leaves it alone.
                    string a = Tools.PhoneMask(e1.Edit1.Text, false);
                    if (a != e1.Edit1.Text)
                        e1.Edit1.Text = a;

                    // The button turns on once the count of digits and plus signs reaches
                    // PhoneLength from gDic; with PhoneLength 10, a text holding ten digits
                    // enables it and nine keep it disabled.
                    if (e1.Edit1.Text == null || Utils.JustSignes(e1.Edit1.Text, "+0123456789").Length < Tools.DicValueInt(gDic, "PhoneLength"))
                    {
                        gbutton.SetType(TornevioButtonType.Disabled);
                    }
                    else
                    {
                        gbutton.SetType(TornevioButtonType.Blue);
                    }

                    // Stored on every change so AuthSendSMS and AuthRebuildSms read the latest
                    // masked text from gDic.
                    gDic["AuthTel"] = e1.Edit1.Text;
                }
            });
            gLebedit2.Edit1.FontAttributes = FontAttributes.Bold;
            gLebedit2.Edit1.Keyboard = Keyboard.Telephone;
            exp1.MainScroll.ChildAdd(gLebedit2, 20);
            exp1.MainScroll.ChildAddSpace(50);


            // Created disabled; the edit callback above refers to gbutton only when text changes,
            // which happens after this assignment.
            gbutton = new TornevioButton(TornevioButtonType.Disabled, "Получить код", Tools.Width-40, (o2, e2) =>
            {

                // The popup is built only inside the success callback, so a failed Profile/Contact
                // post leaves the phone dialog open and shows Error instead.
                AuthSendSMS(false, () =>
                {
                    gAuthPopup = new TornevioPopup("smscode", main, "Введите код", Tools.ColorRenlevexFrame, true, true, false);

                    gSmsAuthRegim = false;

                    gSmsAction = () => { exp1.Close(); };

                    AuthRebuildSms();
                    gAuthPopup.Show();
                });
            });

            exp1.MainScroll.ChildAdd(gbutton, 20);
            exp1.MainScroll.ChildAddSpace(10);

            exp1.Show();
        }


        /// <summary>
        /// Loads the country list from Registration/Countries on first use and keeps it in
        /// App.CountryList; later taps open the phone dialog without a request.
        /// </summary>
        private void PhoneClick()
        {

            if (App.CountryList == null)
            {
                Utils.GetUrlContent(Tools.urlroot2 + "Registration/Countries", (st) =>
                {

                    App.CountryList = Utils.DatasetFromString(st, "", "");
                    EnterNewPhone();

                    
                }, Error, App.Maintoken);
            }
            else
            {
                EnterNewPhone();
            }



            
        }

        /// <summary>
        /// Email-change dialog: the button is enabled only while Utils.TestEmail accepts the text,
        /// and it posts {"Email": text} to Profile/Contact. On success an info dialog names the
        /// address, the dialog closes, and App.ReloadUser runs before FillProfile redraws so the
        /// pending-email line can appear.
        /// </summary>
        private void EmailClick()
        {
            var exp1 = new TornevioPopup("OrderInfo", main, "Введите новый EMail", null, true, true, false);
            exp1.MainScroll.ChildAddSpace(20);

            gLebedit2 = new TornevioEdit(TornevioEditType.Edit, "EMail", "", Tools.Width - 40, (i1, s1, e1) =>
            {
                if (s1 == "TextChanged")
                {
                    // Stored before validation so the value posted by the button is always the
                    // latest text, valid or not at that moment; the button state decides whether
                    // it can be posted.
                    gDic["AuthMail"] = e1.Edit1.Text;
                    if (Utils.TestEmail(e1.Edit1.Text))
                    {
                        gbutton.SetType(TornevioButtonType.Blue);
                    }
                    else
                    {
                        gbutton.SetType(TornevioButtonType.Disabled);
                    }

                    
                }
            });
            gLebedit2.Edit1.FontAttributes = FontAttributes.Bold;
            gLebedit2.Edit1.Keyboard = Keyboard.Email;
            exp1.MainScroll.ChildAdd(gLebedit2, 20);
            exp1.MainScroll.ChildAddSpace(50);

            // Success handler built before the button so the button's post can pass it; waiting is
            // switched off first because the button switched it on.
            Action<string> activ = async (st) =>
            {
                Tools.Waiting(this, false);
                Tools.MessageDialog(MessageDialogType.Info, "Изменение EMail", "На почту " + Tools.DicValueString(gDic, "AuthMail") + " отправлено письмо для подтверждения.", "OK", "", null);
                exp1.Close();
                App.ReloadUser(() => { FillProfile(); });

            };

            gbutton = new TornevioButton(TornevioButtonType.Disabled, "Изменить", Tools.Width - 40, (o2, e2) =>
            {

                var d = new Dictionary<string, Object>();
                d.Add("Email", Tools.DicValueString(gDic, "AuthMail"));

                string url = Tools.urlroot2 + "Profile/Contact";
                string js = Utils.JsonFromObject(d, false);

                Tools.Waiting(this, true);

                Utils.PostUrlContent(url, activ, Error, js, App.Maintoken);

            });

            exp1.MainScroll.ChildAdd(gbutton, 20);
            exp1.MainScroll.ChildAddSpace(10);

            exp1.Show();
        }
  
        /// <summary>
        /// Loads office news from Document/{DomainId}/{office Id}. An Items list with no entries
        /// shows an info dialog; otherwise a popup lists each item with its AddedDate as caption
        /// and Title as detail, and tapping opens the item's Uri. When the reply has no Items,
        /// waiting is switched off and nothing else is shown.
        /// </summary>
        private void OfficeNews()
        {
            string url = Tools.urlroot2 + "Document/" + Tools.DicValueString(App.UserDic, "DomainId") + "/" + Tools.DicValueString(OfficeDic, "Id");
            Tools.Waiting(this, true);
            Utils.GetUrlContent(url, (st2) =>
            {
                Tools.Waiting(this, false);

                Dictionary<string, object> drr = Utils.DictFromString(st2, "", "");
                if (Tools.DicValueString(drr, "Items") != "")
                {

                    // без поля даты: ConvertDates делает из AddedDate строку, а DicValueDate читает только DateTime
                    List<Dictionary<string, object>> ld = Utils.DatasetFromString(Tools.DicValueString(drr, "Items"));

                    if (ld.Count == 0)
                    {
                        Tools.MessageDialog(MessageDialogType.Info, "Новости", "Для этого офиса новостей нет", "OK", "", null);
                        return;
                    }

                    var exp1 = new TornevioPopup("newscard", main, "Новости офиса", Tools.ColorRenlevexFrame, true, true, false);
                    exp1.MainScroll.InitChildScroll();

                    foreach (Dictionary<string, object> d in ld)
                    {
                        exp1.MainScroll.FrameStart();
                        exp1.MainScroll.ChildAdd(new TornevioCell(Tools.DicValueString(d, "Uri"), new Dictionary<string, object>()
                        {
                            { "caption", Tools.DicValueDate(d, "AddedDate").ToString("dd.MM.yyyy") },
                            { "captionstyle", "bold" },
                            { "backgroundcolor", Tools.ColorRenlevexFrame },
                            { "detail", Tools.DicValueString(d, "Title") },
                            { "detailcolor", Tools.ColorRenlevexText },
                            { "rightmargin", 20 }
                        }, false, (s1, o1, s2) =>
                        {
                            // The cell's ClassId is the item Uri given as its id, so an item
                            // without Uri does nothing when tapped.
                            if (((TornevioCell)o1).ClassId != "")
                            {
                                PlatformApp.OpenUrl(Tools.CorrectUrl(((TornevioCell)o1).ClassId, false));
                            }
                        }
                        ));
                        exp1.MainScroll.FrameEnd();
                    }

                    exp1.MainScroll.ChildAddSpace(20);
                    exp1.Show();

                }


            }, Error, App.Maintoken);
        }

        /// <summary>
        /// Shows the payment methods from the already loaded OfficeDic without a request; an empty
        /// Payments list gives an info dialog instead. It is reached from FillBalance2, after
        /// OfficeDic has been filled.
        /// </summary>
        private void OfficePayment()
        {
            if (Tools.TornevioPopupCheck(main, "PayTypeCard")) return;

            List<Dictionary<string, object>> ld = Utils.DatasetFromString(Tools.DicValueString(OfficeDic, "Payments"), "", "");
            if (ld.Count == 0)
            {
                Tools.MessageDialog(MessageDialogType.Info, "Способы оплаты", "Не удалось получить список способов оплаты для этого офиса", "OK", "", null);
                return;
            }

            var tornevio = new TornevioPopup("PayTypeCard", main, "Способы оплаты", Tools.ColorRenlevexFrame, true, true, false);

            tornevio.MainScroll.ChildAdd(new TornevioCell("empty", new Dictionary<string, object>()
            {
                { "caption", "В текущем офисе возможны следующие способы оплаты:" },
                { "width", Tools.Width - 20 },
                { "backgroundcolor", Tools.ColorRenlevexFrame }
            }, false, null), 10);

            foreach (Dictionary<string, object> d in ld)
            {
                // PaymentType picks the icon file: values 1 and 3 through 7 each have their own
                // file, and any other value, such as 2, keeps the generic one. The file names are
                // prefixed with the current colour scheme.
                string png = Tools.ColorRenlevexScheme + "renlevex_pay_other.png";
                if (Tools.DicValueInt(d, "PaymentType") == 1) png = Tools.ColorRenlevexScheme + "renlevex_pay_cash.png";
                if (Tools.DicValueInt(d, "PaymentType") == 3) png = Tools.ColorRenlevexScheme + "renlevex_pay_card.png";
                if (Tools.DicValueInt(d, "PaymentType") == 4) png = Tools.ColorRenlevexScheme + "renlevex_pay_apple.png";
                if (Tools.DicValueInt(d, "PaymentType") == 5) png = Tools.ColorRenlevexScheme + "renlevex_pay_google.png";
                if (Tools.DicValueInt(d, "PaymentType") == 6) png = Tools.ColorRenlevexScheme + "renlevex_pay_sbp.png";
                if (Tools.DicValueInt(d, "PaymentType") == 7) png = Tools.ColorRenlevexScheme + "renlevex_pay_sber.png";


                tornevio.MainScroll.ChildAdd(new TornevioCell("empty", new Dictionary<string, object>()
                { 
                    { "caption", Tools.DicValueString(d, "PaymentName") },
                    { "image", png },
                    { "width", Tools.Width - 20 },
                    { "backgroundcolor", Tools.ColorRenlevexFrame },
                    { "height", 40 }
                }, false, null), 10);
            }

            tornevio.MainScroll.ChildAddSpace(20);

            tornevio.Show();
        }

        /// <summary>
        /// Accepts only a StreamImageSource; the cast throws for other ImageSource kinds. The
        /// buffer is sized from the stream's Length and filled by one Read call.
        /// </summary>
        public async Task<byte[]> ImageSourceToBytesAsync(ImageSource imageSource)
        {
            var stream = await ((StreamImageSource)imageSource).Stream(CancellationToken.None);
            byte[] result = new byte[stream.Length];
            stream.Read(result, 0, result.Length);
            return result;
        }


        /// <summary>
        /// Draws the authorized personal section into scrlG: a header frame with picture, display
        /// name, price level and the phone and email rows; a messages row with the badge count; a
        /// barcode image fetched from Profile/BarCode; and exit and delete buttons. The price
        /// level's help icon opens ShowBuyerStatus with that level, and the phone and email rows
        /// open their change dialogs.
        /// </summary>
        public void FillLich()
        {

            scrlG.ChildClear(true);

            scrlG.FrameStart();
            scrlG.ChildAddImage(Tools.ColorRenlevexScheme+ "renlevex_profile.png", "20%", TextAlignment.Center);
            // The name label is added only when DisplayName is not empty, so the header has no
            // blank line for users without a name.
            if (Tools.DicValueString(App.UserDic, "DisplayName") != "") scrlG.ChildAddLabel(Tools.DicValueString(App.UserDic, "DisplayName"), "BigBold", Tools.ColorRenlevexText, TextAlignment.Center);
            scrlG.ChildAddLabel(Tools.DicValueString(App.UserDic, "PriceLevel"), "", Tools.ColorRenlevexGrayText, TextAlignment.Center, Tools.ColorRenlevexScheme+ "renlevex_help.png", () =>
            {
                ShowBuyerStatus(Tools.DicValueString(App.UserDic, "PriceLevel"));
            });

            scrlG.ChildAddSpace(20);

            scrlG.ChildAdd(new TornevioCell("user_phone", new Dictionary<string, object>()
            {
                { "caption", "Телефон" },
                { "captioncolor", Tools.ColorRenlevexGrayText },
                { "right", Tools.PhoneMask(Tools.DicValueString(App.UserDic, "PhoneMobile"), true) },
                { "rightcolor", Tools.ColorRenlevexBlue },
                { "rightmargin", "40" },
                { "rightstyle", "Bold" },
                { "backgroundcolor", Tools.ColorRenlevexFrame },
                { "height", 30 }
            }, false, (i1, o1, s1) =>
            {
                PhoneClick();
            }));


            // PhoneMobileNew holds a number waiting for confirmation; only when it is set does a
            // red notice row follow the phone row. EmailNew below works the same way for email.
            if (Tools.DicValueString(App.UserDic, "PhoneMobileNew") != "")
            {
                scrlG.ChildAdd(new TornevioCell("user_phone_help", new Dictionary<string, object>()
                {
                    { "caption", "Ожидается подтверждение телефона " + Tools.PhoneMask(Tools.DicValueString(App.UserDic, "PhoneMobileNew"), false) },
                    { "captioncolor", Tools.ColorRenlevexAlert },
                    { "rightmargin", 40 },
                    { "backgroundcolor", Tools.ColorRenlevexFrame },
                    { "height", 30 }
                }, false, null));
            }

            scrlG.ChildAddSpace(10);
            scrlG.ChildAddSeparator(0);


            scrlG.ChildAdd(new TornevioCell("user_mail", new Dictionary<string, object>()
            {
                { "caption", "Email" },
                { "captioncolor", Tools.ColorRenlevexGrayText },
                { "right", Tools.DicValueString(App.UserDic, "Email") },
                { "rightcolor", Tools.ColorRenlevexBlue },
                { "rightmargin", 40 },
                { "rightstyle", "Bold" },
                { "backgroundcolor", Tools.ColorRenlevexFrame },
                { "height", 30 }
            }, false, (i1, o1, s1) =>
            {
                EmailClick();
            }));

            if (Tools.DicValueString(App.UserDic, "EmailNew") != "")
            {
                scrlG.ChildAdd(new TornevioCell("user_mail_help", new Dictionary<string, object>()
                {
                    { "caption", "Ожидается подтверждение электронной почты " + Tools.DicValueString(App.UserDic, "EmailNew") },
                    { "captioncolor", Tools.ColorRenlevexAlert },
                    { "rightmargin", "40" },
                    { "backgroundcolor", Tools.ColorRenlevexFrame },
                    { "height", 30 }
                }, false, null));
            }

            scrlG.ChildAddSpace(5);



            scrlG.FrameEnd();

            // The badge text stays empty unless BadgeCount is above zero, so zero or a negative
            // count shows no number.
            string n = "";
            if (App.BadgeCount > 0) n = App.BadgeCount.ToString();

            scrlG.FrameStart();
            scrlG.ChildAdd(new TornevioCell("messages", new Dictionary<string, object>()
            {
                { "caption", "Сообщения" },
                { "rightmargin", 40 },
                { "image", Tools.ColorRenlevexScheme + "renlevex_message.png" },
                { "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" },
                { "backgroundcolor", Tools.ColorRenlevexFrame },
                { "warning", n }
            }, true, (i1, o1, s) =>
            {
                // Opens the messages sub page, then FillProfile redraws the section, which reads
                // App.BadgeCount again for the badge.
                List<Dictionary<string, object>> ld1 = App.LoadMessages();
                App.StartSubPage(this, main, "сообщения");

                FillProfile();
            }));
            scrlG.FrameEnd();

            scrlG.ChildAddSpace(20);

            // The barcode image is added with a fixed size before its bytes arrive, so the layout
            // does not shift; the source is set later in the callback.
            Image imbar = new Image();
            imbar.WidthRequest = Tools.Width - 20;
            imbar.HeightRequest = 50;

            scrlG.ChildAdd(imbar, 10);
            scrlG.ChildAddLabel("Покажите штрихкод сотруднику магазина", "", Tools.ColorRenlevexText, TextAlignment.Center);

            Utils.GetBinaryUrlContent(Tools.urlroot2 + "Profile/BarCode", (b) =>
            {
                // The stream factory creates a new MemoryStream over the same bytes on each call,
                // so the image can read it more than once.
                imbar.Source = ImageSource.FromStream(() => { return new System.IO.MemoryStream(b); });
            }, Error, App.Maintoken);


            scrlG.ChildAddSpace(20);

            scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Dot, "Выйти из профиля", Tools.Width - 40, (sender, e) => {
                // The dialog's callback gets a boolean, and the exit runs only when it is true.
                Tools.MessageDialog(MessageDialogType.Question, "Выход из профиля", "Вы действительно хотите выйти из вашего профиля?", "Нет", "Да", async (b) =>
                {
                    if (!b) return;
                    ProfileExit();
                    
                });
            }), 20);

            scrlG.ChildAddSpace(10);


            // Profile removal and its confirmation are left to TornevioTools.ProfileRemove; its
            // callback then runs the same local exit as the exit button.
            scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Dot, "Удалить профиль", Tools.Width - 40, (sender, e) => {
                TornevioTools.ProfileRemove(main, () => {
                    ProfileExit();
                });
            }), 20);


            scrlG.ChildAddSpace(20);

        }

        /// <summary>
        /// Logs out locally: removes the stored token and CarId, awaits saving the properties,
        /// clears App.isAuth, the cookies and the cached car, basket and user data. The page closes
        /// only after a 3-second timer; the timer callback returns false so it runs once.
        /// </summary>
        private async void ProfileExit()
        {

            Tools.Waiting(this, true);

            Xamarin.Forms.Application.Current.Properties.Remove("token");

            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("CarId")) Xamarin.Forms.Application.Current.Properties.Remove("CarId");

            // Awaited before the flags and caches are cleared, so the removal of the token is
            // saved before the rest of the exit runs.
            await Xamarin.Forms.Application.Current.SavePropertiesAsync();

            App.isAuth = false;

            PlatformApp.InternetClearCookies();

            App.Car = null;
            App.CarList = null;
            App.BasketDic = null;
            App.UserDic = null;

            Device.StartTimer(TimeSpan.FromSeconds(3), () =>
            {
                App.CloseWindow(this, "animation", false);
                Tools.Waiting(this, false);
                return false;
            });

        }

        /// <summary>
        /// Builds one 60-high row of the buyer-status chart: a rounded bar 30 high whose width is
        /// per percent of width, and an HTML caption below it. The row whose caption equals
        /// current, ignoring case, gets a fixed highlight colour (light or dark by theme) and a
        /// blue caption; the others use the menu button colour.
        /// </summary>
        AbsoluteLayout ClientStatus(string cap, string descr, string current, double width, double per)
        {
            string a = "e3ecff";
            if (Tools.ColorThemeDark) a = "404d56";
            string i = Tools.ColorRenlevexMenuButton;

            AbsoluteLayout al = new AbsoluteLayout();
            al.WidthRequest = width;
            al.HeightRequest = 60;
            al.BackgroundColor = Color.FromHex(Tools.ColorRenlevexFrame);

            Frame frm = new Frame();
            // Both sides are lower-cased, so a PriceLevel of "vip" still highlights the "VIP" row.
            if (cap.ToLower() == current.ToLower())
            {
                frm.BackgroundColor = Color.FromHex(a);
            }
            else
            {
                frm.BackgroundColor = Color.FromHex(i);
            }

            frm.CornerRadius = 15;
            frm.HasShadow = false;
            // Bar width is width/100*per: with Tools.Width 360 the caller passes width 300, so per
            // 25 gives 75 and per 100 gives 300.
            AbsoluteLayout.SetLayoutBounds(frm, new Rectangle(0, 0, width/100*per, 30));
            al.Children.Add(frm);

            RLabel lb1 = new RLabel();
            lb1.TextType = TextType.Html;
            if (cap.ToLower() == current.ToLower())
            {
                // Caption and description are joined without a separator; the descriptions passed
                // in begin with a space for that reason.
                lb1.Text = "<p><span style=\"font-family:Arial; color:#"+ Tools.ColorRenlevexBlue+ "; font-size: " + Tools.lFontSmall + "\">" + cap + "</span>"+
                                "<span style=\"font-family:Arial; color:#" + Tools.ColorRenlevexGrayText + "; font-size: " + Tools.lFontSmall + "\">" + descr + "</span></p>";

            }
            else
            {
                lb1.Text = "<p><span style=\"font-family:Arial; color:#" + Tools.ColorRenlevexText + "; font-size: " + Tools.lFontSmall + "\">" + cap + "</span>" +
                                "<span style=\"font-family:Arial; color:#" + Tools.ColorRenlevexGrayText + "; font-size: " + Tools.lFontSmall + "\">" + descr + "</span></p>";
            }
            AbsoluteLayout.SetLayoutBounds(lb1, new Rectangle(0, 30, width, 20));
            al.Children.Add(lb1);

            return al;
        }
        /// <summary>
        /// Shows four fixed status levels with bars of 25, 50, 75 and 100 percent; the three higher
        /// ones state a threshold followed by App.Cash. The level passed as current is highlighted,
        /// and the popup opens only when Tools.TornevioPopupCheck reports false for "BuyerStatus".
        /// </summary>
        void ShowBuyerStatus(string current)
        {

            if (Tools.TornevioPopupCheck(main, "BuyerStatus")) return;

            var tornevio = new TornevioPopup("BuyerStatus", main, "Статус покупателя", Tools.ColorRenlevexFrame, true, true, false);

            tornevio.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object>()
            {
                { "caption", "В зависимости от статуса мы будем подбирать для Вас выгодные предложения, скидки, купоны." },
                { "captioncolor", Tools.ColorRenlevexGrayText },
                { "height", 30 },
                { "backgroundcolor", Tools.ColorRenlevexFrame },
                { "rightmargin", 40 }
            }, false, null), 20);

            tornevio.MainScroll.ChildAddSpace(30);

            tornevio.MainScroll.ChildAdd(ClientStatus("Интернет","",current, Tools.Width-60,25), 30);
            tornevio.MainScroll.ChildAdd(ClientStatus("VIP", " от 50 тыс. " + App.Cash, current, Tools.Width - 60, 50), 30);
            tornevio.MainScroll.ChildAdd(ClientStatus("Опт", " от 100 тыс. " + App.Cash, current, Tools.Width - 60, 75), 30);
            tornevio.MainScroll.ChildAdd(ClientStatus("Крупный Опт", " от 200 тыс. " + App.Cash, current, Tools.Width - 60, 100), 30);

            tornevio.MainScroll.ChildAddSpace(20);

            tornevio.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Понятно", Tools.Width - 40, (o, e) =>
            {
                tornevio.Close();
            }), 20);
            tornevio.MainScroll.ChildAddSpace(20);


            tornevio.Show();
        }

        /// <summary>
        /// Sends an SMS code in one of two modes. With auth true it posts {"PhoneMobile": AuthTel}
        /// to Login/Phone without a token; on success it records the send time, saves authTel and
        /// authTime so a reopened login form can restore them, and runs ac. With auth false it
        /// posts the digits of AuthTel and the integer CountryId to Profile/Contact with the token,
        /// records the time and runs ac. ac runs only on success.
        /// </summary>
        private void AuthSendSMS(bool auth, Action ac)
        {
            Tools.Waiting(this, true);

            if (auth)
            {

                string url = Tools.urlroot2 + "Login/Phone";
                string js = Utils.JsonFromObject(new Dictionary<string, Object>() { { "PhoneMobile", Tools.DicValueString(gDic, "AuthTel") } }, false);

                Utils.PostUrlContent(url, (ok) =>
                {
                    // gRegisteredTime drives the 120-second resend window in AuthRebuildSms and
                    // the constructor's countdown timer.
                    App.gRegisteredTime = DateTime.Now;

                    Xamarin.Forms.Application.Current.Properties["authTel"] = Tools.DicValueString(gDic, "AuthTel");
                    Xamarin.Forms.Application.Current.Properties["authTime"] = DateTime.Now;

                    // The save is not awaited; it proceeds while waiting is switched off and ac
                    // runs.
                    Xamarin.Forms.Application.Current.SavePropertiesAsync();

                    Tools.Waiting(this, false);
                    if (ac != null) ac();

                    return;
                },
                 async (err) =>
                {
                    Tools.Waiting(this, false);

                    // Failures are sorted by Utils.LastHttpStatus: 400 shows Error, 404 is handled
                    // below, and any other status only switches waiting off.
                    if (Utils.LastHttpStatus == 400)
                    {
                        Error(err);
                    }

                    if (Utils.LastHttpStatus == 404)
                    {
                        // A 404 more than 1000 minutes after the last send asks to fill in a
                        // registration form; sooner, for example 5 minutes after, it shows that
                        // the account is not ready and to retry in a minute. The positive answer
                        // of the prompt runs no code here.
                        if ((DateTime.Now - App.gRegisteredTime).TotalMinutes > 1000)
                        {
                            if (await DisplayAlert("Авторизация", "Добро пожаловать в Brinovo. Для завершения регистрации пожалуйста заполните анкету", "Дальше", "Отменить"))
                            {

                            }
                        }
                        else
                        {
                            Error("Учетная запись еще не сформирована. Повторите попытку через минуту.");
                        }

                    }



                    return;
                }
                , js);
            }
            else
            {


                var d = new Dictionary<string, Object>();
                // Only digits are kept, so a masked number loses its plus sign, spaces, brackets
                // and dashes; the login path above sends AuthTel as typed.
                d.Add("PhoneNumber", Utils.JustSignes(Tools.DicValueString(gDic, "AuthTel"), "0123456789"));
                d.Add("CountryId", Tools.ToInt(Tools.DicValueString(gDic, "CountryId")));

                string url = Tools.urlroot2 + "Profile/Contact";
                string js = Utils.JsonFromObject(d, false);

                Tools.Waiting(this, true);

                Utils.PostUrlContent(url, async (st) =>
                {
                    Tools.Waiting(this, false);

                    App.gRegisteredTime = DateTime.Now;

                    if (ac != null) ac();

                }, Error, js, App.Maintoken);
            }
        }

        /// <summary>
        /// Rebuilds the content of gAuthPopup, which must already exist: the number the code went
        /// to, an empty code field, either a resend button or a countdown label, and a confirm
        /// button. ChildClear runs first so the timer can call this again without duplicating rows;
        /// each rebuild resets the field to empty and the confirm button to disabled, while gDic
        /// keeps the last AuthCode.
        /// </summary>
        private void AuthRebuildSms()
        {
            gAuthPopup.MainScroll.ChildClear(true);

            gAuthPopup.MainScroll.ChildAddSpace(10);

            // The shown number is CountryCode put directly in front of AuthTel; in the login form
            // CountryCode is cleared, so AuthTel is shown alone.
            string Tel = Tools.DicValueString(gDic, "AuthTel");
            if (Tools.DicValueString(gDic, "CountryCode") != "")
                Tel = Tools.DicValueString(gDic, "CountryCode") + Tel;

            gAuthPopup.MainScroll.ChildAddLabel("Мы отправили код на номер\r\n" + Tel, "", Tools.ColorRenlevexGrayText, TextAlignment.Center);
            gAuthPopup.MainScroll.ChildAddSpace(20);

            TornevioEdit ed = new TornevioEdit(TornevioEditType.Edit, "Код из SMS", "", Tools.Width - 40, (i1, s1, e1) =>
            {
                if (s1 == "TextChanged")
                {
                    // The confirm button is enabled by any non-empty code; length is not checked
                    // here.
                    if (e1.Edit1.Text != null && e1.Edit1.Text != "")
                    {
                        gbutton2.SetType(TornevioButtonType.Blue);
                    }
                    else
                    {
                        gbutton2.SetType(TornevioButtonType.Disabled);
                    }


                    gDic["AuthCode"] = e1.Edit1.Text;
                }
            });
            ed.Edit1.FontAttributes = FontAttributes.Bold;
            ed.Edit1.Keyboard = Keyboard.Numeric;

            gAuthPopup.MainScroll.ChildAdd(ed, 20);
            gAuthPopup.MainScroll.ChildAddSpace(10);


            // Resend appears once 120 seconds have passed since gRegisteredTime; at 130 seconds
            // the button is shown, at 45 seconds a label with the remaining time.
            if ((DateTime.Now - App.gRegisteredTime).TotalSeconds > 120)
            {
                gAuthPopup.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "Отправить код повторно", Tools.Width - 40, (o2, e2) =>
                {

                    // Resend reuses the current mode and action, so it repeats the login send or
                    // the phone-change post and then runs gSmsAction on success.
                    AuthSendSMS(gSmsAuthRegim, gSmsAction);


                }), 20);
            }
            else
            {
                // Remaining seconds as m:ss; 45 seconds elapsed gives p 75 and "1:15", 115 elapsed
                // gives p 5 and "0:05".
                int p=120 - (int)(DateTime.Now - App.gRegisteredTime).TotalSeconds;
                string m = (p / 60).ToString("0") + ":" + (p % 60).ToString("00");
                gLabel = gAuthPopup.MainScroll.ChildAddLabel("Отправить код повторно можно через " + m, "", Tools.ColorRenlevexGrayText, TextAlignment.Center);
            }

            string cap1 = "Изменить телефон";

            if (gSmsAuthRegim)
            {
                cap1 = "Войти";
            }

            gAuthPopup.MainScroll.ChildAddSpace(20);
            // In login mode App.AuthToken receives AuthTel with plus and digits and the code with
            // digits only; on success the popup closes, the page counts as authorized,
            // Profile/User/{version}/ replaces App.UserDic, any Message is shown, and the user
            // reload ends in FillProfile. In phone-change mode the code is PUT to
            // Profile/Validate/Phone, a Message is shown as a warning or a success note otherwise,
            // and the popup closes before gSmsAction runs.
            gbutton2 = new TornevioButton(TornevioButtonType.Disabled, cap1, Tools.Width - 40, async (o2, e2) =>
            {


                Tools.Waiting(this, true);

                if (gSmsAuthRegim)
                {

                    
                    // A false result leaves the popup open; waiting is then switched off by the
                    // last line of the handler.
                    if (await App.AuthToken(this, Utils.JustSignes(Tools.DicValueString(gDic, "AuthTel"), "+0123456789"), Utils.JustSignes(Tools.DicValueString(gDic, "AuthCode"), "0123456789")))
                    {
                        Tools.Waiting(this, false);

                        gAuthPopup.Close();
                        isautorized = true;

                        Utils.GetUrlContent(Tools.urlroot2 + "Profile/User/" + PlatformApp.GetVersion() + "/", (message) =>
                        {
                            App.UserDic = Utils.DictFromString(message, "", "");

                            if (Tools.DicValueString(App.UserDic, "Message") != "")
                            {
                                Tools.MessageDialog(MessageDialogType.Warning, "Важно", Tools.DicValueString(App.UserDic, "Message"), "OK", "", null);
                            }

                            App.ReloadUser(() =>
                            {
                                FillProfile();
                            });
                        }, Error, App.Maintoken);

                    }

                }
                else
                {

                    string url = Tools.urlroot2 + "/Profile/Validate/Phone";
                    string js = Utils.JsonFromObject(new Dictionary<string, Object>() { { "Code", Tools.DicValueString(gDic, "AuthCode") } }, false);

                    Tools.Waiting(this, true);

                    Utils.PutUrlContent(url, (st) =>
                    {
                        Tools.Waiting(this, false);

                        Dictionary<string, object> drr = Utils.DictFromString(st, "", "");

                        if (Tools.DicValueString(drr, "Message") != "")
                        {
                            Tools.MessageDialog(MessageDialogType.Warning, "Изменение телефона", Tools.DicValueString(drr, "Message"), "OK", "", null);
                        }
                        else
                        {
                            Tools.MessageDialog(MessageDialogType.Info, "Изменение телефона", "Мобильный телефон изменен", "OK", "", null);
                        }

                        gAuthPopup.Close();
                        if (gSmsAction != null) gSmsAction();

                    }, Error, js, App.Maintoken);

                }

                Tools.Waiting(this, false);

            });

            gAuthPopup.MainScroll.ChildAdd(gbutton2, 20);
            gAuthPopup.MainScroll.ChildAddSpace(20);

        }


        /// <summary>
        /// Draws the login form: a phone edit restored from the saved authTel, a "get code" button
        /// that sends through AuthSendSMS in login mode and then opens the code popup, and a button
        /// that opens the code popup without sending. The saved authTime restores the resend
        /// countdown. CountryCode and PhoneLength are cleared, so the code popup shows the number
        /// as typed.
        /// </summary>
        public void FillLichNoAuth()
        {

            gSmsAuthRegim = true;

            // Clears any label of an earlier popup so the timer does not update a stale one.
            gLabel = null;

            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("authTel"))
            {
                gDic["AuthTel"] = Xamarin.Forms.Application.Current.Properties["authTel"].ToString();
            }

            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("authTime"))
            {
                // The value is cast straight to DateTime because AuthSendSMS stores it as a
                // DateTime.
                App.gRegisteredTime = (DateTime)Xamarin.Forms.Application.Current.Properties["authTime"];
            }

            
            gDic["CountryCode"] = "";
            gDic["PhoneLength"] = "";

            scrlG.ChildClear(true);
            scrlG.FrameStart();

            scrlG.ChildAddSpace(10);

            scrlG.ChildAddLabel("Вход или регистрация", "BigBold", Tools.ColorRenlevexText, TextAlignment.Center);
            scrlG.ChildAddSpace(10);
            scrlG.ChildAddLabel("Чтобы оформлять заказы, получать промокоды и следить за историей покупок, войдите или зарегистрируйтесь", "", Tools.ColorRenlevexGrayText, TextAlignment.Center);
            scrlG.ChildAddSpace(20);

            TornevioEdit ed = new TornevioEdit(TornevioEditType.Edit, "Телефон", Tools.DicValueString(gDic, "AuthTel"), Tools.Width - 40, (i, s, e) =>
            {
                if (s == "TextChanged")
                {

                    // A leading plus is inserted when missing: typing "7" becomes "+7". The
                    // assignment raises TextChanged again, and the second pass finds the plus in
                    // place.
                    if (e.Edit1.Text!=null && e.Edit1.Text.Length > 0 && e.Edit1.Text[0] != '+')
                    {
                        e.Edit1.Text = e.Edit1.Text.Insert(0, "+");
                    }

                    // Only numbers starting with "+7" are masked, and only once they are longer
                    // than two characters; other country codes stay as typed.
                    if (e.Edit1.Text != null && e.Edit1.Text.Length > 2 && e.Edit1.Text.Substring(0, 2) == "+7")
                    { 
                        string a = Tools.PhoneMask(e.Edit1.Text, true);
                        if (a != e.Edit1.Text)
                            e.Edit1.Text = a;
                    }


                    // The button needs at least 12 plus signs and digits together, that is a plus
                    // and eleven digits; shorter text disables it.
                    if (e.Edit1.Text==null || Utils.JustSignes(e.Edit1.Text, "+0123456789").Length < 12)
                    {
                        gbutton.SetType(TornevioButtonType.Disabled);
                    }
                    else
                    {
                        gbutton.SetType(TornevioButtonType.Blue);
                    }

                    gDic["AuthTel"] = e.Edit1.Text;
                }
            });
            ed.Edit1.FontAttributes = FontAttributes.Bold;
            ed.Edit1.Keyboard = Keyboard.Telephone;

            scrlG.ChildAdd(ed, 0);
            scrlG.ChildAddSpace(3);

            // Set before either popup can open. The confirm button in login mode reloads the user
            // by itself, while a successful resend passes this action to AuthSendSMS and so runs
            // the same reload and redraw.
            gSmsAction = () => {
                App.ReloadUser(() =>
                {
                    FillProfile();
                });
                
            };

            scrlG.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "У меня уже есть код", Tools.Width - 40, (o, e) =>
            {
                gAuthPopup = new TornevioPopup("smscode", main, "Введите код", Tools.ColorRenlevexFrame, true, true, false);
                AuthRebuildSms();
                gAuthPopup.Show();
            }), 0);
            scrlG.ChildAddSpace(30);

            // The starting state is computed from the restored text with the same 12-character
            // rule, since the edit callback has not run for the initial value.
            TornevioButtonType gb1 = TornevioButtonType.Disabled;
            if (ed.Edit1.Text != null && Utils.JustSignes(ed.Edit1.Text, "+0123456789").Length >= 12)
            {
                gb1 = TornevioButtonType.Blue;
            }

            gbutton = new TornevioButton(gb1, "Получить код", Tools.Width - 40, (o, e) =>
            {

                AuthSendSMS(true, () =>
                {
                    gAuthPopup = new TornevioPopup("smscode", main, "Введите код", Tools.ColorRenlevexFrame, true, true, false);
                    AuthRebuildSms();
                    gAuthPopup.Show();
                });

            });
            scrlG.ChildAdd(gbutton,0);
            scrlG.ChildAddSpace(10);

            scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Вход по логину", Tools.Width - 40, (o, e) =>
            {
            }), 0);
            scrlG.ChildAddSpace(10);


            scrlG.FrameEnd();

        }




        private void OnBalanceRowClick(object sender, string res)
        {

        }


        /// <summary>
        /// Loads the office and the balance one after the other when either cache is missing, then
        /// draws through FillBalance2; with both cached it only redraws. A Message in the Balance
        /// reply is shown through Error and the page is drawn with the lists as they were, so the
        /// first load shows the "could not load" row.
        /// </summary>
        public void FillBalance()
        {



            if (OfficeDic == null || BalanceList == null)
            {

                Tools.Waiting(this, true);

                // The balance request starts only after the office reply, so OfficeDic is set
                // before FillBalance2 reads it.
                Utils.GetUrlContent(Tools.urlroot2 + "Office/" + Tools.DicValueString(App.UserDic, "OfficeId"), (st) =>
                {
                    OfficeDic = Utils.DictFromString(st, "", "");

                    Utils.GetUrlContent(Tools.urlroot2 + "Balance", (st2) =>
                    {
                        Dictionary<string, object> dr = Utils.DictFromString(st2, "", "");
                        if (Tools.DicValueString(dr, "Message") != "")
                        {
                            Error(Tools.DicValueString(dr, "Message"));
                            FillBalance2();
                            return;
                        }
                        Tools.Waiting(this, false);

                        BalanceList = Utils.DatasetFromString(Tools.DicValueString(dr, "Items"), "", "");
                        BonuceList = Utils.DatasetFromString(Tools.DicValueString(dr, "Bonus"), "", "");


                        // Picks the row to open: the first with DebtDifference above zero or
                        // CanRefund true, else the first row. With three rows where only the
                        // second owes money, e is 2 and BalanceList[1] opens; with no such row e
                        // becomes 1; an empty list opens nothing.
                        int e = 0;
                        for (int i = 1; i <= BalanceList.Count; i++)
                        {
                            if (Tools.DicValueDouble(BalanceList[i - 1], "DebtDifference") > 0 || Tools.DicValueBoolean(BalanceList[i - 1], "CanRefund"))
                            {
                                e = i;
                                break;
                            }
                        }
                        if (BalanceList.Count > 0 && e == 0) e = 1;
                        if (e > 0)
                        {
                            BalanceList[e - 1]["expanded"] = true;
                        }

                        FillBalance2();
                    }, Error, App.Maintoken);
                }, Error, App.Maintoken);
            }
            else
            {
                FillBalance2();
            }
        }

        /// <summary>
        /// Draws the office and balance section from the cached data: the office picture and name,
        /// rows for office info, payment methods and news, an office-change button, a bonus frame
        /// when bonuses exist, and the balance frame. Each office row can be expanded to show its
        /// balance lines and the top-up, refund and linked-card buttons.
        /// </summary>
        public void FillBalance2()
        {
            scrlG.ChildClear(true);

            scrlG.FrameStart();

            string url = Tools.ColorRenlevexScheme + "renlevex_office.png";
            // Only the first entry of Photos is used; without photos the scheme's default office
            // picture stays.
            if (Tools.DicValueString(OfficeDic, "Photos") != "")
            {
                List<Dictionary<string, object>> lp = Utils.DatasetFromString(Tools.DicValueString(OfficeDic, "Photos"), "");
                if (lp.Count > 0) url = Tools.CorrectUrl(Tools.DicValueString(lp[0], "Path"), true);
            }

            scrlG.ChildAddImage(url, "20%", TextAlignment.Center);


            scrlG.ChildAddLabel(Tools.DicValueString(OfficeDic, "OfficeName"), "MiddleBold", Tools.ColorRenlevexText, TextAlignment.Center);

            scrlG.ChildAddSpace(10);

            scrlG.ChildAdd(new TornevioCell("office_info", new Dictionary<string, object>()
            {
                {"caption", "Информация" },
                {"captioncolor", Tools.ColorRenlevexText },
                {"rightmargin", 40},
                {"captionstyle", "Bold" },
                {"heigth", 40},
                {"nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" },
                {"backgroundcolor", Tools.ColorRenlevexFrame}
            }, true, (s1, o1, s2) =>
            {
                TornevioTools.OfficeCard(this, OfficeDic, null, true, "Сделать офис основным");
            }), 0);
            scrlG.ChildAddSeparator(0);

            scrlG.ChildAdd(new TornevioCell("office_paytype", new Dictionary<string, object>()
            {
                {"caption", "Способ оплаты" },
                {"captioncolor", Tools.ColorRenlevexText },
                {"rightmargin", 40},
                {"heigth", 40},
                {"captionstyle", "Bold" },
                {"nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" },
                {"backgroundcolor", Tools.ColorRenlevexFrame}
            }, true, (s1, o1, s2) =>
            {
                OfficePayment();
            }), 0);
            scrlG.ChildAddSeparator(0);

            scrlG.ChildAdd(new TornevioCell("office_news", new Dictionary<string, object>()
            {
                {"caption", "Новости офиса" },
                {"captioncolor", Tools.ColorRenlevexText },
                {"heigth", 40},
                {"rightmargin", 40},
                {"captionstyle", "Bold" },
                {"nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" },
                {"backgroundcolor", Tools.ColorRenlevexFrame}
            }, true, (s1, o1, s2) =>
            {
                OfficeNews();
            }), 0);
            scrlG.ChildAddSpace(10);

            scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Изменить основной офис", Tools.Width - 40, (o, e) =>
            {

                // The office picker opens only after map permission is granted; otherwise the
                // warning below is shown. The chosen office is posted to Profile/Office,
                // App.UserDic gets the new OfficeId even when the reply carries a Message, and
                // clearing OfficeDic makes FillBalance repeat both requests.
                PlatformApp.MapPermission((result) =>
                {
                    if (result)
                    {
                        TornevioTools.ChangeOfficeCard(1, this, OfficeDic, (Dictionary<string, Object> d) =>
                        {
                            string url1 = Tools.urlroot2 + "Profile/Office";
                            string js = Utils.JsonFromObject(new Dictionary<string, Object>() { { "OfficeId", Tools.DicValueString(d, "Id") } }, false);

                            Utils.PostUrlContent(url1, (st) =>
                            {

                                App.UserDic["OfficeId"] = Tools.DicValueString(d, "Id");

                                Dictionary<string, object> dy = Utils.DictFromString(st, "", "");

                                if (Tools.DicValueString(dy, "Message") != "")
                                {
                                    Error(Tools.DicValueString(dy, "Message"));
                                }

                                OfficeDic = null;
                                FillBalance();

                            }, Error, js, App.Maintoken);


                        });
                        // Returns so the permission warning is shown only when permission was
                        // refused.
                        return;
                    }
                    Tools.MessageDialog(MessageDialogType.Warning, "Карта", "Не удалось получить разрешение на все права для показа карты. Проверьте разрешения в программе Настройка!", "OK", "", null);
                });

            }), 0);

            scrlG.FrameEnd();

            if (BonuceList != null && BonuceList.Count > 0)
            {

                scrlG.FrameStart();

                scrlG.ChildAddLabel("Бонусы", "MiddleBold", Tools.ColorRenlevexText, 0);
                foreach (Dictionary<string, object> d in BonuceList)
                {
                    scrlG.ChildAdd(new TornevioCell("", new Dictionary<string, object>()
                    {
                        {"caption", "Действует до " + Tools.DicValueString(d, "ExpiredDate") },
                        {"rightmargin", "40" },
                        {"captioncolor", Tools.ColorRenlevexGrayText},
                        {"right",Tools.DicValueString(d, "ValueString")},
                        {"rightstyle", "BigBold" },
                        {"rightcolor",Tools.ColorRenlevexText},
                        {"backgroundcolor", Tools.ColorRenlevexFrame },
                        {"height", 30}
                    },false,null), 0);
                }

                scrlG.FrameEnd();

            }

            scrlG.FrameStart();
            scrlG.ChildAddLabel("Баланс", "MiddleBold", Tools.ColorRenlevexText, 0);

            // Three cases: null when the balance could not be loaded, an empty list for a user
            // with no balance rows, and one collapsible row per list entry otherwise.
            if (BalanceList == null)
            {

                scrlG.ChildAdd(new TornevioCell("balance", new Dictionary<string, object>()
                {
                    { "detail", "Не удалось загрузить баланс ..." },
                    { "rightmargin", 40},
                    { "backgroundcolor", Tools.ColorRenlevexFrame }
                },false,null), 0);

            }

            else if(BalanceList.Count == 0)
            {
                scrlG.ChildAdd(new TornevioCell("balance", new Dictionary<string, object>()
                {
                    { "detail", "Ваш баланс нулевой. Скорее всего Вы еще не сделали ни одного заказа." },
                    { "rightmargin", 40},
                    { "backgroundcolor", Tools.ColorRenlevexFrame }
                },false,null), 0);
            }

            else
            {

                int kk = 0;
                foreach (Dictionary<string, object> d in BalanceList)
                {

                    kk++;


                    if (kk>1) scrlG.ChildAddSeparator(0);


                    // The office name comes from App.OfficeFromId; when that gives an empty name
                    // the row's CompanyName is shown.
                    string name = Tools.DicValueString(App.OfficeFromId(Tools.DicValueString(d, "OfficeId")), "OfficeName");
                    if (name == "") name = Tools.DicValueString(d, "CompanyName");
                    string imagering = Tools.ColorRenlevexScheme + "renlevex_plus.png";
                    if (Tools.ToBoolean(Tools.DicValueString(d, "expanded")))
                    {
                        imagering = Tools.ColorRenlevexScheme + "renlevex_minus.png";
                    }
                    // Tapping toggles "expanded" on the first list entry with the same OfficeId as
                    // this row, then FillBalance redraws from the cache without requests.
                    scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d, false), new Dictionary<string, object>()
                    {
                        { "caption", name },
                        { "rightmargin", "40" },
                        { "image", imagering },
                        { "imagesize", "25" },
                        { "backgroundcolor", Tools.ColorRenlevexFrame },
                    }, false, (s1, o1, s2) =>
                    {
                        string officeId = Tools.DicValueString(d, "OfficeId");
                        foreach (Dictionary<string, Object> e in BalanceList)
                        {
                            if (Tools.DicValueString(e, "OfficeId") == officeId)
                            {
                                bool flag = Tools.ToBoolean(Tools.DicValueString(e, "expanded"));
                                e["expanded"] = !flag;
                                FillBalance();
                                return;
                            }
                        }

                    }), 0);



                    if (Tools.ToBoolean(Tools.DicValueString(d, "expanded")))
                    {

                        // A closed office shows only a note; balance lines and buttons are
                        // skipped.
                        if (Tools.ToBoolean(Tools.DicValueString(d, "isOfficeClosed")))
                        {
                            scrlG.ChildAdd(new TornevioCell("empty", new Dictionary<string, object>()
                            {
                                { "caption", "Офис закрыт" },
                                { "rightmargin", "40" },
                                { "captioncolor", Tools.ColorRenlevexGrayText},
                                { "backgroundcolor", Tools.ColorRenlevexFrame }
                            }, false, null), 0);
                        }
                        else
                        {
                            // Each entry from the Balance key string becomes a line with its "id"
                            // as the left caption and its "name" as the bold value on the right.
                            List<Dictionary<string, object>> ll = Utils.DatasetFromKeyString(Tools.DicValueString(d, "Balance"));

                            foreach (Dictionary<string, object> dd in ll)
                            {
                                scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(dd, false), new Dictionary<string, object>()
                                {
                                    {"caption", Tools.DicValueString(dd, "id")},
                                    { "rightmargin", "60" },
                                    {"captioncolor", Tools.ColorRenlevexGrayText},
                                    {"right",Tools.DicValueString(dd, "name")},
                                    {"rightstyle", "BigBold" },
                                    {"rightcolor",Tools.ColorRenlevexText},
                                    { "backgroundcolor", Tools.ColorRenlevexFrame },
                                    {"height", 30}
                                },false,null), 20);
                            }


                            // The top-up button appears only when DebtDifference is above zero.
                            // After payment the time is stored under "LastPaymentDate" plus the
                            // OfficeId, and clearing BalanceList makes FillBalance reload from the
                            // server.
                            if ( Tools.DicValueDouble(d, "DebtDifference") > 0)
                            {

                                scrlG.ChildAddSpace(10);
                                scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Пополнить счет", Tools.Width - 40, (o, e) =>
                                {

                                    TornevioTools.PayCard(this, Tools.DicValueString(d, "OfficeId"), BalanceList, 0, () =>
                                    {
                                        App.SetKey("LastPaymentDate"+ Tools.DicValueString(d, "OfficeId"), DateTime.Now);
                                        BalanceList = null;
                                        FillBalance();
                                    });
                                   
                                }), 0);

                                scrlG.ChildAddSpace(10);

                            }

                            if (Tools.DicValueBoolean(d, "CanRefund"))
                            {
                                scrlG.ChildAddSpace(10);
                                scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Возврат средств", Tools.Width - 40, (o, e) =>
                                {

                                    RefundCard(d);


                                }), 0);
                            }

                            scrlG.ChildAddSpace(10);
                            scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Dot, "Привязанные карты", Tools.Width - 40, (o, e) =>
                            {

                                CardsPopup(d);


                            }), 0);
                            scrlG.ChildAddSpace(10);



                        }
                    }

                }

            }

            scrlG.ChildAddSpace(10);

            scrlG.FrameEnd();

        }

        

        /// <summary>
        /// Lists the cards bound to the row's contract from Balance/Bindings/{ContractId} as radio
        /// cells, the first preselected. Delete sends the contract and the selected CardId to
        /// Balance/Bindings as a DELETE and closes the popup; the balance page is not redrawn
        /// afterwards. An empty list shows an info dialog instead.
        /// </summary>
        private void CardsPopup(Dictionary<string, object> d)
        {

            Dictionary<string, object> drr = App.OfficeFromId(Tools.DicValueString(d, "OfficeId"));
            string of = Tools.DicValueString(drr, "OfficeName");

            string url = Tools.urlroot2 + "Balance/Bindings/" + Tools.DicValueString(d, "ContractId");

            Tools.Waiting(this, true);

            Utils.GetUrlContent(url, (st) =>
            {
                Tools.Waiting(this, false);

                Dictionary<string, object> dr = Utils.DictFromString(st, "", "");

                List<Dictionary<string, object>> la = Utils.DatasetFromString(Tools.DicValueString(dr, "Items"), "");
                if (la.Count == 0)
                {
                    Tools.MessageDialog(MessageDialogType.Info, of, "Привязанных карт нет", "OK", "", null);
                    return;
                }

                // The popup-name check runs after the reply arrives, so the request itself is made
                // on every tap.
                if (Tools.TornevioPopupCheck(main, "cards_link")) return;

                var lpp = new TornevioPopup("cards_link", main, of, Tools.ColorRenlevexFrame, true, true, false);


                // cardId starts at the first card, so Delete without tapping any cell targets that
                // card.
                string cardId = Tools.DicValueString(la[0], "CardId");

                foreach (Dictionary<string, object> d2 in la)
                {

                    Dictionary<string, object> d3 = new Dictionary<string, object>()
                    {
                        { "caption", Tools.DicValueString(d2, "CardTitle") },
                        { "captionstyle", "Bold" },
                        { "detail", "Действуйет до: " + Tools.DicValueString(d2, "Expirity") },
                        { "radio", cardId == Tools.DicValueString(d2, "CardId") },
                        { "height", 40 },
                        { "radiogroup", 1 },
                        { "id", Tools.DicValueString(d2, "CardId") }
                    };
                    lpp.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(d3, false), d3, false, (s1, o1, s2) =>
                    {
                        // Radio selection is handed to ChildSelectRadio; its callback gets true
                        // for the cell that becomes selected, and that cell's CardId becomes the
                        // one to delete.
                        lpp.MainScroll.ChildSelectRadio(o1, (l, b) =>
                        {
                            if (b)
                            {
                                cardId = Tools.DicValueString(d2, "CardId");
                            }

                        });

                    }), 20);

                    lpp.MainScroll.ChildAddSpace(5);

                }


                lpp.MainScroll.ChildAddSpace(20);
                lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Удалить", Tools.Width - 40, (o, e) =>
                {

                    Tools.Waiting(this, true);
                    string url1 = Tools.urlroot2 + "Balance/Bindings";
                    string js1 = Utils.JsonFromObject(new Dictionary<string, Object>() { { "ContractId", Tools.DicValueString(d, "ContractId") }, { "CardId", cardId } }, false);

                    Utils.DeleteUrlContent(url1, (s) =>
                    {
                        Tools.Waiting(this, false);
                        lpp.Close();

                    }, Error, js1, App.Maintoken);

                }), 20);

                lpp.MainScroll.ChildAddSpace(20);


                lpp.Show();

                
            }, Error, App.Maintoken);
        }

        /// <summary>
        /// Fetches the refund options for the contract and offers them as radio cells. A reply that
        /// App.Message turns into non-empty text ends here after waiting is switched off. The Auto
        /// option asks for confirmation and posts the amount to Balance/Refund/Auto, then reloads
        /// the balance; the other options close this popup and open RefundCardArm.
        /// </summary>
        private void RefundCard(Dictionary<string, object> d)
        {
            Tools.Waiting(this, true);
            string url = Tools.urlroot2 + "Balance/Refund/"+Tools.DicValueString(d, "ContractId");

            Utils.GetUrlContent(url, (st) =>
            {
                Tools.Waiting(this, false);

                if (App.Message(st) != "") return;

                Dictionary<string, object> drr = Utils.DictFromString(st, "", "");

                List<Dictionary<string, object>> lc = new List<Dictionary<string, object>>();

                // Options are added in the order Auto, Cashless, Cash, each only when present;
                // each parsed dictionary gets a Type, a display Name and the ContractId, so the
                // selected one carries everything the refund step needs.
                if (Tools.DicValueString(drr, "Auto") != "")
                {
                    Dictionary<string, Object> dx = Utils.DictFromString(Tools.DicValueString(drr, "Auto"), "");
                    dx["Type"] = "Auto";
                    dx["Name"] = "Возврат на карту";
                    dx["ContractId"] = Tools.DicValueString(d, "ContractId");
                    lc.Add(dx);
                }

                if (Tools.DicValueString(drr, "Cashless") != "")
                {
                    Dictionary<string, Object> dx = Utils.DictFromString(Tools.DicValueString(drr, "Cashless"), "");
                    dx["Type"] = "Cashless";
                    dx["Name"] = "Возврат безналом";
                    dx["ContractId"] = Tools.DicValueString(d, "ContractId");
                    lc.Add(dx);
                }

                if (Tools.DicValueString(drr, "Cash") != "")
                {
                    Dictionary<string, Object> dx = Utils.DictFromString(Tools.DicValueString(drr, "Cash"), "");
                    dx["Type"] = "Cash";
                    dx["Name"] = "Возврат наличными";
                    dx["ContractId"] = Tools.DicValueString(d, "ContractId");
                    lc.Add(dx);
                }

                var pop = new TornevioPopup("RefundCard", main, "Возврат средств", Tools.ColorRenlevexFrame, true, true, false);


                // gCell holds the selected option; it is set to a copy of the first option,
                // matching the radio drawn selected for k == 1.
                int k = 0;
                Dictionary<string, Object> gCell = null;

                foreach (Dictionary<string, object> dd in lc)
                {
                    k++;

                    pop.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(dd, false), new Dictionary<string, object>()
                    {
                        { "caption", Tools.DicValueString(dd, "Name") },
                        { "captionstyle", "Bold" },
                        { "background", Tools.ColorRenlevexFrame },
                        { "radio", k == 1 },
                        { "detail", "Максимальная сумма " + Tools.DicValueString(dd, "AvailableStr") },
                        { "detailcolor", Tools.ColorRenlevexText },
                        { "rightmargin", 40 },
                        { "imagevalign", "start" }
                    }, false, (s1, o1, s2) =>
                    {
                        // Every TornevioCell in the popup gets radio true only when it is the
                        // tapped cell, and the tapped cell's ClassId, the option serialized when
                        // the cell was made, is parsed back into gCell.
                        foreach (var v in pop.MainScroll.gMainLayer.Children)
                        {
                            if (v is TornevioCell)
                            {
                                ((TornevioCell)v).Content["radio"] = (o1 == v);
                                ((TornevioCell)v).UpdateContent(((TornevioCell)v).Content);
                                

                                if (o1 == v)
                                {
                                    gCell = Utils.DictFromString(((TornevioCell)v).ClassId, "");

                                }
                                    
                            }
                        }
                    }), 20);

                    if (k == 1)
                    {
                        gCell = new Dictionary<string, object>(dd);
                    }
                }


                pop.MainScroll.ChildAddSpace(10);
                pop.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Вернуть", Tools.Width - 20, (o, e) =>
                {
                    if (Tools.DicValueString(gCell, "Type")=="Auto")
                    {
                        Tools.MessageDialog( MessageDialogType.Question, "Возврат средств", "Средства будут возвращены на ту карту, с которой была осуществлена оплата. Продолжить?", "Нет", "Да", (b) =>
                        {
                            if (b)
                            {
                                string url1 = Tools.urlroot2 + "Balance/Refund/Auto";
                                string js = Utils.JsonFromObject(new Dictionary<string, Object>() { { "ContractId", Tools.DicValueString(gCell, "ContractId") }, { "RefundSumm", Tools.ToDouble(Utils.JustSignes(Tools.DicValueString(gCell, "AvailableStr"), "01234567890.,")) } }, false);

                                Utils.PostUrlContent(url1, async (st3) =>
                                {
                                    string messw = App.Message(st3);
                                    if (messw != "")
                                    {
                                        Tools.MessageDialog(MessageDialogType.Warning, "Возврат средств", messw, "OK", "", null);
                                    }
                                    else
                                    {
                                        Tools.MessageDialog(MessageDialogType.Info, "Возврат средств", "Операция завершена успешно.", "OK", "", null);
                                    }
                                    
                                    // The popup closes and the balance reloads after either
                                    // outcome, warning or success.
                                    pop.Close();
                                    BalanceList = null;
                                    FillBalance();
                                }, Error, js, App.Maintoken);
                            }
                        });
                        return;
                    }

                    pop.Close();
                    RefundCardArm(gCell);

                }), 10);

                pop.MainScroll.ChildAddSpace(10);

                pop.Show();

            }, Error, App.Maintoken);
        }

        /// <summary>
        /// Shows the cashless refund steps: a button opening the option's DocumentUrl for printing,
        /// and one that takes a photo and posts its bytes with the ContractId to
        /// Balance/Refund/Claim. A Message in the reply goes to Error; otherwise a success note is
        /// shown.
        /// </summary>
        private void RefundCardArm(Dictionary<string, Object> dic)
        {
            var pop = new TornevioPopup("RefundCardArm", main, "Возврат безналом", Tools.ColorRenlevexFrame, true, true, false);
            pop.MainScroll.ChildAdd(new TornevioCell("empty", new Dictionary<string, object>()
            { 
                { "caption", "Вам необходимо распечатать анкету, заполнить ее, подписать, сфотографировать и отправить в офис." },
                { "backgroundcolor", Tools.ColorRenlevexFrame },
                { "rightmargin", 20 }
            }, false, null ), 10);

            pop.MainScroll.ChildAddSpace(10);

            pop.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Распечатать анкету", Tools.Width - 20, (o, e) =>
            {

                PlatformApp.OpenUrl(Tools.CorrectUrl(Tools.DicValueString(dic, "DocumentUrl"), false));

            }), 10);


            pop.MainScroll.ChildAddSpace(10);

            pop.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Отправить анкету в офис", Tools.Width - 20, (o, e) =>
            {

                Tools.TakePhoto(main, async (ba) =>
                {

                    // A null photo result ends the handler without sending anything.
                    if (ba == null) return;

                    string url = Tools.urlroot2 + "Balance/Refund/Claim";
                    string js = Utils.JsonFromObject(new Dictionary<string, object>()
                    {
                        { "ContractId", Tools.DicValueString(dic, "ContractId") },
                        { "FileBytes", ba }
                    }, false);

                    Tools.Waiting(this, true);
                    Utils.PostUrlContent(url, (st) =>
                    {
                        Tools.Waiting(this, false);
                        string mes = Tools.DicValueString(Utils.DictFromString(st, ""), "Message");
                        if (mes != "")
                        {
                            Error(mes);
                            return;
                        }

                        Tools.MessageDialog(MessageDialogType.Info, "Отправка анкеты", "Анкета успешно отправлена.", "OK", "", null);

                    }, Error, js, App.Maintoken);

                });

            }), 10);

            pop.MainScroll.ChildAddSpace(10);


            pop.Show();
        }

        /// <summary>
        /// Draws the settings section: a dark-theme switch, the card layout chooser from CardShow,
        /// notification groups, an optional switch back to the old design and the version line. The
        /// group named "Общая" lists its items inline, each other group becomes a button opening a
        /// popup with its items, and every item opens OrderInfo.
        /// </summary>
        public void FillSettings()
        {
            scrlG.ChildClear(true);


            bool Res = false;
            // The saved theme flag is read through ToString and Tools.ToBoolean; when the key is
            // missing the switch starts off.
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("RenlevexDarkTheme")) Res = Tools.ToBoolean(Xamarin.Forms.Application.Current.Properties["RenlevexDarkTheme"].ToString());


            scrlG.FrameStart();
            scrlG.ChildAddLabel("Оформление", "BigBold", Tools.ColorRenlevexText, TextAlignment.Start);
            scrlG.ChildAddSpace(5);
            scrlG.ChildAdd(new TornevioCell("theme", new Dictionary<string, object>()
            {
                {"caption", "Темная тема" },
                {"captioncolor", Tools.ColorRenlevexText },
                {"rightmargin", 40},
                {"captionstyle", "Bold" },
                {"heigth", 40},
                {"switch", Res },
                {"switchoncolor", Tools.ColorRenlevexBlue },
                {"switchthumbcolor", "FFFFFF" },
                {"backgroundcolor", Tools.ColorRenlevexFrame}
            }, false, (s1, o1, s2) =>
            {
                if (s1 == "SWITCH")
                {

                    // ChangeTheme rebuilds the page first, and the status bar style is then set
                    // from Tools.ColorThemeDark.
                    ChangeTheme(Tools.ToBoolean(s2));
                    PlatformApp.StatusBarStyle(Tools.ColorThemeDark);
                }
            }), 0);
            scrlG.ChildAddSeparator(0);
            scrlG.ChildAddSpace(10);

            scrlG.ChildAddLabel("Отображение карточек", "Bold", Tools.ColorRenlevexText, 0);

            scrlG.ChildAdd(CardShow(), 0);
            scrlG.FrameEnd();




            scrlG.FrameStart();
            scrlG.ChildAddLabel("Уведомления", "BigBold", Tools.ColorRenlevexText, TextAlignment.Start);
            scrlG.ChildAddSpace(5);



            foreach (Dictionary<string, Object> d1 in Utils.DatasetFromString(Tools.DicValueString(NotificationDic, "NotificationGroups"), "", ""))
            {
                if (Tools.DicValueString(d1, "GroupName") == "Общая")
                {

                    foreach (Dictionary<string, Object> d2 in Utils.DatasetFromString(Tools.DicValueString(d1, "Items"), "", ""))
                    {

                        scrlG.ChildAdd(new TornevioCell("order_info", new Dictionary<string, object>()
                        {
                            {"caption", Tools.DicValueString(d2, "Name") },
                            {"captioncolor", Tools.ColorRenlevexText },
                            {"rightmargin", 40},
                            {"heigth", 40},
                            {"captionstyle", "Bold" },
                            {"nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" },
                            {"backgroundcolor", Tools.ColorRenlevexFrame}
                        }, true, (s1, o1, s2) =>
                        {
                            OrderInfo(Tools.DicValueString(d2, "Id"));
                        }), 0);

                    }

                }
                else
                {
                    scrlG.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, Tools.DicValueString(d1, "GroupName"), Tools.Width - 40, (o, e) =>
                    {

                        if (Tools.TornevioPopupCheck(main, "noti")) return;

                        var exp2 = new TornevioPopup("noti", main, Tools.DicValueString(d1, "GroupName"), Tools.ColorRenlevexFrame, true, true, false);

                        foreach (Dictionary<string, Object> d2 in Utils.DatasetFromString(Tools.DicValueString(d1, "Items"), "", ""))
                        {
                            exp2.MainScroll.ChildAdd(new TornevioCell("order_info", new Dictionary<string, object>()
                            {
                                {"caption", Tools.DicValueString(d2, "Name") },
                                {"captioncolor", Tools.ColorRenlevexText },
                                {"rightmargin", 40},
                                {"heigth", 40},
                                {"captionstyle", "Bold" },
                                {"nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" },
                                {"backgroundcolor", Tools.ColorRenlevexFrame}
                            }, true, (s1, o1, s2) =>
                            {
                                OrderInfo(Tools.DicValueString(d2, "Id"));
                            }), 20);
                        }

                        exp2.MainScroll.ChildAddSpace(20);

                        exp2.Show();


                    }), 0);
                    scrlG.ChildAddSpace(5);
                }
            }


            scrlG.FrameEnd();

            // The old-design button stores RenlevexDesign false, clears Tools.isRenlevex and
            // closes the page with "start"; the property save is not awaited.
            if (App.SwitchDesign)
            {
                scrlG.ChildAddSpace(40);
                scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Dot, "Старый дизайн приложения", Tools.Width - 40, (o, e) =>
                {
                    Xamarin.Forms.Application.Current.Properties["RenlevexDesign"] = false;
                    Xamarin.Forms.Application.Current.SavePropertiesAsync();
                    Tools.isRenlevex = false;
                    App.CloseWindow(this, "start", true);
                }), 20);
            }

            scrlG.ChildAddSpace(20);

            scrlG.ChildAdd(new TornevioCell("ver", new Dictionary<string, object>()
            {
                { "caption", "Версия приложения: " + PlatformApp.GetVersion() },
                { "captioncolor", Tools.ColorRenlevexGrayText },
                { "captionalign", "center" }
            }, false, (s1, o, s2) =>
            {

                // Counts taps in a window that starts at the first tap: a tap more than 5 seconds
                // after that start, or one with the counter at 0, resets the counter. Five taps
                // within those 5 seconds take gLog from 1 to 5, which passes the check below and
                // sends the log.
                if ((DateTime.Now - gLogStart).TotalSeconds > 5 || gLog==0)
                {
                    PlatformApp.OutputDebugString("clear");
                    gLog = 0;
                    gLogStart = DateTime.Now;
                }

                gLog++;
                PlatformApp.OutputDebugString("gLog="+ gLog.ToString());

                if (gLog > 4)
                {
                    Tools.Waiting(this, true);
                    string log = PlatformApp.FileLoad("Document", "log.tmp");
                    // A missing log file shows a warning and ends the handler after switching
                    // waiting off.
                    if (log == null)
                    {
                        Tools.Waiting(this, false);
                        Tools.MessageDialog(MessageDialogType.Warning, "Лог", "Файл лога пуст!", "OK", "", null);
                        return;
                    }
                    // Only the last 300000 characters are kept, so a 450000-character log loses
                    // its first 150000.
                    if (log.Length > 300000)
                    {
                        log = log.Substring(log.Length - 300000);
                    }
                    Tools.ToEventBrinovo(new Dictionary<string, Object>() { { "type", "LOG" }, { "data", log } }, (b) => {
                        Tools.Waiting(this, false);

                        if (b) Tools.MessageDialog(MessageDialogType.Info, "Лог", "Лог успешно отправлен.", "OK", "", null);
                        else Tools.MessageDialog(MessageDialogType.Warning, "Лог", "Произошла ошибка при отправке лога!", "OK", "", null);
                    });
                    // The counter resets right after starting the send, so the next five taps can
                    // send again.
                    gLog = 0;
                }
            }), 0);

        }

        /// <summary>
        /// Applies a theme choice: saves the flag without waiting for the write, calls
        /// TornevioTools.RenlevexTheme, recolours the page, replaces the bottom menu found by class
        /// name "bottommenu" and redraws the caption, refreshes the top menu and redraws the
        /// settings so every cell picks up the new colours.
        /// </summary>
        private void ChangeTheme(bool res)
        {
            Xamarin.Forms.Application.Current.Properties["RenlevexDarkTheme"] = res;
            Xamarin.Forms.Application.Current.SavePropertiesAsync();

            TornevioTools.RenlevexTheme(res);

            scrlG.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);

            AbsoluteLayout bottommenu = (AbsoluteLayout)Utils.FindByClassName(main, "bottommenu");
            // The old bottom menu is removed before BottomMenu adds a new one, so the page does
            // not hold two.
            if (bottommenu != null) main.Children.Remove(bottommenu);

            TornevioTools.BottomMenu(main, "profil");
            TornevioTools.TornevioCaption(main, "ПРОФИЛЬ");

            gmnu.Refresh(false);

            FillSettings();
        }

        /// <summary>
        /// Builds the card layout chooser: two previews side by side, two tiles stacked side by
        /// side on the left and two tiles stacked one over the other on the right, with a bordered
        /// frame over the chosen preview. Tapping a preview moves the frame, swaps tile and label
        /// colours and saves RenlevexDoubleCard as true for the left and false for the right.
        /// </summary>
        AbsoluteLayout CardShow()
        {
            string a = "e3ecff";
            if (Tools.ColorThemeDark) a = "404d56";
            string i = Tools.ColorRenlevexMenuButton;

            // Each preview is w wide and 0.7 w high: with Tools.Width 360, w is (360-100)/2 = 130
            // and h is 91.
            double w = (Tools.Width - 30 - 70) / 2;
            double h = w * 0.7;

            RLabel la1 = new RLabel();
            RLabel la2 = new RLabel();

            AbsoluteLayout al = new AbsoluteLayout();

            bool ch = Tools.ToBoolean(Tools.ApplicationProperty("RenlevexDoubleCard", true).ToString());
            // ofs is 2 percent of the width, the inner margin of the tiles; 7.2 at width 360.
            float ofs = (float)(Tools.Width * 0.02);

            RFrame frm = new RFrame();
            frm.BorderColor = Color.FromHex(Tools.ColorRenlevexBlue);
            frm.BackgroundColor = Color.FromHex(Tools.ColorRenlevexFrame);
            frm.BorderWidth = 2;
            frm.HasShadow = false;
            frm.CornerRadius = (float)(Tools.Width * 0.05);
            // The border frame sits at (5,10) and is w+20 by h+10, 150 by 101 at width 360; a
            // right-hand choice moves it by w+35.
            AbsoluteLayout.SetLayoutBounds(frm, new Xamarin.Forms.Rectangle(5, 10, w + 20, h + 10));
            al.Children.Add(frm);


            Frame frm1a = new Frame();
            frm1a.HasShadow = false;
            frm1a.ClassId = "left_pic";
            frm1a.BackgroundColor = Color.FromHex(a);
            frm1a.CornerRadius = (float)(Tools.Width * 0.04);
            // Each left tile is half of the inner width minus half a margin: at width 360,
            // (150-14.4)/2-3.6 = 64.2 wide and 86.6 high.
            AbsoluteLayout.SetLayoutBounds(frm1a, new Xamarin.Forms.Rectangle(5 + ofs, 10 + ofs, (w + 20 - ofs * 2) / 2 - ofs / 2, h + 10 - ofs * 2));
            al.Children.Add(frm1a);


            Frame frm1b = new Frame();
            frm1b.ClassId = "left_pic";
            frm1b.HasShadow = false;
            frm1b.BackgroundColor = Color.FromHex(a);

            frm1b.CornerRadius = (float)(Tools.Width * 0.04);
            AbsoluteLayout.SetLayoutBounds(frm1b, new Xamarin.Forms.Rectangle(5 + ofs + (w + 20 - ofs * 2) / 2 + ofs / 2, 10 + ofs, (w + 20 - ofs * 2) / 2 - ofs / 2, h + 10 - ofs * 2));
            al.Children.Add(frm1b);


            Frame frm2a = new Frame();
            frm2a.ClassId = "right_pic";
            frm2a.HasShadow = false;
            frm2a.BackgroundColor = Color.FromHex(i);
            frm2a.CornerRadius = (float)(Tools.Width * 0.04);
            // The right tiles start at x 5+w+35+ofs, 177.2 at width 360, and split the inner
            // height into two rows the same way the left tiles split the width.
            AbsoluteLayout.SetLayoutBounds(frm2a, new Xamarin.Forms.Rectangle(5 + w + 35 + ofs, 10 + ofs, w + 20 - ofs * 2, (h + 10 - ofs * 2) / 2 - ofs / 2));
            al.Children.Add(frm2a);


            Frame frm2b = new Frame();
            frm2b.ClassId = "right_pic";
            frm2b.HasShadow = false;
            frm2b.BackgroundColor = Color.FromHex(i);
            frm2b.CornerRadius = (float)(Tools.Width * 0.04);
            AbsoluteLayout.SetLayoutBounds(frm2b, new Xamarin.Forms.Rectangle(5 + w + 35 + ofs, 10 + ofs + (h + 10 - ofs * 2) / 2 + ofs / 2, w + 20 - ofs * 2, (h + 10 - ofs * 2) / 2 - ofs / 2));
            al.Children.Add(frm2b);


            // When the saved choice is false the frame jumps right in a 10 ms move and the colours
            // start in the right-hand state.
            if (ch == false)
            {
                frm.TranslateTo(w + 35, 0, 10, null);
                la1.TextColor = Color.FromHex(Tools.ColorRenlevexText);
                la2.TextColor = Color.FromHex(Tools.ColorRenlevexBlue);

                frm1a.BackgroundColor = Color.FromHex(i);
                frm1b.BackgroundColor = Color.FromHex(i);
                frm2a.BackgroundColor = Color.FromHex(a);
                frm2b.BackgroundColor = Color.FromHex(a);

            }

            // One recognizer serves all four tiles; the tapped frame's ClassId tells which side
            // was chosen.
            TapGestureRecognizer gesture2 = new TapGestureRecognizer();

            gesture2.Tapped += (o, e) =>
            {

                if (((Frame)o).ClassId == "left_pic")
                {
                    frm.TranslateTo(0, 0, 250, Easing.CubicInOut);
                    la1.TextColor = Color.FromHex(Tools.ColorRenlevexBlue);
                    la2.TextColor = Color.FromHex(Tools.ColorRenlevexText);

                    Tools.ApplicationPropertySave("RenlevexDoubleCard", true);

                    frm1a.BackgroundColor = Color.FromHex(a);
                    frm1b.BackgroundColor = Color.FromHex(a);
                    frm2a.BackgroundColor = Color.FromHex(i);
                    frm2b.BackgroundColor = Color.FromHex(i);

                    // Tiles fade out over 100 ms and a one-shot 150 ms timer fades them back in,
                    // so the colour swap shows as a short blink.
                    frm1a.FadeTo(0, 100);
                    frm1b.FadeTo(0, 100);
                    frm2a.FadeTo(0, 100);
                    frm2b.FadeTo(0, 100);

                    Device.StartTimer(TimeSpan.FromMilliseconds(150), () =>
                    {

                        frm1a.FadeTo(1, 100);
                        frm1b.FadeTo(1, 100);
                        frm2a.FadeTo(1, 100);
                        frm2b.FadeTo(1, 100);

                        return false;
                    });

                }

                if (((Frame)o).ClassId == "right_pic")
                {
                    frm.TranslateTo(w + 35, 0, 250, Easing.CubicInOut);
                    la1.TextColor = Color.FromHex(Tools.ColorRenlevexText);
                    la2.TextColor = Color.FromHex(Tools.ColorRenlevexBlue);

                    Tools.ApplicationPropertySave("RenlevexDoubleCard", false);

                    frm1a.BackgroundColor = Color.FromHex(i);
                    frm1b.BackgroundColor = Color.FromHex(i);
                    frm2a.BackgroundColor = Color.FromHex(a);
                    frm2b.BackgroundColor = Color.FromHex(a);

                    frm1a.FadeTo(0, 100);
                    frm1b.FadeTo(0, 100);
                    frm2a.FadeTo(0, 100);
                    frm2b.FadeTo(0, 100);

                    Device.StartTimer(TimeSpan.FromMilliseconds(150), () =>
                    {

                        frm1a.FadeTo(1, 100);
                        frm1b.FadeTo(1, 100);
                        frm2a.FadeTo(1, 100);
                        frm2b.FadeTo(1, 100);

                        return false;
                    });


                }
                
            };

            frm1a.GestureRecognizers.Add(gesture2);
            frm1b.GestureRecognizers.Add(gesture2);
            frm2a.GestureRecognizers.Add(gesture2);
            frm2b.GestureRecognizers.Add(gesture2);

            la1.Text = "Вертикально";
            la1.FontSize = Tools.lFontSmall;
            la1.TextColor = Color.FromHex(Tools.ColorRenlevexBlue);
            AbsoluteLayout.SetLayoutBounds(la1, new Xamarin.Forms.Rectangle(11, h + 25, w, 20));
            al.Children.Add(la1);

            la2.Text = "Горизонтально";
            la2.FontSize = Tools.lFontSmall;
            la2.TextColor = Color.FromHex(Tools.ColorRenlevexText);
            AbsoluteLayout.SetLayoutBounds(la2, new Xamarin.Forms.Rectangle(w + 11 + 35, h + 25, w, 20));
            al.Children.Add(la2);

            al.WidthRequest = Tools.Width;
            al.HeightRequest = h + 60;

            return al;
        }



        /// <summary>
        /// Rebuilds the top menu and then draws the section selected by gflag. "Личные данные" and,
        /// when authorized, "Офис и баланс" are marked active when gflag selects them; "Настройки"
        /// is added without an active type in every case. For gflag 1 the authorized or login form
        /// is chosen by isautorized.
        /// </summary>
        private void FillProfile()
        {
            gmnu.ChildClear(true);
            gmnu.ChildAddSpace(10);

            if (gflag == 1) gmnu.AddItem(new Dictionary<string, object>() { { "caption", "Личные данные" }, { "type", "MenuActive" } });
            else gmnu.AddItem(new Dictionary<string, object>() { { "caption", "Личные данные" } });

            if (isautorized)
            {
                if (gflag == 2) gmnu.AddItem(new Dictionary<string, object>() { { "caption", "Офис и баланс" }, { "type", "MenuActive" } });
                else gmnu.AddItem(new Dictionary<string, object>() { { "caption", "Офис и баланс" } });
            }

            gmnu.AddItem(new Dictionary<string, object>() { { "caption", "Настройки" } });

            if (gflag == 1)
            {
                if (isautorized)
                {
                    FillLich();
                }
                else
                {
                    FillLichNoAuth();
                }
            }
            
            if (gflag == 2)
                FillBalance();

            if (gflag == 3)
                FillSettings();
        }


        /// <summary>
        /// Fetches Profile/Notifications into NotificationDic and then runs fin when it is not
        /// null; a failure goes to Error and fin is not run.
        /// </summary>
        void ReloadNotification(Action fin)
        {
            Utils.GetUrlContent(Tools.urlroot2 + "Profile/Notifications", (st) =>
            {
                NotificationDic = Utils.DictFromString(st, "", "");

                if (fin!=null) fin();

            }, Error, App.Maintoken);
        }

        /// <summary>
        /// InitializeComponent runs first so main and scrlG exist before anything is added. The
        /// caller's dictionary is copied into gDic, so writes by the dialogs do not reach it. The
        /// section is drawn only after the notifications arrive, because the settings section reads
        /// NotificationDic.
        /// </summary>
        public TornevioProfil(int flag, Dictionary<string, object> dic)
		{
			InitializeComponent ();
            gflag = flag;

            if (dic != null)
            {
                gDic = new Dictionary<string, object>(dic);
            }
            else
            {
                gDic = new Dictionary<string, object>();
            }

            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            iOSSpecific.Page.SetModalPresentationStyle(On<iOS>(), iOSSpecific.UIModalPresentationStyle.FullScreen);

            scrlG.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);

            TornevioTools.BottomMenu(main, "profil");
            TornevioTools.TornevioCaption(main, "ПРОФИЛЬ");

            // Menu taps call the Fill methods by caption directly; gflag is not updated.
            gmnu = new TornevioMenu(null, (Dictionary<string, Object> d) =>
            {

                if (Tools.DicValueString(d, "caption") == "Личные данные")
                {
                    if (isautorized)
                    {
                        FillLich();
                    }
                    else
                    {
                        FillLichNoAuth();
                    }
                }
                
                if (Tools.DicValueString(d, "caption") == "Офис и баланс")
                    FillBalance();

                if (Tools.DicValueString(d, "caption") == "Настройки")
                    FillSettings();
            });
            AbsoluteLayout.SetLayoutBounds(gmnu, new Rectangle(0, Tools.TopGrid, Tools.Width, gmnu.HeightRequest));
            main.Children.Add(gmnu);


            ReloadNotification(() =>
            {
                FillProfile();
            });


            // Places scrlG below the top grid and the 50-high menu, leaving room for the bottom
            // tab bar: with Height 800, TopGrid 40, BottomTabBar 60 and BottomWindow 20 the scroll
            // is 630 high starting at y 90.
            this.SizeChanged += (object sender, EventArgs e) =>
            {

                AbsoluteLayout.SetLayoutBounds(scrlG, new Rectangle(0, Tools.TopGrid + 50, Width, Height - App.BottomTabBar - Tools.TopGrid - 50 - Tools.BottomWindow));

            };


            // Runs every second for the page's life, since it returns true. It stops touching
            // gLabel once the code popup's background element is gone, updates the label while
            // less than 120 seconds have passed, and after that calls AuthRebuildSms, which swaps
            // the label for the resend button.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                if (Utils.FindByClassName(main, "ExPopup_back_smscode") == null) gLabel = null;

                if (gLabel == null)
                    return true;


                if ((DateTime.Now - App.gRegisteredTime).TotalSeconds < 120)
                {
                    int p = 120 - (int)(DateTime.Now - App.gRegisteredTime).TotalSeconds;
                    string m = (p / 60).ToString("0") + ":" + (p % 60).ToString("00");
                    gLabel.Text = "Отправить код повторно можно через " + m;
                }
                else
                {
                    gLabel = null;
                    AuthRebuildSms();
                }
                return true;
            });

        }

        /// <summary>
        /// Reapplies the status bar style and the bottom menu state each time the page appears
        /// again.
        /// </summary>
        protected override void OnAppearing()
        {
            PlatformApp.StatusBarStyle(Tools.ColorThemeDark);

            TornevioTools.BottomMenu(main, "profil");
        }


	}
}
