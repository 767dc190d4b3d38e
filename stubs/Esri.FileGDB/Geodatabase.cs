// Stand-in for Esri's FileGDB .NET API (namespace Esri.FileGDB), written from the calls that
// FileGdbApiWrapper and its callers make. It is not Esri's library: a geodatabase is a folder
// with a marker file, and each table is one System.Data DataSet XML file (with its schema) in it.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Esri.FileGDB
{
    public class Geodatabase
    {
        private const string MarkerFileName = "geodatabase.gdb";
        internal const string TableFileExtension = ".table.xml";
        private readonly string path;

        private Geodatabase(string path)
        {
            this.path = path;
        }

        public static Geodatabase Create(string path)
        {
            if (Directory.Exists(path) || File.Exists(path)) throw new Exception("The geodatabase already exists: " + path);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, MarkerFileName), "FileGDB stand-in geodatabase");
            return new Geodatabase(path);
        }

        public static Geodatabase Open(string path)
        {
            if (!File.Exists(Path.Combine(path, MarkerFileName))) throw new Exception("Not a geodatabase: " + path);
            return new Geodatabase(path);
        }

        /// <summary>
        /// Does nothing in this stub; Esri's Geodatabase.Close closes the open geodatabase.
        /// </summary>
        public void Close()
        {
        }

        public Table CreateTable(string tableDefinition)
        {
            var root = XElement.Parse(tableDefinition);
            var name = (string)root.Element("Name");
            var file = GetTableFile(name);
            if (File.Exists(file)) throw new Exception("The table already exists: " + name);
            var dataSet = new DataSet("Table");
            var definition = dataSet.Tables.Add("Definition");
            definition.Columns.Add("Xml", typeof(string));
            definition.Columns.Add("NextOID", typeof(int));
            definition.Rows.Add(tableDefinition, 1);
            var fields = dataSet.Tables.Add("Fields");
            fields.Columns.Add("Name", typeof(string));
            fields.Columns.Add("Type", typeof(string));
            fields.Columns.Add("Length", typeof(int));
            dataSet.Tables.Add("Rows");
            foreach (var field in root.Descendants().Where(e => e.Name.LocalName == "Field"))
            {
                Table.AddField(dataSet, field);
            }

            Table.Save(file, dataSet);
            return new Table(file);
        }

        public Table OpenTable(string path)
        {
            var file = GetTableFile(path);
            if (!File.Exists(file)) throw new Exception("The table was not found: " + path);
            return new Table(file);
        }

        public string GetDatasetDefinition(string path, string datasetType)
        {
            return (string)OpenTable(path).Load().Tables["Definition"].Rows[0]["Xml"];
        }

        public string[] GetChildDatasets(string parentPath, string datasetType)
        {
            // parentPath is ignored here and every table file in the folder is listed, and only
            // "Feature Class" and "Table" give results. Esri's API lists only the children of the
            // given parent path.
            if (datasetType != "Feature Class" && datasetType != "Table") return new string[0];
            var names = new List<string>();
            foreach (var file in Directory.GetFiles(path, "*" + TableFileExtension).OrderBy(f => f, StringComparer.Ordinal))
            {
                var hasShape = new Table(file).FieldInformation.NameOf(FieldType.Geometry) != null;
                if (hasShape == (datasetType == "Feature Class"))
                {
                    var fileName = Path.GetFileName(file);
                    names.Add(fileName.Substring(0, fileName.Length - TableFileExtension.Length));
                }
            }

            return names.ToArray();
        }

        public RowCollection ExecuteSQL(string sqlStmt)
        {
            var options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            var match = Regex.Match(sqlStmt, @"^\s*SELECT\s+(?<fields>.+?)\s+FROM\s+(?<table>[\w\\]+)(\s+WHERE\s+(?<where>.+?))?\s*;?\s*$", options);
            if (match.Success)
            {
                var rows = OpenTable(match.Groups["table"].Value).Search(match.Groups["fields"].Value, match.Groups["where"].Value, RowInstance.Recycle);
                if (match.Groups["fields"].Value.Trim() == "*") return rows;
                var names = match.Groups["fields"].Value.Split(',').Select(n => n.Trim()).ToList();
                return new RowCollection(rows.Select(r => r.Subset(names)));
            }

            match = Regex.Match(sqlStmt, @"^\s*UPDATE\s+(?<table>[\w\\]+)\s+SET\s+(?<set>.+?)(\s+WHERE\s+(?<where>.+?))?\s*;?\s*$", options);
            if (match.Success)
            {
                var assignments = Regex.Matches(match.Groups["set"].Value, @"\s*(?<field>\w+)\s*=\s*(?<value>'(?:[^']|'')*'|[^,]+?)\s*(,|$)")
                    .Cast<Match>()
                    .ToDictionary(m => m.Groups["field"].Value, m => ParseLiteral(m.Groups["value"].Value));
                return OpenTable(match.Groups["table"].Value).Change(match.Groups["where"].Value, assignments);
            }

            match = Regex.Match(sqlStmt, @"^\s*DELETE\s+FROM\s+(?<table>[\w\\]+)(\s+WHERE\s+(?<where>.+?))?\s*;?\s*$", options);
            if (match.Success)
            {
                return OpenTable(match.Groups["table"].Value).Change(match.Groups["where"].Value, null);
            }

            throw new Exception("The SQL statement is not supported: " + sqlStmt);
        }

        private static object ParseLiteral(string literal)
        {
            if (literal.StartsWith("'")) return literal.Substring(1, literal.Length - 2).Replace("''", "'");
            if (string.Equals(literal, "NULL", StringComparison.OrdinalIgnoreCase)) return null;
            return literal;
        }

        private string GetTableFile(string tablePath)
        {
            return Path.Combine(path, tablePath.TrimStart('\\') + TableFileExtension);
        }
    }

    public class RowCollection : IEnumerable<Row>
    {
        private readonly List<Row> rows;

        internal RowCollection(IEnumerable<Row> rows)
        {
            this.rows = rows.ToList();
        }

        public IEnumerator<Row> GetEnumerator()
        {
            return rows.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
