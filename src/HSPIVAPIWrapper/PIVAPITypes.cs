using System;
using HSUtils;

namespace HSPIVAPIWrapper
{
    /// <summary>
    /// Key algorithm of a CIV key slot (SP 800-78 algorithm identifiers).
    /// </summary>
    public enum AlgoId
    {
        INVALID = 0x00,
        ALG_ID_1024_KEY_RSA = 0x06,
        ALG_ID_2048_KEY_RSA = 0x07
    }

    /// <summary>
    /// Encoding of certificate data handed to the CIV API.
    /// </summary>
    public enum CertFormat
    {
        PIV_CERT_FORMAT_BASE64_PEM = 0
    }

    /// <summary>
    /// CIV key slots. The [StringValue] texts are the slot labels the card reports; the live slots
    /// lie between CIV_CL_DECIPHERMENT and CIV_CL_CDR_AUTH (callers range-check labels on that).
    /// </summary>
    public enum CIVKeyType
    {
        NULL = 0,
        [StringValue("9F")] CIV_CL_DECIPHERMENT = 1,
        [StringValue("9A")] CIV_CL_PIV_AAK = 2,
        [StringValue("9C")] CIV_CL_PIV_SIG = 3,
        [StringValue("9D")] CIV_CL_ENC_MGMT = 4,
        [StringValue("9E")] CIV_CL_CDR_AUTH = 5,
        [StringValue("8A")] CIV_CARD_AUTHK1 = 6,
        [StringValue("8B")] CIV_KEY_MANK1 = 7,
        [StringValue("8C")] CIV_KEY_MANK2 = 8,
        [StringValue("8D")] CIV_KEY_MANK3 = 9,
        /// <summary>Reserved slot 27 (index 0x1A): pre-issued authentication key.</summary>
        [StringValue("1A")] CIV_RESERVED_27 = 10,
        /// <summary>Reserved slot 29 (index 0x1C): pre-issued signing key.</summary>
        [StringValue("1C")] CIV_RESERVED_29 = 11
    }

    /// <summary>
    /// Result of a CIV API call.
    /// </summary>
    public enum PIVAPIReturnCode
    {
        PIV_OK = 0,
        PIV_OBJECT_NOT_FOUND = 1,
        PIV_INVALID_ARGUMENT = 2,
        PIV_PIN_INCORRECT = 3,
        PIV_PIN_LOCKED = 4,
        PIV_NOT_INITIALIZED = 5,
        PIV_GENERAL_ERROR = 6
    }

    public class PIVAPIException : Exception
    {
        public PIVAPIException(string message, PIVAPIReturnCode returnCode) : base(message)
        {
            ReturnCode = returnCode;
        }

        public PIVAPIReturnCode ReturnCode { get; }
    }

    /// <summary>
    /// Holds nothing; SmartCardReader imports it with `using static`.
    /// </summary>
    public static class WinApiDefines
    {
    }
}
