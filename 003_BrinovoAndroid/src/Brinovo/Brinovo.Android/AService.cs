/*
 * Implements the shared Common.Platform contract for Android and is registered as a Xamarin.Forms
 * dependency, so shared code reaches device services through one instance: hex and AES message
 * encoding, files in the personal folder, clipboard, keyboard, permissions, speech input and
 * output, audio, barcodes, generated bitmaps and an embedded Google map. Most methods work on the
 * main activity taken from App.AndroidMainActivity or on the application context. The map runs in
 * stages: MapAdd stores the mode and callback and asks for the map, OnMapReady configures it and
 * may call MapPoints, and the click handlers report back through the stored callback. The
 * permission helpers share the single App.OnRequestPermission slot, which the activity's
 * permission result is expected to invoke. IconToByte and GetFramePart cache the PNGs they render
 * in the Document folder resolved by SystemFolder.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Views;
using System.Collections.Generic;
using Common;
using Brinovo;
using Brinovo.Droid;
using Android;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Android.Webkit;
using Android.Locations;
using Android.Graphics;
using Android.Net;
using Xamarin.Forms.Platform.Android;
using System.Linq;
using ZXing;
using Stream = System.IO.Stream;
using Android.Gms.Common;
using Android.Speech;
using Android.Speech.Tts;
using Android.Telephony;
using Android.Print;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Views.InputMethods;

[assembly: Xamarin.Forms.Dependency(typeof(AService))]
namespace Brinovo.Droid
{
    /// <summary>
    /// The Java.Lang.Object base lets this instance be passed straight to Android as the location
    /// listener, the text-to-speech init listener and the map-ready callback. Because the Forms
    /// dependency service normally hands out one shared instance, the fields below act as state
    /// shared between calls.
    /// </summary>
    public class AService : Java.Lang.Object, Common.Platform, ILocationListener, TextToSpeech.IOnInitListener, IOnMapReadyCallback
    {
        /// <summary>
        /// Created lazily by Speak with this instance as the init listener, then reused for every
        /// later utterance.
        /// </summary>
        private TextToSpeech speaker;
        /// <summary>
        /// Cache of media players, one per asset name, each entry holding the keys "name" and
        /// "player", so that repeated sounds reuse a prepared player.
        /// </summary>
        public List<Dictionary<string, object>> mlist;
        /// <summary>
        /// Text from the latest Speak call, kept so OnInit can speak it once the engine reports it
        /// is ready.
        /// </summary>
        string toSpeak;

        public Action<bool> CamReady;
        public Action<string, string, byte[]> PicReady;

        public VINRecognizer gVINRecognizer;

        /// <summary>
        /// Map mode set by MapAdd: 1 makes taps place a single picked marker, 2 draws the marker
        /// list and reports taps on those markers.
        /// </summary>
        private int gflag = 0;
        /// <summary>
        /// Receives every map result: picked coordinates in mode 1, or a copy of the row behind a
        /// tapped marker.
        /// </summary>
        private Action<Dictionary<string, object>> gMapAction;
        /// <summary>
        /// Copy of the marker description passed to MapAdd in mode 2, replayed by OnMapReady
        /// through MapPoints.
        /// </summary>
        private Dictionary<string, object> gMarkerList = null;
        private MapFragment _mapFragment;
        private GoogleMap Gmap;
        /// <summary>
        /// Holds at most the single "User Click" marker of mode 1, so the previous pick can be
        /// removed before a new one is added.
        /// </summary>
        private Dictionary<string, Marker> Datalist;
        /// <summary>
        /// The latest description passed to MapPoints; its "Data" rows are searched on marker taps
        /// and its open coordinates decide where the camera starts.
        /// </summary>
        private Dictionary<string, object> gMapDic;
        private Marker marker;
        private Android.Widget.FrameLayout frl;
        /// <summary>
        /// True until the first location fix has centred the camera, so later fixes do not keep
        /// pulling the view back to the user.
        /// </summary>
        private bool f = true;
        /// <summary>
        /// Marker moved by MapMoveCursor; set back to null when MapClearPoints wipes the map, so
        /// the next move creates it again.
        /// </summary>
        private Marker gCursor;
        /// <summary>
        /// Maps each marker added by MapAddPoint to a copy of its caller data; a tap on such a
        /// marker returns that copy and skips the mode 2 lookup.
        /// </summary>
        private Dictionary<Marker, Dictionary<string, object>> gPoints = new Dictionary<Marker, Dictionary<string, object>>();

        public HttpClientHandler GetInsecureHandler()
        {
            return new IgnoreSSLClientHandler();
        }

        public bool IsDarkMode()
        {
            // The night bits of the UI mode are only read on SDK level 8 and above; older devices
            // always report light mode.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 8)
            {
                // Masking with NightMask keeps only the night bits, so the type and size bits of
                // the UI mode do not affect the comparison.
                Android.Content.Res.UiMode mode = (Plugin.CurrentActivity.CrossCurrentActivity.Current.AppContext.Resources.Configuration.UiMode & Android.Content.Res.UiMode.NightMask);
                if(mode == Android.Content.Res.UiMode.NightYes)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        public void QuitApp()
        {
            // FinishAffinity closes this activity and those below it in the same task, which ends
            // the visible app.
            var activity = App.AndroidMainActivity as Activity;
            activity.FinishAffinity();
        }

        /// <summary>
        /// Raised by OnLocationChanged with the coordinates of each fix that the location manager
        /// delivers to this listener.
        /// </summary>
        public event EventHandler<Common.ILocationEventArgs> locationObtained;

        /// <summary>
        /// Concrete argument type for locationObtained; subscribers see it through
        /// Common.ILocationEventArgs.
        /// </summary>
        public class LocationEventArgs : EventArgs, Common.ILocationEventArgs
        {
            public double lat { get; set; }
            public double lng { get; set; }
        }

        /// <summary>
        /// The explicit interface event forwards add and remove to the public event above, so
        /// subscribers through the interface and through the class share one invocation list.
        /// </summary>
        event EventHandler<Common.ILocationEventArgs> Common.Platform.locationObtained
        {
            add
            {
                locationObtained += value;
            }
            remove
            {
                locationObtained -= value;
            }
        }

        private char NibbleToHex(byte nibble)
        {
            // Maps 0–9 to the digits and 10–15 to upper-case letters; for example 12 gives 12 - 10
            // + 'A', which is 'C'.
            return (char)(nibble < 10 ? nibble + '0' : nibble - 10 + 'A');
        }

        /// <summary>
        /// Each byte becomes two upper-case characters, high nibble first; for example the byte
        /// 0x3C gives "3C", so the output is always twice the input length. Null input returns null
        /// instead of throwing.
        /// </summary>
        string BinaryToHex(byte[] data)
        {
            if (data == null)
            {
                return null;
            }
            char[] hex = new char[data.Length * 2];
            for (int i = 0; i < data.Length; i++)
            {
                var b = data[i];
                hex[2 * i] = NibbleToHex((byte)(b >> 4));
                hex[2 * i + 1] = NibbleToHex((byte)(b & 0x0f));
            }
            return new string(hex);
        }

        int HexToInt(char h)
        {
            // Both cases of the letters are accepted, so text written by BinaryToHex in upper case
            // and hex typed in lower case both parse; -1 marks a character outside 0–9, a–f and
            // A–F.
            if (h >= '0' && h <= '9') return h - '0';
            if (h >= 'a' && h <= 'f') return h - 'a' + 10;
            if (h >= 'A' && h <= 'F') return h - 'A' + 10;
            return -1;
        }

        /// <summary>
        /// Inverse of BinaryToHex: the pair "3c" becomes (3 &lt;&lt; 4) | 12, which is 0x3C. Null
        /// or odd-length text throws ArgumentNullException and any non-hex character throws
        /// ArgumentException, so DecodeMessage passes these errors to its caller.
        /// </summary>
        byte[] HexToBinary(string data)
        {
            if (data == null || data.Length % 2 != 0)
            {
                throw new ArgumentNullException("data must be not null and divided to 2 (" + (data == null ? "null" : (data.Length % 2).ToString()) + ")");
            }
            byte[] bin = new byte[data.Length / 2];
            for (int i = 0; i < bin.Length; i++)
            {
                int high = HexToInt(data[2 * i]);
                int low = HexToInt(data[2 * i + 1]);
                if (high == -1 || low == -1)
                {
                    throw new ArgumentException("Bad hex data");
                }
                bin[i] = (byte)((high << 4) | low);
            }
            return bin;
        }

        /// <summary>
        /// Encrypts msg with AES and returns hex of the IV followed by the ciphertext, which is the
        /// layout DecodeMessage splits again. The key is the ASCII bytes of key, so it must be 16,
        /// 24 or 32 characters long or setting aes.Key throws. With the library defaults of CBC
        /// mode and PKCS7 padding, a 5-character ASCII message gives a 16-byte IV plus one 16-byte
        /// block, which is 64 hex characters.
        /// </summary>
        public string EncodeMessage(string key, string msg)
        {
            byte[] key_b = System.Text.Encoding.ASCII.GetBytes(key);
            using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
            {
                // Aes.Create already generated a random IV, so encrypting the same text twice
                // gives different output; the IV travels with the result and is what allows
                // decryption.
                aes.Key = key_b;
                using (System.Security.Cryptography.ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, encryptor,
                            System.Security.Cryptography.CryptoStreamMode.Write))
                        {
                            // The writer must be disposed before ms is read, because disposing it
                            // flushes the text and lets the crypto stream write its final padded
                            // block.
                            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(cs))
                            {
                                sw.Write(msg);
                            }
                        }
                        // The IV goes first, so the reader can always take the first IV-length
                        // bytes without a separate length field.
                        byte[] IV = aes.IV;
                        byte[] encrypted = ms.ToArray();
                        var combinedArray = new byte[IV.Length + encrypted.Length];
                        Buffer.BlockCopy(IV, 0, combinedArray, 0, IV.Length);
                        Buffer.BlockCopy(encrypted, 0, combinedArray, IV.Length, encrypted.Length);
                        return BinaryToHex(combinedArray);
                    }
                }
            }
        }

        /// <summary>
        /// Reverses EncodeMessage: it decodes the hex, takes the first IV-sized bytes (16 for AES)
        /// as the IV and decrypts the rest with the ASCII key. A wrong key or damaged ciphertext
        /// usually fails the padding check and raises CryptographicException, which is swallowed,
        /// so the caller gets null instead of an exception. Errors from HexToBinary are raised
        /// before the try block and still reach the caller.
        /// </summary>
        public string DecodeMessage(string key, string msg)
        {
            string decrypted = null;
            byte[] encrypted = HexToBinary(msg);
            byte[] key_b = System.Text.Encoding.ASCII.GetBytes(key);
            try
            {
                using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
                {
                    // A fresh Aes instance is created only to read the IV length; its own random
                    // IV is replaced by the one taken from the message.
                    byte[] IV = new byte[aes.IV.Length];
                    byte[] msg_b = new byte[encrypted.Length - IV.Length];
                    Buffer.BlockCopy(encrypted, 0, IV, 0, IV.Length);
                    Buffer.BlockCopy(encrypted, IV.Length, msg_b, 0, msg_b.Length);
                    using (System.Security.Cryptography.ICryptoTransform decryptor = aes.CreateDecryptor(key_b, IV))
                    {
                        using (MemoryStream ms = new MemoryStream(msg_b))
                        {
                            using (System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, decryptor,
                                System.Security.Cryptography.CryptoStreamMode.Read))
                            {
                                using (System.IO.StreamReader sr = new System.IO.StreamReader(cs))
                                {
                                    decrypted = sr.ReadToEnd();
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
            }
            return decrypted;
        }

        public int BiometryType()
        {
            return 1;
        }

        public void PayServiceCheck(Action<int> act)
        {
        }

        public void PayServiceRequest(Dictionary<string, object> param, Action<string> act)
        {
        }
        public Xamarin.Forms.Size ImageSizeFromData(byte[] dat)
        {
            // The whole image is decoded just to read its pixel dimensions, so the returned size
            // is in pixels of the encoded image.
            Bitmap bitmap = BitmapFactory.DecodeByteArray(dat, 0, dat.Length);
            Xamarin.Forms.Size size1 = new Xamarin.Forms.Size(bitmap.Width, bitmap.Height);
            return size1;
        }

        public void InternetClearCookies()
        {
            CookieManager manager = CookieManager.Instance;
            // Removes every cookie held by the WebView cookie store, which affects all web views
            // in the app.
            manager.RemoveAllCookie();
        }

        [Obsolete]
        public bool InternetCheck()
        {
            try
            {
                // Reports whether the active network is connected; when there is no active network
                // the result is false.
                ConnectivityManager connectivityManager = (ConnectivityManager)Android.App.Application.Context.GetSystemService(Context.ConnectivityService);
                NetworkInfo activeConnection = connectivityManager.ActiveNetworkInfo;
                return (activeConnection != null) && activeConnection.IsConnected;
            }
            catch
            {
                // Any failure while querying connectivity is treated as online, so callers go
                // ahead with the request and not block the user.
                return true;
            }
        }


        /// <summary>
        /// Converts density-independent units to pixels with the display metrics; at a density of
        /// 2.625, 10 dp gives 26.25 pixels.
        /// </summary>
        public static float DpToPixels(Context context, double valueInDp)
        {
            Android.Util.DisplayMetrics metrics = context.Resources.DisplayMetrics;
            return Android.Util.TypedValue.ApplyDimension(Android.Util.ComplexUnitType.Dip, (float)valueInDp, metrics);
        }


        public void TrueConfBecomeActive()
        {
        }

        public void TrueConfSendMessage(string st)
        {
        }

        public void TrueConfLogin()
        {
        }

        public void TrueConfClose()
        {
        }

        public bool TrueConfUserStatus(string user)
        {
            return false;
        }

        public void TrueConfCall(string user)
        {
        }

        public void TrueConfConnect(string ip, string login, string pass, Action<int,bool> OnFinish)
        {
        }

        public string PushReady()
        {
            // Returns an empty string when Google Play services are usable; otherwise the text
            // describes why push messages cannot work.
            string reg = "";
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Android.App.Application.Context);
            if (resultCode != ConnectionResult.Success)
            {
                // A user-resolvable error returns the library's readable message, and any other
                // failure returns the fixed unsupported-device text.
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                {
                    reg = GoogleApiAvailability.Instance.GetErrorString(resultCode);
                }
                else
                {
                    reg = "This device is not supported";
                }
            }
            return reg;
        }

        public bool ApplePayRequest()
        {
            return false;
        }

        public void OpenUrl(string url)
        {
            // The view intent lets the system choose the handler for the scheme, such as a browser
            // for web links or the store app for market links.
            Intent i = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));
            Activity a = App.AndroidMainActivity as Activity;
            a.StartActivity(i);
        }

        /// <summary>
        /// Only the "ANIMATION" flag is checked; any other flag returns false. It returns true only
        /// when both the animator duration scale and the transition scale are non-zero, so turning
        /// off either one in the developer settings gives false.
        /// </summary>
        public bool CheckSystemSettings(string flag)
        {
            if (flag == "ANIMATION")
            {
                try
                {

                    var activity = App.AndroidMainActivity as Activity;
                    // getting Settings Value
                    if ((int)Android.OS.Build.VERSION.SdkInt >= 17)
                    {
                        // On SDK 17 and above the scales are read from the global settings table.
                        var animator = Android.Provider.Settings.Global.GetFloat(activity.ContentResolver, Android.Provider.Settings.Global.AnimatorDurationScale);
                        var transition = Android.Provider.Settings.Global.GetFloat(activity.ContentResolver, Android.Provider.Settings.Global.TransitionAnimationScale);

                        if (animator != 0 && transition != 0)
                            return true;
                        else
                            return false;
                    }
                    else
                    {
                        // On older devices the same setting names are read from the system
                        // settings table.
                        var animator = Android.Provider.Settings.System.GetFloat(activity.ContentResolver, Android.Provider.Settings.Global.AnimatorDurationScale);
                        var transition = Android.Provider.Settings.System.GetFloat(activity.ContentResolver, Android.Provider.Settings.Global.TransitionAnimationScale);

                        if (animator != 0 && transition != 0)
                            return true;
                        else
                            return false;
                    }


                }
                catch (System.Exception e)
                {
                    // A missing setting or any other error reports animations as off.
                    return false;
                }
            }
            return false;
        }

        public void StatusBarStyle(bool lite)
        {
        }

        //Check if app can fire intent before calling it
        public static bool IsIntentAvailable(Context context, Intent intent)
        {
            var packageManager = context.PackageManager;

            // An intent counts as available when any service or any activity answers it.
            var list = packageManager.QueryIntentServices(intent, 0)
                .Union(packageManager.QueryIntentActivities(intent, 0));
            if (list.Any())
            {
                return true;
            }

            // When nothing answers, the result falls back to whether the device has a phone radio,
            // so a phone reports true even for intents that no app handles.
            var manager = TelephonyManager.FromContext(context);
            return manager.PhoneType != PhoneType.None;
        }

        public bool Print(Xamarin.Forms.WebView viewToPrint)
        {
            // A native renderer is created for the Forms WebView so that the platform WebView
            // behind it can produce a print adapter.
            IVisualElementRenderer androidView = Xamarin.Forms.Platform.Android.Platform.CreateRendererWithContext(viewToPrint, Android.App.Application.Context);
            WebView webView = androidView.View as WebView;
            if(webView != null)
            {
                // Printing needs the print framework of KitKat or newer; older devices, or a
                // renderer whose view is not a WebView, return false without printing.
                if(Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Kitkat)
                {
                    PrintManager printManager = (PrintManager)Android.App.Application.Context.GetSystemService(Context.PrintService);
                    // The print job name and the document name are fixed labels shown in the print
                    // dialog.
                    printManager.Print("Printing", webView.CreatePrintDocumentAdapter("Anketa"), null);
                    return true;
                }   
            }
            return false;
        }

        public void ClipboardSet(string st)
        {
            // The text is placed as a plain-text clip and replaces the current primary clip.
            ClipboardManager cbm = (ClipboardManager)Android.App.Application.Context.GetSystemService(Context.ClipboardService);
            ClipData clipData = ClipData.NewPlainText("Parts.example", st);
            cbm.PrimaryClip = clipData;
        }

        public string ClipboardGet()
        {
            ClipboardManager cbm = (ClipboardManager) Android.App.Application.Context.GetSystemService(Context.ClipboardService);
            // Returns the first item's text, or an empty string when the clipboard is empty.
            if (cbm.PrimaryClip != null && cbm.PrimaryClip.ItemCount > 0)
            {
                ClipData.Item item = cbm.PrimaryClip.GetItemAt(0);
                return item.Text;
            }
            return "";
        }


        public void OutputDebugString(string st)
        {
            Console.WriteLine(st);
        }

        public string GetVersion()
        {
            Context context = Android.App.Application.Context;
            Android.Content.PM.PackageManager pm = context.PackageManager;
            // Reads the version name of this app's own package from the package manager.
            Android.Content.PM.PackageInfo pi = pm.GetPackageInfo(context.PackageName, 0);
            return pi.VersionName;
        }

        /// <summary>
        /// Returns a PNG of a circle icon, using a cache file named by the "cash" value in the
        /// Document folder. A cached file is returned at once, even if width, height or color have
        /// changed since it was written. Flag 1 draws a filled circle in "color" with a faint black
        /// outline; any other flag leaves the bitmap transparent. Any drawing error returns null,
        /// and when the error comes after encoding the bytes are still returned.
        /// </summary>
        public byte[] IconToByte(int flag, Dictionary<string, object> dic)
        {
            byte[] dat = null;

            var fileName = Tools.DicValueString(dic, "cash");
            string file = "";
            if (fileName != "")
            {
                var folder = SystemFolder("Document");
                file = System.IO.Path.Combine(folder, fileName);
                if(File.Exists(file))
                {
                    byte[] datanew = File.ReadAllBytes(file);
                    return datanew;
                }
            }
            try
            {
                Bitmap tempBitmap = null;
                int width = (int)Tools.ToDouble(Tools.DicValueString(dic, "width"));
                int height = (int)Tools.ToDouble(Tools.DicValueString(dic, "height"));
                int radius = (int)Tools.ToDouble(Tools.DicValueString(dic, "radius"));
                // A radius of zero falls back to half the width; for width 40 and height 40 the
                // circle is centred at (20, 20) with radius 20.
                if (radius == 0)
                {
                    radius = width / 2;
                }
                tempBitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
                Canvas DrawCanvas = new Canvas(tempBitmap);

                if (flag == 1)
                {
                    var c = Xamarin.Forms.Color.FromHex(Tools.DicValueString(dic, "color"));
                    Paint back = new Paint();
                    // Forms colour channels run from 0 to 1, so they are scaled to 0–255, and the
                    // alpha is forced to opaque.
                    back.SetARGB(255, (int)(c.R * 255), (int)(c.G * 255), (int)(c.B * 255));
                    back.SetStyle(Paint.Style.Fill);
                    DrawCanvas.DrawCircle(width / 2, height / 2, radius, back);
                    Paint stroke = new Paint();
                    // An alpha of 40 out of 255 makes the outline a light shadow around the fill.
                    stroke.SetARGB(40, 0, 0, 0);
                    stroke.SetStyle(Paint.Style.Stroke);
                    stroke.StrokeWidth = 4;
                    DrawCanvas.DrawCircle(width / 2, height / 2, radius, stroke);
                    

                }

                {
                    MemoryStream stream = new MemoryStream();
                    tempBitmap.Compress(Bitmap.CompressFormat.Png, 80, stream);
                    dat = stream.ToArray();
                    // The file is written only when a cache name was given, so the next call with
                    // that name skips the drawing.
                    if(file != "")
                    {
                        File.WriteAllBytes(file, dat);
                    }
                }

            }
            catch
            {
            }
            return dat;
        }
        /// <summary>
        /// Wraps a native IconView in a Forms AbsoluteLayout that is placed at left, top, width and
        /// height from the dictionary, then adds it to par. The native view gets the same width and
        /// height as its layout parameters, so it fills its wrapper.
        /// </summary>
        public void DrawIcon(int flag, Dictionary<string, object> dic, Xamarin.Forms.AbsoluteLayout par)
        {
            IconView view = new IconView(Android.App.Application.Context);
            view.Init(flag, dic);
            view.LayoutParameters = new Android.Views.ViewGroup.LayoutParams((int)Tools.ToDouble(Tools.DicValueString(dic, "width")),
                                                                                (int)Tools.ToDouble(Tools.DicValueString(dic, "height")));

            Xamarin.Forms.AbsoluteLayout flow = new Xamarin.Forms.AbsoluteLayout();
            Xamarin.Forms.AbsoluteLayout.SetLayoutBounds(flow, new Xamarin.Forms.Rectangle(
                                                                                Tools.ToDouble(Tools.DicValueString(dic, "left")),
                                                                                Tools.ToDouble(Tools.DicValueString(dic, "top")),
                                                                                Tools.ToDouble(Tools.DicValueString(dic, "width")),
                                                                                Tools.ToDouble(Tools.DicValueString(dic, "height"))
                                                                                ));
            flow.Children.Add(view);
            par.Children.Add(flow);
        }

        /// <summary>
        /// Input type of the focused text field saved by HideKeyboard; -1 means nothing is saved,
        /// and ShowKeyboard then leaves the field unchanged.
        /// </summary>
        private int gOldInputType = -1;

        public AService()
        {
        }

        /// <summary>
        /// A new recognizer replaces any earlier one, and ready is called at once with true after
        /// Create returns.
        /// </summary>
        public void VINInit(Xamarin.Forms.AbsoluteLayout al, Action<bool> ready, Func<List<string>,string> av, Action<string, byte[]> tp)
        {
            gVINRecognizer = new VINRecognizer();
            gVINRecognizer.Create(al, av, tp);
            ready(true);
        }

        public void VINTakePic(Xamarin.Forms.Rectangle rc, Xamarin.Forms.Size sz)
        {
            try
            {
                // Any error from the capture is swallowed, so the caller gets no signal when a
                // photo fails.
                gVINRecognizer.TakePhoto(rc, sz);
            }
            catch
            {

            }
        }

        public void OnProviderDisabled(string provider)
        {
        }

        public void OnProviderEnabled(string provider)
        {
        }

        public void OnStatusChanged(string provider, Availability status, Android.OS.Bundle extras)
        {
        }

        /// <summary>
        /// Converts each fix into LocationEventArgs and raises locationObtained on the thread that
        /// delivers the update.
        /// </summary>
        public void OnLocationChanged(Android.Locations.Location location)
        {
            if(location != null)
            {
                LocationEventArgs e = new LocationEventArgs();
                e.lat = location.Latitude;
                e.lng = location.Longitude;
                locationObtained(this, e);
            }
        }

        /// <summary>
        /// Location manager kept after locationObtain has registered this instance for updates.
        /// </summary>
        private LocationManager lm;

        public void locationObtain()
        {
            try
            {
                Context context = Android.App.Application.Context;
                lm = (LocationManager)context.GetSystemService(Context.LocationService);
                // A minimum time and distance of 0 ask for every network-provider fix, which
                // OnLocationChanged turns into events; errors such as a missing location
                // permission are swallowed.
                lm.RequestLocationUpdates(LocationManager.NetworkProvider, 0, 0, this);
            }
            catch
            {
            }
        }

        public void ReviewController()
        {
            var appPackageName = "example.parts.mobile";
            // Opens the store page for this app's package through OpenUrl, with the "market"
            // scheme.
            OpenUrl("market://details?id=" + appPackageName);
        }

        public void ActivityController(string type, string url)
        {
        }


        /// <summary>
        /// Returns "available MB/total MB/percent available/low-memory flag"; for example
        /// 1073741824 bytes free out of 4294967296 gives "1024/4096/25/False".
        /// </summary>
        public string GetMem()
        {
            Context context = Android.App.Application.Context;
            ActivityManager am = context.GetSystemService(Context.ActivityService) as ActivityManager;
            ActivityManager.MemoryInfo mi = new ActivityManager.MemoryInfo();
            am.GetMemoryInfo(mi);

            return (mi.AvailMem / 1024.0f / 1024.0f) + "/" + (mi.TotalMem / 1024.0f / 1024.0f) + "/" + ((float)mi.AvailMem / mi.TotalMem * 100f) + "/" + mi.LowMemory;
        }

        public int EntryHeight()
        {
            // Measures a sample string at the small font size with a wide limit and adds 25, so
            // entry rows get the height of one text line plus padding.
            return (int)(StringSize("999p", "", Tools.FontSmall, 1000).Height + 25);
        }

        public void HideKeyboard()
        {
            try
            {
                Activity activity = App.AndroidMainActivity as Activity;
                Android.Widget.EditText vw = activity.CurrentFocus as Android.Widget.EditText;
                if (vw != null)
                {
                    // The field's input type is saved and set to none, which keeps the soft
                    // keyboard from coming back for it until ShowKeyboard restores the saved type.
                    gOldInputType = (int)vw.InputType;
                    vw.InputType = Android.Text.InputTypes.Null;
                }
                // Without a focused view the token is null, and the hide request then has no
                // window to act on.
                Android.OS.IBinder inputToken = activity.CurrentFocus == null ? null : activity.CurrentFocus.WindowToken;
                InputMethodManager inputMethodManager = Android.App.Application.Context.GetSystemService(Context.InputMethodService) as InputMethodManager;
                inputMethodManager.HideSoftInputFromWindow(inputToken, HideSoftInputFlags.None);
            }
            catch
            {
            }
        }

        public void ShowKeyboard(Xamarin.Forms.Keyboard tp)
        {
            try
            {
                Activity activity = App.AndroidMainActivity as Activity;
                Android.Widget.EditText vw = activity.CurrentFocus as Android.Widget.EditText;
                // The saved type is restored before showing, because a field whose type is none
                // would not take keyboard input.
                if (gOldInputType != -1)
                {
                    vw.InputType = (Android.Text.InputTypes)gOldInputType;
                }
                InputMethodManager inputMethodManager = Android.App.Application.Context.GetSystemService(Context.InputMethodService) as InputMethodManager;
                // Errors, such as having no focused text field, are swallowed, so the keyboard
                // simply stays hidden.
                inputMethodManager.ShowSoftInput(vw, ShowFlags.Implicit);
            }
            catch
            {
            }
        }
        public async Task<List<Dictionary<string, object>>> ListFiles()
        {
            return null;
        }


        /// <summary>
        /// Lists the top-level files in the personal folder, where SystemFolder("Document") also
        /// points. Each entry has "key" as the file name, "date" as the last write time, "size" set
        /// to "?", and "name" as a display label whose date is formatted with the ru-RU culture
        /// whatever the device language.
        /// </summary>
        public List<Dictionary<string, object>> ListFilesSync()
        {
            string doc = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string[] files = Directory.GetFiles(doc);
            var result = new List<Dictionary<string, object>>();
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("ru-RU");
            foreach (var file in files)
            {
                var e = new Dictionary<string, object>();
                DateTime dt = File.GetLastWriteTime(file);
                var filename = System.IO.Path.GetFileName(file);
                e["key"] = filename;
                e["name"] = filename + " (" + dt.ToString(culture) + ") ? Кб.";
                e["date"] = dt;
                e["size"] = "?";

                result.Add(e);
            }
            return result;
        }

        /// <summary>
        /// Returns the status bar height divided by the scaled density, so 72 pixels at a scale of
        /// 3.0 gives 24. The result is 0 when the platform has no status bar height resource.
        /// </summary>
        public int ScreenStatusHeight()
        {
            var activity = App.AndroidMainActivity as Activity;
            int resourceId = activity.Resources.GetIdentifier("status_bar_height", "dimen", "android");
            int height = 0;
            if (resourceId > 0)
            {
                height = activity.Resources.GetDimensionPixelSize(resourceId);
            }
            Android.Util.DisplayMetrics displayMetrics = activity.Resources.DisplayMetrics;
            height = (int)(height / displayMetrics.ScaledDensity);
            return height;
        }

        public byte[] ScreenShot()
        {

            try
            {
                var activity = App.AndroidMainActivity as Activity;

                Android.Views.View rootView = activity.Window.DecorView;
                // The root of the window's decor view is drawn into a bitmap of its current size,
                // so the capture includes every visible layer of the activity.
                rootView.DrawingCacheEnabled = true;
                var c = rootView.RootView;
                using (Bitmap bitmap = Bitmap.CreateBitmap(c.Width, c.Height, Bitmap.Config.Argb8888))
                {
                    Canvas canvas = new Canvas(bitmap);
                    c.Draw(canvas);
                    using (MemoryStream stream = new MemoryStream())
                    {
                        bitmap.Compress(Bitmap.CompressFormat.Png, 90, stream);
                        return stream.ToArray();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // On failure the error is reported through the app event channel with type
                // "Exception", and null is returned.
                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("type", "Exception");
                param.Add("Error", "ScreenShot: " + ex.Message);
                Tools.ToEventBrinovo(param, null);

                return null;

            }
        }


        /// <summary>
        /// Only "Document" maps to a folder, the personal folder; any other name gives an empty
        /// string, so Path.Combine then produces a bare relative file name.
        /// </summary>
        public string SystemFolder(string st)
        {
            if (st == "Document")
            {
                return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            }
            return "";
        }

        /// <summary>
        /// Writes or appends st to a file in the Document folder, depending on rewrite. When
        /// Tools.AndroidLog is on, the same text is also appended to AppLog.txt at the root of
        /// external storage; every error is swallowed.
        /// </summary>
        public void AddToDump(string file, string st, bool rewrite)
        {
            try
            {
                string doc = SystemFolder("Document");
                var f = System.IO.Path.Combine(doc, file);
                if (rewrite)
                {
                    System.IO.File.WriteAllText(f, st);
                }
                else
                {
                    System.IO.File.AppendAllText(f, st);
                }
                if (!Tools.AndroidLog)
                {
                    return;
                }
                var phoneMemory = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
                f = System.IO.Path.Combine(phoneMemory, "AppLog.txt");
                System.IO.File.AppendAllText(f, st);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the text of the file, or null when it does not exist or cannot be read, so
        /// callers must handle null.
        /// </summary>
        public string FileLoad(string fold, string file)
        {
            try
            {
                string doc = SystemFolder(fold);
                var f = System.IO.Path.Combine(doc, file);
                if (System.IO.File.Exists(f))
                {
                    var st = System.IO.File.ReadAllText(f);
                    return st;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same rules as FileLoad but returns raw bytes; a missing or unreadable file gives null.
        /// </summary>
        public byte[] FileLoadByte(string fold, string file)
        {
            try
            {
                string doc = SystemFolder(fold);
                var f = System.IO.Path.Combine(doc, file);
                if (System.IO.File.Exists(f))
                {
                    var st = System.IO.File.ReadAllBytes(f);
                    return st;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public bool FileExists(string fold, string file)
        {
            string doc = SystemFolder(fold);
            var f = System.IO.Path.Combine(doc, file);
            return System.IO.File.Exists(f);
        }


        /// <summary>
        /// The target is deleted first because File.Move fails when the target exists; if the
        /// source is missing, the target is still deleted and nothing is moved.
        /// </summary>
        public void FileRename(string fold, string file, string tofile)
        {
            string doc = SystemFolder(fold);
            var f = System.IO.Path.Combine(doc, file);
            var t = System.IO.Path.Combine(doc, tofile);
            if (System.IO.File.Exists(t))
            {
                System.IO.File.Delete(t);
            }
            if (System.IO.File.Exists(f))
            {
                System.IO.File.Move(f, t);
            }
        }

        public void FileRemove(string fold, string file)
        {
            string doc = SystemFolder(fold);
            var f = System.IO.Path.Combine(doc, file);
            if (System.IO.File.Exists(f))
            {
                System.IO.File.Delete(f);
            }
        }


        /// <summary>
        /// Always returns one empty dictionary, which callers receive as a one-entry list without
        /// device data.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> CheckBlueTooth()
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            result.Add(new Dictionary<string, object>());

            return result;
        }

        public double StringWidth(string text, string fontname, double fontsize, double maxwidth)
        {
            return StringSize(text, fontname, fontsize, maxwidth).Width;
        }

        /// <summary>
        /// Measures text in the default typeface at fontsize, bold when fontname contains "bold" in
        /// any case, and returns a width no larger than maxwidth. If a 50-pixel-wide text is
        /// measured against a maxwidth of 1000, the width becomes 50 and the height is the larger
        /// of the glyph bounds and the one-line layout height. A wider text wraps at maxwidth, and
        /// the layout height gives the multi-line height.
        /// </summary>
        public Xamarin.Forms.Size StringSize(string text, string fontname, double fontsize, double maxwidth)
        {
            int height = 0;
            if (text == null)
            {
                text = "";
            }

            try
            {
                Android.Text.TextPaint paint = new Android.Text.TextPaint();
                paint.TextSize = (float)fontsize;
                paint.SetTypeface(Android.Graphics.Typeface.Create(Android.Graphics.Typeface.Default, Android.Graphics.TypefaceStyle.Normal));
                // A null fontname throws here; the catch logs it and the method returns maxwidth
                // with a height of 0.
                if (fontname.ToLower().Contains("bold"))
                {
                    paint.SetTypeface(Android.Graphics.Typeface.Create(Android.Graphics.Typeface.Default, Android.Graphics.TypefaceStyle.Bold));
                }

                float wdg = paint.MeasureText(text, 0, text.Length);
                Rect bounds = new Rect();
                paint.GetTextBounds(text, 0, text.Length, bounds);

                // Narrowing maxwidth to the measured width makes the layout below use the real
                // text width, so short texts do not report the full limit as their width.
                if (wdg < maxwidth)
                {
                    maxwidth = wdg;
                    height = bounds.Height();
                }
                // Includes line spacing and wrapping, which the single-line glyph bounds miss; the
                // taller of the two heights wins.
                Android.Text.StaticLayout sl = new Android.Text.StaticLayout(text, paint, (int)maxwidth, Android.Text.Layout.Alignment.AlignNormal, 1, 1, true);
                if (height < sl.Height)
                {
                    height = sl.Height;
                }
            }
            catch (System.Exception e)
            {
                Common.Tools.ToLogString("StringWidth text=" + text + " Exception: " + e.Message, false);

            }

            return new Xamarin.Forms.Size(maxwidth, height);
        }

        /// <summary>
        /// Plays the asset fileName + ".wav". The first request creates and prepares a player,
        /// whose Prepared handler starts playback. Later requests for the same name restart the
        /// cached player instead of opening the asset again. Every error is caught and dropped.
        /// </summary>
        public void PlayAudioFile(string fileName)
        {
            try
            {
                if (mlist == null)
                {
                    mlist = new List<Dictionary<string, object>>();
                }
                bool find = false;

                // Entries are matched by name, so each asset keeps one player whose Start is
                // called again on repeat requests.
                foreach (Dictionary<string, object> dic in mlist)
                {
                    if (Tools.DicValueString(dic, "name") == fileName)
                    {
                        Android.Media.MediaPlayer oldPlayer = (Android.Media.MediaPlayer)dic["player"];

                        oldPlayer.Start();
                        find = true;
                        break;
                    }
                }
                if (!find)
                {
                    var player = new Android.Media.MediaPlayer();

                    var assetManager = Android.App.Application.Context.Assets;
                    var descriptor = assetManager.OpenFd(fileName + ".wav");

                    // The handler is attached before Prepare so that playback starts as soon as
                    // preparation finishes.
                    player.Prepared += (s, e) =>
                    {
                        player.Start();
                    };

                    player.SetDataSource(descriptor.FileDescriptor, descriptor.StartOffset, descriptor.Length);

                    var addnew = new Dictionary<string, object>();
                    addnew["name"] = fileName;
                    addnew["player"] = player;

                    // The player is cached before Prepare runs, so the next request for this name
                    // finds it in the list.
                    mlist.Add(addnew);

                    player.Prepare();

                }

            }
            catch (System.Exception e)
            {
                var msg = e.Message.ToString();
            }
        }
        /// <summary>
        /// The text is stored first because a newly created engine is only usable after OnInit
        /// reports success; OnInit then speaks the stored text. Flush mode drops any utterance
        /// still queued, so the newest request replaces the old one.
        /// </summary>
        public void Speak(string text)
        {

            var context = Android.App.Application.Context;
            toSpeak = text;
            if (speaker == null)
            {
                speaker = new TextToSpeech(context, this);
            }
            if (speaker != null)
            {
                speaker.Speak(text, QueueMode.Flush, null, "asdfasdfasdfasdf");
            }
        }

        /// <summary>
        /// Called once the engine created in Speak has started; on success it speaks the latest
        /// stored text, and on failure nothing is spoken.
        /// </summary>
        public void OnInit(OperationResult status)
        {
            if (status.Equals(OperationResult.Success))
            {
                speaker.Speak(toSpeak, QueueMode.Flush, null, "asdfasdfasdfasdf");
            }
        }

        /// <summary>
        /// Renders the image file img inside a white frame with a drop shadow and returns a PNG.
        /// Flag 1 gives a 512×680 rounded rectangle with a 10-pixel border, and flag 2 a 256×256
        /// circle inset by 10 pixels. The canvas is 15 pixels larger on each axis so the shadow,
        /// offset by 4 pixels, is not cut off.
        /// </summary>
        public async Task<byte[]> CreateDocIcon(int flag, string img)
        {
            Bitmap tempBitmap = null;
            try
            {
                float width = 256;
                float height = 256;
                float wth = 5;
                if(flag == 1)
                {
                    width = 512;
                    height = 680;
                    wth = 10;
                }
                tempBitmap = Bitmap.CreateBitmap((int)width + 15, (int)height + 15, Bitmap.Config.Argb8888);

                Canvas DrawCanvas = new Canvas(tempBitmap);
                Paint DrawPaint = new Paint() { Color = Android.Graphics.Color.Red, AntiAlias = true, StrokeWidth = 1 };
                DrawPaint.SetStyle(Paint.Style.Fill);

                DrawPaint.Color = Android.Graphics.Color.White;
                DrawPaint.SetShadowLayer(8, 4, 4, Android.Graphics.Color.Black);
                // Only flags 1 and 2 draw a shape; for any other flag the clip path below stays
                // empty, so the image is clipped away.
                if (flag == 1)
                {
                    DrawCanvas.DrawRoundRect(new RectF(0, 0, width, height), 20,20, DrawPaint);
                }
                if(flag == 2)
                {
                    DrawCanvas.DrawCircle(width / 2, height / 2, width / 2, DrawPaint);
                }
                Android.Graphics.Path p = new Android.Graphics.Path();
                if (flag == 1)
                {
                    p.AddRoundRect(new RectF(wth, wth, width - wth, height - wth), 20, 20, Android.Graphics.Path.Direction.Ccw);
                }
                if (flag == 2)
                {
                    p.AddCircle(width / 2, height / 2, width / 2 - wth * 2, Android.Graphics.Path.Direction.Ccw);
                }

                // Save and Restore limit the clip to the image, so later drawing on this canvas
                // would not be clipped.
                DrawCanvas.Save();
                DrawCanvas.ClipPath(p);

                var icon = Xamarin.Forms.ImageSource.FromFile(img);
                FileImageSourceHandler imageHandler = new FileImageSourceHandler();
                Bitmap bmp = await imageHandler.LoadImageAsync(icon, Android.App.Application.Context);

                // The image is stretched into the inset rectangle, whatever its own aspect ratio.
                DrawCanvas.DrawBitmap(bmp, null, new Rect((int)wth, (int)wth, (int)width - (int)wth, (int)height - (int)wth), DrawPaint);
                DrawCanvas.Restore();

            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }

            MemoryStream stream = new MemoryStream();
            tempBitmap.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 80, stream);
            var dat = stream.ToArray();

            return dat;
        }

        /// <summary>
        /// Adds a shadow to the image file img and returns a PNG that is width pixels larger on
        /// each axis. The image is drawn shifted right by width, and the shadow, offset left and
        /// down by width with a blur of twice width, fills the margin on the left and bottom. For a
        /// 100×80 image with width 10 the result is 110×90, with the image at x from 10 to 110 and
        /// y from 0 to 80. If the image fails to load, null is returned.
        /// </summary>
        public async Task<byte[]> CreateImageShadow(string img, int width)
        {
            Bitmap tempBitmap = null;
            try
            {
                FileImageSourceHandler imageHandler = new FileImageSourceHandler();

                var icon = Xamarin.Forms.ImageSource.FromFile(img);
                Bitmap bmp = await imageHandler.LoadImageAsync(icon, Android.App.Application.Context);


                tempBitmap = Bitmap.CreateBitmap(bmp.Width + width, bmp.Height + width, Bitmap.Config.Argb8888);

                Canvas DrawCanvas = new Canvas(tempBitmap);
                Paint DrawPaint = new Paint() { Color = Android.Graphics.Color.Red, AntiAlias = true, StrokeWidth = 1 };
                DrawPaint.SetStyle(Paint.Style.Fill);

                DrawPaint.SetShadowLayer(width * 2, -width, width, Android.Graphics.Color.Black);
                // The filled rectangle under the image casts the shadow, so transparent parts of
                // the image still show a solid shadow shape.
                DrawCanvas.DrawRect(new Rect(width, 0, bmp.Width + width, bmp.Height), DrawPaint);
                DrawCanvas.DrawBitmap(bmp, null, new Rect(width, 0, bmp.Width + width, bmp.Height), DrawPaint);
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
            if (tempBitmap == null)
            {
                return null;
            }

            MemoryStream stream = new MemoryStream();
            tempBitmap.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 80, stream);
            var dat = stream.ToArray();

            return dat;
        }

        public void MailSend(List<string> to, List<string> cc, string subject, string body, object controlToPresent)
        {
            // The message/rfc822 type limits the chooser to mail apps; to must not be null, while
            // cc is optional.
            var intent = new Intent(Intent.ActionSend);
                intent.PutExtra(Intent.ExtraEmail, to.ToArray());
            if (cc != null)
            {
                intent.PutExtra(Intent.ExtraCc, cc.ToArray());
            }
            intent.PutExtra(Intent.ExtraSubject, subject);
            intent.PutExtra(Intent.ExtraText, body);
            intent.PutExtra(Intent.ExtraHtmlText, true);
            intent.SetType("message/rfc822");
            (App.AndroidMainActivity as Activity).StartActivity(intent);
        }
        /// <summary>
        /// Calls result(true) at once when fine location is already granted. Otherwise it registers
        /// a callback in App.OnRequestPermission, replacing any earlier one, and requests fine and
        /// coarse location with request code 99. The callback reports only the fine location entry
        /// of the answer list. Each entry there has "name" as the permission and "result" as a
        /// boolean text.
        /// </summary>
        public void MapPermission(Action<bool> result)
        {
            if (ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.AccessFineLocation) != Android.Content.PM.Permission.Granted)
            {
                // Permission is not granted
                var mainActivity = (MainActivity)App.AndroidMainActivity;

                string[] permissionRequested = { Android.Manifest.Permission.AccessFineLocation,
                            Android.Manifest.Permission.AccessCoarseLocation};
                Action<List<Dictionary<string, object>>> OnResult = new Action<List<Dictionary<string, object>>>((res) =>
                {
                    foreach (var qq in res)
                    {
                        if(Tools.DicValueString(qq, "name") == Android.Manifest.Permission.AccessFineLocation)
                        {
                            result(Tools.ToBoolean(Tools.DicValueString(qq, "result")));
                        }
                    }
                });
                App.OnRequestPermission = OnResult;

                ActivityCompat.RequestPermissions(mainActivity, permissionRequested, 99);
                return;
            }
            result(true);
        }

        /// <summary>
        /// Same pattern as MapPermission, gated on the camera permission: the answer for Camera
        /// alone is reported. If the request throws, the error is swallowed and result is not
        /// called.
        /// </summary>
        public void CamPermission(Action<bool> result)
        {
            if (ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.Camera) != Android.Content.PM.Permission.Granted)
            {
                // Permission is not granted
                var mainActivity = (MainActivity)App.AndroidMainActivity;

                try
                {
                    Action<List<Dictionary<string, object>>> OnResult = new Action<List<Dictionary<string, object>>>((res) =>
                    {
                        foreach (var qq in res)
                        {
                            if (Tools.DicValueString(qq, "name") == Android.Manifest.Permission.Camera)
                            {
                                result(Tools.ToBoolean(Tools.DicValueString(qq, "result")));
                            }
                        }
                    });
                    App.OnRequestPermission = OnResult;

                    string[] permissionRequested = { Android.Manifest.Permission.Camera,
                                Android.Manifest.Permission.CaptureVideoOutput ,
                                Android.Manifest.Permission.Flashlight};
                    ActivityCompat.RequestPermissions(mainActivity, permissionRequested, 99);
                }
                catch
                {
                }
            }
            else
            {
                result(true);
            }
        }

        /// <summary>
        /// Same pattern for writing to external storage; the callback reports only that permission,
        /// and a thrown request leaves result uncalled.
        /// </summary>
        public void SavePermission(Action<bool> result)
        {
            if (ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.WriteExternalStorage) != Android.Content.PM.Permission.Granted)
            {
                // Permission is not granted
                var mainActivity = (MainActivity)App.AndroidMainActivity;

                try
                {
                    Action<List<Dictionary<string, object>>> OnResult = new Action<List<Dictionary<string, object>>>((res) =>
                    {
                        foreach (var qq in res)
                        {
                            if (Tools.DicValueString(qq, "name") == Android.Manifest.Permission.WriteExternalStorage)
                            {
                                result(Tools.ToBoolean(Tools.DicValueString(qq, "result")));
                            }
                        }
                    });
                    App.OnRequestPermission = OnResult;

                    string[] permissionRequested = { Android.Manifest.Permission.WriteExternalStorage };
                    ActivityCompat.RequestPermissions(mainActivity, permissionRequested, 99);
                }
                catch
                {
                }
            }
            else
            {
                result(true);
            }
        }

        /// <summary>
        /// Sets up the map inside al. In mode 2 the marker description is copied so that OnMapReady
        /// can draw it later. A full-width frame half the screen high is created once and re-added
        /// on later calls. The map fragment, found by its "map" tag or else created, is placed in
        /// that frame, and GetMapAsync calls OnMapReady on this instance when the map is ready.
        /// </summary>
        public void MapAdd(int flag, Xamarin.Forms.AbsoluteLayout al, Action<Dictionary<string, object>> ac, Dictionary<string, object> dic)
        {
            Activity activity = (Activity)App.AndroidMainActivity;
            gflag = flag;
            gMapAction = ac;
            if (flag == 2 && dic != null)
                gMarkerList = new Dictionary<string, object>(dic);

            // Markers from an earlier session are removed at once; the new ones are drawn by
            // OnMapReady.
            if (Gmap != null)
                Gmap.Clear();

            Android.Util.DisplayMetrics displayMetrics = new Android.Util.DisplayMetrics();
            activity.WindowManager.DefaultDisplay.GetMetrics(displayMetrics);
            int dHeight = displayMetrics.HeightPixels;
            int width = displayMetrics.WidthPixels;
            if (frl == null)
            {
                frl = new Android.Widget.FrameLayout(Android.App.Application.Context);
                frl.LayoutParameters = new ViewGroup.LayoutParams(width, dHeight / 2);
                // The frame needs an id because the fragment transaction places the map fragment
                // into the container with that id.
                frl.Id = 347253784;
                al.Children.Add(frl);
            }
            else
                al.Children.Add(frl);

            Android.App.FragmentManager fragmentManager = activity.FragmentManager;
            _mapFragment = fragmentManager.FindFragmentByTag("map") as MapFragment;
            if (_mapFragment == null)
            {
                // These options give the first look of the map; OnMapReady later turns zoom
                // controls on and changes the map type to hybrid.
                GoogleMapOptions mapOptions = new GoogleMapOptions()
                .InvokeMapType(Android.Gms.Maps.GoogleMap.MapTypeSatellite)
                .InvokeZoomControlsEnabled(false)
                .InvokeCompassEnabled(true);

                Android.App.FragmentTransaction fragmentTx = fragmentManager.BeginTransaction();
                _mapFragment = MapFragment.NewInstance(mapOptions);

                fragmentTx.Add(frl.Id, _mapFragment, "map");
                fragmentTx.Commit();
            }
            _mapFragment.GetMapAsync(this);
        }

        /// <summary>
        /// Configures the map each time a session is set up. With open coordinates in the last
        /// MapPoints description, the camera goes there at zoom 15; otherwise the first
        /// own-location fix centres it at zoom 13, and the f flag stops later fixes from moving it.
        /// The open coordinates are read before MapPoints below refreshes gMapDic, so they come
        /// from the previous description. The pick marker list is reset, click handlers are
        /// attached, and mode 2 draws the stored markers.
        /// </summary>
        public void OnMapReady(GoogleMap map)
        {
            Gmap = map;
            Gmap.UiSettings.ZoomControlsEnabled = true;
            Gmap.UiSettings.CompassEnabled = true;
            // Showing the own-location layer needs a granted location permission, which
            // MapPermission can request beforehand.
            Gmap.MyLocationEnabled = true;
            f = true;
            Gmap.MyLocationChange += (s, e) =>
            {
                if (f)
                {
                    if (gMapDic == null || Tools.DicValueString(gMapDic, "LatitudeOpen") == "" || Tools.DicValueString(gMapDic, "LongitudeOpen") == "")
                    {
                        CameraUpdate cameraUpdate = CameraUpdateFactory.NewLatLng(new LatLng(e.Location.Latitude, e.Location.Longitude));
                        CameraUpdate cameraZoom = CameraUpdateFactory.ZoomTo(13);
                        Gmap.MoveCamera(cameraUpdate);
                        Gmap.AnimateCamera(cameraZoom);
                        f = false;
                    }
                }
            };
            if (gMapDic != null && Tools.DicValueString(gMapDic, "LatitudeOpen") != "" && Tools.DicValueString(gMapDic, "LongitudeOpen") != "")
            {
                CameraUpdate cameraUpdate = CameraUpdateFactory.NewLatLngZoom(new LatLng(Tools.ToDouble(Tools.DicValueString(gMapDic, "LatitudeOpen")), Tools.ToDouble(Tools.DicValueString(gMapDic, "LongitudeOpen"))), 15);
                Gmap.AnimateCamera(cameraUpdate);
            }

            Datalist = new Dictionary<string, Marker>();
            Gmap.MapType = GoogleMap.MapTypeHybrid;

            Gmap.MapClick += Gmap_MapClick;
            Gmap.MarkerClick += Gmap_MarkerClick;
            if (gflag == 2)
            {
                MapPoints(gMarkerList);
            }
        }

        /// <summary>
        /// Only mode 1 reacts to taps: the previous pick marker is removed, a marker titled with
        /// the tapped coordinates is added, and gMapAction receives "latitude" and "longitude" as
        /// text. The text uses the current culture's number format.
        /// </summary>
        private void Gmap_MapClick(object sender, GoogleMap.MapClickEventArgs e)
        {
            if (gflag == 1)
            {
                if (Datalist.ContainsKey("User Click"))
                {
                    marker = Datalist["User Click"];
                    marker.Remove();
                }
                Datalist.Remove("User Click");

                MarkerOptions markerOpt1 = new MarkerOptions().SetPosition(e.Point).SetTitle(e.Point.Latitude.ToString() + "   " + e.Point.Longitude.ToString());
                marker = Gmap.AddMarker(markerOpt1);
                Datalist.Add("User Click", marker);
                gMapAction(new Dictionary<string, object> { { "latitude", e.Point.Latitude.ToString() }, { "longitude", e.Point.Longitude.ToString() } });
            }
        }

        /// <summary>
        /// A marker added through MapAddPoint returns a copy of its data. Otherwise, in mode 2, the
        /// tapped title is matched against the "Point" field that MapPoints wrote into each row,
        /// and a copy of the first matching row is returned; taps that match nothing report
        /// nothing.
        /// </summary>
        private void Gmap_MarkerClick(object sender, GoogleMap.MarkerClickEventArgs e)
        {
            e.Marker.ShowInfoWindow();
            if (gPoints.ContainsKey(e.Marker))
            {
                gMapAction(new Dictionary<string, object>(gPoints[e.Marker]));
                return;
            }
            if (gflag == 2)
            {//Передать 
                foreach (Dictionary<string, object> dic in (List<Dictionary<string, object>>)gMapDic["Data"])
                {
                    if (e.Marker.Title == Tools.DicValueString(dic, "Point"))
                    {
                        gMapAction(new Dictionary<string, object>(dic));
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// dic holds a "Data" list of rows, and under "Latitude", "Longitude", "ListField" and
        /// "Type" it holds the names of the row fields to read. Commas are turned into dots before
        /// parsing, so a row value of "12,5" is read as 12.5. Rows with an empty coordinate are
        /// skipped. Types 1 to 4 give red, blue, magenta and green markers, and other types keep
        /// the default marker.
        /// </summary>
        public void MapPoints(Dictionary<string, object> dic)
        {
            List<Dictionary<string, object>> li = (List<Dictionary<string, object>>)dic["Data"];
            gMapDic = new Dictionary<string, object>(dic);
            LatLng pos = new LatLng(55.7956963226037, 37.6560553908348);
            MarkerOptions markerOpt1 = new MarkerOptions();
            for (int i = 1; i <= li.Count; i++)
            {
                string lat = Tools.DicValueString(li[i - 1], Tools.DicValueString(dic, "Latitude")).Replace(",", ".");
                string lng = Tools.DicValueString(li[i - 1], Tools.DicValueString(dic, "Longitude")).Replace(",", ".");
                if (lat != "" && lng != "")
                {
                    double dLat = Tools.ToDouble(lat);
                    double dLng = Tools.ToDouble(lng);
                    pos = new LatLng(dLat, dLng);
                    markerOpt1 = new MarkerOptions().SetPosition(pos).SetTitle(Tools.DicValueString(li[i - 1], Tools.DicValueString(dic, "ListField")));
                    if (Tools.DicValueString(li[i - 1], Tools.DicValueString(dic, "Type")) == "1")
                        markerOpt1.SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueRed));
                    if (Tools.DicValueString(li[i - 1], Tools.DicValueString(dic, "Type")) == "2")
                        markerOpt1.SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueBlue));
                    if (Tools.DicValueString(li[i - 1], Tools.DicValueString(dic, "Type")) == "3")
                        markerOpt1.SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueMagenta));
                    if (Tools.DicValueString(li[i - 1], Tools.DicValueString(dic, "Type")) == "4")
                        markerOpt1.SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueGreen));

                    marker = Gmap.AddMarker(markerOpt1);
                    // The marker title is written back into the row so that Gmap_MarkerClick can
                    // find the row from a tapped marker; rows with the same title cannot be told
                    // apart.
                    li[i - 1]["Point"] = marker.Title;
                }
            }
        }

        /// <summary>
        /// Moves the camera to the point at zoom level mash; it does nothing before OnMapReady has
        /// set Gmap.
        /// </summary>
        public void MapSetCenter(double lat, double lon, int mash)
        {
            if (Gmap == null) return;
            Gmap.AnimateCamera(CameraUpdateFactory.NewLatLngZoom(new LatLng(lat, lon), mash));
        }

        /// <summary>
        /// Adds a single marker whose tap returns a copy of dic through the map callback. Types 1,
        /// 2 and 3 give red, blue and green markers here, and other types keep the default marker.
        /// </summary>
        public void MapAddPoint(int type, double lat, double lon, string label, Dictionary<string, object> dic)
        {
            if (Gmap == null) return;
            MarkerOptions markerOpt1 = new MarkerOptions().SetPosition(new LatLng(lat, lon)).SetTitle(label);
            if (type == 1)
                markerOpt1.SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueRed));
            if (type == 2)
                markerOpt1.SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueBlue));
            if (type == 3)
                markerOpt1.SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueGreen));
            gPoints[Gmap.AddMarker(markerOpt1)] = new Dictionary<string, object>(dic);
        }

        public void MapClearPoints()
        {
            if (Gmap == null) return;
            // Gmap.Clear removes every marker, so the tap data and the cursor reference are
            // dropped too and the next MapMoveCursor creates a new cursor.
            Gmap.Clear();
            gPoints.Clear();
            gCursor = null;
        }

        /// <summary>
        /// The first call adds an untitled marker, and later calls only move it, so at most one
        /// cursor exists until MapClearPoints.
        /// </summary>
        public void MapMoveCursor(double lat, double lon)
        {
            if (Gmap == null) return;
            if (gCursor == null)
            {
                gCursor = Gmap.AddMarker(new MarkerOptions().SetPosition(new LatLng(lat, lon)).SetTitle(""));
                return;
            }
            gCursor.Position = new LatLng(lat, lon);
        }

        /// <summary>
        /// Each point must carry "Latitude" and "Longitude" keys itself, unlike MapPoints, which
        /// looks up field names; the colours are passed as packed ARGB integers.
        /// </summary>
        public void MapPoligonAdd(List<Dictionary<string, object>> points, System.Drawing.Color stroke, System.Drawing.Color fill)
        {
            if (Gmap == null) return;
            PolygonOptions polygon = new PolygonOptions();
            foreach (Dictionary<string, object> item in points)
            {
                polygon.Add(new LatLng(Tools.ToDouble(Tools.DicValueString(item, "Latitude")), Tools.ToDouble(Tools.DicValueString(item, "Longitude"))));
            }
            polygon.InvokeStrokeColor(stroke.ToArgb());
            polygon.InvokeFillColor(fill.ToArgb());
            Gmap.AddPolygon(polygon);
        }

        public void SetBadge(int b)
        {
        }

        public void SpeechTry(Action<bool> oncheck)
        {
            try
            {
                // The feature name is compared with the same constant, so it is the recognizer
                // availability check that decides the result; any error reports false.
                string feature = Android.Content.PM.PackageManager.FeatureMicrophone;
                if (feature == Android.Content.PM.PackageManager.FeatureMicrophone)
                {
                    var activity = App.AndroidMainActivity as Activity;
                    oncheck(global::Android.Speech.SpeechRecognizer.IsRecognitionAvailable(activity));
                    return;
                }
            }
            catch
            {
            }
            oncheck(false);
        }

        private global::Android.Speech.SpeechRecognizer SpeechRec;
        private Android.Content.Intent SpeechIntent;
        string SpeechRes;
        private Action<string, bool> SpeechOnRec;
        /// <summary>
        /// The recognizer, its intent and its event handlers are created on the first call only;
        /// later calls just replace the callback and start listening again. The handlers read the
        /// SpeechOnRec field, so the newest callback gets every result. The permission requests are
        /// sent without waiting for the user's answer before the recognizer is created.
        /// </summary>
        public void SpeachStart( Action<string, bool> OnRec)
        {
            var activity = App.AndroidMainActivity as Activity;
            SpeechOnRec = OnRec;
            if (SpeechRec == null)
            {
                if (ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.Internet) != Android.Content.PM.Permission.Granted)
                {
                    // Permission is not granted
                    ActivityCompat.RequestPermissions(activity, new String[] { Android.Manifest.Permission.Internet }, 99);
                    
                }
                if (ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.RecordAudio) != Android.Content.PM.Permission.Granted)
                {
                    // Permission is not granted
                    ActivityCompat.RequestPermissions(activity, new String[] { Android.Manifest.Permission.RecordAudio }, 99);
                }
                SpeechRec = global::Android.Speech.SpeechRecognizer.CreateSpeechRecognizer(activity);
                SpeechIntent = new Android.Content.Intent(Android.Speech.RecognizerIntent.ActionRecognizeSpeech);
                // Free-form language model, one result, partial results, and 1500 ms of silence as
                // the end of speech and as the minimum input length.
                SpeechIntent.PutExtra(Android.Speech.RecognizerIntent.ExtraLanguageModel, Android.Speech.RecognizerIntent.LanguageModelFreeForm);
                SpeechIntent.PutExtra(Android.Speech.RecognizerIntent.ExtraCallingPackage, activity.PackageName);
                SpeechIntent.PutExtra("android.speech.extras.SPEECH_INPUT_POSSIBLY_COMPLETE_SILENCE_LENGTH_MILLIS", 1500);
                SpeechIntent.PutExtra("android.speech.extras.SPEECH_INPUT_MINIMUM_LENGTH_MILLIS", 1500);
                SpeechIntent.PutExtra(Android.Speech.RecognizerIntent.ExtraMaxResults, 1);
                SpeechIntent.PutExtra(Android.Speech.RecognizerIntent.ExtraPartialResults, true);

                SpeechRec.BeginningOfSpeech += (sender, e) =>
                {
                    OutputDebugString("***EVENT:BeginningOfSpeech");
                };

                // Takes the first recognised phrase, or an empty string, and passes it trimmed
                // with false; the fixed word "отменить" is then sent right after it.
                SpeechRec.Results += (sender, e) =>
                {
                    string res = "";

                    var matches = e.Results;
                    var res1 = matches.GetStringArrayList("results_recognition");
                    if (res1 != null && res1.Count > 0)
                    {
                        res = res1[0];
                    }
                    OutputDebugString("***EVENT:Results " + res);
                    SpeechRes = res.Trim();
                    SpeechOnRec(res.Trim(), false);
                    SpeechOnRec("отменить", false);
                };

                // The end of speech also sends the fixed word "отменить", so the callback hears it
                // even when no result arrives.
                SpeechRec.EndOfSpeech += (sender, e) =>
                {
                    SpeechOnRec("отменить", false);
                };
            }


            SpeechRec.StartListening(SpeechIntent);
        }

        public void SpeechStop()
        {
            if (SpeechRec != null)
            {
                SpeechRec.StopListening();
            }
        }

        public void SpeechCancel()
        {
            if (SpeechRec != null)
            {
                SpeechRec.Cancel();
            }
        }

        /// <summary>
        /// Encodes st with ZXing into a bit matrix of the requested size and turns it into a PNG,
        /// with black for set cells and opaque white for empty ones. Pixels are stored row by row,
        /// so in a 3-pixel-wide matrix the cell at x 2, y 1 lands at index 5.
        /// </summary>
        public byte[] GenerateBarcode(string st, BarcodeFormat type, Xamarin.Forms.Size size)
        {
            var bitmap = new ZXing.MultiFormatWriter().encode(st, type, (int)size.Width, (int)size.Height);

            int bitmapWidth = bitmap.Width;
            int bitmapHeight = bitmap.Height;

            int[] pixels = new int[bitmapWidth * bitmapHeight];

            for (int y = 0; y < bitmapHeight; y++)
            {
                for (int x = 0; x < bitmapWidth; x++)
                {
                    if (bitmap[x, y])
                    {
                        //Устанавливаем цвет текущей точки (черный)
                        pixels[y * bitmapWidth + x] = (int)Convert.ToInt64("ff000000", 16);
                    }
                    else
                    {
                        //Устанавливаем цвет текущей точки (белый)
                        pixels[y * bitmapWidth + x] = (int)Convert.ToInt64("ffffffff", 16);
                    }
                }
            }
            Android.Graphics.Bitmap b = Android.Graphics.Bitmap.CreateBitmap(bitmapWidth, bitmapHeight, Android.Graphics.Bitmap.Config.Argb8888);
            b.SetPixels(pixels, 0, bitmapWidth, 0, 0, bitmapWidth, bitmapHeight);

            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            b.Compress(Bitmap.CompressFormat.Png, 80, stream);
            var dat = stream.ToArray();
            stream.Close();
            return dat;
        }

        /// <summary>
        /// Interpolates each RGB channel from the first colour toward the second: step 5 of 10
        /// gives the midpoint, for example 0.2 to 0.6 becomes 0.4. Alpha is taken from the second
        /// colour.
        /// </summary>
        private Xamarin.Forms.Color ColorGradient(string from, string to, int steps, int step)
        {
            var _from = Xamarin.Forms.Color.FromHex(from);
            float R1 = (float)_from.R;
            float G1 = (float)_from.G;
            float B1 = (float)_from.B;
            _from = Xamarin.Forms.Color.FromHex(to);
            float R2 = (float)_from.R;
            float G2 = (float)_from.G;
            float B2 = (float)_from.B;


            float r = R1 + (R2 - R1) / steps * step;
            float g = G1 + (G2 - G1) / steps * step;
            float b = B1 + (B2 - B1) / steps * step;

            var color = Xamarin.Forms.Color.FromRgba(r, g, b, _from.A);
            return color;
        }

        /// <summary>
        /// Returns one third of a frame PNG: flag 2 gives the centre part, 3 the end part, and any
        /// other flag the begin part. When the requested file is missing, a frame the width of the
        /// screen and 90 dp high is drawn and cut into three 30 dp bands, and all three files are
        /// written at once. The files are named by scheme, so later colour changes under the same
        /// scheme keep using the old images.
        /// </summary>
        public byte[] GetFramePart(int flag, string scheme)
        {
            string doc = SystemFolder("Document");
            var file = System.IO.Path.Combine(doc, scheme + "frameBegin.png");
            if (flag == 2)
            {
                file = System.IO.Path.Combine(doc, scheme + "frameCenter.png");
            }
            if (flag == 3)
            {
                file = System.IO.Path.Combine(doc, scheme + "frameEnd.png");
            }

            if (!System.IO.File.Exists(file))
            {
                var requested = file;
                var activity = Android.App.Application.Context;
                int width = (int)DpToPixels(activity, Tools.Width);
                int height = (int)DpToPixels(activity, 90);

                Bitmap firstBitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
                Canvas DrawCanvas = new Canvas(firstBitmap);
                int line = 10;
                int stroke = (int)DpToPixels(activity, line);
                int color_radius = 20;
                string color = Utils.ColorDarker(Tools.ColorLebedevFrame, 10);
                string color_bg_top = Tools.ColorLebedevBackground;
                string color_bg_bottom = Tools.ColorLebedevFrame;

                Paint p = new Paint(PaintFlags.AntiAlias);
				p.SetStyle (Paint.Style.Fill);

				Rect rect = new Rect ();
                var _color = color;


                DrawCanvas.GetClipBounds(rect);
                // Inset rounded rectangles, 2 pixels further in per step, shade the border from
                // the background colour toward the frame colour. With a 30-pixel stroke, steps 1
                // to 14 give insets of 2 to 28 pixels and go 14/30 of the way along the gradient.
                for (int st=1;st< stroke/2; st++)
                {
					p.Color = ColorGradient(color_bg_top, color, stroke, st).ToAndroid();
					DrawCanvas.DrawRoundRect(new RectF(rect.Left + st * 2, rect.Top + st * 2, rect.Right - st * 2, rect.Bottom - st * 2), 
                        DpToPixels(activity, color_radius),  DpToPixels(activity, color_radius), p);
				}

				// The inner area, inset by the full stroke, is filled with the frame colour and
				// covers the centre of the gradient rings.
				p.Color = Xamarin.Forms.Color.FromHex(color_bg_bottom).ToAndroid();
                DrawCanvas.DrawRoundRect(new RectF(rect.Left+ stroke, rect.Top+ stroke, rect.Right - stroke, rect.Bottom - stroke), 
                    DpToPixels(activity, color_radius), DpToPixels(activity, color_radius), p);

                height = (int)DpToPixels(activity, 30);

                Bitmap bitmapBegin = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
                Canvas canvasBegin = new Canvas(bitmapBegin);
                canvasBegin.DrawBitmap(firstBitmap, 0, 0, null);

                file = System.IO.Path.Combine(doc, scheme + "frameBegin.png");
                MemoryStream streamBegin = new MemoryStream();
                bitmapBegin.Compress(Bitmap.CompressFormat.Png, 80, streamBegin);
                System.IO.File.WriteAllBytes(file, streamBegin.ToArray());
                streamBegin.Close();

                Bitmap bitmapCenter = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
                Canvas canvasCenter = new Canvas(bitmapCenter);
                // Drawing the full frame shifted up by one band height takes its middle 30 dp; the
                // end band below uses twice that shift.
                canvasCenter.DrawBitmap(firstBitmap, 0, -height, null);
                file = System.IO.Path.Combine(doc, scheme + "frameCenter.png");
                MemoryStream streamCenter = new MemoryStream();
                bitmapCenter.Compress(Bitmap.CompressFormat.Png, 80, streamCenter);
                System.IO.File.WriteAllBytes(file, streamCenter.ToArray());
                streamCenter.Close();

                Bitmap bitmapEnd = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
                Canvas canvasEnd = new Canvas(bitmapEnd);
                canvasEnd.DrawBitmap(firstBitmap, 0, -height * 2, null);
                file = System.IO.Path.Combine(doc, scheme + "frameEnd.png");
                MemoryStream streamEnd = new MemoryStream();
                bitmapEnd.Compress(Bitmap.CompressFormat.Png, 80, streamEnd);
                System.IO.File.WriteAllBytes(file, streamEnd.ToArray());
                streamEnd.Close();
                // The path is set back to the part that was asked for, since file was reused for
                // each of the three writes.
                file = requested;

            }
            var dat = System.IO.File.ReadAllBytes(file);

            return dat;

        }
    }
}
