/*
 * Keeps the app's shared colour strings and shared screen chrome in one place. RenlevexTheme
 * writes every theme colour as a hex string without '#' into static fields of Common.Tools.
 * BottomMenu reads some of those fields (frame, text and the image-name prefix in
 * ColorRenlevexScheme), so the theme has to be set before the menu is built. BottomMenu also
 * writes App.BottomTabBar, the height of the menu it lays out. ProfileRemove and SendTrace post
 * JSON to endpoints under Common.Tools.urlroot2 with App.Maintoken and pass Error as the failure
 * handler.
 */
using System;
using System.Collections.Generic;
using Common;
using Xamarin.Forms;

namespace Brinovo
{
    internal partial class TornevioTools
    {
        /// <summary>
        /// Only fields change here, and nothing is redrawn. Views that were already built keep
        /// their old colours until they are built again.
        /// </summary>
        public static void RenlevexTheme(bool dark)
        {
            Common.Tools.ColorThemeDark = dark;
            if (dark)
            {
                Common.Tools.ColorRenlevexBackground = "262626";
                Common.Tools.ColorRenlevexBlue = "23A3FF";
                Common.Tools.ColorRenlevexError = "FF0000";
                Common.Tools.ColorRenlevexGreen = "00CA00";
                Common.Tools.ColorRenlevexSale = "FF5963";
                Common.Tools.ColorRenlevexFrame = "434343";
                Common.Tools.ColorRenlevexText = "FFFFFF";
                Common.Tools.ColorRenlevexGrayText = "8e8e8e";
                Common.Tools.ColorRenlevexScheme = "b_";

                Common.Tools.ColorRenlevexMenuButton = "525252";
                Common.Tools.ColorRenlevexMenuButtonText = "AAAAAA";
                Common.Tools.ColorRenlevexMenuButtonTextActive = "FFFFFF";

                Common.Tools.ColorRenlevexScheme = "";
                Common.Tools.ColorRenlevexButtonDot = "FFFFFF";
                Common.Tools.ColorRenlevexInputButtonText = "23A3FF";
                Common.Tools.ColorRenlevexButtonGray = "525252";
                Common.Tools.ColorRenlevexButtonDisabled = "525252";
                Common.Tools.ColorRenlevexSeparator = "525252";

                Common.Tools.ColorRenlevexDiscount = "FFAA00";
                Common.Tools.ColorRenlevexCupon = "FF5963";
                Common.Tools.ColorRenlevexAlert = "FF5963";

                // Popup and message colours are copied from the frame and text values assigned
                // just above, so these lines must stay after those assignments.
                Common.Tools.ColorPopup = Common.Tools.ColorRenlevexFrame;
                Common.Tools.ColorPopupText = Common.Tools.ColorRenlevexText;

                Common.Tools.ColorRenlevexMessage = Common.Tools.ColorRenlevexFrame;
                Common.Tools.ColorRenlevexMessageUnreaded = Common.Tools.ColorRenlevexFrame;
            }
            else
            {
                Common.Tools.ColorRenlevexBackground = "FFFFFF";
                Common.Tools.ColorRenlevexBlue = "0C22ED";
                Common.Tools.ColorRenlevexGreen = "00CA00";
                Common.Tools.ColorRenlevexError = "FF0000";
                Common.Tools.ColorRenlevexSale = "FF5963";
                Common.Tools.ColorRenlevexFrame = "FFFFFF";
                Common.Tools.ColorRenlevexText = "000000";
                Common.Tools.ColorRenlevexGrayText = "8e8e8e";

                Common.Tools.ColorRenlevexMenuButton = "F3F3F3";
                Common.Tools.ColorRenlevexMenuButtonText = "AAAAAA";
                Common.Tools.ColorRenlevexMenuButtonTextActive = "000000";

                Common.Tools.ColorRenlevexScheme = "b_";

                Common.Tools.ColorRenlevexButtonDot = "DDDDDD";
                Common.Tools.ColorRenlevexInputButtonText = "000000";
                Common.Tools.ColorRenlevexButtonGray = "F3F3F3";
                Common.Tools.ColorRenlevexButtonDisabled = "DDDDDD";
                Common.Tools.ColorRenlevexSeparator = "F3F3F3";

                Common.Tools.ColorRenlevexDiscount = "FFAA00";
                Common.Tools.ColorRenlevexCupon = "FF5963";
                Common.Tools.ColorRenlevexAlert = "FF5963";

                Common.Tools.ColorPopup = Common.Tools.ColorRenlevexFrame;
                Common.Tools.ColorPopupText = Common.Tools.ColorRenlevexText;

                // In the light theme, message backgrounds get their own tints instead of the frame
                // colour that the dark theme reuses.
                Common.Tools.ColorRenlevexMessage = "F7F8FA";
                Common.Tools.ColorRenlevexMessageUnreaded = "E8E8FD";
            }
        }

        /// <summary>
        /// Builds or rebuilds the five-slot bottom navigation bar inside main. Active is the field
        /// key of the current screen ("main", "garazh", "basket", "order" or "profil"). A non-empty
        /// reclama puts an image above the slots.
        /// </summary>
        public static void BottomMenu(AbsoluteLayout main, string active, string reclama = null)
        {
            // The menu is found again by its ClassId, so a second call reuses the same layout.
            // Clearing its children keeps it from gaining duplicate icons. The background colour
            // is set only when the layout is first created.
            AbsoluteLayout menu = (AbsoluteLayout)Common.Utils.FindByClassName(main, "bottommenu");
            if (menu == null)
            {
                menu = new AbsoluteLayout { ClassId = "bottommenu", BackgroundColor = Color.FromHex(Common.Tools.ColorRenlevexFrame) };
            }
            else
            {
                menu.Children.Clear();
            }

            double y = 0;
            // The banner is as tall as half the screen width, and y moves every slot below it. For
            // example, a Width of 400 gives a 200-high banner and y = 200.
            if (reclama != null && reclama != "")
            {
                Image reclam = new Image { Source = reclama };
                AbsoluteLayout.SetLayoutBounds(reclam, new Rectangle(0, 0, Common.Tools.Width, Common.Tools.Width * 0.5));
                menu.Children.Add(reclam);
                y = Common.Tools.Width * 0.5;
            }

            // Holds badge counts keyed by item field. The basket count is the sum of each basket
            // part's "count", and it is added only when App.BasketDic is set. The profile count is
            // the stored UnreadMessages value, defaulting to 0.
            var dic = new Dictionary<string, object>();
            if (App.BasketDic != null)
            {
                int n = 0;
                foreach (Dictionary<string, object> part in App.BasketCount())
                {
                    n += Common.Tools.ToInt(Common.Tools.DicValueString(part, "count"));
                }
                dic["basket"] = n;
            }
            dic["profil"] = (int)App.GetKey("UnreadMessages", 0);

            // The order of this list sets the left-to-right order of the slots. "field" ties each
            // item to its badge key in dic and to its button's ClassId.
            List<Dictionary<string, object>> menuitems = new List<Dictionary<string, object>>();
            menuitems.Add(new Dictionary<string, object> { { "image", "renlevex_mnu_brinovo.png" }, { "caption", "Главная" }, { "field", "main" }, { "active", (active == "main") } });
            menuitems.Add(new Dictionary<string, object> { { "image", "renlevex_mnu_garazh.png" }, { "caption", "Гараж" }, { "field", "garazh" }, { "active", (active == "garazh") } });
            menuitems.Add(new Dictionary<string, object> { { "image", "renlevex_mnu_basket.png" }, { "caption", "Корзина" }, { "field", "basket" }, { "active", (active == "basket") } });
            menuitems.Add(new Dictionary<string, object> { { "image", "renlevex_mnu_order.png" }, { "caption", "Заказы" }, { "field", "order" }, { "active", (active == "order") } });
            menuitems.Add(new Dictionary<string, object> { { "image", "renlevex_mnu_profil.png" }, { "caption", "Профиль" }, { "field", "profil" }, { "active", (active == "profil") } });
            // Integer division: a Width of 400 gives 80-wide slots, and (80 - 35) / 2 = 22, so the
            // 35-wide icon in slot 2 sits at x = 80 + 22 = 102.
            int wdh = Common.Tools.Width / 5;
            for (int i = 1; i <= 5; i++)
            {
                Image img = new Image();
                string imagesourse = Common.Tools.DicValueString(menuitems[i - 1], "image");
                if ((bool)menuitems[i - 1]["active"])
                {
                    // Inserts before the last four characters, which assumes a ".png"-style
                    // extension. For example, "renlevex_mnu_basket.png" becomes
                    // "renlevex_mnu_basket_active.png".
                    imagesourse = imagesourse.Insert(imagesourse.Length - 4, "_active");
                }
                // The theme's scheme string is prepended as a file-name prefix, which picks the
                // themed variant of each icon.
                img.Source = Common.Tools.ColorRenlevexScheme + imagesourse;
                AbsoluteLayout.SetLayoutBounds(img, new Rectangle((i - 1) * wdh + (wdh - 35) / 2, y + 5, 35, 35));
                menu.Children.Add(img);

                // Only "basket" and "profil" have entries in dic. A badge is drawn only when the
                // count converts to more than zero.
                string count = Common.Tools.DicValueString(dic, Common.Tools.DicValueString(menuitems[i - 1], "field"));
                if (Common.Tools.ToInt(count) > 0)
                {
                    Image warning = new Image();
                    warning.Source = "renlevex_warning.png";
                    // The badge image and its count label share the same 25×25 box, up and to the
                    // right of the icon, so the number is drawn over the image.
                    AbsoluteLayout.SetLayoutBounds(warning, new Rectangle((i - 1) * wdh + (wdh - 35) / 2 + 25, y + 3, 25, 25));
                    menu.Children.Add(warning);

                    LPLabel caption2 = new LPLabel();
                    caption2.HorizontalTextAlignment = TextAlignment.Center;
                    caption2.VerticalTextAlignment = TextAlignment.Center;
                    caption2.Text = count;
                    caption2.FontSize = Common.Tools.lFontSmall2;
                    caption2.TextColor = Color.White;
                    AbsoluteLayout.SetLayoutBounds(caption2, new Rectangle((i - 1) * wdh + (wdh - 35) / 2 + 25, y + 3, 25, 25));
                    menu.Children.Add(caption2);
                }

                LPLabel caption = new LPLabel();
                caption.HorizontalTextAlignment = TextAlignment.Center;
                caption.VerticalTextAlignment = TextAlignment.Start;
                caption.Text = Common.Tools.DicValueString(menuitems[i - 1], "caption");
                caption.FontSize = Common.Tools.lFontSmall;
                caption.TextColor = Color.FromHex(Common.Tools.ColorRenlevexText);
                AbsoluteLayout.SetLayoutBounds(caption, new Rectangle((i - 1) * wdh, y + 40, wdh, 25));
                menu.Children.Add(caption);

                // The active slot gets no button, so tapping the current screen's icon does
                // nothing.
                if (!(bool)menuitems[i - 1]["active"])
                {
                    Button button1 = new Button();
                    button1.ClassId = Common.Tools.DicValueString(menuitems[i - 1], "field");
                    button1.BackgroundColor = Color.Transparent;
                    // Each tap builds a new page and makes a new NavigationPage the application's
                    // main page. It does not push onto the current stack.
                    button1.Clicked += delegate (Object sender, EventArgs e)
                    {
                        string clid = ((Button)sender).ClassId;
                        if (clid == active)
                        {
                            return;
                        }
                        if (clid == "main")
                        {
                            var page = new TornevioStart();
                            Application.Current.MainPage = new NavigationPage(page);
                        }
                        if (clid == "garazh")
                        {
                            var page = new TornevioGarazh(1, null);
                            Application.Current.MainPage = new NavigationPage(page);
                        }
                        if (clid == "basket")
                        {
                            var page = new TornevioBasket(1, null);
                            Application.Current.MainPage = new NavigationPage(page);
                        }
                        if (clid == "order")
                        {
                            var page = new TornevioOrder(1, null);
                            Application.Current.MainPage = new NavigationPage(page);
                        }
                        if (clid == "profil")
                        {
                            var page = new TornevioProfil(1, null);
                            Application.Current.MainPage = new NavigationPage(page);
                        }
                    };
                    // The transparent button covers the whole slot, from the icon down through the
                    // caption, so a tap anywhere in it navigates.
                    AbsoluteLayout.SetLayoutBounds(button1, new Rectangle((i - 1) * wdh, y + 5, wdh, 65));
                    menu.Children.Add(button1);
                }
            }
            // The bar is 65 high plus any banner height, and that height is truncated to int. With
            // Height 800, no banner and a BottomWindow of 0, the menu's top edge is at 735.
            App.BottomTabBar = 65 + (int)y;
            AbsoluteLayout.SetLayoutBounds(menu, new Rectangle(0, Common.Tools.Height - App.BottomTabBar - Common.Tools.BottomWindow, Common.Tools.Width, App.BottomTabBar));
            // Only a newly created menu has no parent. A reused one is already in main and is not
            // added again.
            if (menu.Parent == null)
                main.Children.Add(menu);
        }

        /// <summary>
        /// Shows a popup that asks for the account password and posts a profile-block request. Fin
        /// runs only after the server call succeeds.
        /// </summary>
        public static void ProfileRemove(AbsoluteLayout parent, Action fin)
        {
            // Shared by both closures below: the edit callback updates it, and the button reads it
            // at click time, so the value sent is the latest one typed.
            string pass = "";
            var dan = new TornevioPopup("RemovePopup", parent, "Удаление профиля", Common.Tools.ColorRenlevexFrame, true, true, false);
            dan.MainScroll.ChildAdd(new TornevioCell("text", new Dictionary<string, object> { { "caption", "Для удаления профиля укажите пароль к вашей учетной записи" }, { "backgroundcolor", Common.Tools.ColorRenlevexFrame }, { "captioncolor", Common.Tools.ColorRenlevexText } }, false, null), 20);
            dan.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Edit, "", "", Common.Tools.Width -40, delegate (int i, string s, TornevioEdit e) {
                pass = e.GetValue(1).ToString(); }, true, "", "", "", "", ""), 20);
            // Adds a spacer of screen height minus 100 between the password field and the button.
            dan.MainScroll.ChildAddSpace(Common.Tools.Height - 100);
            dan.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Удалить", Common.Tools.Width - 40, delegate (Object o, EventArgs e) {
                // Sends {"password": pass} as JSON. The response text is ignored, and failures go
                // to Error instead of fin.
                Common.Utils.PostUrlContent(Common.Tools.urlroot2 + "Profile/Block", (string s) => {
                    fin();
                }, Error, Common.Utils.JsonFromObject(new Dictionary<string, object> { { "password", pass } }, false), App.Maintoken);
            }, null, null, false), 20);
            dan.MainScroll.ChildAddSpace(20);
            dan.Show();

        }

        /// <summary>
        /// Posts a telemetry record with the action code and its parameter dictionary. The FormId
        /// string from the response's JSON goes to fin.
        /// </summary>
        private static void SendTrace(int action, Dictionary<string, object> dic, Action<string> fin)
        {
            string upurl = Common.Tools.urlroot2 + "Telemetry/Action";
            var rdic = new Dictionary<string, object>();
            rdic["Action"] = action;
            rdic["Parameters"] = dic;
            // Only action 2 also sends FormId, read from the "NewCarTraceFromId" entry of gDic.
            // Other actions send just Action and Parameters.
            if (action == 2)
            {
                rdic["FormId"] = Common.Tools.DicValueInt(gDic, "NewCarTraceFromId");
            }
            Common.Utils.PostUrlContent(upurl, (string st) =>
            {
                var tmp = Common.Utils.DictFromString(st, "", "");
                fin(Common.Tools.DicValueString(tmp, "FormId"));
            }, Error, Common.Utils.JsonFromObject(rdic, false), App.Maintoken);
        }
    }
}
