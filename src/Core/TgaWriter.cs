/*
 * Saves a BitmapSource as an uncompressed 24-bit TGA: pixels are converted to Bgr24, copied
 * top-down into an unpadded buffer, and written after an 18-byte header.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PRJ2_Extractor.Core;

public static class TgaWriter
{
    public static void Save(BitmapSource source, string path)
    {
        if (source.Format != PixelFormats.Bgr24)
            source = new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0);

        int width = source.PixelWidth, height = source.PixelHeight;
        int stride = width * 3;
        var pixels = new byte[stride * height];
        source.CopyPixels(pixels, stride, 0);

        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream);
        writer.Write((byte)0); writer.Write((byte)0); writer.Write((byte)2);
        writer.Write((ushort)0); writer.Write((ushort)0); writer.Write((byte)0);
        writer.Write((ushort)0); writer.Write((ushort)0);
        writer.Write((ushort)width); writer.Write((ushort)height);
        // Descriptor 0x20 marks a top-left origin, matching the top-down rows CopyPixels returns;
        // image type 2 above is uncompressed true-colour.
        writer.Write((byte)24); writer.Write((byte)0x20);
        writer.Write(pixels);
    }
}
