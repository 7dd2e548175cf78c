/*
 * Declares the contract that shared Xamarin.Forms code uses to reach platform-specific features on
 * Android and iOS, from files and messages to maps, camera, speech and video calls. An
 * implementation must supply every member. Several operations return nothing and deliver their
 * outcome later through an Action callback or an event instead of a return value.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Essentials;

namespace Common
{
    //---------------------------------------------> Интерфейс реализации запросов со стороны кроссплатформенного кода Android, iOS

    /// <summary>
    /// Интерфейс обращения к реализации конкретной платформы из общего кросс-платформенного кода
    /// </summary>
    public interface Platform
    {
        /// <summary>
        /// Returns nothing, so the int outcome reaches the caller only through the act callback.
        /// </summary>
        void PayServiceCheck(Action<int> act);
        /// <summary>
        /// Parameters go in as a name-to-object dictionary, and the string result comes back only
        /// through act.
        /// </summary>
        void PayServiceRequest(Dictionary<string, object> param, Action<string> act);
        void AddToDump(string fl, string cnt, bool rewrite);
        bool FileExists(string fold, string file);
        string FileLoad(string fold, string file);
        void FileRemove(string fold, string file);
        void FileRename(string fold, string file, string tofile);
        byte[] FileLoadByte(string fold, string file);
        string SystemFolder(string fold);
        string GetMem();
        string DecodeMessage(string key, string msg);
        string EncodeMessage(string key, string msg);
        void PlayAudioFile(string fileName);
        void Speak(string text);
        Size StringSize(string text, string fontname, double fontsize, double maxwidth);
        double StringWidth(string text, string fontname, double fontsize, double maxwidth);
        int EntryHeight();
        string PushReady();
        /// <summary>
        /// Returns void, so any location must be read from the locationObtained event below;
        /// subscribing before calling keeps a quickly raised event from being missed.
        /// </summary>
        void locationObtain();
        event EventHandler<ILocationEventArgs> locationObtained;
        void MailSend(List<string> to, List<string> cc, string subject, string body, object controlToPresent);
        /// <summary>
        /// Takes the AbsoluteLayout that hosts the map and a callback ac that receives dictionaries
        /// from the implementation.
        /// </summary>
        void MapAdd(int flag, AbsoluteLayout al, Action<Dictionary<string, object>> ac, Dictionary<string, object> dic);
        void MapSetCenter(double lat, double lon, int mash);
        void MapAddPoint(int type, double lat, double lon, string label, Dictionary<string, object> dic);
        void MapClearPoints();
        void MapMoveCursor(double lat, double lon);
        void MapPoligonAdd(List<Dictionary<string, object>> points, System.Drawing.Color stroke, System.Drawing.Color fill);
        /// <summary>
        /// Permission results arrive through a bool callback rather than a return value, so code
        /// that depends on the answer must continue inside that callback.
        /// </summary>
        void MapPermission(Action<bool> result);
        void CamPermission(Action<bool> result);
        void SavePermission(Action<bool> result);
        HttpClientHandler GetInsecureHandler();
        bool IsDarkMode();
        int ScreenStatusHeight();
        byte[] ScreenShot();
        int BiometryType();
        bool InternetCheck();
        void InternetClearCookies();
        string GetVersion();
        void DrawIcon(int flag, Dictionary<string, object> dic, AbsoluteLayout par);
        void OutputDebugString(string st);
        void QuitApp();
        /// <summary>
        /// Three callbacks are handed over: ready reports a bool, av turns a list of strings into
        /// one string, and tp receives a string together with bytes.
        /// </summary>
        void VINInit(AbsoluteLayout al, Action<bool> ready, Func<List<string>, string> av, Action<string, byte[]> tp);
        void VINTakePic(Rectangle rc, Size sz);
        void StatusBarStyle(bool lite);
        byte[] IconToByte(int flag, Dictionary<string, object> dic);
        void ClipboardSet(string st);
        string ClipboardGet();
        bool Print(WebView ww);
        Xamarin.Forms.Size ImageSizeFromData(byte[] dat);
        bool CheckSystemSettings(string flag);
        void OpenUrl(string url);
        void ReviewController();
        void ActivityController(string type, string url);
        void TrueConfLogin();
        bool TrueConfUserStatus(string user);
        void TrueConfCall(string user);
        /// <summary>
        /// The connection outcome arrives in OnFinish as an int and a bool, not as a return value.
        /// </summary>
        void TrueConfConnect(string ip, string login, string pass, Action<int, bool> OnFinish);
        void TrueConfBecomeActive();
        void TrueConfClose();
        void HideKeyboard();
        void ShowKeyboard(Keyboard tp);
        void SetBadge(int b);
        void SpeechTry(Action<bool> oncheck);
        void SpeachStart(Action<string, bool> OnRec);
        void SpeechStop();
        void SpeechCancel();
        byte[] GenerateBarcode(string st, ZXing.BarcodeFormat type, Xamarin.Forms.Size size);
        byte[] GetFramePart(int flag, string scheme);
    }
}
