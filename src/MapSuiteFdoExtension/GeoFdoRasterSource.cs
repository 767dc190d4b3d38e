/*
 * Reads a raster stored in an FDO feature class and cuts scaled, re-centred views of it into
 * 32-bit ARGB bitmaps. Open connects, resolves the schema, class and raster column, and reads the
 * first feature's raster once to record its pixel size and a left, top, right, bottom extent;
 * GetImageWidth, GetImageHeight and GetBoundingBox just return those stored values.
 * GetScaledBitmap runs a new select each time, gives the first raster a scaled size, uses
 * GetTileInfo to pick a tile covering the requested window, skips to that tile in the raster
 * stream and converts its pixels by data model, with IsOutsideTile marking pixels left
 * transparent.
 */
using System;
using System.Linq;
using OSGeo.FDO.Connections;
using System.Drawing;
using OSGeo.FDO.ClientServices;
using OSGeo.FDO.Commands.Feature;
using OSGeo.FDO.Commands.Schema;
using OSGeo.FDO.Schema;
using OSGeo.FDO.Raster;
using OSGeo.FDO.Commands;
using OSGeo.FDO.Common.Io;
using OSGeo.FDO.Expression;
using OSGeo.FDO.Raster.Spatial;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace MapSuiteFdoExtension
{
    /// <summary>
    /// 从要素源读取栅格数据的对象
    /// </summary>
    [Serializable]
    public class GeoFdoRasterSource
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public GeoFdoRasterSource()
        {
        }

        /// <summary>
        /// This is the pixel width of the first raster as read in Open. It stays 0 if the class had
        /// no features.
        /// </summary>
        private int imageWidth;
        /// <summary>
        /// 获取影像宽度
        /// </summary>
        /// <returns></returns>
        public int GetImageWidth()
        {
            return imageWidth;
        }

        private int imageHeight;
        /// <summary>
        /// 获取影像高度
        /// </summary>
        /// <returns></returns>
        public int GetImageHeight()
        {
            return imageHeight;
        }

        /// <summary>
        /// The extent is stored as left, top, right, bottom. It is null until Open runs; after that
        /// it holds either the first raster's extent or the whole-world default.
        /// </summary>
        private double[] boundings;
        /// <summary>
        /// 获取数据边界
        /// </summary>
        /// <returns></returns>
        public double[] GetBoundingBox()
        {
            // Returns a copy so callers cannot change the stored extent; before Open the array is
            // null and indexing it throws NullReferenceException.
            double[] bbox = new double[4];
            bbox[0] = boundings[0];
            bbox[1] = boundings[1];
            bbox[2] = boundings[2];
            bbox[3] = boundings[3];
            return bbox;
        }

        /// <summary>
        /// 连接数据源
        /// </summary>
        /// <param name="providerName">数据源类型名</param>
        /// <param name="connectionString">连接字符串</param>
        /// <param name="featureSchemaName">要素架构名</param>
        /// <param name="featureClassName">要素类名</param>
        /// <param name="rasterColumnName">栅格列名</param>
        public void Open(string providerName, string connectionString, string featureSchemaName, string featureClassName, string rasterColumnName)
        {
            fdoConnection = FeatureAccessManager.GetConnectionManager().CreateConnection(providerName);
            fdoConnection.ConnectionString = connectionString;
            //Opens Connection    
            ConnectionState state = fdoConnection.Open();
            // The state returned by Open is checked here, and anything other than Open aborts with
            // InvalidOperationException before the schema is read.
            if (state != ConnectionState.ConnectionState_Open)
            {
                throw new InvalidOperationException("Failed to open the specific data source.");
            }

            //描述架构
            using (IDescribeSchema describeSchemaCmd = (IDescribeSchema)fdoConnection.CreateCommand(CommandType.CommandType_DescribeSchema))
            {
                FeatureSchemaCollection schemas = describeSchemaCmd.Execute();
                // Name checks and defaults follow the same rules as the vector source: a given
                // schema must exist, a given class is checked only together with a schema, and
                // nulls fall back to the first schema and its first class.
                if (featureSchemaName != null && !schemas.Contains(featureSchemaName))
                    throw new ArgumentException("Can not find the specify feature schema name.", "FeatureSchemaName");
                if (featureClassName != null && featureSchemaName != null && !schemas[featureSchemaName].Classes.Contains(featureClassName))
                    throw new ArgumentException("Can not find the specify feature class name.", "FeatureClassName");
                if (featureSchemaName == null)
                {
                    featureSchemaName = schemas[0].Name;
                }
                if (featureClassName == null)
                {
                    featureClassName = schemas[featureSchemaName].Classes[0].Name;
                }

                //获取栅格列名
                PropertyDefinitionCollection defs = schemas[featureSchemaName].Classes[featureClassName].Properties;
                // Any raster property found replaces the rasterColumnName argument, and if there
                // are several the last one listed wins; the argument is used only when the class
                // has none.
                foreach (PropertyDefinition pd in defs)
                {
                    if (pd.PropertyType == PropertyType.PropertyType_RasterProperty)
                    {
                        rasterColumnName = pd.Name;
                    }
                }
            }

            //获取栅格最大范围
            ISelect selectCmd = (ISelect)fdoConnection.CreateCommand(CommandType.CommandType_Select);
            // Only the first feature is read. Its raster fixes the size and extent used by every
            // later GetScaledBitmap call.
            selectCmd.SetFeatureClassName(featureClassName);
            IFeatureReader featureReader = selectCmd.Execute();
            try
            {
                if (featureReader.ReadNext())
                {
                    IRaster raster = featureReader.GetRaster(rasterColumnName);
                    byte[] bounds = raster.Bounds;
                    double x1 = 0;
                    double y1 = 0;
                    double xMin = Double.MaxValue;
                    double yMin = Double.MaxValue;
                    double xMax = Double.MinValue;
                    double yMax = Double.MinValue;
                    // Reads five X/Y double pairs from Bounds, 16 bytes apart starting at byte 16,
                    // and keeps their minimum and maximum. For example, pairs (0,0), (10,0),
                    // (10,5), (0,5), (0,0) give {0, 5, 10, 0}.
                    for (int i = 0; i < 5; i++)
                    {
                        x1 = BitConverter.ToDouble(bounds, 16 + i * 16);
                        y1 = BitConverter.ToDouble(bounds, 16 + i * 16 + 8);
                        xMin = Math.Min(x1, xMin);
                        yMin = Math.Min(y1, yMin);
                        xMax = Math.Max(x1, xMax);
                        yMax = Math.Max(y1, yMax);
                    }
                    boundings = new double[] { xMin, yMax, xMax, yMin };
                    // The stored pixel size is the raster's size as read; GetScaledBitmap computes
                    // its scaled size from these numbers.
                    imageWidth = raster.ImageXSize;
                    imageHeight = raster.ImageYSize;
                }
            }
            finally
            {
                // Both disposals run even when reading the raster throws.
                featureReader.Dispose();
                selectCmd.Dispose();
            }

            this.providerName = providerName;
            this.connectionString = connectionString;
            this.featureSchemaName = featureSchemaName;
            this.featureClassName = featureClassName;
            this.rasterColumnName = rasterColumnName;
            // With no features the extent defaults to the whole-world longitude/latitude box in
            // the same left, top, right, bottom order, while width and height stay 0.
            if (boundings == null)
            {
                boundings = new double[4];
                boundings[0] = -180;
                boundings[1] = 90;
                boundings[2] = 180;
                boundings[3] = -90;
            }
        }

        /// <summary>
        /// 按指定参数获取缩放的图像
        /// </summary>
        /// <param name="centerX">中心点X</param>
        /// <param name="centerY">中心点Y</param>
        /// <param name="overlapWidth">重叠宽度</param>
        /// <param name="overlapHeight">重叠高度</param>
        /// <param name="returningWidth">返回宽度</param>
        /// <param name="returningHeight">返回高度</param>
        /// <returns></returns>
        public Bitmap GetScaledBitmap(double centerX, double centerY, int overlapWidth, int overlapHeight, int returningWidth, int returningHeight)
        {
            // A zero size would make the Bitmap constructor throw, so an empty 1x1 bitmap is
            // returned instead.
            if (returningWidth == 0 || returningHeight == 0)
                return new Bitmap(1, 1);
            Bitmap bitmap = new Bitmap(returningWidth, returningHeight);
            //Create and configure the Select command
            ISelect selectCmd = (ISelect)fdoConnection.CreateCommand(CommandType.CommandType_Select);
            selectCmd.SetFeatureClassName(featureClassName);

            //执行命令并且绘图
            IFeatureReader featureReader = selectCmd.Execute();

            try
            {
                if (featureReader.ReadNext())
                {
                    // These are the full-size dimensions stored by Open; if Open found no features
                    // they are 0, and so are XSize and YSize.
                    int originalWidth = GetImageWidth();
                    int originalHeight = GetImageHeight();

                    // overlapWidth and overlapHeight are the window size in original pixels and
                    // the returning sizes are the output size, so each ratio is output pixels per
                    // original pixel.
                    double xRatioForLevel = (double)returningWidth / overlapWidth;
                    double yRatioForLevel = (double)returningHeight / overlapHeight;

                    IRaster raster = featureReader.GetRaster(rasterColumnName);
                    int XSize = (int)Math.Round(originalWidth * xRatioForLevel);
                    int YSize = (int)Math.Round(originalHeight * yRatioForLevel);
                    // The raster is given the scaled size, and the tile arithmetic below assumes
                    // its stream is laid out at this size.
                    raster.ImageXSize = XSize;
                    raster.ImageYSize = YSize;

                    // The centre, given in original pixels, is scaled, and half the output size is
                    // subtracted to get the window's top-left in scaled pixels. Example:
                    // originalWidth 4000, overlapWidth 2000 and returningWidth 500 give ratio 0.25
                    // and XSize 1000, and centerX 2000 gives x = 500 - 250 = 250.
                    int x = (int)Math.Round(centerX * xRatioForLevel - returningWidth * 0.5);
                    int y = (int)Math.Round(centerY * yRatioForLevel - returningHeight * 0.5);

                    int offsetBytesX = 0;
                    int tileIndexX = 0;
                    int tileWidth = 0;
                    int offsetBytesY = 0;
                    int tileIndexY = 0;
                    int tileHeight = 0;

                    // Continuing the example, GetTileInfo(250, 500, 1000) returns offset 250, tile
                    // 0 and width 750, because log2 of 500 rounded up is 9, above log2 of 250
                    // rounded down, which is 7.
                    GetTileInfo(x, returningWidth, XSize, out offsetBytesX, out tileIndexX, out tileWidth);
                    GetTileInfo(y, returningHeight, YSize, out offsetBytesY, out tileIndexY, out tileHeight);
              
                    // The width and height are chosen separately for each axis. The blob size, the
                    // skip and the tile count below all assume tiles of exactly this size.
                    raster.DataModel.TileSizeX = tileWidth;
                    raster.DataModel.TileSizeY = tileHeight;

                    // From here x and y are the window's offset inside the chosen tile, not inside
                    // the whole image.
                    x = offsetBytesX;
                    y = offsetBytesY;

                    // Bytes per pixel come from the data model's BitsPerPixel, e.g. 32 bits gives
                    // 4; the blob holds exactly one tile.
                    int colorSize = raster.DataModel.BitsPerPixel / 8;
                    byte[] blob = new byte[tileWidth * tileHeight * colorSize];
                    IoByteStreamReader reader = (IoByteStreamReader)raster.StreamReader;
                    // This is ceiling division: XSize 1000 with tile width 640 gives 999 / 640 + 1
                    // = 2 tiles per row, so the tile at column 1, row 1 has index 3.
                    int tilesInXDirection = ((XSize - 1) / tileWidth) + 1;
                    int rasterTileIndex = tileIndexX + (tileIndexY * tilesInXDirection);
                    // The byte offset of the chosen tile is computed in long because it can exceed
                    // int. Skip takes an int, so larger offsets are skipped in Int32.MaxValue
                    // chunks. Example: index 3 of 640x640 tiles at 4 bytes is 4,915,200 bytes.
                    long loc = (long)rasterTileIndex * tileWidth * tileHeight * colorSize;
                    while (loc > 0)
                    {
                        if (loc > Int32.MaxValue)
                        {
                            reader.Skip(Int32.MaxValue);
                            loc -= Int32.MaxValue;
                        }
                        else
                        {
                            reader.Skip((int)loc);
                            loc = 0;
                        }
                    }
                    // Reads one tile's bytes; the pixel loops below index only inside this buffer.
                    reader.ReadNext(blob, 0, blob.Length);
                    int imageIndex = 0;

                    // tileRowBytes steps between rows of the source tile, and returningRowBytes
                    // bounds each row loop, which maps one source pixel to one output pixel.
                    int tileRowBytes = tileWidth * colorSize;
                    int returningRowBytes = returningWidth * colorSize;

                    Rectangle rectangle = new Rectangle(0, 0, returningWidth, returningHeight);                            
                    // Format32bppArgb keeps each pixel in memory as blue, green, red, alpha, so
                    // every branch writes bytes in that order. Stride can exceed width times 4, so
                    // rows advance by stride.
                    BitmapData data = bitmap.LockBits(rectangle, ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    int stride = data.Stride;
                    // The output is built in a managed buffer that starts all zero, so any pixel
                    // that is skipped stays fully transparent black.
                    byte[] bitmapBlob = new byte[stride * returningHeight];
                    if (raster.DataModel.DataModelType == RasterDataModelType.RasterDataModelType_RGB)
                    {
                        for (int j = 0; j < returningHeight; j++)
                        {
                            int indexBitmap = imageIndex;
                            // The source start for output row j is the window's byte offset in x
                            // plus row y + j of the tile.
                            int indexBlob = x * colorSize + ((y + j) * tileRowBytes);
                            for (int i = 0; i < returningRowBytes; i += colorSize)
                            {
                                // A window pixel that falls outside the tile is skipped by moving
                                // on four output bytes.
                                if (IsOutsideTile(x * colorSize + i, y + j, tileRowBytes, tileHeight)) { indexBitmap += 4; continue; }
                                // Source bytes are taken as red, green, blue and written in
                                // reverse as blue, green, red, with alpha forced to 255.
                                bitmapBlob[indexBitmap++] = blob[indexBlob + i + 2];
                                bitmapBlob[indexBitmap++] = blob[indexBlob + i + 1];
                                bitmapBlob[indexBitmap++] = blob[indexBlob  + i];
                                bitmapBlob[indexBitmap++] = 255;

                            }
                            imageIndex += stride;
                        }
                    }
                    else if (raster.DataModel.DataModelType == RasterDataModelType.RasterDataModelType_Classified)
                    {
                        // Classified pixels are palette indexes. The Palette auxiliary property
                        // holds four bytes per entry, stored red, green, blue, alpha, and entry n
                        // starts at byte n * 4, so index 3 reads bytes 12 to 15.
                        BLOBValue palette = (BLOBValue)raster.GetAuxiliaryProperties().get_Property("Palette");
                        byte[] colors = palette.Data;
                        for (int j = 0; j < returningHeight; j++)
                        {
                            int indexBitmap = imageIndex;
                            int indexBlob = x * colorSize + ((y + j) * tileRowBytes);
                            for (int i = 0; i < returningRowBytes; i += colorSize)
                            {
                                if (IsOutsideTile(x * colorSize + i, y + j, tileRowBytes, tileHeight)) { indexBitmap += 4; continue; }
                                // An index whose four-byte entry would run past the end of the
                                // palette writes nothing.
                                if (((blob[indexBlob + i] * 4) + 3) < colors.Length)
                                {
                                    bitmapBlob[indexBitmap++] = colors[blob[indexBlob + i] * 4 + 2];
                                    bitmapBlob[indexBitmap++] = colors[blob[indexBlob + i] * 4 + 1];
                                    bitmapBlob[indexBitmap++] = colors[blob[indexBlob + i] * 4];
                                    bitmapBlob[indexBitmap++] = colors[blob[indexBlob + i] * 4 + 3];
                                }
                            }
                            imageIndex += stride;
                        }
                    }
                    else if (raster.DataModel.DataModelType == RasterDataModelType.RasterDataModelType_RGBA)
                    {
                        for (int j = 0; j < returningHeight; j++)
                        {
                            int indexBitmap = imageIndex;
                            int indexBlob = x * colorSize + ((y + j) * tileRowBytes);
                            for (int i = 0; i < returningRowBytes; i += colorSize)
                            {
                                if (IsOutsideTile(x * colorSize + i, y + j, tileRowBytes, tileHeight)) { indexBitmap += 4; continue; }
                                // Unlike the RGB branch, the source's fourth byte is kept as alpha
                                // instead of 255.
                                bitmapBlob[indexBitmap++] = blob[indexBlob + i + 2];
                                bitmapBlob[indexBitmap++] = blob[indexBlob + i + 1];
                                bitmapBlob[indexBitmap++] = blob[indexBlob + i];
                                bitmapBlob[indexBitmap++] = blob[indexBlob + i + 3];
                            }
                            imageIndex += stride;
                        }
                    }
                    else if (raster.DataModel.DataModelType == RasterDataModelType.RasterDataModelType_GrayscaleGreenBandOnly)
                    {
                        for (int j = 0; j < returningHeight; j++)
                        {
                            int indexBitmap = imageIndex;
                            int indexBlob = x * colorSize + ((y + j) * tileRowBytes);
                            for (int i = 0; i < returningRowBytes; i += colorSize)
                            {
                                if (IsOutsideTile(x * colorSize + i, y + j, tileRowBytes, tileHeight)) { indexBitmap += 4; continue; }
                                // Only the first byte of each source pixel is used, copied into
                                // blue, green and red, so a 16-bit sample contributes just that
                                // byte.
                                bitmapBlob[indexBitmap++] = blob[indexBlob + i];
                                bitmapBlob[indexBitmap++] = blob[indexBlob + i];
                                bitmapBlob[indexBitmap++] = blob[indexBlob + i];
                                bitmapBlob[indexBitmap++] = 255;
                            }
                            imageIndex += stride;
                        }
                    }
                    // Copies the whole buffer, row padding included, into the locked bits; a data
                    // model type not handled above leaves the bitmap fully transparent.
                    Marshal.Copy(bitmapBlob, 0, data.Scan0, bitmapBlob.Length);
                    bitmap.UnlockBits(data);
                }
                else
                {
                    // A class with no features ends in this exception, and the finally block still
                    // disposes the reader and the command.
                    throw new Exception("Can not read the image file.");
                }
            }
            finally
            {
                featureReader.Dispose();
                selectCmd.Dispose();
            }
            return bitmap;
        }

        private int GetColorSize(RasterDataModelType rasterDataModelType)
        {
            // Maps a data model type to bytes per pixel: BLOB throws NotSupportedException,
            // Classified gives 1, grayscale 2, RGB 3, and RGBA or any other type 4.
            switch (rasterDataModelType)
            {
                case RasterDataModelType.RasterDataModelType_BLOB:
                    throw new NotSupportedException();
                case RasterDataModelType.RasterDataModelType_GrayscaleGreenBandOnly:
                    return 2;
                case RasterDataModelType.RasterDataModelType_Classified:
                    return 1;
                case RasterDataModelType.RasterDataModelType_RGB:
                    return 3;
                case RasterDataModelType.RasterDataModelType_RGBA:
                    return 4;
                default:
                    return 4;
            }
        }

        /// <summary>
        /// 瓦片中的位置(行内字节位置, 行号)是否在瓦片之外
        /// </summary>
        private static bool IsOutsideTile(int rowByte, int row, int rowBytes, int tileHeight)
        {
            // rowByte is a byte offset within a row and rowBytes the row length in bytes, so with
            // 4-byte pixels and a tile 640 wide, rowByte 2560 is already outside.
            return row < 0 || row >= tileHeight || rowByte < 0 || rowByte >= rowBytes;
        }

        /// <summary>
        /// Along one axis, picks a tile size and tile index whose tile holds the window from
        /// partStartPosition to partStartPosition + partWidth of an image totalWidth long, plus the
        /// window's offset inside that tile.
        /// </summary>
        private void GetTileInfo(int partStartPosition, int partWidth, int totalWidth, out int offset, out int tileNumber, out int tileWidth)
        {
            offset = 0;
            tileNumber = 0;
            tileWidth = 0;
            // A window as wide as the whole image uses one tile of the full width, with the start
            // itself as the offset.
            if (partWidth == totalWidth)
            {
                offset = partStartPosition;
                tileNumber = 0;
                tileWidth = totalWidth;
                return;
            }
            // Both ends are compared as powers of two: startLog is log2 of the start rounded down,
            // or 0 for a start at or below 0, and endLog is log2 of the width rounded up.
            int startLog = partStartPosition <= 0 ? 0 : (int)Math.Floor(Math.Log(partStartPosition) / Math.Log(2));
            int endLog = (int)Math.Ceiling(Math.Log(partWidth) / Math.Log(2));
            // If the width's power is above the start's, one tile starting at 0 and reaching the
            // window's end is used. For example, start 100 and width 256 give 6 and 8, so the tile
            // is 356 wide with offset 100; Max keeps the width at least 1.
            if (endLog > startLog)
            {
                offset = partStartPosition;
                tileNumber = 0;
                tileWidth = Math.Max(partStartPosition + partWidth, 1);
                return;
            }
            // Otherwise tile sizes of 2^endLog, then larger in steps of half that, are tried until
            // start and end fall in the same tile. Example: start 1000 and width 256 try 256, 384,
            // 512, 640; at 640 both 1000 / 640 and 1256 / 640 are 1, giving tile 1, width 640 and
            // offset 360.
            int start = (int)Math.Ceiling(Math.Pow(2, endLog - 1));
            int b = (int)Math.Pow(2, endLog);
            for (int i = 0; true; i++)
            {
                int size = b + start * i;
                int startNumber = partStartPosition / size;
                int endNumber = (partStartPosition + partWidth) / size;
                if (startNumber == endNumber)
                {
                    tileWidth = size;
                    tileNumber = partStartPosition / size;
                    offset = partStartPosition % size;
                    break;
                }
            }
        }

        ///************************************************ 属性--源头 *******************************/
        #region attributes of FeatureSource
        protected string providerName;
        /// <summary>
        /// Open sets these to the resolved names; rasterColumnName holds the raster property found
        /// in the class when one exists.
        /// </summary>
        protected string connectionString;
        protected string featureSchemaName;
        protected string featureClassName;
        protected string rasterColumnName;
        /// <summary>
        /// Open状态的连接
        /// </summary>
        [NonSerialized()]
        protected IConnection fdoConnection;

        #endregion attributes
    }
}
