// Stand-in for Esri's FileGDB .NET API (namespace Esri.FileGDB): a table kept in one DataSet XML file.
// Every call reads the file and every change writes it back, so two Geodatabase objects on one folder
// see each other's changes. Where clauses go to DataTable.Select's expression engine.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Esri.FileGDB
{
    public enum FieldType
    {
        SmallInteger,
        Integer,
        Single,
        Double,
        String,
        Date,
        OID,
        Geometry,
        Blob,
        Raster,
        GUID,
        GlobalID,
        XML
    }

    public enum RowInstance
    {
        Unique,
        Recycle
    }

    public class Table
    {
        private const string TypePrefix = "esriFieldType";
        private readonly string file;

        internal Table(string file)
        {
            this.file = file;
        }

        public FieldInfo FieldInformation
        {
            get { return ReadFields(Load()); }
        }

        public int RowCount
        {
            get { return Load().Tables["Rows"].Rows.Count; }
        }

        public Envelope Extent
        {
            get
            {
                var extent = new Envelope(double.NaN, double.NaN, double.NaN, double.NaN);
                foreach (var row in Search("*", "", RowInstance.Recycle))
                {
                    var shape = row.GetGeometry();
                    if (shape == null) continue;
                    var box = shape.GetExtent();
                    extent = double.IsNaN(extent.xMin) ? box : new Envelope(Math.Min(extent.xMin, box.xMin), Math.Min(extent.yMin, box.yMin), Math.Max(extent.xMax, box.xMax), Math.Max(extent.yMax, box.yMax));
                }

                return extent;
            }
        }

        public void AddField(string fieldDefinition)
        {
            var dataSet = Load();
            AddField(dataSet, XElement.Parse(fieldDefinition));
            Save(file, dataSet);
        }

        public void DeleteField(string fieldName)
        {
            var dataSet = Load();
            var field = dataSet.Tables["Fields"].Select(string.Format("Name = '{0}'", fieldName.Replace("'", "''"))).FirstOrDefault();
            if (field == null) throw new Exception("The field was not found: " + fieldName);
            dataSet.Tables["Rows"].Columns.Remove((string)field["Name"]);
            field.Delete();
            Save(file, dataSet);
        }

        public RowCollection Search(string subFields, string whereClause, RowInstance recycling)
        {
            return Search(subFields, whereClause, null, recycling);
        }

        /// <summary>
        /// recycling is ignored, so each row returned is a new Row; Esri's RowInstance.Recycle
        /// instead reuses one row object for every row of the enumeration.
        /// </summary>
        public RowCollection Search(string subFields, string whereClause, Envelope envelope, RowInstance recycling)
        {
            var dataSet = Load();
            var fields = ReadFields(dataSet);
            foreach (var name in subFields.Split(',').Select(n => n.Trim()).Where(n => n != "*"))
            {
                if (fields.IndexOf(name) < 0) throw new Exception("The field was not found: " + name);
            }

            var rows = dataSet.Tables["Rows"].Select(whereClause ?? "").Select(r => ToRow(fields, r));
            if (envelope != null)
            {
                rows = rows.Where(r =>
                {
                    var shape = r.GetGeometry();
                    return shape != null && shape.GetExtent().Intersects(envelope);
                });
            }

            return new RowCollection(rows);
        }

        public Row CreateRowObject()
        {
            return new Row(FieldInformation);
        }

        public void Insert(Row row)
        {
            var dataSet = Load();
            var fields = ReadFields(dataSet);
            var definition = dataSet.Tables["Definition"].Rows[0];
            var oid = (int)definition["NextOID"];
            definition["NextOID"] = oid + 1;
            var dataRow = dataSet.Tables["Rows"].NewRow();
            // Values go by field name; a value whose field this table lacks goes to the next field the row lacks.
            var missingNames = fields.Names.Where(n => row.FieldInformation.IndexOf(n) < 0).ToList();
            foreach (var name in row.FieldInformation.Names)
            {
                var targetName = fields.IndexOf(name) >= 0 ? name : missingNames.FirstOrDefault();
                if (targetName == null) continue;
                missingNames.Remove(targetName);
                SetValue(dataRow, targetName, row.Values[name]);
            }

            for (var i = 0; i < fields.Count; i++)
            {
                if (fields.GetFieldType(i) == FieldType.OID) dataRow[i] = oid;
                if (fields.GetFieldType(i) == FieldType.GlobalID) dataRow[i] = Guid.NewGuid();
            }

            dataSet.Tables["Rows"].Rows.Add(dataRow);
            Save(file, dataSet);
            var oidName = fields.NameOf(FieldType.OID);
            if (oidName != null && row.FieldInformation.IndexOf(oidName) >= 0) row.Values[oidName] = oid;
        }

        public void Update(Row row)
        {
            var dataSet = Load();
            var dataRow = FindRow(dataSet, row);
            foreach (var name in row.FieldInformation.Names)
            {
                if (dataRow.Table.Columns.Contains(name)) SetValue(dataRow, name, row.Values[name]);
            }

            Save(file, dataSet);
        }

        public void Delete(Row row)
        {
            var dataSet = Load();
            FindRow(dataSet, row).Delete();
            Save(file, dataSet);
        }

        /// <summary>
        /// LoadOnlyMode, SetWriteLock and FreeWriteLock do nothing in this stub. In Esri's API they
        /// switch load-only mode for bulk inserts and take and free the table's write lock.
        /// </summary>
        public void LoadOnlyMode(bool loadOnly)
        {
        }

        public void SetWriteLock()
        {
        }

        public void FreeWriteLock()
        {
        }

        /// <summary>
        /// Does nothing here; Esri's Table.Close closes the table.
        /// </summary>
        public void Close()
        {
        }

        internal RowCollection Change(string whereClause, Dictionary<string, object> assignments)
        {
            var dataSet = Load();
            var fields = ReadFields(dataSet);
            var touched = new List<Row>();
            foreach (var dataRow in dataSet.Tables["Rows"].Select(whereClause ?? ""))
            {
                if (assignments == null)
                {
                    touched.Add(ToRow(fields, dataRow));
                    dataRow.Delete();
                    continue;
                }

                foreach (var assignment in assignments)
                {
                    if (fields.IndexOf(assignment.Key) < 0) throw new Exception("The field was not found: " + assignment.Key);
                    SetValue(dataRow, assignment.Key, assignment.Value);
                }

                touched.Add(ToRow(fields, dataRow));
            }

            Save(file, dataSet);
            return new RowCollection(touched);
        }

        internal DataSet Load()
        {
            var dataSet = new DataSet();
            dataSet.ReadXml(file, XmlReadMode.ReadSchema);
            return dataSet;
        }

        internal static void Save(string file, DataSet dataSet)
        {
            dataSet.AcceptChanges();
            dataSet.WriteXml(file, XmlWriteMode.WriteSchema);
        }

        internal static void AddField(DataSet dataSet, XElement field)
        {
            var name = (string)field.Element("Name");
            var typeName = (string)field.Element("Type");
            var type = (FieldType)Enum.Parse(typeof(FieldType), typeName.Substring(TypePrefix.Length));
            int length;
            int.TryParse((string)field.Element("Length"), out length);
            if (dataSet.Tables["Rows"].Columns.Contains(name)) throw new Exception("The field already exists: " + name);
            dataSet.Tables["Fields"].Rows.Add(name, typeName, length);
            dataSet.Tables["Rows"].Columns.Add(name, GetClrType(type));
        }

        private static Type GetClrType(FieldType type)
        {
            switch (type)
            {
                case FieldType.SmallInteger: return typeof(short);
                case FieldType.Integer:
                case FieldType.OID: return typeof(int);
                case FieldType.Single: return typeof(float);
                case FieldType.Double: return typeof(double);
                case FieldType.Date: return typeof(DateTime);
                case FieldType.GUID:
                case FieldType.GlobalID: return typeof(Guid);
                case FieldType.Blob:
                case FieldType.Geometry:
                case FieldType.Raster: return typeof(byte[]);
                default: return typeof(string);
            }
        }

        private static FieldInfo ReadFields(DataSet dataSet)
        {
            var fields = new FieldInfo();
            foreach (DataRow field in dataSet.Tables["Fields"].Rows)
            {
                fields.Add((string)field["Name"], (FieldType)Enum.Parse(typeof(FieldType), ((string)field["Type"]).Substring(TypePrefix.Length)), (int)field["Length"]);
            }

            return fields;
        }

        private static Row ToRow(FieldInfo fields, DataRow dataRow)
        {
            var row = new Row(fields);
            foreach (var name in fields.Names)
            {
                row.Values[name] = dataRow[name] == DBNull.Value ? null : dataRow[name];
            }

            return row;
        }

        private static void SetValue(DataRow dataRow, string name, object value)
        {
            var column = dataRow.Table.Columns[name];
            if (value == null) dataRow[column] = DBNull.Value;
            else if (column.DataType.IsInstanceOfType(value)) dataRow[column] = value;
            else if (column.DataType == typeof(Guid)) dataRow[column] = new Guid(value.ToString());
            else dataRow[column] = Convert.ChangeType(value, column.DataType, CultureInfo.InvariantCulture);
        }

        private static DataRow FindRow(DataSet dataSet, Row row)
        {
            var oid = row.GetOID();
            var fields = ReadFields(dataSet);
            var oidName = fields.NameOf(FieldType.OID);
            var dataRow = dataSet.Tables["Rows"].Rows.Cast<DataRow>().FirstOrDefault(r => (int)r[oidName] == oid);
            if (dataRow == null) throw new Exception("The row was not found: " + oid);
            return dataRow;
        }
    }

    public class FieldInfo
    {
        private readonly List<string> names = new List<string>();
        private readonly List<FieldType> types = new List<FieldType>();
        private readonly List<int> lengths = new List<int>();

        public int Count
        {
            get { return names.Count; }
        }

        internal IList<string> Names
        {
            get { return names; }
        }

        public string GetFieldName(int fieldNumber)
        {
            return names[fieldNumber];
        }

        public FieldType GetFieldType(int fieldNumber)
        {
            return types[fieldNumber];
        }

        public int GetFieldLength(int fieldNumber)
        {
            return lengths[fieldNumber];
        }

        internal void Add(string name, FieldType type, int length)
        {
            names.Add(name);
            types.Add(type);
            lengths.Add(length);
        }

        internal string NameOf(FieldType type)
        {
            var index = types.IndexOf(type);
            return index < 0 ? null : names[index];
        }

        internal int IndexOf(string name)
        {
            return names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
