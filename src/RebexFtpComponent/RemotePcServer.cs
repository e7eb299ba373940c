/*
 * Hosts an SFTP server that shares chosen local folders with a single named user. The constructor
 * binds the first port in a fixed list that is not already in use. It then generates an RSA host
 * key, saves it under a per-product folder in local application data and registers it.
 * UpdateUserPreferences rebuilds the user with its password and a virtual file system in which
 * each accessible path is mounted under a readable name. When anything changed, it also stops the
 * server, so StartServer has to be called again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FtpTransferCore;
using FtpTransferCore.FtpComponentContract;
using FtpTransferCore.StringResources;
using Rebex.IO.FileSystem;
using Rebex.Net;
using Rebex.Net.Servers;

namespace RebexFtpComponent
{
    public class RemotePcServer : IRemotePcServer
    {
        private const SshPrivateKeyFormat KeyFormat = SshPrivateKeyFormat.Pkcs8;

        private readonly int _majorProductVersion;
        private readonly string _productName;
        private readonly FileServer _server;
        /// <summary>
        /// UpdateUserPreferences sets this just before AddUser reads it. The comparison in
        /// UpdateUserPreferences runs only once the named user exists, which happens only after an
        /// earlier call has set this list.
        /// </summary>
        private IList<string> _accessiblePaths;

        public RemotePcServer(string productName, int productMajorVersion)
        {
            _productName = productName;
            _majorProductVersion = productMajorVersion;
            _server = new FileServer();
            TryBindServerToConsistentPorts();
            SetKey();
        }

        private void TryBindServerToConsistentPorts()
        {
            // Ports are tried in list order, and the loop breaks after the first successful bind.
            foreach (var port in Constants.RemotePcServerPorts)
            {
                try
                {
                    _server.Bind(port, FileServerProtocol.Sftp);
                }
                catch (InvalidOperationException ex)
                {
                    var innerException = ex.InnerException as System.Net.Sockets.SocketException;
                    // Only an address-in-use socket error moves on to the next port. Any other
                    // failure, or a busy last port, is rethrown to the caller.
                    if (IsPortUnavailable(innerException) && port != Constants.RemotePcServerPorts.Last())
                    {
                        continue;
                    }

                    throw;
                }

                break;
            }
        }

        private static bool IsPortUnavailable(System.Net.Sockets.SocketException exception)
        {
            // Because of the null-conditional, a missing or non-socket inner exception does not
            // count as busy, so it is rethrown.
            return exception?.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse;
        }

        public void StartServer()
        {
            if (!_server.IsRunning)
            {
                _server.Start();
            }
        }

        public void StopServer()
        {
            if (_server.IsRunning)
            {
                _server.Stop();
            }
        }

        public void UpdateUserPreferences(string password, IList<string> accessiblePaths)
        {
            if (_server.Users.Contains(Constants.Name))
            {
                // The first user is taken as the existing one; if anything changed, Clear below
                // removes every user before the rebuilt one is added.
                var user = _server.Users.First();

                var isPasswordChanged = !user.CheckPassword(password);
                // SequenceEqual compares in order, so the same paths in a different order count as
                // a change and rebuild the user.
                var isAccessChanged = !_accessiblePaths.SequenceEqual(accessiblePaths);
                if (isPasswordChanged || isAccessChanged)
                {
                    _server.Users.Clear();
                }
                else
                {
                    return;
                }
            }

            _accessiblePaths = accessiblePaths;
            AddUser(Constants.Name, password);
            // After any change the server is left stopped; callers restart it with StartServer.
            StopServer();
        }

        private void SetKey()
        {
            // Every construction generates a new 3072-bit RSA key, which is saved with an empty
            // password in PKCS#8 format.
            var key = SshPrivateKey.Generate(SshHostKeyAlgorithm.RSA, 3072);
            try
            {
                key.Save(GetPath(), string.Empty, KeyFormat);
            }
            catch (UnauthorizedAccessException)
            {
                // If the main key path is denied, the key is saved to an alternative path built
                // from the same base folder; any other save failure propagates.
                var secondaryPathInCaseOfAccessDenied = string.Format(Constants.AlternativeSshKeyPathTemplate,
                    PathInLocalApplicationData());
                key.Save(secondaryPathInCaseOfAccessDenied, string.Empty, KeyFormat);
            }
            _server.Keys.Add(key);
        }

        private string GetPath()
        {
            return string.Format(Constants.SshKeyPathTemplate, PathInLocalApplicationData());
        }

        private string PathInLocalApplicationData()
        {
            var localApplicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var directorySuffixName = GetSuffixName();
            return Path.Combine(localApplicationDataPath, directorySuffixName);
        }

        private string GetSuffixName()
        {
            // The folder suffix combines the product name and the major version through the
            // Constants templates, so keys for different major versions go to different folders.
            var version = _majorProductVersion + Constants.DotNumberTag;
            return string.Format(Constants.DirectorySuffixNameTemplate, _productName, version);
        }

        private void AddUser(string userName, string password)
        {
            var user = new FileServerUser(userName, password);
            var storage = new Rebex.IO.FileSystem.MountCapableFileSystemProvider();

            IList<string> uniqueFolderNames = new List<string>();
            foreach (var path in _accessiblePaths)
            {
                var customFileSystemProvider = new CustomFileSystemProvider(path, null);
                var driveInfo = DriveInfo.GetDrives();
                // A path equal to a drive root, for example C:\, is mounted under the localized
                // local-disk label followed by "(C)", after trailing backslashes and colons are
                // trimmed. Any other path is mounted under its last folder name, made unique.
                var acceptableFolderName = driveInfo.Any(drive => path.Equals(drive.Name))
                    ? $"{Strings.LocalDisk} ({path.TrimEnd('\\', ':')})"
                    : GetUniqueFolderName(uniqueFolderNames,
                        new DirectoryInfo(path).Name);
                storage.Mount(acceptableFolderName, customFileSystemProvider);
            }

            user.SetFileSystem(storage, null);

            _server.Users.Add(user);
        }

        /// <summary>
        /// Names are compared case-insensitively, and the counter starts at 2, so folders Data,
        /// data and Data become Data, data (2) and Data (3). Each chosen name is recorded in the
        /// shared list; drive labels are never added to it.
        /// </summary>
        private static string GetUniqueFolderName(ICollection<string> uniqueFolderNames, string folderName)
        {
            var uniqueFolderName = folderName;
            var index = 2;
            while (IsFolderNameTaken(uniqueFolderNames, uniqueFolderName))
            {
                uniqueFolderName = $"{folderName} ({index++})";
            }
            uniqueFolderNames.Add(uniqueFolderName);

            return uniqueFolderName;
        }

        private static bool IsFolderNameTaken(IEnumerable<string> uniqueFolderNames, string uniqueFolderName)
        {
            return uniqueFolderNames.Any(
                folderName => folderName.Equals(uniqueFolderName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
