// Replaces the commercial Rebex library's SFTP client with the members RebexFtpComponent calls.
// It hands its work on to SSH.NET's SftpClient; SSH.NET's failures come out as SftpException with
// the message fragments that ExceptionConverter looks for.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace Rebex.Net
{
    public class Sftp : IDisposable
    {
        private SftpClient _client;
        private string _host;
        private int _port;
        private bool _fingerprintRejected;
        private volatile bool _abortRequested;

        public event EventHandler<SshFingerprintEventArgs> FingerprintCheck;
        public event EventHandler<SftpTransferProgressChangedEventArgs> TransferProgressChanged;
        /// <summary>
        /// This stub never raises CommandSent or ResponseRead, so handlers attached for logging get
        /// nothing, unlike Rebex, which reports each SFTP command and response.
        /// </summary>
        public event EventHandler<SftpCommandSentEventArgs> CommandSent;
        public event EventHandler<SftpResponseReadEventArgs> ResponseRead;

        public Proxy Proxy { get; set; } = new Proxy();
        public int Timeout { get; set; } = 60000;
        /// <summary>
        /// Nothing in this stub reads TransferType, so every transfer copies bytes as they are,
        /// while Rebex converts line endings in Ascii mode.
        /// </summary>
        public SftpTransferType TransferType { get; set; }
        /// <summary>
        /// Rebex's Session gives the SSH session underneath the client, while this stub gives the
        /// Sftp object itself.
        /// </summary>
        public Sftp Session => this;
        /// <summary>
        /// Only Login creates the SSH client, so after Connect alone this reports Disconnected,
        /// whereas Rebex reports Connected once Connect returns.
        /// </summary>
        public SftpState State => _client != null && _client.IsConnected ? SftpState.Connected : SftpState.Disconnected;

        public SftpServerType ServerType
        {
            get
            {
                var root = _client?.WorkingDirectory ?? string.Empty;
                return root.StartsWith("/") ? SftpServerType.Unix : root.Contains(":") ? SftpServerType.Windows : SftpServerType.Unknown;
            }
        }

        #region Connection

        // Checks that the server (or the proxy) answers; the SSH session starts with Login.
        public void Connect(string serverName, int serverPort)
        {
            try
            {
                var socket = new ProxySocket(Proxy) { Timeout = Timeout };
                socket.Connect(serverName, serverPort);
                socket.Close();
            }
            catch (ProxySocketException ex)
            {
                throw new SftpException(ex.Message, (NetworkSessionExceptionStatus)ex.Status, SftpErrorCode.None, ex);
            }

            _host = serverName;
            _port = serverPort;
        }

        public void Login(string userName, string password)
        {
            Login(userName, new PasswordAuthenticationMethod(userName, password));
        }

        public void Login(string userName, SshPrivateKey privateKey)
        {
            Login(userName, new PrivateKeyAuthenticationMethod(userName, privateKey.KeyFile));
        }

        public void Login(string userName, string password, SshPrivateKey privateKey)
        {
            Login(userName, new PasswordAuthenticationMethod(userName, password),
                new PrivateKeyAuthenticationMethod(userName, privateKey.KeyFile));
        }

        private void Login(string userName, params AuthenticationMethod[] methods)
        {
            var proxyType = (ProxyTypes)Enum.Parse(typeof(ProxyTypes), Proxy.ProxyType == ProxyType.HttpConnect ? "Http" : Proxy.ProxyType.ToString());
            var info = new ConnectionInfo(_host, _port, userName, proxyType, Proxy.Host, Proxy.Port,
                Proxy.Credentials?.UserName, Proxy.Credentials?.Password, methods)
            {
                Timeout = TimeSpan.FromMilliseconds(Timeout)
            };
            _client?.Dispose();
            _client = new SftpClient(info) { OperationTimeout = TimeSpan.FromMilliseconds(Timeout) };
            _client.HostKeyReceived += OnHostKeyReceived;
            _fingerprintRejected = false;
            Run(() => _client.Connect());
        }

        /// <summary>
        /// SSH.NET raises this while Login connects, so FingerprintCheck handlers run during Login
        /// here and not during Connect, where Rebex checks the host key.
        /// </summary>
        private void OnHostKeyReceived(object sender, HostKeyEventArgs e)
        {
            var args = new SshFingerprintEventArgs("SHA256:" + e.FingerPrintSHA256);
            FingerprintCheck?.Invoke(this, args);
            e.CanTrust = args.Accept;
            _fingerprintRejected = !args.Accept;
        }

        public ConnectionState GetConnectionState()
        {
            return new ConnectionState(State == SftpState.Connected);
        }

        public void KeepAlive()
        {
            Run(() => _client.SendKeepAlive());
        }

        public void Disconnect()
        {
            Run(() => _client?.Disconnect());
        }

        public void Dispose()
        {
            _client?.Dispose();
            _client = null;
        }

        #endregion

        #region Directories and files

        public string GetCurrentDirectory()
        {
            return Run(() => _client.WorkingDirectory);
        }

        public void ChangeDirectory(string path)
        {
            Run(() => _client.ChangeDirectory(path));
        }

        public Rebex.IO.FileSystemItemCollection GetList(string path)
        {
            var list = new Rebex.IO.FileSystemItemCollection();
            list.AddRange(Run(() => _client.ListDirectory(path)).Where(f => f.Name != "." && f.Name != "..").Select(ToItem));
            return list;
        }

        public bool FileExists(string path)
        {
            return Run(() => IsDirectory(path) == false);
        }

        public bool DirectoryExists(string path)
        {
            return Run(() => IsDirectory(path) == true);
        }

        // Whether the item is a directory; null where nothing stands at the path.
        private bool? IsDirectory(string path)
        {
            try
            {
                return _client.Get(path).IsDirectory;
            }
            catch (SftpPathNotFoundException)
            {
                return null;
            }
        }

        public long GetFileLength(string path)
        {
            return Run(() => _client.Get(path).Length);
        }

        public DateTime GetFileDateTime(string path)
        {
            return Run(() => _client.GetLastWriteTime(path));
        }

        public void SetFileDateTime(string path, DateTime dateTime)
        {
            Run(() => _client.SetLastWriteTime(path, dateTime));
        }

        public void SetAttributes(string path, SftpAttributes attributes)
        {
            if (attributes.Permissions.HasValue)
            {
                var octal = Convert.ToString((int)attributes.Permissions.Value & 0x1FF, 8);
                Run(() => _client.ChangePermissions(path, short.Parse(octal)));
            }
        }

        public void CreateDirectory(string path)
        {
            Run(() => _client.CreateDirectory(path));
        }

        public void DeleteFile(string path)
        {
            Run(() => GetEntry(path).Delete());
        }

        public void Rename(string fromPath, string toPath)
        {
            Run(() => _client.RenameFile(fromPath, toPath));
        }

        public void Delete(string path, Rebex.IO.TraversalMode traversalMode)
        {
            Run(() => Delete(GetEntry(path), traversalMode == Rebex.IO.TraversalMode.Recursive));
        }

        // Removes the item itself, a link as the link (its listing's path is not resolved to the target).
        private void Delete(ISftpFile item, bool recursive)
        {
            if (item.IsDirectory && recursive)
            {
                foreach (var child in _client.ListDirectory(item.FullName).Where(f => f.Name != "." && f.Name != ".."))
                {
                    Delete(child, true);
                }
            }

            item.Delete();
        }

        // The item as its folder lists it: SSH.NET's calls by path resolve a link to its target first.
        private ISftpFile GetEntry(string path)
        {
            var slash = path.LastIndexOf('/');
            var folder = slash < 0 ? "." : slash == 0 ? "/" : path.Substring(0, slash);
            var name = path.Substring(slash + 1);
            return _client.ListDirectory(folder).FirstOrDefault(f => f.Name == name) ?? _client.Get(path);
        }

        // SSH.NET's Open sends a relative path as given, and the server takes it from the login folder.
        private string GetFullPath(string path)
        {
            return path.StartsWith("/") ? path : _client.WorkingDirectory.TrimEnd('/') + "/" + path;
        }

        #endregion

        #region Transfers

        public long PutFile(string localPath, string remotePath)
        {
            return PutFile(localPath, remotePath, 0, 0, -1);
        }

        public long PutFile(string localPath, string remotePath, long remoteOffset, long localOffset, long length)
        {
            return Run(() =>
            {
                using (var local = File.OpenRead(localPath))
                using (var remote = _client.Open(GetFullPath(remotePath), remoteOffset > 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write))
                {
                    local.Seek(localOffset, SeekOrigin.Begin);
                    remote.Seek(remoteOffset, SeekOrigin.Begin);
                    return Copy(local, remote, length);
                }
            });
        }

        public long GetFile(string remotePath, string localPath)
        {
            return GetFile(remotePath, localPath, 0, 0, -1);
        }

        public long GetFile(string remotePath, string localPath, long remoteOffset, long localOffset, long length)
        {
            return Run(() =>
            {
                using (var remote = _client.Open(GetFullPath(remotePath), FileMode.Open, FileAccess.Read))
                using (var local = new FileStream(localPath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    remote.Seek(remoteOffset, SeekOrigin.Begin);
                    local.SetLength(localOffset);
                    local.Seek(localOffset, SeekOrigin.Begin);
                    return Copy(remote, local, length);
                }
            });
        }

        public void AbortTransfer()
        {
            _abortRequested = true;
        }

        private long Copy(Stream source, Stream target, long length)
        {
            _abortRequested = false;
            return StreamCopy.Copy(source, target, length,
                total => TransferProgressChanged?.Invoke(this, new SftpTransferProgressChangedEventArgs(total)),
                () => _abortRequested ? new SftpException("The operation has been aborted.", NetworkSessionExceptionStatus.OperationAborted) : null);
        }

        #endregion

        #region Errors

        private void Run(Action action)
        {
            Run(() => { action(); return true; });
        }

        private T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (SftpPathNotFoundException ex)
            {
                throw new SftpException("No such file: " + ex.Message, NetworkSessionExceptionStatus.ProtocolError, SftpErrorCode.NoSuchFile, ex);
            }
            catch (SftpPermissionDeniedException ex)
            {
                throw new SftpException(ex.Message, NetworkSessionExceptionStatus.ProtocolError, SftpErrorCode.PermissionDenied, ex);
            }
            catch (SshAuthenticationException ex)
            {
                throw new SftpException("Authentication failed: " + ex.Message, NetworkSessionExceptionStatus.ProtocolError, SftpErrorCode.None, ex);
            }
            catch (SshConnectionException ex) when (_fingerprintRejected)
            {
                throw new SftpException("The server's fingerprint was rejected by the verifier.", NetworkSessionExceptionStatus.ProtocolError,
                    SftpErrorCode.None, ex);
            }
            catch (SshOperationTimeoutException ex)
            {
                throw new SftpException(ex.Message, NetworkSessionExceptionStatus.ConnectionTimeout, SftpErrorCode.None, ex);
            }
            catch (SocketException ex)
            {
                throw new SftpException(ex.Message, ex.SocketErrorCode == SocketError.HostNotFound
                    ? NetworkSessionExceptionStatus.NameResolutionFailure
                    : NetworkSessionExceptionStatus.ConnectFailure, SftpErrorCode.None, ex);
            }
            catch (SshException ex)
            {
                throw new SftpException(ex.Message, NetworkSessionExceptionStatus.ProtocolError, SftpErrorCode.Failure, ex);
            }
        }

        private static SftpItem ToItem(ISftpFile file)
        {
            return new SftpItem
            {
                Name = file.Name,
                IsDirectory = file.IsDirectory,
                IsLink = file.IsSymbolicLink,
                Length = file.Length,
                Modified = file.LastWriteTime,
                LastAccessTime = file.LastAccessTime,
                Permissions = (SftpPermissions)Mode(file)
            };
        }

        private static int Mode(ISftpFile file)
        {
            var bits = new[]
            {
                file.OthersCanExecute, file.OthersCanWrite, file.OthersCanRead,
                file.GroupCanExecute, file.GroupCanWrite, file.GroupCanRead,
                file.OwnerCanExecute, file.OwnerCanWrite, file.OwnerCanRead
            };
            return bits.Select((set, bit) => set ? 1 << bit : 0).Sum();
        }

        #endregion
    }
}
