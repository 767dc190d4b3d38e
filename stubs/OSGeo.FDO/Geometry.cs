// Stand-in for OSGeo FDO's .NET API (namespaces OSGeo.FDO.Geometry and OSGeo.FDO.Geometry.Collection):
// FDO's FGF geometry bytes read and written over NetTopologySuite, which gives WKB, WKT and envelopes.
using System;
using System.IO;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using OSGeo.FDO.Geometry.Collection;

namespace OSGeo.FDO.Geometry
{
    /// <summary>
    /// Only the six simple types are defined in this stub, while FDO's own enumeration also has
    /// MultiGeometry and the curve types, which this stub can neither read nor write.
    /// </summary>
    public enum GeometryType
    {
        GeometryType_None = 0,
        GeometryType_Point = 1,
        GeometryType_LineString = 2,
        GeometryType_Polygon = 3,
        GeometryType_MultiPoint = 4,
        GeometryType_MultiLineString = 5,
        GeometryType_MultiPolygon = 6
    }

    /// <summary>
    /// FDO's envelope also carries MinZ and MaxZ, but this stub gives only the XY bounds.
    /// </summary>
    public interface IEnvelope
    {
        double MinX { get; }

        double MinY { get; }

        double MaxX { get; }

        double MaxY { get; }
    }

    public interface IGeometry : IDisposable
    {
        IEnvelope Envelope { get; }

        string Text { get; }

        GeometryType DerivedType { get; }
    }

    public class FgfGeometryFactory
    {
        public IGeometry CreateGeometryFromFgf(byte[] fgf)
        {
            return new FgfGeometry(FgfConverter.Read(fgf));
        }

        public IGeometry CreateGeometry(string wkt)
        {
            return new FgfGeometry(new WKTReader().Read(wkt));
        }

        public byte[] GetWkb(IGeometry geometry)
        {
            return new WKBWriter(ByteOrder.LittleEndian).Write(((FgfGeometry)geometry).Geometry);
        }
    }

    internal class FgfGeometry : IGeometry, IEnvelope
    {
        public FgfGeometry(NetTopologySuite.Geometries.Geometry geometry)
        {
            Geometry = geometry;
        }

        public NetTopologySuite.Geometries.Geometry Geometry { get; private set; }

        public IEnvelope Envelope
        {
            get { return this; }
        }

        public double MinX { get { return Geometry.EnvelopeInternal.MinX; } }
        public double MinY { get { return Geometry.EnvelopeInternal.MinY; } }
        public double MaxX { get { return Geometry.EnvelopeInternal.MaxX; } }
        public double MaxY { get { return Geometry.EnvelopeInternal.MaxY; } }

        public string Text
        {
            get { return Geometry.AsText(); }
        }

        public GeometryType DerivedType
        {
            get { return FgfConverter.GetType(Geometry); }
        }

        /// <summary>
        /// Empty in this stub, unlike FDO, where disposing a geometry releases its native object.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace OSGeo.FDO.Geometry.Collection
{
    /// <summary>
    /// FGF: int type, int dimensionality (0 = XY), then the coordinates; the multi types hold a count and
    /// each member as a whole FGF geometry.
    /// </summary>
    public static class FgfConverter
    {
        private static readonly GeometryFactory Factory = new GeometryFactory();

        public static GeometryType GetType(NetTopologySuite.Geometries.Geometry geometry)
        {
            switch (geometry.OgcGeometryType)
            {
                case OgcGeometryType.Point: return GeometryType.GeometryType_Point;
                case OgcGeometryType.LineString: return GeometryType.GeometryType_LineString;
                case OgcGeometryType.Polygon: return GeometryType.GeometryType_Polygon;
                case OgcGeometryType.MultiPoint: return GeometryType.GeometryType_MultiPoint;
                case OgcGeometryType.MultiLineString: return GeometryType.GeometryType_MultiLineString;
                case OgcGeometryType.MultiPolygon: return GeometryType.GeometryType_MultiPolygon;
                default: throw new NotSupportedException("Unsupported geometry: " + geometry.GeometryType);
            }
        }

        public static byte[] Write(NetTopologySuite.Geometries.Geometry geometry)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                Write(writer, geometry);
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static NetTopologySuite.Geometries.Geometry Read(byte[] fgf)
        {
            using (var reader = new BinaryReader(new MemoryStream(fgf)))
            {
                return Read(reader);
            }
        }

        private static void Write(BinaryWriter writer, NetTopologySuite.Geometries.Geometry geometry)
        {
            var type = GetType(geometry);
            writer.Write((int)type);
            // Dimensionality is always written as 0 (XY), so any Z value in the NetTopologySuite
            // geometry is dropped, whereas FDO's FGF keeps Z and M ordinates.
            writer.Write(0);
            switch (type)
            {
                case GeometryType.GeometryType_Point:
                    WriteCoordinates(writer, geometry.Coordinates, false);
                    break;
                case GeometryType.GeometryType_LineString:
                    WriteCoordinates(writer, geometry.Coordinates, true);
                    break;
                case GeometryType.GeometryType_Polygon:
                    var polygon = (Polygon)geometry;
                    writer.Write(1 + polygon.NumInteriorRings);
                    WriteCoordinates(writer, polygon.ExteriorRing.Coordinates, true);
                    foreach (var ring in polygon.InteriorRings) WriteCoordinates(writer, ring.Coordinates, true);
                    break;
                default:
                    writer.Write(geometry.NumGeometries);
                    for (var i = 0; i < geometry.NumGeometries; i++) Write(writer, geometry.GetGeometryN(i));
                    break;
            }
        }

        private static void WriteCoordinates(BinaryWriter writer, Coordinate[] coordinates, bool withCount)
        {
            if (withCount) writer.Write(coordinates.Length);
            foreach (var coordinate in coordinates)
            {
                writer.Write(coordinate.X);
                writer.Write(coordinate.Y);
            }
        }

        private static NetTopologySuite.Geometries.Geometry Read(BinaryReader reader)
        {
            var type = (GeometryType)reader.ReadInt32();
            // Any dimensionality other than XY is rejected with NotSupportedException in this
            // stub, while FDO reads XYZ, XYM and XYZM geometries.
            if (reader.ReadInt32() != 0) throw new NotSupportedException("Only XY geometries are supported.");
            switch (type)
            {
                case GeometryType.GeometryType_Point:
                    return Factory.CreatePoint(ReadCoordinates(reader, 1)[0]);
                case GeometryType.GeometryType_LineString:
                    return Factory.CreateLineString(ReadCoordinates(reader, reader.ReadInt32()));
                case GeometryType.GeometryType_Polygon:
                    var rings = Enumerable.Range(0, reader.ReadInt32()).Select(i => Factory.CreateLinearRing(ReadCoordinates(reader, reader.ReadInt32()))).ToArray();
                    return Factory.CreatePolygon(rings[0], rings.Skip(1).ToArray());
                case GeometryType.GeometryType_MultiPoint:
                    return Factory.CreateMultiPoint(ReadMembers(reader).Cast<NetTopologySuite.Geometries.Point>().ToArray());
                case GeometryType.GeometryType_MultiLineString:
                    return Factory.CreateMultiLineString(ReadMembers(reader).Cast<LineString>().ToArray());
                case GeometryType.GeometryType_MultiPolygon:
                    return Factory.CreateMultiPolygon(ReadMembers(reader).Cast<Polygon>().ToArray());
                default:
                    throw new NotSupportedException("Unsupported FGF geometry type: " + type);
            }
        }

        private static NetTopologySuite.Geometries.Geometry[] ReadMembers(BinaryReader reader)
        {
            return Enumerable.Range(0, reader.ReadInt32()).Select(i => Read(reader)).ToArray();
        }

        private static Coordinate[] ReadCoordinates(BinaryReader reader, int count)
        {
            return Enumerable.Range(0, count).Select(i => new Coordinate(reader.ReadDouble(), reader.ReadDouble())).ToArray();
        }
    }
}
