/*
 * Checks and shrinks a tool icon: Load accepts only PNG, JPEG or BMP bytes up to 2 MiB and 1024
 * pixels per side, and Normalize draws the first frame scaled to fit 32 by 32 pixels, centered,
 * then encodes it as PNG.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace telretia.Modules.DynamoVault
{
    internal static class PersonalToolIcons
    {
        internal static BitmapSource Load(byte[] bytes)
        {
            // 2 MiB is 2,097,152 bytes, checked before any decoding.
            if (bytes.Length > 2 * 1024 * 1024)
                throw new PersonalToolException("DynamoVault.Tools.IconInvalid");
            using (var stream = new MemoryStream(bytes))
            {
                // OnLoad caching reads the pixels now, so the frame stays usable after the stream
                // is disposed.
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                if (!(decoder is PngBitmapDecoder) && !(decoder is JpegBitmapDecoder) && !(decoder is BmpBitmapDecoder))
                    throw new PersonalToolException("DynamoVault.Tools.IconInvalid");
                var frame = decoder.Frames[0];
                if (frame.PixelWidth > 1024 || frame.PixelHeight > 1024)
                    throw new PersonalToolException("DynamoVault.Tools.IconInvalid");
                // Freezing makes the frame immutable so it can be used from other threads.
                frame.Freeze();
                return frame;
            }
        }

        internal static byte[] Normalize(byte[] bytes)
        {
            var source = Load(bytes);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // Scaling the longer side to 32 keeps the aspect ratio; a 64 by 32 image gets
                // scale 0.5, is drawn 32 by 16 at top offset 8, and leaves transparent bands.
                var scale = 32 / (double)System.Math.Max(source.PixelWidth, source.PixelHeight);
                var width = source.PixelWidth * scale;
                var height = source.PixelHeight * scale;
                context.DrawImage(source, new Rect((32 - width) / 2, (32 - height) / 2, width, height));
            }
            // At 96 DPI one device-independent unit equals one pixel, so the drawing coordinates
            // above are pixels.
            var bitmap = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }
    }
}
