// Stand-in for OSGeo FDO's providers: "OSGeo.SHP" reads shapefiles with NetTopologySuite.IO.Esri.Shapefile,
// "OSGeo.Gdal" reads one image file with System.Drawing. Each feature is a dictionary of property values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf;
using OSGeo.FDO.Commands;
using OSGeo.FDO.Commands.Feature;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Geometry.Collection;
using OSGeo.FDO.Raster;
using OSGeo.FDO.Schema;

namespace OSGeo.FDO.Providers
{
    internal abstract class Connection : IConnection
    {
        private ConnectionState state = ConnectionState.ConnectionState_Closed;

        public string ConnectionString { get; set; }

        protected abstract string LocationKey { get; }

        protected string Location
        {
            get
            {
                foreach (var pair in (ConnectionString ?? "").Split(';'))
                {
                    var index = pair.IndexOf('=');
                    if (index > 0 && string.Equals(pair.Substring(0, index).Trim(), LocationKey, StringComparison.OrdinalIgnoreCase)) return pair.Substring(index + 1).Trim();
                }

                return null;
            }
        }

        public ConnectionState Open()
        {
            var location = Location;
            var exists = location != null && (File.Exists(location) || Directory.Exists(location));
            state = exists ? ConnectionState.ConnectionState_Open : ConnectionState.ConnectionState_Closed;
            return state;
        }

        public ICommand CreateCommand(CommandType commandType)
        {
            if (state != ConnectionState.ConnectionState_Open) throw new InvalidOperationException("The connection is not open.");
            // The command type is ignored in this stub, so every request gets a select command,
            // whereas FDO creates the command of the type asked for.
            return new SelectCommand(this);
        }

        public void Dispose()
        {
            state = ConnectionState.ConnectionState_Closed;
        }

        public abstract FeatureSchemaCollection DescribeSchema();

        public abstract IList<Dictionary<string, object>> ReadFeatures(ClassDefinition classDefinition);
    }

    internal class ShpConnection : Connection
    {
        protected override string LocationKey
        {
            get { return "DefaultFileLocation"; }
        }

        public override FeatureSchemaCollection DescribeSchema()
        {
            var schema = new FeatureSchema("Default");
            foreach (var file in GetShapefiles())
            {
                var featureClass = new FeatureClass(Path.GetFileNameWithoutExtension(file));
                featureClass.Properties.Add(new DataPropertyDefinition("FeatId", DataType.DataType_Int32, 0));
                using (var reader = Shapefile.OpenRead(file))
                {
                    foreach (var field in reader.Fields)
                    {
                        featureClass.Properties.Add(ToProperty(field.Name, field.FieldType, field.Length, field.NumericScale));
                    }
                }

                featureClass.GeometryProperty = new GeometricPropertyDefinition("Geometry");
                featureClass.Properties.Add(featureClass.GeometryProperty);
                schema.Classes.Add(featureClass);
            }

            var schemas = new FeatureSchemaCollection();
            schemas.Add(schema);
            return schemas;
        }

        public override IList<Dictionary<string, object>> ReadFeatures(ClassDefinition classDefinition)
        {
            var features = new List<Dictionary<string, object>>();
            var file = GetShapefiles().First(f => Path.GetFileNameWithoutExtension(f) == classDefinition.Name);
            using (var reader = Shapefile.OpenRead(file))
            {
                while (reader.Read())
                {
                    var feature = new Dictionary<string, object> { { "FeatId", features.Count + 1 }, { "Geometry", FgfConverter.Write(Simplest(reader.Geometry)) } };
                    foreach (var field in reader.Fields)
                    {
                        var dataType = ((DataPropertyDefinition)classDefinition.Properties[field.Name]).DataType;
                        feature[field.Name] = field.Value == null ? null : Convert.ChangeType(field.Value, DataPropertyDefinition.GetClrType(dataType));
                    }

                    features.Add(feature);
                }
            }

            return features;
        }

        private static DataPropertyDefinition ToProperty(string name, DbfType type, int length, int scale)
        {
            switch (type)
            {
                case DbfType.Character: return new DataPropertyDefinition(name, DataType.DataType_String, length);
                case DbfType.Numeric when scale == 0: return new DataPropertyDefinition(name, DataType.DataType_Int32, 0);
                case DbfType.Date: return new DataPropertyDefinition(name, DataType.DataType_DateTime, 0);
                case DbfType.Logical: return new DataPropertyDefinition(name, DataType.DataType_Boolean, 0);
                default: return new DataPropertyDefinition(name, DataType.DataType_Double, 0);
            }
        }

        // A multi-part shape of one part is given as that part, as FDO's shapefile provider does.
        private static NetTopologySuite.Geometries.Geometry Simplest(NetTopologySuite.Geometries.Geometry geometry)
        {
            return (geometry is MultiLineString || geometry is MultiPolygon) && geometry.NumGeometries == 1 ? geometry.GetGeometryN(0) : geometry;
        }

        private IEnumerable<string> GetShapefiles()
        {
            var location = Location;
            return Directory.Exists(location) ? Directory.GetFiles(location, "*.shp").OrderBy(f => f, StringComparer.Ordinal).ToArray() : new[] { location };
        }
    }

    internal class GdalConnection : Connection
    {
        protected override string LocationKey
        {
            get { return "DefaultRasterFileLocation"; }
        }

        public override FeatureSchemaCollection DescribeSchema()
        {
            var imageClass = new ClassDefinition("default");
            imageClass.Properties.Add(new DataPropertyDefinition("FeatId", DataType.DataType_Int32, 0));
            imageClass.Properties.Add(new RasterPropertyDefinition("Image"));
            var schema = new FeatureSchema("default");
            schema.Classes.Add(imageClass);
            var schemas = new FeatureSchemaCollection();
            schemas.Add(schema);
            return schemas;
        }

        public override IList<Dictionary<string, object>> ReadFeatures(ClassDefinition classDefinition)
        {
            return new List<Dictionary<string, object>> { new Dictionary<string, object> { { "FeatId", 1 }, { "Image", new ImageRaster(Location) } } };
        }
    }
}
