using System;

namespace DSUtilities.IO.FileSystemUtilities
{
    // Unix mode bits: set-id and sticky bits, then owner, group and others.
    public class UnixFilePermissions
    {
        private const int PermissionBits = 0xFFF;

        private readonly int _mode;

        public UnixFilePermissions()
        {
        }

        public UnixFilePermissions(int mode)
        {
            _mode = mode & PermissionBits;
        }

        public bool ArePermissionsUnknown { get; set; }

        public int GetPermissionsInt()
        {
            return _mode;
        }

        // The octal text that SITE CHMOD takes, such as "644".
        public string GetPermissionsString()
        {
            return Convert.ToString(_mode, 8).PadLeft(3, '0');
        }
    }
}
