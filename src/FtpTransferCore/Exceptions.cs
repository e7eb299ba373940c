/*
 * Declares the error kinds and exception types the transfer components can raise. Every exception
 * derives straight from Exception, adds no members and takes no inner exception, so handlers tell
 * failures apart by type alone and the original cause is not carried along. Twelve types have only
 * a parameterless constructor; the rest take only a message.
 */
using System;

namespace FtpTransferCore.FtpComponentContract.Exceptions
{
    // How ExceptionConverter sorts an FTP reply.
    public enum ErrorType
    {
        None,
        Uncategorised,
        AuthenticationIssues,
        ServerBusy,
        MaxConnection
    }

    /// <summary>
    /// This and the next eleven types have only a parameterless constructor, so their Message is
    /// .NET's default text naming the type, e.g. "Exception of type
    /// 'FtpTransferCore.FtpComponentContract.Exceptions.CommandNotSupportedException' was thrown."
    /// </summary>
    public class CommandNotSupportedException : Exception
    {
        public CommandNotSupportedException()
        {
        }
    }

    public class FolderPermissionsDeniedException : Exception
    {
        public FolderPermissionsDeniedException()
        {
        }
    }

    public class HostNameResolutionFailedException : Exception
    {
        public HostNameResolutionFailedException()
        {
        }
    }

    public class InternetNotAvailableException : Exception
    {
        public InternetNotAvailableException()
        {
        }
    }

    public class NetworkNotAvailableException : Exception
    {
        public NetworkNotAvailableException()
        {
        }
    }

    public class PrivateKeyNotAccessibleException : Exception
    {
        public PrivateKeyNotAccessibleException()
        {
        }
    }

    public class PrivateKeyNotFoundException : Exception
    {
        public PrivateKeyNotFoundException()
        {
        }
    }

    public class ProxyConnectionTimeoutException : Exception
    {
        public ProxyConnectionTimeoutException()
        {
        }
    }

    public class SetUnixFilePermissionsFailedException : Exception
    {
        public SetUnixFilePermissionsFailedException()
        {
        }
    }

    public class WrongProxyCredentialsException : Exception
    {
        public WrongProxyCredentialsException()
        {
        }
    }

    public class WrongProxyIpException : Exception
    {
        public WrongProxyIpException()
        {
        }
    }

    public class WrongProxySettingsException : Exception
    {
        public WrongProxySettingsException()
        {
        }
    }

    /// <summary>
    /// From here on every type has one constructor that hands its message to Exception; passing
    /// null gives .NET's default text instead, as for the parameterless types above.
    /// </summary>
    public class AbortTimeoutExceededException : Exception
    {
        public AbortTimeoutExceededException(string message) : base(message)
        {
        }
    }

    public class AnotherOperationPendingException : Exception
    {
        public AnotherOperationPendingException(string message) : base(message)
        {
        }
    }

    public class AuthenticationMethodNotSupportedException : Exception
    {
        public AuthenticationMethodNotSupportedException(string message) : base(message)
        {
        }
    }

    public class CommandDeniedByFirewallException : Exception
    {
        public CommandDeniedByFirewallException(string message) : base(message)
        {
        }
    }

    public class ConnectionClosedByProxyServerException : Exception
    {
        public ConnectionClosedByProxyServerException(string message) : base(message)
        {
        }
    }

    public class ConnectionClosedByRemoteEndException : Exception
    {
        public ConnectionClosedByRemoteEndException(string message) : base(message)
        {
        }
    }

    public class ConnectionClosedByServerException : Exception
    {
        public ConnectionClosedByServerException(string message) : base(message)
        {
        }
    }

    public class ConnectionTimeoutException : Exception
    {
        public ConnectionTimeoutException(string message) : base(message)
        {
        }
    }

    public class FileInUseOnServerException : Exception
    {
        public FileInUseOnServerException(string message) : base(message)
        {
        }
    }

    public class FileOrFolderUnavailableException : Exception
    {
        public FileOrFolderUnavailableException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// FluentFTP also has a type named FtpException, but it is a different class; since this one
    /// derives only from Exception, a catch resolved to either type never catches the other, and
    /// the imported namespaces decide which one a bare name means.
    /// </summary>
    public class FtpException : Exception
    {
        public FtpException(string message) : base(message)
        {
        }
    }

    public class HostFailedToRespondException : Exception
    {
        public HostFailedToRespondException(string message) : base(message)
        {
        }
    }

    public class IncorrectPrivateKeyDetailsException : Exception
    {
        public IncorrectPrivateKeyDetailsException(string message) : base(message)
        {
        }
    }

    public class MaxConnectionLimitReachedException : Exception
    {
        public MaxConnectionLimitReachedException(string message) : base(message)
        {
        }
    }

    public class MultiFileOperationsNotAllowedException : Exception
    {
        public MultiFileOperationsNotAllowedException(string message) : base(message)
        {
        }
    }

    public class NetworkSessionExpiredException : Exception
    {
        public NetworkSessionExpiredException(string message) : base(message)
        {
        }
    }

    public class OpenDataConnectionFailedException : Exception
    {
        public OpenDataConnectionFailedException(string message) : base(message)
        {
        }
    }

    public class OperationAbortedException : Exception
    {
        public OperationAbortedException(string message) : base(message)
        {
        }
    }

    public class PasswordAndPrivateKeyRequiredException : Exception
    {
        public PasswordAndPrivateKeyRequiredException(string message) : base(message)
        {
        }
    }

    public class SSLCertificateRejectedException : Exception
    {
        public SSLCertificateRejectedException(string message) : base(message)
        {
        }
    }

    public class ServerFingerprintRejectedException : Exception
    {
        public ServerFingerprintRejectedException(string message) : base(message)
        {
        }
    }

    public class ServerProtocolViolationException : Exception
    {
        public ServerProtocolViolationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Like FtpException and TlsException here, this is a plain Exception subclass; nothing links
    /// the FTP and SFTP types, so code handling both must catch each.
    /// </summary>
    public class SftpException : Exception
    {
        public SftpException(string message) : base(message)
        {
        }
    }

    public class SftpProtocolNotSupportedException : Exception
    {
        public SftpProtocolNotSupportedException(string message) : base(message)
        {
        }
    }

    public class TlsException : Exception
    {
        public TlsException(string message) : base(message)
        {
        }
    }

    public class WrongFtpCredentialsException : Exception
    {
        public WrongFtpCredentialsException(string message) : base(message)
        {
        }
    }
}

namespace FtpTransferCore.Exceptions
{
    /// <summary>
    /// Outside the FtpComponentContract namespace, so code catching it needs a using directive of
    /// its own; otherwise it is a message-only exception like the rest.
    /// </summary>
    public class LowDiskSpaceException : Exception
    {
        public LowDiskSpaceException(string message) : base(message)
        {
        }
    }
}
