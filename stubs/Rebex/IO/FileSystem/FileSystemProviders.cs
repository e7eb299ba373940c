// A plain stand-in for the commercial Rebex library's virtual file systems, for the FileServer
// stand-in beside it: it holds the local folders mounted under their names and serves no files.
using System.Collections.Generic;

namespace Rebex.IO.FileSystem
{
    public class CustomFileSystemProvider
    {
        public CustomFileSystemProvider(string rootPath, object settings)
        {
            RootPath = rootPath;
        }

        public string RootPath { get; private set; }
    }

    public class MountCapableFileSystemProvider
    {
        public IDictionary<string, CustomFileSystemProvider> Mounts { get; } = new Dictionary<string, CustomFileSystemProvider>();

        public void Mount(string name, CustomFileSystemProvider fileSystem)
        {
            Mounts.Add(name, fileSystem);
        }
    }
}
