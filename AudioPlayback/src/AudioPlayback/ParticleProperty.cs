/*
 * Ink property for particle stamps. It narrows the size range to 0.1 through 8, tracks mouse
 * pointer state and the selected particle, and scales a size by source dimensions and pen
 * pressure. ParticlePropertySetting builds instances from parameter lists and writes their size
 * and stroke collection back into them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using System.Windows.Controls;

namespace AudioPlayback
{
    public class ParticleProperty : DigitalInkProperty
    {
        public static double DefaultSize = (double)1.0;
        public static double MinSize = DefaultSize * (double)0.1;
        public static double MaxSize = DefaultSize * (double)8.0;
        public static double MousePointerOpacityMinValue = (double)0;
        public static double MousePointerOpacityMaxValue = (double)1;
        /// <summary>
        /// (1 - 0) * 0.25 gives an opacity of 0.25.
        /// </summary>
        public static double MousePointerOpacityNoPressValue = (MousePointerOpacityMaxValue - MousePointerOpacityMinValue) * (double)0.25f;
        public static double NoPressureValue = 0.5;

        public bool mousePointerIsVisible;
        public Point mousePosition;
        public double mousePointerOpacity;
        public float mousePressure;
        public ParamStrokeCollection.ParticleInfo selectedParticleInfo;

        protected override double OverriddenDefaultSize
        {
            get { return DefaultSize; }
        }

        protected override double OverriddenMinSize
        {
            get { return MinSize; }
        }
        protected override double OverriddenMaxSize
        {
            get { return MaxSize; }
        }

        public ParticleProperty()
        {
            Color non_color = Color.FromArgb(0, 0, 0, 0);
            drawingAttributes.Color = non_color;
            drawingAttributes.Width = DefaultSize;
            drawingAttributes.Height = DefaultSize;

            size = DefaultSize;
            mousePointerIsVisible = false;
            mousePointerOpacity = MousePointerOpacityMaxValue;
            mousePressure = MousePressureNoPressureValue;
            selectedParticleInfo = new ParamStrokeCollection.ParticleInfo();
        }

        public override double size
        {
            set
            {
                // Clamps before storing, so 10 becomes 8 and 0.05 becomes 0.1. Only the setter is
                // overridden here.
                if (value < MinSize)
                {
                    value = MinSize;
                }
                else if (MaxSize < value)
                {
                    value = MaxSize;
                }

                privateSize = value;
            }
        }

        public static double GetSizeTingedPressure(
            double original_size,
            double source_width,
            double source_height,
            double pressure)
        {
            double sr, test_sr;

            double well_rate_width, well_rate_height, source_rate;
            // The smaller of the two source-to-default ratios scales the size, so a source at half
            // the default width and full height halves it.
            well_rate_width = source_width / DefaultSourceWidth;
            well_rate_height = source_height / DefaultSourceHeight;
            source_rate = Math.Min(well_rate_width, well_rate_height);
            original_size = source_rate * original_size;

            // The pressure weight is 2p, plus 2(p - 0.5) above 0.5: pressure 0.25 gives 0.5, 0.5
            // gives 1, and 1.0 gives 3.
            sr = pressure;

            sr *= 2;
            test_sr = pressure - NoPressureValue;
            if (test_sr > 0.0)
            {
                sr = test_sr * 2 + sr;
            }

            return sr * original_size;
        }

        public ParticleProperty deepCopy()
        {
            // MemberwiseClone copies fields shallowly, so the drawing attributes and stroke
            // collection are cloned to keep edits to the copy off the original.
            ParticleProperty ret = (ParticleProperty)MemberwiseClone();
            ret.drawingAttributes = drawingAttributes.Clone();
            ret.viewStrokeCollection = viewStrokeCollection.Clone();
            return ret;
        }
    }
}
