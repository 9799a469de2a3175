// Stand-in for the Viper host framework's exceptions and algorithm enums
// (ViperExceptions, AlgoFoundation). Only the members that SdPhy uses.
using System;

namespace ViperExceptions
{
    public enum ErrorCodes
    {
        IncorrectSetup,
        Sd_ContinuityItemMissing
    }

    public class ViperException : Exception
    {
        public ViperException(ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }
}

namespace AlgoFoundation
{
    /// <summary>How the socket CRC engine runs.</summary>
    public enum DutCrcMode
    {
        DisableSocketCrcEngine,
        CrcOnRead,
        CrcOnWrite,
        CrcOnReadBufferMode,
        CrcOnWriteBufferMode
    }
}
