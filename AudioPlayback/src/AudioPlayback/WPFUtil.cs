using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AudioPlayback
{
    public static class WPFUtil
    {
        /// <summary>
        /// Writes to toFile a copy of the image srcFile shrunk (aspect kept) to fit in max_width x max_height;
        /// JPEG where toFile ends in .jpg/.jpeg, else PNG. False when it could not be read or written.
        /// </summary>
        public static bool downScaleImage(string srcFile, string toFile, int max_width, int max_height)
        {
            try
            {
                BitmapSource src;
                using (FileStream fs = new FileStream(srcFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BitmapDecoder dec = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    src = dec.Frames[0];
                }
                double scale = Math.Min(1.0, Math.Min((double)max_width / src.PixelWidth, (double)max_height / src.PixelHeight));
                BitmapSource scaled = src;
                if (scale < 1.0)
                    scaled = new TransformedBitmap(src, new ScaleTransform(scale, scale));

                string ext = Path.GetExtension(toFile).ToLower();
                BitmapEncoder enc = (ext == ".jpg" || ext == ".jpeg") ? (BitmapEncoder)new JpegBitmapEncoder() : new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(scaled));
                using (FileStream fs = new FileStream(toFile, FileMode.Create, FileAccess.Write))
                {
                    enc.Save(fs);
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.Print("downScaleImage failed : " + e.Message);
                return false;
            }
        }
    }
}
