/*
 * Implements the app's platform interface on Android. It covers AES encryption to hex text, the
 * clipboard, files in the personal folder, permission requests, text-to-speech, speech
 * recognition, location updates, a map fragment with markers, a bottom-sheet picker and bitmap
 * drawing for icons. Most methods reach the device through App.AndroidMainActivity or the
 * application context, and they return a value directly or report later through a callback.
 * Several groups of calls share state in fields. MapAdd, OnMapReady, MapPoints and the two map
 * click handlers share the mode, callback and marker dictionaries. The speech methods reuse one
 * recognizer and intent. PopupDialog uses a flag so only one sheet is open at a time.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Support.V4.App;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Speech;
using Android.Speech.Tts;
using Android.Telephony;
using Android.Views;
using Android.Widget;
using Android.Webkit;
using Android.Gms.Common;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Locations;
using Android.Views.InputMethods;
using Java.Lang;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Print;
using Android.Text;
using Android.Support.V4.Content;
using System.Collections.Generic;
using Plugin.Permissions.Abstractions;
using Brinovo.Droid;
using System.IO;
using System.Linq;
using Plugin.CurrentActivity;
using static Android.Views.View;
using System.Threading.Tasks;
using System;
using Exception = System.Exception;
using View = Android.Views.View;
using Button = Android.Widget.Button;
using ListView = Android.Widget.ListView;
using RelativeLayout = Android.Widget.RelativeLayout;
using AbsoluteLayout = Xamarin.Forms.AbsoluteLayout;
using WebView = Xamarin.Forms.WebView;
using Path = Android.Graphics.Path;

namespace Brinovo.Droid {
  /// <summary>
  /// The class also acts as location listener, text-to-speech init listener and map-ready callback,
  /// so it passes itself to those Android APIs and receives their events.
  /// </summary>
  public class AService : Java.Lang.Object,  Brinovo.Platform, ILocationListener, TextToSpeech.IOnInitListener,IOnMapReadyCallback {
        /// <summary>
        /// Created lazily by Speak. toSpeak keeps the latest text so OnInit can speak it once the
        /// engine has finished starting.
        /// </summary>
        private TextToSpeech speaker;
        /// <summary>
        /// Cache of media players for PlayAudioFile. Each entry holds the sound's "name" and its
        /// MediaPlayer under "player", so a repeated name restarts the existing player instead of
        /// reopening the asset.
        /// </summary>
        public List<Dictionary<string,object>> mlist;
        private string toSpeak;
        /// <summary>
        /// Map mode set by MapAdd. In mode 1 a map tap places a single marker and reports its
        /// coordinates. In mode 2 markers come from a list, and a marker tap reports that marker's
        /// row.
        /// </summary>
        private int gflag = 0;
        private Action<Dictionary<string,object>> gMapAction;
        /// <summary>
        /// Copy of the dictionary passed to MapAdd in mode 2. It is kept until OnMapReady can hand
        /// it to MapPoints.
        /// </summary>
        private  Dictionary<string,object> gMarkerList=null;
        private MapFragment _mapFragment;
        private GoogleMap Gmap;
        /// <summary>
        /// Markers by key, recreated on every OnMapReady. Only the "User Click" key is used, and it
        /// holds the single marker of mode 1.
        /// </summary>
        private Dictionary<string, Marker> Datalist;
        /// <summary>
        /// Copy of the dictionary last given to MapPoints. OnMapReady reads
        /// LatitudeOpen/LongitudeOpen from it, and the marker click handler searches its "Data"
        /// rows.
        /// </summary>
        private  Dictionary<string,object> gMapDic;
        private Marker marker;
        /// <summary>
        /// Map container. It is created once by MapAdd and added again to the layout on later
        /// calls, so the map fragment keeps its host view.
        /// </summary>
        private FrameLayout frl;
        /// <summary>
        /// True until the first location fix has moved the camera. OnMapReady resets it, so the
        /// next fix after each map start can recenter again.
        /// </summary>
        private bool f = true;
        public Action<bool> CamReady = null;
        public Action<string,string, byte[]> PicReady = null;
        public VINRecognizer gVINRecognizer = null;
        /// <summary>
        /// Set while a PopupDialog sheet is on screen, so a second call returns without opening
        /// another.
        /// </summary>
        private bool openpopupdialog=false;
        
        private LocationManager lm;
        
        public bool IsDarkMode() {
                // Masks the configuration's UI mode down to its night bits. The result is true
                // only when those bits equal NightYes. "Not night" and "undefined" both give
                // false, as do SDK versions below Froyo.
                if(Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Froyo){
                    UiMode currentNightMode = CrossCurrentActivity.Current.AppContext.Resources.Configuration.UiMode & UiMode.NightMask;
                    return (currentNightMode == UiMode.NightYes);
                }
            return false;
        }

        /// <summary>
        /// FinishAffinity closes the main activity and every activity beneath it in the same task.
        /// </summary>
        public void QuitApp() {
            (App.AndroidMainActivity as Activity).FinishAffinity();
        }

    //--------------------------------------Шифрование

    private char NibbleToHex(byte nibble)
    {
        // Expects a value from 0 to 15 and returns an uppercase digit. For example, 9 gives '9',
        // 10 gives 'A' and 15 gives 'F'.
        return (char)(nibble < 10 ? nibble + '0' : (nibble - 10) + 'A');
    }
        
    /// <summary>  
    /// Converts a byte array to a hex string  
    /// </summary>
    /// <param name="data">The byte array which needs to be converted to hex.</param>  
    /// <returns>  
    /// Returns a string consisting of hexadecimal bytes.  
    /// </returns>

    private string BinaryToHex(byte[] data)
    {
	    // Null input gives null rather than an empty string.
	    if (null == data)
	    {
		    return null;
	    }
	    // Each byte becomes two characters, high nibble first. For example, the byte 0x3C becomes
	    // "3C", so a 32-byte array becomes a 64-character string.
	    var chars = new char[data.Length * 2];
	    for (int i = 0; i < data.Length; i++)
	    {
		    var value = data[i];
		    chars[2 * i] = NibbleToHex((byte)(value >> 4));
		    chars[2 * i + 1] = NibbleToHex((byte)(value & 0x0F));
	    }
	    return new string(chars);
    }
/// <summary> 
/// Input will be the character which needs to be converted to integer.  
/// </summary>  
/// 
    private int HexToInt(char h)
    {
	    // Accepts both lowercase and uppercase letters. It returns -1 for any other character,
	    // which HexToBinary turns into an exception.
	    return (h >= '0' && h <= '9') ? h - '0' :
			    (h >= 'a' && h <= 'f') ? h - 'a' + 10 :
			    (h >= 'A' && h <= 'F') ? h - 'A' + 10 :
			    -1;
    }

/// <summary> 
/// HexToBinary converts hex string to a byte array.  
/// </summary>  
/// <param name="data">The string which needs to be converted to byte array.</param>  
/// <returns>  
/// Returns the byte array.  
/// </returns>  
/// <exception cref="ArgumentNullException">If data is null then argument null exception will be thrown.</exception>

    private byte[] HexToBinary(string data)
    {
	    // An odd length is rejected with ArgumentNullException as well as null input. The message
	    // carries "null" or the remainder, which is "1" here.
	    if (null == data || 0 != (data.Length % 2))
	    {
		    throw new ArgumentNullException("data must be not null and divided to 2 ("+(data == null ? "null" : (data.Length%2).ToString())+")");
	    }
	    var bytes = new byte[data.Length / 2];
	    for (int i = 0; i < bytes.Length; i++)
	    {
		    var hex1 = HexToInt(data[2 * i]);
		    var hex2 = HexToInt(data[2 * i + 1]);
		    if (-1 == hex1 || -1 == hex2)
		    {
			    throw new ArgumentException("Bad hex data");
		    }
		    // Combines two nibbles into one byte. For example, "3c" gives 3 << 4 | 12 = 0x3C = 60.
		    bytes[i] = (byte)((hex1 << 4) | hex2);
	    }
	    return bytes;
    }

    /// <summary>  
    /// Encrypt the message using AES algorithm  
    /// </summary>  
    /// <param name="msg">The message which needs to be encoded.</param>  
    /// <returns>  
    /// Returns the encrypted string.    
    /// </returns>  
    public string EncodeMessage(string key, string msg)  
    {  
        // Returns hex text of the IV followed by the ciphertext, which is the layout DecodeMessage
        // expects when it splits the input.
        byte[] encKey;

        // The key's ASCII bytes are the AES key as they stand. They must come to 16, 24 or 32
        // bytes, or setting Key throws. Non-ASCII characters become '?' bytes.
        encKey = System.Text.Encoding.ASCII.GetBytes(key);
        // Each Aes instance gets a fresh random IV. Because of that, the same key and message give
        // different output on each call, which is why the IV is stored in the result.
        using (System.Security.Cryptography.Aes aesAlg = System.Security.Cryptography.Aes.Create())
        {
            aesAlg.Key = encKey;
            using (System.Security.Cryptography.ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV))
            {
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    using (System.Security.Cryptography.CryptoStream csEncrypt = new System.Security.Cryptography.CryptoStream(ms, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                    using (System.IO.StreamWriter swEncrypt = new System.IO.StreamWriter(csEncrypt))
                    {
		                swEncrypt.Write(msg);
                    }
                    // The inner using block has ended here, so disposing the writer and
                    // CryptoStream has flushed the final padded block into ms. Reading ms inside
                    // that block would miss it.
                    var iv = aesAlg.IV;

                    var encryptedContent = ms.ToArray();

                    // The result is the 16-byte IV followed by the ciphertext. For example, a
                    // 5-character ASCII message pads to one 16-byte block, giving 32 bytes, or 64
                    // hex characters.
                    var result = new byte[iv.Length + encryptedContent.Length];

                    System.Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
                    System.Buffer.BlockCopy(encryptedContent, 0, result, iv.Length, encryptedContent.Length);

                    return BinaryToHex(result);
                }  
            }
        }
    }  
  
    /// <summary>  
    /// Decrypt the message using AES algorithm  
    /// </summary>  
    /// <param name="msg">The message which needs to be decrypted.</param>  
    /// <returns>  
    /// Returns the decrypted string.      
    /// </returns>  
    public string DecodeMessage(string key, string msg) {
        // Returns null when decryption raises CryptographicException, such as with a wrong key or
        // broken padding.
        string res = null;
        // Hex errors are thrown here, outside the try, so the caller sees them: an odd length,
        // null, or a non-hex character.
        var bytesToBeDecrypted = HexToBinary(msg);
        byte[] encKey = System.Text.Encoding.ASCII.GetBytes(key);

	    try{
        using (System.Security.Cryptography.Aes aesAlg = System.Security.Cryptography.Aes.Create())
        {
            // The IV size is taken from a fresh AES instance, which is 16 bytes. The first 16
            // input bytes are read as the IV, and the rest as the ciphertext.
            var iv = new byte[aesAlg.IV.Length];
            // The decoded input must hold at least the IV bytes, or this length becomes negative
            // and the array cannot be created.
            var encryptedContent = new byte[bytesToBeDecrypted.Length - iv.Length];

            System.Buffer.BlockCopy(bytesToBeDecrypted, 0, iv, 0, iv.Length);
            System.Buffer.BlockCopy(bytesToBeDecrypted, iv.Length, encryptedContent, 0, encryptedContent.Length);

            // The decryptor uses the caller's key and the IV taken from the message, not the
            // instance's own random values.
            using (System.Security.Cryptography.ICryptoTransform decryptor = aesAlg.CreateDecryptor(encKey, iv))
            using (System.IO.MemoryStream msDecrypt = new System.IO.MemoryStream(encryptedContent))
            using (System.Security.Cryptography.CryptoStream csDecrypt = new System.Security.Cryptography.CryptoStream(msDecrypt, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
            using (System.IO.StreamReader srDecrypt = new System.IO.StreamReader(csDecrypt))
            {
                // StreamReader defaults to UTF-8, which matches the StreamWriter default used by
                // EncodeMessage, so non-ASCII text round-trips.
                res = srDecrypt.ReadToEnd();
            }
        }}
	    catch (System.Security.Cryptography.CryptographicException){}
	    return res;
    }

        public int BiometryType() {
          return 1;
        }
        /// <summary>
        /// One payment service is shared by both PayService methods. Whichever of them is called
        /// first creates it.
        /// </summary>
        private PayService gPayService = null;

        public void PayServiceCheck(Action<int> act) {
            if (gPayService == null)
                {
		        gPayService = new PayService();
                }
	        gPayService.Check(act);
        }

        public void PayServiceRequest(Dictionary<string,object> param, Action<string> act) {
            if (gPayService == null)
                {
		        gPayService = new PayService();
                }
            gPayService.Request(param, act);
        }
        
        public Size ImageSizeFromData(byte[] dat) {
            // Decodes the whole image only to read its size. The bytes must be an image
            // BitmapFactory can decode.
            Android.Graphics.Bitmap sz = BitmapFactory.DecodeByteArray(dat, 0, dat.Length);
            return new Size(sz.Width, sz.Height);
        }
        
        public void InternetClearCookies() {
          // Clears every cookie held by the WebView cookie manager, not only this app's session
          // cookies.
          CookieManager.Instance.RemoveAllCookie();
        }
        
        [System.Obsolete]
        public bool InternetCheck() {
          try {
            // Reports connected only when an active network exists and says it is connected. Any
            // exception while asking is treated as connected and returns true.
            Android.Net.ConnectivityManager connectivityManager = (Android.Net.ConnectivityManager)Android.App.Application.Context.GetSystemService(Android.App.Application.ConnectivityService);
            Android.Net.NetworkInfo activeNetworkInfo = connectivityManager.ActiveNetworkInfo;
            return activeNetworkInfo != null && activeNetworkInfo.IsConnected;
          }
          catch {
            return true;
          }
        }
        
        /// <summary>
        /// Converts density-independent pixels to physical pixels for the context's display. For
        /// example, 10 dp on a display of density 2.0 gives 20 px.
        /// </summary>
        public static float DpToPixels(Context context, double valueInDp) {
            Android.Util.DisplayMetrics metrics = context.Resources.DisplayMetrics;
            return Android.Util.TypedValue.ApplyDimension(Android.Util.ComplexUnitType.Dip, (float)valueInDp, metrics);
        }
        
        /// <summary>
        /// The conference methods through TrueConfConnect have no body on this platform, and the
        /// user status query always returns false.
        /// </summary>
        public void TrueConfBecomeActive() {
        }

        public void TrueConfSendMessage(string st) {
        }

        public void TrueConfLogin() {
        }

        public void TrueConfClose() {
        }

        public bool TrueConfUserStatus(string user) {
            return false;
        }

        public void TrueConfCall(string user) {
        }

        public void TrueConfConnect(string ip, string login, string pass, Action<int, bool> OnFinish) {
        }

        /// <summary>
        /// An empty string means Play services are usable for push. Otherwise it returns the
        /// library's error text for a problem the user can resolve, or a fixed "not supported"
        /// message.
        /// </summary>
        public string PushReady() {
            string res = "";
            int errorKey = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Android.App.Application.Context);
            if (errorKey != ConnectionResult.Success) {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(errorKey)) {
                    res = GoogleApiAvailability.Instance.GetErrorString(errorKey);
                }
                else
                  res = "This device is not supported";
            }
            return res;
        }
        
        /// <summary>
        /// Always false on this platform.
        /// </summary>
        public bool ApplePayRequest() {
            return false;
        }
        
        public void OpenUrl(string url) {
            // The URL is handed to whatever activity handles ACTION_VIEW for it. A market: or
            // http: scheme picks the matching app.
            Android.Net.Uri uri = Android.Net.Uri.Parse(url);
            Android.Content.Intent it = new Android.Content.Intent(Android.Content.Intent.ActionView, uri);
            (App.AndroidMainActivity as Android.App.Activity).StartActivity(it);
        }
        
        /// <summary>
        /// Only the "ANIMATION" flag is recognised, and any other flag returns false. The result is
        /// true when both the animator-duration and transition scales are nonzero. For example,
        /// scales of 1.0 and 0 give false.
        /// </summary>
        public bool CheckSystemSettings(string flag) {
          if (flag == "ANIMATION") {
            try {
              Activity activity = App.AndroidMainActivity as Activity;

              // API 17 moved these settings to Settings.Global. Older versions read the same keys
              // through Settings.System.
              if (Android.OS.Build.VERSION.SdkInt >= (Android.OS.BuildVersionCodes)17) // or Build.VERSION_CODES.JELLY_BEAN_MR1
              {
                float animator_duration_scale = Settings.Global.GetFloat(activity.ContentResolver, Settings.Global.AnimatorDurationScale);
                float transition_animation_scale = Settings.Global.GetFloat(activity.ContentResolver, Settings.Global.TransitionAnimationScale);

                if (!(animator_duration_scale == 0 || transition_animation_scale == 0)) {
                  return true;
                }
              }
              else {
                float animator_duration_scale = Settings.System.GetFloat(activity.ContentResolver, Settings.Global.AnimatorDurationScale);
                float transition_animation_scale = Settings.System.GetFloat(activity.ContentResolver, Settings.Global.TransitionAnimationScale);

                if (!(animator_duration_scale == 0 || transition_animation_scale == 0)) {
                  return true;
                }
              }
              return false;
            }
            catch (Exception e) {
              return false;
            }
          }

          return false;
        }
        
        public void StatusBarStyle(bool lite) {
        }

        /// <summary>
        /// True when any service or activity accepts the intent. If none does, it still returns
        /// true on any device with a phone radio, because PhoneType is not None there.
        /// </summary>
        public static bool IsIntentAvailable(Context context, Intent intent) {
            var packageManager = context.PackageManager;
            var list = packageManager.QueryIntentServices(intent, 0).Union(packageManager.QueryIntentActivities(intent, 0));
            if (list.Any())
                return true;
            var telephonyManager = TelephonyManager.FromContext(context);
            return telephonyManager.PhoneType != PhoneType.None;
        }
        
        public bool Print(WebView viewToPrint) {
          
            // Builds a native renderer for the Forms WebView. Printing happens only when that
            // renderer is an Android WebView and the SDK is at least 19, the first level with the
            // print framework. Otherwise it returns false.
            if (Xamarin.Forms.Platform.Android.Platform.CreateRendererWithContext(viewToPrint, Android.App.Application.Context).View is Android.Webkit.WebView nativePage && (Int32)Android.OS.Build.VERSION.SdkInt >= 19)
              {
                  var printManager = (PrintManager)Android.App.Application.Context.GetSystemService(Android.App.Application.PrintService);
                  // "Printing" names the print job, and the adapter's argument names the printed
                  // document.
                  printManager.Print("Printing", nativePage.CreatePrintDocumentAdapter("Anketa"), null);
                  return true;
              }
            return false;
        }
                
        
        public void ClipboardSet(string st) {
          Android.Content.ClipboardManager clipboard = (Android.Content.ClipboardManager)Android.App.Application.Context.GetSystemService(Android.App.Application.ClipboardService);
          // "StoreApp" is only the clip's label. The text itself is st.
          ClipData clip = ClipData.NewPlainText("StoreApp", st);
          clipboard.PrimaryClip = clip;
        }
        
        public string ClipboardGet() {
          Android.Content.ClipboardManager clipboard = (Android.Content.ClipboardManager)Android.App.Application.Context.GetSystemService(Android.App.Application.ClipboardService);
          // Returns an empty string when the clipboard is empty. For a clip item with no text,
          // Text can be null.
          return clipboard.PrimaryClip != null && clipboard.PrimaryClip.ItemCount > 0 ? clipboard.PrimaryClip.GetItemAt(0).Text : "";
        }
        

        public void OutputDebugString(string st) {
          System.Console.WriteLine(st); 
        }

        public string GetVersion() {
            Context context = Android.App.Application.Context;
            // Returns the manifest versionName, not the numeric versionCode.
            return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
        }
        
        /// <summary>
        /// Draws an icon of the "width" by "height" given in dic and returns it as PNG bytes, or
        /// null if anything throws. Only flag 1 paints: a filled circle in dic's "color" with a
        /// faint black outline. Other flags yield a transparent image.
        /// </summary>
        public byte[] IconToByte(int flag, Dictionary<string,object> dic) {
          byte[] resF = null;
          try 
          {
            int width = (int)App.ToDouble(App.DicValueString(dic, "width"));
            int height = (int)App.ToDouble(App.DicValueString(dic, "height"));
            Bitmap outBitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
            var canvas = new Canvas(outBitmap);
            if (flag==1) {
              Xamarin.Forms.Color colorF = Xamarin.Forms.Color.FromHex(App.DicValueString(dic, "color"));
              Paint paintF = new Paint();
              // Forms colours hold channels from 0 to 1, so each is scaled to 0–255. Alpha is
              // fixed at 255, so a hex alpha in "color" has no effect.
              paintF.SetARGB(255, (int)(colorF.R*255), (int)(colorF.G*255), (int)(colorF.B*255));
              paintF.SetStyle(Paint.Style.Fill);
              // The circle is centred with radius width/2. For example, width 40 gives centre
              // (20,20) and radius 20, and integer division drops the half pixel for odd sizes.
              canvas.DrawCircle(width / 2, height / 2, width / 2, paintF);

              Paint paintB = new Paint();
              paintB.SetARGB(40, 0, 0, 0);
              paintB.SetStyle(Paint.Style.Stroke);
              // The 4-pixel stroke straddles the circle's edge, so its outer half falls off the
              // bitmap and only about 2 pixels show.
              paintB.StrokeWidth = 4f;
              canvas.DrawCircle(width / 2, height / 2, width / 2, paintB);
            }

            MemoryStream msF = new MemoryStream();
            // PNG is lossless, so the quality value 80 does not change the output.
            outBitmap.Compress(Bitmap.CompressFormat.Png, 80, msF);
            resF = msF.ToArray();
          } 
          catch {
          }
          return resF;
        }

        /// <summary>
        /// Creates a native IconView sized from dic. It is wrapped in a Forms AbsoluteLayout placed
        /// at dic's "left", "top", "width" and "height" inside par, and the native view is added
        /// through the Android platform's native-view support.
        /// </summary>
        public void DrawIcon(int flag, Dictionary<string,object> dic, AbsoluteLayout par) {
          IconView vw = new IconView(Android.App.Application.Context);
          vw.Init(flag, dic);
          vw.LayoutParameters = new Android.Views.ViewGroup.LayoutParams((int)App.ToDouble(App.DicValueString(dic, "width")), (int)App.ToDouble(App.DicValueString(dic, "height")));
          AbsoluteLayout  imgWrapper = new AbsoluteLayout();
          AbsoluteLayout.SetLayoutBounds(imgWrapper, new Rectangle(App.ToDouble(App.DicValueString(dic, "left")), App.ToDouble(App.DicValueString(dic, "top")), App.ToDouble(App.DicValueString(dic, "width")), App.ToDouble(App.DicValueString(dic, "height"))));
          imgWrapper.Children.Add(vw);
          par.Children.Add(imgWrapper);
        }

        
        #region Распознавание
        /// <summary>
        /// Each call replaces gVINRecognizer with a new recognizer wired to the given callbacks.
        /// ready is called at once with true.
        /// </summary>
        public void VINInit(AbsoluteLayout al, Action<bool> ready, Func<List<string>,string> av, Action<string, byte[]> tp, Action tpe) {
          gVINRecognizer = new VINRecognizer();
          gVINRecognizer.Create(al, av, tp, tpe);
          ready(true);
        }

        /// <summary>
        /// Any exception is swallowed, including the case where VINInit has not run and the
        /// recognizer is still null.
        /// </summary>
        public void VINTakePic(Rectangle rc, Size sz) {
          try {
            gVINRecognizer.TakePhoto(rc, sz);
          }
          catch {}
        }

        #endregion

        #region Геолокация
        /// <summary>
        /// Provider and status callbacks are part of ILocationListener and do nothing here. Only
        /// OnLocationChanged reports.
        /// </summary>
        public void OnProviderDisabled(string provider) {
            
        }

        public void OnProviderEnabled(string provider) {
            
        }

        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras) {
            
        }
        
        /// <summary>
        /// Event data for locationObtained: latitude and longitude in degrees.
        /// </summary>
        public class LocationEventArgs : System.EventArgs, ILocationEventArgs {
            public double lat { get; set; }
            public double lng { get; set; }
        }

        /// <summary>
        /// Every non-null fix raises locationObtained with its latitude and longitude. The null
        /// check skips raising the event when no handler is attached.
        /// </summary>
        public void OnLocationChanged(Android.Locations.Location location) {
            if (location != null) {
                LocationEventArgs res = new LocationEventArgs();
                res.lat = location.Latitude;
                res.lng = location.Longitude;
                if (locationObtained != null)
                    locationObtained(this, res);
        
            }
        }

        public event EventHandler<ILocationEventArgs> locationObtained;
        /// <summary>
        /// The explicit interface event forwards add and remove to the public event. Handlers
        /// attached through Platform and handlers attached directly therefore share one invocation
        /// list.
        /// </summary>
        event EventHandler<ILocationEventArgs> Platform.locationObtained {
            add {
                locationObtained += value;
            }

            remove {
                locationObtained -= value;
            }
        }
        
        /// <summary>
        /// Requests updates from the network provider with zero minimum time and distance, so every
        /// fix is delivered to OnLocationChanged. Errors such as a missing location permission are
        /// swallowed.
        /// </summary>
        public void locationObtain() {
          try {
            lm = (LocationManager)Android.App.Application.Context.GetSystemService(Context.LocationService);
            lm.RequestLocationUpdates(LocationManager.NetworkProvider, 0, 0, this);
          }
          catch {}
        }
        #endregion

        /// <summary>
        /// Opens the store listing for the fixed package name through OpenUrl's market: scheme.
        /// </summary>
        public void ReviewController() {
          string pName = "com.example.mobile"; 
          OpenUrl("market://details?id=" + pName);
        }
        public void ActivityController(string type, string url) {
        }
        /// <summary>
        /// Returns "available MB/total MB/percent available/low-memory flag", formatted with the
        /// current culture. For example, 1024 MB free of 4096 MB gives "1024/4096/25/False".
        /// </summary>
        public string GetMem() {
          ActivityManager actM = Android.App.Application.Context.GetSystemService(Context.ActivityService) as ActivityManager;
          ActivityManager.MemoryInfo mem = new ActivityManager.MemoryInfo();
          actM.GetMemoryInfo(mem);
          return (mem.AvailMem /1024f /1024f).ToString() + "/" + (mem.TotalMem/1024f /1024f).ToString() + "/" + (((float)mem.AvailMem / (float)mem.TotalMem) * 100F).ToString() + "/" + mem.LowMemory.ToString();
        }
        
        
        /// <summary>
        /// Shows a bottom sheet listing dic["Data"] rows by the field named in dic["ListField"],
        /// under the title dic["Title"]. Choosing a row calls ac with dic["Key"] and a copy of that
        /// row. A full-screen dim button behind the sheet and the close button both dismiss it
        /// without calling ac.
        /// </summary>
        public void PopupDialog(int flag, Dictionary<string,object> dic, Action<string,Dictionary<string,object>> ac ) {
          if (openpopupdialog)
            return;
          openpopupdialog = true;
          Activity activity = (Activity)App.AndroidMainActivity;
          Window wnd = activity.Window;
          Android.Util.DisplayMetrics displayMetrics = new Android.Util.DisplayMetrics();
          activity.WindowManager.DefaultDisplay.GetMetrics(displayMetrics);
          int dHeight = displayMetrics.HeightPixels;
          int width = displayMetrics.WidthPixels;
          RelativeLayout back = new RelativeLayout(Android.App.Application.Context);
          back.SetBackgroundColor(Android.Graphics.Color.Transparent);
          back.Id = -99;
          // The transparent layer covers the whole screen, so taps outside the sheet reach the dim
          // button it holds instead of the page below.
          wnd.AddContentView(back, new ViewGroup.LayoutParams(width, dHeight));
          
          // Declared before the dim button's click handler so the handler can capture it. It is
          // assigned a few lines later, in the same call, before any click can happen.
          RelativeLayout bot = null;
              
          Button btn = new Button(Android.App.Application.Context);
          btn.LayoutParameters = new ViewGroup.LayoutParams(width, dHeight);
          btn.Click += delegate {
            // This path clears the flag at once, but the close button and list selection clear it
            // only after their slide-out ends. A new popup can therefore start during this 300 ms
            // animation.
            openpopupdialog = false;
            // Slides the sheet down by the screen height, then removes both the sheet and the
            // backdrop from their parents.
            bot.Animate().SetDuration(300).TranslationY(dHeight).WithEndAction(new Runnable(() => {
            ((ViewGroup)back.Parent).RemoveView(back);
            ((ViewGroup)bot.Parent).RemoveView(bot);
            }));
          };
          btn.Alpha = 0;
          btn.SetBackgroundColor(Android.Graphics.Color.Argb(20,0,0,0));
          ((ViewGroup)back).AddView(btn);
          btn.Animate().SetDuration(300).Alpha(256);
          
          bot = new RelativeLayout(Android.App.Application.Context);
          bot.SetBackgroundColor(Android.Graphics.Color.White);
          // The sheet starts just below the screen and slides up until it fills the lower half.
          // For example, on a 1920-pixel-high screen it moves from Y 1920 to 960 and is 960 pixels
          // tall. The end action pins Y at that half-height point.
          bot.SetY(dHeight);
          bot.Animate().SetDuration(300).TranslationY(dHeight/2).WithEndAction(new Runnable(() => {
            bot.SetY(dHeight/2);
          }));
          activity.AddContentView(bot, new ViewGroup.LayoutParams(width, dHeight/2));
          
          RelativeLayout top = new RelativeLayout(Android.App.Application.Context);
          top.SetBackgroundColor(Android.Graphics.Color.White);
          top.LayoutParameters = new ViewGroup.LayoutParams(width, 80);
          ((ViewGroup)bot).AddView(top);
          Button btn1 = new Button(Android.App.Application.Context);
          btn1.LayoutParameters = new ViewGroup.LayoutParams(width, 80);
          btn1.SetBackgroundColor(Android.Graphics.Color.Transparent);
          ((ViewGroup)bot).AddView(btn1);
          
          TextView tgroup = new TextView(Android.App.Application.Context);
          tgroup.TextAlignment = Android.Views.TextAlignment.Center;
          tgroup.Gravity = Android.Views.GravityFlags.Center;
          tgroup.Text = App.DicValueString(dic,"Title");
          // The title is 200 pixels narrower than the screen and moved 100 pixels right, so it is
          // centred with 100-pixel margins. For example, a width of 1080 gives an 880-pixel label
          // starting at x 100.
          tgroup.LayoutParameters = new ViewGroup.LayoutParams(width-200, 80);
          tgroup.TextSize = (float)App.FontMedium;
          tgroup.SetTextColor(Android.Graphics.Color.Black);
          tgroup.SetX(100);

          ((ViewGroup)top).AddView(tgroup);

          Button btnClose = new Button(Android.App.Application.Context);
          btnClose.LayoutParameters = new ViewGroup.LayoutParams(60, 60);
          // The 60-pixel close button sits 10 pixels in from the sheet's top-left corner, inside
          // the 80-pixel title strip.
          btnClose.SetX(10);btnClose.SetY(10);
          btnClose.Click += delegate {
            bot.Animate().SetDuration(500).TranslationY(dHeight).WithEndAction(new Runnable(() => {
            openpopupdialog = false;
            ((ViewGroup)back.Parent).RemoveView(back);
            ((ViewGroup)bot.Parent).RemoveView(bot);
            }));
          };
          btnClose.SetBackgroundResource(Resource.Drawable.close);
          ((ViewGroup)bot).AddView(btnClose);
      
          // dic["Data"] must be a List of dictionaries, or the cast throws. The row text comes
          // from the field whose name is in dic["ListField"], in the same order, so list positions
          // match row indexes.
          List<Dictionary<string,object>> li = (List<Dictionary<string,object>>)dic["Data"];
          List<string> dataSet = new List<string>();
          foreach (Dictionary<string,object> d in li) {
            dataSet.Add(App.DicValueString(d,dic["ListField"].ToString()));
          }
          ListView list = new ListView(Android.App.Application.Context);
          // The list starts 80 pixels down, under the title strip, and is 100 pixels shorter than
          // the sheet. For example, with dHeight 1920 it runs from 80 to 940 inside the 960-pixel
          // sheet.
          list.LayoutParameters = new ViewGroup.LayoutParams(width, dHeight/2-100);
          ArrayAdapter adapter = new ArrayAdapter(Android.App.Application.Context, Resource.Layout.MobileDropdown, dataSet);
          list.Adapter = adapter;
          list.SetY(80);
          list.ItemClick += delegate(object s, Android.Widget.AdapterView.ItemClickEventArgs e) {
            // The selected row is copied, so changes the callback makes do not reach the caller's
            // Data list.
            Dictionary<string,object> resDic = new Dictionary<string, object>(li[e.Position]);
            ac(App.DicValueString(dic, "Key"), resDic);
            bot.Animate().SetDuration(500).TranslationY(dHeight).WithEndAction(new Runnable(() => {
            openpopupdialog = false;
            ((ViewGroup)back.Parent).RemoveView(back);
            ((ViewGroup)bot.Parent).RemoveView(bot);
            }));
          };
          ((ViewGroup)bot).AddView(list);
        }
        
        public int EntryHeight() {
          // The sample has digits and a descender letter, so its measured height spans the full
          // line. 25 pixels are added on top at the small font size.
          return (int)(StringSize("999p", "",  App.FontSmall, 1000). Height+25);
        }
        
        /// <summary>
        /// Hides the soft keyboard for the focused view. If that view is an EditText, its input
        /// type is set to Null around the hide call and restored afterwards. Any failure is
        /// ignored.
        /// </summary>
        public void HideKeyboard() {
            try {
              Activity activity = App.AndroidMainActivity as Activity;
              EditText vw = activity.CurrentFocus as EditText;
              Android.Text.InputTypes oldInputType = vw != null ? vw.InputType : Android.Text.InputTypes.Null;
              if (vw != null)
                vw.InputType = Android.Text.InputTypes.Null;
              // With nothing focused the window token is null.
              IBinder inputToken  = activity.CurrentFocus == null ? null : activity.CurrentFocus.WindowToken;
              Android.Views.InputMethods.InputMethodManager inputMethodManager = Android.App.Application.Context.GetSystemService(Context.InputMethodService) as Android.Views.InputMethods.InputMethodManager;
              inputMethodManager.HideSoftInputFromWindow(inputToken, Android.Views.InputMethods.HideSoftInputFlags.None);
              if (vw != null)
                vw.InputType = oldInputType;
            }
            catch {
              
            }
        }
        
        /// <summary>
        /// Always returns null on this platform. ListFilesSync does the real listing.
        /// </summary>
        public async Task<List<Dictionary<string,object>>> ListFiles() {
          return null;
        }

        /// <summary>
        /// Lists every file in the personal folder. Each entry gets the file name as "key", the
        /// name plus last-write time as "name", the DateTime as "date" and the literal "?" as
        /// "size".
        /// </summary>
        public List<Dictionary<string,object>> ListFilesSync() {
            string[] files = Directory.GetFiles(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal));
            List<Dictionary<string,object>> flist = new List<Dictionary<string,object>>();
            // The culture built here is ru-RU whatever the variable name says, so times are
            // written in Russian date and time format.
            System.Globalization.CultureInfo enUS = new System.Globalization.CultureInfo("ru-RU");
            foreach (string ff in files) {
              Dictionary<string,object> dd = new Dictionary<string, object>();
              DateTime time = System.IO.File.GetLastWriteTime(ff);
              string n = System.IO.Path.GetFileName(ff);
              dd["key"] = n;
              dd["name"] = n + " (" + time.ToString(enUS) + ") ? Кб.";
              dd["date"] = time;
              dd["size"] = "?";
              flist.Add(dd);
            }
            return flist;

        }

        /// <summary>
        /// Returns the status bar height divided by the scaled density. For example, 72 px at a
        /// scaled density of 3 gives 24. If the system has no status_bar_height resource, it
        /// returns 0.
        /// </summary>
        public int ScreenStatusHeight() {
            Activity activity = (App.AndroidMainActivity as Activity);
            int resourceId = activity.Resources.GetIdentifier("status_bar_height", "dimen", "android");
            int statusBarHeight = 0;
            if (resourceId > 0)
            {
                statusBarHeight = activity.Resources.GetDimensionPixelSize(resourceId);
            }
            Android.Util.DisplayMetrics metrics = activity.Resources.DisplayMetrics;
            statusBarHeight = (int)(statusBarHeight / metrics.ScaledDensity);
            return statusBarHeight;

        }
        
        /// <summary>
        /// Draws the window's root view onto a bitmap of the same size and returns it as PNG. On
        /// any exception it sends a dictionary of type "Exception" to App.ToEventBrinovo and
        /// returns null. A view not yet laid out, with zero size, also ends there, because an empty
        /// bitmap cannot be created.
        /// </summary>
        public byte[] ScreenShot() {
          try {
            View v1 = (App.AndroidMainActivity as Activity).Window.DecorView;
            v1.DrawingCacheEnabled = true;
            View v2 = v1.RootView;
            using (Android.Graphics.Bitmap bitmap = Android.Graphics.Bitmap.CreateBitmap(v2.Width, v2.Height, Android.Graphics.Bitmap.Config.Argb8888)) {
              Android.Graphics.Canvas canvas = new Canvas(bitmap);
              v2.Draw(canvas);
                using (var imageStream = new MemoryStream()) {
                    bitmap.Compress(Bitmap.CompressFormat.Png, 90, imageStream);
                    return imageStream.ToArray();
              }
            }
          }
          catch (Exception ex) {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("type", "Exception");
            dic.Add("Error", "ScreenShot: " + ex.Message);
            App.ToEventBrinovo(dic);
            return null;
          }
        }

        /// <summary>
        /// Only "Document" maps to a folder, the personal folder. Any other name gives an empty
        /// string, so callers that combine it with a file name get a relative path.
        /// </summary>
        public string SystemFolder(string st) {
          if (st == "Document")
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); 
          return "";
        }
        
        /// <summary>
        /// Writes or appends st to the file in the personal folder, depending on rewrite. When
        /// App.AndroidLog is set, st is also appended to AppLog.txt at the external storage root.
        /// Every error is ignored.
        /// </summary>
        public void AddToDump(string file, string st, bool rewrite) {
        try {
          string path = System.IO.Path.Combine(SystemFolder("Document"), file);
          if (rewrite) 
            System.IO.File.WriteAllText(path, st);
          else 
            System.IO.File.AppendAllText(path, st);
          if (App.AndroidLog == false)
            return;
          
          path = System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "AppLog.txt");
          System.IO.File.AppendAllText(path, st);
        }
        catch {
        }
        }
        
        /// <summary>
        /// Returns the file's text, or null when the file is missing or reading fails.
        /// </summary>
        public string FileLoad(string fold, string file) {
        try {
          string path = System.IO.Path.Combine(SystemFolder(fold), file);
          if(System.IO.File.Exists(path))
            return System.IO.File.ReadAllText(path);
          return null;
        }
        catch {
          return null;
        }

        }
        

        
        /// <summary>
        /// Same as FileLoad but returns the raw bytes.
        /// </summary>
        public byte[] FileLoadByte(string fold, string file) {

        try {
          string path = System.IO.Path.Combine(SystemFolder(fold), file);
          if(System.IO.File.Exists(path))
            return System.IO.File.ReadAllBytes(path);
          return null;
        }
        catch {
          return null;
        }

        }

        public bool FileExists(string fold, string file) {

            string path = System.IO.Path.Combine(SystemFolder(fold), file);
            return System.IO.File.Exists(path);
        }

        
        /// <summary>
        /// Deletes any file already named tofile first, because File.Move throws when the target
        /// exists. If the source is missing, the target is still deleted and nothing is moved.
        /// </summary>
        public void FileRename(string fold, string file, string tofile) {
            
            string path = SystemFolder(fold);
            string file1 = System.IO.Path.Combine(path, file);
            string file2 = System.IO.Path.Combine(path, tofile);
            
            if(System.IO.File.Exists(file2))
              System.IO.File.Delete(file2);
            if(System.IO.File.Exists(file1))
              System.IO.File.Move(file1,file2);
            
        }

        public void FileRemove(string fold, string file) {

            string path = System.IO.Path.Combine(SystemFolder(fold), file);
            if(System.IO.File.Exists(path))
              System.IO.File.Delete(path);
            

        }

        
        /// <summary>
        /// Returns a list holding one empty dictionary. No device search takes place.
        /// </summary>
        public async Task<List<Dictionary<string,object>>> CheckBlueTooth() {
            List<Dictionary<string,object>> listDevices = new List<Dictionary<string,object>>();
            listDevices.Add(new Dictionary<string,object>());
            return listDevices;
        }

        public double StringWidth(string text, string fontname, double fontsize, double maxwidth) {
          return StringSize(text, fontname, fontsize, maxwidth).Width;
        }

        /// <summary>
        /// Measures text at fontsize, in bold when fontname contains "bold" ignoring case. The
        /// width is the smaller of the text's one-line width and maxwidth. The height comes from
        /// laying the text out at that width. On an exception, it logs and returns maxwidth with
        /// whatever height was reached, which is 0 if the failure came before measuring.
        /// </summary>
        public Xamarin.Forms.Size StringSize(string text, string fontname, double fontsize, double maxwidth) {
          int maxheight = 0;
          if (text == null)
            text = "";
          try {
            TextPaint paint = new TextPaint();
            paint.TextSize = (float)fontsize;
            paint.SetTypeface(Android.Graphics.Typeface.Create(Android.Graphics.Typeface.Default, Android.Graphics.TypefaceStyle.Normal));
            if (fontname.ToLower().Contains("bold"))
              paint.SetTypeface(Android.Graphics.Typeface.Create(Android.Graphics.Typeface.Default, Android.Graphics.TypefaceStyle.Bold));
            
            // MeasureText gives the advance width of the whole string on one line.
            float textWidth = (float)paint.MeasureText(text, 0, text.Length);
            Android.Graphics.Rect bounds = new Android.Graphics.Rect(0,0,0,0);
            paint.GetTextBounds(text, 0, text.Length,bounds);
            

            // Short text shrinks the width to fit it and takes its tight glyph bounds as a first
            // height. For example, text 50 pixels wide with maxwidth 1000 gives width 50.
            if (textWidth < maxwidth) {
              maxwidth = textWidth;
              maxheight = bounds.Height();
            }
            
            
            // StaticLayout wraps at the chosen width, with spacing multiplier 1, 1 extra pixel per
            // line and font padding. For example, text 1500 pixels wide with maxwidth 1000 wraps
            // to two lines, and the two-line height is returned.
            Android.Text.StaticLayout layout = new Android.Text.StaticLayout(text, paint, (int)maxwidth, Android.Text.Layout.Alignment.AlignNormal, 1, 1, true);
            if (maxheight < layout.Height) maxheight = layout.Height;
          }
          catch (Exception e) {
            App.ToLogString("StringWidth text=" + text + " Exception: " + e.Message, false);
          }

          return new Xamarin.Forms.Size(maxwidth, maxheight);
        }

        /// <summary>
        /// Plays the asset named fileName plus ".wav". On later calls with the same name, the
        /// cached player is restarted instead of opening the asset again. Every exception is read
        /// and discarded.
        /// </summary>
        public void PlayAudioFile(string fileName) {
          try {
            if (mlist == null)
              mlist = new List<Dictionary<string,object>>();
            bool vl = false;
            foreach (Dictionary<string,object> dd in mlist) {
              if (App.DicValueString(dd,"name") == fileName) {
                (dd["player"] as MediaPlayer).Start();
                vl = true;
                break;
              }
            }
            if (!vl) {
            MediaPlayer player = new MediaPlayer();
            Android.Content.Res.AssetFileDescriptor afd = Android.App.Application.Context.Assets.OpenFd(fileName + ".wav");
            // Playback for a new player starts from the Prepared handler, which is attached before
            // SetDataSource and Prepare are called.
            player.Prepared += (s,e) => { player.Start (); };
            player.SetDataSource(afd.FileDescriptor, afd.StartOffset, afd.Length);
            Dictionary<string,object> diic = new Dictionary<string, object>();
            diic["name"] = fileName;
            diic["player"] = player;
            // The player is cached before Prepare, so it stays in mlist even if preparation then
            // throws.
            mlist.Add(diic);
            player.Prepare();
            }
          }
          catch (Exception ex) {
            ex.Message.ToString();
          }
        }

        
        
        
        /// <summary>
        /// The first call creates the engine with this object as init listener. The engine is not
        /// ready yet, so that first request is spoken by OnInit from toSpeak. Flush drops anything
        /// still queued, and every utterance uses the same fixed id string.
        /// </summary>
        public void Speak(string text) {
          Context context = Android.App.Application.Context;
          toSpeak = text;
          if (speaker == null)
            speaker = new TextToSpeech(context, this);
          if (speaker != null) {
            speaker.Speak(text, QueueMode.Flush, null, "asdfasdfasdfasdf");
          }
        }

        /// <summary>
        /// Runs once the engine has initialised. It speaks the last text passed to Speak if the
        /// start succeeded.
        /// </summary>
        public void OnInit([GeneratedEnum] OperationResult status) {
          if (status == OperationResult.Success && speaker != null && toSpeak != null)
            speaker.Speak(toSpeak, QueueMode.Flush, null, "asdfasdfasdfasdf");
        }
        #region DocIcon
        /// <summary>
        /// Draws img inside a white, shadowed frame and returns PNG bytes. Flag 1 gives a 512x680
        /// rounded rectangle with a 10-pixel inset. Flag 2 gives a 256-pixel circle with the image
        /// clipped to a smaller circle. Errors are only printed, and the bitmap as drawn so far is
        /// then compressed.
        /// </summary>
        public async Task<byte[]> CreateDocIcon(int flag, string img) {

            Bitmap tempBitmap = null;
            try {
              float fW = 256;
              float fH = 256;
              float fDelta = 5;
              if (flag == 1) {
                fW = 512;
                fH = 680;
                fDelta = 10;
              }
              // The bitmap is 15 pixels larger in each direction than the shape, which leaves room
              // for the shadow below.
              tempBitmap = Bitmap.CreateBitmap(((int)fW + 15), ((int)fH + 15), Bitmap.Config.Argb8888);
              Canvas tempCanvas = new Canvas(tempBitmap);
              Paint bgPaint = new Paint { 
                Color = Android.Graphics.Color.Red, 
                AntiAlias = true, 
                StrokeWidth = 1
              };
              bgPaint.SetStyle(Paint.Style.Fill);
              bgPaint.Color=Android.Graphics.Color.White;
              // The shadow is blurred by 8 pixels and offset 4 pixels right and down, so it spills
              // into the 15-pixel margin.
              bgPaint.SetShadowLayer(8f, 4f, 4f, Android.Graphics.Color.Black);

              if (flag == 1)
                tempCanvas.DrawRoundRect(new RectF(0, 0, fW, fH), 20, 20, bgPaint);
              if (flag == 2)
                tempCanvas.DrawCircle(fW / 2f, fH / 2f, fW / 2f, bgPaint);

              
              Path path = new Path();
              if (flag == 1)
                path.AddRoundRect(new RectF(fDelta, fDelta, fW - fDelta, fH - fDelta), 20, 20, Path.Direction.Ccw);
              if (flag == 2)
                path.AddCircle(fW / 2f, fH / 2f, (fW / 2f - fDelta * 2), Path.Direction.Ccw);
              
              
              // Save and Restore bracket the clip, so only the image drawn between them is limited
              // to the inset path.
              tempCanvas.Save();
              tempCanvas.ClipPath(path);

              var src = ImageSource.FromFile(img);
              var handler = new Xamarin.Forms.Platform.Android.FileImageSourceHandler();
              Bitmap icon = await handler.LoadImageAsync(src, Android.App.Application.Context);
              // The image is scaled into the inset rectangle. With flag 2 that is 5 to 251 on both
              // axes, and the clip then trims it to the circle.
              tempCanvas.DrawBitmap(icon, null, new Rect((int)fDelta, (int)fDelta, (int)fW - (int)fDelta, (int)fH - (int)fDelta), bgPaint);
              
              tempCanvas.Restore();
            }
            catch (Exception er) {
              System.Console.WriteLine(er.Message);
            }
            var msF = new MemoryStream();
            tempBitmap.Compress(Bitmap.CompressFormat.Png, 80, msF);
            return msF.ToArray();
        }
        #endregion
        #region ImageShadow
        /// <summary>
        /// Returns PNG bytes of img on a canvas enlarged by width in both directions. The image is
        /// moved right by width, and a shadowed rectangle is drawn behind it. The shadow is offset
        /// left and down by width and blurred by twice width, so it shows in the added left and
        /// bottom margins. Returns null when the image could not be loaded or drawn.
        /// </summary>
        public async Task<byte[]> CreateImageShadow(string img, int width) {
            Android.Graphics.Bitmap tempBitmap = null;
            try {
              
              var src = ImageSource.FromFile(img);
              var handler = new Xamarin.Forms.Platform.Android.FileImageSourceHandler();
              Bitmap icon = await handler.LoadImageAsync(src, Android.App.Application.Context);

              // For example, a 100x80 image with width 10 gives a 110x90 canvas, with the image at
              // x 10 to 110 and y 0 to 80.
              tempBitmap = Bitmap.CreateBitmap(icon.Width + width, icon.Height + width, Bitmap.Config.Argb8888);
              Canvas tempCanvas = new Canvas(tempBitmap);
              Paint bgPaint = new Paint { 
                Color = Android.Graphics.Color.Red, 
                AntiAlias = true, 
                StrokeWidth = 1
              };
              bgPaint.SetStyle(Paint.Style.Fill);
              bgPaint.SetShadowLayer(width * 2, -width, width, Android.Graphics.Color.Black);
              
              tempCanvas.DrawRect(new Rect(width, 0, icon.Width + width, icon.Height), bgPaint);
              tempCanvas.DrawBitmap(icon, null, new Rect(width, 0, icon.Width + width, icon.Height), bgPaint);
            }
            catch (Exception er) {
              System.Console.WriteLine(er.Message);
            }
            if (tempBitmap == null)
              return null;
            var msF = new MemoryStream();
            tempBitmap.Compress(Bitmap.CompressFormat.Png, 80, msF);
            return msF.ToArray();
        }
        #endregion
        public void MailSend(List<string> to, List<string> cc, string subject, string body, object controlToPresent) {
          
          // Opens a send intent of type message/rfc822 with recipients, optional copies, subject
          // and body. to must not be null. The HTML-text extra is set to the boolean true, not to
          // HTML content.
          Android.Content.Intent email = new Android.Content.Intent(Android.Content.Intent.ActionSend);
          email.PutExtra(Android.Content.Intent.ExtraEmail, to.ToArray());
          if (cc != null)
            email.PutExtra(Android.Content.Intent.ExtraCc ,cc.ToArray());
          email.PutExtra(Android.Content.Intent.ExtraSubject, subject);
          email.PutExtra(Android.Content.Intent.ExtraText, body);
		      email.PutExtra(Android.Content.Intent.ExtraHtmlText, true);
          email.SetType("message/rfc822");
          (App.AndroidMainActivity as Android.App.Activity).StartActivity(email);
        }
        
        
        
        /// <summary>
        /// Calls result(true) at once if fine location is already granted. Otherwise it attaches a
        /// handler to App.OnRequestPermission and requests fine and coarse location with request
        /// code 99. result is then called later with the fine-location entry's outcome.
        /// </summary>
        public void MapPermission(Action<bool> result) {
            if (ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.AccessFineLocation) != (int)Android.Content.PM.Permission.Granted){
              MainActivity ap = (MainActivity)App.AndroidMainActivity;
              string[] perm = new string[]{ Android.Manifest.Permission.AccessFineLocation, Android.Manifest.Permission.AccessCoarseLocation};
              // The handler is attached before the request so it is in place when the activity
              // passes back the permission results.
              App.OnRequestPermission += res => {
                            foreach (Dictionary<string,object> dd in res) {
								if (App.DicValueString(dd, "name") == Android.Manifest.Permission.AccessFineLocation) {
									result((App.ToBoolean(App.DicValueString(dd, "result"))));
								}
							}
              };
              ActivityCompat.RequestPermissions(ap, perm, 99);
            }
            else {
                result(true);
            }
        }

        /// <summary>
        /// Like MapPermission but for the camera. Camera, video-output capture and flashlight are
        /// requested together, and only the Camera entry decides result. Exceptions while
        /// requesting are swallowed, and result is then never called.
        /// </summary>
        public void CamPermission(Action<bool> result)	{
			if (ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.Camera)  != (int)Android.Content.PM.Permission.Granted) {
				MainActivity ap = (MainActivity)App.AndroidMainActivity;
				try {
					App.OnRequestPermission += res => {
                        foreach (Dictionary<string,object> dd in res) {
				          if (App.DicValueString(dd, "name") == Android.Manifest.Permission.Camera) {
				          	result((App.ToBoolean(App.DicValueString(dd, "result"))));
				          }
                        }
                    };
					ActivityCompat.RequestPermissions(ap, new string[]{Android.Manifest.Permission.Camera, Android.Manifest.Permission.CaptureVideoOutput, Android.Manifest.Permission.Flashlight }, 99);
				}
				catch{}
			} else {
				 result(true);
			}
        }

        /// <summary>
        /// The same pattern for writing external storage. Exceptions while requesting are swallowed
        /// without calling result.
        /// </summary>
        public void SavePermission(Action<bool> result)	{
			if (ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.WriteExternalStorage) != (int)Android.Content.PM.Permission.Granted)
			{
				MainActivity ap = (MainActivity)App.AndroidMainActivity;
				try
				{
					App.OnRequestPermission += res => {
					
					            foreach (Dictionary<string,object> dd in res) {
				          if (App.DicValueString(dd, "name") == Android.Manifest.Permission.WriteExternalStorage) {
				          	result((App.ToBoolean(App.DicValueString(dd, "result"))));
				          }
					            }
					            };
					ActivityCompat.RequestPermissions(ap, new string[]{Android.Manifest.Permission.WriteExternalStorage}, 99);
				}
				catch
				{ }
			}
			else
			{
				result(true);
			}
        }

        
        /// <summary>
        /// Starts or reuses the map. It records the mode and callback, keeps a copy of dic as
        /// pending markers in mode 2, and clears existing markers. It then hosts a MapFragment
        /// tagged "map" in a half-screen frame added to al. The map arrives through GetMapAsync in
        /// OnMapReady.
        /// </summary>
        public void MapAdd(int flag, AbsoluteLayout al, Action<Dictionary<string,object>> ac, Dictionary<string,object> dic) {
          
          
          Activity activity = (Activity)App.AndroidMainActivity;
          gflag = flag;
          gMapAction = ac;
          if (flag == 2 && dic != null)
            gMarkerList = new Dictionary<string, object>(dic);
          
          if (Gmap != null)
            Gmap.Clear();

          Android.Util.DisplayMetrics displayMetrics = new Android.Util.DisplayMetrics();
          activity.WindowManager.DefaultDisplay.GetMetrics(displayMetrics);
          int dHeight = displayMetrics.HeightPixels;
          int width = displayMetrics.WidthPixels;
          if (frl == null) {
            frl = new FrameLayout(Android.App.Application.Context);
            frl.LayoutParameters = new ViewGroup.LayoutParams(width, dHeight / 2);
            // The frame needs a fixed id because the fragment transaction places the fragment into
            // the view with that id.
            frl.Id = 347253784;
            al.Children.Add(frl);
          }
          else
            al.Children.Add(frl);
          
          Android.App.FragmentManager fragmentManager = activity.FragmentManager;
          // Looking up the fragment by tag means later calls reuse the map created the first time
          // instead of adding a second fragment.
          _mapFragment = fragmentManager.FindFragmentByTag("map") as MapFragment;
          if (_mapFragment == null) {
            GoogleMapOptions mapOptions = new GoogleMapOptions()
            .InvokeMapType(Android.Gms.Maps.GoogleMap.MapTypeSatellite)
            .InvokeZoomControlsEnabled(false)
            .InvokeCompassEnabled(true);

            Android.App.FragmentTransaction fragmentTx = fragmentManager.BeginTransaction();
            _mapFragment = MapFragment.NewInstance(mapOptions);
        
            fragmentTx.Add(frl.Id, _mapFragment, "map");
            // Commit is asynchronous. GetMapAsync still works on the new fragment and calls back
            // once its map exists.
            fragmentTx.Commit();
          }
        _mapFragment.GetMapAsync(this);
        }
        
        /// <summary>
        /// Configures the map each time it is handed over. Handlers are attached only when a
        /// different GoogleMap instance arrives, so repeated MapAdd calls do not stack duplicates.
        /// </summary>
        public void OnMapReady(GoogleMap map) {
          bool firstReady = Gmap != map;
          Gmap = map;
          Gmap.UiSettings.ZoomControlsEnabled = true;
          Gmap.UiSettings.CompassEnabled = true;
          // Showing the user's location needs location permission, which MapPermission is there to
          // obtain first.
          Gmap.MyLocationEnabled = true;
          f = true;
          if (firstReady)
          Gmap.MyLocationChange += (s, e) => {  if (f) { 
              // The first fix after each start centres the map on the user at zoom 13, but only
              // when no LatitudeOpen/LongitudeOpen pair is stored. Setting f to false stops later
              // fixes from moving the camera.
              if (gMapDic == null || App.DicValueString(gMapDic, "LatitudeOpen") == "" || App.DicValueString(gMapDic, "LongitudeOpen") == "") {
                  CameraUpdate cameraUpdate = CameraUpdateFactory.NewLatLng(new LatLng(e.Location.Latitude, e.Location.Longitude));
                  CameraUpdate cameraZoom = CameraUpdateFactory.ZoomTo(13);
                  Gmap.MoveCamera(cameraUpdate);
                  Gmap.AnimateCamera(cameraZoom);
                  f = false;
              }
          } };
          // This check reads gMapDic as left by the previous MapPoints call, because MapPoints for
          // mode 2 runs only at the end of this method. A stored pair is shown at zoom 15.
          if (gMapDic != null && App.DicValueString(gMapDic, "LatitudeOpen") != "" && App.DicValueString(gMapDic, "LongitudeOpen") != "" ) {
            CameraUpdate cameraUpdate = CameraUpdateFactory.NewLatLngZoom(new LatLng(App.ToDouble(App.DicValueString(gMapDic,"LatitudeOpen")), App.ToDouble(App.DicValueString(gMapDic,"LongitudeOpen"))), 15);
            Gmap.AnimateCamera(cameraUpdate);
          }

          Datalist = new Dictionary<string, Marker>();
          // Hybrid is set here, replacing the satellite type given in the fragment options.
          Gmap.MapType = GoogleMap.MapTypeHybrid;
          
          if (firstReady) {
            Gmap.MapClick += Gmap_MapClick;
            Gmap.MarkerClick += Gmap_MarkerClick;
          }
          if (gflag == 2) {
            MapPoints(gMarkerList);
          }
        }
        
        /// <summary>
        /// In mode 1 each tap replaces the single "User Click" marker. The marker's title is
        /// "latitude   longitude", and the callback gets both values as strings under "latitude"
        /// and "longitude".
        /// </summary>
        private void Gmap_MapClick(object sender, GoogleMap.MapClickEventArgs e)  {
          if (gflag == 1) {
            if (Datalist.ContainsKey("User Click")) {
              marker = Datalist["User Click"];
              marker.Remove();
            }
            // Removing a key that is not there does nothing, so this is safe on the first tap.
            Datalist.Remove("User Click");

            MarkerOptions markerOpt1 = new MarkerOptions().SetPosition(e.Point).SetTitle(e.Point.Latitude.ToString() + "   " + e.Point.Longitude.ToString());
            marker = Gmap.AddMarker(markerOpt1);
            Datalist.Add("User Click", marker);
            gMapAction(new Dictionary<string, object>{{"latitude", e.Point.Latitude.ToString()},{"longitude",e.Point.Longitude.ToString()}});
          }
          
        } 
        /// <summary>
        /// Every tapped marker shows its info window. In mode 2 the first Data row whose "Point"
        /// equals the marker title is passed, as a copy, to the callback. With duplicate titles the
        /// earliest row wins.
        /// </summary>
        private void Gmap_MarkerClick(object sender, GoogleMap.MarkerClickEventArgs e)  {
          e.Marker.ShowInfoWindow();
          if (gflag == 2) {//Передать 
            foreach (Dictionary<string,object> dic in (List<Dictionary<string, object>>)gMapDic["Data"]) {
              if (e.Marker.Title == App.DicValueString(dic, "Point")) {
                gMapAction(new Dictionary<string, object>(dic));
                return;
              }
            }
          }
        } 

        /// <summary>
        /// Adds a marker for each dic["Data"] row that has coordinates. dic["Latitude"],
        /// ["Longitude"], ["ListField"] and ["Type"] hold the names of the row fields to read. Rows
        /// with an empty latitude or longitude are skipped.
        /// </summary>
        public void MapPoints(Dictionary<string,object> dic) {
          List<Dictionary<string, object>> li = (List<Dictionary<string, object>>)dic["Data"];
          // The copy is shallow, so the Data rows in gMapDic are the same objects as in dic. The
          // "Point" values written below are therefore what the marker click handler finds.
          gMapDic = new Dictionary<string, object>(dic);
          LatLng pos = new LatLng(55.7956963226037, 37.6560553908348);
          MarkerOptions markerOpt1 = new MarkerOptions();
          for (int i = 1; i <= li.Count; i++) {
            // Commas become dots before parsing, so "55,75" is read as 55.75.
            string lat = App.DicValueString(li[i-1], App.DicValueString(dic, "Latitude")).Replace(",",".");
            string lng = App.DicValueString(li[i-1], App.DicValueString(dic, "Longitude")).Replace(",",".");
            if (lat != "" && lng != "") {
              double dLat = App.ToDouble(lat);
              double dLng = App.ToDouble(lng);
              pos = new LatLng(dLat, dLng);
              markerOpt1 = new MarkerOptions().SetPosition(pos).SetTitle(App.DicValueString(li[i-1],App.DicValueString(dic, "ListField")));
              // Type values 1 to 4 give red, blue, magenta and green markers. Any other value
              // keeps the default marker.
              if (App.DicValueString(li[i-1],App.DicValueString(dic, "Type")) == "1")
                  markerOpt1.SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueRed));
              if (App.DicValueString(li[i-1],App.DicValueString(dic, "Type")) == "2") 
                  markerOpt1.SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueBlue));
              if (App.DicValueString(li[i-1],App.DicValueString(dic, "Type")) == "3") 
                  markerOpt1.SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueMagenta));
              if (App.DicValueString(li[i-1],App.DicValueString(dic, "Type")) == "4") 
                  markerOpt1.SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueGreen));
              
              marker = Gmap.AddMarker(markerOpt1);
              // Stores the marker's title in the row under "Point", which links marker taps back
              // to rows.
              li[i-1]["Point"] = marker.Title;
              
            }
          }
           
        }
    public void SetBadge(int count) {
      
    }
    #region Speech
    /// <summary>
    /// Reports false when the device has no microphone feature or the check throws. Otherwise it
    /// reports whether a speech recognition service is available.
    /// </summary>
    public void SpeechTry(Action<bool> oncheck) {
      try {
        if (Android.App.Application.Context.PackageManager.HasSystemFeature(PackageManager.FeatureMicrophone)) {
          Activity activity = App.AndroidMainActivity as Activity;
          oncheck(SpeechRecognizer.IsRecognitionAvailable(activity));
        }
        else oncheck(false);
      }
      catch{
        oncheck(false);
      }
    }

    /// <summary>
    /// The recognizer and intent are created once and reused on later starts. SpeechOnRec is
    /// replaced on each start, and the event handlers read this field, so they always call the
    /// latest callback.
    /// </summary>
    private SpeechRecognizer SpeechRec;
    private Intent SpeechIntent;
    private string SpeechRes;
    private Action<string, bool> SpeechOnRec;

    public void SpeachStart(Action<string, bool> OnRec) {
        Activity activity = App.AndroidMainActivity as Activity;
        SpeechOnRec = OnRec;
        if (SpeechRec == null) {
            // These requests do not wait for an answer. The recognizer is created and started
            // straight away whether or not permission has been granted yet.
            if (ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.Internet) != (int)Android.Content.PM.Permission.Granted) {
              ActivityCompat.RequestPermissions(activity, new string[]{Android.Manifest.Permission.Internet}, 99);
            }
            if (ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.RecordAudio) != (int)Android.Content.PM.Permission.Granted) {
              ActivityCompat.RequestPermissions(activity, new string[]{Android.Manifest.Permission.RecordAudio}, 99);
            }

            SpeechRec = SpeechRecognizer.CreateSpeechRecognizer(activity);
            SpeechIntent = new Intent(RecognizerIntent.ActionRecognizeSpeech);
            SpeechIntent.PutExtra(RecognizerIntent.ExtraLanguageModel, RecognizerIntent.LanguageModelFreeForm);
            SpeechIntent.PutExtra(RecognizerIntent.ExtraCallingPackage, ((MainActivity)activity).PackageName);

            // Asks for 1.5 seconds of silence before input may count as complete and at least 1.5
            // seconds of input. It requests one result and partial results.
            SpeechIntent.PutExtra(RecognizerIntent.ExtraSpeechInputPossiblyCompleteSilenceLengthMillis, 1500);
            SpeechIntent.PutExtra(RecognizerIntent.ExtraSpeechInputMinimumLengthMillis, 1500);
            SpeechIntent.PutExtra(RecognizerIntent.ExtraMaxResults, 1);
            SpeechIntent.PutExtra(RecognizerIntent.ExtraPartialResults, true);

            SpeechRec.BeginningOfSpeech += (sender, e) => OutputDebugString("***EVENT:BeginningOfSpeech");

            // Takes the first recognised phrase, or an empty string, trims it, stores it in
            // SpeechRes and passes it with false. It then sends the same fixed literal that the
            // EndOfSpeech handler sends.
            SpeechRec.Results += (sender, e) => {
            var str = "";
            var res = e.Results.GetStringArrayList(Android.Speech.SpeechRecognizer.ResultsRecognition);
            if (res != null && res.Count > 0)
                str = res[0];
            OutputDebugString("***EVENT:Results " + str);
            SpeechRes = str.Trim();
            SpeechOnRec(str.Trim(), false);
            SpeechOnRec("отменить", false);
            };

            SpeechRec.EndOfSpeech +=(sender, e) => SpeechOnRec("отменить", false);
        }
        // Listening is started again on every call, reusing the recognizer and intent built on the
        // first call.
        SpeechRec.StartListening(SpeechIntent);
    }

    /// <summary>
    /// StopListening ends audio capture but still lets the recognizer deliver results.
    /// </summary>
    public void SpeechStop() {
        if (SpeechRec != null)
            SpeechRec.StopListening();
    }

    /// <summary>
    /// Cancel abandons the current session without delivering results.
    /// </summary>
    public void SpeechCancel() {
        if (SpeechRec != null)
            SpeechRec.Cancel();
    }
    #endregion
  }
}
