/*
 * Apart from Initialize, each public method works through the wrapper, token and session its
 * caller passes in; the handler itself keeps only the applet last set. Reading, deleting and
 * certificate import all start from FindEntries, which groups token objects by CKA_ID. Key-pair
 * creation reads the new public key back into .NET and has the nested generator sign the PKCS#10
 * request on the token, destroying the pair if anything throws. SO work goes through RunAsSO,
 * which may close the caller's read-only session and use a read-write one.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using HSPKCS11Wrapper;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.LowLevelAPI80;
using NLog;
using SmartCardInfo;

namespace HSPKCS11Utils
{
    /// <summary>
    /// The card content of a PKCS#11 token as key containers: a content entry is the set of token
    /// objects (private key, public key, certificate) sharing one CKA_ID, the association label's ASCII
    /// bytes. Key pairs are generated on the token and requests are signed there.
    /// </summary>
    public class P11CSPKeyContainerHandler
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>Wrong PIN attempts a token allows before it locks the PIN (opencryptoki: 3).</summary>
        private const int MaxPinTries = 3;
        /// <summary>
        /// Only objects of these three classes join an entry; FindEntries skips data objects,
        /// secret keys and any other class even when they carry a CKA_ID.
        /// </summary>
        private static readonly CKO[] EntryClasses = { CKO.CKO_PRIVATE_KEY, CKO.CKO_PUBLIC_KEY, CKO.CKO_CERTIFICATE };

        /// <summary>
        /// Held per handler instance and only set and read by SetActiveApplet and GetActiveApplet;
        /// no other method consults it.
        /// </summary>
        private IAppletInfo _activeApplet;

        public P11CSPKeyContainerHandler()
        {
        }

        /// <summary>Checks that there is a content processor to work for.</summary>
        public PKCS11ReturnCode Initialize(IP11CardContentProcessor processor)
        {
            return (processor == null) ? PKCS11ReturnCode.CKR_ARGUMENTS_BAD : PKCS11ReturnCode.CKR_OK;
        }

        /// <summary>The applet last set on this handler; SC_P11_E_FILE_NOT_FOUND when none was set.</summary>
        public PKCS11ReturnCode GetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails token, out IAppletInfo outActiveApplet)
        {
            // outActiveApplet is assigned before the check, so it is null exactly when the result
            // is SC_P11_E_FILE_NOT_FOUND.
            outActiveApplet = _activeApplet;
            return (_activeApplet == null) ? PKCS11ReturnCode.SC_P11_E_FILE_NOT_FOUND : PKCS11ReturnCode.CKR_OK;
        }

        public PKCS11ReturnCode SetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails token, IAppletInfo applet)
        {
            // Refusing null keeps GetActiveApplet's rule that a null applet means none was ever
            // set.
            if (applet == null)
                return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
            _activeApplet = applet;
            return PKCS11ReturnCode.CKR_OK;
        }

        public PKCS11ReturnCode GetSerialNumber(PKCS11Wrapper wrapper, P11TokenDetails token, uint session, out string outSerialNumber)
        {
            outSerialNumber = string.Empty;
            if (wrapper == null || token == null)
                return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
            // The token information is read anew for token.slotID, so the serial reflects the
            // token in the slot now rather than the passed snapshot; on failure outSerialNumber
            // stays empty.
            PKCS11ReturnCode rv = PKCS11Utilities.GetTokenDetails(wrapper, token.slotID, out P11TokenDetails current);
            if (rv == PKCS11ReturnCode.CKR_OK)
                outSerialNumber = current.serialNumber;
            return rv;
        }

        /// <summary>All content entries visible in the session; SC_P11_E_FILE_NOT_FOUND (and null) when there are none.</summary>
        public PKCS11ReturnCode GetAllAssociatedCardContentEntries(PKCS11Wrapper wrapper, P11TokenDetails token, uint session,
                                                                   P11CONTENTSRCH searchType, out List<IP11CardContentEntry> outEntries)
        {
            outEntries = null;
            // A null ID searches every token object, so all entries on the token come back.
            PKCS11ReturnCode rv = FindEntries(wrapper, session, null, searchType, out List<P11CardContentEntry> entries);
            if (rv != PKCS11ReturnCode.CKR_OK)
                return rv;
            // Unlike FindEntries, which hands back an empty list, an empty result here is reported
            // as SC_P11_E_FILE_NOT_FOUND with outEntries null.
            if (entries.Count == 0)
                return PKCS11ReturnCode.SC_P11_E_FILE_NOT_FOUND;
            outEntries = entries.Cast<IP11CardContentEntry>().ToList();
            return PKCS11ReturnCode.CKR_OK;
        }

        /// <summary>
        /// The entry with the association ID. <paramref name="reservedContent"/> true would address
        /// reserved (not yet live) content, which a PKCS#11 token does not hold.
        /// </summary>
        public PKCS11ReturnCode GetFirstAssociatedCardContentEntryByAssociationID(PKCS11Wrapper wrapper, P11TokenDetails token, uint session,
                                                                                  byte[] associationID, bool reservedContent,
                                                                                  P11CONTENTSRCH searchType, out IP11CardContentEntry outEntry)
        {
            outEntry = null;
            if (associationID == null || associationID.Length == 0)
                return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
            // Reserved content is answered as not found without querying the token.
            if (reservedContent)
                return PKCS11ReturnCode.SC_P11_E_FILE_NOT_FOUND;
            PKCS11ReturnCode rv = FindEntries(wrapper, session, associationID, searchType, out List<P11CardContentEntry> entries);
            if (rv != PKCS11ReturnCode.CKR_OK)
                return rv;
            // The search template fixes CKA_ID, so every object found shares one ID and there is
            // at most one entry; with e_HasCERTIFICATE an entry lacking a certificate was already
            // filtered out and this gives not found.
            outEntry = entries.FirstOrDefault();
            return (outEntry == null) ? PKCS11ReturnCode.SC_P11_E_FILE_NOT_FOUND : PKCS11ReturnCode.CKR_OK;
        }

        /// <summary>
        /// Generates an RSA key pair on the token under the label and returns a PKCS#10 request for the
        /// CDN, signed on the token with the caller's mechanism and OID, as one line of Base64 (DER).
        /// Nothing stays on the token when a step fails.
        /// </summary>
        public PKCS11ReturnCode CreateAssociatedKeyPairAndCSR(PKCS11Wrapper wrapper, P11TokenDetails token, ref uint session, string associationLabel,
                                                              P11ContentEntryKeyDetails keyDetails, string CDN, P11CSRDetails csrDetails, out string outCSR)
        {
            outCSR = string.Empty;
            if (wrapper == null || string.IsNullOrWhiteSpace(associationLabel) || keyDetails == null || csrDetails == null ||
                string.IsNullOrWhiteSpace(CDN) || keyDetails.keyPairSize <= 0 || keyDetails.keyPairType == P11KeyPairType.NONE)
                return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;

            // Encoding.ASCII turns any non-ASCII character into '?', so labels differing only in
            // such characters share an ID; for example "Sig1" gives the ID 53 69 67 31.
            byte[] id = Encoding.ASCII.GetBytes(associationLabel);
            // e_HasUNIQUEID applies no certificate filter, so a lone key or certificate with this
            // ID already counts as an existing entry.
            PKCS11ReturnCode rv = FindEntries(wrapper, session, id, P11CONTENTSRCH.e_HasUNIQUEID, out List<P11CardContentEntry> existing);
            if (rv != PKCS11ReturnCode.CKR_OK)
                return rv;
            if (existing.Count != 0)
            {
                logger.Warn("A content entry labelled '" + associationLabel + "' already exists");
                return PKCS11ReturnCode.CKR_ATTRIBUTE_VALUE_INVALID;
            }

            // An encryption pair additionally gets encrypt and wrap on the public key and decrypt
            // and unwrap on the private key; any other pair type is for signing only. The numeric
            // P11KeyType is reinterpreted directly as a CKK value.
            bool encryption = keyDetails.keyPairType == P11KeyPairType.PKCS11_KEY_PAIR_TYPE_ENCRYPTION;
            CKK keyType = (CKK)(ulong)keyDetails.P11KeyType;
            (CKA, object)[] publicTemplate =
            {
                (CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY), (CKA.CKA_KEY_TYPE, keyType), (CKA.CKA_TOKEN, true), (CKA.CKA_PRIVATE, false),
                (CKA.CKA_ID, id), (CKA.CKA_LABEL, associationLabel), (CKA.CKA_MODULUS_BITS, (ulong)keyDetails.keyPairSize),
                (CKA.CKA_PUBLIC_EXPONENT, new byte[] { 0x01, 0x00, 0x01 }), (CKA.CKA_VERIFY, true),
                (CKA.CKA_ENCRYPT, encryption), (CKA.CKA_WRAP, encryption)
            };
            // The private key always signs: the request is its proof of possession.
            (CKA, object)[] privateTemplate =
            {
                (CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), (CKA.CKA_KEY_TYPE, keyType), (CKA.CKA_TOKEN, true), (CKA.CKA_PRIVATE, true),
                (CKA.CKA_SENSITIVE, true), (CKA.CKA_EXTRACTABLE, false), (CKA.CKA_ID, id), (CKA.CKA_LABEL, associationLabel),
                (CKA.CKA_SIGN, true), (CKA.CKA_DECRYPT, encryption), (CKA.CKA_UNWRAP, encryption)
            };
            // Both templates set CKA_TOKEN so the keys persist, and share CKA_ID and CKA_LABEL so
            // FindEntries later groups them into one entry. The exponent bytes 01 00 01 are 65537
            // and the modulus size is keyPairSize bits; the private key is sensitive and
            // non-extractable, so only its handle is used afterwards.
            rv = wrapper.C_GenerateKeyPair(session, keyDetails.KeyPairGenerationMechanism, publicTemplate, privateTemplate,
                                           out ulong publicKey, out ulong privateKey);
            if (rv != PKCS11ReturnCode.CKR_OK)
                return rv;

            // From here on every failure, whether a returned code turned into an exception or a
            // thrown one, ends in the catch block that destroys both new keys.
            try
            {
                // The modulus and exponent are read back because the request's subject public key
                // must be built in .NET, while the private key stays on the token.
                rv = ReadRsaPublicKey(wrapper, session, publicKey, out RSAParameters rsaParameters);
                if (rv != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to read the generated public key", rv);

                using RSA rsa = RSA.Create(rsaParameters);
                // The generator gets the session and private key handle, so the request's
                // signature is computed by the token in SignData.
                P11SignatureGenerator generator = new P11SignatureGenerator(wrapper, session, privateKey, csrDetails, new PublicKey(rsa));
                // The hash name only picks SHA1 for CKM_SHA1_RSA_PKCS and SHA256 for every other
                // mechanism; the generator ignores it, so the actual digest is whatever the
                // mechanism applies.
                HashAlgorithmName hash = (csrDetails.signingMechanism.mechanism == CK_MECHANISM_TYPE.CKM_SHA1_RSA_PKCS)
                                         ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
                // A CDN without '=' is taken as a bare common name: "Alice" becomes "CN=Alice",
                // while "CN=Alice, O=Example" is used unchanged. A name that does not parse throws
                // and lands in the catch block.
                CertificateRequest request = new CertificateRequest(new X500DistinguishedName(CDN.Contains('=') ? CDN : "CN=" + CDN),
                                                                    generator.PublicKey, hash);
                // CreateSigningRequest returns DER and Convert.ToBase64String inserts no line
                // breaks, giving the single Base64 line.
                outCSR = Convert.ToBase64String(request.CreateSigningRequest(generator));
                return PKCS11ReturnCode.CKR_OK;
            }
            catch (Exception e)
            {
                // A PKCS11Exception keeps the token's code, from the public key read or from
                // SignData; any other exception, such as a bad distinguished name, becomes
                // CKR_FUNCTION_FAILED.
                rv = (e as PKCS11Exception)?.returnCode ?? PKCS11ReturnCode.CKR_FUNCTION_FAILED;
                logger.Error("Creating the request for '" + associationLabel + "' failed, removing its key pair: " + e.Message);
                // The destroy results are not checked, so the code returned is always the one of
                // the original failure.
                wrapper.C_DestroyObject(session, privateKey);
                wrapper.C_DestroyObject(session, publicKey);
                outCSR = string.Empty;
                return rv;
            }
        }

        /// <summary>Deletes every content entry; SC_P11_E_FILE_NOT_FOUND when there is none.</summary>
        public PKCS11ReturnCode DeleteAllAssociatedCardContentEntries(PKCS11Wrapper wrapper, P11TokenDetails token, uint session)
        {
            // All entries are taken regardless of certificate, so every object of the three
            // classes with a CKA_ID is destroyed.
            PKCS11ReturnCode rv = FindEntries(wrapper, session, null, P11CONTENTSRCH.e_HasUNIQUEID, out List<P11CardContentEntry> entries);
            return (rv != PKCS11ReturnCode.CKR_OK) ? rv : DestroyEntries(wrapper, session, entries);
        }

        /// <summary>Deletes the entry with the association ID; SC_P11_E_FILE_NOT_FOUND when there is none.</summary>
        public PKCS11ReturnCode DeleteAssociatedCardContentByAssociationID(PKCS11Wrapper wrapper, P11TokenDetails token, uint session,
                                                                           byte[] associationID, bool reservedContent)
        {
            if (associationID == null || associationID.Length == 0)
                return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
            // Reserved content cannot be on the token, so the call reports not found without
            // deleting anything.
            if (reservedContent)
                return PKCS11ReturnCode.SC_P11_E_FILE_NOT_FOUND;
            PKCS11ReturnCode rv = FindEntries(wrapper, session, associationID, P11CONTENTSRCH.e_HasUNIQUEID, out List<P11CardContentEntry> entries);
            return (rv != PKCS11ReturnCode.CKR_OK) ? rv : DestroyEntries(wrapper, session, entries);
        }

        /// <summary>
        /// Stores a DER certificate (with its subject, issuer and serial) in the entry of the label,
        /// replacing any earlier one. The entry must exist and its public key must match the certificate.
        /// </summary>
        public PKCS11ReturnCode ImportCertificateAndAssociateWithContentEntry(PKCS11Wrapper wrapper, P11TokenDetails token, uint session,
                                                                              string associationLabel, byte[] certData)
        {
            if (wrapper == null || string.IsNullOrWhiteSpace(associationLabel) || certData == null || certData.Length == 0)
                return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
            X509Certificate2 certificate;
            try
            {
                // Data that cannot be parsed as a certificate is reported as
                // CKR_ATTRIBUTE_VALUE_INVALID before the token is searched.
                certificate = X509CertificateLoader.LoadCertificate(certData);
            }
            catch (CryptographicException e)
            {
                logger.Error("The certificate data is not a DER certificate: " + e.Message);
                return PKCS11ReturnCode.CKR_ATTRIBUTE_VALUE_INVALID;
            }

            using (certificate)
            {
                byte[] id = Encoding.ASCII.GetBytes(associationLabel);
                PKCS11ReturnCode rv = FindEntries(wrapper, session, id, P11CONTENTSRCH.e_HasUNIQUEID, out List<P11CardContentEntry> entries);
                if (rv != PKCS11ReturnCode.CKR_OK)
                    return rv;
                P11CardContentEntry entry = entries.FirstOrDefault();
                if (entry == null)
                    return PKCS11ReturnCode.SC_P11_E_FILE_NOT_FOUND;

                // The match check runs only when the entry has a public key object; an entry with
                // just a private key or an old certificate accepts any certificate.
                if (entry.publicKeyObject != null)
                {
                    rv = ReadRsaPublicKey(wrapper, session, entry.publicKeyObject.objectHandle, out RSAParameters keyParameters);
                    if (rv != PKCS11ReturnCode.CKR_OK)
                        return rv;
                    using RSA certKey = certificate.GetRSAPublicKey();
                    // Moduli are compared byte for byte, with the token's leading zero bytes
                    // already stripped by ReadRsaPublicKey; a certificate without an RSA key is
                    // refused too.
                    if (certKey == null || !certKey.ExportParameters(false).Modulus.SequenceEqual(keyParameters.Modulus))
                    {
                        logger.Error("The certificate does not match the key pair of '" + associationLabel + "'");
                        return PKCS11ReturnCode.CKR_ATTRIBUTE_VALUE_INVALID;
                    }
                }

                // The old certificate is destroyed before the new one is created, so an entry
                // holds one certificate afterwards; a failing destroy stops the import with the
                // old one still in place.
                if (entry.certificateObject != null)
                {
                    rv = wrapper.C_DestroyObject(session, entry.certificateObject.objectHandle);
                    if (rv != PKCS11ReturnCode.CKR_OK)
                        return rv;
                }

                // CKA_SERIAL_NUMBER holds the DER INTEGER encoding, not the raw serial: serial
                // bytes 01 02 become 02 02 01 02.
                AsnWriter serial = new AsnWriter(AsnEncodingRules.DER);
                serial.WriteInteger(certificate.SerialNumberBytes.Span);
                (CKA, object)[] template =
                {
                    (CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), (CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509), (CKA.CKA_TOKEN, true),
                    (CKA.CKA_PRIVATE, false), (CKA.CKA_ID, id), (CKA.CKA_LABEL, associationLabel),
                    (CKA.CKA_SUBJECT, certificate.SubjectName.RawData), (CKA.CKA_ISSUER, certificate.IssuerName.RawData),
                    (CKA.CKA_SERIAL_NUMBER, serial.Encode()), (CKA.CKA_VALUE, certificate.RawData)
                };
                // The new certificate carries the entry's CKA_ID and label, which is what ties it
                // to the keys; its handle is not needed.
                return wrapper.C_CreateObject(session, template, out _);
            }
        }

        /// <summary>Changes the user PIN; the session is logged in as the user.</summary>
        public PKCS11ReturnCode ChangeUserPin(PKCS11Wrapper wrapper, P11TokenDetails token, uint session, string currentPin, string newPin)
        {
            if (wrapper == null)
                return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
            // Nothing logs in here; C_SetPIN relies on the session's existing login state.
            return wrapper.C_SetPIN(session, currentPin, newPin);
        }

        /// <summary>Changes the SO PIN in an SO session opened for it.</summary>
        public PKCS11ReturnCode ChangeAdminPin(PKCS11Wrapper wrapper, P11TokenDetails token, uint session, string currentPin, string newPin)
        {
            // The current PIN serves twice: for the SO login and as the old PIN of C_SetPIN.
            return RunAsSO(wrapper, token, session, currentPin, soSession => wrapper.C_SetPIN(soSession, currentPin, newPin));
        }

        /// <summary>Logs in as SO with the admin PIN and sets the user PIN anew (C_InitPIN), which clears a lock.</summary>
        public PKCS11ReturnCode UnblockUserPin(PKCS11Wrapper wrapper, P11TokenDetails token, uint session, string adminPin, string unblockPin)
        {
            // unblockPin becomes the new user PIN; the admin PIN only serves for the SO login.
            return RunAsSO(wrapper, token, session, adminPin, soSession => wrapper.C_InitPIN(soSession, unblockPin));
        }

        /// <summary>Replaces the session by a new one on the token's slot when it is no longer valid.</summary>
        public PKCS11ReturnCode UpdateCryptokiSession(PKCS11Wrapper wrapper, P11TokenDetails token, ref uint session)
        {
            if (wrapper == null || token == null)
                return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
            // A session that still answers C_GetSessionInfo is kept; otherwise a new read-only
            // session is opened on the slot and its handle written back through session.
            if (wrapper.C_GetSessionInfo(session, out _) == PKCS11ReturnCode.CKR_OK)
                return PKCS11ReturnCode.CKR_OK;
            return wrapper.C_OpenSession(token.slotID, false, out session);
        }

        /// <summary>
        /// Logs in with the PIN and out again. <paramref name="retries"/> receives the attempts left,
        /// derived from the token's PIN flags (LOCKED 0, FINAL_TRY 1, COUNT_LOW fewer than the maximum).
        /// An SO login replaces a read-only session by a read-write one.
        /// </summary>
        public PKCS11ReturnCode VerifyPin(PKCS11Wrapper wrapper, P11TokenDetails token, ref uint session, CK_USER_TYPE userType, string pin, ref int retries)
        {
            if (wrapper == null || token == null)
                return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
            PKCS11ReturnCode rv = PKCS11ReturnCode.CKR_OK;
            // The SO cannot log in while read-only sessions exist, so for the SO the session may
            // be replaced and the new handle reaches the caller through the ref parameter.
            if (userType == CK_USER_TYPE.CKU_SO)
                rv = EnsureReadWriteSession(wrapper, token, ref session);
            if (rv != PKCS11ReturnCode.CKR_OK)
                return rv;

            rv = wrapper.C_Login(session, userType, pin);
            // An already logged-in session is logged out and tried again, so the PIN is really
            // checked against the token.
            if (rv == PKCS11ReturnCode.CKR_USER_ALREADY_LOGGED_IN)
            {
                wrapper.C_Logout(session);
                rv = wrapper.C_Login(session, userType, pin);
            }
            // On success the session is logged out at once; verification leaves no login behind.
            if (rv == PKCS11ReturnCode.CKR_OK)
                wrapper.C_Logout(session);

            // Retries are re-read from the token's flags after the attempt, whatever its outcome;
            // if the token information cannot be read, retries keeps the caller's value.
            if (PKCS11Utilities.GetTokenDetails(wrapper, token.slotID, out P11TokenDetails current) == PKCS11ReturnCode.CKR_OK)
                retries = RetriesFromFlags(current.flags, userType);
            return rv;
        }

        private static int RetriesFromFlags(ulong flags, CK_USER_TYPE userType)
        {
            bool so = userType == CK_USER_TYPE.CKU_SO;
            // Flags are checked from most to least severe, so a locked PIN gives 0 even if other
            // flags are set. With MaxPinTries 3: COUNT_LOW alone gives 2, FINAL_TRY gives 1, no
            // flag gives 3.
            if ((flags & (so ? CKF.CKF_SO_PIN_LOCKED : CKF.CKF_USER_PIN_LOCKED)) != 0)
                return 0;
            if ((flags & (so ? CKF.CKF_SO_PIN_FINAL_TRY : CKF.CKF_USER_PIN_FINAL_TRY)) != 0)
                return 1;
            if ((flags & (so ? CKF.CKF_SO_PIN_COUNT_LOW : CKF.CKF_USER_PIN_COUNT_LOW)) != 0)
                return MaxPinTries - 1;
            return MaxPinTries;
        }

        /// <summary>
        /// Runs work logged in as SO. The SO cannot log in while a read-only session exists, so the
        /// given session is swapped for a read-write one, which is closed again afterwards.
        /// </summary>
        private static PKCS11ReturnCode RunAsSO(PKCS11Wrapper wrapper, P11TokenDetails token, uint session, string soPin, Func<uint, PKCS11ReturnCode> work)
        {
            if (wrapper == null || token == null)
                return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
            // soSession starts as the caller's handle; it changes only when EnsureReadWriteSession
            // has to open a read-write one.
            uint soSession = session;
            PKCS11ReturnCode rv = EnsureReadWriteSession(wrapper, token, ref soSession);
            if (rv != PKCS11ReturnCode.CKR_OK)
                return rv;
            try
            {
                // A failed login returns at once; the finally block still closes a session opened
                // here.
                rv = wrapper.C_Login(soSession, CK_USER_TYPE.CKU_SO, soPin);
                if (rv != PKCS11ReturnCode.CKR_OK)
                    return rv;
                rv = work(soSession);
                wrapper.C_Logout(soSession);
                return rv;
            }
            finally
            {
                // Only a session opened here is closed. When one was opened, the caller's
                // read-only session was already closed by EnsureReadWriteSession, so the caller's
                // handle is no longer valid; UpdateCryptokiSession can replace it.
                if (soSession != session)
                    wrapper.C_CloseSession(soSession);
            }
        }

        private static PKCS11ReturnCode EnsureReadWriteSession(PKCS11Wrapper wrapper, P11TokenDetails token, ref uint session)
        {
            if (wrapper.C_GetSessionInfo(session, out CK_SESSION_INFO info) == PKCS11ReturnCode.CKR_OK && (info.Flags & CKF.CKF_RW_SESSION) != 0)
                return PKCS11ReturnCode.CKR_OK;
            // The old session is closed first because the SO cannot log in while a read-only
            // session is open; the read-write replacement is written back through session.
            wrapper.C_CloseSession(session);
            return wrapper.C_OpenSession(token.slotID, true, out session);
        }

        /// <summary>
        /// Groups the token objects (private key, public key, certificate) that carry a CKA_ID into
        /// entries, optionally only those with the given ID, filtered by the search type.
        /// </summary>
        private static PKCS11ReturnCode FindEntries(PKCS11Wrapper wrapper, uint session, byte[] associationID, P11CONTENTSRCH searchType,
                                                    out List<P11CardContentEntry> outEntries)
        {
            outEntries = new List<P11CardContentEntry>();
            if (wrapper == null)
                return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
            (CKA, object)[] template = (associationID == null)
                ? new (CKA, object)[] { (CKA.CKA_TOKEN, true) }
                : new (CKA, object)[] { (CKA.CKA_TOKEN, true), (CKA.CKA_ID, associationID) };
            // With an ID the template narrows the search to that CKA_ID; without one every token
            // object is returned.
            PKCS11ReturnCode rv = wrapper.FindObjects(session, template, out List<ulong> handles);
            if (rv != PKCS11ReturnCode.CKR_OK)
                return rv;

            // Byte arrays compare by reference, so entries are keyed by the hex text of the ID: ID
            // 41 42 gives key "4142".
            Dictionary<string, P11CardContentEntry> byID = new Dictionary<string, P11CardContentEntry>();
            foreach (ulong handle in handles)
            {
                rv = wrapper.C_GetAttributeValue(session, handle, CKA.CKA_CLASS, out byte[] classBytes);
                if (rv != PKCS11ReturnCode.CKR_OK)
                    return rv;
                CKO objectClass = (CKO)ConvertUtils.UInt64FromBytes(classBytes);
                if (!EntryClasses.Contains(objectClass))
                    continue;
                rv = wrapper.C_GetAttributeValue(session, handle, CKA.CKA_ID, out byte[] id);
                if (rv != PKCS11ReturnCode.CKR_OK)
                    return rv;
                if (id == null || id.Length == 0)
                    continue;

                string key = Convert.ToHexString(id);
                if (!byID.TryGetValue(key, out P11CardContentEntry entry))
                {
                    entry = new P11CardContentEntry() { associationID = id };
                    byID.Add(key, entry);
                    // outEntries keeps the order in which the first object of each ID was found.
                    outEntries.Add(entry);
                }
                P11ObjectContainer container = new P11ObjectContainer() { objectHandle = handle, objectClass = objectClass };
                if (objectClass == CKO.CKO_CERTIFICATE)
                {
                    rv = wrapper.C_GetAttributeValue(session, handle, CKA.CKA_VALUE, out container.value);
                    if (rv != PKCS11ReturnCode.CKR_OK)
                        return rv;
                    // If two objects of the same class share an ID, the one found later replaces
                    // the earlier in the entry.
                    entry.certificateObject = container;
                    entry.contentFlags |= P11ContentEntryFlags.e_HasCERTIFICATE;
                }
                else if (objectClass == CKO.CKO_PRIVATE_KEY)
                {
                    entry.privateKeyObject = container;
                    entry.contentFlags |= P11ContentEntryFlags.e_HasPRIVATEKEY;
                }
                else
                {
                    entry.publicKeyObject = container;
                    entry.contentFlags |= P11ContentEntryFlags.e_HasPUBLICKEY;
                }
            }

            // Only e_HasCERTIFICATE filters; any other search type returns every entry found.
            if (searchType == P11CONTENTSRCH.e_HasCERTIFICATE)
                outEntries.RemoveAll(e => !e.contentFlags.HasFlag(P11ContentEntryFlags.e_HasCERTIFICATE));
            return PKCS11ReturnCode.CKR_OK;
        }

        private static PKCS11ReturnCode DestroyEntries(PKCS11Wrapper wrapper, uint session, List<P11CardContentEntry> entries)
        {
            // An empty list is reported as SC_P11_E_FILE_NOT_FOUND, which both delete methods pass
            // on.
            if (entries.Count == 0)
                return PKCS11ReturnCode.SC_P11_E_FILE_NOT_FOUND;
            foreach (P11CardContentEntry entry in entries)
            {
                // Objects are destroyed certificate first, then private and public key; the first
                // failure stops the loop, leaving the remaining objects and entries in place.
                foreach (P11ObjectContainer container in new[] { entry.certificateObject, entry.privateKeyObject, entry.publicKeyObject })
                {
                    if (container == null)
                        continue;
                    PKCS11ReturnCode rv = wrapper.C_DestroyObject(session, container.objectHandle);
                    if (rv != PKCS11ReturnCode.CKR_OK)
                        return rv;
                }
            }
            return PKCS11ReturnCode.CKR_OK;
        }

        private static PKCS11ReturnCode ReadRsaPublicKey(PKCS11Wrapper wrapper, uint session, ulong publicKey, out RSAParameters parameters)
        {
            parameters = new RSAParameters();
            PKCS11ReturnCode rv = wrapper.C_GetAttributeValue(session, publicKey, CKA.CKA_MODULUS, out byte[] modulus);
            if (rv != PKCS11ReturnCode.CKR_OK)
                return rv;
            rv = wrapper.C_GetAttributeValue(session, publicKey, CKA.CKA_PUBLIC_EXPONENT, out byte[] exponent);
            if (rv == PKCS11ReturnCode.CKR_OK)
                parameters = new RSAParameters() { Modulus = modulus.SkipWhile(b => b == 0).ToArray(), Exponent = exponent.SkipWhile(b => b == 0).ToArray() };
            return rv;
        }

        /// <summary>
        /// Signs the PKCS#10 request on the token: the token's mechanism hashes and pads the data, and
        /// the algorithm identifier carries the caller's OID.
        /// </summary>
        private sealed class P11SignatureGenerator : X509SignatureGenerator
        {
            private readonly PKCS11Wrapper _wrapper;
            private readonly uint _session;
            private readonly ulong _privateKey;
            private readonly P11CSRDetails _csrDetails;
            private readonly PublicKey _publicKey;

            public P11SignatureGenerator(PKCS11Wrapper wrapper, uint session, ulong privateKey, P11CSRDetails csrDetails, PublicKey publicKey)
            {
                _wrapper = wrapper;
                _session = session;
                _privateKey = privateKey;
                _csrDetails = csrDetails;
                _publicKey = publicKey;
            }

            /// <summary>
            /// The public key is the one built from the token's modulus and exponent, so the
            /// request's subject key matches the generated pair.
            /// </summary>
            protected override PublicKey BuildPublicKey() => _publicKey;

            /// <summary>
            /// The hash algorithm argument is ignored: the identifier is SEQUENCE { OID, NULL }
            /// with the caller's OID, which must match the signing mechanism, such as
            /// 1.2.840.113549.1.1.11 (sha256WithRSAEncryption) for CKM_SHA256_RSA_PKCS.
            /// </summary>
            public override byte[] GetSignatureAlgorithmIdentifier(HashAlgorithmName hashAlgorithm)
            {
                AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier(_csrDetails.signatureAlgorithmOID);
                    writer.WriteNull();
                }
                return writer.Encode();
            }

            public override byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
            {
                // data is the full to-be-signed request body, passed unhashed.
                PKCS11ReturnCode rv = _wrapper.Sign(_session, _csrDetails.signingMechanism, _privateKey, data, out byte[] signature);
                // A failure is thrown so that CreateAssociatedKeyPairAndCSR's catch block keeps
                // its code and destroys the new key pair.
                if (rv != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Signing the request on the token failed", rv);
                return signature;
            }
        }
    }
}
