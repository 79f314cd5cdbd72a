using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace ZUninstaller
{
    static class Native
    {
        /// <summary>
        /// The bytes of the files under a folder, counting at most limit files. Unreadable parts
        /// count as nothing and a missing folder is 0. Only for sorting and display.
        /// </summary>
        public static long FolderSize(string path, int limit)
        {
            long bytes = 0;
            Stack<string> dirs = new Stack<string>();
            dirs.Push(path);
            while (dirs.Count > 0 && limit > 0)
            {
                string dir = dirs.Pop();
                try
                {
                    foreach (string sub in Directory.GetDirectories(dir)) dirs.Push(sub);
                    foreach (FileInfo file in new DirectoryInfo(dir).GetFiles())
                    {
                        if (limit-- <= 0) break;
                        bytes += file.Length;
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return bytes;
        }

        /// <summary>
        /// Deletes a file or a whole folder, to the Recycle Bin when recycle is set. True when it
        /// is gone.
        /// </summary>
        public static bool Delete(string path, bool recycle)
        {
            RecycleOption option = recycle ? RecycleOption.SendToRecycleBin : RecycleOption.DeletePermanently;
            if (Directory.Exists(path))
                FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, option);
            else
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, option);
            return !File.Exists(path) && !Directory.Exists(path);
        }
    }
}
