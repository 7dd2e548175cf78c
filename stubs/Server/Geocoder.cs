// Stand-in of the reverse geocoder behind App.MapAddress (the map service that tells the address at a point), over
// the places of the store: GET /geocode?lon=..&lat=.. (open, no token) answers a JSON array, nearest first, of the
// addresses the store knows (offices, pickup points, shops) within 1 km of the point, then the
// nearest city within 100 km: [{country, region, city, pos: "lon lat", street, house, index, adrs}]; [] when none.
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Brinovo.Server
{
    public static partial class ShopServer
    {
        static void MapGeocoder(WebApplication app)
        {
            app.MapGet("/geocode", (HttpContext c) =>
            {
                if (!Coord(c.Request.Query["lon"], out double lon) || !Coord(c.Request.Query["lat"], out double lat)) return Error(400, "Укажите координаты lon и lat");
                JObject city = S.All("Cities").Where(x => Distance(lat, lon, x) <= 100).OrderBy(x => Distance(lat, lon, x)).FirstOrDefault();
                var res = new JArray();
                if (city == null) return Ok(res);
                var seen = new HashSet<string>();
                foreach (JObject p in new[] { "Offices", "Points", "Shops" }.SelectMany(S.All).Where(p => Json.V(p, "Address") != "" && Distance(lat, lon, p) <= 1).OrderBy(p => Distance(lat, lon, p)))
                    if (seen.Add(Json.V(p, "Address"))) res.Add(Address(Json.V(p, "Address"), p, city));
                res.Add(Address("г. " + Json.V(city, "Name"), city, city));
                return Ok(res);
            });
        }

        static bool Coord(string s, out double v) => double.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        // Kilometres between a point and a record with Latitude/Longitude.
        static double Distance(double lat, double lon, JObject o)
        {
            double r = Math.PI / 180, dlat = (Json.D(o, "Latitude") - lat) * r, dlon = (Json.D(o, "Longitude") - lon) * r;
            double a = Math.Pow(Math.Sin(dlat / 2), 2) + Math.Cos(lat * r) * Math.Cos(Json.D(o, "Latitude") * r) * Math.Pow(Math.Sin(dlon / 2), 2);
            return 6371 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        // An address of the store's form "г. Город, улица, д. 10" as the geocoder's item; its city (by name, else the nearest) gives region and country.
        static JObject Address(string text, JObject at, JObject nearest)
        {
            var parts = text.Split(',').Select(x => x.Trim()).ToList();
            string cityName = parts.FirstOrDefault(x => x.StartsWith("г. "))?.Substring(3) ?? Json.V(nearest, "Name");
            JObject city = S.Find("Cities", "Name", cityName) ?? nearest, region = S.Find("Regions", "Id", Json.V(city, "RegionId"));
            return new JObject
            {
                ["country"] = Json.V(S.Find("Countries", "Id", Json.V(region, "CountryId")), "Name"), ["region"] = Json.V(region, "Name"), ["city"] = cityName,
                ["pos"] = Json.D(at, "Longitude").ToString(CultureInfo.InvariantCulture) + " " + Json.D(at, "Latitude").ToString(CultureInfo.InvariantCulture),
                ["street"] = parts.FirstOrDefault(x => !x.StartsWith("г. ") && !x.StartsWith("д. ")) ?? "", ["house"] = parts.FirstOrDefault(x => x.StartsWith("д. "))?.Substring(3) ?? "",
                ["index"] = Json.V(city, "Index"), ["adrs"] = text
            };
        }
    }
}
