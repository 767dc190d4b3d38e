/*
 * Reads a shapefile through GeoFdoFeatureSource with the OSGeo.SHP provider. It prints the file's
 * schemas and feature classes, its columns, its bounding box and the WKB size of each feature,
 * then closes the source. It then opens an image through GeoFdoRasterSource with the OSGeo.Gdal
 * provider, asks for a bitmap whose arguments are derived from the image's size, and saves that
 * bitmap as a PNG at the third path.
 */
using System;
using System.Data;
using System.Drawing.Imaging;
using MapSuiteFdoExtension;

namespace FdoExample
{
    // Usage: FdoExample.exe <shapefile> <image> <output png>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly three arguments are required; any other count prints the usage line and
            // exits with code 1.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: FdoExample.exe <shapefile> <image> <output png>");
                return 1;
            }

            var features = new GeoFdoFeatureSource();
            features.Open("OSGeo.SHP.3.2", "DefaultFileLocation=" + args[0], "FeatId", null, null, null);
            foreach (var schema in features.GetFeatureSchemaNames())
            {
                Console.WriteLine("Schema {0}: classes {1}", schema, string.Join(", ", features.GetFeatureClassNamesBySchema(schema)));
            }

            foreach (DataRow column in features.GetColumns().Rows)
            {
                Console.WriteLine("Column {0} {1} {2}", column["name"], column["type"], column["maxLength"]);
            }

            var box = features.GetBoundingBox();
            Console.WriteLine("Bounding box (left, top, right, bottom): {0}, {1}, {2}, {3}", box[0], box[1], box[2], box[3]);
            foreach (DataRow feature in features.GetFeatures(null, null).Rows)
            {
                Console.WriteLine("Feature {0}: {1} bytes of WKB", feature["FeatureIdAsProperty"], ((byte[])feature["wkb"]).Length);
            }

            features.Close();

            var raster = new GeoFdoRasterSource();
            raster.Open("OSGeo.Gdal.3.2", "DefaultRasterFileLocation=" + args[1], null, null, null);
            int width = raster.GetImageWidth(), height = raster.GetImageHeight();
            // For a 1000 x 800 image the call gets 500.0, 400.0, 1000, 800, 500 and 400; the
            // bitmap is disposed right after it is saved.
            using (var bitmap = raster.GetScaledBitmap(width / 2.0, height / 2.0, width, height, width / 2, height / 2))
            {
                bitmap.Save(args[2], ImageFormat.Png);
                Console.WriteLine("Saved {0}: {1} x {2} from a {3} x {4} image", args[2], bitmap.Width, bitmap.Height, width, height);
            }

            return 0;
        }
    }
}
