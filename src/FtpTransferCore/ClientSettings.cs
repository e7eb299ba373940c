/*
 * Holds the settings a client connection is built from: server, credentials, FTP and SSL mode,
 * proxy and SFTP authentication parts, and a per-file choice between ASCII and binary transfer.
 * FtpConnectionSettings starts with a default ProxySettings and SftpSettings, so its proxy and
 * SFTP properties aren't null until replaced. GetProxyLoginSequence turns the proxy's template
 * lines into commands with real values, and TransferModeSettings picks the mode from a file's
 * extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FtpTransferCore.FtpComponentContract;
using FtpTransferCore.FtpComponentContract.Enums;

namespace FtpTransferCore.ClientSettings
{
    public enum ProxyConnectionType
    {
        WithoutProxy,
        Ftp,
        Socks4,
        Socks5,
        Http,
        Manual
    }

    public interface IProxySettings
    {
        ProxyConnectionType ConnectionType { get; }
        string HostAddress { get; }
        int Port { get; }
        bool IsAuthenticationRequired { get; }
        string UserName { get; }
        string Password { get; }
        IList<string> ProxyLoginSequenceTemplate { get; }
    }

    public interface ISftpSettings
    {
        bool UsePasswordAuthentication { get; }
        bool UsePublicKeyAuthentication { get; }
        string PrivateKeyLocation { get; }
        string PrivateKeyPassword { get; }
    }

    public interface ITransferModeSettings
    {
        TransferModes GetTransferMode(string fileName);
    }

    public class FtpConnectionSettings : IFtpConnectionSettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool UseAnonymousCredential { get; set; }
        public FtpMode Mode { get; set; }
        public SslMode SslMode { get; set; }
        public IProxySettings ProxySetting { get; set; } = new ProxySettings();
        public ISftpSettings SftpSettings { get; set; } = new SftpSettings();

        // The proxy's login template with the proxy's and the FTP site's values filled in.
        public IList<string> GetProxyLoginSequence()
        {
            // Every line has each @…@ placeholder replaced in turn by plain text replacement, e.g.
            // "USER @FtpUsr@@@FtpHost@" with user "anon" and host "host" becomes "USER anon@host";
            // a null value removes its placeholder, since String.Replace treats null as empty.
            return ProxySetting.ProxyLoginSequenceTemplate.Select(line => line
                .Replace("@PrxUsr@", ProxySetting.UserName)
                .Replace("@PrxPass@", ProxySetting.Password)
                .Replace("@FtpUsr@", UserName)
                .Replace("@FtpPass@", Password)
                .Replace("@FtpHost@", Host)).ToList();
        }
    }

    public class RemotePcConnectionSettings : FtpConnectionSettings
    {
    }

    public class ProxySettings : IProxySettings
    {
        public ProxyConnectionType ConnectionType { get; set; }
        public string HostAddress { get; set; }
        public int Port { get; set; }
        public bool IsAuthenticationRequired { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public IList<string> ProxyLoginSequenceTemplate { get; set; } = new List<string>();
    }

    public class SftpSettings : ISftpSettings
    {
        /// <summary>
        /// Password authentication is on by default, public-key authentication off, until a caller
        /// sets them.
        /// </summary>
        public bool UsePasswordAuthentication { get; set; } = true;
        public bool UsePublicKeyAuthentication { get; set; }
        public string PrivateKeyLocation { get; set; }
        public string PrivateKeyPassword { get; set; }
    }

    public class TransferModeSettings : ITransferModeSettings
    {
        // Extensions (".txt") sent as ASCII; every other file goes as binary.
        public IList<string> AsciiExtensions { get; set; } = new List<string>();

        public TransferModes GetTransferMode(string fileName)
        {
            // Path here is System.IO.Path, so GetExtension keeps the dot and only the last part:
            // "notes.TXT" gives ".TXT", which matches ".txt" case-insensitively, and "a.tar.gz"
            // gives ".gz"; a null name gives null, matches nothing and goes as binary.
            var extension = Path.GetExtension(fileName);
            return AsciiExtensions.Any(ascii => ascii.Equals(extension, StringComparison.OrdinalIgnoreCase))
                ? TransferModes.Ascii
                : TransferModes.Binary;
        }
    }
}
