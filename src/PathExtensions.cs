namespace Ixtelin.BigData
{
    using System;
    using System.IO;

    internal static class PathExtensions
    {
        /// <summary>
        /// Simple reference method that cleans up paths formatted incorrectly.
        /// </summary>
        /// <param name="path">The path to reference</param>
        /// <returns>Canonized version of the path</returns>
        public static string CanonizePath(this string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            try
            {
                // Uri accepts absolute paths and file URIs. Relative input throws, and the path is
                // returned unchanged.
                return Path.GetFullPath(new Uri(path).LocalPath);
            }
            catch (Exception)
            {
                return path;
            }
        }

        public static string FixPathTraversal(this string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            try
            {
                // Each Replace makes one pass over the string.
                return path.Replace("../", string.Empty).Replace("..\\", string.Empty);
            }
            catch (Exception)
            {
                return path;
            }
        }
    }
}
