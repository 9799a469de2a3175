// Stand-in for the Viper host framework's logger, exceptions and algorithm enums
// (AlbeRo.Logger, ViperExceptions, AlgoFoundation). Only the members that SdPhy uses.
using System;

namespace AlbeRo.Logger
{
    public static class FENBENOLogManager
    {
        public static FENBENOLogger GetCurrentClassLogger()
        {
            return new FENBENOLogger();
        }
    }

    public class FENBENOLogger
    {
        /// <summary>Writes the message to standard error.</summary>
        public void Error(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}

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
