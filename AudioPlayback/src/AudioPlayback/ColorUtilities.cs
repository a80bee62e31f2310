/*
 * Converts between WPF RGB colours and HSV values (hue in degrees, saturation and value from 0 to
 * 1). It builds a 360-entry full-saturation hue spectrum through the private HSV-to-RGB routine,
 * and derives two kinds of contrasting colour: a complementary hue and an inverted-brightness
 * grey.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace AudioPlayback
{
    /// <summary>
    /// 色変換のユーティリティ（ストロークの色ゆれ・縁取りで使用）
    /// </summary>
    public static class ColorUtilities
    {
        /// <summary>
        /// HSV色（H:0～360度、S,V:0～1）
        /// </summary>
        public struct HsvColor
        {
            public double H;
            public double S;
            public double V;
        }

        /// <summary>
        /// 色相一周分のスペクトル（1度刻み、彩度・明度最大）。index / Count が色相 / 360 に対応する
        /// </summary>
        public static List<Color> GenerateHsvSpectrum()
        {
            List<Color> spectrum = new List<Color>(360);
            // One opaque colour per whole degree, 0 to 359, so the list never wraps back to red at
            // 360.
            for (int h = 0; h < 360; h++)
            {
                spectrum.Add(ConvertHsvToRgb(h, 1.0, 1.0));
            }
            return spectrum;
        }

        /// <summary>
        /// RGB（0～255）をHSVに変換する
        /// </summary>
        public static HsvColor ConvertRgbToHsv(int r, int g, int b)
        {
            double rd = r / 255.0, gd = g / 255.0, bd = b / 255.0;
            double max = Math.Max(rd, Math.Max(gd, bd));
            double min = Math.Min(rd, Math.Min(gd, bd));
            double delta = max - min;

            HsvColor hsv = new HsvColor();
            hsv.V = max;
            // Black has no saturation, which also avoids dividing by zero.
            hsv.S = (max == 0.0) ? 0.0 : delta / max;
            // Greys (all channels equal) get hue 0.
            if (delta == 0.0)
            {
                hsv.H = 0.0;
            }
            else if (max == rd)
            {
                // When red is the maximum the result lies between -60 and 60; negatives wrap
                // below. Magenta (255, 0, 255) ties on red, takes this branch, gives -60 and
                // becomes 300.
                hsv.H = 60.0 * ((gd - bd) / delta);
            }
            else if (max == gd)
            {
                hsv.H = 60.0 * ((bd - rd) / delta) + 120.0;
            }
            else
            {
                hsv.H = 60.0 * ((rd - gd) / delta) + 240.0;
            }
            if (hsv.H < 0.0)
            {
                hsv.H += 360.0;
            }
            return hsv;
        }

        /// <summary>
        /// HSV（H:度、S,V:0～1）を不透明のRGB色に変換する
        /// </summary>
        private static Color ConvertHsvToRgb(double h, double s, double v)
        {
            double c = v * s;
            // hp is the 60-degree sector, from 0 up to but not including 6.
            double hp = (h % 360.0) / 60.0;
            // x is the second-largest component, which rises and falls within each sector: at h =
            // 90, hp = 1.5 and x = 0.5c.
            double x = c * (1.0 - Math.Abs(hp % 2.0 - 1.0));
            double r = 0, g = 0, b = 0;
            switch ((int)hp)
            {
                case 0: r = c; g = x; break;
                case 1: r = x; g = c; break;
                case 2: g = c; b = x; break;
                case 3: g = x; b = c; break;
                case 4: r = x; b = c; break;
                // Sector 5, from 300 to 360 degrees, is red with a falling blue.
                default: r = c; b = x; break;
            }
            // m lifts all three components so that the largest equals v.
            double m = v - c;
            return Color.FromArgb(255, (byte)Math.Round((r + m) * 255.0), (byte)Math.Round((g + m) * 255.0), (byte)Math.Round((b + m) * 255.0));
        }

        /// <summary>
        /// 補色（最大値＋最小値から各成分を引いた色）。アルファは元の色のまま
        /// </summary>
        public static Color GetComplimentaryColor(Color color)
        {
            // Reflects each channel around the midpoint of its max and min: (200, 50, 100) has a
            // sum of 250 and becomes (50, 200, 150).
            int sum = Math.Max(color.R, Math.Max(color.G, color.B)) + Math.Min(color.R, Math.Min(color.G, color.B));
            return Color.FromArgb(color.A, (byte)(sum - color.R), (byte)(sum - color.G), (byte)(sum - color.B));
        }

        /// <summary>
        /// 明るさを反転した灰色（明るい色には暗い灰色、暗い色には明るい灰色）。アルファは元の色のまま
        /// </summary>
        public static Color GetComplimentaryMonoColor(Color color)
        {
            // Uses BT.601 luma weights, which sum to 1, so white has luma 255 and gives grey 0,
            // and black gives 255.
            byte gray = (byte)(255 - (int)Math.Round(0.299 * color.R + 0.587 * color.G + 0.114 * color.B));
            return Color.FromArgb(color.A, gray, gray, gray);
        }
    }
}
