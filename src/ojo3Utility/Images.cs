/*
 * Scales an image file to a given width, keeping the height in proportion, and writes it back over
 * the same path in its original format.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace ojo3Utility.Pictures
{
    /// <summary>画像の加工</summary>
    public static class Images
    {
        /// <summary>縦横比を保って横幅 width にし、同じ形式で上書きする</summary>
        public static void ResizeAndSave(string path, int width, SmoothingMode smoothingMode)
        {
            Bitmap resized;
            System.Drawing.Imaging.ImageFormat format;
            // The source is read through a stream that is closed before saving, so the file is not
            // held open when it is overwritten.
            using (var stream = File.OpenRead(path))
            using (var source = Image.FromStream(stream))
            {
                format = source.RawFormat;
                // Integer division is used. A 1920x1080 image at width 640 gets height
                // 1080*640/1920 = 360.
                resized = new Bitmap(width, source.Height * width / source.Width);
                using (var g = Graphics.FromImage(resized))
                {
                    g.SmoothingMode = smoothingMode;
                    g.DrawImage(source, 0, 0, resized.Width, resized.Height);
                }
            }
            using (resized) resized.Save(path, format);
        }
    }
}
