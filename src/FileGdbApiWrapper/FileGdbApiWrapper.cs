/*
 * Wraps the Esri File Geodatabase API for one table of one file geodatabase, turning its rows into
 * ThinkGeo features and features back into rows. Geodatabase and table handles open lazily and
 * live in two static caches, one keyed by path and one keyed by the opened geodatabase, so every
 * instance pointing at the same path and table shares one handle. Cache lookups and table access
 * run under one static lock. Reads search the table and pass each row through ConvertRowToFeature,
 * which copies geometry out of the Esri shape buffer into a byte array and reads attributes as
 * strings. Writes go the other way through ConvertFeatureToShapeBuffer and InsertColumnValues, and
 * Close releases the shared table and, once no cached tables remain, the database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Esri.FileGDB;

namespace FileGdbApiWrapper
{
    public class FileGdbApiWrapper
    {
        /// <summary>
        /// Path of the geodatabase directory. It is the key into the static geodatabase cache and
        /// the base for the temporary copy that EditColumnName makes.
        /// </summary>
        [Obfuscation]
        private string pathName;
        /// <summary>
        /// Table or feature class name. It is the key into the per-database table cache and,
        /// prefixed with a backslash, the dataset path for definition lookups.
        /// </summary>
        [Obfuscation]
        private string tableName;
        /// <summary>
        /// Field used as the feature Id and in generated where clauses of the form name = id. When
        /// empty, ConvertRowToFeature leaves the feature Id unset.
        /// </summary>
        [Obfuscation]
        private string featureIdColumn;
        /// <summary>
        /// Column list set each time GetColumns runs and read by GetFieldType, which calls
        /// GetColumns only while this is still null.
        /// </summary>
        [Obfuscation]
        private Collection<ThinkGeo.MapSuite.Core.FeatureSourceColumn> featureSourceColumns;
        /// <summary>
        /// One lock shared by all instances and static members. C# locks are reentrant for the same
        /// thread, so nested locking such as GetGeodatatable calling GetGeodatabase, or
        /// AddColumnName calling GetFieldNames, does not deadlock.
        /// </summary>
        private static Object locker = new Object();
        /// <summary>
        /// Open geodatabases keyed by the exact path string, so two spellings of the same directory
        /// get separate handles.
        /// </summary>
        private static ConcurrentDictionary<String, Geodatabase> geodatabaseCaches = new ConcurrentDictionary<string, Geodatabase>();
        /// <summary>
        /// Open tables, grouped by the geodatabase instance and then keyed by table name. The inner
        /// dictionary is a plain Dictionary and is only read or changed inside locker.
        /// </summary>
        private static ConcurrentDictionary<Geodatabase, Dictionary<String, Table>> geodatatableCaches = new ConcurrentDictionary<Geodatabase, Dictionary<String, Table>>();

        /// <summary>
        /// With no feature Id column, features built by this instance get no Id from their rows.
        /// </summary>
        public FileGdbApiWrapper(string pathName, string tableName)
            : this(pathName, tableName, string.Empty)
        {
        }

        /// <summary>
        /// Only stores the settings; the geodatabase and table are opened by the first method that
        /// needs them.
        /// </summary>
        public FileGdbApiWrapper(string pathName, string tableName, string featureIdColumn)
        {
            this.featureIdColumn = featureIdColumn;
            this.pathName = pathName;
            this.tableName = tableName;
        }

        private Geodatabase GetGeodatabase()
        {
            return GetGeodatabase(pathName);
        }

        /// <summary>
        /// Returns the cached geodatabase for the path, or opens and caches it. If Open throws,
        /// nothing is cached and the exception reaches the caller.
        /// </summary>
        private static Geodatabase GetGeodatabase(string pathName)
        {
            lock (locker)
            {
                if (geodatabaseCaches.ContainsKey(pathName)) return geodatabaseCaches[pathName];
                var geodatabase = Geodatabase.Open(pathName);
                geodatabaseCaches[pathName] = geodatabase;
                return geodatabase;
            }
        }

        private Table GetGeodatatable()
        {
            return GetGeodatatable(pathName, tableName);
        }

        /// <summary>
        /// Resolves the geodatabase first, so opening a table also caches its database. A missing
        /// or null table dictionary for that database is replaced by a new empty one before the
        /// lookup.
        /// </summary>
        private static Table GetGeodatatable(string pathName, string tableName)
        {
            lock (locker)
            {
                var geodatabase = GetGeodatabase(pathName);
                Dictionary<string, Table> geodatatables = null;
                if (!geodatatableCaches.ContainsKey(geodatabase) || geodatatableCaches[geodatabase] == null)
                {
                    geodatatables = new Dictionary<string, Table>();
                    geodatatableCaches[geodatabase] = geodatatables;
                }
                else
                {
                    geodatatables = geodatatableCaches[geodatabase];
                }
                // A cached table is returned as is; if OpenTable throws, nothing is added to the
                // cache.
                if (geodatatables.ContainsKey(tableName)) return geodatatables[tableName];
                var table = geodatabase.OpenTable(tableName);
                geodatatables[tableName] = table;
                return table;
            }
        }

        public static void CreateFileGeoDatabase(string fileGeoDatabasePathName)
        {
            // The new geodatabase is closed at once and not cached, so the first later access
            // opens it again through GetGeodatabase.
            lock (locker) Geodatabase.Create(fileGeoDatabasePathName).Close();
        }

        /// <summary>
        /// Builds the table definition from the XML template with name and shape type substituted,
        /// then adds one field per column by filling in the column template. The geodatabase is
        /// opened through the cache and stays open; the new table is closed at the end and is not
        /// cached.
        /// </summary>
        public static void CreateTable(string fileGeoDatabasePathName, string tableName, ThinkGeo.MapSuite.Core.WellKnownType wellKnownType, IEnumerable<ThinkGeo.MapSuite.Core.FeatureSourceColumn> columns)
        {
            lock (locker)
            {
                var geodatabase = GetGeodatabase(fileGeoDatabasePathName);
                // A type with no geometry mapping yields the text "invalid", which goes into the
                // template unchanged.
                var shapeType = GetShapeTypeFromWellKnownType(wellKnownType);
                var xmlTemplate = Templates.XmlTemplate.Replace("%Name%", tableName).Replace("%ShapeType%", shapeType);
                var table = geodatabase.CreateTable(xmlTemplate);

                foreach (var column in columns)
                {
                    // Each column starts from a fresh copy of the column template with only its
                    // name substituted; type, length and default are then set through XPath.
                    var xmlColumn = Templates.ColumnTemplate.Replace("%Name%", column.ColumnName);
                    var xmlDocument = new System.Xml.XmlDocument();
                    xmlDocument.Load(new System.IO.StringReader(xmlColumn));
                    var xmlNode = xmlDocument.SelectSingleNode("//Type");
                    // Throws ArgumentException for an unsupported TypeName; fields added for
                    // earlier columns stay in the table.
                    var type = GetEsriFieldTypeString(column.TypeName);
                    xmlNode.InnerText = type;
                    xmlNode = xmlDocument.SelectSingleNode("//Length");
                    // MaxLength is written for every field type, not only strings.
                    xmlNode.InnerText = column.MaxLength.ToString();
                    // Date fields get the default 0001-01-01T00:00:00, typed by setting the first
                    // attribute of the DefaultValue element to xs:dateTime.
                    if (type == "esriFieldTypeDate")
                    {
                        xmlNode = xmlDocument.SelectSingleNode("//DefaultValue");
                        xmlNode.Attributes[0].Value = "xs:dateTime";
                        xmlNode.InnerText = "0001-01-01T00:00:00";
                    }
                    // Serializes the edited document back to an XML string, the form that AddField
                    // takes.
                    var stringWriter = new System.IO.StringWriter();
                    var xmlWriter = new System.Xml.XmlTextWriter(stringWriter);
                    xmlDocument.WriteTo(xmlWriter);
                    table.AddField(stringWriter.ToString());
                }

                // The table is closed here; later access opens it again through GetGeodatatable.
                table.Close();
            }
        }

        /// <summary>
        /// Adds the field only when no field with exactly this name exists, since
        /// Collection.Contains compares case-sensitively, so repeating the call is a no-op. The
        /// definition comes from GetFieldStringByFeatureSourceColumn, which maps fewer types than
        /// CreateTable.
        /// </summary>
        public void AddColumnName(ThinkGeo.MapSuite.Core.FeatureSourceColumn column)
        {
            lock (locker)
            {
                var table = GetGeodatatable();
                var columnNames = GetFieldNames(pathName, tableName);
                if (!columnNames.Contains(column.ColumnName))
                {
                    var fieldString = GetFieldStringByFeatureSourceColumn(column);
                    table.AddField(fieldString);
                }
            }
        }

        /// <summary>
        /// Deletes the field only if a field with exactly this name exists; an unknown name is
        /// silently ignored.
        /// </summary>
        public void DeleteColumnName(string columnName)
        {
            lock (locker)
            {
                var table = GetGeodatatable();
                var columnNames = GetFieldNames(pathName, tableName);
                if (columnNames.Contains(columnName))
                {
                    table.DeleteField(columnName);
                }
            }
        }

        /// <summary>
        /// Replaces a column by copying the geodatabase files to a sibling "temp_" directory,
        /// dropping the old field and every row from the live table, adding the new column, then
        /// reinserting every row read from the copy. The copy must be taken before DeleteField so
        /// it still holds the original rows. The finally block closes the copy and removes the
        /// temporary directory whether or not a step throws.
        /// </summary>
        public void EditColumnName(string oldColumnName, ThinkGeo.MapSuite.Core.FeatureSourceColumn newColumn)
        {
            lock (locker)
            {
                var tempPrefix = "temp_";
                var dbName = System.IO.Path.GetFileName(pathName);
                // Example: a database at x\roads.gdb is copied into x\temp_roads.gdb.
                var newPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pathName), tempPrefix + dbName);
                Geodatabase newDatabase = null;
                try
                {
                    System.IO.Directory.CreateDirectory(newPath);
                    var databaseDirectory = new System.IO.DirectoryInfo(pathName);
                    // Copies only the top-level files, since GetFiles does not recurse. File.Copy
                    // without overwrite throws if a file of that name is already in the temporary
                    // directory.
                    foreach (var fileInfo in databaseDirectory.GetFiles())
                    {
                        System.IO.File.Copy(fileInfo.FullName, System.IO.Path.Combine(newPath, fileInfo.Name));
                    }

                    newDatabase = Geodatabase.Open(newPath);
                    var sourceTable = newDatabase.OpenTable(tableName);
                    // The live table is the shared cached handle, so every instance on this path
                    // and table sees the dropped field and emptied rows.
                    var table = GetGeodatatable();
                    table.DeleteField(oldColumnName);

                    // The bulk delete runs in load-only mode under a write lock; both are released
                    // before AddColumnName changes the schema.
                    table.LoadOnlyMode(true);
                    table.SetWriteLock();
                    foreach (var row in table.Search("*", "", RowInstance.Recycle))
                    {
                        table.Delete(row);
                    }

                    table.LoadOnlyMode(false);
                    table.FreeWriteLock();
                    AddColumnName(newColumn);

                    // Rows read from the copy carry the old field layout; each is passed to Insert
                    // on the live table under a fresh load-only write lock.
                    table.LoadOnlyMode(true);
                    table.SetWriteLock();
                    foreach (var row in sourceTable.Search("*", "", RowInstance.Recycle))
                    {
                        table.Insert(row);
                    }

                    table.LoadOnlyMode(false);
                    table.FreeWriteLock();
                }
                finally
                {
                    if (newDatabase != null) newDatabase.Close();
                    // Recursive delete removes every copied file along with the directory.
                    System.IO.Directory.Delete(newPath, true);
                }
            }
        }

        /// <summary>
        /// Reads the feature class definition XML and maps its ShapeType to WellKnownType by
        /// stripping the "esriGeometry" prefix and renaming Polyline to Line. Example:
        /// esriGeometryPolyline becomes "Line" and parses to WellKnownType.Line;
        /// esriGeometryPolygon becomes Polygon. Any exception, including a dataset with no feature
        /// class definition or a name with no enum member, returns Invalid.
        /// </summary>
        public ThinkGeo.MapSuite.Core.WellKnownType GetWellKnownType()
        {
            try
            {
                var geodatabase = GetGeodatabase();
                string datasetDefinition = string.Empty;
                lock (locker)
                {
                    // The dataset path is root-relative, a backslash followed by the table name.
                    // Only this call is locked here because GetGeodatabase takes the lock itself.
                    datasetDefinition = geodatabase.GetDatasetDefinition(@"\" + tableName, "Feature Class");
                }
                var shapeTypeName = System.Xml.Linq.XElement.Parse(datasetDefinition).Element("ShapeType").Value.Replace("esriGeometry", string.Empty).Replace("Polyline", "Line");
                return (ThinkGeo.MapSuite.Core.WellKnownType)Enum.Parse(typeof(ThinkGeo.MapSuite.Core.WellKnownType), shapeTypeName);
            }
            catch
            {
                return ThinkGeo.MapSuite.Core.WellKnownType.Invalid;
            }
        }

        /// <summary>
        /// Takes the WKT text under SpatialReference/WKT in the feature class definition and
        /// converts it to a proj4 string. Any exception, such as a missing element or a failed
        /// conversion, returns null.
        /// </summary>
        public string GetInternalProj4ProjectionParametersString()
        {
            try
            {
                var geodatabase = GetGeodatabase();
                string datasetDefinition = string.Empty;
                lock (locker)
                {
                    datasetDefinition = geodatabase.GetDatasetDefinition(@"\" + tableName, "Feature Class");
                }

                var wkt = System.Xml.Linq.XElement.Parse(datasetDefinition).Element("SpatialReference").Element("WKT").Value;
                return ThinkGeo.MapSuite.Core.Proj4Projection.ConvertPrjToProj4(wkt);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Single and multi variants share one Esri shape type: Line and Multiline map to polyline,
        /// Polygon and Multipolygon to polygon. Any other type keeps "invalid".
        /// </summary>
        private static string GetShapeTypeFromWellKnownType(ThinkGeo.MapSuite.Core.WellKnownType wellKnownType)
        {
            var shapeType = "invalid";
            switch (wellKnownType)
            {
                case ThinkGeo.MapSuite.Core.WellKnownType.Line:
                case ThinkGeo.MapSuite.Core.WellKnownType.Multiline: shapeType = @"esriGeometryPolyline"; break;
                case ThinkGeo.MapSuite.Core.WellKnownType.Point: shapeType = @"esriGeometryPoint"; break;
                case ThinkGeo.MapSuite.Core.WellKnownType.Multipoint: shapeType = @"esriGeometryMultipoint"; break;
                case ThinkGeo.MapSuite.Core.WellKnownType.Polygon:
                case ThinkGeo.MapSuite.Core.WellKnownType.Multipolygon: shapeType = @"esriGeometryPolygon"; break;
            }

            return shapeType;
        }

        public void Open()
        {

        }

        /// <summary>
        /// The caches are static, so this releases the table for every instance on the same path
        /// and table name; when that leaves its database with no cached tables, the database is
        /// closed and dropped too. The next call reopens both through the caches.
        /// </summary>
        public void Close()
        {
            DisposeGeodatatable(pathName, tableName);
        }

        /// <summary>
        /// Returns every field name the table reports, in field order; the table is opened and
        /// cached if needed.
        /// </summary>
        public static Collection<String> GetFieldNames(string gdbPath, string tableName)
        {
            lock (locker)
            {
                Table table = GetGeodatatable(gdbPath, tableName);

                Collection<string> columnNames = new Collection<string>();

                for (int i = 0; i < table.FieldInformation.Count; i++)
                {
                    columnNames.Add(table.FieldInformation.GetFieldName(i));
                }

                return columnNames;
            }
        }

        /// <summary>
        /// For each feature dataset at the root, collects its feature classes and then its tables,
        /// then appends root-level feature classes and tables. Names are kept exactly as
        /// GetChildDatasets returns them.
        /// </summary>
        public static Collection<String> GetTableNames(string gdbPath)
        {
            lock (locker)
            {
                var geodatabase = GetGeodatabase(gdbPath);
                var names = new List<string>();
                var datasetnames = geodatabase.GetChildDatasets(@"\", "Feature Dataset");

                foreach (var item in datasetnames)
                {
                    names.AddRange(geodatabase.GetChildDatasets(item, "Feature Class"));
                    names.AddRange(geodatabase.GetChildDatasets(item, "Table"));
                }

                names.AddRange(geodatabase.GetChildDatasets(@"\", "Feature Class"));
                names.AddRange(geodatabase.GetChildDatasets(@"\", "Table"));

                return new Collection<string>(names);
            }
        }

        /// <summary>
        /// Returns the table extent, or a rectangle of all zeros when any extent coordinate is NaN.
        /// </summary>
        public ThinkGeo.MapSuite.Core.RectangleShape GetBoundingBox()
        {
            lock (locker)
            {
                var boundingBox = new ThinkGeo.MapSuite.Core.RectangleShape(0, 0, 0, 0);
                Table table = GetGeodatatable();
                if (!(double.IsNaN(table.Extent.xMin) || double.IsNaN(table.Extent.xMax) || double.IsNaN(table.Extent.yMin) || double.IsNaN(table.Extent.yMax)))
                {
                    // Arguments go in as xMin, yMax, xMax, yMin, the upper-left corner followed by
                    // the lower-right.
                    boundingBox = new ThinkGeo.MapSuite.Core.RectangleShape(table.Extent.xMin, table.Extent.yMax, table.Extent.xMax, table.Extent.yMin);
                }

                return boundingBox;
            }
        }

        /// <summary>
        /// Each column's type name is FieldType.ToString(), for example "Integer", which is the
        /// text GetFieldType switches on. The list also replaces the cached featureSourceColumns.
        /// </summary>
        public Collection<ThinkGeo.MapSuite.Core.FeatureSourceColumn> GetColumns()
        {
            lock (locker)
            {
                Table table = GetGeodatatable();

                var columnNames = new Collection<ThinkGeo.MapSuite.Core.FeatureSourceColumn>();
                for (int i = 0; i < table.FieldInformation.Count; i++)
                {
                    string columnName = table.FieldInformation.GetFieldName(i);
                    FieldType esriFieldType = table.FieldInformation.GetFieldType(i);
                    int maxLength = table.FieldInformation.GetFieldLength(i);
                    columnNames.Add(new ThinkGeo.MapSuite.Core.FeatureSourceColumn(columnName, esriFieldType.ToString(), maxLength));
                }

                featureSourceColumns = columnNames;
                return columnNames;
            }
        }

        /// <summary>
        /// Skip and Take apply to rows before rows with null geometry are dropped, so a page can
        /// hold fewer than takeCount features. Example: startIndex 10 and takeCount 5 read
        /// zero-based rows 10 to 14 and keep only those with a shape. A table with no geometry
        /// field gives an empty collection.
        /// </summary>
        public Collection<ThinkGeo.MapSuite.Core.Feature> GetAllFeatures(IEnumerable<string> returningColumnNames, int startIndex, int takeCount)
        {
            lock (locker)
            {
                Table table = GetGeodatatable();
                // Joins the requested names with commas into the subfield list; no names gives
                // "*", meaning all fields.
                var columnNames = SplitStrings(returningColumnNames, ",");
                RowCollection rowCollection = table.Search(columnNames, "", RowInstance.Recycle);
                var features = new Collection<ThinkGeo.MapSuite.Core.Feature>();
                var geometryColumn = GetGeometryColumn(table.FieldInformation);
                if (geometryColumn != string.Empty)
                {
                    foreach (var item in rowCollection.Skip(startIndex).Take(takeCount))
                    {
                        if (!item.IsNull(geometryColumn))
                        {
                            // ConvertRowToFeature gets the original name sequence, not the joined
                            // string, to fill ColumnValues.
                            var feature = ConvertRowToFeature(returningColumnNames, item);
                            features.Add(feature);
                        }
                    }
                }

                return features;
            }
        }

        /// <summary>
        /// Same as the paged overload but over every row; rows with null geometry are still
        /// dropped.
        /// </summary>
        public Collection<ThinkGeo.MapSuite.Core.Feature> GetAllFeatures(IEnumerable<string> returningColumnNames)
        {
            lock (locker)
            {
                Table table = GetGeodatatable();
                var columnNames = SplitStrings(returningColumnNames, ",");
                RowCollection rowCollection = table.Search(columnNames, "", RowInstance.Recycle);
                var features = new Collection<ThinkGeo.MapSuite.Core.Feature>();
                var geometryColumn = GetGeometryColumn(table.FieldInformation);
                if (geometryColumn != string.Empty)
                {
                    foreach (var item in rowCollection)
                    {
                        if (!item.IsNull(geometryColumn))
                        {
                            var feature = ConvertRowToFeature(returningColumnNames, item);
                            features.Add(feature);
                        }
                    }
                }

                return features;
            }
        }

        public Collection<ThinkGeo.MapSuite.Core.Feature> GetFeaturesInsideBoundingBox(ThinkGeo.MapSuite.Core.RectangleShape boundingBox, IEnumerable<string> returningColumnNames)
        {
            var columnNames = SplitStrings(returningColumnNames, ",");

            // Envelope takes xmin, ymin, xmax, ymax, filled from the rectangle's lower-left and
            // upper-right corners.
            var box = new Envelope(boundingBox.LowerLeftPoint.X, boundingBox.LowerLeftPoint.Y, boundingBox.UpperRightPoint.X, boundingBox.UpperRightPoint.Y);
            lock (locker)
            {
                Table table = GetGeodatatable();
                RowCollection rowCollection = table.Search(columnNames, "", box, RowInstance.Recycle);
                var features = new Collection<ThinkGeo.MapSuite.Core.Feature>();
                var geometryColumn = GetGeometryColumn(table.FieldInformation);
                if (geometryColumn != string.Empty)
                {
                    foreach (var item in rowCollection)
                    {
                        if (!item.IsNull(geometryColumn))
                        {
                            var feature = ConvertRowToFeature(returningColumnNames, item);
                            features.Add(feature);
                        }
                    }
                }

                return features;
            }
        }

        /// <summary>
        /// Builds the where clause "column = value" with the value inserted verbatim, so a text
        /// value must already carry its quotes: columnValue 'Main' with column NAME gives NAME =
        /// 'Main'. Unlike GetAllFeatures, rows are not filtered on null geometry.
        /// </summary>
        public Collection<ThinkGeo.MapSuite.Core.Feature> GetFeaturesByColumnValue(string columnName, string columnValue, IEnumerable<string> returningColumnNames)
        {
            var columnNames = SplitStrings(returningColumnNames, ",");
            var result = new Collection<ThinkGeo.MapSuite.Core.Feature>();
            lock (locker)
            {
                Table table = GetGeodatatable();
                foreach (var item in table.Search(columnNames, columnName + " = " + columnValue, RowInstance.Recycle))
                {
                    var feature = ConvertRowToFeature(returningColumnNames, item);
                    result.Add(feature);
                }

                return result;
            }
        }

        /// <summary>
        /// Joins ids into an or-chain: ids 7 and 9 with featureIdColumn OBJECTID give "OBJECTID = 7
        /// or OBJECTID = 9". ids.Count() enumerates the sequence again on each pass, and no ids
        /// gives an empty where string.
        /// </summary>
        public Collection<ThinkGeo.MapSuite.Core.Feature> GetFeaturesByIds(IEnumerable<string> ids, IEnumerable<string> returningColumnNames)
        {
            StringBuilder idsResult = new StringBuilder();
            var i = 0;
            foreach (var id in ids)
            {
                if (i < ids.Count() - 1)
                {
                    idsResult.Append(featureIdColumn + " = " + id + " or ");
                }
                else
                {
                    idsResult.Append(featureIdColumn + " = " + id);
                }

                i++;
            }

            var columnNames = SplitStrings(returningColumnNames, ",");
            var result = new Collection<ThinkGeo.MapSuite.Core.Feature>();
            var where = idsResult.ToString();
            lock (locker)
            {
                Table table = GetGeodatatable();
                foreach (var item in table.Search(columnNames, where, RowInstance.Recycle))
                {
                    var feature = ConvertRowToFeature(returningColumnNames, item);
                    result.Add(feature);
                }

                return result;
            }
        }

        /// <summary>
        /// Returns how many rows the statement's result yields, counted by enumerating it with LINQ
        /// Count.
        /// </summary>
        public int ExecuteNonQuery(string sqlStatement)
        {
            lock (locker)
            {
                var database = GetGeodatabase();
                return database.ExecuteSQL(sqlStatement).Count();
            }
        }

        /// <summary>
        /// Column names come from the first row's field information and are reused for every row;
        /// the converted features and names are handed to LoadDataTable after the lock is released.
        /// No rows gives an empty feature list and no column names.
        /// </summary>
        public System.Data.DataTable ExecuteQuery(string sqlStatement)
        {
            var features = new Collection<ThinkGeo.MapSuite.Core.Feature>();
            var columnNames = new Collection<string>();
            bool isFirst = true;
            lock (locker)
            {
                var database = GetGeodatabase();
                var rowCollection = database.ExecuteSQL(sqlStatement);

                foreach (var item in rowCollection)
                {
                    if (isFirst)
                    {
                        for (int i = 0; i < item.FieldInformation.Count; i++)
                        {
                            columnNames.Add(item.FieldInformation.GetFieldName(i));
                        }
                        isFirst = false;
                    }

                    var feature = ConvertRowToFeature(columnNames, item);
                    features.Add(feature);
                }
            }

            return ThinkGeo.MapSuite.Core.MapEngine.LoadDataTable(features, columnNames);
        }

        /// <summary>
        /// Returns the first result row converted to a Feature with all of its columns, not a
        /// single field value; null when the statement yields no rows.
        /// </summary>
        public object ExecuteScalar(string sqlStatement)
        {
            object tempResult = null;
            bool isFirst = true;
            Collection<string> columnNames = new Collection<string>();
            lock (locker)
            {
                var database = GetGeodatabase();
                RowCollection rowCollection = database.ExecuteSQL(sqlStatement);

                foreach (var item in rowCollection)
                {
                    if (isFirst)
                    {
                        for (int i = 0; i < item.FieldInformation.Count; i++)
                        {
                            columnNames.Add(item.FieldInformation.GetFieldName(i));
                        }
                        isFirst = false;
                    }

                    tempResult = ConvertRowToFeature(columnNames, item);
                    break;
                }
            }

            return tempResult;
        }

        /// <summary>
        /// Searches all fields for the id; if several rows match, the last one's bounding box is
        /// returned, and with none the default RectangleShape is returned. The empty name list
        /// means only geometry and Id are converted.
        /// </summary>
        public ThinkGeo.MapSuite.Core.RectangleShape GetBoundingBoxById(string id)
        {
            lock (locker)
            {
                var rectangleShape = new ThinkGeo.MapSuite.Core.RectangleShape();
                Table table = GetGeodatatable();
                RowCollection rowCollection = table.Search("*", featureIdColumn + "=" + id, RowInstance.Recycle);

                foreach (var item in rowCollection)
                {
                    var feature = ConvertRowToFeature(new Collection<string>(), item);
                    rectangleShape = feature.GetBoundingBox();
                }

                return rectangleShape;
            }
        }

        /// <summary>
        /// Returns the row count the table reports, without enumerating rows.
        /// </summary>
        public int GetCount()
        {
            lock (locker)
            {
                var table = GetGeodatatable();
                return table.RowCount;
            }
        }

        /// <summary>
        /// Returns the shape type of the first row found, then stops; an empty table gives Invalid.
        /// </summary>
        public ThinkGeo.MapSuite.Core.WellKnownType GetFirstFeaturesWellKnownType()
        {
            lock (locker)
            {
                var wellKnownType = ThinkGeo.MapSuite.Core.WellKnownType.Invalid;
                Table table = GetGeodatatable();
                RowCollection rowCollection = table.Search("*", "", RowInstance.Recycle);

                foreach (var item in rowCollection)
                {
                    var feature = ConvertRowToFeature(new Collection<string>(), item);
                    wellKnownType = feature.GetWellKnownType();
                    break;
                }

                return wellKnownType;
            }
        }

        /// <summary>
        /// Example: NAME and POP with "," give "NAME,POP"; a single item gets no separator, and an
        /// empty sequence gives "*". items.Count() enumerates again for each item, so the sequence
        /// must yield the same items each time.
        /// </summary>
        public static string SplitStrings(IEnumerable<string> items, string separator)
        {
            StringBuilder result = new StringBuilder();
            int index = 0;
            foreach (var item in items)
            {
                if (index < items.Count() - 1)
                {
                    result.Append(item + separator);
                }
                else
                {
                    result.Append(item);
                }

                index++;
            }

            if (index == 0) return "*";

            return result.ToString();
        }

        /// <summary>
        /// The type comes from GetFieldType, which reads the cached column list rather than the
        /// row. A null field gives "", and a type with no case below leaves null, which
        /// ConvertRowToFeature skips. Numbers and dates use culture-dependent ToString; OID and
        /// GlobalID read the row's own values regardless of fieldName, and a geometry field gives
        /// its geometry type name.
        /// </summary>
        public string GetColumnValue(Row row, string fieldName)
        {
            string result = null;
            var fieldType = GetFieldType(fieldName);

            if (!row.IsNull(fieldName))
            {
                switch (fieldType)
                {
                    case FieldType.Blob:
                        var byteArray = row.GetBinary(fieldName);
                        // Blobs are Base64 encoded, the same form InsertColumnValues decodes, so
                        // values round-trip.
                        result = Convert.ToBase64String(byteArray.byteArray);
                        // The native buffer is disposed once the Base64 string holds its bytes.
                        byteArray.Dispose();
                        break;
                    case FieldType.Date:
                        result = row.GetDate(fieldName).ToString();
                        break;
                    case FieldType.Double:
                        result = row.GetDouble(fieldName).ToString();
                        break;
                    case FieldType.GUID:
                        result = row.GetGUID(fieldName).ToString();
                        break;
                    case FieldType.Geometry:
                        result = row.GetGeometry().geometryType.ToString();
                        break;
                    case FieldType.GlobalID:
                        result = row.GetGlobalID().ToString();
                        break;
                    case FieldType.SmallInteger:
                        result = row.GetShort(fieldName).ToString();
                        break;
                    case FieldType.Integer:
                        result = row.GetInteger(fieldName).ToString();
                        break;
                    case FieldType.OID:
                        result = row.GetOID().ToString();
                        break;
                    case FieldType.Raster:
                        result = row.GetRaster(fieldName).ToString();
                        break;
                    case FieldType.Single:
                        result = row.GetFloat(fieldName).ToString();
                        break;
                    case FieldType.String:
                        result = row.GetString(fieldName);
                        break;
                    case FieldType.XML:
                        result = row.GetXML(fieldName);
                        break;
                }
            }
            else
            {
                result = "";
            }

            return result;
        }

        /// <summary>
        /// Loads the column list on first use, then compares names case-insensitively with the
        /// invariant culture. The loop does not stop at a match, so the last matching column
        /// decides; an unknown name or type name gives String.
        /// </summary>
        public FieldType GetFieldType(string fieldName)
        {
            if (featureSourceColumns == null)
            {
                featureSourceColumns = GetColumns();
            }

            var fieldType = FieldType.String;
            foreach (var item in featureSourceColumns)
            {
                if (string.Compare(fieldName, item.ColumnName, true, CultureInfo.InvariantCulture) == 0)
                {
                    switch (item.TypeName)
                    {
                        case "SmallInteger":
                            fieldType = FieldType.SmallInteger;
                            break;
                        case "Integer":
                            fieldType = FieldType.Integer;
                            break;
                        case "Single":
                            fieldType = FieldType.Single;
                            break;
                        case "Double":
                            fieldType = FieldType.Double;
                            break;
                        case "String":
                            fieldType = FieldType.String;
                            break;
                        case "Date":
                            fieldType = FieldType.Date;
                            break;
                        case "OID":
                            fieldType = FieldType.OID;
                            break;
                        case "Geometry":
                            fieldType = FieldType.Geometry;
                            break;
                        case "Blob":
                            fieldType = FieldType.Blob;
                            break;
                        case "Raster":
                            fieldType = FieldType.Raster;
                            break;
                        case "GUID":
                            fieldType = FieldType.GUID;
                            break;
                        case "GlobalID":
                            fieldType = FieldType.GlobalID;
                            break;
                        case "XML":
                            fieldType = FieldType.XML;
                            break;
                        default:
                            fieldType = FieldType.String;
                            break;
                    }
                }
            }

            return fieldType;
        }

        /// <summary>
        /// Each id runs in its own try, so a failure is recorded under that id and the rest still
        /// run. Success counts deleted rows, not ids: an id matching two rows adds two and one
        /// matching none adds nothing. The lock is taken per id.
        /// </summary>
        public void ProcessDeleteBuffer(Collection<string> deleteBuffer, ThinkGeo.MapSuite.Core.TransactionResult result)
        {
            if (deleteBuffer.Count == 0) return;

            foreach (var id in deleteBuffer)
            {
                try
                {
                    string where = featureIdColumn + "=" + id;
                    lock (locker)
                    {
                        Table table = GetGeodatatable();
                        var deleteResult = table.Search("*", where, RowInstance.Recycle);
                        foreach (var item in deleteResult)
                        {
                            table.Delete(item);
                            result.TotalSuccessCount++;
                        }
                    }
                }
                catch (Exception e)
                {
                    result.FailureReasons.Add(id, e.Message);
                    result.TotalFailureCount++;
                }
            }
        }

        /// <summary>
        /// The shape is converted before taking the lock. A null shape buffer from an unsupported
        /// geometry type leaves each row's geometry as is while attributes are still written, and
        /// every row matching the where clause is updated.
        /// </summary>
        public void UpdateFeature(string id, ThinkGeo.MapSuite.Core.Feature feature)
        {
            string where = featureIdColumn + " = " + id;
            var shapeBuffer = ConvertFeatureToShapeBuffer(feature);
            lock (locker)
            {
                Table table = GetGeodatatable();
                RowCollection rowCollection = table.Search("*", where, RowInstance.Unique);
                foreach (var item in rowCollection)
                {
                    if (shapeBuffer != null) item.SetGeometry(shapeBuffer);
                    InsertColumnValues(feature.ColumnValues, item);
                    table.Update(item);
                }
            }
        }

        /// <summary>
        /// Keys match field names exactly and case-sensitively; the inner break stops at the first
        /// match, and keys with no matching field are ignored. Text is parsed with Convert in the
        /// current culture, so bad text throws and leaves earlier fields already set on the row.
        /// OID, Geometry and Raster fields have no case and are never written.
        /// </summary>
        public void InsertColumnValues(Dictionary<string, string> columnValues, Row row)
        {
            foreach (var columnValue in columnValues)
            {
                for (int i = 0; i < row.FieldInformation.Count; i++)
                {
                    if (row.FieldInformation.GetFieldName(i) == columnValue.Key)
                    {
                        switch (row.FieldInformation.GetFieldType(i))
                        {
                            case FieldType.Blob:
                                var tempBlob = Convert.FromBase64String(columnValue.Value);
                                // The native buffer is sized to the decoded bytes and its in-use
                                // length set to the full length.
                                var byteArray = new ByteArray((uint)tempBlob.Length);
                                byteArray.byteArray = tempBlob;
                                byteArray.inUseLength = (uint)tempBlob.Length;
                                row.SetBinary(columnValue.Key, byteArray);
                                break;
                            case FieldType.Date:
                                row.SetDate(columnValue.Key, Convert.ToDateTime(columnValue.Value));
                                break;
                            case FieldType.Double:
                                row.SetDouble(columnValue.Key, Convert.ToDouble(columnValue.Value));
                                break;
                            case FieldType.GUID:
                                row.SetGUID(columnValue.Key, new Guid(columnValue.Value));
                                break;
                            case FieldType.GlobalID:
                                row.SetGUID(columnValue.Key, new Guid(columnValue.Value));
                                break;
                            case FieldType.SmallInteger:
                                row.SetShort(columnValue.Key, Convert.ToInt16(columnValue.Value));
                                break;
                            case FieldType.Integer:
                                row.SetInteger(columnValue.Key, Convert.ToInt32(columnValue.Value));
                                break;
                            case FieldType.Single:
                                row.SetFloat(columnValue.Key, Convert.ToSingle(columnValue.Value));
                                break;
                            case FieldType.String:
                                row.SetString(columnValue.Key, columnValue.Value);
                                break;
                            case FieldType.XML:
                                row.SetXML(columnValue.Key, columnValue.Value);
                                break;
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds geometry by copying coordinates from the Esri shape buffer into a new byte
        /// array given to the Feature byte constructor. Every header written is byte 1 followed by
        /// a type code in the next byte, with the next three bytes left zero, then 4-byte counts.
        /// Counts are read from fixed offsets: part or point count at 36, total point count at 40,
        /// part start indexes from 44. Any other geometry type throws.
        /// </summary>
        public ThinkGeo.MapSuite.Core.Feature ConvertShapeBufferToFeature(ShapeBuffer buffer)
        {
            ThinkGeo.MapSuite.Core.Feature result = null;
            switch ((GeometryType)buffer.geometryType)
            {
                case GeometryType.Point:
                    {
                        // 21 bytes: the leading 1, then the buffer's first 20 bytes, which carry
                        // its 4-byte shape type and the 16-byte x and y.
                        var bytes = new byte[21];
                        bytes[0] = 1;
                        Array.Copy(buffer.shapeBuffer, 0, bytes, 1, 20);
                        result = new ThinkGeo.MapSuite.Core.Feature(bytes);
                    }

                    break;
                case GeometryType.Multipoint:
                    {
                        // Each output point gets its own 21-byte header and coordinates, read 16
                        // bytes at a time from offset 40. Example: 3 points give 9 + 63 = 72
                        // bytes, with the second point's header at 30 and its coordinates at 35.
                        int pointCount = BitConverter.ToInt32(buffer.shapeBuffer, 36);
                        var bytes = new byte[9 + pointCount * 21];
                        bytes[0] = 1;
                        bytes[1] = 4;
                        Array.Copy(BitConverter.GetBytes(pointCount), 0, bytes, 5, 4);
                        for (int i = 0; i < pointCount; i++)
                        {
                            int index = 9 + i * 21;
                            bytes[index] = 1;
                            bytes[index + 1] = 1;
                            Array.Copy(buffer.shapeBuffer, 40 + i * 16, bytes, index + 5, 16);
                        }

                        result = new ThinkGeo.MapSuite.Core.Feature(bytes);

                    }

                    break;
                case GeometryType.Polyline:
                    {
                        int ringCount = BitConverter.ToInt32(buffer.shapeBuffer, 36);
                        int pointCount = BitConverter.ToInt32(buffer.shapeBuffer, 40);
                        // With one part, the points start at 48, right after the single part index
                        // at 44. Example: 5 points give 9 + 80 = 89 bytes.
                        if (ringCount == 1)
                        {
                            var bytes = new byte[9 + 16 * pointCount];
                            bytes[0] = 1;
                            bytes[1] = 2;
                            Array.Copy(BitConverter.GetBytes(pointCount), 0, bytes, 5, 4);
                            for (int i = 0; i < pointCount; i++)
                            {
                                Array.Copy(buffer.shapeBuffer, 48 + i * 16, bytes, 9 + i * 16, 16);
                            }

                            result = new ThinkGeo.MapSuite.Core.Feature(bytes);
                        }
                        else
                        {
                            // Each part gets a 9-byte header plus 16 bytes per point. Example: 2
                            // parts, 7 points, part starts 0 and 3 give 9 + 18 + 112 = 139 bytes;
                            // the first part's header sits at 9 with 3 points copied from offset
                            // 52.
                            var bytes = new byte[9 + 9 * ringCount + pointCount * 16];
                            bytes[0] = 1;
                            bytes[1] = 5;
                            Array.Copy(BitConverter.GetBytes(ringCount), 0, bytes, 5, 4);
                            int offset = 0;
                            // Writes every part except the last; part i-1 ends where part i
                            // starts, read from 44 + 4i, and offset counts the points written so
                            // far.
                            for (int i = 1; i < ringCount; i++)
                            {
                                int nextPartStart = BitConverter.ToInt32(buffer.shapeBuffer, 44 + i * 4);
                                int index = 9 + (i - 1) * 9 + offset * 16;
                                bytes[index] = 1;
                                bytes[index + 1] = 2;
                                Array.Copy(BitConverter.GetBytes(nextPartStart - offset), 0, bytes, index + 5, 4);
                                for (int j = 0; j < nextPartStart - offset; j++)
                                {
                                    Array.Copy(buffer.shapeBuffer, 44 + ringCount * 4 + offset * 16 + j * 16, bytes, index + 9 + j * 16, 16);
                                }

                                offset = nextPartStart;
                            }

                            // The last part takes the remaining points, copied from the end of the
                            // buffer into the array's tail. In the example above, finalCount is 4
                            // and finalIndex is 139 - 9 - 64 = 66.
                            var finalCount = pointCount - offset;
                            var finalIndex = bytes.Length - 9 - finalCount * 16;
                            bytes[finalIndex] = 1;
                            bytes[finalIndex + 1] = 2;
                            Array.Copy(BitConverter.GetBytes(finalCount), 0, bytes, finalIndex + 5, 4);
                            for (int i = 0; i < finalCount; i++)
                            {
                                Array.Copy(buffer.shapeBuffer, buffer.shapeBuffer.Length - finalCount * 16 + i * 16, bytes, finalIndex + 9 + i * 16, 16);
                            }

                            result = new ThinkGeo.MapSuite.Core.Feature(bytes);
                        }
                    }

                    break;
                // One header and ring count, then each ring as a 4-byte point count followed by
                // its points, with no per-ring header. Example: 2 rings, 9 points, part starts 0
                // and 5 give 9 + 8 + 144 = 161 bytes, with rings of 5 and 4 points.
                case GeometryType.Polygon:
                    {
                        int count = BitConverter.ToInt32(buffer.shapeBuffer, 36);
                        int pointCount = BitConverter.ToInt32(buffer.shapeBuffer, 40);
                        var bytes = new byte[9 + 4 * count + 16 * pointCount];
                        bytes[0] = 1;
                        bytes[1] = 3;
                        Array.Copy(BitConverter.GetBytes(count), 0, bytes, 5, 4);
                        // start points to the first coordinate, right after the part index array.
                        int start = 44 + count * 4;
                        int partStart = 0;
                        var offset = 9;
                        for (int i = 0; i < count; i++)
                        {
                            var ringPointCount = 0;
                            // A ring's size is the gap to the next part start; the last ring takes
                            // the total point count minus its own start.
                            if (i < count - 1)
                            {
                                var nextPartStart = BitConverter.ToInt32(buffer.shapeBuffer, 44 + (i + 1) * 4);
                                ringPointCount = nextPartStart - partStart;
                                partStart = nextPartStart;
                            }
                            else
                            {
                                ringPointCount = pointCount - BitConverter.ToInt32(buffer.shapeBuffer, 44 + i * 4);
                            }

                            Array.Copy(BitConverter.GetBytes(ringPointCount), 0, bytes, offset, 4);
                            for (int j = 0; j < ringPointCount; j++)
                            {
                                var x = BitConverter.ToDouble(buffer.shapeBuffer, start);
                                start += 8;
                                var y = BitConverter.ToDouble(buffer.shapeBuffer, start);
                                start += 8;
                                Array.Copy(BitConverter.GetBytes(x), 0, bytes, offset + 4 + j * 16, 8);
                                Array.Copy(BitConverter.GetBytes(y), 0, bytes, offset + 4 + j * 16 + 8, 8);
                            }

                            offset += 4 + 16 * ringPointCount;
                        }

                        result = new ThinkGeo.MapSuite.Core.Feature(bytes);
                    }

                    break;
                default:
                    throw new Exception("Didn't support this shape type.");
            }

            return result;
        }

        /// <summary>
        /// Builds the Esri shape buffer for a feature's shape. Each Parts array holds the starting
        /// point index of each part within the concatenated point list. Any type not handled below
        /// returns null, which UpdateFeature treats as leaving the geometry unchanged.
        /// </summary>
        public ShapeBuffer ConvertFeatureToShapeBuffer(ThinkGeo.MapSuite.Core.Feature feature)
        {
            ShapeBuffer buffer = null;
            var wellKnownType = feature.GetWellKnownType();
            switch (wellKnownType)
            {
                case ThinkGeo.MapSuite.Core.WellKnownType.Point:
                    {
                        var point = (ThinkGeo.MapSuite.Core.PointShape)feature.GetShape();
                        var pointBuffer = new PointShapeBuffer();
                        pointBuffer.Setup(ShapeType.Point);
                        pointBuffer.point = new Point(point.X, point.Y);
                        buffer = pointBuffer;
                    }

                    break;
                case ThinkGeo.MapSuite.Core.WellKnownType.Line:
                    {
                        var line = (ThinkGeo.MapSuite.Core.LineShape)feature.GetShape();

                        var lineBuffer = new MultiPartShapeBuffer();
                        lineBuffer.Setup(ShapeType.Polyline, 1, line.Vertices.Count);
                        lineBuffer.Parts = new int[1] { 0 };
                        lineBuffer.Points = ConvertVerticesToPoints(line.Vertices);
                        lineBuffer.CalculateExtent();
                        buffer = lineBuffer;
                    }

                    break;
                case ThinkGeo.MapSuite.Core.WellKnownType.Polygon:
                    {
                        var polygon = (ThinkGeo.MapSuite.Core.PolygonShape)feature.GetShape();
                        var polygonBuffer = new MultiPartShapeBuffer();
                        // The outer ring is part 0, followed by each inner ring. Example: an outer
                        // ring of 5 vertices and inner rings of 4 and 4 give parts 0, 5, 9 over 13
                        // points.
                        int partCount = polygon.InnerRings.Count + 1;
                        int pointCount = polygon.OuterRing.Vertices.Count;
                        var parts = new int[partCount];
                        parts[0] = 0;
                        if (partCount > 1) parts[1] = pointCount;
                        int index = 2;
                        // parts[1] already marks the first inner ring, so each pass adds inner
                        // ring i's size and records where inner ring i+1 starts; the loop stops
                        // one short because the last inner ring starts no further part.
                        for (int i = 0; i < polygon.InnerRings.Count - 1; i++)
                        {
                            pointCount += polygon.InnerRings[i].Vertices.Count;
                            parts[index] = pointCount;
                            index++;
                        }

                        var points = new List<Point>();
                        foreach (var point in polygon.OuterRing.Vertices)
                        {
                            points.Add(new Point(point.X, point.Y));
                        }

                        foreach (var ring in polygon.InnerRings)
                        {
                            foreach (var point in ring.Vertices)
                            {
                                points.Add(new Point(point.X, point.Y));
                            }
                        }

                        polygonBuffer.Setup(ShapeType.Polygon, partCount, points.Count);
                        polygonBuffer.Parts = parts;
                        polygonBuffer.Points = points.ToArray();
                        polygonBuffer.CalculateExtent();
                        buffer = polygonBuffer;
                    }

                    break;
                case ThinkGeo.MapSuite.Core.WellKnownType.Multipoint:
                    {
                        var multipoint = (ThinkGeo.MapSuite.Core.MultipointShape)feature.GetShape();
                        var multipointBuffer = new MultiPointShapeBuffer();
                        List<Point> points = new List<Point>();
                        foreach (var item in multipoint.Points)
                        {
                            points.Add(new Point(item.X, item.Y));
                        }

                        multipointBuffer.Setup(ShapeType.Multipoint, multipoint.Points.Count);
                        multipointBuffer.Points = points.ToArray();
                        multipointBuffer.CalculateExtent();
                        buffer = multipointBuffer;
                    }

                    break;
                case ThinkGeo.MapSuite.Core.WellKnownType.Multiline:
                    {
                        var multiLine = (ThinkGeo.MapSuite.Core.MultilineShape)feature.GetShape();
                        var multilineBuffer = new MultiPartShapeBuffer();
                        var points = new List<Point>();
                        var parts = new int[multiLine.Lines.Count];
                        parts[0] = 0;
                        // After each line except the last, the running point count becomes the
                        // start of the next line. Example: lines of 3 and 2 vertices give parts 0,
                        // 3 over 5 points.
                        int index = 1;
                        foreach (var line in multiLine.Lines)
                        {
                            foreach (var point in line.Vertices)
                            {
                                points.Add(new Point(point.X, point.Y));
                            }

                            if (index < multiLine.Lines.Count)
                            {
                                parts[index] = points.Count;
                            }

                            index++;
                        }

                        multilineBuffer.Setup(ShapeType.Polyline, multiLine.Lines.Count, points.Count);
                        multilineBuffer.Points = points.ToArray();
                        multilineBuffer.Parts = parts;
                        multilineBuffer.CalculateExtent();
                        buffer = multilineBuffer;
                    }

                    break;
                case ThinkGeo.MapSuite.Core.WellKnownType.Multipolygon:
                    {
                        // Every ring of every polygon, outer first then its inner rings, becomes
                        // one part of a single polygon buffer. Example: a polygon of 5 vertices
                        // with a 4-vertex hole, then a polygon of 4, gives parts 0, 5, 9 over 13
                        // points.
                        var multipolygon = (ThinkGeo.MapSuite.Core.MultipolygonShape)feature.GetShape();
                        var multipolygonBuffer = new MultiPartShapeBuffer();
                        var points = new List<Point>();
                        var parts = new List<int>();
                        foreach (var polygon in multipolygon.Polygons)
                        {
                            foreach (var ring in new[] { polygon.OuterRing }.Concat(polygon.InnerRings))
                            {
                                parts.Add(points.Count);
                                points.AddRange(ConvertVerticesToPoints(ring.Vertices));
                            }
                        }

                        multipolygonBuffer.Setup(ShapeType.Polygon, parts.Count, points.Count);
                        multipolygonBuffer.Parts = parts.ToArray();
                        multipolygonBuffer.Points = points.ToArray();
                        multipolygonBuffer.CalculateExtent();
                        buffer = multipolygonBuffer;
                    }

                    break;
            }

            return buffer;
        }

        /// <summary>
        /// Copies x and y of each vertex into a new Point array of the same length and order.
        /// </summary>
        public static Point[] ConvertVerticesToPoints(Collection<ThinkGeo.MapSuite.Core.Vertex> vertexs)
        {
            var points = new Point[vertexs.Count];
            for (int i = 0; i < points.Count(); i++)
            {
                points[i] = new Point(vertexs[i].X, vertexs[i].Y);
            }

            return points;
        }

        /// <summary>
        /// Copies x and y of each point into new vertices in the same order.
        /// </summary>
        public static Collection<ThinkGeo.MapSuite.Core.Vertex> ConvertPointsToVertices(Point[] points)
        {
            var vertexs = new Collection<ThinkGeo.MapSuite.Core.Vertex>();
            for (int i = 0; i < points.Count(); i++)
            {
                vertexs.Add(new ThinkGeo.MapSuite.Core.Vertex(points[i].x, points[i].y));
            }

            return vertexs;
        }

        /// <summary>
        /// Same as the array overload for any sequence, enumerated once.
        /// </summary>
        public static Collection<ThinkGeo.MapSuite.Core.Vertex> ConvertPointsToVertices(IEnumerable<Point> points)
        {
            var vertexs = new Collection<ThinkGeo.MapSuite.Core.Vertex>();
            foreach (var item in points)
            {
                vertexs.Add(new ThinkGeo.MapSuite.Core.Vertex(item.x, item.y));
            }

            return vertexs;
        }

        /// <summary>
        /// Builds geometry only if the row's own fields include a geometry field; otherwise the
        /// feature starts empty. The Id comes from featureIdColumn when it is set, and each
        /// requested column is added unless GetColumnValue returned null; ColumnValues.Add throws
        /// on a repeated name, so the names must be distinct.
        /// </summary>
        public ThinkGeo.MapSuite.Core.Feature ConvertRowToFeature(IEnumerable<string> returningColumnNames, Row row)
        {
            ThinkGeo.MapSuite.Core.Feature result;
            if (!string.IsNullOrEmpty(GetGeometryColumn(row.FieldInformation)))
            {
                result = ConvertShapeBufferToFeature(row.GetGeometry());
            }
            else
            {
                result = new ThinkGeo.MapSuite.Core.Feature();
            }

            if (!string.IsNullOrEmpty(featureIdColumn)) result.Id = GetColumnValue(row, featureIdColumn);

            foreach (var item in returningColumnNames)
            {
                var columnValue = GetColumnValue(row, item);
                if (columnValue != null)
                {
                    result.ColumnValues.Add(item, columnValue);
                }
            }

            return result;
        }

        /// <summary>
        /// Removes and closes the cached table for this path and name; when that leaves the
        /// database with no cached tables, DisposeGeodatabase closes it. Nothing happens when the
        /// path is not cached.
        /// </summary>
        public static void DisposeGeodatatable(string path, string tableName)
        {
            lock (locker)
            {
                if (geodatabaseCaches.ContainsKey(path))
                {
                    var geodatabase = geodatabaseCaches[path];
                    if (geodatatableCaches.ContainsKey(geodatabase))
                    {
                        var geodatatables = geodatatableCaches[geodatabase];
                        if (geodatatables.ContainsKey(tableName))
                        {
                            var oldGeodatatable = geodatatables[tableName];
                            // The entry is removed before Close, so the cache no longer refers to
                            // the table even if Close throws.
                            geodatatables.Remove(tableName);
                            oldGeodatatable.Close();
                        }

                        if (geodatatables.Count == 0)
                        {
                            DisposeGeodatabase(path);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the path's handle from the cache and closes it. Tables opened from it are not
        /// closed here, which is why DisposeGeodatatable calls this only after its last cached
        /// table is gone.
        /// </summary>
        public static void DisposeGeodatabase(string path)
        {
            if (geodatabaseCaches.ContainsKey(path))
            {
                lock (locker)
                {
                    Geodatabase geodatabase = null;
                    geodatabaseCaches.TryRemove(path, out geodatabase);
                    if (geodatabase != null)
                    {
                        geodatabase.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Matches the type name case-insensitively and maps it to the Esri field type text, with
        /// aliases: float becomes Double, int becomes Integer, character becomes String. Any other
        /// name throws ArgumentException.
        /// </summary>
        private static string GetEsriFieldTypeString(string typeName)
        {
            string type = "esriFieldTypeString";

            switch (typeName.ToLowerInvariant())
            {
                case "blob":
                    type = "esriFieldTypeBlob";
                    break;
                case "date":
                    type = "esriFieldTypeDate";
                    break;
                case "double":
                case "float":
                    type = "esriFieldTypeDouble";
                    break;
                case "guid":
                    type = "esriFieldTypeGUID";
                    break;
                case "geometry":
                    type = "esriFieldTypeGeometry";
                    break;
                case "globalid":
                    type = "esriFieldTypeGlobalID";
                    break;
                case "int":
                case "integer":
                    type = "esriFieldTypeInteger";
                    break;
                case "oid":
                    type = "esriFieldTypeOID";
                    break;
                case "raster":
                    type = "esriFieldTypeRaster";
                    break;
                case "single":
                    type = "esriFieldTypeSingle";
                    break;
                case "smallinteger":
                    type = "esriFieldTypeSmallInteger";
                    break;
                case "xml":
                    type = "esriFieldTypeXML";
                    break;
                case "string":
                case "character":
                    type = "esriFieldTypeString";
                    break;
                default:
                    throw new ArgumentException(typeName + " type is not supported by FileGeoDataBase");
            }

            return type;
        }

        /// <summary>
        /// Maps only five type names and falls back to String for every other name, including
        /// Single and SmallInteger, whereas CreateTable throws on unknown names. The text
        /// EsriField.ToString returns is what AddField receives.
        /// </summary>
        private string GetFieldStringByFeatureSourceColumn(ThinkGeo.MapSuite.Core.FeatureSourceColumn column)
        {
            var field = new EsriField();
            field.Name = column.ColumnName;
            field.Length = column.MaxLength;
            switch (column.TypeName.ToLowerInvariant())
            {
                case "string":
                    field.Type = FieldType.String;
                    break;
                case "double":
                    field.Type = FieldType.Double;
                    break;
                case "integer":
                    field.Type = FieldType.Integer;
                    break;
                case "date":
                    field.Type = FieldType.Date;
                    break;
                case "blob":
                    field.Type = FieldType.Blob;
                    break;
                default:
                    field.Type = FieldType.String;
                    break;
            }

            return field.ToString();
        }

        /// <summary>
        /// Returns the first field of type Geometry, or an empty string when there is none; callers
        /// test for the empty string to detect tables without shapes.
        /// </summary>
        private string GetGeometryColumn(Esri.FileGDB.FieldInfo fieldInfo)
        {
            var geometryColumn = string.Empty;
            for (int i = 0; i < fieldInfo.Count; i++)
            {
                if (fieldInfo.GetFieldType(i) == FieldType.Geometry)
                {
                    geometryColumn = fieldInfo.GetFieldName(i);
                    break;
                }
            }

            return geometryColumn;
        }
    }
}
