/*
 * Implements one page class that acts as eight different screens of an original-parts catalog. The
 * mode chosen in Prepare decides the screen: VIN entry, brand list, wizard parameters, vehicle
 * list, section tree, units, a zoomable part diagram, or a part list. Each step pushes a new
 * ElCats prepared with the next mode and a parameter dictionary built from the current one.
 * Action<string> callbacks carry choices back, from the part list to the diagram and from the
 * diagram to the units list. Data arrives two ways: signed SOAP queries whose XML replies are
 * turned into dictionaries, and JSON REST calls through Utils.GetUrlContent. Prepare must run
 * before the page is shown; OnAppearing then loads the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Common;
using System.IO;
using Newtonsoft.Json;
using Plugin.Media;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security;
using Microsoft.AppCenter.Crashes;
using System.Xml.Linq;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ElCats : ContentPage
    {
        /// <summary>
        /// Screen mode set in Prepare, 0 through 7 as listed below. Resize, OnAppearing,
        /// OnMenuClick, OnRowClick and OnBottomClick all branch on it, so one instance only ever
        /// acts as one screen.
        /// </summary>
        int gflag;
        /// <summary>
        /// Height used by the mode-4 search line, which is its measured height plus one. It is zero
        /// in every other mode and is subtracted when placing tableG.
        /// </summary>
        int gsearchheight;
        /// <summary>
        /// Current search text of the mode-4 search line. It is null until the first search and
        /// empty after cancel. Flag4RowClick reuses it when opening a folder, so the new children
        /// follow the same filter.
        /// </summary>
        string gFilter;
        /// <summary>
        /// This page's own parameters: a copy of the dictionary given to Prepare. Later steps add
        /// keys such as lastssd, sourceid, caption, largeimageurl and activenum to it.
        /// </summary>
        Dictionary<string, object> gDic;
        /// <summary>
        /// Main record list, whose content depends on the mode: the section tree in mode 4, and the
        /// parts of one diagram in modes 6 and 7.
        /// </summary>
        List<Dictionary<string, object>> gList;
        /// <summary>
        /// Clickable rectangles of the mode-6 diagram. Each has pnc, flag and x1/y1/x2/y2 measured
        /// in image pixels.
        /// </summary>
        List<Dictionary<string, object>> pList;
        /// <summary>
        /// False until the first OnAppearing ends. Modes that load only once use it so they do not
        /// reload when a pushed page is popped.
        /// </summary>
        bool gstarting;
        /// <summary>
        /// Image position captured when a pan starts. Each pan update adds its total offset to this
        /// origin, not to the current position, so offsets never accumulate twice.
        /// </summary>
        Point gpoint;
        /// <summary>
        /// Pixel size of the downloaded diagram, which Flag6UpdateMap needs to turn rectangle
        /// coordinates into screen points.
        /// </summary>
        Size gMapSize;
        /// <summary>
        /// Marker key "pnc|flag" of the currently highlighted marker. It is kept so that marker can
        /// be reset before another one is selected.
        /// </summary>
        string gActivePoint;
        /// <summary>
        /// Set when a pan starts and briefly by a marker tap, so that only the first Running event
        /// of a pan tests how far the finger has moved.
        /// </summary>
        bool gwastouchetd;
        /// <summary>
        /// Whether the current pan may move the image. It is cleared for the rest of the gesture
        /// when the first reported movement exceeds 30 points.
        /// </summary>
        bool gcanscroll;
        /// <summary>
        /// Callback from the opener, which receives the choice made on this page. Mode 5 replaces
        /// it in Prepare with its own handler.
        /// </summary>
        Action<string> gAction;
        /// <summary>
        /// Toggled by the right caption button in mode 4. It switches TestIn, SortTree and
        /// Flag4Filter to the quickgroupid and parentquickgroupid fields.
        /// </summary>
        bool gQuickCatalog;
        /// <summary>
        /// Bottom tab bar height. Prepare sets it for the modes that have a tab bar and leaves it
        /// zero otherwise; Flag0Reload and Flag2NextStep subtract it from the layout.
        /// </summary>
        int gTabBarHeight;

        // flag0 = 0 - стартовая страница (VIN)
        // flag1 = 1 - список каталогов (марок)
        // flag2 = 2 - список wizard параметров
        // flag3 = 3 - список автомобилей
        // flag4 = 4 - разделы каталога запчастей
        // flag5 = 5 - список деталей в разделе
        // flag6 = 6 - изображение на карте серии
        // flag7 = 7 - выбор позиции на карте серии

        public ElCats()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            // All bounds are derived from Width and Height, which are not known in the
            // constructor, so every size change lays the page out again.
            SizeChanged += (sender, e) =>
            {
                Resize();
            };
        }

        // создание

        void Resize()
        {
            App.SwipeResize(this);
            App.AlignCaption(back, caption, commit);
            // Mode 6 places the diagram and the gesture pad instead of the table. Every other mode
            // puts tableG below the caption and any search line.
            if (gflag == 6)
            {
                Flag6Resize();
            }
            else
            {
                AbsoluteLayout.SetLayoutBounds(tableG, new Rectangle(0, Tools.TopGrid + gsearchheight, Width, Height - Tools.TopGrid - gsearchheight));
            }
            // The bottom button is rebuilt on each resize to fit the new width. It stays hidden
            // unless a mode makes main2 visible.
            App.ImageButton(main2, "btn", "Найти транспортное средство", Tools.FontMedium,
                new Rectangle(10, 5, Width - 20, 40), OnBottomClick, true);
        }

        /// <summary>
        /// Configures the page before it is pushed: it fixes the mode, copies the parameters, and
        /// sets up the caption, buttons, gestures and tab bar. Data is loaded later, in
        /// OnAppearing. pshot is a screenshot of the previous page, handed to the swipe-back layer.
        /// </summary>
        public void Prepare(int flag, string cap, Dictionary<string, object> dic, Action<string> ac, byte[] pshot)
        {
            // Bottom button, diagram and gesture pad start hidden. Modes 0, 2 and 6 show the parts
            // they use.
            main2.IsVisible = false;
            gimage.IsVisible = false;
            gpad.IsVisible = false;
            gAction = ac;
            gflag = flag;
            if (dic != null)
            {
                // A new dictionary, so keys added later do not change the caller's dictionary.
                // Values such as lists are still the same objects the caller holds.
                gDic = new Dictionary<string, object>(dic);
            }
            else
            {
                gDic = new Dictionary<string, object>();
            }
            tableG.RowDeviderHide = true;
            tableG.HeaderHide = true;
            tableG.FooterHide = true;
            // Reset here because only mode 4 creates a search line below.
            gsearchheight = 0;
            if (flag == 1)
            {
                Tools.ToEvent("OriginSelectBrand");
            }
            if (flag == 4)
            {
                Tools.ToEvent("OriginStartSearch");
            }
            App.SwipePrepare(swipeback, pshot);
            if (flag == 2)
            {
                // Remembers the chosen brand application-wide as soon as its wizard page is
                // prepared.
                App.ElCatsBrand = Tools.DicValueString(gDic, "brand");
            }
            if ((flag == 0) || (flag == 1) || (flag == 2) || (flag == 3) || (flag == 5))
            {
                caption.Text = cap;
                App.UpdateColor(main, "cap_back.png", null);
            }
            if (flag == 4)
            {
                caption.Text = cap;
                // Mode 4 has a right caption button (commit), which OnMenuClick uses to toggle
                // gQuickCatalog.
                App.UpdateColor(main, "cap_back.png", "cap_change.png");
                var dic2 = new Dictionary<string, object>();
                dic2["leftimage"] = Tools.ColorScheme + "text_search.png";
                dic2["searchtextcolor"] = Tools.ColorCaption;
                dic2["placeholder"] = "Например: кондиционер";
                dic2["value"] = App.gSearchString;
                dic2["top"] = Tools.TopGrid;
                dic2["cancelbutton"] = true;
                dic2["cancelcolor"] = Tools.ColorCaption;
                dic2["rightbutton"] = "text_go.png";
                // The search line is placed directly under the caption. Adding 1 leaves one point
                // between it and the table. OnSearchClick applies the text that is entered.
                gsearchheight = App.SearchLine(main, dic2, OnSearchChanged, OnSearchClick) + 1;
                Utils.FindByClassName(main, "right");
            }
            if (flag == 5)
            {
                // Mode 5 ignores the opener's callback. Its handler expects "row|number": for
                // example "2|15" stores activenum "15" and then acts as a tap on the third row of
                // the first section. The index must exist in that section.
                gAction = (st) =>
                {
                    string[] ss = st.Split('|');
                    int idx = Convert.ToInt32(ss[0]);
                    gDic["activenum"] = ss[1];
                    OnRowClick(tableG.Root[0][idx], null);
                };
            }
            if (flag == 6)
            {
                caption.Text = cap;
                gDic["caption"] = cap;
                App.UpdateColor(main, "cap_back.png", "cap_list.png");
                // Modes 6 and 7 show the right caption button; OnMenuClick moves between the
                // diagram and its part list with it.
                Utils.FindByClassName(main, "right").IsVisible = true;
                gimage.IsVisible = true;
                gpad.IsVisible = true;
                // Pan and pinch recognizers go on gpad, which covers both the image and the
                // markers.
                ZoomInit();
            }
            if (flag == 7)
            {
                App.UpdateColor(main, "cap_back.png", "cap_plane.png");
                Utils.FindByClassName(main, "right").IsVisible = true;
                // Mode 7 lists the parts handed over under "data". This is the same list object
                // that the diagram page holds.
                gList = (List<Dictionary<string, object>>)Tools.DicValue(gDic, "data");
            }
            gTabBarHeight = 0;
            if ((flag == 1) || (flag == 2) || (flag == 3) || (flag == 4) || (flag == 5) || (flag == 7))
            {
                // The tab bar is set up again in OnAppearing, together with the table height it
                // leaves.
                App.PrepareTab(this, main, null, back, tableG);
                AbsoluteLayout tb = (AbsoluteLayout)Utils.FindByClassName(main, "tabbar");
                gTabBarHeight = App.BottomTabBar;
            }
        }
        /// <summary>
        /// Selects or deselects the marker whose key is "pnc|flag". Markers are found by ClassId:
        /// the frame is "point" plus key and its label is "labelpoint" plus key. Selecting gives
        /// the frame the active color and black text. Deselecting gives the highlight color when
        /// hilitenum contains the whole key and the base color otherwise, with white text.
        /// </summary>
        void Flag6PointSelect(string key, bool active)
        {
            if (active)
            {
                // Only a selection is recorded. Callers deselect the old key and select a new one
                // right away.
                gActivePoint = key;
            }
            foreach (View gp in gpad.Children)
            {
                string fl = "point" + key;
                if (gp.ClassId == fl)
                {
                    if (active)
                    {
                        ((Frame)gp).BackgroundColor = Color.FromHex("FFAC35");
                    }
                    else
                    {
                        List<string> hilite = (List<string>)Tools.DicValue(gDic, "hilitenum");
                        if ((hilite != null) && (hilite.IndexOf(key) >= 0))
                        {
                            ((Frame)gp).BackgroundColor = Color.FromHex("1ABC9C");
                        }
                        else
                        {
                            ((Frame)gp).BackgroundColor = Color.FromHex("0F498F");
                        }
                    }
                }
                if (gp.ClassId == "label" + fl)
                {
                    if (active)
                    {
                        ((Label)gp).TextColor = Color.Black;
                    }
                    else
                    {
                        ((Label)gp).TextColor = Color.White;
                    }
                }
            }
        }
        /// <summary>
        /// Adds drag and pinch handling to the diagram. Both keep the scaled image covering the
        /// page below the caption and then move the markers to match.
        /// </summary>
        void ZoomInit()
        {
            PanGestureRecognizer pr = new PanGestureRecognizer();
            pr.PanUpdated += (sender, e) =>
            {
                // Start of a drag: the origin is recorded and the first-move test is armed.
                if (e.StatusType == GestureStatus.Started)
                {
                    gpoint = new Point(gimage.X, gimage.Y);
                    gwastouchetd = true;
                    gcanscroll = true;
                    PlatformApp.OutputDebugString("********************");
                }
                if (e.StatusType == GestureStatus.Running)
                {
                    double tx = e.TotalX;
                    double ty = e.TotalY;

                    if (gwastouchetd)
                    {
                        PlatformApp.OutputDebugString("****-" + tx.ToString("F0") + "x" + ty.ToString("F0"));
                        gwastouchetd = false;
                        // A drag whose first update is already more than 30 points away, on either
                        // axis, is ignored until the gesture ends. Shorter starts go on as normal
                        // drags.
                        if ((Math.Abs(tx) > 30) || (Math.Abs(ty) > 30))
                        {
                            gcanscroll = false;
                            return;
                        }
                    }
                    if (!gcanscroll)
                    {
                        return;
                    }

                    // Scale works around the view centre, so the visible left edge is X + (W -
                    // W*S)/2. Example: W 400, S 2, origin X 0 and a drag of +250 give an edge at
                    // -200 + 250 = 50 > 0, so tx becomes 200 and the edge stops at 0.
                    if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X + tx > 0)
                    {
                        tx = -((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X);
                    }
                    // The right edge, left edge plus W*S, must not come inside the page width.
                    if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X + gimage.Width * gimage.Scale + tx < Width)
                    {
                        tx = Width - ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X + gimage.Width * gimage.Scale);
                    }
                    // The top edge is held at the caption bottom, TopGrid, not at 0.
                    if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y + ty > (Tools.TopGrid))
                    {
                        ty = (Tools.TopGrid) - ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y);
                    }
                    // The bottom edge must not rise above the page height.
                    if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y + gimage.Height * gimage.Scale + ty < Height)
                    {
                        ty = Height - ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y + gimage.Height * gimage.Scale);
                    }
                    // Only the position changes; the size stays the same, and the visual zoom is
                    // carried by Scale.
                    AbsoluteLayout.SetLayoutBounds(gimage, new Rectangle(gpoint.X + tx, gpoint.Y + ty, gimage.Width, gimage.Height));
                    // Markers are absolute views on gpad, so they are repositioned after every
                    // move. The active number and highlights are passed again for recoloring.
                    Flag6UpdateMap(false, Tools.DicValueString(gDic, "activenum"), (List<string>)Tools.DicValue(gDic, "hilitenum"));
                }
            };
            PinchGestureRecognizer pn = new PinchGestureRecognizer();
            pn.PinchUpdated += (sender, e) =>
            {
                PlatformApp.OutputDebugString("e=" + e.Scale.ToString());
                // e.Scale is the change since the last update, so it is multiplied in. The product
                // must stay in [1, 5). Example: 4.8 × 1.1 = 5.28 is rejected and 4.8 stays. At
                // scale 1, any pinch-in is rejected.
                if ((gimage.Scale * e.Scale >= 1) && (gimage.Scale * e.Scale < 5))
                {
                    gimage.Scale = gimage.Scale * e.Scale;
                }
                // Runs even when the new scale is rejected, so the position is re-clamped and the
                // markers follow.
                CorrectScale();
            };
            gpad.GestureRecognizers.Add(pr);
            gpad.GestureRecognizers.Add(pn);
        }

        /// <summary>
        /// Applies the same four edge rules as the drag handler, this time to the current X and Y.
        /// Example after zooming out: W equal to the page width 400, S 1 and X -100 put the right
        /// edge at 300 &lt; 400, so X returns to 0.
        /// </summary>
        void CorrectScale()
        {
            double x = gimage.X;
            double y = gimage.Y;

            if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + x > 0)
            {
                x = -((gimage.Width - gimage.Width * gimage.Scale) / 2);
            }
            if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gimage.Width * gimage.Scale + x < Width)
            {
                x = Width - ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gimage.Width * gimage.Scale);
            }
            if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + y > (Tools.TopGrid))
            {
                y = (Tools.TopGrid) - (gimage.Height - gimage.Height * gimage.Scale) / 2;
            }
            if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gimage.Height * gimage.Scale + y < Height)
            {
                y = Height - ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gimage.Height * gimage.Scale);
            }
            AbsoluteLayout.SetLayoutBounds(gimage, new Rectangle(x, y, gimage.Width, gimage.Height));
            // Marker rectangles depend on scale and position, so they are recomputed after the
            // clamp.
            Flag6UpdateMap(false, Tools.DicValueString(gDic, "activenum"), (List<string>)Tools.DicValue(gDic, "hilitenum"));
        }

        void OnSearchChanged(string st)
        {
        }

        /// <summary>
        /// st is the event name reported by the search line. "rightbutton" and "complete" take the
        /// typed text and "cancel" clears it. Any other name keeps the old filter, but mode 4 still
        /// redraws.
        /// </summary>
        void OnSearchClick(string st)
        {
            if ((st == "rightbutton") || (st == "complete"))
            {
                // The text box is found by class names: "edit" inside "searchpan".
                Entry edt = (Entry)Utils.FindByClassName(Utils.FindByClassName(main, "searchpan"), "edit");
                gFilter = edt.Text;
            }
            if (st == "cancel")
            {
                gFilter = "";
            }
            if (gflag == 4)
            {
                Flag4Update(gFilter);
            }
        }

        /// <summary>
        /// Returns the lowercase hex MD5 digest of the request text followed directly by the
        /// password. The 16 bytes give 32 characters. Any failure is rethrown, wrapped around the
        /// original exception.
        /// </summary>
        string calculateHMAC(string request, string pass)
        {
            try
            {
                string queryResult = String.Format("{0}{1}", request, pass);

                MD5 md5 = new MD5CryptoServiceProvider();
                byte[] res = md5.ComputeHash(Encoding.UTF8.GetBytes(queryResult));

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < res.Length; i++)
                {
                    sb.Append(res[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (Exception e)
            {
                throw new Exception("Problem on HMAC calculating", e);
            }
        }

        /// <summary>
        /// Posts a SOAP envelope and reports through ok or err. The method is async void, so
        /// callers cannot await it, and results arrive only through the callbacks.
        /// </summary>
        async void SendSoapContent(string url, string cont, Action<string> ok, Action<string> err)
        {
            // Start time, which goes into the HTTP error log text.
            DateTime dt1 = DateTime.Now;
            var content = new StringContent(cont, Encoding.UTF8, "text/xml");
            string resp = null;
            try
            {
                var client = new HttpClient();
                client.BaseAddress = new Uri(url);

                var httpRequestMessage = new HttpRequestMessage();
                httpRequestMessage.Headers.Add("Accept", "*/*");
                // SOAPAction header set to the service namespace also used in the envelope by
                // SendRequest.
                httpRequestMessage.Headers.Add("SOAPAction", "http://WebCatalog.Kito.ec");
                httpRequestMessage.Method = HttpMethod.Post;
                httpRequestMessage.Content = content;
                httpRequestMessage.RequestUri = new Uri(url);
                var response = await client.SendAsync(httpRequestMessage);
                // The body is read before the status check so that a failing response still has
                // its text for the error log.
                resp = await response.Content.ReadAsStringAsync();
                response.EnsureSuccessStatusCode();//if response is not ok, cauchtd as HttpRequestException
                // ok runs inside the try. An exception thrown while ok parses the reply is
                // therefore caught below and reaches err, as the generic message unless it is an
                // HttpRequestException.
                ok(resp);
            }
            catch (Exception e)
            {
                // Non-success status codes arrive here from EnsureSuccessStatusCode. The error
                // text is built from the request, the response body and the timing.
                if (e is HttpRequestException)
                {
                    string logContent = Utils.HttpException((HttpRequestException)e, resp, url, "POST", cont, dt1);
                    err(logContent);
                }
                else if (e is TaskCanceledException)
                    err?.Invoke("Операция прервана из-за таймаута. Возможно плохое соединение с интернетом.");
                else
                {
                    // Every other exception, including failures inside ok, gets the same generic
                    // message.
                    err("Произошла ошибка при отправке запроса");
                }
            }


        }

        /// <summary>
        /// Wraps a query string such as "ListCatalogs:Locale=ru_RU|ssd=" in a QueryDataLogin
        /// envelope. The envelope carries the login and the digest of body plus password, both
        /// taken from App.ElCatsDic. Queries are "Method:" followed by Key=Value pairs joined with
        /// '|'.
        /// </summary>
        void SendRequest(string body, Action<string> ok, Action<string> err)
        {
            string login = Tools.DicValueString(App.ElCatsDic, "login");
            string pass = Tools.DicValueString(App.ElCatsDic, "pass");
            // The digest covers the raw body, before XML escaping.
            string hmac = calculateHMAC(body, pass);
            // Body and login go into XML text, so they are escaped with SecurityElement.Escape.
            // The digest is hex only and needs no escaping.
            string cont = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC= \"http://schemas.xmlsoap.org/soap/encoding/\"> <SOAP-ENV:Body><ns5692:QueryDataLogin xmlns:ns5692=\"http://WebCatalog.Kito.ec\"><request xsi:type=\"xsd:string\">" + SecurityElement.Escape(body) + "</request><login xsi:type=\"xsd:string\">" + SecurityElement.Escape(login) + "</login><hmac xsi:type=\"xsd:string\">" + hmac + "</hmac></ns5692:QueryDataLogin></SOAP-ENV:Body></SOAP-ENV:Envelope>";
            SendSoapContent(App.gLaximoUrl, cont, ok, err);
        }

        /// <summary>
        /// Returns the first direct child whose local name matches, ignoring the namespace, so
        /// prefixed SOAP elements are found by plain names. It returns null when there is none and
        /// never searches deeper descendants.
        /// </summary>
        XElement XmlGetNode(XElement par, string nm)
        {
            foreach (XElement x in par.Elements())
            {
                if (x.Name.LocalName == nm)
                {
                    return x;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks root → Body → QueryDataLoginResponse → return and gives the text of return, which
        /// is itself an XML document. Returns null when any step is missing. Malformed XML makes
        /// XDocument.Load throw, and the exception reaches err through SendSoapContent.
        /// </summary>
        string SoapResponse(string st)
        {
            XElement xe = XDocument.Load(new MemoryStream(Encoding.UTF8.GetBytes(st))).Root;
            if (xe == null)
            {
                return null;
            }
            XElement xe2 = XmlGetNode(xe, "Body");
            if (xe2 == null)
            {
                return null;
            }
            xe2 = XmlGetNode(xe2, "QueryDataLoginResponse");
            if (xe2 == null)
            {
                return null;
            }
            xe2 = XmlGetNode(xe2, "return");
            if (xe2 == null)
            {
                return null;
            }
            return xe2.Value;
        }


        /// <summary>
        /// Parses the text inside return as a second document and picks the child of its root named
        /// after the query method.
        /// </summary>
        XElement MethodNode(string st, string method)
        {
            string s1 = SoapResponse(st);
            XElement xe2 = XDocument.Load(new MemoryStream(Encoding.UTF8.GetBytes(s1))).Root;
            if (xe2 == null)
            {
                return null;
            }
            return XmlGetNode(xe2, method);
        }

        /// <summary>
        /// Turns an element into a dictionary with "nodename" plus one entry per attribute; an
        /// attribute named nodename would overwrite it. attrname collects the child elements into
        /// "attributes", and subdetail makes that recursive so each child also gets its own list.
        /// options reads the children of a child element named "options".
        /// </summary>
        Dictionary<string, object> ExtractDic(XElement xn, bool attrname, bool options, bool subdetail)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["nodename"] = xn.Name.LocalName;
            foreach (XAttribute xa in xn.Attributes())
            {
                dic[xa.Name.LocalName] = xa.Value;
            }
            if (attrname)
            {
                List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
                // Every child is taken here, so with both attrname and options set, an "options"
                // element also appears in the attributes list.
                foreach (XElement x in xn.Elements())
                {
                    if (subdetail)
                    {
                        Dictionary<string, object> ch = ExtractDic(x, true, false, false);
                        li.Add(ch);
                    }
                    else
                    {
                        Dictionary<string, object> ch = new Dictionary<string, object>();
                        ch["nodename"] = x.Name.LocalName;
                        foreach (XAttribute xa in x.Attributes())
                        {
                            ch[xa.Name.LocalName] = xa.Value;
                        }
                        li.Add(ch);
                    }
                }
                dic["attributes"] = li;
            }
            if (options)
            {
                List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
                XElement xe = XmlGetNode(xn, "options");
                if (xe != null)
                {
                    foreach (XElement x in xe.Elements())
                    {
                        Dictionary<string, object> ch = new Dictionary<string, object>();
                        foreach (XAttribute xa in x.Attributes())
                        {
                            ch[xa.Name.LocalName] = xa.Value;
                        }
                        li.Add(ch);
                    }
                    // The key is set only when an options child exists. Otherwise DicValue returns
                    // null, which Flag2NextStep uses to tell steps with choices from fixed ones.
                    dic["options"] = li;
                }
            }
            return dic;
        }

        /// <summary>
        /// One dictionary per direct child of node, in document order.
        /// </summary>
        List<Dictionary<string, object>> ExtractList(XElement node, bool attrname, bool options)
        {
            List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
            foreach (XElement xn in node.Elements())
            {
                Dictionary<string, object> dic = ExtractDic(xn, attrname, options, false);
                li.Add(dic);
            }
            return li;
        }

        /// <summary>
        /// Flattens nested elements in pre-order. Each record gets parentfield set to the parent's
        /// key and "childrens" true when it has child elements. Only records with a non-empty
        /// keyfield and a quickgroupid other than "" or "0" are kept. Descent still goes through
        /// dropped nodes, and their children get the dropped node's key as parent. Example: an
        /// element without ids holding A(5) holding B(7) gives A with parent "" and B with parent
        /// "5".
        /// </summary>
        void ExtractTreeItem(XElement node, string keyfield, string parentfield, string parent, ref List<Dictionary<string, object>> li)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            foreach (XAttribute xa in node.Attributes())
            {
                dic[xa.Name.LocalName] = xa.Value;
            }
            dic[parentfield] = parent;
            int cnt = node.Elements().Count();
            dic["childrens"] = cnt > 0;
            // The check always uses quickgroupid, whatever keyfield is.
            if ((Tools.DicValueString(dic, keyfield)!="")&&(Tools.DicValueString(dic, "quickgroupid") != "") && (Tools.DicValueString(dic, "quickgroupid") != "0"))
            {
                li.Add(dic);
            }
            foreach (XElement x in node.Elements())
            {
                ExtractTreeItem(x, keyfield, parentfield, Tools.DicValueString(dic, keyfield), ref li);
            }
        }

        /// <summary>
        /// Starts at node with parent "0". SortTree_a and Flag4Folders treat the parents "0" and ""
        /// as the top level.
        /// </summary>
        List<Dictionary<string, object>> ExtractTree(XElement node, string keyfield, string parentfield)
        {
            List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
            ExtractTreeItem(node, keyfield, parentfield, "0", ref li);
            return li;
        }

        /// <summary>
        /// Returns one dictionary per child of the method node. root receives the method node's own
        /// attributes. When the method node is missing, root stays null and the list is empty.
        /// </summary>
        List<Dictionary<string, object>> ParceResult(string st, string method, bool attrname, bool options, out Dictionary<string, object> root)
        {
            List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
            XElement node = MethodNode(st, method);
            root = null;
            if (node == null)
            {
                return li;
            }
            root = ExtractDic(node, false, false, false);
            return ExtractList(node, attrname, options);
        }

        /// <summary>
        /// Shared err callback for the requests. It hides the spinner first, then shows nothing
        /// more when App.CheckAuthorize returns true; otherwise it shows the message through
        /// App.Message.
        /// </summary>
        async void Error(string message)
        {
            Tools.Waiting(this, false);
            if (await App.CheckAuthorize(main, this, null, false))
            {
                return;
            }
            App.MessageDialog(this, "Ошибка", App.Message(message));
        }
        /// <summary>
        /// Swipe-back gesture; when it completes, the page closes through App.CloseWindow.
        /// </summary>
        void OnSwipe(object sender, PanUpdatedEventArgs e)
        {
            App.OnSwipe(this, sender, e, (sender2, e2) =>
            {
                App.CloseWindow(this, "", false);
            });
        }
        public void OnMenuClick(Object sender, EventArgs e)
        {
            if (sender == back)
            {
                // Disabled so repeated taps during the pop do nothing. OnAppearing enables a page
                // again when it comes back into view.
                IsEnabled = false;
                Navigation.PopAsync();
            }

            if ((sender == commit) && (gflag == 4))
            {
                // Switches between the two field sets and redraws the tree.
                gQuickCatalog = !gQuickCatalog;
                Flag4Reload();
            }
            if ((sender == commit) && (gflag == 6))
            {
                // Opens the part list for the whole diagram with no "key", so no row starts
                // selected. A choice comes back through OnFlag6SelectNum.
                ElCats el = new ElCats();
                el.Prepare(7, Tools.DicValueString(gDic, "caption"), new Dictionary<string, object>() {
                    { "data", gList }, { "ProducerID", Tools.DicValueString(gDic, "ProducerID") },
                { "sourceid", Tools.DicValueString(gDic, "sourceid") }
                }, OnFlag6SelectNum, PlatformApp.ScreenShot());
                Navigation.PushAsync(el);
            }
            if ((sender == commit) && (gflag == 7))
            {
                // On the part list, the right button just returns to the diagram.
                Navigation.PopAsync();
            }
        }

        // работа

        protected override void OnAppearing()
        {
            // Runs on first show and every time a pushed page is popped back to this one.
            IsEnabled = true;

            // Modes 0–4 and 6 load only on first appearance, while gstarting is still false.
            if ((gflag == 0) && (!gstarting))
            {
                Flag0Reload();
            }
            if ((gflag == 1) && (!gstarting))
            {
                Flag1Reload();
            }
            if ((gflag == 2) && (!gstarting))
            {
                Flag2Reload();
            }
            if ((gflag == 3) && (!gstarting))
            {
                Flag3Reload();
            }

            // flag4 = 4 - разделы каталога запчастей
            // flag5 = 5 - список деталей в разделе
            if ((gflag == 4) && (!gstarting))
            {
                Flag4Reload();
            }
            // Mode 5 reloads its units each time it is shown again, for example after returning
            // from the diagram.
            if (gflag == 5)
            {
                Flag5Reload(null);
            }
            if ((gflag == 6) && (!gstarting))
            {
                Flag6Reload();
            }
            // Mode 7 rebuilds its list on each appearance, selecting the pnc passed as "key" by a
            // marker tap.
            if (gflag == 7)
            {
                Flag7Update(Tools.DicValueString(gDic, "key"));
            }
            // In tab-bar modes the table ends 65 points plus BottomWindow above the bottom edge to
            // leave room for the bar. This runs after the reload calls, so it also covers the
            // first layout.
            if ((gflag == 1) || (gflag == 2) || (gflag == 3) || (gflag == 4) || (gflag == 5) || (gflag == 7))
            {
                App.PrepareTab(this, main, null, back, tableG);
                AbsoluteLayout.SetLayoutBounds(tableG, new Rectangle(0, Tools.TopGrid + gsearchheight, Width, Height - Tools.TopGrid - gsearchheight - 65 - Tools.BottomWindow));
            }
            // Marks the first appearance as done; later appearances skip the one-time loads.
            gstarting = true;
        }

        // пути каталога в Laximo------------------------------------------------------------------

        void VinFind(string vin, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            // One dictionary per vehicle found, with its child elements collected under
            // "attributes". CheckOEMForVin needs exactly one.
            SendRequest("FindVehicleByVIN:Locale=ru_RU|VIN=" + vin + "|Localized=true", (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "FindVehicleByVIN", true, false, out root);
                ok(li);
            }, err);
        }
        void VehicleFind(string vin, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
        }

        void CatalogList(Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            // One dictionary per catalog, attributes only; Flag1Reload shows its "name".
            SendRequest("ListCatalogs:Locale=ru_RU|ssd=", (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "ListCatalogs", false, false, out root);
                ok(li);
            }, err);
        }
        void Wizard2(string catid, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            // Returns the wizard steps, each with its "options" list.
            SendRequest("GetWizard2:Locale=ru_RU|Catalog=" + catid + "|Localized=true", (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "GetWizard2", false, true, out root);
                ok(li);
            }, err);
        }
        /// <summary>
        /// ssd carries the choices made so far. The result is the entries of previousStep followed
        /// by currentStep itself as the last entry. It is empty when the method node is missing.
        /// </summary>
        void Wizard2Next(string catid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            SendRequest("GetWizardNextStep2:Locale=ru_RU|Catalog=" + catid + "|ssd=" + ssd, (st) =>
            {
                List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
                XElement node = MethodNode(st, "GetWizardNextStep2");
                if (node == null)
                {
                    ok(li);
                    return;
                }
                XElement xe = XmlGetNode(node, "previousStep");
                if (xe != null)
                {
                    li = ExtractList(xe, false, true);
                }
                XElement xe2 = XmlGetNode(node, "currentStep");
                if (xe2 != null)
                {
                    li.Add(ExtractDic(xe2, false, true, false));
                }
                ok(li);
            }, err);
        }
        void Wizard2Find(string catid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            // Vehicles matching the wizard state in ssd, with their attributes, as OnVehicleFind
            // expects.
            SendRequest("FindVehicleByWizard2:Locale=ru_RU|Catalog=" + catid + "|ssd=" + ssd + "|Localized=true", (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "FindVehicleByWizard2", true, false, out root);
                ok(li);
            }, err);
        }

        void ListCategories(string catid, string vehicleid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            // CategoryId=-1 is part of the query for the category list.
            SendRequest("ListCategories:Locale=ru_RU|Catalog=" + catid + "|VehicleId=" + vehicleid + "|CategoryId=-1|ssd=" + ssd, (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "ListCategories", false, false, out root);
                ok(li);
            }, err);
        }
        void QuickListCategories(string catid, string vehicleid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            // The reply's group hierarchy, flattened by ExtractTree into records with quickgroupid
            // and parentquickgroupid.
            SendRequest("ListQuickGroup:Locale=ru_RU|Catalog=" + catid + "|VehicleId=" + vehicleid + "|ssd=" + ssd, (st) =>
            {
                XElement node=MethodNode(st, "ListQuickGroups");
                List<Dictionary<string, object>> lret = ExtractTree(node, "quickgroupid", "parentquickgroupid");
                ok(lret);
            }, err);
        }
        /// <summary>
        /// The reply nests categories, then units, then details. One dictionary is made per
        /// second-level element, and its children go under "detail", each with its own nested
        /// "attributes".
        /// </summary>
        void QuickListUnits(string catid, string vehicleid, string ssd, string quickgroupid, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            SendRequest("ListQuickDetail:Locale=ru_RU|Catalog=" + catid + "|VehicleId=" + vehicleid + "|QuickGroupId=" + quickgroupid + "|ssd=" + ssd + "|Localized=true", (st) =>
            {
                XElement node = MethodNode(st, "ListQuickDetail");
                List<Dictionary<string, object>> lret = new List<Dictionary<string, object>>();
                if (node==null)
                {
                    ok(lret);
                    return;
                }
                foreach (XElement xn1 in node.Elements())
                {
                    foreach (XElement xn in xn1.Elements())
                    {
                        Dictionary<string, object> dic = ExtractDic(xn, false, false, false);
                        var lst = new List<Dictionary<string, object>>();
                        foreach (XElement x in xn.Elements())
                        {
                            Dictionary<string, object> ch = ExtractDic(x, true, false, true);
                            lst.Add(ch);
                        }
                        dic["detail"] = lst;
                        lret.Add(dic);
                    }
                }

                ok(lret);
            }, err);
        }
        void ListUnits(string catid, string vehicleid, string ssd, string categoryid, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            // Units of one category, attributes only.
            SendRequest("ListUnits:Locale=ru_RU|Catalog=" + catid + "|VehicleId=" + vehicleid + "|CategoryId=" + categoryid + "|ssd=" + ssd, (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "ListUnits", false, false, out root);
                ok(li);
            }, err);
        }
        void ListDetailByUnit(string catid, string unitid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            // The query is named ListDetailByUnit, while the reply is read from the node
            // ListDetailsByUnit.
            SendRequest("ListDetailByUnit:Locale=ru_RU|Catalog=" + catid + "|UnitId=" + unitid + "|Localized=true|ssd=" + ssd, (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "ListDetailsByUnit", true, false, out root);
                ok(li);
            }, err);
        }
        void ListImageMapByUnit(string catid, string unitid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            // The only query here that is sent without a Locale entry.
            SendRequest("ListImageMapByUnit:Catalog=" + catid + "|UnitId=" + unitid + "|ssd=" + ssd, (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> li = ParceResult(st, "ListImageMapByUnit", false, false, out root);
                ok(li);
            }, err);
        }

        // каждый flag --------------------------

        void Flag0Reload()
        {
            // Section order matters: the VIN editor must sit in section 1, because
            // EditCellEntry(tableG, 1, "vin") looks for it there.
            tableG.Root.Clear();
            var s1 = new TableSection();
            if (Tools.isAndroid)
            {
                // Android gets a one-point empty cell at the top of each section.
                s1.Add(Tools.EmptyCell(1));
            }
            s1.Add(App.NewCell(3, "title", new Dictionary<string, object>() { { "caption", "Каталог оригинальных запчастей" }, { "image", "mnu_start12.png" } }));
            tableG.Root.Add(s1);
            var s2 = new TableSection();
            if (Tools.isAndroid)
            {
                s2.Add(Tools.EmptyCell(1));
            }
            // The camera image opens OnPhotoClick, and finishing input acts as the find button.
            s2.Add(Tools.EditCell(1, "vin", new Dictionary<string, object>()
            {
                {"value", Tools.DicValueString(gDic, "vin") },
                {"prefix", "VIN номер" },
                {"placeholder", "00000000000000000" },
                {"prefixstyle", "bold" },
                {"rightimage", "text_photo.png" } ,
                {"keyboard", "UPPER" },
                {"splitter", true },
                {"textcolor", Tools.ColorRight },
                {"textstyle", "bigbold" }
            }, OnPhotoClick, null, OnVinComplete));
            s2.Add(App.NewCell(1, "car", new Dictionary<string, object>() { { "caption", "Ваш гараж" }, { "detail", "Указать VIN автомобиля из вашего гаража" }, { "image", "mnu_garage.png" } }, true, true, OnRowClick));
            s2.Add(App.NewCell(1, "catalog", new Dictionary<string, object>() { { "caption", "Каталог марок автомобилей" }, { "detail", "Открыть каталог марок автомобилей" }, { "image", "folder.png" } }, true, true, OnRowClick));
            tableG.Root.Add(s2);
            main2.IsVisible = true;
            // The table stops above the 50-point bottom bar, which also covers BottomWindow and
            // any tab bar.
            AbsoluteLayout.SetLayoutBounds(tableG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - Tools.BottomWindow - gTabBarHeight));
            AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, Height - 50 - Tools.BottomWindow - gTabBarHeight, Width, 50 + Tools.BottomWindow + gTabBarHeight));
        }
        void OnVinComplete(object sender, EventArgs e)
        {
            // Pressing return in the VIN editor starts the search the same way as the bottom
            // button.
            OnBottomClick(null, null);
        }
        public void OnPhotoClick(Object sender, EventArgs e)
        {
            // After camera permission is granted, a modal Photo page returns a VIN string, which
            // is written into the editor if it is still present. If permission is refused, an
            // alert is shown.
            PlatformApp.CamPermission((bool result) =>
            {
                if (result)
                {
                    Tools.ToEvent("ScanVin");
                    App.EntryUnfocus();
                    var p = new Photo();
                    p.Prepare(1, (string vin, byte[] shot) =>
                    {
                        Entry edi = Tools.EditCellEntry(tableG, 1, "vin");
                        if (edi != null)
                        {
                            edi.Text = vin;
                        }
                    });
                    Navigation.PushModalAsync(p);
                }
                else
                {
                    Tools.CurrentPage().DisplayAlert("Камера", "Не удалось получить разрешение на работу с камерой. Проверьте разрешения в программе Настройка!", "OK");
                }
            });
        }

        // flag1 = 1 - список каталогов (марок)
        void Flag1Reload()
        {
            // Each row key is the catalog dictionary as JSON; OnRowClick decodes it to open mode
            // 2. Every row but the last gets a splitter: with 3 catalogs, rows 1 and 2 do.
            Tools.Waiting(this);
            CatalogList((List<Dictionary<string, object>> li) =>
            {
                Tools.Waiting(this, false);
                tableG.Root.Clear();
                var s2 = new TableSection();
                int i = 0;
                foreach (Dictionary<string, object> dc in li)
                {
                    i++;
                    s2.Add(App.NewCell(1, Utils.JsonFromObject(dc, false), new Dictionary<string, object>() { { "caption", Tools.DicValueString(dc, "name") }, { "splitter", i < li.Count } }, true, true, OnRowClick));
                }
                tableG.Root.Add(s2);
            }, Error);
        }

        // flag2 = 2 - список wizard параметров
        void Flag2Reload()
        {
            Tools.Waiting(this);
            // The catalog code comes from the row dictionary that mode 1 passed in. Empty values
            // are shown as "-".
            Wizard2(Tools.DicValueString(gDic, "code"), (List<Dictionary<string, object>> li) =>
            {
                Tools.Waiting(this, false);
                main2.IsVisible = false;
                tableG.Root.Clear();
                var s2 = new TableSection();
                int i = 0;
                var tl = new List<Dictionary<string, object>>();
                foreach (Dictionary<string, object> dc in li)
                {
                    i++;
                    string val = CorrectElCats(Tools.DicValueString(dc, "value"));
                    if (val == "")
                    {
                        val = "-";
                    }
                    string nm = Translate(Tools.DicValueString(dc, "name"), val, ref tl, false, App.TransListCar);
                    s2.Add(App.NewCell(1, Utils.JsonFromObject(dc, false), new Dictionary<string, object>() { { "caption", nm }, { "right", val }, { "splitter", i < li.Count } }, true, true, OnRowClick));
                }
                tableG.Root.Add(s2);
                // Sends the names collected in tl, which Translate never fills here.
                TranslateSend(tl, "car");
            }, Error);
        }
        /// <summary>
        /// Stores ssd as lastssd, so mode 3 searches with the most recent wizard state.
        /// </summary>
        void Flag2NextStep(string ssd)
        {
            gDic["lastssd"] = ssd;
            Tools.Waiting(this);
            Wizard2Next(Tools.DicValueString(gDic, "code"), ssd, (List<Dictionary<string, object>> li) =>
            {
                main2.IsVisible = false;
                Tools.Waiting(this, false);
                tableG.Root.Clear();
                List<Dictionary<string, object>> tl = new List<Dictionary<string, object>>();
                var s2 = new TableSection();
                int i = 0;
                foreach (Dictionary<string, object> dc in li)
                {
                    i++;
                    string val = CorrectElCats(Tools.DicValueString(dc, "value"));
                    if (val == "")
                    {
                        val = "-";
                    }
                    string ims = "";
                    // Rows that carry their own ssd get a close image. OnRowClick sends that ssd
                    // back as the next step.
                    if (Tools.DicValueString(dc, "ssd") != "")
                    {
                        ims = "b_cap_close.png";
                    }
                    if (Tools.DicValueString(dc, "name") != "")
                    {
                        string nm = Translate(Tools.DicValueString(dc, "name"), val, ref tl, false, App.TransListCar);
                        // A row can be tapped only when it has options to pick or an ssd. All
                        // others only display a value.
                        if ((Tools.DicValue(dc, "options") != null) || (ims != ""))
                        {
                            s2.Add(App.NewCell(1, Utils.JsonFromObject(dc, false), new Dictionary<string, object>() { { "caption", nm }, { "right", val }, { "nextimage", ims }, { "splitter", i < li.Count } }, true, true, OnRowClick));
                        }
                        else
                        {
                            s2.Add(App.NewCell(1, Utils.JsonFromObject(dc, false), new Dictionary<string, object>() { { "caption", nm }, { "right", val }, { "nextimage", ims }, { "splitter", i < li.Count } }, false, true, null));
                        }
                    }
                    if (Tools.DicValueString(dc, "allowlistvehicles") != "")
                    {
                        // The find button follows allowlistvehicles; the last entry that has the
                        // field decides.
                        main2.IsVisible = Tools.ToBoolean(Tools.DicValueString(dc, "allowlistvehicles"));
                    }
                }
                tableG.Root.Add(s2);
                TranslateSend(tl, "car");
                // With the button shown, the table stops above it and the tab bar. Otherwise the
                // table reaches the bottom of the page.
                if (main2.IsVisible)
                {
                    AbsoluteLayout.SetLayoutBounds(tableG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - Tools.BottomWindow - gTabBarHeight));
                    AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, Height - 50 - Tools.BottomWindow - gTabBarHeight, Width, 50 + Tools.BottomWindow + gTabBarHeight));
                }
                else
                {
                    AbsoluteLayout.SetLayoutBounds(tableG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid));
                }
            }, Error);
        }

        // flag3 = 3 - список автомобилей
        void OnVehicleFind(List<Dictionary<string, object>> li)
        {
            // One row per vehicle, with the name and value of each attribute, except key
            // "otherFeatures", as sub-details. Rows open mode 4 with the vehicle dictionary.
            Tools.Waiting(this, false);
            main2.IsVisible = false;
            tableG.Root.Clear();
            List<Dictionary<string, object>> tl = new List<Dictionary<string, object>>();
            var s2 = new TableSection();
            foreach (Dictionary<string, object> dc in li)
            {
                var details = new List<Dictionary<string, object>>();
                var attributes = (List<Dictionary<string, object>>)Tools.DicValue(dc, "attributes");
                if (attributes != null)
                {
                    foreach (Dictionary<string, object> attr in attributes)
                    {
                        if (Tools.DicValueString(attr, "key") != "otherFeatures")
                        {
                            // canrefuse is true here, and an empty result would drop the
                            // attribute. Translate as written returns the name itself.
                            string k = Translate(Tools.DicValueString(attr, "name"), Tools.DicValueString(attr, "value"), ref tl, true, App.TransListCar);
                            if (k != "")
                            {
                                details.Add(new Dictionary<string, object>() { { "key", k }, { "value", CorrectElCats(Tools.DicValueString(attr, "value")) } });
                            }
                        }
                    }
                }
                // With more than five attributes, the full list is stored in the vehicle and
                // serialized into the row key before trimming. The key keeps all of them while the
                // row shows five. The loop removes Count − 5 items: 8 attributes lose 3.
                if (details.Count > 5)
                {
                    dc["subdetails"] = details;
                    string dc_json = Utils.JsonFromObject(dc, false);
                    for (int j = details.Count; j >= 6; j--)
                    {
                        details.RemoveAt(details.Count - 1);
                    }
                    s2.Add(App.NewCell(1, dc_json, new Dictionary<string, object>() { { "caption", Tools.DicValueString(dc, "name") }, {"subdetails", details }, { "image", "cle_car.png" }, { "detailbutton", "Подробности" } }, true, true, OnRowClick, null, null, (sender, caption) =>
                    {
                        // The detail button decodes the full list from the row key and shows it in
                        // a read-only picker.
                        var details2 = Utils.DatasetFromString(Tools.DicValueString(Utils.DictFromString(Tools.CellKey(sender), "", ""), "subdetails"), "", "");
                        var dic2 = new Dictionary<string, object>();
                        var details3 = new List<Dictionary<string, object>>();
                        foreach (var d2 in details2)
                        {
                            details3.Add(new Dictionary<string, object>() { { "key", Tools.DicValueString(d2, "key") }, { "right", Tools.DicValueString(d2, "value") } });
                        }
                        dic2["Data"] = details3;
                        dic2["ListField"] = "key";
                        dic2["readonly"] = true;
                        App.PopupPicker(this, dic2, (res,resd) =>
                        {
                        });
                    }));
                }
                else
                {
                    s2.Add(App.NewCell(1, Utils.JsonFromObject(dc, false), new Dictionary<string, object>() { { "caption", Tools.DicValueString(dc, "name") }, {"subdetails", details }, { "image", "cle_car.png" } }, true, true, OnRowClick));
                }
            }
            TranslateSend(tl, "car");
            // No vehicles gives a single placeholder row that cannot be tapped.
            if (s2.Count == 0)
            {
                s2.Add(App.NewCell(1, "empty", new Dictionary<string, object>() { { "detail", "Ни один автомобиль не найден" } }, false, true, null));
            }
            tableG.Root.Add(s2);
        }
        void Flag3Reload()
        {
            Tools.Waiting(this);
            // A VIN in the parameters selects the VIN lookup. Otherwise the wizard search runs
            // with the catalog code and the lastssd saved by mode 2.
            if (Tools.DicValueString(gDic, "vin") != "")
            {
                VehicleFind(Tools.DicValueString(gDic, "vin"), OnVehicleFind, Error);
            }
            else
            {
                Wizard2Find(Tools.DicValueString(gDic, "code"), Tools.DicValueString(gDic, "lastssd"), OnVehicleFind, Error);
            }
        }
        void OnCarChange(object sender, EventArgs e)
        {
            // After a car is chosen from the garage, a car flagged OriginalCatApi reloads this
            // tree. Any other car hands an empty string to the opener and closes the page.
            App.CarSelectPopup(2, this, (cs) =>
            {
                if (Tools.ToBoolean(Tools.DicValueString(App.Car,"OriginalCatApi")))
                {
                    Flag4Reload();
                }
                else
                {
                    gAction("");
                    Navigation.PopAsync();
                }
            }, PlatformApp.ScreenShot());
        }

        // flag4 = 4 - разделы каталога запчастей
        void Flag4Reload()
        {
            // Root[0] holds the car card and Root[1] the tree. Flag4Update, Flag4Folders and
            // Flag4RowClick all address Root[1], so this order is required.
            tableG.Root.Clear();
            var s0 = new TableSection();
            s0.Add(App.NewCell(5, "car",
                new Dictionary<string, object>() { { "caption", Tools.DicValueString(App.Car,"Title") },
                    { "detail", Tools.DicValueString(App.Car,"Year")+"\n"+Tools.DicValueString(App.Car,"Vin") }, { "image", Tools.CorrectUrl(Tools.DicValueString(App.Car,"ImageLargeUri"), true) } }, true, true, OnCarChange));
            tableG.Root.Add(s0);
            Tools.Waiting(this);
            // The groups tree for the producer and VIN; the VIN is URL-encoded.
            Utils.GetUrlContent(Tools.ServerUrl("http://api.elcats.ru/api/GroupsTree/") + Tools.DicValueString(gDic, "producerid") + "/" + Utils.EncodeUrl(Tools.DicValueString(gDic, "vin")), (string st) =>
            {
                Tools.Waiting(this, false);
                gList = Utils.DatasetFromString(st);
                if ((gList != null) && (gList.Count > 0))
                {
                    // sourceid comes from the first group. It is later passed to mode 5, to the
                    // diagram and to the price search.
                    gDic["sourceid"] = Tools.DicValueString(gList[0], "srcId");
                }

                // Two passes mark the folders. The first collects every parentnodeid other than
                // "0"; a node is a folder when its nodeid is in that set. Example: A(1, parent 0)
                // and B(2, parent 1) give ["1"], so A is a folder and B a leaf.
                var nodeid = new List<string>();
                foreach (Dictionary<string, object> dic in gList)
                {
                    string pnid = Tools.DicValueString(dic, "parentnodeid");
                    if (pnid != "0")
                    {
                        if (nodeid.IndexOf(pnid) < 0)
                        {
                            nodeid.Add(pnid);
                        }
                    }
                }
                foreach (Dictionary<string, object> dic in gList)
                {
                    string nid = Tools.DicValueString(dic, "nodeid");
                    dic["childrens"] = nodeid.IndexOf(nid) >= 0;
                }

                var s4 = new TableSection();
                // An empty Root[1], which Flag4Update fills.
                tableG.Root.Add(s4);
                Flag4Update(null);
            }, Error, App.Maintoken);
        }
        /// <summary>
        /// True when the record's name contains filter or, for a folder, when any record whose
        /// parent field equals its id matches, checked recursively through gList. filter must
        /// already be lowercase; only the names are lowercased here.
        /// </summary>
        bool TestIn(Dictionary<string, object> l, string filter)
        {
            string it = "categoryid";
            string par = "parentcategoryid";
            if (gQuickCatalog)
            {
                it = "quickgroupid";
                par = "parentquickgroupid";
            }
            if (Tools.DicValueString(l, "name").ToLower().Contains(filter))
            {
                return true;
            }
            
            if (!Tools.ToBoolean(Tools.DicValueString(l, "childrens")))
            {
                return false;
            }
            string nodeid = Tools.DicValueString(l, it);
            foreach (Dictionary<string, object> dic in gList)
            {
                if ((Tools.DicValueString(dic, par) == nodeid) && TestIn(dic, filter))
                {
                    return true;
                }
            }
            return false;
        }

        void SortTree_a(ref List<TreeItem> source, ref List<TreeItem> sorted, string parent)
        {
            // Appends the children of parent in source order, each followed at once by its own
            // subtree, which gives pre-order. parent "0" also takes records with an empty
            // parentid. Recursion goes only into folders whose id is non-empty and not "0".
            for (int i = 1; i <= source.Count; i++)
            {
                if ((source[i - 1].parentid == parent) || ((parent == "0") && (source[i - 1].parentid == "")))
                {
                    sorted.Add(source[i - 1]);
                    if ((source[i - 1].childrens) && (source[i - 1].id != "") && (source[i - 1].id != "0"))
                    {
                        SortTree_a(ref source, ref sorted, source[i - 1].id);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one TreeItem per record, remembering its original index in rpos. It sorts these
        /// and then copies the records into sorted in that order. Records whose parent chain does
        /// not reach the top level are left out.
        /// </summary>
        void SortTree(ref List<Dictionary<string, object>> source, ref List<Dictionary<string, object>> sorted)
        {
            string it = "categoryid";
            string par = "parentcategoryid";
            if (gQuickCatalog)
            {
                it = "quickgroupid";
                par = "parentquickgroupid";
            }

            var tree = new List<TreeItem>();
            var sort = new List<TreeItem>();
            int pos = 0;
            foreach (Dictionary<string, object> dic in source)
            {
                pos++;
                var ti = new TreeItem();
                ti.id = Tools.DicValueString(dic, it);
                ti.parentid = Tools.DicValueString(dic, par);
                ti.rpos = pos - 1;
                ti.childrens = Tools.ToBoolean(Tools.DicValueString(dic, "childrens"));
                tree.Add(ti);
            }
            SortTree_a(ref tree, ref sort, "0");
            foreach (TreeItem t in sort)
            {
                sorted.Add(source[t.rpos]);
            }
        }

        /// <summary>
        /// Draws the children of parent into Root[1] at the given level and recurses into expanded
        /// folders. pos &lt; 0 appends to the end. Otherwise rows are inserted from pos on, as when
        /// a folder opens in the middle of the list.
        /// </summary>
        void Flag4Folders(string filter, string parent, int level, int pos)
        {
            string it = "nodeid";
            string par = "parentnodeid";
            if (filter != null)
            {
                filter = filter.ToLower();
            }
            int pos2 = 0;
            foreach (Dictionary<string, object> l in gList)
            {
                pos2++;

                // With a non-empty filter, only records marked "show" by Flag4Filter are drawn;
                // without one, all are.
                if ((filter == null) || (filter == "") || (Tools.ToBoolean(Tools.DicValueString(l, "show"))))
                {
                    if ((Tools.DicValueString(l, par) == parent) || ((parent == "0") && (Tools.DicValueString(l, par) == "")))
                    {
                        // The level is written into the record, so it ends up in the row key.
                        // Flag4RowClick reads it there to indent children one step deeper.
                        l["level"] = level;
                        if (Tools.ToBoolean(Tools.DicValueString(l, "childrens")))
                        {
                            if (Tools.DicValueString(l, "expanded") == "")
                            {
                                l["expanded"] = false;
                            }
                            // While filtering, every folder opens so the matching records below it
                            // are visible.
                            if ((filter != null) && (filter != ""))
                            {
                                l["expanded"] = true;
                            }
                            string ims = "grid_add.png";
                            if (Tools.ToBoolean(Tools.DicValueString(l, "expanded")))
                            {
                                ims = "grid_remove.png";
                            }
                            // Indents by 20 points per level: level 2 gives 40.
                            ViewCell vc = App.NewCell(1, Utils.JsonFromObject(l, false), new Dictionary<string, object>()
                            {
                          { "caption", Tools.DicValueString(l, "text") },
                          { "splitter",true },
                          { "image", "folder.png" },
                          { "nextimage", ims },
                          { "leftmargin",level*20 },
                          { "imageleftmargin",level*20 }
                            }, true, true, OnRowClick);

                            if (pos < 0)
                            {
                                tableG.Root[1].Add(vc);
                            }
                            else
                            {
                                if (pos >= tableG.Root[1].Count)
                                {
                                    tableG.Root[1].Add(vc);
                                }
                                else
                                {
                                    tableG.Root[1].Insert(pos, vc);
                                }
                                pos++;
                            }
                            if (Tools.ToBoolean(Tools.DicValueString(l, "expanded")))
                            {
                                int cnt = tableG.Root[1].Count;
                                Flag4Folders(filter, Tools.DicValueString(l, it), level + 1, pos);
                                // After the subtree, pos moves on by the rows it added. Example: a
                                // folder inserted at 3 leaves pos 4; its subtree adds 2 rows, so
                                // pos becomes 6 and the next sibling goes there.
                                if (pos >= 0)
                                {
                                    pos += tableG.Root[1].Count - cnt;
                                }
                            }
                        }
                        else
                        {
                            ViewCell vc = App.NewCell(1, Utils.JsonFromObject(l, false), new Dictionary<string, object>()
                            {
                          { "caption", Tools.DicValueString(l, "text") },
                          { "splitter",true },
                          { "image", "detail.png" },
                          { "leftmargin",level*20 },
                          { "imageleftmargin",level*20 }
                            }, true, true, OnRowClick);
                            if (pos < 0)
                            {
                                tableG.Root[1].Add(vc);
                            }
                            else
                            {
                                if (pos >= tableG.Root[1].Count)
                                {
                                    tableG.Root[1].Add(vc);
                                }
                                else
                                {
                                    tableG.Root[1].Insert(pos, vc);
                                }
                                pos++;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Marks "show" on every record. A record is shown when its text contains the filter or
        /// when it is the parent of the most recently shown record after it. Walking backwards sees
        /// children before their ancestors, which works when parents come before children in gList.
        /// Example: A(1,0), B(2,1), C(3,2) with only C matching: C shown, mask 2; B shown, mask 1;
        /// A shown, mask "".
        /// </summary>
        void Flag4Filter(string filter)
        {
            filter = filter.ToLower();
            string it = "nodeid";
            string par = "parentnodeid";
            string mask = "";

            if (gQuickCatalog)
            {
                it = "quickgroupid";
                par= "parentquickgroupid";
            }

            for (int j = gList.Count; j >= 1; j--)
            {
                gList[j - 1]["show"] = Tools.DicValueString(gList[j-1],"text").ToLower().Contains(filter);
                if ((mask != "") && (Tools.DicValueString(gList[j - 1], it) == mask))
                {
                    gList[j - 1]["show"] = true;
                }
                if ((bool)gList[j - 1]["show"])
                {
                    mask = Tools.DicValueString(gList[j - 1], par);
                    // A parent of "" or "0" means the top level has been reached, so the chain
                    // ends.
                    if ((mask == "")||(mask=="0"))
                    {
                        mask = "";
                    }
                }
            }
        }
        /// <summary>
        /// A non-empty st filters the records, while an empty or null st closes all folders. The
        /// tree is then drawn from the top level, appending.
        /// </summary>
        void Flag4Update(string st)
        {
            tableG.Root[1].Clear();
            if ((st != null) && (st != ""))
            {
                Flag4Filter(st);
            }
            else
            {
                foreach (Dictionary<string, object> l in gList)
                {
                    l["expanded"] = false;
                }
            }
            Flag4Folders(st, "0", 0, -1);
        }

        void Flag4RowClick(Object sender)
        {
            string cur = "nodeid";
            string par = "parentnodeid";
            // The row's dictionary is decoded from its JSON key. It is a snapshot, not the gList
            // record, so the new expanded state is stored only in the rebuilt cell's key.
            Dictionary<string, object> dic = Utils.DictFromString(Tools.CellKey(sender), "", "");
            if (!Tools.ToBoolean(Tools.DicValueString(dic, "childrens")))
            {
                // A leaf opens mode 5 for that section, carrying the VIN, producer and source ids.
                dic["vin"] = Tools.DicValueString(gDic, "vin");
                dic["producerid"] = Tools.DicValueString(gDic, "producerid");
                dic["sourceid"] = Tools.DicValueString(gDic, "sourceid");
                IsEnabled = false;
                var el = new ElCats();
                el.Prepare(5, Tools.DicValueString(dic, "text"), dic, null, PlatformApp.ScreenShot());
                Navigation.PushAsync(el);
                return;
            }
            // The row's position, needed to put the rebuilt row back in the same place.
            int pos = tableG.Root[1].IndexOf(App.CellFromSender(sender));
            bool exp = !Tools.ToBoolean(Tools.DicValueString(dic, "expanded"));
            string nid = Tools.DicValueString(dic, cur);
            int lev = Tools.ToInt(Tools.DicValueString(dic, "level"));
            string ims = "grid_add.png";
            if (exp)
            {
                ims = "grid_remove.png";
            }
            dic["expanded"] = exp;
            // The row is replaced rather than edited, so both its icon and its key show the new
            // state.
            tableG.Root[1].RemoveAt(pos);
            ViewCell vc = App.NewCell(1, Utils.JsonFromObject(dic, false), new Dictionary<string, object>()
                        {
                      { "caption", Tools.DicValueString(dic, "text") },
                      { "splitter",true },
                      { "image", "folder.png" },
                      { "nextimage", ims },
                      { "leftmargin", lev*20 },
                      { "imageleftmargin",lev*20 }
                        }, true, true, OnRowClick);

            if (pos >= tableG.Root[1].Count)
            {
                tableG.Root[1].Add(vc);
            }
            else
            {
                tableG.Root[1].Insert(pos, vc);
            }

            if (exp)
            {
                // Opening draws the children right below the row, using the current search text.
                Flag4Folders(gFilter, nid, lev + 1, pos + 1);
            }
            else
            {
                // Closing collects the ids of this folder and of every folder listed under it by
                // scanning the rows in order. It then removes, from the end back to the row after
                // the folder, every row whose parent is in that set. Example: folder 10 with open
                // subfolder 11 holding leaf 12 gives [10, 11], so 11 and 12 are removed.
                var sn = new List<string>();
                sn.Add(nid);
                for (int i = 1; i <= tableG.Root[1].Count; i++)
                {
                    Dictionary<string, object> l2 = Utils.DictFromString(Tools.CellKey(tableG.Root[1][i - 1]), "", "");
                    if ((sn.IndexOf(Tools.DicValueString(l2, par)) >= 0) && Tools.ToBoolean(Tools.DicValueString(l2, "childrens")))
                    {
                        sn.Add(Tools.DicValueString(l2, cur));
                    }
                }
                // Removing from the end keeps the indices of rows not yet visited valid.
                for (int i = tableG.Root[1].Count; i >= pos + 1; i--)
                {
                    var l2 = Utils.DictFromString(Tools.CellKey(tableG.Root[1][i - 1]), "", "");
                    if (sn.IndexOf(Tools.DicValueString(l2, par)) >= 0)
                    {
                        tableG.Root[1].Remove(tableG.Root[1][i - 1]);
                    }
                }
            }
        }

        // flag5 = 5 - список деталей в разделе
        string CorrectElCats(string st)
        {
            st = st.Replace("<<", " ");
            st = st.Replace(">>", " ");
            st = st.Replace(";", " ");
            st = st.Replace(",", ", ");
            string[] ss = st.Split(' ');
            string res = "";
            foreach (string s in ss)
            {
                string s2 = s.Trim();
                if (s2 != "")
                {
                    if (res != "")
                    {
                        res = res + " ";
                    }
                    res = res + s2;
                }
            }
            return res;
        }

        /// <summary>
        /// With check set, it tells whether dic has any child whose nodename is "detail", in any
        /// case, without adding rows. Otherwise it appends one part row per detail and returns
        /// false. The splitter goes only with the last position of the list.
        /// </summary>
        bool InsDetail(TableSection s2, Dictionary<string, object> dic, bool check, int parentrow)
        {
            var li1 = (List<Dictionary<string, object>>)Tools.DicValue(dic, "detail");
            if (li1 == null)
            {
                return false;
            }
            var i = 0;
            foreach (Dictionary<string, object> dic1 in li1)
            {
                i++;
                if (Tools.DicValueString(dic1, "nodename").ToLower() == "detail")
                {
                    if (check)
                    {
                        return true;
                    }
                    bool splitter = (i == li1.Count);
                    s2.Add(Flag7Item(dic1, "", splitter, parentrow, null));
                }
            }
            return false;
        }
        /// <summary>
        /// With a null code, it lists the units of the section in nodeid. A code returned by the
        /// diagram page lists the units for that code instead.
        /// </summary>
        void Flag5Reload(string code)
        {
            // The table is cleared before the request; the new section appears when the reply
            // arrives.
            tableG.Root.Clear();
            Tools.Waiting(this);
            string url = Tools.ServerUrl("http://api.elcats.ru/api/Units/") + Tools.DicValueString(gDic, "producerid") + "/" + Utils.EncodeUrl(Tools.DicValueString(gDic, "vin")) + "/" + Utils.EncodeUrl(Tools.DicValueString(gDic, "nodeid"));
            if (code != null)
            {       // переход по единице
                url = Tools.ServerUrl("http://api.elcats.ru/api/Unit/") + Tools.DicValueString(gDic, "producerid") + "/" + Utils.EncodeUrl(Tools.DicValueString(gDic, "vin")) + "/" + Utils.EncodeUrl(code);
            }
            Utils.GetUrlContent(url, (string st) =>
            {
                Tools.Waiting(this, false);
                var li = Utils.DatasetFromString(st);
                main2.IsVisible = false;
                var s2 = new TableSection();
                foreach (Dictionary<string, object> dic in li)
                {
                    // Each unit shows its small image, chosen by imageId.
                    string imurl = Tools.ServerUrl("http://api.elcats.ru/api/Image/") + Tools.DicValueString(gDic, "producerid") + "/" + Tools.DicValueString(dic, "imageId") + "/small";
                    // A unit that has detail children gets no splitter under it.
                    bool splitter = !InsDetail(s2, dic, true, 0);

                    s2.Add(App.NewCell(1, Utils.JsonFromObject(dic, false), new Dictionary<string, object>() { { "caption", Tools.DicValueString(dic, "description") }, { "mainimage", imurl }, { "mainimagestyle", "midle" }, { "splitter", splitter } }, false, true, OnRowClick));
                }
                tableG.Root.Add(s2);
            }, Error, App.Maintoken);
        }

        // flag6 = 6 - изображение на карте серии
        void Flag6Resize()
        {
            // The image fills the page under the caption, and gpad covers the whole page so
            // gestures and markers reach everywhere. The table is hidden. This runs on each size
            // change, which puts the image back at its unpanned position.
            App.UpdateColor(main, "cap_back.png", "cap_list.png");
            AbsoluteLayout.SetLayoutBounds(gimage, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid));
            AbsoluteLayout.SetLayoutBounds(gpad, new Rectangle(0, 0, Width, Height));
            tableG.IsVisible = false;
        }

        /// <summary>
        /// Receives a pnc from the part list and turns it into the marker key "pnc|flag" of the
        /// first rectangle with that pnc; it stays bare when none matches. It then moves the
        /// selection and resets the zoom to 1, so CorrectScale realigns the image and markers.
        /// </summary>
        void OnFlag6SelectNum(string num)
        {
            foreach (Dictionary<string, object> p in pList)
            {
                if (Tools.DicValueString(p, "pnc") == num)
                {
                    num = Tools.DicValueString(p, "pnc") + "|" + Tools.DicValueString(p, "flag");
                    break;
                }
            }
            if (gActivePoint != null)
            {
                Flag6PointSelect(gActivePoint, false);
            }
            Flag6PointSelect(num, true);
            gimage.Scale = 1;
            CorrectScale();
        }

        /// <summary>
        /// With create set, it downloads the full image, records its pixel size, shows it and calls
        /// itself again without create. Without create, it makes one Frame and one Label per
        /// rectangle on the first call, finds them by ClassId on later calls, and lays them over
        /// the drawn picture.
        /// </summary>
        void Flag6UpdateMap(bool create, string active, List<string> hilite)
        {
            TapGestureRecognizer pnc = null;
            if (create)
            {
                Utils.GetBinaryUrlContent(Tools.DicValueString(gDic, "largeimageurl"), (byte[] dat) =>
                {
                    if (dat == null)
                    {
                        // With no image data, nothing is drawn and no markers are made.
                        return;
                    }
                    this.gMapSize = PlatformApp.ImageSizeFromData(dat);
                    gimage.Source = ImageSource.FromStream(() =>
                    {
                        return new MemoryStream(dat);
                    });

                    Flag6UpdateMap(false, active, hilite);
                }, Error, "");
                return;
            }
            // создаем
            int level = -1;
            // pList stays null until Flag6Reload's reply arrives, so gestures before that draw
            // nothing.
            if (pList == null)
            {
                return;
            }
            int pos = 0;
            foreach (Dictionary<string, object> p in pList)
            {
                pos++;
                // Key format "point" + pnc + "|" + flag; Flag6PointSelect and the tap handler
                // depend on it.
                string flg = "point" + Tools.DicValueString(p, "pnc") + "|" + Tools.DicValueString(p, "flag");

                Frame p1 = (Frame)Utils.FindByClassName(gpad, flg);
                Label p2 = (Label)Utils.FindByClassName(gpad, "label" + flg);
                if (p1 == null)
                {
                    p1 = new Frame();
                    p1.HasShadow = false;
                    p1.ClassId = flg;
                    p1.BackgroundColor = Color.FromHex("0F498F");
                    gpad.Children.Add(p1);

                    p2 = new Label();
                    p2.ClassId = "label" + flg;
                    p2.Text = Tools.DicValueString(p, "pnc");
                    p2.FontSize = Tools.FontSmall;
                    p2.TextColor = Color.White;
                    p2.VerticalTextAlignment = TextAlignment.Center;
                    p2.HorizontalTextAlignment = TextAlignment.Center;
                    // One tap recognizer, made lazily, is shared by all labels created in this
                    // call.
                    if (pnc == null)
                    {
                        pnc = new TapGestureRecognizer();
                        pnc.Tapped += (sender, e) =>
                        {
                            gwastouchetd = true;
                            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
                            {
                                gwastouchetd = false;
                                return false;
                            });
                            // Drops the 10-character prefix "labelpoint", leaving "pnc|flag".
                            string key = ((Label)sender).ClassId.Substring(10);
                            if (gActivePoint != null)
                            {
                                Flag6PointSelect(gActivePoint, false);
                            }
                            Flag6PointSelect(key, true);
                            // Navigation waits 200 ms, so the selection color shows first.
                            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
                            {
                                string[] ss = key.Split('|');
                                // flag decides the action. "1" opens the part list (mode 7) at
                                // this pnc. "2" opens a search for the pnc. "3" hands the pnc back
                                // through gAction, which in mode 5 reloads units for that code,
                                // and closes the diagram.
                                if (ss[1] == "1")
                                {
                                    ElCats el = new ElCats();
                                    el.Prepare(7, Tools.DicValueString(gDic, "caption"), new Dictionary<string, object>() {
                                    { "data", gList },
                                    { "key", ss[0] },
                                    { "ProducerID", Tools.DicValueString(gDic, "ProducerID") },
                                    { "sourceid", Tools.DicValueString(gDic, "sourceid") }
                                }, OnFlag6SelectNum, PlatformApp.ScreenShot());
                                    Navigation.PushAsync(el);
                                }
                                if (ss[1] == "2")
                                {
                                    var sr = new SearchResult();
                                    sr.Prepare(ss[0], null, null, null, null, Tools.DicValueString(gDic, "sourceid"), PlatformApp.ScreenShot());
                                    Navigation.PushAsync(sr);
                                }
                                if (ss[1] == "3")
                                {
                                    gAction(ss[0]);
                                    Navigation.PopAsync();
                                }
                                return false;
                            });
                        };
                    }
                    p2.GestureRecognizers.Add(pnc);
                    gpad.Children.Add(p2);
                }

                // людбой цвет
                if ((hilite != null) && (hilite.IndexOf(Tools.DicValueString(p, "pnc")) >= 0))
                {
                    // Only highlighted and active markers are recolored; the others keep their
                    // current color.
                    p1.BackgroundColor = Color.FromHex("1ABC9C");
                    p2.TextColor = Color.White;
                }
                if (Tools.DicValueString(p, "pnc") == active)
                {
                    p1.BackgroundColor = Color.FromHex("FFAC35");
                    p2.TextColor = Color.Black;
                }

                // ресэйз
                double zf = gMapSize.Width / (gimage.Width * gimage.Scale);
                // zf is the larger of the width and height ratios between image pixels and
                // displayed points, which matches an aspect-fit picture. Example: a 1000×800 image
                // in a 400×500 view at scale 1 gives ratios 2.5 and 1.6, so zf is 2.5 and the
                // picture is drawn 400×320.
                if (gMapSize.Height / (gimage.Height * gimage.Scale) > zf)
                {
                    zf = gMapSize.Height / (gimage.Height * gimage.Scale);
                }

                // r1 starts at the top-left of the drawn picture: the scaled view's edge plus the
                // centering gap. In the example, the vertical gap is (500 − 320) / 2 = 90.
                Rectangle r1 = new Rectangle(gimage.X + (gimage.Width - gimage.Width * gimage.Scale) / 2 + (gimage.Width * gimage.Scale - gMapSize.Width / zf) / 2,
                    gimage.Y + (gimage.Height - gimage.Height * gimage.Scale) / 2 + (gimage.Height * gimage.Scale - gMapSize.Height / zf) / 2,
                    gimage.Width * gimage.Scale, gimage.Height * gimage.Scale);
                Rectangle r2 = new Rectangle(Tools.ToInt(Tools.DicValueString(p, "x1")), Tools.ToInt(Tools.DicValueString(p, "y1")),
                    Tools.ToInt(Tools.DicValueString(p, "x2")) - Tools.ToInt(Tools.DicValueString(p, "x1")),
                    Tools.ToInt(Tools.DicValueString(p, "y2")) - Tools.ToInt(Tools.DicValueString(p, "y1")));
                // Rectangle pixels are divided by zf and offset by r1. Example: x1 100, y1 200, x2
                // 150, y2 240 give a marker at X + 40, Y + 90 + 80 with size 20 by 16.
                Rectangle r = new Rectangle(r1.X + r2.X / zf, r1.Y + r2.Y / zf, r2.Width / zf, r2.Height / zf);
                AbsoluteLayout.SetLayoutBounds(p1, r);
                AbsoluteLayout.SetLayoutBounds(p2, r);
                // The font size is taken once per call from the first rectangle's height minus 4,
                // capped at FontMedium, and applied to every label.
                if (level < 0)
                {
                    level = FontSizeFromHeight(r2.Height / zf - 4);
                    if (level > Tools.FontMedium)
                    {
                        level = Tools.FontMedium;
                    }
                }
                p2.FontSize = level;
            }
        }

        void Flag6Reload()
        {
            Tools.Waiting(this);
            // два набора
            // https://api.elcats.ru/api/PartDescription/{ProduserId}/{VIN}/{unitid}  // rects, parts описание детали

            Utils.GetUrlContent(Tools.ServerUrl("http://api.elcats.ru/api/PartDescription/") + Tools.DicValueString(gDic, "producerid") + "/" + Utils.EncodeUrl(Tools.DicValueString(gDic, "vin")) + "/" + Utils.EncodeUrl(Tools.DicValueString(gDic, "unitid")), (s) =>
            {
                var dic = Utils.DictFromString(s);
                // The image id sits inside a nested JSON object under "image".
                gDic["largeimageurl"] = Tools.ServerUrl("http://api.elcats.ru/api/Image/") + Tools.DicValueString(gDic, "producerid") + "/" + Tools.DicValueString(Utils.DictFromString(Tools.DicValueString(dic, "image")), "ImageId") + "/full";
                pList = Utils.DatasetFromString(Tools.DicValueString(dic, "rects"));
                gList = Utils.DatasetFromString(Tools.DicValueString(dic, "parts"));
                // pnc is trimmed in both lists, so comparisons between rectangles, parts and
                // selected numbers match.
                foreach (Dictionary<string, object> pd in pList)
                {
                    pd["pnc"] = Tools.DicValueString(pd, "pnc").Trim();
                }
                foreach (Dictionary<string, object> pd in gList)
                {
                    pd["pnc"] = Tools.DicValueString(pd, "pnc").Trim();
                }
                Tools.Waiting(this, false);
                main2.IsVisible = false;
                Flag6UpdateMap(true, Tools.DicValueString(gDic, "activenum"), (List<string>)Tools.DicValue(gDic, "hilitenum"));
                // activenum is cleared after the first draw, so later drag and pinch redraws do
                // not apply the active color again.
                gDic["activenum"] = "";
            }, Error, App.Maintoken);
        }

        /// <summary>
        /// Shows or hides the marker and label pairs keyed by a part's codeonimage and the 1-based
        /// index of each entry in its "map" list, as in "point52|1".
        /// </summary>
        void Flag6ShowPoint(bool show)
        {
            foreach (Dictionary<string, object> dic in gList)
            {
                var pnt = (List<Dictionary<string, object>>)dic["map"];
                var pos = 0;
                foreach (Dictionary<string, object> dic1 in pnt)
                {
                    pos++;
                    //  point | 52 | 1
                    string key = "point" + Tools.DicValueString(dic, "codeonimage") + "|" + pos;
                    View v = Utils.FindByClassName(main, key);
                    View v2 = Utils.FindByClassName(main, "label" + key);
                    if (v != null)
                    {
                        v.IsVisible = show;
                        v2.IsVisible = show;
                    }
                }
            }
        }

        // flag7 = 7 - выбор позиции на карте серии
        void Flag7Resize()
        {
            // Restores the list layout: the table sits under the caption and the diagram views are
            // hidden.
            App.UpdateColor(main, "cap_back.png", "cap_plane.png");
            AbsoluteLayout.SetLayoutBounds(tableG, new Rectangle(0, Tools.TopGrid + gsearchheight, Width, Height - Tools.TopGrid - gsearchheight));
            gimage.IsVisible = false;
            gpad.IsVisible = false;
        }

        string Translate(string key, string value, ref List<Dictionary<string, object>> l, bool canrefuse, List<Dictionary<string, object>> dict)
        {
            // Returns key unchanged; value, l, canrefuse and dict do not affect the result.
            return key;
        }

        void TranslateSend(List<Dictionary<string, object>> keys, string file)
        {
        }

        /// <summary>
        /// Builds a part row: sub-details for qty and prodrange, pcode as the detail line, and the
        /// extra info fields. The background is the default color, the discount color when
        /// codeonimage is in hilite, or the active color when pnc equals num; that check comes
        /// last, so it wins.
        /// </summary>
        ViewCell Flag7Item(Dictionary<string, object> l, string num, bool splitter, int parentrow, List<string> hilite)
        {
            List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
            li.Add(new Dictionary<string, object>() { { "key", "Количество" }, { "value", Tools.DicValueString(l, "qty") } });
            li.Add(new Dictionary<string, object>() { { "key", "Пер. произв." }, { "value", Tools.DicValueString(l, "prodrange") } });
            string clr = Tools.ColorCell;
            if ((hilite != null) && (hilite.IndexOf(Tools.DicValueString(l, "codeonimage")) >= 0))
            {
                clr = Tools.ColorDiscount;
            }
            // With an empty num, parts that have no pnc are also marked active.
            if (num == Tools.DicValueString(l, "pnc"))
            {
                clr = Tools.ColorActive;
            }
            string apc = Tools.DicValueString(l, "pcode");
            if(apc!="")
            {
                apc = "Артикул: " + apc;
            }
            ViewCell vc = App.NewCell(1, Utils.JsonFromObject(l, false), new Dictionary<string, object>()
                        {
                      { "caption", Tools.DicValueString(l, "descript") },
                      { "backgroundcolor", clr },
                      { "detail", apc },
                      { "detail2", Tools.DicValueString(l, "adddinfo") },
                      { "detail3", Tools.DicValueString(l, "adddinfoh") },
                      { "subdetails",li },
                      { "splitter",splitter },
                      { "image", "detail.png" }
                        }, true, true, OnRowClick);
            return vc;
        }

        /// <summary>
        /// The selected row is the first one whose pnc equals num. The list scrolls only when that
        /// row is beyond the first.
        /// </summary>
        void Flag7Update(string num)
        {
            tableG.Root.Clear();
            var s2 = new TableSection();
            int pos2 = -1;
            int i = 0;
            foreach (Dictionary<string, object> dic in gList)
            {
                i++;
                ViewCell vc = Flag7Item(dic, num, true, 0, (List<string>)Tools.DicValue(gDic, "hilitenum"));
                if ((num == Tools.DicValueString(dic, "pnc")) && (pos2 < 0))
                {
                    pos2 = i - 1;
                }
                s2.Add(vc);
            }
            tableG.Root.Add(s2);
            if (pos2 > 0)
            {
                tableG.ScrollTo(0, pos2);
            }
        }
        void Flag7RowClick(Object sender)
        {
            // The menu is built from the tapped part: price and copy items appear only when it has
            // a pcode.
            string s = Tools.CellKey(sender);
            Dictionary<string, object> dic = Utils.DictFromString(s, "", "");
            var slist = new List<Dictionary<string, object>>();
            string oem = Tools.DicValueString(dic, "pcode");
            if(oem!="")
            {
                slist.Add(new Dictionary<string, object>() { { "caption", "Показать цену" }, { "image", "pop_price.png" } });
            }
            slist.Add(new Dictionary<string, object>() { { "caption", "Показать на схеме" }, { "image", "pop_plane.png" } });
            if (oem != "")
            {
                slist.Add(new Dictionary<string, object>() { { "caption", "Копировать артикул" }, { "image", "pop_copy.png" } });
            }
            // Without a pcode, only "show on scheme" is left, and it runs at once without a menu.
            if (slist.Count == 1)
            {
                if (gflag == 7)
                {
                    // Mode 7 sends the pnc to the diagram's OnFlag6SelectNum and returns to it.
                    gAction(Tools.DicValueString(dic, "pnc"));
                    Navigation.PopAsync();
                }
                if (gflag == 5)
                {
                    // "parentrow|codeonimage" has the "row|number" form that mode 5's handler in
                    // Prepare splits.
                    gAction(Tools.DicValueString(dic, "parentrow") + "|" + Tools.DicValueString(dic, "codeonimage"));
                }
                return;
            }
            Tools.PopupMenu(main, slist, (st2) =>
            {
                // Read again from the row, since the captured oem may have changed.
                oem = Tools.DicValueString(dic, "pcode");
                if (st2 == "Показать цену")
                {
                    Tools.ToEvent("OriginPriceElCats");
                    var sr = new SearchResult();
                    sr.Prepare(oem, null, null, null, null, Tools.DicValueString(gDic, "sourceid"), PlatformApp.ScreenShot());
                    Navigation.PushAsync(sr);
                }
                if (st2 == "Показать на схеме")
                {
                    if (gflag == 7)
                    {
                        gAction(Tools.DicValueString(dic, "pnc"));
                        Navigation.PopAsync();
                    }
                    if (gflag == 5)
                    {
                        gAction(Tools.DicValueString(dic, "parentrow") + "|" + Tools.DicValueString(dic, "codeonimage"));
                    }
                }
                if (st2 == "Копировать артикул")
                {
                    // Copies the pcode and shows a short confirmation.
                    PlatformApp.ClipboardSet(oem);
                    Tools.QuickInfo(main, "qw_copy.png", "Скопировано");
                }
            });
        }


        // подгонка размера шрифта по высоте
        int FontSizeFromHeight(double height)
        {
            // Returns the largest size from 1 to 70 at which the text "99" fits in height.
            // Example: if size 12 is the first too tall, 11 is returned. It returns 1 when even
            // size 1 is too tall, and 70 when every size fits.
            for (int i = 1; i <= 70; i++)
            {
                if (PlatformApp.StringSize("99", "", i, 1000).Height > height)
                {
                    if (i > 1)
                    {
                        return i - 1;
                    }
                    else
                    {
                        return 1;
                    }
                }
            }
            return 70;
        }

        void OnRowClick(Object sender, EventArgs e)
        {
            // The tapped row's key, decoded below as needed by each mode.
            string key = Tools.CellKey(sender);

            if (gflag == 0)
            {
                if (key == "car")
                {
                    // выбор авто из гаража
                    App.CarSelectPopup(2, this, (cs) =>
                    {
                        // A garage car's VIN fills the editor; the search waits for the find
                        // button.
                        Tools.EditCellEntry(tableG, 1, "vin").Text = Tools.DicValueString(cs, "vin");
                    }, PlatformApp.ScreenShot());
                }
                if (key == "catalog")
                {
                    ElCats el = new ElCats();
                    el.Prepare(1, "Выбор марки", null, null, PlatformApp.ScreenShot());
                    Navigation.PushAsync(el);
                }
            }

            // выбор модели
            if (gflag == 1)
            {
                // The catalog dictionary becomes mode 2's parameters, so its "code" drives the
                // wizard.
                Dictionary<string, object> dic = Utils.DictFromString(key, "", "");
                IsEnabled = false;
                var el = new ElCats();
                el.Prepare(2, Tools.DicValueString(dic, "name"), dic, null, PlatformApp.ScreenShot());
                Navigation.PushAsync(el);
            }

            // шаг
            if (gflag == 2)
            {
                Dictionary<string, object> dic = Utils.DictFromString(key, "", "");
                // A step without an ssd shows a picker of its options, and the picked key becomes
                // the next ssd.
                if (Tools.DicValueString(dic, "ssd") == "")
                {
                    var l = Utils.DatasetFromString(Tools.DicValueString(dic, "options"));
                    dic["KeyField"] = "key";
                    dic["ListField"] = "value";
                    dic["Data"] = l;
                    List<Dictionary<string, object>> l2 = new List<Dictionary<string, object>>();
                    dic["Title"] = Translate(Tools.DicValueString(dic, "name"), "-", ref l2, false, App.TransListCar);
                    App.PopupPicker(this, dic, (st, dic2) =>
                    {
                        Flag2NextStep(Tools.DicValueString(dic2, "key"));
                    });
                }
                else
                {
                    Flag2NextStep(Tools.DicValueString(dic, "ssd"));
                }
            }

            if (gflag == 3)
            {
                IsEnabled = false;
                // The chosen vehicle's dictionary opens the section tree (mode 4).
                Dictionary<string, object> dic = Utils.DictFromString(key, "", "");
                var el = new ElCats();
                el.Prepare(4, "Каталог", dic, null, PlatformApp.ScreenShot());
                Navigation.PushAsync(el);
            }
            // flag4 = 4 - разделы каталога запчастей
            if (gflag == 4)
            {
                Flag4RowClick(sender);
            }

            // flag5 = 5 - список деталей в разделе
            if (gflag == 5)
            {
                Dictionary<string, object> dic = Utils.DictFromString(key, "", "");
                // The part diagram page (mode 6) gets the full-size image URL and the producer,
                // source and VIN.
                dic["largeimageurl"] = Tools.ServerUrl("http://api.elcats.ru/api/Image/") + Tools.DicValueString(gDic, "producerid") + "/" + Tools.DicValueString(dic, "imageId") + "/full";
                dic["producerid"] = Tools.DicValueString(gDic, "producerid");
                dic["sourceid"] = Tools.DicValueString(gDic, "sourceid");
                dic["vin"] = Tools.DicValueString(gDic, "vin");
                var el = new ElCats();
                // When the diagram returns a code, this list reloads for that code.
                el.Prepare(6, Tools.DicValueString(dic, "description"), dic, (string code) =>
                {
                    Flag5Reload(code);
                }, PlatformApp.ScreenShot());
                Navigation.PushAsync(el);
            }

            // в серии
            if ((gflag == 7))
            {
                Flag7RowClick(sender);
            }
        }

        void OnBottomClick(Object sender, EventArgs e)
        {
            // список
            if (gflag == 0)
            {
                // Reads the VIN editor in section 1; an empty VIN stops with a message.
                string vin = "";
                Entry edi = Tools.EditCellEntry(tableG, 1, "vin");
                if (edi != null)
                {
                    vin = edi.Text;
                }
                if (vin == "")
                {
                    Error("Вы не указали номер VIN для идентификации автомобиля");
                    return;
                }
                var el = new ElCats();
                // The VIN search opens the section tree with a fixed producer id.
                el.Prepare(4, "Каталог", new Dictionary<string, object>() { { "vin", vin }, { "producerid", 111 } }, null, PlatformApp.ScreenShot());
                Navigation.PushAsync(el);
            }

            // список с параметрами
            if (gflag == 2)
            {
                var el = new ElCats();
                // Passes all wizard parameters, including lastssd, to the vehicle list.
                el.Prepare(3, "Выбор автомобиля", gDic, null, PlatformApp.ScreenShot());
                Navigation.PushAsync(el);
            }
        }
        /// <summary>
        /// Maps the reply's applicability attribute to a number: FULLY gives 1, NONAPPLICABLE 2,
        /// PARTIAL 3. Any other value, or no result node, gives 0. dat must hold Catalog and ssd,
        /// as a vehicle from VinFind does.
        /// </summary>
        public void FindApplicability(string oem, Dictionary<string, object> dat, Action<int> res, Action<string> err)
        {
            SendRequest("GetOEMPartApplicability:Locale=ru_RU|OEM=" + oem + "|Localized=true|Catalog=" + Tools.DicValueString(dat, "Catalog") + "|ssd=" + Tools.DicValueString(dat, "ssd"), (st) =>
            {
                Dictionary<string, object> root;
                ParceResult(st, "GetOEMPartApplicability", true, false, out root);
                int r = 0;
                if (root != null)
                {
                    if (Tools.DicValueString(root, "applicability") == "FULLY")
                    {
                        r = 1;
                    }
                    if (Tools.DicValueString(root, "applicability") == "NONAPPLICABLE")
                    {
                        r = 2;
                    }
                    if (Tools.DicValueString(root, "applicability") == "PARTIAL")
                    {
                        r = 3;
                    }
                }
                res(r);
            }, err);
        }
        public void CheckOEMForVin(string oem, string vin)
        {
            // Dots and dashes are removed from the part number: "12-345.67" becomes "1234567".
            oem = oem.Replace(".", "");
            oem = oem.Replace("-", "");
            // The spinner and dialogs use Tools.CurrentPage, not this instance.
            Tools.Waiting((ContentPage)Tools.CurrentPage(), true);
            VinFind(vin, ok: (ok) =>
            {
                // Applicability is checked only when the VIN identifies exactly one vehicle; zero
                // or several give an error message.
                if (ok.Count != 1)
                {
                    Tools.Waiting((ContentPage)Tools.CurrentPage(), false);
                    App.MessageDialog(Tools.CurrentPage(), "Ошибка", "В оригинальном каталоге не удалось идентифицировать ваш автомобиль по VIN номеру");
                    return;
                }
                FindApplicability(oem, ok[0], (res) =>
                {
                    Tools.Waiting((ContentPage)Tools.CurrentPage(), false);
                    if (res == 0)
                    {
                        App.MessageDialog(Tools.CurrentPage(), "Применимость", "Не удалось определить подходит ли данный артикул к указанному автомобилю");
                    }
                    if (res == 1)
                    {
                        App.MessageDialog(Tools.CurrentPage(), "Применимость", "Данный артикул ПОДХОДИТ к указанному автомобилю");
                    }
                    if (res == 2)
                    {
                        App.MessageDialog(Tools.CurrentPage(), "Применимость", "Данный артикул НЕ ПОДХОДИТ к указанному автомобилю");
                    }
                    if (res == 3)
                    {
                        App.MessageDialog(Tools.CurrentPage(), "Применимость", "В автомобиле может присутствовать данный артикул, но наличие применимости НЕ ПОДТВЕРЖДЕНО");
                    }
                }, (err) =>
                {
                    Tools.Waiting((ContentPage)Tools.CurrentPage(), false);
                    App.MessageDialog(Tools.CurrentPage(), "Ошибка", App.Message(err));
                });
            }, err: (err) =>
            {
                Tools.Waiting((ContentPage)Tools.CurrentPage(), false);
                App.MessageDialog(Tools.CurrentPage(), "Ошибка", App.Message(err));
            });
        }
    }
}
