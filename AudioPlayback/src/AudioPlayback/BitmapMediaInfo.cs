/*
 * Reads the pixel size and orientation of an image file's first frame without decoding its pixels,
 * and returns them in a holder whose fields only create ever sets.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
namespace AudioPlayback
{
    public class BitmapMediaInfo
    {
        public static BitmapMediaInfo create(string file_path)
        {
            FileStream fs = null;
            BitmapDecoder bdec = null;
            BitmapMediaInfo bitmapInfo = new BitmapMediaInfo();
            ushort? orientation;
            // Opened before the try, so a missing or locked file throws here with nothing to
            // dispose; FileShare.Read lets other readers keep the file open meanwhile.
            fs = new FileStream(file_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                // With DelayCreation and no caching the decoder may read from fs lazily, so every
                // frame property has to be read inside this try, before the finally disposes the
                // stream.
                bdec = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                if (bdec == null)
                {
                    throw new NotSupportedFileException("failed to get bitmap mediainfo (no decoder or no frame)");
                }
                if (bdec.Frames.Count <= 0)
                {
                    throw new NotSupportedFileException("failed to get bitmap mediainfo (no decoder or no frame)");
                }
                bitmapInfo.width_ = bdec.Frames[0].PixelWidth;
                bitmapInfo.height_ = bdec.Frames[0].PixelHeight;
                // The as-cast yields null when the frame's metadata is not a BitmapMetadata;
                // whatever GetOrientation returns, null included, is stored unchanged, so callers
                // must handle a missing orientation.
                orientation = Module1.GetOrientation(bdec.Frames[0].Metadata as BitmapMetadata);
                bitmapInfo.orientation_ = orientation;
            }
            finally
            {
                fs.Dispose();
            }
            return bitmapInfo;
        }

        public int pixelWidth
        {
            get { return width_;
            }
        }

        public int pixelHeight
        {
            get { return height_;
            }
        }

        public ushort? orientation
        {
            get { return orientation_;
            }
        }

        int width_;
        int height_;
        ushort? orientation_;
    }
}
