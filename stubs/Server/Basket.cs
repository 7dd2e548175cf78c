// Stand-in of the shop's server, basket and checkout: basket lines per office, discounts and coupons, the checkout
// preview with its token, delivery kinds, the user's addresses and pickup points, and placing the order from the basket.
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Brinovo.Server
{
    public static partial class ShopServer
    {
        static void MapBasket(IEndpointRouteBuilder api)
        {
            On(api, "POST", "Basket/Restore", q =>
            {
                foreach (var l in Lines(q.U)) l["Hidden"] = false;
                return BasketView(q.U);
            });
            On(api, "GET", "Basket", q => BasketView(q.U));
            On(api, "POST", "Basket/AddPrice", q =>
            {
                JObject o = S.Find("Offers", "RowId", q["BasketProductId"]);
                if (o == null) return Error(404, "Предложение не найдено, обновите цены");
                JObject l = Lines(q.U).FirstOrDefault(x => Json.V(x, "RowId") == Json.V(o, "RowId"));
                if (l == null)
                {
                    l = new JObject { ["BasketId"] = S.Next(), ["UserId"] = q.U["UserId"], ["RowId"] = o["RowId"], ["ProductId"] = o["ProductId"], ["OfficeId"] = o["OfficeId"], ["Count"] = 0, ["Price"] = o["Price"] };
                    S.A("Basket").Add(l);
                }
                l["Count"] = Pack(l, Json.D(l, "Count") + Math.Max(1, Json.D(q.B, "Count")));
                return new JObject { ["BasketItemId"] = l["BasketId"] };
            });
            On(api, "DELETE", "Basket", q =>
            {
                var ids = (q.B.GetValue("BasketIDs", StringComparison.OrdinalIgnoreCase) as JArray)?.Select(x => x.ToString()).ToList() ?? new List<string> { q["BasketId"] + q["ItemId"] };
                var del = Lines(q.U).Where(l => ids.Contains(Json.V(l, "BasketId"))).ToList();
                if (del.Count == 0) return Error(404, "Строка корзины не найдена");
                del.ForEach(l => l.Remove());
                return BasketView(q.U);
            });
            On(api, "POST", "Basket/Count", q =>
            {
                JObject l = Lines(q.U).FirstOrDefault(x => Json.V(x, "BasketId") == q["ItemId"]);
                if (l == null) return Error(404, "Строка корзины не найдена");
                if (Json.D(q.B, "Count") <= 0) l.Remove();
                else l["Count"] = Pack(l, Json.D(q.B, "Count"));
                return BasketView(q.U);
            });
            On(api, "POST", "Basket/Update", q =>
            {
                JObject l = Lines(q.U).FirstOrDefault(x => Json.V(x, "BasketId") == q["BasketId"]);
                if (l == null) return Error(404, "Строка корзины не найдена");
                JObject o = S.Find("Offers", "RowId", Json.V(l, "RowId")) ?? Offers(Json.V(l, "ProductId"), Json.V(l, "OfficeId")).OrderBy(x => Json.D(x, "Price")).FirstOrDefault();
                if (o == null) return Error(404, "Товар больше не продается");
                l["RowId"] = o["RowId"];
                l["Price"] = o["Price"];
                return BasketView(q.U);
            });
            On(api, "POST", "Basket/Hide", q =>
            {
                var ids = (q.B.GetValue("BasketIDs", StringComparison.OrdinalIgnoreCase) as JArray ?? new JArray()).Select(x => x.ToString()).ToList();
                foreach (var l in Lines(q.U)) l["Hidden"] = ids.Contains(Json.V(l, "BasketId"));
                return null;
            });
            On(api, "GET", "Basket/Discount/{office}", q => new JObject
            {
                ["Items"] = new JArray(S.All("Discounts").Where(d => Json.V(d, "Code") == "" && OfficeOk(d, q.R("office"))).Select(DiscountView)),
                ["IsCouponEnabled"] = true
            });
            On(api, "GET", "Basket/Discount/Coupons/{office}", q => new JObject
            {
                ["Items"] = new JArray(S.All("Discounts").Where(d => Json.V(d, "Code") != "" && OfficeOk(d, q.R("office")) && Has(q.U, "Coupons", Json.V(d, "DiscountId")))
                    .Select(d => { var r = DiscountView(d); r["Code"] = d["Code"]; return r; }))
            });
            On(api, "POST", "Basket/Discount/Coupons/Add", q =>
            {
                JObject d = S.All("Discounts").FirstOrDefault(x => Json.V(x, "Code") != "" && string.Equals(Json.V(x, "Code"), q["Code"].Trim(), StringComparison.OrdinalIgnoreCase));
                if (d == null || !OfficeOk(d, q["OfficeId"])) return Error(404, "Купон не найден");
                if (Has(q.U, "Coupons", Json.V(d, "DiscountId"))) return Error(400, "Этот купон уже добавлен");
                ((JArray)(q.U["Coupons"] ??= new JArray())).Add(d["DiscountId"]);
                return null;
            });
            On(api, "POST", "Basket/Discount/Coupons/Apply", q =>
            {
                JObject d = S.Find("Discounts", "DiscountId", q["DiscountId"]);
                if (d == null || !OfficeOk(d, q["OfficeId"]) || (Json.V(d, "Code") != "" && !Has(q.U, "Coupons", q["DiscountId"]))) return Error(404, "Скидка не найдена");
                ((JObject)(q.U["Applied"] ??= new JObject()))[q["OfficeId"]] = d["DiscountId"];
                return null;
            });
            On(api, "DELETE", "Basket/Discount/Coupons/Apply", q =>
            {
                (q.U["Applied"] as JObject)?.Remove(q["OfficeId"]);
                return null;
            });
            On(api, "GET", "Basket/Order/{office}", q =>
            {
                string office = q.R("office");
                var lines = Lines(q.U, office).Where(l => !Json.B(l, "Hidden")).ToList();
                double sum = lines.Sum(l => LineSum(q.U, l).total), delivery = Json.D(DeliveryOf(q.U, office), "Price");
                string token = Guid.NewGuid().ToString("N");
                ((JObject)(q.U["Checkout"] ??= new JObject()))[office] = token;
                DateTime min = DateTime.Today.AddDays(lines.Select(l => Json.D(S.Find("Offers", "RowId", Json.V(l, "RowId")), "DeliveryDays")).DefaultIfEmpty(0).Max());
                return new JObject
                {
                    ["Office"] = S.Find("Offices", "Id", office),
                    ["Items"] = new JArray(lines.Select(l => Json.Pick(LineView(q.U, l), "CatalogName", "PartNumber", "Description", "Count", "Total", "BaseTotal", "DiscountId"))),
                    ["DeliveryPrice"] = Json.Rub(delivery), ["TotalWithDelivery"] = Json.Rub(sum + delivery),
                    ["MaxBonusDiscount"] = MaxBonus(q.U, sum), ["Token"] = token,
                    ["OrderFlags"] = lines.Count > 0 ? 1 | 4 | 8 | 16 : 0, ["CanOrder"] = lines.Count > 0,
                    ["DeliveryDate"] = new JObject { ["Min"] = min.ToString("dd.MM.yyyy HH:mm"), ["Max"] = min.AddDays(14).ToString("dd.MM.yyyy HH:mm") },
                    ["LastBuyItem"] = new JObject { ["DeliveryID"] = S.Mine("Orders", q.U).LastOrDefault()?["DeliveryId"] ?? "" }
                };
            });
            On(api, "GET", "Delivery/Available/{office}", q =>
            {
                string sel = Json.V(DeliveryOf(q.U, q.R("office")), "DeliveryID");
                return new JArray(S.All("Deliveries").Select(d => { var r = Json.Pick(d, "DeliveryID", "DeliveryName", "Type"); r["IsSelected"] = Json.V(d, "DeliveryID") == sel; return r; }));
            });
            On(api, "GET", "Delivery/UserAddress/{office}/{delivery}", q =>
            {
                JObject d = S.Find("Deliveries", "DeliveryID", q.R("delivery"));
                if (d == null) return Error(404, "Способ доставки не найден");
                string sel = SelectedAddress(q.U, q.R("office"));
                // The kind of delivery whose places the user opens is the one chosen for the office; a pickup there has the office as its only place.
                ((JObject)(q.U["Delivery"] ??= new JObject()))[q.R("office")] = d["DeliveryID"];
                return new JArray(Addresses(q.U, q.R("office")).Where(a => Json.V(a, "Type") == Json.V(d, "Type")).Select(a => new JObject
                {
                    ["UserAddressId"] = a["UserAddressId"], ["Address"] = a["Address"], ["PointId"] = a["PointId"] ?? "", ["Comments"] = a["Comments"] ?? "",
                    ["IsSelected"] = Json.V(a, "UserAddressId") == sel || Json.V(a, "Type") == "1", ["IsNeedAddressCoordinates"] = false
                }));
            });
            On(api, "POST", "Delivery/UserAddress", q =>
            {
                if (S.Find("Offices", "Id", q["OfficeId"]) == null) return Error(400, "Офис не найден");
                var a = new JObject { ["UserAddressId"] = S.Next(), ["UserId"] = q.U["UserId"], ["OfficeId"] = q["OfficeId"] };
                if (q["PointId"] != "")
                {
                    JObject p = S.Find("Points", "PointId", q["PointId"]);
                    if (p == null) return Error(404, "Пункт выдачи не найден");
                    a["Type"] = "2";
                    a["PointId"] = p["PointId"];
                    a["Address"] = Json.V(p, "PointName") + ", " + Json.V(p, "Address");
                    a["Comments"] = p["WorkTimeString"];
                }
                else
                {
                    if (q["Street"] == "" || q["House"] == "") return Error(400, "Укажите улицу и дом");
                    string city = Json.V(S.Find("Cities", "Id", q["CityId"]), "Name");
                    a["Type"] = "0";
                    a["Address"] = string.Join(", ", new[] { q["PostCode"], city, q["Street"], "д. " + q["House"], q["Corpus"] == "" ? "" : "корп. " + q["Corpus"],
                        q["Building"] == "" ? "" : "стр. " + q["Building"], q["Flat"] == "" ? "" : "кв. " + q["Flat"] }.Where(s => s != ""));
                    a["Comments"] = q["Comment"];
                }
                S.A("Addresses").Add(a);
                ((JObject)(q.U["SelectedAddress"] ??= new JObject()))[q["OfficeId"]] = a["UserAddressId"];
                (q.U["Delivery"] as JObject)?.Remove(q["OfficeId"]);
                return new JObject { ["AddressId"] = a["UserAddressId"] };
            });
            On(api, "PUT", "Delivery/UserAddress", q =>
            {
                JObject a = AddressOf(q.U, q["AddressId"]);
                if (a == null) return Error(404, "Адрес не найден");
                ((JObject)(q.U["SelectedAddress"] ??= new JObject()))[Json.V(a, "OfficeId")] = a["UserAddressId"];
                (q.U["Delivery"] as JObject)?.Remove(Json.V(a, "OfficeId"));
                return null;
            });
            On(api, "DELETE", "Delivery/UserAddress", q =>
            {
                JObject a = S.Mine("Addresses", q.U).FirstOrDefault(x => Json.V(x, "UserAddressId") == q["AddressId"]);
                if (a == null) return Error(404, "Адрес не найден");
                a.Remove();
                return null;
            });
            On(api, "GET", "Delivery/Points", q => S.A("Points"));
            On(api, "GET", "Delivery/Polygons/{office}/{delivery}", q =>
                new JArray(S.All("Polygons").Where(p => Json.V(p, "OfficeId") == q.R("office")).Select(p => Json.Pick(p, "Points", "Price"))));
            On(api, "GET", "map.axd/PVZ", q =>
            {
                var b = q.Q("tileBounds").Split(',').Select(x => double.TryParse(x, out double v) ? v : 0).ToArray();
                double n = Math.Pow(2, int.TryParse(q.Q("z"), out int z) ? z : 0);
                if (b.Length != 4) return Error(400, "Некорректные границы");
                Func<double, double> lon = x => x / n * 360 - 180, lat = y => Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / n))) * 180 / Math.PI;
                return new JObject
                {
                    ["type"] = "FeatureCollection",
                    ["features"] = new JArray(S.All("Points").Where(p => Json.D(p, "Longitude") >= lon(b[0]) && Json.D(p, "Longitude") <= lon(b[2]) && Json.D(p, "Latitude") <= lat(b[1]) && Json.D(p, "Latitude") >= lat(b[3]))
                        .Select(p => new JObject
                        {
                            ["type"] = "Feature",
                            ["geometry"] = new JObject { ["type"] = "Point", ["coordinates"] = new JArray(p["Latitude"], p["Longitude"]) },
                            ["properties"] = new JObject { ["dataItem"] = Json.Pick(p, "PointId", "PointName", "NetworkName", "Address", "WorkTimeString") }
                        }))
                };
            });
            On(api, "POST", "Order", PlaceOrder);
        }

        static IEnumerable<JObject> Lines(JObject u, string office = null) =>
            S.Mine("Basket", u).Where(l => office == null || Json.V(l, "OfficeId") == office);

        static int Pack(JObject line, double count)
        {
            int pack = Math.Max(1, (int)Json.D(S.Find("Products", "ProductId", Json.V(line, "ProductId")), "Pack"));
            return (int)Math.Ceiling(count / pack) * pack;
        }

        static bool OfficeOk(JObject d, string office) => Json.V(d, "OfficeId") == "" || Json.V(d, "OfficeId") == office;

        static bool Has(JObject u, string key, string id) => (u[key] as JArray)?.Any(x => x.ToString() == id) ?? false;

        static JObject DiscountView(JObject d) => Json.Pick(d, "DiscountId", "DiscountName", "Conditions", "validTo", "DiscountPercent");

        static JObject AppliedDiscount(JObject u, string office) => S.Find("Discounts", "DiscountId", Json.V(u["Applied"], office));

        static (double total, double full) LineSum(JObject u, JObject l)
        {
            double full = Json.D(l, "Price") * Json.D(l, "Count");
            JObject d = AppliedDiscount(u, Json.V(l, "OfficeId"));
            return (d == null ? full : Math.Round(full * (100 - Json.D(d, "DiscountPercent")) / 100), full);
        }

        static JObject LineView(JObject u, JObject l)
        {
            JObject p = S.Find("Products", "ProductId", Json.V(l, "ProductId")), o = S.Find("Offers", "RowId", Json.V(l, "RowId"));
            JObject d = AppliedDiscount(u, Json.V(l, "OfficeId"));
            var (total, full) = LineSum(u, l);
            return new JObject
            {
                ["BasketId"] = l["BasketId"], ["CatalogName"] = Brand(p), ["PartNumber"] = p["PartNumber"], ["ProductId"] = p["ProductId"], ["Description"] = p["Description"],
                ["IsValid"] = o != null && Json.D(o, "Price") == Json.D(l, "Price"), ["Total"] = Json.Rub(total), ["BaseTotal"] = d == null ? "" : Json.Rub(full),
                ["Count"] = l["Count"], ["Pack"] = Math.Max(1, (int)Json.D(p, "Pack")), ["DiscountId"] = d?["DiscountId"] ?? ""
            };
        }

        static JObject BasketView(JObject u) => new JObject
        {
            ["Items"] = new JArray(Lines(u).GroupBy(l => Json.V(l, "OfficeId")).Select(g => new JObject
            {
                ["Office"] = S.Find("Offices", "Id", g.Key),
                ["Items"] = new JArray(g.Select(l => LineView(u, l)))
            }))
        };

        static double MaxBonus(JObject u, double sum) => Math.Min(Json.D(u, "Bonus"), Math.Floor(sum * 0.2));

        // The user's places to receive an order at an office: the office itself, pickup points and courier addresses.
        static IEnumerable<JObject> Addresses(JObject u, string office)
        {
            JObject o = S.Find("Offices", "Id", office);
            if (o != null) yield return new JObject { ["UserAddressId"] = "O" + office, ["OfficeId"] = office, ["Type"] = "1", ["Address"] = o["Address"], ["Comments"] = o["WorkTime"] };
            foreach (var a in S.Mine("Addresses", u).Where(a => Json.V(a, "OfficeId") == office)) yield return a;
        }

        static JObject AddressOf(JObject u, string id) =>
            id.StartsWith("O") ? Addresses(u, id.Substring(1)).FirstOrDefault() : S.Mine("Addresses", u).FirstOrDefault(a => Json.V(a, "UserAddressId") == id);

        static JObject DeliveryOf(JObject u, string office)
        {
            JObject a = AddressOf(u, SelectedAddress(u, office));
            return S.Find("Deliveries", "DeliveryID", Json.V(u["Delivery"], office)) ?? S.All("Deliveries").FirstOrDefault(d => Json.V(d, "Type") == (a == null ? "1" : Json.V(a, "Type")));
        }

        static string SelectedAddress(JObject u, string office) => Json.V(u["SelectedAddress"], office) is string s && s != "" ? s : "O" + office;

        static object PlaceOrder(Req q)
        {
            string office = q["OfficeId"];
            var lines = Lines(q.U, office).Where(l => !Json.B(l, "Hidden")).ToList();
            if (lines.Count == 0) return Error(400, "Корзина пуста");
            if (q["Token"] == "" || q["Token"] != Json.V(q.U["Checkout"], office)) return Error(400, "Данные заказа устарели, обновите страницу оформления заказа");
            JObject a = AddressOf(q.U, q["AddressId"]);
            if (a == null || Json.V(a, "OfficeId") != office) return Error(400, "Необходимо указать место получения заказа.");
            JObject d = S.Find("Deliveries", "DeliveryID", q["DeliveryId"]);
            if (d == null || Json.V(d, "Type") != Json.V(a, "Type")) return Error(400, "Способ доставки не подходит к выбранному адресу");
            if (q["CarId"] != "" && !S.Mine("Cars", q.U).Any(c => Json.V(c, "CarId") == q["CarId"])) return Error(400, "Автомобиль не найден");
            double sum = lines.Sum(l => LineSum(q.U, l).total), bonus = Json.D(q.B, "Bonus");
            if (bonus < 0 || bonus > MaxBonus(q.U, sum)) return Error(400, "Столько бонусов списать нельзя");
            var order = new JObject
            {
                ["OrderId"] = S.Next(), ["UserId"] = q.U["UserId"], ["OfficeId"] = office, ["OrderDate"] = Json.Iso(DateTime.Now),
                ["DeliveryId"] = d["DeliveryID"], ["DeliveryName"] = d["DeliveryName"], ["Address"] = a["Address"],
                ["CarId"] = q["CarId"], ["Comments"] = q["Comments"], ["InsureDelivery"] = Json.B(q.B, "InsureDelivery"), ["DeliveryDate"] = q["DeliveryDate"], ["Bonus"] = bonus,
                ["Lines"] = new JArray(lines.Select(l => new JObject
                {
                    ["RowID"] = S.Next(), ["ProductId"] = l["ProductId"], ["Count"] = l["Count"], ["Total"] = LineSum(q.U, l).total, ["ActionId"] = "1",
                    ["DeliveryDays"] = Json.D(S.Find("Offers", "RowId", Json.V(l, "RowId")), "DeliveryDays")
                }))
            };
            // A paid delivery is a line of the order, as the shop keeps it.
            if (Json.D(d, "Price") > 0) ((JArray)order["Lines"]).Add(new JObject { ["RowID"] = S.Next(), ["Count"] = 1, ["Total"] = d["Price"], ["ActionId"] = "1" });
            S.A("Orders").Add(order);
            lines.ForEach(l => l.Remove());
            (q.U["Checkout"] as JObject)?.Remove(office);
            (q.U["Applied"] as JObject)?.Remove(office);
            q.U["Bonus"] = Json.D(q.U, "Bonus") - bonus;
            ((JArray)(q.U["Pushes"] ??= new JArray())).Add(new JObject
            {
                ["Title"] = "Заказ " + order["OrderId"], ["Message"] = "Заказ " + order["OrderId"] + " принят в работу", ["tag"] = "order",
                ["SendedDateString"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm")
            });
            return new JObject
            {
                ["OrderID"] = order["OrderId"], ["IsNewOrder"] = true,
                ["Reserves"] = new JArray(order["Lines"].Where(l => Json.V(l, "ProductId") != "" && Json.D(l, "DeliveryDays") == 0).Select(l => new JObject { ["ExpiredDate"] = Json.Iso(DateTime.Now.AddDays(2)) }))
            };
        }
    }
}
