// Stand-in for OSGeo FDO's .NET API (namespace OSGeo.FDO.Schema): the schema elements that
// the providers describe, with collections found by name and by index.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OSGeo.FDO.Schema
{
    /// <summary>
    /// Schema elements carry only a name. Collections keep insertion order and look up by name
    /// linearly, taking the first match when names repeat and throwing ArgumentException when none
    /// matches. The data-type-to-CLR mapping, which the select filter uses for its table columns,
    /// reads Decimal as double and falls back to string for BLOB and CLOB.
    /// </summary>
    public enum PropertyType
    {
        PropertyType_DataProperty,
        PropertyType_ObjectProperty,
        PropertyType_GeometricProperty,
        PropertyType_AssociationProperty,
        PropertyType_RasterProperty
    }

    public enum DataType
    {
        DataType_Boolean,
        DataType_Byte,
        DataType_DateTime,
        DataType_Decimal,
        DataType_Double,
        DataType_Int16,
        DataType_Int32,
        DataType_Int64,
        DataType_Single,
        DataType_String,
        DataType_BLOB,
        DataType_CLOB
    }

    public abstract class SchemaElement
    {
        protected SchemaElement(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class SchemaElementCollection<T> : IEnumerable<T> where T : SchemaElement
    {
        private readonly List<T> items = new List<T>();

        public int Count
        {
            get { return items.Count; }
        }

        public T this[int index]
        {
            get { return items[index]; }
        }

        public T this[string name]
        {
            get
            {
                var item = items.FirstOrDefault(i => i.Name == name);
                if (item == null) throw new ArgumentException("Not found: " + name);
                return item;
            }
        }

        public bool Contains(string name)
        {
            return items.Any(i => i.Name == name);
        }

        public void Add(T item)
        {
            items.Add(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class FeatureSchemaCollection : SchemaElementCollection<FeatureSchema>
    {
    }

    public class ClassCollection : SchemaElementCollection<ClassDefinition>
    {
    }

    public class PropertyDefinitionCollection : SchemaElementCollection<PropertyDefinition>
    {
    }

    public class FeatureSchema : SchemaElement
    {
        public FeatureSchema(string name)
            : base(name)
        {
            Classes = new ClassCollection();
        }

        public ClassCollection Classes { get; private set; }
    }

    public class ClassDefinition : SchemaElement
    {
        public ClassDefinition(string name)
            : base(name)
        {
            Properties = new PropertyDefinitionCollection();
        }

        public PropertyDefinitionCollection Properties { get; private set; }
    }

    public class FeatureClass : ClassDefinition
    {
        public FeatureClass(string name)
            : base(name)
        {
        }

        public GeometricPropertyDefinition GeometryProperty { get; set; }
    }

    public abstract class PropertyDefinition : SchemaElement
    {
        protected PropertyDefinition(string name)
            : base(name)
        {
        }

        public abstract PropertyType PropertyType { get; }
    }

    public class DataPropertyDefinition : PropertyDefinition
    {
        public DataPropertyDefinition(string name, DataType dataType, int length)
            : base(name)
        {
            DataType = dataType;
            Length = length;
        }

        public override PropertyType PropertyType
        {
            get { return PropertyType.PropertyType_DataProperty; }
        }

        public DataType DataType { get; private set; }

        public int Length { get; private set; }

        internal static Type GetClrType(DataType dataType)
        {
            switch (dataType)
            {
                case DataType.DataType_Boolean: return typeof(bool);
                case DataType.DataType_Byte: return typeof(byte);
                case DataType.DataType_DateTime: return typeof(DateTime);
                case DataType.DataType_Decimal:
                case DataType.DataType_Double: return typeof(double);
                case DataType.DataType_Int16: return typeof(short);
                case DataType.DataType_Int32: return typeof(int);
                case DataType.DataType_Int64: return typeof(long);
                case DataType.DataType_Single: return typeof(float);
                default: return typeof(string);
            }
        }
    }

    public class GeometricPropertyDefinition : PropertyDefinition
    {
        public GeometricPropertyDefinition(string name)
            : base(name)
        {
        }

        public override PropertyType PropertyType
        {
            get { return PropertyType.PropertyType_GeometricProperty; }
        }
    }

    public class RasterPropertyDefinition : PropertyDefinition
    {
        public RasterPropertyDefinition(string name)
            : base(name)
        {
        }

        public override PropertyType PropertyType
        {
            get { return PropertyType.PropertyType_RasterProperty; }
        }
    }
}
