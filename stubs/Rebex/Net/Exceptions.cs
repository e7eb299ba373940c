// Replaces part of the commercial Rebex library: the exceptions of its FTP, SFTP, TLS and proxy
// clients. Rebex.Net.Ftp, Sftp and ProxySocket raise them from FluentFTP's, SSH.NET's and the
// sockets' own failures; their messages carry the fragments that ExceptionConverter looks for.
using System;

namespace Rebex.Net
{
    public enum NetworkSessionExceptionStatus
    {
        UnclassifiableError,
        ProtocolError,
        ConnectFailure,
        NameResolutionFailure,
        ServerProtocolViolation,
        ConnectionClosed,
        Timeout,
        ConnectionTimeout,
        TunnelTimeout,
        ProtocolFailure,
        OperationAborted,
        Other
    }

    // The same values as NetworkSessionExceptionStatus, under each client's own name.
    public enum FtpExceptionStatus
    {
        UnclassifiableError,
        ProtocolError,
        ConnectFailure,
        NameResolutionFailure,
        ServerProtocolViolation,
        ConnectionClosed,
        Timeout,
        ConnectionTimeout,
        TunnelTimeout,
        ProtocolFailure,
        OperationAborted,
        Other
    }

    public enum SftpExceptionStatus
    {
        UnclassifiableError,
        ProtocolError,
        ConnectFailure,
        NameResolutionFailure,
        ServerProtocolViolation,
        ConnectionClosed,
        Timeout,
        ConnectionTimeout,
        TunnelTimeout,
        ProtocolFailure,
        OperationAborted,
        Other
    }

    public enum ProxySocketExceptionStatus
    {
        UnclassifiableError,
        ProtocolError,
        ConnectFailure,
        NameResolutionFailure,
        ServerProtocolViolation,
        ConnectionClosed,
        Timeout,
        ConnectionTimeout,
        TunnelTimeout,
        ProtocolFailure,
        OperationAborted,
        Other
    }

    public enum SftpErrorCode
    {
        None,
        NoSuchFile,
        PermissionDenied,
        Failure
    }

    public class NetworkSessionException : Exception
    {
        public NetworkSessionException(string message, NetworkSessionExceptionStatus status, Exception innerException)
            : base(message, innerException)
        {
            Status = status;
        }

        public NetworkSessionExceptionStatus Status { get; private set; }
    }

    public class FtpException : NetworkSessionException
    {
        public FtpException(string message, NetworkSessionExceptionStatus status, FtpResponse response = null,
            Exception innerException = null) : base(message, status, innerException)
        {
            Response = response;
        }

        public FtpResponse Response { get; private set; }

        public new FtpExceptionStatus Status => (FtpExceptionStatus)base.Status;
    }

    public class SftpException : NetworkSessionException
    {
        public SftpException(string message, NetworkSessionExceptionStatus status, SftpErrorCode code = SftpErrorCode.None,
            Exception innerException = null) : base(message, status, innerException)
        {
            Code = code;
        }

        public SftpErrorCode Code { get; private set; }

        public new SftpExceptionStatus Status => (SftpExceptionStatus)base.Status;
    }

    public class TlsException : NetworkSessionException
    {
        public TlsException(string message, Exception innerException)
            : base(message, NetworkSessionExceptionStatus.ProtocolError, innerException)
        {
        }
    }

    public class ProxySocketException : NetworkSessionException
    {
        public ProxySocketException(string message, NetworkSessionExceptionStatus status, Exception innerException = null)
            : base(message, status, innerException)
        {
        }

        public new ProxySocketExceptionStatus Status => (ProxySocketExceptionStatus)base.Status;
    }
}
