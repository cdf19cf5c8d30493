using System;
using System.Security.Cryptography.X509Certificates;
using HSPKCS11Wrapper;
using HSUtils;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.LowLevelAPI80;
using NLog;
using SmartCardInfo;

namespace HSPKCS11Utils
{
    /// <summary>
    /// Session handling, slot lookup and conversions for the PKCS#11 processor.
    /// </summary>
    public static class PKCS11Utilities
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// CKR_OK maps to OK; other codes map to the CommonReturnCode of the same name, else FAIL.
        /// </summary>
        public static CommonReturnCode PKCS11ReturnCodeToCommonReturnCode(PKCS11ReturnCode p11ReturnCode)
        {
            if (p11ReturnCode == PKCS11ReturnCode.CKR_OK)
                return CommonReturnCode.OK;
            if (Enum.IsDefined(p11ReturnCode) && Enum.TryParse(p11ReturnCode.ToString(), out CommonReturnCode common) && Enum.IsDefined(common))
                return common;
            return CommonReturnCode.FAIL;
        }

        /// <summary>
        /// Opens a session on the supported card's slot (read-write when asked), logs in when the
        /// options need it with their PIN and user type, runs the action, then logs out and closes the
        /// session. Returns the login's code when the login fails, else the action's code.
        /// </summary>
        public static PKCS11ReturnCode ExecuteP11Action(P11ActionRequestResponse options, object arguments, P11ActionDelegate action)
        {
            PKCS11Wrapper wrapper = options?.supportedCard?.wrapper;
            if (action == null || wrapper == null || options.supportedCard.slotDetails == null)
                return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
            if (!wrapper.isInitialized)
                return PKCS11ReturnCode.CKR_CRYPTOKI_NOT_INITIALIZED;

            lock (wrapper)
            {
                bool loggedIn = false;
                PKCS11ReturnCode rv = wrapper.C_OpenSession(options.supportedCard.slotDetails.slotID,
                                                            options.flags.HasFlag(P11ActionFlags.USES_RW_SESSION), out uint session);
                if (rv != PKCS11ReturnCode.CKR_OK)
                    return rv;
                try
                {
                    if (options.flags.HasFlag(P11ActionFlags.NEEDS_USER_LOGIN))
                    {
                        rv = wrapper.C_Login(session, options.pinType, options.pin);
                        if (rv != PKCS11ReturnCode.CKR_OK && rv != PKCS11ReturnCode.CKR_USER_ALREADY_LOGGED_IN)
                            return rv;
                        loggedIn = true;
                    }
                    return action(options, options.supportedCard, ref session, arguments);
                }
                catch (PKCS11Exception e)
                {
                    logger.Error("P11 action failed: " + e.Message);
                    return e.returnCode;
                }
                catch (Exception e)
                {
                    logger.Error("P11 action failed: " + e);
                    return PKCS11ReturnCode.CKR_GENERAL_ERROR;
                }
                finally
                {
                    if (loggedIn)
                        wrapper.C_Logout(session);
                    // The action may have closed or replaced the session; an invalid handle is harmless here.
                    wrapper.C_CloseSession(session);
                }
            }
        }

        /// <summary>The CKA_VALUE of the object (a copy).</summary>
        public static PKCS11ReturnCode P11ObjectContainerGetCKA_VALUEAsByteArray(P11ObjectContainer container, out byte[] outValue)
        {
            outValue = (byte[])container?.value?.Clone();
            return (outValue == null) ? PKCS11ReturnCode.CKR_ATTRIBUTE_TYPE_INVALID : PKCS11ReturnCode.CKR_OK;
        }

        /// <summary>The certificate held in the object's CKA_VALUE.</summary>
        public static PKCS11ReturnCode P11ObjectContainerToX509Certificate2(P11ObjectContainer container, out X509Certificate2 outCertificate)
        {
            outCertificate = null;
            if (container?.value == null || container.objectClass != CKO.CKO_CERTIFICATE)
                return PKCS11ReturnCode.SC_P11_E_INVALID_CONTAINER_CONTENT_TYPE;
            outCertificate = X509CertificateLoader.LoadCertificate(container.value);
            return PKCS11ReturnCode.CKR_OK;
        }

        /// <summary>
        /// Finds the slot whose description (trimmed) is the reader name and which holds a token.
        /// </summary>
        public static PKCS11ReturnCode GetP11SlotDetailsForTokenByCardReaderName(string readerName, PKCS11Wrapper wrapper,
                                                                                 SmartCardConfigContainer configContainer,
                                                                                 out P11SupportedCard outSupportedCard)
        {
            outSupportedCard = null;
            if (string.IsNullOrWhiteSpace(readerName) || wrapper == null)
                return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
            if (!wrapper.isInitialized)
                return PKCS11ReturnCode.CKR_CRYPTOKI_NOT_INITIALIZED;

            PKCS11ReturnCode rv = wrapper.C_GetSlotList(true, out ulong[] slots);
            if (rv != PKCS11ReturnCode.CKR_OK)
                return rv;
            foreach (ulong slot in slots)
            {
                if (wrapper.C_GetSlotInfo(slot, out CK_SLOT_INFO slotInfo) != PKCS11ReturnCode.CKR_OK ||
                    (slotInfo.Flags & CKF.CKF_TOKEN_PRESENT) == 0)
                    continue;
                string description = FixedText(slotInfo.SlotDescription);
                logger.Debug("PKCS#11 slot " + slot + ": '" + description + "'");
                if (description != readerName.Trim())
                    continue;

                rv = GetTokenDetails(wrapper, slot, out P11TokenDetails token);
                if (rv != PKCS11ReturnCode.CKR_OK)
                    return rv;
                outSupportedCard = new P11SupportedCard()
                {
                    wrapper = wrapper,
                    slotDetails = new P11SlotDetails() { slotID = slot, tokenDetails = token }
                };
                return PKCS11ReturnCode.CKR_OK;
            }
            logger.Warn("No PKCS#11 slot with a token is named '" + readerName + "'");
            return PKCS11ReturnCode.CKR_TOKEN_NOT_PRESENT;
        }

        /// <summary>Reads the token in a slot (C_GetTokenInfo).</summary>
        internal static PKCS11ReturnCode GetTokenDetails(PKCS11Wrapper wrapper, ulong slotID, out P11TokenDetails outToken)
        {
            outToken = null;
            PKCS11ReturnCode rv = wrapper.C_GetTokenInfo(slotID, out CK_TOKEN_INFO info);
            if (rv == PKCS11ReturnCode.CKR_OK)
            {
                outToken = new P11TokenDetails()
                {
                    slotID = slotID,
                    serialNumber = FixedText(info.SerialNumber),
                    flags = info.Flags
                };
            }
            return rv;
        }

        /// <summary>A fixed-length PKCS#11 text field without its padding (blanks, or NULs as opencryptoki pads).</summary>
        private static string FixedText(byte[] field)
        {
            return ConvertUtils.BytesToUtf8String(field).Trim(' ', '\0');
        }
    }
}
