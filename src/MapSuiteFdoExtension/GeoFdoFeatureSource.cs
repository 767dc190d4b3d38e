/*
 * Reads vector features from an FDO data source and returns them as ADO.NET DataTables, with each
 * geometry turned into WKB. Open must run first: it connects through the FDO connection manager,
 * checks or fills in the schema, class and geometry column names, and stores them with the
 * connection in protected fields that the query methods read. GetColumns, GetBoundingBox and
 * GetFeatures each run a fresh Select on the stored class and dispose the command and reader in
 * finally, while the schema listing methods run DescribeSchema. The FGF geometry factory built in
 * the constructor is shared by the bounding box and feature reads, and Close disposes the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text;
using OSGeo.FDO.ClientServices;
using OSGeo.FDO.Commands.Feature;
using OSGeo.FDO.Commands.Schema;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Expression;
using OSGeo.FDO.Geometry;
using OSGeo.FDO.Schema;
using OSGeo.FDO.Geometry.Collection;
using OSGeo.FDO.Common;
using CommandType = OSGeo.FDO.Commands.CommandType;

namespace MapSuiteFdoExtension
{
    /// <summary>
    /// 获取FDO特征源数据对象
    /// </summary>
    [Serializable]
    public class GeoFdoFeatureSource
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public GeoFdoFeatureSource()
        {
            // One factory per instance; GetBoundingBox and GetFeatures both use it to turn the FGF
            // bytes from a reader into geometries and WKB.
            geometryFactory = new FgfGeometryFactory();
        }

        /// <summary>
        /// 获取字段信息
        /// </summary>
        /// <returns>包含所有字段信息的DataTable</returns>
        public DataTable GetColumns()
        {
            // Both handles start null so that the finally block disposes only what was actually
            // created if CreateCommand or Execute throws.
            ISelect selectCommand = null;
            IFeatureReader fdoReader = null;
            DataTable columnsTable = new DataTable();
            // Result layout: one row per data property, holding its name, its FDO DataType enum
            // name as text, and its declared length.
            columnsTable.Columns.Add("name");
            columnsTable.Columns.Add("type");
            columnsTable.Columns.Add("maxLength");
            try
            {
                selectCommand = (ISelect)fdoConnection.CreateCommand(CommandType.CommandType_Select);
                selectCommand.SetFeatureClassName(featureClassName);
                // The select is run only to reach the class definition through the reader; no rows
                // are read.
                fdoReader = selectCommand.Execute();
                PropertyDefinitionCollection pdc = fdoReader.GetClassDefinition().Properties;
                foreach (PropertyDefinition pd in pdc)
                {
                    // Geometry properties and every other non-data property are skipped, so the
                    // geometry column never appears in this table.
                    if (pd.PropertyType == PropertyType.PropertyType_DataProperty)
                    {
                        DataPropertyDefinition dpd = (DataPropertyDefinition)pd;
                        columnsTable.Rows.Add(dpd.Name, dpd.DataType.ToString(), dpd.Length);
                    }
                }
            }
            finally
            {
                if (selectCommand != null)
                    selectCommand.Dispose();
                if (fdoReader != null)
                    fdoReader.Dispose();
            }
            return columnsTable;
        }

        /// <summary>
        /// 获取数据集的范围边界
        /// </summary>
        /// <returns>边界矩形的边界坐标数组，顺序为左、上、右、下</returns>
        public double[] GetBoundingBox()
        {
            IFeatureReader selectReader = null;
            ISelect selectCommand = null;
            double[] boundingBox = null;
            try
            {
                selectCommand = (ISelect)fdoConnection.CreateCommand(CommandType.CommandType_Select);
                selectCommand.SetFeatureClassName(featureClassName);
                selectReader = selectCommand.Execute();
                // The extremes start inverted so the first envelope replaces them. With no
                // features the loop never runs and the result is {MaxValue, MinValue, MinValue,
                // MaxValue}.
                double left = double.MaxValue;
                double bottom = double.MaxValue;
                double right = double.MinValue;
                double top = double.MinValue;
                while (selectReader.ReadNext())
                {
                    // Every feature's geometry is parsed to grow the box, so this costs one full
                    // scan of the class.
                    byte[] fgf = selectReader.GetGeometry(geometryColumnName);

                    IGeometry fgfGeometry = geometryFactory.CreateGeometryFromFgf(fgf);
                    left = Math.Min(fgfGeometry.Envelope.MinX, left);
                    bottom = Math.Min(fgfGeometry.Envelope.MinY, bottom);
                    right = Math.Max(fgfGeometry.Envelope.MaxX, right);
                    top = Math.Max(fgfGeometry.Envelope.MaxY, top);
                    // Each geometry is disposed as soon as its envelope is merged. For example,
                    // envelopes (0,0)-(2,3) and (1,-1)-(5,2) give left 0, bottom -1, right 5 and
                    // top 3.
                    fgfGeometry.Dispose();
                }
                // The order is left, top, right, bottom, that is minX, maxY, maxX, minY, the same
                // order GeoFdoRasterSource keeps.
                boundingBox = new double[] { left, top, right, bottom };
            }
            finally
            {
                if (selectCommand != null)
                    selectCommand.Dispose();
                if (selectReader != null)
                    selectReader.Dispose();
            }
            return boundingBox;
        }

        /// <summary>
        /// 打开数据源
        /// </summary>
        /// <param name="providerName">数据源类型</param>
        /// <param name="connectionString">连接字符串</param>
        /// <param name="idColumnName">默认的ID字段名称</param>
        /// <param name="featureSchemaName">特征(#数据库中的表、FDO中的类)模式类</param>
        /// <param name="featureClassName">特征(#数据库中的表、FDO中的类)模式类中的文件要素类</param>
        /// <param name="geometryColumnName">几何列名</param>
        /// <returns>数据源的连接参数</returns>
        public Dictionary<string, string> Open(string providerName, string connectionString, string idColumnName, string featureSchemaName, string featureClassName, string geometryColumnName)
        {
            // The connection field is set before any name is checked, so Close can still dispose
            // it when a check below throws.
            fdoConnection = FeatureAccessManager.GetConnectionManager().CreateConnection(providerName);
            fdoConnection.ConnectionString = connectionString;
            //Opens Connection    
            fdoConnection.Open();

            //检查架构和类是否存在
            using (IDescribeSchema describeSchemaCmd = (IDescribeSchema)this.fdoConnection.CreateCommand(CommandType.CommandType_DescribeSchema))
            {
                FeatureSchemaCollection schemas = describeSchemaCmd.Execute();
                // A schema name that is given must exist; a class name that is given is checked
                // only when a schema name was given too.
                if (featureSchemaName != null && !schemas.Contains(featureSchemaName))
                    throw new ArgumentException("Can not find the specify feature schema name.", "FeatureSchemaName");
                if (featureClassName != null && featureSchemaName != null && !schemas[featureSchemaName].Classes.Contains(featureClassName))
                    throw new ArgumentException("Can not find the specify feature class name.", "FeatureClassName");
                // Missing names fall back to the first schema and then to the first class of the
                // resolved schema, e.g. (null, null) picks schemas[0] and its Classes[0].
                if (featureSchemaName == null)
                {
                    featureSchemaName = schemas[0].Name;
                }
                if (featureClassName == null)
                {
                    featureClassName = schemas[featureSchemaName].Classes[0].Name;
                }
                // The geometry column defaults to the class's designated geometry property; the
                // cast requires the resolved class to be a FeatureClass.
                if (geometryColumnName == null)
                {
                    //Access the class definition for the spatial class.
                    FeatureClass fc = (FeatureClass)schemas[featureSchemaName].Classes[featureClassName];

                    geometryColumnName = fc.GeometryProperty.Name;
                }
            }

            // The stored names are the resolved ones, so later methods never see a null schema,
            // class or geometry column; idColumnName alone can stay null, and GetFeatures then
            // generates ids.
            this.providerName = providerName;
            this.connectionString = connectionString;
            this.idColumnName = idColumnName;
            this.featureSchemaName = featureSchemaName;
            this.featureClassName = featureClassName;
            this.geometryColumnName = geometryColumnName;
            // The returned values are the resolved names, so a null argument shows up here as the
            // default that was picked.
            Dictionary<string, string> parameterDictionary = new Dictionary<string, string>();
            parameterDictionary.Add("providerName", providerName);
            parameterDictionary.Add("connectionString", connectionString);
            parameterDictionary.Add("idColumnName", idColumnName);
            parameterDictionary.Add("featureSchemaName", featureSchemaName);
            parameterDictionary.Add("featureClassName", featureClassName);
            parameterDictionary.Add("geometryColumnName", geometryColumnName);
            return parameterDictionary;
        }

        /// <summary>
        /// 关闭数据源
        /// </summary>
        public void Close()
        {
            // Disposing the connection ends it while the stored names remain, so any further query
            // needs Open to run again first.
            fdoConnection.Dispose();
        }

        /// <summary>
        /// 获取FDO数据源中的所有特征架构的名称
        /// </summary>
        /// <remarks>FDO数据源中的特征(#数据库中的表、FDO中的类)架构，相当于数据库中的表</remarks>
        /// <returns></returns>
        public Collection<string> GetFeatureSchemaNames()
        {
            Collection<string> nameCollection = new Collection<string>();
            IDescribeSchema selectCommand = null;
            try
            {
                selectCommand = (IDescribeSchema)fdoConnection.CreateCommand(CommandType.CommandType_DescribeSchema);
                // Names come back in the order DescribeSchema lists the schemas; a source without
                // schemas gives an empty collection.
                FeatureSchemaCollection schemaCollection = selectCommand.Execute();

                foreach (FeatureSchema schema in schemaCollection)
                {
                    nameCollection.Add(schema.Name);
                }
            }
            finally
            {
                if (selectCommand != null)
                    selectCommand.Dispose();
            }
            return nameCollection;
        }

        /// <summary>
        /// 获取FDO数据源中的特征架构中的所有特征类的名称
        /// </summary>
        /// <remarks>FDO数据源中的特征(#数据库中的表、FDO中的类)架构中的所有特征类的名称，相当于数据库表中的字段名</remarks>
        /// <param name="schemaName">特征(#数据库中的表、FDO中的类)架构名</param>
        /// <returns></returns>
        public Collection<string> GetFeatureClassNamesBySchema(string schemaName)
        {
            Collection<string> nameCollection = new Collection<string>();
            IDescribeSchema selectCommand = null;
            try
            {
                selectCommand = (IDescribeSchema)fdoConnection.CreateCommand(CommandType.CommandType_DescribeSchema);
                FeatureSchemaCollection schemaCollection = selectCommand.Execute();

                foreach (FeatureSchema schema in schemaCollection)
                {
                    // Schema names match ignoring case and only the first match is used; an
                    // unknown name leaves the collection empty instead of throwing.
                    if (String.Compare(schemaName, schema.Name, true) == 0)
                    {
                        foreach (ClassDefinition classDefinition in schema.Classes)
                        {
                            nameCollection.Add(classDefinition.Name);
                        }
                        break;
                    }
                }
            }
            finally
            {
                if (selectCommand != null)
                    selectCommand.Dispose();
            }
            return nameCollection;
        }

        /// <summary>
        /// 获取数据源要素
        /// </summary>
        /// <param name="filterString">过滤表达式</param>
        /// <param name="returningColumnNames">返回列名</param>
        /// <returns></returns>
        public DataTable GetFeatures(string filterString, IEnumerable<string> returningColumnNames)
        {
            // Open always fills both names, so this fails only when Open has not run on this
            // instance.
            if (string.IsNullOrEmpty(featureSchemaName) || string.IsNullOrEmpty(featureClassName))
            {
                throw new Exception("SchemaName and ClassName can not be empty.");
            }
            ISelect selectCommand = null;
            IFeatureReader fdoFeatureReader = null;
            DataTable dataTable = new DataTable();

            // Copied once into a list so the per-row loop can test Count; null means no attribute
            // columns are returned.
            List<string> returningNames = returningColumnNames == null ? null : new List<string>(returningColumnNames);

            // Every table starts with wkb (byte[]) and FeatureIdAsProperty, then one string column
            // per requested name; a repeated name makes DataTable throw DuplicateNameException.
            dataTable.Columns.Add(new DataColumn("wkb", typeof(byte[])));
            dataTable.Columns.Add("FeatureIdAsProperty");

            if (returningColumnNames != null)
            {
                foreach (string columnName in returningColumnNames)
                {
                    dataTable.Columns.Add(columnName);
                }
            }

            try
            {
                selectCommand = (ISelect)fdoConnection.CreateCommand(CommandType.CommandType_Select);
                selectCommand.SetFeatureClassName(featureClassName);
                // A null filter selects every feature in the class; a non-null filter string is
                // handed to FDO unchanged.
                if (filterString != null)
                    selectCommand.SetFilter(filterString);
                // A name starting with an underscore becomes an Identifier directly. Any other
                // name goes through Expression.Parse and is cast, which throws
                // InvalidCastException if the text parses to anything but a plain identifier.
                if (geometryColumnName.StartsWith("_"))
                {
                    Identifier identifier = new Identifier(geometryColumnName);
                    selectCommand.PropertyNames.Add(identifier);
                }
                else
                {
                    selectCommand.PropertyNames.Add((Identifier)Expression.Parse(geometryColumnName));
                }

                // The id column is fetched even when it is not among the returning names, because
                // each row's FeatureIdAsProperty is read from it.
                if (idColumnName != null)
                {
                    if (idColumnName.StartsWith("_"))
                    {
                        Identifier identifier = new Identifier(idColumnName);
                        selectCommand.PropertyNames.Add(identifier);
                    }
                    else
                    {
                        selectCommand.PropertyNames.Add((Identifier)Expression.Parse(idColumnName));
                    }
                }

                if (returningColumnNames != null)
                {
                    foreach (string s in returningColumnNames)
                    {
                        // A returning name equal to the id column was already added above, so it
                        // is not requested twice; the comparison is case-sensitive.
                        if (s != idColumnName || idColumnName == null)
                        {
                            if (s.StartsWith("_"))
                            {
                                Identifier identifier = new Identifier(s);
                                selectCommand.PropertyNames.Add(identifier);
                            }
                            else
                            {
                                selectCommand.PropertyNames.Add((Identifier)Expression.Parse(s));
                            }
                        }
                    }
                }

                fdoFeatureReader = selectCommand.Execute();
                // The class definition supplies each column's DataType for GetValue; the cast to
                // DataPropertyDefinition means every returning name and the id column must be data
                // properties.
                PropertyDefinitionCollection columns = fdoFeatureReader.GetClassDefinition().Properties;

                while (fdoFeatureReader.ReadNext())
                {
                    DataRow newRow = dataTable.NewRow();
                    byte[] fgf = fdoFeatureReader.GetGeometry(geometryColumnName);

                    // Attribute values are stored as strings through GetValue, so a null value in
                    // the source becomes an empty string.
                    if (returningNames != null && returningNames.Count != 0)
                    {
                        foreach (string attributeName in returningNames)
                        {
                            DataType dataType = ((DataPropertyDefinition)columns[attributeName]).DataType;
                            string value = GetValue(fdoFeatureReader, attributeName, dataType);
                            newRow[attributeName] = value;
                        }
                    }
                    string idAsProperty = null;
                    if (idColumnName != null)
                    {
                        idAsProperty = GetValue(fdoFeatureReader, idColumnName, ((DataPropertyDefinition)columns[idColumnName]).DataType);
                    }
                    else
                    {
                        // Without an id column each row gets a new GUID, so the same feature gets
                        // a different id on every call.
                        idAsProperty = Guid.NewGuid().ToString();
                    }
                    IGeometry fgfGeometry = geometryFactory.CreateGeometryFromFgf(fgf);

                    try
                    {
                        // The first choice is a direct FGF-to-WKB conversion with the shared
                        // factory.
                        byte[] wkb = geometryFactory.GetWkb(fgfGeometry);
                        newRow["wkb"] = wkb;
                    }
                    catch (Exception)
                    {
                        // The fallback rewrites the WKT text. The type tag is the text before the
                        // character just ahead of the first '(': for "T (1 2)" index is 2 and the
                        // tag is "T". Only a multipoint gets that tag replaced by MULTIPOINT and
                        // is rebuilt; any other type throws.
                        string geometryText = fgfGeometry.Text;
                        int index = geometryText.IndexOf('(');
                        string shapeType = geometryText.Substring(0, index - 1);
                        if (fgfGeometry.DerivedType == GeometryType.GeometryType_MultiPoint)
                        {
                            geometryText = geometryText.Replace(shapeType, "MULTIPOINT");
                        }
                        else
                        {
                            throw new Exception("Do not recognize shape type.");
                        }
                        IGeometry fgfGeometry2 = geometryFactory.CreateGeometry(geometryText);
                        byte[] wkb = geometryFactory.GetWkb(fgfGeometry2);
                        newRow["wkb"] = wkb;
                        // Only the rebuilt geometry is disposed here; the original one is disposed
                        // after its row is added.
                        fgfGeometry2.Dispose();
                    }
                    newRow["FeatureIdAsProperty"] = idAsProperty;
                    dataTable.Rows.Add(newRow);
                    fgfGeometry.Dispose();
                }
            }
            finally
            {
                // Reader and command are disposed even when a row fails, and the partly filled
                // table is then lost along with the exception.
                if (selectCommand != null)
                    selectCommand.Dispose();
                if (fdoFeatureReader != null)
                    fdoFeatureReader.Dispose();
            }
            return dataTable;
        }

        private string GetValue(IFeatureReader reader, string columnName, DataType dataType)
        {
            // Turns one column of the current row into text by its FDO data type. A null value
            // gives an empty string, numbers and dates use the current culture's ToString, Decimal
            // is read through GetDouble, and BLOB, CLOB and unlisted types also give an empty
            // string.
            string value = string.Empty;
            if (reader.IsNull(columnName))
                return value;
            switch (dataType)
            {
                case DataType.DataType_Boolean:
                    value = reader.GetBoolean(columnName).ToString();
                    break;
                case DataType.DataType_Byte:
                    value = reader.GetByte(columnName).ToString();
                    break;
                case DataType.DataType_DateTime:
                    value = reader.GetDateTime(columnName).ToString();
                    break;
                case DataType.DataType_Decimal:
                    value = reader.GetDouble(columnName).ToString();
                    break;
                case DataType.DataType_Double:
                    value = reader.GetDouble(columnName).ToString();
                    break;
                case DataType.DataType_Int16:
                    value = reader.GetInt16(columnName).ToString();
                    break;
                case DataType.DataType_Int32:
                    value = reader.GetInt32(columnName).ToString();
                    break;
                case DataType.DataType_Int64:
                    value = reader.GetInt64(columnName).ToString();
                    break;
                case DataType.DataType_Single:
                    value = reader.GetSingle(columnName).ToString();
                    break;
                case DataType.DataType_String:
                    value = reader.GetString(columnName).ToString();
                    break;
                case DataType.DataType_BLOB:
                    break;
                case DataType.DataType_CLOB:
                    break;
                default:
                    break;
            }
            return value;
        }

        #region attributes
        /// <summary>
        /// Open sets these to the resolved names and the query methods read them; idColumnName may
        /// stay null.
        /// </summary>
        protected string providerName;
        protected string connectionString;
        protected string featureSchemaName;
        protected string featureClassName;
        protected string geometryColumnName;
        protected string idColumnName;
        protected FgfGeometryFactory geometryFactory;
        /// <summary>
        /// The live connection is not serialized, so a deserialized instance holds a null
        /// connection until Open runs again.
        /// </summary>
        [NonSerialized()]
        protected IConnection fdoConnection;
        #endregion attributes
    }
}
