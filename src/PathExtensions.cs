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
                // Repeated until none is left, since one removal can join a new sequence, as "....//"
                // becomes "../".
                while (path.Contains("../") || path.Contains("..\\"))
                {
                    path = path.Replace("../", string.Empty).Replace("..\\", string.Empty);
                }

                return path;
            }
            catch (Exception)
            {
                return path;
            }
        }
    }
}
