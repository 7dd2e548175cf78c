/*
 * Wraps a map view that either runs on Xamarin.Forms.GoogleMaps or, when Tools.isHuawei is set, is
 * handed to the platform service resolved through DependencyService. Each public method branches
 * on that flag: the Huawei path forwards the call to the platform service, and the other path
 * works on gGoogleMap, which only MapInit creates. Map events go to the gClick callback as
 * dictionaries: a MAPREADY action shortly after construction, the tag dictionary of a tapped pin,
 * or the tapped latitude and longitude as strings. PointInPolygon is a standalone even-odd test
 * over point dictionaries and does not touch the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;

namespace Common
{
    public class TornevioMap : AbsoluteLayout
    {
        private Action<Dictionary<String, Object>> gClick;
        private List<Dictionary<String, Object>> gPoly;
        /// <summary>
        /// The single movable cursor pin used by MoveCursor; Clear resets it because it removes all
        /// pins.
        /// </summary>
        private Xamarin.Forms.GoogleMaps.Pin gpin = null;
        private ContentPage gParent;
        private Xamarin.Forms.GoogleMaps.Map gGoogleMap;

        // ================
        public TornevioMap(ContentPage parent, Action<Dictionary<String, Object>> action, double lat, double lon)
        {
            gParent = parent;
            gClick = action;
            // The Huawei path passes no MAPREADY notice from here; any readiness signal must come
            // through the platform callback.
            if (Tools.isHuawei)
            {
                MapInitHuawei(lat, lon);
            }
            else
            {
                MapInit(lat, lon);
                // One-shot timer: returning false stops it, so MAPREADY is sent once, 500 ms after
                // construction.
                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                {
                    if (action != null) action(new Dictionary<String, Object>() { { "action", "MAPREADY" } });

                    return false;
                });
            }
        }

        // ======
        private void MapInitHuawei(double lat, double lon)
        {
            // The platform callback forwards gClick only at call time, so a null gClick means
            // dictionaries from the platform map are dropped.
            DependencyService.Get<Platform>().MapAdd(0, this, (dic) =>
            {
                if (gClick != null) gClick(dic);
            }, new Dictionary<string, object>
            {
                { "LatitudeOpen", lat }, { "LongitudeOpen", lon }
            });
        }

        // ======
        private void MapInit(double lat, double lon)
        {
            // Opening span of 0.1 degrees latitude and longitude around the start point.
            var mapspan = new MapSpan(new Position(lat, lon), 0.1, 0.1);

            gGoogleMap = new Map();
            gGoogleMap.MyLocationEnabled = true;
            gGoogleMap.UiSettings.MyLocationButtonEnabled = true;
            // A latitude of exactly 0 is taken as no start point, and the map keeps its default
            // region.
            if (lat != 0) gGoogleMap.MoveToRegion(mapspan, true);

            gGoogleMap.MapType = MapType.Street;

            Children.Add(gGoogleMap);

            gGoogleMap.PinClicked += (sender, e) =>
            {
                // The pin Tag is the dictionary copy PinAdd stored, so the callback receives that
                // pin's data.
                if (gClick != null) gClick((Dictionary<String, Object>)e.Pin.Tag);
            };

            gGoogleMap.MapClicked += (sender, e) =>
            {
                // Coordinates are sent as ToString output, which follows the current culture's
                // number format.
                if (gClick != null) gClick(new Dictionary<String, Object> { { "latitude", e.Point.Latitude.ToString() }, { "longitude", e.Point.Longitude.ToString() } });
            };
        }

        // ======
        public void PinAdd(int type, double lat, double lon, String label, Dictionary<String, Object> dic)
        {
            if (Tools.isHuawei)
            {
                DependencyService.Get<Platform>().MapAddPoint(type, lat, lon, label, dic);
                return;
            }

            var position = new Position(lat, lon);
            // Tag holds a copy of dic, so later changes to the caller's dictionary do not reach
            // the click callback.
            var pin = new Xamarin.Forms.GoogleMaps.Pin
            {
                Position = position,
                Label = label,
                Tag = new Dictionary<String, Object>(dic)
            };

            // Types 1, 2 and 3 get distinct default-marker colours; any other type keeps the stock
            // pin icon.
            if (type == 1)
                pin.Icon = BitmapDescriptorFactory.DefaultMarker(Color.FromHex("E74C3C"));

            if (type == 2)
                pin.Icon = BitmapDescriptorFactory.DefaultMarker(Color.FromHex("2980B9"));

            if (type == 3)
                pin.Icon = BitmapDescriptorFactory.DefaultMarker(Color.FromHex("27AE60"));

            gGoogleMap.Pins.Add(pin);
        }

        // ============
        public Boolean PointInPolygon(List<Dictionary<String, Object>> points, double lat, double lon)
        {
            // Even-odd test: for each edge (j, i) that straddles lon, the edge's latitude at lon
            // is computed, and each one below lat flips result. For the square (0,0), (0,10),
            // (10,10), (10,0) given as (lat, lon) and the point (5, 5), only edge A to B gives 0 <
            // 5 and flips, while C to D gives 10, so the result is true. An empty list never
            // enters the loop and returns false.
            bool result = false;
            // j starts at the last point so the first edge closes the polygon from the last vertex
            // back to the first.
            int j = points.Count() - 1;
            for (int i = 0; i < points.Count(); i++)
            {
                if (Tools.DicValueDouble(points[i], "Longitude") < lon && Tools.DicValueDouble(points[j], "Longitude") >= lon ||
                    Tools.DicValueDouble(points[j], "Longitude") < lon && Tools.DicValueDouble(points[i], "Longitude") >= lon)
                {
                    if (Tools.DicValueDouble(points[i], "Latitude") + (lon - Tools.DicValueDouble(points[i], "Longitude")) / (Tools.DicValueDouble(points[j], "Longitude") - Tools.DicValueDouble(points[i], "Longitude")) *
                        (Tools.DicValueDouble(points[j], "Latitude") - Tools.DicValueDouble(points[i], "Latitude")) < lat)
                    {
                        result = !result;
                    }
                }
                j = i;
            }
            return result;
        }

        private async void Error(String st)
        {
            Tools.Waiting(gParent, false);
            // If the authorization check returns true, no error dialog is shown; otherwise the
            // message looked up for st is shown.
            if (await Brinovo.App.CheckAuthorize((AbsoluteLayout)gParent.Content, gParent, null, false))
            {
                return;
            }
            Tools.MessageDialog(MessageDialogType.Error, "Ошибка", Brinovo.App.Message(st), "OK", "", null);
        }

        // ===================
        public void Resize()
        {
            if (Children.Count > 0)
            {
                // Only the first child is resized; on the Google path that child is the map added
                // in MapInit.
                SetLayoutBounds(Children[0], new Rectangle(0, 0, WidthRequest, HeightRequest));
            }
        }

        // ================
        public void Resize(double width, double height)
        {
            WidthRequest = width;
            HeightRequest = height;

            Resize();
        }

        // ===============
        public void Clear()
        {
            if (Tools.isHuawei)
            {
                DependencyService.Get<Platform>().MapClearPoints();
                return;
            }

            gGoogleMap.Pins.Clear();
            gpin = null;
        }

        // ==================
        public void Center(double lat, double lon, double mash)
        {
            // Delayed 500 ms and run once, because returning false stops the timer.
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                if (Tools.isHuawei)
                {
                    // For Huawei, mash is scaled by 12 and truncated to an int, for example 1.5
                    // gives 18; for Google the same value is a radius in miles.
                    DependencyService.Get<Platform>().MapSetCenter(lat, lon, (int)(12 * mash));
                }
                else
                {
                    gGoogleMap.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(lat, lon), Distance.FromMiles(mash)), false);
                }
                return false;
            });
        }

        // ================
        public void MoveCursor(double lat, double lon)
        {
            if (Tools.isHuawei)
            {
                DependencyService.Get<Platform>().MapMoveCursor(lat, lon);
                return;
            }

            // The first call creates and adds the cursor pin; later calls only move it, so there
            // is at most one cursor pin until Clear.
            if (gpin == null)
            {
                gpin = new Pin { Position = new Position(lat, lon), Label = "" };
                gGoogleMap.Pins.Add(gpin);
                return;
            }

            gpin.Position = new Position(lat, lon);
        }

        // =====================
        public void PoligonAdd(List<Dictionary<String, Object>> points, Color stroke, Color fill)
        {
            if (Tools.isHuawei)
            {
                DependencyService.Get<Platform>().MapPoligonAdd(points, stroke, fill);
                return;
            }

            var polygon = new Xamarin.Forms.GoogleMaps.Polygon();
            foreach (Dictionary<String, Object> item in points)
            {
                polygon.Positions.Add(new Position(Tools.ToDouble(Tools.DicValueString(item, "Latitude")), Tools.ToDouble(Tools.DicValueString(item, "Longitude"))));
            }
            polygon.FillColor = stroke;
            polygon.StrokeColor = fill;
            gGoogleMap.Polygons.Add(polygon);
        }
    }

}
