// Stand-in of the shop's server, catalogues: the universal catalogue (UCat) with its filters and sorting, the
// replacement-parts, accessory, oil and maintenance (TO) catalogues of the user's car, the TO schedule, where a product
// fits (applicability) and the notepad of parts kept per car. Products fit the car models listed in their "Models".
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Brinovo.Server
{
    public static partial class ShopServer
    {
        static void MapCatalogs(IEndpointRouteBuilder api)
        {
            On(api, "GET", "Catalogs/UCat", q => new JObject
            {
                ["Nodes"] = new JArray(S.All("Sections").Select(s => new JObject
                {
                    ["SectionId"] = s["SectionId"], ["sectionname"] = s["Name"],
                    ["Nodes"] = new JArray(s["Nodes"].Select(g => new JObject { ["GroupId"] = g["GroupId"], ["sectionname"] = g["Name"] }))
                }))
            });
            On(api, "POST,DELETE", "Catalogs/UCat/{office}/{group}", UCat);
            On(api, "GET", "Catalogs/Global/Groups/{car}", q => WithCar(q, q.R("car"), car => new JObject
            {
                ["Items"] = new JArray(Tree(car, false).Select(x => new JObject
                {
                    ["GroupId"] = x.s["SectionId"], ["Name"] = x.s["Name"],
                    ["Nodes"] = new JArray(x.leaves.Select(g => Json.Pick(g, "GroupId", "Name")))
                }))
            }));
            On(api, "GET", "Catalogs/Global/Groups/{car}/{group}", q => WithCar(q, q.R("car"), car => new JArray(Fitting(car, q.R("group")).Select(p =>
            {
                string price = PriceFrom(p, Json.V(q.U, "OfficeId"));
                return new JObject
                {
                    ["PartNumber"] = p["PartNumber"], ["ProductId"] = p["ProductId"], ["CatalogName"] = Brand(p), ["Description"] = p["Description"],
                    ["Criteria"] = new JArray(p["Params"].Select(x => new JObject { ["key"] = x["Key"], ["value"] = x["Value"] })),
                    ["Info"] = new JArray(new[] { price }.Where(x => x != "").Select(x => new JObject { ["key"] = "Цена", ["value"] = x }))
                };
            }))));
            On(api, "GET", "Catalogs/Accessory/{car}", q => WithCar(q, q.R("car"), car => new JArray(Tree(car, true).Select(x => new JObject
            {
                ["Name"] = x.s["Name"],
                ["Items"] = new JArray(x.leaves.Select(g => new JObject { ["GroupId"] = g["GroupId"], ["Name"] = g["Name"], ["Count"] = Fitting(car, Json.V(g, "GroupId")).Count() }))
            }))));
            On(api, "GET", "Catalogs/Accessory/{car}/{group}/{page:int}/{size:int}", q => WithCar(q, q.R("car"), car => new JObject
            {
                ["Items"] = new JArray(Page(q, Fitting(car, q.R("group"))).Select(p => new JObject
                {
                    ["FirmName"] = Brand(p), ["PartNumber"] = p["PartNumber"], ["ProductId"] = p["ProductId"], ["Description"] = p["Description"],
                    ["Description2"] = string.Join("; ", p["Params"].Select(x => Json.V(x, "Key") + ": " + Json.V(x, "Value"))),
                    ["Comments"] = "Подходит для " + CarView(car)["Title"], ["ImageUrl"] = p["Image"]
                }))
            }));
            On(api, "GET", "Catalogs/Oil/{car}", q => WithCar(q, q.R("car"), car =>
            {
                JObject mt = S.Find("ModelTypes", "ModelTypeId", Json.V(car, "ModelTypeId"));
                return new JArray(S.All("Sections").SelectMany(s => s["Nodes"].OfType<JObject>()).Where(g => Json.B(g, "Oil"))
                    .Select(g => (g, items: Fitting(car, Json.V(g, "GroupId")).ToList())).Where(x => x.items.Count > 0).Select(x =>
                    {
                        JObject w = S.All("ToWorks").FirstOrDefault(w => w["Groups"].Any(gr => Json.V(gr, "UCatGroupId") == Json.V(x.g, "GroupId")));
                        return new JObject
                        {
                            ["GroupName"] = x.g["Name"], ["UCatGroupId"] = x.g["GroupId"],
                            // An oil sold in several packs is one line, the product the packs are of: its volume is chosen after.
                            ["Items"] = new JArray(x.items.Select(p => S.All("Products").FirstOrDefault(b => Json.V(p, "VolumeGroup") != "" && Json.V(b, "VolumeGroup") == Json.V(p, "VolumeGroup")
                                && Json.V(b, "Volume") == "") ?? p).Distinct().Select(p => new JObject
                            {
                                ["CatalogName"] = Brand(p), ["ProductMarking"] = p["PartNumber"], ["ProductId"] = p["ProductId"], ["Description"] = p["Description"],
                                ["BlockDetails"] = p["Name"], ["Volume"] = mt?["OilVolume"] ?? "", ["Grade"] = p["Grade"] ?? "", ["WorkMode"] = p["WorkMode"] ?? "",
                                ["Interval"] = w == null ? new JObject() : new JObject { ["km"] = KmText(Json.D(w, "EveryKm")), ["month"] = " / " + Json.V(S.D, "ToMonths") + " мес." },
                                ["ImageUrl"] = p["Image"], ["Rating"] = p["AbsoluteRating"]
                            }))
                        };
                    }));
            }));
            On(api, "GET", "Catalogs/TO/{car}", q => WithCar(q, q.R("car"), car => new JArray(ToParts(car).Select(x => ToLine(x.parts[0], x.work, x.grp)))));
            On(api, "GET", "Catalogs/TO/Ex/{car}", q => WithCar(q, q.R("car"), car => new JArray(ToParts(car).SelectMany(x => x.parts.Skip(1).Select(p =>
            {
                var r = ToLine(p, x.work, x.grp);
                r["Count2"] = r["Count"] + " шт.";
                return r;
            })))));
            On(api, "GET", "Catalogs/TO/Interval/{car}", q => WithCar(q, q.R("car"), ToSchedule));
            On(api, "GET", "Catalogs/TO/Interval/{car}/{mileage}", q => WithCar(q, q.R("car"), car =>
            {
                int km = int.TryParse(q.R("mileage"), out int m) ? m : 0;
                if (km <= 0) return Error(400, "Укажите пробег");
                return new JObject
                {
                    ["Operations"] = new JArray(S.All("ToWorks").Where(w => km % (int)Json.D(w, "EveryKm") == 0).GroupBy(w => Json.V(w, "Operation")).Select(g => new JObject
                    {
                        ["OperationName"] = g.Key,
                        ["Works"] = new JArray(g.Select(w => new JObject
                        {
                            ["WorkName"] = w["Work"],
                            ["PartGroups"] = new JArray(w["Groups"].Select(gr => new JObject { ["GroupName"] = gr["GroupName"], ["Parts"] = PartTypes(Fitting(car, Json.V(gr, "UCatGroupId")), Json.V(q.U, "OfficeId")) }))
                        }))
                    }))
                };
            }));
            On(api, "POST", "Catalogs/TO/Interval", q => WithCar(q, q["CarId"], car =>
            {
                if (Json.D(q.B, "Mileage") <= 0) return Error(400, "Вы не указали пробег автомобиля");
                car["Mileage"] = (int)Json.D(q.B, "Mileage");
                car["MileageDate"] = Json.Iso(DateTime.Now);
                return null;
            }));
            On(api, "GET", "Catalogs/Application/{product}/{page:int}/{size:int}", q => WithProduct(q.R("product"), p =>
            {
                var models = FitModels(p).ToList();
                return new JObject
                {
                    ["Producers"] = new JArray(models.Select(m => Json.V(m, "ProducerId")).Distinct().Select(id => new JObject { ["ProducerId"] = id, ["ProducerName"] = S.Find("Producers", "ProducerId", id)["Name"] })),
                    ["Models"] = new JArray(models.Select(m => new JObject { ["ModelName"] = m["Name"] })),
                    ["Engines"] = new JArray(models.SelectMany(m => S.All("ModelTypes").Where(t => Json.V(t, "ModelId") == Json.V(m, "ModelId"))).Select(t => Json.V(t, "EngineModel")).Distinct()
                        .Select(e => new JObject { ["EngineModel"] = e }))
                };
            }));
            On(api, "GET", "Catalogs/Application/{product}/{producer}/{page:int}/{size:int}", q => WithProduct(q.R("product"), p => new JObject
            {
                ["Models"] = new JArray(FitModels(p).Where(m => Json.V(m, "ProducerId") == q.R("producer")).Select(m => new JObject { ["ModelName"] = m["Name"] }))
            }));
            On(api, "POST", "Catalogs/Application/Engine", q => WithProduct(q["ProductId"], p => new JObject
            {
                ["Engines"] = new JArray(FitModels(p).Where(m => Json.V(m, "ProducerId") == q["ProducerId"] && Json.V(m, "Name") == q["ModelName"])
                    .SelectMany(m => S.All("ModelTypes").Where(t => Json.V(t, "ModelId") == Json.V(m, "ModelId")).Select(t => new JObject
                    {
                        ["EngineModel"] = t["EngineModel"], ["Description"] = $"{t["Name"]}, {t["HorsePower"]} л.с., {t["EngineType"]}",
                        ["ReleaseDate"] = ModelView(m)["Produced"]
                    })))
            }));
            On(api, "GET", "Notepad/{car}/{page:int}/{size:int}", q => WithCar(q, q.R("car"), car => new JObject
            {
                ["Items"] = new JArray(Page(q, S.Mine("Notepad", q.U).Where(n => Json.V(n, "CarId") == Json.V(car, "CarId"))).Select(n =>
                {
                    var r = Json.Pick(n, "Id", "PartNumber", "CatalogId", "ProductId", "Description", "Comments", "Count");
                    r["CatalogName"] = Json.V(S.Find("Catalogs", "Id", Json.V(n, "CatalogId")), "Name") is var c && c != "" ? c : Json.V(n, "CatalogName");
                    return r;
                }))
            }));
            On(api, "PUT", "Notepad", q =>
            {
                JObject car = MyCar(q, q["CarId"]);
                if (car == null) return Error(400, "Сначала необходимо выбрать автомобиль");
                // CatalogName comes as the brand's name from some screens and as its Id from others.
                JObject p = S.Find("Products", "ProductId", q["ProductId"]), cat = S.Find("Catalogs", "Id", q["CatalogName"]) ?? S.Find("Catalogs", "Name", q["CatalogName"]);
                p ??= S.All("Products").FirstOrDefault(x => PartNo(Json.V(x, "PartNumber")) == PartNo(q["PartNumber"]) && (cat == null || Json.V(x, "CatalogId") == Json.V(cat, "Id")));
                if (p == null && PartNo(q["PartNumber"]) == "") return Error(400, "Вы не указали артикул");
                var n = new JObject
                {
                    ["Id"] = S.Next(), ["UserId"] = q.U["UserId"], ["CarId"] = car["CarId"], ["ProductId"] = p?["ProductId"] ?? "", ["PartNumber"] = p?["PartNumber"] ?? q["PartNumber"].Trim(),
                    ["CatalogId"] = p?["CatalogId"] ?? cat?["Id"] ?? "", ["CatalogName"] = q["CatalogName"],
                    ["Description"] = q["Description"] != "" ? q["Description"] : Json.V(p, "Description"), ["Comments"] = q["Comments"], ["Count"] = Math.Max(1, (int)Json.D(q.B, "Count"))
                };
                S.A("Notepad").Add(n);
                return new JObject { ["Id"] = n["Id"] };
            });
            On(api, "DELETE", "Notepad", q =>
            {
                JObject n = S.Mine("Notepad", q.U).FirstOrDefault(x => Json.V(x, "Id") == q["ItemId"]);
                if (n == null) return Error(404, "Запись блокнота не найдена");
                n.Remove();
                return null;
            });
        }

        static JObject MyCar(Req q, string id) => S.Mine("Cars", q.U).FirstOrDefault(c => Json.V(c, "CarId") == id);

        static object WithCar(Req q, string id, Func<JObject, object> f) => MyCar(q, id) is JObject car ? f(car) : Error(404, "Автомобиль не найден в вашем гараже");

        static object WithProduct(string id, Func<JObject, object> f) => S.Find("Products", "ProductId", id) is JObject p ? f(p) : Error(404, "Товар не найден");

        static IEnumerable<T> Page<T>(Req q, IEnumerable<T> all)
        {
            int page = Math.Max(1, int.Parse(q.R("page"))), size = Math.Max(1, int.Parse(q.R("size")));
            return all.Skip((page - 1) * size).Take(size);
        }

        static IEnumerable<JObject> FitModels(JObject p) => (p["Models"] ?? new JArray()).Select(m => S.Find("Models", "ModelId", m.ToString())).Where(m => m != null);

        static IEnumerable<JObject> Fitting(JObject car, string group) => S.All("Products")
            .Where(p => Json.V(p, "UCatGroupId") == group && (p["Models"] ?? new JArray()).Any(m => m.ToString() == Json.V(car, "ModelId")));

        // The sections of the catalogue tree (accessories or parts) with the groups that hold something for the car.
        static IEnumerable<(JObject s, List<JObject> leaves)> Tree(JObject car, bool accessory) => S.All("Sections").Where(s => Json.B(s, "Accessory") == accessory)
            .Select(s => (s, s["Nodes"].OfType<JObject>().Where(g => Fitting(car, Json.V(g, "GroupId")).Any()).ToList())).Where(x => x.Item2.Count > 0);

        static string PriceFrom(JObject p, string office)
        {
            var o = Offers(Json.V(p, "ProductId"), office).ToList();
            return o.Count == 0 ? "" : (o.Count > 1 ? "от " : "") + Json.Rub(o.Min(x => Json.D(x, "Price")));
        }

        static string KmText(double km) => Math.Round(km).ToString("#,0", new System.Globalization.NumberFormatInfo { NumberGroupSeparator = " " }) + " км";

        static string Day(DateTime d) => d == DateTime.MinValue ? "" : d.ToString("dd.MM.yyyy");

        static double EventKm(JObject e) => Json.D(e, "Mileage");

        // The parts of each TO work for the car, the original or best rated first.
        static IEnumerable<(JObject work, JObject grp, List<JObject> parts)> ToParts(JObject car) => S.All("ToWorks")
            .SelectMany(w => w["Groups"].OfType<JObject>().Select(g => (w, g, Fitting(car, Json.V(g, "UCatGroupId"))
                .OrderByDescending(p => Json.B(p, "IsOriginal")).ThenByDescending(p => Json.D(p, "AbsoluteRating")).ToList())))
            .Where(x => x.Item3.Count > 0);

        static JObject ToLine(JObject p, JObject work, JObject grp) => new JObject
        {
            ["PartNumber"] = p["PartNumber"], ["ProductId"] = p["ProductId"], ["Description"] = Brand(p) + ", " + Json.V(p, "Description"),
            ["Count"] = (int)Json.D(grp, "Count"), ["Comments"] = Json.V(work, "Work") + ", каждые " + KmText(Json.D(work, "EveryKm"))
        };

        // 1 original, 2 recommended (best rated), 3 budget (cheapest of the rest), 4 the others.
        static JArray PartTypes(IEnumerable<JObject> parts, string office)
        {
            var list = parts.ToList();
            var other = list.Where(p => !Json.B(p, "IsOriginal")).OrderByDescending(p => Json.D(p, "AbsoluteRating")).ToList();
            JObject budget = other.Skip(1).OrderBy(p => Offers(Json.V(p, "ProductId"), office).Select(o => Json.D(o, "Price")).DefaultIfEmpty(double.MaxValue).Min()).FirstOrDefault();
            return new JArray(list.OrderBy(p => Json.B(p, "IsOriginal") ? 0 : 1).ThenByDescending(p => Json.D(p, "AbsoluteRating")).Select(p => new JObject
            {
                ["PartType"] = Json.B(p, "IsOriginal") ? 1 : p == other.FirstOrDefault() ? 2 : p == budget ? 3 : 4,
                ["ProductIdEnc"] = p["ProductId"], ["PartNumber"] = p["PartNumber"], ["CatalogName"] = Brand(p), ["PartDescription"] = Json.V(p, "PartNumber") + " — " + Json.V(p, "Description")
            }));
        }

        // The TO calendar of a car: the last known mileage (journal or garage), the last planned TO of the journal, the next one.
        static object ToSchedule(JObject car)
        {
            double step = S.All("ToWorks").Min(w => Json.D(w, "EveryKm"));
            var events = S.All("BlogEvents").Where(e => Json.V(e, "CarId") == Json.V(car, "CarId")).ToList();
            var now = events.Where(e => EventKm(e) > 0).Select(e => (km: EventKm(e), date: Json.Date(e, "DateEvent")))
                .Append((km: Json.D(car, "Mileage"), date: Json.Date(car, "MileageDate"))).OrderByDescending(x => x.date).ThenByDescending(x => x.km).First();
            JObject last = events.Where(e => Json.V(e, "EventTypeId") == "5" && Json.B(e, "IncludePlanningTo")).OrderByDescending(e => Json.V(e, "DateEvent")).FirstOrDefault();
            double expected = last != null ? EventKm(last) + step : (Math.Floor(now.km / step) + 1) * step;
            int next = (int)Math.Ceiling(expected / step);
            // The next TO's date at the interval's pace (EveryKm in ToMonths) from the last TO, else from the mileage's date.
            var from = last == null ? now : (km: EventKm(last), date: Json.Date(last, "DateEvent"));
            return new JObject
            {
                ["ActualMileage"] = now.km > 0 ? KmText(now.km) : "", ["BlogDate"] = Day(now.date),
                ["LastToMileage"] = last == null ? "" : KmText(EventKm(last)), ["LastToDate"] = last == null ? "" : Day(Json.Date(last, "DateEvent")),
                ["ExpectedToMileage"] = KmText(expected), ["ExpectedToDate"] = from.date == DateTime.MinValue ? "" : Day(from.date.AddMonths((int)Math.Round((expected - from.km) / step * Json.D(S.D, "ToMonths")))),
                ["Items"] = new JArray(Enumerable.Range(1, Math.Max(10, next + 2)).Select(k => new JObject { ["Name"] = "ТО-" + k + ": " + KmText(k * step), ["Mileage"] = (int)(k * step), ["Selected"] = k == next }))
            };
        }

        // The universal catalogue of an office: the group's products on sale there, filtered by the values the user has
        // switched on (POST adds values, DELETE removes them; a page opened anew, pageNumber 0, starts unfiltered), sorted
        // by Order (1 name, 2 price, 3 rating, 4 delivery days; negative = descending), pageSize to a page. pageNumber is the
        // number of pages the app has already; a request that changes the list (another Order, values switched) starts it again.
        static object UCat(Req q)
        {
            string office = q.R("office"), group = q.R("group"), key = office + "/" + group;
            if (S.Find("Offices", "Id", office) == null) return Error(404, "Офис не найден");
            if (!S.All("Sections").SelectMany(s => s["Nodes"]).Any(g => Json.V(g, "GroupId") == group)) return Error(404, "Раздел каталога не найден");
            var state = (JObject)(q.U["UCatFilters"] ??= new JObject());
            if (Json.D(q.B, "pageNumber") == 0) state.Remove(key);
            var on = (state[key] as JArray ?? new JArray()).Select(x => x.ToString()).ToList();
            foreach (string v in (q.B.GetValue("FiltersValue", StringComparison.OrdinalIgnoreCase) as JArray ?? new JArray()).Select(x => x.ToString()))
                if (HttpMethods.IsDelete(q.C.Request.Method)) on.Remove(v); else if (!on.Contains(v)) on.Add(v);
            state[key] = new JArray(on);
            int order = (int)Json.D(q.B, "Order"), page = (int)Json.D(q.B, "pageNumber");
            if (Json.V(state, key + " Order") != order.ToString() || q.B.GetValue("FiltersValue", StringComparison.OrdinalIgnoreCase) is JArray) page = 0;
            state[key + " Order"] = order;
            var all = S.All("Products").Where(p => Json.V(p, "UCatGroupId") == group && Offers(Json.V(p, "ProductId"), office).Any()).ToList();
            var facets = new List<(string id, string name, Func<JObject, string> value)> { ("1", "Производитель", p => Brand(p)) };
            foreach (string k in all.SelectMany(p => p["Params"].Select(x => Json.V(x, "Key"))).Distinct().ToList())
                facets.Add(((facets.Count + 1).ToString(), k, p => Json.V(p["Params"].FirstOrDefault(x => Json.V(x, "Key") == k), "Value")));
            var items = all.Where(p => facets.All(f => !on.Any(v => v.StartsWith(f.id + ":")) || on.Contains(f.id + ":" + f.value(p))));
            Func<JObject, double> min = p => Offers(Json.V(p, "ProductId"), office).Min(o => Json.D(o, Math.Abs(order) == 4 ? "DeliveryDays" : "Price"));
            var sorted = Math.Abs(order) == 1 ? items.OrderBy(p => Json.V(p, "Name")).ToList()
                : items.OrderBy(p => Math.Abs(order) == 3 ? Json.D(p, "AbsoluteRating") : min(p)).ToList();
            if (order < 0) sorted.Reverse();
            int size = Math.Max(1, (int)Json.D(q.B, "pageSize"));
            return new JObject
            {
                ["Filters"] = new JArray(facets.Select(f => new JObject
                {
                    ["FilterId"] = f.id, ["FilterName"] = f.name,
                    ["Values"] = new JArray(all.Select(f.value).Where(v => v != "").Distinct().OrderBy(v => v).Select(v => new JObject { ["Value"] = f.id + ":" + v, ["Name"] = v }))
                })),
                ["Items"] = new JArray(sorted.Skip(page * size).Take(size).Select(p => new JObject
                {
                    ["Title"] = p["Name"], ["Description"] = p["Description"], ["ImageUrl"] = p["Image"], ["PriceString"] = PriceFrom(p, office),
                    ["Details"] = string.Join("<br/>", p["Params"].Select(x => Json.V(x, "Key") + ": " + Json.V(x, "Value"))),
                    ["PartNumber"] = p["PartNumber"], ["ProductId"] = p["ProductId"], ["CatalogName"] = Brand(p)
                }))
            };
        }
    }
}
