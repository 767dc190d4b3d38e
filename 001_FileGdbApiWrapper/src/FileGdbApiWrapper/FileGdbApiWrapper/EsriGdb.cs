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
        private string GetEsriFieldTypeString(Esri.FileGDB.FieldType fieldType)
        {
            var result = string.Empty;
            switch (fieldType)
            {
                case Esri.FileGDB.FieldType.fieldTypeBlob:
                    result = "esriFieldTypeBlob";
                    break;

                case Esri.FileGDB.FieldType.fieldTypeDate:
                    result = "esriFieldTypeDate";
                    break;

                case Esri.FileGDB.FieldType.fieldTypeDouble:
                    result = "esriFieldTypeDouble";
                    break;

                case Esri.FileGDB.FieldType.fieldTypeGUID:
                    result = "esriFieldTypeGUID";
                    break;

                case Esri.FileGDB.FieldType.fieldTypeGeometry:
                    result = "esriFieldTypeGeometry";
                    break;

                case Esri.FileGDB.FieldType.fieldTypeGlobalID:
                    result = "esriFieldTypeGlobalID";
                    break;

                case Esri.FileGDB.FieldType.fieldTypeInteger:
                    result = "esriFieldTypeInteger";
                    break;

                case Esri.FileGDB.FieldType.fieldTypeOID:
                    result = "esriFieldTypeOID";
                    break;

                case Esri.FileGDB.FieldType.fieldTypeRaster:
                    result = "esriFieldTypeRaster";
                    break;

                case Esri.FileGDB.FieldType.fieldTypeSingle:
                    result = "esriFieldTypeSingle";
                    break;

                case Esri.FileGDB.FieldType.fieldTypeSmallInteger:
                    result = "esriFieldTypeSmallInteger";
                    break;

                case Esri.FileGDB.FieldType.fieldTypeString:
                    result = "esriFieldTypeString";
                    break;

                case Esri.FileGDB.FieldType.fieldTypeXML:
                    result = "esriFieldTypeXML";
                    break;

            }

            return result;
        }

        public override string ToString()
        {
            var writer = new StringBuilder();;

            writer.Append("<esri:Field xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xs='http://www.w3.org/2001/XMLSchema' xmlns:esri='http://www.esri.com/schemas/ArcGIS/10.1' xsi:type='esri:Field'>");
            writer.Append(string.Format("<Name>{0}</Name>", name));
            writer.Append(string.Format("<Type>{0}</Type>", GetEsriFieldTypeString(type)));
            writer.Append(string.Format("<IsNullable>true</IsNullable>"));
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
