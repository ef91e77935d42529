/*
 * Holds the virtual device codes: a three-way result for a device transfer and named error values.
 */
namespace Melretro.Dorvetro.Service.Backup.Database.VDI
{
    /// <summary>
    /// Success, Close and Abort take the implicit values 0, 1 and 2.
    /// </summary>
    internal enum TransferDeviceCode
    {
        Success,
        Close,
        Abort
    }

    /// <summary>
    /// The uint base type is needed because these values exceed int.MaxValue.
    /// </summary>
    internal enum VDError : uint
    {
        VD_E_NOTOPEN          = 0x80770002,
        VD_E_TIMEOUT          = 0x80770003,
        VD_E_ABORT            = 0x80770004,
        VD_E_SECURITY         = 0x80770005,          
        VD_E_INVALID          = 0x80770006,
        VD_E_INSTANCE_NAME    = 0x80770007,
        VD_E_NOTSUPPORTED     = 0x80770009,
        VD_E_MEMORY           = 0x8077000a,
        VD_E_UNEXPECTED       = 0x8077000b,
        VD_E_PROTOCOL         = 0x8077000c,
        VD_E_OPEN             = 0x8077000d,
        VD_E_CLOSE            = 0x8077000e,
        VD_E_BUSY             = 0x8077000f
    }
}
