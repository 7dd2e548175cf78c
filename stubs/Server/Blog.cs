// Stand-in of the shop's server, the expense journal ("blog") of a car: the kinds of records and their units, the
// records (with the parts bought), the user's places (filling stations, services, washes; the shop's offices are places
// too, as "O{office id}") and the statistics of a period, all computed from the records of the store.
using System.Globalization;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Brinovo.Server
{
    public static partial class ShopServer
    {
        static void MapBlog(IEndpointRouteBuilder api)
        {
            On(api, "GET", "Blog/Types/Car/{car}", q => WithCar(q, q.R("car"), car => new JObject
            {
                ["Types"] = new JArray(S.All("BlogTypes").Where(t => CarEvents(car).Any(e => Json.V(e, "EventTypeId") == Json.V(t, "Id"))).Select(t => Json.Pick(t, "Id", "Name")))
            }));
            On(api, "GET", "Blog/Events/{car}/{size:int}/{page:int}", q => WithCar(q, q.R("car"), car =>
            {
                var list = CarEvents(car).Where(e => q.Q("eventTypeId") == "" || Json.V(e, "EventTypeId") == q.Q("eventTypeId"))
                    .OrderByDescending(e => Json.V(e, "DateEvent")).ThenByDescending(e => Json.D(e, "EventId")).ToList();
                int size = Math.Max(1, int.Parse(q.R("size"))), page = Math.Max(0, int.Parse(q.R("page")));
                return new JObject { ["TotalRows"] = list.Count, ["Events"] = new JArray(list.Skip(page * size).Take(size).Select(e => EventView(q.U, e))) };
            }));
            On(api, "GET", "Blog/Units/{car}", q => WithCar(q, q.R("car"), car => new JObject
            {
                ["Types"] = new JArray(S.All("BlogTypes").Select(t => Json.Pick(t, "Id", "Name", "ServiceTypeId", "PointTypes"))),
                ["Mileage"] = new JArray(S.D["BlogUnits"]["Mileage"].Select(m => Json.Pick(m, "Id", "Name"))),
                ["Fuel"] = S.D["BlogUnits"]["Fuel"], ["Currency"] = S.D["BlogUnits"]["Currency"]
            }));
            On(api, "GET", "Blog/Event/Parts/{id}/{car}", q => WithCar(q, q.R("car"), car =>
                CarEvents(car).FirstOrDefault(e => Json.V(e, "EventId") == q.R("id")) is JObject e ? (object)(e["Parts"] ?? new JArray()) : Error(404, "Запись журнала не найдена")));
            On(api, "DELETE", "Blog/Event/{id}/{car}", q => WithCar(q, q.R("car"), car =>
            {
                JObject e = CarEvents(car).FirstOrDefault(x => Json.V(x, "EventId") == q.R("id"));
                if (e == null) return Error(404, "Запись журнала не найдена");
                e.Remove();
                return null;
            }));
            On(api, "POST", "Blog/Event", q => WithCar(q, q["CarId"], car =>
            {
                JObject t = S.Find("BlogTypes", "Id", q["EventTypeId"]);
                if (t == null) return Error(400, "Выберите тип записи");
                DateTime date = Json.Date(q.B, "EventDate");
                if (date == DateTime.MinValue) return Error(400, "Укажите дату записи");
                if (Json.D(q.B, "TotalCost") <= 0) return Error(400, "Укажите сумму");
                if (q["PointId"] != "" && PointOf(q.U, q["PointId"]) == null) return Error(404, "Точка не найдена");
                JObject e = CarEvents(car).FirstOrDefault(x => q["EventId"] != "" && Json.V(x, "EventId") == q["EventId"]);
                if (q["EventId"] != "" && e == null) return Error(404, "Запись журнала не найдена");
                if (e == null) S.A("BlogEvents").Add(e = new JObject { ["EventId"] = S.Next(), ["UserId"] = q.U["UserId"], ["CarId"] = car["CarId"] });
                bool parts = Json.V(t, "Id") == "2", fuel = Json.V(t, "Id") == "3";
                e["EventTypeId"] = Json.V(t, "Id");
                e["PointId"] = q["PointId"];
                e["DateEvent"] = Json.Iso(date.Date);
                e["TotalCost"] = Json.D(q.B, "TotalCost");
                e["Currency"] = q["Currency"];
                e["Description"] = q["Description"];
                e["Mileage"] = (int)Json.D(q.B, "Mileage");
                e["MileageUnits"] = q["MileageUnits"];
                e["Parts"] = new JArray((parts ? q.B.GetValue("Parts", StringComparison.OrdinalIgnoreCase) as JArray ?? new JArray() : new JArray()).OfType<JObject>().Select(x =>
                {
                    var p = Json.Pick(x, "Id", "PartName", "CatalogId", "CatalogName", "Description", "Comments", "Count", "Cost", "PriceUrl");
                    if (Json.V(p, "Id") == "") p["Id"] = S.Next();
                    return p;
                }));
                e["FuelTypeId"] = fuel ? q["FuelTypeId"] : "";
                e["Count"] = fuel ? Json.D(q.B, "Count") : 0;
                e["IsFullTank"] = fuel && Json.B(q.B, "FillFullTank");
                e["IncludePlanningTo"] = Json.V(t, "Id") == "5" && Json.B(q.B, "IncludePlanningTo");
                return new JObject { ["EventId"] = e["EventId"] };
            }));
            // The places the user has used or saved, of the kind of the record (the shop's offices for parts).
            On(api, "GET", "Blog/Favorite/{type}", q =>
            {
                JObject t = S.Find("BlogTypes", "Id", q.R("type"));
                if (t == null) return Error(404, "Тип записи не найден");
                var ids = S.Mine("BlogEvents", q.U).Select(e => Json.V(e, "PointId")).Concat((q.U["Favourites"] ?? new JArray()).Select(x => x.ToString()))
                    .Concat(S.All("Offices").Select(o => "O" + Json.V(o, "Id")));
                return new JObject
                {
                    ["Items"] = new JArray(ids.Distinct().Select(id => PointOf(q.U, id)).Where(p => p != null && Json.V(p, "ServiceTypeId") == Json.V(t, "ServiceTypeId")).Select(p => new JObject
                    {
                        ["Id"] = p["Id"], ["Name"] = p["Name"], ["Caption"] = p["Name"], ["Address"] = p["Address"], ["Network"] = p["Network"],
                        ["ExternalPointId"] = p["ExternalPointId"] ?? "", ["latitude"] = p["Latitude"], ["longitude"] = p["Longitude"]
                    }))
                };
            });
            On(api, "GET", "AutoPoint/{id}", q => (object)PointOf(q.U, q.R("id")) ?? Error(404, "Точка не найдена"));
            On(api, "POST", "AutoPoint", q =>
            {
                if (q["PointName"].Trim() == "") return Error(400, "Укажите название точки");
                JObject t = S.All("BlogTypes").FirstOrDefault(x => x["PointTypes"].Any(pt => Json.V(pt, "PointTypeId") == q["PointTypeId"]));
                if (t == null) return Error(400, "Выберите тип точки");
                if (Json.D(q.B, "Latitude") == 0 && Json.D(q.B, "Longitude") == 0) return Error(400, "Укажите место на карте");
                var p = new JObject
                {
                    ["Id"] = S.Next(), ["UserId"] = q.U["UserId"], ["ServiceTypeId"] = t["ServiceTypeId"], ["PointTypeId"] = (int)Json.D(q.B, "PointTypeId"),
                    ["Name"] = q["PointName"].Trim(), ["Address"] = q["FullAddress"], ["Latitude"] = Json.D(q.B, "Latitude"), ["Longitude"] = Json.D(q.B, "Longitude"),
                    ["Network"] = new JObject { ["LogoUrl"] = "" }
                };
                S.A("AutoPoints").Add(p);
                if (Json.B(q.B, "IsAddToFavourites")) ((JArray)(q.U["Favourites"] ??= new JArray())).Add(p["Id"]);
                return new JObject { ["Id"] = p["Id"], ["ExternalPointId"] = "" };
            });
            On(api, "GET", "Blog/Statistics/{car}/{kind}", q => WithCar(q, q.R("car"), car => Statistics(q, car)));
        }

        static IEnumerable<JObject> CarEvents(JObject car) => S.All("BlogEvents").Where(e => Json.V(e, "CarId") == Json.V(car, "CarId"));

        static double EventKm(JObject e) =>
            Json.D(e, "Mileage") * (S.D["BlogUnits"]["Mileage"].FirstOrDefault(m => Json.V(m, "Id") == Json.V(e, "MileageUnits")) is JToken u ? Json.D(u, "Km") : 1);

        // A place: a shop's office ("O1") or a filling station, service... that is public or the user's own.
        static JObject PointOf(JObject u, string id)
        {
            if (id.StartsWith("O") && S.Find("Offices", "Id", id.Substring(1)) is JObject o)
                return new JObject
                {
                    ["Id"] = id, ["Name"] = o["OfficeName"], ["Address"] = o["Address"], ["Latitude"] = o["Latitude"], ["Longitude"] = o["Longitude"], ["ServiceTypeId"] = 2,
                    ["PointTypeId"] = 1, ["ExternalPointId"] = o["Id"], ["WorkTime"] = o["WorkTime"], ["Phones"] = o["Phones"], ["Network"] = new JObject { ["LogoUrl"] = "img/shop_logo.png" }
                };
            JObject p = S.Find("AutoPoints", "Id", id);
            return p != null && (Json.V(p, "UserId") == "" || Json.V(p, "UserId") == Json.V(u, "UserId")) ? p : null;
        }

        static JObject EventView(JObject u, JObject e)
        {
            JObject t = S.Find("BlogTypes", "Id", Json.V(e, "EventTypeId")), p = PointOf(u, Json.V(e, "PointId"));
            string cur = Json.V(S.D["BlogUnits"]["Currency"].FirstOrDefault(c => Json.V(c, "Id") == Json.V(e, "Currency")), "Name") is var c && c != "" ? c : "руб.";
            string units = Json.V(S.D["BlogUnits"]["Mileage"].FirstOrDefault(m => Json.V(m, "Id") == Json.V(e, "MileageUnits")), "Name") is var m && m != "" ? m : "км";
            double litres = Json.D(e, "Count"), cost = Json.D(e, "TotalCost");
            bool fuel = Json.V(e, "EventTypeId") == "3";
            var r = Json.Pick(e, "EventId", "EventTypeId", "DateEvent", "Currency", "Description", "Mileage", "MileageUnits", "FuelTypeId", "Count");
            r["EventName"] = Json.V(t, "Name") + (p == null ? "" : ": " + Json.V(p, "Name"));
            r["MileageString"] = Json.D(e, "Mileage") > 0 ? KmText(Json.D(e, "Mileage")).Replace("км", units) : "";
            r["DateAddedString"] = Day(Json.Date(e, "DateEvent"));
            r["IsFullTank"] = Json.B(e, "IsFullTank");
            r["IncludePlanningTo"] = r["IncludingPlanTO"] = Json.B(e, "IncludePlanningTo");
            r["LitresString"] = fuel ? litres.ToString(CultureInfo.InvariantCulture) + " л" : "";
            r["PricePerLitreString"] = fuel && litres > 0 ? (cost / litres).ToString("0.00", CultureInfo.InvariantCulture) + " " + cur + "/л" : "";
            r["Network"] = p?["Network"] ?? new JObject();
            r["Point"] = p == null ? new JObject() : Json.Pick(p, "Id", "Name");
            r["Price"] = cost;
            r["PriceString"] = Math.Round(cost) + " " + cur;
            return r;
        }

        // Statistics of the records of a period (all records, until today, unless startDate/endDate are sent).
        static object Statistics(Req q, JObject car)
        {
            var all = CarEvents(car).OrderBy(e => Json.V(e, "DateEvent")).ToList();
            DateTime.TryParse(q.Q("startDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime from);
            if (!DateTime.TryParse(q.Q("endDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime to)) to = DateTime.Today;
            if (from == DateTime.MinValue) from = all.Select(e => Json.Date(e, "DateEvent")).DefaultIfEmpty(DateTime.Today.AddYears(-1)).Min();
            var ev = all.Where(e => Json.Date(e, "DateEvent") >= from.Date && Json.Date(e, "DateEvent") < to.Date.AddDays(1)).ToList();
            Func<JObject, JObject> fuel = e => new JObject
            {
                ["EvDate"] = e["DateEvent"], ["TotalCost"] = e["TotalCost"], ["Mileage"] = EventKm(e),
                ["PriceByLiter"] = Json.D(e, "Count") > 0 ? Math.Round(Json.D(e, "TotalCost") / Json.D(e, "Count"), 2) : 0
            };
            switch (q.R("kind").ToLowerInvariant())
            {
                case "summary":
                    var km = ev.Select(EventKm).Where(k => k > 0).ToList();
                    var items = new JArray(
                        new JObject { ["ucstatid"] = 3, ["ucstatname"] = "Начало периода", ["value"] = Json.Iso(from.Date) },
                        new JObject { ["ucstatid"] = 4, ["ucstatname"] = "Конец периода", ["value"] = Json.Iso(to.Date) },
                        new JObject { ["ucstatid"] = 1, ["ucstatname"] = "Пробег за период, км", ["value"] = km.Count > 1 ? km.Max() - km.Min() : 0 });
                    foreach (JObject t in S.All("BlogTypes"))
                        items.Add(new JObject { ["ucstatid"] = t["StatId"], ["ucstatname"] = t["Name"], ["value"] = ev.Where(e => Json.V(e, "EventTypeId") == Json.V(t, "Id")).Sum(e => Json.D(e, "TotalCost")) });
                    items.Add(new JObject { ["ucstatid"] = 5, ["ucstatname"] = "Всего расходов", ["value"] = ev.Sum(e => Json.D(e, "TotalCost")) });
                    return new JObject { ["Items"] = items };
                case "fuelexpences": return new JObject { ["FuelExpence"] = new JArray(ev.Where(e => Json.V(e, "EventTypeId") == "3").Select(fuel)) };
                case "fuelprice": return new JObject { ["FuelPrice"] = new JArray(ev.Where(e => Json.V(e, "EventTypeId") == "3").Select(fuel)) };
                case "wash": return new JObject { ["Wash"] = new JArray(ev.Where(e => Json.V(e, "EventTypeId") == "7").Select(e => new JObject { ["EvDate"] = e["DateEvent"], ["TotalCost"] = e["TotalCost"] })) };
                case "repair":
                    return new JObject
                    {
                        ["Repair"] = new JArray(ev.Where(e => Json.V(e, "EventTypeId") == "2" || Json.V(e, "EventTypeId") == "5").GroupBy(e => (y: Json.Date(e, "DateEvent").Year, qr: (Json.Date(e, "DateEvent").Month + 2) / 3))
                            .Select(g => new JObject { ["Year"] = g.Key.y, ["Quarter"] = g.Key.qr, ["TotalCost"] = g.Sum(e => Json.D(e, "TotalCost")) }))
                    };
                case "mileage":
                    // Each month: its last mileage less the last one known before it (or its first, for the first month).
                    return new JObject
                    {
                        ["Mileage"] = new JArray(ev.Where(e => EventKm(e) > 0).GroupBy(e => new DateTime(Json.Date(e, "DateEvent").Year, Json.Date(e, "DateEvent").Month, 1)).Select(g => new JObject
                        {
                            ["smonth"] = Json.Iso(g.Key),
                            ["monthmileage"] = g.Max(EventKm) - all.Where(e => EventKm(e) > 0 && Json.Date(e, "DateEvent") < g.Key).Select(EventKm).DefaultIfEmpty(g.Min(EventKm)).Max()
                        }))
                    };
                default: return Error(404, "Такой статистики нет");
            }
        }
    }
}
