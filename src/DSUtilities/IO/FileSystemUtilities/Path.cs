/*
 * Takes the last segment of a path and joins a directory with a name, adding '/' only where
 * needed.
 */
namespace DSUtilities.IO.FileSystemUtilities
{
    // Paths of local and remote file systems alike: '/' and '\' both separate.
    public static class Path
    {
        private static readonly char[] Separators = { '/', '\\' };

        public static string GetFileName(string path)
        {
            // With no separator the index is -1, so the whole string comes back; null gives null.
            return path?.Substring(path.LastIndexOfAny(Separators) + 1);
        }

        public static string Combine(string directory, string name)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return name;
            }

            return directory.IndexOfAny(Separators, directory.Length - 1) >= 0 ? directory + name : directory + "/" + name;
        }
    }
}
