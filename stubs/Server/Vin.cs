// Stand-in of the shop's server, VIN requests: the user asks the shop's managers to pick parts for a car. The part
// names offered, their variants, the draft lines, the requests and the user's replies. A request starts unanswered
// ("new"); a manager's answer is a state the store holds for each line: "question" (the manager asks the user
// something), "answered" (a product is picked) or "notfound". The seed holds answered lines; nothing answers by itself.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Brinovo.Server
{
    public static partial class ShopServer
    {
        static readonly Dictionary<string, (string status, string color)> VinStates = new Dictionary<string, (string, string)>
        {
            ["new"] = ("В работе", "2196F3"), ["question"] = ("Требуется ваш ответ", "FF9800"), ["answered"] = ("Подобрано", "4CAF50"), ["notfound"] = ("Не найдено", "F44336")
        };

        static void MapVin(IEndpointRouteBuilder api)
        {
            On(api, "GET", "Vin/Create/Auto/{type}", q => new JObject
            {
                ["Items"] = new JArray(S.All("VinParts").Where(p => p["CarTypes"].Any(t => t.ToString() == q.R("type"))).Select(p => Json.Pick(p, "Text", "Value", "GroupName")))
            });
            On(api, "POST", "Vin/Create/Variants", q =>
            {
                string req = q["RequestValue"].Trim();
                if (req == "") return Error(400, "Необходимо указать название запчасти");
                JObject part = S.Find("VinParts", "Value", req) ?? S.Find("VinParts", "Text", req);
                if (part?["Variants"] is not JObject v)
                    return new JObject { ["Items"] = new JArray(), ["DefaultValue"] = new JObject { ["Value"] = part?["Value"] ?? req } };
                return new JObject
                {
                    ["ListType"] = v["ListType"],
                    ["Items"] = new JArray(v["Groups"].SelectMany((g, gi) => g["Options"].Select((o, oi) => new JObject
                    {
                        ["GroupID"] = gi.ToString(), ["GroupName"] = g["GroupName"], ["Text"] = o, ["Value"] = $"{part["Value"]}:{gi}:{oi}"
                    })))
                };
            });
            // Draft lines from the values picked: a known part, a variant "part:group:option" (one line per option of a
            // multiple choice, one line for all groups of a single choice) or the user's own text.
            On(api, "POST", "Vin/Create", q =>
            {
                var picked = VinValues(q.B).Select(v =>
                {
                    var m = Regex.Match(v, @"^(.+):(\d+):(\d+)$");
                    JObject part = S.Find("VinParts", "Value", m.Success ? m.Groups[1].Value : v);
                    JToken opt = m.Success ? part?["Variants"]?["Groups"]?.ElementAtOrDefault(int.Parse(m.Groups[2].Value))?["Options"]?.ElementAtOrDefault(int.Parse(m.Groups[3].Value)) : null;
                    return (v, part, g: m.Success ? int.Parse(m.Groups[2].Value) : -1, opt);
                }).ToList();
                if (picked.Count == 0) return Error(400, "Запрос не должен быть пустым");
                if (picked.Any(x => x.g >= 0 && x.opt == null)) return Error(400, "Такого варианта нет, обновите список");
                var lines = new List<string>();
                foreach (var x in picked)
                {
                    if (x.part == null) lines.Add(x.v);
                    else if (x.g < 0) lines.Add(Json.V(x.part, "Text"));
                    else if (Json.V(x.part["Variants"], "ListType") == "2") lines.Add(Json.V(x.part, "Text") + " " + x.opt);
                    else if (picked.First(y => y.part == x.part) == x)
                        lines.Add(Json.V(x.part, "Text") + " " + string.Join(" ", picked.Where(y => y.part == x.part && y.g >= 0).OrderBy(y => y.g).Select(y => y.opt.ToString())));
                }
                return new JObject { ["Items"] = new JArray(lines.Select(l => new JObject { ["Key"] = l, ["Value"] = l })) };
            });
            On(api, "POST", "Vin", q =>
            {
                JObject car = MyCar(q, q["CarId"]);
                if (car == null) return Error(400, "Сначала необходимо добавить автомобиль в гараж");
                var parts = VinValues(q.B);
                if (parts.Count == 0) return Error(400, "Вы не добавили ни одного вопроса в запрос!");
                var query = new JObject
                {
                    ["QueryId"] = S.Next(), ["UserId"] = q.U["UserId"], ["CarId"] = car["CarId"], ["QueryDate"] = Json.Iso(DateTime.Now),
                    ["Rows"] = new JArray(parts.Select(p => new JObject { ["QueryRowId"] = S.Next(), ["Question"] = p, ["State"] = "new" }))
                };
                S.A("VinQueries").Add(query);
                return new JObject { ["QueryId"] = query["QueryId"] };
            });
            // Complete: every request of the car with its lines; Active: the manager's questions that wait for the user.
            On(api, "GET", "Vin/{car}", q => WithCar(q, q.R("car"), car =>
            {
                var list = S.Mine("VinQueries", q.U).Where(x => Json.V(x, "CarId") == Json.V(car, "CarId")).OrderByDescending(x => Json.V(x, "QueryDate")).ToList();
                return new JObject
                {
                    ["Active"] = new JArray(list.SelectMany(x => x["Rows"].OfType<JObject>().Where(r => Json.V(r, "State") == "question").Select(r =>
                    {
                        var a = VinRow(r);
                        a["Question"] = a["Answer"];
                        a["QueryId"] = x["QueryId"];
                        a["QueryDate"] = x["QueryDate"];
                        a["QueryUri"] = "";
                        a["StatusName"] = VinStatus(x).status;
                        a["IsCancelable"] = VinCancelable(x);
                        return a;
                    }))),
                    ["Complete"] = new JArray(list.Select(x => new JObject
                    {
                        ["QueryId"] = x["QueryId"], ["QueryDate"] = x["QueryDate"], ["StatusName"] = VinStatus(x).status, ["Color"] = VinStatus(x).color,
                        ["IsCancelable"] = VinCancelable(x), ["Items"] = new JArray(x["Rows"].OfType<JObject>().Select(r =>
                        {
                            var a = VinRow(r);
                            a["QueryId"] = x["QueryId"];
                            return a;
                        }))
                    }))
                };
            }));
            On(api, "DELETE", "Vin", q =>
            {
                JObject x = S.Mine("VinQueries", q.U).FirstOrDefault(v => Json.V(v, "QueryId") == q["QueryId"]);
                if (x == null) return Error(404, "Запрос не найден");
                if (!VinCancelable(x)) return Error(400, "Менеджер уже работает с запросом, отменить его нельзя");
                x.Remove();
                return null;
            });
            On(api, "POST", "Vin/Query", q =>
            {
                JObject x = S.Mine("VinQueries", q.U).FirstOrDefault(v => Json.V(v, "QueryId") == q["QueryId"]);
                JObject r = x?["Rows"].OfType<JObject>().FirstOrDefault(v => Json.V(v, "QueryRowId") == q["QueryRowId"]);
                if (r == null) return Error(404, "Запрос не найден");
                if (Json.V(r, "State") != "question") return Error(400, "Менеджер не ждёт ответа по этой позиции");
                if (q["Message"].Trim() == "") return Error(400, "Напишите ваш комментарий");
                r["Reply"] = q["Message"].Trim();
                r["State"] = "new";
                return null;
            });
        }

        static List<string> VinValues(JObject b) =>
            (b.GetValue("Parts", StringComparison.OrdinalIgnoreCase) as JArray ?? new JArray()).Select(x => x.ToString().Trim()).Where(x => x != "").ToList();

        static bool VinCancelable(JObject x) => x["Rows"].All(r => Json.V(r, "State") == "new" && Json.V(r, "Reply") == "");

        static (string status, string color) VinStatus(JObject x)
        {
            var states = x["Rows"].Select(r => Json.V(r, "State")).ToList();
            if (states.Contains("question")) return VinStates["question"];
            if (VinCancelable(x)) return ("Новый", VinStates["new"].color);
            return states.Contains("new") ? VinStates["new"] : ("Выполнен", VinStates["answered"].color);
        }

        static JObject VinRow(JObject r)
        {
            JObject p = S.Find("Products", "ProductId", Json.V(r, "ProductId"));
            string state = Json.V(r, "State");
            return new JObject
            {
                ["QueryRowId"] = r["QueryRowId"], ["Question"] = r["Question"],
                ["Answer"] = state == "new" && Json.V(r, "Reply") != "" ? "Ваш ответ: " + Json.V(r, "Reply") : Json.V(r, "Answer"),
                ["IsSuccess"] = state == "answered", ["IsInteractionNeeded"] = state == "question", ["Color"] = VinStates[state].color,
                ["CatalogName"] = p == null ? "" : Brand(p), ["PartNumber"] = p?["PartNumber"] ?? "", ["ProductId"] = p?["ProductId"] ?? "",
                ["Count"] = p == null ? "" : Json.V(r, "Count"), ["Uri"] = ""
            };
        }
    }
}
