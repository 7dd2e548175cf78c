/*
 * Wraps a map view that uses either a Google map or, when Common.Tools.isHuawei is set, the
 * platform map calls in Common.PlatformApp; most public methods branch the same way. Pin taps, map
 * taps and a one-off MAPREADY message all go through the single click action given to the
 * constructor. In tile mode, each time the camera stops, updateFilter works out the visible map
 * tiles, removes the previous pickup-point pins and loads new ones for those tiles from the
 * server, keeping only those that match the text filter. The class also handles resizing, centring
 * the map, a single movable cursor pin, polygons and a point-in-polygon test.
 */
using Maui.GoogleMaps;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brinovo
{
    public class TornevioMap : AbsoluteLayout
    {
        /// <summary>
        /// Receives pin Tag dictionaries, tapped coordinates and the MAPREADY message.
        /// </summary>
        private Action<Dictionary<string, object>> gClick;
        private List<Dictionary<string, object>> gPoly;
        private ContentPage gParent;
        /// <summary>
        /// When false, updateFilter does nothing, so no points are loaded from the server.
        /// </summary>
        public bool tileRegim;
        /// <summary>
        /// Case-insensitive text matched against a point's network name or address; null or empty
        /// keeps every point.
        /// </summary>
        public string filter;
        /// <summary>
        /// Only created on the Google path; Huawei maps are driven through PlatformApp instead.
        /// </summary>
        private Maui.GoogleMaps.Map gGoogleMap;

        public TornevioMap(ContentPage parent, Action<Dictionary<string, object>> action, double lat, double lon)
        {
            gParent = parent;
            gClick = action;

            if (Common.Tools.isHuawei)
            {
                MapInitHuawei(lat, lon);
            }
            else
            {
                MapInit(lat, lon);

                // On the Google path, MAPREADY is sent to the action 500 ms after construction;
                // the callback returns false so the timer does not repeat.
                Common.Tools.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                {
                    if (action != null)
                    {
                        action(new Dictionary<string, object>() { { "action", "MAPREADY" } });
                    }
                    return false;
                });
            }

            // The map is first laid out using Bounds at construction time, which may not be the
            // final size, so each size change stretches it to the full layout again.
            this.SizeChanged += (object? o, EventArgs e) =>
            {
                if (gGoogleMap != null)
                {
                    SetLayoutBounds(gGoogleMap, new Rect(0, 0, Bounds.Width, Bounds.Height));
                }
            };
        }

        (int x, int y) GetTileNumbers(Position position, int zoom)
        {
            // Web Mercator tile index at the given zoom: longitude 0 at zoom 1 gives (0 + 180) /
            // 360 * 2 = 1, and latitude 0 gives tileY 0.5 * 2 = 1, so the point lies in tile (1,
            // 1).
            var tileX = (position.Longitude + 180) / 360 * (1 << zoom);
            double temp = Math.Sin(position.Latitude * Math.PI / 180);
            var tileY = 0.5 - (Math.Log((1 + temp) / (1 - temp)) / (4 * Math.PI));
            tileY = tileY * (1 << zoom);
            return ((int)tileX, (int)tileY);
        }

        public void updateFilter()
        {
            if (!tileRegim)
            {
                return;
            }

            // FarLeft is the top-left corner and NearRight the bottom-right, and tile y grows
            // southward, so these give the minimum and maximum tile numbers.
            MapRegion viewingRegion = gGoogleMap.Region;
            int z = (int)gGoogleMap.CameraPosition.Zoom;
            var (minx, miny) = GetTileNumbers(viewingRegion.FarLeft, z);
            var (maxx, maxy) = GetTileNumbers(viewingRegion.NearRight, z);

            // Pins are removed from the end backwards so that a removal does not shift pins that
            // have not been checked yet; pins of other kinds, such as the cursor, stay.
            for (int n = gGoogleMap.Pins.Count; n >= 1; n--)
            {
                if (Common.Utils.DicValueString((Dictionary<string, object>)gGoogleMap.Pins[n - 1].Tag, "TYPE", "") == "POINT")
                {
                    gGoogleMap.Pins.Remove(gGoogleMap.Pins[n - 1]);
                }
            }

            // Below zoom 9 the old points are cleared but nothing new is requested.
            if (z >= 9)
            {
                // The upper tile bounds are sent as max + 1, one past the last visible tile.
                Common.Utils.GetUrlContent(App.urlroot2 + "map.axd/PVZ?tileBounds=" + minx.ToString() + "," + miny.ToString() + "," + (maxx + 1).ToString() + "," + (maxy + 1).ToString() + "&z=" + z.ToString(), s =>
                {
                    foreach (Dictionary<string, object> item in Common.Utils.DatasetFromString(Common.Utils.DicValueString(Common.Utils.DictFromString(s), "features", ""), ""))
                    {
                        List<string> coordinates = Common.Utils.ListFromString(Common.Utils.DicValueString(Common.Utils.DictFromString(Common.Utils.DicValueString(item, "geometry", "")), "coordinates", ""));

                        Dictionary<string, object> dic = Common.Utils.DictFromString(Common.Utils.DicValueString(Common.Utils.DictFromString(Common.Utils.DicValueString(item, "properties", "")), "dataItem", ""));
                        // The TYPE marker is what the removal loop above uses to find these pins
                        // again.
                        dic["TYPE"] = "POINT";
                        dic["Id"] = Common.Utils.DicValueString(dic, "PointId");

                        string networkName = Common.Utils.DicValueString(dic, "NetworkName", "");
                        string address = Common.Utils.DicValueString(dic, "Address", "");
                        dic["PointName"] = networkName;

                        if (filter == "" || filter == null || networkName.ToLower().Contains(filter.ToLower()) || address.ToLower().Contains(filter.ToLower()))
                        {
                            // Matching points become type 3 (green) pins, with the first
                            // coordinate passed as latitude and the second as longitude.
                            PinAdd(3, Common.Utils.ToDouble(coordinates[0]), Common.Utils.ToDouble(coordinates[1]), Common.Utils.DicValueString(dic, "NetworkName"), dic);
                        }
                    }
                },
                Error
                );
            }
        }

        private void MapInitHuawei(double lat, double lon)
        {
            Common.PlatformApp.MapAdd(0, this, dic =>
            {
                if (gClick != null)
                {
                    gClick(dic);
                }
            }, new Dictionary<string, object>() { { "LatitudeOpen", lat }, { "LongitudeOpen", lon } }
            );
        }

        private void MapInit(double lat, double lon)
        {
            Maui.GoogleMaps.MapSpan mapSpan = new Maui.GoogleMaps.MapSpan(new Position(lat, lon), 0.1, 0.1);
            gGoogleMap = new Maui.GoogleMaps.Map();

            gGoogleMap.MyLocationEnabled = true;

            // A latitude of exactly 0 is taken to mean no start position, so the camera is not
            // moved.
            if (lat != 0)
            {
                gGoogleMap.MoveToRegion(mapSpan, true);
            }

            SetLayoutBounds(gGoogleMap, new Rect(0, 0, Bounds.Width, Bounds.Height));

            Children.Add(gGoogleMap);

            gGoogleMap.PinClicked += (sender, e) =>
            {
                if (gClick != null)
                {
                    gClick((Dictionary<string, object>)e.Pin.Tag);
                }
            };

            gGoogleMap.MapClicked += (sender, e) =>
            {
                if (gClick != null)
                {
                    // Tapped coordinates are sent as strings under lowercase keys, unlike the
                    // capitalised keys of point data.
                    gClick( new Dictionary<string, object>() { { "latitude", e.Point.Latitude.ToString() }, { "longitude", e.Point.Longitude.ToString() } });
                }
            };

            gGoogleMap.CameraIdled += (o, e) =>
            {
                // Each time the camera stops, the points for the new view are reloaded.
                updateFilter();
            };
        }

        public void PinAdd(int type, double lat, double lon, string label, Dictionary<string, object> dic)
        {
            if (Common.Tools.isHuawei)
            {
                Common.PlatformApp.MapAddPoint(type, lat, lon, label, dic);
            }
            else
            {
                Pin pin = new Pin();
                pin.Position = new Position(lat, lon);
                pin.Label = label;
                pin.Tag = dic;

                // Types 1, 2 and 3 give red, blue and green markers; any other type keeps the
                // default icon.
                if (type == 1)
                {
                    pin.Icon = BitmapDescriptorFactory.DefaultMarker(Microsoft.Maui.Graphics.Color.FromArgb("FF0000"));
                }
                if (type == 2)
                {
                    pin.Icon = BitmapDescriptorFactory.DefaultMarker(Microsoft.Maui.Graphics.Color.FromArgb("0000FF"));
                }
                if (type == 3)
                {
                    pin.Icon = BitmapDescriptorFactory.DefaultMarker(Microsoft.Maui.Graphics.Color.FromArgb("00FF00"));
                }
                gGoogleMap.Pins.Add(pin);
            }
        }

        /// <summary>
        /// Even-odd ray test over the polygon edges (i, j), with j the previous vertex: each edge
        /// spanning lon whose latitude at lon lies below lat flips the result, so an odd number of
        /// crossings means inside. An empty list returns false.
        /// </summary>
        public bool PointInPolygon(List<Dictionary<string, object>> points, double lat, double lon)
        {
            bool result = false;

            int j = points.Count - 1;
            for (int i = 0; i < points.Count(); i++)
            {
                // One side is strict and the other is not, so a vertex exactly at lon is counted
                // for only one of its two edges. This also means the two longitudes always differ,
                // so the division below never divides by zero.
                if (Common.Utils.DicValueDouble(points[i], "Longitude") < lon && Common.Utils.DicValueDouble(points[j], "Longitude") >= lon || Common.Utils.DicValueDouble(points[j], "Longitude") < lon && Common.Utils.DicValueDouble(points[i], "Longitude") >= lon)
                {
                    if (Common.Utils.DicValueDouble(points[i], "Latitude") + (lon - Common.Utils.DicValueDouble(points[i], "Longitude")) / (Common.Utils.DicValueDouble(points[j], "Longitude") - Common.Utils.DicValueDouble(points[i], "Longitude")) * (Common.Utils.DicValueDouble(points[j], "Latitude") - Common.Utils.DicValueDouble(points[i], "Latitude")) < lat)
                    {
                        result = !result;
                    }
                }
                // The current vertex becomes the start of the next edge.
                j = i;
            }

            return result;
        }

        /// <summary>
        /// Used as the failure callback of the points request: it hides the waiting indicator and
        /// shows the message only when CheckAuthorize returns false.
        /// </summary>
        private async void Error(string st)
        {
            Common.Tools.Waiting(gParent, false);
            if (!await App.CheckAuthorize((AbsoluteLayout)gParent.Content, gParent, null, false))
            {
                Common.Tools.MessageDialog(Common.MessageDialogType.Error, "Ошибка", App.Message(st), "OK", "");
            }
        }

        public void Resize()
        {
            if (Children.Count > 0)
            {
                // The first child is taken to be the map; both its layout bounds and its Frame are
                // set so the new size applies at once.
                SetLayoutBounds((VisualElement)Children[0], new Rect(0, 0, this.WidthRequest, this.HeightRequest));
                ((VisualElement)Children[0]).Frame = new Rect(0, 0, this.WidthRequest, this.HeightRequest);
            }
        }

        public void Resize(double width, double height)
        {
            this.WidthRequest = width;
            this.HeightRequest = height;

            Resize();
        }

        public void Clear()
        {
            if (Common.Tools.isHuawei)
            {
                Common.PlatformApp.MapClearPoints();
            }
            else
            {
                gGoogleMap.Pins.Clear();
                // The cursor pin was removed with the rest, so MoveCursor must create a new one.
                gpin = null;
            }
        }

        public void Center(double lat, double lon, double mash)
        {
            // Centring waits 500 ms, giving a newly created map time to start up before it is
            // moved.
            Common.Tools.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                if (Common.Tools.isHuawei)
                {
                    // Huawei takes a zoom level: mash 1 gives zoom 12 and mash 0.5 gives 6. Google
                    // treats mash as a radius in miles.
                    Common.PlatformApp.MapSetCenter(lat, lon, (int)(12.0 * mash));
                }
                else
                {
                    gGoogleMap.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(lat, lon), Maui.GoogleMaps.Distance.FromMiles(mash)), true);
                }
                return false;
            });
        }

        /// <summary>
        /// The single cursor pin, created on the first MoveCursor call and moved by later calls.
        /// </summary>
        private Pin gpin;
        public void MoveCursor(double lat, double lon)
        {
            if (Common.Tools.isHuawei)
            {
                Common.PlatformApp.MapMoveCursor(lat, lon);
            }
            else
            {
                if (gpin == null)
                {
                    gpin = new Pin();

                    gpin.Position = new Position(lat, lon);
                    gpin.Label = "";
                    gGoogleMap.Pins.Add(gpin);
                }
                else
                {
                    gpin.Position = new Position(lat, lon);
                }
            }
        }

        public void PoligonAdd(List<Dictionary<string, object>> points, Color stroke, Color fill)
        {
            if (Common.Tools.isHuawei)
            {
                Common.PlatformApp.MapPoligonAdd(points, stroke, fill);
            }
            else
            {
                Polygon poligon = new Polygon();
                foreach (Dictionary<string, object> p in points)
                {
                    // Each point supplies Latitude and Longitude keys, the same keys that
                    // PointInPolygon reads.
                    poligon.Positions.Add(new Position(Common.Utils.DicValueDouble(p, "Latitude"), Common.Utils.DicValueDouble(p, "Longitude")));
                }

                poligon.FillColor = stroke;
                poligon.StrokeColor = fill;
                gGoogleMap.Polygons.Add(poligon);
            }
        }
    }
}
