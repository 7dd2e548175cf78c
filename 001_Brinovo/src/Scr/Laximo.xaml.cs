/*
 * Drives a multi-screen browser for an original parts catalog in which one page class plays eight
 * roles, picked by the mode number given to Prepare: VIN entry, brand list, parameter wizard,
 * vehicle list, category tree, unit list, picture scheme with tappable points, and part list. Data
 * comes from a SOAP service: SendRequest wraps and signs a command string, SendSoapContent posts
 * it, and MethodNode with the Extract helpers turn the reply's inner XML into lists of string
 * dictionaries. OnAppearing runs the mode's reload. Rows keep their record as JSON in the cell
 * key, and OnRowClick acts on it or pushes a new instance in the next mode.
 */
using System;
using System.Net.Http;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Linq;
using System.Security.Cryptography;
using Xamarin.Essentials;
using Common;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Laximo : ContentPage
    {
        /// <summary>
        /// Screen mode set by Prepare, 0 through 7; most handlers branch on it, so one instance
        /// behaves as a single screen for its whole life.
        /// </summary>
        int gflag;
        /// <summary>
        /// Height of the search bar added in mode 4, plus one unit of spacing; zero in other modes.
        /// It is added to the table's top and subtracted from its height.
        /// </summary>
        int gsearchheight;
        /// <summary>
        /// Filter text taken from the search entry when search is confirmed and emptied on cancel;
        /// Flag4RowClick reuses it when expanding a folder, so the newly shown children obey the
        /// same filter.
        /// </summary>
        string gFilter;
        /// <summary>
        /// Per-page copy of the dictionary passed to Prepare. It holds this screen's request inputs
        /// (catalog, vehicleid, ssd, code, vin and so on) and is extended with page state such as
        /// lastssd, caption and activenum.
        /// </summary>
        Dictionary<string, object> gDic;
        /// <summary>
        /// Working record list: the category tree in depth-first order in mode 4, the parts of one
        /// unit in modes 6 and 7. In mode 6 each part also gets a "map" list of rectangles, and the
        /// same list object is handed to the mode 7 page it opens.
        /// </summary>
        List<Dictionary<string, object>> gList;
        /// <summary>
        /// False until OnAppearing has run once; it keeps most modes from refetching when the user
        /// comes back from a pushed page. Modes 5 and 7 ignore it and rebuild on every appearance.
        /// </summary>
        bool gstarting;
        /// <summary>
        /// Layout position of gimage captured when a pan starts; each pan update is applied as an
        /// offset from this point, not from the image's current position.
        /// </summary>
        Point gpoint;
        /// <summary>
        /// Pixel size of the downloaded scheme picture; map rectangles arrive in these pixel
        /// coordinates and are scaled down to screen units in Flag6UpdateMap.
        /// </summary>
        Size gMapSize;
        /// <summary>
        /// Code on the picture of the point currently drawn in the active color, so the next
        /// selection can restore that point first.
        /// </summary>
        string gActivePoint;
        /// <summary>
        /// One-shot flag raised at pan start (and briefly by the point tap handler); the first
        /// Running update of a pan consumes it to decide whether this pan may move the picture.
        /// </summary>
        bool gwastouchetd;
        /// <summary>
        /// Whether the current pan moves the picture; cleared when the very first movement update
        /// already exceeds 30 units on either axis.
        /// </summary>
        bool gcanscroll;
        /// <summary>
        /// In mode 7 it receives the chosen code; in mode 5 Prepare replaces whatever was passed
        /// with its own handler.
        /// </summary>
        Action<string> gAction; //Дополним данные и отдадим действие вызывающей странице
        /// <summary>
        /// Chooses the quick-group tree over the regular category tree in mode 4; this switches
        /// both the request and the id and parent field names used by the tree helpers. The commit
        /// button toggles it.
        /// </summary>
        bool gQuickCatalog;
        /// <summary>
        /// Height reserved for the bottom tab bar in the modes that show it, subtracted when laying
        /// out the table and the bottom button.
        /// </summary>
        int gTabBarHeight;

        /// <summary>
        /// The navigation bar is hidden because the page draws its own caption row; layout is
        /// redone on every size change through Resize.
        /// </summary>
        public Laximo()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            SizeChanged += (sender, e) => Resize();
        }

        /// <summary>
        /// In mode 6 the table is hidden and the picture and gesture pad are laid out instead;
        /// other modes place the table under the caption and the optional search bar. The bottom
        /// button is rebuilt with the current width on every resize.
        /// </summary>
        void Resize()
        {
            App.SwipeResize(this);
            //Подправим заголовок
            App.AlignCaption(back, caption, commit);

            if (gflag != 6)
            {
                AbsoluteLayout.SetLayoutBounds(tableG, new Rectangle(0, Tools.TopGrid + gsearchheight, Width, Height - Tools.TopGrid - gsearchheight));
            }
            else
            {
                Flag6Resize();
            }

            //Кнопка внизу
            App.ImageButton(main2, "btn", "Найти транспортное средство", Tools.FontMedium, new Rectangle(10, 5, Width - 20, 40), OnBottomClick, true);

        }

        /// <summary>
        /// Must be called before the page is pushed: it records the mode, copies the input
        /// dictionary (null gives an empty one) so added keys do not reach the caller's dictionary,
        /// and sets up caption, buttons and mode-specific controls. Loading waits for OnAppearing.
        /// Example: mode 3 with {"vin": "X"} only sets the caption here; on appearing it runs
        /// VehicleFind for X.
        /// </summary>
        public void Prepare(int flag, string cap, Dictionary<string, object> dic, Action<string> ac, byte[] pshot)
        {
            // Bottom button, picture and gesture pad start hidden; the mode branches below and the
            // reload methods show the ones a screen needs.
            main2.IsVisible = false;
            gimage.IsVisible = false;
            gpad.IsVisible = false;

            gAction = ac;

            gflag = flag;
            if (dic != null)
                gDic = new Dictionary<string, object>(dic);
            else
                gDic = new Dictionary<string, object>();

            tableG.RowDeviderHide = true;
            tableG.HeaderHide = true;
            tableG.FooterHide = true;

            gsearchheight = 0;

            //Порядок событий!!!
            if (flag == 1) Tools.ToEvent("OriginSelectBrand");
            if (flag == 4) Tools.ToEvent("OriginStartSearch");

            //Готовим боковое меню
            App.SwipePrepare(swipeback, pshot);


            // The chosen catalog's brand is stored app-wide so Translate can prefer brand-specific
            // translations on this and all later pages.
            if (flag == 2)
                App.LaximoBrand = Tools.DicValueString(gDic, "brand");

            if (flag == 0 || flag == 1 || flag == 2 || flag == 3 || flag == 5)
            {
                caption.Text = cap;
                App.UpdateColor(main, "cap_back.png");
            }

            // Mode 4 shows a second caption button, which toggles quick groups, and a search line;
            // the returned search height plus one shifts the table down.
            if (flag == 4)
            {
                caption.Text = cap;
                App.UpdateColor(main, "cap_back.png", "cap_change.png");
                Dictionary<string, object> searchdic = new Dictionary<string, object>();
                searchdic["leftimage"] = Tools.ColorScheme + "text_search.png";
                searchdic["searchtextcolor"] = Tools.ColorCaption;
                searchdic["placeholder"] = "Например: кондиционер";
                searchdic["value"] = App.gSearchString;
                searchdic["top"] = Tools.TopGrid;
                searchdic["cancelbutton"] = true;
                searchdic["cancelcolor"] = Tools.ColorCaption;
                searchdic["rightbutton"] = "text_go.png";

                gsearchheight = App.SearchLine(main, searchdic, OnSearchChanged, OnSearchClick) + 1;

                Utils.FindByClassName(main, "right").IsVisible = true;
            }

            // The handler receives "row|code", where row indexes a cell of the first table
            // section. It stores the code as activenum and replays a click on that row, which for
            // a unit row opens its scheme with that point active. Example: "3|12" clicks row 3 and
            // the scheme opens with point 12 active.
            if (flag == 5)
            {
                gAction = (st) =>
                {
                    String[] split = st.Split('|');

                    Int32 rownum = Convert.ToInt32(split[0]);
                    gDic["activenum"] = split[1];

                    OnRowClick(tableG.Root[0][rownum], null);

                };
            }

            // The caption is kept in gDic so the part list page opened from the commit button can
            // reuse it; gestures are attached once here.
            if (flag == 6)
            {
                caption.Text = cap;
                gDic["caption"] = cap;
                App.UpdateColor(main, "cap_back.png", "cap_list.png");
                Utils.FindByClassName(main, "right").IsVisible = true;

                gimage.IsVisible = true;
                gpad.IsVisible = true;

                ZoomInit();
            }

            // The part list is the "data" entry, the very list object the scheme page holds.
            if (flag == 7)
            {
                App.UpdateColor(main, "cap_back.png", "cap_plane.png");
                Utils.FindByClassName(main, "right").IsVisible = true;
                gList = (List<Dictionary<string, object>>)Tools.DicValue(gDic, "data");
            }


            // Every mode except 0 and 6 gets the bottom tab bar and reserves its height.
            gTabBarHeight = 0;
            if (flag == 1 || flag == 2 || flag == 3 || flag == 4 || flag == 5 || flag == 7)
            {
                App.PrepareTab(this, main, null, back, tableG);
                AbsoluteLayout tabbar = (AbsoluteLayout)Utils.FindByClassName(main, "tabbar");
                gTabBarHeight = App.BottomTabBar;
            }
        }

        //Переключение цвета для выбранной точки и очистка предыдущих
        void Flag6PointSelect(string key, bool active)
        {
            // Recolors the rectangles and labels of one code. Active sets the active color with
            // black text and remembers the key; inactive restores the highlight color if the code
            // is in hilitenum, else the default color, with white text. Class ids follow the
            // "point{code}|{n}" form created in Flag6UpdateMap.
            if (active) gActivePoint = key;

            foreach (View v in gpad.Children)
            {
                // Only point numbers 1 through 9 of a code are checked here.
                for (Int32 i = 1; i <= 9; i++)
                {
                    string ckey = "point" + key + "|" + i.ToString();
                    if (v.ClassId == ckey)
                    {
                        if (active)
                        {
                            ((Frame)v).BackgroundColor = Color.FromHex("FFAC35");
                        }
                        else
                        {
                            List<string> hilite = (List<string>)Tools.DicValue(gDic, "hilitenum");
                            if (hilite != null)
                            {
                                if (hilite.IndexOf(key) >= 0)
                                {
                                    ((Frame)v).BackgroundColor = Color.FromHex("1ABC9C");
                                }
                                else
                                {
                                    ((Frame)v).BackgroundColor = Color.FromHex("0F498F");
                                }
                            }
                            else
                            {
                                ((Frame)v).BackgroundColor = Color.FromHex("0F498F");
                            }
                        }
                    }

                    if (v.ClassId == "label" + ckey)
                    {
                        if (active)
                        {
                            ((Label)v).TextColor = Color.Black;
                        }
                        else
                        {
                            ((Label)v).TextColor = Color.White;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Pan and pinch are attached to the gesture pad laid over the picture, not to the picture
        /// itself. Prepare calls this once in mode 6; a second call would add a second set of
        /// handlers.
        /// </summary>
        void ZoomInit()
        {
            PanGestureRecognizer pgr = new PanGestureRecognizer();

            pgr.PanUpdated += (sender, e) =>
            {
                if (e.StatusType == GestureStatus.Started)
                {
                    // Running updates report TotalX/TotalY as totals since the start, so the start
                    // position is saved to add them to.
                    gpoint = new Point(gimage.X, gimage.Y);
                    gwastouchetd = true;
                    gcanscroll = true;
                    PlatformApp.OutputDebugString("********************");
                }
                if (e.StatusType == GestureStatus.Running)
                {
                    double tx = e.TotalX, ty = e.TotalY;

                    // Only the first Running update decides: if the finger had already moved more
                    // than 30 units by then, the whole pan is ignored until the next start.
                    if (gwastouchetd)
                    {
                        PlatformApp.OutputDebugString("****-" + tx.ToString("F0") + "x" + ty.ToString("F0"));
                        gwastouchetd = false;
                        if (Math.Abs(tx) > 30 || Math.Abs(ty) > 30)
                        {
                            gcanscroll = false;
                        }
                    }

                    if (!gcanscroll) return;



                    // Scale grows the view around its center, so the scaled left edge sits at X +
                    // (W − W·s)/2. The four tests keep the left edge at or left of 0, the right
                    // edge at or right of the page width, the top at or above TopGrid and the
                    // bottom at or below the page height. Example: W=400, s=2, start X=0, drag
                    // tx=300 gives a left edge of 100, so tx becomes 200 and the edge stays at 0.
                    if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + (gpoint.X + tx) > 0)
                    {
                        tx = -((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X);
                    }
                    // When the scaled picture is no wider than the page both tests fire and this
                    // one wins. At scale 1 with the picture as wide as the page, tx becomes
                    // −gpoint.X and the picture stays in place.
                    if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + (gpoint.X + tx) + gimage.Width * gimage.Scale < Width)
                    {
                        tx = Width - ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X + gimage.Width * gimage.Scale);
                    }

                    if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + (gpoint.Y + ty) > Tools.TopGrid)
                    {
                        ty = Tools.TopGrid - ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y);
                    }
                    if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + (gpoint.Y + ty) + gimage.Height * gimage.Scale < Height)
                    {
                        ty = Height - ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y + gimage.Height * gimage.Scale);
                    }

                    // The point overlays are not children of the picture, so their positions are
                    // recomputed from the new picture bounds after every move.
                    AbsoluteLayout.SetLayoutBounds(gimage, new Rectangle(gpoint.X + tx, gpoint.Y + ty, gimage.Width, gimage.Height));

                    Flag6UpdateMap(false, Tools.DicValueString(gDic, "activenum"), (List<string>)Tools.DicValue(gDic, "hilitenum"));
                }
            };

            PinchGestureRecognizer pigr = new PinchGestureRecognizer();

            // e.Scale is a ratio for this update only, so it is multiplied into the current scale;
            // a result outside 1 (inclusive) to 5 (exclusive) is dropped, and the position is
            // reclamped either way. Example: at 4.5 an update of 1.2 would give 5.4 and is
            // ignored.
            pigr.PinchUpdated += (sender, e) =>
            {
                PlatformApp.OutputDebugString("e=" + e.Scale.ToString());

                if (gimage.Scale * e.Scale >= 1 && gimage.Scale * e.Scale < 5)
                {
                    gimage.Scale = gimage.Scale * e.Scale;
                }

                CorrectScale();
            };

            // Both recognizers sit on the pad, which Flag6Resize stretches over the whole page.
            gpad.GestureRecognizers.Add(pgr);
            gpad.GestureRecognizers.Add(pigr);

        }

        /// <summary>
        /// The same clamp as the pan handler, applied to the current position with no drag offset,
        /// for use after a scale change; it then redraws the points. Example: W=400, page width
        /// 400, scale 1.5, X=0: left edge −100 and right edge 500 are both inside the limits, so X
        /// stays 0.
        /// </summary>
        void CorrectScale()
        {
            double lx = gimage.X, ly = gimage.Y;

            if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + lx > 0)
            {
                lx = -((gimage.Width - gimage.Width * gimage.Scale) / 2);
            }
            if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gimage.Width * gimage.Scale + lx < Width)
            {
                lx = Width - ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gimage.Width * gimage.Scale);
            }

            if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + ly > Tools.TopGrid)
            {
                ly = Tools.TopGrid - (gimage.Height - gimage.Height * gimage.Scale) / 2;
            }
            if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gimage.Height * gimage.Scale + ly < Height)
            {
                ly = Height - ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gimage.Height * gimage.Scale);
            }


            AbsoluteLayout.SetLayoutBounds(gimage, new Rectangle(lx, ly, gimage.Width, gimage.Height));

            Flag6UpdateMap(false, Tools.DicValueString(gDic, "activenum"), (List<string>)Tools.DicValue(gDic, "hilitenum"));
        }

        void OnSearchChanged(string st)
        {
        }

        /// <summary>
        /// The search line reports actions by name: the right button and keyboard completion take
        /// the entry text, cancel clears it. Mode 4 re-renders the tree after any action, including
        /// ones that leave the filter unchanged.
        /// </summary>
        void OnSearchClick(string st)
        {
            if (st == "rightbutton" || st == "complete")
            {
                Entry search = (Entry)Utils.FindByClassName(Utils.FindByClassName(main, "searchpan"), "edit");
                gFilter = search.Text;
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
        /// The signature is the MD5 digest of the request text followed by the password, written as
        /// lowercase hex with two digits per byte, so it is always 32 characters. Any failure is
        /// rethrown with the original as the inner exception.
        /// </summary>
        string calculateHMAC(string request, string pass)
        {
            try
            {
                string json = string.Format("{0}{1}", request, pass);

                MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
                byte[] hashedDataBytes = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(json));
                StringBuilder derivedHashBuilder = new StringBuilder();
                for (int i = 0; i < hashedDataBytes.Length; i++)
                {
                    derivedHashBuilder.Append(hashedDataBytes[i].ToString("x2"));
                }

                return derivedHashBuilder.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("Problem on HMAC calculating", ex);
            }
        }


        /// <summary>
        /// Posts the envelope as text/xml and hands the raw reply to ok, or a message to err. The
        /// body is read before EnsureSuccessStatusCode so that on an error status the reply text
        /// can still go to Utils.HttpException. Because ok runs inside the try, an exception thrown
        /// while a callback parses the reply is also caught and reported as the generic send error.
        /// Being async void, it cannot be awaited; callers continue at once.
        /// </summary>
        async void SendSoapContent(string url, string cont, Action<string> ok, Action<string> err)
        {
            DateTime start = DateTime.Now;
            StringContent cnt = new StringContent(cont, Encoding.UTF8, "text/xml");
            String content = null;
            try
            {
                HttpClient hc = new HttpClient();
                hc.BaseAddress = new Uri(url);
                HttpRequestMessage req = new HttpRequestMessage();
                req.Headers.Add("Accept", "*/*");
                req.Headers.Add("SOAPAction", "http://WebCatalog.Kito.ec");
                req.Method = HttpMethod.Post;
                req.Content = cnt;
                req.RequestUri = new Uri(url);
                HttpResponseMessage response = await hc.SendAsync(req);
                content = await response.Content.ReadAsStringAsync();
                response.EnsureSuccessStatusCode();
                ok(content);
            }
            catch (Exception ex)
            {
                if (ex is HttpRequestException)
                {
                    string rez = Utils.HttpException((HttpRequestException)ex, content, url, "POST", cont, start);
                    err(rez);
                }
                else if (ex is TaskCanceledException)
                {
                    err?.Invoke("Операция прервана из-за таймаута. Возможно плохое соединение с интернетом.");
                }
                else
                {
                    err("Произошла ошибка при отправке запроса");
                }
            }
        }

        /// <summary>
        /// Builds the QueryDataLogin SOAP envelope: the command string is XML-escaped into the
        /// request element, and the hmac is computed over the unescaped command plus the password.
        /// Credentials come from App.LaximoDic and the endpoint from App.gLaximoUrl. Commands take
        /// the form "Name:Key=Value|Key=Value", as the request helpers below build them.
        /// </summary>
        void SendRequest(string body, Action<string> ok, Action<string> err)
        {
            //Подготовка запроса
            string login = Tools.DicValueString(App.LaximoDic, "login");
            string pass = Tools.DicValueString(App.LaximoDic, "pass");
            string hmac = calculateHMAC(body, pass);

            string request = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC= \"http://schemas.xmlsoap.org/soap/encoding/\">" +
                " <SOAP-ENV:Body>" +
                "<ns5692:QueryDataLogin xmlns:ns5692=\"http://WebCatalog.Kito.ec\">" +
                "<request xsi:type=\"xsd:string\">" + System.Security.SecurityElement.Escape(body) + "</request>" +
                "<login xsi:type=\"xsd:string\">" + login + "</login>" +
                "<hmac xsi:type=\"xsd:string\">" + hmac + "</hmac>" +
                "</ns5692:QueryDataLogin>" +
                "</SOAP-ENV:Body>" +
                "</SOAP-ENV:Envelope>";

            //сама отправка
            SendSoapContent(App.gLaximoUrl, request, ok, err);
        }

        /// <summary>
        /// Returns the first direct child whose local name matches, so namespace prefixes such as
        /// SOAP-ENV are ignored; null when there is none. Only one level is searched.
        /// </summary>
        XElement XmlGetNode(XElement par, string nm)
        {
            foreach (XElement xn in par.Elements())
            {
                if (xn.Name.LocalName == nm)
                {
                    return xn;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks Envelope, Body, QueryDataLoginResponse and return, and gives back the text of that
        /// last element, which is itself an XML document; null when any step is missing. DTDs are
        /// ignored and no external resolver is used.
        /// </summary>
        string SoapResponse(string st)
        {
            MemoryStream xos = new MemoryStream(Encoding.UTF8.GetBytes(st));
            XElement xn = XDocument.Load(XmlReader.Create(xos, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null })).Root;

            if (xn == null) return null;

            xn = XmlGetNode(xn, "Body");
            if (xn == null) return null;
            xn = XmlGetNode(xn, "QueryDataLoginResponse");
            if (xn == null) return null;
            xn = XmlGetNode(xn, "return");
            if (xn == null) return null;
            return xn.Value;
        }

        /// <summary>
        /// Parses the text from SoapResponse as a second XML document and returns the child of its
        /// root named after the command's result element, for example ListCatalogs, or null when
        /// that child is absent.
        /// </summary>
        XElement MethodNode(string st, string method)
        {
            string med = SoapResponse(st);

            MemoryStream xos = new MemoryStream(Encoding.UTF8.GetBytes(med));
            XElement xn = XDocument.Load(XmlReader.Create(xos, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null })).Root;

            if (xn == null) return null;

            return XmlGetNode(xn, method);
        }

        /// <summary>
        /// Flattens an element into a dictionary: "nodename" holds its local name and each
        /// attribute becomes a string entry, so an attribute called nodename would overwrite it.
        /// With attrname, child elements become the "attributes" list: plain attribute
        /// dictionaries, or with subdetail one more ExtractDic level with attrname on. With
        /// options, the children of an &lt;options&gt; child become the "options" list; the key is
        /// absent when that element is missing.
        /// </summary>
        Dictionary<string, object> ExtractDic(XElement xn, bool attrname, bool options, bool subdetail)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();

            dic["nodename"] = xn.Name.LocalName;

            foreach (XAttribute xat in xn.Attributes())
            {
                dic[xat.Name.LocalName] = xat.Value;
            }

            if (attrname)
            {
                List<Dictionary<string, object>> attr = new List<Dictionary<string, object>>();
                foreach (XElement xat in xn.Elements())
                {
                    if (subdetail)
                    {
                        Dictionary<string, object> subdic = ExtractDic(xat, true, false, false);
                        attr.Add(subdic);
                    }
                    else
                    {
                        Dictionary<string, object> a = new Dictionary<string, object>();
                        a["nodename"] = xat.Name.LocalName;
                        foreach (XAttribute xat2 in xat.Attributes())
                        {
                            a[xat2.Name.LocalName] = xat2.Value;
                        }
                        attr.Add(a);
                    }
                }
                dic["attributes"] = attr;
            }

            if (options)
            {
                List<Dictionary<string, object>> opt = new List<Dictionary<string, object>>();
                // узел <options>
                XElement xopt = XmlGetNode(xn, "options");
                if (xopt != null)
                {
                    //количество <option>
                    foreach (XElement xo in xopt.Elements())
                    {
                        //перебор атрибутов
                        Dictionary<string, object> adic = new Dictionary<string, object>();
                        foreach (XAttribute xat in xo.Attributes())
                        {
                            adic[xat.Name.LocalName] = xat.Value;
                        }
                        opt.Add(adic);
                    }
                    dic["options"] = opt;
                }
            }

            return dic;
        }

        /// <summary>
        /// One dictionary per direct child, all built with the same flags; an element without
        /// children gives an empty list.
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
        /// Pre-order walk: each node's attributes are copied, the parent's key value is written
        /// under parentfield, and "childrens" records whether the node has child elements. Only
        /// nodes with a non-empty key and a quickgroupid other than "" or "0" are kept, yet
        /// children of skipped nodes are still visited and get that node's key value as parent.
        /// Example: root without id, then group 10, then group 11 gives [10 with the root's key as
        /// parent, 11 with parent "10"].
        /// </summary>
        void ExtractTreeItem(XElement node, string keyfield, string parentfield, string parent, ref List<Dictionary<string, object>> li)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();

            foreach (XAttribute xat in node.Attributes())
            {
                dic[xat.Name.LocalName] = xat.Value;
            }

            dic[parentfield] = parent;

            int countel = node.Elements().Count();
            dic["childrens"] = countel > 0;
            if (Tools.DicValueString(dic, keyfield) != "" && Tools.DicValueString(dic, "quickgroupid") != "" && Tools.DicValueString(dic, "quickgroupid") != "0")
            {
                li.Add(dic);
            }

            foreach (XElement xn in node.Elements())
            {
                ExtractTreeItem(xn, keyfield, parentfield, Tools.DicValueString(dic, keyfield), ref li);
            }
        }

        /// <summary>
        /// The root is given parent "0", the value Flag4Folders treats as top level.
        /// </summary>
        List<Dictionary<string, object>> ExtractTree(XElement node, string keyfield, string parentfield)
        {
            List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();

            ExtractTreeItem(node, keyfield, parentfield, "0", ref li);

            return li;
        }


        /// <summary>
        /// Returns the result element's children as dictionaries and, through root, the element's
        /// own attributes, which FindApplicability reads. When the element is missing the list is
        /// empty and root is null.
        /// </summary>
        List<Dictionary<string, object>> ParceResult(string st, string method, bool attrname, bool options, out Dictionary<string, object> root)
        {
            List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
            XElement method_node = MethodNode(st, method);
            root = null;
            if (method_node == null)
            {
                return li;
            }
            root = ExtractDic(method_node, false, false, false);
            return ExtractList(method_node, attrname, options);
        }

        /// <summary>
        /// The waiting indicator is cleared first. If App.CheckAuthorize returns true, no dialog is
        /// shown; otherwise the message goes through App.Message into a dialog. The reload requests
        /// of every mode use this as their err callback.
        /// </summary>
        async void Error(string message)
        {
            Tools.Waiting(this, false);
            if (await App.CheckAuthorize(main, this)) return;
            App.MessageDialog(this, "Ошибка", App.Message(message));
        }

        /// <summary>
        /// A completed side swipe closes the page through App.CloseWindow.
        /// </summary>
        void OnSwipe(Object sender, PanUpdatedEventArgs e)
        {
            App.OnSwipe(this, sender, e, (sender2, e2) =>
            {
                App.CloseWindow(this);
            });
        }

        /// <summary>
        /// The commit button means something different per mode: mode 4 toggles quick groups and
        /// reloads, mode 6 opens the part list (mode 7) sharing gList with OnFlag6SelectNum as
        /// callback, and mode 7 returns to the scheme. Setting IsEnabled false stops further taps
        /// until the page is gone; OnAppearing turns it back on.
        /// </summary>
        public void OnMenuClick(object sender, EventArgs e)
        {
            if (sender == back)
            {
                IsEnabled = false;
                Navigation.PopAsync();
            }
            if (sender == commit && gflag == 4)
            {
                gQuickCatalog = !gQuickCatalog;
                Flag4Reload();
            }
            if (sender == commit && gflag == 6)
            {
                Laximo ct = new Laximo();
                ct.Prepare(7, Tools.DicValueString(gDic, "caption"), new Dictionary<string, object> { { "data", gList }, { "Catalog", Tools.DicValueString(gDic, "Catalog") } }, OnFlag6SelectNum, PlatformApp.ScreenShot());
                Navigation.PushAsync(ct);
            }
            if (sender == commit && gflag == 7)
            {
                Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Runs on first show and after each return to this page. Most modes load only the first
        /// time, which keeps expanded folders and wizard state; mode 5 reloads every time, and mode
        /// 7 rebuilds from gList with the "key" code so the selected part is highlighted and
        /// scrolled to. For tab-bar modes the table leaves 65 units plus the bottom inset free.
        /// </summary>
        protected override void OnAppearing()
        {
            IsEnabled = true;
            if (gflag == 0 && !gstarting) Flag0Reload();
            if (gflag == 1 && !gstarting) Flag1Reload();
            if (gflag == 2 && !gstarting) Flag2Reload();
            if (gflag == 3 && !gstarting) Flag3Reload();
            if (gflag == 4 && !gstarting) Flag4Reload();
            if (gflag == 5) Flag5Reload();
            if (gflag == 6 && !gstarting) Flag6Reload();
            if (gflag == 7) Flag7Update(Tools.DicValueString(gDic, "key"));

            if (gflag == 1 || gflag == 2 || gflag == 3 || gflag == 4 || gflag == 5 || gflag == 7)
            {
                App.PrepareTab(this, main, null, back, tableG);
                AbsoluteLayout.SetLayoutBounds(tableG, new Rectangle(0, Tools.TopGrid + gsearchheight, Width, Height - Tools.TopGrid - gsearchheight - 65 - Tools.BottomWindow));
            }

            gstarting = true;
        }

        /// <summary>
        /// Looks up vehicles by VIN, each result carrying its attributes list; CheckOEMForVin is
        /// its caller.
        /// </summary>
        void VinFind(string vin, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            SendRequest("FindVehicleByVIN:Locale=ru_RU|VIN=" + vin + "|Localized=true", (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> res = ParceResult(st, "FindVehicleByVIN", true, false, out root);
                ok(res);

            }, err);
        }

        /// <summary>
        /// Sends the text as IdentString to FindVehicle rather than using FindVehicleByVIN; mode 3
        /// uses this path for the entered VIN.
        /// </summary>
        void VehicleFind(string vin, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            SendRequest("FindVehicle:Locale=ru_RU|IdentString=" + vin + "|Localized=true", (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> res = ParceResult(st, "FindVehicle", true, false, out root);
                ok(res);

            }, err);
        }


        /// <summary>
        /// Lists catalogs with an empty ssd; mode 1 shows each record's name and passes the whole
        /// record on to mode 2.
        /// </summary>
        void CatalogList(Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            SendRequest("ListCatalogs:Locale=ru_RU|ssd=", (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> res = ParceResult(st, "ListCatalogs", false, false, out root);
                ok(res);

            }, err);
        }

        /// <summary>
        /// First wizard step for a catalog: one record per parameter with its current value, an ssd
        /// when the row can advance directly, and an options list of choices.
        /// </summary>
        void Wizard2(string catid, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            SendRequest("GetWizard2:Locale=ru_RU|Catalog=" + catid + "|Localized=true", (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> res = ParceResult(st, "GetWizard2", false, true, out root);
                ok(res);

            }, err);
        }

        /// <summary>
        /// Sends the ssd of the chosen value and returns the previousStep records followed by the
        /// currentStep record. A missing result element gives an empty list.
        /// </summary>
        void Wizard2Next(string catid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            SendRequest("GetWizardNextStep2:Locale=ru_RU|Catalog=" + catid + "|ssd=" + ssd, (st) =>
            {
                List<Dictionary<string, object>> res = new List<Dictionary<string, object>>();
                XElement node = MethodNode(st, "GetWizardNextStep2");

                if (node == null)
                {
                    ok(res);
                    return;
                }

                XElement previousstep = XmlGetNode(node, "previousStep");
                if (previousstep != null)
                {
                    res = ExtractList(previousstep, false, true);
                }

                XElement step = XmlGetNode(node, "currentStep");
                if (step != null)
                {
                    Dictionary<string, object> dic = ExtractDic(step, false, true, false);
                    res.Add(dic);
                }

                ok(res);

            }, err);
        }

        /// <summary>
        /// Lists vehicles matching the wizard state carried in ssd, which mode 2 stored as lastssd.
        /// </summary>
        void Wizard2Find(string catid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            SendRequest("FindVehicleByWizard2:Locale=ru_RU|Catalog=" + catid + "|ssd=" + ssd + "|Localized=true", (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> res = ParceResult(st, "FindVehicleByWizard2", true, false, out root);
                ok(res);

            }, err);
        }

        /// <summary>
        /// With CategoryId=-1 the reply is treated as one flat list linked by parentcategoryid,
        /// which Flag4Reload orders with SortTree before display.
        /// </summary>
        void ListCategories(string catid, string vehicleid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            SendRequest("ListCategories:Locale=ru_RU|Catalog=" + catid + "|VehicleId=" + vehicleid + "|CategoryId=-1|ssd=" + ssd, (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> res = ParceResult(st, "ListCategories", false, false, out root);
                ok(res);

            }, err);
        }

        /// <summary>
        /// The nested groups in the reply are flattened pre-order by ExtractTree with quickgroupid
        /// as the key, so no extra sorting is needed.
        /// </summary>
        void QuickListCategories(string catid, string vehicleid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            SendRequest("ListQuickGroup:Locale=ru_RU|Catalog=" + catid + "|VehicleId=" + vehicleid + "|ssd=" + ssd, (st) =>
            {
                XElement method_node = MethodNode(st, "ListQuickGroups");
                List<Dictionary<string, object>> res = ExtractTree(method_node, "quickgroupid", "parentquickgroupid");
                ok(res);
            }, err);
        }

        /// <summary>
        /// The reply is three levels deep: rows of the result hold units, and units hold details.
        /// Each unit becomes a dictionary with a "detail" list, and each detail carries its child
        /// elements as "attributes" through the subdetail path.
        /// </summary>
        void QuickListUnits(string catid, string vehicleid, string ssd, string quickgroupid, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            SendRequest("ListQuickDetail:Locale=ru_RU|Catalog=" + catid + "|VehicleId=" + vehicleid + "|QuickGroupId=" + quickgroupid + "|ssd=" + ssd + "|Localized=true", (st) =>
            {
                XElement node = MethodNode(st, "ListQuickDetail");
                List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();

                if (node == null)
                {
                    ok(list);
                    return;
                }

                foreach (XElement row in node.Elements())
                {
                    foreach (XElement unit in row.Elements())
                    {
                        Dictionary<string, object> dic = ExtractDic(unit, false, false, false);
                        List<Dictionary<string, object>> details = new List<Dictionary<string, object>>();
                        foreach (XElement detail in unit.Elements())
                        {
                            Dictionary<string, object> dicdetail = ExtractDic(detail, true, false, true);
                            details.Add(dicdetail);
                        }
                        dic["detail"] = details;
                        list.Add(dic);
                    }
                }

                ok(list);

            }, err);
        }

        /// <summary>
        /// Units of one category; their image URLs contain a %size% placeholder that callers
        /// replace.
        /// </summary>
        void ListUnits(string catid, string vehicleid, string ssd, string categoryid, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            SendRequest("ListUnits:Locale=ru_RU|Catalog=" + catid + "|VehicleId=" + vehicleid + "|CategoryId=" + categoryid + "|ssd=" + ssd, (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> res = ParceResult(st, "ListUnits", false, false, out root);
                ok(res);

            }, err);
        }

        /// <summary>
        /// Parts of one unit with their attributes; the reply element is named ListDetailsByUnit.
        /// Each part's codeonimage links it to the rectangles from ListImageMapByUnit.
        /// </summary>
        void ListDetailByUnit(string catid, string unitid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            SendRequest("ListDetailByUnit:Locale=ru_RU|Catalog=" + catid + "|UnitId=" + unitid + "|Localized=true|ssd=" + ssd, (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> res = ParceResult(st, "ListDetailsByUnit", true, false, out root);
                ok(res);

            }, err);
        }


        /// <summary>
        /// Rectangles (x1, y1, x2, y2 in picture pixels) with the code they mark; this command
        /// sends no Locale.
        /// </summary>
        void ListImageMapByUnit(string catid, string unitid, string ssd, Action<List<Dictionary<string, object>>> ok, Action<string> err)
        {
            SendRequest("ListImageMapByUnit:Catalog=" + catid + "|UnitId=" + unitid + "|ssd=" + ssd, (st) =>
            {
                Dictionary<string, object> root;
                List<Dictionary<string, object>> res = ParceResult(st, "ListImageMapByUnit", false, false, out root);
                ok(res);
            }, err);
        }

        #region Flag0

        /// <summary>
        /// Builds the start screen: a title section and a section with the VIN entry, prefilled
        /// from the garage car when no vin was passed, plus two navigation rows. Android gets an
        /// empty first cell in each section. The bottom button is placed above the tab bar and the
        /// bottom inset.
        /// </summary>
        void Flag0Reload()
        {
            tableG.Root.Clear();

            TableSection s1 = new TableSection();
            if (Tools.isAndroid)
            {
                s1.Add(Tools.EmptyCell(1));
            }
            s1.Add(App.NewCell(3, "title", new Dictionary<string, object> { { "caption", "Каталог оригинальных запчастей" }, { "image", "mnu_start12.png" } }));
            tableG.Root.Add(s1);

            TableSection s2 = new TableSection();
            if (Tools.isAndroid)
            {
                s2.Add(Tools.EmptyCell(1));
            }

            if (Tools.DicValueString(gDic, "vin") == "")
                gDic["vin"] = Tools.DicValueString(App.Car, "Vin");

            s2.Add(Tools.EditCell(1, "vin", new Dictionary<string, object> { { "value", Tools.DicValueString(gDic, "vin") }, { "prefix", "VIN номер" }, { "placeholder", "00000000000000000" }, { "prefixstyle", "bold" }, { "rightimage", "text_photo.png" }, { "keyboard", "UPPER" }, { "splitter", true }, { "textcolor", Tools.ColorRight }, { "textstyle", "bigbold" } }, OnPhotoClick, null, OnVinComplete));

            s2.Add(App.NewCell(1, "car", new Dictionary<string, object> { { "caption", "Ваш гараж" }, { "detail", "Указать VIN автомобиля из вашего гаража" }, { "image", "mnu_garage.png" } }, true, true, OnRowClick));
            s2.Add(App.NewCell(1, "catalog", new Dictionary<string, object> { { "caption", "Каталог марок автомобилей" }, { "detail", "Открыть каталог марок автомобилей" }, { "image", "folder.png" } }, true, true, OnRowClick));


            tableG.Root.Add(s2);

            main2.IsVisible = true;

            AbsoluteLayout.SetLayoutBounds(tableG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - Tools.BottomWindow - gTabBarHeight));
            AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, Height - 50 - Tools.BottomWindow - gTabBarHeight, Width, 50 + Tools.BottomWindow + gTabBarHeight));
        }

        /// <summary>
        /// Completing the entry on the keyboard acts like tapping the bottom button.
        /// </summary>
        void OnVinComplete(object sender, EventArgs e)
        {
            OnBottomClick(null, null);
        }

        /// <summary>
        /// Asks for camera permission; when granted it opens the scanner modally and writes the
        /// recognized VIN into the entry cell, otherwise it shows an alert pointing to the
        /// settings.
        /// </summary>
        public void OnPhotoClick(object sender, EventArgs e)
        {
            PlatformApp.CamPermission((result) =>
            {
                if (result)
                {
                    Tools.ToEvent("ScanVin");
                    App.EntryUnfocus();

                    Photo p = new Photo();

                    p.Prepare(1, (vin, b) =>
                    {
                        Entry ed = Tools.EditCellEntry(tableG, 1, "vin");
                        if (ed != null) ed.Text = vin;
                    });

                    Navigation.PushModalAsync(p);
                }
                else
                {
                    Tools.CurrentPage().DisplayAlert("Камера", "Не удалось получить разрешение на работу с камерой. Проверьте разрешения в программе Настройка!", "OK");
                }
            });
        }

        #endregion

        #region Flag1

        /// <summary>
        /// Each catalog row's key is the whole record as JSON, so OnRowClick can hand it to mode 2
        /// unchanged. The splitter is drawn on all rows but the last (pos &lt; Count).
        /// </summary>
        void Flag1Reload()
        {
            Tools.Waiting(this, true);

            CatalogList((li) =>
            {
                Tools.Waiting(this, false);

                tableG.Root.Clear();
                TableSection s1 = new TableSection();
                Int32 pos = 0;
                foreach (Dictionary<string, object> l in li)
                {
                    pos++;
                    s1.Add(App.NewCell(1, Utils.JsonFromObject(l), new Dictionary<string, object> { { "caption", Tools.DicValueString(l, "name") }, { "splitter", pos < li.Count } }, true, true, OnRowClick));
                }
                tableG.Root.Add(s1);

            }, Error);
        }

        #endregion

        #region Flag2

        /// <summary>
        /// Values are cleaned by CorrectLaximo and empty ones shown as "-"; names go through
        /// Translate, and untranslated ones collect in transkeys for TranslateSend.
        /// </summary>
        void Flag2Reload()
        {
            Tools.Waiting(this, true);

            Wizard2(Tools.DicValueString(gDic, "code"), (li) =>
            {
                Tools.Waiting(this, false);
                main2.IsVisible = false;

                tableG.Root.Clear();
                TableSection s1 = new TableSection();
                Int32 pos = 0;
                List<Dictionary<string, object>> transkeys = new List<Dictionary<string, object>>();
                foreach (Dictionary<string, object> l in li)
                {
                    pos++;
                    string right = CorrectLaximo(Tools.DicValueString(l, "value"));
                    if (right == "") right = "-";
                    string caption = Translate(Tools.DicValueString(l, "name"), right, ref transkeys, false, App.TransListCar);
                    s1.Add(App.NewCell(1, Utils.JsonFromObject(l), new Dictionary<string, object> { { "caption", caption }, { "right", right }, { "splitter", pos < li.Count } }, true, true, OnRowClick));
                }
                tableG.Root.Add(s1);
                TranslateSend(transkeys, "car");

            }, Error);
        }

        /// <summary>
        /// The chosen ssd is kept as lastssd, which mode 3 later sends to Wizard2Find. Rows with
        /// options or an ssd are tappable, those with an ssd get an extra right image, and the rest
        /// are read-only. Records without a name are not shown.
        /// </summary>
        void Flag2NextStep(string ssd)
        {
            gDic["lastssd"] = ssd;
            Tools.Waiting(this, true);

            Wizard2Next(Tools.DicValueString(gDic, "code"), ssd, (li) =>
            {
                main2.IsVisible = false;
                Tools.Waiting(this, false);

                tableG.Root.Clear();
                List<Dictionary<string, object>> transkeys = new List<Dictionary<string, object>>();
                TableSection s1 = new TableSection();
                Int32 pos = 0;
                foreach (Dictionary<string, object> l in li)
                {
                    pos++;
                    string right = CorrectLaximo(Tools.DicValueString(l, "value"));
                    if (right == "") right = "-";
                    string nextimage = "";
                    if (Tools.DicValueString(l, "ssd") != "")
                    {
                        nextimage = "b_cap_close.png";
                    }
                    if (Tools.DicValueString(l, "name") != "")
                    {
                        string caption = Translate(Tools.DicValueString(l, "name"), right, ref transkeys, false, App.TransListCar);
                        if (Tools.DicValue(l, "options") != null || nextimage != "")
                        {

                            s1.Add(App.NewCell(1, Utils.JsonFromObject(l), new Dictionary<string, object> { { "caption", caption }, { "right", right }, { "nextimage", nextimage }, { "splitter", pos < li.Count } }, true, true, OnRowClick));
                        }
                        else
                        {
                            s1.Add(App.NewCell(1, Utils.JsonFromObject(l), new Dictionary<string, object> { { "caption", caption }, { "right", right }, { "nextimage", nextimage }, { "splitter", pos < li.Count } }, false, true));
                        }
                    }
                    // Each record that carries allowlistvehicles decides whether the bottom button
                    // is shown, so the last such record wins; the table is then resized to leave
                    // room for the button or to fill the page.
                    if (Tools.DicValueString(l, "allowlistvehicles") != "")
                    {
                        main2.IsVisible = Tools.ToBoolean(Tools.DicValueString(l, "allowlistvehicles"));
                    }
                }
                tableG.Root.Add(s1);
                TranslateSend(transkeys, "car");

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

        #endregion

        #region Flag3

        /// <summary>
        /// Builds one row per vehicle with up to five translated attributes; the otherFeatures
        /// attribute and attributes that Translate refuses (empty result) are dropped. An empty
        /// result gives a single read-only row saying no vehicle was found.
        /// </summary>
        void OnVehicleFind(List<Dictionary<string, object>> li)
        {
            Tools.Waiting(this, false);
            main2.IsVisible = false;

            tableG.Root.Clear();

            List<Dictionary<string, object>> transkeys = new List<Dictionary<string, object>>();
            TableSection s1 = new TableSection();
            foreach (Dictionary<string, object> l in li)
            {
                List<Dictionary<string, object>> details = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> attributes = (List<Dictionary<string, object>>)Tools.DicValue(l, "attributes");
                if (attributes != null)
                {
                    foreach (Dictionary<string, object> attr in attributes)
                    {
                        if (Tools.DicValueString(attr, "key") != "otherFeatures")
                        {
                            string key = Translate(Tools.DicValueString(attr, "name"), Tools.DicValueString(attr, "value"), ref transkeys, true, App.TransListCar);
                            if (key != "")
                            {
                                details.Add(new Dictionary<string, object> { { "key", key }, { "value", CorrectLaximo(Tools.DicValueString(attr, "value")) } });
                            }
                        }
                    }
                }

                // Order matters: the full list is stored and serialized into the cell key before
                // trimming, so the detail popup can read every attribute back while the row shows
                // only five. Example: with 8 details the loop runs for 8, 7 and 6 and removes
                // three.
                if (details.Count > 5)
                {
                    l["subdetails"] = details;
                    string info = Utils.JsonFromObject(l);

                    for (Int32 i = details.Count; i >= 6; i--)
                    {
                        details.RemoveAt(details.Count - 1);
                    }

                    s1.Add(App.NewCell(1, info, new Dictionary<string, object> { { "caption", Tools.DicValueString(l, "name") }, { "subdetails", details }, { "image", "cle_car.png" }, { "detailbutton", "Подробности" } }, true, true, OnRowClick, null, null, (sender, caption) => 
                    {
                        // The popup reads the full list from this cell's key, not from the trimmed
                        // list; it is read-only and its selection callback does nothing.
                        List<Dictionary<string, object>> diccell = Utils.DatasetFromString(Tools.DicValueString(Utils.DictFromString(Tools.CellKey(sender)), "subdetails"));
                        List<Dictionary<string, object>> li2 = new List<Dictionary<string, object>>();
                        foreach (Dictionary<string, object> dd in diccell)
                        {
                            li2.Add(new Dictionary<string, object> { { "key", Tools.DicValueString(dd, "key") }, { "right", Tools.DicValueString(dd, "value") } });
                        }
                        Dictionary<string, object> att = new Dictionary<string, object>();
                        att["Data"] = li2;
                        att["ListField"] = "key";
                        att["readonly"] = true;

                        App.PopupPicker(this, att, (st, dic2) =>
                        {

                        });
                    }));
                }
                else
                {
                    s1.Add(App.NewCell(1, Utils.JsonFromObject(l), new Dictionary<string, object> { { "caption", Tools.DicValueString(l, "name") }, { "subdetails", details }, { "image", "cle_car.png" } }, true, true, OnRowClick));
                }
            }
            TranslateSend(transkeys, "car");

            if (s1.Count == 0)
            {
                s1.Add(App.NewCell(1, "empty", new Dictionary<string, object> { { "detail", "Ни один автомобиль не найден" } }, false, true));
            }

            tableG.Root.Add(s1);
        }

        /// <summary>
        /// A vin in gDic (from mode 0) selects identification by that text; without one the wizard
        /// path runs with the catalog code and the lastssd passed from mode 2.
        /// </summary>
        void Flag3Reload()
        {
            Tools.Waiting(this, true);

            if (Tools.DicValueString(gDic, "vin") != "")
            {
                VehicleFind(Tools.DicValueString(gDic, "vin"), OnVehicleFind, Error);
            }
            else
            {
                Wizard2Find(Tools.DicValueString(gDic, "code"), Tools.DicValueString(gDic, "lastssd"), OnVehicleFind, Error);
            }
        }

        #endregion

        #region Flag4

        /// <summary>
        /// Section 0 is a vehicle header row; section 1 is created empty in the callback and filled
        /// by Flag4Update, which indexes Root[1] directly. Regular categories need SortTree to put
        /// each parent before its children, while quick groups already arrive in that order.
        /// </summary>
        void Flag4Reload()
        {
            tableG.Root.Clear();

            TableSection s0 = new TableSection();
            s0.Add(App.NewCell(5, "car", new Dictionary<string, object> { { "caption", Tools.DicValueString(gDic, "name") }, { "image", "cle_car.png" }, { "captiontyle", "bold" } }, false, true));
            tableG.Root.Add(s0);

            Tools.Waiting(this, true);

            if (gQuickCatalog)
            {
                QuickListCategories(Tools.DicValueString(gDic, "catalog"), Tools.DicValueString(gDic, "vehicleid"), Tools.DicValueString(gDic, "ssd"), (li) =>
                {
                    Tools.Waiting(this, false);
                    main2.IsVisible = false;

                    TableSection s1 = new TableSection();
                    tableG.Root.Add(s1);

                    gList = new List<Dictionary<string, object>>(li);

                    Flag4Update(null);

                }, Error);
            }
            else
            {
                ListCategories(Tools.DicValueString(gDic, "catalog"), Tools.DicValueString(gDic, "vehicleid"), Tools.DicValueString(gDic, "ssd"), (li) =>
                {
                    Tools.Waiting(this, false);
                    main2.IsVisible = false;

                    TableSection s1 = new TableSection();
                    tableG.Root.Add(s1);

                    gList = new List<Dictionary<string, object>>();

                    SortTree(ref li, ref gList);
                    Flag4Update(null);
                    // The first time regular categories are shown, a hint points at the commit
                    // button after 500 ms; the saved check stops it from appearing again.
                    if (!Tools.HelpCheck("LAXIMOQUICK"))
                    {
                        Tools.HelpCheckSave("LAXIMOQUICK");
                        Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                        {
                            App.HelpHand(commit, main);
                            return false;
                        });
                    }

                }, Error);
            }
        }

        /// <summary>
        /// True when the item's lowercase name contains filter or, for folders, when any descendant
        /// in gList does, found by recursing through parent links. filter must already be
        /// lowercase.
        /// </summary>
        bool TestIn(Dictionary<string, object> l, string filter)
        {
            string catfield = "categoryid";
            string pcatfield = "parentcategoryid";
            if (gQuickCatalog)
            {
                catfield = "quickgroupid";
                pcatfield = "parentquickgroupid";
            }
            if (Tools.DicValueString(l, "name").ToLower().Contains(filter)) return true;
            if (!Tools.ToBoolean(Tools.DicValueString(l, "childrens"))) return false;
            string parentid = Tools.DicValueString(l, catfield);
            foreach (Dictionary<string, object> m in gList)
            {
                if (Tools.DicValueString(m, pcatfield) == parentid)
                {
                    if (TestIn(m, filter)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Depth-first ordering: each call scans all of source in original order for children of
        /// parent, appending each one and recursing into it before moving on. Items with an empty
        /// parent count as top level. Example: A (id 1, parent 0, folder), C (id 3, parent 0), B
        /// (id 2, parent 1) become A, B, C.
        /// </summary>
        void SortTree_a(ref List<TreeItem> source, ref List<TreeItem> sorted, string parent)
        {
            //Ищем в исходном списке "детей" с родителем parent
            for (Int32 i = 1; i <= source.Count; i++)
            {
                if (source[i - 1].parentid == parent || (parent == "0" && source[i - 1].parentid == ""))
                {
                    sorted.Add(source[i - 1]);
                    if (source[i - 1].childrens && source[i - 1].id != "" && source[i - 1].id != "0")
                        SortTree_a(ref source, ref sorted, source[i - 1].id);
                }
            }
        }

        /// <summary>
        /// Only ids, parents, folder flags and original positions go into TreeItem; the sorted
        /// positions then pick the original dictionaries, so sorted holds the same objects as
        /// source. Items whose parent is never reached (not "0", "" or a reachable folder) are left
        /// out.
        /// </summary>
        void SortTree(ref List<Dictionary<string, object>> source, ref List<Dictionary<string, object>> sorted)
        {
            string catfield = "categoryid";
            string pcatfield = "parentcategoryid";
            if (gQuickCatalog)
            {
                catfield = "quickgroupid";
                pcatfield = "parentquickgroupid";
            }

            //Конвертируем в универсальный формат для сортировки
            List<TreeItem> tree = new List<TreeItem>();
            List<TreeItem> sort = new List<TreeItem>();
            Int32 rowpos = 0;
            foreach (Dictionary<string, object> dic in source)
            {
                rowpos++;
                TreeItem k = new TreeItem();
                k.id = Tools.DicValueString(dic, catfield);
                k.parentid = Tools.DicValueString(dic, pcatfield);
                k.rpos = rowpos-1;
                k.childrens = Tools.ToBoolean(Tools.DicValueString(dic, "childrens"));
                tree.Add(k);
            }

            SortTree_a(ref tree, ref sort, "0");


            foreach (TreeItem t in sort)
            {
                sorted.Add(source[t.rpos]);
            }
        }

        /// <summary>
        /// Renders the children of parent at the given level, indented 20 units per level, and
        /// recurses into expanded folders. pos &lt; 0 appends; otherwise rows go in from pos
        /// onward. With a filter only items marked show are drawn and every folder is forced open.
        /// The level and expanded values are written back into the gList items.
        /// </summary>
        void Flag4Folders(string filter, string parent, Int32 level, Int32 pos)
        {
            string catfield = "categoryid";
            string pcatfield = "parentcategoryid";
            if (gQuickCatalog)
            {
                catfield = "quickgroupid";
                pcatfield = "parentquickgroupid";
            }

            if (filter != null) filter = filter.ToLower();
            Int32 indx = 0;
            foreach (Dictionary<string, object> l in gList)
            {
                indx++;
                if (filter == null || filter == "" || Tools.ToBoolean(Tools.DicValueString(l, "show")))
                {
                    if (Tools.DicValueString(l, pcatfield) == parent || (parent == "0" && Tools.DicValueString(l, pcatfield) == ""))
                    {
                        l["level"] = level;
                        if (Tools.ToBoolean(Tools.DicValueString(l, "childrens")))
                        {
                            if (Tools.DicValueString(l, "expanded") == "") l["expanded"] = false;
                            if (filter != null && filter != "") l["expanded"] = true;

                            string inimg = "grid_add.png";
                            if (Tools.ToBoolean(Tools.DicValueString(l, "expanded"))) inimg = "grid_remove.png";
                            ViewCell vc = App.NewCell(1, Utils.JsonFromObject(l), new Dictionary<string, object> { { "caption", Tools.DicValueString(l, "name") }, { "splitter", true }, { "image", "folder.png" }, { "nextimage", inimg }, { "leftmargin", level * 20 }, { "imageleftmargin", level * 20 } }, true, true, OnRowClick);
                            if (pos < 0)
                            {
                                tableG.Root[1].Add(vc);
                            }
                            else
                            {
                                // A position past the end appends, so inserting after the last row
                                // works too.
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
                                // After the recursion pos moves past every row it added. Example:
                                // a folder inserted at 4 with three visible children moves pos to
                                // 5, the recursion fills 5 to 7, and pos becomes 8.
                                int cnt = tableG.Root[1].Count;
                                Flag4Folders(filter, Tools.DicValueString(l, catfield), level + 1, pos);
                                if (pos >= 0)
                                {
                                    pos += tableG.Root[1].Count - cnt;
                                }
                            }

                        }
                        else
                        {
                            ViewCell vc = App.NewCell(1, Utils.JsonFromObject(l), new Dictionary<string, object> { { "caption", Tools.DicValueString(l, "name") }, { "splitter", true }, { "image", "detail.png" }, { "leftmargin", level * 20 }, { "imageleftmargin", level * 20 } }, true, true, OnRowClick);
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
        /// Walks gList backwards and marks items whose lowercase name contains the filter. Since
        /// gList is depth-first, a parent comes before its children, so walking backwards lets
        /// checkfield carry the parent id of the last shown item up to that parent. Example: A(1)
        /// holds B(2) holds C(3), only C matches: C is shown and sets checkfield 2, B is shown and
        /// sets 1, A is shown, and A's parent clears checkfield.
        /// </summary>
        void Flag4Filter(string filter)
        {
            filter = filter.ToLower();
            string catfield = "categoryid";
            string pcatfield = "parentcategoryid";
            if (gQuickCatalog)
            {
                catfield = "quickgroupid";
                pcatfield = "parentquickgroupid";
            }
            string checkfield = "";

            for (var i = gList.Count; i >= 1; i--)
            {
                gList[i - 1]["show"] = Tools.DicValueString(gList[i - 1], "name").ToLower().Contains(filter);

                if (checkfield != "" && Tools.DicValueString(gList[i - 1], catfield) == checkfield)
                {
                    gList[i - 1]["show"] = true;
                }

                if ((Boolean)gList[i - 1]["show"])
                {
                    checkfield = Tools.DicValueString(gList[i - 1], pcatfield);
                    if (checkfield == "" || checkfield == "0") checkfield = "";
                }
            }
        }

        /// <summary>
        /// With no filter every folder is collapsed, so only top-level rows are drawn; with a
        /// filter the matching items and their ancestors are drawn fully expanded.
        /// </summary>
        void Flag4Update(string st)
        {
            tableG.Root[1].Clear();

            if (st != null && st != "")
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

        /// <summary>
        /// The tapped cell's key holds a snapshot of the record. A folder tap replaces its cell
        /// with one whose key carries the toggled expanded state and icon, then inserts or removes
        /// the child rows. A leaf opens mode 5 with catalog, vehicle and tree type; ssd is added
        /// only for quick groups.
        /// </summary>
        void Flag4RowClick(object sender)
        {
            string catfield = "categoryid";
            string pcatfield = "parentcategoryid";
            if (gQuickCatalog)
            {
                catfield = "quickgroupid";
                pcatfield = "parentquickgroupid";
            }

            Dictionary<string, object> l = Utils.DictFromString(Tools.CellKey(sender));
            if (Tools.ToBoolean(Tools.DicValueString(l, "childrens")))
            {
                Int32 pos = tableG.Root[1].IndexOf(App.CellFromSender(sender));
                Boolean expanded = !Tools.ToBoolean(Tools.DicValueString(l, "expanded"));
                string parent = Tools.DicValueString(l, catfield);
                Int32 level = Tools.ToInt(Tools.DicValueString(l, "level"));
                string inimg = "grid_add.png";
                if (expanded) inimg = "grid_remove.png";

                l["expanded"] = expanded;

                tableG.Root[1].RemoveAt(pos);
                ViewCell vc = App.NewCell(1, Utils.JsonFromObject(l), new Dictionary<string, object> { { "caption", Tools.DicValueString(l, "name") }, { "splitter", true }, { "image", "folder.png" }, { "nextimage", inimg }, { "leftmargin", level * 20 }, { "imageleftmargin", level * 20 } }, true, true, OnRowClick);
                if (pos >= tableG.Root[1].Count)
                {
                    tableG.Root[1].Add(vc);
                }
                else
                {
                    tableG.Root[1].Insert(pos, vc);
                }

                if (expanded)
                {
                    Flag4Folders(gFilter, parent, level + 1, pos + 1);
                }
                else
                {
                    // Collapsing removes the whole subtree: one forward pass collects the ids of
                    // folders below the tapped one, relying on descendants appearing after their
                    // ancestors in the table, then a backward pass removes rows whose parent is in
                    // that set. Going backwards keeps the remaining indices valid while rows are
                    // removed.
                    List<string> parents = new List<string>();
                    parents.Add(parent);
                    for (Int32 i = 1; i <= tableG.Root[1].Count; i++)
                    {
                        Dictionary<string, object> li = Utils.DictFromString(Tools.CellKey(tableG.Root[1][i - 1]));
                        if (parents.IndexOf(Tools.DicValueString(li, pcatfield)) >= 0 && Tools.ToBoolean(Tools.DicValueString(li, "childrens")))
                        {
                            parents.Add(Tools.DicValueString(li, catfield));
                        }
                    }
                    for (Int32 i = tableG.Root[1].Count; i >= pos + 1; i--)
                    {
                        Dictionary<string, object> li = Utils.DictFromString(Tools.CellKey(tableG.Root[1][i - 1]));
                        if (parents.IndexOf(Tools.DicValueString(li, pcatfield)) >= 0)
                        {
                            tableG.Root[1].Remove(tableG.Root[1][i - 1]);
                        }
                    }
                }
            }
            else
            {
                l["catalog"] = Tools.DicValueString(gDic, "catalog");
                l["vehicleid"] = Tools.DicValueString(gDic, "vehicleid");
                l["quick"] = gQuickCatalog;
                if (gQuickCatalog) l["ssd"] = Tools.DicValueString(gDic, "ssd");

                IsEnabled = false;
                Laximo ct = new Laximo();
                ct.Prepare(5, Tools.DicValueString(l, "name"), l, null, PlatformApp.ScreenShot());
                Navigation.PushAsync(ct);
            }
        }

        #endregion

        #region Flag5

        /// <summary>
        /// Turns &lt;&lt; and &gt;&gt; and ; into spaces, puts a space after each comma and
        /// collapses runs of spaces. Example: "A&lt;&lt;B&gt;&gt;;C,D" becomes "A B  C, D" and then
        /// "A B C, D". Only the space character separates words.
        /// </summary>
        string CorrectLaximo(string st)
        {
            st = st.Replace("<<", " ");
            st = st.Replace(">>", " ");
            st = st.Replace(";", " ");
            st = st.Replace(",", ", ");
            string[] split = st.Split(' ');
            string res = "";
            foreach (string spl in split)
            {
                string us = spl.Trim();
                if (us != "")
                {
                    if (res != "") res += " ";
                    res += us;
                }
            }
            return res;
        }

        /// <summary>
        /// With check true it only reports whether the unit has at least one child named detail;
        /// with check false it adds a row for each such child, passing parentrow so a tap can point
        /// back at the unit row. The splitter is drawn only on the row for the list's last entry.
        /// </summary>
        Boolean InsDetail(TableSection s2, Dictionary<string, object> dic, Boolean check, Int32 parentrow)
        {
            List<Dictionary<string, object>> det = (List<Dictionary<string, object>>)Tools.DicValue(dic, "detail");
            if (det == null) return false;
            Int32 i = 0;
            foreach (Dictionary<string, object> dicdet in det)
            {
                i++;
                if (Tools.DicValueString(dicdet, "nodename").ToLower() == "detail")
                {
                    if (check) return true;
                    Boolean splitter = (i == det.Count);
                    s2.Add(Flag7Item(dicdet, "", splitter, parentrow, null));
                }
            }
            return false;
        }

        /// <summary>
        /// Quick groups: each unit row (picture at size 250) is followed by its detail rows, and
        /// the unit row's splitter is hidden when details follow. Regular categories: each unit
        /// gives two rows, caption and picture, with the same key, so tapping either opens the
        /// scheme.
        /// </summary>
        void Flag5Reload()
        {
            tableG.Root.Clear();

            Tools.Waiting(this, true);

            if (Tools.ToBoolean(Tools.DicValueString(gDic, "quick")))
            {
                QuickListUnits(Tools.DicValueString(gDic, "catalog"), Tools.DicValueString(gDic, "vehicleid"), Tools.DicValueString(gDic, "ssd"), Tools.DicValueString(gDic, "quickgroupid"), (li) =>
                {
                    Tools.Waiting(this, false);
                    main2.IsVisible = false;

                    TableSection s1 = new TableSection();
                    foreach (Dictionary<string, object> l in li)
                    {
                        string url = Tools.DicValueString(l, "largeimageurl");
                        url = url.Replace("%size%", "250");

                        // The unit row's index (s1.Count − 1 right after it is added) becomes
                        // parentrow for its details, and gAction in mode 5 uses it to click this
                        // row again. Example: a unit added as the fourth cell gets index 3, and
                        // tapping one of its parts sends "3|code".
                        Boolean splitter = !InsDetail(s1, l, true, 0);
                        s1.Add(App.NewCell(1, Utils.JsonFromObject(l), new Dictionary<string, object> { { "caption", Tools.DicValueString(l, "name") }, { "detail", CorrectLaximo(Tools.DicValueString(l, "note")) }, { "mainimage", url }, { "mainimagestyle", "midle" }, { "splitter", splitter } }, false, true, OnRowClick));
                        if (!splitter)
                        {
                            InsDetail(s1, l, false, s1.Count - 1);
                        }
                    }

                    tableG.Root.Add(s1);

                }, Error);
            }
            else
            {
                ListUnits(Tools.DicValueString(gDic, "catalog"), Tools.DicValueString(gDic, "vehicleid"), Tools.DicValueString(gDic, "ssd"), Tools.DicValueString(gDic, "categoryid"), (li) =>
                {
                    Tools.Waiting(this, false);
                    main2.IsVisible = false;

                    TableSection s1 = new TableSection();
                    foreach (Dictionary<string, object> l in li)
                    {
                        string url = Tools.DicValueString(l, "largeimageurl");
                        url = url.Replace("%size%", "250");
                        s1.Add(App.NewCell(1, Utils.JsonFromObject(l), new Dictionary<string, object> { { "caption", Tools.DicValueString(l, "name") }, { "detail", CorrectLaximo(Tools.DicValueString(l, "note")) }, { "height", 30 } }, false, true, OnRowClick));
                        s1.Add(App.NewCell(1, Utils.JsonFromObject(l), new Dictionary<string, object> { { "mainimage", url }, { "mainimagestyle", "midle" }, { "splitter", true } }, false, true, OnRowClick));
                    }
                    tableG.Root.Add(s1);

                }, Error);
            }
        }

        #endregion

        #region Flag6

        /// <summary>
        /// The picture fills the page under the caption, the gesture pad covers the whole page, and
        /// the table is hidden in this mode.
        /// </summary>
        void Flag6Resize()
        {
            App.UpdateColor(main, "cap_back.png", "cap_list.png");

            AbsoluteLayout.SetLayoutBounds(gimage, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid));
            AbsoluteLayout.SetLayoutBounds(gpad, new Rectangle(0, 0, Width, Height));
            tableG.IsVisible = false;

        }

        /// <summary>
        /// Called by the part list page with the chosen code: moves the active color to it, resets
        /// zoom to 1, and CorrectScale then repositions the picture within bounds and redraws the
        /// points.
        /// </summary>
        void OnFlag6SelectNum(string num)
        {
            if (gActivePoint != null) Flag6PointSelect(gActivePoint, false);
            Flag6PointSelect(num, true);
            gimage.Scale = 1;
            CorrectScale();
        }

        /// <summary>
        /// With create it downloads the full-size picture (%size% replaced by "source"), records
        /// its pixel size, shows it and calls itself to draw; no data means nothing is drawn.
        /// Otherwise it creates a frame and label once for each map rectangle, recolors them for
        /// hilite and active, and positions each one from the current picture bounds.
        /// </summary>
        void Flag6UpdateMap(Boolean create, string active, List<string> hilite)
        {
            if (create)
            {
                Utils.GetBinaryUrlContent(Tools.DicValueString(gDic, "largeimageurl").Replace("%size%", "source"), (dat) =>
                {
                    if (dat == null) return;
                    gMapSize = PlatformApp.ImageSizeFromData(dat);
                    gimage.Source = ImageSource.FromStream(() => { return new MemoryStream(dat); });
                    Flag6UpdateMap(false, active, hilite);
                }, Error);
                return;
            }
            Int32 maxtextheight = -1;
            // Until Flag6Reload's first reply arrives there is nothing to draw, so early pan or
            // pinch updates return here.
            if (gList == null) return;
            TapGestureRecognizer tgr = null;
            foreach (Dictionary<string, object> a in gList)
            {
                List<Dictionary<string, object>> map = (List<Dictionary<string, object>>)Tools.DicValue(a, "map");
                if (map != null)
                {
                    Int32 pnum = 0;
                    foreach (Dictionary<string, object> abb in map)
                    {
                        pnum++;
                        string classid = "point" + Tools.DicValueString(a, "codeonimage") + "|" + pnum.ToString();

                        Frame fr = (Frame)Utils.FindByClassName(gpad, classid);
                        Label tx = (Label)Utils.FindByClassName(gpad, "label" + classid);

                        // Frames and labels are found again by class id on later calls, so redraws
                        // only move and recolor them; one tap recognizer is shared by all labels
                        // made in a call.
                        if (fr == null)
                        {
                            fr = new Frame();
                            fr.HasShadow = false;
                            fr.ClassId = classid;
                            fr.BackgroundColor = Color.FromHex("0F498F");

                            gpad.Children.Add(fr);

                            tx = new Label();
                            tx.ClassId = "label" + classid;
                            tx.Text = Tools.DicValueString(a, "codeonimage");
                            tx.FontSize = Tools.FontSmall;
                            tx.TextColor = Color.White;
                            tx.VerticalTextAlignment = TextAlignment.Center;
                            tx.HorizontalTextAlignment = TextAlignment.Center;

                            if (tgr == null)
                            {
                                tgr = new TapGestureRecognizer();

                                tgr.Tapped += (sender, e) =>
                                {
                                    gwastouchetd = true;

                                    Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
                                    {
                                        gwastouchetd = false;
                                        return false;
                                    });

                                    // Label class ids look like "labelpoint{code}|{n}"; splitting
                                    // on '|' and dropping the 10 characters of "labelpoint" leaves
                                    // the code. Example: "labelpoint12|3" gives "12".
                                    string[] s = ((Label)sender).ClassId.Split('|');
                                    string key = s[0].Substring(10);
                                    if (gActivePoint != null) Flag6PointSelect(gActivePoint, false);
                                    Flag6PointSelect(key, true);

                                    // The part list opens 200 ms after the tap with the shared
                                    // gList, the tapped code as key and the highlight list, and
                                    // reports back through OnFlag6SelectNum.
                                    Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
                                    {
                                        Laximo ct = new Laximo();
                                        ct.Prepare(7, Tools.DicValueString(gDic, "caption"), new Dictionary<string, object> { { "Catalog", Tools.DicValueString(gDic, "Catalog") }, { "data", gList }, { "key", key }, { "hilitenum", Tools.DicValue(gDic, "hilitenum") } }, (num) => OnFlag6SelectNum(num), PlatformApp.ScreenShot());
                                        Navigation.PushAsync(ct);
                                        return false;
                                    });
                                };

                            }

                            // Only the label gets the tap recognizer; the frame under it has none.
                            tx.GestureRecognizers.Add(tgr);
                            gpad.Children.Add(tx);
                        }

                        // The highlight color is applied over whatever the frame shows, and the
                        // active color below overrides both.
                        if (hilite != null)
                        {
                            if (hilite.IndexOf(Tools.DicValueString(a, "codeonimage")) >= 0)
                            {
                                fr.BackgroundColor = Color.FromHex("1ABC9C");
                                tx.TextColor = Color.White;
                            }
                        }

                        if (Tools.DicValueString(a, "codeonimage") == active)
                        {
                            fr.BackgroundColor = Color.FromHex("FFAC35");
                            tx.TextColor = Color.Black;
                        }


                        // The math places the picture as if fitted into the scaled view keeping
                        // its aspect ratio: scale is the larger of the picture-pixel to view-unit
                        // ratios, and ab's corner is the top-left of the drawn picture. Example: a
                        // 1000×800 picture in a 400×300 view at zoom 1 gives scale max(2.5, 2.67)
                        // = 2.67, a drawn size of 375×300 and a left offset of 12.5; a rectangle
                        // at x1=100 lands at 12.5 + 37.5 = 50.
                        double scale = gMapSize.Width / (gimage.Width * gimage.Scale);
                        if ((gMapSize.Height / (gimage.Height * gimage.Scale)) > scale)
                            scale = gMapSize.Height / (gimage.Height * gimage.Scale);

                        Rectangle ab = new Rectangle(gimage.X + (gimage.Width - gimage.Width * gimage.Scale) / 2 + (gimage.Width * gimage.Scale - gMapSize.Width / scale) / 2, gimage.Y + (gimage.Height - gimage.Height * gimage.Scale) / 2 + (gimage.Height * gimage.Scale - gMapSize.Height / scale) / 2, gimage.Width * gimage.Scale, gimage.Height * gimage.Scale);
                        Rectangle abb2 = new Rectangle(Tools.ToInt(Tools.DicValueString(abb, "x1")), Tools.ToInt(Tools.DicValueString(abb, "y1")), Tools.ToInt(Tools.DicValueString(abb, "x2")) - Tools.ToInt(Tools.DicValueString(abb, "x1")), Tools.ToInt(Tools.DicValueString(abb, "y2")) - Tools.ToInt(Tools.DicValueString(abb, "y1")));
                        Rectangle bb = new Rectangle(ab.X + abb2.X / scale, ab.Y + abb2.Y / scale, abb2.Width / scale, abb2.Height / scale);

                        AbsoluteLayout.SetLayoutBounds(fr, bb);

                        AbsoluteLayout.SetLayoutBounds(tx, bb);
                        // Font size is measured once per call from the first rectangle's height
                        // minus 4, capped at FontMedium, and applied to all labels.
                        if (maxtextheight < 0)
                        {
                            maxtextheight = FontSizeFromHeight(abb2.Height / scale - 4);
                            if (maxtextheight > Tools.FontMedium) maxtextheight = Tools.FontMedium;
                        }
                        tx.FontSize = maxtextheight;
                    }
                }
            }
        }

        /// <summary>
        /// Two chained requests: parts first, stored in gList, then the picture map; each part gets
        /// the rectangles whose code equals its codeonimage. activenum is used for the first
        /// drawing and then cleared, so later pan and zoom redraws do not apply it again.
        /// </summary>
        void Flag6Reload()
        {
            Tools.Waiting(this, true);

            //Получаем данные о корпусе
            ListDetailByUnit(Tools.DicValueString(gDic, "catalog"), Tools.DicValueString(gDic, "unitid"), Tools.DicValueString(gDic, "ssd"), (li) =>
            {
                Tools.Waiting(this, false);
                main2.IsVisible = false;

                gList = new List<Dictionary<string, object>>(li);

                ListImageMapByUnit(Tools.DicValueString(gDic, "catalog"), Tools.DicValueString(gDic, "unitid"), Tools.DicValueString(gDic, "ssd"), (li2) =>
                {

                    foreach (Dictionary<string, object> l in gList)
                    {
                        string codeonimage = Tools.DicValueString(l, "codeonimage");
                        List<Dictionary<string, object>> points = new List<Dictionary<string, object>>();
                        foreach (Dictionary<string, object> l2 in li2)
                        {
                            if (codeonimage == Tools.DicValueString(l2, "code"))
                            {
                                points.Add(new Dictionary<string, object> { { "x1", Tools.DicValueString(l2, "x1") }, { "x2", Tools.DicValueString(l2, "x2") }, { "y1", Tools.DicValueString(l2, "y1") }, { "y2", Tools.DicValueString(l2, "y2") } });
                            }
                        }
                        l["map"] = points;
                    }

                    Flag6UpdateMap(true, Tools.DicValueString(gDic, "activenum"), (List<string>)Tools.DicValue(gDic, "hilitenum"));
                    gDic["activenum"] = "";

                }, Error);

            }, Error);
        }

        /// <summary>
        /// Shows or hides the overlay and label of each map point of every part; each part must
        /// already have its "map" list.
        /// </summary>
        void Flag6ShowPoint(Boolean show)
        {
            foreach (Dictionary<string, object> l in gList)
            {
                List<Dictionary<string, object>> map = (List<Dictionary<string, object>>)l["map"];

                Int32 pnum = 0;
                foreach (Dictionary<string, object> abb in map)
                {
                    pnum++;
                    string classid = "point" + Tools.DicValueString(l, "codeonimage") + "|" + pnum.ToString();

                    Image fr = (Image)Utils.FindByClassName(main, classid);
                    Label tx = (Label)Utils.FindByClassName(main, "label" + classid);

                    if (fr != null)
                    {
                        fr.IsVisible = show;
                        tx.IsVisible = show;
                    }
                }
            }
        }

        #endregion

        #region Flag7

        /// <summary>
        /// Restores the table layout under the caption and search bar and hides the picture and
        /// gesture pad.
        /// </summary>
        void Flag7Resize()
        {
            App.UpdateColor(main, "cap_back.png", "cap_plane.png");

            AbsoluteLayout.SetLayoutBounds(tableG, new Rectangle(0, Tools.TopGrid + gsearchheight, Width, Height - Tools.TopGrid - gsearchheight));
            gimage.IsVisible = false;
            gpad.IsVisible = false;
        }

        /// <summary>
        /// Russian text comes back unchanged. Otherwise the dictionary entry with the same key
        /// (compared case-insensitively) gives the column for App.LaximoBrand, then the "rus"
        /// column, then the key itself; with canrefuse, an entry flagged refuse yields "", which
        /// callers take as a signal to drop the attribute. Keys missing from the dictionary are
        /// queued in l with their value and brand and returned untranslated.
        /// </summary>
        string Translate(string key, string value, ref List<Dictionary<string, object>> l, Boolean canrefuse, List<Dictionary<string, object>> dict)
        {
            if (Utils.IsRussian(key)) return key;
            string lowkey = key.ToLower();
            if (dict != null)
            {
                foreach (Dictionary<string, object> li in dict)
                {
                    if (Tools.DicValueString(li, "key").ToLower() == lowkey)
                    {
                        //Если есть перевод для бренда - берем его. Иначе базовый перевод
                        string vl = "";
                        if (App.LaximoBrand != "")
                        {
                            vl = Tools.DicValueString(li, App.LaximoBrand);
                        }
                        if (vl == "")
                        {
                            vl = Tools.DicValueString(li, "rus");
                        }
                        if (vl == "") vl = key;

                        if (canrefuse && Tools.ToBoolean(Tools.DicValueString(li, "refuse"))) vl = "";

                        return vl;
                    }
                }
            }
            //К сожалению нет в словаре – отправляем
            l.Add(new Dictionary<string, object> { { "key", key }, { "value", value }, { "brand", App.LaximoBrand } });
            return key;
        }

        void TranslateSend(List<Dictionary<string, object>> keys, string file)
        {
        }

        /// <summary>
        /// Builds a part row: translated attributes plus the number on the picture as subdetails,
        /// the article number as detail text, and a background chosen as active (num matches) over
        /// highlighted (in hilite) over the default. parentrow is written into l before it is
        /// serialized, so both the passed record and the cell key carry it.
        /// </summary>
        ViewCell Flag7Item(Dictionary<string, object> l, string num, Boolean splitter, Int32 parentrow, List<string> hilite)
        {
            string classid = "plane|" + Tools.DicValueString(l, "codeonimage") + "|" + Tools.DicValueString(l, "code") + "|" + Tools.DicValueString(l, "x") + "|" + Tools.DicValueString(l, "y");

            List<Dictionary<string, object>> attr0 = (List<Dictionary<string, object>>)Tools.DicValue(l, "attributes");
            List<Dictionary<string, object>> attr = new List<Dictionary<string, object>>();

            if (attr0 != null)
            {

                List<Dictionary<string, object>> toTranslate = new List<Dictionary<string, object>>();

                foreach (Dictionary<string, object> d in attr0)
                {
                    string key = Translate(Tools.DicValueString(d, "name"), Tools.DicValueString(d, "value"), ref toTranslate, true, App.TransListDetail);
                    if (key != "")
                    {
                        attr.Add(new Dictionary<string, object> { { "key", key }, { "value", CorrectLaximo(Tools.DicValueString(d, "value")) }, { "catalog", Tools.DicValueString(gDic, "catalog") } });
                    }
                }
                TranslateSend(toTranslate, "detail");
            }

            attr.Add(new Dictionary<string, object> { { "key", "Номер" }, { "value", Tools.DicValueString(l, "codeonimage") } });

            string bclr = Tools.ColorCell;
            if (hilite != null)
            {
                if (hilite.IndexOf(Tools.DicValueString(l, "codeonimage")) >= 0) bclr = Tools.ColorDiscount;
            }
            if (num == Tools.DicValueString(l, "codeonimage")) bclr = Tools.ColorActive;

            string oem = Tools.DicValueString(l, "oem");
            if (oem != "") oem = "Артикул: " + oem;
            l["parentrow"] = parentrow;
            return App.NewCell(1, Utils.JsonFromObject(l), new Dictionary<string, object> { { "caption", Tools.DicValueString(l, "name") }, { "backgroundcolor", bclr }, { "detail", oem }, { "subdetails", attr }, { "splitter", splitter }, { "image", "detail.png" } }, true, true, OnRowClick);
        }

        /// <summary>
        /// One row per part of gList, highlighted from gDic's hilitenum; the table scrolls to the
        /// first part whose code equals num, but only when that row is not already the first.
        /// </summary>
        void Flag7Update(string num)
        {
            tableG.Root.Clear();

            Int32 row = -1;

            TableSection s = new TableSection();
            Int32 rpos = 0;
            foreach (Dictionary<string, object> l in gList)
            {
                rpos++;
                ViewCell vc = Flag7Item(l, num, true, 0, (List<string>)Tools.DicValue(gDic, "hilitenum"));
                if (num == Tools.DicValueString(l, "codeonimage") && row < 0) row = rpos - 1;
                s.Add(vc);
            }

            tableG.Root.Add(s);

            if (row > 0) tableG.ScrollTo(0, row);
        }

        /// <summary>
        /// Price search and copying are offered only when the part has an article number, while the
        /// scheme action is always offered. With a single option, that is no article number, the
        /// scheme action runs at once. In mode 7 it sends the code to the scheme page and pops; in
        /// mode 5 it sends "parentrow|code" to the handler Prepare set on this page.
        /// </summary>
        void Flag7RowClick(object sender)
        {
            string key = Tools.CellKey(sender);
            Dictionary<string, object> l = Utils.DictFromString(key);
            List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
            string oem = Tools.DicValueString(l, "oem");
            if (oem != "")
            {
                li.Add(new Dictionary<string, object> { { "caption", "Показать цену" }, { "image", "pop_price.png" } });
            }
            if (gflag == 7)
            {
                li.Add(new Dictionary<string, object> { { "caption", "Показать на схеме" }, { "image", "pop_plane.png" } });
            }
            else
            {
                li.Add(new Dictionary<string, object> { { "caption", "Показать на схеме" }, { "image", "pop_plane.png" } });
            }
            if (oem != "")
            {
                li.Add(new Dictionary<string, object> { { "caption", "Копировать артикул" }, { "image", "pop_copy.png" } });
            }

            if (li.Count == 1)
            {
                //Пока будет только одно - что то одно не используем, можно использовать удобства программы - если только одно действие то и все!
                if (gflag == 7)
                {
                    gAction(Tools.DicValueString(l, "codeonimage"));
                    Navigation.PopAsync();
                }
                if (gflag == 5)
                {
                    gAction(Tools.DicValueString(l, "parentrow") + "|" +Tools.DicValueString(l, "codeonimage"));
                }
                return;
            }

            Tools.PopupMenu(main, li, (st2) =>
               {
                   oem = Tools.DicValueString(l, "oem");
                   if (st2 == "Показать цену")
                   {
                       Tools.ToEvent("OriginPrice");
                       SearchResult ct = new SearchResult();
                       ct.Prepare(oem, null, null, null, Tools.DicValueString(gDic, "Catalog"), null, PlatformApp.ScreenShot());
                       Navigation.PushAsync(ct);

                   }

                   if (st2 == "Показать на схеме")
                   {
                       if (gflag == 7)
                       {
                           gAction(Tools.DicValueString(l, "codeonimage"));
                           Navigation.PopAsync();
                       }
                       if (gflag == 5)
                       {
                            gAction(Tools.DicValueString(l, "parentrow") + "|" + Tools.DicValueString(l, "codeonimage"));
                       }
                   }
                   if (st2 == "Копировать артикул")
                   {
                       PlatformApp.ClipboardSet(oem);
                       Tools.QuickInfo(main, "qw_copy.png", "Скопировано");
                   }

               });
        }

        /// <summary>
        /// Returns the largest whole font size from 1 to 70 at which "99" still fits the height; 1
        /// if even size 1 is too tall, 70 if every size fits. Example: if size 9 is the first to
        /// exceed the height, 8 is returned.
        /// </summary>
        Int32 FontSizeFromHeight(double height)
        {
            for (Int32 fsize = 1; fsize <= 70; fsize++)
            {
                Size res = PlatformApp.StringSize("99", "", fsize, 1000);
                if (res.Height > height)
                {
                    if (fsize > 1) return fsize - 1;
                    return 1;
                }
            }
            return 70;
        }

        #endregion

        /// <summary>
        /// Dispatches a row tap by mode; row keys are either fixed names (mode 0) or a record
        /// serialized as JSON.
        /// </summary>
        void OnRowClick(object sender, EventArgs e)
        {
            string classid = Tools.CellKey(sender);

            if (gflag == 0)
            {
                // The garage choice writes the chosen car's vin into the VIN entry.
                if (classid == "car")
                {
                    App.CarSelectPopup(2, this, (car) => Tools.EditCellEntry(tableG, 1, "vin").Text = Tools.DicValueString(car, "vin"), PlatformApp.ScreenShot());
                }
                if (classid == "catalog")
                {
                    Laximo ct = new Laximo();
                    ct.Prepare(1, "Выбор марки", null, null, PlatformApp.ScreenShot());
                    Navigation.PushAsync(ct);
                }
            }

            if (gflag == 1)
            {
                Dictionary<string, object> l = Utils.DictFromString(classid);

                IsEnabled = false;

                Laximo ct = new Laximo();
                ct.Prepare(2, Tools.DicValueString(l, "name"), l, null, PlatformApp.ScreenShot());
                Navigation.PushAsync(ct);
            }

            // A parameter without an ssd needs a choice from its options picker, and the chosen
            // option's key is the ssd for the next step; otherwise the row's own ssd is sent.
            if (gflag == 2)
            {
                Dictionary<string, object> l = Utils.DictFromString(classid);
                if (Tools.DicValueString(l, "ssd") == "")
                {
                    List<Dictionary<string, object>> li3 = Utils.DatasetFromString(Tools.DicValueString(l, "options"));
                    l["KeyField"] = "key";
                    l["ListField"] = "value";
                    l["Data"] = li3;
                    List<Dictionary<string, object>> transkeys = new List<Dictionary<string, object>>();
                    l["Title"] = Translate(Tools.DicValueString(l, "name"), "-", ref transkeys, false, App.TransListCar);

                    App.PopupPicker(this, l, (string st, Dictionary<string, object> dic2) =>
                    {
                        Flag2NextStep(Tools.DicValueString(dic2, "key"));
                    });
                }
                else
                {
                    Flag2NextStep(Tools.DicValueString(l, "ssd"));
                }
            }

            // A vehicle row opens the category tree (mode 4) with the vehicle record, which
            // supplies catalog, vehicleid, ssd and name.
            if (gflag == 3)
            {
                IsEnabled = false;

                Dictionary<string, object> l = Utils.DictFromString(classid);

                Laximo ct = new Laximo();
                ct.Prepare(4, "Каталог", l, null, PlatformApp.ScreenShot());
                Navigation.PushAsync(ct);
            }

            if (gflag == 4)
            {
                Flag4RowClick(sender);
            }

            // A unit row with a picture opens its scheme; hilitenum lists the codes of the unit's
            // detail children so those points stand out, and activenum carries a code chosen on
            // this page. Rows without imageurl are part rows and get the part menu.
            if (gflag == 5)
            {
                Dictionary<string, object> l = Utils.DictFromString(classid);
                if (Tools.DicValueString(l, "imageurl") != "")
                {
                    IsEnabled = false;
                    l["catalog"] = Tools.DicValueString(gDic, "catalog");
                    l["activenum"] = Tools.DicValueString(gDic, "activenum");
                    List<string> hilite = new List<string>();
                    List<Dictionary<string, object>> plist = Utils.DatasetFromString(Tools.DicValueString(l, "detail"));
                    if (plist != null)
                    {
                        foreach (Dictionary<string, object> plis in plist)
                        {
                            if (Tools.DicValueString(plis, "nodename").ToLower() == "detail")
                            {
                                hilite.Add(Tools.DicValueString(plis, "codeonimage"));
                            }
                        }
                    }
                    l["hilitenum"] = hilite;

                    Laximo ct = new Laximo();
                    ct.Prepare(6, Tools.DicValueString(l, "name"), l, null, PlatformApp.ScreenShot());
                    Navigation.PushAsync(ct);
                }
                else
                {
                    Flag7RowClick(sender);
                }

            }

            if (gflag == 7)
            {
                Flag7RowClick(sender);
            }
        }

        /// <summary>
        /// Mode 0 requires a VIN and opens the vehicle list with it; mode 2 passes the whole wizard
        /// state (code, lastssd) to the vehicle list, which uses Wizard2Find when it has no vin.
        /// </summary>
        void OnBottomClick(object sender, EventArgs e)
        {
            if (gflag == 0)
            {
                string vin = "";
                Entry vf = Tools.EditCellEntry(tableG, 1, "vin");
                if (vf != null)
                    vin = vf.Text;
                if (vin == "")
                {
                    Error("Вы не указали номер VIN для идентификации автомобиля");
                    return;
                }
                Laximo ct = new Laximo();
                ct.Prepare(3, "Выбор автомобиля", new Dictionary<string, object> { { "vin", vin } }, null, PlatformApp.ScreenShot());
                Navigation.PushAsync(ct);
            }

            if (gflag == 2)
            {

                Laximo ct = new Laximo();
                ct.Prepare(3, "Выбор автомобиля", gDic, null, PlatformApp.ScreenShot());
                Navigation.PushAsync(ct);

            }
        }


        /// <summary>
        /// Maps the applicability attribute of the result element to a code: 1 for FULLY, 2 for
        /// NONAPPLICABLE, 3 for PARTIAL, and 0 for any other value or a missing element. dat must
        /// supply Catalog and ssd; CheckOEMForVin passes the vehicle record from VinFind.
        /// </summary>
        public void FindApplicability(string oem, Dictionary<string, object> dat, Action<Int32> res, Action<string> err)
        {
            SendRequest("GetOEMPartApplicability:Locale=ru_RU|OEM=" + oem + "|Localized=true|Catalog=" + Tools.DicValueString(dat, "Catalog") + "|ssd=" + Tools.DicValueString(dat, "ssd"), (st) =>
            {
                Dictionary<string, object> li = new Dictionary<string, object>();
                ParceResult(st, "GetOEMPartApplicability", true, false, out li);
                Int32 pos = 0;
                if (li != null)
                {
                    if (Tools.DicValueString(li, "applicability") == "FULLY")
                    {
                        pos = 1;
                    }
                    if (Tools.DicValueString(li, "applicability") == "NONAPPLICABLE")
                    {
                        pos = 2;
                    }
                    if (Tools.DicValueString(li, "applicability") == "PARTIAL")
                    {
                        pos = 3;
                    }
                }
                res(pos);
            }, err);
        }


        /// <summary>
        /// Removes dots and dashes from the article number (for example "12.345-67" becomes
        /// "1234567"), identifies the vehicle by VIN and asks for applicability only when exactly
        /// one vehicle matches. The waiting indicator and dialogs target Tools.CurrentPage rather
        /// than this page.
        /// </summary>
        public void CheckOEMForVin(string oem, string vin)
        {
            oem = oem.Replace(".", "").Replace("-", "");
            Tools.Waiting((ContentPage)Tools.CurrentPage(), true);
            VinFind(vin, (ok) =>
            {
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
            }, (err) =>
            {
                Tools.Waiting((ContentPage)Tools.CurrentPage(), false);
                App.MessageDialog(Tools.CurrentPage(), "Ошибка", App.Message(err));
            });
        }


    }
}
