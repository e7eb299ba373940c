/*
 * Keeps fixed English text fragments behind one shared instance, which the static initializer
 * creates once; the private constructor leaves GetInstance as the only way to reach it. Each
 * property returns a literal, so a message worded differently, or in another language, would not
 * contain it.
 */
namespace FtpTransferCore
{
    // Fragments of the client library's error messages that ExceptionConverter looks for.
    public sealed class ResourceHandler
    {
        private static readonly ResourceHandler Instance = new ResourceHandler();

        private ResourceHandler()
        {
        }

        public static ResourceHandler GetInstance()
        {
            return Instance;
        }

        public string WrongCredentialsExceptionError => "Authentication failed";
        public string RebexServerFingerprintRejectedExceptionError => "fingerprint was rejected";
        public string AuthMethodNotSupportedExceptionError => "authentication method is not supported";
        public string PasswordAndPrivateKeyRequiredExceptionError => "requires both a password and a private key";
        public string IncorrectPrivateKeyDetailsExceptionError => "Invalid private key or password";
        public string ServerSessionExpiredExceptionError => "session has expired";
        /// <summary>
        /// Unlike the other fragments, this one is a whole sentence with its closing period, so
        /// only a message carrying that exact sentence contains it.
        /// </summary>
        public string SftpProtocolNoTSupportedExceptionError => "The server does not support the SFTP subsystem.";
        public string FileOrFolderUnavailableExceptionError => "No such file";
        public string SSLCertRejectedExceptionError => "certificate was rejected";
        public string ProxyConnectionTimedOutException => "proxy connection timed out";
        public string ProxyConnectionFailedException => "unable to connect to the proxy";
    }
}
