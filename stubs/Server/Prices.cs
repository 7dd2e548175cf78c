// Stand-in of the shop's server, search and prices: the offers of a part number (or the makers to pick from when
// several or none make it), analogues, offers in other shops, product cards, price groups and the user's search history.
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Brinovo.Server
{
    public static partial class ShopServer
    {
        static void MapPrices(IEndpointRouteBuilder api)
        {
            On(api, "POST", "Price", q =>
            {
                JObject p;
                if (q["ProductId"] != "") p = S.Find("Products", "ProductId", q["ProductId"]);
                else if (q["BarCode"] != "") p = S.Find("Products", "Barcode", q["BarCode"]);
                else
                {
                    string pn = PartNo(q["PartNumber"]);
                    if (pn == "") return Error(400, "Укажите артикул");
                    var found = S.All("Products").Where(x => PartNo(Json.V(x, "PartNumber")) == pn).ToList();
                    if (found.Count != 1)
                        return new JObject { ["Catalogs"] = new JArray(found.Select(x => new JObject { ["Id"] = x["CatalogId"], ["Name"] = Brand(x), ["PartNumber"] = x["PartNumber"], ["ProductId"] = x["ProductId"], ["Description"] = x["Description"] })) };
                    p = found.FirstOrDefault();
                }
                if (p == null) return Error(404, "По запросу " + (q["PartNumber"] + q["BarCode"] + q["ProductId"]).Trim() + " ничего не найдено");
                S.A("Searches").Add(new JObject { ["UserId"] = q.U["UserId"], ["ProductId"] = p["ProductId"], ["PartNumber"] = p["PartNumber"], ["CatalogName"] = Brand(p), ["RequestDate"] = Json.Iso(DateTime.Now) });
                var parts = new[] { p }.Concat(S.All("Products").Where(x => x != p && Json.V(x, "Cross") != "" && Json.V(x, "Cross") == Json.V(p, "Cross")))
                    .Select(x => Part(x, x == p ? "Запрошенный артикул" : "Аналоги", q.U)).Where(x => ((JArray)x["Price"]).Count > 0);
                return new JObject { ["Parts"] = new JArray(parts) };
            });
            On(api, "GET", "Price/Catalogs/{partno}", q => new JArray(S.All("Products").Where(x => PartNo(Json.V(x, "PartNumber")) == PartNo(q.R("partno")))
                .Select(x => new JObject { ["Id"] = x["CatalogId"], ["Name"] = Brand(x), ["Description"] = x["Description"], ["ProductId"] = x["ProductId"], ["CaId"] = x["CatalogId"] })));
            On(api, "POST", "Price/Direct", q =>
            {
                if (S.Find("Products", "ProductId", q["ProductId"]) == null) return Error(404, "Товар не найден");
                return new JArray(S.All("DirectOffers").Where(d => Json.V(d, "ProductId") == q["ProductId"]).Select(d =>
                {
                    JObject shop = S.Find("Shops", "Id", Json.V(d, "ContactId"));
                    var r = Json.Pick(d, "PriceFlags", "Description", "OrderUrl", "ContactId", "RowId", "ProductId");
                    r["Point"] = Json.Pick(shop, "Id", "Name", "Address", "Latitude", "Longitude", "WorkHours", "Rating", "Network");
                    if (r["Point"]["Network"] is JObject n) n["LogoUrl"] = q.Base.Substring(q.Base.IndexOf("//")) + "/" + n["LogoUrl"]; // the app puts "http:" before it
                    r["Price"] = Json.Rub(Json.D(d, "Price"));
                    r["WorkTime"] = shop["WorkTime"];
                    r["BasketProductID"] = d["BasketProductID"] ?? "";
                    return r;
                }));
            });
            On(api, "POST", "Price/Direct/Contacts", q =>
            {
                JObject d = S.All("DirectOffers").FirstOrDefault(x => Json.V(x, "RowId") == q["RowId"] || (Json.V(x, "ContactId") == q["ContactId"] && Json.V(x, "ProductId") == q["ProductId"]));
                if (d == null) return Error(404, "Предложение не найдено");
                return S.Find("Shops", "Id", Json.V(d, "ContactId"))["Contacts"];
            });
            On(api, "GET", "Price/Description/Color", q => S.A("Colors"));
            On(api, "GET", "Catalog/Groups", q => S.A("Groups"));
            On(api, "GET", "Catalog/Product/{id}", q =>
            {
                JObject p = S.Find("Products", "ProductId", q.R("id"));
                if (p == null) return Error(404, "Товар не найден");
                var r = Json.Pick(p, "ProductId", "PartNumber", "Name", "Description", "Params");
                r["CatalogName"] = Brand(p);
                r["ImageUri"] = new JArray(p["Image"]);
                r["ThumbUri"] = new JArray(p["Image"]);
                // The packs of the same product (an oil in 1 l and 4 l cans): those with a volume, not the product they are packs of.
                r["Volume"] = new JArray(S.All("Products").Where(x => Json.V(p, "VolumeGroup") != "" && Json.V(x, "VolumeGroup") == Json.V(p, "VolumeGroup") && Json.V(x, "Volume") != "")
                    .Select(x => Json.Pick(x, "Volume", "ProductId")));
                r["HasApplicability"] = FitModels(p).Any();
                return r;
            });
            On(api, "GET", "Catalog/Supplier/{id}", q => (object)Json.Pick(S.Find("Suppliers", "Id", q.R("id")), "Description") ?? Error(404, "Поставщик не найден"));
            On(api, "GET", "Statistics/{page:int}/{size:int}", q => Searches(q, true));
            On(api, "GET", "Statistics/History/{page:int}/{size:int}", q => Searches(q, false));
        }

        static string PartNo(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        static string Brand(JObject p) => Json.V(S.Find("Catalogs", "Id", Json.V(p, "CatalogId")), "Name");

        static IEnumerable<JObject> Offers(string productId, string officeId) =>
            S.All("Offers").Where(o => Json.V(o, "ProductId") == productId && Json.V(o, "OfficeId") == officeId);

        static JObject Part(JObject p, string group, JObject user)
        {
            var r = Json.Pick(p, "ProductId", "PartNumber", "Description", "AbsoluteRating", "IsOriginal", "Image");
            r["ProductGroupID"] = group == "Аналоги" ? 2 : 1;
            r["CatalogName"] = Brand(p);
            r["SupplierID"] = p["SupplierId"];
            var prices = new JArray(Offers(Json.V(p, "ProductId"), Json.V(user, "OfficeId")).OrderBy(o => Json.D(o, "Price")).Select(o =>
            {
                int days = (int)Json.D(o, "DeliveryDays");
                JObject line = S.Mine("Basket", user).FirstOrDefault(l => Json.V(l, "RowId") == Json.V(o, "RowId"));
                return new JObject
                {
                    ["Type"] = o["Type"], ["BasketProductID"] = o["RowId"], ["RowId"] = o["RowId"], ["ContactId"] = "", ["PriceFlags"] = 1,
                    ["ExpectedDelivery"] = days == 0 ? "В наличии, сегодня" : "Под заказ, " + DateTime.Today.AddDays(days).ToString("dd.MM.yyyy"),
                    ["ExpectedDelivery2"] = Json.Iso(DateTime.Today.AddDays(days)), ["DeliveryDays"] = days,
                    ["Price"] = Json.Rub(Json.D(o, "Price")), ["PriceRaw"] = Json.D(o, "Price"),
                    ["InBasket"] = line != null, ["BasketItemId"] = line?["BasketId"] ?? "", ["HighlightColor"] = o["HighlightColor"] ?? ""
                };
            }));
            var direct = S.All("DirectOffers").Where(d => Json.V(d, "ProductId") == Json.V(p, "ProductId")).ToList();
            if (direct.Count > 0)
            {
                double min = direct.Min(d => Json.D(d, "Price"));
                prices.Add(new JObject
                {
                    ["Type"] = 2, ["BasketProductID"] = "", ["RowId"] = "", ["ContactId"] = "", ["PriceFlags"] = 2,
                    ["ExpectedDelivery"] = "В других магазинах", ["ExpectedDelivery2"] = Json.Iso(DateTime.Today), ["DeliveryDays"] = 0,
                    ["Price"] = "от " + Json.Rub(min), ["PriceRaw"] = min, ["InBasket"] = false, ["BasketItemId"] = "", ["HighlightColor"] = ""
                });
            }
            r["Price"] = prices;
            return r;
        }

        static JObject TileItem(JObject p, string officeId)
        {
            JObject o = p == null ? null : Offers(Json.V(p, "ProductId"), officeId).OrderBy(x => Json.D(x, "Price")).FirstOrDefault();
            if (o == null) return null;
            var r = Json.Pick(p, "PartNumber", "Description", "ProductId");
            r["ImageUrl"] = p["Image"];
            r["CatalogName"] = Brand(p);
            r["Price"] = Json.Rub(Json.D(o, "Price"));
            r["DeliveryDate"] = Json.Iso(DateTime.Today.AddDays(Json.D(o, "DeliveryDays")));
            return r;
        }

        static JObject Searches(Req q, bool distinct)
        {
            var all = S.Mine("Searches", q.U).Reverse();
            if (distinct) all = all.GroupBy(x => Json.V(x, "ProductId")).Select(g => g.First());
            var list = all.ToList();
            int page = Math.Max(1, int.Parse(q.R("page"))), size = Math.Max(1, int.Parse(q.R("size")));
            return new JObject
            {
                ["Items"] = new JArray(list.Skip((page - 1) * size).Take(size).Select(x => Json.Pick(x, "PartNumber", "CatalogName", "RequestDate", "ProductId"))),
                ["RowsCount"] = list.Count
            };
        }
    }
}
