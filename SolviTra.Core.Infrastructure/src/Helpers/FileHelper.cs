/*
 * Provides file-system helpers: a free-name finder, a backup-then-replace save for an existing
 * file and for a JSON object, and a recursive directory delete. Both save methods keep one
 * previous version as a .bak file by moving the current target aside before moving the new file
 * in. Errors they catch are logged through LogHelper and reported as false.
 */
using System;
using System.IO;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Serialization;

namespace SolviTra.Core.Infrastructure.Helpers
{
    public class FileHelper
    {
        /// <summary>
        /// Shared by all callers, so SafeJsonSave calls within one process run one at a time;
        /// SafeSave does not take this lock.
        /// </summary>
        private static object Lock { get; set; } = new object();

        /// <summary>
        /// The path itself when no file is there, or when the file there is <paramref name="own"/>;
        /// else the first name with _1, _2, ... before the extension that no file has, e.g.
        /// a.png, a_1.png, a_2.png.
        /// </summary>
        public static string FreePath(string path, string? own = null)
        {
            string free = path;
            // Each candidate is built from the original path, so the names run a_1, a_2 rather
            // than a_1_2; own is compared to each candidate as an exact string.
            for (int i = 1; File.Exists(free) && free != own; i++)
                free = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, $"{Path.GetFileNameWithoutExtension(path)}_{i}{Path.GetExtension(path)}");
            return free;
        }

        public static bool SafeSave(string srcFileName, string bakFileName, string destFileName)
        {
            try
            {
                // File.Move fails when its destination exists, so the old backup is removed first;
                // deleting a missing file does not throw.
                File.Delete(bakFileName);

                // After both moves the previous destination survives as the backup, and the source
                // name no longer exists.
                if (File.Exists(destFileName))
                    File.Move(destFileName, bakFileName);

                if (File.Exists(srcFileName))
                    File.Move(srcFileName, destFileName);
            }
            catch (Exception e)
            {
                LogHelper.Error("FileHelper.SafeSave: 예외 발생", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// JSON 파일 안전 저장
        /// </summary>
        /// <param name="obj">You should serialize the object using CompositeTypeConvertor.</param>
        public static bool SafeJsonSave(object obj, string filePath)
        {
            lock (Lock)
            {
                var dirPath = Path.GetDirectoryName(filePath);
                // Directory.Exists is false for a null directory name as well, so a path without a
                // folder part also returns false here.
                if (!Directory.Exists(dirPath))
                    return false;

                var fileName = Path.GetFileNameWithoutExtension(filePath);
                // The extension is dropped, so for data.json the side files are data.bak and
                // data.tmp in the same folder.
                var bakFilePath = Path.Combine(dirPath, fileName + ".bak");
                var tmpFilePath = Path.Combine(dirPath, fileName + ".tmp");

                try
                {
                    // Writing to the temporary file first means a serialization failure leaves the
                    // current file and its backup untouched.
                    JsonConvertHelper.Save(tmpFilePath, obj);
                }
                catch (Exception e)
                {
                    LogHelper.Error($"{nameof(FileHelper)}.{nameof(SafeJsonSave)}: {fileName} 저장 중 예외 발생", e);
                    return false;
                }

                File.Delete(bakFilePath);

                if (File.Exists(filePath))
                    File.Move(filePath, bakFilePath);

                if (File.Exists(tmpFilePath))
                    File.Move(tmpFilePath, filePath);

                return true;
            }
        }

        public static bool DeleteDirectory(string targetDir)
        {
            try
            {
                // Clearing attributes such as read-only lets the deletes below succeed.
                File.SetAttributes(targetDir, FileAttributes.Normal);

                var files = Directory.GetFiles(targetDir);
                var dirs = Directory.GetDirectories(targetDir);

                foreach (var file in files)
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }

                foreach (var dir in dirs)
                {
                    // Subfolders are emptied depth first, so the non-recursive Directory.Delete
                    // below finds this folder empty.
                    DeleteDirectory(dir);
                }

                Directory.Delete(targetDir, false);
            }
            catch (Exception e)
            {
                // Anything deleted before the failure stays deleted.
                LogHelper.Error("FileHelper.DeleteDirectory: 예외 발생", e);
                return false;
            }

            return true;
        }
    }
}
