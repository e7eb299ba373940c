/*
 * Adapts a Rebex Sftp client to the ISftpComponent contract, so callers can connect, authenticate,
 * transfer files and manage remote files and directories over SFTP. OpenConnection must run first:
 * it checks that a network is available, optionally tests and applies a proxy, connects, logs in
 * and records the starting remote directory. Most remote operations rewrite path separators, set
 * IsBusy for the length of the call and pass library and socket errors through a shared
 * ExceptionConverter. Events raised by the Rebex client are forwarded as this component's own
 * events, so the handlers stay attached from construction until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Rebex.Net;
using FtpTransferCore;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract;
using FtpTransferCore.FtpComponentContract.EventArgs;
using FtpTransferCore.FtpComponentContract.Enums;
using FtpTransferCore.FtpComponentContract.Exceptions;
using DSUtilities.IO.FileSystemUtilities;
using Proxy = Rebex.Net.Proxy;
using SftpException = Rebex.Net.SftpException;
using SshFingerprintEventArgs = FtpTransferCore.FtpComponentContract.EventArgs.SshFingerprintEventArgs;
#pragma warning disable 612

namespace RebexFtpComponent
{
    public sealed class SftpComponent : ISftpComponent
    {
        /// <summary>
        /// Single Rebex client used for every operation, created in the constructor and disposed in
        /// Dispose.
        /// </summary>
        private readonly Sftp _sftp;
        /// <summary>
        /// Maps Rebex, socket and argument exceptions into the contract's exception types; several
        /// overloads also take the proxy settings.
        /// </summary>
        private readonly ExceptionConverter _exceptionConverter;
        /// <summary>
        /// Optional per-path transfer mode lookup; while it is null, SetTransferType leaves the
        /// client's transfer type unchanged.
        /// </summary>
        private ITransferModeSettings _transferModeSettings;

        public event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;
        public event EventHandler<SshFingerprintEventArgs> ValidateFingerprint;
        public event EventHandler<TransferProgressChangedEventArgs> MobileProgressChanged;
        public event EventHandler<CommandSentEventArgs> CommandSent;
        public event EventHandler<ResponseReadEventArgs> ResponseReceived;

        /// <summary>
        /// True while a remote call is in progress; each operation sets it and clears it in a
        /// finally block, and KeepAlive skips its ping while it is set.
        /// </summary>
        public bool IsBusy { get; private set; }
        public ServerOsName ServerOsName
        {
            get
            {
                // Any server type other than Unix or Windows is reported as Unknown.
                switch (_sftp.ServerType)
                {
                    case SftpServerType.Unix:
                        return ServerOsName.Unix;
                    case SftpServerType.Windows:
                        return ServerOsName.Windows;
                    default:
                        return ServerOsName.Unknown;
                }
            }
        }

        public string RootDirectory { get; private set; }
        public int TimeOut
        {
            // The client stores its timeout in milliseconds and this property exposes whole
            // minutes, truncating: 90000 ms is 1.5 minutes and reads back as 1, and setting 2
            // stores 120000 ms.
            get { return (int)TimeSpan.FromMilliseconds(_sftp.Timeout).TotalMinutes; }
            set { _sftp.Timeout = (int)TimeSpan.FromMinutes(value).TotalMilliseconds; }
        }

        public IFtpConnectionSettings FtpConnectionSettings { get; private set; }
        /// <summary>
        /// Write-only; the value is read by SetTransferType before uploads and downloads, and null
        /// turns per-path mode switching off.
        /// </summary>
        public ITransferModeSettings TransferModeSettings { set { _transferModeSettings = value; }}

        /// <summary>
        /// Client event handlers are attached here, before any connection, so fingerprint checks
        /// and command logging reach subscribers from the first OpenConnection.
        /// </summary>
        public SftpComponent(IFtpConnectionSettings ftpConnectionSettings)
        {
            FtpConnectionSettings = ftpConnectionSettings;
            _sftp = new Sftp();
            SubscribeToEvents();
            _exceptionConverter = new ExceptionConverter();
        }

        private void SubscribeToEvents()
        {
            _sftp.FingerprintCheck += OnFingerprintCheck;
            _sftp.TransferProgressChanged += OnSftpTransferProgressChanged;
            _sftp.CommandSent += OnSftpCommandSent;
            _sftp.ResponseRead += OnSftpResponseRead;
        }

        /// <summary>
        /// Rebex raises this while the SSH session is being set up; the fingerprint is handed to
        /// subscribers as a string, and whatever Accept value they leave on the args decides
        /// whether the client accepts the server key.
        /// </summary>
        private void OnFingerprintCheck(object sender, Rebex.Net.SshFingerprintEventArgs e)
        {
            var args = new SshFingerprintEventArgs(e.Fingerprint.ToString());
            OnValidateFingerprint(args);
            e.Accept = args.Accept;
        }

        private void OnValidateFingerprint(SshFingerprintEventArgs e)
        {
            // Copying the event into a local before the null check means a handler removed on
            // another thread between the check and the call cannot cause a NullReferenceException;
            // the other raisers below use the same pattern.
            EventHandler<SshFingerprintEventArgs> eventHandler = ValidateFingerprint;
            if (eventHandler != null)
            {
                eventHandler(this, e);
            }
        }

        private void OnSftpTransferProgressChanged(object sender, Rebex.Net.SftpTransferProgressChangedEventArgs e)
        {
            OnTransferProgressChanged(e);
        }

        private void OnTransferProgressChanged(Rebex.Net.SftpTransferProgressChangedEventArgs e)
        {
            EventHandler<TransferProgressChangedEventArgs> eventHandler = TransferProgressChanged;
            // The arguments are built even when nobody is subscribed; only the byte count from the
            // Rebex arguments is passed on.
            var evArgs = new TransferProgressChangedEventArgs(e.BytesTransferred);

            if (eventHandler != null)
            {
                eventHandler(this, evArgs);
            }
        }

        private void OnSftpCommandSent(object sender, Rebex.Net.SftpCommandSentEventArgs e)
        {
            OnCommandSent(e.Command);
        }

        private void OnCommandSent(string command)
        {
            EventHandler<CommandSentEventArgs> eventHandler = CommandSent;
            if (eventHandler != null)
            {
                eventHandler(this, new CommandSentEventArgs(command));
            }
        }

        private void OnSftpResponseRead(object sender, Rebex.Net.SftpResponseReadEventArgs e)
        {
            OnResponseReceived(e.Response);
        }

        private void OnResponseReceived(string response)
        {
            EventHandler<ResponseReadEventArgs> eventHandler = ResponseReceived;
            if (eventHandler != null)
            {
                eventHandler(this, new ResponseReadEventArgs(response));
            }
        }

        /// <summary>
        /// Connects and logs in using the current FtpConnectionSettings, so a call to
        /// UpdateFtpConnectionSettings takes effect on the next call to this method.
        /// </summary>
        public void OpenConnection()
        {
            var connectionSettings = FtpConnectionSettings;
            // This check sits outside the try block, so NetworkNotAvailableException reaches the
            // caller directly instead of going through HandleOpenConnectionError.
            if (!IsNetworkAvailable())
            {
                throw new NetworkNotAvailableException();
            }

            try
            {
                // Without a proxy, the proxy is cleared and a connection is made only when none is
                // open; an already open connection is reused as it is.
                if (IsProxyConnectionTypeNone(connectionSettings))
                {
                    if (!IsConnectionOpen())
                    {
                        SetNoProxy();
                        SetSftpConnection(connectionSettings);
                    }
                }
                else
                {
                    // With a proxy, a test connection through it runs first, so a bad proxy fails
                    // here before any SFTP connection is tried; the proxy is applied on every
                    // call, but connecting still happens only when no connection is open.
                    ReviewProxySettings(connectionSettings.ProxySetting);
                    SetProxy(connectionSettings.ProxySetting);
                    if (!IsConnectionOpen())
                    {
                        SetSftpConnection(connectionSettings);
                    }
                }
                // Login runs on both paths, including when an existing connection was reused.
                AuthenticateClient(connectionSettings);
                // The directory the server places the user in after login becomes RootDirectory.
                RootDirectory = _sftp.GetCurrentDirectory();
            }
            catch (Exception ex)
            {
                // HandleOpenConnectionError always throws, so a failed open never returns
                // normally.
                HandleOpenConnectionError(ex, connectionSettings);
            }
        }

        private static bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        private static bool IsProxyConnectionTypeNone(IFtpConnectionSettings connectionSettings)
        {
            // Reads ProxySetting without a null check; a null value gives a
            // NullReferenceException, which OpenConnection's handler then rethrows unchanged.
            return connectionSettings.ProxySetting.ConnectionType == ProxyConnectionType.WithoutProxy;
        }

        public bool IsConnectionOpen()
        {
            try
            {
                // Asks the client for its connection state instead of reading the cached State
                // property that IsFtpReady uses.
                return _sftp.GetConnectionState().Connected;
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
        }

        private void SetNoProxy()
        {
            // Replaces any proxy left over from an earlier proxied connection with a new FtpProxy
            // object.
            _sftp.Proxy = new Rebex.Net.FtpProxy();
        }

        private void SetSftpConnection(IFtpConnectionSettings connectionSettings)
        {
            // RemotePcConnectionSettings ignore the configured port and go through a list of known
            // ports; all other settings connect to Host and Port directly.
            if (connectionSettings is RemotePcConnectionSettings)
            {
                ConnectSpecificPort(connectionSettings.Host);
            }
            else
            {
                Connect(connectionSettings.Host, connectionSettings.Port);
            }
        }

        private void ConnectSpecificPort(string host)
        {
            // Tries at most the first four entries of Constants.RemotePcServerPorts in order; a
            // NetworkSessionException moves on to the next port, and the first successful connect
            // returns.
            foreach (var port in Constants.RemotePcServerPorts.Take(4))
            {
                try
                {
                    Connect(host, port);
                    return;
                }
                catch (NetworkSessionException) { }
            }
            // Final attempt on the last listed port, whose exceptions are not caught; with five
            // ports the fifth is tried here, and with four or fewer the last one is tried a second
            // time. An empty list makes Last throw InvalidOperationException.
            Connect(host, Constants.RemotePcServerPorts.Last());
        }

        private void Connect(string host, int port)
        {
            _sftp.Connect(host, port);
        }

        /// <summary>
        /// Checks the proxy by opening a ProxySocket through it to the proxy's own host and port
        /// and closing it right away; only ProxySocketException is converted here, and other
        /// exceptions pass through unchanged.
        /// </summary>
        private void ReviewProxySettings(IProxySettings proxySettings)
        {
            try
            {
                Proxy proxy = ConfigureProxyObject(proxySettings);
                // The proxy object is built before the host check, so the WrongProxyIpException
                // raised here comes after the settings have been read.
                if (!ProxySocket.IsValidHost(proxySettings.HostAddress))
                {
                    throw new WrongProxyIpException();
                }
                // The test socket waits up to 60000 ms, that is 60 seconds, independent of the
                // SFTP TimeOut property.
                var proxySocket = new ProxySocket(proxy) { Timeout = 60000 };
                proxySocket.Connect(proxySettings.HostAddress, proxySettings.Port);
                proxySocket.Close();
            }
            catch (ProxySocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
        }

        private static Proxy ConfigureProxyObject(IProxySettings proxySettings)
        {
            ProxyType proxyType = ProxyType.None;
            // Connection types not listed, such as WithoutProxy, leave the type as ProxyType.None.
            switch (proxySettings.ConnectionType)
            {
                case ProxyConnectionType.Socks4:
                    proxyType = ProxyType.Socks4;
                    break;
                case ProxyConnectionType.Socks5:
                    proxyType = ProxyType.Socks5;
                    break;
                case ProxyConnectionType.Http:
                    proxyType = ProxyType.HttpConnect;
                    break;
            }
            var proxy = new Proxy(proxyType, proxySettings.HostAddress, proxySettings.Port);
            // Credentials are attached only when authentication is required; otherwise the proxy
            // is used without credentials.
            if (proxySettings.IsAuthenticationRequired)
            {
                proxy.Credentials = new NetworkCredential(proxySettings.UserName, proxySettings.Password);
            }
            return proxy;
        }

        private void SetProxy(IProxySettings proxySettings)
        {
            // A null or WithoutProxy setting leaves the client's current proxy untouched instead
            // of clearing it.
            if (proxySettings != null && proxySettings.ConnectionType != ProxyConnectionType.WithoutProxy)
            {
                _sftp.Proxy = ConfigureProxyObject(proxySettings);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: anonymous credentials first, then password only, then
        /// public key only, then both methods together.
        /// </summary>
        private void AuthenticateClient(IFtpConnectionSettings connectionSettings)
        {
            if (connectionSettings.UseAnonymousCredential)
            {
                // Anonymous login sends the literal user name and password "anonymous" and ignores
                // the SFTP authentication flags.
                _sftp.Login("anonymous", "anonymous");
                return;
            }

            if (IsSupportedPasswordAuthenticationOnly(connectionSettings))
            {
                _sftp.Login(connectionSettings.UserName, connectionSettings.Password);
                return;
            }

            // The private key is loaded before the key-only and dual checks; if reading the key
            // file throws FileNotFoundException or UnauthorizedAccessException,
            // HandleOpenConnectionError turns that into a private-key exception. If neither
            // authentication flag is set, the key is still loaded but no login call is made.
            var privateKey = ConfigureSshPrivateKey(connectionSettings.SftpSettings);
            if (IsSupportedPublicKeyAuthenticationOnly(connectionSettings))
            {
                _sftp.Login(connectionSettings.UserName, privateKey);
                return;
            }
            if (IsSupportedDualAuthenticationTypes(connectionSettings))
            {
                // Passes both the password and the key so the server can ask for both methods in
                // one login.
                _sftp.Login(connectionSettings.UserName, connectionSettings.Password, privateKey);
            }
        }

        private static bool IsSupportedPasswordAuthenticationOnly(IFtpConnectionSettings settings)
        {
            return settings.SftpSettings.UsePasswordAuthentication
                && !settings.SftpSettings.UsePublicKeyAuthentication;
        }

        private static SshPrivateKey ConfigureSshPrivateKey(ISftpSettings settings)
        {
            return new SshPrivateKey(settings.PrivateKeyLocation, settings.PrivateKeyPassword);
        }

        private static bool IsSupportedPublicKeyAuthenticationOnly(IFtpConnectionSettings settings)
        {
            return !settings.SftpSettings.UsePasswordAuthentication
                && settings.SftpSettings.UsePublicKeyAuthentication;
        }

        private static bool IsSupportedDualAuthenticationTypes(IFtpConnectionSettings settings)
        {
            return settings.SftpSettings.UsePasswordAuthentication
                   && settings.SftpSettings.UsePublicKeyAuthentication;
        }

        /// <summary>
        /// Checks types in order and converts the first match; ArgumentException, SftpException and
        /// SocketException are converted together with the proxy settings so the result can reflect
        /// the proxy in use. Any other exception is rethrown as it is.
        /// </summary>
        private void HandleOpenConnectionError(Exception exception, IFtpConnectionSettings ftpConnectionSettings)
        {
            if (exception is ArgumentException)
            {
                throw _exceptionConverter.Convert(exception as ArgumentException, ftpConnectionSettings.ProxySetting);
            }
            if (exception is SftpException)
            {
                throw _exceptionConverter.Convert(exception as SftpException, ftpConnectionSettings.ProxySetting);
            }
            if (exception is SocketException)
            {
                throw _exceptionConverter.Convert(exception as SocketException, ftpConnectionSettings.ProxySetting);
            }
            // These two exceptions are taken to come from loading the private key file, which is
            // the only file access in the open path.
            if (exception is FileNotFoundException)
            {
                throw new PrivateKeyNotFoundException();
            }
            if (exception is UnauthorizedAccessException)
            {
                throw new PrivateKeyNotAccessibleException();
            }
            throw exception;
        }

        /// <summary>
        /// Resumes by using resumeOffset as both the local read position and the remote write
        /// position; length -1 tells Rebex to send the rest of the file. Unlike UploadFile, it does
        /// not call SetTransferType, so the last transfer type set stays in effect.
        /// </summary>
        public void ResumeFileUpload(string localPath, string remotePath, long resumeOffset)
        {
            try
            {
                IsBusy = true;
                _sftp.PutFile(ConvertToFtpPathFormat(localPath), ConvertToFtpPathFormat(remotePath),
                    resumeOffset, resumeOffset, -1L);
            }
            catch (Exception ex)
            {
                HandleExceptionWhenFileTransfer(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void UploadMobileFile(string localPath, string remotePath)
        {
        }

        public void ResumeMobileFileUpload(string localPath, string remotePath, long resumeOffset)
        {
        }

        /// <summary>
        /// Always throws: socket and Rebex errors are converted, a ThreadInterruptedException
        /// becomes OperationAbortedException with an empty message, and anything else, including
        /// ArgumentOutOfRangeException from GetTransferTypeForPath, is rethrown.
        /// </summary>
        private void HandleExceptionWhenFileTransfer(Exception exception)
        {
            if (exception is SocketException)
            {
                throw _exceptionConverter.Convert(exception as SocketException);
            }
            if (exception is SftpException)
            {
                throw _exceptionConverter.Convert(exception as SftpException);
            }
            if (exception is ThreadInterruptedException)
            {
                throw new OperationAbortedException(string.Empty);
            }
            throw exception;
        }

        public void UploadFile(string localPath, string remotePath)
        {
            try
            {
                IsBusy = true;
                // The transfer mode is chosen from the local path before the upload starts.
                SetTransferType(localPath);
                _sftp.PutFile(ConvertToFtpPathFormat(localPath), ConvertToFtpPathFormat(remotePath));
            }
            catch (Exception ex)
            {
                HandleExceptionWhenFileTransfer(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void SetTransferType(string path)
        {
            // Without transfer mode settings, the client keeps whatever transfer type it already
            // has.
            if (_transferModeSettings == null)
            {
                return;
            }
            var transferType = GetTransferTypeForPath(path);
            // The client's transfer type is assigned only when it differs from the one required.
            if (_sftp.TransferType != transferType)
            {
                _sftp.TransferType = transferType;
            }
        }

        private SftpTransferType GetTransferTypeForPath(string path)
        {
            var transferMode = _transferModeSettings.GetTransferMode(path);
            switch (transferMode)
            {
                case TransferModes.Binary:
                    return SftpTransferType.Binary;
                case TransferModes.Ascii:
                    return SftpTransferType.Ascii;
                default:
                    // A mode other than Binary or Ascii stops the transfer before any data moves.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private static string ConvertToFtpPathFormat(string str)
        {
            // Replaces every occurrence of Constants.PathSeparatorSlash with
            // Constants.SftpPathSeparatorBackSlash; the operations below apply the same
            // replacement inline.
            return str.Replace(Constants.PathSeparatorSlash, Constants.SftpPathSeparatorBackSlash);
        }

        public void DownloadFile(string remotePath, string localPath)
        {
            try
            {
                IsBusy = true;
                // The transfer mode for a download is also looked up from the local path, not the
                // remote one.
                SetTransferType(localPath);
                _sftp.GetFile(ConvertToFtpPathFormat(remotePath), ConvertToFtpPathFormat(localPath));
            }
            catch (Exception ex)
            {
                HandleExceptionWhenFileTransfer(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void ResumeFileDownload(string remotePath, string localPath, long resumeOffset)
        {
            try
            {
                IsBusy = true;
                // Same offset rules as ResumeFileUpload: resumeOffset is used as both the remote
                // read position and the local write position, with -1 meaning read to the end, and
                // the transfer type is not reset.
                _sftp.GetFile(ConvertToFtpPathFormat(remotePath), ConvertToFtpPathFormat(localPath), resumeOffset, resumeOffset, -1L);
            }
            catch (Exception ex)
            {
                HandleExceptionWhenFileTransfer(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Does not set IsBusy, so it can be called while a transfer holds IsBusy; only
        /// SftpException is converted.
        /// </summary>
        public void AbortTransfer()
        {
            try
            {
                _sftp.AbortTransfer();
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Follows the common pattern: set IsBusy, rewrite the separators, make one client call,
        /// convert socket and Rebex errors, and clear IsBusy in finally even when an exception is
        /// thrown.
        /// </summary>
        public bool IsDirectoryExists(string path)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.PathSeparatorSlash, Constants.SftpPathSeparatorBackSlash);
                return _sftp.DirectoryExists(path);
            }
            catch (SocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void DeleteDirectoryRecursively(string path)
        {
            DeleteFileOrDirectory(path, Rebex.IO.TraversalMode.Recursive);
        }

        /// <summary>
        /// Shared by both delete methods; Recursive removes the directory together with its
        /// contents, while NonRecursive removes only the entry at the path.
        /// </summary>
        private void DeleteFileOrDirectory(string path, Rebex.IO.TraversalMode traversalMode)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.PathSeparatorSlash, Constants.SftpPathSeparatorBackSlash);
                _sftp.Delete(path, traversalMode);
            }
            catch (SocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void DeleteDirectory(string path)
        {
            DeleteFileOrDirectory(path, Rebex.IO.TraversalMode.NonRecursive);
        }

        public void CreateDirectory(string path)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.PathSeparatorSlash, Constants.SftpPathSeparatorBackSlash);
                _sftp.CreateDirectory(path);
            }
            catch (SocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void Rename(string fromPath, string toPath)
        {
            try
            {
                IsBusy = true;
                fromPath = fromPath.Replace(Constants.PathSeparatorSlash, Constants.SftpPathSeparatorBackSlash);
                toPath = toPath.Replace(Constants.PathSeparatorSlash, Constants.SftpPathSeparatorBackSlash);
                _sftp.Rename(fromPath, toPath);
            }
            catch (SocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The listing is converted after the finally block, so IsBusy is already false while items
        /// are being built; the path passed on is the rewritten one.
        /// </summary>
        public Collection<IFileSystemItem> GetDirectoryListing(string path)
        {
            Rebex.IO.FileSystemItemCollection lstItems;
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.PathSeparatorSlash, Constants.SftpPathSeparatorBackSlash);
                lstItems = _sftp.GetList(path);
            }
            catch (SocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            finally
            {
                IsBusy = false;
            }

            return ConvertToRemoteItems(lstItems, path);
        }

        private static Collection<IFileSystemItem> ConvertToRemoteItems(Rebex.IO.FileSystemItemCollection lstItems, string path)
        {
            Collection<IFileSystemItem> remoteItemsCollection = new Collection<IFileSystemItem>();
            // Each entry is cast to SftpItem; an empty listing gives an empty collection, never
            // null.
            foreach (Rebex.Net.SftpItem item in lstItems)
            {
                remoteItemsCollection.Add(ConvertToRemoteItem(item, path));
            }
            return remoteItemsCollection;
        }

        private static IFileSystemItem ConvertToRemoteItem(Rebex.Net.SftpItem item, string path)
        {
            // The separator replacement is applied again to the combined path, so any
            // Constants.PathSeparatorSlash that Path.Combine adds is replaced as well.
            var combinedPath = DSUtilities.IO.FileSystemUtilities.Path.Combine(path, item.Name);
            string fullPath = combinedPath.Replace(Constants.PathSeparatorSlash, Constants.SftpPathSeparatorBackSlash);
            // Rebex permission flags are passed on as their integer value to UnixFilePermissions,
            // and each item is marked as a remote FTP item.
            return new FileSystemItem(item.Name, fullPath, item.IsDirectory, item.Length,
                item.Modified, item.CreationTime, item.LastAccessTime,
                new UnixFilePermissions((int)item.Permissions))
                {
                    IsFtpItem = true,
                    IsSymlink = item.IsLink
                };
        }

        public bool IsFileExists(string path)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.PathSeparatorSlash, Constants.SftpPathSeparatorBackSlash);
                return _sftp.FileExists(path);
            }
            catch (SocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void DeleteFile(string path)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.PathSeparatorSlash, Constants.SftpPathSeparatorBackSlash);
                _sftp.DeleteFile(path);
            }
            catch (SocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public long GetFileSize(string path)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.PathSeparatorSlash, Constants.SftpPathSeparatorBackSlash);
                return _sftp.GetFileLength(path);
            }
            catch (SocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public DateTime GetFileLastModifiedDateTime(string path)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.PathSeparatorSlash, Constants.SftpPathSeparatorBackSlash);
                return _sftp.GetFileDateTime(path);
            }
            catch (SocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Returns without pinging if another operation currently has IsBusy set, and otherwise
        /// sends a keep-alive on the SSH session, holding IsBusy itself while it does.
        /// </summary>
        public void KeepAlive()
        {
            if (IsBusy)
            {
                return;
            }
            try
            {
                IsBusy = true;
                _sftp.Session.KeepAlive();
            }
            catch (SocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Rebex errors raised while disconnecting are converted; other exceptions pass through.
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                _sftp.Disconnect();
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Changes the server-side working directory; GetDirectorySize and
        /// GetDirLastModifiedDateTime call this as a side effect.
        /// </summary>
        public void ChangeWorkingDirectory(string path)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.PathSeparatorSlash, Constants.SftpPathSeparatorBackSlash);
                _sftp.ChangeDirectory(path);
            }
            catch (SocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Adds up file sizes under a directory recursively, going depth-first into each
        /// subdirectory. For example, a directory holding files of 10 and 20 bytes and a
        /// subdirectory holding one 5-byte file gives 5 + 30 = 35. Because each level changes the
        /// working directory, the session is left in the last directory visited.
        /// </summary>
        public long GetDirectorySize(string remoteDirPath)
        {
            ICollection<IFileSystemItem> remoteItemsCollection = GetRemoteItems(remoteDirPath);
            if (remoteItemsCollection == null)
            {
                return 0;
            }
            long totalDirectorySize = 0;
            foreach (IFileSystemItem innerRemoteDir in remoteItemsCollection.Where(item=>item.IsDirectory))
            {
                // Child paths are built by appending Constants.SftpPathSeparatorBackSlash and the
                // item name to the path as it was given.
                string innerRemoteDirPath = remoteDirPath + Constants.SftpPathSeparatorBackSlash + innerRemoteDir.Name;
                totalDirectorySize += GetDirectorySize(innerRemoteDirPath);
            }
            totalDirectorySize += SumFileSizesInFolder(remoteItemsCollection);
            return totalDirectorySize;
        }

        private ICollection<IFileSystemItem> GetRemoteItems(string remoteDirPath)
        {
            // The working directory is changed before the listing, so a missing directory fails in
            // ChangeWorkingDirectory.
            ChangeWorkingDirectory(remoteDirPath);
            return GetDirectoryListing(remoteDirPath);
        }

        private static long SumFileSizesInFolder(IEnumerable<IFileSystemItem> remoteItemsCollection)
        {
            // Only non-directory items are counted; a folder with no files adds 0.
            return remoteItemsCollection.Where(item => !item.IsDirectory).Sum(item => item.Size);
        }

        public void SetFtpMode(FtpMode ftpMode)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Lists dirPath, which also changes the working directory to it, and returns the modified
        /// time of the entry whose name matches dirName exactly; if no entry matches, First throws
        /// InvalidOperationException, and that exception is not converted.
        /// </summary>
        public DateTime? GetDirLastModifiedDateTime(string dirPath, string dirName)
        {
            ICollection<IFileSystemItem> remoteItems = GetRemoteItems(dirPath);
            return remoteItems.First(item => item.Name == dirName).ModifiedTime;
        }

        public void SetFileLastModifiedDateTime(string remotePath, DateTime? newDateTime)
        {
            // A null time does nothing; the remote path is used without separator rewriting.
            if (newDateTime != null)
            {
                try
                {
                    _sftp.SetFileDateTime(remotePath, (DateTime)newDateTime);
                }
                catch (Rebex.Net.SftpException e)
                {
                    // A missing file is ignored quietly; any other Rebex error is rethrown
                    // unconverted with its stack intact.
                    if (e.Code != SftpErrorCode.NoSuchFile)
                    {
                        throw;
                    }
                }
            }
        }

        public void SetUnixFilePermissions(IFileSystemItem item, UnixFilePermissions permissions)
        {
            // The integer permission value is cast straight to Rebex flags, and only the
            // Permissions attribute is filled in, so it is the only attribute sent to the server.
            var sftpPermissions = (SftpPermissions)permissions.GetPermissionsInt();
            var attributes = new SftpAttributes {Permissions = sftpPermissions};
            try
            {
                // Uses the item's FullPath as it stands and leaves IsBusy unchanged; errors go
                // through the file-transfer handler, so they are converted or rethrown the same
                // way.
                _sftp.SetAttributes(item.FullPath, attributes);
            }
            catch (Exception ex)
            {
                HandleExceptionWhenFileTransfer(ex);
            }
        }

        /// <summary>
        /// Handlers are detached before the client is disposed, so events from the client no longer
        /// reach this object once disposal starts.
        /// </summary>
        public void Dispose()
        {
            IsBusy = false;
            UnsubscribeFromEvents();
            _sftp.Dispose();
        }

        private void UnsubscribeFromEvents()
        {
            if (_sftp == null)
            {
                return;
            }

            _sftp.FingerprintCheck -= OnFingerprintCheck;
            _sftp.TransferProgressChanged -= OnSftpTransferProgressChanged;
            _sftp.CommandSent -= OnSftpCommandSent;
            _sftp.ResponseRead -= OnSftpResponseRead;
        }

        public string GetCurrentDirectory()
        {
            // Returns the client's current directory directly, with no exception conversion.
            return _sftp.GetCurrentDirectory();
        }

        /// <summary>
        /// Tests the proxy from the given settings and then disconnects, which also closes any
        /// session that is already open; these settings are not stored as FtpConnectionSettings.
        /// </summary>
        public void CheckProxySettings(IFtpConnectionSettings settings)
        {
            try
            {
                ReviewProxySettings(settings.ProxySetting);
                CloseConnection();
            }
            catch (SftpException ex)
            {
                throw _exceptionConverter.Convert(ex, settings.ProxySetting);
            }
            catch (SocketException ex)
            {
                throw _exceptionConverter.Convert(ex, settings.ProxySetting);
            }
        }

        public void Move(string fromPath, string toPath)
        {
            // A move is carried out as a server-side rename, with the same path rewriting and
            // error conversion.
            Rename(fromPath, toPath);
        }

        public void CopyToAnotherServer(IFtpComponent destFtpComponent, string srcFileFullPath,
            string destFileFullPath)
        {
            throw new NotSupportedException("CopyToAnotherServer is not yet supported");
        }

        /// <summary>
        /// Only replaces the stored settings; an open connection is not changed until
        /// OpenConnection is called again.
        /// </summary>
        public void UpdateFtpConnectionSettings(IFtpConnectionSettings settings)
        {
            FtpConnectionSettings = settings;
        }

        public bool IsToUsePassiveMode()
        {
            throw new NotImplementedException();
        }

        public bool IsCrcChecksumSupported()
        {
            throw new NotImplementedException();
        }

        public string GetRemoteCrcChecksum(string filePath)
        {
            throw new NotImplementedException();
        }

        public string GetLocalCrcChecksum(string filePath)
        {
            throw new NotImplementedException();
        }

        public bool IsFtpReady()
        {
            // Reads the client's cached state, which is cheaper than IsConnectionOpen but does not
            // query the connection.
            return _sftp.State == SftpState.Connected;
        }

        public bool IsAppendSupported()
        {
            // Always reports append as supported, which matches the offset-based resume methods
            // above.
            return true;
        }

        public bool IsSDCardAvailable()
        {
            throw new NotImplementedException();
        }

        public bool IsSDCardPermission()
        {
            throw new NotImplementedException();
        }

        public bool RequestSDCardPermission()
        {
            throw new NotImplementedException();
        }

        public bool IsAndroidVersionSupportSDCard()
        {
            throw new NotImplementedException();
        }

        public bool SendGeneralInformation(string info)
        {
            return false;
        }

        public bool InformTransferManuallyStopped(string filename)
        {
            return false;
        }

        public void SendFileSize(ulong totalBytesToTransfer, string destinationPath)
        {
            throw new NotImplementedException();
        }
    }
}
#pragma warning restore 612
