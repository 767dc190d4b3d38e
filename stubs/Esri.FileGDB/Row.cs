// Stand-in for Esri's FileGDB .NET API (namespace Esri.FileGDB): a row's values by field name,
// and the shape buffers, which hold the bytes of a shapefile record's content.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Esri.FileGDB
{
    public enum ShapeType
    {
        Null = 0,
        Point = 1,
        Polyline = 3,
        Polygon = 5,
        Multipoint = 8
    }

    public enum GeometryType
    {
        Null = 0,
        Point = 1,
        Multipoint = 2,
        Polyline = 3,
        Polygon = 4
    }

    public class Row
    {
        private readonly FieldInfo fieldInformation;
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal Row(FieldInfo fieldInformation)
        {
            this.fieldInformation = fieldInformation;
            foreach (var name in fieldInformation.Names) Values[name] = null;
        }

        public FieldInfo FieldInformation
        {
            get { return fieldInformation; }
        }

        public bool IsNull(string field)
        {
            Check(field);
            return Values[field] == null;
        }

        public int GetOID()
        {
            return (int)Get(FieldName(FieldType.OID));
        }

        public Guid GetGlobalID()
        {
            return (Guid)Get(FieldName(FieldType.GlobalID));
        }

        public ShapeBuffer GetGeometry()
        {
            var bytes = Values[FieldName(FieldType.Geometry)] as byte[];
            return bytes == null ? null : new ShapeBuffer { shapeBuffer = bytes };
        }

        public void SetGeometry(ShapeBuffer shapeBuffer)
        {
            Values[FieldName(FieldType.Geometry)] = shapeBuffer.shapeBuffer;
        }

        public ByteArray GetRaster(string field)
        {
            return GetBinary(field);
        }

        public short GetShort(string field) { return (short)Get(field); }
        public int GetInteger(string field) { return (int)Get(field); }
        public float GetFloat(string field) { return (float)Get(field); }
        public double GetDouble(string field) { return (double)Get(field); }
        public string GetString(string field) { return (string)Get(field); }
        public DateTime GetDate(string field) { return (DateTime)Get(field); }
        public Guid GetGUID(string field) { return (Guid)Get(field); }
        public string GetXML(string field) { return (string)Get(field); }

        public ByteArray GetBinary(string field)
        {
            var bytes = (byte[])Get(field);
            return new ByteArray((uint)bytes.Length) { byteArray = bytes, inUseLength = (uint)bytes.Length };
        }

        public void SetShort(string field, short value) { Set(field, value); }
        public void SetInteger(string field, int value) { Set(field, value); }
        public void SetFloat(string field, float value) { Set(field, value); }
        public void SetDouble(string field, double value) { Set(field, value); }
        public void SetString(string field, string value) { Set(field, value); }
        public void SetDate(string field, DateTime value) { Set(field, value); }
        public void SetGUID(string field, Guid value) { Set(field, value); }
        public void SetXML(string field, string value) { Set(field, value); }

        public void SetBinary(string field, ByteArray value)
        {
            Set(field, value.byteArray.Take((int)value.inUseLength).ToArray());
        }

        internal Row Subset(IList<string> names)
        {
            var fields = new FieldInfo();
            foreach (var name in names)
            {
                var index = fieldInformation.IndexOf(name);
                if (index < 0) throw new Exception("The field was not found: " + name);
                fields.Add(fieldInformation.GetFieldName(index), fieldInformation.GetFieldType(index), fieldInformation.GetFieldLength(index));
            }

            var row = new Row(fields);
            foreach (var name in fields.Names) row.Values[name] = Values[name];
            return row;
        }

        private string FieldName(FieldType type)
        {
            var name = fieldInformation.NameOf(type);
            if (name == null) throw new Exception("The row has no " + type + " field.");
            return name;
        }

        private void Check(string field)
        {
            if (fieldInformation.IndexOf(field) < 0) throw new Exception("The field was not found: " + field);
        }

        private object Get(string field)
        {
            Check(field);
            var value = Values[field];
            if (value == null) throw new Exception("The value is null: " + field);
            return value;
        }

        private void Set(string field, object value)
        {
            Check(field);
            Values[field] = value;
        }
    }

    public class ByteArray : IDisposable
    {
        public byte[] byteArray;
        public uint inUseLength;

        public ByteArray(uint size)
        {
            byteArray = new byte[size];
        }

        public void Dispose()
        {
        }
    }

    public class Point
    {
        public double x;
        public double y;

        public Point(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class Envelope
    {
        public double xMin;
        public double yMin;
        public double xMax;
        public double yMax;

        public Envelope(double xMin, double yMin, double xMax, double yMax)
        {
            this.xMin = xMin;
            this.yMin = yMin;
            this.xMax = xMax;
            this.yMax = yMax;
        }

        internal bool Intersects(Envelope other)
        {
            return xMin <= other.xMax && other.xMin <= xMax && yMin <= other.yMax && other.yMin <= yMax;
        }
    }

    public class ShapeBuffer
    {
        public byte[] shapeBuffer;

        public GeometryType geometryType
        {
            get
            {
                // Only shape types 1, 3, 5 and 8 are recognised here; any other type, including
                // the Z, M and general variants, gives GeometryType.Null, whereas Esri's shape
                // buffer maps those variants to their geometry type.
                switch ((ShapeType)BitConverter.ToInt32(shapeBuffer, 0))
                {
                    case ShapeType.Point: return GeometryType.Point;
                    case ShapeType.Multipoint: return GeometryType.Multipoint;
                    case ShapeType.Polyline: return GeometryType.Polyline;
                    case ShapeType.Polygon: return GeometryType.Polygon;
                    default: return GeometryType.Null;
                }
            }
        }

        internal Envelope GetExtent()
        {
            if (geometryType == GeometryType.Point)
            {
                var x = BitConverter.ToDouble(shapeBuffer, 4);
                var y = BitConverter.ToDouble(shapeBuffer, 12);
                return new Envelope(x, y, x, y);
            }

            return new Envelope(BitConverter.ToDouble(shapeBuffer, 4), BitConverter.ToDouble(shapeBuffer, 12), BitConverter.ToDouble(shapeBuffer, 20), BitConverter.ToDouble(shapeBuffer, 28));
        }

        protected void Allocate(ShapeType shapeType, int size)
        {
            shapeBuffer = new byte[size];
            WriteInt(0, (int)shapeType);
        }

        protected void WriteInt(int offset, int value)
        {
            Array.Copy(BitConverter.GetBytes(value), 0, shapeBuffer, offset, 4);
        }

        protected void WriteDouble(int offset, double value)
        {
            Array.Copy(BitConverter.GetBytes(value), 0, shapeBuffer, offset, 8);
        }

        protected Point[] ReadPoints(int offset, int count)
        {
            var points = new Point[count];
            for (var i = 0; i < count; i++)
            {
                points[i] = new Point(BitConverter.ToDouble(shapeBuffer, offset + i * 16), BitConverter.ToDouble(shapeBuffer, offset + i * 16 + 8));
            }

            return points;
        }

        protected void WritePoints(int offset, Point[] points)
        {
            for (var i = 0; i < points.Length; i++)
            {
                WriteDouble(offset + i * 16, points[i].x);
                WriteDouble(offset + i * 16 + 8, points[i].y);
            }
        }

        protected void WriteBox(Point[] points)
        {
            WriteDouble(4, points.Min(p => p.x));
            WriteDouble(12, points.Min(p => p.y));
            WriteDouble(20, points.Max(p => p.x));
            WriteDouble(28, points.Max(p => p.y));
        }
    }

    public class PointShapeBuffer : ShapeBuffer
    {
        public Point point
        {
            get { return ReadPoints(4, 1)[0]; }
            set { WritePoints(4, new[] { value }); }
        }

        public void Setup(ShapeType shapeType)
        {
            Allocate(shapeType, 20);
        }
    }

    public class MultiPointShapeBuffer : ShapeBuffer
    {
        public Point[] Points
        {
            get { return ReadPoints(40, BitConverter.ToInt32(shapeBuffer, 36)); }
            set { WritePoints(40, value); }
        }

        public void Setup(ShapeType shapeType, int numPoints)
        {
            Allocate(shapeType, 40 + 16 * numPoints);
            WriteInt(36, numPoints);
        }

        public void CalculateExtent()
        {
            WriteBox(Points);
        }
    }

    public class MultiPartShapeBuffer : ShapeBuffer
    {
        private int PartCount
        {
            get { return BitConverter.ToInt32(shapeBuffer, 36); }
        }

        public int[] Parts
        {
            get { return Enumerable.Range(0, PartCount).Select(i => BitConverter.ToInt32(shapeBuffer, 44 + i * 4)).ToArray(); }
            set { for (var i = 0; i < value.Length; i++) WriteInt(44 + i * 4, value[i]); }
        }

        public Point[] Points
        {
            get { return ReadPoints(44 + 4 * PartCount, BitConverter.ToInt32(shapeBuffer, 40)); }
            set { WritePoints(44 + 4 * PartCount, value); }
        }

        public void Setup(ShapeType shapeType, int numParts, int numPoints)
        {
            Allocate(shapeType, 44 + 4 * numParts + 16 * numPoints);
            WriteInt(36, numParts);
            WriteInt(40, numPoints);
        }

        public void CalculateExtent()
        {
            WriteBox(Points);
        }
    }
}
