// Stand-in of the shop's server, garage: the user's cars, the car reference (types, makes, models, model types,
// engines), VIN decoding, and the two ways of adding a car (Car/Create in one go, Car/Create2 step by step).
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Brinovo.Server
{
    public static partial class ShopServer
    {
        const string YearCodes = "ABCDEFGHJKLMNPRSTVWXY123456789";

        static void MapGarage(IEndpointRouteBuilder api)
        {
            On(api, "GET", "Car/{page:int}/{size:int}", q => new JObject { ["Items"] = new JArray(S.Mine("Cars", q.U).Select(CarView)) });
            On(api, "DELETE", "Car", q =>
            {
                JObject car = S.Mine("Cars", q.U).FirstOrDefault(c => Json.V(c, "CarId") == q["CarId"]);
                if (car == null) return Error(404, "Автомобиль не найден");
                car.Remove();
                return null;
            });
            On(api, "GET", "Car/Fields/{id}", q =>
            {
                JObject car = S.Mine("Cars", q.U).FirstOrDefault(c => Json.V(c, "CarId") == q.R("id"));
                if (car == null) return Error(404, "Автомобиль не найден");
                var f = new[]
                {
                    new[] { "Марка", Json.V(S.Find("Producers", "ProducerId", Json.V(car, "ProducerId")), "Name") },
                    new[] { "Модель", Json.V(S.Find("Models", "ModelId", Json.V(car, "ModelId")), "Name") },
                    new[] { "Модификация", Json.V(S.Find("ModelTypes", "ModelTypeId", Json.V(car, "ModelTypeId")), "Name") },
                    new[] { "Двигатель", Json.V(S.Find("Engines", "EngineId", Json.V(car, "EngineId")), "Name") },
                    new[] { "Год выпуска", Json.V(car, "Year") }, new[] { "VIN", Json.V(car, "Vin") },
                    new[] { "Мощность", Json.V(car, "HP") == "" ? "" : Json.V(car, "HP") + " л.с." }, new[] { "Пробег", Json.V(car, "Mileage") == "" ? "" : Json.V(car, "Mileage") + " км" }
                };
                return new JObject { ["Items"] = new JArray(f.Where(x => x[1] != "").Select(x => new JArray(x[0], x[1]))) };
            });
            On(api, "GET", "Car/Create", q => new JObject { ["CarType"] = S.A("CarTypes"), ["MinYear"] = 1980, ["VinRegExPattern"] = "^[A-HJ-NPR-Z0-9]{17}$" });
            On(api, "POST", "Car/Create", q =>
            {
                JObject model = S.Find("Models", "ModelId", q["ModelId"]);
                if (model == null || Json.V(model, "ProducerId") != q["ProducerId"]) return Error(400, "Выберите марку и модель автомобиля");
                if (!InYears(model, q["Year"])) return Error(400, "Модель не выпускалась в " + q["Year"] + " году");
                return new JObject { ["CarId"] = NewCar(q.U, q.B, model)["CarId"] };
            });
            On(api, "POST", "Car/Create2", Create2);
            On(api, "GET", "Car/Vin/{vin}", q => new JArray(S.All("Vins").Where(v => string.Equals(Json.V(v, "Vin"), q.R("vin").Trim(), StringComparison.OrdinalIgnoreCase)).Select(v =>
            {
                JObject mt = S.Find("ModelTypes", "ModelTypeId", Json.V(v, "ModelTypeId")), m = S.Find("Models", "ModelId", Json.V(mt, "ModelId"));
                JObject p = S.Find("Producers", "ProducerId", Json.V(m, "ProducerId")), e = S.Find("Engines", "EngineId", Json.V(v, "EngineId"));
                return new JObject
                {
                    ["Title"] = $"{p["Name"]} {m["Name"]} {mt["Name"]}", ["ModelId"] = m["ModelId"], ["CarType"] = m["CarType"], ["Year"] = v["Year"],
                    ["ProducerId"] = p["ProducerId"], ["ProducerName"] = p["Name"], ["ModelName"] = m["Name"], ["ModelTypeId"] = mt["ModelTypeId"],
                    ["ModelTypeName"] = mt["Name"], ["EngineId"] = e?["EngineId"], ["EngineName"] = e?["Name"], ["HorsePower"] = mt["HorsePower"]
                };
            })));
            On(api, "GET", "Car/AutoCompleteParams/{vin}", q =>
            {
                string vin = q.R("vin").Trim().ToUpperInvariant();
                if (vin.Length != 17) return Error(400, "VIN должен содержать 17 символов");
                JObject p = S.All("Producers").FirstOrDefault(x => x["Wmi"].Any(w => vin.StartsWith(w.ToString())));
                if (p == null) return Error(404, "Не найдено ни одного ТС по VIN " + vin);
                int y = YearCodes.IndexOf(vin[9]);
                if (y >= 0) for (y += 1980; y + 30 <= DateTime.Now.Year; y += 30) { }
                return new JArray(S.All("Models").Where(m => Json.V(m, "ProducerId") == Json.V(p, "ProducerId") && (y < 0 || InYears(m, y.ToString())))
                    .SelectMany(m => S.All("ModelTypes").Where(t => Json.V(t, "ModelId") == Json.V(m, "ModelId")).Select(t => new JObject
                    {
                        ["GroupId"] = t["ModelTypeId"],
                        ["Items"] = new JArray(
                            Option("1", m["CarType"]), Option("-1", m["YearFrom"]), Option("-2", Json.V(m, "YearTo") == "" ? DateTime.Now.Year : m["YearTo"]),
                            Option("70", p["ProducerId"]), Option("59", m["ModelId"]), Option("71", t["ModelTypeId"]))
                    })));
            });
            On(api, "GET", "Car/Producers/{type}", q => new JArray(S.All("Producers")
                .Where(p => S.All("Models").Any(m => Json.V(m, "ProducerId") == Json.V(p, "ProducerId") && Json.V(m, "CarType") == q.R("type")))
                .Select(p => Json.Pick(p, "ProducerId", "Name"))));
            On(api, "GET", "Car/Models/{type}/{year}/{producer}", q => new JArray(S.All("Models")
                .Where(m => Json.V(m, "CarType") == q.R("type") && Json.V(m, "ProducerId") == q.R("producer") && InYears(m, q.R("year"))).Select(ModelView)));
            On(api, "GET", "Car/ModelTypes/{type}/{year}/{model}", q => new JArray(S.All("ModelTypes").Where(t => Json.V(t, "ModelId") == q.R("model"))
                .Select(t => Json.Pick(t, "ModelTypeId", "Name", "HorsePower", "Litres", "EngineModel", "EngineType", "DriveType", "TransType"))));
            On(api, "GET", "Car/Engines/{type}/{year}/{modeltype}", q => new JArray(S.All("Engines").Where(e => Json.V(e, "ModelTypeId") == q.R("modeltype"))
                .Select(e => Json.Pick(e, "EngineId", "Name", "HorsePower"))));
        }

        static JObject Option(string id, JToken value) => new JObject { ["OptionId"] = id, ["Value"] = value.ToString() };

        static bool InYears(JObject model, string year) =>
            int.TryParse(year, out int y) && y >= Json.D(model, "YearFrom") && (Json.V(model, "YearTo") == "" || y <= Json.D(model, "YearTo"));

        static JObject ModelView(JObject m)
        {
            var r = Json.Pick(m, "ModelId", "Name", "CarType");
            r["Produced"] = Json.V(m, "YearFrom") + "-" + (Json.V(m, "YearTo") == "" ? "н.в." : Json.V(m, "YearTo"));
            return r;
        }

        static JObject CarView(JObject car)
        {
            JObject m = S.Find("Models", "ModelId", Json.V(car, "ModelId"));
            string title = string.Join(" ", new[] { Json.V(S.Find("Producers", "ProducerId", Json.V(car, "ProducerId")), "Name"), Json.V(m, "Name"),
                Json.V(S.Find("ModelTypes", "ModelTypeId", Json.V(car, "ModelTypeId")), "Name"), Json.V(car, "Year") }.Where(s => s != ""));
            var r = Json.Pick(car, "CarId", "Year", "Vin", "CarType", "ProducerId", "ModelId", "ModelTypeId", "EngineId");
            r["Title"] = title;
            r["ImageUri"] = r["ImageLargeUri"] = "img/car" + Json.V(car, "ModelId") + ".png";
            r["OriginalCatApi"] = OemVehicle(Json.V(car, "ProducerId"), Json.V(car, "Vin")).cat is JObject c && Json.B(c, "ElCats");
            return r;
        }

        static JObject NewCar(JObject user, JObject b, JObject model)
        {
            JObject mt = S.Find("ModelTypes", "ModelTypeId", Json.V(b, "ModelTypeId"));
            if (Json.V(mt, "ModelId") != Json.V(model, "ModelId")) mt = null;
            var car = new JObject
            {
                ["CarId"] = S.Next(), ["UserId"] = user["UserId"], ["CarType"] = model["CarType"], ["Year"] = Json.V(b, "Year"), ["Vin"] = Json.V(b, "Vin").ToUpperInvariant(),
                ["ProducerId"] = model["ProducerId"], ["ModelId"] = model["ModelId"], ["ModelTypeId"] = mt?["ModelTypeId"] ?? "", ["EngineId"] = mt == null ? "" : Json.V(b, "EngineId"),
                ["HP"] = Json.V(b, "HP") != "" ? Json.V(b, "HP") : Json.V(mt, "HorsePower"), ["Mileage"] = Json.V(b, "Mileage"),
                ["MileageDate"] = Json.V(b, "Mileage") == "" ? "" : Json.Iso(DateTime.Now)
            };
            S.A("Cars").Add(car);
            return car;
        }

        // The step-by-step form: each post narrows the lists by what is chosen; the car is made once all is chosen
        // and every required field is filled.
        static object Create2(Req q)
        {
            var info = q.B.GetValue("Info", StringComparison.OrdinalIgnoreCase) as JObject ?? new JObject();
            var items = q.B.GetValue("Items", StringComparison.OrdinalIgnoreCase) as JObject ?? new JObject();
            string year = Json.V(items, "f_34"), prod = Json.V(info, "ProducerID"), model = Json.V(info, "ModelID"), mt = Json.V(info, "ModelTypeID"), eng = Json.V(info, "EngineID");
            JObject known = S.Find("Vins", "Vin", Json.V(items, "f_38"));
            bool vin = known != null && mt == "";
            if (vin)
            {
                JObject t = S.Find("ModelTypes", "ModelTypeId", Json.V(known, "ModelTypeId"));
                mt = Json.V(t, "ModelTypeId");
                model = Json.V(t, "ModelId");
                prod = Json.V(S.Find("Models", "ModelId", model), "ProducerId");
                year = year == "" ? Json.V(known, "Year") : year;
                eng = eng == "" ? Json.V(known, "EngineId") : eng;
            }
            if (prod != "" && S.Find("Producers", "ProducerId", prod) == null) return Error(400, "Марка не найдена");
            JObject m = S.Find("Models", "ModelId", model);
            if (m == null || Json.V(m, "ProducerId") != prod || (year != "" && !InYears(m, year))) { m = null; model = mt = eng = ""; }
            if (mt != "" && Json.V(S.Find("ModelTypes", "ModelTypeId", mt), "ModelId") != model) mt = eng = "";
            var models = S.All("Models").Where(x => Json.V(x, "ProducerId") == prod && (year == "" || InYears(x, year))).ToList();
            var engines = S.All("Engines").Where(e => mt != "" && Json.V(e, "ModelTypeId") == mt).ToList();
            var fields = new JArray(S.All("CarFields").Select(f => { var c = (JObject)f.DeepClone(); c["CarFieldValue"] = Json.V(items, Json.V(f, "ControlID")); return c; }));
            int from = (int)S.All("Models").Where(x => prod == "" || Json.V(x, "ProducerId") == prod).Where(x => model == "" || x == m).Select(x => Json.D(x, "YearFrom")).DefaultIfEmpty(DateTime.Now.Year).Min();
            var res = new JObject
            {
                ["LockedYears"] = new JArray(Enumerable.Range(from, DateTime.Now.Year - from + 1).Reverse().Select(y => y.ToString())
                    .Where(y => (!vin || y == year) && S.All("Models").Any(x => (prod == "" || Json.V(x, "ProducerId") == prod) && (model == "" || x == m) && InYears(x, y)))),
                ["LockedProducers"] = new JArray(S.All("Producers").Where(p => (!vin || Json.V(p, "ProducerId") == prod) && S.All("Models").Any(x => Json.V(x, "ProducerId") == Json.V(p, "ProducerId") && (year == "" || InYears(x, year))))
                    .Select(p => Json.Pick(p, "ProducerId", "Name"))),
                ["LockedModels"] = new JArray(models.Where(x => !vin || x == m).Select(ModelView)),
                ["LockedModelTypes"] = new JArray(S.All("ModelTypes").Where(t => model != "" && Json.V(t, "ModelId") == model && (!vin || Json.V(t, "ModelTypeId") == mt))
                    .Select(t => Json.Pick(t, "ModelTypeId", "Name", "HorsePower", "Litres", "EngineModel", "EngineType", "DriveType", "TransType"))),
                ["LockedEngines"] = new JArray(engines.Where(e => !vin || Json.V(e, "EngineId") == eng).Select(e => new JObject { ["EngineId"] = e["EngineId"], ["Id"] = e["EngineId"], ["Name"] = e["Name"] })),
                ["CarFields"] = fields, ["Cars"] = new JArray(), ["IsSuccess"] = false
            };
            bool complete = year != "" && m != null && mt != "" && (engines.Count == 0 || engines.Any(e => Json.V(e, "EngineId") == eng))
                && fields.All(f => Json.D(f, "RequiredLevel") != 1 || Json.V(f, "CarFieldValue") != "");
            if (complete)
            {
                JObject car = NewCar(q.U, new JObject { ["Year"] = year, ["Vin"] = items["f_38"], ["ModelTypeId"] = mt, ["EngineId"] = eng, ["HP"] = items["f_37"], ["Mileage"] = items["f_40"] }, m);
                res["CarId"] = car["CarId"];
                res["IsSuccess"] = true;
                res["Cars"] = new JArray(S.Mine("Cars", q.U).Select(CarView));
            }
            return res;
        }
    }
}
