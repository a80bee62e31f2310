/*
 * Reads the engine's drive list into Drive values holding name and product, and asks the engine by
 * drive name for the capacity of its media.
 */
using System;

namespace melvimex.BDWriter
{
    public struct Drive
    {
        public string name;
        public string product;

        public override string ToString()
        {
            return String.Format("{0}  {1}", name, product);
        }

        /// <summary>The capacity of the media in the drive; null when there is none it can write.</summary>
        public unsafe ulong? MediaCapacity
        {
            get
            {
                ulong capacity;
                // Any nonzero engine result is read as no usable media, not as an error.
                if (0 != engine.getMediaCapacity(name, &capacity)) return null;
                return capacity;
            }
        }
    }

    public static class Drives
    {
        public static unsafe Drive[] get()
        {
            uint count;
            Module1.ThrowIfFailed(engine.getDriveCount(&count));
            // A zero count gives an empty array. A failure partway through throws, and the drives
            // read so far are lost.
            var drives = new Drive[count];
            for (uint i = 0; i < count; i++)
            {
                Module1.ThrowIfFailed(engine.getDriveInfo(i, out drives[i].name, out drives[i].product));
            }
            return drives;
        }
    }

}
