// Stand-in of the device's hardware services in Mono.Android and Google Play services (Android.Speech,
// Android.Speech.Tts, Android.Telephony, Android.Locations, Android.Media, Android.Gms.Common, Android.Gms.Maps):
// the members the Android head calls. There is no microphone, speaker, radio, GPS or Play services here: they do
// nothing and never throw (the position is a setting). A Google map keeps its markers and camera, and nothing touches it.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.Speech
{
    public enum SpeechRecognizerError
    {
    }

    public interface IRecognitionListener
    {
        void OnBeginningOfSpeech();
        void OnBufferReceived(byte[] buffer);
        void OnEndOfSpeech();
        void OnError([Android.Runtime.GeneratedEnum] SpeechRecognizerError error);
        void OnEvent(int eventType, Android.OS.Bundle @params);
        void OnPartialResults(Android.OS.Bundle partialResults);
        void OnReadyForSpeech(Android.OS.Bundle @params);
        void OnResults(Android.OS.Bundle results);
        void OnRmsChanged(float rmsdB);
    }

    public static class RecognizerIntent
    {
        public const string ActionRecognizeSpeech = "android.speech.action.RECOGNIZE_SPEECH";
        public const string ExtraLanguageModel = "android.speech.extra.LANGUAGE_MODEL";
        public const string ExtraCallingPackage = "calling_package";
        public const string ExtraMaxResults = "android.speech.extra.MAX_RESULTS";
        public const string ExtraPartialResults = "android.speech.extra.PARTIAL_RESULTS";
        public const string LanguageModelFreeForm = "free_form";
    }

    public class ResultsEventArgs : EventArgs
    {
        public Android.OS.Bundle Results { get; set; }
    }

    // No recognition service on this device.
    public class SpeechRecognizer : Java.Lang.Object
    {
        public const string ResultsRecognition = "results_recognition";

        public static bool IsRecognitionAvailable(Context context)
        {
            return false;
        }

        public static SpeechRecognizer CreateSpeechRecognizer(Context context)
        {
            return new SpeechRecognizer();
        }

        public event EventHandler BeginningOfSpeech;
        public event EventHandler<ResultsEventArgs> Results;
        public event EventHandler EndOfSpeech;

        /// <summary>
        /// Nothing is heard, so none of the events above is ever raised; on Android results come
        /// through them.
        /// </summary>
        public void StartListening(Intent recognizerIntent)
        {
        }

        public void StopListening()
        {
        }

        public void Cancel()
        {
        }
    }
}

namespace Android.Speech.Tts
{
    public enum OperationResult
    {
        Success = 0
    }

    public enum QueueMode
    {
        Flush = 0
    }

    // No speaker: nothing is said.
    public class TextToSpeech : Java.Lang.Object
    {
        /// <summary>
        /// The listener is never called here, unlike Android, which calls OnInit once the engine is
        /// ready or has failed.
        /// </summary>
        public TextToSpeech(Context context, IOnInitListener listener)
        {
        }

        public OperationResult Speak(string text, QueueMode queueMode, Android.OS.Bundle parameters, string utteranceId)
        {
            return OperationResult.Success;
        }

        public interface IOnInitListener
        {
            void OnInit(OperationResult status);
        }
    }
}

namespace Android.Telephony
{
    public enum PhoneType
    {
        None = 0
    }

    public class TelephonyManager : Java.Lang.Object
    {
        public static TelephonyManager FromContext(Context context)
        {
            return new TelephonyManager();
        }

        public PhoneType PhoneType => PhoneType.None;
    }
}

namespace Android.Locations
{
    public enum Availability
    {
    }

    public class Location : Java.Lang.Object
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Android.OS.Bundle extras);
    }

    // No positioning here: a listener gets a fix only where the setting BRINOVO_LOCATION ("latitude,longitude") tells
    // where the phone is.
    public class LocationManager : Java.Lang.Object
    {
        public const string NetworkProvider = "network";

        /// <summary>
        /// The listener is called once and at once, on the caller's thread, whatever the provider,
        /// minTime or minDistance; Android calls it later and repeatedly. A value without exactly
        /// one comma gives no fix. A value that is not a number throws FormatException from
        /// double.Parse.
        /// </summary>
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            string[] at = (Environment.GetEnvironmentVariable("BRINOVO_LOCATION") ?? "").Split(',');
            if (at.Length == 2)
                listener.OnLocationChanged(new Location { Latitude = double.Parse(at[0], System.Globalization.CultureInfo.InvariantCulture), Longitude = double.Parse(at[1], System.Globalization.CultureInfo.InvariantCulture) });
        }
    }
}

namespace Android.Media
{
    public class MediaPlayer : Java.Lang.Object
    {
        public event EventHandler Prepared;

        public void SetDataSource(object fd, long offset, long length)
        {
        }

        public void Prepare()
        {
            Prepared?.Invoke(this, EventArgs.Empty);
        }

        public void Start()
        {
        }
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
    }

    // Google Play services are not installed on this device.
    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public int IsGooglePlayServicesAvailable(Context context)
        {
            return ConnectionResult.ServiceMissing;
        }

        public bool IsUserResolvableError(int errorCode)
        {
            return false;
        }

        public string GetErrorString(int errorCode)
        {
            return "SERVICE_MISSING";
        }
    }
}

namespace Android.Gms.Maps
{
    using Android.Gms.Maps.Model;

    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public class GoogleMapOptions : Java.Lang.Object
    {
        public GoogleMapOptions InvokeMapType(int mapType) { return this; }
        public GoogleMapOptions InvokeZoomControlsEnabled(bool enabled) { return this; }
        public GoogleMapOptions InvokeCompassEnabled(bool enabled) { return this; }
    }

    // The map is ready at once; the same map is handed to every caller of the fragment.
    public class MapFragment : Android.App.Fragment
    {
        readonly GoogleMap map = new GoogleMap();

        /// <summary>
        /// The options are dropped here: the map starts with MapType 0 and its zoom controls and
        /// compass off. A Google map takes them from the options.
        /// </summary>
        public static MapFragment NewInstance(GoogleMapOptions options)
        {
            return new MapFragment();
        }

        public void GetMapAsync(IOnMapReadyCallback callback)
        {
            callback.OnMapReady(map);
        }
    }

    public class UiSettings : Java.Lang.Object
    {
        public bool ZoomControlsEnabled { get; set; }
        public bool CompassEnabled { get; set; }
    }

    public class CameraUpdate : Java.Lang.Object
    {
        internal LatLng Target;
        internal float? Zoom;
    }

    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewLatLng(LatLng latLng) { return new CameraUpdate { Target = latLng }; }
        public static CameraUpdate NewLatLngZoom(LatLng latLng, float zoom) { return new CameraUpdate { Target = latLng, Zoom = zoom }; }
        public static CameraUpdate ZoomTo(float zoom) { return new CameraUpdate { Zoom = zoom }; }
    }

    public class GoogleMap : Java.Lang.Object
    {
        public const int MapTypeSatellite = 2;
        public const int MapTypeHybrid = 4;

        internal List<Marker> Markers { get; } = new List<Marker>();
        internal List<Polygon> Polygons { get; } = new List<Polygon>();
        internal LatLng CameraTarget { get; private set; }
        internal float CameraZoom { get; private set; }
        public UiSettings UiSettings { get; } = new UiSettings();
        public bool MyLocationEnabled { get; set; }
        public int MapType { get; set; }

        public event EventHandler<MyLocationChangeEventArgs> MyLocationChange;
        public event EventHandler<MapClickEventArgs> MapClick;
        public event EventHandler<MarkerClickEventArgs> MarkerClick;

        public void MoveCamera(CameraUpdate update)
        {
            CameraTarget = update.Target ?? CameraTarget;
            CameraZoom = update.Zoom ?? CameraZoom;
        }

        /// <summary>
        /// There is no animation: the camera jumps at once, as MoveCamera does, where Google Maps
        /// moves it gradually.
        /// </summary>
        public void AnimateCamera(CameraUpdate update)
        {
            MoveCamera(update);
        }

        public Marker AddMarker(MarkerOptions options)
        {
            Marker m = new Marker(this) { Position = options.Position, Title = options.Title };
            Markers.Add(m);
            return m;
        }

        public Polygon AddPolygon(PolygonOptions options)
        {
            Polygon p = new Polygon(options);
            Polygons.Add(p);
            return p;
        }

        public void Clear()
        {
            Markers.Clear();
            Polygons.Clear();
        }

        public class MyLocationChangeEventArgs : EventArgs
        {
            public Android.Locations.Location Location { get; set; }
        }

        public class MapClickEventArgs : EventArgs
        {
            public LatLng Point { get; set; }
        }

        public class MarkerClickEventArgs : EventArgs
        {
            public Marker Marker { get; set; }
        }
    }
}

namespace Android.Gms.Maps.Model
{
    using System.Linq;

    public class LatLng : Java.Lang.Object
    {
        public LatLng(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class BitmapDescriptor : Java.Lang.Object
    {
    }

    public static class BitmapDescriptorFactory
    {
        public const float HueRed = 0;
        public const float HueGreen = 120;
        public const float HueBlue = 240;
        public const float HueMagenta = 300;

        /// <summary>
        /// The hue is ignored, and SetIcon drops the descriptor, so markers here keep no colour.
        /// </summary>
        public static BitmapDescriptor DefaultMarker(float hue)
        {
            return new BitmapDescriptor();
        }
    }

    public class MarkerOptions : Java.Lang.Object
    {
        internal LatLng Position;
        internal string Title;

        public MarkerOptions SetPosition(LatLng position) { Position = position; return this; }
        public MarkerOptions SetTitle(string title) { Title = title; return this; }
        public MarkerOptions SetIcon(BitmapDescriptor icon) { return this; }
    }

    public class Marker : Java.Lang.Object
    {
        readonly Android.Gms.Maps.GoogleMap map;

        internal Marker(Android.Gms.Maps.GoogleMap map)
        {
            this.map = map;
        }

        public LatLng Position { get; set; }
        public string Title { get; set; }

        public void ShowInfoWindow()
        {
        }

        public void Remove()
        {
            map.Markers.Remove(this);
        }
    }

    public class PolygonOptions : Java.Lang.Object
    {
        internal readonly List<LatLng> Points = new List<LatLng>();
        internal int Stroke;
        internal int Fill;

        public PolygonOptions Add(LatLng point) { Points.Add(point); return this; }
        public PolygonOptions InvokeStrokeColor(int color) { Stroke = color; return this; }
        public PolygonOptions InvokeFillColor(int color) { Fill = color; return this; }
    }

    public class Polygon : Java.Lang.Object
    {
        internal Polygon(PolygonOptions options)
        {
            Points = options.Points.ToList();
        }

        internal IList<LatLng> Points { get; }
    }
}
