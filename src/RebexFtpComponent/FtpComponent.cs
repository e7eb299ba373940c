/*
 * Wraps a Rebex Ftp client behind the IFtpComponent contract. It connects directly, through an FTP
 * proxy that is logged into with raw command sequences, or through a SOCKS4, SOCKS5 or HTTP proxy,
 * and it handles uploads, downloads, directory and file operations and a set of custom server
 * commands. Rebex events are raised again as contract events, and most operations send any failure
 * through HandleExceptionOnStableConnection, which converts known Rebex, socket, TLS and IO
 * exceptions and always throws. The single Ftp instance is shared state: its working directory,
 * ForceListHiddenFiles, EnabledExtensions and its progress subscription are changed for a moment
 * and put back in finally blocks. OpenConnection must succeed before file or directory calls, and
 * after a completed transfer the server gets an "emt" command naming the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DSUtilities.IO.FileSystemUtilities;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract;
using FtpTransferCore.FtpComponentContract.Enums;
using FtpTransferCore.FtpComponentContract.EventArgs;
using FtpTransferCore.FtpComponentContract.Exceptions;
using Newtonsoft.Json;
using Rebex.Net;
using Rebex.Security.Certificates;
using ProxySocket = Rebex.Net.ProxySocket;
using ProxySocketException = Rebex.Net.ProxySocketException;
using TlsException = Rebex.Net.TlsException;
using FtpException = Rebex.Net.FtpException;
using FtpItem = Rebex.Net.FtpItem;
using FtpProxy = Rebex.Net.FtpProxy;
using FtpResponse = Rebex.Net.FtpResponse;
using SocketException = System.Net.Sockets.SocketException;
using Path = DSUtilities.IO.FileSystemUtilities.Path;
using TraversalMode = Rebex.IO.TraversalMode;
using FtpComponentContract = FtpTransferCore.FtpComponentContract;
using System.Net.NetworkInformation;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;

namespace RebexFtpComponent
{
    /// <summary>
    /// Public members either act on the server right away or convert the failure. Callers must have
    /// opened a connection first, except for the local checksum and the proxy check.
    /// </summary>
    public class FtpComponent : IFtpComponent
    {

        #region Fields
        /// <summary>
        /// Turns Rebex, socket, TLS, IO and argument exceptions into contract exceptions; its
        /// overloads that take proxy settings add proxy context to the result.
        /// </summary>
        readonly ExceptionConverter _exceptionConverter;
        /// <summary>
        /// Protected so a derived class that overrides Connect can use the same client; every
        /// method in this class works on this one instance and its session state.
        /// </summary>
        protected readonly Ftp _ftp;
        #endregion

        #region Constructors

        /// <summary>
        /// Creates the client and subscribes its events before any connection is opened, so no
        /// command or response goes unreported.
        /// </summary>
        public FtpComponent(IFtpConnectionSettings ftpConnectionSettings)
        {
            FtpConnectionSettings = ftpConnectionSettings;
            _ftp = new Ftp();
            SubscribeEvents();
            _exceptionConverter = new ExceptionConverter();
            // Listing hidden files is the baseline; DeleteDirectoryWithHiddenFiles and
            // GetListWithHiddenFiles turn it off only for a single retry and set it back to true
            // in finally.
            _ftp.Settings.ForceListHiddenFiles = true;
        }

        /// <summary>
        /// Paired with UnsubscribeAllEvents; CheckProxySettingsOnFtpConnection calls both, so each
        /// handler stays attached exactly once after a proxy check.
        /// </summary>
        private void SubscribeEvents()
        {
            _ftp.TransferProgressChanged += OnFtpTransferProgressChanged;
            _ftp.CommandSent += OnFtpCommandSent;
            _ftp.ResponseRead += OnFtpResponseRead;
        }

        private void OnFtpTransferProgressChanged(object sender, FtpTransferProgressChangedEventArgs e)
        {
            OnTransferProgressChanged(e);
        }

        /// <summary>
        /// Only BytesTransferred is passed on; the other progress fields from Rebex are not part of
        /// the contract event.
        /// </summary>
        private void OnTransferProgressChanged(FtpTransferProgressChangedEventArgs e)
        {
            var handler = TransferProgressChanged;

            var eventArgs = new FtpComponentContract.EventArgs.TransferProgressChangedEventArgs(e.BytesTransferred);
            if (handler != null) { handler(this, eventArgs); }
        }

        private void OnFtpCommandSent(object sender, FtpCommandSentEventArgs e)
        {
            OnCommandSent(e.Command);
        }

        private void OnCommandSent(string command)
        {
            var handler = CommandSent;//!!!!!!!!!!Important: assign handler before using it!! Delegates can be replaced after NULL check and before method invocation!
            if (handler != null) { handler(this, new FtpComponentContract.EventArgs.CommandSentEventArgs(command)); }
        }

        private void OnFtpResponseRead(object sender, FtpResponseReadEventArgs e)
        {
            OnResponseReceived(e.Response);
        }

        private void OnResponseReceived(string response)
        {
            var handler = ResponseReceived;
            if (handler != null) { handler(this, new FtpComponentContract.EventArgs.ResponseReadEventArgs(response)); }
        }

        #endregion

        #region Properties

        /// <summary>
        /// While a mobile upload runs, this event is not raised, because the Rebex progress handler
        /// is detached for the duration of the chunked transfer.
        /// </summary>
        public event EventHandler<FtpComponentContract.EventArgs.TransferProgressChangedEventArgs> TransferProgressChanged;

        /// <summary>
        /// Raised only by UploadMobileFile and ResumeMobileFileUpload, once per chunk, with the
        /// total byte count reached so far rather than the size of the chunk.
        /// </summary>
        public event EventHandler<FtpComponentContract.EventArgs.TransferProgressChangedEventArgs> MobileProgressChanged;

        public event EventHandler<FtpComponentContract.EventArgs.CommandSentEventArgs> CommandSent;

        public event EventHandler<FtpComponentContract.EventArgs.ResponseReadEventArgs> ResponseReceived;

        /// <summary>
        /// True while the client runs an operation; KeepAlive checks it so it does not send NOOP
        /// traffic in the middle of a transfer.
        /// </summary>
        public bool IsBusy { get { return _ftp.IsBusy; } }

        /// <summary>
        /// Set by OpenConnection to the server's working directory right after login.
        /// </summary>
        public string RootDirectory { get; private set; }

        /// <summary>
        /// Set by OpenConnection from the SYST reply; see RetrieveServerOsName for how it is
        /// chosen.
        /// </summary>
        public ServerOsName ServerOsName { get; private set; }

        /// <summary>
        /// Measured in minutes, while the client stores milliseconds; for example 60000 ms reads as
        /// 1, setting 2 stores 120000, and 90000 ms reads as 1 because the cast truncates.
        /// </summary>
        public int TimeOut { get { return (int)TimeSpan.FromMilliseconds(_ftp.Timeout).TotalMinutes; } set { _ftp.Timeout = (int)TimeSpan.FromMinutes(value).TotalMilliseconds; } }

        public IFtpConnectionSettings FtpConnectionSettings { get; private set; }

        /// <summary>
        /// Optional; when it is null, SetTransferModeBasedOnFileExtension leaves the current ASCII
        /// or binary mode as it is.
        /// </summary>
        public ITransferModeSettings TransferModeSettings { private get; set; }

        /// <summary>
        /// Set to false when a mobile upload starts and to true by AbortTransfer; the chunk loops
        /// check it only between chunks.
        /// </summary>
        private bool _cancellationFlag;

        #endregion

        #region Connection to server methods

        /// <summary>
        /// Checks the network, applies the passive or active mode, connects and logs in according
        /// to the proxy type, then records the root directory and the server OS. Any failure goes
        /// through HandleAuthenticationException, which always throws.
        /// </summary>
        public void OpenConnection()
        {
            var ftpConnectionSettings = FtpConnectionSettings;

            // Fails early with a contract exception instead of waiting for a socket timeout when
            // no network interface is up.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                throw new NetworkNotAvailableException();
            }

            // Applied before connecting, so the first data connection (the directory query
            // afterwards) already uses the chosen mode.
            _ftp.Passive = ftpConnectionSettings.Mode == FtpMode.Passive;

            try
            {
                // Socks4, Socks5 and Http go to the default branch; CreateProxyObject maps them to
                // Rebex proxy types.
                switch (ftpConnectionSettings.ProxySetting.ConnectionType)
                {
                    case ProxyConnectionType.WithoutProxy:
                        ConnectWithoutProxyConnectionType(ftpConnectionSettings);
                        break;
                    case ProxyConnectionType.Ftp:
                        ConnectWithFtpProxy(ftpConnectionSettings);
                        break;
                    default:
                        ConnectWithOtherProxy(ftpConnectionSettings);
                        break;
                }

                // Both queries need a logged-in session, so they run only after the connect branch
                // has succeeded.
                RootDirectory = _ftp.GetCurrentDirectory();
                ServerOsName = RetrieveServerOsName();
            }

            catch (Exception ex)
            {
                // Exceptions already converted inside the branches, such as
                // WrongFtpCredentialsException, are not matched by any type test there and are
                // rethrown unchanged.
                HandleAuthenticationException(ex, ftpConnectionSettings.ProxySetting);
            }
        }

        /// <summary>
        /// Connects to the proxy host itself, then logs in by sending the configured command
        /// sequence, which must carry both the proxy and the target server credentials.
        /// </summary>
        private void ConnectWithFtpProxy(IFtpConnectionSettings ftpConnectionSettings)
        {
            TryConnectWithFtpProxy(ftpConnectionSettings.ProxySetting);
            TryLoginThroughFtpProxy(ftpConnectionSettings.GetProxyLoginSequence(), ftpConnectionSettings.ProxySetting);
        }

        /// <summary>
        /// A session that is already connected is reused; only FtpException is converted here, and
        /// other exceptions reach the caller's handler.
        /// </summary>
        private void TryConnectWithFtpProxy(IProxySettings proxySetting)
        {
            try
            {
                // IsConnectionOpen does not return false on error; it throws a converted
                // exception.
                if (!IsConnectionOpen())
                {
                    _ftp.Connect(proxySetting.HostAddress, proxySetting.Port);
                }
            }

            catch (FtpException exception)
            {
                throw _exceptionConverter.Convert(exception, proxySetting);
            }
        }

        /// <summary>
        /// Asks the client for its connection state. If the query itself fails, the exception is
        /// converted and thrown, so false is returned only for a genuinely closed connection.
        /// </summary>
        public bool IsConnectionOpen()
        {
            try
            {
                return _ftp.GetConnectionState().Connected;
            }
            catch (Exception exception)
            {
                HandleExceptionOnStableConnection(exception);
                return false;
            }
        }

        /// <summary>
        /// Sends each command of the sequence and reads its single reply. The template list is read
        /// with the same index, so it must have at least as many entries as the sequence; a
        /// mismatch throws ArgumentOutOfRangeException.
        /// </summary>
        private void TryLoginThroughFtpProxy(IList<string> proxyLoginSequence, IProxySettings proxySettings)
        {
            try
            {
                // Count() on an IList uses its Count property, so the loop bound is the list
                // length.
                for (int i = 0; i < proxyLoginSequence.Count(); i++)
                {
                    _ftp.SendCommand(proxyLoginSequence[i]);
                    var ftpResponse = _ftp.ReadResponse();

                    // A 530 on step i is blamed on the proxy or on the FTP account depending on
                    // which placeholders template line i contains.
                    ThrowIfLoginFailedBecauseOfMismatchedCredentials(proxySettings.ProxyLoginSequenceTemplate[i], ftpResponse);
                }
            }
            catch (FtpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Only reply 530 (not logged in) is treated as a failure; any other code, error codes
        /// included, lets the sequence continue.
        /// </summary>
        private static void ThrowIfLoginFailedBecauseOfMismatchedCredentials(string proxyLoginSequenceTemplate, FtpResponse ftpResponse)
        {
            // Example: the template line holds "@PrxPass@" and the reply is 530, so
            // WrongProxyCredentialsException is thrown; without a proxy placeholder the server's
            // description goes into WrongFtpCredentialsException.
            if (ftpResponse.Code == 530)
            {
                if (IsMistakenProxyUserOrPasswordCredential(proxyLoginSequenceTemplate))
                {
                    throw new WrongProxyCredentialsException();
                }
                else
                {
                    throw new WrongFtpCredentialsException(ftpResponse.Description);
                }
            }
        }

        /// <summary>
        /// Case-sensitive check for either proxy placeholder token as it appears in the template,
        /// before substitution.
        /// </summary>
        private static bool IsMistakenProxyUserOrPasswordCredential(string proxyLoginSequenceTemplate)
        {
            return proxyLoginSequenceTemplate.Contains("@PrxUsr@") || proxyLoginSequenceTemplate.Contains("@PrxPass@");
        }

        /// <summary>
        /// Connects only if no session is open, but always logs in, so calling it on an open
        /// connection sends USER/PASS again.
        /// </summary>
        private void ConnectWithoutProxyConnectionType(IFtpConnectionSettings ftpConnectionSettings)
        {
            if (!IsConnectionOpen())
            {
                // Replaces any proxy left on the client from an earlier connection with a default
                // proxy object before connecting straight to the host.
                CreateProxyObject();
                Connect(ftpConnectionSettings);
            }

            // Logging in is kept separate from connecting so a session that is already open can
            // still log in.
            TryLogin(ftpConnectionSettings);
        }

        private void CreateProxyObject()
        {
            _ftp.Proxy = new FtpProxy();
        }

        /// <summary>
        /// Virtual so derived classes can change how the control connection is opened, for example
        /// by adding TLS; proxy paths and the direct path all call it.
        /// </summary>
        protected virtual void Connect(IFtpConnectionSettings settings)
        {
            _ftp.Connect(settings.Host, settings.Port);
        }

        /// <summary>
        /// The anonymous flag wins over any user name and password stored in the settings.
        /// </summary>
        private void TryLogin(IFtpConnectionSettings ftpConnectionSettings)
        {
            if (ftpConnectionSettings.UseAnonymousCredential)
            {
                _ftp.Login("anonymous", "anonymous");
            }
            else
            {
                _ftp.Login(ftpConnectionSettings.UserName, ftpConnectionSettings.Password);
            }
        }

        /// <summary>
        /// Probes the proxy first so an unreachable or rejecting proxy fails with a proxy-specific
        /// exception, then installs it on the client before the real connection to the FTP host
        /// goes through it.
        /// </summary>
        private void ConnectWithOtherProxy(IFtpConnectionSettings ftpConnectionSettings)
        {
            // The probe's socket is closed again; only its failure matters.
            TryConnectWithProxy(ftpConnectionSettings.ProxySetting);
            TrySendProxyCredentials(ftpConnectionSettings.ProxySetting);
            // Skipped when a session is already open, in which case the proxy just set does not
            // affect that session.
            if (!IsConnectionOpen())
            {
                Connect(ftpConnectionSettings);
            }

            TryLogin(ftpConnectionSettings);
        }

        /// <summary>
        /// Opens a short-lived socket through the proxy to the proxy's own host and port with a
        /// 60000 ms timeout. An invalid host name fails before any network traffic.
        /// </summary>
        private void TryConnectWithProxy(IProxySettings proxySetting)
        {
            var ftpProxy = CreateProxyObject(proxySetting);
            try
            {
                // Checked before connecting, so a malformed address gives WrongProxyIpException
                // instead of a socket error.
                if (!ProxySocket.IsValidHost(proxySetting.HostAddress))
                {
                    throw new WrongProxyIpException();
                }

                // The object initializer sets the timeout in milliseconds, so a probe that hangs
                // fails after one minute.
                ProxySocket ftpProxySocket = new ProxySocket(ftpProxy)
                {
                    Timeout = 60000
                };
                ftpProxySocket.Connect(proxySetting.HostAddress, proxySetting.Port);
                ftpProxySocket.Close();//Wyłączamy tylko socket, a nie _ftpProxy, żeby móc zachować to połączenie.
            }
            catch (ProxySocketException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
        }

        /// <summary>
        /// Maps the contract proxy type to a Rebex proxy type; any other value, including Ftp and
        /// WithoutProxy, keeps FtpProxyType.None.
        /// </summary>
        private static FtpProxy CreateProxyObject(IProxySettings proxySetting)
        {
            FtpProxyType ftpProxyConnectionType = FtpProxyType.None;
            switch (proxySetting.ConnectionType)
            {
                case ProxyConnectionType.Socks4:
                    ftpProxyConnectionType = FtpProxyType.Socks4;
                    break;
                case ProxyConnectionType.Socks5:
                    ftpProxyConnectionType = FtpProxyType.Socks5;
                    break;
                case ProxyConnectionType.Http:
                    ftpProxyConnectionType = FtpProxyType.HttpConnect;
                    break;
            }

            // Host and port come from the proxy settings; credentials are attached only when the
            // settings ask for authentication.
            var ftpProxy = new FtpProxy(ftpProxyConnectionType, proxySetting.HostAddress, proxySetting.Port);
            if (proxySetting.IsAuthenticationRequired)
            {
                ftpProxy.Credentials = new NetworkCredential(proxySetting.UserName, proxySetting.Password);
            }

            return ftpProxy;
        }

        /// <summary>
        /// A null setting or WithoutProxy leaves the client's current proxy as it is.
        /// </summary>
        private void TrySendProxyCredentials(IProxySettings proxySetting)
        {
            if (proxySetting != null)
            {
                if (proxySetting.ConnectionType != ProxyConnectionType.WithoutProxy)
                {
                    _ftp.Proxy = CreateProxyObject(proxySetting);
                }
            }
        }

        /// <summary>
        /// Maps the SYST reply to an OS value with a case-insensitive substring test; "unix" is
        /// checked before "windows".
        /// </summary>
        private ServerOsName RetrieveServerOsName()
        {
            try
            {
                var systemName = _ftp.GetSystemName();
                // Example: "UNIX Type: L8" gives Unix, "Windows_NT" gives Windows, and any other
                // text gives BareUnix.
                if (systemName.ToLower().Contains("unix"))
                {
                    return ServerOsName.Unix;
                }
                return systemName.ToLower().Contains("windows") ? ServerOsName.Windows : ServerOsName.BareUnix;
            }
            catch (FtpException exception)
            {
                // A server that does not implement SYST (500 or 502) is treated as BareUnix rather
                // than failing the connection; other FTP errors propagate.
                if (IsCommandNotImplemented(exception)) { return ServerOsName.BareUnix; }
                else { throw; }
            }
        }

        /// <summary>
        /// True only when the server replied 500 or 502; a missing response (for example a dropped
        /// connection) gives false.
        /// </summary>
        private static bool IsCommandNotImplemented(FtpException exception)
        {
            return (exception.Response != null) && (exception.Response.Code == 500 || exception.Response.Code == 502);
        }

        /// <summary>
        /// Converts failures from the connect and login paths with the proxy settings as context.
        /// Every branch throws, and unknown exception types are rethrown as they are.
        /// </summary>
        private void HandleAuthenticationException(Exception ex, IProxySettings proxySetting)
        {
            if (ex is WrongProxyCredentialsException)
                throw _exceptionConverter.Convert(ex as WrongProxyCredentialsException, proxySetting);
            else if (ex is SocketException)
                throw _exceptionConverter.Convert(ex as SocketException, proxySetting);
            else if (ex is FtpException)
                throw _exceptionConverter.Convert(ex as FtpException, proxySetting);
            else if (ex is TlsException)
                throw _exceptionConverter.Convert(ex as TlsException);
            else if (ex is ArgumentException)
                throw _exceptionConverter.Convert(ex as ArgumentException, proxySetting);
            else
                throw ex;
        }

        /// <summary>
        /// Converts failures that happen on an established session. Every path throws, so code
        /// after a call to it runs only if the call is removed. FtpException, TlsException and
        /// IOException are matched in that order; anything else is rethrown unchanged.
        /// </summary>
        private void HandleExceptionOnStableConnection(Exception ex)
        {
            if (ex is SocketException)
                throw _exceptionConverter.Convert(ex as SocketException);
            if (ex is FtpException)
                throw _exceptionConverter.Convert(ex as FtpException);
            else if (ex is TlsException)
                throw _exceptionConverter.Convert(ex as TlsException);
            else if (ex is IOException)
                throw _exceptionConverter.Convert(ex as IOException);
            else
                throw ex;
        }

        #endregion

        #region File operation

        /// <summary>
        /// Uploads the rest of a local file from resumeOffset. The server is first told the full
        /// size, then the stream is positioned at the offset, and the remote write starts at the
        /// same offset with length -1 for everything remaining.
        /// </summary>
        public void ResumeFileUpload(string localPath, string remotePath, long resumeOffset)
        {
            try
            {
                var localPathSize = GetLocalPathSize(localPath);
                // The full local size is reported, not the remaining bytes, so the server can tell
                // how large the finished file will be.
                SendFileSize((ulong)localPathSize, remotePath);

                // FileShare.ReadWrite lets the file be opened while another process still has it
                // open for writing.
                using (var sourceStream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    sourceStream.Seek(resumeOffset, SeekOrigin.Begin);//IMPORTANT! resetting stream to resume point
                    // Remote offset and local position must match; both are resumeOffset here.
                    _ftp.PutFile(sourceStream, remotePath, resumeOffset, -1L);

                    // Backslashes become '/' so that only the last path segment ends up in the
                    // notification.
                    remotePath = remotePath.Replace(@"\", "/");
                    var fileName = Path.GetFileName(remotePath);
                    // When the name still carries the "|1|" prefix, the three characters are cut
                    // off and the file name is taken again.
                    if (fileName.StartsWith("|1|"))
                    {
                        fileName = Path.GetFileName(fileName.Substring(3));
                    }
                    var filesArray = new string[] { fileName };
                    // Example: name "a.jpg" becomes the JSON text ["a.jpg"], and the notification
                    // reads TransferFilesManuallyStopped-["a.jpg"]-.
                    var json = JsonConvert.SerializeObject(filesArray);
                    InformTransferManuallyStopped("TransferFilesManuallyStopped-" + json + "-");

                    sourceStream.Close();
                }
            }

            catch (Exception ex)
            {
                HandleExceptionOnStableConnection(ex);
            }
        }

        /// <summary>
        /// Sends a SIZE command that carries the byte count followed by the file name, and reads
        /// one reply without checking its code.
        /// </summary>
        public void SendFileSize(ulong fileSize, string remotePath)
        {
            remotePath = remotePath.Replace(@"\", "/");

            string fileName;
            // For paths with the "|1|" prefix the name is everything after the last '/'; example:
            // "|1|/DCIM/a.jpg" gives "a.jpg", and with no '/' at all the whole path including the
            // prefix is kept.
            if (remotePath.StartsWith("|1|"))
            {
                fileName = remotePath.Substring(remotePath.LastIndexOf('/') + 1);
            }
            else
            {
                fileName = Path.GetFileName(remotePath);
            }

            // Example: size 1024 and remote "dir\\file.txt" give the command "SIZE 1024 file.txt".
            // Line breaks are removed so the name cannot split the command into two.
            _ftp.SendCommand("SIZE " + fileSize + " " + RemoveLineBreaks(fileName));
            // The reply must be read even though it is ignored; otherwise it would be taken as the
            // reply to the next command.
            _ftp.ReadResponse();
        }

        /// <summary>
        /// Null passes through as null; only CR and LF characters are removed.
        /// </summary>
        private static string RemoveLineBreaks(string value)
        {
            return value == null ? null : value.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }

        /// <summary>
        /// Throws FileNotFoundException for a missing file, before any server command is sent.
        /// </summary>
        private long GetLocalPathSize(string localPath)
        {
            return new FileInfo(localPath).Length;
        }

        /// <summary>
        /// Whole-file upload. The stream is opened before the try, so a missing or locked local
        /// file throws without conversion and without a failure notification.
        /// </summary>
        public void UploadFile(string localPath, string remotePath)
        {
            var localPathSize = GetLocalPathSize(localPath);
            // FileShare.ReadWrite lets a file that another process is still writing be opened for
            // upload.
            var sourceStream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            string filesNamesJson = "";
            try
            {
                // The transfer mode is chosen from the local name, before the size announcement
                // and the data transfer.
                SetTransferModeBasedOnFileExtension(localPath);
                SendFileSize((ulong)localPathSize, remotePath);
                _ftp.PutFile(sourceStream, remotePath);

                remotePath = remotePath.Replace(@"\", "/");
                var fileName = Path.GetFileName(remotePath);
                if (fileName.StartsWith("|1|"))
                {
                    fileName = Path.GetFileName(fileName.Substring(3));
                }

                var filesArray = new string[] { fileName };
                filesNamesJson = JsonConvert.SerializeObject(filesArray);
                InformTransferManuallyStopped("TransferFilesManuallyStopped-" + filesNamesJson + "-");
            }
            catch (Exception ex)
            {
                // Reply 552 on an empty local file is treated as finished and returns silently,
                // with neither a success nor a failure notification.
                if (ex is FtpException && IsDisconnectionDueToErrorInProgressStream((FtpException)ex, sourceStream)) { return; }
                remotePath = remotePath.Replace(@"\", "/");
                var fileName = Path.GetFileName(remotePath);
                if (fileName.StartsWith("|1|"))
                {
                    fileName = Path.GetFileName(fileName.Substring(3));
                }

                var filesArray = new string[] { fileName };
                filesNamesJson = JsonConvert.SerializeObject(filesArray);

                // The failure notification is sent before conversion; if that notification throws,
                // its converted exception propagates instead of ex.
                InformTransferManuallyStopped("TransferFilesFailed-" + filesNamesJson + "-");
                HandleExceptionOnStableConnection(ex);
            }
            finally
            {
                // Closed on every path, including the early return for an empty file.
                sourceStream.Close();
            }
        }

        /// <summary>
        /// Uploads in fixed-size chunks: after deleting any existing remote file, the first chunk
        /// is written with PutFile at offset 0 and the rest with AppendFile. Progress is reported
        /// through MobileProgressChanged, and AbortTransfer can stop the upload between chunks.
        /// </summary>
        public void UploadMobileFile(string localPath, string remotePath)
        {
            var isFirstPutFileOperation = true;
            _cancellationFlag = false;

            // The chunk size is 102400 bytes when the host equals Constants.IpAddressOfEmulator
            // and 512000 bytes otherwise.
            int chunkSize = FtpConnectionSettings.Host.Equals(Constants.IpAddressOfEmulator) ? 102400 : 512000;
            var localPathBytesSize = GetLocalPathSize(localPath);
            var sourceStream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                //Odpinamy od eventa transferu na pc - fałszywy event,bo wysyłamy malutkie paczuszki
                _ftp.TransferProgressChanged -= OnFtpTransferProgressChanged;
                SetTransferModeBasedOnFileExtension(localPath);

                // The remote file is removed first so that the appends that follow build the file
                // from nothing instead of adding to old content.
                if (IsFileExists(remotePath))
                {
                    DeleteFile(remotePath);
                }

                //WAŻNE! Przed wysłaniem pełnej paczuszki do klienta, musimy potwierdzić transfer duzego pliku przez ftp
                //co robimy przez wyslanie sizefile
                SendFileSize((ulong)localPathBytesSize, remotePath);

                // Example: a 1200000-byte file with 512000-byte chunks gives the totals 512000,
                // 1024000 and 1200000, one event each, and then the loop ends. An empty file skips
                // the loop, so no remote file is created.
                var clientSentBytes = 0L;
                // Ends only when the confirmed count equals the file length exactly, so each
                // call's return value must add up to the length.
                while (clientSentBytes != sourceStream.Length)
                {
                    // Checked before each chunk; a chunk that is already running is stopped by the
                    // Abort call in AbortTransfer.
                    if (_cancellationFlag)
                    {
                        throw new OperationAbortedException("100");
                    }

                    // The stream is positioned at the confirmed count before each chunk, so the
                    // next chunk starts right after the bytes the server accepted, whatever
                    // position the previous call left.
                    sourceStream.Seek(clientSentBytes, SeekOrigin.Begin);

                    // Only the first chunk uses PutFile, which creates the file; later chunks
                    // append to it.
                    if (isFirstPutFileOperation)
                    {
                        clientSentBytes += _ftp.PutFile(sourceStream, remotePath, clientSentBytes, chunkSize);
                        isFirstPutFileOperation = false;
                    }
                    else
                    {
                        clientSentBytes += _ftp.AppendFile(sourceStream, remotePath, chunkSize);
                    }

                    var args = new FtpComponentContract.EventArgs.TransferProgressChangedEventArgs(clientSentBytes);
                    // The handler is read twice; a handler removed between the check and the call
                    // would throw here.
                    if (MobileProgressChanged != null) MobileProgressChanged(this, args);
                }

                // Notification as in UploadFile; it is sent only after the loop finishes, not
                // after an abort.
                remotePath = remotePath.Replace(@"\", "/");
                var fileName = Path.GetFileName(remotePath);
                if (fileName.StartsWith("|1|"))
                {
                    fileName = Path.GetFileName(fileName.Substring(3));
                }
                var filesArray = new string[] { fileName };
                var json = JsonConvert.SerializeObject(filesArray);
                InformTransferManuallyStopped("TransferFilesManuallyStopped-" + json + "-");

            }
            catch (Exception ex)
            {
                // As in UploadFile, reply 552 on an empty source counts as done. An
                // OperationAbortedException from cancellation is passed to the converter like any
                // other failure.
                if (ex is FtpException && IsDisconnectionDueToErrorInProgressStream((FtpException)ex, sourceStream)) { return; }

                HandleExceptionOnStableConnection(ex);
            }
            finally
            {
                // The handler is attached again in finally so that a failed or aborted mobile
                // upload does not leave desktop progress reporting switched off.
                sourceStream.Close();

                //Twarde podpięcie z powrotem event handlera - relacja przez plik z folderu do aplikacji wymaga globalnego dostępu
                //do fizycznego stanu przesyłu na pc
                _ftp.TransferProgressChanged += OnFtpTransferProgressChanged;
            }
        }

        /// <summary>
        /// Continues a chunked upload from resumeOffset using only appends, so the remote file must
        /// already hold exactly resumeOffset bytes. Progress events report the total position, not
        /// the bytes sent in this call.
        /// </summary>
        public void ResumeMobileFileUpload(string localPath, string remotePath, long resumeOffset)
        {

            try
            {
                var localPathBytesSize = GetLocalPathSize(localPath);

                int chunkSize = FtpConnectionSettings.Host.Equals(Constants.IpAddressOfEmulator) ? 102400 : 512000;
                _cancellationFlag = false;

                //Odpinamy od eventa transferu na pc - fałszywy event,bo wysyłamy paczki
                _ftp.TransferProgressChanged -= OnFtpTransferProgressChanged;

                // The full local size is sent, as in UploadMobileFile, not the remaining bytes.
                SendFileSize((ulong)localPathBytesSize, remotePath);

                using (var sourceStream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    sourceStream.Seek(resumeOffset, SeekOrigin.Begin);//IMPORTANT! resetting stream to resume point

                    // resumeOffset is advanced by each append's returned count; when it equals the
                    // file length the loop ends, and an offset already at the end sends nothing.
                    while (resumeOffset != sourceStream.Length)
                    {
                        if (_cancellationFlag)
                        {
                            throw new OperationAbortedException("100");
                        }

                        // The stream is positioned again before every append, for the same reason
                        // as in UploadMobileFile.
                        sourceStream.Seek(resumeOffset, SeekOrigin.Begin);
                        resumeOffset += _ftp.AppendFile(sourceStream, remotePath, chunkSize);

                        // Unlike UploadMobileFile there is no 552 check here; every failure is
                        // converted and thrown.
                        var args = new FtpComponentContract.EventArgs.TransferProgressChangedEventArgs(resumeOffset);
                        if (MobileProgressChanged != null) MobileProgressChanged(this, args);
                    }

                    sourceStream.Close();
                }

                remotePath = remotePath.Replace(@"\", "/");
                var fileName = Path.GetFileName(remotePath);
                if (fileName.StartsWith("|1|"))
                {
                    fileName = Path.GetFileName(fileName.Substring(3));
                }
                var filesArray = new string[] { fileName };
                var json = JsonConvert.SerializeObject(filesArray);
                InformTransferManuallyStopped("TransferFilesManuallyStopped-" + json + "-");

            }
            catch (Exception ex)
            {
                HandleExceptionOnStableConnection(ex);
            }
            finally
            {
                // The handler is attached again even when the method fails before it was removed,
                // which would leave two subscriptions.
                _ftp.TransferProgressChanged += OnFtpTransferProgressChanged;
            }
        }

        /// <summary>
        /// Changes the client's transfer type only when settings exist and the wanted type differs;
        /// the type then stays in effect for later transfers.
        /// </summary>
        private void SetTransferModeBasedOnFileExtension(string localPath)
        {
            // Without settings, the mode from earlier transfers, or the library default, stays in
            // effect.
            if (TransferModeSettings == null)
                return;

            FtpTransferType transfertype = GetTransferType(localPath);
            if (_ftp.TransferType != transfertype)
            {
                _ftp.TransferType = transfertype;
            }
        }

        /// <summary>
        /// Asks the settings for the mode of the given name and maps it; only Ascii and Binary are
        /// accepted.
        /// </summary>
        private FtpTransferType GetTransferType(string fileFullname)
        {
            TransferModes transferMode = TransferModeSettings.GetTransferMode(fileFullname);
            switch (transferMode)
            {
                case TransferModes.Ascii:
                    return FtpTransferType.Ascii;

                case TransferModes.Binary:
                    return FtpTransferType.Binary;

                default:
                    // Any other mode value throws before a transfer starts, which stops the upload
                    // or download at that point.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// True only for reply 552 with a zero-length local stream, the case the upload methods
        /// treat as a completed empty upload.
        /// </summary>
        private static bool IsDisconnectionDueToErrorInProgressStream(FtpException exception, Stream sourceStream)
        {
            return (exception.Response != null) && (exception.Response.Code == 552) && sourceStream.Length == 0;
        }

        /// <summary>
        /// Downloads a whole file to localPath, choosing the transfer mode from the local name,
        /// then sends the completion notification.
        /// </summary>
        public void DownloadFile(string remotePath, string localPath)
        {
            try
            {
                SetTransferModeBasedOnFileExtension(localPath);

                // Stays set after the call; GetListFromServer sets the same flag, so later passive
                // transfers keep ignoring the address in the passive reply.
                _ftp.Settings.IgnorePassiveModeAddress = true;

                // The notification below runs only after GetFile returns without error.
                _ftp.GetFile(remotePath, localPath);
                remotePath = remotePath.Replace(@"\", "/");
                var fileName = Path.GetFileName(remotePath);
                if (fileName.StartsWith("|1|"))
                {
                    fileName = Path.GetFileName(fileName.Substring(3));
                }
                var filesArray = new string[] { fileName };
                var json = JsonConvert.SerializeObject(filesArray);
                InformTransferManuallyStopped("TransferFilesManuallyStopped-" + json + "-");

            }
            catch (Exception ex)
            {
                HandleExceptionOnStableConnection(ex);
            }
        }

        /// <summary>
        /// Resumes a download: both the remote read offset and the local write offset are
        /// resumeOffset, so the local file must already hold exactly that many bytes. The transfer
        /// mode is not set here.
        /// </summary>
        public void ResumeFileDownload(string remotePath, string localPath, long resumeOffset)
        {
            try
            {
                // Unlike DownloadFile, the passive-address setting is not touched here; it keeps
                // whatever an earlier call left.
                _ftp.GetFile(remotePath, localPath, resumeOffset, resumeOffset);
                remotePath = remotePath.Replace(@"\", "/");
                var fileName = Path.GetFileName(remotePath);
                if (fileName.StartsWith("|1|"))
                {
                    fileName = Path.GetFileName(fileName.Substring(3));
                }
                var filesArray = new string[] { fileName };
                var json = JsonConvert.SerializeObject(filesArray);
                InformTransferManuallyStopped("TransferFilesManuallyStopped-" + json + "-");

            }
            catch (Exception ex)
            {
                HandleExceptionOnStableConnection(ex);
            }
        }

        #endregion

        #region Directory methods

        /// <summary>
        /// Thin wrappers such as this one forward to the client and pass any failure to
        /// HandleExceptionOnStableConnection.
        /// </summary>
        public void CreateDirectory(string path)
        {
            try
            {
                _ftp.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                HandleExceptionOnStableConnection(ex);
            }
        }

        /// <summary>
        /// Same server operation as Move; both call Rename.
        /// </summary>
        public void Rename(string fromPath, string toPath)
        {
            try
            {
                _ftp.Rename(fromPath, toPath);
            }
            catch (Exception ex)
            {
                HandleExceptionOnStableConnection(ex);
            }
        }

        /// <summary>
        /// Tries a single recursive delete through the library and, if that ends in
        /// MultiFileOperationsNotAllowedException, falls back to listing and deleting item by item
        /// with the full path.
        /// </summary>
        public void DeleteDirectoryRecursively(string path)
        {
            try
            {
                // Paths without the "|1|" prefix are reduced to their last segment, so the library
                // delete works relative to the current working directory.
                var pathToDelete = path.StartsWith("|1|") ? path : GetFileNameFromPath(path);
                TryDelete(pathToDelete, TraversalMode.Recursive);
            }
            catch (MultiFileOperationsNotAllowedException)
            {
                // The fallback gets the original path, not the shortened name.
                RecursivelyRemoveDirectoryContentAndDirectory(path);
            }
        }

        /// <summary>
        /// Deletes with the given traversal mode. If the server refuses because of a hidden file,
        /// the delete is retried once with hidden-file listing turned off; other failures are
        /// converted and thrown.
        /// </summary>
        private void TryDelete(string path, TraversalMode traversalMode)
        {
            try
            {
                _ftp.Delete(path, traversalMode);
            }
            catch (Exception ex)
            {
                // Only an FtpException whose message contains both expected phrases leads to the
                // retry.
                if (ex is FtpException && (IsPermissionsDeniedByProtocolBecauseOfHiddenFile((FtpException)ex)))
                {
                    DeleteDirectoryWithHiddenFiles(path, traversalMode);
                }
                else
                {
                    HandleExceptionOnStableConnection(ex);
                }
            }
        }

        /// <summary>
        /// Matches on message text, so it depends on the wording of the library's error message.
        /// </summary>
        private static bool IsPermissionsDeniedByProtocolBecauseOfHiddenFile(FtpException ex)
        {
            return ex.Message.Contains("Protocol error:") && ex.Message.Contains("Permissions denied.");
        }

        /// <summary>
        /// Retries the delete with ForceListHiddenFiles off; the setting goes back to true in
        /// finally, so a failed retry does not leave hidden files unlisted.
        /// </summary>
        private void DeleteDirectoryWithHiddenFiles(string path, TraversalMode traversalMode)
        {
            try
            {
                // With hidden files left out of the listing, the library does not try to delete
                // the hidden entries that the server refuses.
                _ftp.Settings.ForceListHiddenFiles = false;
                _ftp.Delete(path, traversalMode);
            }
            catch (Exception ex)
            {
                HandleExceptionOnStableConnection(ex);
            }
            finally
            {
                _ftp.Settings.ForceListHiddenFiles = true;
            }
        }

        /// <summary>
        /// Depth first: files are deleted and subdirectories handled by recursion before the
        /// now-empty directory is removed. Each listing changes into the directory and back.
        /// </summary>
        private void RecursivelyRemoveDirectoryContentAndDirectory(string path)
        {
            try
            {
                // A null result here would make the foreach throw; GetDirectoryListing returns
                // null only after its handler, which always throws.
                var directories = GetDirectoryListing(path);
                foreach (var fileSystemItemInfo in directories)
                {
                    if (fileSystemItemInfo.IsDirectory)
                    {
                        RecursivelyRemoveDirectoryContentAndDirectory(fileSystemItemInfo.FullPath);
                    }
                    else
                    {
                        DeleteFile(fileSystemItemInfo.FullPath);
                    }
                }
                // Reached only after every child has been deleted, because a non-empty directory
                // cannot be removed with RMD.
                TryRemoveDirectory(path);
            }
            catch (Exception e)
            {
                HandleExceptionOnStableConnection(e);
            }
        }

        private void TryRemoveDirectory(string path)
        {
            _ftp.RemoveDirectory(path);
        }

        /// <summary>
        /// Deletes a directory without recursion; in the fallback an empty directory is removed,
        /// and a non-empty one is silently left in place.
        /// </summary>
        public void DeleteDirectory(string path)
        {
            try
            {
                TryDelete(path, TraversalMode.NonRecursive);
            }
            catch (MultiFileOperationsNotAllowedException)
            {
                // Counts the listing, which includes hidden entries because ForceListHiddenFiles
                // is normally on.
                if (GetDirectoryListing(path).Count == 0)
                {
                    TryRemoveDirectory(path);
                }
            }
        }

        /// <summary>
        /// Deletes a single file by path; used by the recursive fallback and by UploadMobileFile
        /// before writing a fresh file.
        /// </summary>
        public void DeleteFile(string path)
        {
            try
            {
                _ftp.DeleteFile(path);
            }
            catch (Exception ex)
            {
                HandleExceptionOnStableConnection(ex);
            }
        }

        /// <summary>
        /// Lists a directory and returns contract items with full server paths. If path is not the
        /// current directory, the client changes into it and back.
        /// </summary>
        public Collection<IFileSystemItem> GetDirectoryListing(string path)
        {
            try
            {
                var currentDirectory = GetCurrentDirectory();
                // Exact string comparison: "/pub" and "/pub/" count as different, so the second
                // form takes the change-directory branch, which gives the same listing.
                if (currentDirectory.Equals(path))
                {
                    return GetCurrentDirectoryListing();
                }
                else
                {
                    return GetNotCurrentDirectoryListing(path, currentDirectory);
                }
            }
            catch (Exception ex)
            {
                HandleExceptionOnStableConnection(ex);
                return null;
            }
        }

        /// <summary>
        /// Builds the items from the current directory; each full path is the normalized current
        /// directory joined with the item name.
        /// </summary>
        private Collection<IFileSystemItem> GetCurrentDirectoryListing()
        {
            FtpItemCollection currentDirectoryList = GetListFromServer();

            var currentDirectory = GetCurrentDirectory();
            var localDirectoryList = new Collection<IFileSystemItem>();
            foreach (FtpItem rebexItem in currentDirectoryList)
            {
                localDirectoryList.Add(CreateFileSystemItem(rebexItem, currentDirectory));
            }
            return localDirectoryList;
        }

        /// <summary>
        /// Tries up to three listings: the default one, then one with the MLSD extension disabled,
        /// then one without forcing hidden files. The first non-empty result wins, so an empty
        /// directory costs three requests and returns an empty list.
        /// </summary>
        private FtpItemCollection GetListFromServer()
        {
            _ftp.Settings.IgnorePassiveModeAddress = true;
            FtpItemCollection currentDirectoryContent = _ftp.GetList();
            // A non-empty default listing returns at once without the fallbacks.
            if (currentDirectoryContent.Count != 0) //fast first try with default GetList command
            {
                return currentDirectoryContent;
            }

            // Runs only when the default listing came back empty.
            currentDirectoryContent = GetListByBrodcastMLSDCommand();
            // The hidden-file fallback result is returned even if it is empty too.
            if (currentDirectoryContent.Count == 0)
            {
                return GetListWithHiddenFiles();
            }

            return currentDirectoryContent;
        }

        /// <summary>
        /// Gets a listing with the MLSD extension turned off, so the library uses its other listing
        /// command.
        /// </summary>
        private FtpItemCollection GetListByBrodcastMLSDCommand()
        {
            try
            {
                // Clears only the MachineProcessingList bit and keeps the other enabled
                // extensions.
                _ftp.EnabledExtensions = _ftp.EnabledExtensions & ~FtpExtensions.MachineProcessingList;
                return _ftp.GetList();
            }
            finally
            {
                // Sets the bit again in finally, so MLSD is enabled afterwards whether or not it
                // was enabled before the call.
                _ftp.EnabledExtensions = _ftp.EnabledExtensions | FtpExtensions.MachineProcessingList;
            }
        }

        /// <summary>
        /// Gets a listing with hidden-file forcing off, and always sets it back to the baseline
        /// true.
        /// </summary>
        private FtpItemCollection GetListWithHiddenFiles()
        {
            try
            {
                _ftp.Settings.ForceListHiddenFiles = false;
                return _ftp.GetList();
            }
            finally
            {
                _ftp.Settings.ForceListHiddenFiles = true;
            }
        }

        /// <summary>
        /// Joins the parent directory and item name and turns any backslashes into '/'; links keep
        /// their target path and are marked IsSymlink.
        /// </summary>
        private IFileSystemItem CreateFileSystemItem(FtpItem rebexItem, string parentDirectory)
        {
            // Path is the DSUtilities type named in the using alias, not System.IO.Path.
            var fullPath = Path.Combine(parentDirectory, rebexItem.Name);
            var fullServerPath = fullPath.Replace('\\', '/');
            return new FileSystemItem(rebexItem.Name, fullServerPath, IsDirectory(rebexItem), rebexItem.Length, rebexItem.Modified, rebexItem.CreationTime, rebexItem.LastAccessTime,
                ConvertToUnixFilePermissions(rebexItem.Permissions))
            { IsFtpItem = true, IsSymlink = rebexItem.IsLink, SymlinkPath = rebexItem.SymlinkPath };
        }

        /// <summary>
        /// An item counts as a directory if the server marks it so, or if it is a link whose target
        /// the server reports as a directory; each such link costs one extra request.
        /// </summary>
        private bool IsDirectory(FtpItem rebexItem)
        {
            if (rebexItem.IsDirectory)
            {
                return true;
            }

            // Non-directories without a link target are plain files, and no extra request is made.
            if (rebexItem.SymlinkPath == null)
            {
                return false;
            }

            Rebex.IO.FileSystemItem symlinkTargetInfo;
            try
            {
                // The call goes through the IFtp interface; the target path is resolved by the
                // server.
                symlinkTargetInfo = ((IFtp)_ftp).GetInfo(rebexItem.SymlinkPath, false);
            }
            catch (System.Security.VerificationException)
            {
                // A VerificationException while reading the target counts as unknown, so the link
                // is treated as a file; other exceptions propagate.
                symlinkTargetInfo = null;
            }
            return (symlinkTargetInfo != null) && symlinkTargetInfo.IsDirectory;
        }

        /// <summary>
        /// The library permission flags are passed as their integer value; when the server gave no
        /// permissions the result is marked as unknown.
        /// </summary>
        private static UnixFilePermissions ConvertToUnixFilePermissions(FtpItemPermissions? rebexItemPermissions)
        {
            return rebexItemPermissions.HasValue
                ? new UnixFilePermissions((int)rebexItemPermissions.Value)
                : new UnixFilePermissions { ArePermissionsUnknown = true };
        }

        /// <summary>
        /// The finally block changes back to the original directory even if the listing throws, so
        /// later relative paths still resolve against it.
        /// </summary>
        private Collection<IFileSystemItem> GetNotCurrentDirectoryListing(string path, string currentDirectory)
        {
            // Not inside the try; if this change fails, no change back is attempted and the
            // converted exception propagates.
            ChangeWorkingDirectory(path);
            try
            {
                return GetCurrentDirectoryListing();
            }
            finally
            {
                // If this change back fails, its converted exception replaces any exception from
                // the listing.
                ChangeWorkingDirectory(currentDirectory);
            }
        }

        /// <summary>
        /// Asks the server through the library, and falls back to scanning the parent directory's
        /// listing when the answer is false or the check command is not implemented.
        /// </summary>
        public bool IsFileExists(string path)
        {
            try
            {
                // The listing scan runs even when FileExists returns false, so every negative
                // answer costs an extra listing.
                return _ftp.FileExists(path) || IsFileExistsUsingHardcodeMethod(path);
            }
            catch (Exception ex)
            {
                // A 500 or 502 means the server lacks the command, so the listing scan decides;
                // other errors are converted and thrown.
                if (ex is FtpException && IsCommandNotImplemented(ex as FtpException))
                {
                    return IsFileExistsUsingHardcodeMethod(path);
                }
                HandleExceptionOnStableConnection(ex);
                return false;
            }
        }

        /// <summary>
        /// Looks for an entry with exactly the same name in the parent directory's listing; the
        /// comparison is case-sensitive, and a directory with that name does not count.
        /// </summary>
        private bool IsFileExistsUsingHardcodeMethod(string file)
        {
            var name = GetFileNameFromPath(file);
            var path = GetDirPathFromFilePath(file);

            try
            {
                // Example: "/pub/a.txt" lists "/pub" and looks for the name "a.txt".
                var ftpItems = GetDirectoryListingFromServer(path);
                foreach (FtpItem ftpItem in ftpItems)
                {
                    // IsFile excludes directories and other item types with a matching name.
                    if (ftpItem.IsFile && name.Equals(ftpItem.Name))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (FileOrFolderUnavailableException)
            {
                // A parent that cannot be reached counts as "file does not exist" instead of an
                // error.
                return false;
            }
        }

        /// <summary>
        /// Returns the raw library listing for path and restores the working directory when it had
        /// to change into path.
        /// </summary>
        private FtpItemCollection GetDirectoryListingFromServer(string path)
        {
            var currentWorkingDirectory = GetCurrentDirectory();
            if (currentWorkingDirectory.Equals(path))
            {
                return GetListFromServer();
            }
            else
            {
                ChangeWorkingDirectory(path);
                try
                {
                    return GetListFromServer();
                }
                finally
                {
                    ChangeWorkingDirectory(currentWorkingDirectory);
                }
            }
        }

        /// <summary>
        /// Directory existence is checked through the library only; there is no listing fallback as
        /// in IsFileExists.
        /// </summary>
        public bool IsDirectoryExists(string path)
        {
            try
            {
                return _ftp.DirectoryExists(path);
            }
            catch (Exception ex)
            {
                HandleExceptionOnStableConnection(ex);
                return false;
            }
        }

        /// <summary>
        /// True only in the library's Ready state, not while it is processing or disconnected.
        /// </summary>
        public bool IsFtpReady()
        {
            return _ftp.State == FtpState.Ready;
        }

        /// <summary>
        /// Gets the size through the library, and falls back to the parent listing when the server
        /// does not implement the size command (500 or 502).
        /// </summary>
        public long GetFileSize(string path)
        {
            try
            {
                return _ftp.GetFileLength(path);
            }
            catch (Exception ex)
            {
                // Other failures are converted and thrown, so zero is never returned for a failed
                // query.
                if (ex is FtpException && IsCommandNotImplemented(ex as FtpException))
                {
                    return GetFileSizeUsingHardcodeMethod(path);
                }
                HandleExceptionOnStableConnection(ex);
                return 0;
            }
        }

        /// <summary>
        /// Takes the size of the first listing entry whose name completes the path after a '/';
        /// with no match it throws FileNotFoundException.
        /// </summary>
        private long GetFileSizeUsingHardcodeMethod(string fullPath)
        {
            var path = GetDirPathFromFilePath(fullPath);
            var fileList = GetDirectoryListing(path);
            // Example: "/pub/a.txt" matches the entry "a.txt" but not "xa.txt", because the
            // leading '/' is part of the suffix being compared.
            foreach (var foundFile in from file in fileList where fullPath.EndsWith("/" + file.Name) select file)
            {
                return foundFile.Size;
            }
            throw new FileNotFoundException();
        }

        /// <summary>
        /// Cuts at the last '/'. Example: "/pub/a.txt" gives "/pub", and "/a.txt" gives an empty
        /// string, which becomes "/". A path without any '/' makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string GetDirPathFromFilePath(string fullPath)
        {
            var path = fullPath.Substring(0, fullPath.LastIndexOf("/", StringComparison.Ordinal));
            return !string.IsNullOrEmpty(path) ? path : "/";//hardcoded /
        }

        /// <summary>
        /// Gets the modification time through the library, with the listing fallback when the
        /// server does not implement the command.
        /// </summary>
        public DateTime GetFileLastModifiedDateTime(string path)
        {
            try
            {
                return _ftp.GetFileDateTime(path);
            }
            catch (Exception ex)
            {
                if (ex is FtpException && IsCommandNotImplemented(ex as FtpException))
                {
                    return GetFileLastModifiedDateTimeUsingHardcodeMethod(path);
                }
                HandleExceptionOnStableConnection(ex);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Same lookup as GetFileSizeUsingHardcodeMethod. If the matching entry has no modification
        /// time, .Value throws InvalidOperationException.
        /// </summary>
        private DateTime GetFileLastModifiedDateTimeUsingHardcodeMethod(string fullPath)
        {
            var path = GetDirPathFromFilePath(fullPath);
            var fileList = GetDirectoryListing(path);
            foreach (var foundFile in from file in fileList where fullPath.EndsWith("/" + file.Name) select file)
            {
                return foundFile.ModifiedTime.Value;
            }
            throw new FileNotFoundException();
        }

        /// <summary>
        /// Cancels the current transfer. The flag stops the mobile chunk loops before their next
        /// chunk, while Abort stops the transfer that is already running.
        /// </summary>
        public void AbortTransfer()
        {
            // Set before Abort so that a loop resuming after the aborted chunk sees the flag and
            // stops.
            _cancellationFlag = true;
            _ftp.Abort();
        }

        /// <summary>
        /// Sends a keep-alive only when the client is idle; a busy client is skipped without error.
        /// </summary>
        public void KeepAlive()
        {
            try
            {
                if (!_ftp.IsBusy)
                {
                    _ftp.KeepAlive();
                }
            }
            catch (Exception ex)
            {
                HandleExceptionOnStableConnection(ex);
            }
        }

        /// <summary>
        /// Only socket and FTP exceptions are converted; any other exception from Disconnect
        /// propagates unchanged.
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                _ftp.Disconnect();
            }
            catch (SocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            catch (FtpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Updates the live client and the stored settings object, so a later OpenConnection
        /// applies the same mode.
        /// </summary>
        public void SetFtpMode(FtpMode ftpMode)
        {
            _ftp.Passive = FtpMode.Passive == ftpMode;
            // The settings object is the instance given to the constructor or to
            // UpdateFtpConnectionSettings, so the caller sees this change too.
            FtpConnectionSettings.Mode = ftpMode;
        }

        /// <summary>
        /// Changes the server working directory; the markers "|1|" and "~" are sent as "." so the
        /// client stays in the current directory.
        /// </summary>
        public void ChangeWorkingDirectory(string path)
        {
            try
            {
                // Only the bare markers are mapped; paths that merely start with them are sent
                // unchanged.
                if (path == "|1|" || path == "~")
                {
                    path = ".";
                }
                _ftp.ChangeDirectory(path);
            }
            catch (Exception ex)
            {
                HandleExceptionOnStableConnection(ex);
            }
        }

        /// <summary>
        /// Lists the parent directory and returns the modification time of the first entry whose
        /// name matches dirName, ignoring case.
        /// </summary>
        public DateTime? GetDirLastModifiedDateTime(string dirPath, string dirName)
        {
            IEnumerable<IFileSystemItem> dirContainer = GetDirContainerContent(dirPath);
            // First throws InvalidOperationException when no entry matches; a matching entry
            // without a time returns null.
            return dirContainer.First(item => item.Name.Equals(dirName, StringComparison.OrdinalIgnoreCase)).ModifiedTime;
        }

        /// <summary>
        /// Changes into dirPath before listing, so the listing takes the current-directory branch,
        /// and the working directory stays at dirPath afterwards.
        /// </summary>
        private IEnumerable<IFileSystemItem> GetDirContainerContent(string dirPath)
        {
            ChangeWorkingDirectory(dirPath);
            return GetDirectoryListing(dirPath);
        }

        /// <summary>
        /// Sets a file's modification time. A null value does nothing; if the server does not
        /// implement the command the call is skipped silently; other failures lead to a retry with
        /// the bare file name from inside the parent directory.
        /// </summary>
        public void SetFileLastModifiedDateTime(string remotePath, DateTime? newDateTime)
        {
            if (newDateTime.HasValue)
            {
                try
                {
                    _ftp.SetFileDateTime(remotePath, newDateTime.Value);
                }
                catch (FtpException ex)
                {
                    // 500 or 502 end the call without an error, so the time stays unchanged.
                    if (IsCommandNotImplemented(ex)) { return; }

                    // Saved so the finally block can change back after the retry.
                    var currentDirectoryPath = GetCurrentDirectory();
                    try
                    {
                        // Inside the parent directory, the retry can use only the file name.
                        ChangeWorkingDirectory(GetDirPathFromFilePath(remotePath));
                        TryToUpdateModifiedTimeWhichIsNotSupportedByServer(remotePath, newDateTime);
                    }
                    finally
                    {
                        ChangeWorkingDirectory(currentDirectoryPath);
                    }
                }
            }
        }

        /// <summary>
        /// Retry with the bare file name. Replies 550 and 553 are swallowed, leaving the time
        /// unchanged; other FTP errors are rethrown without conversion.
        /// </summary>
        private void TryToUpdateModifiedTimeWhichIsNotSupportedByServer(string remotePath, DateTime? newDateTime)
        {
            if (newDateTime.HasValue)
            {
                try
                {
                    _ftp.SetFileDateTime(GetFileNameFromPath(remotePath), newDateTime.Value);
                }
                catch (FtpException e)
                {
                    // A missing response, for example a dropped connection, counts as not
                    // swallowable and is rethrown.
                    var isTimeFeatureInvalid = (e.Response != null) && (e.Response.Code == 550 || e.Response.Code == 553);
                    if (!isTimeFeatureInvalid)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the DSUtilities Path helper for the last path segment.
        /// </summary>
        private static string GetFileNameFromPath(string fullDirectoryPath)
        {
            return Path.GetFileName(fullDirectoryPath);
        }

        /// <summary>
        /// Sends SITE CHMOD with the permissions string and the item's name only, so the item must
        /// be in the current working directory.
        /// </summary>
        public void SetUnixFilePermissions(IFileSystemItem item, UnixFilePermissions permissions)
        {
            try
            {
                // Line breaks are removed from the name so it cannot end the SITE command early.
                _ftp.Site(string.Format("{0} {1} {2}", "CHMOD", permissions.GetPermissionsString(), RemoveLineBreaks(item.Name)));
            }
            catch (Exception e)
            {
                // Replies 550, 501 and 502 become SetUnixFilePermissionsFailedException; other
                // failures are converted as usual.
                if (IsCommandInvalidOnServerSide(e))
                {
                    throw new SetUnixFilePermissionsFailedException();
                }
                HandleExceptionOnStableConnection(e);
            }
        }

        /// <summary>
        /// False for non-FTP exceptions and for FTP exceptions without a response.
        /// </summary>
        private static bool IsCommandInvalidOnServerSide(Exception exception)
        {
            var ftpException = exception as FtpException;
            if ((ftpException == null) || (ftpException.Response == null))
            {
                return false;
            }

            return (ftpException.Response.Code == 550) || (ftpException.Response.Code == 501) || (ftpException.Response.Code == 502);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Detaches the handlers before disposing the client so no event reaches this object during
        /// or after disposal.
        /// </summary>
        public void Dispose()
        {
            UnsubscribeAllEvents();

            if (_ftp != null)
            {
                _ftp.Dispose();
            }
        }

        /// <summary>
        /// Each handler is removed once; removing a handler that is not attached has no effect.
        /// </summary>
        private void UnsubscribeAllEvents()
        {
            _ftp.TransferProgressChanged -= OnFtpTransferProgressChanged;
            _ftp.CommandSent -= OnFtpCommandSent;
            _ftp.ResponseRead -= OnFtpResponseRead;
        }

        #endregion

        #region IUnitTestingFtpSupplement IMP

        /// <summary>
        /// Normalizes the server's working directory to a leading '/', keeping "|1|" paths as they
        /// are. An FTP failure is converted and thrown; other exceptions propagate.
        /// </summary>
        public string GetCurrentDirectory()
        {
            try
            {
                string workingDirectory = _ftp.GetCurrentDirectory();

                // Example: "~/home" gives "/home", "pub" gives "/pub", and "/pub" is returned
                // unchanged.
                if (workingDirectory.StartsWith("~"))
                {
                    return workingDirectory.Substring(1);
                }
                else if (workingDirectory.StartsWith("|1|"))
                {
                    return workingDirectory;
                }
                else if (workingDirectory.StartsWith("/"))
                {
                    return workingDirectory;
                }
                else
                {
                    // Relative replies become absolute, so the equality checks in the listing
                    // methods compare like with like.
                    return "/" + workingDirectory;
                }
            }
            catch (FtpException ex)
            {
                HandleExceptionOnStableConnection(ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Tests proxy settings without a full FTP login: an FTP proxy gets connected to, sent the
        /// login sequence and disconnected; other proxy types get only the socket probe.
        /// </summary>
        public void CheckProxySettings(IFtpConnectionSettings settings)
        {
            try
            {
                // An FTP proxy is checked with real commands; the other types cannot be checked
                // that way.
                if (IsFtpProxyConnectionType(settings))
                {
                    CheckProxySettingsOnFtpConnection(settings);
                    return;
                }

                // For WithoutProxy settings this still probes with a FtpProxyType.None proxy
                // object.
                TryConnectWithProxy(settings.ProxySetting);
            }
            catch (Exception ex)
            {
                HandleAuthenticationException(ex, settings.ProxySetting);
            }
        }

        private static bool IsFtpProxyConnectionType(IFtpConnectionSettings settings)
        {
            return settings.ProxySetting.ConnectionType == ProxyConnectionType.Ftp;
        }

        /// <summary>
        /// Runs with the client's events detached, so the probe's commands and replies are not
        /// reported; finally attaches them again even if the check fails.
        /// </summary>
        private void CheckProxySettingsOnFtpConnection(IFtpConnectionSettings settings)
        {
            try
            {
                // If this method is entered with handlers already detached, SubscribeEvents in
                // finally still leaves exactly one of each attached.
                UnsubscribeAllEvents();
                TryConnectWithFtpProxy(settings.ProxySetting);
                TryLoginOnFtpConnection(settings.GetProxyLoginSequence(), settings.ProxySetting);
                CloseConnectionOnLoginCheck();
            }
            finally
            {
                SubscribeEvents();
            }
        }

        /// <summary>
        /// Like TryLoginThroughFtpProxy, but only a 530 on a step with proxy placeholders counts;
        /// every FtpException, including one from a later step, is swallowed so that FTP account
        /// errors do not fail a proxy check.
        /// </summary>
        private void TryLoginOnFtpConnection(IList<string> proxyLoginSequence, IProxySettings proxySettings)
        {
            try
            {
                for (int i = 0; i < proxyLoginSequence.Count(); i++)
                {
                    _ftp.SendCommand(proxyLoginSequence[i]);
                    var ftpResponse = _ftp.ReadResponse();

                    // A 530 on steps without proxy placeholders is ignored, since this check
                    // concerns only the proxy credentials.
                    if (ftpResponse.Code == 530 && IsMistakenProxyUserOrPasswordCredential(proxySettings.ProxyLoginSequenceTemplate[i]))
                    {
                        throw new WrongProxyCredentialsException();
                    }
                }
            }
            catch (FtpException)
            {
            }
        }

        /// <summary>
        /// Always disconnects after the check, so an open session used for the check is closed too.
        /// </summary>
        private void CloseConnectionOnLoginCheck()
        {
            CloseConnection();
        }

        /// <summary>
        /// Copies a file directly between two servers through the library. The destination must be
        /// an FtpComponent, since its Ftp client is used; another implementation throws
        /// InvalidCastException before the try.
        /// </summary>
        public void CopyToAnotherServer(IFtpComponent destFtpComponent, string srcFileFullPath, string destFileFullPath)
        {
            // Reads the protected field of another instance, which the language allows within the
            // same class.
            Ftp destFtp = ((FtpComponent)destFtpComponent)._ftp;
            try
            {
                SetTransferModeBasedOnFileExtension(srcFileFullPath);
                _ftp.CopyToAnotherServer(destFtp, srcFileFullPath, destFileFullPath);
            }
            catch (Exception exc)
            {
                // A lost network is reported first, before any flush attempt on a dead connection.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    throw new NetworkNotAvailableException();
                }
                // A client left in Processing after the failure is flushed so its pending replies
                // are consumed and the session can be used again.
                if (_ftp.State == FtpState.Processing)
                {
                    FlushOnError(_ftp);
                }
                if (destFtp.State == FtpState.Processing)
                {
                    FlushOnError(destFtp);
                }

                HandleExceptionOnStableConnection(exc);
            }
        }

        /// <summary>
        /// Waits up to 30000 ms for the client's pending replies; an FTP failure during the flush
        /// is converted and thrown, replacing the original copy exception.
        /// </summary>
        private void FlushOnError(Ftp ftp)
        {
            try
            {
                ftp.Flush(30000);
            }
            catch (FtpException exc)
            {
                HandleExceptionOnStableConnection(exc);
            }
        }

        /// <summary>
        /// Same server operation as Rename.
        /// </summary>
        public void Move(string fromPath, string toPath)
        {
            try
            {
                _ftp.Rename(fromPath, toPath);
            }
            catch (Exception ex)
            {
                HandleExceptionOnStableConnection(ex);
            }
        }

        /// <summary>
        /// Takes effect on the next OpenConnection; the live client's passive mode is not changed
        /// here.
        /// </summary>
        public void UpdateFtpConnectionSettings(IFtpConnectionSettings settings)
        {
            FtpConnectionSettings = settings;
        }

        /// <summary>
        /// True only when the settings ask for active mode and a proxy is configured. Example:
        /// Active with Socks5 gives true, Active without a proxy gives false, and Passive always
        /// gives false.
        /// </summary>
        public bool IsToUsePassiveMode()
        {
            var isSelectedActiveModeInSettings = FtpConnectionSettings.Mode == FtpMode.Active;
            var isProxyConnectionType = !FtpConnectionSettings.ProxySetting.ConnectionType.Equals(ProxyConnectionType.WithoutProxy);

            if (isSelectedActiveModeInSettings)
            {
                return isProxyConnectionType;
            }

            return false;
        }

        /// <summary>
        /// Asks the server which checksum types it supports and looks for CRC32 among them.
        /// </summary>
        public bool IsCrcChecksumSupported()
        {
            return _ftp.GetSupportedChecksumTypes().Contains(FtpChecksumType.Crc32);
        }

        public string GetRemoteCrcChecksum(string filePath)
        {
            return _ftp.GetRemoteChecksum(FtpChecksumType.Crc32, filePath);
        }

        /// <summary>
        /// Static library call that hashes the local file, so no connection is needed.
        /// </summary>
        public string GetLocalCrcChecksum(string filePath)
        {
            return Ftp.CalculateLocalChecksum(FtpChecksumType.Crc32, filePath);
        }

        /// <summary>
        /// Sends a bare APPE and reads one reply. False only when the reply is 502 and its
        /// description starts with "Command not implemented"; any other reply, errors included,
        /// counts as supported.
        /// </summary>
        public bool IsAppendSupported()
        {
            _ftp.SendCommand("APPE");
            // Upewniamy sie czy serwer wgl.zna tą komendę
            var commandResponse = _ftp.ReadResponse();
            // Both conditions must hold for false; a 502 with a different description still gives
            // true.
            return (commandResponse.Code != 502) || (!commandResponse.Description.StartsWith("Command not implemented"));
        }

        /// <summary>
        /// Sends the custom "checksd" command; the result follows the same rule as
        /// IsAppendSupported, and failures are converted and thrown.
        /// </summary>
        public bool IsAndroidVersionSupportSDCard()
        {
            try
            {
                _ftp.SendCommand("checksd");
                // Upewniamy sie czy serwer wgl.zna tą komendę
                var commandResponse = _ftp.ReadResponse();
                return (commandResponse.Code != 502) || (!commandResponse.Description.StartsWith("Command not implemented"));
            }
            catch(Exception exception)
            {
                HandleExceptionOnStableConnection(exception);
                return false; 
            }
        }

        /// <summary>
        /// Sends "testsd" on a worker task and blocks until it finishes; GetResult rethrows the
        /// task's exception unwrapped, so the catch sees the original exception.
        /// </summary>
        public bool IsSDCardPermission()
        {
            try
            {
                // The call blocks, so the task adds no concurrency; the caller waits for the reply
                // just as with a direct call.
                return Task.Factory.StartNew(() =>
                {
                    // Send command to check if app have permission to read SD card.
                    _ftp.SendCommand("testsd");
                    var commandResponse = _ftp.ReadResponse();
                    return (commandResponse.Code != 502) || (!commandResponse.Description.StartsWith("Command not implemented"));
                }).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                HandleExceptionOnStableConnection(exception);
                return false;
            }
        }

        /// <summary>
        /// Sends "reqsd" and returns true for reply 360. Otherwise it returns false when the
        /// description starts, ignoring case, with Constants.SdCardPermissionError, or when the
        /// reply is the 502 "Command not implemented" one.
        /// </summary>
        public bool RequestSDCardPermission()
        {
            try
            {
                return Task.Factory.StartNew(() =>
                {
                    // Send command to request permission to read SD card.
                    _ftp.SendCommand("reqsd");
                    var commandResponse = _ftp.ReadResponse();
                    // Example: reply 550 whose description begins with the permission error text
                    // gives false; reply 200 with another description gives true.
                    return (commandResponse.Code == 360) || (!commandResponse.Description.ToLower().StartsWith(Constants.SdCardPermissionError.ToLower()) && ((commandResponse.Code != 502) || (!commandResponse.Description.StartsWith("Command not implemented"))));
                }).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                HandleExceptionOnStableConnection(exception);
                return false;
            }
        }

        /// <summary>
        /// Sends "checksdmounted"; the result and error handling follow the same pattern as
        /// IsSDCardPermission.
        /// </summary>
        public bool IsSDCardAvailable()
        {
            try
            {
                return Task.Factory.StartNew(() =>
                {
                    // Send command to check if SD Card is mounted on Operating System.
                    _ftp.SendCommand("checksdmounted");
                    var commandResponse = _ftp.ReadResponse();
                    return (commandResponse.Code != 502) || (!commandResponse.Description.StartsWith("Command not implemented"));
                }).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                HandleExceptionOnStableConnection(exception);
                return false;
            }
        }

        /// <summary>
        /// Sends "setoptsd" followed by the info text with line breaks removed, so the text stays a
        /// single command line.
        /// </summary>
        public bool SendGeneralInformation(string info)
        {
            try
            {
                return Task.Factory.StartNew(() =>
                {
                    // Send information to support handling of SD Card issues.
                    _ftp.SendCommand("setoptsd " + RemoveLineBreaks(info));
                    var commandResponse = _ftp.ReadResponse();
                    return (commandResponse.Code != 502) || (!commandResponse.Description.StartsWith("Command not implemented"));
                }).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                HandleExceptionOnStableConnection(exception);
                return false;
            }
        }

        /// <summary>
        /// Sends "emt" with the status message from the transfer methods. The parameter holds the
        /// whole message, not only a file name. Returns false only for the 502 not-implemented
        /// reply; failures are converted and thrown.
        /// </summary>
        public bool InformTransferManuallyStopped(string filename)
        {
            try
            {
                // Blocks on the task like the SD card commands, so the transfer method returns
                // only after the server replies.
                return Task.Factory.StartNew(() =>
                {
                    _ftp.SendCommand("emt " + RemoveLineBreaks(filename));
                    var commandResponse = _ftp.ReadResponse();
                    // Any reply other than the 502 not-implemented one counts as accepted, error
                    // codes included.
                    return (commandResponse.Code != 502) || (!commandResponse.Description.StartsWith("Command not implemented"));
                }).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                HandleExceptionOnStableConnection(exception);
                return false;
            }
        }

        #endregion
    }
}
