/*
 * Creates a new file geodatabase with a point table named places and inserts one point for each
 * NAME=x,y argument. Each point is written as WKB, turned into a shape buffer by FileGdbApiWrapper
 * and inserted through the Esri table API. After the table and geodatabase are closed, the wrapper
 * reads back the count and bounding box. It then lists the features inside the box spanned by the
 * first two points.
 */
using System;
using System.Globalization;
using System.Linq;
using Esri.FileGDB;
using ThinkGeo.MapSuite.Core;

namespace FileGdbExample
{
    // Usage: FileGdbExample.exe <new geodatabase folder> NAME=x,y [NAME=x,y ...]
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The folder plus at least two points are required, since the search box below is
            // built from the first two points.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: FileGdbExample.exe <new geodatabase folder> NAME=x,y NAME=x,y [...]");
                return 1;
            }

            var path = args[0];
            FileGdbApiWrapper.FileGdbApiWrapper.CreateFileGeoDatabase(path);
            FileGdbApiWrapper.FileGdbApiWrapper.CreateTable(path, "places", WellKnownType.Point, new[] { new FeatureSourceColumn("NAME", "string", 50) });
            var wrapper = new FileGdbApiWrapper.FileGdbApiWrapper(path, "places", "OBJECTID");

            var geodatabase = Geodatabase.Open(path);
            var table = geodatabase.OpenTable("places");
            // Splitting on both '=' and ',' gives name, x and y, so "A=1.5,2" becomes ["A", "1.5",
            // "2"].
            var points = args.Skip(1).Select(a => a.Split('=', ',')).ToList();
            foreach (var point in points)
            {
                var x = double.Parse(point[1], CultureInfo.InvariantCulture);
                var y = double.Parse(point[2], CultureInfo.InvariantCulture);
                // This builds a 21-byte WKB point. Byte 0 set to 1 marks little-endian order, and
                // bytes 1 to 4 hold geometry type 1 (Point). x fills bytes 5 to 12 and y fills
                // bytes 13 to 20, and BitConverter writes them in the machine's byte order.
                var wkb = new byte[21];
                wkb[0] = 1;
                wkb[1] = 1;
                Array.Copy(BitConverter.GetBytes(x), 0, wkb, 5, 8);
                Array.Copy(BitConverter.GetBytes(y), 0, wkb, 13, 8);
                var feature = new Feature(wkb);
                feature.ColumnValues["NAME"] = point[0];
                var row = table.CreateRowObject();
                row.SetGeometry(wrapper.ConvertFeatureToShapeBuffer(feature));
                wrapper.InsertColumnValues(feature.ColumnValues, row);
                table.Insert(row);
            }

            table.Close();
            geodatabase.Close();

            var box = wrapper.GetBoundingBox();
            Console.WriteLine("Count: {0}", wrapper.GetCount());
            Console.WriteLine("Bounding box: {0},{1} {2},{3}", box.LowerLeftPoint.X, box.LowerLeftPoint.Y, box.UpperRightPoint.X, box.UpperRightPoint.Y);

            var first = points.Take(2).Select(p => new[] { double.Parse(p[1], CultureInfo.InvariantCulture), double.Parse(p[2], CultureInfo.InvariantCulture) }).ToList();
            // The arguments are min x, max y, max x and min y of the first two points; for A=1,5
            // and B=3,2 that is 1, 5, 3, 2.
            var searchBox = new RectangleShape(first.Min(p => p[0]), first.Max(p => p[1]), first.Max(p => p[0]), first.Min(p => p[1]));
            Console.WriteLine("Inside the box of the first two points:");
            foreach (var feature in wrapper.GetFeaturesInsideBoundingBox(searchBox, new[] { "NAME" }))
            {
                var shape = (PointShape)feature.GetShape();
                Console.WriteLine("  {0} {1} ({2}, {3})", feature.Id, feature.ColumnValues["NAME"], shape.X, shape.Y);
            }

            wrapper.Close();
            return 0;
        }
    }
}
