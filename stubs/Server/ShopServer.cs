// Stand-in of the shop's server: the API under /Mobile/v232/, its sign-in/SMS service (/connect/*), the static
// version file (/mobile/*), the OEM catalogues (/api/*, Laximo's SOAP endpoint) and the geocoder (/geocode), all served
// by this one program on 127.0.0.1. A small working replacement: every answer is
// computed from the in-memory store (seeded from data.json) and from what the app sent. Sign-in and SMS are a plain
// stand-in: the SMS code is printed on the console (see Sms) and is exchanged for a bearer token at /connect/token.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brinovo.Server
{
    public class Req
    {
        public HttpContext C;
        public JObject B;
        public JObject U;
        public Store S;

        public string this[string key] => Json.V(B, key);
        public string R(string key) => (C.GetRouteValue(key)?.ToString() ?? "").Replace("%2F", "/");
        public string Q(string key) => C.Request.Query[key].ToString();
        public string Base => C.Request.Scheme + "://" + C.Request.Host;
    }

    public static partial class ShopServer
    {
        static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        static readonly Regex Anonymous = new Regex(@"^/Mobile/v232/(Login/Phone|Registration(/.*)?|Office(/.*)?|Laximo\.json|map\.axd/.*|Telemetry/.*)$", RegexOptions.IgnoreCase);
        static readonly Regex ElCats = new Regex(@"^/api/(GroupsTree|Units|Unit|PartDescription)/", RegexOptions.IgnoreCase);
        // The store of the server that serves the request: each server started in a process has its own.
        static readonly AsyncLocal<Store> current = new AsyncLocal<Store>();
        static Store S => current.Value;

        // seed: what a test changes in the data before the app's first call.
        public static WebApplication Build(string[] args, Action<JObject> seed = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
            var app = builder.Build();
            var store = new Store(Path.Combine(AppContext.BaseDirectory, "data.json"));
            seed?.Invoke(store.D);
            app.Use(async (c, next) =>
            {
                current.Value = store;
                c.Request.Path = NormalisePath(c.Request.Path.Value ?? "/");
                await Gate.WaitAsync();
                try
                {
                    string path = c.Request.Path.Value;
                    JObject user = S.UserOfToken(Bearer(c));
                    if (user == null && (path.StartsWith("/Mobile/v232/", StringComparison.OrdinalIgnoreCase) ? !Anonymous.IsMatch(path) : ElCats.IsMatch(path)))
                    {
                        await Error(401, "Требуется авторизация").ExecuteAsync(c);
                        return;
                    }
                    c.Items["user"] = user;
                    await next();
                }
                finally { Gate.Release(); }
            });
            app.UseRouting();
            MapAuth(app);
            var api = app.MapGroup("/Mobile/v232");
            MapStart(api);
            MapGarage(api);
            MapPrices(api);
            MapBasket(api);
            MapOrders(api);
            MapCatalogs(api);
            MapVin(api);
            MapOem(app);
            MapGeocoder(app);
            return app;
        }

        public static WebApplication Start(string url, Action<JObject> seed = null)
        {
            var app = Build(new[] { "--urls", url }, seed);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        // Double slashes, double URL-encoding (Utils.EncodeUrl) and a trailing slash are all accepted.
        static string NormalisePath(string path)
        {
            var parts = Regex.Replace(path, "/{2,}", "/").TrimEnd('/').Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i];
                for (int n = 0; n < 3 && p.Contains('%'); n++) p = Uri.UnescapeDataString(p);
                parts[i] = p.Replace("/", "%2F");
            }
            string res = string.Join("/", parts);
            return res == "" ? "/" : res;
        }

        static string Bearer(HttpContext c)
        {
            string h = c.Request.Headers.Authorization.ToString();
            return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : "";
        }

        static void On(IEndpointRouteBuilder r, string methods, string pattern, Func<Req, object> handler)
        {
            r.MapMethods(pattern, methods.Split(','), async (HttpContext c) =>
            {
                string body = await new StreamReader(c.Request.Body).ReadToEndAsync();
                var q = new Req { C = c, B = Json.Obj(body), U = c.Items["user"] as JObject, S = S };
                object res = handler(q);
                if (res is IResult ir) return ir;
                if (res is JContainer t)
                {
                    res = t = (JContainer)t.DeepClone();
                    foreach (var v in t.Descendants().OfType<JValue>().Where(v => v.Value is string s && s.StartsWith("img/")).ToList())
                        v.Value = q.Base + "/" + v.Value;
                }
                return Ok(res ?? new JObject());
            });
        }

        public static IResult Ok(object o, int status = 200) =>
            Results.Text(o is string s ? s : JsonConvert.SerializeObject(o), "application/json", new UTF8Encoding(false), status);

        public static IResult Error(int status, string message) => Ok(new JObject { ["message"] = message }, status);
    }

    public static class Json
    {
        public static JObject Obj(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.TrimStart()[0] != '{') return new JObject();
            try
            {
                using var rd = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
                return JObject.Load(rd);
            }
            catch (JsonException) { return new JObject(); }
        }

        // A field of a request body or of a record, its key case-insensitive; "" when absent or null.
        public static string V(JToken o, string key)
        {
            var t = (o as JObject)?.GetValue(key, StringComparison.OrdinalIgnoreCase);
            if (t == null || t.Type == JTokenType.Null) return "";
            if (t is JValue jv) return jv.Value is bool b ? (b ? "true" : "false") : Convert.ToString(jv.Value, System.Globalization.CultureInfo.InvariantCulture);
            return t.ToString(Formatting.None);
        }

        public static double D(JToken o, string key) =>
            double.TryParse(V(o, key).Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0;

        public static bool B(JToken o, string key) => V(o, key).ToLowerInvariant() == "true";

        public static string Rub(double sum) => Math.Round(sum).ToString("0") + " руб.";

        public static string Iso(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ss");

        public static DateTime Date(JToken o, string key) =>
            DateTime.TryParse(V(o, key), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d) ? d : DateTime.MinValue;

        public static JObject Pick(JToken o, params string[] keys)
        {
            if (o == null) return null;
            var r = new JObject();
            foreach (string k in keys) if (o[k] != null) r[k] = o[k].DeepClone();
            return r;
        }
    }
}
