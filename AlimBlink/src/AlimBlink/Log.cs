/*
 * Appends one time-stamped line to a text log in the settings folder, deleting the file first once
 * it passes 200,000 bytes; any exception is swallowed, so a failed write never reaches the caller.
 */
using System;
using System.IO;
using System.Text;

namespace AlimBlink
{
    internal static class Log
    {
        public static string FilePath
        {
            get { return Path.Combine(Settings.Folder, "감지기록.txt"); }
        }

        public static void Write(string text)
        {
            try
            {
                Directory.CreateDirectory(Settings.Folder);
                FileInfo info = new FileInfo(FilePath);
                if (info.Exists && info.Length > 200000) File.Delete(FilePath);

                // Shared access lets others read, write or delete the file while it is open.
                using (FileStream stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(true)))
                {
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text);
                }
            }
            catch (Exception) { }
        }
    }
}
