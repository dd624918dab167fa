/*
 * Copies directory trees and deletes their contents, logging each failure and carrying on so that
 * one locked item doesn't stop the rest. The removal methods return false when the folder is
 * missing or anything could not be deleted, and they recurse through subfolders via RemoveFolder.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Shared.Utility
{
    public static class Filesystem
    {
        public static void CopyFiles(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);

            // Target files with the same name are overwritten, because the copy is made with
            // overwrite set to true.
            foreach(var file in Directory.GetFiles(sourceDir))
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);

            // Copy each subdirectory using recursion
            foreach(var directory in Directory.GetDirectories(sourceDir))
            {
                var directoryName = Path.GetFileName(directory);
                // An empty name would make Path.Combine return the target itself, so such an entry
                // is skipped.
                if (string.IsNullOrEmpty(directoryName)) continue;
                CopyFiles(directory, Path.Combine(targetDir, directoryName));
            }
        }

        public static bool RemoveFilesInFolder(string folderName)
        {
            var directoryInfo = new DirectoryInfo(folderName);

            return RemoveFilesInFolder(directoryInfo);
        }

        public static bool RemoveFolder(string folderName)
        {

            var directoryInfo = new DirectoryInfo(folderName);
            var status = RemoveFilesInFolder(directoryInfo);
            try
            {     
                // Delete(true) removes whatever the file pass left behind. It throws when the
                // folder is gone or still holds undeletable items, and that turns into false.
                directoryInfo.Delete(true);
            }
            catch (Exception e)
            {
                status = false;
                Debug.Log.Warn("Could not remove target directory " + directoryInfo.Name + " with reason " + e.Message);
            }
            return status;
        }

        private static bool RemoveFilesInFolder(DirectoryInfo dirInfo)
        {
            if (!dirInfo.Exists)
            {
                // A missing folder counts as a failure, so RemoveFolder on a missing path returns
                // false.
                return false;
            }

            var status = true;

            foreach (var fileInfo in dirInfo.GetFiles())
            {
                try
                {
                    fileInfo.Delete();
                }
                catch (Exception e)
                {
                    status = false;
                    Debug.Log.Warn("Could not remove file " + fileInfo.Name + " with reason " + e.Message);
                }
            }
            foreach (var directoryInfo in dirInfo.GetDirectories())
            {
                // The AND keeps any earlier failure. RemoveFolder normally deletes the subfolder
                // itself, so the Delete below runs only if the subfolder survived.
                status = RemoveFolder(directoryInfo.FullName) && status;
                if (!Directory.Exists(directoryInfo.FullName)) continue;
                try
                {
                    directoryInfo.Delete();
                }
                catch (Exception e)
                {
                    status = false;
                    Debug.Log.Warn("Could not remove directory " + directoryInfo.Name + " with reason " + e.Message);
                }
            }
            return status;
        }
    }
}
