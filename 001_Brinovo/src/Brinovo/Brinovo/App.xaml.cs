/*
 * Provides static helpers for the app's Xamarin.Forms pages, mostly for building and animating UI:
 * a spinning wait image, animated hand hints, tree and basket list cells, and focus and cell
 * lookups. Other helpers read and write app state, such as the basket summary built from
 * App.BasketDic, saved messages, the current car, and plain keys in
 * Application.Current.Properties. Fingerprint checks block on the plugin's async calls, and
 * TouchIdAsk calls the given handler only after a successful scan. Most animations are chains of
 * one-shot Device.StartTimer callbacks that each return false, so every step runs once and the
 * temporary images remove themselves at the end.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Net.Http;
using System.Collections.Generic;
using Common;
using ZXing.Mobile;
using Plugin.Fingerprint.Abstractions;
using Plugin.Fingerprint;
using Xamarin.Essentials;
using Dictionary = System.Collections.Generic.Dictionary<string, object>;

namespace Brinovo
{
    public partial class App : Application
    {
        /// <summary>
        /// Spins the waiting image until the overlay disappears, so callers start it without
        /// awaiting and stop it by removing the overlay. Every pass looks up the layout "main",
        /// then "WaitingMain", then "WaitingImage" again, and any missing one ends the loop.
        /// Exceptions are swallowed, because in an async void method they would otherwise reach the
        /// synchronization context.
        /// </summary>
        public static async void Rotation(ContentPage pg) {
            try
            {
                while (true)
                {
                    if (pg == null) return;
                    AbsoluteLayout main = pg.Content.FindByName<AbsoluteLayout>("main");
                    if (main == null) return;
                    View waiting = main.FindByClassName("WaitingMain");
                    if (waiting == null) return;
                    View image = waiting.FindByClassName("WaitingImage");
                    if (image == null) return;
                    // Spins the image a full turn in one second.
                    await image.RotateTo(360, 1000);
                    // Snaps the rotation back to 0 at once. Without this, the next RotateTo(360)
                    // would start from 360 and produce no visible spin.
                    await image.RotateTo(0, 0);
                }

            }
            catch { }
        }
        /// <summary>
        /// Removes focus from the first focused Entry in Tools.EntryList and then stops. Each list
        /// item must hold an Entry under the "entry" key, or the cast throws. A null list does
        /// nothing.
        /// </summary>
        public static void EntryUnfocus()
        {
            if (Tools.EntryList == null) return;
            foreach (Dictionary d in Tools.EntryList)
            {
                if (((Entry)d["entry"]).IsFocused)
                {
                    ((Entry)d["entry"]).Unfocus();
                    break;
                }
            }
        }
        /// <summary>
        /// Walks up the Parent chain from a tapped view and returns the first enclosing ViewCell. A
        /// ViewCell is not a View, so the loop also accepts ViewCell to stop on it. The walk
        /// returns null when it reaches a parent that is neither a View nor a ViewCell, or when
        /// sender is null.
        /// </summary>
        public static Cell Cell(object sender)
        {
            while ((sender is View || sender is ViewCell) && sender != null)
            {
                if (sender is ViewCell) return (ViewCell)sender;
                sender = ((View)sender).Parent;
            }
            return null;
        }
        /// <summary>
        /// Blocks on the plugin's async calls through .Result. It returns 0 when no biometric
        /// sensor is available, and otherwise the integer value of the reported authentication
        /// type; callers treat any value above 0 as available.
        /// </summary>
        public static int isTouchId()
        {
            var r = CrossFingerprint.Current.IsAvailableAsync().Result;
            int authType = 0;
            if (r)
            {
                authType = (int)CrossFingerprint.Current.GetAuthenticationTypeAsync().Result;
            }
            return authType;
        }
        public static async void TouchIdAsk(EventHandler e)
        {
            if (isTouchId() > 0)
            {
                // StopSleep is set before the system dialog opens and is not reset in this method.
                StopSleep = true;
                // Disabling alternative authentication keeps the dialog to the fingerprint only,
                // with no device-passcode fallback.
                var dialogConfig = new AuthenticationRequestConfiguration("Авторизация", "Для авторизации приложите палец к сканеру ...")
                {
                    CancelTitle = "Отменить",
                    FallbackTitle = "По отпечатнку",
                    AllowAlternativeAuthentication = false
                };
                var result = await CrossFingerprint.Current.AuthenticateAsync(dialogConfig);

                // Only a successful scan calls the handler, always with a null sender and null
                // arguments. A cancel or a failed scan does nothing.
                if (result.Authenticated)
                    e(null, null);

            }
        }
        /// <summary>
        /// Turns the serialized basket into one summary row per office entry. BasketDic["Items"] is
        /// a dataset string, and each of its entries carries its own serialized "Items" list and
        /// "Office" dictionary. Entries whose Items is empty are skipped, and an empty basket
        /// returns an empty list.
        /// </summary>
        public static List<Dictionary> BasketCount()
        {
            List<Dictionary> dl = new List<Dictionary>();
            if (Tools.DicValueString(App.BasketDic, "Items") == "") return dl;
            foreach (Dictionary d in Utils.DatasetFromString(Tools.DicValueString(App.BasketDic, "Items"), "", ""))
            {
                if (Tools.DicValueString(d, "Items") != "")
                {
                    List<Dictionary> b = Utils.DatasetFromString(Tools.DicValueString(d, "Items"), "", "");
                    string name = "";
                    int cnt = 0;
                    foreach (Dictionary dd in b)
                    {
                        // Descriptions are joined with a comma and a line break, so items "A" and
                        // "B" give caption "A,\r\nB" and count 2.
                        if (name != "") name += ",\r\n";
                        name += Tools.DicValueString(dd, "Description");
                        cnt++;
                    }
                    Dictionary o = Utils.DictFromString(Tools.DicValueString(d, "Office"), "", "");
                    dl.Add(new Dictionary { { "officeid", Tools.DicValueString(o, "Id") }, { "officename", Tools.DicValueString(o, "OfficeName") }, { "caption", name }, { "count", cnt } });
                }
            }

            return dl;
        }
        /// <summary>
        /// Expects the first cell of the first table section to be a ViewCell whose View is an
        /// AbsoluteLayout, and returns its first Entry child. Any other cell shape throws on the
        /// casts. An empty table or section returns null.
        /// </summary>
        public static Entry GetAskLine(TableView tv)
        {
            if (tv.Root.Count == 0) return null;
            if (tv.Root[0].Count == 0) return null;
            foreach (View c in ((AbsoluteLayout)((ViewCell)tv.Root[0][0]).View).Children)
            {
                if (c is Entry) return (Entry)c;
            }
            return null;
        }
        /// <summary>
        /// Reads the saved messages file from the document storage. A null or empty file gives an
        /// empty list instead of a parse attempt.
        /// </summary>
        public static List<Dictionary> LoadMessages()
        {
            string s = PlatformApp.FileLoad("Document", "messages.jsn");
            List<Dictionary> dl = new List<Dictionary>();
            if (s != "" && s != null) dl = Utils.DatasetFromString(s, "", "");
            return dl;
        }
        /// <summary>
        /// Plays a swipe hint on a page. Two 80×80 hand images start centred on the screen: image2
        /// is the open hand and image is the pressed hand. After 1.5 s the pressed hand fades in
        /// and slides left for 2 s. Then the open hand replaces it at the left edge, main and
        /// swipeborder slide right by a third of the width, and everything slides back before both
        /// images are removed.
        /// </summary>
        public static void HelpSwipe(ContentPage pg)
        {
            AbsoluteLayout main = (AbsoluteLayout)Utils.FindByClassName(pg.Content, "main");
            if (main == null) return;
            // swipeborder is moved together with main so the border stays aligned with the page
            // during the demo swipe.
            View swipeborder = Utils.FindByClassName(pg.Content, "swipeborder");
            Device.StartTimer(TimeSpan.FromMilliseconds(1500), () => {   // Первая
                Image image2 = new Image();
                image2.Source = "hand1.png";
                image2.Opacity = 0;
                AbsoluteLayout.SetLayoutBounds(image2, new Rectangle((Tools.Width - 80) / 2, (Tools.Height - 80) / 2, 80, 80));
                main.Children.Add(image2);
                Image image = new Image();
                image.Source = "hand2.png";
                AbsoluteLayout.SetLayoutBounds(image, new Rectangle((Tools.Width - 80) / 2, (Tools.Height - 80) / 2, 80, 80));
                image.Opacity = 0;
                main.Children.Add(image);
                image.FadeTo(1, 250);
                // The hand slides left by half the free width plus 10. On a 400-wide screen the
                // layout x is 160 and the shift is −170, so the hand ends at screen x −10.
                image.TranslateTo(-(Tools.Width - 80) / 2 - 10, 0, 2000, Easing.CubicInOut);
                Device.StartTimer(TimeSpan.FromMilliseconds(2000), () => { // Ждем завершения
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                        // Places the open hand at x −10, where the pressed hand's translation
                        // ended. image.Y is the untranslated layout Y, which matches because the
                        // slide was horizontal only.
                        AbsoluteLayout.SetLayoutBounds(image2, new Rectangle(-10, image.Y, 80, 80));
                        image.Opacity = 0;
                        image2.Opacity = 1;
                        Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                            // The hand images are children of main, so they move right with it,
                            // like a finger dragging the page.
                            main.TranslateTo(Tools.Width / 3, 0, 1000, Easing.CubicInOut);
                            swipeborder.TranslateTo(Tools.Width / 3, 0, 1000, Easing.CubicInOut);
                            Device.StartTimer(TimeSpan.FromMilliseconds(1500), () => {
                                // Moves the pressed hand onto the open hand's bounds and
                                // translation so the swap back is not visible before it fades out.
                                AbsoluteLayout.SetLayoutBounds(image, new Rectangle(image2.X, image2.Y, 80, 80));
                                image.TranslationX = image2.TranslationX;
                                image.TranslationY = image2.TranslationY;
                                image.Opacity = 1;
                                image2.Opacity = 0;
                                image.FadeTo(0, 250);
                                main.TranslateTo(0, 0, 300, Easing.CubicInOut);
                                swipeborder.TranslateTo(0, 0, 300, Easing.CubicInOut);
                                // Removes the images after the 300 ms slide back and the 250 ms
                                // fade have finished.
                                Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                                    main.Children.Remove(image);
                                    main.Children.Remove(image2);
                                    return false;
                                });
                                return false;
                            });
                            return false;
                        });
                        return false;
                    });
                    return false;
                });
                return false;
            });
        }
        /// <summary>
        /// Plays a tap hint over element p inside main. pt is p's screen position shifted to its
        /// centre and then offset by fixed amounts. Both images are laid out at the screen centre
        /// and translated by pt minus that centre, so they land on pt.
        /// </summary>
        public static void HelpHand(VisualElement p, AbsoluteLayout main)
        {
            Point pt = Utils.CoordToScreen(p);
            pt.X = pt.X + p.Width / 2 - 31.25;
            pt.Y = pt.Y + p.Height / 2 - 15.625;
            Device.StartTimer(TimeSpan.FromMilliseconds(1500), () => {   // Первая
                Image image2 = new Image();
                image2.Source = "hand1.png";
                image2.Opacity = 0;
                AbsoluteLayout.SetLayoutBounds(image2, new Rectangle((Tools.Width - 80) / 2, (Tools.Height - 80) / 2, 80, 80));
                // The open hand is placed on the target at once but stays hidden until the swap.
                image2.TranslationX = pt.X - (Tools.Width - 80) / 2;
                image2.TranslationY = pt.Y - (Tools.Height - 80) / 2;
                main.Children.Add(image2);

                Image image = new Image();
                image.Source = "hand2.png";
                AbsoluteLayout.SetLayoutBounds(image, new Rectangle((Tools.Width - 80) / 2, (Tools.Height - 80) / 2, 80, 80));
                image.Opacity = 0;
                main.Children.Add(image);
                image.FadeTo(1, 250);
                // The pressed hand travels from the screen centre to the target over 2 s.
                image.TranslateTo(pt.X - (Tools.Width - 80) / 2, pt.Y - (Tools.Height - 80) / 2, 2000, Easing.CubicInOut);
                Device.StartTimer(TimeSpan.FromMilliseconds(2000), () => { // Ждем завершения
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                        // image.X and image.Y are layout coordinates, which equal the centre, and
                        // image2 keeps its translation, so the open hand stays over the target.
                        AbsoluteLayout.SetLayoutBounds(image2, new Rectangle(image.X, image.Y, 80, 80));
                        image.Opacity = 0;
                        image2.Opacity = 1;
                        // Shows the open hand for 0.5 s and then the pressed hand again, which
                        // reads as a single tap before the fade and cleanup.
                        Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                            image.Opacity = 1;
                            image2.Opacity = 0;
                            Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                                image.FadeTo(0, 250);
                                Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                                    main.Children.Remove(image);
                                    main.Children.Remove(image2);
                                    return false;
                                });
                                return false;
                            });
                            return false;
                        });
                        return false;
                    });
                    return false;
                });
                return false;
            });
        }
        /// <summary>
        /// ExCellConvert may rewrite or replace the field dictionary based on flag, which is why it
        /// is passed by ref, before ExCell builds the cell from it.
        /// </summary>
        public static ViewCell NewCell(int flag, string key, Dictionary field, bool next = false, bool autoheight = true, EventHandler clc = null, EventHandler del = null, EventHandler cnta = null, Action<object, string> other = null)
        {
            Tools.ExCellConvert(flag, ref field);
            return Tools.ExCell(key, field, next, clc, del, cnta, other);
        }
        /// <summary>
        /// Runs the same conversion as NewCell but returns the bare layout and reports its height
        /// through the out parameter.
        /// </summary>
        public static AbsoluteLayout NewCellSource(int flag, string key, Dictionary field, bool next, bool autoheight, EventHandler clc, EventHandler del, EventHandler cnta, Action<object, string> other, out double height)
        {
            Tools.ExCellConvert(flag, ref field);
            return Tools.ExCellSource(key, field, next, clc, del, cnta, other, out height);
        }
        /// <summary>
        /// Finds the key of the row whose context action fired. On iOS the sender is a MenuItem
        /// carrying the key in CommandParameter; on other platforms it is an LPLabel carrying the
        /// key in ClassId. Any other sender type throws.
        /// </summary>
        public static string MenuCellKey(object sender, bool del)
        {
            string key = "";
            if (Tools.isIOS) key = ((MenuItem)sender).CommandParameter.ToString();
            else key = ((LPLabel)sender).ClassId;
            return key;
        }
        /// <summary>
        /// Builds one tree-list row. Types "2" and "3" are indented by 20 and 40, and types "1" and
        /// "2" reserve 30 on the right for the expand icon. The row height is the measured caption
        /// height plus 10, with a minimum of 50. A caption measuring 22 gives 50, and one measuring
        /// 64 gives 74.
        /// </summary>
        public static ViewCell CreateCellTree(string key, string caption, string type, string expand, EventHandler clc)
        {
            AbsoluteLayout content = new AbsoluteLayout();
            Common.Platform api = DependencyService.Get<Common.Platform>();
            int sdvig = 0;
            if (Tools.isIOS) sdvig = 5;
            Label klab = new Label();
            // The hidden first child carries the key so tap handlers can read it back from the
            // cell content.
            klab.Text = key;
            klab.IsVisible = false;
            content.Children.Add(klab);
            float left = 0;  // 0 - группа, 1 - изделие, 2 - цвет, 3 - размер
            float right = 0; // 0 - нет, 1 - раскрывается, 2 - с картинкой
            if (type == "1" || type == "2") right = 30;
            if (type == "2") left = 20;
            if (type == "3") left = 40;
            LPLabel lab = new LPLabel();
            lab.Text = caption;
            lab.TextColor = Color.FromHex(Tools.ColorText);
            lab.FontSize = Tools.FontMedium;
            if (type == "1")  lab.FontAttributes = FontAttributes.Bold; // группа жирная
            if (type == "3")  lab.FontSize = Tools.FontSmall;
            lab.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            
            // Measures the caption with the same font the label uses: bold medium for type "1" and
            // other types, plain medium for "2", and small for "3". This keeps the computed height
            // matching the rendered text.
            Size size = PlatformApp.StringSize(caption, "BOLD", Tools.FontMedium, Tools.Width - 10 - right - left);
            if (type == "2") size = PlatformApp.StringSize(caption, "", Tools.FontMedium, Tools.Width - 10 - right - left);
            if (type == "3") size = PlatformApp.StringSize(caption, "", Tools.FontSmall, Tools.Width - 10 - right - left);
            double c = size.Height + 10;
            if (c < 50) c = 50;
            if (type == "1" || type == "2") AbsoluteLayout.SetLayoutBounds(lab, new Rectangle(10 + left + sdvig, 0, Tools.Width - 10 - right - left, c));
            if (type == "3") AbsoluteLayout.SetLayoutBounds(lab, new Rectangle(10 + left + sdvig, 0, Tools.Width - 10 - right - left, c));
            content.Children.Add(lab);
            if (type == "1" || type == "2")
            {
                Image image = new Image();
                // Expand value "1" shows the collapse icon, and "0" or "2" show the expand icon.
                // Any other value leaves the image without a source.
                if (expand == "1") image.Source = "collapse.png";
                if (expand == "0" || expand == "2") image.Source = "expand.png";
                // Centres the 20×20 icon vertically in the row height c.
                AbsoluteLayout.SetLayoutBounds(image, new Rectangle(Tools.Width - 25, (c - 20) / 2, 20, 20));
                content.Children.Add(image);
            }
            if (Tools.isAndroid)
            {
                Label line = new Label();
                line.BackgroundColor = Color.LightGray;
                // On Android a 0.5-high grey line is drawn at the bottom of the row as a
                // separator.
                AbsoluteLayout.SetLayoutBounds(line, new Rectangle(0, c, Tools.Width, 0.5));
                content.Children.Add(line);
            }
            ViewCell cell = new ViewCell();
            content.BackgroundColor = Color.White;
            cell.View = content;
            cell.Height = c;
            if (clc != null)  cell.Tapped += clc;

            return cell;
        }
        /// <summary>
        /// Builds a fixed 50-high basket row. The price is right-aligned in a 100-wide box ending
        /// 70 from the right edge. The day and the count share the same rectangle, with the day
        /// centred and the count left-aligned. Only the 35×35 basket icon reacts to taps, and the
        /// hidden first label holds the key.
        /// </summary>
        public static ViewCell CreateCellBasket(string key, string count, string day, string price, string basket, EventHandler clc)
        {
            AbsoluteLayout content = new AbsoluteLayout();
            Common.Platform api = DependencyService.Get<Common.Platform>();
            Label klab = new Label();
            klab.Text = key;
            klab.IsVisible = false;
            content.Children.Add(klab);
            int sdvig = 5;

            LPLabel lab = new LPLabel();
            lab.Text = price;
            lab.FontSize = Tools.FontMedium;
            lab.FontAttributes = FontAttributes.Bold;
            lab.HorizontalTextAlignment = TextAlignment.End;
            lab.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            lab.TextColor = Color.FromHex(Tools.ColorRight);
            AbsoluteLayout.SetLayoutBounds(lab, new Rectangle(Tools.Width - 40 - 100 - 30, 10, 100, 30));
            content.Children.Add(lab);
            LPLabel llab = new LPLabel();
            llab.Text = day;
            llab.TextColor = Color.Gray;
            llab.FontSize = Tools.FontSmall;
            llab.HorizontalTextAlignment = TextAlignment.Center;
            llab.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            AbsoluteLayout.SetLayoutBounds(llab, new Rectangle(sdvig + 10, 10, Tools.Width - 50, 30));
            content.Children.Add(llab);

            LPLabel count_l = new LPLabel();
            count_l.Text = count;
            count_l.TextColor = Color.FromHex(Tools.ColorText);
            count_l.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            count_l.FontSize = Tools.FontSmall;
            AbsoluteLayout.SetLayoutBounds(count_l, new Rectangle(sdvig + 10, 10, Tools.Width - 50, 30));
            content.Children.Add(count_l);

            Image bas = new Image();
            AbsoluteLayout.SetLayoutBounds(bas, new Rectangle(Tools.Width - 45, 7, 35, 35));
            TapGestureRecognizer tapbalance = new TapGestureRecognizer();
            tapbalance.Tapped += clc;
            bas.GestureRecognizers.Add(tapbalance);
            content.Children.Add(bas);

            // Tools.ToBoolean(basket) picks the in-basket icon when the item is already added, and
            // otherwise the plain basket icon.
            if (Tools.ToBoolean(basket))
            { // уже
                bas.Source = "inbasket.png";
            }
            else
            {
                bas.Source = "basket.png";
            }
           

            ViewCell cell = new ViewCell();
            content.BackgroundColor = Color.White;
            cell.View = content;
            cell.Height = 50;
            return cell;
        }
        /// <summary>
        /// The alert is not awaited, so this returns before the user dismisses it.
        /// </summary>
        public static void MessageDialog(Xamarin.Forms.Page pg, string cap, string msg)
        {
            pg.DisplayAlert(cap, msg, "OK");
        }
        /// <summary>
        /// Turns a server reply into text for the user. A JSON object is reduced to its "message"
        /// field, and "/Frame" fragments are removed. Text that Utils.IsRussian rejects, or text
        /// longer than 5 characters that starts with "&lt;", is replaced with a fixed fallback;
        /// when the connection check fails, a connectivity text is used instead. Null, empty input
        /// or an empty message field returns "".
        /// </summary>
        public static string Message(string msg)
        {
            if (msg == "" || msg == null) return "";
            if (Utils.JsonDicIs(msg))
            {
                msg = Tools.DicValueString(Utils.DictFromString(msg, "", ""), "message");
            }
            if (msg == "") return "";
            msg = msg.Replace("/Frame", "");

            if (!Utils.IsRussian(msg) || (msg != null && msg.Length > 5 && msg.Substring(0, 1) == "<"))
            {
                msg = "У нас на сервере ведутся работы. Пожалуйста, повторите операцию позже.";
                if (!PlatformApp.InternetCheck())
                {
                    msg = "Проверьте соединение с интернетом.";
                }
            }
            return msg;

        }
        /// <summary>
        /// Sets the static Car from the list using the CarId saved in Properties. Car is cleared
        /// first, so a null or empty list leaves it null. With no saved id, the first car is taken
        /// and its id saved. With saved "7" and list ids "3" and "5", no match is found, so car "3"
        /// is chosen and "3" is saved. Each chosen row is copied into a new dictionary, and saving
        /// is not awaited.
        /// </summary>
        public static void CurrentCar(List<Dictionary> ar)
        {
            Car = null;
            if (ar == null) return;
            string carid = null;
            if (!Current.Properties.ContainsKey("CarId"))
            {
                if (ar.Count > 0)
                {
                    Car = new Dictionary(ar[0]);
                    Current.Properties["CarId"] = Tools.DicValueString(Car, "CarId");
                    Current.SavePropertiesAsync();
                }
                return;
            }
            else
            {
                carid = Current.Properties["CarId"].ToString();
            }
            foreach (Dictionary d in ar)
            {
                if (Tools.DicValueString(d, "CarId") == carid)
                {
                    Car = new Dictionary(d);
                    break;
                }
            }
            if (Car == null && ar.Count > 0)
            {
                Car = new Dictionary(ar[0]);
                Current.Properties["CarId"] = Tools.DicValueString(Car, "CarId");
                Current.SavePropertiesAsync();
            }
        }
        /// <summary>
        /// Returns false for a missing key. A stored value that is not a bool throws on the cast.
        /// </summary>
        public static bool TestKey(string key)
        {
            bool r = false;
            if (Application.Current.Properties.ContainsKey(key))
            {
                r = (bool)Application.Current.Properties[key];
            }
            return r;
        }
        /// <summary>
        /// Starts saving the properties without awaiting it, so the write may still be pending when
        /// this returns.
        /// </summary>
        public static void SetKey(string key, object value)
        {
            Application.Current.Properties[key] = value;
            Application.Current.SavePropertiesAsync();
        }
        /// <summary>
        /// Returns the stored object as it is, or defvalue when the key is absent.
        /// </summary>
        public static object GetKey(string key, object defvalue)
        {
            if (Application.Current.Properties.ContainsKey(key))
            {
                return Application.Current.Properties[key];
            }
            else
            {
                return defvalue;
            }
        }
        /// <summary>
        /// Updates the image button's frame and label, found by ClassName with the key as suffix.
        /// Both get the same visibility. A rectangle with Width greater than 0 also applies the
        /// same bounds to both, so passing a zero-width rectangle only toggles visibility. Parts
        /// that are not found are skipped.
        /// </summary>
        public static void ImageButtonUpdate(Layout<View> parent, string key, Rectangle rc, bool show)
        {
            View imb = Utils.FindByClassName(parent, "ImageButtonFrame_" + key);
            View rab = Utils.FindByClassName(parent, "ImageButtonLabel_" + key);
            if (imb != null)
            {
                imb.IsVisible = show;
                if (rc.Width > 0) AbsoluteLayout.SetLayoutBounds(imb, rc);
            }
            if (rab != null)
            {
                rab.IsVisible = show;
                if (rc.Width > 0) AbsoluteLayout.SetLayoutBounds(rab, rc);
            }
        }
    }
}
