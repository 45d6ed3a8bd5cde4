/*
 * Bundles files into a zip by copying them into a fresh GUID-named folder, zipping that folder
 * into a sibling "<folder>.zip", and then deleting the folder. The returned zip path is null when
 * the input is empty or its first file is missing. A separate helper tests whether a path names a
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace WelneVia.Services
{
    public static class FileService
    {
        public static string ZipFiles(List<string> files, string dirName = null)
        {
            string result = null;

            // Only the first file must exist; later missing files are skipped silently.
            if (files != null && files.Count > 0 && File.Exists(files[0]))
            {
                if (string.IsNullOrWhiteSpace(dirName))
                {
                    dirName = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                }
                // The GUID subfolder keeps each call's copies apart, and the zip is written beside
                // it as "<guid>.zip".
                dirName = Path.Combine(dirName, Guid.NewGuid().ToString());
                Directory.CreateDirectory(dirName);
                foreach (var file in files)
                {
                    if (File.Exists(file))
                    {
                        var filename = Path.GetFileName(file);
                        // File.Copy does not overwrite, so two inputs with the same file name from
                        // different folders throw IOException here.
                        File.Copy(file, Path.Combine(dirName, filename));
                    }
                }

                result = ZipDirectory(dirName);
                Directory.Delete(dirName, true);
            }

            return result;
        }

        public static string ZipDirectory(string sourceDirectory)
        {
            string zipPath = null;

            if (Directory.Exists(sourceDirectory))
            {
                zipPath = sourceDirectory + ".zip";
                // With the base directory excluded, entries sit at the zip root. An existing file
                // at zipPath makes this throw.
                ZipFile.CreateFromDirectory(sourceDirectory, zipPath, CompressionLevel.Optimal, false);
            }

            return zipPath;
        }

        public static bool IsDirectory(string path)
        {
            bool result = false;
            if (!string.IsNullOrWhiteSpace(path))
            {
                try
                {
                    // A missing or inaccessible path throws here, and the catch turns that into
                    // false.
                    FileAttributes attr = File.GetAttributes(path);
                    result = attr.HasFlag(FileAttributes.Directory);
                }
                catch (Exception)
                { }
            }

            return result;
        }
    }
}
