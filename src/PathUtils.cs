using System;
using System.IO;

namespace ConnectedDesktopDB
{
    /// <summary>
    /// Class to handle conversion between type of directory separators ("\\" and "/")
    /// </summary>
    class PathUtils
    {
        /// <summary>
        /// Get directories from path to file.
        /// </summary>
        /// <param name="path">path to seperate</param>
        /// <returns></returns>
        public static string[] GetDirectoriesFromPath(string path)
        {
            char[] charsInPath = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // Both separators are accepted, and empty segments from doubled or leading separators
            // are dropped.
            return path.Split(charsInPath, StringSplitOptions.RemoveEmptyEntries);
        }
        /// <summary>
        /// Replace all directory seperators with alternate directory seperator.
        /// Ex.: "\\" turns to "/" 
        /// </summary>
        /// <param name="path">Path to convert to alternate directory seperator</param>
        /// <returns></returns>
        public static string UseAltSeparators(string path)
        {
            // On Windows, "C:\\a\\b" becomes "C:/a/b".
            return path.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Replace all directory separators with system specific directory separator
        /// </summary>
        /// <param name="path">Path to convert to system specific directory seperator</param>
        /// <returns>Path with system specific directory seperator</returns>
        public static string UseDirectorySeparators(string path)
        {
            // Inverse of UseAltSeparators; paths with mixed separators come out uniform.
            return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Returns file extension of filepath
        /// </summary>
        /// <param name="filepath">file path with file name</param>
        /// <returns>string with file extension including the "."</returns>
        public static string GetFileExtension(string filepath)
        {
            string[] directories = PathUtils.UseDirectorySeparators(filepath).Split(Path.DirectorySeparatorChar);
            String fileName = directories[directories.Length - 1];
            // Only the last segment is searched, so dots in folder names are ignored. For example,
            // "a.b/c" gives "" and "x/y.tar.gz" gives ".gz".
            int dotIndex = fileName.LastIndexOf(".");
            string fileExtension = dotIndex >= 0 ? fileName.Substring(dotIndex) : "";
            return fileExtension;
        }
    }
}
