// Replaces part of the commercial Rebex library: the items, attributes, enums and event arguments
// of its SFTP client (Rebex.Net.Sftp, which hands its work on to SSH.NET).
using System;

namespace Rebex.Net
{
    public enum SftpState
    {
        Disconnected,
        Connected
    }

    public enum SftpServerType
    {
        Unknown,
        Unix,
        Windows
    }

    public enum SftpTransferType
    {
        Binary,
        Ascii
    }

    // Unix mode bits of an item.
    [Flags]
    public enum SftpPermissions
    {
        /// <summary>
        /// Only None is named in this stub, whereas Rebex names each permission bit, so other bits
        /// are reached here by casting numbers, as Sftp.Mode does.
        /// </summary>
        None = 0
    }

    public class SftpAttributes
    {
        public SftpPermissions? Permissions { get; set; }
    }

    public class SftpItem : Rebex.IO.FileSystemItem
    {
        public SftpPermissions Permissions { get; set; }
    }

    public class SshFingerprintEventArgs : EventArgs
    {
        public SshFingerprintEventArgs(string fingerprint)
        {
            Fingerprint = fingerprint;
        }

        public string Fingerprint { get; private set; }
        public bool Accept { get; set; }
    }

    public class SftpTransferProgressChangedEventArgs : EventArgs
    {
        public SftpTransferProgressChangedEventArgs(long bytesTransferred)
        {
            BytesTransferred = bytesTransferred;
        }

        public long BytesTransferred { get; private set; }
    }

    public class SftpCommandSentEventArgs : EventArgs
    {
        public SftpCommandSentEventArgs(string command)
        {
            Command = command;
        }

        public string Command { get; private set; }
    }

    public class SftpResponseReadEventArgs : EventArgs
    {
        public SftpResponseReadEventArgs(string response)
        {
            Response = response;
        }

        public string Response { get; private set; }
    }
}
