using System;
using System.Collections.Generic;
using System.Linq;

using System.Security.Cryptography.X509Certificates;

using HSPKCS11Wrapper;
using HSPKCS11Utils;
using HSWinSCard;
using SmartCardInfo;

namespace SelleMex
{
    /// <summary>
    /// Interface declaration to implement a P11 based utility for specialties of a particular smart card
    /// Example include 'ChangePin', 'VerifyPin' when the PIN character set may be supported.
    /// NOTE: The derived class <i>must</i> also inherit from <see cref="ISCardProcessor"/>
    /// </summary>
    interface IAGSCardP11Wrapper : ISCardProcessor
    {
        #region ISCardProcessor Members
        /// <summary>
        /// Unique entry ID for the derivied implementation of the smart card utilty
        /// </summary>
        String DLLEntryUniqueID { get; }
        /// <summary>
        /// <see cref="SCardReaderAttribs"/>
        /// </summary>
        new SCardReaderAttribs CardReaderAttribs { get; set; }
        /// <summary>
        /// These mirror the middleware processor members of the same names but return
        /// PKCS11ReturnCode.
        /// </summary>
        PKCS11ReturnCode GetActiveApplet(out IAppletInfo outActiveApplet);
        PKCS11ReturnCode SetActiveApplet(IAppletInfo applet);
        PKCS11ReturnCode GetSmartCardSerialNumber(out String cardSerialNo);
        #endregion
        PKCS11ReturnCode EnumerateAssociationLabels(out List<string> outAssociationLabels);
        /// <summary>
        /// The overloads differ only in the out parameter type, so callers pick raw bytes or a
        /// parsed certificate by the variable they pass.
        /// </summary>
        PKCS11ReturnCode GetX509CertificateByAssociationLabel(string associationLabel, out byte[] outCertificateData);
        PKCS11ReturnCode GetX509CertificateByAssociationLabel(string associationLabel, out X509Certificate2 outCertificate);
        /// <summary>
        /// This takes no CSR format argument, unlike the ISmartCard method of the same name.
        /// </summary>
        PKCS11ReturnCode CreateKeyPairAndCSR(String associationLabel,
                                             String userPin,
                                             P11KeyPairType keyPairType,
                                             UInt32 keySize,
                                             String CDN,
                                             out String outCSR);
        PKCS11ReturnCode DeleteAllAssociatedCardContentEntries(string userPin);
        PKCS11ReturnCode DeleteAssociatedCardContentEntry(string associationLabel, string userPin);
        PKCS11ReturnCode ImportCertificate(string associationLabel,string userPin, byte[] certData);
        /// <summary>
        /// Retries is always overwritten: the attempts left as the token reports them, or -1 when none was reported.
        /// </summary>
        PKCS11ReturnCode VerifySmartCardPin(CK_USER_TYPE userType, string pinNumber, ref int retries);
        PKCS11ReturnCode ChangeSmartCardUserPin(string currentUserPin, string newUserPin);
        /// <summary>
        /// This takes the admin PIN and the unblock PIN, in that order.
        /// </summary>
        PKCS11ReturnCode UnblockSmartCardPin(string adminPin, string unblockPin);
        PKCS11ReturnCode ChangeSmartCardAdminPin(string currentAdminPin, string newAdminPin);
        PKCS11ReturnCode LockSmartCardUserPin(string pinNumber);
    };
}
