/*
 * Handles phone sign-in, reverse geocoding and the bottom tab bar for the App class. AuthToken
 * trades a phone number and SMS code for an access token. On success it sets isAuth and Maintoken,
 * and it persists the token in the application properties. The card code elsewhere sends
 * App.Maintoken with its requests. MapAddress sends a longitude and latitude to a geocoder and
 * passes the raw response text to the callbacks. PrepareTab builds the five-tab bar for menu
 * scheme 2, taking icons and badge counts from main-menu items.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using IdentityModel.Client;
using Xamarin.Forms;
using Common;

namespace Brinovo
{
    public partial class App : Application
    {
        // Вход по телефону: код из SMS меняется на токен доступа у сервиса авторизации
        public static async Task<bool> AuthToken(ContentPage page, string phone, string code)
        {
            // The custom grant type means the phone and code travel as extra form parameters,
            // added just below, not as standard token fields. The client id is picked by platform,
            // with iOS and Huawei sharing one.
            TokenRequest request = new TokenRequest
            {
                Address = Tools.ServerUrl("https://auth.shopco.example/connect/token"),
                GrantType = "phone_number_token",
                ClientId = Tools.isIOS || Tools.isHuawei ? "YOUR_IOS_CLIENT_ID" : "YOUR_ANDROID_CLIENT_ID"
            };
            request.Parameters.Add("phone_number", phone);
            request.Parameters.Add("verification_token", code);

            TokenResponse response;
            // The client is disposed after its single token call, and only the returned response
            // is used afterwards.
            using (HttpClient client = new HttpClient())
            {
                response = await client.RequestTokenAsync(request);
            }
            // The HTTP status is recorded before the success check, so error handling can read it
            // after a failure. It is reset to 0 once sign-in succeeds.
            Utils.LastHttpStatus = (int)response.HttpStatusCode;

            // A response with no error flag but an empty access token also counts as a failure.
            // The warning text falls back from ErrorDescription to Error to an empty string.
            if (response.IsError || string.IsNullOrEmpty(response.AccessToken))
            {
                Tools.Waiting(page, false);
                Tools.MessageDialog(MessageDialogType.Warning, "Авторизация", Message(response.ErrorDescription ?? response.Error ?? ""), "OK", "", null);
                return false;
            }

            Utils.LastHttpStatus = 0;
            isAuth = true;
            Maintoken = response.AccessToken;
            // Storing the token under "token" and saving the properties keeps it across app
            // restarts.
            Current.Properties["token"] = Maintoken;
            await Current.SavePropertiesAsync();
            UpdateMainMenu = 2;
            return true;
        }

        // Адрес точки на карте (обратное геокодирование): в ok - список адресов (country, region, city, street, house, index, pos, adrs)
        public static void MapAddress(string lon, string lat, Action<string> ok, Action<string> err)
        {
            // The coordinates are appended to the query as given. The final empty string is the
            // token argument, which the card requests fill with App.Maintoken.
            Utils.GetUrlContent(Tools.ServerUrl("https://geocoder.shopco.example/geocode?lon=") + lon + "&lat=" + lat, ok, err, "");
        }

        public static void MapAddress(ContentPage page, string lon, string lat, Action<string> ok, Action<string> err)
        {
            MapAddress(lon, lat, ok, err);
        }

        // Нижняя панель вкладок (схема меню 2)
        public static void PrepareTab(Page page, AbsoluteLayout main, string tab, Image back = null, View grid = null)
        {
            // Only menu scheme 2 has a tab bar, so other schemes leave the layout untouched.
            if (gMenuScheme != 2)
                return;

            // An existing bar is found by its ClassId and rebuilt in place, so repeated calls on
            // one page do not stack bars. The following Clear removes the old icons, labels and
            // buttons.
            AbsoluteLayout tabbar = (AbsoluteLayout)Utils.FindByClassName(main, "tabbar");
            if (tabbar == null)
            {
                tabbar = new AbsoluteLayout { ClassId = "tabbar" };
                main.Children.Add(tabbar);
            }
            tabbar.Children.Clear();
            tabbar.BackgroundColor = Color.FromHex(Tools.ColorBackground);

            // количество предупреждений на вкладках берется из пунктов главного меню
            Dictionary<string, object> warn = new Dictionary<string, object>()
            {
                { "order", Tools.DicValueString(MenuByKey("sect7"), "warningcount") },
                { "basket", Tools.DicValueString(MenuByKey("sect8"), "warningcount") },
                { "profil", Tools.DicValueString(MenuByKey("sect3"), "warningcount") }
            };
            // Each row holds the tab key, its label and the main-menu key that supplies the icon.
            // Only order, basket and profil have entries in warn.
            string[,] tabs = {
                { "catalog", "Каталоги", "sect12" }, { "search", "Поиск", "sect1" }, { "order", "Заказы", "sect7" },
                { "basket", "Корзина", "sect8" }, { "profil", "Профиль", "sect3" } };

            // The bar is 65 high: a 35-high icon at y 5 ends at 40, and the 25-high label fills 40
            // to 65. On a 375-wide screen each column is 75, so icon i starts at x = 75·i + 20.
            BottomTabBar = 65;
            double w = Tools.Width / 5d;
            for (int i = 0; i < 5; i++)
            {
                string key = tabs[i, 0];
                Image img = new Image { Source = Tools.ColorFix + Tools.DicValueString(MenuByKey(tabs[i, 2]), "image"), Opacity = key == tab ? 1 : 0.5 };
                AbsoluteLayout.SetLayoutBounds(img, new Rectangle(w * i + (w - 35) / 2, 5, 35, 35));
                tabbar.Children.Add(img);

                LPLabel lb = new LPLabel { Text = tabs[i, 1], FontSize = Tools.FontSmall2, HorizontalTextAlignment = TextAlignment.Center };
                lb.TextColor = Color.FromHex(key == tab ? Tools.ColorRight : Tools.ColorCaption);
                AbsoluteLayout.SetLayoutBounds(lb, new Rectangle(w * i, 40, w, 25));
                tabbar.Children.Add(lb);

                // The badge sits just right of the column centre. With w = 75 and i = 2, it starts
                // at x = 150 + 37.5 + 5 = 192.5.
                if (Tools.ToInt(Tools.DicValueString(warn, key)) > 0)
                {
                    LPLabel cnt = new LPLabel { Text = Tools.DicValueString(warn, key), FontSize = Tools.FontSmall2, TextColor = Color.White, BackgroundColor = Color.FromHex(Tools.ColorAlert), HorizontalTextAlignment = TextAlignment.Center };
                    AbsoluteLayout.SetLayoutBounds(cnt, new Rectangle(w * i + w / 2 + 5, 3, 22, 18));
                    tabbar.Children.Add(cnt);
                }

                // The active tab gets no button, so tapping it does nothing. The other tabs get a
                // transparent button the size of the column, whose ClassId passes the tab key to
                // WarningClick.
                if (key != tab)
                {
                    Button btn = new Button { ClassId = key, BackgroundColor = Color.Transparent };
                    btn.Clicked += (sender, e) => WarningClick(main, page, warn, sender);
                    AbsoluteLayout.SetLayoutBounds(btn, new Rectangle(w * i, 0, w, BottomTabBar));
                    tabbar.Children.Add(btn);
                }
            }
            // The bar is pinned to the screen bottom, and its height includes the BottomWindow
            // inset.
            AbsoluteLayout.SetLayoutBounds(tabbar, new Rectangle(0, Tools.Height - BottomTabBar - Tools.BottomWindow, Tools.Width, BottomTabBar + Tools.BottomWindow));

            // вкладка - корневая страница: возвращаться некуда
            if (tab != null && back != null)
                back.IsVisible = false;
            // The grid is shortened to end at the top of the bar. This is skipped while the grid
            // has no laid-out height yet.
            if (grid != null && grid.Height > 0)
                AbsoluteLayout.SetLayoutBounds(grid, new Rectangle(grid.X, grid.Y, grid.Width, Tools.Height - grid.Y - BottomTabBar - Tools.BottomWindow));
        }
    }
}
