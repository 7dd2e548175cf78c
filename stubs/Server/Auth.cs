// Stand-in of the shop's sign-in service (SMS code login, registration, the login/password page of the identity host,
// the token endpoint that App.AuthToken calls) and of the static hosts the app names (version file, payment page, images).
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Brinovo.Server
{
    public static partial class ShopServer
    {
        static void MapAuth(WebApplication app)
        {
            var api = app.MapGroup("/Mobile/v232");
            On(api, "POST", "Login/Phone", q =>
            {
                string phone = Store.Phone(q["PhoneMobile"]);
                if (phone == "") return Error(400, "Некорректный номер телефона");
                JObject u = S.UserByPhone(phone);
                if (u == null) return Error(404, "Пользователь с таким номером телефона не найден");
                if (Json.B(u, "Blocked")) return Error(403, "Этот номер телефона нельзя использовать для входа");
                Sms.NewCode(phone);
                return null;
            });
            On(api, "GET", "Registration/Countries", q => new JArray(S.All("Countries").Select(c => Json.Pick(c, "Id", "Name", "Code"))));
            On(api, "GET", "Registration/Regions/{id}", q =>
                new JArray(S.All("Regions").Where(r => Json.V(r, "CountryId") == q.R("id")).Select(r => Json.Pick(r, "Id", "Name"))));
            On(api, "GET", "Registration/Cities/{id}", q =>
                new JArray(S.All("Cities").Where(c => Json.V(c, "RegionId") == q.R("id")).Select(c => new JObject { ["Id"] = c["Id"], ["CityId"] = c["Id"], ["Name"] = c["Name"] })));
            On(api, "POST", "Registration/Create", Register);

            app.MapPost("/connect/token", async (HttpContext c) =>
            {
                var f = await c.Request.ReadFormAsync();
                if (f["grant_type"] != "phone_number_token")
                    return Ok(new JObject { ["error"] = "unsupported_grant_type" }, 400);
                string phone = Store.Phone(f["phone_number"]);
                JObject u = S.UserByPhone(phone);
                if (u == null || Json.B(u, "Blocked") || !Sms.Use(phone, f["verification_token"].ToString().Trim()))
                    return Ok(new JObject { ["error"] = "invalid_grant", ["error_description"] = "Неверный код" }, 400);
                return Ok(new JObject { ["access_token"] = S.NewToken(u), ["token_type"] = "Bearer", ["expires_in"] = 86400 });
            });
            app.MapGet("/connect/authorize", (HttpContext c) => LoginPage(c.Request.Query, ""));
            app.MapPost("/connect/authorize", async (HttpContext c) =>
            {
                var f = await c.Request.ReadFormAsync();
                string login = f["login"].ToString().Trim();
                JObject u = S.All("Users").FirstOrDefault(x => login != "" &&
                    (string.Equals(Json.V(x, "Login"), login, StringComparison.OrdinalIgnoreCase) || string.Equals(Json.V(x, "Email"), login, StringComparison.OrdinalIgnoreCase) || Json.V(x, "PhoneMobile") == Store.Phone(login)));
                if (u == null || Json.V(u, "Password") != f["password"].ToString())
                    return LoginPage(f, "Неверный логин или пароль");
                if (Json.B(u, "Blocked")) return LoginPage(f, "Учетная запись заблокирована");
                string redirect = Decode(f["redirect_uri"]);
                return Results.Redirect(redirect + "#access_token=" + S.NewToken(u) + "&token_type=Bearer&expires_in=86400&state=" + Uri.EscapeDataString(Decode(f["state"])));
            });

            // The static host's version file: /mobile/{version with '_'}_{android|ios|huawei}.txt
            app.MapGet("/mobile/{file}", (string file) =>
            {
                var m = Regex.Match(file, @"^([0-9_]+)_(android|ios|huawei)\.txt$", RegexOptions.IgnoreCase);
                if (!m.Success) return Results.NotFound();
                JObject v = (JObject)S.D["Version"];
                var res = Json.Pick(v, "Mode", "Messages", "News");
                if (Version.TryParse(m.Groups[1].Value.Replace('_', '.'), out Version ver) && ver < Version.Parse(Json.V(v, "MinVersion")))
                    res["Block"] = new JObject { ["Message"] = "Версия " + ver + " устарела. Установите новую версию приложения.", ["Url"] = v["UpdateUrl"] };
                return Ok(res);
            });

            // The payment page that Balance/Payment/Url hands out: the payment is made and the page ends at the app's finish URL.
            app.MapGet("/pay/{id}", (string id) =>
            {
                JObject p = S.Find("Payments", "PayId", id);
                if (p == null) return Results.NotFound();
                // Opening the page settles the payment here, with no form to fill; a later visit
                // only redirects again, and a payment of type 3 also adds one card binding for its
                // contract.
                if (!Json.B(p, "Done"))
                {
                    p["Done"] = true;
                    p["Date"] = Json.Iso(DateTime.Now);
                    if (Json.V(p, "PaymentType") == "3" && S.Find("Bindings", "ContractId", Json.V(p, "ContractId")) == null)
                        S.A("Bindings").Add(new JObject { ["CardId"] = S.Next(), ["ContractId"] = p["ContractId"], ["CardTitle"] = "VISA **** 4242", ["Expirity"] = DateTime.Now.AddYears(3).ToString("MM/yy") });
                }
                return Results.Redirect(Json.V(S.D, "FinishPayUrl"));
            });
            // Any name gives the same blank PNG here, where the image host serves the picture the
            // name refers to.
            app.MapGet("/img/{name}", () => Results.File(Png.Blank(), "image/png"));
        }

        static string Decode(string s)
        {
            for (int n = 0; n < 3 && s.Contains('%'); n++) s = Uri.UnescapeDataString(s);
            return s;
        }

        static IResult LoginPage(IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> p, string error)
        {
            string hidden = string.Concat(p.Where(x => x.Key != "login" && x.Key != "password")
                .Select(x => $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(x.Key)}\" value=\"{WebUtility.HtmlEncode(Decode(x.Value.ToString()))}\">"));
            string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Авторизация</title></head><body>" +
                "<h3>Вход по логину и паролю</h3>" + (error == "" ? "" : "<p style=\"color:red\">" + error + "</p>") +
                "<form method=\"post\" action=\"/connect/authorize\">" + hidden +
                "<p>Логин <input name=\"login\"></p><p>Пароль <input name=\"password\" type=\"password\"></p>" +
                "<p><button type=\"submit\">Войти</button></p></form></body></html>";
            return Results.Content(html, "text/html; charset=utf-8");
        }

        static object Register(Req q)
        {
            if (q["FirstName"] == "" || q["LastName"] == "") return Error(400, "Укажите имя и фамилию");
            string email = q["Email"] != "" ? q["Email"] : q["Login"];
            if (!email.Contains('@')) return Error(400, "Укажите адрес электронной почты");
            JObject country = S.Find("Countries", "Id", q["CountryId"] == "" ? "1" : q["CountryId"]);
            string digits = new string(q["MobilePhone"].Where(char.IsDigit).ToArray());
            if (country == null || digits.Length != (int)Json.D(country["Code"], "Length")) return Error(400, "Некорректный номер телефона");
            string phone = Json.V(country["Code"], "Code") + digits;
            if (S.UserByPhone(phone) != null) return Error(400, "Пользователь с таким номером телефона уже зарегистрирован");
            if (S.Find("Users", "Login", email) != null) return Error(400, "Пользователь с таким логином уже зарегистрирован");
            JObject office = S.Find("Offices", "Id", q["OfficeId"]);
            if (office == null) return Error(400, "Выберите офис обслуживания");
            JObject city = S.Find("Cities", "Id", q["CityId"]);
            var u = new JObject
            {
                ["UserId"] = S.Next(), ["Login"] = email, ["Password"] = RandomNumber(6), ["Email"] = email,
                ["FirstName"] = q["FirstName"], ["LastName"] = q["LastName"], ["FamilyName"] = q["FamilyName"],
                ["DisplayName"] = q["FirstName"] + " " + q["LastName"], ["PhoneMobile"] = phone,
                ["RegionId"] = q["RegionId"], ["CityId"] = q["CityId"], ["UserCity"] = city != null ? Json.V(city, "Name") : q["CityName"],
                ["OfficeId"] = office["Id"], ["DomainId"] = office["DomainId"], ["PriceLevel"] = "Интернет", ["Bonus"] = 0
            };
            S.A("Users").Add(u);
            Sms.Send(phone, "логин " + email + ", пароль " + Json.V(u, "Password"));
            Sms.NewCode(phone);
            return null;
        }

        static string RandomNumber(int len) => string.Concat(Enumerable.Range(0, len).Select(_ => System.Security.Cryptography.RandomNumberGenerator.GetInt32(10)));
    }
}
