// Plain stand-in for ThinkGeo's Map Suite engine (namespace ThinkGeo.MapSuite.Core), written from the
// members that FileGdbApiWrapper calls. It is not Map Suite: features keep OGC WKB, which
// NetTopologySuite parses into the few shape classes below.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace ThinkGeo.MapSuite.Core
{
    /// <summary>
    /// Features hold OGC WKB and parse it again with NetTopologySuite on every call to GetShape,
    /// GetWellKnownType or GetBoundingBox. GetShape turns points, lines, rings, polygons and their
    /// multi forms into shapes and throws for any other geometry. A feature without WKB gives a
    /// null shape and the Invalid type. A bounding box takes its lower-left and upper-right points
    /// from the envelope's minimum and maximum. LoadDataTable makes string columns from the given
    /// names, with DBNull wherever a feature has no value. ConvertPrjToProj4 builds a proj4 string
    /// by matching the WKT's spheroid, projection and parameters with regular expressions.
    /// </summary>
    public enum WellKnownType
    {
        Invalid,
        Point,
        Line,
        Polygon,
        Multipoint,
        Multiline,
        Multipolygon
    }

    public class Feature
    {
        private readonly byte[] wellKnownBinary;

        public Feature()
        {
            Id = Guid.NewGuid().ToString();
            ColumnValues = new Dictionary<string, string>();
        }

        public Feature(byte[] wellKnownBinary)
            : this()
        {
            this.wellKnownBinary = wellKnownBinary;
        }

        public string Id { get; set; }

        public Dictionary<string, string> ColumnValues { get; private set; }

        public BaseShape GetShape()
        {
            return wellKnownBinary == null ? null : BaseShape.FromGeometry(new WKBReader().Read(wellKnownBinary));
        }

        public WellKnownType GetWellKnownType()
        {
            if (wellKnownBinary == null) return WellKnownType.Invalid;
            switch (new WKBReader().Read(wellKnownBinary).OgcGeometryType)
            {
                case OgcGeometryType.Point: return WellKnownType.Point;
                case OgcGeometryType.LineString: return WellKnownType.Line;
                case OgcGeometryType.Polygon: return WellKnownType.Polygon;
                case OgcGeometryType.MultiPoint: return WellKnownType.Multipoint;
                case OgcGeometryType.MultiLineString: return WellKnownType.Multiline;
                case OgcGeometryType.MultiPolygon: return WellKnownType.Multipolygon;
                default: return WellKnownType.Invalid;
            }
        }

        public RectangleShape GetBoundingBox()
        {
            var envelope = new WKBReader().Read(wellKnownBinary).EnvelopeInternal;
            return new RectangleShape(envelope.MinX, envelope.MaxY, envelope.MaxX, envelope.MinY);
        }
    }

    public struct Vertex
    {
        public Vertex(double x, double y)
            : this()
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    public abstract class BaseShape
    {
        internal static BaseShape FromGeometry(Geometry geometry)
        {
            switch (geometry)
            {
                case NetTopologySuite.Geometries.Point point:
                    return new PointShape(point.X, point.Y);
                case LinearRing ring:
                    return new RingShape(ToVertices(ring));
                case LineString line:
                    return new LineShape(ToVertices(line));
                case Polygon polygon:
                    var polygonShape = new PolygonShape { OuterRing = new RingShape(ToVertices(polygon.ExteriorRing)) };
                    foreach (var hole in polygon.InteriorRings) polygonShape.InnerRings.Add(new RingShape(ToVertices(hole)));
                    return polygonShape;
                case MultiPoint multipoint:
                    var multipointShape = new MultipointShape();
                    foreach (var point in multipoint.Geometries) multipointShape.Points.Add((PointShape)FromGeometry(point));
                    return multipointShape;
                case MultiLineString multiline:
                    var multilineShape = new MultilineShape();
                    foreach (var line in multiline.Geometries) multilineShape.Lines.Add((LineShape)FromGeometry(line));
                    return multilineShape;
                case MultiPolygon multipolygon:
                    var multipolygonShape = new MultipolygonShape();
                    foreach (var polygon in multipolygon.Geometries) multipolygonShape.Polygons.Add((PolygonShape)FromGeometry(polygon));
                    return multipolygonShape;
                default:
                    throw new NotSupportedException("The shape type is not supported: " + geometry.GeometryType);
            }
        }

        private static Collection<Vertex> ToVertices(Geometry geometry)
        {
            return new Collection<Vertex>(geometry.Coordinates.Select(c => new Vertex(c.X, c.Y)).ToList());
        }
    }

    public class PointShape : BaseShape
    {
        public PointShape(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    public class LineShape : BaseShape
    {
        public LineShape(Collection<Vertex> vertices)
        {
            Vertices = vertices;
        }

        public Collection<Vertex> Vertices { get; private set; }
    }

    public class RingShape : BaseShape
    {
        public RingShape(Collection<Vertex> vertices)
        {
            Vertices = vertices;
        }

        public Collection<Vertex> Vertices { get; private set; }
    }

    public class PolygonShape : BaseShape
    {
        public PolygonShape()
        {
            InnerRings = new Collection<RingShape>();
        }

        public RingShape OuterRing { get; set; }

        public Collection<RingShape> InnerRings { get; private set; }
    }

    public class MultipointShape : BaseShape
    {
        public MultipointShape()
        {
            Points = new Collection<PointShape>();
        }

        public Collection<PointShape> Points { get; private set; }
    }

    public class MultilineShape : BaseShape
    {
        public MultilineShape()
        {
            Lines = new Collection<LineShape>();
        }

        public Collection<LineShape> Lines { get; private set; }
    }

    public class MultipolygonShape : BaseShape
    {
        public MultipolygonShape()
        {
            Polygons = new Collection<PolygonShape>();
        }

        public Collection<PolygonShape> Polygons { get; private set; }
    }

    public class RectangleShape : BaseShape
    {
        public RectangleShape()
            : this(0, 0, 0, 0)
        {
        }

        public RectangleShape(double minX, double maxY, double maxX, double minY)
        {
            LowerLeftPoint = new PointShape(minX, minY);
            UpperRightPoint = new PointShape(maxX, maxY);
        }

        public PointShape LowerLeftPoint { get; private set; }

        public PointShape UpperRightPoint { get; private set; }
    }

    public class FeatureSourceColumn
    {
        public FeatureSourceColumn(string columnName, string typeName, int maxLength)
        {
            ColumnName = columnName;
            TypeName = typeName;
            MaxLength = maxLength;
        }

        public string ColumnName { get; set; }

        public string TypeName { get; set; }

        public int MaxLength { get; set; }
    }

    public class TransactionResult
    {
        public TransactionResult()
        {
            FailureReasons = new Dictionary<string, string>();
        }

        public int TotalSuccessCount { get; set; }

        public int TotalFailureCount { get; set; }

        public Dictionary<string, string> FailureReasons { get; private set; }
    }

    public static class MapEngine
    {
        public static DataTable LoadDataTable(IEnumerable<Feature> features, IEnumerable<string> columnNames)
        {
            var dataTable = new DataTable();
            foreach (var columnName in columnNames) dataTable.Columns.Add(columnName);
            foreach (var feature in features)
            {
                var row = dataTable.NewRow();
                foreach (DataColumn column in dataTable.Columns)
                {
                    string value;
                    row[column] = feature.ColumnValues.TryGetValue(column.ColumnName, out value) ? (object)value : DBNull.Value;
                }

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }
    }

    public class Proj4Projection
    {
        /// <summary>
        /// Only geographic systems and the transverse mercator and mercator projections are
        /// converted; any other projection throws NotSupportedException, whereas Map Suite's
        /// converter handles many more. For example, a GEOGCS on the WGS_1984 spheroid gives
        /// "+proj=longlat +ellps=WGS84 +no_defs".
        /// </summary>
        public static string ConvertPrjToProj4(string prjString)
        {
            var spheroid = Regex.Match(prjString, @"SPHEROID\[\s*""([^""]*)""\s*,\s*([-\d.eE+]+)\s*,\s*([-\d.eE+]+)");
            if (!spheroid.Success) throw new ArgumentException("The WKT has no SPHEROID.");
            var ellipsoid = string.Format(CultureInfo.InvariantCulture, "+a={0} +rf={1}", spheroid.Groups[2].Value, spheroid.Groups[3].Value);
            var spheroidName = spheroid.Groups[1].Value.Replace("_", "").Replace(" ", "").ToUpperInvariant();
            if (spheroidName == "WGS1984" || spheroidName == "WGS84") ellipsoid = "+ellps=WGS84";
            if (spheroidName == "GRS1980" || spheroidName == "GRS80") ellipsoid = "+ellps=GRS80";

            if (prjString.TrimStart().StartsWith("GEOGCS", StringComparison.OrdinalIgnoreCase))
            {
                return "+proj=longlat " + ellipsoid + " +no_defs";
            }

            if (!prjString.TrimStart().StartsWith("PROJCS", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("The WKT is neither GEOGCS nor PROJCS.");
            var parameters = Regex.Matches(prjString, @"PARAMETER\[\s*""([^""]*)""\s*,\s*([-\d.eE+]+)\s*\]").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(), m => m.Groups[2].Value);
            Func<string, string, string> parameter = (name, fallback) => parameters.ContainsKey(name) ? parameters[name] : fallback;
            var projection = Regex.Match(prjString, @"PROJECTION\[\s*""([^""]*)""").Groups[1].Value.ToLowerInvariant();
            var common = string.Format("+lon_0={0} +x_0={1} +y_0={2} {3} +units=m +no_defs", parameter("central_meridian", "0"), parameter("false_easting", "0"), parameter("false_northing", "0"), ellipsoid);
            switch (projection)
            {
                case "transverse_mercator":
                    return string.Format("+proj=tmerc +lat_0={0} +k={1} ", parameter("latitude_of_origin", "0"), parameter("scale_factor", "1")) + common;
                case "mercator":
                case "mercator_1sp":
                    return string.Format("+proj=merc +k={0} ", parameter("scale_factor", "1")) + common;
                case "mercator_2sp":
                    return string.Format("+proj=merc +lat_ts={0} ", parameter("standard_parallel_1", "0")) + common;
                default:
                    throw new NotSupportedException("The projection is not supported: " + projection);
            }
        }
    }
}
