// Stand-in for OSGeo FDO's .NET API, written from the calls that GeoFdoFeatureSource and
// GeoFdoRasterSource make. It is not FDO: two providers (OSGeo.SHP and OSGeo.Gdal, in Providers.cs)
// read shapefiles with NetTopologySuite and images with System.Drawing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using OSGeo.FDO.Commands.Schema;
using System.Globalization;
using System.Linq;
using OSGeo.FDO.Commands;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Raster;
using OSGeo.FDO.Schema;

namespace OSGeo.FDO.ClientServices
{
    /// <summary>
    /// Connections are picked by provider-name prefix and hand out one command class that serves
    /// both schema description and select. A select finds its class by name and loads each feature
    /// as a name-to-value dictionary. It can then narrow that list with a filter, and a reader
    /// steps through the result by index, throwing when it is off a feature or when a non-null
    /// getter meets a null.
    /// </summary>
    public static class FeatureAccessManager
    {
        public static ConnectionManager GetConnectionManager()
        {
            return new ConnectionManager();
        }
    }

    public class ConnectionManager
    {
        public IConnection CreateConnection(string providerName)
        {
            if (providerName.StartsWith("OSGeo.SHP", StringComparison.OrdinalIgnoreCase)) return new Providers.ShpConnection();
            if (providerName.StartsWith("OSGeo.Gdal", StringComparison.OrdinalIgnoreCase)) return new Providers.GdalConnection();
            throw new ArgumentException("Unknown FDO provider: " + providerName);
        }
    }
}

namespace OSGeo.FDO.Connections
{
    public enum ConnectionState
    {
        ConnectionState_Busy,
        ConnectionState_Closed,
        ConnectionState_Open,
        ConnectionState_Pending
    }

    public interface IConnection : IDisposable
    {
        string ConnectionString { get; set; }

        ConnectionState Open();

        ICommand CreateCommand(CommandType commandType);
    }
}

namespace OSGeo.FDO.Commands
{
    public enum CommandType
    {
        CommandType_Select,
        CommandType_DescribeSchema
    }

    public interface ICommand : IDisposable
    {
    }

    public class IdentifierCollection : Collection<Expression.Identifier>
    {
    }
}

namespace OSGeo.FDO.Commands.Schema
{
    public interface IDescribeSchema : ICommand
    {
        FeatureSchemaCollection Execute();
    }
}

namespace OSGeo.FDO.Commands.Feature
{
    public interface ISelect : ICommand
    {
        IdentifierCollection PropertyNames { get; }

        void SetFeatureClassName(string value);

        void SetFilter(string value);

        IFeatureReader Execute();
    }

    public interface IFeatureReader : IDisposable
    {
        bool ReadNext();

        bool IsNull(string name);

        ClassDefinition GetClassDefinition();

        byte[] GetGeometry(string name);

        IRaster GetRaster(string name);

        bool GetBoolean(string name);

        byte GetByte(string name);

        DateTime GetDateTime(string name);

        double GetDouble(string name);

        short GetInt16(string name);

        int GetInt32(string name);

        long GetInt64(string name);

        float GetSingle(string name);

        string GetString(string name);
    }

    internal class SelectCommand : ISelect, IDescribeSchema
    {
        private readonly Providers.Connection connection;
        private string className;
        private string filter;

        public SelectCommand(Providers.Connection connection)
        {
            this.connection = connection;
            PropertyNames = new IdentifierCollection();
        }

        public IdentifierCollection PropertyNames { get; private set; }

        public void SetFeatureClassName(string value)
        {
            className = value;
        }

        public void SetFilter(string value)
        {
            filter = value;
        }

        FeatureSchemaCollection IDescribeSchema.Execute()
        {
            return connection.DescribeSchema();
        }

        public IFeatureReader Execute()
        {
            // PropertyNames is never read, so every property of each feature comes back. FDO's
            // select instead returns only the listed properties when that collection is not empty.
            var classDefinition = connection.DescribeSchema().SelectMany(s => s.Classes).FirstOrDefault(c => c.Name == className);
            if (classDefinition == null) throw new ArgumentException("Unknown feature class: " + className);
            var features = connection.ReadFeatures(classDefinition);
            // The filter is handed to DataTable.Select, so it follows DataTable expression syntax
            // rather than FDO's filter language. FDO spatial conditions such as INTERSECTS are not
            // understood.
            if (!string.IsNullOrEmpty(filter))
            {
                // Attribute filters go to DataTable.Select over the data properties.
                var table = new System.Data.DataTable();
                table.Locale = CultureInfo.InvariantCulture;
                var dataProperties = classDefinition.Properties.OfType<DataPropertyDefinition>().ToList();
                foreach (var property in dataProperties) table.Columns.Add(property.Name, DataPropertyDefinition.GetClrType(property.DataType));
                table.Columns.Add("\u0001index", typeof(int));
                for (var i = 0; i < features.Count; i++)
                {
                    table.Rows.Add(dataProperties.Select(p => features[i][p.Name] ?? DBNull.Value).Concat(new object[] { i }).ToArray());
                }

                features = table.Select(filter).Select(r => features[(int)r["\u0001index"]]).ToList();
            }

            return new FeatureReader(classDefinition, features);
        }

        public void Dispose()
        {
        }
    }

    internal class FeatureReader : IFeatureReader
    {
        private readonly ClassDefinition classDefinition;
        private readonly IList<Dictionary<string, object>> features;
        private int index = -1;

        public FeatureReader(ClassDefinition classDefinition, IList<Dictionary<string, object>> features)
        {
            this.classDefinition = classDefinition;
            this.features = features;
        }

        public bool ReadNext()
        {
            return ++index < features.Count;
        }

        public ClassDefinition GetClassDefinition()
        {
            return classDefinition;
        }

        public bool IsNull(string name)
        {
            return Get(name, false) == null;
        }

        public byte[] GetGeometry(string name) { return (byte[])Get(name); }
        public IRaster GetRaster(string name) { return (IRaster)Get(name); }
        public bool GetBoolean(string name) { return Convert.ToBoolean(Get(name)); }
        public byte GetByte(string name) { return Convert.ToByte(Get(name)); }
        public DateTime GetDateTime(string name) { return Convert.ToDateTime(Get(name)); }
        public double GetDouble(string name) { return Convert.ToDouble(Get(name)); }
        public short GetInt16(string name) { return Convert.ToInt16(Get(name)); }
        public int GetInt32(string name) { return Convert.ToInt32(Get(name)); }
        public long GetInt64(string name) { return Convert.ToInt64(Get(name)); }
        public float GetSingle(string name) { return Convert.ToSingle(Get(name)); }
        public string GetString(string name) { return Convert.ToString(Get(name), CultureInfo.InvariantCulture); }

        public void Dispose()
        {
        }

        private object Get(string name, bool notNull = true)
        {
            if (index < 0 || index >= features.Count) throw new InvalidOperationException("The reader is not on a feature.");
            object value;
            if (!features[index].TryGetValue(name, out value)) throw new ArgumentException("Unknown property: " + name);
            if (value == null && notNull) throw new InvalidOperationException("The value of " + name + " is null.");
            return value;
        }
    }
}

namespace OSGeo.FDO.Expression
{
    public abstract class Expression
    {
        /// <summary>
        /// Any text becomes an identifier holding that trimmed text, whereas FDO parses its full
        /// expression grammar.
        /// </summary>
        public static Expression Parse(string expressionText)
        {
            return new Identifier(expressionText.Trim());
        }
    }

    public class Identifier : Expression
    {
        public Identifier(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public abstract class DataValue : Expression
    {
    }

    public class BLOBValue : DataValue
    {
        public BLOBValue(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }
}
