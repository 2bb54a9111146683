/*
 * Converts between longitude/latitude in degrees and pixel positions on a square spherical
 * Mercator map that is 256 pixels wide at zoom 0 and doubles at each zoom level. The two
 * conversions use the same scale and offset, so they invert each other up to rounding.
 */
using System;

namespace lorledex.inout.NewtonsoftJson
{
    public class GeomUtils
    {
        public static void GeoToPixelAtZoom(double xIn, double yIn, out long xOut, out long yOut, int zoomLevel)
        {
            int TileSize = 256;
            double sinLatitude = Math.Sin(DegreesToRadians(yIn));
            double mercatorX = 6378137 * DegreesToRadians(xIn);
            double mercatorY = 3189068.5 * Math.Log((1.0 + sinLatitude) / (1.0 - sinLatitude));

            double earthWidth = 2 * 20037508.342789244;
            // At zoom 0 the scale is about 156543 map units per pixel, so longitude 0, latitude 0
            // gives mercator (0, 0) and pixel (128, 128), the middle of the 256 by 256 map.
            double scale = earthWidth / ((1L << zoomLevel) * TileSize);

            xOut = Convert.ToInt64((20037508.342789244 + mercatorX) / scale);
            yOut = Convert.ToInt64((20037508.342789244 - mercatorY) / scale);
        }

        public static double DegreesToRadians(double d)
        {
            return 0.01745329251994329576923690768489 * d;
        }

        public static double RadiansToDegrees(double r)
        {
            return 57.2957795130823208767981548141 * r;
        }

        // Converts pixel XY coordinates into geographic coordintes (WGS-84 datum)
        public static void PixelToGeoAtZoom(long xIn, long yIn, out double xOut, out double yOut, int zoomLevel)
        {
            int TileSize = 256;
            double scale = 40075016.685578488 / ((1L << zoomLevel) * TileSize);
            double mercatorX = xIn * scale - 20037508.342789244;
            double mercatorY = 20037508.342789244 - yIn * scale;

            double latitude = RadiansToDegrees(Math.PI / 2 - 2 * Math.Atan(Math.Exp(-mercatorY / 6378137)));
            double longitude = RadiansToDegrees(mercatorX / 6378137);

            // Results are clamped, so a pixel outside the map still gives a longitude within ±180
            // and a latitude within ±85.05112878.
            xOut = Math.Min(Math.Max(longitude, -180), 180);
            yOut = Math.Min(Math.Max(latitude, -85.05112878), 85.05112878);
        }
    }
}
