/*
 * User-facing text; LocalDisk always returns the English label "Local Disk".
 */
namespace FtpTransferCore.StringResources
{
    public static class Strings
    {
        public static string LocalDisk => "Local Disk";
    }
}
