using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using FtpTransferCore;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract.Exceptions;
using Rebex.Net;
using FtpException = Rebex.Net.FtpException;
using SftpException = Rebex.Net.SftpException;
using TlsException = Rebex.Net.TlsException;

namespace RebexFtpComponent
{
    // RnD: This is not leaking RebexSftp API responses.
    //      That's maintained by this class
    public sealed class ExceptionConverter
    {
        #region private fields & constructor and constant strings

        static ExceptionConverter()
        {
            AppendErrorMessagesForServerBusy();
        }

        private static void AppendErrorMessagesForServerBusy()
        {
            ErrorsForServerBusySituation.Add("download file limit".ToLower());
            ErrorsForServerBusySituation.Add("file upload limit".ToLower());
            ErrorsForServerBusySituation.Add("more file upload".ToLower());
            ErrorsForServerBusySituation.Add("many file upload".ToLower());
            ErrorsForServerBusySituation.Add("downloading files too fast".ToLower());
            ErrorsForServerBusySituation.Add("temporarily not allow upload".ToLower());
            ErrorsForServerBusySituation.Add("too quickly".ToLower());
            ErrorsForServerBusySituation.Add("too fast".ToLower());
        }

        // The address that the internet check asks; a setting, so that a caller can point it elsewhere.
        public static string InternetCheckAddress { get; set; } = "https://g.co/kgs/vFdzB4";

        private static readonly List<string> ErrorsForServerBusySituation = new List<string>(); // To fire  MaxConnectionLimitReachedException whenever server fires errors - client is downloading too fast, upload too fast etc..

        #endregion

        #region Main Convert() method

        public Exception Convert(FtpException ex)
        {
            if (IsNetworkUnavailable(ex))
                return new NetworkNotAvailableException();

            if (IsHostCouldNotBeResolved(ex))
                return new HostNameResolutionFailedException();

            if (IsAuthenticationIssue(ex))
                return new WrongFtpCredentialsException(ex.Message);

            if (IsServerBusy(ex))
                return new MaxConnectionLimitReachedException(GetErrorMessage(ex));

            if (IsConnectionTimeout(ex))
                return new ConnectionTimeoutException(ex.Message);

            if (IsOtherOperationPending(ex))
                return new AnotherOperationPendingException(ex.Message);

            if (IsAbortConfirmed(ex))
                return new OperationAbortedException(ex.Message);

            if (IsAbortTimeout(ex))
                return new AbortTimeoutExceededException(ex.Message);

            if (IsConnectionClosedByServer(ex.Message))
                return new ConnectionClosedByServerException(ex.Message);

            if (IsDownloadAfterListingIssue(ex))
            {
                if (IsDownloadBeforeListingCompletedIssue(ex.Message))
                    return new MultiFileOperationsNotAllowedException(ex.Message);
                return new ServerProtocolViolationException(ex.Message);
            }

            if (IsFileInUse(ex))
                return new FileInUseOnServerException(ex.Message);

            if (IsUploadFailedDueToInsufficientStorage(ex))
                return new FtpTransferCore.Exceptions.LowDiskSpaceException(ex.Message);

            if (IsDownloadFailed(ex))
                return new FileOrFolderUnavailableException(GetErrorMessage(ex));

            if (IsInternetConnectionUnavailable())
                return new InternetNotAvailableException();

            if (IsHostFailedToRespond(ex))
                return new HostFailedToRespondException(GetErrorMessage(ex));

            if(IsOpenDataConnectionFailed(ex))
                return new OpenDataConnectionFailedException(GetErrorMessage(ex));

            if(IsFileCommandDenied(ex))
                return new CommandDeniedByFirewallException(GetErrorMessage(ex));

            if (IsCommandNotSupported(ex))
                return new CommandNotSupportedException();

            if (IsFolderPermissionsDenied(ex))
                return new FolderPermissionsDeniedException();

            return new FtpTransferCore.FtpComponentContract.Exceptions.FtpException(GetErrorMessage(ex));
        } 
        #endregion
        
        #region IsMethods

        // Upload exceptions
        private bool IsUploadFailedDueToInsufficientStorage(FtpException o) => o.Response != null && o.Response.Code == 550 && (o.Message.ToLower().Contains("storage exceeded") || o.Message.ToLower().Contains("insufficient storage"));
        private static bool IsDownloadBeforeListingCompletedIssue(string o) => o.Contains("multi file");
        private static bool IsHostCouldNotBeResolved(NetworkSessionException o) => o.Status == NetworkSessionExceptionStatus.NameResolutionFailure;
        private static bool IsAuthenticationIssue(FtpException o) => GetFtpErrorType(o) == ErrorType.AuthenticationIssues;
        private static ErrorType GetFtpErrorType(FtpException o)
        {
            if (o.Response == null)
                return ErrorType.Uncategorised;

            var serverBusyPhrase = "Maximum connection limit".ToLower();
            switch (o.Response.Code)
            {
                case 421:
                {
                    var responseDescription = o.Response.Description.ToLower();
                    if (responseDescription.Contains(serverBusyPhrase))
                        return ErrorType.MaxConnection;
                    if (IsMaxConnectionLimitReached(responseDescription))
                        return ErrorType.MaxConnection;
                    return ErrorType.None;
                }
                case 530:
                    return ErrorType.AuthenticationIssues;
            }
            return ErrorType.Uncategorised;
        }
        private static bool IsMaxConnectionLimitReached(string responseDescription)
            => ErrorsForServerBusySituation.Any(responseDescription.Contains);
        private static bool IsServerBusy(FtpException o) => GetFtpErrorType(o) == ErrorType.MaxConnection;
        private static bool IsConnectionTimeout(FtpException o) => GetFtpErrorType(o) == ErrorType.ServerBusy || o.Status == FtpExceptionStatus.TunnelTimeout;
        private static bool IsOtherOperationPending(FtpException o) => o.Status == FtpExceptionStatus.Other;
        private static bool IsAbortConfirmed(FtpException o)
        {
            var exceptionMessage = "operation has been aborted".ToLower();
            if (o.Message.ToLower().Contains(exceptionMessage))
                return true;

            var response = o.Response;
            if (response == null)
                return false;

            var description = response.Description;
            return response.Code == 426 && description.Contains("TransferAborted");
        }
        private static bool IsAbortTimeout(FtpException o)
        {
            var timeOutMessage = o.Message.ToLower();
            return o.Status == FtpExceptionStatus.Timeout && timeOutMessage.Contains("transfer aborted".ToLower());
        }
        private static bool IsDownloadAfterListingIssue(NetworkSessionException o) => o.Status == NetworkSessionExceptionStatus.ServerProtocolViolation;
        private bool IsFileCommandDenied(FtpException o) => o.Response != null && o.Response.Code == 451 && o.Response.Description.Contains("filter");
        private bool IsCommandNotSupported(FtpException o) => o.Response != null && o.Response.Code == 504;
        private bool IsFolderPermissionsDenied(FtpException o) => o.Message.Contains("can't create directory");
        private static string GetErrorMessage(FtpException o) => o.Response == null ? o.Message : o.Response.Description;
        private bool IsHostFailedToRespond(FtpException o)
        {
            var exceptionMessage = o.Message.ToLower();
            return exceptionMessage.Equals("The remote host failed to respond.".ToLower()) &&
                   o.Status == FtpExceptionStatus.ConnectFailure;
        }
        private static bool IsFileInUse(Exception o) => o.Message.ToLower().Contains("You can't download file because it is being used by another process.".ToLower());
        private static bool IsConnectionClosedByServer(string o)
        {
            o = o.ToLower();
            return
                o.Contains("Connection closed by server".ToLower())
                || o.Contains("Server closed connection before RequestBody was received.".ToLower())
                || o.Contains("Session was closed by remote server.".ToLower())
                || o.Contains("Session was closed by remote host.".ToLower());
        }

        // Download exceptions
        private static bool IsDownloadFailed(FtpException o) => (o.Response != null && o.Response.Code == 550) || o.Message.ToLower().Contains("local file was not created");
        private static bool IsInternetConnectionUnavailable()
        {
            try
            {
                var request = WebRequest.Create(InternetCheckAddress);
                var response = request.GetResponse();
                response.Close();
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }
        private static bool IsOpenDataConnectionFailed(FtpException o)
        {
            if (o.Response == null)
                return false;

            var description = o.Response.Description;
            if (o.Response.Code == 425)
            {
                return description.Contains("Data connection failed")
                || description.Contains("Can't accept data connection within specified timeout 30 seconds")
                || description.Contains("Can't open")
                || description.Contains("Can't create data socket (0.0.0.0:0): An attempt was made to access a socket in a way forbidden by its access permissions");
            }
            return o.Response.Code == 421 && description.Contains("Timeout waiting for PresentHost receive");
        }

        #endregion

        #region Convert() method of SFTPEXCEPTION

        public Exception Convert(SftpException sftpException)
        {
            if (IsNetworkUnavailable(sftpException))
                return new NetworkNotAvailableException();

            if (IsHostCouldNotBeResolved(sftpException))
                return new HostNameResolutionFailedException();

            if (IsAuthenticationIssue(sftpException))
                return new WrongFtpCredentialsException(sftpException.Message);

            if (IsAbortConfirmed(sftpException.Message))
                return new OperationAbortedException(sftpException.Message);

            if (IsConnectionClosedByServer(sftpException.Message))
                return new ConnectionClosedByServerException(sftpException.Message);

            if (IsInternetConnectionUnavailable())
                return new InternetNotAvailableException();

            if (IsDownloadAfterListingIssue(sftpException))
                return new ServerProtocolViolationException(sftpException.Message);

            if (IsServerFingerPrintRejected(sftpException))
                return new ServerFingerprintRejectedException(sftpException.Message);

            if (IsAuthMethodNotSupported(sftpException))
                return new AuthenticationMethodNotSupportedException(sftpException.Message);

            if (IsServerSessionExpired(sftpException))
                return new NetworkSessionExpiredException(sftpException.Message);

            if (IsPasswordAndPrivateKeyRequired(sftpException))
                return new PasswordAndPrivateKeyRequiredException(sftpException.Message);

            if (IsPrivateKeyIncorrect(sftpException))
                return new IncorrectPrivateKeyDetailsException(sftpException.Message);

            if (IsSftpProtocolNotSupported(sftpException))
                return new SftpProtocolNotSupportedException(sftpException.Message);

            if (IsFileOrFolderDoesNotExist(sftpException))
                return new FileOrFolderUnavailableException(sftpException.Message);

            if (IsConnectionTimedOut(sftpException.Status))
                return new ConnectionTimeoutException(sftpException.Message);

            if (IsHostFailedToRespond(sftpException))
                return new HostFailedToRespondException(sftpException.Message);

            return GetExceptionButWithoutStatusCode(sftpException);
        }
        private static bool IsAuthenticationIssue(SftpException o) => o.Message.Contains(ResourceHandler.GetInstance().WrongCredentialsExceptionError);
        private static bool IsAbortConfirmed(string o)
        {
            var exceptionMessage = "operation has been aborted".ToLower();
            return o.ToLower().Contains(exceptionMessage);
        }
        private static bool IsServerFingerPrintRejected(SftpException o) => o.Message.Contains(ResourceHandler.GetInstance().RebexServerFingerprintRejectedExceptionError);
        private static bool IsAuthMethodNotSupported(SftpException o) => o.Message.Contains(ResourceHandler.GetInstance().AuthMethodNotSupportedExceptionError);
        private static bool IsPasswordAndPrivateKeyRequired(SftpException o) => o.Message.Contains(ResourceHandler.GetInstance().PasswordAndPrivateKeyRequiredExceptionError);
        private static bool IsPrivateKeyIncorrect(SftpException o) => o.Message.Contains(ResourceHandler.GetInstance().IncorrectPrivateKeyDetailsExceptionError);
        private static bool IsServerSessionExpired(SftpException o) => o.Message.Contains(ResourceHandler.GetInstance().ServerSessionExpiredExceptionError);
        private static bool IsSftpProtocolNotSupported(SftpException o) => o.Message.Equals(ResourceHandler.GetInstance().SftpProtocolNoTSupportedExceptionError);
        private static bool IsFileOrFolderDoesNotExist(SftpException o) => o.Code == SftpErrorCode.NoSuchFile || o.Code == SftpErrorCode.PermissionDenied || o.Message.Contains(ResourceHandler.GetInstance().FileOrFolderUnavailableExceptionError);
        private static bool IsConnectionTimedOut(SftpExceptionStatus o) => o == SftpExceptionStatus.ConnectionTimeout;
        private static FtpTransferCore.FtpComponentContract.Exceptions.SftpException GetExceptionButWithoutStatusCode(SftpException o) => new FtpTransferCore.FtpComponentContract.Exceptions.SftpException(o.Message);
        private static bool IsHostFailedToRespond(SftpException o)
        {
            var exceptionMessage = o.Message.ToLower();
            return exceptionMessage.Equals("The remote host failed to respond.".ToLower()) &&
                   o.Status == SftpExceptionStatus.ConnectFailure;
        }

        #endregion

        #region Convert for TLS exception

        public Exception Convert(TlsException tlsException)
        {
            if (IsNetworkUnavailable(tlsException))
                return new NetworkNotAvailableException();

            if (IsTlsRejectedError(tlsException))
                return new SSLCertificateRejectedException(tlsException.Message);

            if (IsForcefullyClosedByRemoteHost(tlsException.Message.ToLower()))
                return new ConnectionClosedByRemoteEndException(tlsException.Message);

            return new FtpTransferCore.FtpComponentContract.Exceptions.TlsException(tlsException.Message);
        }

        private static bool IsTlsRejectedError(TlsException o)
        {
            var exceptionMessage = o.Message.ToLower();
            return exceptionMessage.Contains(ResourceHandler.GetInstance().SSLCertRejectedExceptionError.ToLower());
        }
        private static bool IsForcefullyClosedByRemoteHost(string o) => o.Contains("An existing connection was forcibly closed by the remote host.".ToLower());

        #endregion

        #region SocketException converter

        public Exception Convert(SocketException exception)
        {
            if (IsNetworkUnavailable(exception))
                return new NetworkNotAvailableException();
            return exception;
        }
        #endregion

        #region Network connection lost checkers

        private static bool IsNetworkUnavailable(Exception o) => !NetworkInterface.GetIsNetworkAvailable() || IsSocketError(o as SocketException);
        private static bool IsSocketError(SocketException o) => o != null && o.SocketErrorCode == SocketError.ConnectionReset;

        #endregion

        #region Proxy converter

        public Exception Convert(FtpException ex, IProxySettings proxySetting) => GetConnectionFailedExceptionByProxySettings(ex, proxySetting) ?? Convert(ex);
        private static Exception GetConnectionFailedExceptionByProxySettings(Exception o, IProxySettings proxySetting)
        {
            if (IsNetworkUnavailable(o))
                return new NetworkNotAvailableException();

            if (proxySetting.ConnectionType != ProxyConnectionType.Manual)
                return null;

            if (IsProxyIpIssue(o, proxySetting))
                return new WrongProxyIpException();

            if (IsProxyCredentialsIssue(o))
                return new WrongProxyCredentialsException();

            var ftpException = o as FtpException;
            if (ftpException != null && IsConnectionTimeout(ftpException))
                return new ProxyConnectionTimeoutException();

            if (IsConnectionClosedByServer(o.Message))
                return new ConnectionClosedByProxyServerException(o.Message);

            return new WrongProxySettingsException();
        }
        private static bool IsProxyIpIssue(Exception o, IProxySettings proxySetting)
        {
            var proxyHostAddress = proxySetting.HostAddress;
            var isHostNameValid = ProxySocket.IsValidHost(proxyHostAddress);
            if (!isHostNameValid)
                return true;
            var shouldHostAddressSettingIssueExceptionBeThrown = !string.IsNullOrEmpty(proxyHostAddress) && o.Message.Contains(proxyHostAddress);
            return IsConnectionIssueExcludingHostAddress(o.Message) || shouldHostAddressSettingIssueExceptionBeThrown;
        }

        private static bool IsProxyCredentialsIssue(Exception o)
            => o.Message.Contains("responded with status 407 (Proxy Authentication Required)") || o.Message.Contains("HTTP/1.0 407 Proxy Authorization Required (AccessForUnauthorized)");
        private static bool IsConnectionIssueExcludingHostAddress(string o) => o.ToLower().Contains("host not found") || o.ToLower().Contains("failed to resolve hostname");

        public Exception Convert(SocketException ex, IProxySettings proxySetting) => GetConnectionFailedExceptionByProxySettings(ex, proxySetting) ?? Convert(ex);

        public Exception Convert(SftpException ex, IProxySettings proxySetting) => GetConnectionFailedExceptionByProxySettings(ex, proxySetting) ?? Convert(ex);

        public Exception Convert(ArgumentException ex, IProxySettings proxySetting) => GetConnectionFailedExceptionByProxySettings(ex, proxySetting) ?? GetConnectionFailedExceptionByDefaultSettings(ex);

        private static Exception GetConnectionFailedExceptionByDefaultSettings(ArgumentException o)
        {
            if (o.Message.Contains("TCP/IP 传输可能有问题。"))
                return new HostNameResolutionFailedException();
            return o;
        }

        public Exception Convert(ProxySocketException ex)
        {
            if (IsNetworkUnavailable(ex))
                return new NetworkNotAvailableException();

            if (IsConnectionClosedByServer(ex.Message))
                return new ConnectionClosedByProxyServerException(ex.Message);

            if (IsProxyCredentialsIssue(ex))
                return new WrongProxyCredentialsException();

            if (IsProxyConnectionTimedOut(ex))
                return new ProxyConnectionTimeoutException();

            if (IsConnectionIssueExcludingHostAddress(ex.Message))
                return new WrongProxyIpException();

            return new WrongProxySettingsException();
        }

        private static bool IsProxyConnectionTimedOut(ProxySocketException o)
        {
            var exceptionMessage = o.Message.ToLower();
            return exceptionMessage.Contains(ResourceHandler.GetInstance().ProxyConnectionTimedOutException) || exceptionMessage.Contains(ResourceHandler.GetInstance().ProxyConnectionFailedException) || o.Status == ProxySocketExceptionStatus.ProtocolFailure;
        }

        public Exception Convert(WrongProxyCredentialsException exception, IProxySettings proxySetting) => proxySetting.ConnectionType == ProxyConnectionType.Manual ? new WrongProxySettingsException() : exception;

        #endregion

        #region IOException converter

        public Exception Convert(System.IO.IOException ex) =>
            NetworkInterface.GetIsNetworkAvailable() ? ex : new NetworkNotAvailableException();
        #endregion
    }
}
