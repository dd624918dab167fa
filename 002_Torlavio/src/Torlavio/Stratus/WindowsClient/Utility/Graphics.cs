/*
 * Re-encodes a Base64 image in any format Image.FromStream can read as Base64 BMP data.
 */
namespace Torlavio.Stratus.WindowsClient.Utility
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;

    internal static class Graphics
    {
        public static string ConvertToBitmap(string jpeg)
        {
            Bitmap bitmap;
            using (var ms = new MemoryStream(Convert.FromBase64String(jpeg)))
            using (var image = Image.FromStream(ms))
            {
                // Copies into a new Bitmap so the image no longer depends on the source stream,
                // which is disposed before saving.
                bitmap = new Bitmap(image);
            }

            using (bitmap)
            {
                var bmpStream = new MemoryStream();
                bitmap.Save(bmpStream, ImageFormat.Bmp);
                return Convert.ToBase64String(bmpStream.ToArray());
            }
        }
    }
}
