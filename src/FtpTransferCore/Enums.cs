/*
 * Option sets shared by the contracts: data-connection direction, implicit or explicit TLS, server
 * OS kind and transfer encoding.
 */
namespace FtpTransferCore.FtpComponentContract.Enums
{
    public enum FtpMode
    {
        Passive,
        Active
    }

    public enum SslMode
    {
        Explicit,
        Implicit
    }

    public enum ServerOsName
    {
        Unknown,
        Unix,
        BareUnix,
        Windows
    }

    public enum TransferModes
    {
        Binary,
        Ascii
    }
}
