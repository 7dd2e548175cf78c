// Stand-in of the shop's database and SMS gateway: the in-memory store of the server stand-in, seeded from data.json
// at start and changed by the app's calls until the server stops; the SMS "sent" to a phone is a line on the console.
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace Brinovo.Server
{
    public class Store
    {
        public readonly JObject D;
        readonly Dictionary<string, JObject> tokens = new Dictionary<string, JObject>();
        int seq = 10000;

        public Store(string file)
        {
            using var rd = new Newtonsoft.Json.JsonTextReader(new StreamReader(file)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None };
            D = JObject.Load(rd);
        }

        public string Next() => (++seq).ToString();

        public JArray A(string key) => D[key] as JArray ?? (JArray)(D[key] = new JArray());

        public IEnumerable<JObject> All(string key) => A(key).OfType<JObject>();

        public JObject Find(string key, string field, string value) =>
            value == "" ? null : All(key).FirstOrDefault(o => string.Equals(Json.V(o, field), value, StringComparison.OrdinalIgnoreCase));

        public IEnumerable<JObject> Mine(string key, JObject user) => All(key).Where(o => Json.V(o, "UserId") == Json.V(user, "UserId"));

        public JObject UserOfToken(string token) =>
            token != "" && tokens.TryGetValue(token, out JObject u) && !Json.B(u, "Blocked") ? u : null;

        public string NewToken(JObject user)
        {
            string t = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            tokens[t] = user;
            return t;
        }

        public void DropTokens(JObject user)
        {
            foreach (var t in tokens.Where(p => p.Value == user).Select(p => p.Key).ToList()) tokens.Remove(t);
        }

        public JObject UserByPhone(string digits) => Find("Users", "PhoneMobile", digits);

        // A phone as the app sends it ("+7XXXXXXXXXX", "+7(999)123-45-67", 10 digits...) as 11+ digits, or "" when malformed.
        public static string Phone(string raw)
        {
            string d = new string((raw ?? "").Where(char.IsDigit).ToArray());
            if (d.Length == 10) d = "7" + d;
            if (d.Length == 11 && d[0] == '8') d = "7" + d.Substring(1);
            return d.Length >= 11 && d.Length <= 15 ? d : "";
        }
    }

    // The SMS gateway: each message is printed on the server's console; tests read the last code with Sms.Last(phone).
    public static class Sms
    {
        static readonly Dictionary<string, string> codes = new Dictionary<string, string>();

        public static void Send(string phone, string text) => Console.WriteLine($"SMS to +{phone}: {text}");

        public static string NewCode(string phone)
        {
            string code = RandomNumberGenerator.GetInt32(1000, 10000).ToString();
            lock (codes) codes[phone] = code;
            Send(phone, "code " + code);
            return code;
        }

        public static string Last(string phone)
        {
            lock (codes) return codes.TryGetValue(Store.Phone(phone), out string c) ? c : null;
        }

        public static bool Use(string phone, string code)
        {
            lock (codes)
            {
                if (code == "" || !codes.TryGetValue(phone, out string c) || c != code) return false;
                codes.Remove(phone);
                return true;
            }
        }
    }
}
