/*
 * Read-only description of one stamp: its group, name, generator, icon file, continuum flag and
 * lifetime, all fixed by the constructor. createParamList copies the icon name, group, name,
 * continuum flag and lifetime into parameter list entries. Dispose and the finalizer only null the
 * string fields.
 */
using System;
using System.Runtime.InteropServices;

namespace AudioPlayback
{
    public class StampInfo : IDisposable
    {
        protected string group_name;
        protected string stamp_name;
        protected string generator_name;
        protected string icon_fname;
        protected bool is_continuum;
        /// <summary>
        /// createParamList passes this on as ParticleInfo.durationOfLife.
        /// </summary>
        protected long duration_of_life;

        /// <summary>
        /// Stores the arguments as given, null strings included, without validating them.
        /// </summary>
        public StampInfo(
            string group_name_,
            string stamp_name_,
            string generator_name_,
            string icon_fname_,
            [MarshalAs(UnmanagedType.U1)] bool is_continuum_,
            long duration_of_life_)
        {
            group_name = group_name_;
            stamp_name = stamp_name_;
            generator_name = generator_name_;
            icon_fname = icon_fname_;
            is_continuum = is_continuum_;
            duration_of_life = duration_of_life_;
        }

        /// <summary>
        /// Runs only when Dispose was not called and nulls the same four strings.
        /// </summary>
        ~StampInfo()
        {
            if (group_name != null)
            {
                group_name = null;
            }

            if (stamp_name != null)
            {
                stamp_name = null;
            }

            if (generator_name != null)
            {
                generator_name = null;
            }

            if (icon_fname != null)
            {
                icon_fname = null;
            }
        }

        public string Group
        {
            get { return group_name; }
        }

        public string Name
        {
            get { return stamp_name; }
        }

        public string Generator
        {
            get { return generator_name; }
        }

        public string IconFileName
        {
            get { return icon_fname; }
        }

        /// <summary>
        /// U1 marshals the flag as one byte for interop callers.
        /// </summary>
        public bool IsContinuum
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return is_continuum; }
        }

        public long DurationOfLife
        {
            get { return duration_of_life; }
        }

        /// <summary>
        /// Both branches null the four strings. After disposal, Group, Name, Generator and
        /// IconFileName return null, while IsContinuum and DurationOfLife keep their values.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing_)
        {
            if (disposing_ == true)
            {
                if (group_name != null)
                {
                    group_name = null;
                }

                if (stamp_name != null)
                {
                    stamp_name = null;
                }

                if (generator_name != null)
                {
                    generator_name = null;
                }

                if (icon_fname != null)
                {
                    icon_fname = null;
                }
            }
            else
            {
                if (group_name != null)
                {
                    group_name = null;
                }

                if (stamp_name != null)
                {
                    stamp_name = null;
                }

                if (generator_name != null)
                {
                    generator_name = null;
                }

                if (icon_fname != null)
                {
                    icon_fname = null;
                }
            }
        }

        /// <summary>
        /// SuppressFinalize stops the finalizer from repeating the same work.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
