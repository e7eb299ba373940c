// Replaces the commercial Rebex library's FTP client with the members RebexFtpComponent calls.
// It hands its work on to FluentFTP's FtpClient (and its SOCKS and HTTP proxy clients); replies
// and traffic are the server's own, and FluentFTP's failures come out as Rebex.Net exceptions.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Exceptions;
using FluentFTP.Proxy.SyncProxy;
using Rebex.Security.Certificates;

namespace Rebex.Net
{
    public class Ftp : IFtp, IDisposable
    {
        private FtpClient _client;
        private FtpReply _lastReply;
        private string _serverName;
        private string _acceptedCertificate;
        private bool _certificateRejected;
        private volatile bool _abortRequested;

        public event EventHandler<FtpTransferProgressChangedEventArgs> TransferProgressChanged;
        public event EventHandler<FtpCommandSentEventArgs> CommandSent;
        public event EventHandler<FtpResponseReadEventArgs> ResponseRead;
        public event EventHandler<SslCertificateValidationEventArgs> ValidatingCertificate;

        public FtpSettings Settings { get; } = new FtpSettings();
        public FtpProxy Proxy { get; set; } = new FtpProxy();
        public int Timeout { get; set; } = 60000;
        public bool Passive { get; set; } = true;
        public FtpTransferType TransferType { get; set; }
        public FtpExtensions EnabledExtensions { get; set; } // MLSD lists no links: LIST unless enabled
        public FtpState State { get; private set; }
        public bool IsBusy => State != FtpState.Disconnected && State != FtpState.Ready;

        #region Connection

        public void Connect(string serverName, int serverPort)
        {
            Connect(serverName, serverPort, FtpEncryptionMode.None);
        }

        public void Connect(string serverName, int serverPort, SslMode security)
        {
            Connect(serverName, serverPort, security == SslMode.Implicit ? FtpEncryptionMode.Implicit : FtpEncryptionMode.Explicit);
        }

        private void Connect(string serverName, int serverPort, FtpEncryptionMode encryption)
        {
            if (string.IsNullOrEmpty(serverName))
            {
                throw new ArgumentException("The server name is empty.", nameof(serverName));
            }

            _client?.Dispose();
            _client = CreateClient(serverName, serverPort);
            _client.Credentials = null; // Login is a step of its own
            _client.Config.EncryptionMode = encryption;
            _client.Config.ConnectTimeout = _client.Config.ReadTimeout = Timeout;
            _client.Config.DataConnectionConnectTimeout = _client.Config.DataConnectionReadTimeout = Timeout;
            _client.LegacyLogger = OnLog;
            _client.ValidateCertificate += OnValidateCertificate;
            _serverName = serverName;
            _acceptedCertificate = null;
            _certificateRejected = false;
            Run(FtpState.Processing, () =>
            {
                if (Proxy.ProxyType == ProxyType.None)
                {
                    Dns.GetHostAddresses(serverName); // a name that doesn't resolve fails here, as such
                }

                try
                {
                    _client.Connect();
                }
                catch (FtpCommandException ex) when (ex.CompletionCode == "530" && _client.IsConnected)
                {
                    // FluentFTP asks for the working directory last; before Login the server refuses it.
                }
                catch (IOException ex) when (!_client.IsConnected && ex.InnerException == null)
                {
                    throw new FtpException(ex.Message, NetworkSessionExceptionStatus.ConnectFailure, null, ex);
                }

                _client.Credentials = new NetworkCredential(); // none yet; FluentFTP's log masking reads them
            });
        }

        private FtpClient CreateClient(string host, int port)
        {
            var profile = new FtpProxyProfile
            {
                ProxyHost = Proxy.Host,
                ProxyPort = Proxy.Port,
                ProxyCredentials = Proxy.Credentials,
                FtpHost = host,
                FtpPort = port
            };
            switch (Proxy.ProxyType)
            {
                case ProxyType.Socks4:
                    return new Socks4Client(profile);
                case ProxyType.Socks5:
                    return new FtpClientSocks5Proxy(profile);
                case ProxyType.HttpConnect:
                    return new FtpClientHttp11Proxy(profile);
                default:
                    return new FtpClient(host, port);
            }
        }

        // FluentFTP's SOCKS4 client reads 2 of the proxy's 8 reply bytes, and the other 6 only on the
        // control connection; a data connection reads them here, before the data.
        private class Socks4Client : FtpClientSocks4Proxy
        {
            public Socks4Client(FtpProxyProfile profile) : base(profile)
            {
            }

            protected override BaseFtpClient Create()
            {
                return new Socks4Client(Proxy);
            }

            protected override void Connect(FtpSocketStream stream, string host, int port, FtpIpVersion ipVersions)
            {
                base.Connect(stream, host, port, ipVersions);
                stream.ReadExactly(new byte[6]);
            }
        }

        public void Login(string userName, string password)
        {
            Run(FtpState.Processing, () =>
            {
                _client.Credentials = new NetworkCredential(userName, password); // FluentFTP reconnects with them
                var reply = _client.Execute("USER " + userName);
                if (reply.Type == FtpResponseType.PositiveIntermediate)
                {
                    reply = _client.Execute("PASS " + password);
                }

                return ThrowIfFailed(reply);
            });
        }

        public ConnectionState GetConnectionState()
        {
            return new ConnectionState(_client != null && _client.IsConnected);
        }

        public void SendCommand(string command)
        {
            _lastReply = Run(FtpState.Processing, () => _client.Execute(command));
        }

        /// <summary>
        /// SendCommand has already read the reply and kept it, so this reads nothing from the
        /// server and a second call returns the same reply again; in Rebex, SendCommand only sends
        /// and ReadResponse reads the next reply.
        /// </summary>
        public FtpResponse ReadResponse()
        {
            return ToResponse(_lastReply);
        }

        public string GetSystemName()
        {
            return Run(FtpState.Processing, () => ThrowIfFailed(_client.Execute("SYST")).Message);
        }

        public void KeepAlive()
        {
            Run(FtpState.Processing, () => ThrowIfFailed(_client.Execute("NOOP")));
        }

        public void Flush(int timeout)
        {
            _client.Config.ReadTimeout = timeout;
            try
            {
                KeepAlive();
            }
            finally
            {
                _client.Config.ReadTimeout = Timeout;
            }
        }

        public void Abort()
        {
            if (State == FtpState.Sending || State == FtpState.Reading)
            {
                _abortRequested = true;
            }
        }

        public void Disconnect()
        {
            Run(FtpState.Processing, () => _client.Disconnect());
        }

        public void Dispose()
        {
            try
            {
                _client?.Dispose();
            }
            catch (Exception)
            {
                // Disposing also runs from finalizers; a dead connection has nothing left to release.
            }

            _client = null;
            State = FtpState.Disconnected;
        }

        #endregion

        #region Directories and files

        public string GetCurrentDirectory()
        {
            return Run(FtpState.Processing, () => _client.GetWorkingDirectory());
        }

        public void ChangeDirectory(string path)
        {
            Run(FtpState.Processing, () => ThrowIfFailed(_client.Execute("CWD " + path))); // as given: ".." goes up
        }

        public FtpItemCollection GetList()
        {
            var list = new FtpItemCollection();
            list.AddRange(Run(FtpState.Reading, () =>
            {
                ApplyDataConnectionType();
                return _client.GetListing(null, ListOptions | FtpListOption.NoPath); // of the working directory
            }).Select(ToItem));
            return list;
        }

        // LIST unless MLSD is enabled, with "-a" where the settings ask for hidden files.
        private FtpListOption ListOptions
        {
            get
            {
                var options = FtpListOption.Auto;
                if ((EnabledExtensions & FtpExtensions.MachineProcessingList) == 0)
                {
                    options |= FtpListOption.ForceList;
                }

                if (Settings.ForceListHiddenFiles)
                {
                    options |= FtpListOption.AllFiles;
                }

                return options;
            }
        }

        Rebex.IO.FileSystemItem IFtp.GetInfo(string path, bool failIfNotFound)
        {
            var item = Run(FtpState.Processing, () =>
            {
                var info = _client.GetObjectInfo(path);
                if (info == null && failIfNotFound)
                {
                    ThrowIfFailed(_client.LastReply);
                }

                return info;
            });
            return item == null ? null : ToItem(item);
        }

        public bool FileExists(string path)
        {
            return Run(FtpState.Processing, () => _client.FileExists(path));
        }

        public bool DirectoryExists(string path)
        {
            return Run(FtpState.Processing, () => _client.DirectoryExists(path));
        }

        public long GetFileLength(string path)
        {
            return Run(FtpState.Processing, () =>
            {
                var length = _client.GetFileSize(path, -1);
                if (length < 0)
                {
                    ThrowIfFailed(_client.LastReply);
                }

                return length;
            });
        }

        public DateTime GetFileDateTime(string path)
        {
            return Run(FtpState.Processing, () =>
            {
                var modified = _client.GetModifiedTime(path);
                if (modified == DateTime.MinValue)
                {
                    ThrowIfFailed(_client.LastReply);
                }

                return modified;
            });
        }

        public void SetFileDateTime(string path, DateTime dateTime)
        {
            Run(FtpState.Processing, () => _client.SetModifiedTime(path, dateTime));
        }

        public void CreateDirectory(string path)
        {
            Run(FtpState.Processing, () => ThrowIfFailed(_client.Execute("MKD " + path)));
        }

        public void RemoveDirectory(string path)
        {
            Run(FtpState.Processing, () => ThrowIfFailed(_client.Execute("RMD " + path)));
        }

        public void DeleteFile(string path)
        {
            Run(FtpState.Processing, () => _client.DeleteFile(path));
        }

        public void Delete(string path, Rebex.IO.TraversalMode traversalMode)
        {
            if (traversalMode == Rebex.IO.TraversalMode.NonRecursive)
            {
                RemoveDirectory(path);
                return;
            }

            Run(FtpState.Processing, () =>
            {
                ApplyDataConnectionType();
                DeleteTree(path);
            });
        }

        // Deletes the folder's files and links (a link as the link, never through it), its folders, then itself.
        private void DeleteTree(string path)
        {
            foreach (var item in _client.GetListing(path, ListOptions))
            {
                if (item.Type == FtpObjectType.Directory)
                {
                    DeleteTree(item.FullName);
                }
                else
                {
                    ThrowIfFailed(_client.Execute("DELE " + item.FullName));
                }
            }

            ThrowIfFailed(_client.Execute("RMD " + path));
        }

        public void Rename(string fromPath, string toPath)
        {
            Run(FtpState.Processing, () => _client.Rename(fromPath, toPath));
        }

        public void Site(string command)
        {
            Run(FtpState.Processing, () => ThrowIfFailed(_client.Execute("SITE " + command)));
        }

        #endregion

        #region Transfers

        public long PutFile(Stream sourceStream, string remotePath)
        {
            return PutFile(sourceStream, remotePath, 0, -1);
        }

        // Writes length bytes (all where -1) from the stream's position; past offset 0 it appends.
        public long PutFile(Stream sourceStream, string remotePath, long remoteOffset, long length)
        {
            return Transfer(FtpState.Sending, () => remoteOffset > 0
                ? _client.OpenAppend(remotePath, DataType, false)
                : _client.OpenWrite(remotePath, DataType, false), remote => Copy(sourceStream, remote, length));
        }

        public long AppendFile(Stream sourceStream, string remotePath, long length)
        {
            return Transfer(FtpState.Sending, () => _client.OpenAppend(remotePath, DataType, false), remote => Copy(sourceStream, remote, length));
        }

        public long GetFile(string remotePath, string localPath)
        {
            return GetFile(remotePath, localPath, 0, 0);
        }

        public long GetFile(string remotePath, string localPath, long remoteOffset, long localOffset)
        {
            return Transfer(FtpState.Reading, () => _client.OpenRead(remotePath, DataType, remoteOffset, false), remote =>
            {
                using (var target = new FileStream(localPath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    target.SetLength(localOffset);
                    target.Seek(localOffset, SeekOrigin.Begin);
                    return Copy(remote, target, -1);
                }
            });
        }

        // Server to server (FXP): the destination listens, the source connects to it and sends.
        public void CopyToAnotherServer(Ftp destination, string sourcePath, string destinationPath)
        {
            var type = TransferType == FtpTransferType.Ascii ? "TYPE A" : "TYPE I";
            Run(FtpState.Processing, () =>
            {
                ThrowIfFailed(destination._client.Execute(type));
                ThrowIfFailed(_client.Execute(type));
                var passive = ThrowIfFailed(destination._client.Execute("PASV")).Message;
                var address = passive.Substring(passive.IndexOf('(') + 1).TrimEnd(')', '.');
                ThrowIfFailed(_client.Execute("PORT " + address));
                ThrowIfFailed(destination._client.Execute("STOR " + destinationPath));
                ThrowIfFailed(_client.Execute("RETR " + sourcePath));
                ThrowIfFailed(_client.GetReply());
                ThrowIfFailed(destination._client.GetReply());
            });
        }

        // Opens the data stream, copies through it, and reads the server's final reply.
        private long Transfer(FtpState state, Func<Stream> openRemote, Func<Stream, long> copy)
        {
            return Run(state, () =>
            {
                ApplyDataConnectionType();
                _abortRequested = false;
                long total;
                using (var remote = openRemote())
                {
                    try
                    {
                        total = copy(remote);
                    }
                    catch (FtpException) when (_abortRequested)
                    {
                        remote.Dispose();
                        _client.GetReply(); // the aborted transfer's own reply: the next command reads its own
                        throw;
                    }
                }

                ThrowIfFailed(_client.GetReply());
                return total;
            });
        }

        private long Copy(Stream source, Stream target, long length)
        {
            return StreamCopy.Copy(source, target, length,
                total => TransferProgressChanged?.Invoke(this, new FtpTransferProgressChangedEventArgs(total)),
                () => _abortRequested ? new FtpException("The operation has been aborted.", NetworkSessionExceptionStatus.OperationAborted) : null);
        }

        private FtpDataType DataType => TransferType == FtpTransferType.Ascii ? FtpDataType.ASCII : FtpDataType.Binary;

        private void ApplyDataConnectionType()
        {
            _client.Config.DataConnectionType = !Passive
                ? FtpDataConnectionType.PORT
                : Settings.IgnorePassiveModeAddress ? FtpDataConnectionType.PASVEX : FtpDataConnectionType.PASV;
        }

        #endregion

        #region Checksums

        /// <summary>
        /// Reports at most CRC-32, even when the server offers other hashes, whereas Rebex lists
        /// every checksum type the server announces.
        /// </summary>
        public FtpChecksumType[] GetSupportedChecksumTypes()
        {
            return Run(FtpState.Processing, () => _client.HashAlgorithms.HasFlag(FtpHashAlgorithm.CRC) || _client.HasFeature(FtpCapability.XCRC)
                ? new[] { FtpChecksumType.Crc32 }
                : new FtpChecksumType[0]);
        }

        /// <summary>
        /// The type argument is ignored and a CRC is always requested, unlike Rebex, which asks the
        /// server for the requested type.
        /// </summary>
        public string GetRemoteChecksum(FtpChecksumType type, string path)
        {
            return Run(FtpState.Processing, () => _client.GetChecksum(path, FtpHashAlgorithm.CRC).Value);
        }

        /// <summary>
        /// Always CRC-32 as eight upper-case hex digits, whatever type is passed; Rebex computes
        /// the requested type.
        /// </summary>
        public static string CalculateLocalChecksum(FtpChecksumType type, string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var crc = new System.IO.Hashing.Crc32();
                crc.Append(stream);
                return crc.GetCurrentHashAsUInt32().ToString("X8");
            }
        }

        #endregion

        #region Events and errors

        private void OnLog(FtpTraceLevel level, string message)
        {
            if (message.StartsWith("Command:"))
            {
                CommandSent?.Invoke(this, new FtpCommandSentEventArgs(message.Substring(8).Trim()));
            }
            else if (message.StartsWith("Response:"))
            {
                ResponseRead?.Invoke(this, new FtpResponseReadEventArgs(message.Substring(9).Trim()));
            }
        }

        private void OnValidateCertificate(FluentFTP.Client.BaseClient.BaseFtpClient control, FtpSslValidationEventArgs e)
        {
            var certificate = new X509Certificate2(e.Certificate);
            if (e.IsDataConnection && certificate.Thumbprint == _acceptedCertificate)
            {
                e.Accept = true;
                return;
            }

            var intermediates = new X509Certificate2Collection(e.Chain.ChainElements.Select(element => element.Certificate).ToArray());
            var args = new SslCertificateValidationEventArgs(_serverName, new CertificateChain(certificate, intermediates));
            if (ValidatingCertificate == null && e.PolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                args.Accept();
            }

            ValidatingCertificate?.Invoke(this, args);
            e.Accept = args.IsAccepted;
            _certificateRejected = !args.IsAccepted;
            _acceptedCertificate = args.IsAccepted ? certificate.Thumbprint : null;
        }

        private void Run(FtpState state, Action action)
        {
            Run(state, () => { action(); return true; });
        }

        private T Run<T>(FtpState state, Func<T> action)
        {
            State = state;
            try
            {
                return action();
            }
            catch (Exception ex) when (ToRebexException(ex) is Exception converted && converted != ex)
            {
                throw converted;
            }
            finally
            {
                State = _client != null && _client.IsConnected ? FtpState.Ready : FtpState.Disconnected;
            }
        }

        private Exception ToRebexException(Exception ex)
        {
            switch (ex)
            {
                case FtpCommandException command:
                    return new FtpException(command.Message, NetworkSessionExceptionStatus.ProtocolError,
                        new FtpResponse(int.Parse(command.CompletionCode), command.Message), command);
                case SocketException socket:
                    return new FtpException(socket.Message, socket.SocketErrorCode == SocketError.HostNotFound
                        ? NetworkSessionExceptionStatus.NameResolutionFailure
                        : NetworkSessionExceptionStatus.ConnectFailure, null, socket);
                case AuthenticationException tls:
                    return new TlsException(_certificateRejected ? "Server certificate was rejected by the verifier." : tls.Message, tls);
                case TimeoutException timeout:
                    return new FtpException(timeout.Message, NetworkSessionExceptionStatus.Timeout, null, timeout);
                case IOException io when io.InnerException != null:
                    return ToRebexException(io.InnerException);
                case AggregateException aggregate:
                    return ToRebexException(aggregate.InnerException);
                case FluentFTP.Exceptions.FtpException wrapper when wrapper.InnerException != null:
                    return ToRebexException(wrapper.InnerException);
                case FluentFTP.Exceptions.FtpException other:
                    return new FtpException(other.Message, NetworkSessionExceptionStatus.UnclassifiableError, null, other);
                default:
                    return ex;
            }
        }

        private static FtpReply ThrowIfFailed(FtpReply reply)
        {
            if (!reply.Success)
            {
                throw new FtpCommandException(reply);
            }

            return reply;
        }

        private static FtpResponse ToResponse(FtpReply reply)
        {
            return new FtpResponse(int.TryParse(reply.Code, out var code) ? code : 0, reply.Message);
        }

        private static FtpItem ToItem(FtpListItem item)
        {
            return new FtpItem
            {
                Name = item.Name,
                IsDirectory = item.Type == FtpObjectType.Directory,
                IsLink = item.Type == FtpObjectType.Link,
                Length = item.Size,
                Modified = item.Modified == DateTime.MinValue ? (DateTime?)null : item.Modified,
                CreationTime = item.Created == DateTime.MinValue ? (DateTime?)null : item.Created,
                Permissions = item.Chmod > 0 ? (FtpItemPermissions)Convert.ToInt32(item.Chmod.ToString(), 8) : (FtpItemPermissions?)null,
                SymlinkPath = item.LinkTarget
            };
        }

        #endregion
    }
}
