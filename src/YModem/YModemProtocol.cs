/*
 * Enums for an XModem or YModem transfer: the result of a step, the protocol variant, and the
 * value a CRC register starts from.
 */
using System.Security.Cryptography;


namespace JALREREN.Electron.Wrapper.YModem
{
    /// <summary>
    /// Ok is zero, so a default Result reads as success.
    /// </summary>
    public enum Result
    {
        Ok = 0,
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member 'Result.WaitError'
        WaitError = 1,
        SendError = 2,
        AckError = 3,
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member 'Result.WaitError'
    }

    public enum Protocol
    {
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member 'Protocol.XModem'
        /// <summary>
        /// The explicit values 0 and 1 make XModem the default Protocol.
        /// </summary>
        XModem = 0x00,
        YModem = 0x01,
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member 'Protocol.XModem'
    }

    public enum InitialCrcValue
    {
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member 'InitialCrcValue.Zeros'
        Zeros = 0x0000,
        NonZero1 = 0xffff,
        NonZero2 = 0x1d0f,
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member 'InitialCrcValue.Zeros'
    }
}
