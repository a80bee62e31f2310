/*
 * Gives every surface kind a shared record of size and colour format, and turns that format into
 * bytes per pixel and a Direct3D 9 format. Derived surfaces fill the protected width, height and
 * privateFormat fields and supply the native surface pointer, and copy code reads GetPixelSize to
 * size its rows.
 */
using System.Diagnostics;

namespace AudioPlayback
{
    /// <summary>
    /// Base for drawable surfaces; the three protected fields are its whole state, and the virtual
    /// properties return them.
    /// </summary>
    public abstract class Surface : DrawingResource
    {
		protected int width = 0;
		protected int height = 0;
		protected ColorFmt privateFormat = ColorFmt.unknown;

        public abstract unsafe NativeHandle* D3D9_GetSurface();

        /// <summary>
        /// Bytes per pixel for packed formats only, e.g. A8R8G8B8 gives 4 and YUY2 gives 2, so a
        /// 640-pixel row is 2560 or 1280 bytes. The planar formats YV12, I420 and NV12, and any
        /// format not listed, fall through to the assert and return 0, so a row size computed from
        /// this is 0 for them.
        /// </summary>
        public int GetPixelSize()
        {
            switch(Format)
            {
                case ColorFmt.A8R8G8B8:
                    return 4;
                case ColorFmt.X8R8G8B8:
                    return 4;
                case ColorFmt.R8G8B8:
                    return 3;
                case ColorFmt.YUY2:
                    return 2;
                case ColorFmt.YV12:
                    break;
                case ColorFmt.I420:
                    break;
                case ColorFmt.NV12:
                    break;
                case ColorFmt.A8:
                    return 1;
                case ColorFmt.L8:
                    return 1;
                case ColorFmt.V8U8:
                    return 2;
                case ColorFmt.A8L8:
                    return 2;
                case ColorFmt.GRAY32:
                    return 4;
                case ColorFmt.BGR32:
                    return 4;
                case ColorFmt.UYVY:
                    return 2;
            }
            Debug.Assert(false);
            return 0;
        }
        /// <summary>
        /// Same table as the instance method, for when only a format is known and no surface exists
        /// yet.
        /// </summary>
        public static int GetPixelSize(ColorFmt fmt)
        {
            switch (fmt)
            {
                case ColorFmt.A8R8G8B8:
                    return 4;
                case ColorFmt.X8R8G8B8:
                    return 4;
                case ColorFmt.R8G8B8:
                    return 3;
                case ColorFmt.YUY2:
                    return 2;
                case ColorFmt.YV12:
                    break;
                case ColorFmt.I420:
                    break;
                case ColorFmt.NV12:
                    break;
                case ColorFmt.A8:
                    return 1;
                case ColorFmt.L8:
                    return 1;
                case ColorFmt.V8U8:
                    return 2;
                case ColorFmt.A8L8:
                    return 2;
                case ColorFmt.GRAY32:
                    return 4;
                case ColorFmt.BGR32:
                    return 4;
                case ColorFmt.UYVY:
                    return 2;
            }
            Debug.Assert(false);
            return 0;
        }
        /// <summary>
        /// Maps the surface's format to the matching Direct3D 9 format, going through the Format
        /// property so an overriding subclass decides the input.
        /// </summary>
        public D3DFormat D3D9_GetFmt()
        {
            switch (Format)
            {
                case ColorFmt.A8R8G8B8:
                    return D3DFormat.A8R8G8B8;
                case ColorFmt.X8R8G8B8:
                    return D3DFormat.X8R8G8B8;
                case ColorFmt.R8G8B8:
                    return D3DFormat.R8G8B8;
                case ColorFmt.YUY2:
                    return D3DFormat.YUY2;
                // YV12 is given the 32-bit A8R8G8B8 format rather than a YUV one.
                case ColorFmt.YV12:
                    return D3DFormat.A8R8G8B8;
                case ColorFmt.I420:
                    break;
                case ColorFmt.NV12:
                    break;
                case ColorFmt.A8:
                    return D3DFormat.A8;
                case ColorFmt.L8:
                    return D3DFormat.L8;
                case ColorFmt.V8U8:
                    return D3DFormat.V8U8;
                case ColorFmt.A8L8:
                    return D3DFormat.A8L8;
            }
            // I420, NV12 and unlisted formats reach the assert and fall back to A8R8G8B8.
            Debug.Assert(false);
            return D3DFormat.A8R8G8B8;
        }

        public virtual int Width { get { return width; } }
        public virtual int Height { get { return height; } }
        /// <summary>
        /// Virtual, so a subclass can report a format other than privateFormat, and the format
        /// switches above then follow the override.
        /// </summary>
        public virtual ColorFmt Format { get { return privateFormat; } }
    }
    
}
