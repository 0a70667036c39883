/*
 * Abstracts filesystem access: existence checks, enumeration with a search pattern and optional
 * recursion, size and timestamp queries, file copy, file and directory move and delete, hidden
 * directory creation, shortcut resolution, text read/write and special folder lookup.
 */
using System;
using System.Collections.Generic;

namespace Cleanup
{
    public interface IFileSystem
    {
        bool FileExists(string path);
        bool DirectoryExists(string path);
        IEnumerable<string> EnumerateDirectories(string path, string searchPattern = "*", bool recurse = false);
        IEnumerable<string> EnumerateFiles(string path, string searchPattern = "*", bool recurse = false);

        long GetFileSize(string path);
        /// <summary>
        /// Unlike GetFileSize, ComputeSize accepts a cancellation token.
        /// </summary>
        long ComputeSize(string path, System.Threading.CancellationToken cancellationToken = default);
        /// <summary>
        /// Timestamp lookups return nullable values, so callers must handle a null result.
        /// </summary>
        DateTimeOffset? GetLastWriteTime(string path);
        DateTimeOffset? GetCreationTime(string path);
        
        void DeleteFile(string path);
        void MoveFile(string sourcePath, string destinationPath);
        void CopyFile(string sourcePath, string destinationPath);
        void MoveDirectory(string sourcePath, string destinationPath);
        void DeleteDirectory(string path);
        void CreateDirectory(string path, bool hidden);
        string ResolveShortcutTarget(string path);
        void WriteText(string path, string contents);
        string ReadText(string path);
        string GetSpecialFolderPath(Environment.SpecialFolder folder);
    }
}
