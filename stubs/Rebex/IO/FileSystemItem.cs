// Replaces part of the commercial Rebex library: the file-system items that its FTP and SFTP
// clients list (filled by Rebex.Net.Ftp from FluentFTP and by Rebex.Net.Sftp from SSH.NET).
using System;
using System.Collections.Generic;

namespace Rebex.IO
{
    public enum TraversalMode
    {
        NonRecursive,
        Recursive
    }

    public class FileSystemItem
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public bool IsLink { get; set; }
        public bool IsFile => !IsDirectory && !IsLink;
        public long Length { get; set; }
        public DateTime? Modified { get; set; }
        public DateTime? CreationTime { get; set; }
        public DateTime? LastAccessTime { get; set; }
    }

    public class FileSystemItemCollection : List<FileSystemItem>
    {
    }
}
