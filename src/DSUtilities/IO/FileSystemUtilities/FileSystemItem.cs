/*
 * Describes one listed file or folder. IFileSystemItem exposes name, path, kind, size, modified
 * time, permissions and symlink data. FileSystemItem sets most values once through its constructor
 * behind private setters, while IsFtpItem, IsSymlink and SymlinkPath have public setters and stay
 * false or null until a caller sets them. Creation and last-access times are held by the class but
 * not exposed through the interface.
 */
using System;

namespace DSUtilities.IO.FileSystemUtilities
{
    public interface IFileSystemItem
    {
        string Name { get; }
        string FullPath { get; }
        bool IsDirectory { get; }
        long Size { get; }
        DateTime? ModifiedTime { get; }
        UnixFilePermissions Permissions { get; }
        bool IsSymlink { get; }
        string SymlinkPath { get; }
    }

    public class FileSystemItem : IFileSystemItem
    {
        /// <summary>
        /// The three times may be null where no time is known, and permissions is stored as passed.
        /// </summary>
        public FileSystemItem(string name, string fullPath, bool isDirectory, long size, DateTime? modifiedTime,
            DateTime? creationTime, DateTime? lastAccessTime, UnixFilePermissions permissions)
        {
            Name = name;
            FullPath = fullPath;
            IsDirectory = isDirectory;
            Size = size;
            ModifiedTime = modifiedTime;
            CreationTime = creationTime;
            LastAccessTime = lastAccessTime;
            Permissions = permissions;
        }

        public string Name { get; private set; }
        public string FullPath { get; private set; }
        public bool IsDirectory { get; private set; }
        public long Size { get; private set; }
        public DateTime? ModifiedTime { get; private set; }
        public DateTime? CreationTime { get; private set; }
        public DateTime? LastAccessTime { get; private set; }
        public UnixFilePermissions Permissions { get; private set; }
        public bool IsFtpItem { get; set; }
        public bool IsSymlink { get; set; }
        public string SymlinkPath { get; set; }
    }
}
