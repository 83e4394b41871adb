using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PullingView;


/// <summary>
/// Deletes the oldest files of a directory until the summed size of the remaining files is at or
/// below a limit.
/// </summary>
internal class DirectorySizeLimiter {
    /// <summary>
    /// Zajistí, aby celková velikost souborů v adresáři nepřesáhla zadaný limit.
    /// Nejstarší soubory jsou odstraněny.
    /// </summary>
    /// <param name="directoryPath">Cesta k adresáři</param>
    /// <param name="maxSizeMB">Maximální povolená velikost v MB</param>
    /// <param name="recursive">Whether to include files in subdirectories</param>
    public static void EnforceQuota(string directoryPath, int maxSizeMB = 512,
        bool recursive = false, FileAgeSource fileAgeSource = FileAgeSource.FileName) {
        // Rejects casts of arbitrary integers to the enum, which OrderByAge would otherwise treat
        // as LastWriteTime.
        if (!Enum.IsDefined(typeof(FileAgeSource), fileAgeSource)) {
            throw new ArgumentException(
                $"Invalid {nameof(FileAgeSource)} value: {fileAgeSource}!");
        }
        // A missing directory is not an error; there is nothing to trim.
        if (!Directory.Exists(directoryPath)) {
            return;
        }
        DirectoryInfo dir = new DirectoryInfo(directoryPath);
        List<FileInfo> files = OrderByAge(
                dir.GetFiles("*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly),
                fileAgeSource)
            .ToList();

        // The total is recomputed from the list after each removal, so a file that fails to delete
        // still stops being counted and the loop cannot spin forever on a locked file.
        long GetTotalSizeInBytes() => files.Select(fileInfo => fileInfo.Length).Sum();
        if (files?.Count is not > 0) {
            return; // no files
        }

        // The long literal forces 64-bit math; with the default 512 MB the limit is 536870912
        // bytes, and larger values of maxSizeMB cannot overflow int.
        long maxSize = maxSizeMB * 1024L * 1024L;
        // The list is sorted oldest first, so index 0 is always the next file to drop.
        while (GetTotalSizeInBytes() > maxSize && files.Count > 0) {
            FileInfo oldestFile = files[0];
            files.RemoveAt(0);
            TryDelete(oldestFile);
        }
    }

    /// <summary>
    /// FileName ordering assumes names sort chronologically, such as timestamp prefixes; case is
    /// ignored so "Log" and "log" sort together.
    /// </summary>
    private static IOrderedEnumerable<FileInfo> OrderByAge(FileInfo[] files,
        FileAgeSource fileAgeSource) {
        if (fileAgeSource == FileAgeSource.FileName) {
            return files.OrderBy(fileInfo => fileInfo.Name, StringComparer.OrdinalIgnoreCase);
        }

        return files.OrderBy(fileInfo => fileInfo.LastWriteTimeUtc);
    }

    private static void TryDelete(FileInfo fileInfo) {
        try {
            fileInfo.Delete();
        }
        catch {
            // Ignore errors (file might be locked or already deleted)
        }
    }

    /// <summary>
    /// Returns the available free space in bytes.
    /// </summary>
    /// <exception cref="Exception">Thrown if drive not found!</exception>
    public static long GetFreeSpaceBytes(string fileOrDirPath) {
        if (string.IsNullOrEmpty(fileOrDirPath)) {
            throw new ArgumentException("Invalid path!");
        }
        string drive = Path.GetPathRoot(Path.GetFullPath(fileOrDirPath)); // Automatic drive parsing
        DriveInfo driveInfo = new DriveInfo(drive);
        if (!driveInfo.IsReady) {
            throw new Exception($"Drive not found: '{drive}'!");
        }
        return driveInfo.AvailableFreeSpace; // AvailableFreeSpace - what the user has at disposal
    }

    /// <summary>
    /// Unlike EnforceQuota, this always includes subdirectories.
    /// </summary>
    public static long GetDirSizeBytes(string dirPath) {
        if (!Directory.Exists(dirPath)) {
            return 0;
        }
        DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
        FileInfo[] lstFiles = dirInfo.GetFiles("*", SearchOption.AllDirectories);
        if (lstFiles == null || lstFiles.Length == 0) {
            return 0;
        }
        return lstFiles.Select(fileInfo => fileInfo.Length).Sum();
    }

    public enum FileAgeSource {
        FileName,
        LastWriteTime
    }
}
