/*
 * Describes one geodatabase field by its name, type and length, and renders it as a single
 * esri:Field XML fragment. The three settable properties hold the state; ToString reads all three
 * and turns the type enum into its schema type name through GetEsriFieldTypeString. The properties
 * need no set order, since nothing is read until ToString runs.
 */
namespace FileGdbApiWrapper
{
    using System;
    using System.Text;
    using Esri.FileGDB;

    public class EsriField
    {
        private string name;
        private Esri.FileGDB.FieldType type;
        private int length;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public Esri.FileGDB.FieldType Type
        {
            get { return type; }
            set { type = value; }
        }
        public int Length
        {
            get { return length; }
            set { length = value; }
        }
        /// <summary>
        /// Maps the enum to its schema type name one case at a time, e.g. SmallInteger gives
        /// "esriFieldTypeSmallInteger". Any value without a case keeps the initial empty string, so
        /// the Type element comes out empty rather than throwing.
        /// </summary>
        private string GetEsriFieldTypeString(Esri.FileGDB.FieldType fieldType)
        {
            var result = string.Empty;
            switch (fieldType)
            {
                case Esri.FileGDB.FieldType.Blob:
                    result = "esriFieldTypeBlob";
                    break;

                case Esri.FileGDB.FieldType.Date:
                    result = "esriFieldTypeDate";
                    break;

                case Esri.FileGDB.FieldType.Double:
                    result = "esriFieldTypeDouble";
                    break;

                case Esri.FileGDB.FieldType.GUID:
                    result = "esriFieldTypeGUID";
                    break;

                case Esri.FileGDB.FieldType.Geometry:
                    result = "esriFieldTypeGeometry";
                    break;

                case Esri.FileGDB.FieldType.GlobalID:
                    result = "esriFieldTypeGlobalID";
                    break;

                case Esri.FileGDB.FieldType.Integer:
                    result = "esriFieldTypeInteger";
                    break;

                case Esri.FileGDB.FieldType.OID:
                    result = "esriFieldTypeOID";
                    break;

                case Esri.FileGDB.FieldType.Raster:
                    result = "esriFieldTypeRaster";
                    break;

                case Esri.FileGDB.FieldType.Single:
                    result = "esriFieldTypeSingle";
                    break;

                case Esri.FileGDB.FieldType.SmallInteger:
                    result = "esriFieldTypeSmallInteger";
                    break;

                case Esri.FileGDB.FieldType.String:
                    result = "esriFieldTypeString";
                    break;

                case Esri.FileGDB.FieldType.XML:
                    result = "esriFieldTypeXML";
                    break;

            }

            return result;
        }

        /// <summary>
        /// Builds the fragment by appending elements in a fixed order. Only Name, Type and Length
        /// vary. IsNullable is always true, Precision and Scale are always 0, and DefaultValue is
        /// always "1" typed as xs:string.
        /// </summary>
        public override string ToString()
        {
            var writer = new StringBuilder();

            // The root declares the xsi, xs and esri prefixes, which the xsi:type attributes on
            // the root and on DefaultValue depend on.
            writer.Append("<esri:Field xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xs='http://www.w3.org/2001/XMLSchema' xmlns:esri='http://www.esri.com/schemas/ArcGIS/10.1' xsi:type='esri:Field'>");
            // A null name formats as an empty string, giving an empty Name element; the same value
            // also fills AliasName and ModelName below.
            writer.Append(string.Format("<Name>{0}</Name>", name));
            writer.Append(string.Format("<Type>{0}</Type>", GetEsriFieldTypeString(type)));
            writer.Append(string.Format("<IsNullable>true</IsNullable>"));
            // Written as stored, so it is 0 if Length was never set.
            writer.Append(string.Format("<Length>{0}</Length>", length));
            writer.Append(string.Format("<Precision>{0}</Precision>", 0));
            writer.Append(string.Format("<Scale>{0}</Scale>", 0));
            writer.Append(string.Format("<AliasName>{0}</AliasName>", name));
            writer.Append(string.Format("<ModelName>{0}</ModelName>", name));
            writer.Append(@"<DefaultValue xsi:type=""xs:string"">1</DefaultValue>");
            writer.Append("</esri:Field>");

            return writer.ToString();
        }

    }
}
