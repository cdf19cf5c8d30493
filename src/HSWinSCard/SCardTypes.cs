using System;

namespace HSWinSCard
{
    /// <summary>
    /// One reader entry for SCardGetStatusChange (managed form; WinSCard marshals it to the native layout).
    /// </summary>
    public struct SCARD_READERSTATE
    {
        public string szReader;
        public IntPtr pvUserData;
        public uint dwCurrentState;
        public uint dwEventState;
        public uint cbAtr;
        public byte[] rgbAtr;
    }

    /// <summary>
    /// What to do with the card on disconnect / reconnect.
    /// </summary>
    public enum SCardDisposition : uint
    {
        SCARD_LEAVE_CARD = 0,
        SCARD_RESET_CARD = 1,
        SCARD_UNPOWER_CARD = 2,
        SCARD_EJECT_CARD = 3
    }

    /// <summary>
    /// PC/SC result codes (the LONG result of every SCard call).
    /// </summary>
    public enum SCardFunctionReturnCodes : uint
    {
        SCARD_S_SUCCESS = 0,
        SCARD_F_INTERNAL_ERROR = 0x80100001,
        SCARD_E_CANCELLED = 0x80100002,
        SCARD_E_INVALID_HANDLE = 0x80100003,
        SCARD_E_INVALID_PARAMETER = 0x80100004,
        SCARD_E_NO_MEMORY = 0x80100006,
        SCARD_E_INSUFFICIENT_BUFFER = 0x80100008,
        SCARD_E_UNKNOWN_READER = 0x80100009,
        SCARD_E_TIMEOUT = 0x8010000A,
        SCARD_E_SHARING_VIOLATION = 0x8010000B,
        SCARD_E_NO_SMARTCARD = 0x8010000C,
        SCARD_E_PROTO_MISMATCH = 0x8010000F,
        SCARD_E_NOT_READY = 0x80100010,
        SCARD_E_INVALID_VALUE = 0x80100011,
        SCARD_E_SYSTEM_CANCELLED = 0x80100012,
        SCARD_F_COMM_ERROR = 0x80100013,
        SCARD_E_READER_UNAVAILABLE = 0x80100017,
        SCARD_E_NO_SERVICE = 0x8010001D,
        SCARD_E_SERVICE_STOPPED = 0x8010001E,
        SCARD_E_UNEXPECTED = 0x8010001F,
        SCARD_E_UNSUPPORTED_FEATURE = 0x80100022,
        SCARD_E_NO_READERS_AVAILABLE = 0x8010002E,
        SCARD_W_UNRESPONSIVE_CARD = 0x80100066,
        SCARD_W_UNPOWERED_CARD = 0x80100067,
        SCARD_W_RESET_CARD = 0x80100068,
        SCARD_W_REMOVED_CARD = 0x80100069
    }

    /// <summary>
    /// Card protocols; both name families carry the pcsc-lite values (RAW is 4 there).
    /// </summary>
    [Flags]
    public enum SCardPreferredProtocols : uint
    {
        SCARD_PROTOCOL_UNDEFINED = 0,
        SCARD_PROTOCOL_T0 = 1,
        SCARD_PROTOCOL_T1 = 2,
        SCARD_PROTOCOL_RAW = 4,
        T0 = SCARD_PROTOCOL_T0,
        T1 = SCARD_PROTOCOL_T1,
        RAW = SCARD_PROTOCOL_RAW
    }

    /// <summary>
    /// Kind of card reader, derived from the reader name.
    /// </summary>
    public enum SCardReaderType
    {
        UNKNOWN = 0,
        USB = 1,
        VIRTUAL = 2
    }

    public enum SCardScope : uint
    {
        SCARD_SCOPE_USER = 0,
        SCARD_SCOPE_TERMINAL = 1,
        SCARD_SCOPE_SYSTEM = 2
    }

    public enum SCardShareMode : uint
    {
        SCARD_SHARE_EXCLUSIVE = 1,
        SCARD_SHARE_SHARED = 2,
        SCARD_SHARE_DIRECT = 3
    }

    /// <summary>
    /// Reader state bits of SCARD_READERSTATE.dwCurrentState / dwEventState.
    /// </summary>
    [Flags]
    public enum SCardState : uint
    {
        SCARD_STATE_UNAWARE = 0,
        SCARD_STATE_IGNORE = 1,
        SCARD_STATE_CHANGED = 2,
        SCARD_STATE_UNKNOWN = 4,
        SCARD_STATE_UNAVAILABLE = 8,
        SCARD_STATE_EMPTY = 16,
        SCARD_STATE_PRESENT = 32,
        SCARD_STATE_ATRMATCH = 64,
        SCARD_STATE_EXCLUSIVE = 128,
        SCARD_STATE_INUSE = 256,
        SCARD_STATE_MUTE = 512,
        SCARD_STATE_UNPOWERED = 1024
    }

    /// <summary>
    /// A failed PC/SC call; the message names the code.
    /// </summary>
    public class SCardException : Exception
    {
        public SCardFunctionReturnCodes returnCode { get; }

        public SCardException(SCardFunctionReturnCodes returnCode) : base(WinSCard.WinScardErrorString(returnCode))
        {
            this.returnCode = returnCode;
        }

        public SCardException(string message, SCardFunctionReturnCodes returnCode)
            : base(message + " (" + WinSCard.WinScardErrorString(returnCode) + ")")
        {
            this.returnCode = returnCode;
        }
    }
}
