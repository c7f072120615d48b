using System;
using System.IO;

namespace JcControl
{
    public static class JcUtility
    {
        private static readonly object _logLock = new object();

        /// <summary>
        /// Appends a time-stamped line to the log file in the log folder.
        /// </summary>
        public static void Log(string message)
        {
            lock (_logLock)
            {
                File.AppendAllText(Path.Combine(GetLogDir(), "JcControl.log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, message, Environment.NewLine));
            }
        }

        public static void LogException(Exception ex)
        {
            Log(ex.Message + Environment.NewLine + ex.StackTrace);
        }

        /// <summary>
        /// The Log folder under the user's local application data, created when missing.
        /// </summary>
        public static string GetLogDir()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JcControl", "Log");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Replaces the characters no file name may hold and trims the ends; null gives empty.
        /// </summary>
        public static string FilterFilename(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            // Windows' reserved characters too, where this machine's list is shorter
            foreach (char c in new string(Path.GetInvalidFileNameChars()) + "\\/:*?\"<>|")
            {
                name = name.Replace(c, '_');
            }
            return name.Trim();
        }

        /// <summary>
        /// Joins like Path.Combine. A folder name may not end with a dot or a space, so those are
        /// trimmed from path2 when the result names a folder.
        /// </summary>
        public static string PathCombine(string path1, string path2, bool isFolder)
        {
            if (isFolder) path2 = path2.TrimEnd('.', ' ');
            return Path.Combine(path1, path2);
        }
    }
}
