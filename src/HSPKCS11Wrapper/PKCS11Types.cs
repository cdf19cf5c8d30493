using System;

namespace HSPKCS11Wrapper
{
    /// <summary>
    /// Arguments of C_Initialize. Null (the only value src passes) means no locking callbacks.
    /// </summary>
    public class CK_C_INITIALIZE_ARGS
    {
        /// <summary>CKF_* initialisation flags, e.g. CKF_OS_LOCKING_OK (2).</summary>
        public uint flags;
    }

    /// <summary>
    /// PKCS#11 key types (CKK_*).
    /// </summary>
    public enum CK_KEY_TYPE : uint
    {
        CKK_RSA = 0
    }

    /// <summary>
    /// PKCS#11 mechanism types (CKM_*), real values.
    /// </summary>
    public enum CK_MECHANISM_TYPE : uint
    {
        CKM_RSA_PKCS_KEY_PAIR_GEN = 0x0,
        CKM_SHA1_RSA_PKCS = 0x6,
        CKM_SHA256_RSA_PKCS = 0x40
    }

    /// <summary>
    /// A PKCS#11 mechanism with its (optional) parameter.
    /// </summary>
    public struct CK_MECHANISM
    {
        public CK_MECHANISM_TYPE mechanism;
        public IntPtr pParameter;
        public uint ulParameterLen;
    }

    /// <summary>
    /// PKCS#11 user types (CKU_*).
    /// </summary>
    public enum CK_USER_TYPE : uint
    {
        CKU_SO = 0,
        CKU_USER = 1
    }

    /// <summary>
    /// Cryptoki defines. Deliberately empty: SmartCardReader.cs imports it with <c>using static</c>,
    /// so any member here could clash with names that file uses unqualified.
    /// </summary>
    public static class CryptoKiDefines
    {
    }

    /// <summary>
    /// Signature algorithm OIDs (wincrypt.h names).
    /// </summary>
    public static class PKCS11Crypt
    {
        public const string szOID_OIWSEC_sha1RSASign = "1.3.14.3.2.29";
    }

    /// <summary>
    /// PKCS#11 return values (CK_RV), real CKR_* numbers; the SC_P11_E_* codes are vendor defined.
    /// </summary>
    public enum PKCS11ReturnCode : uint
    {
        CKR_OK = 0x000,
        CKR_CANCEL = 0x001,
        CKR_HOST_MEMORY = 0x002,
        CKR_SLOT_ID_INVALID = 0x003,
        CKR_GENERAL_ERROR = 0x005,
        CKR_FUNCTION_FAILED = 0x006,
        CKR_ARGUMENTS_BAD = 0x007,
        CKR_ATTRIBUTE_READ_ONLY = 0x010,
        CKR_ATTRIBUTE_SENSITIVE = 0x011,
        CKR_ATTRIBUTE_TYPE_INVALID = 0x012,
        CKR_ATTRIBUTE_VALUE_INVALID = 0x013,
        CKR_DATA_INVALID = 0x020,
        CKR_DATA_LEN_RANGE = 0x021,
        CKR_DEVICE_ERROR = 0x030,
        CKR_DEVICE_MEMORY = 0x031,
        CKR_DEVICE_REMOVED = 0x032,
        CKR_FUNCTION_NOT_SUPPORTED = 0x054,
        CKR_KEY_HANDLE_INVALID = 0x060,
        CKR_KEY_SIZE_RANGE = 0x062,
        CKR_KEY_TYPE_INCONSISTENT = 0x063,
        CKR_KEY_FUNCTION_NOT_PERMITTED = 0x068,
        CKR_MECHANISM_INVALID = 0x070,
        CKR_MECHANISM_PARAM_INVALID = 0x071,
        CKR_OBJECT_HANDLE_INVALID = 0x082,
        CKR_OPERATION_ACTIVE = 0x090,
        CKR_OPERATION_NOT_INITIALIZED = 0x091,
        CKR_PIN_INCORRECT = 0x0A0,
        CKR_PIN_INVALID = 0x0A1,
        CKR_PIN_LEN_RANGE = 0x0A2,
        CKR_PIN_EXPIRED = 0x0A3,
        CKR_PIN_LOCKED = 0x0A4,
        CKR_SESSION_CLOSED = 0x0B0,
        CKR_SESSION_COUNT = 0x0B1,
        CKR_SESSION_HANDLE_INVALID = 0x0B3,
        CKR_SESSION_PARALLEL_NOT_SUPPORTED = 0x0B4,
        CKR_SESSION_READ_ONLY = 0x0B5,
        CKR_SESSION_EXISTS = 0x0B6,
        CKR_SESSION_READ_ONLY_EXISTS = 0x0B7,
        CKR_SESSION_READ_WRITE_SO_EXISTS = 0x0B8,
        CKR_SIGNATURE_INVALID = 0x0C0,
        CKR_SIGNATURE_LEN_RANGE = 0x0C1,
        CKR_TEMPLATE_INCOMPLETE = 0x0D0,
        CKR_TEMPLATE_INCONSISTENT = 0x0D1,
        CKR_TOKEN_NOT_PRESENT = 0x0E0,
        CKR_TOKEN_NOT_RECOGNIZED = 0x0E1,
        CKR_TOKEN_WRITE_PROTECTED = 0x0E2,
        CKR_USER_ALREADY_LOGGED_IN = 0x100,
        CKR_USER_NOT_LOGGED_IN = 0x101,
        CKR_USER_PIN_NOT_INITIALIZED = 0x102,
        CKR_USER_TYPE_INVALID = 0x103,
        CKR_USER_ANOTHER_ALREADY_LOGGED_IN = 0x104,
        CKR_USER_TOO_MANY_TYPES = 0x105,
        CKR_BUFFER_TOO_SMALL = 0x150,
        CKR_CRYPTOKI_NOT_INITIALIZED = 0x190,
        CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x191,
        CKR_VENDOR_DEFINED = 0x80000000,
        /// <summary>Vendor code: the requested card content does not exist.</summary>
        CKR_FILE_NOT_FOUND = 0x80000001,
        SC_P11_E_FILE_NOT_FOUND = CKR_FILE_NOT_FOUND,
        /// <summary>Vendor code: a content entry lacks the requested kind of object.</summary>
        SC_P11_E_INVALID_CONTAINER_CONTENT_TYPE = 0x80000002
    }

    /// <summary>
    /// Exception carrying a PKCS#11 return code.
    /// </summary>
    public class PKCS11Exception : Exception
    {
        public PKCS11Exception(string message, PKCS11ReturnCode returnCode) : base(message)
        {
            this.returnCode = returnCode;
        }

        public PKCS11ReturnCode returnCode { get; }
    }
}
