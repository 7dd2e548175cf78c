using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using static Common.Utils;
using System.Threading;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms.Xaml;
using System.Dynamic;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using static Common.PlatformApp;
using Brinovo;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace Common
{
#if BRINOVO_SECOND_COPIES // вторые копии PlatformApp, TouchHandler, ITouchService, ILocationEventArgs, IKeyboardService - не собираются
    public class PlatformApp
    {
        static Platform dservice;
        public static Platform GetService() {
            if(dservice == null) {
                dservice = DependencyService.Get<Platform>();
            }
            return dservice;
        }
        public static void ActivityController(String type, String url) { GetService().ActivityController(type, url); }
        public static int BiometryType() { return GetService().BiometryType(); }
        public static bool IsDarkMode() { return GetService().IsDarkMode(); }
        public static void QuitApp() { GetService().QuitApp(); }
        public static bool InternetCheck() { return GetService().InternetCheck(); }
        public static void InternetClearCookies() { GetService().InternetClearCookies(); }
        public static byte[] ScreenShot() { return GetService().ScreenShot(); }
        public static void StatusBarStyle(bool lite) { GetService().StatusBarStyle(lite); }
        public static bool FileExists(string fold, string fl) { return GetService().FileExists(fold, fl); }
        public static void FileRename(string fold, string fl, string tofl) { GetService().FileRename(fold, fl, tofl); }
        public static Byte[] FileLoadByte(string fold, string fl) { return GetService().FileLoadByte(fold, fl); }
        public static string FileLoad(string fold, string fl) { return GetService().FileLoad(fold, fl); }
        public static void FileSave(string fl, string st) { GetService().AddToDump(fl, st, true); }
        public static void FileRemove(string fold, string fl) { GetService().FileRemove(fold, fl); }
        public static void ClipboardSet(string st) { GetService().ClipboardSet(st); }
        public static void OpenUrl(string st) { GetService().OpenUrl(st);  }
        public static bool Print(WebView ww) { return GetService().Print(ww); }
        public static bool CheckAnimation() { return GetService().CheckSystemSettings("ANIMATION"); }
        public static void HideKeyboard() { GetService().HideKeyboard(); }
        public static Size StringSize(string text, string fontname,double fontsize, double maxwidth) { return GetService().StringSize(text, fontname, fontsize, maxwidth); }
        public static string GetVersion() { return GetService().GetVersion(); }
        public static void OutputDebugString(String st) { GetService().OutputDebugString(st); }
        public static void PayServiceCheck(Action<Int32> act) { GetService().PayServiceCheck(act); }
        public static void PayServiceRequest(Dictionary<String, Object> param, Action<String> act) { GetService().PayServiceRequest(param, act); }
        public static void CamPermission(Action<bool> result) { GetService().CamPermission(result); }
        public static void MapPermission(Action<bool> result) { GetService().MapPermission(result); }
        public static void SavePermission(Action<bool> result) { GetService().SavePermission(result); }
        public static void SetBadge(int BadgeCount) { GetService().SetBadge(BadgeCount); }
        public static int EntryHeight() { return GetService().EntryHeight(); }
        public static int ScreenStatusHeight() { return GetService().ScreenStatusHeight(); }
        public static string PushReady() { return GetService().PushReady(); }
        public static void LocationObtain() { GetService().locationObtain(); }
        public static byte[] IconToByte(int flag, Dictionary<string,object> dic) { return GetService().IconToByte(flag, dic); }
        public static void AddToDump(string fl, string cnt, bool rewrite) { GetService().AddToDump(fl,cnt,rewrite); }
        public static string GetMem() { return GetService().GetMem(); }
        public static string SystemFolder(string fl) { return GetService().SystemFolder(fl); }
        public static void SpeechTry(Action<bool> oncheck) { GetService().SpeechTry(oncheck); }
        public static void SpeachStart(Action<String,bool> OnRec) { GetService().SpeachStart(OnRec); }
        public static void SpeechStop() { GetService().SpeechStop(); }
        public static void SpeechCancel() { GetService().SpeechCancel(); }
        public static Size ImageSizeFromData(byte[] dat) { return GetService().ImageSizeFromData(dat); }
        public static string DecodeMessage(string key, string msg) { return GetService().DecodeMessage(key, msg); }
        public static string EncodeMessage(string key, string msg) { return GetService().EncodeMessage(key, msg); }
        public static HttpClientHandler GetInsecureHandler() { return GetService().GetInsecureHandler() as HttpClientHandler; }


    }




    public class TouchHandler
    {
        public event EventHandler TouchDown;
        public event EventHandler TouchUp;
        public event EventHandler Tapped;
        public event EventHandler DoubleTapped;

        public void FireTouchDown(object sender, EventArgs e)
        {
            if (TouchDown != null)
            {
                TouchDown(sender, e);
            }
        }

        public void FireTouchUp(object sender, EventArgs e)
        {
            if (TouchUp != null)
            {
                TouchUp(sender, e);
            }
        }

        public void FireTapped(object sender, EventArgs e)
        {
            if (Tapped != null)
            {
                Tapped(sender, e);
            }
        }

        public void FireDoubleTapped(object sender, EventArgs e)
        {
            if (DoubleTapped != null)
            {
                DoubleTapped(sender, e);
            }
        }
    }

    public interface ITouchService
    {
        TouchHandler Subscribe(VisualElement element);
    }

    public interface ILocationEventArgs
    {
        double lat { get; set; }
        double lng { get; set; }
    }

    public interface IKeyboardService
    {
        event EventHandler KeyboardIsShown;
        event EventHandler KeyboardIsHidden;
        int KeyboardHeight();
    }
#endif

    public static class Utils
    {
        static List<CancellationTokenSource> HttpQueries;
        static bool gCancel;
        public static int gTimeout;
        public static int LastHttpStatus;
        public static string LastHttpRequest;

        public static String IsNull(Object vr, String vrif) { if (vr == null) return vrif; return vr.ToString(); }

        public static bool TestEmail(string st)
        {
            if (st == null || st=="")  return false;
            String[] sl = st.Split('@');
            if (sl.Count() != 2) return false;
            if (!sl[1].Contains(".")) return false;
            return true;
        }

        public static bool TestPhone(string st,int len)
        {
            if (st == null || st.Length!=len) return false;
            return true;
        }

        public static bool IsRussian(string st)
        {
            if (st == null) return false;
            string alph = "АБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдежзийклмнопрстуфхцчшщъыьэюя";
            foreach (char gs in st)
                foreach (char gs2 in alph)
                    if(gs==gs2)
                        return true;
            return false;
        }

        public static Image AddImage(AbsoluteLayout par, String classid, String source, int op, System.EventHandler ea = null)
        {
            Image im = new Image();
            im.ClassId = classid;
            im.Source = source;
            im.Opacity = op;

            if (ea != null)
            {
                TapGestureRecognizer el = new TapGestureRecognizer();
                el.Tapped += ea;
                im.GestureRecognizers.Add(el);
            }
            par.Children.Add(im);
            return im;
        }

        public static LPLabel AddLabel(AbsoluteLayout par, string classid, String color, Double fs, FontAttributes fa = FontAttributes.None)
        {
            LPLabel lb = new LPLabel();
            lb.ClassId = classid;
            lb.TextColor = Color.FromHex(color);
            lb.FontSize = fs;
            lb.FontAttributes = fa;
            par.Children.Add(lb);
            return lb;
        }

        public static View FindByClassName(this View vs, string classid)
        {
            if (vs == null) return null;

            foreach (View el in ((AbsoluteLayout)vs).Children)
                if (el.ClassId == classid)
                    return el;
            return null;
        }

        public static T FindByClassName<T>(View vs, string classid) where T : View
        {
            return (T)FindByClassName(vs, classid);
        }

        public static void PushTest(String API_KEY, String MESSAGE)
        {
            Dictionary<string, Object> data = new Dictionary<string, Object>();
            data["message"] = MESSAGE;
            data["to"] = "/topics/global";

            Uri FireBasePushNotificationsURL = new Uri("https://gcm-http.googleapis.com/gcm/send");
            try
            {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "key=" + API_KEY);
                    Task.WaitAll(client.PostAsync(FireBasePushNotificationsURL, new StringContent(JsonFromObject(data, false), Encoding.UTF8, "application/json")).ContinueWith(
                   (response) =>
                    {
                        return;
                   }
                   ));
                }
            }
            catch { }
            return;
        }

        public static String EncodeUrl(string st)
        {
            st = WebUtility.UrlEncode(Uri.EscapeUriString(st));
            return st;
        }

        public static bool IsUrl(string st)
        {
            if (st != "" && st != null && st.Length > 5)
            {
                if (st.Substring(0, 4).ToLower() == "http" ||
                    st.Substring(0, 3).ToLower() == "www") return true;
            }
            return false;
        }

        public static bool IsBarcode(string st)
        {
            if (st != "" && st != null && st.Length >= 10 && st.Length <= 20)
            {
                String signes = "0123456789";
                foreach (char gs in st)
                {
                    bool ls = false;
                    foreach (char gs2 in signes)
                        if (gs == gs2) ls = true;
                    if (!ls) return false;
                }
                return true;
            }
            return false;
        }

        public static bool IsJustSignes(string st, string sgn)
        {
            for (int i = 1; i <= st.Length; i++)
            {
                String gs = st.Substring(i - 1, 1);
                bool ls = false;
                foreach (char gs2 in sgn)
                    if (gs2 == gs[0])
                        ls = true;
                if(!ls) return false;
                    

            }
            return true;
        }
        public static bool CharIsNumber(char c)
        {
            return c >= '0' && c <= '9';
        }

        // цвет "RRGGBB" (или "AARRGGBB") темнее на percent процентов
        public static string ColorDarker(string color, int percent)
        {
            string hex = color.TrimStart('#');
            string res = hex.Length == 8 ? hex.Substring(0, 2) : "";
            for (int i = hex.Length - 6; i < hex.Length; i += 2)
                res += (Convert.ToInt32(hex.Substring(i, 2), 16) * (100 - percent) / 100).ToString("X2");
            return res;
        }

        public static string JustSignes(string st,string sgn = "0123456789.,")
        {
            String result = "";
            for (int i = 1; i <= st.Length; i++)
            {
                String gs = st.Substring(i - 1, 1);
                foreach (char gs2 in sgn.Distinct())
                    if (gs2 == gs[0])
                        result += gs;

            }
            return result;
        }

        public static String JsonFromObject(Object obj, bool array = false)
        {
            if (array) return JArray.FromObject(obj).ToString();
            return JToken.FromObject(obj).ToString();
        }

        public static List<Dictionary<string, Object>> DatasetFromKeyString(string cont)
        {
            List<Dictionary<string, Object>> result = new List<Dictionary<string, Object>>();
            try
            {
                JArray arr = JArray.Parse(cont);
                for (int i = 1; i <= arr.Count; i++)
                {
                    JArray row = (JArray)arr[i - 1];
                    if (row.Count > 1)
                    {
                        Dictionary<string, Object> dic = new Dictionary<string, Object>();
                        dic["id"] = row[0];
                        dic["name"] = row[1];
                        result.Add(dic);
                    }
                }
            }
            catch { }
            return result;
        }

        public static List<String> ListFromString(string cont)
        {
            List<String> result = new List<String>();
            try
            {
                JArray arr = JArray.Parse(cont);
                for (int i = 1; i <= arr.Count; i++)
                    result.Add(arr[i - 1].ToString());
            }
            catch { }
            return result;
        }

        static void ConvertDates(Dictionary<string, Object> dic, String[] fields, string frm)
        {
            for (int i = 1; i <= fields.Count(); i++)
            {
                String key = fields[i - 1];
                if (dic.ContainsKey(key) && dic[key] != null)
                {
                    String val = dic[key].ToString();
                    if (val != null && val.Length > 7 && val.Substring(0, 7) == "\"\\/Date")
                    {
                        val = val.Replace("\"\\/Date(", "").Replace(")\\/\"", "");
                        String[] parts = val.Split('-');
                        if (parts.Count() <= 1)
                            parts = val.Split('+');
                        long.TryParse(parts[0], out long ms);
                        DateTime dt = new DateTime(1970, 1, 1);
                        dt = dt.AddMilliseconds(ms);
                        dt = dt.ToLocalTime();
                        val = dt.ToString(frm);
                    }
                    dic[key] = val;
                }
                else
                    dic[key] = "";
            }
        }

        public static Dictionary<string, Object> DictFromString(string cont, string datestr = "", string frm = "")
        {
            if (cont == "" || !JsonDicIs(cont)) return new Dictionary<string, Object>();
            JObject obj = null;
            try
            {
                obj = JObject.Parse(cont);
            }
            catch { }
            if (obj == null) return new Dictionary<string, Object>();
            Dictionary<string, Object> dic = new Dictionary<string, Object>(obj.ToObject<IDictionary<string, Object>>(), StringComparer.CurrentCultureIgnoreCase);
            try
            {
                ConvertDates(dic, datestr.Split(','), frm);
            }
            catch { }
            return dic;
        }

        public static List<Dictionary<string, Object>> DatasetFromString(string cont, string datestr = "", string frm = "")
        {
            List<Dictionary<string, Object>> result = new List<Dictionary<string, Object>>();
            if (cont == "" || !JsonIs(cont)) return result;
            String[] fields = datestr.Split(',');
            try
            {
                JArray arr = JArray.Parse(cont);
                for (int i = 1; i <= arr.Count; i++)
                {
                    Dictionary<string, Object> dic = new Dictionary<string, Object>(((JObject)arr[i - 1]).ToObject<IDictionary<string, Object>>(), StringComparer.CurrentCultureIgnoreCase);
                    ConvertDates(dic, fields, frm);
                    result.Add(dic);
                }
            }
            catch { }
            return result;
        }

        public static bool JsonDicIs(string st)
        {
            if (st != null && st.Length > 0 && st.Substring(0, 1) == "{") return true;
            return false;
        }

        public static bool JsonArrayIs(string st)
        {
            if (st != null && st.Length > 0 && st.Substring(0, 1) == "[") return true;
            return false;
        }

        public static bool JsonIs(string st)
        {
            if (st != null && st.Length > 0)
            {
                if (st.Substring(0, 1) == "[" || st.Substring(0, 1) == "{") return true;
            }
            return false;
        }

        static HttpClient PrepareHttpClient(string url, string cook)
        {
            HttpClient client;
            IDictionary<string, Object> props = Application.Current.Properties;
            if (cook == "USE" && props.ContainsKey("cook") && props["cook"] != null)
            {
                CookieContainer cookies = new CookieContainer();
                HttpClientHandler handler = new HttpClientHandler();
                handler.CookieContainer = cookies;
                cookies.SetCookies(new Uri(url), props["cook"].ToString());
                client = new HttpClient(handler);
            }
            else
                client = new HttpClient();

            if (cook == "NOCASH")
                client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue() { NoCache = true };
            client.BaseAddress = new Uri(url);
            if (cook != "USE" && cook != "NOCASH" && cook != "" && cook != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", cook);
            client.DefaultRequestHeaders.Add("ClientVersion", PlatformApp.GetVersion() + " " + Device.RuntimePlatform.ToString());
            client.Timeout = TimeSpan.FromSeconds(15);
            if (gTimeout > 0)
            {
                client.Timeout = TimeSpan.FromSeconds(gTimeout);
                gTimeout = 0;
            }
            return client;
        }

        public static void PostUrlContent(string url, Action<String> ok, Action<String> err, string cont, string cook = "")
        {
            PostUrlContent2(url, ok, err, cont, cook, "POST");
        }

        public static void DeleteUrlContent(string url, Action<String> ok, Action<String> err, string cont, string cook)
        {
            PostUrlContent2(url, ok, err, cont, cook, "DELETE");
        }

        public static void PutUrlContent(string url, Action<String> ok, Action<String> err, string cont, string cook)
        {
            PostUrlContent2(url, ok, err, cont, cook, "PUT");
        }

        public static void GetUrlContent(string url, Action<String> ok, Action<String> err, string cook = "")
        {
            PostUrlContent2(url, ok, err, null, cook, "GET");
        }

        public static String RusForms(int c, string s1, string s2, string s3, bool showcount)
        {
            String result = s3;
            if (c % 10 == 1 && (c % 100 < 11 || c % 100 > 20))
                result = s1;
            if (c % 10 >= 2 && c % 10 <= 4 && (c % 100 < 11 || c % 100 > 20))
                result = s2;
            if (showcount)
                result = c.ToString() + " " + result;
            return result;
        }

        public static String HttpException(HttpRequestException ex, string content, string url, string method, string cont, DateTime start)
        {
            String errst = "";
            bool report = true;
            if (content != null)
            {
                try
                {
                    if (content.Substring(0, 2) == "<?" || content.Substring(0, 2) == "<!")
                        errst = "Некорректный ответ сервера (" + LastHttpStatus.ToString() + "). Повторите операцию через пару минут.";
                    else
                    {
                        Dictionary<string, Object> dic = DictFromString(content, "", "");
                        errst = Tools.DicValueString(dic, "message");
                        App.ErrorCode = Tools.ToInt(Tools.DicValueString(dic, "ErrorCode"));
                        if (errst != "")
                            report = false;
                    }
                }
                catch (Exception e)
                {
                    errst = e.Message;
                }
            }
            else
            {
                String inner = "";
                if (ex.InnerException != null)
                {
                    if (ex.InnerException is WebException)
                        inner = " " + ((WebException)ex.InnerException).Status.ToString();
                    else
                        inner = " " + ex.InnerException.ToString();
                }
                errst = ex.Message + inner;
            }
            if (cont == null) cont = "";
            if (cont.Length > 200) cont = cont.Substring(0, 200);
            if (url != null && !url.ToLower().Contains("telemetry") && report)
            {
                Tools.ToEventBrinovo(new Dictionary<string, Object>() {
                    { "type", "HttpError" },
                    { "url", url },
                    { "respstatus", LastHttpStatus.ToString() },
                    { "method", method },
                    { "content", cont },
                    { "resp", content },
                    { "message", errst } });
            }
            Tools.ToLog(start, DateTime.Now, url + " content=" + cont, "Post error: " + content + " Errst=" + errst);
            return errst;
        }

        public static async void PostUrlContent2(string url, Action<String> ok, Action<String> err, string cont, string cook, string method)
        {
            LastHttpRequest = url;
            DateTime start = DateTime.Now;
            String content = null;
            CancellationTokenSource cts = new CancellationTokenSource();
            gCancel = false;
            if (HttpQueries == null) HttpQueries = new List<CancellationTokenSource>();
            HttpQueries.Add(cts);
            try
            {
                HttpClient client = PrepareHttpClient(url, cook);
                HttpRequestMessage request = new HttpRequestMessage();
                request.Method = HttpMethod.Post;
                if (method == "DELETE") request.Method = HttpMethod.Delete;
                if (method == "PUT") request.Method = HttpMethod.Put;
                if (method == "GET")
                    request.Method = HttpMethod.Get;
                else
                    request.Content = new StringContent(cont, Encoding.UTF8, "application/json");
                request.RequestUri = new Uri(url);
                HttpResponseMessage response = await client.SendAsync(request, cts.Token);
                LastHttpStatus = (int)response.StatusCode;
                content = await response.Content.ReadAsStringAsync();
                response.EnsureSuccessStatusCode();
                Tools.ToLog(start, DateTime.Now, url + " content=" + cont, "Post ok: " + content);
                ok(content);
            }
            catch (Exception e)
            {
                if (e is HttpRequestException)
                {
                    err(HttpException((HttpRequestException)e, content, url, method, cont, start));
                    return;
                }
                if (e is TaskCanceledException)
                {
                    if (gCancel)
                        err?.Invoke("Операция прервана пользователем");
                    else
                        err?.Invoke("Операция прервана из-за таймаута. Возможно плохое соединение с интернетом.");
                    return;
                }
                err("Произошла ошибка при отправке запроса");
            }
        }

        public static async void GetBinaryUrlContent(string url, Action<byte[]> ok, Action<String> err, string cook = "")
        {
            LastHttpRequest = url;
            DateTime start = DateTime.Now;
            byte[] data = null;
            CancellationTokenSource cts = new CancellationTokenSource();
            gCancel = false;
            if (HttpQueries == null) HttpQueries = new List<CancellationTokenSource>();
            HttpQueries.Add(cts);
            try
            {
                HttpClient client = PrepareHttpClient(url, cook);
                HttpRequestMessage request = new HttpRequestMessage();
                request.Method = HttpMethod.Get;
                request.RequestUri = new Uri(url);
                HttpResponseMessage response = await client.SendAsync(request, cts.Token);
                LastHttpStatus = (int)response.StatusCode;
                data = await response.Content.ReadAsByteArrayAsync();
                response.EnsureSuccessStatusCode();
                ok(data);
            }
            catch (Exception e)
            {
                if (e is HttpRequestException)
                {
                    err(HttpException((HttpRequestException)e, null, url, "GET", "", start));
                    return;
                }
                if (e is TaskCanceledException)
                {
                    if (gCancel)
                        err?.Invoke("Операция прервана пользователем");
                    else
                        err?.Invoke("Операция прервана из-за таймаута. Возможно плохое соединение с интернетом.");
                    return;
                }
                err("Произошла ошибка при отправке запроса");
            }
        }

        public static void DropHttpRequest()
        {
            try
            {
                if (HttpQueries == null)
                {
                    Page page = Tools.CurrentPage();
                    if (page != null)
                        Tools.Waiting((ContentPage)page, false);
                    return;
                }
                gCancel = true;
                foreach (CancellationTokenSource cts in HttpQueries)
                    cts.Cancel();
                HttpQueries.Clear();
            }
            catch { }
        }

        public static List<Dictionary<string, Object>> YandexListToDataSet(string cont)
        {
            return new List<Dictionary<string, Object>>();
        }

        public static String ClassId(Object sender)
        {
            String result = "";
            if (sender is View)
                result = ((View)sender).ClassId;
            return result;
        }

        public static Xamarin.Forms.Point  CoordToScreen(VisualElement view)
        {
            double x = view.X;
            double y = view.Y;
            if (view.Parent.GetType() == typeof(App))
                return new Xamarin.Forms.Point(x, y);

            VisualElement parent = (VisualElement)view.Parent;
                      
            while(parent != null)
            {
                x += parent.X;
                y += parent.Y;
                if (parent.Parent.GetType() == typeof(App))
                    parent = null;
                else
                {
                    if (parent.Parent is ViewCell)
                    {
                        ViewCell cell = (ViewCell)parent.Parent;
                        parent = (VisualElement)((Cell)parent.Parent).Parent;
                        if (parent is RTableView)
                        {
                            RTableView tbl = (RTableView)parent;
                            for(int i = 1; i <= tbl.Root[0].Count; i++)
                                if (tbl.Root[0][i - 1].Id == cell.Id)
                                {
                                    Rectangle re = tbl.RectForCell(0, i - 1);
                                    x += re.X;
                                    y += re.Y;
                                    break;
                                }
                        }
                    }
                    else 
                            parent = (VisualElement)parent.Parent;
                }
            }
            return new Xamarin.Forms.Point(x, y);
        }

        // из MAUI-версии: проверка даты, размещение элемента
        public static bool IsValidDate(string st) { return DateTime.TryParseExact(st, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _); }
        public static void SetLayoutBounds(BindableObject view, Rectangle bounds) { AbsoluteLayout.SetLayoutBounds(view, bounds); }

    }

    // MAUI-версия читает словари как Utils.X: расширения Utils, вызывают Tools
    public static class UtilsReaders
    {
        extension(Utils)
        {
            public static Object DicValue(Dictionary<string, Object> dic, string key) { return Tools.DicValue(dic, key); }
            public static string DicValueString(Dictionary<string, Object> dic, string key) { return Tools.DicValueString(dic, key); }
            public static string DicValueString(Dictionary<string, Object> dic, string key, string suffix) { return Tools.DicValueString(dic, key, suffix); }
            public static int DicValueInt(Dictionary<string, Object> dic, string key) { return Tools.DicValueInt(dic, key); }
            public static double DicValueDouble(Dictionary<string, Object> dic, string key) { return Tools.DicValueDouble(dic, key); }
            public static bool DicValueBoolean(Dictionary<string, Object> dic, string key) { return Tools.DicValueBoolean(dic, key); }
            public static DateTime DicValueDate(Dictionary<string, Object> dic, string key) { return Tools.DicValueDate(dic, key); }
            public static DateTime DicValueDateTime(Dictionary<string, Object> dic, string key) { return Tools.DicValueDateTime(dic, key); }
            public static double ToDouble(string st) { return Tools.ToDouble(st); }
            public static int ToInt(string st) { return Tools.ToInt(st); }
            public static DateTime ToDateTime(string st) { return Tools.ToDateTime(st); }
        }
    }
}
