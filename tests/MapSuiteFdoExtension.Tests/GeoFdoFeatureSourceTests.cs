/*
 * xUnit tests for GeoFdoFeatureSource, run through the OSGeo.SHP provider against shapefiles that
 * NetTopologySuite writes to a temp folder. Open resolves the schema, class and geometry column
 * when they are null and reports them in a parameter dictionary. Reads then return DataTables:
 * GetColumns for the schema, and GetFeatures for WKB plus an id column and the requested
 * attributes. Each read needs Open first, and Close ends the connection.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using NetTopologySuite.Features;
using NetTopologySuite.IO;
using NetTopologySuite.IO.Esri;
using Xunit;

namespace MapSuiteFdoExtension.Tests
{
    public class GeoFdoFeatureSourceTests
    {
        // A folder with points.shp, lines.shp and polygons.shp, three features each, with NAME, POP and AREA.
        private static string WriteShapefiles()
        {
            var folder = Path.Combine(Path.GetTempPath(), "fdotest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Write(folder, "points", "POINT (1 2)", "POINT (3 -4)", "POINT (5 6)");
            Write(folder, "lines", "LINESTRING (0 0, 1 1)", "LINESTRING (2 2, 9 3)", "LINESTRING (-1 0, 0 5)");
            Write(folder, "polygons", "POLYGON ((0 0, 0 4, 4 4, 4 0, 0 0), (1 1, 2 1, 2 2, 1 1))", "POLYGON ((10 10, 10 11, 11 11, 10 10))", "POLYGON ((-2 -2, -2 0, 0 0, -2 -2))");
            return folder;
        }

        private static void Write(string folder, string name, params string[] wkts)
        {
            // Feature i gets NAME "f" + i, POP i * 10 and AREA i * 1.5, so the three features hold
            // POP values 0, 10 and 20.
            var features = wkts.Select((wkt, i) => (IFeature)new Feature(new WKTReader().Read(wkt), new AttributesTable { { "NAME", "f" + i }, { "POP", i * 10 }, { "AREA", i * 1.5 } }));
            Shapefile.WriteAllFeatures(features, Path.Combine(folder, name + ".shp"));
        }

        private static GeoFdoFeatureSource Open(string location, string className)
        {
            var source = new GeoFdoFeatureSource();
            // The arguments are provider, connection string, id column, schema, class and geometry
            // column.
            source.Open("OSGeo.SHP.3.2", "DefaultFileLocation=" + location, "FeatId", "Default", className, "Geometry");
            return source;
        }

        [Fact]
        public void OpenFindsTheSchemaClassAndGeometryColumnWhereTheyAreNull()
        {
            var folder = WriteShapefiles();
            // When the connection names a single shapefile, the class is taken from the file name
            // and the schema and geometry column get the provider's names; the id column stays
            // null.
            var parameters = new GeoFdoFeatureSource().Open("OSGeo.SHP", "DefaultFileLocation=" + Path.Combine(folder, "polygons.shp"), null, null, null, null);
            Assert.Equal("Default", parameters["featureSchemaName"]);
            Assert.Equal("polygons", parameters["featureClassName"]);
            Assert.Equal("Geometry", parameters["geometryColumnName"]);
            Assert.Equal("OSGeo.SHP", parameters["providerName"]);
            Assert.Null(parameters["idColumnName"]);

            // A schema or class that the connection does not have throws ArgumentException, and an
            // unknown provider throws.
            Assert.Throws<ArgumentException>(() => new GeoFdoFeatureSource().Open("OSGeo.SHP", "DefaultFileLocation=" + folder, null, "Other", null, null));
            Assert.Throws<ArgumentException>(() => new GeoFdoFeatureSource().Open("OSGeo.SHP", "DefaultFileLocation=" + folder, null, "Default", "rivers", null));
            Assert.ThrowsAny<Exception>(() => new GeoFdoFeatureSource().Open("OSGeo.Unknown", "DefaultFileLocation=" + folder, null, null, null, null));
        }

        [Fact]
        public void ListsTheSchemasAndTheClassesOfASchema()
        {
            var source = Open(WriteShapefiles(), "points");
            Assert.Equal(new[] { "Default" }, source.GetFeatureSchemaNames());
            // The schema is matched whatever its case, so "default" finds Default; an unknown
            // schema gives an empty list.
            Assert.Equal(new[] { "lines", "points", "polygons" }, source.GetFeatureClassNamesBySchema("default"));
            Assert.Empty(source.GetFeatureClassNamesBySchema("Other"));
        }

        [Fact]
        public void GetColumnsGivesEachDataPropertyWithItsTypeAndLength()
        {
            var columns = Open(WriteShapefiles(), "points").GetColumns().Rows.Cast<DataRow>().ToDictionary(r => (string)r["name"], r => r["type"] + ":" + r["maxLength"]);
            // FeatId is the provider's id column and comes before the attribute columns.
            Assert.Equal(new[] { "FeatId", "NAME", "POP", "AREA" }, columns.Keys);
            Assert.Equal("DataType_Int32", columns["FeatId"].Split(':')[0]);
            Assert.StartsWith("DataType_String:", columns["NAME"]);
            // NAME reports a real length, not 0.
            Assert.NotEqual("DataType_String:0", columns["NAME"]);
            Assert.Equal("DataType_Int32", columns["POP"].Split(':')[0]);
            Assert.Equal("DataType_Double", columns["AREA"].Split(':')[0]);
        }

        [Fact]
        public void GetBoundingBoxGivesLeftTopRightBottom()
        {
            var folder = WriteShapefiles();
            // The order is left, top, right, bottom: points span x 1 to 5 and y -4 to 6, giving 1,
            // 6, 5, -4.
            Assert.Equal(new double[] { 1, 6, 5, -4 }, Open(folder, "points").GetBoundingBox());
            Assert.Equal(new double[] { -2, 11, 11, -2 }, Open(folder, "polygons").GetBoundingBox());
        }

        [Theory]
        [InlineData("points", "POINT (3 -4)")]
        [InlineData("lines", "LINESTRING (2 2, 9 3)")]
        [InlineData("polygons", "POLYGON ((10 10, 10 11, 11 11, 10 10))")]
        public void GetFeaturesGivesTheWkbIdAndAskedColumns(string className, string secondWkt)
        {
            var source = Open(WriteShapefiles(), className);
            var all = source.GetFeatures(null, new[] { "NAME", "POP" });
            // The table always begins with wkb and FeatureIdAsProperty, followed by the requested
            // columns in the order given.
            Assert.Equal(new[] { "wkb", "FeatureIdAsProperty", "NAME", "POP" }, all.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "1", "2", "3" }, all.Rows.Cast<DataRow>().Select(r => (string)r["FeatureIdAsProperty"]));
            Assert.Equal(new[] { "f0", "f1", "f2" }, all.Rows.Cast<DataRow>().Select(r => (string)r["NAME"]));
            Assert.Equal(new WKTReader().Read(secondWkt), new WKBReader().Read((byte[])all.Rows[1]["wkb"]));

            // The filter keeps POP 10 and 20 and then drops f2, leaving feature 2 (index 1) with
            // AREA 1.5.
            var filtered = source.GetFeatures("POP >= 10 and NAME <> 'f2'", new[] { "AREA" });
            Assert.Equal("2", filtered.Rows.Cast<DataRow>().Single()["FeatureIdAsProperty"]);
            // Values come back as strings, formatted with the current culture.
            Assert.Equal(1.5.ToString(), filtered.Rows[0]["AREA"]);
        }

        [Fact]
        public void GetFeaturesReadsMultiPartShapes()
        {
            var folder = Path.Combine(Path.GetTempPath(), "fdotest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Write(folder, "multi", "MULTILINESTRING ((0 0, 1 1), (5 5, 6 7))");
            var table = Open(folder, "multi").GetFeatures(null, null);
            Assert.Equal(new WKTReader().Read("MULTILINESTRING ((0 0, 1 1), (5 5, 6 7))"), new WKBReader().Read((byte[])table.Rows[0]["wkb"]));
        }

        [Fact]
        public void GetFeaturesGivesAnEmptyValueForANullAttributeOrId()
        {
            var folder = Path.Combine(Path.GetTempPath(), "fdotest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var features = new[] { 5, (int?)null }.Select(pop => (IFeature)new Feature(new WKTReader().Read("POINT (1 1)"), new AttributesTable { { "NAME", "n" }, { "POP", pop } }));
            Shapefile.WriteAllFeatures(features, Path.Combine(folder, "nulls.shp"));
            var source = new GeoFdoFeatureSource();
            // POP is used as the id column, so the row whose POP is null gets an empty id as well
            // as an empty POP value.
            source.Open("OSGeo.SHP", "DefaultFileLocation=" + folder, "POP", "Default", "nulls", null);
            var table = source.GetFeatures(null, new[] { "POP" });
            Assert.Equal(new[] { "5:5", ":" }, table.Rows.Cast<DataRow>().Select(r => r["FeatureIdAsProperty"] + ":" + r["POP"]));
        }

        [Fact]
        public void GetFeaturesWithoutAnIdColumnGivesNewIdsAndBeforeOpenThrows()
        {
            var source = new GeoFdoFeatureSource();
            // GetFeatures before Open throws.
            Assert.ThrowsAny<Exception>(() => source.GetFeatures(null, null));
            source.Open("OSGeo.SHP", "DefaultFileLocation=" + WriteShapefiles(), null, "Default", "lines", null);
            var ids = source.GetFeatures(null, null).Rows.Cast<DataRow>().Select(r => (string)r["FeatureIdAsProperty"]).ToList();
            Assert.Equal(3, ids.Distinct().Count());
            // With no id column, each row gets a new GUID string as its id.
            Assert.All(ids, id => Guid.Parse(id));
        }

        [Fact]
        public void CloseEndsTheConnection()
        {
            var source = Open(WriteShapefiles(), "points");
            source.Close();
            Assert.Throws<InvalidOperationException>(() => source.GetFeatures(null, null));
        }
    }
}
