// Stand-in for OSGeo FDO's .NET API (namespaces OSGeo.FDO.Raster, OSGeo.FDO.Raster.Spatial and
// OSGeo.FDO.Common.Io): an image file read with System.Drawing, resampled to the asked size and
// streamed tile by tile, with its bounds taken from a world file beside it.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NetTopologySuite.Geometries;
using OSGeo.FDO.Common.Io;
using OSGeo.FDO.Expression;
using OSGeo.FDO.Geometry.Collection;
using OSGeo.FDO.Raster.Spatial;

namespace OSGeo.FDO.Raster
{
    /// <summary>
    /// An image is decoded once into tightly packed pixel bytes: one palette index per pixel, R G
    /// B, or R G B A, with the palette kept as RGBA quadruples for 8-bit indexed images. Each
    /// StreamReader read builds a new byte array by nearest-neighbour sampling to ImageXSize by
    /// ImageYSize. That array is laid out tile by tile, and a tile is fixed at the original image
    /// size, so asking for a smaller size leaves the unused tile bytes zero. Bounds come from a
    /// world file beside the image, or else from the pixel extent.
    /// </summary>
    public enum RasterDataModelType
    {
        RasterDataModelType_BLOB,
        RasterDataModelType_GrayscaleGreenBandOnly,
        RasterDataModelType_Classified,
        RasterDataModelType_RGB,
        RasterDataModelType_RGBA
    }

    public class RasterDataModel
    {
        public RasterDataModelType DataModelType { get; set; }

        public int BitsPerPixel { get; set; }

        public int TileSizeX { get; set; }

        public int TileSizeY { get; set; }
    }

    public interface IRasterPropertyDictionary
    {
        DataValue get_Property(string name);
    }

    public interface IRaster
    {
        byte[] Bounds { get; }

        int ImageXSize { get; set; }

        int ImageYSize { get; set; }

        RasterDataModel DataModel { get; }

        IoByteStreamReader StreamReader { get; }

        IRasterPropertyDictionary GetAuxiliaryProperties();
    }

    internal class ImageRaster : IRaster, IRasterPropertyDictionary
    {
        private readonly int width;
        private readonly int height;
        private readonly byte[] pixels;
        private readonly byte[] palette;
        private readonly double[] bounds;

        public ImageRaster(string file)
        {
            using (var bitmap = new Bitmap(file))
            {
                width = bitmap.Width;
                height = bitmap.Height;
                DataModel = new RasterDataModel { TileSizeX = width, TileSizeY = height };
                var format = PixelFormat.Format32bppArgb;
                switch (bitmap.PixelFormat)
                {
                    case PixelFormat.Format8bppIndexed:
                        format = bitmap.PixelFormat;
                        DataModel.DataModelType = RasterDataModelType.RasterDataModelType_Classified;
                        palette = bitmap.Palette.Entries.SelectMany(c => new[] { c.R, c.G, c.B, c.A }).ToArray();
                        break;
                    case PixelFormat.Format24bppRgb:
                        format = bitmap.PixelFormat;
                        DataModel.DataModelType = RasterDataModelType.RasterDataModelType_RGB;
                        break;
                    case PixelFormat.Format32bppArgb:
                    case PixelFormat.Format32bppPArgb:
                    case PixelFormat.Format32bppRgb:
                        DataModel.DataModelType = RasterDataModelType.RasterDataModelType_RGBA;
                        break;
                    default:
                        throw new NotSupportedException("Unsupported pixel format: " + bitmap.PixelFormat);
                }

                DataModel.BitsPerPixel = Image.GetPixelFormatSize(format);
                var size = DataModel.BitsPerPixel / 8;
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, format);
                var raw = new byte[data.Stride * height];
                Marshal.Copy(data.Scan0, raw, 0, raw.Length);
                bitmap.UnlockBits(data);

                // Pixel bytes in stream order: Classified the index, RGB as R, G, B, RGBA as R, G, B, A.
                pixels = new byte[width * height * size];
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        var source = y * data.Stride + x * size;
                        var target = (y * width + x) * size;
                        if (size == 1) pixels[target] = raw[source];
                        if (size == 3) { pixels[target] = raw[source + 2]; pixels[target + 1] = raw[source + 1]; pixels[target + 2] = raw[source]; }
                        if (size == 4) { pixels[target] = raw[source + 2]; pixels[target + 1] = raw[source + 1]; pixels[target + 2] = raw[source]; pixels[target + 3] = raw[source + 3]; }
                    }
                }
            }

            ImageXSize = width;
            ImageYSize = height;
            bounds = WorldFile.GetBounds(file, width, height);
        }

        public byte[] Bounds
        {
            get
            {
                var ring = new[] { new Coordinate(bounds[0], bounds[1]), new Coordinate(bounds[2], bounds[1]), new Coordinate(bounds[2], bounds[3]), new Coordinate(bounds[0], bounds[3]), new Coordinate(bounds[0], bounds[1]) };
                return FgfConverter.Write(new GeometryFactory().CreatePolygon(ring));
            }
        }

        public int ImageXSize { get; set; }

        public int ImageYSize { get; set; }

        public RasterDataModel DataModel { get; private set; }

        public IoByteStreamReader StreamReader
        {
            get
            {
                var size = DataModel.BitsPerPixel / 8;
                var tileWidth = DataModel.TileSizeX;
                var tileHeight = DataModel.TileSizeY;
                var tilesX = (ImageXSize + tileWidth - 1) / tileWidth;
                var tilesY = (ImageYSize + tileHeight - 1) / tileHeight;
                var stream = new byte[(long)tilesX * tilesY * tileWidth * tileHeight * size];
                var position = 0;
                for (var tileY = 0; tileY < tilesY; tileY++)
                {
                    for (var tileX = 0; tileX < tilesX; tileX++)
                    {
                        for (var row = 0; row < tileHeight; row++)
                        {
                            for (var column = 0; column < tileWidth; column++, position += size)
                            {
                                var x = tileX * tileWidth + column;
                                var y = tileY * tileHeight + row;
                                if (x >= ImageXSize || y >= ImageYSize) continue;
                                var source = ((long)y * height / ImageYSize * width + (long)x * width / ImageXSize) * size;
                                Array.Copy(pixels, source, stream, position, size);
                            }
                        }
                    }
                }

                return new IoByteStreamReader(stream);
            }
        }

        public IRasterPropertyDictionary GetAuxiliaryProperties()
        {
            return this;
        }

        public DataValue get_Property(string name)
        {
            if (name != "Palette" || palette == null) throw new ArgumentException("No such raster property: " + name);
            return new BLOBValue(palette);
        }
    }
}

namespace OSGeo.FDO.Raster.Spatial
{
    /// <summary>
    /// The georeference of an image from the world file beside it (.pgw, .bpw, .gfw, .tfw or .wld), else its pixel extent.
    /// </summary>
    public static class WorldFile
    {
        private static readonly string[] Extensions = { ".pgw", ".bpw", ".gfw", ".tfw", ".wld" };

        /// <returns>minX, minY, maxX, maxY</returns>
        public static double[] GetBounds(string imageFile, int width, int height)
        {
            var worldFile = Extensions.Select(e => Path.ChangeExtension(imageFile, e)).FirstOrDefault(File.Exists);
            if (worldFile == null) return new double[] { 0, 0, width, height };
            var values = File.ReadAllLines(worldFile).Where(l => l.Trim().Length > 0).Select(l => double.Parse(l.Trim(), CultureInfo.InvariantCulture)).ToArray();
            double pixelWidth = values[0], pixelHeight = values[3], centerX = values[4], centerY = values[5];
            var left = centerX - pixelWidth / 2;
            var top = centerY - pixelHeight / 2;
            var right = left + pixelWidth * width;
            var bottom = top + pixelHeight * height;
            return new[] { Math.Min(left, right), Math.Min(top, bottom), Math.Max(left, right), Math.Max(top, bottom) };
        }
    }
}

namespace OSGeo.FDO.Common.Io
{
    public class IoByteStreamReader
    {
        private readonly byte[] data;
        private long position;

        public IoByteStreamReader(byte[] data)
        {
            this.data = data;
        }

        public void Skip(int offset)
        {
            position = Math.Min(data.Length, position + offset);
        }

        public int ReadNext(byte[] buffer, int offset, int count)
        {
            var read = (int)Math.Min(count, data.Length - position);
            Array.Copy(data, position, buffer, offset, read);
            position += read;
            return read;
        }
    }
}
