/*
 * Holds one feature as plain data: a layer id, the geometry bytes, an id string and a dictionary
 * of field values, and the class is marked serializable. The four-argument constructor stores the
 * array and dictionary references exactly as passed, so later changes by the caller show through
 * this object. The parameterless constructor leaves every field null until the properties set it.
 */
using System;
using System.Collections.Generic;

namespace MapSuiteFdoExtension
{
    /// <summary>
    /// 由要素源读取出来的要素对象
    /// </summary>
    [Serializable]
    internal class FeatureObject
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public FeatureObject()
        {
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="layerId">图层编号</param>
        /// <param name="wkb">图形wkb字节码</param>
        /// <param name="id">id字段</param>
        /// <param name="columnValues">所有字段的键值对字典</param>
        public FeatureObject(string layerId, byte[] wkb, string id, Dictionary<string, string> columnValues)
        {
            this.layerId = layerId;
            this.wkb = wkb;
            this.id = id;
            this.columnValues = columnValues;
        }

        private string layerId;
        /// <summary>
        /// 图层编号
        /// </summary>
        public string LayerId
        {
            get { return layerId; }
            set { layerId = value; }
        }

        /// <summary>
        /// Nothing here checks the content or encoding of these bytes; they are kept exactly as
        /// assigned.
        /// </summary>
        private byte[] wkb;
        /// <summary>
        /// 图形字节码
        /// </summary>
        public byte[] Wkb
        {
            get { return wkb; }
            set { wkb = value; }
        }

        private string id;
        /// <summary>
        /// ID
        /// </summary>
        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        private Dictionary<string, string> columnValues;
        /// <summary>
        /// 所有字段值键值对的字典
        /// </summary>
        public Dictionary<string, string> ColumnValues
        {
            get { return columnValues; }
            set { columnValues = value; }
        }
    }
}
