// A plain stand-in for the commercial Rebex library's SFTP file server: no served package is an
// SFTP server. It binds and listens on real TCP ports and holds users, keys and mounted folders;
// it speaks no SSH: a connection it accepts is closed at once.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex.IO.FileSystem;

namespace Rebex.Net.Servers
{
    public enum FileServerProtocol
    {
        Sftp
    }

    public class FileServerUser
    {
        private readonly string _password;

        public FileServerUser(string name, string password)
        {
            Name = name;
            _password = password;
        }

        public string Name { get; private set; }
        public MountCapableFileSystemProvider FileSystem { get; private set; }

        public bool CheckPassword(string password)
        {
            return _password == password;
        }

        public void SetFileSystem(MountCapableFileSystemProvider fileSystem, object options)
        {
            FileSystem = fileSystem;
        }
    }

    public class FileServerUserCollection : Collection<FileServerUser>
    {
        public bool Contains(string name)
        {
            return this.Any(user => user.Name == name);
        }
    }

    public class FileServer
    {
        private Socket _socket;
        private int _port;

        public FileServerUserCollection Users { get; } = new FileServerUserCollection();
        public IList<SshPrivateKey> Keys { get; } = new List<SshPrivateKey>();
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Rebex binds the given protocol's service to the port; here the protocol argument is not
        /// read and the socket binds to every IPv4 address.
        /// </summary>
        public void Bind(int port, FileServerProtocol protocol)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Bind(new IPEndPoint(IPAddress.Any, port));
            }
            catch (SocketException ex)
            {
                socket.Dispose();
                throw new InvalidOperationException($"Cannot bind the server to port {port}.", ex);
            }

            _socket = socket;
            _port = port;
        }

        public void Start()
        {
            if (_socket == null)
            {
                Bind(_port, FileServerProtocol.Sftp);
            }

            var listener = _socket;
            listener.Listen(16);
            IsRunning = true;
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        (await listener.AcceptAsync()).Dispose();
                    }
                }
                catch (Exception)
                {
                    // Stop closed the socket.
                }
            });
        }

        public void Stop()
        {
            _socket.Dispose();
            _socket = null;
            IsRunning = false;
        }
    }
}
