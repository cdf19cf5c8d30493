using System;
using HSPKCS11Wrapper;
using HSSmartCardProcessor;
using Net.Pkcs11Interop.Common;
using SmartCardInfo;

namespace HSPKCS11Utils
{
    /// <summary>
    /// A card content processor reached through PKCS#11: it provides the loaded module.
    /// </summary>
    public interface IP11CardContentProcessor : ISCardProcessor
    {
        PKCS11Wrapper PKCS11WrapperInstance { get; }
    }

    /// <summary>
    /// One content entry: the token objects sharing one CKA_ID (the association label's ASCII bytes).
    /// </summary>
    public interface IP11CardContentEntry
    {
        byte[] associationID { get; }
        P11ContentEntryFlags contentFlags { get; }
        P11ObjectContainer certificateObject { get; }
    }

    /// <summary>
    /// A PKCS#11 action run by <see cref="PKCS11Utilities.ExecuteP11Action"/> with an open session.
    /// </summary>
    public delegate PKCS11ReturnCode P11ActionDelegate(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, object arguments);

    /// <summary>
    /// How <see cref="PKCS11Utilities.ExecuteP11Action"/> prepares the session.
    /// </summary>
    [Flags]
    public enum P11ActionFlags
    {
        NO_ADMIN_LOGIN = 1,
        NO_USER_LOGIN = 2,
        NEEDS_USER_LOGIN = 4,
        USES_RW_SESSION = 8
    }

    /// <summary>
    /// Options of one PKCS#11 action: the card, the session flags and the login PIN.
    /// </summary>
    public class P11ActionRequestResponse
    {
        public P11SupportedCard supportedCard;
        public P11ActionFlags flags;
        public string pin;
        public CK_USER_TYPE pinType;

        public void clear()
        {
            supportedCard = null;
            flags = 0;
            pin = null;
            pinType = CK_USER_TYPE.CKU_USER;
        }
    }

    [Flags]
    public enum P11ContentEntryFlags
    {
        e_HasCERTIFICATE = 1,
        e_HasPRIVATEKEY = 2,
        e_HasPUBLICKEY = 4
    }

    /// <summary>
    /// Search filter for content entries: any entry with an ID, or only entries holding a certificate.
    /// </summary>
    public enum P11CONTENTSRCH
    {
        e_HasUNIQUEID = 0,
        e_HasCERTIFICATE = 1
    }

    /// <summary>RSA key sizes in bits.</summary>
    public enum P11KeyPairSize
    {
        RSA_1024 = 1024,
        RSA_2048 = 2048,
        RSA_3072 = 3072,
        RSA_4096 = 4096
    }

    public enum P11KeyPairType
    {
        NONE = 0,
        PKCS11_KEY_PAIR_TYPE_SIGNING = 1,
        PKCS11_KEY_PAIR_TYPE_ENCRYPTION = 2
    }

    /// <summary>
    /// The key pair to generate for a content entry.
    /// </summary>
    public class P11ContentEntryKeyDetails
    {
        public P11KeyPairSize keyPairSize;
        public P11KeyPairType keyPairType;
        public CK_KEY_TYPE P11KeyType;
        public CK_MECHANISM KeyPairGenerationMechanism;
    }

    /// <summary>
    /// How the PKCS#10 request is signed on the token.
    /// </summary>
    public class P11CSRDetails
    {
        public CK_MECHANISM signingMechanism;
        public string signatureAlgorithmOID;
    }

    /// <summary>
    /// One token object: its handle, class and (for certificates) CKA_VALUE.
    /// </summary>
    public class P11ObjectContainer
    {
        public ulong objectHandle;
        public CKO objectClass;
        public byte[] value;
    }

    /// <summary>
    /// The token found in a slot (from C_GetTokenInfo).
    /// </summary>
    public class P11TokenDetails
    {
        public ulong slotID;
        public string serialNumber;
        public ulong flags;
    }

    /// <summary>
    /// A slot holding a token.
    /// </summary>
    public class P11SlotDetails
    {
        public ulong slotID;
        public P11TokenDetails tokenDetails;
    }

    /// <summary>
    /// The card PKCS#11 identified: the module and the slot with the token.
    /// </summary>
    public class P11SupportedCard
    {
        public PKCS11Wrapper wrapper;
        public P11SlotDetails slotDetails;
    }

    /// <summary>
    /// A content entry as found on the token.
    /// </summary>
    internal class P11CardContentEntry : IP11CardContentEntry
    {
        public byte[] associationID { get; set; }
        public P11ContentEntryFlags contentFlags { get; set; }
        public P11ObjectContainer certificateObject { get; set; }
        public P11ObjectContainer privateKeyObject { get; set; }
        public P11ObjectContainer publicKeyObject { get; set; }
    }
}
