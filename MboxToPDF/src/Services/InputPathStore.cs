using System;

namespace MboxToPDF.Services
{
    /// <summary>
    /// Remembers the last MBOX file the user opened, so the next open dialog starts beside it.
    /// </summary>
    internal static class InputPathStore
    {
        /// <summary>
        /// The file sits in the user's roaming application-data folder, beside the output path.
        /// </summary>
        private static string FilePath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MboxToPDF",
            "last_input_path.txt");

        public static string Load()
        {
            // A missing or unreadable file yields an empty string.
            try { return System.IO.File.Exists(FilePath)
                       ? System.IO.File.ReadAllText(FilePath).Trim()
                       : string.Empty; }
            catch { return string.Empty; }
        }

        public static void SaveFromFile(string path)
        {
            // A blank path is ignored and the stored value is kept.
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
                System.IO.File.WriteAllText(FilePath, path.Trim());
            }
            catch { /* non-critical */ }
        }
    }
}
