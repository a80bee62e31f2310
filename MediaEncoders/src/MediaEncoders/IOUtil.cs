using System;
using System.IO;

namespace MediaEncoders
{
    public static class IOUtil
    {
        /// <summary>
        /// The path itself while nothing exists there, else the first free "name (n).ext" beside
        /// it, counting n from 1.
        /// </summary>
        public static string getUniqueFileName(string path)
        {
            string dir = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            string candidate = path;
            for (int n = 1; File.Exists(candidate) || Directory.Exists(candidate); n++)
            {
                candidate = Path.Combine(dir, String.Format("{0} ({1}){2}", name, n, ext));
            }
            return candidate;
        }
    }
}
