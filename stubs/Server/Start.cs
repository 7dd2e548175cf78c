// Stand-in of the shop's server, start-up and profile calls: push messages, telemetry, the home page, the Laximo
// credentials file, offices, the user's profile (contacts, city, office, manager, barcode, notifications, block), documents.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brinovo.Server
{
    public static partial class ShopServer
    {
        static void MapStart(IEndpointRouteBuilder api)
        {
            On(api, "GET", "Profile/Notifications/Push", q =>
            {
                var res = (JArray)(q.U["Pushes"] ?? new JArray());
                q.U["Pushes"] = new JArray();
                return res;
            });
            On(api, "POST", "Profile/Notifications/Push", q =>
            {
                if (q["InstanceId"] == "") return Error(400, "Не указан идентификатор устройства");
                q.U["PushDevice"] = Json.Pick(q.B, "InstanceId", "Target");
                return null;
            });
            On(api, "POST", "Telemetry/Trace", q =>
            {
                if (q.U != null) q.B["login"] ??= q.U["Login"];
                S.A("Telemetry").Add(q.B);
                Console.WriteLine("Telemetry: " + q.B.ToString(Formatting.None));
                return null;
            });
            On(api, "POST", "Telemetry/Action", q =>
            {
                q.B["FormId"] = q["FormId"] == "" || q["FormId"] == "0" ? S.Next() : q["FormId"];
                S.A("Telemetry").Add(q.B);
                return new JObject { ["FormId"] = q.B["FormId"] };
            });
            On(api, "GET", "Laximo.json", q => Laximo());
            On(api, "GET", "Home", q => new JObject
            {
                ["Banners"] = S.D["Home"]["Banners"],
                ["Tiles"] = S.D["Home"]["Tiles"],
                ["TilePrices"] = new JArray(S.D["Home"]["TilePrices"].Select(g => new JObject
                {
                    ["GroupName"] = g["GroupName"],
                    ["Items"] = new JArray(g["ProductIds"].Select(id => S.Find("Products", "ProductId", id.ToString())).Select(p => TileItem(p, Json.V(q.U, "OfficeId"))).Where(i => i != null))
                }))
            });
            On(api, "GET", "Office", q => new JObject { ["Items"] = S.A("Offices") });
            On(api, "GET", "Office/{id}", q => (object)S.Find("Offices", "Id", q.R("id")) ?? Error(404, "Офис не найден"));
            On(api, "GET", "Profile/User/{ver}", q => UserView(q.U));
            On(api, "POST", "Profile/Contact", q =>
            {
                if (q["Email"] != "")
                {
                    if (!q["Email"].Contains('@')) return Error(400, "Некорректный адрес электронной почты");
                    q.U["EmailNew"] = q["Email"];
                    return null;
                }
                JObject country = S.Find("Countries", "Id", q["CountryId"] == "" ? "1" : q["CountryId"]);
                string digits = new string(q["PhoneNumber"].Where(char.IsDigit).ToArray());
                if (country == null || digits.Length != (int)Json.D(country["Code"], "Length")) return Error(400, "Некорректный номер телефона");
                string phone = Json.V(country["Code"], "Code") + digits;
                if (S.UserByPhone(phone) != null) return Error(400, "Этот номер телефона уже используется");
                q.U["PhoneMobileNew"] = phone;
                Sms.NewCode(phone);
                return null;
            });
            On(api, "PUT", "Profile/Validate/Phone", q =>
            {
                string phone = Json.V(q.U, "PhoneMobileNew");
                if (phone == "") return Error(400, "Нет номера телефона для подтверждения");
                if (!Sms.Use(phone, q["Code"])) return Error(400, "Неверный код подтверждения");
                q.U["PhoneMobile"] = phone;
                q.U["PhoneMobileNew"] = "";
                return null;
            });
            On(api, "POST", "Profile/City", q =>
            {
                if (S.Find("Cities", "Id", q["CityId"]) == null) return Error(400, "Город не найден");
                q.U["CityNew"] = Json.Pick(q.B, "CityId", "CityName", "RegionId");
                Sms.NewCode(Json.V(q.U, "PhoneMobile"));
                return null;
            });
            On(api, "PUT", "Profile/Validate/City", q =>
            {
                var c = q.U["CityNew"] as JObject;
                if (c == null) return Error(400, "Нет города для подтверждения");
                if (!Sms.Use(Json.V(q.U, "PhoneMobile"), q["Code"])) return Error(400, "Неверный код подтверждения");
                q.U["CityId"] = c["CityId"];
                q.U["RegionId"] = c["RegionId"];
                q.U["UserCity"] = S.Find("Cities", "Id", Json.V(c, "CityId"))["Name"];
                q.U.Remove("CityNew");
                return null;
            });
            On(api, "GET", "Profile/Office", q => new JObject
            {
                ["SelectedOfficeId"] = q.U["OfficeId"],
                ["All"] = S.A("Offices"),
                ["User"] = new JArray(S.All("Offices").Where(o => Json.V(o, "Id") == Json.V(q.U, "OfficeId") || S.Mine("Orders", q.U).Any(x => Json.V(x, "OfficeId") == Json.V(o, "Id"))))
            });
            On(api, "POST", "Profile/Office", q =>
            {
                if (S.Find("Offices", "Id", q["OfficeId"]) == null) return Error(400, "Офис не найден");
                q.U["OfficeId"] = q["OfficeId"];
                return null;
            });
            On(api, "GET", "Profile/Manager/{office}", q =>
            {
                JObject m = S.Find("Managers", "OfficeId", q.R("office"));
                return m == null ? Ok("") : Json.Pick(m, "Name", "ImageUri", "Email", "Phone", "Address", "WorkTime");
            });
            On(api, "GET", "Profile/BarCode", q => Results.File(Png.Barcode(CardNumber(q.U)), "image/png"));
            On(api, "GET", "Profile/Notifications", q => new JObject
            {
                ["NotificationGroups"] = new JArray(S.All("NotificationGroups").Select(g => new JObject
                {
                    ["GroupName"] = g["GroupName"],
                    ["Items"] = new JArray(g["Items"].Select(i => new JObject
                    {
                        ["Id"] = i["Id"], ["Name"] = i["Name"],
                        ["SendTypes"] = new JArray(i["SendTypes"].Select(t => new JObject
                        {
                            ["Id"] = t["Id"], ["IsEnabled"] = t["IsEnabled"],
                            ["IsSelected"] = (q.U["Notify"]?[Json.V(i, "Id")] as JArray)?.Any(x => x.ToString() == Json.V(t, "Id")) ?? Json.B(t, "IsEnabled")
                        }))
                    }))
                }))
            });
            On(api, "POST", "Profile/Notifications", q =>
            {
                if (!S.All("NotificationGroups").Any(g => g["Items"].Any(i => Json.V(i, "Id") == q["Id"]))) return Error(404, "Уведомление не найдено");
                var n = q.U["Notify"] as JObject ?? (JObject)(q.U["Notify"] = new JObject());
                n[q["Id"]] = q.B.GetValue("Selected", StringComparison.OrdinalIgnoreCase) as JArray ?? new JArray();
                return null;
            });
            On(api, "POST", "Profile/Block", q =>
            {
                if (q["password"] != Json.V(q.U, "Password")) return Error(400, "Неверный пароль");
                q.U["Blocked"] = true;
                S.DropTokens(q.U);
                return null;
            });
            On(api, "GET", "Document/{domain}", q => Documents(q.R("domain"), ""));
            On(api, "GET", "Document/{domain}/{office}", q => Documents(q.R("domain"), q.R("office")));
        }

        static JObject UserView(JObject u)
        {
            var v = Json.Pick(u, "DisplayName", "Login", "Email", "EmailNew", "UserCity", "PriceLevel", "RegionId", "CityId", "OfficeId", "DomainId", "UserId");
            v["PhoneMobile"] = "+" + Json.V(u, "PhoneMobile");
            string n = Json.V(u, "PhoneMobileNew");
            v["PhoneMobileNew"] = n.Length > 10 ? n.Substring(n.Length - 10) : n;
            return v;
        }

        static string CardNumber(JObject u) => "2" + Json.V(u, "UserId").PadLeft(11, '0');

        static JObject Documents(string domain, string office) => new JObject
        {
            ["Items"] = new JArray(S.All("Documents").Where(d => Json.V(d, "DomainId") == domain && Json.V(d, "OfficeId") == office)
                .OrderByDescending(d => Json.V(d, "AddedDate")).Select(d => Json.Pick(d, "Title", "AddedDate", "UriLite", "Uri")))
        };

        // Laximo.json: hex of IV(16) + AES-CBC/PKCS7 of the credentials, keyed by the ASCII bytes of the app's key
        // (BRINOVO_CATALOG_KEY, else its constant, data.json's LaximoKey), the form AService.DecodeMessage reads.
        static object Laximo()
        {
            byte[] key = Encoding.ASCII.GetBytes(Environment.GetEnvironmentVariable("BRINOVO_CATALOG_KEY") ?? Json.V(S.D, "LaximoKey"));
            if (key.Length != 16 && key.Length != 24 && key.Length != 32)
                return Error(404, "Каталог Laximo недоступен: ключ приложения не подходит для AES");
            using var aes = Aes.Create();
            aes.Key = key;
            aes.GenerateIV();
            byte[] enc = aes.EncryptCbc(Encoding.UTF8.GetBytes(S.D["Laximo"].ToString(Formatting.None)), aes.IV, PaddingMode.PKCS7);
            return Results.Text(Convert.ToHexString(aes.IV.Concat(enc).ToArray()), "text/plain");
        }
    }
}
