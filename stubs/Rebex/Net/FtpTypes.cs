// Replaces part of the commercial Rebex library: the settings, items, replies, enums and event
// arguments of its FTP client (Rebex.Net.Ftp, which hands its work on to FluentFTP).
using System;
using System.Collections.Generic;
using Rebex.Security.Certificates;

namespace Rebex.Net
{
    public enum FtpTransferType
    {
        Binary,
        Ascii
    }

    public enum FtpState
    {
        Disconnected,
        Ready,
        Processing,
        Sending,
        Reading
    }

    [Flags]
    public enum FtpExtensions
    {
        None = 0,
        MachineProcessingList = 0x1
    }

    public enum FtpChecksumType
    {
        Crc32
    }

    public enum SslMode
    {
        Explicit,
        Implicit
    }

    // Unix mode bits of a listed item.
    [Flags]
    public enum FtpItemPermissions
    {
        None = 0
    }

    // Cipher suites the TLS session may use, one bit each.
    [Flags]
    public enum TlsCipherSuite : long
    {
        None = 0,
        All = long.MaxValue
    }

    public class FtpSettings
    {
        public bool ForceListHiddenFiles { get; set; }
        public bool IgnorePassiveModeAddress { get; set; }
        public TlsCipherSuite SslAllowedSuites { get; set; } = TlsCipherSuite.All;
    }

    public class FtpResponse
    {
        public FtpResponse(int code, string description)
        {
            Code = code;
            Description = description;
        }

        public int Code { get; private set; }
        public string Description { get; private set; }
    }

    public class ConnectionState
    {
        public ConnectionState(bool connected)
        {
            Connected = connected;
        }

        public bool Connected { get; private set; }
    }

    public class FtpItem : Rebex.IO.FileSystemItem
    {
        public FtpItemPermissions? Permissions { get; set; }
        public string SymlinkPath { get; set; }
    }

    public class FtpItemCollection : List<FtpItem>
    {
    }

    public interface IFtp
    {
        Rebex.IO.FileSystemItem GetInfo(string path, bool failIfNotFound);
    }

    public class FtpTransferProgressChangedEventArgs : EventArgs
    {
        public FtpTransferProgressChangedEventArgs(long bytesTransferred)
        {
            BytesTransferred = bytesTransferred;
        }

        public long BytesTransferred { get; private set; }
    }

    public class FtpCommandSentEventArgs : EventArgs
    {
        public FtpCommandSentEventArgs(string command)
        {
            Command = command;
        }

        public string Command { get; private set; }
    }

    public class FtpResponseReadEventArgs : EventArgs
    {
        public FtpResponseReadEventArgs(string response)
        {
            Response = response;
        }

        public string Response { get; private set; }
    }

    public class SslCertificateValidationEventArgs : EventArgs
    {
        public SslCertificateValidationEventArgs(string serverName, CertificateChain certificateChain)
        {
            ServerName = serverName;
            CertificateChain = certificateChain;
        }

        public string ServerName { get; private set; }
        public CertificateChain CertificateChain { get; private set; }
        public bool IsAccepted { get; private set; }

        public void Accept()
        {
            IsAccepted = true;
        }

        public void Reject()
        {
            IsAccepted = false;
        }
    }
}
