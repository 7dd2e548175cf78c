// Stand-in of ZXing.Net.Mobile.Forms (not served here). Scanning needs the camera, which this machine lacks: the
// scanner page shows the app's overlay and reports no result. Barcode generation uses the real ZXing.Net package.
using ZXing.Mobile;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(ZXing.Result result);

    public class ZXingScannerPage : Xamarin.Forms.ContentPage
    {
        public ZXingScannerPage(MobileBarcodeScanningOptions options = null, Xamarin.Forms.View customOverlay = null)
        {
            Content = customOverlay;
        }

        public event ScanResultDelegate OnScanResult;
    }
}
