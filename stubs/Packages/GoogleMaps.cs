// Stand-in of Xamarin.Forms.GoogleMaps (not served here). Google's map renderer and tiles are not on this machine:
// the Map is a plain View that holds its pins, polygons and camera region; nothing draws it. A tap on it is at its middle.
using System;
using System.Collections.Generic;

namespace Xamarin.Forms.GoogleMaps
{
    public class Map : View
    {
        public bool MyLocationEnabled { get; set; }
        public MapType MapType { get; set; }
        public UiSettings UiSettings { get; } = new UiSettings();
        public IList<Pin> Pins { get; } = new List<Pin>();
        public IList<Polygon> Polygons { get; } = new List<Polygon>();
        public MapSpan VisibleRegion { get; private set; }

        /// <summary>
        /// Nothing in this stub raises PinClicked, while the real map raises it when a pin is
        /// tapped.
        /// </summary>
        public event EventHandler<PinClickedEventArgs> PinClicked;
        public event EventHandler<MapClickedEventArgs> MapClicked;

        // The screen's tap on the map is a tap at the middle of the region it shows.
        public Map()
        {
            var tap = new TapGestureRecognizer();
            // Before any MoveToRegion the point is (0, 0); the real map reports the tapped place,
            // not the middle of the region.
            tap.Tapped += (s, e) => MapClicked?.Invoke(this, new MapClickedEventArgs(VisibleRegion?.Center ?? new Position(0, 0)));
            GestureRecognizers.Add(tap);
        }

        /// <summary>
        /// The animate flag is ignored and VisibleRegion changes at once, while the real map
        /// updates it once the camera has moved.
        /// </summary>
        public void MoveToRegion(MapSpan region, bool animate = true) => VisibleRegion = region;
    }

    public class UiSettings
    {
        public bool MyLocationButtonEnabled { get; set; }
    }

    public enum MapType
    {
        Street,
        Satellite,
        Hybrid,
        None
    }

    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public struct Distance
    {
        const double MetersPerMile = 1609.344;

        Distance(double meters) { Meters = meters; }

        public double Meters { get; }

        public static Distance FromMiles(double miles) => new Distance(miles * MetersPerMile);
    }

    public class MapSpan
    {
        const double MetersPerDegree = 111320;

        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = latitudeDegrees;
            LongitudeDegrees = longitudeDegrees;
        }

        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        public static MapSpan FromCenterAndRadius(Position center, Distance radius)
        {
            double lat = 2 * radius.Meters / MetersPerDegree;
            double lon = lat / Math.Max(Math.Cos(center.Latitude * Math.PI / 180), 0.01);
            return new MapSpan(center, lat, lon);
        }
    }

    public class Pin
    {
        public Position Position { get; set; }
        public string Label { get; set; }
        public object Tag { get; set; }
        public BitmapDescriptor Icon { get; set; }
    }

    public class BitmapDescriptor
    {
        internal BitmapDescriptor(Color color) { Color = color; }

        public Color Color { get; }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor DefaultMarker(Color color) => new BitmapDescriptor(color);
    }

    public class Polygon
    {
        public IList<Position> Positions { get; } = new List<Position>();
        public Color FillColor { get; set; }
        public Color StrokeColor { get; set; }
    }

    public class PinClickedEventArgs : EventArgs
    {
        public PinClickedEventArgs(Pin pin) { Pin = pin; }

        public Pin Pin { get; }
    }

    public class MapClickedEventArgs : EventArgs
    {
        public MapClickedEventArgs(Position point) { Point = point; }

        public Position Point { get; }
    }
}
