// Replaces part of the commercial Rebex library: SSH private keys, read by SSH.NET's PrivateKeyFile,
// made with .NET's RSA and written as PKCS #8 PEM (encrypted where a password is given).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Renci.SshNet;

namespace Rebex.Net
{
    public enum SshHostKeyAlgorithm
    {
        RSA
    }

    public enum SshPrivateKeyFormat
    {
        Pkcs8 = 2
    }

    public class SshPrivateKey
    {
        private readonly RSA _rsa;

        public SshPrivateKey(string path, string password)
        {
            var bytes = File.ReadAllBytes(path);
            try
            {
                KeyFile = new PrivateKeyFile(new MemoryStream(bytes), string.IsNullOrEmpty(password) ? null : password);
            }
            catch (Exception ex) when (!(ex is IOException))
            {
                throw new SftpException("Invalid private key or password: " + ex.Message,
                    NetworkSessionExceptionStatus.UnclassifiableError, SftpErrorCode.None, ex);
            }
        }

        private SshPrivateKey(RSA rsa)
        {
            _rsa = rsa;
        }

        internal PrivateKeyFile KeyFile { get; private set; }

        /// <summary>
        /// The algorithm argument is not read and the key is always RSA, while Rebex generates a
        /// key of the algorithm asked for.
        /// </summary>
        public static SshPrivateKey Generate(SshHostKeyAlgorithm algorithm, int keySize)
        {
            return new SshPrivateKey(RSA.Create(keySize));
        }

        /// <summary>
        /// The format argument is not read, and the key is always written as PKCS #8 PEM.
        /// </summary>
        public void Save(string path, string password, SshPrivateKeyFormat format)
        {
            var pem = string.IsNullOrEmpty(password)
                ? _rsa.ExportPkcs8PrivateKeyPem()
                : _rsa.ExportEncryptedPkcs8PrivateKeyPem(password,
                    new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100000));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, pem + "\n", Encoding.ASCII);
        }
    }
}
