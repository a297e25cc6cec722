using System;
using System.IO;

namespace PELDEBEX.Utils.Common
{
    public static class Disk
    {
        /// <summary>
        ///     Delete the file if it is there, ignoring errors.
        /// </summary>
        public static void SafeDelete(string? file)
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        ///     A new folder path under the temporary folder; the caller creates it.
        /// </summary>
        public static string GetTempFolder()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        }

        public static string GetTempFileNameWithFullPath(string? extension, string prefix)
        {
            return Path.ChangeExtension(Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N")), extension);
        }

        /// <summary>
        ///     Empty the folder, and remove it too when <paramref name="deleteFolder" /> is set.
        /// </summary>
        public static void DeleteAllFiles(string folder, bool deleteFolder = false)
        {
            if (deleteFolder)
            {
                Directory.Delete(folder, true);
                return;
            }

            foreach (var file in Directory.GetFiles(folder))
            {
                File.Delete(file);
            }

            foreach (var directory in Directory.GetDirectories(folder))
            {
                Directory.Delete(directory, true);
            }
        }

        /// <summary>
        ///     Copy the whole tree of <paramref name="from" /> into <paramref name="to" />.
        /// </summary>
        public static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);

            foreach (var file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }

            foreach (var directory in Directory.GetDirectories(from))
            {
                CopyDirectory(directory, Path.Combine(to, Path.GetFileName(directory)));
            }
        }
    }
}
