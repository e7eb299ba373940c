namespace FtpTransferCore.FtpComponentContract
{
    public static class Constants
    {
        // The host as an Android emulator sees it; uploads to it go in smaller chunks.
        public const string IpAddressOfEmulator = "10.0.2.2";

        public const string SdCardPermissionError = "SD card permission denied";

        // Ports the remote-PC server tries in turn; SftpComponent scans them in the same order. They lie
        // below Linux's ephemeral range, where a connect to a closed port can meet itself.
        public static readonly int[] RemotePcServerPorts = { 30022, 30023, 30024, 30025, 30026 };

        // SftpComponent replaces the first with the second: remote paths travel with '/'.
        public const string PathSeparatorSlash = "\\";
        public const string SftpPathSeparatorBackSlash = "/";

        // The remote-PC server's only user.
        public const string Name = "RemotePC";

        public const string DotNumberTag = ".0";
        public const string DirectorySuffixNameTemplate = "{0} {1}";
        public const string SshKeyPathTemplate = "{0}/RemotePcServer.key";
        public const string AlternativeSshKeyPathTemplate = "{0}/RemotePcServer.alt.key";
    }
}
