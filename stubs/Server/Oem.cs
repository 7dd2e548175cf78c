// Stand-in of the two OEM (original parts) catalogues the app calls directly, over the units of a few vehicles of the
// data file ("Oem"; a vehicle is a VIN of "Vins"): the ElCats JSON API (/api/GroupsTree|Units|Unit|PartDescription,
// with the user's bearer token as the app sends it; /api/Image open) and the Laximo SOAP service (QueryDataLogin at
// /ec.Kito.WebCatalog/services/Catalog.CatalogHttpSoap11Endpoint, signed with the Laximo login and the MD5 of request
// and password that Laximo.json hands the app; any other signature is refused), with the scheme images it links.
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Brinovo.Server
{
    public static partial class ShopServer
    {
        static void MapOem(WebApplication app)
        {
            On(app, "GET", "/api/GroupsTree/{producer}/{vin}", q => WithVehicle(q, (cat, m, mt) =>
            {
                var groups = S.D["Oem"]["Groups"].OfType<JObject>().Where(g => OemUnits(m).Any(u => OemUnder(Json.V(u, "GroupId"), Json.V(g, "Id")))).ToList();
                return new JArray(groups.Select(g => new JObject
                {
                    ["nodeid"] = g["Id"], ["parentnodeid"] = Json.V(g, "Parent") == "" ? "0" : Json.V(g, "Parent"), ["text"] = g["Name"], ["srcId"] = cat["Code"]
                }));
            }));
            On(app, "GET", "/api/Units/{producer}/{vin}/{node}", q => WithVehicle(q, (cat, m, mt) =>
                new JArray(OemUnits(m).Where(u => OemUnder(Json.V(u, "GroupId"), q.R("node"))).Select(ElCatsUnit))));
            On(app, "GET", "/api/Unit/{producer}/{vin}/{code}", q => WithVehicle(q, (cat, m, mt) =>
                new JArray(OemUnits(m).Where(u => Json.V(u, "Code") == q.R("code")).Select(ElCatsUnit))));
            On(app, "GET", "/api/PartDescription/{producer}/{vin}/{unit}", q => WithVehicle(q, (cat, m, mt) =>
            {
                JObject u = OemUnits(m).FirstOrDefault(x => Json.V(x, "UnitId") == q.R("unit"));
                if (u == null) return Error(404, "Узел не найден для этого автомобиля");
                var details = u["Details"].OfType<JObject>().ToList();
                return new JObject
                {
                    ["image"] = new JObject { ["ImageId"] = u["UnitId"] },
                    // flag 1: a part (listed in parts), 3: a callout to the unit whose code is the number
                    ["rects"] = new JArray(details.Select(d => new JObject
                    {
                        ["pnc"] = d["Pnc"], ["flag"] = Json.V(d, "Oem") == "" ? 3 : 1, ["x1"] = d["Rect"][0], ["y1"] = d["Rect"][1], ["x2"] = d["Rect"][2], ["y2"] = d["Rect"][3]
                    })),
                    ["parts"] = new JArray(details.Where(d => Json.V(d, "Oem") != "").Select(d => new JObject
                    {
                        ["pnc"] = d["Pnc"], ["pcode"] = d["Oem"], ["pid"] = OemProduct(Json.V(d, "Oem")), ["qty"] = d["Qty"], ["descript"] = d["Name"]
                    }))
                };
            }));
            app.MapGet("/api/Image/{producer}/{image}/{size}", (string image, string size) => Scheme(image, size == "full" ? 800 : 200));
            app.MapGet("/laximo/image/{unit}/{size}.png", (string unit, string size) => Scheme(unit, int.TryParse(size, out int w) ? w : 800));
            app.MapPost("/ec.Kito.WebCatalog/services/Catalog.CatalogHttpSoap11Endpoint", async (HttpContext c) =>
            {
                XElement env;
                try { env = XElement.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()); }
                catch (System.Xml.XmlException) { return Fault("E_INVALIDREQUEST: запрос не разобран"); }
                string Field(string n) => env.Descendants().FirstOrDefault(e => e.Name.LocalName == n)?.Value ?? "";
                string request = Field("request");
                string hmac = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(request + Json.V(S.D["Laximo"], "pass")))).ToLowerInvariant();
                if (Field("login") != Json.V(S.D["Laximo"], "login") || Field("hmac") != hmac) return Fault("E_ACCESSDENIED: неверный логин или подпись запроса");
                int colon = request.IndexOf(':');
                string method = colon < 0 ? request : request.Substring(0, colon);
                var args = (colon < 0 ? "" : request.Substring(colon + 1)).Split('|').Select(x => x.Split('=', 2)).Where(x => x.Length == 2)
                    .GroupBy(x => x[0], StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First()[1], StringComparer.OrdinalIgnoreCase);
                XElement res = Laximo(method, k => args.TryGetValue(k, out string v) ? v : "", c.Request.Scheme + "://" + c.Request.Host);
                if (res == null) return Fault("E_UNKNOWNCOMMAND: " + method);
                XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", ns = "http://WebCatalog.Kito.ec";
                var xml = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", soap), new XElement(soap + "Body",
                    new XElement(ns + "QueryDataLoginResponse", new XAttribute(XNamespace.Xmlns + "ns", ns), new XElement(ns + "return", new XElement("response", res).ToString(SaveOptions.DisableFormatting)))));
                return Results.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + xml.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8", new UTF8Encoding(false));
            });
        }

        static IResult Fault(string text)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            var xml = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", soap),
                new XElement(soap + "Body", new XElement(soap + "Fault", new XElement("faultcode", "soapenv:Server"), new XElement("faultstring", text))));
            return Results.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + xml.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8", new UTF8Encoding(false), 500);
        }

        // The vehicle of a VIN: its OEM catalogue (by the make), model and model type; null when the catalogues don't know it.
        static (JObject cat, JObject model, JObject type) OemVehicle(string producer, string vin)
        {
            JObject mt = S.Find("ModelTypes", "ModelTypeId", Json.V(S.Find("Vins", "Vin", vin.Trim()), "ModelTypeId")), m = S.Find("Models", "ModelId", Json.V(mt, "ModelId"));
            JObject cat = S.D["Oem"]["Catalogs"].OfType<JObject>().FirstOrDefault(c => m != null && Json.V(c, "ProducerId") == Json.V(m, "ProducerId"));
            return cat == null || (producer != null && producer != Json.V(m, "ProducerId")) ? default : (cat, m, mt);
        }

        static object WithVehicle(Req q, Func<JObject, JObject, JObject, object> f)
        {
            var (cat, m, mt) = OemVehicle(q.R("producer"), q.R("vin"));
            return cat == null ? Error(404, "Автомобиль с VIN " + q.R("vin") + " не найден в оригинальном каталоге") : f(cat, m, mt);
        }

        static JObject OemGroup(string id) => S.D["Oem"]["Groups"].OfType<JObject>().FirstOrDefault(g => Json.V(g, "Id") == id);

        static bool OemUnder(string group, string top)
        {
            for (JObject g = OemGroup(group); g != null; g = OemGroup(Json.V(g, "Parent")))
                if (Json.V(g, "Id") == top) return true;
            return false;
        }

        static IEnumerable<JObject> OemUnits(JObject model) => S.D["Oem"]["Units"].OfType<JObject>().Where(u => u["Models"].Any(x => x.ToString() == Json.V(model, "ModelId")));

        static string OemProduct(string oem) => Json.V(S.All("Products").FirstOrDefault(p => PartNo(Json.V(p, "PartNumber")) == PartNo(oem)), "ProductId");

        static JObject ElCatsUnit(JObject u) => new JObject { ["unitid"] = u["UnitId"], ["code"] = u["Code"], ["description"] = u["Name"], ["imageId"] = u["UnitId"], ["note"] = u["Note"] };

        // The scheme of a unit (800 x 600 at full size) with the frame of each numbered place.
        static IResult Scheme(string unit, int width)
        {
            JObject u = S.D["Oem"]["Units"].OfType<JObject>().FirstOrDefault(x => Json.V(x, "UnitId") == unit);
            if (u == null || width < 20 || width > 1600) return Results.NotFound();
            double k = width / 800.0;
            return Results.File(Png.Scheme(width, (int)(600 * k), u["Details"].Select(d => d["Rect"].Select(v => (int)((int)v * k)).ToArray()).ToList()), "image/png");
        }

        static XElement Row(string name, params object[] content) => new XElement(name, content.Where(x => x != null));

        static XAttribute[] Attrs(params (string k, object v)[] a) => a.Select(x => new XAttribute(x.k, x.v?.ToString() ?? "")).ToArray();

        // ssd: the choices of the vehicle wizard (or of a found vehicle), M model, Y year, T modification: "M100_Y2014_T1000".
        static Dictionary<char, string> LxChoice(string ssd) => ssd.Split('_', StringSplitOptions.RemoveEmptyEntries).Where(t => t.Length > 1 && "MYT".Contains(t[0]))
            .GroupBy(t => t[0]).ToDictionary(g => g.Key, g => g.First().Substring(1));

        static string LxSsd(Dictionary<char, string> c) => string.Join("_", "MYT".Where(c.ContainsKey).Select(k => k + c[k]));

        static XElement LxVehicle(JObject cat, JObject m, JObject mt, string year) => Row("row",
            Attrs(("catalog", cat["Code"]), ("vehicleid", mt["ModelTypeId"]), ("brand", cat["Name"]), ("name", $"{cat["Name"]} {m["Name"]} {mt["Name"]}"),
                ("ssd", LxSsd(new Dictionary<char, string> { ['M'] = Json.V(m, "ModelId"), ['Y'] = year, ['T'] = Json.V(mt, "ModelTypeId") }))),
            new[] { ("date", "Год выпуска", year != "" ? year : Json.V(ModelView(m), "Produced")), ("engine", "Двигатель", $"{mt["EngineModel"]} {mt["Litres"]} л"),
                ("power", "Мощность", $"{mt["HorsePower"]} л.с."), ("transmission", "КПП", Json.V(mt, "TransType")), ("drive", "Привод", Json.V(mt, "DriveType")) }
                .Select(a => Row("attribute", Attrs(("key", a.Item1), ("name", a.Item2), ("value", a.Item3)))));

        // The steps of the vehicle wizard for the choices made: model, year, modification, each with its options.
        static List<XElement> LxSteps(JObject cat, string ssd)
        {
            var c = LxChoice(ssd);
            var models = S.All("Models").Where(m => Json.V(m, "ProducerId") == Json.V(cat, "ProducerId")).ToList();
            var mine = models.Where(m => !c.ContainsKey('M') || Json.V(m, "ModelId") == c['M']).ToList();
            var steps = new (char k, string name, IEnumerable<(string v, string text)> opts)[]
            {
                ('M', "Модель", models.Where(m => !c.ContainsKey('Y') || InYears(m, c['Y'])).Select(m => (Json.V(m, "ModelId"), Json.V(m, "Name")))),
                ('Y', "Год выпуска", mine.SelectMany(m => Enumerable.Range((int)Json.D(m, "YearFrom"), (Json.V(m, "YearTo") == "" ? DateTime.Now.Year : (int)Json.D(m, "YearTo")) - (int)Json.D(m, "YearFrom") + 1))
                    .Distinct().OrderByDescending(y => y).Select(y => (y.ToString(), y.ToString()))),
                ('T', "Модификация", c.ContainsKey('M') ? S.All("ModelTypes").Where(t => Json.V(t, "ModelId") == c['M']).Select(t => (Json.V(t, "ModelTypeId"), Json.V(t, "Name"))) : new (string, string)[0])
            };
            return steps.Select(s =>
            {
                var opts = s.opts.ToList();
                var rest = c.Where(x => x.Key != s.k).ToDictionary(x => x.Key, x => x.Value);
                return Row("row", Attrs(("name", s.name), ("value", c.ContainsKey(s.k) ? opts.FirstOrDefault(o => o.v == c[s.k]).text : ""), ("ssd", c.ContainsKey(s.k) ? ssd : ""),
                        ("key", LxSsd(rest)), ("determined", c.ContainsKey(s.k) ? "true" : "false"), ("allowlistvehicles", c.ContainsKey('M') ? "true" : "false")),
                    c.ContainsKey(s.k) || opts.Count == 0 ? null : Row("options", opts.Select(o => Row("row", Attrs(("key", LxSsd(new Dictionary<char, string>(rest) { [s.k] = o.v })), ("value", o.text))))));
            }).ToList();
        }

        // One Laximo command (the request's "Method:Key=value|Key=value"): the element the app looks for under the answer's root.
        static XElement Laximo(string method, Func<string, string> a, string host)
        {
            JObject cat = S.D["Oem"]["Catalogs"].OfType<JObject>().FirstOrDefault(c => string.Equals(Json.V(c, "Code"), a("Catalog"), StringComparison.OrdinalIgnoreCase));
            JObject mt = S.Find("ModelTypes", "ModelTypeId", a("VehicleId")), m = S.Find("Models", "ModelId", Json.V(mt, "ModelId"));
            if (cat == null || m == null || Json.V(m, "ProducerId") != Json.V(cat, "ProducerId")) m = null;
            var units = m == null ? new List<JObject>() : OemUnits(m).ToList();
            var groups = S.D["Oem"]["Groups"].OfType<JObject>().Where(g => units.Any(u => OemUnder(Json.V(u, "GroupId"), Json.V(g, "Id")))).ToList();
            Func<JObject, XElement> unit = u =>
            {
                string image = host + "/laximo/image/" + Json.V(u, "UnitId") + "/%size%.png";
                return Row("row", Attrs(("unitid", u["UnitId"]), ("code", u["Code"]), ("name", u["Name"]), ("note", u["Note"]), ("imageurl", image), ("largeimageurl", image), ("ssd", a("ssd"))));
            };
            switch (method)
            {
                case "FindVehicle":
                case "FindVehicleByVIN":
                    string vin = a(method == "FindVehicle" ? "IdentString" : "VIN");
                    var (vc, vm, vt) = OemVehicle(null, vin);
                    return Row(method, vc == null ? null : LxVehicle(vc, vm, vt, Json.V(S.Find("Vins", "Vin", vin.Trim()), "Year")));
                case "ListCatalogs":
                    return Row(method, S.D["Oem"]["Catalogs"].Select(c => Row("row", Attrs(("code", c["Code"]), ("name", c["Name"]), ("brand", c["Name"])))));
                case "GetWizard2":
                    return cat == null ? null : Row(method, LxSteps(cat, ""));
                case "GetWizardNextStep2":
                    if (cat == null) return null;
                    var steps = LxSteps(cat, a("ssd"));
                    var current = steps.FirstOrDefault(s => (string)s.Attribute("determined") == "false");
                    if (current != null) current.Name = "currentStep";
                    return Row(method, Row("previousStep", steps.Where(s => (string)s.Attribute("determined") == "true")), current);
                case "FindVehicleByWizard2":
                    if (cat == null) return null;
                    var ch = LxChoice(a("ssd"));
                    return Row(method, S.All("Models").Where(x => Json.V(x, "ProducerId") == Json.V(cat, "ProducerId") && (!ch.ContainsKey('M') || Json.V(x, "ModelId") == ch['M']) && (!ch.ContainsKey('Y') || InYears(x, ch['Y'])))
                        .SelectMany(x => S.All("ModelTypes").Where(t => Json.V(t, "ModelId") == Json.V(x, "ModelId") && (!ch.ContainsKey('T') || Json.V(t, "ModelTypeId") == ch['T'])).Select(t => LxVehicle(cat, x, t, ch.GetValueOrDefault('Y', "")))));
                case "ListCategories":
                    return Row(method, groups.Select(g => Row("row", Attrs(("categoryid", g["Id"]), ("parentcategoryid", Json.V(g, "Parent") == "" ? "0" : Json.V(g, "Parent")), ("name", g["Name"]),
                        ("childrens", groups.Any(x => Json.V(x, "Parent") == Json.V(g, "Id")) ? "true" : "false")))));
                case "ListQuickGroup":
                    Func<string, IEnumerable<XElement>> tree = null;
                    tree = parent => groups.Where(g => Json.V(g, "Parent") == parent).Select(g => Row("row", Attrs(("quickgroupid", g["Id"]), ("name", g["Name"]),
                        ("link", groups.Any(x => Json.V(x, "Parent") == Json.V(g, "Id")) ? "false" : "true")), tree(Json.V(g, "Id"))));
                    return Row("ListQuickGroups", tree(""));
                case "ListQuickDetail":
                    return Row(method, units.Where(u => OemUnder(Json.V(u, "GroupId"), a("QuickGroupId"))).GroupBy(u => Json.V(u, "GroupId")).Select(g => Row("Category",
                        Attrs(("categoryid", g.Key), ("name", OemGroup(g.Key)["Name"])), g.Select(u => Row("Unit", unit(u).Attributes(), u["Details"].Where(d => Json.V(d, "Oem") != "").Select(d =>
                            Row("Detail", Attrs(("codeonimage", d["Pnc"]), ("name", d["Name"]), ("oem", d["Oem"]), ("ssd", a("ssd"))),
                                Row("attribute", Attrs(("key", "amount"), ("name", "Количество"), ("value", d["Qty"]))))))))));
                case "ListUnits":
                    return Row(method, units.Where(u => OemUnder(Json.V(u, "GroupId"), a("CategoryId"))).Select(unit));
                case "ListDetailByUnit":
                case "ListImageMapByUnit":
                    JObject un = S.D["Oem"]["Units"].OfType<JObject>().FirstOrDefault(x => Json.V(x, "UnitId") == a("UnitId") && cat != null && x["Models"].Any(id => Json.V(S.Find("Models", "ModelId", id.ToString()), "ProducerId") == Json.V(cat, "ProducerId")));
                    var details = un?["Details"].OfType<JObject>() ?? new JObject[0];
                    if (method == "ListImageMapByUnit")
                        return Row(method, details.Select(d => Row("row", Attrs(("code", d["Pnc"]), ("x1", d["Rect"][0]), ("y1", d["Rect"][1]), ("x2", d["Rect"][2]), ("y2", d["Rect"][3]), ("type", 0)))));
                    return Row("ListDetailsByUnit", details.Select(d => Row("row", Attrs(("codeonimage", d["Pnc"]), ("name", d["Name"]), ("oem", Json.V(d, "Oem"))),
                        Json.V(d, "Oem") == "" ? null : Row("attribute", Attrs(("key", "amount"), ("name", "Количество"), ("value", d["Qty"]))))));
                case "GetOEMPartApplicability":
                    string oem = PartNo(a("OEM"));
                    var all = S.D["Oem"]["Units"].OfType<JObject>().Where(u => u["Details"].Any(d => PartNo(Json.V(d, "Oem")) == oem)).ToList();
                    JObject ft = S.Find("ModelTypes", "ModelTypeId", LxChoice(a("ssd")).GetValueOrDefault('T', ""));
                    string applic = all.Count == 0 || ft == null ? null : all.Any(u => u["Models"].Any(x => x.ToString() == Json.V(ft, "ModelId"))) ? "FULLY" : "NONAPPLICABLE";
                    return Row(method, applic == null ? null : new XAttribute("applicability", applic));
                default:
                    return null;
            }
        }
    }
}
