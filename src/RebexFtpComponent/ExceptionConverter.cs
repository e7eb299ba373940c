/*
 * Maps exceptions raised by the Rebex FTP, SFTP, TLS and proxy layers, plus socket, argument and
 * I/O exceptions, onto the exception types of the FtpTransferCore contract, so callers handle one
 * set of categories. Each public Convert overload runs an ordered chain of predicates and returns
 * the exception for the first one that matches. The chain ends in a fallback: a generic wrapper, a
 * catch-all proxy exception, or the original exception. The predicates read status enums, FTP
 * reply codes and message or reply-description substrings, some lowercased and some
 * case-sensitive, and several compare against localized texts from ResourceHandler. The
 * proxy-aware overloads try proxy mapping first and fall back to the plain overload only when the
 * proxy is not set up manually.
 */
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

        /// <summary>
        /// Static field initializers run before this body, so the busy-phrase list already exists
        /// when it is filled; the filling happens once, before the class is first used.
        /// </summary>
        static ExceptionConverter()
        {
            AppendErrorMessagesForServerBusy();
        }

        /// <summary>
        /// Phrases are stored lowercased because IsMaxConnectionLimitReached matches them against a
        /// lowercased 421 reply description; any new entry needs the same ToLower.
        /// </summary>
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

        /// <summary>
        /// The first matching predicate wins, so order decides the result. For example, a 550 reply
        /// whose message says 'storage exceeded' must reach the low-disk check before
        /// IsDownloadFailed, which accepts any 550.
        /// </summary>
        public Exception Convert(FtpException ex)
        {
            if (IsNetworkUnavailable(ex))
                return new NetworkNotAvailableException();

            if (IsHostCouldNotBeResolved(ex))
                return new HostNameResolutionFailedException();

            if (IsAuthenticationIssue(ex))
                return new WrongFtpCredentialsException(ex.Message);

            // A 421 reply with a busy phrase lands here. The message passed on is the server's
            // reply description, via GetErrorMessage, not the Rebex message.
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

            // A protocol-violation status is split by the case-sensitive substring 'multi file'.
            // With it, the caller is told concurrent operations are not allowed; without it, a
            // plain protocol violation is reported.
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

            // This probe makes a blocking web request, so every exception not matched above waits
            // on it. When the probe fails, the host-response, data-connection, firewall,
            // unsupported-command and folder-permission categories below are never reached.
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

            // Anything unmatched is wrapped in the contract's FtpException, carrying the reply
            // description when a reply exists and the raw message otherwise.
            return new FtpTransferCore.FtpComponentContract.Exceptions.FtpException(GetErrorMessage(ex));
        } 
        #endregion
        
        #region IsMethods

        // Upload exceptions
        private bool IsUploadFailedDueToInsufficientStorage(FtpException exception) => exception.Response != null && exception.Response.Code == 550 && (exception.Message.ToLower().Contains("storage exceeded") || exception.Message.ToLower().Contains("insufficient storage"));
        /// <summary>
        /// Case-sensitive: unlike most message checks here, the message is not lowercased.
        /// </summary>
        private static bool IsDownloadBeforeListingCompletedIssue(string message) => message.Contains("multi file");
        /// <summary>
        /// Shared by the FTP and SFTP chains, since both exception types are passed here as
        /// NetworkSessionException.
        /// </summary>
        private static bool IsHostCouldNotBeResolved(NetworkSessionException exception) => exception.Status == NetworkSessionExceptionStatus.NameResolutionFailure;
        private static bool IsAuthenticationIssue(FtpException exception) => GetFtpErrorType(exception) == ErrorType.AuthenticationIssues;
        /// <summary>
        /// Classifies by reply code. No reply gives Uncategorised, and 530 gives
        /// AuthenticationIssues. A 421 gives MaxConnection when the lowercased description holds
        /// the connection-limit phrase or any busy phrase, otherwise None. Example: a 421 'You are
        /// downloading files too fast' lowercases to contain 'too fast', so it is MaxConnection.
        /// Every other code is Uncategorised.
        /// </summary>
        private static ErrorType GetFtpErrorType(FtpException exception)
        {
            if (exception.Response == null)
                return ErrorType.Uncategorised;

            var serverBusyPhrase = "Maximum connection limit".ToLower();
            switch (exception.Response.Code)
            {
                case 421:
                {
                    var responseDescription = exception.Response.Description.ToLower();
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
        /// <summary>
        /// Each stored phrase is tested as a substring of the description, which the caller must
        /// already have lowercased.
        /// </summary>
        private static bool IsMaxConnectionLimitReached(string responseDescription)
            => ErrorsForServerBusySituation.Any(responseDescription.Contains);
        private static bool IsServerBusy(FtpException exception) => GetFtpErrorType(exception) == ErrorType.MaxConnection;
        /// <summary>
        /// A TunnelTimeout status counts as a connection timeout whatever the reply code.
        /// </summary>
        private static bool IsConnectionTimeout(FtpException exception) => GetFtpErrorType(exception) == ErrorType.ServerBusy || exception.Status == FtpExceptionStatus.TunnelTimeout;
        /// <summary>
        /// Every exception with status Other that reaches this point is reported as another
        /// operation pending, so categories placed after it in Convert never see such exceptions.
        /// </summary>
        private static bool IsOtherOperationPending(FtpException exception) => exception.Status == FtpExceptionStatus.Other;
        /// <summary>
        /// Matches the lowercased message first. Failing that, it needs a 426 reply whose
        /// description contains 'TransferAborted' case-sensitively; with no reply it returns false.
        /// </summary>
        private static bool IsAbortConfirmed(FtpException exception)
        {
            var exceptionMessage = "operation has been aborted".ToLower();
            if (exception.Message.ToLower().Contains(exceptionMessage))
                return true;

            var response = exception.Response;
            if (response == null)
                return false;

            var description = response.Description;
            return response.Code == 426 && description.Contains("TransferAborted");
        }
        /// <summary>
        /// Needs both a Timeout status and 'transfer aborted' in the lowercased message. A plain
        /// timeout without that text falls through to later checks.
        /// </summary>
        private static bool IsAbortTimeout(FtpException exception)
        {
            var timeOutMessage = exception.Message.ToLower();
            return exception.Status == FtpExceptionStatus.Timeout && timeOutMessage.Contains("transfer aborted".ToLower());
        }
        private static bool IsDownloadAfterListingIssue(NetworkSessionException exception) => exception.Status == NetworkSessionExceptionStatus.ServerProtocolViolation;
        /// <summary>
        /// A 451 reply counts only if its description contains the case-sensitive word 'filter'.
        /// </summary>
        private bool IsFileCommandDenied(FtpException exception) => exception.Response != null && exception.Response.Code == 451 && exception.Response.Description.Contains("filter");
        private bool IsCommandNotSupported(FtpException exception) => exception.Response != null && exception.Response.Code == 504;
        /// <summary>
        /// Case-sensitive and message-based, so it applies whether or not a reply is attached.
        /// </summary>
        private bool IsFolderPermissionsDenied(FtpException exception) => exception.Message.Contains("can't create directory");
        /// <summary>
        /// Prefers the server's reply description, since it carries the server's wording; the Rebex
        /// message is used only when no reply was received.
        /// </summary>
        private static string GetErrorMessage(FtpException exception) => exception.Response == null ? exception.Message : exception.Response.Description;
        /// <summary>
        /// The whole lowercased message must equal the fixed sentence, not merely contain it, and
        /// the status must also be ConnectFailure.
        /// </summary>
        private bool IsHostFailedToRespond(FtpException exception)
        {
            var exceptionMessage = exception.Message.ToLower();
            return exceptionMessage.Equals("The remote host failed to respond.".ToLower()) &&
                   exception.Status == FtpExceptionStatus.ConnectFailure;
        }
        private static bool IsFileInUse(Exception exception) => exception.Message.ToLower().Contains("You can't download file because it is being used by another process.".ToLower());
        /// <summary>
        /// Lowercases once and checks four fixed phrases. The FTP, SFTP and proxy paths all use it,
        /// so a new phrase here changes all of them.
        /// </summary>
        private static bool IsConnectionClosedByServer(string message)
        {
            message = message.ToLower();
            return
                message.Contains("Connection closed by server".ToLower())
                || message.Contains("Server closed connection before RequestBody was received.".ToLower())
                || message.Contains("Session was closed by remote server.".ToLower())
                || message.Contains("Session was closed by remote host.".ToLower());
        }

        // Download exceptions
        private static bool IsDownloadFailed(FtpException exception) => (exception.Response != null && exception.Response.Code == 550) || exception.Message.ToLower().Contains("local file was not created");
        /// <summary>
        /// Returns false only when a request to InternetCheckAddress completes. Any exception,
        /// including a bad address, name lookup failure, timeout or HTTP error status, yields true.
        /// </summary>
        private static bool IsInternetConnectionUnavailable()
        {
            try
            {
                var request = WebRequest.Create(InternetCheckAddress);
                var response = request.GetResponse();
                // Only success matters: the response body is never read, and closing releases the
                // connection.
                response.Close();
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }
        /// <summary>
        /// Only replies count, all matched case-sensitively: a 425 with one of four fixed
        /// descriptions, or a 421 with the PresentHost timeout text. A 421 carrying a busy phrase
        /// never gets here, because IsServerBusy returns earlier.
        /// </summary>
        private static bool IsOpenDataConnectionFailed(FtpException exception)
        {
            if (exception.Response == null)
                return false;

            var description = exception.Response.Description;
            if (exception.Response.Code == 425)
            {
                return description.Contains("Data connection failed")
                || description.Contains("Can't accept data connection within specified timeout 30 seconds")
                || description.Contains("Can't open")
                || description.Contains("Can't create data socket (0.0.0.0:0): An attempt was made to access a socket in a way forbidden by its access permissions");
            }
            return exception.Response.Code == 421 && description.Contains("Timeout waiting for PresentHost receive");
        }

        #endregion

        #region Convert() method of SFTPEXCEPTION

        /// <summary>
        /// Same first-match rule as the FTP chain, but without reply codes: most checks compare the
        /// message with localized ResourceHandler texts. The internet probe comes right after the
        /// first five checks. When it fails, the fingerprint, key, protocol, missing-file, timeout
        /// and host-response categories are skipped.
        /// </summary>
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
        /// <summary>
        /// A case-sensitive substring match against the localized credentials text.
        /// </summary>
        private static bool IsAuthenticationIssue(SftpException exception) => exception.Message.Contains(ResourceHandler.GetInstance().WrongCredentialsExceptionError);
        /// <summary>
        /// A message-only check for SFTP: unlike the FTP version, it has no 426 reply fallback.
        /// </summary>
        private static bool IsAbortConfirmed(string message)
        {
            var exceptionMessage = "operation has been aborted".ToLower();
            return message.ToLower().Contains(exceptionMessage);
        }
        private static bool IsServerFingerPrintRejected(SftpException exception) => exception.Message.Contains(ResourceHandler.GetInstance().RebexServerFingerprintRejectedExceptionError);
        private static bool IsAuthMethodNotSupported(SftpException exception) => exception.Message.Contains(ResourceHandler.GetInstance().AuthMethodNotSupportedExceptionError);
        private static bool IsPasswordAndPrivateKeyRequired(SftpException exception) => exception.Message.Contains(ResourceHandler.GetInstance().PasswordAndPrivateKeyRequiredExceptionError);
        private static bool IsPrivateKeyIncorrect(SftpException exception) => exception.Message.Contains(ResourceHandler.GetInstance().IncorrectPrivateKeyDetailsExceptionError);
        private static bool IsServerSessionExpired(SftpException exception) => exception.Message.Contains(ResourceHandler.GetInstance().ServerSessionExpiredExceptionError);
        /// <summary>
        /// Uses exact equality rather than substring, so any extra wording around the resource text
        /// prevents a match.
        /// </summary>
        private static bool IsSftpProtocolNotSupported(SftpException exception) => exception.Message.Equals(ResourceHandler.GetInstance().SftpProtocolNoTSupportedExceptionError);
        /// <summary>
        /// A PermissionDenied code is also reported as an unavailable file or folder, not as a
        /// permission error.
        /// </summary>
        private static bool IsFileOrFolderDoesNotExist(SftpException exception) => exception.Code == SftpErrorCode.NoSuchFile || exception.Code == SftpErrorCode.PermissionDenied || exception.Message.Contains(ResourceHandler.GetInstance().FileOrFolderUnavailableExceptionError);
        private static bool IsConnectionTimedOut(SftpExceptionStatus status) => status == SftpExceptionStatus.ConnectionTimeout;
        /// <summary>
        /// Keeps only the message; Status and Code are dropped.
        /// </summary>
        private static FtpTransferCore.FtpComponentContract.Exceptions.SftpException GetExceptionButWithoutStatusCode(SftpException exception) => new FtpTransferCore.FtpComponentContract.Exceptions.SftpException(exception.Message);
        private static bool IsHostFailedToRespond(SftpException exception)
        {
            var exceptionMessage = exception.Message.ToLower();
            return exceptionMessage.Equals("The remote host failed to respond.".ToLower()) &&
                   exception.Status == SftpExceptionStatus.ConnectFailure;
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

        /// <summary>
        /// Both the message and the resource text are lowercased, so this match ignores case.
        /// </summary>
        private static bool IsTlsRejectedError(TlsException exception)
        {
            var exceptionMessage = exception.Message.ToLower();
            return exceptionMessage.Contains(ResourceHandler.GetInstance().SSLCertRejectedExceptionError.ToLower());
        }
        private static bool IsForcefullyClosedByRemoteHost(string message) => message.Contains("An existing connection was forcibly closed by the remote host.".ToLower());

        #endregion

        #region SocketException converter

        /// <summary>
        /// Returns the original SocketException unchanged unless the network is down or the socket
        /// was reset.
        /// </summary>
        public Exception Convert(SocketException exception)
        {
            if (IsNetworkUnavailable(exception))
                return new NetworkNotAvailableException();
            return exception;
        }
        #endregion

        #region Network connection lost checkers

        /// <summary>
        /// True when no network interface is up, or when the exception is a SocketException with
        /// ConnectionReset. The 'as' cast yields null for other types, which IsSocketError treats
        /// as false. Example: with a working adapter, an FtpException always gives false here.
        /// </summary>
        private static bool IsNetworkUnavailable(Exception exception) => !NetworkInterface.GetIsNetworkAvailable() || IsSocketError(exception as SocketException);
        private static bool IsSocketError(SocketException exception) => exception != null && exception.SocketErrorCode == SocketError.ConnectionReset;

        #endregion

        #region Proxy converter

        /// <summary>
        /// The proxy mapping returns null only for a non-Manual proxy, which lets '??' fall back to
        /// the plain FTP chain.
        /// </summary>
        public Exception Convert(FtpException ex, IProxySettings proxySetting) => GetConnectionFailedExceptionByProxySettings(ex, proxySetting) ?? Convert(ex);
        /// <summary>
        /// Network loss is checked before the connection type, so it applies to every proxy type.
        /// Once the type is Manual, every path returns a proxy exception, ending in
        /// WrongProxySettingsException, so the plain chains are never consulted.
        /// </summary>
        private static Exception GetConnectionFailedExceptionByProxySettings(Exception exception, IProxySettings proxySetting)
        {
            if (IsNetworkUnavailable(exception))
                return new NetworkNotAvailableException();

            if (proxySetting.ConnectionType != ProxyConnectionType.Manual)
                return null;

            if (IsProxyIpIssue(exception, proxySetting))
                return new WrongProxyIpException();

            if (IsProxyCredentialsIssue(exception))
                return new WrongProxyCredentialsException();

            // The timeout test needs an FtpException; SFTP, socket and argument exceptions skip
            // it.
            var ftpException = exception as FtpException;
            if (ftpException != null && IsConnectionTimeout(ftpException))
                return new ProxyConnectionTimeoutException();

            if (IsConnectionClosedByServer(exception.Message))
                return new ConnectionClosedByProxyServerException(exception.Message);

            return new WrongProxySettingsException();
        }
        /// <summary>
        /// A host that ProxySocket.IsValidHost rejects is an IP issue at once. Otherwise the
        /// message must report a failed name lookup or quote the configured host text. The
        /// null-or-empty guard keeps an unset address out of the Contains call.
        /// </summary>
        private static bool IsProxyIpIssue(Exception exception, IProxySettings proxySetting)
        {
            var proxyHostAddress = proxySetting.HostAddress;
            var isHostNameValid = ProxySocket.IsValidHost(proxyHostAddress);
            if (!isHostNameValid)
                return true;
            var shouldHostAddressSettingIssueExceptionBeThrown = !string.IsNullOrEmpty(proxyHostAddress) && exception.Message.Contains(proxyHostAddress);
            return IsConnectionIssueExcludingHostAddress(exception.Message) || shouldHostAddressSettingIssueExceptionBeThrown;
        }

        /// <summary>
        /// Matches two fixed HTTP 407 texts, case-sensitively.
        /// </summary>
        private static bool IsProxyCredentialsIssue(Exception exception)
            => exception.Message.Contains("responded with status 407 (Proxy Authentication Required)") || exception.Message.Contains("HTTP/1.0 407 Proxy Authorization Required (AccessForUnauthorized)");
        private static bool IsConnectionIssueExcludingHostAddress(string message) => message.ToLower().Contains("host not found") || message.ToLower().Contains("failed to resolve hostname");

        public Exception Convert(SocketException ex, IProxySettings proxySetting) => GetConnectionFailedExceptionByProxySettings(ex, proxySetting) ?? Convert(ex);

        public Exception Convert(SftpException ex, IProxySettings proxySetting) => GetConnectionFailedExceptionByProxySettings(ex, proxySetting) ?? Convert(ex);

        /// <summary>
        /// For ArgumentException the fallback is the fixed-text check below, not a Convert
        /// overload.
        /// </summary>
        public Exception Convert(ArgumentException ex, IProxySettings proxySetting) => GetConnectionFailedExceptionByProxySettings(ex, proxySetting) ?? GetConnectionFailedExceptionByDefaultSettings(ex);

        /// <summary>
        /// Only a message containing this exact fixed text becomes a name-resolution failure;
        /// anything else is returned as is.
        /// </summary>
        private static Exception GetConnectionFailedExceptionByDefaultSettings(ArgumentException exception)
        {
            if (exception.Message.Contains("TCP/IP 传输可能有问题。"))
                return new HostNameResolutionFailedException();
            return exception;
        }

        /// <summary>
        /// Unlike the proxy-settings path, this ignores the connection type and never returns the
        /// original exception: anything unmatched becomes WrongProxySettingsException.
        /// </summary>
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

        /// <summary>
        /// The lowercased message is compared with two resource texts as given. A ProtocolFailure
        /// status counts as a timeout whatever the message says.
        /// </summary>
        private static bool IsProxyConnectionTimedOut(ProxySocketException exception)
        {
            var exceptionMessage = exception.Message.ToLower();
            return exceptionMessage.Contains(ResourceHandler.GetInstance().ProxyConnectionTimedOutException) || exceptionMessage.Contains(ResourceHandler.GetInstance().ProxyConnectionFailedException) || exception.Status == ProxySocketExceptionStatus.ProtocolFailure;
        }

        /// <summary>
        /// Under a manual proxy, the credentials error becomes a general proxy-settings error; for
        /// other connection types the same exception object is returned.
        /// </summary>
        public Exception Convert(WrongProxyCredentialsException exception, IProxySettings proxySetting) => proxySetting.ConnectionType == ProxyConnectionType.Manual ? new WrongProxySettingsException() : exception;

        #endregion

        #region IOException converter

        /// <summary>
        /// The IOException is returned unchanged while any network interface is up; it is replaced
        /// only when no network is available.
        /// </summary>
        public Exception Convert(System.IO.IOException ex) =>
            NetworkInterface.GetIsNetworkAvailable() ? ex : new NetworkNotAvailableException();
        #endregion
    }
}
