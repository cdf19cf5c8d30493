/*
 * Enumerations for certificate slots, key pair types, and the results of clearing the cache and
 * repairing a card.
 */
namespace SmartCardInfo
{
    public enum SmartCardCertType
    {
        SCARD_CERT_NONE = 0,
        /// <summary>
        /// Values count up implicitly from 1 in declaration order, so inserting a member renumbers
        /// every member after it.
        /// </summary>
        SCARD_CERT_TYPE_SIGNING,
        SCARD_CERT_TYPE_KEY_MANAGEMENT,
        SCARD_CERT_TYPE_CARD_AUTH,
        SCARD_CERT_TYPE_AUTHENTICATION,
        SCARD_CERT_TYPE_AUTHENTICATION_ARCHIVED,
        SCARD_CERT_TYPE_KEY_MANAGEMENT_ARCHIVED,
        SCARD_CERT_TYPE_KEY_MANAGEMENT_ARCHIVED_2,
        SCARD_CERT_TYPE_KEY_MANAGEMENT_ARCHIVED_3
    }

    public enum SmartCardKeyPairType
    {
        /// <summary>
        /// This list lines up with SmartCardCertType position by position, so matching entries
        /// share the same number; for example, signing is 1 in both.
        /// </summary>
        SCARD_KEY_PAIR_TYPE_NONE = 0,
        SCARD_KEY_PAIR_TYPE_RSA_1024_2048_SIGNATURE,
        SCARD_KEY_PAIR_TYPE_RSA_1024_2048_KEY_MANAGEMENT,
        SCARD_KEY_PAIR_TYPE_CARD_AUTH,
        SCARD_KEY_PAIR_TYPE_AUTHENTICATION,
        SCARD_KEY_PAIR_TYPE_AUTHENTICATION_ARCHIVED,
        SCARD_KEY_PAIR_TYPE_KEY_MANAGEMENT_ARCHIVED,
        SCARD_KEY_PAIR_TYPE_KEY_MANAGEMENT_ARCHIVED_2,
        SCARD_KEY_PAIR_TYPE_KEY_MANAGEMENT_ARCHIVED_3
    }

    public static class SmartCardCacheClearance
    {
        public enum SCardCacheClearResult
        {
            CACHE_CLEARED = 0,
            CACHE_CLEAR_ERROR = 1,
            /// <summary>
            /// An alias with value 1, so it compares equal to CACHE_CLEAR_ERROR.
            /// </summary>
            SCARD_CLEAR_FAILED = CACHE_CLEAR_ERROR,
            NOT_IMPLEMENTED = 2,
            SCARD_CLEAR_NO_CLEAR_REQ = 3
        }
    }

    public static class SmartCardRepairDetails
    {
        public enum SmartCardRepairStatus
        {
            CARD_REPAIR_COMPLETE = 0,
            CARD_REPAIR_FAIL = 1,
            /// <summary>
            /// An alias with value 1, equal to CARD_REPAIR_FAIL.
            /// </summary>
            SCARD_REPAIR_FAILED = CARD_REPAIR_FAIL,
            CARD_REPAIR_NOT_IMPLEMENTED = 2
        }
    }
}
