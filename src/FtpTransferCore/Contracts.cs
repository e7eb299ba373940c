/*
 * Declares what client code programs against for file transfer: the connection settings a
 * component is built from, and the component itself, which connects, browses and changes remote
 * folders, moves files both ways with resume, checks CRC checksums and reports progress, commands
 * and replies through events. IFtpsComponent and ISftpComponent add a trust check raised as an
 * event whose args the handler answers, and ISftpComponent alone can size a remote directory.
 * IRemotePcServer starts, stops and reconfigures a server from one password and a list of
 * accessible paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DSUtilities.IO.FileSystemUtilities;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract.Enums;
using FtpTransferCore.FtpComponentContract.EventArgs;

namespace FtpTransferCore.FtpComponentContract
{
    public interface IFtpConnectionSettings
    {
        string Host { get; }
        int Port { get; }
        string UserName { get; }
        string Password { get; }
        bool UseAnonymousCredential { get; }
        /// <summary>
        /// The only settable member here, so a holder of the interface can switch between passive
        /// and active on the same settings object.
        /// </summary>
        FtpMode Mode { get; set; }
        SslMode SslMode { get; }
        IProxySettings ProxySetting { get; }
        ISftpSettings SftpSettings { get; }
        IList<string> GetProxyLoginSequence();
    }

    public interface IFtpComponent : IDisposable
    {
        event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;
        event EventHandler<TransferProgressChangedEventArgs> MobileProgressChanged;
        event EventHandler<CommandSentEventArgs> CommandSent;
        event EventHandler<ResponseReadEventArgs> ResponseReceived;

        bool IsBusy { get; }
        string RootDirectory { get; }
        ServerOsName ServerOsName { get; }
        int TimeOut { get; set; }
        IFtpConnectionSettings FtpConnectionSettings { get; }
        /// <summary>
        /// Write-only: a component is handed the ASCII-or-binary rule per file name, but nothing
        /// can read it back through this interface.
        /// </summary>
        ITransferModeSettings TransferModeSettings { set; }

        void OpenConnection();
        bool IsConnectionOpen();
        void CloseConnection();
        void CheckProxySettings(IFtpConnectionSettings settings);
        void UpdateFtpConnectionSettings(IFtpConnectionSettings settings);
        void SetFtpMode(FtpMode ftpMode);
        bool IsToUsePassiveMode();
        bool IsFtpReady();
        void KeepAlive();

        void UploadFile(string localPath, string remotePath);
        void ResumeFileUpload(string localPath, string remotePath, long resumeOffset);
        void UploadMobileFile(string localPath, string remotePath);
        void ResumeMobileFileUpload(string localPath, string remotePath, long resumeOffset);
        void DownloadFile(string remotePath, string localPath);
        void ResumeFileDownload(string remotePath, string localPath, long resumeOffset);
        void AbortTransfer();
        /// <summary>
        /// Copies between two components, each with its own connection; the paths are full paths on
        /// the source and the destination server respectively.
        /// </summary>
        void CopyToAnotherServer(IFtpComponent destFtpComponent, string srcFileFullPath, string destFileFullPath);

        Collection<IFileSystemItem> GetDirectoryListing(string path);
        string GetCurrentDirectory();
        void ChangeWorkingDirectory(string path);
        void CreateDirectory(string path);
        void Rename(string fromPath, string toPath);
        void Move(string fromPath, string toPath);
        void DeleteFile(string path);
        void DeleteDirectory(string path);
        void DeleteDirectoryRecursively(string path);
        bool IsFileExists(string path);
        bool IsDirectoryExists(string path);
        long GetFileSize(string path);
        DateTime GetFileLastModifiedDateTime(string path);
        void SetFileLastModifiedDateTime(string remotePath, DateTime? newDateTime);
        /// <summary>
        /// Unlike the file variant, this returns a nullable DateTime and takes the path and the
        /// name as two arguments.
        /// </summary>
        DateTime? GetDirLastModifiedDateTime(string dirPath, string dirName);
        void SetUnixFilePermissions(IFileSystemItem item, UnixFilePermissions permissions);

        bool IsCrcChecksumSupported();
        string GetRemoteCrcChecksum(string filePath);
        string GetLocalCrcChecksum(string filePath);

        bool IsAppendSupported();
        bool IsAndroidVersionSupportSDCard();
        bool IsSDCardPermission();
        bool RequestSDCardPermission();
        bool IsSDCardAvailable();
        bool SendGeneralInformation(string info);
        bool InformTransferManuallyStopped(string filename);
        void SendFileSize(ulong fileSize, string remotePath);
    }

    public interface IFtpsComponent : IFtpComponent
    {
        /// <summary>
        /// Its args carry the certificate's dates, issuer, owner and validity flags, plus a
        /// settable IsAccepted for the handler's answer.
        /// </summary>
        event EventHandler<ValidatingCertificateEventArgs> ValidatingCertificate;
    }

    public interface ISftpComponent : IFtpComponent
    {
        /// <summary>
        /// Raised with the server's fingerprint; a handler answers by setting Accept on the args,
        /// which starts false.
        /// </summary>
        event EventHandler<SshFingerprintEventArgs> ValidateFingerprint;

        long GetDirectorySize(string remoteDirPath);
    }

    public interface IRemotePcServer
    {
        void StartServer();
        void StopServer();
        void UpdateUserPreferences(string password, IList<string> accessiblePaths);
    }
}
