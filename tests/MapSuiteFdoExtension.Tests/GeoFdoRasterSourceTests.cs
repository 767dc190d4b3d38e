/*
 * xUnit tests for GeoFdoRasterSource, which reads images through the OSGeo.Gdal provider. Each
 * test writes a 64 x 64 PNG with a known colour rule, optionally with a world file. The tests then
 * check the bounds and size from Open and the pixels that GetScaledBitmap draws. Expected gives
 * the source colour of any pixel, so each pixel of the output can be checked against the source
 * pixel it should come from.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace MapSuiteFdoExtension.Tests
{
    public class GeoFdoRasterSourceTests
    {
        // The colour of source pixel (x, y) in the 64 x 64 test image of each pixel format.
        private static Color Expected(PixelFormat format, int x, int y)
        {
            switch (format)
            {
                // For the indexed format, pixel (x, y) holds palette index x + 3y, which reaches
                // at most 63 + 189 = 252.
                case PixelFormat.Format8bppIndexed: return PaletteColor(x + 3 * y);
                // Only the 32-bit format varies its alpha (50 + x); the other formats are fully
                // opaque.
                case PixelFormat.Format32bppArgb: return Color.FromArgb(50 + x, x * 4, y * 4, 100);
                default: return Color.FromArgb(255, x * 4, y * 4, 100);
            }
        }

        private static Color PaletteColor(int index)
        {
            // The entries are built from the index alone, so an index read back from the image can
            // be turned into its colour.
            return Color.FromArgb(255, index, 255 - index, index * 7 % 256);
        }

        private static string WriteImage(PixelFormat format, bool withWorldFile)
        {
            var file = Path.Combine(Path.GetTempPath(), "fdoimage_" + Guid.NewGuid().ToString("N") + ".png");
            using (var bitmap = new Bitmap(64, 64, format))
            {
                if (format == PixelFormat.Format8bppIndexed)
                {
                    var palette = bitmap.Palette;
                    // The whole palette is replaced, because entries changed on the copy take
                    // effect only when it is assigned back.
                    for (var i = 0; i < palette.Entries.Length; i++) palette.Entries[i] = PaletteColor(i);
                    bitmap.Palette = palette;
                    var data = bitmap.LockBits(new Rectangle(0, 0, 64, 64), ImageLockMode.WriteOnly, format);
                    var indices = new byte[data.Stride * 64];
                    for (var y = 0; y < 64; y++)
                        for (var x = 0; x < 64; x++)
                            indices[y * data.Stride + x] = (byte)(x + 3 * y);
                    Marshal.Copy(indices, 0, data.Scan0, indices.Length);
                    bitmap.UnlockBits(data);
                }
                else
                {
                    for (var y = 0; y < 64; y++)
                        for (var x = 0; x < 64; x++)
                            bitmap.SetPixel(x, y, Expected(format, x, y));
                }

                bitmap.Save(file, ImageFormat.Png);
            }

            // The world file sets pixels of 0.5 units and puts the centre of the top-left pixel at
            // (100.25, 199.75), so the image edges are at x 100 and y 200.
            if (withWorldFile) File.WriteAllLines(Path.ChangeExtension(file, ".pgw"), new[] { "0.5", "0", "0", "-0.5", "100.25", "199.75" });
            return file;
        }

        private static GeoFdoRasterSource Open(string file)
        {
            var source = new GeoFdoRasterSource();
            source.Open("OSGeo.Gdal.3.2", "DefaultRasterFileLocation=" + file, null, null, null);
            return source;
        }

        [Fact]
        public void OpenReadsTheBoundsFromTheWorldFileAndTheImageSize()
        {
            var source = Open(WriteImage(PixelFormat.Format24bppRgb, true));
            // 64 pixels of 0.5 span 32 units, giving left 100, top 200, right 132, bottom 168.
            Assert.Equal(new double[] { 100, 200, 132, 168 }, source.GetBoundingBox());
            Assert.Equal(64, source.GetImageWidth());
            Assert.Equal(64, source.GetImageHeight());

            // A class name without a schema name is looked up in the first schema and kept.
            var byClass = new GeoFdoRasterSource();
            byClass.Open("OSGeo.Gdal.3.2", "DefaultRasterFileLocation=" + WriteImage(PixelFormat.Format24bppRgb, true), null, "default", null);
            Assert.Equal(new double[] { 100, 200, 132, 168 }, byClass.GetBoundingBox());
        }

        [Fact]
        public void OpenThrowsWhenTheConnectionDoesNotOpen()
        {
            var missing = Path.Combine(Path.GetTempPath(), "missing_" + Guid.NewGuid().ToString("N") + ".png");
            // A file that is not there makes Open throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Open(missing));
        }

        [Theory]
        [InlineData(PixelFormat.Format24bppRgb)]
        [InlineData(PixelFormat.Format32bppArgb)]
        [InlineData(PixelFormat.Format8bppIndexed)]
        public void GetScaledBitmapDrawsTheWholeImageScaledDownAndAWindowInAnotherTile(PixelFormat format)
        {
            var source = Open(WriteImage(format, false));

            // The whole image at half size: output pixel (i, j) is source pixel (2i, 2j), the first one included.
            using (var half = source.GetScaledBitmap(32, 32, 64, 64, 32, 32))
            {
                Assert.Equal(new Size(32, 32), half.Size);
                foreach (var p in new[] { new Point(0, 0), new Point(1, 0), new Point(5, 7), new Point(31, 31) })
                {
                    Assert.Equal(Expected(format, 2 * p.X, 2 * p.Y), half.GetPixel(p.X, p.Y));
                }
            }

            // A 16 x 16 window at full size around (48, 48) lies in the second tile of 32 pixels.
            using (var window = source.GetScaledBitmap(48, 48, 16, 16, 16, 16))
            {
                foreach (var p in new[] { new Point(0, 0), new Point(3, 9), new Point(15, 15) })
                {
                    // A 16-wide window centred at 48 starts at 40, so output p maps to source 40 +
                    // p.
                    Assert.Equal(Expected(format, 40 + p.X, 40 + p.Y), window.GetPixel(p.X, p.Y));
                }
            }

            // Windows reaching past the left and top edge, and past the right edge of an image as wide as the view:
            // the part outside the image stays transparent.
            using (var corner = source.GetScaledBitmap(4, 4, 16, 16, 16, 16))
            {
                // The window centred at 4 starts at -4, so output 3 is left of the image, output 4
                // is source 0, and output (15, 10) is source (11, 6).
                Assert.Equal(Color.FromArgb(0, 0, 0, 0), corner.GetPixel(3, 10));
                Assert.Equal(Expected(format, 0, 0), corner.GetPixel(4, 4));
                Assert.Equal(Expected(format, 11, 6), corner.GetPixel(15, 10));
            }

            using (var right = source.GetScaledBitmap(40, 32, 64, 64, 64, 64))
            {
                // The window centred at 40 with width 64 starts at 8 and ends at 72, so output 60
                // (source 68) lies past the right edge.
                Assert.Equal(Expected(format, 8, 63), right.GetPixel(0, 63));
                Assert.Equal(Color.FromArgb(0, 0, 0, 0), right.GetPixel(60, 63));
            }
        }

        [Fact]
        public void AReturningSizeOfZeroGivesAOnePixelBitmapAndASizeOfOneItsPixel()
        {
            var source = Open(WriteImage(PixelFormat.Format24bppRgb, false));
            // A zero returning width still gives a 1 x 1 bitmap.
            using (var bitmap = source.GetScaledBitmap(32, 32, 64, 64, 0, 10))
            {
                Assert.Equal(new Size(1, 1), bitmap.Size);
            }

            // A 1-pixel window centred at 31.5 covers 31 to 32, which is exactly source pixel (31,
            // 31).
            using (var pixel = source.GetScaledBitmap(31.5, 31.5, 1, 1, 1, 1))
            {
                Assert.Equal(Expected(PixelFormat.Format24bppRgb, 31, 31), pixel.GetPixel(0, 0));
            }
        }
    }
}
