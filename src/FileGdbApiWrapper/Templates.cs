/*
 * Both strings become complete XML documents only once every %Name% and %ShapeType% marker is
 * replaced. %Name% appears more than once in each template, so every occurrence has to be
 * replaced, not just the first.
 */
namespace FileGdbApiWrapper
{
    /// <summary>
    /// The XML definitions that CreateTable fills in: a feature class (%Name%, %ShapeType%) in WGS 84, and one column (%Name%).
    /// </summary>
    public static class Templates
    {
        /// <summary>
        /// The feature class always starts with two fixed fields ahead of any added column: a
        /// non-nullable 4-byte OBJECTID object-ID field and a nullable SHAPE geometry field. These
        /// names are repeated in OIDFieldName and ShapeFieldName, so renaming either field means
        /// changing both places. The catalog path is a backslash followed by the name, which puts
        /// the class directly under the root. The spatial reference's WKT and WKID must describe
        /// the same system.
        /// </summary>
        public const string XmlTemplate =
            "<esri:DataElement xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xs='http://www.w3.org/2001/XMLSchema' xmlns:esri='http://www.esri.com/schemas/ArcGIS/10.1' xsi:type='esri:DEFeatureClassInfo'>"
            + "<CatalogPath>\\%Name%</CatalogPath>"
            + "<Name>%Name%</Name>"
            + "<DatasetType>esriDTFeatureClass</DatasetType>"
            + "<HasOID>true</HasOID>"
            + "<OIDFieldName>OBJECTID</OIDFieldName>"
            + "<Fields xsi:type='esri:Fields'><FieldArray xsi:type='esri:ArrayOfField'>"
            + "<Field xsi:type='esri:Field'><Name>OBJECTID</Name><Type>esriFieldTypeOID</Type><IsNullable>false</IsNullable><Length>4</Length><Precision>0</Precision><Scale>0</Scale></Field>"
            + "<Field xsi:type='esri:Field'><Name>SHAPE</Name><Type>esriFieldTypeGeometry</Type><IsNullable>true</IsNullable><Length>0</Length><Precision>0</Precision><Scale>0</Scale></Field>"
            + "</FieldArray></Fields>"
            + "<FeatureType>esriFTSimple</FeatureType>"
            + "<ShapeType>%ShapeType%</ShapeType>"
            + "<ShapeFieldName>SHAPE</ShapeFieldName>"
            + "<SpatialReference xsi:type='esri:GeographicCoordinateSystem'>"
            + "<WKT>GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]</WKT>"
            + "<WKID>4326</WKID>"
            + "</SpatialReference>"
            + "</esri:DataElement>";

        /// <summary>
        /// Every column made from this template is a nullable string field of length 50 with an
        /// empty default. The one name fills Name, AliasName and ModelName alike. Type and length
        /// are fixed here, so they cannot be chosen per column.
        /// </summary>
        public const string ColumnTemplate =
            "<esri:Field xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xs='http://www.w3.org/2001/XMLSchema' xmlns:esri='http://www.esri.com/schemas/ArcGIS/10.1' xsi:type='esri:Field'>"
            + "<Name>%Name%</Name>"
            + "<Type>esriFieldTypeString</Type>"
            + "<IsNullable>true</IsNullable>"
            + "<Length>50</Length>"
            + "<Precision>0</Precision>"
            + "<Scale>0</Scale>"
            + "<AliasName>%Name%</AliasName>"
            + "<ModelName>%Name%</ModelName>"
            + "<DefaultValue xsi:type='xs:string'></DefaultValue>"
            + "</esri:Field>";
    }
}
