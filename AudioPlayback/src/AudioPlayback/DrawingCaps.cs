/*
 * Reads capability flags and shader versions from an unmanaged block at fixed byte offsets,
 * through the static drawingCaps pointer that every query shares. No query tests that pointer for
 * null, so it must point at a filled block before any of them runs. unInitialize hands the pointer
 * to Module1.wrapDelete9 and then resets it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Ink;

namespace AudioPlayback
{
    public partial class DrawingCaps
    {
        private unsafe static DeviceCaps* drawingCaps = null;
        private unsafe static Direct3D9* direct3D = null;

        public unsafe static void unInitialize()
        {
            if (drawingCaps != null)
            {
                Module1.wrapDelete9(drawingCaps);
                // Resetting to null makes a repeated unInitialize call skip wrapDelete9.
                drawingCaps = null;
            }
        }

        [
        return: MarshalAs(UnmanagedType.U1)
        ]
        public unsafe static bool canBasicFunctions()
        {
            // If bit 0x0800 of the int at offset 32 is clear, the check fails whatever offset 60
            // holds.
            if (0 == ((*((int*)((byte*)drawingCaps + 32))) & 0x0800))
            {
                return false;
            }
            // Fails only when bit 0x100 at offset 60 is clear while bit 0x2 is set: a value of 0x2
            // fails, while 0x102 or 0x0 passes.
            if (0 == ((*((int*)((byte*)drawingCaps + 60))) & 0x100)
                && 0 != ((*((int*)((byte*)drawingCaps + 60))) & 0x2))
            {
                return false;
            }
            return true;
        }

        [
        return: MarshalAs(UnmanagedType.U1)
        ]
        public unsafe static bool canUseDynamicTexture()
        {
            return ((((*((int*)((byte*)drawingCaps + 12))) >> 29) & 0x1) != 0);
        }

        [
        return: MarshalAs(UnmanagedType.U1)
        ]
        public unsafe static bool isSoftwareGetRenderTarget()
        {
            return ((((*((int*)((byte*)drawingCaps + 16))) >> 9) & 0x1) != 0);
        }

        /// <summary>
        /// Get the version of pixel shader from D3D9 API.
        /// Our code uses PS3.0.
        /// </summary>
        /// <returns>the float value of the version.</returns>
        public unsafe static float getPixelShaderVersion()
        {
            float div;
            float result;

            float zero_One_Part = (float)(*((byte*)drawingCaps + 205));
            // The low byte at offset 204 becomes the fractional part, and the byte at offset 205
            // the whole part.
            float itorI_One_Part = (float)(*((UInt32*)((byte*)drawingCaps + 204)) & 0xFF);
            div = 1.0F;
            // div is multiplied by ten until it exceeds the minor value, so a minor value of 0
            // keeps div at 1 and adds 0, 5 gives div 10 (x.5), and 12 gives div 100 (x.12).
            if (1.0F <= itorI_One_Part)
            {
                do
                {
                    div *= 10.0F;
                } while (1.0 <= (double)itorI_One_Part / (double)div);
            }
            result = (float)((double)itorI_One_Part / (double)div + zero_One_Part);
            return result;
        }

        /// <summary>
        /// Get the version of vertex shader from D3D9 API.
        /// Our code uses VS3.0.
        /// </summary>
        /// <returns>the float value of the version.</returns>
        public unsafe static float getVertexShaderVersion()
        {
            // Both early exits return a fixed 2.0, and they are the same two tests on which
            // isSoftwareVertexProcessing returns true.
            if (0 == ((*((int*)((byte*)drawingCaps + 28))) & 0x00010000))
            {
                return 2.0F;
            }
            if ((*((UInt32*)((byte*)drawingCaps + 196))) < 0xFFFE0000)
            {
                return 2.0F;
            }
            float div;
            float result;

            // On little-endian hardware, byte 197 is the second byte of the value at offset 196,
            // so 0xFFFE0300 yields 3 + 0/1 = 3.0.
            float zero_One_Part = (float)(*((byte*)drawingCaps + 197));
            float itorI_One_Part = (float)(*((UInt32*)((byte*)drawingCaps + 196)) & 0xFF);
            div = 1.0F;
            if (1.0F <= itorI_One_Part)
            {
                do
                {
                    div *= 10.0F;
                } while (1.0 <= (double)itorI_One_Part / (double)div);
            }
            result = (float)((double)itorI_One_Part / (double)div + zero_One_Part);
            return result;
        }

        [
        return: MarshalAs(UnmanagedType.U1)
        ]
        public unsafe static bool isSoftwareVertexProcessing()
        {
            if (0 == ((*((int*)((byte*)drawingCaps + 28))) & 0x00010000))
            {
                return true;
            }
            if ((*((UInt32*)((byte*)drawingCaps + 196))) < 0xFFFE0000)
            {
                return true;
            }
            // Returns false only when both tests pass, which is exactly when
            // getVertexShaderVersion computes the version from the bytes.
            return false;
        }
    }
}
