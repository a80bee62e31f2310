using System.IO; // need for file operation
using System.Threading; // need for sync operation
using System.Runtime.InteropServices; // need for unmanaged C++ export
using System.Reflection; // need for dynamic method accessing
using System.Timers; // need for timer class
using System.Windows.Ink;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace AudioPlayback
{
    public class DigitalInkProperty
    {
        /// <summary>
        /// It is presuming for the A4-size-like magazine.
        /// </summary>
        static public double DefaultSize = 1.0;

        protected virtual double OverriddenDefaultSize
        {
            get
            {
                return DefaultSize;
            }
        }

        /// <summary>
        /// It is presuming for the A4-size-like magazine.
        /// </summary>
        static public double MinSize = 0.01;

        protected virtual double OverriddenMinSize
        {
            get
            {
                return MinSize;
            }
        }

        /// <summary>
        /// It is presuming for the A4-size-like magazine.
        /// </summary>
        static public double MaxSize = 10.0;

        protected virtual double OverriddenMaxSize
        {
            get
            {
                return MaxSize;
            }
        }

        /// <summary>
        /// We adjust the pressure value (= [0.0, 1.0]) of mouse cursor
        /// when we move it on the ink-canvas area to 0.5.
        /// This is really default value.
        /// </summary>
        static public float MousePressureNoPressureValue = 0.5F;

        // sudden temporal implementation to set the initial value of
        // stroke property
        // current source code for tool icon is designed for 640x480-size image
        static public double DefaultSourceWidth = 640;
        static public double DefaultSourceHeight = 480;
        static public double STANDARD_SIZE = 10.0;

        // flag to restrict rendering on the ink-canvas area
        // if "restrictRendering == true",
        // "InkCanvas_StrokeCollected" abandons the redrawing of the
        // ink-canvas area.
        public bool restrictRendering;

        // flag to check the kind of at hand strokeCollection State
        // False: at hand the already obtained strokeCollection (from planeDynamicData)
        // True:  the obtained new strokeCollection (newly obtained from active window side)
        public bool obtainedStrokeCollectionIsUpdated;

        // digital ink edit mode
        // DigitalInkEditingMode.Ink means 'norml rendering mode'
        public DigitalInkEditingMode digitalInkEditingMode;

        // stroke attributes
        public DrawingAttributes drawingAttributes;

        // stroke shape preset storyboard name
        public string shapePresetName;

        // stroke style mode
        public StrokeStyleMode styleMode;

        // view stroke collection
        public GUIDStrokeCollection viewStrokeCollection;

        // for stroke shake animation

        public StrokeMotionShakeMode motionShakeMode;
        public StrokeMovementShakeMode movementShakeMode;
        public StrokeColorShakeMode colorShakeMode;
        public StrokeBlinkShakeMode blinkShakeMode;

        public DigitalInkProperty()
        {
            //
            // init of pen stroke properties
            //
            restrictRendering = false;
            obtainedStrokeCollectionIsUpdated = false;

            // digital ink edit mode
            digitalInkEditingMode = DigitalInkEditingMode.Ink;

            // stroke attributes
            drawingAttributes = new DrawingAttributes();
            drawingAttributes.Width = DefaultSize;
            drawingAttributes.Height = DefaultSize;
            drawingAttributes.StylusTip = StylusTip.Ellipse;
            Color c = Color.FromArgb(255, 255, 255, 255);
            drawingAttributes.Color = c;
            drawingAttributes.FitToCurve = true;
            drawingAttributes.IgnorePressure = false;
            drawingAttributes.IsHighlighter = false;

            // size & alpha
            size = DefaultSize;

            // stroke shape preset storyboard name
            shapePresetName = null;

            // stroke style mode
            styleMode = StrokeStyleMode.Normal;

            // view stroke collection
            viewStrokeCollection = new GUIDStrokeCollection();

            readTimeOfViewStrokeCollection = 0;

            // for stroke shake animation

            // motion
            motionShakeMode = StrokeMotionShakeMode.None;

            // movement
            movementShakeMode = StrokeMovementShakeMode.None;

            // color
            colorShakeMode = StrokeColorShakeMode.None;

            // blink
            blinkShakeMode = StrokeBlinkShakeMode.None;
        }

        protected double privateSize;

        public virtual double size
        {
            set
            {
                if (value < MinSize)
                {
                    value = MinSize;
                }
                else if (MaxSize < value)
                {
                    value = MaxSize;
                }
                privateSize = value;
                return;
            }
            get
            {
                return privateSize;
            }
        }

        public DigitalInkProperty deepCopy()
        {
            DigitalInkProperty new_instance = (DigitalInkProperty)this.MemberwiseClone();
            new_instance.drawingAttributes = this.drawingAttributes.Clone();
            new_instance.viewStrokeCollection = this.viewStrokeCollection.Clone();
            return new_instance;
        }

        public long readTimeOfViewStrokeCollection; // tick

    };
}
