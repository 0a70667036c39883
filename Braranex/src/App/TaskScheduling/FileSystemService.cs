/*
 * Wraps System.IO behind the IFileSystem interface for the cleanup code. Existence checks,
 * enumeration, size and timestamp queries return false, an empty list, 0 or null when a path is
 * missing or an I/O error occurs, so callers don't need exception handling for these. The write
 * operations (create, move, copy, delete, write) have no catch-all, and most of them first create
 * the destination's parent folder. Enumeration and recursive copying skip reparse points, so links
 * and junctions are not followed. Shortcut targets are read through the WScript.Shell COM object
 * by late binding.
 */
using System.Runtime.InteropServices;
using System.Text;
using Cleanup;

namespace App.TaskScheduling;

public sealed class FileSystemService : IFileSystem
{
    /// <summary>
    /// The whitespace check makes a blank path such as "  " count as not existing before
    /// File.Exists is asked.
    /// </summary>
    public bool FileExists(string path) => !string.IsNullOrWhiteSpace(path) && File.Exists(path);

    public bool DirectoryExists(string path) => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);

    public IEnumerable<string> EnumerateFiles(string path, string searchPattern = "*", bool recursive = false)
    {
        if (!Directory.Exists(path))
        {
            return [];
        }

        try
        {
            // Setting AttributesToSkip to only ReparsePoint replaces the default skip set of
            // Hidden and System, so hidden and system files are listed. Symbolic links and
            // junctions are left out, which keeps recursion from looping through links.
            // IgnoreInaccessible drops entries that would otherwise throw access-denied errors.
            var options = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = recursive,
                AttributesToSkip = FileAttributes.ReparsePoint
            };
            // ToList enumerates inside the try. A lazy sequence returned as is would throw later,
            // in the caller, outside this catch.
            return Directory.EnumerateFiles(path, searchPattern, options).ToList();
        }
        catch
        {
            return [];
        }
    }

    public IEnumerable<string> EnumerateDirectories(string path, string searchPattern = "*", bool recursive = false)
    {
        if (!Directory.Exists(path))
        {
            return [];
        }

        try
        {
            var options = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = recursive,
                AttributesToSkip = FileAttributes.ReparsePoint
            };
            return Directory.EnumerateDirectories(path, searchPattern, options).ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Returns 0 both for a missing or unreadable file and for an empty one, so callers can't tell
    /// these cases apart by the result.
    /// </summary>
    public long GetFileSize(string path)
    {
        try
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Sums the lengths of all files under the folder with the same link-skipping options. A file
    /// that fails to stat is left out: files of 100 and 200 bytes plus one that throws give 300. An
    /// enumeration error ends the walk early and returns the partial total.
    /// </summary>
    public long ComputeSize(string path, CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(path))
        {
            return 0;
        }

        long total = 0;
        try
        {
            var options = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            };

            foreach (var file in Directory.EnumerateFiles(path, "*", options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    total += new FileInfo(file).Length;
                }
                catch
                {
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
        }

        return total;
    }

    /// <summary>
    /// A file is tried before a directory, and the UTC time gets a zero offset. The result is null
    /// when the path is neither or when reading fails.
    /// </summary>
    public DateTimeOffset? GetLastWriteTime(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                return new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
            }

            if (Directory.Exists(path))
            {
                return new DateTimeOffset(Directory.GetLastWriteTimeUtc(path), TimeSpan.Zero);
            }
        }
        catch
        {
        }

        return null;
    }

    public DateTimeOffset? GetCreationTime(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                return new DateTimeOffset(File.GetCreationTimeUtc(path), TimeSpan.Zero);
            }

            if (Directory.Exists(path))
            {
                return new DateTimeOffset(Directory.GetCreationTimeUtc(path), TimeSpan.Zero);
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Directory.CreateDirectory also returns an existing folder, so calling this twice is
    /// harmless. The OR keeps the other attributes and only adds Hidden.
    /// </summary>
    public void CreateDirectory(string path, bool hidden)
    {
        var directory = Directory.CreateDirectory(path);
        if (hidden)
        {
            directory.Attributes |= FileAttributes.Hidden;
        }
    }

    public void MoveFile(string sourcePath, string destinationPath)
    {
        var dir = Path.GetDirectoryName(destinationPath);
        // GetDirectoryName gives null for a root and an empty string for a bare file name. Neither
        // has a parent to create.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // overwrite: true replaces an existing destination file instead of throwing.
        File.Move(sourcePath, destinationPath, overwrite: true);
    }

    public void CopyFile(string sourcePath, string destinationPath)
    {
        var dir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        File.Copy(sourcePath, destinationPath, overwrite: true);
    }

    public void MoveDirectory(string sourcePath, string destinationPath)
    {
        var dir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        try
        {
            Directory.Move(sourcePath, destinationPath);
        }
        catch (IOException)
        {
            // Fallback for cross-volume movement or when atomic Move is blocked
            CopyDirectoryContentsRecursive(sourcePath, destinationPath);
            // The source is deleted only after the whole copy returns. If copying throws, the
            // source stays and the exception leaves this method.
            Directory.Delete(sourcePath, recursive: true);
        }
    }

    /// <summary>
    /// Copies files first, then recurses into each subfolder, overwriting any files that already
    /// exist in the destination.
    /// </summary>
    private static void CopyDirectoryContentsRecursive(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var filePath in Directory.EnumerateFiles(source))
        {
            var fileName = Path.GetFileName(filePath);
            File.Copy(filePath, Path.Combine(destination, fileName), overwrite: true);
        }

        foreach (var subDir in Directory.EnumerateDirectories(source))
        {
            // Subfolders that are links or junctions are not copied.
            if ((File.GetAttributes(subDir) & FileAttributes.ReparsePoint) == 0)
            {
                var subDirName = Path.GetFileName(subDir);
                CopyDirectoryContentsRecursive(subDir, Path.Combine(destination, subDirName));
            }
        }
    }

    public void DeleteFile(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        File.SetAttributes(path, FileAttributes.Normal); // Reset RO/Hidden flags before deleting
        File.Delete(path);
    }

    public void DeleteDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        Directory.Delete(path, recursive: true);
    }

    /// <summary>
    /// Unlike the query methods, this throws when the file is missing or unreadable.
    /// </summary>
    public string? ReadText(string path)
    {
        return File.ReadAllText(path, Encoding.UTF8);
    }

    public void WriteText(string path, string contents)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Encoding.UTF8 writes a byte-order mark at the start of the file.
        File.WriteAllText(path, contents, Encoding.UTF8);
    }

    public string? GetSpecialFolderPath(Environment.SpecialFolder folder)
    {
        // GetFolderPath returns an empty string when the folder is unavailable on this system.
        // That case is mapped to null.
        var path = Environment.GetFolderPath(folder);
        return !string.IsNullOrWhiteSpace(path) ? path : null;
    }

    public string? ResolveShortcutTarget(string shortcutPath)
    {
        if (!File.Exists(shortcutPath))
        {
            return null;
        }

        try
        {
            // Late binding avoids a compile-time COM reference. A ProgID that is not registered
            // yields null.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                return null;
            }

            dynamic? shell = Activator.CreateInstance(shellType);
            if (shell == null)
            {
                return null;
            }

            try
            {
                // CreateShortcut loads the existing .lnk. Nothing is written because Save is never
                // called.
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                string target = shortcut.TargetPath;
                return string.IsNullOrWhiteSpace(target) ? null : target;
            }
            finally
            {
                // Releasing in finally frees the COM shell even when reading TargetPath throws.
                Marshal.ReleaseComObject(shell);
            }
        }
        catch
        {
            return null;
        }
    }
}
