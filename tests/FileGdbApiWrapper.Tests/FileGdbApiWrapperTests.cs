/*
 * xUnit tests for FileGdbApiWrapper, each run against a fresh file geodatabase in the temp folder.
 * The helpers build a point table of three rows, convert WKT to map features through WKB, and
 * render shapes as vertex text so two shapes can be compared by value. The tests cover schema
 * creation and editing, feature reads and queries, SQL execution, updates and deletes,
 * shape-buffer conversion in both directions, and how cached handles are released and reopened.
 * Rows are inserted the way an outside caller would: through its own Geodatabase handle, with the
 * wrapper supplying only the shape buffer and the column values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Esri.FileGDB;
using NetTopologySuite.IO;
using ThinkGeo.MapSuite.Core;
using Xunit;

namespace FileGdbApiWrapper.Tests
{
    public class FileGdbApiWrapperTests
    {
        /// <summary>
        /// The single-column list passed as the columns to return, so every read below brings back
        /// NAME only.
        /// </summary>
        private static readonly string[] Name = { "NAME" };

        private static string NewGeodatabase()
        {
            // A new GUID in the folder name keeps each geodatabase separate, so tests never share
            // or reopen another test's data.
            var path = Path.Combine(Path.GetTempPath(), "gdbtest_" + Guid.NewGuid().ToString("N"));
            FileGdbApiWrapper.CreateFileGeoDatabase(path);
            return path;
        }

        private static Feature ToFeature(string wkt)
        {
            // NetTopologySuite parses the WKT and writes it as WKB, and Feature is built from
            // those bytes.
            return new Feature(new WKBWriter().Write(new WKTReader().Read(wkt)));
        }

        private static string Describe(BaseShape shape)
        {
            // Vertices are written as "x y" and joined by commas, so shapes compare by exact
            // coordinates and vertex order.
            Func<IEnumerable<Vertex>, string> vertices = v => string.Join(",", v.Select(p => p.X + " " + p.Y));
            if (shape is PointShape point) return point.X + " " + point.Y;
            if (shape is LineShape line) return "(" + vertices(line.Vertices) + ")";
            // Each ring goes in its own parentheses, outer ring first, so a square with one hole
            // gives "(outer vertices)(hole vertices)".
            if (shape is PolygonShape polygon) return "(" + string.Join(")(", new[] { polygon.OuterRing }.Concat(polygon.InnerRings).Select(r => vertices(r.Vertices))) + ")";
            if (shape is MultipointShape multipoint) return string.Join(",", multipoint.Points.Select(Describe));
            // Any shape that is not one of the four types above is cast to MultilineShape, and
            // each line adds its own "(...)" group.
            return string.Join("", ((MultilineShape)shape).Lines.Select(Describe));
        }

        // A point table "points" with NAME and POP, holding a (1 1), b (2 2) and c (10 10) as OBJECTID 1, 2, 3.
        private static string NewPointTable()
        {
            var path = NewGeodatabase();
            FileGdbApiWrapper.CreateTable(path, "points", WellKnownType.Point, new[] { new FeatureSourceColumn("NAME", "string", 20), new FeatureSourceColumn("POP", "integer", 0) });
            Insert(path, "points", "POINT (1 1)", "a", "POINT (2 2)", "b", "POINT (10 10)", "c");
            return path;
        }

        // Inserts features as a caller does: its own Geodatabase, the wrapper's shape buffer and column values.
        private static void Insert(string path, string tableName, params string[] wktAndNames)
        {
            var geodatabase = Geodatabase.Open(path);
            var table = geodatabase.OpenTable(tableName);
            var wrapper = new FileGdbApiWrapper(path, tableName);
            // The arguments come in WKT and name pairs, so i steps by 2; POP is i * 50, which
            // gives a, b and c the values 0, 100 and 200.
            for (var i = 0; i < wktAndNames.Length; i += 2)
            {
                var feature = ToFeature(wktAndNames[i]);
                feature.ColumnValues["NAME"] = wktAndNames[i + 1];
                feature.ColumnValues["POP"] = (i * 50).ToString();
                var row = table.CreateRowObject();
                // The geometry is set first from the wrapper's shape buffer, then the wrapper
                // copies the column values into the same row before it is inserted.
                row.SetGeometry(wrapper.ConvertFeatureToShapeBuffer(feature));
                wrapper.InsertColumnValues(feature.ColumnValues, row);
                table.Insert(row);
            }

            // The table is closed before the geodatabase that opened it.
            table.Close();
            geodatabase.Close();
        }

        [Fact]
        public void CreatesTablesOfEachShapeTypeAndReadsTheirSchemaBack()
        {
            var path = NewGeodatabase();
            // One column of each type name that CreateTable accepts; only the string column is
            // given a length (30).
            var typeNames = new[] { "string", "integer", "smallinteger", "double", "single", "date", "guid", "blob", "xml" };
            var columns = typeNames.Select(t => new FeatureSourceColumn("C_" + t, t, t == "string" ? 30 : 0)).ToList();
            var shapes = new[] { WellKnownType.Point, WellKnownType.Line, WellKnownType.Polygon, WellKnownType.Multipoint };
            foreach (var shape in shapes) FileGdbApiWrapper.CreateTable(path, "t_" + shape, shape, columns);

            // GetTableNames gives the names in ordinal order: t_Line, t_Multipoint, t_Point,
            // t_Polygon.
            Assert.Equal(shapes.Select(s => "t_" + s).OrderBy(n => n, StringComparer.Ordinal), FileGdbApiWrapper.GetTableNames(path));
            // OBJECTID and SHAPE come first, then the user columns in the order they were created.
            Assert.Equal(new[] { "OBJECTID", "SHAPE" }.Concat(columns.Select(c => c.ColumnName)), FileGdbApiWrapper.GetFieldNames(path, "t_Point"));
            var read = new FileGdbApiWrapper(path, "t_Polygon").GetColumns();
            // GetColumns reports its own type names, with OID and Geometry for the two system
            // fields.
            Assert.Equal(new[] { "OID", "Geometry", "String", "Integer", "SmallInteger", "Double", "Single", "Date", "GUID", "Blob", "XML" }, read.Select(c => c.TypeName));
            Assert.Equal(30, read.Single(c => c.ColumnName == "C_string").MaxLength);
            Assert.Equal(WellKnownType.Point, new FileGdbApiWrapper(path, "t_Point").GetWellKnownType());
            Assert.Equal(WellKnownType.Polygon, new FileGdbApiWrapper(path, "t_Polygon").GetWellKnownType());
            Assert.Equal(WellKnownType.Multipoint, new FileGdbApiWrapper(path, "t_Multipoint").GetWellKnownType());
            Assert.Equal(WellKnownType.Line, new FileGdbApiWrapper(path, "t_Line").GetWellKnownType());
            // A table created without a projection reads back as WGS84 longitude and latitude.
            Assert.Equal("+proj=longlat +ellps=WGS84 +no_defs", new FileGdbApiWrapper(path, "t_Point").GetInternalProj4ProjectionParametersString());
        }

        [Fact]
        public void CreatingAndReadingSchemasFailWhereTheyShould()
        {
            var path = NewGeodatabase();
            // "decimal" is not an accepted type name, so CreateTable throws ArgumentException.
            Assert.Throws<ArgumentException>(() => FileGdbApiWrapper.CreateTable(path, "bad", WellKnownType.Point, new[] { new FeatureSourceColumn("X", "decimal", 0) }));
            // Creating a geodatabase where one already exists fails.
            Assert.ThrowsAny<Exception>(() => FileGdbApiWrapper.CreateFileGeoDatabase(path));
            // A table that does not exist gives Invalid and a null projection instead of throwing,
            // but GetFieldNames on it throws.
            Assert.Equal(WellKnownType.Invalid, new FileGdbApiWrapper(path, "missing").GetWellKnownType());
            Assert.Null(new FileGdbApiWrapper(path, "missing").GetInternalProj4ProjectionParametersString());
            Assert.ThrowsAny<Exception>(() => FileGdbApiWrapper.GetFieldNames(path, "missing"));
        }

        [Fact]
        public void AddsDeletesAndRenamesColumnsKeepingTheRows()
        {
            var path = NewPointTable();
            var wrapper = new FileGdbApiWrapper(path, "points", "OBJECTID");
            wrapper.AddColumnName(new FeatureSourceColumn("AREA", "double", 0));
            wrapper.DeleteColumnName("POP");
            // AREA is added at the end and POP is removed, and the other columns keep their order.
            Assert.Equal(new[] { "OBJECTID", "SHAPE", "NAME", "AREA" }, FileGdbApiWrapper.GetFieldNames(path, "points"));

            // A temp copy left behind makes the edit fail with an error, and is removed so that the next edit works.
            var temp = Path.Combine(Path.GetDirectoryName(path), "temp_" + Path.GetFileName(path));
            Directory.CreateDirectory(temp);
            // One of the geodatabase's files is copied in so that the temp folder is not empty.
            File.Copy(Directory.GetFiles(path)[0], Path.Combine(temp, Path.GetFileName(Directory.GetFiles(path)[0])));
            Assert.ThrowsAny<Exception>(() => wrapper.EditColumnName("NAME", new FeatureSourceColumn("LABEL", "string", 20)));
            Assert.False(Directory.Exists(temp));

            wrapper.EditColumnName("NAME", new FeatureSourceColumn("LABEL", "string", 20));
            // The renamed column ends up last, after AREA, and the rows keep their values under
            // the new name.
            Assert.Equal(new[] { "OBJECTID", "SHAPE", "AREA", "LABEL" }, FileGdbApiWrapper.GetFieldNames(path, "points"));
            var features = new FileGdbApiWrapper(path, "points", "OBJECTID").GetAllFeatures(new[] { "LABEL" });
            Assert.Equal(new[] { "a", "b", "c" }, features.Select(f => f.ColumnValues["LABEL"]));
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(path), "temp_" + Path.GetFileName(path))));
        }

        [Fact]
        public void ReadsAllFeaturesAPageTheCountAndTheExtent()
        {
            var path = NewPointTable();
            var wrapper = new FileGdbApiWrapper(path, "points", "OBJECTID");
            var all = wrapper.GetAllFeatures(Name);
            // Feature ids are the OBJECTID values as strings.
            Assert.Equal(new[] { "1", "2", "3" }, all.Select(f => f.Id));
            Assert.Equal(new[] { "a", "b", "c" }, all.Select(f => f.ColumnValues["NAME"]));
            // With 1 and 5, the first row is skipped and the page stops at the end of the table,
            // leaving b and c.
            Assert.Equal(new[] { "b", "c" }, wrapper.GetAllFeatures(Name, 1, 5).Select(f => f.ColumnValues["NAME"]));
            Assert.Equal(3, wrapper.GetCount());
            var box = wrapper.GetBoundingBox();
            // The extent spans the points from a (1 1) to c (10 10).
            Assert.Equal(new[] { 1d, 1d, 10d, 10d }, new[] { box.LowerLeftPoint.X, box.LowerLeftPoint.Y, box.UpperRightPoint.X, box.UpperRightPoint.Y });
            Assert.Equal(WellKnownType.Point, wrapper.GetFirstFeaturesWellKnownType());
        }

        [Fact]
        public void AnEmptyTableHasAZeroBoxAndNoFirstType()
        {
            var path = NewGeodatabase();
            FileGdbApiWrapper.CreateTable(path, "empty", WellKnownType.Line, new FeatureSourceColumn[0]);
            var wrapper = new FileGdbApiWrapper(path, "empty");
            // With no rows the box is all zero, and there is no first feature to take a type from.
            Assert.Equal(0, wrapper.GetBoundingBox().UpperRightPoint.X);
            Assert.Equal(WellKnownType.Invalid, wrapper.GetFirstFeaturesWellKnownType());
            Assert.Empty(wrapper.GetAllFeatures(new string[0]));
        }

        [Fact]
        public void QueriesFeaturesByBoxValueAndIds()
        {
            var path = NewPointTable();
            var wrapper = new FileGdbApiWrapper(path, "points", "OBJECTID");
            // The rectangle is given as left, top, right, bottom, so (0, 3)–(3, 0) holds a and b
            // but not c at (10 10).
            Assert.Equal(new[] { "a", "b" }, wrapper.GetFeaturesInsideBoundingBox(new RectangleShape(0, 3, 3, 0), Name).Select(f => f.ColumnValues["NAME"]));
            // The value is passed as an SQL literal, quotes included.
            Assert.Equal(new[] { "3" }, wrapper.GetFeaturesByColumnValue("NAME", "'c'", Name).Select(f => f.Id));
            Assert.Equal(new[] { "a", "c" }, wrapper.GetFeaturesByIds(new[] { "1", "3" }, Name).Select(f => f.ColumnValues["NAME"]));
            var box = wrapper.GetBoundingBoxById("2");
            // The box of a single point collapses to that point, here (2, 2).
            Assert.Equal(new[] { 2d, 2d }, new[] { box.LowerLeftPoint.X, box.UpperRightPoint.Y });
            // Asking to return a column that does not exist throws.
            Assert.ThrowsAny<Exception>(() => wrapper.GetFeaturesByColumnValue("NAME", "'c'", new[] { "MISSING" }));
        }

        [Fact]
        public void ExecutesSqlQueriesScalarsAndNonQueries()
        {
            var path = NewPointTable();
            var wrapper = new FileGdbApiWrapper(path, "points");
            var table = wrapper.ExecuteQuery("SELECT NAME, POP FROM points WHERE POP >= 100");
            // Insert gave POP values 0, 100 and 200, so POP >= 100 selects b and c.
            Assert.Equal(new[] { "b:100", "c:200" }, table.Rows.Cast<System.Data.DataRow>().Select(r => r["NAME"] + ":" + r["POP"]));
            Assert.Equal("b", ((Feature)wrapper.ExecuteScalar("SELECT NAME FROM points WHERE OBJECTID = 2")).ColumnValues["NAME"]);
            // ExecuteScalar gives a Feature for the first matching row, or null when no row
            // matches.
            Assert.Null(wrapper.ExecuteScalar("SELECT NAME FROM points WHERE OBJECTID = 9"));

            // ExecuteNonQuery returns the number of rows changed; the doubled quote is stored as
            // one apostrophe.
            Assert.Equal(2, wrapper.ExecuteNonQuery("UPDATE points SET NAME = 'it''s', POP = 7 WHERE OBJECTID > 1"));
            Assert.Equal(new[] { "a", "it's", "it's" }, wrapper.GetAllFeatures(Name).Select(f => f.ColumnValues["NAME"]));
            Assert.Equal(1, wrapper.ExecuteNonQuery("DELETE FROM points WHERE NAME = 'a'"));
            Assert.Equal(2, wrapper.GetCount());
            // Statements other than the ones shown above, such as DROP TABLE, throw.
            Assert.ThrowsAny<Exception>(() => wrapper.ExecuteNonQuery("DROP TABLE points"));
        }

        [Fact]
        public void UpdatesAndDeletesFeatures()
        {
            var path = NewPointTable();
            var wrapper = new FileGdbApiWrapper(path, "points", "OBJECTID");
            var feature = new Feature();
            feature.ColumnValues["NAME"] = "bee";
            // A feature with no shape only changes the column values and leaves the geometry where
            // it was.
            wrapper.UpdateFeature("2", feature);
            Assert.Equal(new[] { "a", "bee", "c" }, wrapper.GetAllFeatures(Name).Select(f => f.ColumnValues["NAME"]));
            var moved = ToFeature("POINT (7 8)");
            moved.ColumnValues["NAME"] = "sea";
            wrapper.UpdateFeature("3", moved);
            Assert.Equal("sea 7 8", wrapper.GetFeaturesByIds(new[] { "3" }, Name).Select(f => f.ColumnValues["NAME"] + " " + Describe(f.GetShape())).Single());

            var result = new TransactionResult();
            // "x" is not a valid id, so it fails alone while 1 and 2 are deleted; the failure
            // reason is stored under the id that failed.
            wrapper.ProcessDeleteBuffer(new Collection<string> { "1", "x", "2" }, result);
            Assert.Equal(2, result.TotalSuccessCount);
            Assert.Equal(1, result.TotalFailureCount);
            Assert.Equal(new[] { "x" }, result.FailureReasons.Keys);
            Assert.Equal(new[] { "3" }, wrapper.GetAllFeatures(Name).Select(f => f.Id));
        }

        [Theory]
        [InlineData("POINT (1 2)")]
        [InlineData("LINESTRING (0 0, 1 1, 2 0)")]
        [InlineData("POLYGON ((0 0, 10 0, 10 10, 0 10, 0 0), (2 2, 2 4, 4 4, 2 2))")]
        [InlineData("MULTIPOINT ((1 1), (3 4))")]
        [InlineData("MULTILINESTRING ((0 0, 1 1), (5 5, 6 7, 8 9), (2 2, 3 3))")]
        public void ConvertsShapesToShapeBuffersAndBack(string wkt)
        {
            // The paths are never opened: converting between features and shape buffers works
            // without a geodatabase.
            var wrapper = new FileGdbApiWrapper("unused", "unused");
            var feature = ToFeature(wkt);
            var back = wrapper.ConvertShapeBufferToFeature(wrapper.ConvertFeatureToShapeBuffer(feature));
            Assert.Equal(feature.GetWellKnownType(), back.GetWellKnownType());
            Assert.Equal(Describe(feature.GetShape()), Describe(back.GetShape()));
        }

        [Fact]
        public void ConvertsAMultipolygonToAPolygonBufferOfAllItsRings()
        {
            var feature = ToFeature("MULTIPOLYGON (((0 0, 0 4, 4 4, 0 0)), ((10 10, 10 12, 12 12, 12 10, 10 10), (11 11, 11.5 11, 11 11.5, 11 11)))");
            var buffer = (MultiPartShapeBuffer)new FileGdbApiWrapper("unused", "unused").ConvertFeatureToShapeBuffer(feature);
            Assert.Equal(Esri.FileGDB.GeometryType.Polygon, buffer.geometryType);
            // The parts hold each ring's start index: the triangle takes points 0 to 3, the
            // square's outer ring 4 to 8, and its hole starts at 9.
            Assert.Equal(new[] { 0, 4, 9 }, buffer.Parts);
            Assert.Equal(new[] { 0d, 0, 12, 12 }, new[] { buffer.Points.Min(p => p.x), buffer.Points.Min(p => p.y), buffer.Points.Max(p => p.x), buffer.Points.Max(p => p.y) });
        }

        [Fact]
        public void ClosingAndDisposingReleasesTheCachedHandles()
        {
            var path = NewPointTable();
            var wrapper = new FileGdbApiWrapper(path, "points", "OBJECTID");
            Assert.Equal(3, wrapper.GetCount());
            // Close and the two static Dispose calls release the handles, so the folder can then
            // be deleted.
            wrapper.Close();
            FileGdbApiWrapper.DisposeGeodatatable(path, "points");
            FileGdbApiWrapper.DisposeGeodatabase(path);
            Directory.Delete(path, true);
            // With the folder gone, the same wrapper can no longer count.
            Assert.ThrowsAny<Exception>(() => wrapper.GetCount());

            FileGdbApiWrapper.CreateFileGeoDatabase(path);
            FileGdbApiWrapper.CreateTable(path, "points", WellKnownType.Point, new[] { new FeatureSourceColumn("NAME", "string", 20), new FeatureSourceColumn("POP", "integer", 0) });
            Insert(path, "points", "POINT (5 5)", "e");
            // After the geodatabase is rebuilt at the same path, the old wrapper opens it again
            // and sees the one new row.
            Assert.Equal(1, wrapper.GetCount());
        }
    }
}
